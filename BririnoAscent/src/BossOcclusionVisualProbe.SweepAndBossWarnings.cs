/*
 * Coroutine probes for the boss encounter that pose the boss, the player and sometimes a second
 * enemy at fixed positions, then check the world UI's warning, guidance, subtitle and layout state
 * through its Development* queries. Each probe follows the same pattern: hold the enemies' timing,
 * prime a boss action, disable the boss, wait one update plus end of frame, then check the UI,
 * call Capture and log one line per case. The sweep and HUD-layout probes end the application with
 * exit code 0 on success and 71 on failure. RunBossStates and RunBossWarnings do not quit; they
 * only write their result into the bossStatePassed and bossWarningPassed fields.
 */
using System.Collections;
using UnityEngine;

namespace Bririno.Ascent
{
    public sealed partial class BossOcclusionVisualProbe : MonoBehaviour
    {
        /// <summary>
        /// Checks that a prism-sweep warning plays the position-specific HUD text only when its
        /// source is this boss, and the generic attack warning when the source is null or another
        /// enemy. It runs two player positions times four sources, which is 8 cases, plus an ended
        /// case and a cleared case, for the 10 named in the summary.
        /// </summary>
        IEnumerator RunSweepAudioSources(AscentGame game, EnemyAgent boss)
        {
            var world = Object.FindFirstObjectByType<AscentWorldUi>();
            // The objective controller is disabled only if one is found; a scene without one still
            // runs the probe.
            var floor = Object.FindFirstObjectByType<EncounterObjectiveController>();
            if (floor != null)
            {
                floor.enabled = false;
            }

            // Holds the timing of every non-null enemy that exists now; the extra enemy spawned
            // below is not in this pass, so it is held separately after the check.
            foreach (var enemy in game.Enemies)
            {
                if (enemy != null)
                {
                    enemy.DevelopmentHoldTimingProbe();
                }
            }

            var other = game.DevelopmentSpawnWarningEnemy(NetworkEnemyAction.Melee);
            // Setup is rejected if the spawned enemy or the world UI is missing, or if
            // TryGetBossFloorHazard reports a hazard; the run quits at once with 71 rather than
            // logging per-case results.
            if (other == null || world == null || game.TryGetBossFloorHazard(out _, out _, out _))
            {
                Debug.LogError("[SweepAudioSourceSmoke] setup missing or unexpected floor passed=False");
                Application.Quit(71);
                yield break;
            }

            other.DevelopmentHoldTimingProbe();
            other.enabled = false;
            // The second enemy is disabled and parked at (7, 0, 2), so that it exists only as a
            // different warning source and does not move.
            other.transform.position = new Vector3(7f, 0f, 2f);
            // Real-time wait, so a changed Time.timeScale does not stretch or skip it.
            yield return new WaitForSecondsRealtime(2.2f);
            boss.transform.position = Vector3.zero;
            boss.DevelopmentSetBossPhase(3);
            boss.DevelopmentCloseWeakPoint();
            boss.DevelopmentPrimeBossActionTimingProbe(NetworkEnemyAction.BossPrismSweep);
            // Disabling the boss after priming keeps its own per-frame code from advancing the
            // primed sweep, so every case sees the same telegraph.
            boss.enabled = false;
            bool passed = true;
            int cases = 0;
            foreach (var state in new[] { "Inside", "Arrival" })
            {
                // Inside puts the player 3 units along the sweep direction from the prism centre;
                // Arrival asks NearestPrismSweepSafePosition for the safe spot nearest (0, 0, -8).
                game.Player.transform.position = state == "Inside"
                    ? boss.CurrentPrismCenter + boss.CurrentPrismDirection * 3f
                    : EnemyAgent.NearestPrismSweepSafePosition(
                        boss.CurrentPrismCenter,
                        boss.CurrentPrismDirection,
                        new Vector3(0f, 0f, -8f),
                        out _);
                yield return null;
                // One update lets the UI react to the new position, and waiting for end of frame
                // lets that frame render before the checks and the capture.
                yield return new WaitForEndOfFrame();
                foreach (var sourceCase in new[] { "Same", "Missing", "Other", "Restored" })
                {
                    // Same and Restored both use the boss, so Restored shows the boss-sourced text
                    // coming back after the Missing and Other cases.
                    var source = sourceCase == "Missing" ? null : sourceCase == "Other" ? other : boss;
                    var current = source == boss;
                    CombatFeedback.PlayEnemyWarning(NetworkEnemyAction.BossPrismSweep, boss.transform.position, false, source);
                    yield return null;
                    yield return new WaitForEndOfFrame();
                    // A boss-sourced warning must show one of two fixed strings, chosen by whether
                    // the player is at the safe spot. Any other source must fall back to
                    // CombatHudText.AttackWarning with its second argument false.
                    var expected = current
                        ? state == "Arrival" ? "프리즘 회전 · 안전 구역 유지" : "프리즘 회전 · 공격 범위 안 · 즉시 회피"
                        : CombatHudText.AttackWarning(NetworkEnemyAction.BossPrismSweep, false);
                    // Marker passes only if the world sweep guidance is up and the arrival HUD is
                    // active exactly when the state is Arrival; Inside requires it to be off.
                    var marker = world.BossPrismSweepWorldGuidanceActive && world.BossPrismSweepArrivalHudActive == (state == "Arrival");
                    var audio = world.DevelopmentSweepAudioSourceReady(current, expected, out var detail);
                    var good = marker && audio;
                    // One failing case clears passed for the whole run, and the loop still goes on
                    // so that every case is captured and logged.
                    passed &= good;
                    cases++;
                    var path = Capture("SweepAudioSource-" + state + "-" + sourceCase + ".png");
                    Debug.Log("[SweepAudioSourceCase] state=" + state + " sourceCase=" + sourceCase +
                        " language=" + GameLocalization.Code(GameLocalization.Current) +
                        " size=" + Screen.width + "x" + Screen.height + " marker=" + marker + " " + detail +
                        " passed=" + good + " heldTimingFixture=True injectedPositions=True syntheticSound=True actualCombat=False path=" + path);
                }
            }

            // Holding the boss's timing ends the sweep; the UI must then show the generic warning
            // as a non-current source and drop the world guidance.
            boss.DevelopmentHoldTimingProbe();
            yield return null;
            yield return new WaitForEndOfFrame();
            var recent = world.DevelopmentSweepAudioSourceReady(false, CombatHudText.AttackWarning(NetworkEnemyAction.BossPrismSweep, false), out var recentDetail);
            passed &= recent && !world.BossPrismSweepWorldGuidanceActive;
            cases++;
            Capture("SweepAudioSource-Ended.png");
            // After another 2.2 s of real time the subtitle must be gone; this is the tenth case.
            yield return new WaitForSecondsRealtime(2.2f);
            yield return null;
            yield return new WaitForEndOfFrame();
            var cleared = !world.DevelopmentAudioSubtitleVisible;
            passed &= cleared;
            cases++;
            Debug.Log("[SweepAudioSourceSmoke] cases=" + cases + "/10 language=" + GameLocalization.Code(GameLocalization.Current) +
                " size=" + Screen.width + "x" + Screen.height + " ended=" + recent + " cleared=" + cleared + " " + recentDetail +
                " passed=" + passed + " heldTimingFixture=True actualCombat=False");
            // The exit code depends only on passed; the cases count appears only in the log.
            Application.Quit(passed ? 0 : 71);
        }

