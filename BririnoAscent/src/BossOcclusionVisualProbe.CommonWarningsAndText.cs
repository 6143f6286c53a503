/*
 * Coroutine probes stage scenarios for the combat UI and check how it renders them: warning
 * markers for each enemy action, warnings during window resizes, long warnings while the camera
 * moves, crowded companion labels, player rescue labels, status text and long encounter text. Each
 * probe changes game objects directly, yields a frame and then WaitForEndOfFrame so the UI has
 * laid out and drawn, and only then queries development checks on AscentWorldUi, AscentRuntimeUi
 * or the locator HUD. It captures screenshots and logs tagged result lines. Most probes fold their
 * result into a shared pass field, while the resize and long-motion probes end the application
 * with exit code 0 on success or 71 on failure. Spawned warning enemies are disabled after
 * spawning, and each is held before it is removed from game.Enemies and destroyed.
 */
using System.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;

namespace Bririno.Ascent
{
    public sealed partial class BossOcclusionVisualProbe : MonoBehaviour
    {
        /// <summary>
        /// Runs six actions, two phases for each of the three specialist actions and one for the
        /// rest, so 9 cases. Each case checks the on-screen warning, then moves the enemy off
        /// screen to one fixed point or to eight compass points and checks the edge indicator. It
        /// then removes the enemy and checks that the warnings clear. With allDirections set, that
        /// makes 9 × 8 = 72 off-screen placements.
        /// </summary>
        IEnumerator RunCommonWarnings(AscentGame game, bool allDirections = false)
        {
            var ui = FindFirstObjectByType<AscentWorldUi>();
            // Every enemy already in the scene is held first so that its own attacks cannot raise
            // warnings that would mix with the staged ones.
            foreach (var enemy in game.Enemies)
                if (enemy != null) enemy.DevelopmentHoldTimingProbe();
            // Realtime wait, so it lasts 2.2 wall-clock seconds whatever the time scale is.
            yield return new WaitForSecondsRealtime(2.2f);
            // Set once, before any case; a failed spawn or failed case clears it, and nothing in
            // the loop sets it back to true.
            commonWarningPassed = true;
            foreach (var action in new[] {
                NetworkEnemyAction.Melee, NetworkEnemyAction.Rune, NetworkEnemyAction.Charge,
                NetworkEnemyAction.CorruptPool, NetworkEnemyAction.VaultSlam, NetworkEnemyAction.ChampionCross })
            {
                // CorruptPool, VaultSlam and ChampionCross get a second pass with the specialist
                // phase-two switch applied.
                int phaseCount = action is NetworkEnemyAction.CorruptPool or
                    NetworkEnemyAction.VaultSlam or NetworkEnemyAction.ChampionCross ? 2 : 1;
                for (int phase = 1; phase <= phaseCount; phase++)
                {
                    var enemy = game.DevelopmentSpawnWarningEnemy(action);
                    // A missing enemy fails the probe but still lets the remaining cases run and
                    // log.
                    if (enemy == null)
                    {
                        commonWarningPassed = false;
                        continue;
                    }
                    // A disabled MonoBehaviour gets no Update calls, so the enemy's own logic
                    // cannot advance or cancel the warning that is primed next.
                    enemy.enabled = false;
                    yield return null;
                    // The short-circuit means phase 1 never calls the phase-two switch, and phase
                    // 2 is ready only if that switch returns true.
                    bool phaseReady = phase == 1 || enemy.DevelopmentSetSpecialistPhaseTwo();
                    // Only the specialist primer returns a result that counts; the melee, rune and
                    // charge primers are trusted to have set CurrentWarningAction, which is
                    // checked below.
                    if (action == NetworkEnemyAction.Melee)
                        enemy.DevelopmentPrimeMeleeTimingProbe();
                    else if (action == NetworkEnemyAction.Rune)
                        enemy.DevelopmentPrimeRuneTimingProbe();
                    else if (action == NetworkEnemyAction.Charge)
                        enemy.DevelopmentPrimeChargeWarningProbe();
                    else
                        phaseReady &= enemy.DevelopmentPrimeSpecialistSkillProbe();
                    yield return null;
                    // Waiting for the end of the frame lets Capture and the UI checks see the
                    // frame as drawn, not as it stood mid-update.
                    yield return new WaitForEndOfFrame();
                    // The local check needs the enemy to still report this action as its current
                    // warning and the UI to show the on-screen warning for the right phase.
                    bool local = phaseReady && enemy.CurrentWarningAction == action &&
                        ui.DevelopmentCommonWarningReady(action, offscreen: false, phaseTwo: phase == 2);
                    string localPath = Capture($"25-CommonWarning-{action}-Phase{phase}.png");
                    bool edge = true;
                    string edgePath = "";
                    // Index k pairs with angle k × 45° measured counterclockwise from screen
                    // right, so the labels run right, upper right, up and on around to lower
                    // right; the UI check compares each label with the direction it shows.
                    var directions = allDirections
                        ? new[] { "오른쪽", "오른쪽 위", "위", "왼쪽 위", "왼쪽", "왼쪽 아래", "아래", "오른쪽 아래" }
                        : new[] { "오른쪽" };
                    var camera = Camera.main;
                    // The player's viewport depth is reused below so that the placed enemies sit
                    // at the same distance from the camera as the player.
                    var playerView = camera.WorldToViewportPoint(game.Player.transform.position + Vector3.up);
                    for (int directionIndex = 0; directionIndex < directions.Length; directionIndex++)
                    {
                        float angle = directionIndex * Mathf.PI / 4f;
                        // A radius of 1.2 around viewport centre puts every point outside the 0..1
                        // screen. Index 2 (π/2) gives viewport (0.5, 1.7), above the top edge, and
                        // index 1 gives about (1.35, 1.35). The up offset is subtracted again
                        // because it was added to the player's position. The single-direction mode
                        // uses a fixed world point at x = 20, which the check expects on the
                        // right.
                        enemy.transform.position = allDirections
                            ? camera.ViewportToWorldPoint(new Vector3(
                                0.5f + Mathf.Cos(angle) * 1.2f,
                                0.5f + Mathf.Sin(angle) * 1.2f,
                                playerView.z)) - Vector3.up
                            : new Vector3(20f, 1f, 1.8f);
                        // The warning is replayed at the new position so the off-screen indicator
                        // is driven from where the enemy now stands.
                        CombatFeedback.PlayEnemyWarning(
                            action, enemy.transform.position, phase == 2);
                        yield return null;
                        yield return new WaitForEndOfFrame();
                        bool directionReady = ui.DevelopmentCommonWarningReady(
                            action, offscreen: true, phaseTwo: phase == 2, expectedDirection: directions[directionIndex]);
                        bool textReady = ui.DevelopmentLogOffscreenThreatText(action, phase);
                        // The text result only counts in all-directions mode; in single mode the
                        // left operand is true. textReady is still computed for the log.
                        edge &= directionReady && (!allDirections | textReady);
                        // Each direction overwrites edgePath, so the summary log names only the
                        // last capture.
                        edgePath = Capture(allDirections
                            ? $"Compass-{action}-Phase{phase}-{directionIndex}.png"
                            : $"26-OffscreenWarning-{action}-Phase{phase}.png");
                        if (allDirections)
                            Debug.Log($"[WarningCompassCase] action={action} phase={phase} direction={directions[directionIndex]} ready={directionReady} text={textReady} passed={directionReady && textReady} path={edgePath}");
                    }
                    // The enemy is held and taken out of game.Enemies before Destroy, so the next
                    // case and the cleared check run without it.
                    enemy.DevelopmentHoldTimingProbe();
                    game.Enemies.Remove(enemy);
                    Destroy(enemy.gameObject);
                    yield return null;
                    yield return new WaitForEndOfFrame();
                    // Applies only to phase 2: if the game still shows the specialist phase
                    // presentation, the UI must have its phase title back after the warning ends.
                    bool phaseTitleRestored = phase != 2 || !game.IsSpecialistPhasePresentationActive ||
                        ui.SpecialistPhaseTitleActive;
                    // The 1.7 s realtime wait gives the indicators time to go away before the
                    // cleared check.
                    yield return new WaitForSecondsRealtime(1.7f);
                    yield return null;
                    yield return new WaitForEndOfFrame();
                    // Cleared means no off-screen indicators are left and no boss attack warning
                    // is active.
                    bool cleared = phaseTitleRestored && ui.OffscreenThreatIndicatorsVisible == 0 &&
                        !ui.BossAttackWarningActive;
                    commonWarningPassed &= local && edge && cleared;
                    Debug.Log($"[CommonWarningKoreanProbe] action={action} phase={phase} local={local} edge={edge} cleared={cleared} heldTimingFixture=True passed={local && edge && cleared} paths={localPath}|{edgePath}");
                }
            }
        }

