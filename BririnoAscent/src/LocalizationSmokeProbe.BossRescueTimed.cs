/*
 * Runs a timed, offline boss-rescue scenario as a coroutine. The player is downed in a staged boss
 * room, and the test checks that the companion Bram starts a rescue channel, is interrupted by a
 * primed boss action (a prism cage or a prism sweep), evades it, resumes and finishes the revive.
 * Command-line flags choose which fixture runs, and the run stops at the first failed check
 * through probe.Fail. Counters and actor references live in the RescueFrameScope fields that Run
 * resets at its start. Engine, input and enemy state changed during the run is restored in a
 * finally block. The application quits with code 0 only when the whole scenario and that
 * restoration succeed.
 */
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Bririno.Ascent
{
    public sealed partial class LocalizationSmokeProbe : MonoBehaviour
    {
        /// <summary>
        /// Returns the enumerator of a new RescueFrameScope that carries this probe, the UI and the
        /// game. Each call therefore starts from a fresh scope, and nothing runs until the caller
        /// iterates the result.
        /// </summary>
        private IEnumerator BossRescueTimedSteps(AscentRuntimeUi ui, AscentGame game)
        {
            return new RescueFrameScope { probe = this, ui = ui, game = game }.Run();
        }

        private sealed partial class RescueFrameScope
        {
        /// <summary>
        /// The steps run in a fixed order: read and validate the flags, check the environment,
        /// stage the run and the room, down the player, watch the partial channel, fire the primed
        /// boss action, then wait for natural completion. Every failed check calls probe.Fail and
        /// then yield break, so later steps never see a half-staged state.
        /// </summary>
        internal IEnumerator Run()
        {
            // Each flag is true only when that exact argument appears somewhere in the command
            // line. Array.IndexOf compares the strings with ordinary string equality, so spelling
            // and case must match.
            sweep = System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-ascentBossSweepRescueTimedSmoke") >= 0;
            // Damage accounting is ignored unless the sweep flag is also present. With the cage
            // action this variable is always false.
            bool damageAccounting = sweep && System.Array.IndexOf(
                System.Environment.GetCommandLineArgs(),
                "-ascentBossRescueDamageAccounting") >= 0;
            floorAccounting = System.Array.IndexOf(
                System.Environment.GetCommandLineArgs(),
                "-ascentBossRescueFloorAccounting") >= 0;
            bool floorAfterPrism = System.Array.IndexOf(
                System.Environment.GetCommandLineArgs(),
                "-ascentBossRescueFloorAfterPrism") >= 0;
            floorOverlap = System.Array.IndexOf(
                System.Environment.GetCommandLineArgs(),
                "-ascentBossRescueFloorOverlap") >= 0;
            bool finiteRayClearance = System.Array.IndexOf(
                System.Environment.GetCommandLineArgs(),
                "-ascentBossRescueFiniteRayClearance") >= 0;
            // The checks below allow only certain flag combinations. Finite ray clearance needs
            // the sweep and cannot be combined with the overlap fixture. For example, the sweep
            // flag plus the finite-ray flag passes, while the finite-ray flag on its own fails
            // here.
            if (finiteRayClearance && (!sweep || floorOverlap))
            {
                probe.Fail("Finite ray clearance is a separate overlap result; default perpendicular requirements remain unchanged.");
                yield break;
            }
            // Overlap needs the sweep and excludes the three other fixtures. For example, sweep
            // plus overlap passes, but adding the floor-accounting flag stops the run at this
            // point.
            if (floorOverlap && (
                    !sweep
                    || floorAccounting
                    || damageAccounting
                    || floorAfterPrism))
            {
                probe.Fail("Overlap preparation is a distinct sweep fixture, not sequential or interruption accounting.");
                yield break;
            }
            // As written, after-prism preparation needs the sweep flag and is rejected when floor
            // accounting is also set.
            if (floorAfterPrism && (!sweep || floorAccounting))
            {
                probe.Fail("After-prism floor preparation requires the distinct sweep floor accounting fixture.");
                yield break;
            }
            // Floor accounting and damage accounting are exclusive. Their interruption totals are
            // checked with different formulas at completion.
            if (floorAccounting && damageAccounting)
            {
                probe.Fail("Choose one distinct rescue accounting fixture.");
                yield break;
            }
            // The action is the sweep when the sweep flag is set and the cage otherwise. The same
            // value is primed on the boss, compared with its current warning and recorded as
            // Bram's last evaded hazard.
            action = sweep
                ? NetworkEnemyAction.BossPrismSweep
                : NetworkEnemyAction.BossPrismCage;
            // The timing checks need real, unscaled time. A running network session, any time
            // scale other than 1, or a non-zero Time.captureDeltaTime (which makes Unity advance
            // time by a fixed step per frame) stops the run before anything is staged.
            if (!DevelopmentStorageScope.ManualPlayReview
                || NetworkSessionLauncher.Active is { IsRunning: true }
                || Time.timeScale != 1f
                || Time.captureDeltaTime != 0f)
            {
                probe.Fail("Boss rescue requires isolated offline review and a live clock.");
                yield break;
            }
            // A fixed seed and hero selection make the staged room the same from run to run.
            game.SetRunSeed("740003");
            game.SelectHero(HeroRoleId.Lumi, 0f, 0.5f);
            // realtimeSinceStartup is unaffected by timeScale, so this 25-second wait is
            // wall-clock time.
            float deadline = Time.realtimeSinceStartup + 25f;
            while (game.IsHeroIntroPlaying && Time.realtimeSinceStartup < deadline)
            {
                yield return null;
            }
            // The intro is checked again after the loop because the loop also exits on timeout. A
            // run that is still in the intro, or a failed boss-room preparation, counts as a
            // failure.
            if (game.IsHeroIntroPlaying || !game.DevelopmentPrepareBossHostMigration())
            {
                probe.Fail("Boss rescue room preparation failed.");
                yield break;
            }
            // The scenario needs four actors: the world UI for the phase banner, the first
            // RiftWarden enemy, and the Bram and Nox companions. Any null stops the run before
            // state is changed.
            world = FindFirstObjectByType<AscentWorldUi>();
            boss = game.Enemies.FirstOrDefault(value => value.Archetype == EnemyArchetype.RiftWarden);
            bram = game.Companions.FirstOrDefault(value => value.Role.Id == HeroRoleId.Bram);
            nox = game.Companions.FirstOrDefault(value => value.Role.Id == HeroRoleId.Nox);
            if (world == null || boss == null || boss.Archetype != EnemyArchetype.RiftWarden
                || bram == null || nox == null)
            {
                probe.Fail("Boss rescue actors missing.");
                yield break;
            }
            player = game.Player;
            // Values saved here are put back in the finally block: whether the game and each enemy
            // were enabled, the input settings asset, runInBackground and the binding overrides.
            // enemyStates lines up index by index with enemies.
            bool gameEnabled = game.enabled;
            var objective = game.GetComponent<EncounterObjectiveController>();
            EnemyAgent[] enemies = game.Enemies
                .Where(value => value != null).ToArray();
            bool[] enemyStates = enemies.Select(value => value.enabled)
                .ToArray();
            InputSettings originalInput = InputSystem.settings;
            // The live settings asset is cloned so that backgroundBehavior can be changed on the
            // copy. The original stays untouched and is reassigned in the finally block.
            InputSettings input = Instantiate(originalInput);
            bool runInBackground = Application.runInBackground;
            // The snapshot is taken before any change. After the finally block re-applies it, the
            // two snapshots must be equal for the run to pass.
            string originalBindings = AscentInputRouter.DevelopmentBindingOverridesSnapshot();
            // Counters and flags in the scope are reset so that the totals checked at completion
            // cover this run only.
            frames = 0;
            warningFrames = 0;
            waitingFrames = 0;
            resumedFrames = 0;
            nearFrames = 0;
            bool completed = false;
            float capturedTime = 0f;
            float interruptionCheckSeconds = 0f;
            floorCapture = false;
            floorCaptureStage = string.Empty;
            bool floorReleasePrepared = false;
            int floorReleaseFrame = 0;
            float floorReleaseProgress = 0f;
            overlapFrames = 0;
            originalTargetInsideFloorFrames = 0;
            overlapCapture = false;
            retainedAfterFloorCapture = false;
            // Bram's health is recorded before any damage. The overlap and floor-accounting
            // fixtures require it to be unchanged at completion.
            float initialRescuerHealth = bram.Health;
            int interruptionsBeforeBossAction = 0;
            float stagedPartialReviveProgress = 0f;
            float interruptedReviveProgress = 0f;
            // This is replaced by Bram's position at the partial-channel point. The evasion
            // distance is measured from there.
            Vector3 startPosition = bram.transform.position;
            // In a C# iterator, every yield break inside this try still runs the finally block, so
            // early failures also restore settings, bindings and enabled flags.
            try
            {
                // Ignoring focus and running in the background keep input handling and the
                // coroutine going while the window is unfocused.
                input.backgroundBehavior = InputSettings.BackgroundBehavior.IgnoreFocus;
                InputSystem.settings = input;
                Application.runInBackground = true;
                // Only the boss stays active. The success log reports otherEnemyAi=False for this
                // reason.
                foreach (EnemyAgent enemy in enemies)
                {
                    if (enemy != boss) enemy.enabled = false;
                }
                // Floor fixtures are prepared here with false and released later with true.
                // Overlap is released right after the boss action is primed. After-prism is
                // released during the resume phase, once Bram is rescuing again.
                if (floorAfterPrism && (
                    objective == null
                    || !objective.DevelopmentPrepareRescueFloorAfterPrism(
                        false)))
                {
                    probe.Fail("Sequential floor clock preparation failed; raw floor state was not discarded.");
                    yield break;
                }
                if (floorOverlap && (
                    objective == null
                    || !objective.DevelopmentPrepareRescueFloorOverlap(false)))
                {
                    probe.Fail("Overlap floor clock preparation failed; raw floor state was not discarded.");
                    yield break;
                }
                // The boss is made invulnerable, forced into phase 3 and has its timing probe
                // held, so it neither dies nor acts before the action is primed.
                boss.DevelopmentSetInvulnerable();
                boss.DevelopmentSetBossPhase(3);
                boss.DevelopmentHoldTimingProbe();
                // The wait ends when the presentation, the arrival timer and the phase banner have
                // all cleared, or after 25 real seconds. The condition is checked again afterwards
                // to catch a timeout.
                deadline = Time.realtimeSinceStartup + 25f;
                while ((game.IsBossPresentationPlaying
                        || game.BossArrivalRemaining > 0f
                        || world.BossPhaseBannerActive)
                    && Time.realtimeSinceStartup < deadline)
                    yield return null;
                if (game.IsBossPresentationPlaying
                    || game.BossArrivalRemaining > 0f
                    || world.BossPhaseBannerActive)
                {
                    probe.Fail("Boss rescue arrival timeout.");
                    yield break;
                }
                // The game component is disabled and the game time captured here. Completion
                // requires Time.time to have moved past this value, and the success log reports
                // the difference as gameSeconds.
                game.enabled = false;
                capturedTime = Time.time;
                // The boss stands at z = 1.5 and faces negative z, toward the actors placed
                // between z = -1.1 and z = -3.8.
                boss.transform.position = new Vector3(
                    0f,
                    0f,
                    1.5f);
                boss.transform.forward = Vector3.back;
                // For overlap the boss moves to z = -1.5, inside the same strip of z values as the
                // player at z = -1.1.
                if (floorOverlap)
                {
                    boss.transform.position = new Vector3(
                        0f,
                        0f,
                        -1.5f);
                }
                // Transient input is cleared before the player is moved. Bram starts 1.9 units
                // directly behind the player on the same x. Nox is about 7 units away, and
                // completion requires Nox never to have started a rescue.
                player.ClearTransientInput();
                player.transform.position = new Vector3(-3.25f, 0f, -1.1f);
                bram.transform.position = new Vector3(-3.25f, 0f, -3f);
                nox.transform.position = new Vector3(3.2f, 0f, -3.8f);
                // Spawn protection is ended first so that the 999 damage from the boss position
                // can down the player.
                game.DevelopmentEndSpawnProtection();
                player.TakeDamage(
                    999f,
                    boss.transform.position);
                // Waiting a frame and then for the end of that frame lets the damage apply and the
                // frame render before the downed check and the screenshot.
                yield return null;
                yield return new WaitForEndOfFrame();
                if (!player.IsDowned)
                {
                    probe.Fail("Boss rescue player was not downed.");
                    yield break;
                }
                // Each CaptureAndRequireClean call is given a stage name. A false result ends the
                // run without a further Fail call here.
                if (!CaptureAndRequireClean("initial"))
                    yield break;
                probe.Capture("boss-rescue-initial");
                // The loop polls once per rendered frame for up to 6 real seconds, until the
                // revive reaches 35% or the player is no longer downed.
                deadline = Time.realtimeSinceStartup + 6f;
                while (player.IsDowned
                       && player.DownedReviveProgress < 0.35f
                       && Time.realtimeSinceStartup < deadline)
                {
                    yield return null;
                    yield return new WaitForEndOfFrame();
                    if (!CaptureAndRequireClean("channel"))
                        yield break;
                }
                // The partial state requires the player to still be downed, Bram to be rescuing,
                // exactly one rescue start and at least 35% progress. A revive that finished early
                // also fails here.
                if (!player.IsDowned
                    || !bram.IsRescuingPlayer
                    || bram.PlayerRescuesStarted != 1
                    || player.DownedReviveProgress < 0.35f)
                {
                    probe.Fail("Boss rescue initial channel failed.");
                    yield break;
                }
                // The partial progress becomes the baseline for the interruption drop. Bram's
                // health and evasion count are the baselines for the evasion checks.
                stagedPartialReviveProgress = player.DownedReviveProgress;
                float playerHealthBeforeBossRescue = bram.Health;
                int evasionsBeforeBossAction = bram.BossHazardEvasions;
                // Under floor accounting the interruption baseline is Bram's current count.
                // Otherwise it is 0, so the first interruption is expected to bring the count to
                // exactly 1.
                interruptionsBeforeBossAction = floorAccounting
                    ? bram.PlayerRescueInterruptions
                    : 0;
                startPosition = bram.transform.position;
                probe.Capture("boss-rescue-partial");
                // Priming the boss action starts the warning that should force Bram to break off
                // the channel.
                boss.DevelopmentPrimeBossActionTimingProbe(action);
                // The overlap floor fixture is released right after priming, so the floor and the
                // prism warning are active together.
                if (floorOverlap
                    && !objective.DevelopmentPrepareRescueFloorOverlap(true))
                {
                    probe.Fail("Overlap release failed.");
                    yield break;
                }
                bool interrupted = false;
                bool decayObserved = false;
                deadline = Time.realtimeSinceStartup + 4f;
                // The loop runs only while the boss reports the primed action as its current
                // warning, for at most 4 real seconds. A warning still active afterwards counts as
                // a failure below.
                while (boss.CurrentWarningAction == action
                       && Time.realtimeSinceStartup < deadline)
                {
                    yield return null;
                    yield return new WaitForEndOfFrame();
                    if (!CaptureAndRequireClean("hazard")) yield break;
                    // The interruption is recorded on the first frame where Bram has stopped
                    // rescuing and the interruption count has risen by exactly one. After that,
                    // any frame whose revive progress is below the recorded value marks the decay
                    // as observed.
                    if (!interrupted
                        && !bram.IsRescuingPlayer
                        && bram.PlayerRescueInterruptions == interruptionsBeforeBossAction + 1)
                    {
                        interruptedReviveProgress = player.DownedReviveProgress;
                        probe.Capture("boss-rescue-evading");
                        interrupted = true;
                    }
                    else if (interrupted &&
                             !bram.IsRescuingPlayer
                             && player.DownedReviveProgress
                                 < interruptedReviveProgress)
                    {
                        decayObserved = true;
                    }
                }
                // The displacement is the straight-line distance between Bram's position at the
                // partial channel and his position after the warning.
                float evasionDisplacement = Vector3.Distance(
                    startPosition,
                    bram.transform.position);
                // Both sweep checks need all four rays resolved, Bram's instance ID as the
                // recorded rescue actor, a positive impact frame and zero ray hits. They differ
                // only in which clearance value must be positive.
                bool legacySweepGeometry = boss.DevelopmentPrismSweepRaysResolved == 4
                    && boss.DevelopmentPrismSweepRescueActor
                        == bram.GetInstanceID()
                    && boss.DevelopmentPrismSweepRescueImpactFrame > 0
                    && boss.DevelopmentPrismSweepRescueRayHits == 0
                    && boss.DevelopmentPrismSweepRescueClearance > 0f;
                bool finiteSweepGeometry = boss.DevelopmentPrismSweepRaysResolved
                    == 4
                    && boss.DevelopmentPrismSweepRescueActor
                        == bram.GetInstanceID()
                    && boss.DevelopmentPrismSweepRescueImpactFrame > 0
                    && boss.DevelopmentPrismSweepRescueRayHits == 0
                    && boss.DevelopmentPrismSweepRescueFiniteClearance > 0f;
                // The cage uses the matching wall counters. The sweep uses the finite-clearance
                // check only when the finite-ray flag is set.
                bool geometry = !sweep
                    ? boss.DevelopmentPrismCageWallsResolved == 4
                        && boss.DevelopmentPrismCageRescueActor
                            == bram.GetInstanceID()
                        && boss.DevelopmentPrismCageRescueImpactFrame > 0
                        && boss.DevelopmentPrismCageRescueWallHits == 0
                        && boss.DevelopmentPrismCageRescueClearance > 0f
                    : !finiteRayClearance
                        ? legacySweepGeometry
                        : finiteSweepGeometry;
                Debug.Log(
                    $"[BossRescueEvasionCheck] frame={Time.frameCount} action={action} geometry={geometry} "
                    + $"finiteRayClearance={finiteRayClearance} legacySweepGeometry={legacySweepGeometry} finiteSweepGeometry={finiteSweepGeometry} "
                    + $"legacyClearance={boss.DevelopmentPrismSweepRescueClearance:R} finiteClearance={boss.DevelopmentPrismSweepRescueFiniteClearance:R} "
                    + $"interruptedCapture={interrupted} partial={stagedPartialReviveProgress:R} interrupted={interruptedReviveProgress:R} decayObserved={decayObserved} "
                    + $"startPosition={startPosition:R} endPosition={bram.transform.position:R} displacement={evasionDisplacement:R} "
                    + $"evasionsBefore={evasionsBeforeBossAction} evasionsAfter={bram.BossHazardEvasions} lastEvaded={bram.LastBossHazardEvaded} "
                    + $"healthBefore={playerHealthBeforeBossRescue:R} healthAfter={bram.Health:R} warningAction={boss.CurrentWarningAction} readOnly=True");
                // Any of these fails the evasion step. The interrupted progress must sit at least
                // 0.1 below the partial progress: a partial of 0.37 needs an interrupted value of
                // 0.27 or less. Bram must also have moved at least 0.5 units, gained exactly one
                // evasion with this action as the last one, and kept the same health.
                if (boss.CurrentWarningAction == action
                    || !geometry
                    || !interrupted
                    || interruptedReviveProgress > stagedPartialReviveProgress - 0.1f
                    || !decayObserved
                    || evasionDisplacement < 0.5f
                    || bram.BossHazardEvasions != evasionsBeforeBossAction + 1
                    || bram.LastBossHazardEvaded != action
                    || !Mathf.Approximately(bram.Health, playerHealthBeforeBossRescue))
                {
                    probe.Capture("boss-rescue-failed-evasion");
                    probe.Fail("Actual " + action + " resolution or safe AI evasion failed.");
                    yield break;
                }
                probe.Capture("boss-rescue-resolved");
                // The boss's timing probe is held again so that it does not start another attack
                // during the resume phase.
                boss.DevelopmentHoldTimingProbe();
                // The resume phase waits up to 9 real seconds for the player to stop being downed.
                deadline = Time.realtimeSinceStartup + 9f;
                while (player.IsDowned && Time.realtimeSinceStartup < deadline)
                {
                    yield return null;
                    yield return new WaitForEndOfFrame();
                    // Once the player is up, the loop exits before the "resume" capture. That
                    // final frame is checked by the "completed" capture instead.
                    if (!player.IsDowned) break;
                    if (!CaptureAndRequireClean("resume"))
                        yield break;
                    // The after-prism floor is released once, on the first frame where Bram is
                    // rescuing again at 20% progress or more.
                    if (floorAfterPrism
                        && !floorReleasePrepared && bram.IsRescuingPlayer && player.DownedReviveProgress >= 0.2f)
                    {
                        // The release requires the boss's current warning to equal the primed
                        // action, no floor evasions yet, exactly one interruption and a successful
                        // release. The frame number and progress saved here are checked at
                        // completion.
                        if (boss.CurrentWarningAction != action
                            || bram.DevelopmentRescueFloorEvasions != 0
                            || bram.PlayerRescueInterruptions != 1
                            || !objective.DevelopmentPrepareRescueFloorAfterPrism(
                                true))
                        {
                            probe.Fail("Sequential floor release requires unmodified post-prism rescue history.");
                            yield break;
                        }
                        floorReleasePrepared = true;
                        floorReleaseFrame = Time.frameCount;
                        floorReleaseProgress = player.DownedReviveProgress;
                        probe.Capture("boss-rescue-floor-after-resume-prepared");
                    }
                    // The downed timer is sampled on every still-downed frame. Its last value must
                    // be positive at completion, meaning the revive finished before the timer ran
                    // out.
                    interruptionCheckSeconds = player.DownedTimeRemaining;
                    // Screenshots for the resumed and near-complete states are taken only on the
                    // frame where the matching counter equals 1, so each is taken at most once.
                    if (bram.IsRescuingPlayer && resumedFrames == 1)
                        probe.Capture("boss-rescue-resumed");
                    if (player.DownedReviveProgress >= 0.99f && nearFrames == 1)
                        probe.Capture("boss-rescue-near-completion");
                }
                // Completion needs the player up at 55% of max health (within 0.001 of the ratio,
                // so 54.9 to 55.1 health at a max of 100), no rescue assignee, and one start and
                // one completion for Bram with none for Nox. Each frame counter must be non-zero
                // and game time must have advanced. Interruption totals depend on the mode:
                // exactly 1 by default; 1 plus the damage interruptions under damage accounting
                // (two damage interruptions means 3); and under floor accounting exactly 2, with
                // one floor evasion and no damage interruption.
                if (!CaptureAndRequireClean("completed"))
                {
                    yield break;
                }
                else if (player.IsDowned
                    || Mathf.Abs(player.Health / player.MaxHealth - 0.55f) > 0.001f
                    || game.PlayerRescueAssignee != null
                    || (floorOverlap
                        && (overlapFrames == 0
                            || originalTargetInsideFloorFrames == 0
                            || !overlapCapture
                            || bram.DevelopmentCombinedPrismFloorFrames == 0
                            || bram.DevelopmentRetainedPrismAfterFloorFrames == 0
                            || !retainedAfterFloorCapture
                            || bram.DevelopmentPrismEscapeRetained
                            || objective.DevelopmentRescueFloorPrismImpacts != 1
                            || objective.DevelopmentRescueFloorPrismHits != 0
                            || objective.DevelopmentRescueFloorImpacts < 1
                            || objective.DevelopmentRescueFloorHits != 0
                            || objective.DevelopmentRescueFloorClearance <= 0f
                            || !Mathf.Approximately(
                                bram.Health,
                                initialRescuerHealth)))
                    || (floorAfterPrism
                        && (!floorReleasePrepared
                            || floorReleaseFrame
                                <= boss.DevelopmentPrismSweepRescueImpactFrame
                            || floorReleaseProgress < 0.2f
                            || floorCaptureStage != "resume"
                            || interruptionsBeforeBossAction != 0))
                    || bram.IsRescuingPlayer
                    || bram.IsDowned
                    || bram.PlayerRescuesStarted != 1
                    || (!floorAccounting && !damageAccounting
                        && bram.PlayerRescueInterruptions != 1)
                    || (damageAccounting
                        && bram.PlayerRescueInterruptions
                            != 1 + bram.DevelopmentPlayerRescueDamageInterruptions)
                    || (floorAccounting
                        && (bram.PlayerRescueInterruptions
                            != 1 + bram.DevelopmentPlayerRescueFloorInterruptions
                            || bram.DevelopmentPlayerRescueFloorInterruptions != 1
                            || bram.DevelopmentRescueFloorEvasions != 1
                            || bram.DevelopmentPlayerRescueDamageInterruptions != 0
                            || !Mathf.Approximately(
                                bram.Health,
                                initialRescuerHealth)
                            || objective == null
                            || objective.DevelopmentRescueFloorImpacts < 1
                            || objective.DevelopmentRescueFloorHits != 0
                            || objective.DevelopmentRescueFloorClearance <= 0f
                            || objective.DevelopmentEvadedRescueFloorImpacts != 1
                            || objective.DevelopmentEvadedRescueFloorHits != 0
                            || objective.DevelopmentEvadedRescueFloorClearance <= 0f
                            || !floorCapture))
                    || bram.PlayerRescuesCompleted != 1
                    || nox.PlayerRescuesStarted != 0
                    || warningFrames == 0
                    || waitingFrames == 0
                    || resumedFrames == 0
                    || nearFrames == 0
                    || interruptionCheckSeconds <= 0f
                    || Time.time <= capturedTime)
                {
                    // The failure log lists the lifecycle as started/interrupted/completed,
                    // alongside the frame counters and the timer, so a failed run shows which
                    // condition broke.
                    Debug.Log(
                        $"[BossRescueCompletionFailure] action={action} damageAccounting={damageAccounting} "
                        + $"floorAccounting={floorAccounting} floorInterruptions={bram.DevelopmentPlayerRescueFloorInterruptions} floorEvasions={bram.DevelopmentRescueFloorEvasions} "
                        + $"lifecycle={bram.PlayerRescuesStarted}/{bram.PlayerRescueInterruptions}/{bram.PlayerRescuesCompleted} "
                        + $"damageInterruptions={bram.DevelopmentPlayerRescueDamageInterruptions} noxStarts={nox.PlayerRescuesStarted} "
                        + $"warnings={warningFrames} waiting={waitingFrames} resumed={resumedFrames} near={nearFrames} "
                        + $"playerHealth={player.Health:R}/{player.MaxHealth:R} timer={interruptionCheckSeconds:R} readOnly=True");
                    probe.Fail("Boss rescue natural completion or coverage failed.");
                    yield break;
                }
                else
                {
                    // The success log lists both the cage and the sweep counters whichever action
                    // ran. Only the counters of the chosen action were checked above.
                    probe.Capture("boss-rescue-completed");
                    completed = true;
                    Debug.Log(
                        $"[BossRescueTimedLifecycle] action={action} partial={stagedPartialReviveProgress:R} "
                        + $"interrupted={interruptedReviveProgress:R} displacement={evasionDisplacement:R} "
                        + $"bramHealth={playerHealthBeforeBossRescue:R}/{bram.Health:R} walls={boss.DevelopmentPrismCageWallsResolved} "
                        + $"impactFrame={boss.DevelopmentPrismCageRescueImpactFrame} wallHits={boss.DevelopmentPrismCageRescueWallHits} "
                        + $"wallClearance={boss.DevelopmentPrismCageRescueClearance:R} "
                        + $"rays={boss.DevelopmentPrismSweepRaysResolved} sweepImpactFrame={boss.DevelopmentPrismSweepRescueImpactFrame} "
                        + $"rayHits={boss.DevelopmentPrismSweepRescueRayHits} rayClearance={boss.DevelopmentPrismSweepRescueClearance:R} "
                        + $"lifecycle={bram.PlayerRescuesStarted}/{bram.PlayerRescueInterruptions}/{bram.PlayerRescuesCompleted} "
                        + $"damageInterruptions={bram.DevelopmentPlayerRescueDamageInterruptions} damageAccounting={damageAccounting} "
                        + $"floorAccounting={floorAccounting} floorInterruptions={bram.DevelopmentPlayerRescueFloorInterruptions} floorEvasions={bram.DevelopmentRescueFloorEvasions} "
                        + $"floorCaptureStage={floorCaptureStage} interruptionsBeforeSweep={interruptionsBeforeBossAction} initialRescuerHealth={initialRescuerHealth:R} "
                        + $"floorAfterPrism={floorAfterPrism} floorReleaseFrame={floorReleaseFrame} floorReleaseProgress={floorReleaseProgress:R} "
                        + $"floorImpacts={objective.DevelopmentRescueFloorImpacts} floorHits={objective.DevelopmentRescueFloorHits} floorClearance={objective.DevelopmentRescueFloorClearance:R} "
                        + $"matchedFloorImpacts={objective.DevelopmentEvadedRescueFloorImpacts} matchedFloorHits={objective.DevelopmentEvadedRescueFloorHits} "
                        + $"matchedFloorClearance={objective.DevelopmentEvadedRescueFloorClearance:R} "
                        + $"timerBeforeCompletion={interruptionCheckSeconds:R} playerHealth={player.Health:R}/{player.MaxHealth:R}");
                }
            }
            finally
            {
                // The game and each enemy get back the enabled state saved before the run. Enemies
                // destroyed in the meantime are skipped.
                game.enabled = gameEnabled;
                foreach (EnemyAgent enemy in enemies)
                {
                    // An enemy's saved state is found by its position in the enemies array, which
                    // matches the order of enemyStates.
                    if (enemy != null) enemy.enabled = enemyStates[
                        System.Array.IndexOf(enemies, enemy)];
                }
                // The original input settings are reassigned before the clone is destroyed, so the
                // input system is never left pointing at a destroyed asset.
                InputSystem.settings = originalInput;
                Application.runInBackground = runInBackground;
                if (input != null) Destroy(input);
                // The original binding overrides are re-applied. The comparison below confirms
                // that the snapshot matches afterwards.
                AscentInputRouter.DevelopmentApplyBindingOverrides(originalBindings);
            }
            // This point is reached only after the try block ran to its end, which only the
            // success branch allows, so completed is set. The result then depends on zero runtime
            // errors and on the binding snapshot being back to its original value.
            if (completed
                && probe.runtimeErrors == 0
                && originalBindings
                    == AscentInputRouter.DevelopmentBindingOverridesSnapshot())
            {
                // stagedFloorCooldown is true when either floor fixture was prepared, and
                // rawFloorClock is true when neither was.
                string complete = string.Format(
                    "[BossRescueTimedSmoke] passed=True action={0} damageAccounting={1} finiteRayClearance={2} "
                    + "language={3} frames={4} checks={5} "
                    + "floorAccounting={6} floorAfterPrism={7} stagedFloorCooldown={8} rawFloorClock={9} "
                    + "floorOverlap={10} overlapFrames={11} originalTargetInsideFloorFrames={12} "
                    + "combinedEscapeFrames={13} retainedAfterFloorFrames={14} retainedAtCompletion={15} "
                    + "prismFloorImpacts={16} prismFloorHits={17} "
                    + "warningFrames={18} waitingFrames={19} resumedFrames={20} nearFrames={21} "
                    + "display={22}x{23} focused={24} gameSeconds={25:R} runtimeErrors=0 "
                    + "actualCompanionAiRescue=True actualBossAction=True "
                    + "liveClock=True naturalPlayerCompletions=1 stagedDamage=True stagedPositions=True "
                    + "stagedBossRoom=True primedAttack=True naturalAttackSelection=False otherEnemyAi=False companionCombat=True physicalInput=False bindingsRestored=True",
                    action,
                    damageAccounting,
                    finiteRayClearance,
                    GameLocalization.Current,
                    frames,
                    probe.checks,
                    floorAccounting,
                    floorAfterPrism,
                    floorAfterPrism || floorOverlap,
                    !floorAfterPrism && !floorOverlap,
                    floorOverlap,
                    overlapFrames,
                    originalTargetInsideFloorFrames,
                    bram.DevelopmentCombinedPrismFloorFrames,
                    bram.DevelopmentRetainedPrismAfterFloorFrames,
                    bram.DevelopmentPrismEscapeRetained,
                    objective.DevelopmentRescueFloorPrismImpacts,
                    objective.DevelopmentRescueFloorPrismHits,
                    warningFrames,
                    waitingFrames,
                    resumedFrames,
                    nearFrames,
                    Screen.width,
                    Screen.height,
                    Application.isFocused,
                    Time.time - capturedTime);
                Debug.Log(complete);
                // Exit code 0 is used only on this path. Every other outcome goes through
                // probe.Fail.
                Application.Quit(0);
            }
            else
            {
                // Because the success branch always sets completed, this message means runtime
                // errors were recorded or the binding overrides did not return to their original
                // snapshot.
                probe.Fail("Boss rescue runtime errors or binding restoration failed.");
            }
            yield break;
        }
        }
    }
}