        /// <summary>
        /// Checks that a replay of an older sweep audio event is treated as stale once the boss has
        /// primed a newer attack. Each of two player positions runs Current, NewAttack, OldReplay
        /// and Restored, for 8 cases.
        /// </summary>
        IEnumerator RunSweepAudioRevisions(AscentGame game, EnemyAgent boss)
        {
            var world = Object.FindFirstObjectByType<AscentWorldUi>();
            var floor = Object.FindFirstObjectByType<EncounterObjectiveController>();
            if (floor != null)
            {
                floor.enabled = false;
            }

            foreach (var enemy in game.Enemies)
            {
                if (enemy != null)
                {
                    enemy.DevelopmentHoldTimingProbe();
                }
            }

            // Unlike the source probe, no extra enemy is spawned, so only a missing world UI or a
            // reported floor hazard stops the run.
            if (world == null || game.TryGetBossFloorHazard(out _, out _, out _))
            {
                Debug.LogError("[SweepAudioRevisionSmoke] unexpected floor or missing UI passed=False");
                Application.Quit(71);
                yield break;
            }

            yield return new WaitForSecondsRealtime(2.2f);
            boss.transform.position = Vector3.zero;
            boss.DevelopmentSetBossPhase(3);
            boss.DevelopmentCloseWeakPoint();

            bool passed = true;
            int cases = 0;
            foreach (var state in new[] { "Inside", "Arrival" })
            {
                // Priming is repeated for each position state, so each state starts from a freshly
                // primed sweep.
                boss.DevelopmentPrimeBossActionTimingProbe(NetworkEnemyAction.BossPrismSweep);
                boss.enabled = false;
                // The event is built right after priming and kept unchanged; the OldReplay case
                // later replays it after NewAttack has primed the boss again.
                var old = new EnemyWarningAudioEvent(
                    NetworkEnemyAction.BossPrismSweep,
                    boss.transform.position,
                    CombatHudText.AttackWarning(NetworkEnemyAction.BossPrismSweep, false),
                    5,
                    0,
                    boss);
                game.Player.transform.position = state == "Inside"
                    ? boss.CurrentPrismCenter + boss.CurrentPrismDirection * 3f
                    : EnemyAgent.NearestPrismSweepSafePosition(
                        boss.CurrentPrismCenter,
                        boss.CurrentPrismDirection,
                        new Vector3(0f, 0f, -8f),
                        out _);
                yield return null;
                yield return new WaitForEndOfFrame();
                foreach (var eventCase in new[] { "Current", "NewAttack", "OldReplay", "Restored" })
                {
                    // By default the revision under test is the boss's current one, and replay is
                    // treated as succeeded for cases that do not replay.
                    var eventRevision = boss.CurrentWarningPresentationRevision;
                    var replay = true;
                    if (eventCase == "NewAttack")
                    {
                        // NewAttack primes again instead of calling PlayEnemyWarning, and it then
                        // takes the boss's revision after that priming.
                        boss.DevelopmentPrimeBossActionTimingProbe(NetworkEnemyAction.BossPrismSweep);
                        boss.enabled = false;
                        eventRevision = boss.CurrentWarningPresentationRevision;
                    }
                    else if (eventCase == "OldReplay")
                    {
                        // OldReplay takes its result from DevelopmentReplaySweepWarning and
                        // compares the old event's SourceActionRevision instead of the boss's.
                        replay = CombatFeedback.DevelopmentReplaySweepWarning(old);
                        eventRevision = old.SourceActionRevision;
                    }
                    else
                    {
                        CombatFeedback.PlayEnemyWarning(NetworkEnemyAction.BossPrismSweep, boss.transform.position, false, boss);
                    }

                    yield return null;
                    yield return new WaitForEndOfFrame();
                    var current = eventCase != "OldReplay";
                    var expected = current
                        ? state == "Arrival" ? "프리즘 회전 · 안전 구역 유지" : "프리즘 회전 · 공격 범위 안 · 즉시 회피"
                        : CombatHudText.AttackWarning(NetworkEnemyAction.BossPrismSweep, false);
                    // Identity requires current cases to carry the boss's present revision and the
                    // replayed case to carry a different one. OldReplay therefore passes only if
                    // the re-priming in NewAttack moved the boss's revision away from the old
                    // event's.
                    var identity = current == (eventRevision == boss.CurrentWarningPresentationRevision);
                    var marker = world.BossPrismSweepWorldGuidanceActive &&
                        world.BossPrismSweepArrivalHudActive == (state == "Arrival");
                    var audio = world.DevelopmentSweepAudioSourceReady(current, expected, out var detail);
                    // A failed replay call fails the case even when the UI checks pass.
                    var good = replay && identity && marker && audio;
                    passed &= good;
                    cases++;
                    var path = Capture("SweepAudioRevision-" + state + "-" + eventCase + ".png");
                    Debug.Log("[SweepAudioRevisionCase] state=" + state + " eventCase=" + eventCase +
                        " language=" + GameLocalization.Code(GameLocalization.Current) + " size=" + Screen.width + "x" + Screen.height +
                        " identity=" + identity + " marker=" + marker + " " + detail + " passed=" + good +
                        " heldTimingFixture=True injectedPositions=True replayedImmutableEvent=" + (eventCase == "OldReplay") +
                        " actualCombat=False path=" + path);
                }
            }

            Debug.Log("[SweepAudioRevisionSmoke] cases=" + cases + "/8" +
                " language=" + GameLocalization.Code(GameLocalization.Current) + " size=" + Screen.width + "x" + Screen.height +
                " passed=" + passed + " heldTimingFixture=True actualCombat=False");
            Application.Quit(passed ? 0 : 71);
        }

