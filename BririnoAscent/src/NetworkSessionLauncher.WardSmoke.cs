/*
 * Drives three automated smoke runs of a networked session and ends each one with
 * Application.Quit, using exit code 0 on a pass and 81, 80 or 71 on a failure. SmokeClient joins
 * as a client and waits for a replicated DefendCore objective. It then checks the ward's animation
 * and beacons, can take a screenshot and run a camera foreground probe, and waits for the
 * objective to complete. SmokeHost stages the ward room, hosts, and watches for three players, at
 * least five enemies and completion. SmokeSpecialistRelicVoteCapture hosts alone and drives a
 * relic vote through its screens, requesting screenshots along the way. All three poll against
 * Time.realtimeSinceStartup deadlines rather than scaled game time.
 */
using System;
using System.Collections;
using System.IO;
using Unity.Netcode.Components;
using UnityEngine;

namespace Bririno.Ascent
{
    public partial class NetworkSessionLauncher : MonoBehaviour
    {
        /// <summary>
        /// Client half of the ward smoke run. It first waits up to 25 s for three connected
        /// players, a DefendCore objective and at least 0.15 progress, then samples the ward and
        /// state before and after 12 frames. Both waits share one deadline, so time spent in the
        /// optional probe is taken from the later wait for completion.
        /// </summary>
        private IEnumerator SmokeClient()
        {
            // Stores the found AscentGame in the ascentGame field so later lookups reuse it.
            AscentGame game = ascentGame ?? (ascentGame = UnityEngine.Object.FindFirstObjectByType<AscentGame>());
            if (game?.ChoosingHero == true) game.SelectHero(SmokeClientRole(), 0f, 0.5f);
            SetClientAddress(SmokeClientAddress());
            StartClient();
            float deadline = Time.realtimeSinceStartup + 25f;
            // Found once, before the join wait; if none exists, ownerProgress becomes -1 and the
            // run cannot pass.
            EncounterObjectiveController objective = UnityEngine.Object.FindFirstObjectByType<EncounterObjectiveController>();
            while (Time.realtimeSinceStartup < deadline && (ConnectedPlayers < 3 || game?.ObjectiveType != EncounterObjectiveType.DefendCore || game.ObjectiveProgress < 0.15f)) yield return null;
            // Uses the default snapshot when no expedition state is active. Its progress is then
            // zero, so the tolerance check below fails unless the local progress is also below
            // 0.15.
            ExpeditionNetworkSnapshot replicated = NetworkExpeditionState.Active?.Snapshot ?? default;
            GameObject wardRoot = GameObject.Find("Aegis Ward Objective");
            Quaternion wardRootRotation = wardRoot != null ? wardRoot.transform.rotation : Quaternion.identity;
            // A scale of -1 marks a missing ward; wardAnimated is false in that case anyway.
            float wardRootScale = wardRoot != null ? wardRoot.transform.localScale.x : -1f;
            float ownerProgress = objective?.Progress ?? -1f;
            // Waits 12 frames so the ward transform has time to change before it is compared
            // against the sample taken above.
            for (int frame = 0; frame < 12; frame++) yield return null;
            // Rotation must change by more than 0.1 degrees and scale x by more than 0.001. For
            // example, a 0.5 degree turn with scale going from 1.0 to 1.0005 fails, because 0.0005
            // is not above 0.001.
            bool wardAnimated = wardRoot != null && Quaternion.Angle(wardRootRotation, wardRoot.transform.rotation) > 0.1f && Mathf.Abs(wardRootScale - wardRoot.transform.localScale.x) > 0.001f;
            bool wardBeaconsReplicated = objective?.DevelopmentWardBeaconMatches() ?? false;
            // Progress tolerance example: a local value of 0.40 against a replicated 0.30 differs
            // by 0.10 and passes, while 0.40 against 0.20 fails.
            bool passed = IsClient && !IsHost && ConnectedPlayers == 3 &&
                game.NetworkReplicaActive && wardRoot != null &&
                game.ObjectiveType == EncounterObjectiveType.DefendCore &&
                replicated.ObjectiveType == (int)EncounterObjectiveType.DefendCore &&
                ownerProgress >= .15f &&
                Mathf.Abs(ownerProgress - replicated.ObjectiveProgress) < .15f &&
                wardAnimated && wardBeaconsReplicated;
            // Applied only after passed and the beacon check have been computed, so this flag
            // never affects them here; it is reported in the final log.
            bool legacyBeacon = Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentWardLegacyBeacon") >= 0;
            if (legacyBeacon) objective?.DevelopmentSetLegacyWardBeacon(true);
            // A capture happens only if passed is already true, and only for the first
            // capture-directory argument, because of the break at the end of the block.
            foreach (string argument in Environment.GetCommandLineArgs())
            {
                if (passed && argument.StartsWith("-ascentWardCaptureDirectory=", StringComparison.Ordinal))
                {
                    Camera captureCamera = Camera.main;
                    FollowCamera followCamera = captureCamera != null ? captureCamera.GetComponent<FollowCamera>() : null;
                    // The camera pose is saved here so it can be restored once the probe has moved
                    // the camera.
                    Vector3 followPosition = captureCamera != null ? captureCamera.transform.position : Vector3.zero;
                    Quaternion followRotation = captureCamera != null ? captureCamera.transform.rotation : Quaternion.identity;
                    bool foregroundProbe = Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentWardForegroundProbe") >= 0;
                    bool legacyForeground = Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentWardLegacyForeground") >= 0;
                    bool attenuated = false;
                    float minimumVisibility = 1f;
                    float finalVisibility = 1f;
                    NetworkTransform predictionTransform = null;
                    // The probe needs the main camera, its FollowCamera and a player. Without them
                    // the attenuation values stay at their defaults: not attenuated and visibility
                    // 1.
                    if (foregroundProbe && captureCamera != null && followCamera != null && game.Player != null)
                    {
                        foreach (EnemyAgent candidate in game.Enemies)
                        {
                            if (candidate != null && candidate.IsRoomSpecialist)
                            {
                                // Only the first room specialist's NetworkTransform is turned off
                                // for the probe, and it is turned back on at the restore step.
                                predictionTransform = candidate.GetComponent<NetworkTransform>();
                                break;
                            }
                        }
                        if (predictionTransform != null) predictionTransform.enabled = false;
                        // FollowCamera is disabled so that it does not overwrite the pose this
                        // loop sets on every frame.
                        followCamera.enabled = false;
                        // Runs for up to 48 frames and looks up the specialist again each frame,
                        // ending early once none is found.
                        for (int settleFrame = 0; settleFrame < 48; settleFrame++)
                        {
                            EnemyVisual specialist = null;
                            foreach (EnemyAgent candidate in game.Enemies)
                            {
                                if (candidate != null && candidate.IsRoomSpecialist)
                                {
                                    specialist = candidate.GetComponent<EnemyVisual>();
                                    break;
                                }
                            }
                            if (specialist == null) break;
                            Vector3 hero = game.Player.GetComponent<CharacterVisual>().CenterVfxPosition;
                            Vector3 boss = specialist.CenterVfxPosition;
                            // The camera goes one unit past the boss on the side away from the
                            // hero, so the specialist sits between camera and hero. With the hero
                            // at (0,0,0) and the boss at (0,0,3), the camera goes to (0,0,4).
                            Vector3 source = (boss - hero).normalized;
                            // If the two centres coincide, normalizing gives a zero vector, so the
                            // direction opposite the camera's facing is used instead.
                            if (source.sqrMagnitude < .01f) source = -captureCamera.transform.forward;
                            captureCamera.transform.position = boss + source;
                            captureCamera.transform.LookAt(hero);
                            CameraOcclusionVisibility.Refresh(
                                captureCamera.transform.position);
                            // attenuated stays true once set on any frame, minimumVisibility keeps
                            // the lowest value seen, and finalVisibility keeps the last frame's
                            // value.
                            attenuated |= specialist.ForegroundAttenuated;
                            minimumVisibility = Mathf.Min(minimumVisibility,
                                specialist.ForegroundVisibility);
                            finalVisibility = specialist.ForegroundVisibility;
                            yield return null;
                        }
                    }
                    // Waits for the end of the frame so the screenshot below reads a fully
                    // rendered frame.
                    yield return new WaitForEndOfFrame();
                    CharacterVisual diagnosticHero = game.Player != null ? game.Player.GetComponent<CharacterVisual>() : null;
                    if (captureCamera != null && diagnosticHero != null)
                    {
                        CameraOcclusionVisibility.Refresh(captureCamera.transform.position);
                        Vector3 heroFocus = diagnosticHero.CenterVfxPosition;
                        Vector3 focusOffset = heroFocus - captureCamera.transform.position;
                        float focusDistance = focusOffset.magnitude;
                        Ray focusRay = new Ray(
                            captureCamera.transform.position,
                            focusOffset / Mathf.Max(.01f, focusDistance));
                        foreach (EnemyAgent enemy in game.Enemies)
                        {
                            if (enemy == null) continue;
                            float nearest = float.MaxValue;
                            bool inside = false, blocks = false;
                            Renderer[] enemyRenderers = enemy.GetComponentsInChildren<Renderer>();
                            for (int rendererIndex = 0; rendererIndex < enemyRenderers.Length; rendererIndex++)
                            {
                                Renderer renderer = enemyRenderers[rendererIndex];
                                // Only mesh and skinned mesh renderers that are enabled and active
                                // count. An enemy with none reports a surfaceDistance of
                                // float.MaxValue.
                                if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer)) continue;
                                if (!renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
                                nearest = Mathf.Min(nearest, Vector3.Distance(
                                    captureCamera.transform.position,
                                    renderer.bounds.ClosestPoint(captureCamera.transform.position)));
                                inside |= renderer.bounds.Contains(captureCamera.transform.position);
                                // Counts as blocking only when the ray enters the bounds more than
                                // 0.3 units before reaching the hero. With a focus distance of 5,
                                // an entry at 4.8 does not count, while an entry at 4.5 does.
                                blocks |= renderer.bounds.IntersectRay(focusRay, out float entryDistance) &&
                                    entryDistance < focusDistance - .3f;
                            }
                            EnemyVisual visual = enemy.GetComponent<EnemyVisual>();
                            // game.Player is non-null here because diagnosticHero came from it; a
                            // missing EnemyVisual shows as -1 or empty fields.
                            UnityEngine.Debug.Log($"[NetworkWardCameraOcclusion] archetype={enemy.Archetype} boss={enemy.IsBoss} specialist={enemy.IsRoomSpecialist} dying={enemy.IsDying} selected={game.Player.PresentationTarget == enemy} telegraph={enemy.IsTelegraphingAttack} attack={visual?.DevelopmentAttackRemaining ?? -1f:0.00} skill={visual?.DevelopmentSkillRemaining ?? -1f:0.00} renderers={visual?.ForegroundPriorityRendererCount ?? -1} rootDistance={Vector3.Distance(captureCamera.transform.position, enemy.transform.position):0.00} surfaceDistance={nearest:0.00} inside={inside} blocksHero={blocks} modelBlocksHero={visual?.DevelopmentNearLensOccludesFocus(captureCamera.transform.position, heroFocus)} legacy={EnemyVisual.DevelopmentLegacyNearSpecialistForegroundEnabled} priority={visual?.ForegroundAttenuated} foreground={visual?.ForegroundVisibility ?? -1f:0.00}");
                        }
                    }
                    // Takes the text after the prefix as the directory, so
                    // "-ascentWardCaptureDirectory=Out" gives "Out"; CreateDirectory also accepts
                    // a directory that already exists.
                    string root = argument.Substring("-ascentWardCaptureDirectory=".Length);
                    Directory.CreateDirectory(root);
                    Texture2D image = ScreenCapture.CaptureScreenshotAsTexture();
                    // An exception thrown here ends the coroutine, so the shutdown and quit steps
                    // at its end are not reached.
                    if (image == null) throw new InvalidOperationException("Ward client capture requires a rendered frame.");
                    string path = Path.Combine(root, "Ward-Client.png");
                    File.WriteAllBytes(path, image.EncodeToPNG());
                    // The texture is destroyed only after its PNG bytes have been written.
                    UnityEngine.Object.Destroy(image);
                    UnityEngine.Debug.Log($"[NetworkWardClientCapture] path={path} foregroundProbe={foregroundProbe}");
                    if (foregroundProbe)
                    {
                        // In legacy mode the specialist must never be attenuated and must stay at
                        // visibility 0.99 or above. Otherwise it must be attenuated, with both the
                        // minimum and final visibility below 0.56, so a minimum of 0.40 with a
                        // final of 0.60 fails.
                        bool foregroundPassed = legacyForeground
                            ? !attenuated && minimumVisibility >= .99f
                            : attenuated && minimumVisibility < .56f && finalVisibility < .56f;
                        // The probe can only turn a pass into a failure, never the reverse.
                        passed &= foregroundPassed;
                        UnityEngine.Debug.Log($"[NetworkWardForegroundProbe] legacy={legacyForeground} activated={attenuated} minimum={minimumVisibility:0.00} final={finalVisibility:0.00} passed={foregroundPassed}");
                    }
                    if (foregroundProbe && captureCamera != null)
                    {
                        // Puts the camera back at its saved pose before FollowCamera and the
                        // NetworkTransform resume.
                        captureCamera.transform.SetPositionAndRotation(followPosition, followRotation);
                        if (followCamera != null) followCamera.enabled = true;
                        if (predictionTransform != null) predictionTransform.enabled = true;
                    }
                    break;
                }
            }
            while (Time.realtimeSinceStartup < deadline && objective?.IsComplete != true && !game.IsRunOver) yield return null;
            // Read after the second wait, which runs on the same deadline until the objective
            // completes or the run ends.
            ExpeditionNetworkSnapshot finalReplicated = NetworkExpeditionState.Active?.Snapshot ?? default;
            // Completion must show as at least 0.999 both locally and in the final replicated
            // snapshot, on top of the earlier checks.
            bool smokePassed = passed && !game.IsRunOver && game.ObjectiveProgress >= .999f && objective?.IsComplete == true && finalReplicated.ObjectiveProgress >= .999f;
            UnityEngine.Debug.Log($"[NetworkWardClientSmoke] role={SmokeClientRole()} joined={ConnectedPlayers} replica={game.NetworkReplicaActive} ward={wardRoot != null} animated={wardAnimated} beacon={wardBeaconsReplicated} legacy={legacyBeacon} progress={ownerProgress:0.000}->{game.ObjectiveProgress:0.000}/{finalReplicated.ObjectiveProgress:0.000} complete={objective?.IsComplete} runOver={game.IsRunOver} passed={smokePassed}");
            // Set before the shutdown so that this deliberate disconnect is flagged.
            suppressDisconnectRecovery = true;
            if (IsRunning) manager.Shutdown(false);
            // One frame passes after the shutdown before the process quits.
            yield return null;
            Application.Quit(smokePassed ? 0 : 81);
        }


