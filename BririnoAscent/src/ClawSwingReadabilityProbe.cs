/*
 * Opt-in coroutine, run with -ascentClawSwingReview, that places a living Chaser 3 units in front
 * of the player and replays its claw attack at 30, 60 and 120 fps with windups of 0.3 and 0.6 s,
 * reporting each result through the check callback. It counts claw trail emissions frame by frame:
 * none in the early windup, every new trail inside the swing window, one authored contact event,
 * and no tail afterwards. Stagger and paused time must emit none. At 60 fps with the 0.6 s windup
 * it saves prepare and swing screenshots. The finally block restores time settings and the enemy's
 * pose and enabled flag.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Bririno.Ascent
{
    internal static class ClawSwingReadabilityProbe
    {
        public static IEnumerator Run(AscentGame game, Action<bool, string> check)
        {
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentClawSwingReview") < 0) yield break;
            // Needs a living Chaser; the checks below call into it even when this check has
            // reported a failure.
            var enemy = game.Enemies.FirstOrDefault(e => e != null && e.Archetype == EnemyArchetype.Chaser && !e.IsDying);
            check(enemy != null, "Claw review has living production chaser");
            var visual = enemy.GetComponent<EnemyVisual>();
            check(visual.ProductionModelContractReady && visual.AttackOriginReady, "Claw review uses skinned model and actual hand sockets");
            check(visual.DevelopmentAnimatedClawSockets, "Claw sockets bind to skinned fingertip bones, not root ornaments");
            // The original pose, enabled flag and time settings are saved for the finally block.
            var position = enemy.transform.position;
            var rotation = enemy.transform.rotation;
            var enabled = enemy.enabled;
            var captureDelta = Time.captureDeltaTime;
            var timeScale = Time.timeScale;
            try
            {
                // Disabling the enemy stops its own Update from moving it or starting other
                // attacks during the replay.
                enemy.enabled = false;
                Time.timeScale = 1f;
                enemy.transform.position = game.Player.transform.position + game.Player.transform.forward * 3f;
                enemy.transform.rotation = Quaternion.LookRotation(-game.Player.transform.forward);
                foreach (var fps in new[] { 30, 60, 120 })
                foreach (var windup in new[] { .3f, .6f })
                {
                    // captureDeltaTime fixes each frame's game time at 1/fps whatever the real
                    // frame rate, so frame counts map exactly to animation time.
                    Time.captureDeltaTime = 1f / fps;
                    visual.DevelopmentEnterCombatIdle();
                    // Settles in combat idle for half a second of game time, for example 30 frames
                    // at 60 fps.
                    for (var i = 0; i < fps / 2; i++) yield return null;
                    var motionStart = visual.DevelopmentClawMotionTrails;
                    var contacts = visual.AuthoredAttackContactEvents;
                    visual.PlayAttack(windup, .16f);
                    var capturedPrepare = false;
                    var capturedSwing = false;
                    var observed = motionStart;
                    // Covers the windup plus 0.32 s, for example ceil(0.92 × 60) = 56 frames for
                    // the 0.6 s windup at 60 fps.
                    for (var frame = 0; frame < Mathf.CeilToInt((windup + .32f) * fps); frame++)
                    {
                        yield return null;
                        if (visual.DevelopmentClawMotionTrails != observed)
                        {
                            // Each newly emitted trail is checked against the swing window using
                            // its recorded age.
                            check(EnemyVisual.IsClawSwingWindow(visual.DevelopmentLastClawTrailAge, windup, .16f), $"Actual socket trail within swing: {fps}/{windup}/{frame}");
                            observed = visual.DevelopmentClawMotionTrails;
                        }
                        // Time since the attack started after this frame: frame 0 at 60 fps is
                        // 1/60 s.
                        var age = (frame + 1f) / fps;
                        // Nothing may be emitted in the first 65% of the windup, for example 0.39
                        // s of a 0.6 s windup.
                        if (age < windup * .65f) check(observed == motionStart, $"No preparation trail: {fps}/{windup}/{frame}");
                        if (fps == 60 && windup == .6f)
                        {
                            string label = null;
                            // The prepare shot is taken at 45% of the windup (0.27 s) and the
                            // swing shot at 95% (0.57 s); else-if allows at most one capture per
                            // frame.
                            if (!capturedPrepare && age >= windup * .45f) { capturedPrepare = true; label = "prepare"; }
                            else if (!capturedSwing && age >= windup * .95f) { capturedSwing = true; label = "swing"; }
                            if (label != null)
                            {
                                // ScreenCapture must run after rendering, so this waits for the
                                // end of the frame; the texture is destroyed after encoding.
                                yield return new WaitForEndOfFrame();
                                var texture = ScreenCapture.CaptureScreenshotAsTexture();
                                File.WriteAllBytes(Path.Combine(DevelopmentStorageScope.PersistentPath, $"Claw-{label}.png"), texture.EncodeToPNG());
                                UnityEngine.Object.Destroy(texture);
                            }
                        }
                    }
                    check(observed > motionStart, $"Real claw motion emits near contact: {fps}/{windup}");
                    check(visual.AuthoredAttackContactEvents == contacts + 1, $"Authored contact accent remains once: {fps}/{windup}");
                    var finished = visual.DevelopmentClawMotionTrails;
                    // A quarter second of frames after the attack must add no trails.
                    for (var i = 0; i < fps / 4; i++) yield return null;
                    check(visual.DevelopmentClawMotionTrails == finished, $"No recovery tail emission: {fps}/{windup}");
                }
                Time.captureDeltaTime = 1f / 60f;
                visual.PlayAttack(.6f, .16f, .48f);
                // A hit right after the attack starts interrupts it, and the stale swing must not
                // go on emitting.
                visual.PlayDirectionalHit(Vector3.back, 1f, true);
                var beforeHit = visual.DevelopmentClawMotionTrails;
                for (var i = 0; i < 24; i++) yield return null;
                check(visual.DevelopmentClawMotionTrails == beforeHit, "Stagger reaction emits no stale claw movement");
                visual.PlayAttack(.6f, .16f, .5f);
                // With timeScale at zero, six frames must not advance the swing or repeat a trail.
                Time.timeScale = 0f;
                var beforePause = visual.DevelopmentClawMotionTrails;
                for (var i = 0; i < 6; i++) yield return null;
                check(visual.DevelopmentClawMotionTrails == beforePause, "Paused swing emits no repeated trail");
            }
            finally
            {
                Time.captureDeltaTime = captureDelta;
                Time.timeScale = timeScale;
                visual.DevelopmentEnterCombatIdle();
                enemy.transform.SetPositionAndRotation(position, rotation);
                enemy.enabled = enabled;
            }
        }
    }
}