        /// <summary>
        /// Walks the player through seven sweep states and checks at each that the guidance, the
        /// instruction, the locale logging and, in the last state, the countdown text are right. A
        /// final cleared check makes 8 cases. The player's position carries over from one state to
        /// the next.
        /// </summary>
        IEnumerator RunSweepLocale(AscentGame game, EnemyAgent boss)
        {
            var world = Object.FindFirstObjectByType<AscentWorldUi>();
            var player = game.Player;
            foreach (var enemy in game.Enemies)
            {
                if (enemy != null)
                {
                    enemy.DevelopmentHoldTimingProbe();
                }
            }

            yield return new WaitForSecondsRealtime(2.2f);
            boss.transform.position = Vector3.zero;
            // The player starts at (0, 0, -8), away from the safe marker; this is the Approach
            // state.
            player.transform.position = new Vector3(0f, 0f, -8f);
            boss.DevelopmentSetBossPhase(3);
            boss.DevelopmentCloseWeakPoint();
            boss.DevelopmentPrimeBossActionTimingProbe(NetworkEnemyAction.BossPrismSweep);
            boss.enabled = false;

            bool passed = true;
            int cases = 0;
            foreach (var state in new[] { "Approach", "Arrival", "Departure", "Return",
                "WarningTenth", "WarningSubTenth", "WarningSubTenthDeparture" })
            {
                if (state == "WarningTenth" || state == "WarningSubTenth")
                {
                    // The advance amount is the remaining telegraph minus 0.11 s or 0.04 s, which
                    // aims to leave just over or just under a tenth of a second. For example, 2.0
                    // s remaining gives an advance of 1.89 s or 1.96 s. A false return fails the
                    // run.
                    passed &= boss.DevelopmentAdvanceBossActionTimingProbe(
                        NetworkEnemyAction.BossPrismSweep,
                        boss.AttackTelegraphRemaining - (state == "WarningTenth" ? 0.11f : 0.04f));
                }

                if (state == "Arrival" || state == "Return")
                {
                    // The player snaps to the last position the safe marker recorded, so the run
                    // relies on the marker having produced one in an earlier frame.
                    player.transform.position = BossPrismSweepSafeMarker.LastSafePosition;
                }
                else if (state == "Departure" || state == "WarningSubTenthDeparture")
                {
                    // This moves the player 2 units right of wherever it stands. Departure leaves
                    // the safe spot reached in Arrival, and WarningSubTenthDeparture leaves the
                    // spot held through the two warning states.
                    player.transform.position += Vector3.right * 2f;
                }

                yield return null;
                yield return new WaitForEndOfFrame();
                // The two timed warning states keep the player at the safe spot, so they count as
                // arrived.
                var arrived = state == "Arrival" || state == "Return" || state == "WarningTenth" ||
                    state == "WarningSubTenth";
                // Approach must show no arrival or safety-lost HUD; every other state must show
                // readable guidance that matches the arrived flag.
                var stateReady = world.BossPrismSweepWorldGuidanceActive &&
                    world.DevelopmentSweepAttackInstructionReady(arrived, false, null) &&
                    (state != "Approach"
                        ? world.DevelopmentSweepGuidanceReady(arrived) && world.DevelopmentSweepGuidanceReadable
                        : !world.BossPrismSweepArrivalHudActive && !world.BossPrismSweepSafetyLostHudActive);
                var locale = world.DevelopmentLogSweepLocale(state);
                var path = Capture("SweepLocale-" + state + ".png");
                // Because && binds tighter than ||, this is true in every state but the last. In
                // the last state the safety-lost HUD must be active and its text must contain the
                // formatted remaining time.
                var returnClock = state != "WarningSubTenthDeparture" ||
                    world.BossPrismSweepSafetyLostHudActive &&
                    world.LastBossPrismSweepSafetyLostHudText.Contains(
                        CombatHudText.SweepWarningRemaining(boss.AttackTelegraphRemaining));
                var good = stateReady && locale && returnClock;
                passed &= good;
                cases++;
                Debug.Log("[SweepLocaleCase] state=" + state + " language=" + GameLocalization.Code(GameLocalization.Current) +
                    " size=" + Screen.width + "x" + Screen.height + " remaining=" + boss.AttackTelegraphRemaining.ToString("R") +
                    " timer=" + CombatHudText.SweepWarningRemaining(boss.AttackTelegraphRemaining) +
                    " stateReady=" + stateReady + " locale=" + locale + " returnClock=" + returnClock +
                    " passed=" + good + " heldTimingFixture=True injectedPositions=True path=" + path);
            }

            // After the timing is held, the boss warning, the world guidance and both sweep HUDs
            // must all be off; this is the eighth case.
            boss.DevelopmentHoldTimingProbe();
            yield return null;
            yield return new WaitForEndOfFrame();
            var cleared = !world.BossAttackWarningActive && !world.BossPrismSweepWorldGuidanceActive &&
                !world.BossPrismSweepArrivalHudActive && !world.BossPrismSweepSafetyLostHudActive;
            passed &= cleared;
            cases++;
            Capture("SweepLocale-Cleared.png");
            Debug.Log("[SweepLocaleSmoke] cases=" + cases + "/8" +
                " language=" + GameLocalization.Code(GameLocalization.Current) +
                " size=" + Screen.width + "x" + Screen.height +
                " cleared=" + cleared + " passed=" + passed + " heldTimingFixture=True actualCombat=False");
            Application.Quit(passed ? 0 : 71);
        }

