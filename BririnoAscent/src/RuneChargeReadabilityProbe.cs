/*
 * Development coroutine that checks the rune caster's charge visual through the supplied check
 * callback, and only when the game is launched with -ascentRuneChargeReview. It takes the first
 * living RuneCaster, turns off its behaviour and parks it three units in front of the player,
 * facing the player. It then steps frames at fixed capture rates of 30, 60 and 120 fps to check
 * that the charge grows only before release, follows the release anchor and ends in exactly one
 * release. Later cases cover seeking into a delayed windup, overdue attacks, cancellation, hit
 * reactions, pausing and disabling the visual. The finally block puts back the time settings, the
 * visual and the enemy's transform and enabled state.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Bririno.Ascent
{
    internal static class RuneChargeReadabilityProbe
    {
        internal static IEnumerator Run(AscentGame game, Action<bool, string> check)
        {
            if (!Environment.GetCommandLineArgs().Contains("-ascentRuneChargeReview")) yield break;
            var enemy = game.Enemies.FirstOrDefault(e => e != null && e.Archetype == EnemyArchetype.RuneCaster && !e.IsDying);
            check(enemy != null, "Rune charge review has living caster");
            var visual = enemy.GetComponent<EnemyVisual>();
            check(visual.ProductionModelContractReady && visual.RuneChargeReady, "Rune charge production model and release anchor ready");
            // The transform, enabled flag and time settings are saved before the try so the
            // finally block can restore them.
            var enemyTransform = enemy.transform; var position = enemyTransform.position;
            var rotation = enemyTransform.rotation; bool enabled = enemy.enabled;
            float captureDelta = Time.captureDeltaTime; float timeScale = Time.timeScale;
            try
            {
                // The enemy component is switched off so the test alone drives its visual, and
                // timeScale is forced to 1 so charge time advances normally.
                enemy.enabled = false; Time.timeScale = 1f;
                enemyTransform.position = game.Player.transform.position + game.Player.transform.forward * 3f;
                enemyTransform.rotation = Quaternion.LookRotation(-game.Player.transform.forward);
                int[] fpsProfiles = { 30, 60, 120 };
                for (int p = 0; p < fpsProfiles.Length; p++)
                {
                    // captureDeltaTime makes each frame advance exactly 1/fps of game time,
                    // whatever the real frame time, so each profile runs the same way every time.
                    int fps = fpsProfiles[p]; Time.captureDeltaTime = 1f / fps;
                    visual.DevelopmentEnterCombatIdle();
                    // fps / 2 frames is half a second of combat idle at each rate: 15, 30 or 60
                    // frames.
                    for (int frame = 0; frame < fps / 2; frame++) yield return null;
                    // The release counter is saved so the checks below can spot the frame where a
                    // release occurs.
                    int releases = visual.RuneReleasePresentations;
                    // The first argument, 0.42, is the same bound that charge age is checked
                    // against below.
                    visual.PlayAttack(0.42f, 0.16f);
                    check(visual.DevelopmentRuneChargeActive, $"Charge starts in receive frame: {fps}");
                    float priorSize = 0f; int chargeFrames = 0;
                    bool capturedCharge = false; bool capturedRelease = false;
                    // fps frames is one second of game time, enough to cover the 0.42 charge and
                    // the release.
                    for (int frame = 0; frame < fps; frame++)
                    {
                        yield return null;
                        bool active = visual.DevelopmentRuneChargeActive;
                        if (active)
                        {
                            chargeFrames++;
                            check(visual.DevelopmentRuneChargeAge < 0.42f && visual.RuneReleasePresentations == releases,
                                $"Charge only before release: {fps}/{frame}");
                            // The 0.0001 tolerance lets float noise pass while still catching a
                            // shrinking charge.
                            check(visual.DevelopmentRuneChargeSize + 0.0001f >= priorSize,
                                $"Charge grows monotonically: {fps}/{frame}");
                            check(Vector3.Distance(visual.DevelopmentRuneChargePosition,
                                visual.GetAttackReleasePosition(enemy.transform.forward)) < 0.001f,
                                $"Charge follows orbit release anchor: {fps}/{frame}");
                            priorSize = visual.DevelopmentRuneChargeSize;
                        }
                        if (visual.RuneReleasePresentations > releases)
                            check(!active, $"Contact frame and recovery have no charge: {fps}/{frame}");
                        // Screenshots are taken only at 60 fps: one when charge age passes 0.294
                        // (70% of 0.42), and one on the first frame after the release.
                        if (fps == 60)
                        {
                            string label = null;
                            if (!capturedCharge && active && visual.DevelopmentRuneChargeAge > 0.294f)
                            { capturedCharge = true; label = "charging"; }
                            else if (!capturedRelease && visual.RuneReleasePresentations > releases)
                            { capturedRelease = true; label = "released"; }
                            if (label != null)
                            {
                                // Waiting for the end of the frame lets the screen capture include
                                // the fully rendered frame.
                                yield return new WaitForEndOfFrame();
                                var captured = ScreenCapture.CaptureScreenshotAsTexture();
                                File.WriteAllBytes(Path.Combine(DevelopmentStorageScope.PersistentPath, "Rune-" + label + ".png"), captured.EncodeToPNG());
                                UnityEngine.Object.Destroy(captured);
                            }
                        }
                    }
                    // Each profile must show more than two charging frames, exactly one new
                    // release, and no charge left at the end.
                    check(chargeFrames > 2 && visual.RuneReleasePresentations == releases + 1 && !visual.DevelopmentRuneChargeActive,
                        $"Complete charge then exactly one release: {fps}");
                }
                Time.captureDeltaTime = 1f / 60f;
                // A third argument of 0.21, half of 0.42, must start the charge already at the
                // half-charge size.
                visual.PlayAttack(0.42f, 0.16f, 0.21f);
                check(visual.DevelopmentRuneChargeActive && Mathf.Abs(visual.DevelopmentRuneChargeSize - 0.1275f) < 0.001f,
                    "Delayed windup seeks directly to half charge");
                // An elapsed 0.52, past the 0.42 windup, must not show any charge.
                visual.PlayAttack(0.42f, 0.16f, 0.52f);
                check(!visual.DevelopmentRuneChargeActive, "Overdue attack does not replay charging");
                // The charge is stopped right after it starts, and 20 frames are checked to
                // confirm it does not come back.
                visual.PlayAttack(0.84f, 0.16f, 0.2f); visual.StopRuneCharge();
                for (int i = 0; i < 20; i++) { yield return null; check(!visual.DevelopmentRuneChargeActive, "Cancelled charge stays off: " + i); }
                visual.PlayAttack(0.84f, 0.16f);
                // A hit reaction during the windup must cancel the charge for the 35 frames
                // checked.
                visual.PlayDirectionalHit(Vector3.back, 1f, true);
                for (int i = 0; i < 35; i++) { yield return null; check(!visual.DevelopmentRuneChargeActive, "Hit charge stays off after reaction: " + i); }
                visual.PlayAttack(0.42f, 0.16f, 0.2f);
                check(visual.DevelopmentRuneChargeActive, "Fresh attack resets cancellation latch");
                // With timeScale at 0, six frames must leave the charge active at the same size.
                float size = visual.DevelopmentRuneChargeSize; Time.timeScale = 0f;
                for (int i = 0; i < 6; i++) yield return null;
                check(visual.DevelopmentRuneChargeActive && Mathf.Abs(visual.DevelopmentRuneChargeSize - size) < 0.001f, "Paused charge stays at same phase");
                // The visual is re-enabled right after the check, so the finally block finds it in
                // its usual state.
                visual.enabled = false; check(!visual.DevelopmentRuneChargeActive, "Disabled visual clears charge");
                visual.enabled = true;
            }
            finally
            {
                // Restores run in reverse of the setup: time settings first, then the visual back
                // to combat idle, then the enemy's pose and enabled flag.
                Time.captureDeltaTime = captureDelta; Time.timeScale = timeScale;
                visual.enabled = true; visual.DevelopmentEnterCombatIdle();
                enemyTransform.SetPositionAndRotation(position, rotation); enemy.enabled = enabled;
            }
        }
    }
}
