/*
 * Runs a timed check of the Rift Warden boss arrival. After a fixed delay it makes every enemy
 * invulnerable, then samples arrival state from the game, the boss visual, the room environment,
 * the world UI and the camera feedback. It saves screenshots at an early, a late and a settled
 * moment, and checks at the settled moment that the boss does not block the camera's view of any
 * party member. It then measures frame performance for four seconds, logs one summary line and
 * quits with exit code 0 on a pass or 28 on a failure.
 */
namespace Bririno.Ascent
{
    public partial class AscentGame : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Predicate for Array.Exists over the process command line. Only an exact string match
        /// counts, so a flag with different casing or an appended value is not recognised.
        /// </summary>
        private static bool IsCandidateCaptureArgument(string argument) =>
            argument == "-ascentRiftWardenArrivalCandidate";

        private System.Collections.IEnumerator RunRiftWardenArrivalSmoke()
        {
            // Real-time waits ignore Time.timeScale, so the sampling moments hold even if game
            // time is slowed. The end-of-frame wait lets rendering finish before ReadPixels reads
            // the screen.
            yield return new UnityEngine.WaitForSecondsRealtime(3.35f);
            yield return new UnityEngine.WaitForEndOfFrame();

            // Every non-null enemy is made invulnerable so none can die during the check. If
            // several enemies report IsBoss, the last one in the list is kept.
            EnemyAgent boss = null;
            foreach (EnemyAgent enemy in Enemies)
            {
                if (enemy != null)
                {
                    enemy.DevelopmentSetInvulnerable();
                    if (enemy.IsBoss)
                    {
                        boss = enemy;
                    }
                }
            }

            EnemyVisual bossVisual = boss != null ? boss.GetComponent<EnemyVisual>() : null;
            AscentWorldUi worldUi = UnityEngine.Object.FindFirstObjectByType<AscentWorldUi>();
            float arrivalProgress = RiftWardenArrivalProgress;
            // A missing boss visual gives a reveal of 1, which fails the below-0.8 test. A missing
            // room environment gives 0 beams, which fails the test for 6 beams, so either absence
            // makes the early sample fail.
            float arrivalReveal = bossVisual?.RiftWardenArrivalReveal ?? 1f;
            int arrivalBeams = roomEnvironment?.ActiveArrivalBeams ?? 0;
            bool titleActive = worldUi != null && worldUi.RiftWardenArrivalTitleActive;
            bool cameraFocusActive = CombatCameraFeedback.BossArrivalFocusActive;
            // The early sample must fall inside a window of the arrival. For example, progress 0.5
            // and reveal 0.4 with six beams, the title and the camera focus all active passes,
            // while progress 0.3 or reveal 0.9 fails.
            bool presentationActive = boss != null
                && boss.Archetype == EnemyArchetype.RiftWarden
                && IsRiftWardenArrivalActive
                && roomEnvironment != null
                && roomEnvironment.RiftWardenArrivalSequence > 0
                && arrivalBeams == 6
                && arrivalProgress > 0.35f
                && arrivalProgress < 0.72f
                && arrivalReveal > 0.01f
                && arrivalReveal < 0.8f
                && titleActive
                && cameraFocusActive;
            // A null graphics device has no pixels to read, so all three captures are skipped and
            // their paths keep the placeholder text.
            bool nullGraphics = UnityEngine.SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;

            string capturePath = "not-captured-null-graphics";
            if (!nullGraphics)
            {
                string captureDirectory = System.IO.Path.Combine(UnityEngine.Application.persistentDataPath, "CombatCaptures");
                System.IO.Directory.CreateDirectory(captureDirectory);
                // The candidate flag only changes the file name, so a candidate run and a normal
                // run write different files in the same folder.
                bool candidate = System.Array.Exists(System.Environment.GetCommandLineArgs(), IsCandidateCaptureArgument);
                capturePath = System.IO.Path.Combine(captureDirectory, candidate ? "RiftWardenArrival-Candidate.png" : "RiftWardenArrival.png");
                // The texture is screen-sized RGB24 without mipmaps. ReadPixels copies the current
                // render target into it, Apply uploads it, and it is encoded to PNG and written
                // before being destroyed so repeated captures don't accumulate textures.
                UnityEngine.Texture2D capture = new UnityEngine.Texture2D(UnityEngine.Screen.width, UnityEngine.Screen.height, UnityEngine.TextureFormat.RGB24, false);
                capture.ReadPixels(new UnityEngine.Rect(0f, 0f, UnityEngine.Screen.width, UnityEngine.Screen.height), 0, 0, false);
                capture.Apply(false, false);
                System.IO.File.WriteAllBytes(capturePath, UnityEngine.ImageConversion.EncodeToPNG(capture));
                UnityEngine.Object.Destroy(capture);
            }

            yield return new UnityEngine.WaitForSecondsRealtime(0.25f);
            yield return new UnityEngine.WaitForEndOfFrame();

            float lateProgress = RiftWardenArrivalProgress;
            int lateBeams = roomEnvironment?.ActiveArrivalBeams ?? 0;
            string latePath = "not-captured-null-graphics";
            if (!nullGraphics)
            {
                // Derived from the first capture path, so RiftWardenArrival.png gives
                // RiftWardenArrival-Late.png in the same folder.
                latePath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(capturePath), System.IO.Path.GetFileNameWithoutExtension(capturePath) + "-Late.png");
                UnityEngine.Texture2D lateCapture = new UnityEngine.Texture2D(UnityEngine.Screen.width, UnityEngine.Screen.height, UnityEngine.TextureFormat.RGB24, false);
                lateCapture.ReadPixels(new UnityEngine.Rect(0f, 0f, UnityEngine.Screen.width, UnityEngine.Screen.height), 0, 0, false);
                lateCapture.Apply(false, false);
                System.IO.File.WriteAllBytes(latePath, UnityEngine.ImageConversion.EncodeToPNG(lateCapture));
                UnityEngine.Object.Destroy(lateCapture);
            }