        /// <summary>
        /// Poses the boss through broken, phase transition, exposed with a cage warning, recovering
        /// and restored, and checks the boss state panel at each step. The result is ANDed into
        /// bossStatePassed, which the restore call seeds. This probe does not quit the application.
        /// </summary>
        IEnumerator RunBossStates(AscentGame game, EnemyAgent boss)
        {
            var ui = Object.FindFirstObjectByType<AscentWorldUi>();
            boss.transform.position = new Vector3(0f, 0f, -0.8f);
            // The return value of the restore call becomes the starting value of bossStatePassed,
            // so a failed restore fails the probe.
            bossStatePassed = boss.RestoreBossHostMigrationState(1f, 0f, 2, 4f);
            boss.DevelopmentHoldTimingProbe();
            boss.enabled = false;
            yield return null;
            yield return new WaitForEndOfFrame();
            var broken = ui.DevelopmentBossStateReady(boss, true, "균형 붕괴", false);
            Capture("29-BossState-Broken.png");
            boss.DevelopmentSetBossPhase(3);
            yield return null;
            yield return new WaitForEndOfFrame();
            // Phase 3 must raise the phase banner while the panel still shows the same label.
            var phaseBanner = ui.BossPhaseBannerActive &&
                ui.DevelopmentBossStateReady(boss, true, "균형 붕괴", false);
            Capture("29-BossState-PhaseTransition.png");
            boss.DevelopmentPrimeBossActionTimingProbe(NetworkEnemyAction.BossPrismCage);
            yield return null;
            yield return new WaitForEndOfFrame();
            var warning = ui.DevelopmentBossStateReady(boss, true, "균형 붕괴", true);
            Capture("30-BossState-ExposedWithWarning.png");
            boss.DevelopmentHoldTimingProbe();
            // Re-enabling the boss lets its own update run, so recovery here is real and not
            // injected.
            boss.enabled = true;
            // This wait uses scaled time, unlike the real-time waits elsewhere, so it follows
            // Time.timeScale.
            yield return new WaitForSeconds(0.7f);
            yield return new WaitForEndOfFrame();
            // Recovering requires poise strictly between 0 and 1 and matches only the label
            // prefix, since the percentage is still changing.
            var recovering = boss.PoiseFraction > 0f && boss.PoiseFraction < 1f && ui.DevelopmentBossStateReady(
                boss,
                true,
                "균형 ",
                false);
            Capture("31-BossState-Recovering.png");
            var deadline = Time.realtimeSinceStartup + 8f;
            // Polls for up to 8 real seconds until poise is full and the weak point is closed. On
            // timeout the loop simply ends, and the restored check below fails.
            while ((boss.PoiseFraction < 1f || boss.IsWeakPointExposed) && Time.realtimeSinceStartup < deadline)
            {
                yield return null;
            }

            boss.enabled = false;
            yield return null;
            yield return new WaitForEndOfFrame();
            // Poise must equal exactly 1, and the panel must show the full label with its second
            // argument false.
            var restored = boss.PoiseFraction == 1f && ui.DevelopmentBossStateReady(
                boss,
                false,
                "균형 100%",
                false);
            Capture("32-BossState-Restored.png");
            bossStatePassed &= broken && phaseBanner && warning && recovering && restored;
            Debug.Log("[BossStateKoreanProbe] broken=" + broken + " phaseBanner=" + phaseBanner +
                " simultaneousWarning=" + warning + " actualRecovery=" + recovering + " actualExpiry=" + restored +
                " heldInitialState=True size=" + Screen.width + "x" + Screen.height + " passed=" + bossStatePassed);
        }

