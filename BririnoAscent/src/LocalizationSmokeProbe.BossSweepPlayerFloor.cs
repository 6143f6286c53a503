/*
 * Runs a scripted live-clock smoke case in which the player stands on a floor while the RiftWarden
 * boss attacks, with the case and the hero chosen by command-line arguments. SweepFloorRun.Run
 * first checks the arguments and runtime conditions and prepares the boss room. It then snapshots
 * the enabled flags of the game, enemies and companions, the input settings and the binding
 * overrides. After staging positions, it hands control to a routed-input sweep that reads and
 * writes a shared SweepFloorScenario object. A finally block restores the snapshot and exports the
 * trace on both passing and failing paths, and a passing run logs a summary and quits with exit
 * code 0. SweepFloorPredicates supplies lazily cached delegates for the LINQ filters, and
 * PhaseTwoFloorSavedState holds a comparable snapshot with its own Restore.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public sealed partial class LocalizationSmokeProbe : MonoBehaviour
    {
        /// <summary>
        /// Builds a SweepFloorRun carrying the game and this probe and returns its Run iterator;
        /// because Run is an iterator, none of its checks or staging happen until the caller starts
        /// enumerating it.
        /// </summary>
        private IEnumerator BossSweepPlayerFloorSteps(AscentGame game)
        {
            return new SweepFloorRun { game = game, probe = this }.Run();
        }

        private sealed partial class PhaseTwoFloorSavedState
        {
            public LocalizationSmokeProbe.PhaseTwoFloorScenario scenario;
            private bool gameEnabled;
            /// <summary>
            /// enemies and enemiesEnabled are parallel arrays, so entry i of one describes entry i
            /// of the other.
            /// </summary>
            private EnemyAgent[] enemies;
            private bool[] enemiesEnabled;
            private UnityEngine.InputSystem.InputSettings previousSettings;
            private UnityEngine.InputSystem.InputSettings probeSettings;
            private bool previousRunInBackground;
            private int index;

            /// <summary>
            /// Undoes changes in a fixed order: clears the player's transient input, restores the
            /// game's enabled flag and then each enemy's flag by index, puts back the input
            /// settings and runInBackground, and destroys the settings copy only after the original
            /// is reinstalled.
            /// </summary>
            private void Restore()
            {
                this.scenario.player.ClearTransientInput();
                this.scenario.game.enabled = this.gameEnabled;
                for (this.index = 0; this.index < this.enemies.Length; this.index++)
                    if (this.enemies[this.index] != null)
                        this.enemies[this.index].enabled = this.enemiesEnabled[this.index];
                UnityEngine.InputSystem.InputSystem.settings = this.previousSettings;
                UnityEngine.Application.runInBackground = this.previousRunInBackground;
                UnityEngine.Object.Destroy(this.probeSettings);
            }
        }

        /// <summary>
        /// Exposes only static cached delegates and instance predicate methods; the single Instance
        /// is the target that every cached delegate binds to.
        /// </summary>
        [System.Serializable]
        private sealed class SweepFloorPredicates
        {
            public static readonly LocalizationSmokeProbe.SweepFloorPredicates Instance = new LocalizationSmokeProbe.SweepFloorPredicates();
            /// <summary>
            /// Each Cached field starts null and is filled by the first call site that needs it
            /// through ??, so later runs reuse the same delegate instead of allocating a new one.
            /// </summary>
            public static System.Func<string, bool> CachedIsFloorCaseArgument;
            public static System.Func<string, bool> CachedIsRoleArgument;
            public static System.Func<EnemyAgent, bool> CachedIsRiftWarden;
            public static System.Func<EnemyAgent, bool> CachedIsEnemyPresent;
            public static System.Func<EnemyAgent, bool> CachedIsEnemyEnabled;
            public static System.Func<CoopCompanion, bool> CachedIsCompanionPresent;
            public static System.Func<CoopCompanion, bool> CachedIsCompanionEnabled;

            /// <summary>
            /// Prefix matches are ordinal and case-sensitive; for example
            /// "-ascentBossSweepPlayerFloorCase=route" matches, and Run later strips the prefix to
            /// get "route".
            /// </summary>
            internal bool IsFloorCaseArgument(string argument) => argument.StartsWith("-ascentBossSweepPlayerFloorCase=", System.StringComparison.Ordinal);
            internal bool IsRoleArgument(string argument) => argument.StartsWith("-ascentBossSweepPlayerRole=", System.StringComparison.Ordinal);
            internal bool IsRiftWarden(EnemyAgent enemy) => enemy.Archetype == EnemyArchetype.RiftWarden;
            /// <summary>
            /// The presence filters drop null or destroyed entries before snapshotting, and the
            /// enabled selectors read the flags that restoration later writes back.
            /// </summary>
            internal bool IsEnemyPresent(EnemyAgent enemy) => enemy != null;
            internal bool IsEnemyEnabled(EnemyAgent enemy) => enemy.enabled;
            internal bool IsCompanionPresent(CoopCompanion companion) => companion != null;
            internal bool IsCompanionEnabled(CoopCompanion companion) => companion.enabled;
        }

        /// <summary>
        /// Holds all the state for one run across yields, so the finally block, RestoreProbeState
        /// and RestorePlayer can reach the captured values.
        /// </summary>
        private sealed class SweepFloorRun
        {
            public AscentGame game;
            public LocalizationSmokeProbe probe;
            /// <summary>
            /// Shared with the routed sweep: Run writes configuration and zeroed counters into it,
            /// LivingPlayerSweepFloor updates it, and Run reads complete and continuationComplete
            /// afterwards.
            /// </summary>
            private LocalizationSmokeProbe.SweepFloorScenario scope;
            private string caseArgument;
            private string roleArgument;
            private string roleName;
            private HeroRoleId heroRole;
            /// <summary>
            /// Holds the boss as well as every other non-null enemy; the boss is only skipped when
            /// disabling, so restoration covers it too.
            /// </summary>
            private EnemyAgent[] otherEnemies;
            /// <summary>
            /// Parallel to otherEnemies, captured before anything is disabled.
            /// </summary>
            private bool[] enemiesEnabled;
            private CoopCompanion[] companions;
            private bool[] companionsEnabled;
            private bool gameEnabled;
            /// <summary>
            /// previousSettings is the InputSystem's active settings; probeSettings is a clone that
            /// the run modifies and installs, and it is destroyed during restoration.
            /// </summary>
            private UnityEngine.InputSystem.InputSettings previousSettings;
            private UnityEngine.InputSystem.InputSettings probeSettings;
            private bool previousRunInBackground;
            /// <summary>
            /// Snapshot string of the binding overrides, compared after the run to confirm the
            /// sweep left the bindings unchanged.
            /// </summary>
            private string bindingsBefore;
            /// <summary>
            /// Time.time at the moment the player is staged; the pass log reports elapsed game
            /// seconds from it.
            /// </summary>
            private float startedAt;
            private EnemyAgent[] enemyScan;
            private int enemyScanIndex;
            private EnemyAgent enemy;
            private CoopCompanion[] companionScan;
            private int companionScanIndex;
            private CoopCompanion companion;
            /// <summary>
            /// The player's enabled flag, captured just before the trace-gate wait so RestorePlayer
            /// can put it back.
            /// </summary>
            private bool playerEnabled;
            private int enemyRestoreIndex;
            private int companionRestoreIndex;

            public System.Collections.IEnumerator Run()
            {
                this.scope = new LocalizationSmokeProbe.SweepFloorScenario();
                this.scope.probe = this.probe;
                this.scope.game = this.game;
                // FirstOrDefault takes only the first matching argument, so a repeated case
                // argument is ignored; without one, caseArgument and scenario stay null and the
                // validation below fails.
                this.caseArgument = System.Environment.GetCommandLineArgs().FirstOrDefault<string>(SweepFloorPredicates.CachedIsFloorCaseArgument ?? (SweepFloorPredicates.CachedIsFloorCaseArgument = new System.Func<string, bool>(SweepFloorPredicates.Instance.IsFloorCaseArgument)));
                this.scope.scenario = this.caseArgument?.Substring("-ascentBossSweepPlayerFloorCase=".Length);
                // These switches are exact matches: each is true only when that literal argument
                // appears somewhere on the command line.
                this.scope.dashFollow = System.Array.IndexOf<string>(System.Environment.GetCommandLineArgs(), "-ascentBossSweepFollowDash") >= 0;
                this.scope.dashContinuation = System.Array.IndexOf<string>(System.Environment.GetCommandLineArgs(), "-ascentBossSweepDashContinuation") >= 0;
                this.scope.continuationMove = System.Array.IndexOf<string>(System.Environment.GetCommandLineArgs(), "-ascentBossSweepDashContinuationMove") >= 0;
                this.scope.dashLate = System.Array.IndexOf<string>(System.Environment.GetCommandLineArgs(), "-ascentBossSweepDashLate") >= 0;
                this.scope.deferInputCapture = System.Array.IndexOf<string>(System.Environment.GetCommandLineArgs(), "-ascentSweepInputCaptureDeferred") >= 0;
                this.scope.observeCaptureRequests = System.Array.IndexOf<string>(System.Environment.GetCommandLineArgs(), "-ascentSweepCaptureRequests") >= 0;
                this.roleArgument = System.Environment.GetCommandLineArgs().FirstOrDefault<string>(SweepFloorPredicates.CachedIsRoleArgument ?? (SweepFloorPredicates.CachedIsRoleArgument = new System.Func<string, bool>(SweepFloorPredicates.Instance.IsRoleArgument)));
                // Defaults to "lumi" when no role argument is given; an argument with an empty
                // value yields "" and is rejected below.
                this.roleName = this.roleArgument?.Substring("-ascentBossSweepPlayerRole=".Length) ?? "lumi";
                // The comparison is case-sensitive, so "Bram" is rejected.
                if (this.roleName != "lumi" && this.roleName != "bram" && this.roleName != "nox")
                {
                    this.probe.Fail("Living sweep floor role must be lumi, bram or nox.");
                    yield break;
                }
                // Maps the validated name to a hero role; a name that is neither bram nor nox can
                // only be lumi by now.
                this.heroRole = this.roleName == "bram" ? HeroRoleId.Bram : this.roleName == "nox" ? HeroRoleId.Nox : HeroRoleId.Lumi;
                // Requires manual play review, no running network session and an unscaled live
                // clock (timeScale 1, captureDeltaTime 0). The dash flags form a chain: FollowDash
                // needs scenario "follow", DashContinuation needs FollowDash, DashContinuationMove
                // needs DashContinuation and DashLate needs FollowDash, while the capture flags
                // also need the recording gate. For example, DashContinuationMove alone fails
                // because continuation is off. Finally, scenario must be one of ten known cases.
                if (!DevelopmentStorageScope.ManualPlayReview || NetworkSessionLauncher.Active?.IsRunning == true ||
                    Time.timeScale != 1f || Time.captureDeltaTime != 0f || this.scope.dashFollow && this.scope.scenario != "follow" ||
                    this.scope.dashContinuation && !this.scope.dashFollow || this.scope.continuationMove && !this.scope.dashContinuation ||
                    this.scope.dashLate && !this.scope.dashFollow || this.scope.deferInputCapture &&
                    (!this.scope.dashFollow || !DevelopmentDashMacClockTrace.RecordingGateRequested) ||
                    this.scope.observeCaptureRequests && (!this.scope.dashFollow || !DevelopmentDashMacClockTrace.RecordingGateRequested) ||
                    (System.Array.IndexOf<string>(System.Environment.GetCommandLineArgs(), "-ascentDashMacClockGate") >= 0 &&
                     !DevelopmentDashMacClockTrace.RecordingGateRequested) ||
                    this.scope.scenario != "entry" && this.scope.scenario != "candidate" && this.scope.scenario != "release" &&
                    this.scope.scenario != "route" && this.scope.scenario != "core" && this.scope.scenario != "timely" &&
                    this.scope.scenario != "late" && this.scope.scenario != "follow" && this.scope.scenario != "follow-late" &&
                    this.scope.scenario != "boundary")
                {
                    this.probe.Fail("Living sweep floor requires an explicit isolated live-clock case.");
                    yield break;
                }
                // A constant run seed means every run of a given case starts from the same seeded
                // state.
                this.game.SetRunSeed("740003");
                this.game.SelectHero(this.heroRole, 0f, 0.5f);
                // The deadline uses realtimeSinceStartup, so the 25-second budget runs on
                // wall-clock time rather than game time.
                this.scope.deadline = Time.realtimeSinceStartup + 25f;
                while (this.game.IsHeroIntroPlaying && Time.realtimeSinceStartup < this.scope.deadline)
                    yield return null;
                // Rechecking IsHeroIntroPlaying tells a timeout apart from a finished intro; boss
                // host preparation runs only after the intro has ended.
                if (this.game.IsHeroIntroPlaying || !this.game.DevelopmentPrepareBossHostMigration())
                {
                    this.probe.Fail("Living sweep floor room preparation failed.");
                    yield break;
                }
                this.scope.world = UnityEngine.Object.FindFirstObjectByType<AscentWorldUi>();
                this.scope.boss = this.game.Enemies.FirstOrDefault<EnemyAgent>(SweepFloorPredicates.CachedIsRiftWarden ?? (SweepFloorPredicates.CachedIsRiftWarden = new System.Func<EnemyAgent, bool>(SweepFloorPredicates.Instance.IsRiftWarden)));
                this.scope.floor = this.game.GetComponent<EncounterObjectiveController>();
                this.scope.player = this.game.Player;
                // All actors must exist before any state is snapshotted or changed, so failing
                // here leaves nothing to restore.
                if (this.scope.world == null || this.scope.boss == null ||
                    this.scope.boss.Archetype != EnemyArchetype.RiftWarden ||
                    this.scope.floor == null || this.scope.player == null)
                {
                    this.probe.Fail("Living sweep floor actors missing.");
                    yield break;
                }
                this.otherEnemies = this.game.Enemies.Where<EnemyAgent>(SweepFloorPredicates.CachedIsEnemyPresent ?? (SweepFloorPredicates.CachedIsEnemyPresent = new System.Func<EnemyAgent, bool>(SweepFloorPredicates.Instance.IsEnemyPresent))).ToArray<EnemyAgent>();
                this.enemiesEnabled = this.otherEnemies.Select<EnemyAgent, bool>(SweepFloorPredicates.CachedIsEnemyEnabled ?? (SweepFloorPredicates.CachedIsEnemyEnabled = new System.Func<EnemyAgent, bool>(SweepFloorPredicates.Instance.IsEnemyEnabled))).ToArray<bool>();
                this.companions = this.game.Companions.Where<CoopCompanion>(SweepFloorPredicates.CachedIsCompanionPresent ?? (SweepFloorPredicates.CachedIsCompanionPresent = new System.Func<CoopCompanion, bool>(SweepFloorPredicates.Instance.IsCompanionPresent))).ToArray<CoopCompanion>();
                this.companionsEnabled = this.companions.Select<CoopCompanion, bool>(SweepFloorPredicates.CachedIsCompanionEnabled ?? (SweepFloorPredicates.CachedIsCompanionEnabled = new System.Func<CoopCompanion, bool>(SweepFloorPredicates.Instance.IsCompanionEnabled))).ToArray<bool>();
                this.gameEnabled = this.game.enabled;
                this.previousSettings = UnityEngine.InputSystem.InputSystem.settings;
                this.probeSettings = UnityEngine.Object.Instantiate<UnityEngine.InputSystem.InputSettings>(this.previousSettings);
                this.previousRunInBackground = UnityEngine.Application.runInBackground;
                this.bindingsBefore = AscentInputRouter.DevelopmentBindingOverridesSnapshot();
                // Every counter and flag on the fresh scope is set explicitly before the sweep.
                // continuationComplete starts true when no dash continuation was requested, so the
                // final check demands it only when the case asks for it.
                this.scope.complete = false; this.scope.frames = 0; this.scope.playerOnly = 0; this.scope.candidateOnly = 0; this.scope.rawInside = 0; this.scope.continuationComplete = !this.scope.dashContinuation; this.scope.clearDuringFloor = 0; this.scope.releasedDuringSweep = 0; this.scope.changes = 0; this.scope.previousArrival = false;
                this.scope.lastTarget = Vector3.zero; this.scope.hasTarget = false; this.scope.maxDisplacement = 0f; this.scope.movementSamples = 0; this.scope.start = Vector3.zero; this.scope.healthBefore = 0f;
                this.startedAt = 0f; this.scope.phase = 0; this.scope.sawFloor = false; this.scope.capturedConflict = false; this.scope.capturedClear = false; this.scope.pathOnly = 0; this.scope.rawPathCrossings = 0; this.scope.selectedBlockedWithAlternative = 0; this.scope.allStraightBlocked = 0; this.scope.selectedStraightClear = 0; this.scope.localHeroLocatorSamples = 0;
                // The "timely" and "late" cases share timed-escape staging, and "follow" and
                // "follow-late" share route-following staging.
                this.scope.timedEscape = this.scope.scenario == "timely" || this.scope.scenario == "late"; this.scope.followingRoute = this.scope.scenario == "follow" || this.scope.scenario == "follow-late";
                // -1 marks a value as not yet recorded; for example, deferredInputCaptureFrame
                // stays -1 unless the sweep sets it, and then the deferred capture block after the
                // sweep is skipped.
                this.scope.waitingSamples = 0; this.scope.inputStartRemaining = -1f; this.scope.inputStartFrame = -1; this.scope.initialRayHits = -1; this.scope.deferredInputCaptureFrame = -1; this.scope.followTarget = Vector3.zero;
                this.scope.queuedFrom = Vector3.zero; this.scope.queuedMove = Vector2.zero; this.scope.followArrowSamples = 0; this.scope.followInputSamples = 0; this.scope.followStepSamples = 0; this.scope.followDirectionErrors = 0;
                // The DashesUsed baseline lets later dash counts be measured from the start of the
                // case.
                this.scope.dashesBefore = this.scope.player.DashesUsed; this.scope.dashRequests = 0; this.scope.dashSamples = 0; this.scope.dashProtectedSamples = 0; this.scope.dashDirectionErrors = 0; this.scope.dashDirection = Vector2.zero;
                this.scope.previousDashing = false; this.scope.dashFirstCooldown = -1f; this.scope.dashRetryCooldown = -1f; this.scope.dashRetryBlocked = false; this.scope.dashPressSamples = 0; this.scope.dashAbilitySamples = 0; this.scope.dashAbilityFailures = 0; this.scope.capturedDash = false; this.scope.capturedDashEnd = false;
                this.scope.dashEventSamples = 0; this.scope.dashEventFailures = 0; this.scope.boundaryOutsideSamples = 0; this.scope.boundarySuppressedSamples = 0; this.scope.boundaryArrowSamples = 0; this.scope.boundaryClampSamples = 0; this.scope.capturedBoundary = false;
                this.scope.insideWarningSamples = 0; this.scope.clearWarningSamples = 0; this.scope.floorOverrideSamples = 0; this.scope.capturedInsideWarning = false;
                this.scope.captureRequestId = 0;
                // Everything changed from here on is undone by RestoreProbeState in the finally,
                // which also runs when a yield break leaves the try or the iterator is disposed
                // early.
                try
                {
                // IgnoreFocus on the cloned settings, together with runInBackground, keeps input
                // devices and the player loop running when the window loses focus, while the
                // original settings object stays unmodified.
                this.probeSettings.backgroundBehavior = InputSettings.BackgroundBehavior.IgnoreFocus;
                UnityEngine.InputSystem.InputSystem.settings = this.probeSettings;
                UnityEngine.Application.runInBackground = true;
                this.enemyScan = this.otherEnemies;
                for (this.enemyScanIndex = 0; this.enemyScanIndex < this.enemyScan.Length; this.enemyScanIndex++)
                {
                    this.enemy = this.enemyScan[this.enemyScanIndex];
                    // The boss stays enabled while every other enemy is disabled, so the boss is
                    // the only enemy left active.
                    if (this.enemy != this.scope.boss) this.enemy.enabled = false;
                }
                this.enemyScan = null;
                this.companionScan = this.companions;
                for (this.companionScanIndex = 0; this.companionScanIndex < this.companionScan.Length; this.companionScanIndex++)
                {
                    this.companion = this.companionScan[this.companionScanIndex];
                    this.companion.enabled = false;
                }
                this.companionScan = null;
                if (!this.scope.floor.DevelopmentPreparePlayerSweepFloor(false))
                {
                    this.probe.Fail("Living floor hold failed.");
                    yield break;
                }
                // These boss development hooks are applied before the arrival wait so the wait
                // covers their effects.
                this.scope.boss.DevelopmentSetInvulnerable();
                this.scope.boss.DevelopmentSetBossPhase(3);
                this.scope.boss.DevelopmentHoldTimingProbe();
                this.scope.deadline = Time.realtimeSinceStartup + 25f;
                // Waits until the boss presentation, the arrival countdown and the phase banner
                // have all finished, or 25 real seconds pass; the same condition is repeated
                // afterwards to tell which of the two ended the loop.
                while ((this.game.IsBossPresentationPlaying || this.game.BossArrivalRemaining > 0f || this.scope.world.BossPhaseBannerActive) &&
                    Time.realtimeSinceStartup < this.scope.deadline)
                    yield return null;
                if (this.game.IsBossPresentationPlaying || this.game.BossArrivalRemaining > 0f || this.scope.world.BossPhaseBannerActive)
                {
                    this.probe.Fail("Living sweep arrival timeout.");
                    yield break;
                }
                // Disabling the game component stops Unity from calling its update callbacks, and
                // clearing transient input drops anything carried over from earlier frames.
                this.game.enabled = false;
                this.scope.player.ClearTransientInput();
                // When the recording gate was requested, the player is disabled while waiting for
                // recording to start; the inner finally restores it and clears input even if the
                // wait is cut short.
                if (DevelopmentDashMacClockTrace.RecordingGateRequested)
                {
                    this.playerEnabled = this.scope.player.enabled;
                    try
                    {
                        this.scope.player.enabled = false;
                        yield return DevelopmentDashMacClockTrace.WaitForRecordingStart();
                    }
                    finally
                    {
                        this.RestorePlayer();
                    }
                    // Checked after RestorePlayer, so the player is back in its earlier state
                    // before the failure is reported.
                    if (!DevelopmentDashMacClockTrace.RecordingGateAccepted)
                    {
                        this.probe.Fail("Mac trace preparation gate scope mismatch or timeout.");
                        yield break;
                    }
                }
                ((UnityEngine.Transform)((UnityEngine.Component)this.scope.boss).transform).forward = ((UnityEngine.Vector3)UnityEngine.Vector3.back);
                ((UnityEngine.Component)this.scope.boss).transform.position = new UnityEngine.Vector3(0f, 0f, this.scope.scenario == "entry" ? -4f : -1.5f);
                // Before this point the boss faces -Z at (0,0,-4) for entry or (0,0,-1.5)
                // otherwise; the checks below override that: route puts it at (2.5,0,1.5), core
                // and the timed and follow cases at the origin, and boundary at (8,0,0), so
                // candidate and release keep (0,0,-1.5).
                if (this.scope.scenario == "route")
                    ((UnityEngine.Component)this.scope.boss).transform.position = new UnityEngine.Vector3(2.5f, 0f, 1.5f);
                if (this.scope.scenario == "core")
                    ((UnityEngine.Component)this.scope.boss).transform.position = ((UnityEngine.Vector3)UnityEngine.Vector3.zero);
                if (this.scope.timedEscape || this.scope.followingRoute)
                    ((UnityEngine.Component)this.scope.boss).transform.position = ((UnityEngine.Vector3)UnityEngine.Vector3.zero);
                if (this.scope.scenario == "boundary")
                    ((UnityEngine.Component)this.scope.boss).transform.position = new UnityEngine.Vector3(8f, 0f, 0f);
                ((UnityEngine.Component)this.scope.player).transform.position = this.scope.scenario == "entry" ? new UnityEngine.Vector3(-0.6f, 0f, 0f) :
                    this.scope.scenario == "candidate" ? new UnityEngine.Vector3(-4.8f, 0f, 2f) :
                    this.scope.scenario == "route" ? new UnityEngine.Vector3(-7.5f, 0f, 0f) :
                    this.scope.timedEscape || this.scope.followingRoute ? new UnityEngine.Vector3(-3.4f, 0f, 3.4f) :
                    this.scope.scenario == "core" ? new UnityEngine.Vector3(-0.2f, 0f, 0f) :
                    this.scope.scenario == "boundary" ? new UnityEngine.Vector3(9.4f, 0f, 0f) : new UnityEngine.Vector3(-3.25f, 0f, -1.1f);
                // Player positions come from the chain just above; for example, release falls
                // through to (-3.25,0,-1.1), and boundary puts the player at (9.4,0,0), 1.4 units
                // past the boss on X. Position, health and time are captured only after staging,
                // so later comparisons measure from the staged spot.
                this.scope.start = ((UnityEngine.Component)this.scope.player).transform.position; this.scope.healthBefore = this.scope.player.Health; this.startedAt = Time.time;
                // Spawn protection ends and tracing begins only after staging, immediately before
                // control passes to the routed sweep.
                this.game.DevelopmentEndSpawnProtection();
                DevelopmentDashMacClockTrace.Begin();
                // The router supplies a keyboard and gamepad to scope.LivingPlayerSweepFloor;
                // yielding its enumerator hands control to that sweep, and its results come back
                // through the scope's fields.
                yield return AscentInputRouter.DevelopmentWithRoutedPlayerSweepDevices(new System.Func<UnityEngine.InputSystem.Keyboard, UnityEngine.InputSystem.Gamepad, System.Collections.IEnumerator>(this.scope.LivingPlayerSweepFloor));
                // Runs only if the sweep recorded an input frame; it records a trace event,
                // requests a file named like "living-follow-input-deferred-after-observations.png"
                // and logs the input frame and the request frame.
                if (this.scope.deferredInputCaptureFrame >= 0)
                {
                    DevelopmentDashMacClockTrace.Record(
                        "input-screenshot-request", this.scope.player,
                        this.scope.boss.GetInstanceID(),
                        this.scope.boss.DevelopmentBossActionSequence,
                        "boss-action");
                    this.scope.RequestCapture("living-" + this.scope.scenario + "-input-deferred-after-observations.png");
                    UnityEngine.Debug.Log(string.Format(
                        "[SweepInputCapture] deferred=True inputFrame={0} requestFrame={1} " +
                        "stage=after-routed-observations combatComplete={2} continuationComplete={3} pixelsNotInputFrameProof=True",
                        this.scope.deferredInputCaptureFrame, UnityEngine.Time.frameCount,
                        this.scope.complete, this.scope.continuationComplete));
                    // Waiting one frame and then to the end of the frame lets the requested
                    // capture happen before the finally restores state.
                    yield return null;
                    yield return new UnityEngine.WaitForEndOfFrame();
                }
                }
                finally
                {
                    // RestoreProbeState also exports the trace, so the export happens on failure
                    // paths inside the try as well as on success.
                    this.RestoreProbeState();
                }
                // A pass requires both completion flags, zero runtime errors counted by the probe
                // and an identical binding-overrides snapshot; restoration has already run, so the
                // scene is restored whether or not this check fails.
                if (!this.scope.complete || !this.scope.continuationComplete || this.probe.runtimeErrors != 0 || this.bindingsBefore != AscentInputRouter.DevelopmentBindingOverridesSnapshot())
                {
                    this.probe.Fail("Living sweep floor coverage, health or binding restoration failed.");
                    yield break;
                }
                // The summary reports the case, language, frame and check counts, screen size,
                // focus and elapsed game seconds formatted with "R"; the remaining key=value pairs
                // are literal text, and the application then quits with exit code 0.
                UnityEngine.Debug.Log("[PlayerSweepFloorSmoke] passed=True case=" + this.scope.scenario + " language=" + GameLocalization.Current +
                    " frames=" + this.scope.frames + " checks=" + this.probe.checks +
                    " dashFollow=" + this.scope.dashFollow +
                    " display=" + UnityEngine.Screen.width + "x" + UnityEngine.Screen.height + " focused=" + UnityEngine.Application.isFocused +
                    " gameSeconds=" + (Time.time - this.startedAt).ToString("R") +
                    " stagedPositions=True primedAttack=True stagedFloorCooldown=True naturalAttackSelection=False " +
                    "actualMovementInput=" + (this.scope.movementSamples > 0) + " physicalInput=False playerInvulnerable=False liveClock=True runtimeErrors=0 bindingsRestored=True");
                UnityEngine.Application.Quit(0);
            }

            /// <summary>
            /// Reverses the setup made inside the try. It clears input, restores the game flag, and
            /// restores each enemy and companion by index against the parallel arrays, skipping
            /// null or destroyed entries. It then reinstalls the input settings and runInBackground
            /// before destroying the clone, and exports the trace last.
            /// </summary>
            private void RestoreProbeState()
            {
                this.scope.player.ClearTransientInput(); this.game.enabled = this.gameEnabled;
                for (this.enemyRestoreIndex = 0; this.enemyRestoreIndex < this.otherEnemies.Length; this.enemyRestoreIndex++) if (this.otherEnemies[this.enemyRestoreIndex] != null) this.otherEnemies[this.enemyRestoreIndex].enabled = this.enemiesEnabled[this.enemyRestoreIndex];
                for (this.companionRestoreIndex = 0; this.companionRestoreIndex < this.companions.Length; this.companionRestoreIndex++) if (this.companions[this.companionRestoreIndex] != null) this.companions[this.companionRestoreIndex].enabled = this.companionsEnabled[this.companionRestoreIndex];
                UnityEngine.InputSystem.InputSystem.settings = this.previousSettings; UnityEngine.Application.runInBackground = this.previousRunInBackground; UnityEngine.Object.Destroy(this.probeSettings);
                DevelopmentDashMacClockTrace.Export();
            }

            /// <summary>
            /// Restores the enabled flag captured before the gate wait, then clears transient input
            /// so nothing pressed during the wait carries over.
            /// </summary>
            private void RestorePlayer()
            {
                this.scope.player.enabled = this.playerEnabled;
                this.scope.player.ClearTransientInput();
            }
        }

        private sealed partial class vb
        {
            public AscentRuntimeUi ui;
            public AscentGame game;
            public LocalizationSmokeProbe kxi;
            private LocalizationSmokeProbe.CompanionHandoffRun kxj;
            private float kxk;
            private bool kxl;
            private EnemyAgent[] kxm;
            private bool[] kxn;
            private UnityEngine.InputSystem.InputSettings kxo;
            private UnityEngine.InputSystem.InputSettings kxp;
            private bool kxq;
            private string kxr;
            private bool kxs;
            private float kxt;
            private float kxu;
            private float kxv;
            private float kxw;
            private bool kxx;
            private bool kxy;
            private float kxz;
            private EnemyAgent[] kya;
            private int kyb;
            private EnemyAgent kyc;
            private int kyd;
        }
    }
}