        /// <summary>
        /// Spawns the three specialist enemies in phase two, places them off screen 120° apart, and
        /// switches the window between 960×540 and 1920×1080 four times. It samples 12 frames after
        /// each switch, 48 in all, and ends the application with code 0 or 71.
        /// </summary>
        IEnumerator RunWarningResize(AscentGame game, Camera camera)
        {
            var ui = FindFirstObjectByType<AscentWorldUi>();
            foreach (var enemy in game.Enemies)
                if (enemy != null) enemy.DevelopmentHoldTimingProbe();
            yield return new WaitForSecondsRealtime(2.2f);
            var actions = new[] {
                NetworkEnemyAction.CorruptPool, NetworkEnemyAction.VaultSlam, NetworkEnemyAction.ChampionCross
            };
            var sources = new EnemyAgent[3];
            // A missing world UI counts as failed setup, so the checks below never run without it.
            bool primed = ui != null;
            for (int i = 0; i < sources.Length; i++)
            {
                sources[i] = game.DevelopmentSpawnWarningEnemy(actions[i]);
                if (sources[i] == null)
                {
                    primed = false;
                    continue;
                }
                sources[i].enabled = false;
                yield return null;
                // Because of the short-circuit, a failed phase switch skips priming, and the enemy
                // must report its own action as the current warning.
                primed &= sources[i].DevelopmentSetSpecialistPhaseTwo() &&
                    sources[i].DevelopmentPrimeSpecialistSkillProbe() &&
                    sources[i].CurrentWarningAction == actions[i];
            }
            if (!primed)
            {
                Debug.LogError("[WarningResizeSmoke] setup failed");
                // Exit code 71 marks failure to the caller; yield break stops the coroutine before
                // any sampling.
                Application.Quit(71);
                yield break;
            }
            var playerView = camera.WorldToViewportPoint(game.Player.transform.position + Vector3.up);
            for (int i = 0; i < sources.Length; i++)
            {
                // The angles are 0°, 120° and 240°, giving viewport points of about (1.7, 0.5),
                // (−0.1, 1.54) and (−0.1, −0.54), all off screen on three different sides.
                float angle = i * Mathf.PI * 2f / 3f;
                sources[i].transform.position = camera.ViewportToWorldPoint(new Vector3(
                    0.5f + Mathf.Cos(angle) * 1.2f,
                    0.5f + Mathf.Sin(angle) * 1.2f,
                    playerView.z)) - Vector3.up;
            }
            yield return null;
            yield return new WaitForEndOfFrame();

            // Saved so the finally block can put the capture clock back once the try block ends,
            // whether normally or by an exception.
            float originalCaptureDelta = Time.captureDeltaTime;
            bool passed = true;
            int samples = 0;
            int failures = 0;
            var runtimeUi = FindFirstObjectByType<AscentRuntimeUi>();
            int initialSyncs = runtimeUi.DevelopmentResizeCanvasSyncs;
            try
            {
                // A fixed captureDeltaTime makes Unity advance game time by 1/60 s per frame
                // whatever the real frame time, so the samples do not depend on how slowly frames
                // render under capture.
                Time.captureDeltaTime = 1f / 60f;
                for (int change = 0; change < 4; change++)
                {
                    // Changes 0 and 2 go to 960×540 and changes 1 and 3 go to 1920×1080, so every
                    // change alters the size.
                    var target = change % 2 == 0 ? new Vector2Int(960, 540) : new Vector2Int(1920, 1080);
                    Screen.SetResolution(target.x, target.y, FullScreenMode.Windowed);
                    for (int frame = 0; frame < 12; frame++)
                    {
                        yield return null;
                        yield return new WaitForEndOfFrame();
                        bool good = ui.DevelopmentWarningResizeReady("Change" + change, frame, sources, target);
                        passed &= good;
                        samples++;
                        if (!good) failures++;
                        // Captures frames 0–3, the last frame (11) and any failing frame; the
                        // passing middle frames 4–10 are skipped.
                        if (!(frame >= 4 && frame != 11) || !good)
                            Capture($"WarningResize-{change}-{frame}-actual{Time.frameCount}.png");
                    }
                    // By the twelfth frame the window must really have reached the requested size.
                    passed &= Screen.width == target.x && Screen.height == target.y;
                }
            }
            finally
            {
                Time.captureDeltaTime = originalCaptureDelta;
            }
            // 4 changes × 12 frames gives 48.
            passed &= samples == 48;
            int syncs = runtimeUi.DevelopmentResizeCanvasSyncs - initialSyncs;
            // Passing -ascentResizeCanvasSyncOff on the command line turns the expected canvas
            // sync count from 4 (one per change) to 0.
            bool syncEnabled = System.Array.IndexOf(
                System.Environment.GetCommandLineArgs(),
                "-ascentResizeCanvasSyncOff") < 0;
            passed &= syncs == (syncEnabled ? 4 : 0);
            Debug.Log($"[WarningResizeSmoke] samples={samples}/48 failures={failures} language={GameLocalization.Code(GameLocalization.Current)} primed={primed} syncs={syncs} syncEnabled={syncEnabled} passed={passed} captureClockRestored={Time.captureDeltaTime == originalCaptureDelta} naturalCombat=False performanceBenchmark=False");
            Application.Quit(passed ? 0 : 71);
        }