        /// <summary>
        /// Host half of the ward smoke run. The ward room is staged before StartHost, then progress
        /// is polled every 0.1 s of real time for up to 25 s. joined stays true once three players
        /// are seen while hosting, and maxVisible keeps the peak enemy count, which must reach 5.
        /// </summary>
        private IEnumerator SmokeHost()
        {
            AscentGame game = ascentGame ?? (ascentGame = UnityEngine.Object.FindFirstObjectByType<AscentGame>());
            bool staged = game?.DevelopmentStageNetworkWardRoom() == true;
            StartHost();
            EncounterObjectiveController objective =
                UnityEngine.Object.FindFirstObjectByType<EncounterObjectiveController>();
            float deadline = Time.realtimeSinceStartup + 25f;
            bool joined = false;
            int maxVisible = 0;
            while (Time.realtimeSinceStartup < deadline &&
                objective?.IsComplete != true && game?.IsRunOver != true)
            {
                joined |= IsHost && ConnectedPlayers == 3;
                if (game != null)
                {
                    maxVisible = Mathf.Max(maxVisible, game.Enemies.Count);
                    foreach (EnemyAgent enemy in game.Enemies)
                    {
                        // Called on every live enemy at each poll, for as long as the loop runs.
                        if (enemy != null) enemy.DevelopmentHoldTimingProbe();
                    }
                }
                yield return new WaitForSecondsRealtime(.1f);
            }

            // Let the final replicated snapshot settle before it is checked.
            yield return new WaitForSecondsRealtime(.25f);
            ExpeditionNetworkSnapshot replicated = NetworkExpeditionState.Active?.Snapshot ?? default;
            // Checks the objective type both on the local controller and in the replicated
            // snapshot, and requires both progress values to be at least 0.999.
            bool passed = staged && joined && maxVisible >= 5 && !game.IsRunOver &&
                objective?.Type == EncounterObjectiveType.DefendCore && objective.IsComplete &&
                game.ObjectiveProgress >= .999f &&
                replicated.ObjectiveType == (int)EncounterObjectiveType.DefendCore &&
                replicated.ObjectiveProgress >= .999f;
            UnityEngine.Debug.Log($"[NetworkWardHostSmoke] staged={staged} joined={joined} enemies={maxVisible} progress={game?.ObjectiveProgress ?? -1f:0.000}/{replicated.ObjectiveProgress:0.000} complete={objective?.IsComplete} runOver={game?.IsRunOver} passed={passed}");
            // Pauses for a second after logging the result, before the shutdown.
            yield return new WaitForSecondsRealtime(1f);
            suppressDisconnectRecovery = true;
            if (IsRunning) manager.Shutdown(false);
            yield return null;
            Application.Quit(passed ? 0 : 80);
        }

