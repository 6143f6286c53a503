/*
 * Sets up the demo scene and then starts one startup mode, chosen from storage-scope validation
 * flags or command-line flags. It first sets flat ambient lighting and picks a run seed. It then
 * records a Combat starting room, builds the ground, player, camera, light and volume, and
 * attaches the objective and boss presentation components. If no validation scope is set, it reads
 * many exact-match flags and walks one long if-else chain, where the first true condition wins.
 * Branches share a few fields: ChoosingHero, RunSeed, SpawnProtectionRemaining,
 * DevelopmentPresentationCaptureActive and developmentForceRiftWarden. Seed and force flags are
 * set before BeginBossPlaytest or SelectHero, and boss phases are set after it.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Bririno.Ascent
{
    public partial class AscentGame : MonoBehaviour
    {
        /// <summary>
        /// Builds the scene once and starts at most one scenario. The first DevelopmentStorageScope
        /// validation flag that is true decides the mode. Failing those, the first matching branch
        /// of the command-line chain decides. Scenarios run as coroutines, Invoke timers or added
        /// probe components on this GameObject.
        /// </summary>
        public void BuildDemo()
        {
            // Switches ambient lighting to a single flat colour, given on the next line, instead
            // of a skybox or gradient source.
            RenderSettings.ambientMode = AmbientMode.Flat;
            RenderSettings.ambientLight = new Color(0.24f, 0.27f, 0.38f);
            RenderSettings.ambientIntensity = 1f;
            // Derives a changing seed from the UTC clock. The tick count is cast to int, which in
            // the default unchecked context keeps only its low 32 bits. The result is made
            // non-negative and reduced modulo 1,000,000, so it lies between 0 and 999,999. For
            // example, a low-bits value of -1,234,567,890 becomes 1,234,567,890 and then 567,890.
            RunSeed = Mathf.Abs((int)System.DateTime.UtcNow.Ticks) % 1000000;
            // Replaces a zero result with a fixed non-zero seed, so RunSeed is never 0 once this
            // line has run.
            if (RunSeed == 0) RunSeed = 483271;
            // Either development sampler request swaps the clock-based seed for the same constant.
            // Several branches below assign RunSeed again, and those later assignments win.
            if (FramePerformanceSampler.DevelopmentSampleFixedSeedRequested)
                RunSeed = 740002;
            if (FramePerformanceSampler.DevelopmentAiPacingFixedSeedRequested)
                RunSeed = 740002;
            // Every run starts in the Combat room from the catalog, and its type becomes the first
            // RouteHistory entry. The wave-padding branches below count this entry when they fill
            // RouteHistory up to the wave number.
            CurrentRoom = ExpeditionRoomCatalog.Get(ExpeditionRoomType.Combat);
            RouteHistory.Add(CurrentRoom.Type);

            // The base scene objects and the components on the following lines are all created
            // before the mode dispatch. They therefore exist whichever branch runs, including the
            // validation probes and the plain startup path.
            CreateGround();
            CreatePlayer();
            CreateCamera();
            CreateLight();
            CreateGlobalVolume();
            // The objective controller is added to this same GameObject and receives this game
            // instance through Initialize right after AddComponent, before any scenario starts.
            objectiveController = gameObject.AddComponent<EncounterObjectiveController>();
            objectiveController.Initialize(this);
            // Both boss presentation components are only attached here; this method never
            // configures them.
            bossVictoryPresentation = gameObject.AddComponent<BossVictoryPresentation>();
            bossFinisherPresentation = gameObject.AddComponent<BossFinisherPresentation>();

            // Element 0 of this array is the program path and the rest are the raw arguments. Each
            // flag below is compared by exact, case-sensitive equality, so a flag with different
            // casing or an appended value does not match.
            string[] args = System.Environment.GetCommandLineArgs();

            // The storage-scope validation modes are checked before any command-line flag, and the
            // first true one wins. It adds its probe component, hands it this instance and skips
            // the whole command-line chain, so no scenario flag can combine with a validation
            // mode.
            if (DevelopmentStorageScope.MainCombatValidation)
            {
                // Combat validation clears ChoosingHero before its probe begins. The visual and
                // checkpoint validations below set it to true instead.
                ChoosingHero = false;
                gameObject.AddComponent<MainCombatPlayerProbe>().Begin(this);
            }
            else if (DevelopmentStorageScope.MainVisualValidation)
            {
                ChoosingHero = true;
                gameObject.AddComponent<MainVisualPlayerProbe>().Begin(this);
            }
            else if (DevelopmentStorageScope.CheckpointDiskValidation)
            {
                ChoosingHero = true;
                gameObject.AddComponent<CheckpointDiskRegressionProbe>().Begin(this);
            }
            else if (DevelopmentStorageScope.RunLoopValidation)
            {
                // Run-loop validation does not assign ChoosingHero, so the field keeps whatever
                // value it held before BuildDemo ran.
                gameObject.AddComponent<RunLoopRegressionProbe>().Begin(this);
            }
            else
            {
                // Every flag is read up front, whichever branch later runs. The order of these
                // reads has no effect; precedence comes only from the order of the if-else chain
                // below.
                bool bossLocomotionShowcase = System.Array.Exists(args, a => a == "-ascentBossLocomotionVisualSmoke");
                bool bossTransitionShowcase = System.Array.Exists(args, a => a == "-ascentBossTransitionVisualSmoke");
                bool bossBarsShowcase = System.Array.Exists(args, a => a == "-ascentBossBarsVisualSmoke");
                // The battle visual smoke flag is stored as showcase. The chain tests it after
                // every other scenario flag except the boss visual ones, so any of those earlier
                // flags overrides it.
                bool showcase = System.Array.Exists(args, a => a == "-ascentBattleVisualSmoke");
                bool heroAttackSmoke = System.Array.Exists(args, a => a == "-ascentHeroAttackVisualSmoke");
                bool locomotionTransitionSmoke = System.Array.Exists(args, a => a == "-ascentLocomotionTransitionSmoke");
                // The locomotion transition flag also sets protectedLocomotionSmoke, so both flags
                // reach one branch. There, locomotionTransitionSmoke picks which coroutine runs.
                bool protectedLocomotionSmoke = locomotionTransitionSmoke || System.Array.Exists(args, a => a == "-ascentHeroAnimationVisualSmoke");
                bool reviveProbe = System.Array.Exists(args, a => a == "-ascentReviveApproachSmoke");
                bool lumiAttackSmoke = System.Array.Exists(args, a => a == "-ascentLumiAttackVisualSmoke");
                bool lumiTransitionSmoke = System.Array.Exists(args, a => a == "-ascentLumiTransitionVisualSmoke");
                bool bramShieldSmoke = System.Array.Exists(args, a => a == "-ascentBramShieldVisualSmoke");
                bool bramDashCombatSmoke = System.Array.Exists(args, a => a == "-ascentBramDashCombatVisualSmoke");
                // The review flag selects no branch of its own. It only changes the argument
                // passed to the Bram dash combat capture.
                bool bramDashCombatReview = System.Array.Exists(args, a => a == "-ascentBramDashCombatReview");
                // Array.Find returns the first argument that begins with the capture prefix, or
                // null when none does. The text after the equals sign names the hero to capture.
                string hero = System.Array.Find(args, a => a.StartsWith("-ascentLocalHeroLocatorCapture="));
                bool noxRuneSmoke = System.Array.Exists(args, a => a == "-ascentNoxRuneVisualSmoke");
                bool cameraVisibilitySmoke = System.Array.Exists(args, a => a == "-ascentCameraVisibilitySmoke");
                // The plain and native mobile flags each select a mobile performance branch, and
                // the native flag is also passed on. The heavy flag selects nothing by itself; it
                // only modifies whichever mobile branch runs.
                bool mobilePerformanceSmoke = System.Array.Exists(args, a => a == "-ascentMobilePerformanceSmoke");
                bool mobileWardenPerformanceSmoke = System.Array.Exists(args, a => a == "-ascentMobileWardenPerformanceSmoke");
                bool nativeMobilePerformanceSmoke = System.Array.Exists(args, a => a == "-ascentNativeMobilePerformanceSmoke");
                bool nativeWardenPerformanceSmoke = System.Array.Exists(args, a => a == "-ascentNativeWardenPerformanceSmoke");
                bool mobileHeavyPerformanceSmoke = System.Array.Exists(args, a => a == "-ascentMobileHeavyPerformanceSmoke");
                bool accessibilityPaletteSmoke = System.Array.Exists(args, a => a == "-ascentAccessibilityPaletteSmoke");
                bool bossPartyStressCapture = System.Array.Exists(args, a => a == "-ascentBossPartyStressCapture");
                bool companionBossEvadeCapture = System.Array.Exists(args, a => a == "-ascentCompanionBossEvadeCapture");
                bool companionBossReviveCapture = System.Array.Exists(args, a => a == "-ascentCompanionBossReviveCapture");
                bool companionRescueInterruptCapture = System.Array.Exists(args, a => a == "-ascentCompanionRescueInterruptCapture");
                bool playerCompanionReviveCapture = System.Array.Exists(args, a => a == "-ascentPlayerCompanionReviveCapture");
                bool playerBleedoutCapture = System.Array.Exists(args, a => a == "-ascentPlayerBleedoutCapture");
                bool playerRescueHandoffCapture = System.Array.Exists(args, a => a == "-ascentPlayerRescueHandoffCapture");
                bool downedShowcase = System.Array.Exists(args, a => a == "-ascentDownedVisualSmoke");
                bool resultPresentationSmoke = System.Array.Exists(args, a => a == "-ascentResultPresentationSmoke");
                bool resultTransitionSmoke = System.Array.Exists(args, a => a == "-ascentResultTransitionSmoke");
                bool heroReactionSmoke = System.Array.Exists(args, a => a == "-ascentHeroReactionVisualSmoke");
                bool locomotionSmoke = System.Array.Exists(args, a => a == "-ascentLocomotionVisualSmoke");
                bool enemyHitSmoke = System.Array.Exists(args, a => a == "-ascentEnemyHitVisualSmoke");
                bool hostileTimingTraceRequested = System.Array.Exists(args, a => a == "-ascentTraceHostileAttackTiming");
                bool enemyAnimationEventSmoke = System.Array.Exists(args, a => a == "-ascentEnemyAnimationEventSmoke");
                bool eliteChaserTimingSmoke = System.Array.Exists(args, a => a == "-ascentEliteChaserTimingSmoke");
                bool pairedSpawnTimingSmoke = System.Array.Exists(args, a => a == "-ascentPairedSpawnTimingSmoke");
                // Each contact-LOD flag and the rune AI timing flag also set
                // pairedSpawnTimingSmoke. They all share that branch's offline requirement and
                // setup, and the branch tells them apart again when choosing its coroutine.
                pairedSpawnTimingSmoke |= System.Array.Exists(args, a => a == "-ascentChaserContactLodSmoke");
                pairedSpawnTimingSmoke |= System.Array.Exists(args, a => a == "-ascentChaserHighLoadContactLodSmoke");
                pairedSpawnTimingSmoke |= System.Array.Exists(args, a => a == "-ascentChaserStressContactLodSmoke");
                pairedSpawnTimingSmoke |= System.Array.Exists(args, a => a == "-ascentRuneAiTimingSmoke");
                // Elite chaser timing folds into enemyAttackTimingSmoke but keeps its own flag.
                // That lets the shared branch apply a stricter requirement and start a different
                // coroutine for it.
                bool enemyAttackTimingSmoke = eliteChaserTimingSmoke || System.Array.Exists(args, a => a == "-ascentEnemyAttackTimingSmoke");
                bool perfectDodgeSmoke = System.Array.Exists(args, a => a == "-ascentPerfectDodgeSmoke");
                bool hostileAttackSmoke = System.Array.Exists(args, a => a == "-ascentHostileAttackVisualSmoke");
                bool partyVisualSmoke = System.Array.Exists(args, a => a == "-ascentPartyVisualSmoke");
                bool specialistBoonSmoke = System.Array.Exists(args, a => a == "-ascentSpecialistBoonVisualSmoke");
                bool persistentPartyBoonAuraSmoke = System.Array.Exists(args, a => a == "-ascentPersistentPartyBoonAuraVisualSmoke");
                bool specialistEncounterSmoke = System.Array.Exists(args, a => a == "-ascentSpecialistEncounterSmoke");
                bool bossTargetSmoke = System.Array.Exists(args, a => a == "-ascentBossTargetVisualSmoke");
                bool bossRuneVolleySmoke = System.Array.Exists(args, a => a == "-ascentBossRuneVolleyVisualSmoke");
                bool runeSaturationSmoke = System.Array.Exists(args, a => a == "-ascentRuneSaturationVisualSmoke");
                bool bossRuneReactionSmoke = System.Array.Exists(args, a => a == "-ascentBossRuneReactionVisualSmoke");
                bool trinityClearSmoke = System.Array.Exists(args, a => a == "-ascentTrinityClearVisualSmoke");
                bool trinityBreakSmoke = System.Array.Exists(args, a => a == "-ascentTrinityBreakVisualSmoke");
                bool wardenAdaptSmoke = System.Array.Exists(args, a => a == "-ascentWardenAdaptVisualSmoke");
                bool wardenImpactSmoke = System.Array.Exists(args, a => a == "-ascentWardenImpactVisualSmoke");
                bool roleDefenseSmoke = System.Array.Exists(args, a => a == "-ascentRoleDefenseVisualSmoke");
                bool trinityRetaliationSmoke = System.Array.Exists(args, a => a == "-ascentTrinityRetaliationVisualSmoke");
                bool finalExecutionSmoke = System.Array.Exists(args, a => a == "-ascentFinalExecutionVisualSmoke");
                bool finisherSmoke = System.Array.Exists(args, a => a == "-ascentFinisherVisualSmoke");
                bool riftWardenSmoke = System.Array.Exists(args, a => a == "-ascentRiftWardenSmoke");
                bool riftWardenCageSmoke = System.Array.Exists(args, a => a == "-ascentRiftWardenCageSmoke");
                bool riftWardenRewardSmoke = System.Array.Exists(args, a => a == "-ascentRiftWardenRewardSmoke");
                bool riftWardenPhaseSmoke = System.Array.Exists(args, a => a == "-ascentRiftWardenPhaseSmoke");
                bool riftWardenArrivalSmoke = System.Array.Exists(args, a => a == "-ascentRiftWardenArrivalSmoke");
                bool riftWardenBeginSmoke = System.Array.Exists(args, a => a == "-ascentRiftWardenBeginSmoke");
                // The three warden hero locator flags share one branch below. The stress and
                // max-request flags become the two booleans passed to that capture.
                bool wardenHeroLocatorLod = System.Array.Exists(args, a => a == "-ascentWardenHeroLocatorLodSmoke");
                bool wardenHeroLocatorStress = System.Array.Exists(args, a => a == "-ascentWardenHeroLocatorStressSmoke");
                bool wardenHeroLocatorMaxRequest = System.Array.Exists(args, a => a == "-ascentWardenHeroLocatorMaxRequestSmoke");
                // Seven floor-warning and perception flags share one branch below. The plain
                // floor-warning flag only selects that branch and is not passed on, so with it
                // alone every argument of the capture is false.
                bool riftWardenFloorWarningSmoke = System.Array.Exists(args, a => a == "-ascentRiftWardenFloorWarningSmoke");
                bool riftWardenPerceptionSmoke = System.Array.Exists(args, a => a == "-ascentRiftWardenPerceptionSmoke");
                bool riftWardenFloorWarningFirstAttackHoldSmoke = System.Array.Exists(args, a => a == "-ascentRiftWardenFloorWarningFirstAttackHoldSmoke");
                bool riftWardenFloorWarningDodgeSmoke = System.Array.Exists(args, a => a == "-ascentRiftWardenFloorWarningDodgeSmoke");
                bool riftWardenFloorWarningPartySmoke = System.Array.Exists(args, a => a == "-ascentRiftWardenFloorWarningPartySmoke");
                bool riftWardenFloorWarningMobileSmoke = System.Array.Exists(args, a => a == "-ascentRiftWardenFloorWarningMobileSmoke");
                bool riftWardenFloorWarningStressSmoke = System.Array.Exists(args, a => a == "-ascentRiftWardenFloorWarningStressSmoke");
                bool riftWardenWeakPointSmoke = System.Array.Exists(args, a => a == "-ascentRiftWardenWeakPointSmoke");
                bool riftWardenShatterSmoke = System.Array.Exists(args, a => a == "-ascentRiftWardenShatterSmoke");

                // The first true condition wins and every later flag is ignored. For example,
                // passing both -ascentLumiAttackVisualSmoke and -ascentNoxRuneVisualSmoke runs
                // only the Lumi attack capture. The accessibility palette smoke beats every other
                // command-line flag.
                if (accessibilityPaletteSmoke)
                {
                    DevelopmentPresentationCaptureActive = true;
                    ChoosingHero = true;
                    SelectHero(HeroRoleId.Lumi, 0f, 0.5f);
                    // A 999-second spawn protection window is set after the hero is selected.
                    // Branches that skip this assignment leave SpawnProtectionRemaining as the
                    // earlier setup left it.
                    SpawnProtectionRemaining = 999f;
                    StartCoroutine(DevelopmentRunAccessibilityPaletteSmoke());
                }
                else if (System.Array.Exists(args, a => a == "-ascentBossOcclusionVisualProbe"))
                {
                    // Boss capture setup keeps a fixed order. The capture and Rift Warden force
                    // fields and ChoosingHero are set first, so they already hold their values
                    // when BeginBossPlaytest runs. The probe component is added last and receives
                    // this instance.
                    DevelopmentPresentationCaptureActive = true;
                    developmentForceRiftWarden = true;
                    ChoosingHero = true;
                    BeginBossPlaytest();
                    SpawnProtectionRemaining = 999f;
                    gameObject.AddComponent<BossOcclusionVisualProbe>().Begin(this);
                }
                else if (System.Array.Exists(args, a => a == "-ascentSanctumVisualSmoke"))
                {
                    DevelopmentPresentationCaptureActive = true;
                    developmentForceRiftWarden = true;
                    ChoosingHero = true;
                    BeginBossPlaytest();
                    SpawnProtectionRemaining = 999f;
                    gameObject.AddComponent<SanctumShowcaseProbe>().Begin(this);
                }
                else if (downedShowcase)
                {
                    // The downed, rescue handoff, bleedout, companion revive, rescue interrupt,
                    // boss revive, evade and party stress captures share one setup. Each forces
                    // the Rift Warden, starts the boss playtest, moves to phase 3 and sets 999
                    // seconds of protection, and only the started coroutine differs.
                    DevelopmentPresentationCaptureActive = true;
                    developmentForceRiftWarden = true;
                    ChoosingHero = true;
                    BeginBossPlaytest();
                    // The boss phase is applied only after BeginBossPlaytest, here and in every
                    // other branch that sets one.
                    DevelopmentSetBossPhase(3);
                    SpawnProtectionRemaining = 999f;
                    StartCoroutine(RunDevelopmentDownedCameraCapture());
                }
                else if (playerRescueHandoffCapture)
                {
                    DevelopmentPresentationCaptureActive = true;
                    developmentForceRiftWarden = true;
                    ChoosingHero = true;
                    BeginBossPlaytest();
                    DevelopmentSetBossPhase(3);
                    SpawnProtectionRemaining = 999f;
                    StartCoroutine(PlayerRescueHandoffRuntimeCapture());
                }
                else if (playerBleedoutCapture)
                {
                    DevelopmentPresentationCaptureActive = true;
                    developmentForceRiftWarden = true;
                    ChoosingHero = true;
                    BeginBossPlaytest();
                    DevelopmentSetBossPhase(3);
                    SpawnProtectionRemaining = 999f;
                    StartCoroutine(PlayerBleedoutCaptureSequence());
                }
                else if (playerCompanionReviveCapture)
                {
                    DevelopmentPresentationCaptureActive = true;
                    developmentForceRiftWarden = true;
                    ChoosingHero = true;
                    BeginBossPlaytest();
                    DevelopmentSetBossPhase(3);
                    SpawnProtectionRemaining = 999f;
                    StartCoroutine(PlayerCompanionReviveCaptureSequence());
                }
                else if (companionRescueInterruptCapture)
                {
                    DevelopmentPresentationCaptureActive = true;
                    developmentForceRiftWarden = true;
                    ChoosingHero = true;
                    BeginBossPlaytest();
                    DevelopmentSetBossPhase(3);
                    SpawnProtectionRemaining = 999f;
                    StartCoroutine(CaptureCompanionRescueInterrupt());
                }
                else if (companionBossReviveCapture)
                {
                    DevelopmentPresentationCaptureActive = true;
                    developmentForceRiftWarden = true;
                    ChoosingHero = true;
                    BeginBossPlaytest();
                    DevelopmentSetBossPhase(3);
                    SpawnProtectionRemaining = 999f;
                    StartCoroutine(CaptureCompanionBossRevive());
                }
                else if (companionBossEvadeCapture)
                {
                    DevelopmentPresentationCaptureActive = true;
                    developmentForceRiftWarden = true;
                    ChoosingHero = true;
                    BeginBossPlaytest();
                    DevelopmentSetBossPhase(3);
                    SpawnProtectionRemaining = 999f;
                    StartCoroutine(DevelopmentCompanionBossEvadeCapture());
                }
                else if (bossPartyStressCapture)
                {
                    DevelopmentPresentationCaptureActive = true;
                    developmentForceRiftWarden = true;
                    ChoosingHero = true;
                    BeginBossPlaytest();
                    DevelopmentSetBossPhase(3);
                    SpawnProtectionRemaining = 999f;
                    StartCoroutine(DevelopmentRunBossPartyStressCapture());
                }
                else if (riftWardenShatterSmoke)
                {
                    // The shatter capture forces the Rift Warden like the captures above. It also
                    // removes companions and sets no 999-second spawn protection.
                    DevelopmentPresentationCaptureActive = true;
                    developmentForceRiftWarden = true;
                    ChoosingHero = true;
                    BeginBossPlaytest();
                    // Companions are cleared after the playtest has begun and before the phase
                    // change.
                    ClearCompanionsForNetwork();
                    DevelopmentSetBossPhase(3);
                    StartCoroutine(DevelopmentRunRiftWardenShatterSmoke());
                }
                else if (lumiAttackSmoke)
                {
                    // The Lumi attack, Lumi transition, Bram shield and Nox rune captures share
                    // one setup. Each starts the boss playtest without forcing the Rift Warden or
                    // setting a phase, clears companions, sets 999 seconds of protection and then
                    // starts its own coroutine.
                    DevelopmentPresentationCaptureActive = true;
                    ChoosingHero = true;
                    BeginBossPlaytest();
                    ClearCompanionsForNetwork();
                    SpawnProtectionRemaining = 999f;
                    StartCoroutine(DevelopmentRunLumiComboVisualCapture());
                }
                else if (lumiTransitionSmoke)
                {
                    DevelopmentPresentationCaptureActive = true;
                    ChoosingHero = true;
                    BeginBossPlaytest();
                    ClearCompanionsForNetwork();
                    SpawnProtectionRemaining = 999f;
                    StartCoroutine(DevelopmentRunLumiTransitionVisualCapture());
                }
                else if (bramShieldSmoke)
                {
                    DevelopmentPresentationCaptureActive = true;
                    ChoosingHero = true;
                    BeginBossPlaytest();
                    ClearCompanionsForNetwork();
                    SpawnProtectionRemaining = 999f;
                    StartCoroutine(DevelopmentRunBramShieldVisualCapture());
                }
                else if (bramDashCombatSmoke)
                {
                    DevelopmentPresentationCaptureActive = true;
                    ChoosingHero = true;
                    // Bram dash combat uses SelectHero rather than the boss playtest. Its fixed
                    // seed is assigned before SelectHero, replacing the clock-based or sampler
                    // seed chosen at the top of the method. The review flag is then handed to the
                    // capture coroutine.
                    RunSeed = 651282;
                    SelectHero(HeroRoleId.Bram, 0f, 0.5f);
                    SpawnProtectionRemaining = 999f;
                    StartCoroutine(Quality1080CameraSmokeCo(bramDashCombatReview));
                }
                else if (hero != null)
                {
                    // Strips the prefix, so -ascentLocalHeroLocatorCapture=nox yields nox, which
                    // TryParse with ignoreCase true maps to HeroRoleId.Nox. Enum.TryParse also
                    // accepts numeric text, which passes only if its value equals Lumi or Nox.
                    string name = hero.Substring("-ascentLocalHeroLocatorCapture=".Length);
                    if (System.Enum.TryParse<HeroRoleId>(name, true, out HeroRoleId role) &&
                        (role == HeroRoleId.Lumi || role == HeroRoleId.Nox))
                    {
                        DevelopmentPresentationCaptureActive = true;
                        ChoosingHero = true;
                        // The seed is fixed before the hero is selected. The parsed role, not a
                        // constant, goes to both SelectHero and the locator probe.
                        RunSeed = 651282;
                        SelectHero(role, 0f, 0.5f);
                        SpawnProtectionRemaining = 999f;
                        StartCoroutine(LocalHeroLocatorProbe(role));
                    }
                    else
                    {
                        // Any other result leads here: Bram, an empty name, or text that names no
                        // member. The rejected name is logged and the application quits with exit
                        // code 63 without starting a capture.
                        Debug.LogError($"[LocalHeroLocatorCapture] unsupported role={name}");
                        Application.Quit(63);
                    }
                }
                else if (noxRuneSmoke)
                {
                    DevelopmentPresentationCaptureActive = true;
                    ChoosingHero = true;
                    BeginBossPlaytest();
                    ClearCompanionsForNetwork();
                    SpawnProtectionRemaining = 999f;
                    StartCoroutine(DevelopmentRunNoxRuneVisualCapture());
                }
                else if (riftWardenWeakPointSmoke)
                {
                    // The weak-point capture matches the shatter setup: forced Rift Warden,
                    // companions cleared, phase 3 and no 999-second protection.
                    DevelopmentPresentationCaptureActive = true;
                    developmentForceRiftWarden = true;
                    ChoosingHero = true;
                    BeginBossPlaytest();
                    ClearCompanionsForNetwork();
                    DevelopmentSetBossPhase(3);
                    StartCoroutine(DevelopmentRunRiftWardenWeakPointSmoke());
                }
                else if (riftWardenArrivalSmoke)
                {
                    // The arrival and first-attack captures fix RunSeed before BeginBossPlaytest.
                    // They set no boss phase, so the boss stays in whatever phase the playtest
                    // leaves.
                    DevelopmentPresentationCaptureActive = true;
                    developmentForceRiftWarden = true;
                    ChoosingHero = true;
                    RunSeed = 424244;
                    BeginBossPlaytest();
                    StartCoroutine(RunRiftWardenArrivalSmoke());
                }
                else if (riftWardenBeginSmoke)
                {
                    DevelopmentPresentationCaptureActive = true;
                    developmentForceRiftWarden = true;
                    ChoosingHero = true;
                    RunSeed = 424244;
                    BeginBossPlaytest();
                    StartCoroutine(DevelopmentRunRiftWardenFirstAttackCapture());
                }
                else if (wardenHeroLocatorLod || wardenHeroLocatorStress || wardenHeroLocatorMaxRequest)
                {
                    // One coroutine serves all three locator flags. The first argument is true for
                    // stress or max-request, and the second only for max-request. So the LOD flag
                    // alone passes false, false; stress passes true, false; and max-request passes
                    // true, true.
                    DevelopmentPresentationCaptureActive = true;
                    developmentForceRiftWarden = true;
                    ChoosingHero = true;
                    RunSeed = 424244;
                    BeginBossPlaytest();
                    DevelopmentSetBossPhase(3);
                    SpawnProtectionRemaining = 999f;
                    StartCoroutine(DevelopmentRunWardenHeroLocatorActions(
                        wardenHeroLocatorStress || wardenHeroLocatorMaxRequest, wardenHeroLocatorMaxRequest));
                }
                else if (riftWardenFloorWarningSmoke || riftWardenPerceptionSmoke ||
                    riftWardenFloorWarningFirstAttackHoldSmoke || riftWardenFloorWarningDodgeSmoke ||
                    riftWardenFloorWarningPartySmoke || riftWardenFloorWarningMobileSmoke ||
                    riftWardenFloorWarningStressSmoke)
                {
                    // Floor-warning captures run in phase 2 with a fixed seed. The six flags are
                    // passed positionally, perception first and stress last, so their order must
                    // match the parameters of the coroutine.
                    DevelopmentPresentationCaptureActive = true;
                    developmentForceRiftWarden = true;
                    ChoosingHero = true;
                    RunSeed = 424244;
                    BeginBossPlaytest();
                    DevelopmentSetBossPhase(2);
                    StartCoroutine(CaptureRiftWardenFloorWarning(
                        riftWardenPerceptionSmoke, riftWardenFloorWarningFirstAttackHoldSmoke,
                        riftWardenFloorWarningDodgeSmoke, riftWardenFloorWarningPartySmoke,
                        riftWardenFloorWarningMobileSmoke, riftWardenFloorWarningStressSmoke));
                }
                else if (riftWardenPhaseSmoke)
                {
                    // The phase capture sets neither a phase nor a seed. It starts from the phase
                    // BeginBossPlaytest leaves and from the seed chosen at the top of the method.
                    DevelopmentPresentationCaptureActive = true;
                    developmentForceRiftWarden = true;
                    ChoosingHero = true;
                    BeginBossPlaytest();
                    StartCoroutine(DevelopmentRunRiftWardenPhaseSmoke());
                }
                else if (riftWardenRewardSmoke)
                {
                    // The reward and cage captures force the Rift Warden and run phase 3 without
                    // clearing companions and without the 999-second protection.
                    DevelopmentPresentationCaptureActive = true;
                    developmentForceRiftWarden = true;
                    ChoosingHero = true;
                    BeginBossPlaytest();
                    DevelopmentSetBossPhase(3);
                    StartCoroutine(DevelopmentRunRiftWardenRewardSmoke());
                }
                else if (riftWardenCageSmoke)
                {
                    DevelopmentPresentationCaptureActive = true;
                    developmentForceRiftWarden = true;
                    ChoosingHero = true;
                    BeginBossPlaytest();
                    DevelopmentSetBossPhase(3);
                    StartCoroutine(DevelopmentRunRiftWardenCageSmoke());
                }
                else if (riftWardenSmoke)
                {
                    // The chain tests the plain Rift Warden smoke after every other flag named
                    // after the Rift Warden, so any of those overrides it. It runs in phase 2.
                    DevelopmentPresentationCaptureActive = true;
                    developmentForceRiftWarden = true;
                    ChoosingHero = true;
                    BeginBossPlaytest();
                    DevelopmentSetBossPhase(2);
                    StartCoroutine(DevelopmentRunRiftWardenSmoke());
                }
                else if (resultTransitionSmoke)
                {
                    // The two result smokes select Lumi instead of starting a boss playtest and do
                    // not turn on presentation capture mode. The transition smoke wins when both
                    // result flags are present.
                    ChoosingHero = true;
                    SelectHero(HeroRoleId.Lumi, 0f, 0.5f);
                    SpawnProtectionRemaining = 999f;
                    StartCoroutine(DevelopmentRunResultTransitionSmoke());
                }
                else if (resultPresentationSmoke)
                {
                    ChoosingHero = true;
                    SelectHero(HeroRoleId.Lumi, 0f, 0.5f);
                    SpawnProtectionRemaining = 999f;
                    StartCoroutine(DevelopmentRunResultPresentationSmoke());
                }
                else if (partyVisualSmoke)
                {
                    // The wave is set to 3 before the hero is chosen, and the loop below appends
                    // Combat entries until RouteHistory holds at least three. With only the single
                    // entry added at the top, two entries are appended; with three or more already
                    // present, nothing is added.
                    DevelopmentPresentationCaptureActive = true;
                    ChoosingHero = true;
                    Wave = 3;
                    while (RouteHistory.Count < Wave) RouteHistory.Add(ExpeditionRoomType.Combat);
                    SelectHero(HeroRoleId.Lumi, 0f, 0.5f);
                    SpawnProtectionRemaining = 999f;
                    StartCoroutine(RunDevelopmentPartyVisualCapture());
                }
                else if (specialistBoonSmoke)
                {
                    DevelopmentPresentationCaptureActive = true;
                    ChoosingHero = true;
                    Wave = 3;
                    while (RouteHistory.Count < Wave) RouteHistory.Add(ExpeditionRoomType.Combat);
                    SelectHero(HeroRoleId.Lumi, 0f, 0.5f);
                    SpawnProtectionRemaining = 999f;
                    StartCoroutine(DevelopmentRunSpecialistBoonVisualCapture());
                }
                else if (persistentPartyBoonAuraSmoke)
                {
                    DevelopmentPresentationCaptureActive = true;
                    ChoosingHero = true;
                    Wave = 3;
                    while (RouteHistory.Count < Wave) RouteHistory.Add(ExpeditionRoomType.Combat);
                    SelectHero(HeroRoleId.Lumi, 0f, 0.5f);
                    SpawnProtectionRemaining = 999f;
                    StartCoroutine(DevelopmentRunPersistentPartyBoonAuraCapture());
                }
                else if (specialistEncounterSmoke)
                {
                    DevelopmentPresentationCaptureActive = true;
                    ChoosingHero = true;
                    SelectHero(HeroRoleId.Lumi, 0f, 0.5f);
                    SpawnProtectionRemaining = 999f;
                    StartCoroutine(DevelopmentRunSpecialistEncounterCapture());
                }
                else if (bossTargetSmoke)
                {
                    // The boss target capture runs the boss playtest in phase 2, without forcing
                    // the Rift Warden and without spawn protection.
                    DevelopmentPresentationCaptureActive = true;
                    ChoosingHero = true;
                    BeginBossPlaytest();
                    DevelopmentSetBossPhase(2);
                    StartCoroutine(DevelopmentRunBossTargetVisualCapture());
                }
                else if (bossRuneVolleySmoke)
                {
                    // The rune volley and rune saturation captures run phase 3 without forcing the
                    // Rift Warden and without protection. The rune reaction capture that follows
                    // is set up the same way but adds the 999-second window.
                    DevelopmentPresentationCaptureActive = true;
                    ChoosingHero = true;
                    BeginBossPlaytest();
                    DevelopmentSetBossPhase(3);
                    StartCoroutine(DevelopmentRunBossRuneVolleyVisualCapture());
                }
                else if (runeSaturationSmoke)
                {
                    DevelopmentPresentationCaptureActive = true;
                    ChoosingHero = true;
                    BeginBossPlaytest();
                    DevelopmentSetBossPhase(3);
                    StartCoroutine(DevelopmentRunRuneSaturationVisualCapture());
                }
                else if (bossRuneReactionSmoke)
                {
                    DevelopmentPresentationCaptureActive = true;
                    ChoosingHero = true;
                    BeginBossPlaytest();
                    DevelopmentSetBossPhase(3);
                    SpawnProtectionRemaining = 999f;
                    StartCoroutine(DevelopmentRunBossRunePartyReactionVisualCapture());
                }
                else if (trinityClearSmoke)
                {
                    // The trinity clear, trinity break, trinity retaliation, final execution and
                    // finisher captures share the same phase-3 setup, with no forced Rift Warden
                    // and no spawn protection.
                    DevelopmentPresentationCaptureActive = true;
                    ChoosingHero = true;
                    BeginBossPlaytest();
                    DevelopmentSetBossPhase(3);
                    StartCoroutine(DevelopmentRunTrinityClearVisualCapture());
                }
                else if (trinityBreakSmoke)
                {
                    DevelopmentPresentationCaptureActive = true;
                    ChoosingHero = true;
                    BeginBossPlaytest();
                    DevelopmentSetBossPhase(3);
                    StartCoroutine(DevelopmentRunTrinityBreakVisualCapture());
                }
                else if (wardenAdaptSmoke)
                {
                    // The warden adapt, warden impact and role defense captures force the Rift
                    // Warden, run phase 3 and add the 999-second protection window.
                    DevelopmentPresentationCaptureActive = true;
                    developmentForceRiftWarden = true;
                    ChoosingHero = true;
                    BeginBossPlaytest();
                    DevelopmentSetBossPhase(3);
                    SpawnProtectionRemaining = 999f;
                    StartCoroutine(DevelopmentRunWardenAdaptVisualCapture());
                }
                else if (wardenImpactSmoke)
                {
                    DevelopmentPresentationCaptureActive = true;
                    developmentForceRiftWarden = true;
                    ChoosingHero = true;
                    BeginBossPlaytest();
                    DevelopmentSetBossPhase(3);
                    SpawnProtectionRemaining = 999f;
                    StartCoroutine(DevelopmentRunWardenImpactVisualCapture());
                }
                else if (roleDefenseSmoke)
                {
                    DevelopmentPresentationCaptureActive = true;
                    developmentForceRiftWarden = true;
                    ChoosingHero = true;
                    BeginBossPlaytest();
                    DevelopmentSetBossPhase(3);
                    SpawnProtectionRemaining = 999f;
                    StartCoroutine(DevelopmentRunRoleDefenseVisualCapture());
                }
                else if (trinityRetaliationSmoke)
                {
                    DevelopmentPresentationCaptureActive = true;
                    ChoosingHero = true;
                    BeginBossPlaytest();
                    DevelopmentSetBossPhase(3);
                    StartCoroutine(DevelopmentRunTrinityRetaliationVisualCapture());
                }
                else if (finalExecutionSmoke)
                {
                    DevelopmentPresentationCaptureActive = true;
                    ChoosingHero = true;
                    BeginBossPlaytest();
                    DevelopmentSetBossPhase(3);
                    // The final execution flag is the only flag that starts
                    // VisualPerformanceProbe.
                    StartCoroutine(VisualPerformanceProbe());
                }
                else if (finisherSmoke)
                {
                    DevelopmentPresentationCaptureActive = true;
                    ChoosingHero = true;
                    BeginBossPlaytest();
                    DevelopmentSetBossPhase(3);
                    StartCoroutine(DevelopmentRunFinisherVisualCapture());
                }
                else if (mobilePerformanceSmoke || nativeMobilePerformanceSmoke)
                {
                    // The mobile performance run uses wave 3 with Nox and a route padded to three
                    // entries, without presentation capture mode. It passes the label wave3,
                    // false, whether the native flag was given, and the heavy flag.
                    ChoosingHero = true;
                    Wave = 3;
                    while (RouteHistory.Count < Wave) RouteHistory.Add(ExpeditionRoomType.Combat);
                    SelectHero(HeroRoleId.Nox, 0f, 0.5f);
                    SpawnProtectionRemaining = 999f;
                    StartCoroutine(DevelopmentRunMobilePerformanceSmoke("wave3", false, nativeMobilePerformanceSmoke, mobileHeavyPerformanceSmoke));
                }
                else if (mobileWardenPerformanceSmoke || nativeWardenPerformanceSmoke)
                {
                    // The warden performance run uses boss phase 3 with the label boss-phase3 and
                    // true as the second argument. It forces no Rift Warden and sets no spawn
                    // protection. If both a mobile flag and a warden flag are given, the wave-3
                    // branch above wins.
                    ChoosingHero = true;
                    BeginBossPlaytest();
                    DevelopmentSetBossPhase(3);
                    StartCoroutine(DevelopmentRunMobilePerformanceSmoke("boss-phase3", true, nativeWardenPerformanceSmoke, mobileHeavyPerformanceSmoke));
                }
                else if (cameraVisibilitySmoke)
                {
                    // The camera visibility smoke selects Lumi with spawn protection and keeps
                    // companions, because it does not call ClearCompanionsForNetwork.
                    ChoosingHero = true;
                    SelectHero(HeroRoleId.Lumi, 0f, 0.5f);
                    SpawnProtectionRemaining = 999f;
                    StartCoroutine(CameraVisibilitySmokeCo());
                }
                else if (protectedLocomotionSmoke)
                {
                    // This branch is shared by the hero animation and locomotion transition flags.
                    // Companions are cleared, and locomotionTransitionSmoke chooses the transition
                    // coroutine over the hero animation coroutine.
                    ChoosingHero = true;
                    SelectHero(HeroRoleId.Lumi, 0f, 0.5f);
                    ClearCompanionsForNetwork();
                    SpawnProtectionRemaining = 999f;
                    StartCoroutine(locomotionTransitionSmoke ? DevelopmentRunLocomotionTransitionSmoke() : DevelopmentRunHeroAnimationSmoke());
                }
                else if (reviveProbe)
                {
                    // The revive approach smoke keeps companions, unlike the locomotion and attack
                    // smokes around it.
                    ChoosingHero = true;
                    SelectHero(HeroRoleId.Lumi, 0f, 0.5f);
                    SpawnProtectionRemaining = 999f;
                    StartCoroutine(DevelopmentRunReviveApproachSmoke());
                }
                else if (hostileAttackSmoke)
                {
                    // Invoke finds DevelopmentRunHostileAttackTest by name on this component and
                    // calls it once after 3 seconds of scaled game time. nameof keeps that string
                    // matched to the method name.
                    ChoosingHero = true;
                    SelectHero(HeroRoleId.Lumi, 0f, 0.5f);
                    ClearCompanionsForNetwork();
                    SpawnProtectionRemaining = 999f;
                    Invoke(nameof(DevelopmentRunHostileAttackTest), 3f);
                }
                else if (perfectDodgeSmoke)
                {
                    // The perfect dodge test uses the same setup and the same 3-second delay as
                    // the hostile attack test.
                    ChoosingHero = true;
                    SelectHero(HeroRoleId.Lumi, 0f, 0.5f);
                    ClearCompanionsForNetwork();
                    SpawnProtectionRemaining = 999f;
                    Invoke(nameof(DevelopmentRunPerfectDodgeTest), 3f);
                }
                else if (hostileTimingTraceRequested)
                {
                    // Trace mode only turns on the static attack-timing trace on EnemyAgent and
                    // selects the hero. It starts no coroutine or timed call, so play continues
                    // normally with tracing on. This method never turns the static flag off again.
                    EnemyAgent.DevelopmentTraceAttackTiming = true;
                    ChoosingHero = true;
                    SelectHero(HeroRoleId.Lumi, 0f, 0.5f);
                    ClearCompanionsForNetwork();
                    SpawnProtectionRemaining = 999f;
                }
                else if (enemyAnimationEventSmoke)
                {
                    ChoosingHero = true;
                    // The seed is fixed through SetRunSeed before BeginBossPlaytest, as in the
                    // paired-spawn and elite chaser branches below.
                    SetRunSeed("740002");
                    BeginBossPlaytest();
                    ClearCompanionsForNetwork();
                    SpawnProtectionRemaining = 999f;
                    StartCoroutine(RunDevelopmentEnemyAnimationEventSmoke());
                }
                else if (pairedSpawnTimingSmoke)
                {
                    // Paired-spawn timing needs three things: the manual play review scope, no
                    // running network session, and a graphics device other than Null.
                    // Active?.IsRunning == true is false when there is no active launcher, so a
                    // missing launcher does not block the run.
                    bool modelUnavailable =
                        !DevelopmentStorageScope.ManualPlayReview ||
                        NetworkSessionLauncher.Active?.IsRunning == true ||
                        UnityEngine.SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;
                    if (modelUnavailable)
                    {
                        // If any requirement fails, the reason is logged and the application quits
                        // with exit code 98 before any further setup.
                        Debug.LogError("[PairedSpawnTiming] rendered offline manual review required.");
                        Application.Quit(98);
                    }
                    else
                    {
                        // Detailed and traced attack timing are both switched on for every
                        // paired-spawn variant before the boss playtest begins.
                        EnemyAgent.DevelopmentDetailedAttackTiming = true;
                        EnemyAgent.DevelopmentTraceAttackTiming = true;
                        ChoosingHero = true;
                        SetRunSeed("740002");
                        BeginBossPlaytest();
                        ClearCompanionsForNetwork();
                        SpawnProtectionRemaining = 999f;
                        // The arguments are read again to pick the coroutine. The contact-LOD and
                        // load flags start RunContactLodReview, and the rune AI flag starts the
                        // rune AI probe. Anything else falls through to the paired-spawn probe,
                        // and the first match in this order wins.
                        if (System.Array.Exists(args, a => a == "-ascentChaserContactLodSmoke")) StartCoroutine(RunContactLodReview());
                        else if (System.Array.Exists(args, a => a == "-ascentChaserHighLoadContactLodSmoke")) StartCoroutine(RunContactLodReview());
                        else if (System.Array.Exists(args, a => a == "-ascentChaserStressContactLodSmoke")) StartCoroutine(RunContactLodReview());
                        else if (System.Array.Exists(args, a => a == "-ascentChaserHighLoadStateSmoke")) StartCoroutine(RunContactLodReview());
                        else if (System.Array.Exists(args, a => a == "-ascentChaserMaxLoadContactLodSmoke")) StartCoroutine(RunContactLodReview());
                        else if (System.Array.Exists(args, a => a == "-ascentRuneAiTimingSmoke")) StartCoroutine(DevelopmentRunRuneAiTimingProbe());
                        else StartCoroutine(DevelopmentPairedSpawnTimingProbe());
                    }
                }
                else if (enemyAttackTimingSmoke)
                {
                    // Only the elite chaser variant is gated here. It needs the manual review
                    // scope and no running network session, but unlike the paired-spawn check it
                    // does not test the graphics device. The plain enemy attack timing smoke
                    // always proceeds.
                    bool modelUnavailable = eliteChaserTimingSmoke &&
                        (!DevelopmentStorageScope.ManualPlayReview ||
                         NetworkSessionLauncher.Active?.IsRunning == true);
                    if (modelUnavailable)
                    {
                        // A failed elite chaser requirement logs the reason and quits with exit
                        // code 97.
                        Debug.LogError("[ChaserTimingIsolation] isolated offline manual review required.");
                        Application.Quit(97);
                    }
                    else
                    {
                        // Detailed timing is on for elite chaser runs, or for the plain timing
                        // smoke when -ascentDetailedAttackTiming is also passed. Tracing is always
                        // on in this branch.
                        EnemyAgent.DevelopmentDetailedAttackTiming =
                            eliteChaserTimingSmoke || System.Array.Exists(args, a => a == "-ascentDetailedAttackTiming");
                        EnemyAgent.DevelopmentTraceAttackTiming = true;
                        ChoosingHero = true;
                        // Only the elite chaser run fixes the seed. The plain timing smoke keeps
                        // the seed chosen at the top of the method.
                        if (eliteChaserTimingSmoke)
                            SetRunSeed("740002");
                        BeginBossPlaytest();
                        ClearCompanionsForNetwork();
                        SpawnProtectionRemaining = 999f;
                        StartCoroutine(eliteChaserTimingSmoke
                            ? DevelopmentChaserTimingIsolation()
                            : RunDevelopmentEnemyAttackTimingSmoke());
                    }
                }
                else if (enemyHitSmoke)
                {
                    // The hit, stagger and death steps are timed with Invoke at 3, 5.6 and 8.4
                    // seconds, leaving 2.6 and then 2.8 seconds between steps. Each call runs once
                    // on this component.
                    ChoosingHero = true;
                    SelectHero(HeroRoleId.Lumi, 0f, 0.5f);
                    ClearCompanionsForNetwork();
                    SpawnProtectionRemaining = 999f;
                    Invoke(nameof(DevelopmentShowcaseEnemyHit), 3f);
                    Invoke(nameof(DevelopmentShowcaseEnemyStagger), 5.6f);
                    Invoke(nameof(DevelopmentShowcaseEnemyDeath), 8.4f);
                }
                else if (locomotionSmoke)
                {
                    // The three locomotion showcases start at 2.8 seconds and follow every 4.2
                    // seconds, at 7 and 11.2, in Lumi, Bram, Nox order.
                    ChoosingHero = true;
                    SelectHero(HeroRoleId.Lumi, 0f, 0.5f);
                    ClearCompanionsForNetwork();
                    SpawnProtectionRemaining = 999f;
                    Invoke(nameof(DevelopmentShowcaseLumiLocomotion), 2.8f);
                    Invoke(nameof(DevelopmentShowcaseBramLocomotion), 7f);
                    Invoke(nameof(DevelopmentShowcaseNoxLocomotion), 11.2f);
                }
                else if (heroReactionSmoke)
                {
                    // The reaction showcases run at 2.8, 6.8 and 10.8 seconds, four seconds apart,
                    // in Lumi, Bram, Nox order.
                    ChoosingHero = true;
                    SelectHero(HeroRoleId.Lumi, 0f, 0.5f);
                    ClearCompanionsForNetwork();
                    SpawnProtectionRemaining = 999f;
                    Invoke(nameof(DevelopmentShowcaseLumiReaction), 2.8f);
                    Invoke(nameof(DevelopmentShowcaseBramReaction), 6.8f);
                    Invoke(nameof(DevelopmentShowcaseNoxReaction), 10.8f);
                }
                else if (heroAttackSmoke)
                {
                    // The attack showcases use the same 2.8, 6.8 and 10.8 second schedule as the
                    // reaction showcases.
                    ChoosingHero = true;
                    SelectHero(HeroRoleId.Lumi, 0f, 0.5f);
                    ClearCompanionsForNetwork();
                    SpawnProtectionRemaining = 999f;
                    Invoke(nameof(DevelopmentShowcaseLumiAttack), 2.8f);
                    Invoke(nameof(DevelopmentShowcaseBramAttack), 6.8f);
                    Invoke(nameof(DevelopmentShowcaseNoxAttack), 10.8f);
                }
                else if (showcase)
                {
                    // The battle visual showcase uses a tighter three-second spacing, at 2.8, 5.8
                    // and 8.8 seconds.
                    ChoosingHero = true;
                    SelectHero(HeroRoleId.Lumi, 0f, 0.5f);
                    ClearCompanionsForNetwork();
                    SpawnProtectionRemaining = 999f;
                    Invoke(nameof(DevelopmentShowcaseLumi), 2.8f);
                    Invoke(nameof(DevelopmentShowcaseBram), 5.8f);
                    Invoke(nameof(DevelopmentShowcaseNox), 8.8f);
                }
                else if (System.Array.Exists(args, a => a == "-ascentBossVisualSmoke") ||
                    bossLocomotionShowcase || bossTransitionShowcase || bossBarsShowcase)
                {
                    // The plain boss visual smoke starts the boss playtest with no phase change.
                    // The transition and bars showcases move to phase 3 and the locomotion
                    // showcase to phase 2. If several of these flags are given, phase 3 wins
                    // because it is tested first.
                    ChoosingHero = true;
                    BeginBossPlaytest();
                    if (bossTransitionShowcase || bossBarsShowcase) DevelopmentSetBossPhase(3);
                    else if (bossLocomotionShowcase) DevelopmentSetBossPhase(2);
                    // The fissure is primed only for the bars showcase, after its phase has been
                    // set.
                    if (bossBarsShowcase) DevelopmentPrimeBossFissure();
                    // The weak point opens one second later for any of the three showcase flags,
                    // but not for the plain boss visual smoke.
                    if (bossLocomotionShowcase || bossTransitionShowcase || bossBarsShowcase)
                        Invoke(nameof(DevelopmentOpenBossWeakPoint), 1f);
                }
                else
                {
                    // With no scenario flag, the manual play review scope can still attach the
                    // normal expedition probe or start the seal route probe. The expedition probe
                    // wins if both flags are given, and neither runs outside that scope.
                    if (DevelopmentStorageScope.ManualPlayReview && System.Array.Exists(args, a => a == "-ascentNormalExpeditionProbe"))
                        gameObject.AddComponent<NormalExpeditionProbe>().Begin(this);
                    else if (DevelopmentStorageScope.ManualPlayReview && System.Array.Exists(args, a => a == "-ascentManualSealRouteProbe"))
                        StartCoroutine(DevelopmentRunManualSealRouteProbe());
                    // ChoosingHero is set to true on every plain start, after either probe has
                    // been started.
                    ChoosingHero = true;
                }
            }
        }
    }
}