        /// <summary>
        /// Holds three specialist warnings off screen in three layouts and moves the camera and
        /// player along a sine path for 60 frames per layout. It then removes one enemy and all
        /// enemies in turn, checking the markers after each. The application exits with 0 only for
        /// 180 samples, 2 removal cases and all checks passing.
        /// </summary>
        IEnumerator RunLongWarningMotion(AscentGame game, Camera camera)
        {
            var ui = FindFirstObjectByType<AscentWorldUi>();
            foreach (var enemy in game.Enemies)
                if (enemy != null) enemy.DevelopmentHoldTimingProbe();
            yield return new WaitForSecondsRealtime(2.2f);
            var actions = new[] {
                NetworkEnemyAction.CorruptPool, NetworkEnemyAction.VaultSlam, NetworkEnemyAction.ChampionCross
            };
            var spawned = new System.Collections.Generic.List<EnemyAgent>();
            // Unlike the resize probe, this setup does not check the world UI for null.
            bool primed = true;
            foreach (var action in actions)
            {
                var enemy = game.DevelopmentSpawnWarningEnemy(action);
                if (enemy == null)
                {
                    primed = false;
                    continue;
                }
                spawned.Add(enemy);
                enemy.enabled = false;
                yield return null;
                primed &= enemy.DevelopmentSetSpecialistPhaseTwo() &&
                    enemy.DevelopmentPrimeSpecialistSkillProbe() &&
                    enemy.CurrentWarningAction == action;
            }
            // The count check also catches spawns that returned null.
            if (!primed || spawned.Count != 3)
            {
                Debug.LogError("[LongWarningMotionSmoke] setup failed");
                Application.Quit(71);
                yield break;
            }
            yield return new WaitForSecondsRealtime(0.8f);
            float originalCaptureDelta = Time.captureDeltaTime;
            // The starting positions are restored before each stage and again in finally.
            var cameraStart = camera.transform.position;
            var playerStart = game.Player.transform.position;
            bool passed = primed && spawned.Count == 3;
            int samples = 0;
            int removalCases = 0;
            try
            {
                Time.captureDeltaTime = 1f / 60f;
                foreach (var stage in new[] { "UpperCluster", "LowerCluster", "Separated" })
                {
                    camera.transform.position = cameraStart;
                    game.Player.transform.position = playerStart;
                    var playerView = camera.WorldToViewportPoint(playerStart + Vector3.up);
                    for (int i = 0; i < spawned.Count; i++)
                    {
                        // UpperCluster puts the three at π/4 − 0.1, π/4 and π/4 + 0.1 rad, just
                        // beyond the upper right corner, and LowerCluster mirrors this around
                        // 1.25π. Separated spreads them 120° apart as in the resize probe.
                        float angle = stage == "Separated" ? i * Mathf.PI * 2f / 3f :
                            (stage == "UpperCluster" ? Mathf.PI * 0.25f : Mathf.PI * 1.25f) + (i - 1) * 0.1f;
                        spawned[i].transform.position = camera.ViewportToWorldPoint(new Vector3(
                            0.5f + Mathf.Cos(angle) * 1.2f, 0.5f + Mathf.Sin(angle) * 1.2f,
                            playerView.z)) - Vector3.up;
                    }
                    // New dictionaries are made for each stage and handed to every frame's check,
                    // so anything the check keeps in them carries across that stage's 60 frames
                    // but not into the next stage.
                    var centers = new System.Collections.Generic.Dictionary<NetworkEnemyAction, Vector2>();
                    var desired = new System.Collections.Generic.Dictionary<NetworkEnemyAction, Vector2>();
                    bool stagePassed = true;
                    float maxDelta = 0f;
                    float maxDesiredDelta = 0f;
                    // 60 프레임 동안 실제 카메라와 플레이어를 연속 이동해 세 마커가
                    // 함께 같은 화면 방향으로 움직일 때의 유지·재배치 경계를 확인한다.
                    for (int frame = 0; frame < 60; frame++)
                    {
                        // frame / 59 runs from 0 to 1, so the offset starts and ends at 0. Frame
                        // 15 is near sin = +1 (camera 0.3 to the right) and frame 45 is near −1,
                        // which are the two captured extremes.
                        float phase = frame / 59f * Mathf.PI * 2f;
                        float offset = Mathf.Sin(phase);
                        // The camera and player move the same way by different amounts, so the
                        // markers shift on screen while the player stays near the centre.
                        camera.transform.position = cameraStart + Vector3.right * offset * 0.3f;
                        game.Player.transform.position = playerStart + Vector3.right * offset * 0.25f;
                        yield return null;
                        yield return new WaitForEndOfFrame();
                        bool good = ui.DevelopmentLogLongWarningMotion(
                            stage, frame, actions, centers, desired,
                            out float delta, out float desiredDelta);
                        stagePassed &= good;
                        samples++;
                        maxDelta = Mathf.Max(maxDelta, delta);
                        maxDesiredDelta = Mathf.Max(maxDesiredDelta, desiredDelta);
                        if (frame == 0 || frame == 15 || frame == 45)
                            Capture($"LongWarning-{stage}-{frame}.png");
                    }
                    passed &= stagePassed;
                    Debug.Log($"[LongWarningMotionCase] stage={stage} samples=60 passed={stagePassed} maxPanelDelta={maxDelta:F3} maxDesiredDelta={maxDesiredDelta:F3} localCanvasUnits=True injectedMotion=True heldAttacks=True performanceBenchmark=False");
                }
                // Removing the middle enemy (VaultSlam) leaves the two outer actions, which the
                // next check receives as its whole action list.
                spawned[1].DevelopmentHoldTimingProbe();
                game.Enemies.Remove(spawned[1]);
                Destroy(spawned[1].gameObject);
                yield return null;
                yield return new WaitForEndOfFrame();
                bool two = ui.DevelopmentLogLongWarningMotion(
                    "TwoRemaining", 0,
                    new[] { actions[0], actions[2] },
                    new System.Collections.Generic.Dictionary<NetworkEnemyAction, Vector2>(),
                    new System.Collections.Generic.Dictionary<NetworkEnemyAction, Vector2>(),
                    out _, out _);
                passed &= two;
                removalCases++;
                Capture("LongWarning-TwoRemaining.png");
                // The Unity null test skips the already destroyed enemy, and the Contains test
                // skips any that are no longer listed.
                foreach (var enemy in spawned)
                {
                    if (enemy == null || !game.Enemies.Contains(enemy)) continue;
                    enemy.DevelopmentHoldTimingProbe();
                    game.Enemies.Remove(enemy);
                    Destroy(enemy.gameObject);
                }
                yield return null;
                yield return new WaitForEndOfFrame();
                // After all three are gone, no off-screen indicator may remain.
                bool cleared = ui.OffscreenThreatIndicatorsVisible == 0;
                passed &= cleared;
                removalCases++;
                Capture("LongWarning-Cleared.png");
            }
            finally
            {
                // Runs even if the try block ends by an exception, so the camera, the player and
                // the capture clock are not left at probe values.
                camera.transform.position = cameraStart;
                game.Player.transform.position = playerStart;
                Time.captureDeltaTime = originalCaptureDelta;
            }
            Debug.Log($"[LongWarningMotionSmoke] samples={samples}/180 removalCases={removalCases}/2 size={Screen.width}x{Screen.height} language={GameLocalization.Code(GameLocalization.Current)} primed={primed} passed={passed} captureClockRestored={Time.captureDeltaTime == originalCaptureDelta} naturalCombat=False");
            Application.Quit(passed && samples == 180 && removalCases == 2 ? 0 : 71);
        }