        /// <summary>
        /// For each phase and boss action, checks the local warning, then the off-screen warning
        /// from one fixed position or from eight compass directions, then that the warnings clear.
        /// The result is ANDed into bossWarningPassed; this probe does not quit.
        /// </summary>
        IEnumerator RunBossWarnings(AscentGame game, EnemyAgent boss, bool allDirections = false)
        {
            var ui = Object.FindFirstObjectByType<AscentWorldUi>();
            foreach (var enemy in game.Enemies)
            {
                if (enemy != null)
                {
                    enemy.DevelopmentHoldTimingProbe();
                }
            }

            yield return new WaitForSecondsRealtime(2.2f);

            bossWarningPassed = true;
            foreach (var phase in new[] { 1, 3 })
            {
                foreach (var action in new[]
                {
                    NetworkEnemyAction.BossPulse,
                    NetworkEnemyAction.BossFissure,
                    NetworkEnemyAction.BossSummon,
                    NetworkEnemyAction.BossPrismSweep,
                    NetworkEnemyAction.BossPrismCage,
                    NetworkEnemyAction.BossRetaliation
                })
                {
                    // Phase 1 skips the cage, sweep and retaliation actions. That leaves 3 actions
                    // in phase 1 and all 6 in phase 3, for 9 combinations.
                    if (phase == 1 && (action == NetworkEnemyAction.BossPrismCage ||
                        action == NetworkEnemyAction.BossPrismSweep ||
                        action == NetworkEnemyAction.BossRetaliation))
                    {
                        continue;
                    }

                    boss.transform.position = new Vector3(0f, 0f, -0.8f);
                    boss.DevelopmentSetBossPhase(phase);
                    boss.DevelopmentCloseWeakPoint();
                    boss.DevelopmentPrimeBossActionTimingProbe(action);
                    boss.enabled = false;
                    yield return null;
                    yield return new WaitForEndOfFrame();
                    // The local case passes only if the boss reports the requested phase and
                    // action, the common warning is not shown as off-screen, the action name
                    // matches the generic warning text, and the encounter text fits.
                    var local = boss.BossPhase == phase && boss.CurrentWarningAction == action &&
                        ui.DevelopmentCommonWarningReady(action, false, false, null) &&
                        boss.BossActionName == CombatHudText.AttackWarning(action, false) &&
                        ui.DevelopmentEncounterTextFits(out _);
                    var localPath = Capture($"27-BossWarning-{action}-Phase{phase}.png");

                    var edge = true;
                    var edgePath = "";
                    // The eight labels follow the angle order below, starting at 0 and turning 45
                    // degrees per index.
                    var directions = allDirections
                        ? new[] { "오른쪽", "오른쪽 위", "위", "왼쪽 위", "왼쪽", "왼쪽 아래", "아래", "오른쪽 아래" }
                        : new[] { "오른쪽" };
                    var camera = Camera.main;
                    // The depth is taken at one unit above the player, so each placed boss lies in
                    // the same view-depth plane.
                    var depth = camera.WorldToViewportPoint(game.Player.transform.position + Vector3.up).z;
                    for (int directionIndex = 0; directionIndex < directions.Length; directionIndex++)
                    {
                        var angle = directionIndex * Mathf.PI / 4f;
                        // With radius 1.2 around the viewport centre, every point lies outside the
                        // 0 to 1 viewport. Index 0 gives (1.7, 0.5), to the right; index 2 gives
                        // (0.5, 1.7), above. Subtracting Vector3.up undoes the raise used for the
                        // depth.
                        boss.transform.position = allDirections
                            ? camera.ViewportToWorldPoint(new Vector3(0.5f + Mathf.Cos(angle) * 1.2f,
                                0.5f + Mathf.Sin(angle) * 1.2f, depth)) - Vector3.up
                            : new Vector3(20f, 0f, 1.8f);
                        CombatFeedback.PlayEnemyWarning(action, boss.transform.position, false, boss);
                        yield return null;
                        yield return new WaitForEndOfFrame();
                        var directionReady = ui.DevelopmentCommonWarningReady(
                            action,
                            true,
                            false,
                            allDirections ? directions[directionIndex] : null);
                        var textReady = ui.DevelopmentLogOffscreenThreatText(action, phase);
                        edge &= directionReady && (!allDirections || textReady);
                        // edgePath keeps only the last capture, so the summary line shows one path
                        // even in compass mode.
                        edgePath = Capture(allDirections
                            ? $"BossCompass-{action}-Phase{phase}-{directionIndex}.png"
                            : $"28-BossOffscreen-{action}-Phase{phase}.png");
                        if (allDirections)
                        {
                            Debug.Log("[BossWarningCompassCase] action=" + action + " phase=" + phase +
                                " direction=" + directions[directionIndex] + " ready=" + directionReady +
                                " text=" + textReady + " passed=" + (directionReady && textReady) + " path=" + edgePath);
                        }
                    }

                    boss.DevelopmentHoldTimingProbe();
                    yield return new WaitForSecondsRealtime(2.2f);
                    yield return null;
                    yield return new WaitForEndOfFrame();
                    // After the hold and the real-time wait, no off-screen indicators may remain
                    // and the boss warning must be off.
                    var cleared = ui.OffscreenThreatIndicatorsVisible == 0 && !ui.BossAttackWarningActive;
                    bossWarningPassed &= local && edge && cleared;
                    Debug.Log("[BossWarningKoreanProbe] action=" + action + " phase=" + phase +
                        " local=" + local + " edge=" + edge + " cleared=" + cleared + " heldTimingFixture=True passed=" +
                        (local && edge && cleared) + " paths=" + localPath + "|" + edgePath);
                }
            }
        }