            yield return new UnityEngine.WaitForSecondsRealtime(0.32f);
            yield return new UnityEngine.WaitForEndOfFrame();

            float settledProgress = RiftWardenArrivalProgress;
            int settledBeams = roomEnvironment?.ActiveArrivalBeams ?? 0;
            UnityEngine.Camera camera = UnityEngine.Camera.main;
            // These counts stay 0 if the boss visual or the main camera is missing, which later
            // fails the settled check that needs three checked members.
            int occludedParty = 0;
            int checkedParty = 0;
            if (bossVisual != null && camera != null)
            {
                if (Player != null)
                {
                    checkedParty++;
                    // The line of sight runs from the camera to a point 1.2 units above the
                    // member's position.
                    if (bossVisual.DevelopmentOccludesFocus(camera.transform.position, Player.transform.position + UnityEngine.Vector3.up * 1.2f))
                    {
                        occludedParty++;
                    }
                }

                foreach (CoopCompanion companion in Companions)
                {
                    if (companion != null)
                    {
                        checkedParty++;
                        if (bossVisual.DevelopmentOccludesFocus(camera.transform.position, companion.transform.position + UnityEngine.Vector3.up * 1.2f))
                        {
                            occludedParty++;
                        }
                    }
                }
            }

            string settledPath = "not-captured-null-graphics";
            if (!nullGraphics)
            {
                // Same derivation as the late path, with the suffix -Settled.
                settledPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(capturePath), System.IO.Path.GetFileNameWithoutExtension(capturePath) + "-Settled.png");
                UnityEngine.Texture2D settledCapture = new UnityEngine.Texture2D(UnityEngine.Screen.width, UnityEngine.Screen.height, UnityEngine.TextureFormat.RGB24, false);
                settledCapture.ReadPixels(new UnityEngine.Rect(0f, 0f, UnityEngine.Screen.width, UnityEngine.Screen.height), 0, 0, false);
                settledCapture.Apply(false, false);
                System.IO.File.WriteAllBytes(settledPath, UnityEngine.ImageConversion.EncodeToPNG(settledCapture));
                UnityEngine.Object.Destroy(settledCapture);
            }

            // Measure is yielded as a nested coroutine and reports through the callback. The loop
            // then waits one frame at a time until the callback has set the flag, so the report is
            // filled before it is read.
            bool performanceComplete = false;
            FramePerformanceSampler.Report performanceReport = default(FramePerformanceSampler.Report);
            yield return FramePerformanceSampler.Measure("rift-warden-arrival", 4f, report =>
            {
                performanceReport = report;
                performanceComplete = true;
            });
            while (!performanceComplete)
            {
                yield return null;
            }

            // With null graphics the file checks are skipped and count as passed.
            bool capturesWritten = nullGraphics || (System.IO.File.Exists(capturePath) && System.IO.File.Exists(latePath) && System.IO.File.Exists(settledPath));
            // For a pass, progress must be past 0.84 and every beam gone. Exactly three members
            // must be checked, the player plus the companions, and none may be occluded. So a
            // missing player or a different companion count fails even when nothing is blocked.
            bool settledPartyReadable = settledProgress > 0.84f && settledBeams == 0 && checkedParty == 3 && occludedParty == 0;
            // The late sample must still show all six beams, in addition to the early window, the
            // settled party check, the written captures and the performance report.
            bool passed = presentationActive && lateBeams == 6 && settledPartyReadable && capturesWritten && performanceReport.Passed;
            UnityEngine.Debug.Log(string.Format(
                "[RiftWardenArrivalSmoke] presentation={0} sequence={1} progress={2:0.00} lateProgress={3:0.00} settledProgress={4:0.00} reveal={5:0.00} beams={6}/{7}/{8} bossOccludedParty={9}/{10} settledPartyReadable={11} title={12} camera={13} room={14} resolution={15}x{16} path={17} latePath={18} settledPath={19} averageFrame={20:0.00}ms p95={21:0.00}ms criticalRejected={22} passed={23}",
                new object[]
                {
                    presentationActive,
                    roomEnvironment?.RiftWardenArrivalSequence ?? 0,
                    arrivalProgress,
                    lateProgress,
                    settledProgress,
                    arrivalReveal,
                    arrivalBeams,
                    lateBeams,
                    settledBeams,
                    occludedParty,
                    checkedParty,
                    settledPartyReadable,
                    titleActive,
                    cameraFocusActive,
                    CurrentRoomDisplayName,
                    UnityEngine.Screen.width,
                    UnityEngine.Screen.height,
                    capturePath,
                    latePath,
                    settledPath,
                    performanceReport.AverageMs,
                    performanceReport.P95Ms,
                    performanceReport.CriticalVfxRejected,
                    passed
                }));
            yield return null;
            // The exit code lets an external runner read the result: 0 means passed and 28 means
            // any check failed.
            UnityEngine.Application.Quit(passed ? 0 : 28);
        }
    }
}