        /// <summary>
        /// Puts two companions next to the player with the boss far away and checks label
        /// separation across several states. The states are static, swept past each other, one in
        /// rescue, the player downed, and merged behind the boss. It then checks the fallback when
        /// the HUD is disabled, and that no labels remain once everyone is restored. The result
        /// goes into companionCrowdingPassed.
        /// </summary>
        IEnumerator RunCompanionCrowding(
            AscentGame game, EnemyAgent boss, ProtectedCharacterLocatorHud hud)
        {
            var ui = FindFirstObjectByType<AscentWorldUi>();
            var first = game.Companions[0];
            var second = game.Companions[1];
            // The boss starts well to the side, at x = 11, so that it does not occlude anyone
            // until the merge stage.
            boss.transform.position = new UnityEngine.Vector3(11f, 0f, -0.8f);
            first.RestoreCheckpoint(0.55f, false);
            second.RestoreCheckpoint(0.5f, false);
            // The companions stand only 0.24 units apart at the player's depth, which forces their
            // labels to compete for space.
            first.transform.position = new UnityEngine.Vector3(-0.12f, 0f, 1.8f);
            second.transform.position = new UnityEngine.Vector3(0.12f, 0f, 1.8f);
            game.Player.transform.position = new UnityEngine.Vector3(0f, 0f, 1.8f);
            yield return new WaitForSecondsRealtime(0.24f);
            yield return null;
            yield return new WaitForEndOfFrame();

            // The number passed to each label check is the count of labels expected in that state;
            // here two.
            bool healthy = ui.DevelopmentCompanionLabelsSeparated(2, out int normalOverlaps);
            string normalPath = Capture("21-CrowdedHealth.png");
            bool moving = true;
            int maxOverlaps = 0;
            for (int frame = 0; frame < 30; frame++)
            {
                // The first companion sweeps x from −0.5 to 0.5 over 30 frames while the second
                // mirrors it. They pass each other between frames 14 and 15, where x is about
                // ∓0.017.
                first.transform.position = new UnityEngine.Vector3(
                    UnityEngine.Mathf.Lerp(-0.5f, 0.5f, frame / 29f), 0f, 1.8f);
                second.transform.position = new UnityEngine.Vector3(
                    -first.transform.position.x, 0f, 1.8f);
                yield return null;
                yield return new WaitForEndOfFrame();
                moving &= ui.DevelopmentCompanionLabelsSeparated(2, out var count);
                maxOverlaps = UnityEngine.Mathf.Max(maxOverlaps, count);
            }
            // This state expects the two labels plus exactly one rescue panel.
            first.RestoreCheckpoint(0f, true);
            yield return null;
            yield return new WaitForEndOfFrame();
            bool mixed = ui.DevelopmentCompanionLabelsSeparated(2, out int mixedOverlaps) &&
                ui.DevelopmentRescuePanelsReady(1);
            string mixedPath = Capture("22-RescueAndHealth.png");

            first.RestoreCheckpoint(0.55f, false);
            second.GrantPartyShield(4f);
            // Downing the player adds a third label while one rescue panel is still expected.
            game.Player.RestoreCheckpointDowned(24f, 0.25f);
            yield return null;
            yield return new WaitForEndOfFrame();
            bool three = ui.DevelopmentCompanionLabelsSeparated(3, out int threeOverlaps) &&
                ui.DevelopmentRescuePanelsReady(1);
            string threePath = Capture("23-PlayerRescueAndStatuses.png");

            first.transform.position = new UnityEngine.Vector3(-0.12f, 0f, 1.8f);
            second.transform.position = new UnityEngine.Vector3(0.12f, 0f, 1.8f);
            // The boss moves to x = 0 in front of the pair; merging requires that the boss
            // occludes both companions' centre points as seen from the main camera.
            boss.transform.position = new UnityEngine.Vector3(0f, 0f, -0.8f);
            yield return null;
            yield return new WaitForEndOfFrame();
            bool occluded = EnemyVisual.ProtectedEnemyOccludes(UnityEngine.Camera.main.transform.position,
                first.GetComponent<CharacterVisual>().CenterVfxPosition, null) &&
                EnemyVisual.ProtectedEnemyOccludes(UnityEngine.Camera.main.transform.position,
                second.GetComponent<CharacterVisual>().CenterVfxPosition, null);
            // When merged, one label and a HUD merged status count of 2 are expected.
            bool mergedLabels = ui.DevelopmentCompanionLabelsSeparated(1, out int mergeOverlaps);
            int mergeCount = hud.MergedStatusCount;
            bool mergeLayout = hud.DevelopmentValidateLayout(out float mergePin, out int mergeBadgeOverlaps, out int mergeCoveredPins);
            bool merged = occluded && mergedLabels && mergeCount == 2 && mergeLayout;
            string mergePath = Capture($"24-MixedLocatorMerge-{UnityEngine.Screen.width}.png");
            UnityEngine.Debug.Log($"[CompanionMergeDetail] size={UnityEngine.Screen.width}x{UnityEngine.Screen.height} labels={mergedLabels} count={mergeCount} layout={mergeLayout} overlaps={mergeOverlaps}/{mergeBadgeOverlaps} covered={mergeCoveredPins} pin={mergePin:F3}");
            bool mergeHeld = true;
            // The merged layout must hold for 30 frames in a row, with no rescue overlaps.
            for (int frame = 0; frame < 30; frame++)
            {
                yield return null;
                yield return new WaitForEndOfFrame();
                mergeHeld &= hud.MergedStatusCount == 2 &&
                    ui.DevelopmentCompanionLabelsSeparated(1, out _) &&
                    hud.DevelopmentValidateLayout(out _, out _, out _) &&
                    hud.DevelopmentRescueOverlaps() == 0;
            }
            merged &= mergeHeld;
            UnityEngine.Debug.Log($"[CompanionMergeHeld] size={UnityEngine.Screen.width} samples=30 passed={mergeHeld}");

            // With the HUD off, all three labels must show again and the HUD must show nothing; it
            // is turned back on right after.
            hud.enabled = false;
            yield return null;
            yield return new WaitForEndOfFrame();
            bool fallback = ui.DevelopmentCompanionLabelsSeparated(3, out _) &&
                hud.VisibleCount == 0;
            hud.enabled = true;

            game.Player.Revive();
            first.RestoreCheckpoint(1f, false);
            second.RestoreCheckpoint(1f, false);
            yield return null;
            yield return new WaitForEndOfFrame();
            // After the revive and full restore, zero labels are expected.
            bool cleared = ui.DevelopmentCompanionLabelsSeparated(0, out _);
            companionCrowdingPassed = healthy && moving && mixed && three && merged && fallback && cleared;
            UnityEngine.Debug.Log($"[CompanionCrowdingProbe] health={healthy} overlaps={normalOverlaps} moving30={moving} maxOverlaps={maxOverlaps} mixed={mixed}:{mixedOverlaps} three={three}:{threeOverlaps} occluded={occluded} merged={merged} fallback={fallback} cleared={cleared} passed={companionCrowdingPassed} paths={normalPath}|{mixedPath}|{threePath}|{mergePath}");
        }