        /// <summary>
        /// The boss panel at each phase and three sizes: the panel must be ready and framed, its
        /// tracks inside it, its text unclipped, and clear of the combat status and the locator
        /// badges.
        /// </summary>
        IEnumerator RunBossHudLayout(EnemyAgent boss)
        {
            // A missing locator HUD counts as zero badge overlaps below; a missing world UI is not
            // checked.
            var ui = FindFirstObjectByType<AscentWorldUi>();
            var hud = FindFirstObjectByType<ProtectedCharacterLocatorHud>();
            bool passed = true;
            int cases = 0;
            foreach (var size in new[] { new Vector2Int(2560, 1440), new Vector2Int(1280, 720), new Vector2Int(960, 540) })
            {
                // A case passes only if the screen actually reports the requested size, so a
                // resolution change that did not take effect fails it.
                Screen.SetResolution(size.x, size.y, FullScreenMode.Windowed);
                // This real-time pause lets the new resolution take effect before the three phases
                // are checked.
                yield return new WaitForSecondsRealtime(0.6f);
                foreach (int phase in new[] { 1, 2, 3 })
                {
                    boss.DevelopmentSetBossPhase(phase);
                    // Each phase primes a pulse, so the panel is checked with a warning active.
                    boss.DevelopmentPrimeBossActionTimingProbe(NetworkEnemyAction.BossPulse);
                    boss.enabled = false;
                    yield return null;
                    yield return new WaitForEndOfFrame();
                    bool ready = ui.BossCombatHudReady && ui.BossCombatHudFramed;
                    bool tracks = ui.DevelopmentBossTracksFramed();
                    bool fits = ui.DevelopmentEncounterTextFits(out int clipped);
                    bool separated = ui.DevelopmentEncounterHudSeparated(out int overlaps);
                    int badgeOverlaps = hud != null ? hud.DevelopmentEncounterPanelOverlaps() : 0;
                    bool good = Screen.width == size.x && Screen.height == size.y &&
                        ready && tracks && fits && separated && badgeOverlaps == 0;
                    passed &= good;
                    cases++;
                    string path = Capture($"BossHudLayout-{size.x}-Phase{phase}.png");
                    Debug.Log($"[BossHudLayoutCase] size={Screen.width}x{Screen.height} phase={boss.BossPhase} ready={ready} tracks={tracks} clipped={clipped} overlaps={overlaps} badgeOverlaps={badgeOverlaps} passed={good} path={path}");
                }
            }
            Debug.Log($"[BossHudLayoutProbe] cases={cases}/9 passed={passed} heldTimingFixture=True");
            // Exit code 0 also requires exactly 9 cases, three sizes times three phases.
            Application.Quit(passed && cases == 9 ? 0 : 71);
        }
    }
}