        /// <summary>
        /// Hosts a session alone and walks a specialist relic vote through three states:
        /// unselected, selected and resolved. It requests a screenshot in each state and checks the
        /// UI's readiness flags. The 12 s deadline covers both the wait for the game, state and UI
        /// objects and the wait for the hero intro.
        /// </summary>
        private IEnumerator SmokeSpecialistRelicVoteCapture()
        {
            StartHost();
            float deadline = Time.realtimeSinceStartup + 12f;
            AscentGame game = null;
            NetworkExpeditionState expeditionState = null;
            AscentRuntimeUi ui = null;
            AscentWorldUi worldUi = null;
            while (Time.realtimeSinceStartup < deadline)
            {
                game = ascentGame ?? (ascentGame = UnityEngine.Object.FindFirstObjectByType<AscentGame>());
                expeditionState = NetworkExpeditionState.Active;
                ui = UnityEngine.Object.FindFirstObjectByType<AscentRuntimeUi>();
                worldUi = UnityEngine.Object.FindFirstObjectByType<AscentWorldUi>();
                if (game != null && expeditionState != null && ui != null && worldUi != null)
                    break;
                yield return null;
            }
            // Picks the hero only while hero selection is open; the next loop waits out both
            // selection and the intro.
            if (game?.ChoosingHero == true) game.SelectHero(HeroRoleId.Lumi, 0f, .5f);
            while (Time.realtimeSinceStartup < deadline &&
                (game?.IsHeroIntroPlaying == true || game?.ChoosingHero == true)) yield return null;
            game?.DevelopmentSetSpawnProtection(999f);
            // Holds the vote open so both screenshots show it unresolved; the hold is released
            // after the second capture.
            expeditionState?.DevelopmentHoldSpecialistRelicVoteResolution(true);
            bool voteStarted = expeditionState?.BeginSpecialistRelicVote(
                EnemyArchetype.MoonwellCorruptor) == true;
            // Waits two frames so the UI can update before its vote flags are read.
            yield return null;
            yield return null;
            bool vote = ui?.MobileSpecialistRelicVoteVisible == true;
            bool framed = ui?.MobileSpecialistRelicVoteFramed == true;
            bool cardsReady = ui?.MobileSpecialistRelicVoteCardsReady == true;
            bool overlapFree = ui?.MobileSpecialistRelicVoteCardsOverlapFree == true;
            bool koreanReady = ui?.MobileSpecialistRelicVoteKoreanReady == true;
            // The returned string is used later as a file path and checked with File.Exists; the
            // 0.55 s wait after each request gives the capture time to appear.
            string firstCapture = RequestMobileCombatCapture("SpecialistRelicVote-Unselected.png");
            yield return new WaitForSecondsRealtime(.55f);
            bool accepted = expeditionState?.SubmitSpecialistRelicVote(1) == true;
            yield return null;
            yield return null;
            // Confirms the submitted choice, 1, is now the local vote choice.
            bool selected = expeditionState?.LocalSpecialistRelicVoteChoice == 1;
            string secondCapture = RequestMobileCombatCapture("SpecialistRelicVote-Selected.png");
            yield return new WaitForSecondsRealtime(.55f);
            expeditionState?.DevelopmentHoldSpecialistRelicVoteResolution(false);
            // Gets its own 2 s deadline, separate from the earlier 12 s budget, for the vote to
            // resolve once the hold is released.
            float resultDeadline = Time.realtimeSinceStartup + 2f;
            while (Time.realtimeSinceStartup < resultDeadline &&
                   expeditionState?.SpecialistRelicVote.Resolved != true)
                yield return null;
            yield return null;
            bool resultAnnounced = worldUi?.SpecialistRelicVoteAnnouncementActive == true &&
                worldUi.SpecialistRelicVoteResultKoreanReady;
            string resultCapture = RequestMobileCombatCapture("SpecialistRelicVote-Result.png");
            yield return new WaitForSecondsRealtime(.55f);
            // On a Null graphics device nothing is rendered, so the screenshot files are not
            // required to pass.
            bool capturesReady = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null ||
                (File.Exists(firstCapture) && File.Exists(secondCapture) && File.Exists(resultCapture));
            bool passed = voteStarted && vote && framed && cardsReady && overlapFree &&
                koreanReady && accepted && selected && resultAnnounced && capturesReady;
            UnityEngine.Debug.Log(
                $"[SpecialistRelicVoteVisualCapture] started={voteStarted} visible={vote} " +
                $"framed={framed} cards={cardsReady}/overlap:{overlapFree}/korean:{koreanReady} " +
                $"selected={accepted}/{selected} result={resultAnnounced} screenshots={capturesReady} " +
                $"resolution={Screen.width}x{Screen.height} paths={firstCapture}|{secondCapture}|{resultCapture} " +
                $"passed={passed}");
            yield return new WaitForSecondsRealtime(.35f);
            // Waits briefly after logging, then exits with 0 on a pass or 71 on a failure.
            Application.Quit(passed ? 0 : 71);
        }
    }
}