        /// <summary>
        /// Downs the player and checks that the waiting label, and then the channel label, contain
        /// the expected Korean text, each with one rescue panel; after the revive both labels and
        /// panels must be gone. The probe passes only while DevelopmentStorageScope reports
        /// in-memory validation.
        /// </summary>
        IEnumerator RunPlayerRescueLabel(AscentGame game)
        {
            var ui = FindFirstObjectByType<AscentWorldUi>();
            PlayerHero hero = game.Player;
            hero.RestoreCheckpointDowned(24f, 0.25f);
            yield return null;
            yield return new WaitForEndOfFrame();
            bool waiting = ui.PlayerDownedLabelVisible &&
                ui.DevelopmentCompanionLabelContains("쓰러짐 · 루미") &&
                ui.DevelopmentCompanionLabelContains("소생 대기") &&
                ui.DevelopmentRescuePanelsReady(1);
            string waitPath = Capture("17-PlayerRescueWaiting.png");
            // A short revive channel moves the label from its waiting text to its channel text.
            hero.ChannelDownedRevive(0.1f);
            yield return null; yield return new WaitForEndOfFrame();
            bool channel = ui.DevelopmentCompanionLabelContains("소생 중 · 루미") &&
                ui.DevelopmentCompanionLabelContains("구조 중") &&
                ui.DevelopmentRescuePanelsReady(1);
            string channelPath = Capture("18-PlayerRescueChannel.png");
            hero.Revive(); yield return null; yield return new WaitForEndOfFrame();
            bool cleared = !ui.PlayerDownedLabelVisible && ui.DevelopmentRescuePanelsReady(0);
            playerRescuePassed = waiting && channel && cleared && DevelopmentStorageScope.InMemoryValidation;
            UnityEngine.Debug.Log($"[PlayerRescueKoreanProbe] waiting={waiting} channel={channel} cleared={cleared} isolated={DevelopmentStorageScope.InMemoryValidation} checkpointFixture=True passed={playerRescuePassed} paths={waitPath}|{channelPath}");
        }

