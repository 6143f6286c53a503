/*
 * Runs boss and warning checks selected by command-line flags; each starter runs its check only
 * when its flag is present and otherwise ends at once. One check spawns a CorruptPool warning
 * enemy and follows the local warning and the screen-edge indicator through expiry, clearing and
 * restoring. The other moves the settlement boss between far and near placements while applying
 * three layout fixtures. Before reading UI flags or capturing, each waits a frame and the end of
 * that frame, then logs its flags and ANDs its result into commonWarningPassed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Unity.Netcode;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;

namespace Bririno.Ascent
{
    // Another version of the game, left out of the build:
    // - the rune ground competition smoke runs RuneGroundCompetitionProbe (another roster, left out);
    // - the warning state and placement transition smokes need CombatFeedback.DevelopmentCaptureEnemyWarning/
    //   DevelopmentClearAll/DevelopmentRestoreEnemyWarning, EnemyAgent.DevelopmentCaptureState,
    //   PlayerHero.Begin/EndDeveloperSafetyFixture/DevelopmentSafetyFixtureActive and
    //   AscentWorldUi.LastPlayerWarning*/DevelopmentApplyPlacementFixture/DevelopmentDialogueFits/
    //   DevelopmentWorldUiReady, which exist nowhere in this version.
    public sealed partial class BossOcclusionVisualProbe : MonoBehaviour
    {
        // The branches of Run (BossOcclusionVisualProbe.LaunchSwitchDispatch.cs) that started them.
        IEnumerator StartOtherVersionRuneGroundCompetition(string[] commandLine, AscentGame game)
        {
            // The check runs to completion, then yield break ends the starter.
            if (Array.IndexOf(commandLine, "-ascentRuneGroundCompetitionSmoke") >= 0)
            {
                yield return RuneGroundCompetitionProbe.Run(game);
                yield break;
            }
        }

        IEnumerator StartOtherVersionWarningStateTransitions(string[] commandLine, AscentGame game, Camera camera)
        {
            if (Array.IndexOf(commandLine, "-ascentWarningStateTransitionSmoke") >= 0)
            {
                // Both warning starters fix a 960x540 window and wait 0.6 s of real time, so their
                // captures share one resolution.
                Screen.SetResolution(960, 540, FullScreenMode.Windowed);
                yield return new WaitForSecondsRealtime(0.6f);
                yield return RunWarningStateTransitions(game, camera);
                yield break;
            }
        }

        IEnumerator StartOtherVersionWarningPlacementTransitions(string[] commandLine, AscentGame game, Camera camera)
        {
            if (Array.IndexOf(commandLine, "-ascentWarningPlacementTransitionSmoke") >= 0)
            {
                Screen.SetResolution(960, 540, FullScreenMode.Windowed);
                yield return new WaitForSecondsRealtime(0.6f);
                yield return RunWarningPlacementTransitions(game, camera);
                yield break;
            }
        }

        IEnumerator RunWarningStateTransitions(AscentGame game, Camera camera)
        {
            var ui = FindFirstObjectByType<AscentWorldUi>();
            // Every enemy present gets DevelopmentHoldTimingProbe before the 2.2 s wait.
            foreach (var enemy in game.Enemies)
                if (enemy != null) enemy.DevelopmentHoldTimingProbe();
            yield return new WaitForSecondsRealtime(2.2f);
            var source = game.DevelopmentSpawnWarningEnemy(NetworkEnemyAction.CorruptPool);
            // primed needs both the UI and the spawned enemy, then the enemy's phase-two and skill
            // priming and a current CorruptPool warning.
            bool primed = ui != null && source != null;
            if (source != null)
            {
                // Disabling the enemy component stops its per-frame updates while it is placed by
                // hand.
                source.enabled = false;
                yield return null;
                primed &= source.DevelopmentSetSpecialistPhaseTwo() &&
                    source.DevelopmentPrimeSpecialistSkillProbe() &&
                    source.CurrentWarningAction == NetworkEnemyAction.CorruptPool;
                // The player's point one unit up sets the depth; the enemy goes to viewport (0.5,
                // 0.78) at that depth and is lowered one unit, so its own raised point lands
                // there.
                var playerView = camera.WorldToViewportPoint(game.Player.transform.position + Vector3.up);
                source.transform.position = camera.ViewportToWorldPoint(new Vector3(0.5f, 0.78f,
                    playerView.z)) - Vector3.up;
            }
            // One frame plus the end of frame lets the UI update and render before the flags are
            // read and the screenshot taken.
            yield return null;
            yield return new WaitForEndOfFrame();
            bool localActive = ui.BossAttackWarningActive;
            string localPath = Capture("27-WarningStateLocalActive.png");
            // edgeActive needs the spawned enemy and the logged offscreen threat text for
            // CorruptPool at specialist stage 2; the warning state is captured now for the restore
            // step.
            bool edgeActive = source != null && ui.DevelopmentLogOffscreenThreatText(
                NetworkEnemyAction.CorruptPool, specialistStage: 2);
            var activeState = source == null ? default : CombatFeedback.DevelopmentCaptureEnemyWarning();
            // After 0.65 s the local warning must have expired while exactly one edge indicator
            // remains.
            yield return new WaitForSecondsRealtime(0.65f);
            yield return null;
            yield return new WaitForEndOfFrame();
            bool localExpired = !ui.BossAttackWarningActive;
            string expiredPath = Capture("28-WarningStateLocalExpired.png");
            bool edgePersists = source != null && ui.OffscreenThreatIndicatorsVisible == 1;
            // ToArray takes a snapshot, so the loop walks a copy and not game.Enemies itself.
            foreach (var enemy in game.Enemies.ToArray())
                if (enemy != null) enemy.DevelopmentHoldTimingProbe();
            // Clearing must remove both the warning and the indicator, and restoring the captured
            // state must bring both back.
            CombatFeedback.DevelopmentClearAll();
            yield return null;
            yield return new WaitForEndOfFrame();
            bool edgeClearedLocally = !ui.BossAttackWarningActive && ui.OffscreenThreatIndicatorsVisible == 0;
            CombatFeedback.DevelopmentRestoreEnemyWarning(activeState);
            yield return null;
            yield return new WaitForEndOfFrame();
            bool restored = ui.BossAttackWarningActive && ui.OffscreenThreatIndicatorsVisible == 1;
            // The spawned enemy is held, taken out of game.Enemies and destroyed, after which no
            // warning or indicator may remain.
            if (source != null)
            {
                source.DevelopmentHoldTimingProbe();
                game.Enemies.Remove(source);
                Destroy(source.gameObject);
            }
            yield return null;
            yield return new WaitForEndOfFrame();
            bool cleared = ui.OffscreenThreatIndicatorsVisible == 0 && !ui.BossAttackWarningActive;
            // All eight flags must hold; a null source leaves edgeActive false and fails the case.
            bool passed = primed && localActive && edgeActive && localExpired && edgePersists &&
                edgeClearedLocally && restored && cleared;
            commonWarningPassed &= passed;
            Debug.Log($"[WarningStateTransitionCase] primed={primed} localActive={localActive} edgeActive={edgeActive} localExpired={localExpired} edgePersists={edgePersists} edgeClearedLocally={edgeClearedLocally} restored={restored} cleared={cleared} passed={passed} paths={localPath}|{expiredPath}");
        }

        IEnumerator RunWarningPlacementTransitions(AscentGame game, Camera camera)
        {
            var ui = FindFirstObjectByType<AscentWorldUi>();
            foreach (var enemy in game.Enemies)
                if (enemy != null) enemy.DevelopmentHoldTimingProbe();
            yield return new WaitForSecondsRealtime(2.2f);
            var boss = game.SettlementBoss;
            // The boss state and player position are captured before anything moves, so the end
            // can restore and compare them.
            var enemyState = boss != null ? boss.DevelopmentCaptureState() : default;
            var playerPosition = game.Player.transform.position;
            bool primed = ui != null && boss != null;
            if (primed)
            {
                boss.enabled = false;
                game.Player.BeginDeveloperSafetyFixture(1f);
                // The boss starts 20 units along x and 1.8 along z from the player.
                boss.transform.position = playerPosition + new Vector3(20f, 0f, 1.8f);
                yield return null;
            }
            bool playerPasses = true;
            bool edgePasses = primed;
            bool restoreOk = true;
            // States 0 and 2 keep the boss far off and state 1 puts it 0.35 above the player; each
            // state's player and edge results feed running ANDs.
            for (int state = 0; state < 3; state++)
            {
                if (primed)
                {
                    boss.transform.position = state == 1
                        ? playerPosition + Vector3.up * 0.35f
                        : playerPosition + new Vector3(20f, 0f, 1.8f);
                    yield return null;
                    yield return new WaitForEndOfFrame();
                    // player needs a declared impact that is not on the screen edge and lies
                    // within 16 pixels; edge needs a screen-edge warning within 48 pixels.
                    bool player = ui.LastPlayerWarningDeclaredImpact && !ui.LastPlayerWarningScreenEdge &&
                        ui.LastPlayerWarningPixelDistance <= 16f;
                    bool edge = ui.LastPlayerWarningScreenEdge && ui.LastPlayerWarningPixelDistance < 48f;
                    // In state 0 the player flag is replaced: the boss moves to viewport (0.51,
                    // 0.49), and the flag becomes an active boss warning plus logged CorruptPool
                    // offscreen text.
                    if (state == 0)
                    {
                        var playerView = camera.WorldToViewportPoint(playerPosition + Vector3.up);
                        boss.transform.position = camera.ViewportToWorldPoint(new Vector3(0.51f, 0.49f, playerView.z)) - Vector3.up;
                        yield return null;
                        yield return new WaitForEndOfFrame();
                        player = ui.BossAttackWarningActive && ui.DevelopmentLogOffscreenThreatText(NetworkEnemyAction.CorruptPool);
                    }
                    playerPasses &= player;
                    edgePasses &= edge;
                }
                // The state's layout fixture is applied even when not primed; its dialogue, party
                // HUD and world-label results only reach the log line.
                ui.DevelopmentApplyPlacementFixture(state);
                yield return null;
                yield return new WaitForEndOfFrame();
                int clipped;
                bool dialogueFits = ui.DevelopmentDialogueFits(out clipped);
                int overlaps;
                bool partySeparated = ui.DevelopmentEncounterHudSeparated(out overlaps);
                int clusters;
                int clusterOverlaps;
                int coveredPins;
                float pin;
                bool worldLabelsReady = ui.DevelopmentWorldUiReady(out clusters, out clusterOverlaps, out coveredPins, out pin);
                bool fits = dialogueFits && partySeparated && worldLabelsReady;
                // The running player and edge results are judged only on state 2; earlier rows,
                // and every row when not primed, report true.
                bool edgeReady = !primed || state != 2 || edgePasses;
                bool playerReady = !primed || state != 2 || playerPasses;
                // The file name carries the state and screen width: state 1 in the 960-wide window
                // gives 16-PlacementClosure-1-960.png.
                string path = Capture($"16-PlacementClosure-{state}-{Screen.width}.png");
                Debug.Log($"[WarningPlacementCase] state={state} playerPixels={ui.LastPlayerWarningPixelDistance:0.0} declaredImpact={ui.LastPlayerWarningDeclaredImpact} edge={ui.LastPlayerWarningScreenEdge} players={playerReady} edges={edgeReady} dialogueClipped={clipped} partyOverlaps={overlaps} clusters={clusters} markerOverlaps={clusterOverlaps} covered={coveredPins} pin={pin:F3} passed={fits && playerReady && edgeReady} path={path}");
            }
            // The boss state is applied back and the fixture ended; one rendered frame later no
            // warning or indicator may show.
            enemyState.Apply(boss);
            game.Player.EndDeveloperSafetyFixture();
            yield return null;
            yield return new WaitForEndOfFrame();
            bool cleared = ui.OffscreenThreatIndicatorsVisible == 0 && !ui.BossAttackWarningActive;
            // The restore holds only if the boss matches its captured state, the player stands at
            // exactly the captured position and no safety fixture is active.
            restoreOk = enemyState.Matches(boss) && game.Player.transform.position == playerPosition &&
                !game.Player.DevelopmentSafetyFixtureActive && cleared;
            // The overall result uses primed, the two running flags and restoreOk; the layout
            // checks stay in the per-state log.
            bool passed = primed && playerPasses && edgePasses && restoreOk;
            commonWarningPassed &= passed;
            Debug.Log($"[WarningPlacementTransitionCase] primed={primed} playerLocal={playerPasses} nearbyEdge={edgePasses} restored={restoreOk} cleared={cleared} passed={passed} performanceBenchmark=False");
        }
    }
}