        /// <summary>
        /// Applies three fixture states to the runtime UI and checks each for clipping, HUD
        /// overlap, the party boon chips, wave event grouping and build text size. The runtime UI
        /// is disabled meanwhile, and its enabled state is restored in finally.
        /// </summary>
        IEnumerator RunStatusText()
        {
            var ui = FindFirstObjectByType<AscentRuntimeUi>();
            var world = FindFirstObjectByType<AscentWorldUi>();
            bool wasEnabled = ui.enabled;
            // Starts true; any failing state clears it.
            statusTextPassed = true;
            try
            {
                // A disabled runtime UI gets no Update calls, so it cannot overwrite the fixture
                // text before the checks run.
                ui.enabled = false;
                for (int state = 0; state < 3; state++)
                {
                    ui.DevelopmentApplyStatusTextFixture(state);
                    yield return null;
                    yield return new WaitForEndOfFrame();
                    bool fits = ui.DevelopmentCombatStatusTextFits(out int clipped);
                    bool separated = world.DevelopmentEncounterHudSeparated(out int overlaps);
                    bool boonFramed = ui.PartyBoonHudFramed;
                    bool boonOverlapFree = ui.PartyBoonHudChipsOverlapFree;
                    bool boonTextReadable = ui.DevelopmentPartyBoonTextReadable;
                    bool boons = boonFramed && boonOverlapFree && boonTextReadable;
                    bool waveEventGrouped = ui.DevelopmentWaveEventGrouped;
                    bool buildReadable = ui.DevelopmentBuildStatusPixelSize >= 13.9f;
                    statusTextPassed &= fits && separated && boons && waveEventGrouped && buildReadable;
                    string path = Capture($"15-StatusText-{state}.png");
                    Debug.Log($"[CombatStatusTextProbe] state={state} clipped={clipped} encounterOverlaps={overlaps} boons={boons} boonFramed={boonFramed} boonOverlapFree={boonOverlapFree} boonTextReadable={boonTextReadable} waveEventGrouped={waveEventGrouped} buildPixels={ui.DevelopmentBuildStatusPixelSize:0.0} coverage={ui.DevelopmentCombatStatusCoverage:0.000} size={Screen.width}x{Screen.height} path={path} passed={fits && separated && boons && waveEventGrouped && buildReadable}");
                }
            }
            finally
            {
                ui.enabled = wasEnabled;
            }
        }

        /// <summary>
        /// Primes the boss with each of five boss actions and checks that the encounter text fits
        /// and that the HUD and the attack announcement do not overlap. One screenshot is taken
        /// after the last action, and the result needs all five cases to pass.
        /// </summary>
        IEnumerator RunLongEncounterText(EnemyAgent boss)
        {
            var ui = FindFirstObjectByType<AscentWorldUi>();
            int cases = 0;
            bool passed = true;
            foreach (var action in new[] {
                NetworkEnemyAction.BossPulse, NetworkEnemyAction.BossFissure,
                NetworkEnemyAction.BossRetaliation, NetworkEnemyAction.BossPrismCage,
                NetworkEnemyAction.BossPrismSweep })
            {
                boss.DevelopmentPrimeBossActionTimingProbe(action);
                // The boss is disabled after each priming so its own update cannot move on from
                // the primed action before the checks run.
                boss.enabled = false;
                yield return null;
                yield return new WaitForEndOfFrame();
                bool fits = ui.DevelopmentEncounterTextFits(out int clipped);
                bool separated = ui.DevelopmentEncounterHudSeparated(out int overlaps);
                bool warningSeparated = ui.DevelopmentAttackAnnouncementSeparated(out int warningOverlaps);
                passed &= fits && separated && warningSeparated;
                cases++;
                Debug.Log($"[EncounterTextCase] action={action} clipped={clipped} hudOverlaps={overlaps} warningOverlaps={warningOverlaps} passed={fits && separated && warningSeparated}");
            }
            // Taken after the loop, so it shows only the last primed action, BossPrismSweep.
            string path = Capture("14-LongEncounterText.png");
            // The case count guards against the loop ending early with passed still true.
            longEncounterTextPassed = passed && cases == 5;
            Debug.Log($"[LongEncounterTextProbe] cases={cases}/5 path={path} passed={longEncounterTextPassed}");
        }
    }
}
