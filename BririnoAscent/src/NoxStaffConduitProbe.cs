/*
 * Runs a sequence of development assertions against Nox's staff conduit and reports each one's
 * outcome and label through the supplied check callback. It drives NoxStaffConduit's Windup and
 * Fire entry points on a CharacterVisual and compares rune, crystal and endpoint positions, line
 * renderer state and the CombatVfxBudget active count before and after each step. It then
 * exercises cancellation, downed, dash and revive transitions, the RoleSkillVfx release path and,
 * when present, the NoxCastingArm layer. All checks share one effect component and one pair of
 * line renderers fetched early, so each step depends on the state the previous steps left behind.
 * When a review flag is on the command line it also freezes time, stages the camera and writes
 * screenshots, then restores camera, canvases, time scale and animator speed in a finally block.
 */
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Bririno.Ascent {
    /// <summary>Development checks for Nox's staff conduit, skill rune and optional casting-arm layer.</summary>
    internal static class NoxStaffConduitProbe {
        /// <summary>
        /// Must run as a Unity coroutine because several checks wait for the end of a frame or for
        /// the effect to expire. A failed check does not stop the run, so later checks still
        /// execute on whatever state remains.
        /// </summary>
        public static IEnumerator Run(CharacterVisual visual, System.Action<bool, string> check) {
            // Any role other than Nox ends the run immediately, and no checks are reported.
            if (visual.RoleId != HeroRoleId.Nox) yield break;
            Color color = HeroRoleCatalog.Get(HeroRoleId.Nox).AccentColor;
            Vector3 direction = visual.transform.forward;
            // The projectile spawn count is recorded here so that, near the end, the probe can
            // confirm that none of the conduit calls created projectiles.
            int spawns = RuneProjectile.Spawned;
            NoxStaffConduit existing = visual.GetComponent<NoxStaffConduit>();
            // Stopping any existing component first gives the rejection checks below a known idle
            // starting point.
            if (existing != null) existing.Stop();
            // A basic fire with age 0.22 is expected to be rejected as expired. The negated result
            // passes only when Fire returns false.
            check(!NoxStaffConduit.Fire(visual, Vector3.zero, direction, color, false, 0.22f), "Nox expired basic conduit skipped before allocation");
            check(!NoxStaffConduit.Windup(visual, direction, color, 0.3f, float.NaN), "Nox nonfinite conduit age rejected");
            // Compares against the component captured before the rejected calls, which may be
            // null. This shows that neither rejected request added or replaced a component.
            check(visual.GetComponent<NoxStaffConduit>() == existing, "Nox invalid/expired request does not allocate component");
            // A windup of duration 0.6 started at age 0.12 must begin partway through. The next
            // check confirms that Age equals 0.12 and Winding is set, rather than the animation
            // restarting from zero.
            check(NoxStaffConduit.Windup(visual, direction, color, 0.6f, 0.12f), "Nox delayed windup conduit starts at server age");
            NoxStaffConduit effect = visual.GetComponent<NoxStaffConduit>();
            check(Mathf.Abs(effect.Age - 0.12f) < 0.0001f && effect.Winding, "Nox windup seeks without replaying from zero");
            // Only the two named conduit renderers are kept. This array is reused for every
            // visibility check below, so those checks assume the component keeps these same
            // renderers for the rest of the run.
            LineRenderer[] lines = effect.GetComponentsInChildren<LineRenderer>()
                .Where(l => l.name == "Nox Crystal Conduit" || l.name == "Nox Live Cast Rune").ToArray();
            check(lines.Length == 2 && lines.Sum(l => l.positionCount) == 23 && lines.All(l => l.GetComponent<Collider>() == null),
                "Nox conduit uses exactly two bounded collider-free renderers");
            // Over eight rendered frames the visual keeps animating, so the attached points are
            // compared against freshly read weapon and hand positions each frame.
            for (int frame = 0; frame < 8; frame++) {
                yield return new WaitForEndOfFrame();
                // The crystal must sit on the weapon VFX point, and the windup rune must sit 0.18
                // units along the cast direction from the hand VFX point.
                check(Vector3.Distance(effect.CrystalPoint, visual.GetWeaponVfxPosition(true)) < 0.0001f
                    && Vector3.Distance(effect.RunePoint, visual.GetHandVfxPosition(true) + direction * 0.18f) < 0.0001f,
                    "Nox moving crystal and windup rune remain attached: " + frame);
                check(lines.All(l => l.startWidth <= 0.03f && l.endWidth <= 0.03f && l.widthMultiplier > 0f),
                    "Nox world-space line widths stay below 3cm: " + frame);
            }
            // The budget baseline is taken while the effect already holds its lease; the
            // repeat-cast check compares against it.
            int budget = CombatVfxBudget.ActiveCount;
            // The release endpoint is fixed at 0.55 units ahead of the hand, and later checks
            // require Fire to keep it exactly.
            Vector3 endpoint = visual.GetHandVfxPosition(true) + direction * 0.55f;
            // The rune point is read right after a windup and again right after the skill fire. A
            // gap under 0.0001 shows that the release reuses the windup position instead of
            // recomputing it.
            NoxStaffConduit.Windup(visual, direction, color, 0.32f, 0.31f);
            Vector3 windupRune = effect.RunePoint;
            NoxStaffConduit.Fire(visual, endpoint, direction, color, true, 0f);
            float handoffGap = Vector3.Distance(windupRune, effect.RunePoint);
            Debug.Log(string.Format("[NoxRuneHandoff] gap={0:F4}m endpointUnchanged={1}", handoffGap, effect.EndPoint == endpoint));
            check(handoffGap < 0.0001f && effect.EndPoint == endpoint, "Nox skill rune windup/release handoff has no position jump");
            // The handoff is repeated for forward, backward and sideways directions with a release
            // age of 0.12. Neither the age nor the changed direction may move the rune away from
            // the windup point.
            foreach (Vector3 castDirection in new[] { direction, -direction, visual.transform.right }) {
                NoxStaffConduit.Windup(visual, castDirection, color, 0.32f, 0.3f);
                Vector3 expectedRune = effect.RunePoint;
                NoxStaffConduit.Fire(visual, endpoint, castDirection, color, true, 0.12f);
                check(Vector3.Distance(effect.RunePoint, expectedRune) < 0.0001f && effect.EndPoint == endpoint,
                    "Nox aged skill handoff preserves rune point and projectile endpoint: " + castDirection);
                // After one more frame, the fired rune and endpoint must be unchanged, showing
                // they are fixed values rather than tracking the hand.
                yield return new WaitForEndOfFrame();
                check(effect.RunePoint == expectedRune && effect.EndPoint == endpoint, "Nox fired skill rune remains a snapshot during subsequent animation");
            }
            int starts = effect.Starts;
            // Twelve consecutive basic casts must raise Starts by exactly 12 while the budget
            // count stays at the baseline. Only two renderers whose names start with "Nox " may
            // exist, so every cast reuses the same lease and lines.
            for (int i = 0; i < 12; i++) NoxStaffConduit.Fire(visual, endpoint, direction, color, false, 0f);
            check(effect.Starts == starts + 12 && CombatVfxBudget.ActiveCount == budget
                && effect.GetComponentsInChildren<LineRenderer>().Count(l => l.name.StartsWith("Nox ")) == 2,
                "Nox repeat casts reuse renderers and a single budget lease");
            check(Vector3.Distance(effect.EndPoint, endpoint) < 0.0001f && !effect.Winding, "Nox basic conduit ends at unchanged launch point");
            Vector3 snapshot = effect.RunePoint;
            yield return new WaitForEndOfFrame();
            check(effect.RunePoint == snapshot && effect.EndPoint == endpoint, "Nox release endpoint does not follow a moving hand after launch");
            // Disabling the component must hide both lines and release its lease, which drops the
            // active count at least one below the baseline.
            effect.enabled = false;
            check(!effect.Playing && CombatVfxBudget.ActiveCount <= budget - 1 && lines.All(l => !l.enabled), "Nox disabling conduit hides lines and returns budget lease");
            // While the component is disabled, Fire must return false and must not start playing.
            check(!NoxStaffConduit.Fire(visual, endpoint, direction, color, false, 0f) && !effect.Playing, "Nox disabled component cannot acquire a new lease");
            effect.enabled = true;
            int leases = 0;
            // Standard leases are acquired until TryAcquire fails or 2048 are held, so the conduit
            // faces an exhausted budget. The finally block releases exactly the number acquired,
            // even if the check throws.
            try {
                while (leases < 2048 && CombatVfxBudget.TryAcquire(CombatVfxPriority.Standard)) leases++;
                check(!NoxStaffConduit.Fire(visual, endpoint, direction, color, false, 0f) && !effect.Playing, "Nox conduit respects exhausted standard VFX budget");
            } finally {
                for (int i = 0; i < leases; i++) CombatVfxBudget.Release();
            }
            // A skill fire at age 0.3 must be accepted, although a basic fire at 0.22 was rejected
            // above.
            check(NoxStaffConduit.Fire(visual, endpoint, direction, color, true, 0.3f), "Nox late but live skill conduit accepted");
            // The wait is bounded by one second of real time, independent of time scale, so an
            // effect that never expires fails the check instead of stalling the probe.
            float deadline = Time.realtimeSinceStartup + 1f;
            while (effect.Playing && Time.realtimeSinceStartup < deadline) yield return null;
            check(!effect.Playing && lines.All(l => !l.enabled), "Nox aged effect expires without ghost lines");
            check(NoxStaffConduit.Windup(visual, direction, color, 0.6f, 0f), "Nox cancel test starts a charge");
            // The budget is recorded after the charge starts. The first cancellation must lower it
            // by exactly one, and the repeated cancellation below must not lower it again.
            int cancelBudget = CombatVfxBudget.ActiveCount;
            visual.CancelSkillPresentation();
            Debug.Log(string.Format("[NoxChargeCancel] playing={0} winding={1} visible={2}", effect.Playing, effect.Winding, lines.Any(l => l.enabled)));
            check(!effect.Playing && !effect.Winding && lines.All(l => !l.enabled) && CombatVfxBudget.ActiveCount == cancelBudget - 1,
                "Nox skill cancellation immediately clears charge and returns its lease");
            visual.CancelSkillPresentation();
            check(CombatVfxBudget.ActiveCount == cancelBudget - 1, "Nox repeated cancellation does not release another lease");
            // This starts a fresh charge so the downed transition can be shown to clear a winding
            // rune on its own.
            NoxStaffConduit.Windup(visual, direction, color, 0.6f, 0f);
            visual.SetDowned(true);
            check(!effect.Playing && !effect.Winding && lines.All(l => !l.enabled), "Nox downed transition clears charging rune immediately");
            visual.SetDowned(false);
            visual.PlayIdle();
            // A skill that has already fired must keep playing through cancellation; only the
            // winding state is cleared.
            NoxStaffConduit.Fire(visual, endpoint, direction, color, true, 0f);
            visual.CancelSkillPresentation();
            check(effect.Playing && !effect.Winding, "Nox cancellation does not erase an already fired cosmetic effect");
            effect.Stop();
            check(RuneProjectile.Spawned == spawns, "Nox cosmetic conduit does not spawn or modify projectile rules");
            // For release ages 0, 0.12 and 0.8, PlayNoxCast must succeed only below 0.76, so 0.8
            // is the expired case. The release request counter must rise by one exactly when the
            // cast played.
            foreach (float releaseAge in new[] { 0f, 0.12f, 0.8f }) {
                visual.PlaySkill(RoleSkillTiming.Windup(HeroRoleId.Nox) + releaseAge);
                int releaseRequests = RoleSkillVfx.DevelopmentNoxReleaseRequests;
                bool played = RoleSkillVfx.PlayNoxCast(visual, visual.transform, direction, color, 1.4f, releaseAge);
                check(played == (releaseAge < 0.76f) && RoleSkillVfx.DevelopmentNoxReleaseRequests - releaseRequests == (played ? 1 : 0),
                    "Nox release path accepts live age and skips expired effects: " + releaseAge);
                int releaseBudget = CombatVfxBudget.ActiveCount;
                int clipEvents = visual.AuthoredSkillReleaseEvents;
                // Two authored clip callbacks must raise the event counter by two but leave the
                // budget and release request count unchanged, so the clip never adds a second
                // release.
                visual.OnAuthoredSkillRelease();
                visual.OnAuthoredSkillRelease();
                check(visual.AuthoredSkillReleaseEvents == clipEvents + 2 && CombatVfxBudget.ActiveCount == releaseBudget
                    && RoleSkillVfx.DevelopmentNoxReleaseRequests - releaseRequests == (played ? 1 : 0),
                    "Nox repeated clip callbacks never add a second release effect: " + releaseAge);
                effect.Stop();
            }
            // The skill is cancelled before its clip callback arrives. The late callback must then
            // neither take a lease nor start the effect.
            visual.PlaySkill(0.1f);
            visual.CancelSkillPresentation();
            int cancelledBudget = CombatVfxBudget.ActiveCount;
            visual.OnAuthoredSkillRelease();
            check(CombatVfxBudget.ActiveCount == cancelledBudget && !effect.Playing, "Nox clip callback after cancellation cannot resurrect a release flash");
            visual.PlayIdle();
            NoxCastingArm castingArm = visual.GetComponentInChildren<NoxCastingArm>();
            // This check fails when the rig has no ready casting arm, and the arm checks that
            // follow are then skipped.
            check(castingArm != null && castingArm.Ready, "Nox current staff rig has an optional free-arm layer");
            if (castingArm != null && castingArm.Ready) {
                Animator rig = visual.GetComponentInChildren<Animator>();
                Transform left = rig.GetBoneTransform(HumanBodyBones.LeftHand);
                Transform upper = rig.GetBoneTransform(HumanBodyBones.LeftUpperArm);
                Transform elbow = rig.GetBoneTransform(HumanBodyBones.LeftLowerArm);
                Transform right = rig.GetBoneTransform(HumanBodyBones.RightHand);
                // Restoring the pose first makes the captured upper-arm and elbow rotations the
                // authored baseline used for the comparison after the layer is disabled.
                castingArm.RestorePose();
                Quaternion upperRotation = upper.localRotation;
                Quaternion elbowRotation = elbow.localRotation;
                Vector3 rightPosition = right.position;
                Quaternion rightRotation = right.rotation;
                // The arm length is the sum of the shoulder-to-elbow and elbow-to-hand distances,
                // and it scales the reach thresholds below.
                float armLength = Vector3.Distance(upper.position, elbow.position) + Vector3.Distance(elbow.position, left.position);
                Vector3 rest = Vector3.zero;
                Vector3 peak = Vector3.zero;
                // Each age is sampled twice. An unchanged hand after the second sample shows the
                // sample sets the pose from a baseline rather than adding to it, and the right
                // hand holding the staff must not move.
                foreach (float age in new[] { 0f, 0.16f, 0.32f, 0.48f, 0.64f }) {
                    castingArm.DevelopmentSample(age);
                    Vector3 hand = left.position;
                    castingArm.DevelopmentSample(age);
                    check(Vector3.Distance(hand, left.position) < 1e-05f, "Nox free-arm repeated sample is non-accumulating: " + age);
                    check(Vector3.Distance(rightPosition, right.position) < 1e-05f && Quaternion.Angle(rightRotation, right.rotation) < 0.01f,
                        "Nox free-arm correction preserves staff hand: " + age);
                    // The hand positions at ages 0 and 0.32 are stored in the visual's local space
                    // as rest and peak, and the hand at 0.64 must match rest again.
                    if (age == 0f) rest = visual.transform.InverseTransformPoint(hand);
                    if (age == 0.32f) peak = visual.transform.InverseTransformPoint(hand);
                    if (age == 0.64f) check(Vector3.Distance(rest, visual.transform.InverseTransformPoint(hand)) < 0.0001f, "Nox skill recovery returns to relaxed stance");
                }
                Debug.Log(string.Format("[NoxArmReach] rest={0:F4} peak={1:F4} height={2:F4} shoulder={3:F4} drop={4:F4}",
                    rest, peak, visual.PresentationHeight, upper.position, upper.position.y - visual.transform.TransformPoint(rest).y));
                // Forward travel is the rest-to-peak offset projected on the visual's forward
                // axis. With a 0.5 arm length, for example, travel must exceed 0.325 and the
                // shoulder must be more than 0.35 above the rest hand.
                float forwardTravel = Vector3.Dot(visual.transform.TransformVector(peak - rest), visual.transform.forward);
                check(forwardTravel > armLength * 0.65f && upper.position.y - visual.transform.TransformPoint(rest).y > armLength * 0.7f,
                    "Nox relaxed hand is below shoulder and reaches forward at actual release");
                castingArm.enabled = false;
                check(Quaternion.Angle(upperRotation, upper.localRotation) < 0.01f && Quaternion.Angle(elbowRotation, elbow.localRotation) < 0.01f,
                    "Nox disabling optional arm layer restores authored bones");
                castingArm.enabled = true;
                // Reach must be 1 at 0.32 and 0 for NaN or at 0.64.
                check(NoxCastingArm.Reach(0.32f) == 1f && NoxCastingArm.Reach(float.NaN) == 0f && NoxCastingArm.Reach(0.64f) == 0f,
                    "Nox reach peaks at gameplay windup and rejects expired/nonfinite ages");
                // Downed, dash and revive channel must each turn NoxCastingArmAllowed off, with
                // the visual returned to idle between cases.
                visual.SetDowned(true);
                check(!visual.NoxCastingArmAllowed, "Nox arm layer yields to downed animation");
                visual.SetDowned(false);
                visual.PlayIdle();
                visual.PlayDash(false, 0f);
                check(!visual.NoxCastingArmAllowed, "Nox arm layer yields to dash animation");
                visual.PlayIdle();
                visual.SetReviveChannel(true, visual.transform.position + direction);
                check(!visual.NoxCastingArmAllowed, "Nox arm layer yields to revive channel");
                visual.SetReviveChannel(false, visual.transform.position + direction);
                visual.PlayIdle();
                // Forty idle frames let the live pose settle before the rest hand is measured.
                for (int frame = 0; frame < 40; frame++) yield return new WaitForEndOfFrame();
                Vector3 liveRest = visual.transform.InverseTransformPoint(left.position);
                float livePeak = 0f;
                bool reachedRelease = false;
                visual.PlaySkill(0f);
                // Over 50 frames, forward travel is measured only on frames where the arm age is
                // within 0.025 of the gameplay windup time, and the largest value is kept. That
                // value must exceed 60 percent of the arm length.
                for (int frame = 0; frame < 50; frame++) {
                    yield return new WaitForEndOfFrame();
                    if (Mathf.Abs(visual.NoxCastingArmAge - RoleSkillTiming.Windup(HeroRoleId.Nox)) < 0.025f) {
                        livePeak = Mathf.Max(livePeak, Vector3.Dot(visual.transform.TransformVector(visual.transform.InverseTransformPoint(left.position) - liveRest), visual.transform.forward));
                        reachedRelease = true;
                    }
                }
                check(reachedRelease && livePeak > armLength * 0.6f, "Nox live animation reaches forward at gameplay release time");
                // By the last frame the left hand must be more than 70 percent of the arm length
                // below the upper arm.
                check(upper.position.y - left.position.y > armLength * 0.7f, "Nox live animation settles its arm after recovery");
                Debug.Log(string.Format("[NoxArmLive] forwardTravel={0:F4} armLength={1:F4} reachedRelease={2}", livePeak, armLength, reachedRelease));
                visual.PlayIdle();
            }
            // Screenshots run only when one of the two flags is present. The pose review flag
            // gives six phases of staged skill ages; otherwise there are four conduit phases.
            bool poseReview = System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-ascentNoxSkillPoseReview") >= 0;
            if (!poseReview && System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-ascentNoxConduitReview") < 0) yield break;
            Camera camera = Camera.main;
            FollowCamera follow = camera.GetComponent<FollowCamera>();
            CombatCameraFeedback feedback = camera.GetComponent<CombatCameraFeedback>();
            // Camera, time scale, animator speed, follow and feedback enabled states, and every
            // canvas's visibility are saved so the finally block can put them back.
            Vector3 pos = camera.transform.position;
            Quaternion rot = camera.transform.rotation;
            float fov = camera.fieldOfView;
            float near = camera.nearClipPlane;
            float timeScale = Time.timeScale;
            bool following = follow != null && follow.enabled;
            bool feeling = feedback != null && feedback.enabled;
            Animator animator = visual.GetComponentInChildren<Animator>();
            float speed = animator.speed;
            Canvas[] canvases = UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None);
            bool[] canvasEnabled = canvases.Select(canvas => canvas.enabled).ToArray();
            // The finally block restores everything even if a capture step throws.
            try {
                foreach (Canvas canvas in canvases) canvas.enabled = false;
                if (follow != null) follow.enabled = false;
                if (feedback != null) feedback.enabled = false;
                // Freezing time and setting the animator speed to zero hold each pose still. The
                // camera sits 3.1 units forward and 1.1 units right of a point 1.1 units above the
                // visual, looking back at that point.
                Time.timeScale = 0f;
                animator.speed = 0f;
                Vector3 center = visual.transform.position + Vector3.up * 1.1f;
                camera.transform.position = center + visual.transform.forward * 3.1f + visual.transform.right * 1.1f;
                camera.transform.LookAt(center);
                camera.fieldOfView = 38f;
                camera.nearClipPlane = 0.03f;
                for (int phase = 0; phase < (poseReview ? 6 : 4); phase++) {
                    // Each phase stops the effect, runs 60 frames at normal speed to clear the
                    // previous state, then refreezes and resets to idle before staging the next
                    // state.
                    effect.Stop();
                    Time.timeScale = timeScale;
                    for (int frame = 0; frame < 60; frame++) yield return null;
                    Time.timeScale = 0f;
                    visual.PlayIdle();
                    animator.Update(0f);
                    if (poseReview) {
                        // The pose ages are floored at 0.001 so phase 0 still starts a skill with
                        // a positive age. Phase 5 plays no skill and leaves the visual at idle.
                        float age = (new[] { 0f, 0.16f, 0.32f, 0.48f, 0.639f, 0.64f })[phase];
                        if (phase < 5) visual.PlaySkill(Mathf.Max(0.001f, age));
                        animator.Update(0f);
                    } else if (phase == 0) {
                        visual.PlaySkill(0.18f);
                        // The conduit phases are, in order: a windup at 0.18, a basic fire at age
                        // 0.04, a skill release 0.06 past the windup, and a cancelled charge that
                        // must show no lines.
                        RoleSkillVfx.PlayWindup(visual, visual.transform, HeroRoleId.Nox, color, direction, RoleSkillTiming.Windup(HeroRoleId.Nox), 0.18f);
                    } else if (phase == 1) {
                        NoxStaffConduit.Fire(visual, visual.GetHandVfxPosition(true) + direction * 0.55f, direction, color, false, 0.04f);
                    } else if (phase == 2) {
                        visual.PlaySkill(RoleSkillTiming.Windup(HeroRoleId.Nox) + 0.06f);
                        RoleSkillVfx.PlayNoxCast(visual, visual.transform, direction, color, 1.4f, 0.06f);
                    } else {
                        visual.PlaySkill(0.18f);
                        NoxStaffConduit.Windup(visual, direction, color, 0.32f, 0.18f);
                        visual.CancelSkillPresentation();
                        check(!effect.Playing && lines.All(l => !l.enabled), "Nox cancelled-charge capture has no live conduit lines");
                    }
                    // Two frames and an end-of-frame wait let the staged state render before the
                    // screenshot is taken.
                    for (int frame = 0; frame < 2; frame++) yield return null;
                    yield return new WaitForEndOfFrame();
                    if (poseReview)
                        Debug.Log(string.Format("[NoxSkillPose] phase={0} left={1:F4} right={2:F4}", phase,
                            visual.transform.InverseTransformPoint(animator.GetBoneTransform(HumanBodyBones.LeftHand).position),
                            visual.transform.InverseTransformPoint(animator.GetBoneTransform(HumanBodyBones.RightHand).position)));
                    Texture2D image = ScreenCapture.CaptureScreenshotAsTexture();
                    // Each image is named by mode and phase in the development persistent path,
                    // and the texture is destroyed once it has been encoded.
                    File.WriteAllBytes(Path.Combine(DevelopmentStorageScope.PersistentPath, (poseReview ? "Nox-skill-pose-" : "Nox-conduit-") + phase + ".png"), image.EncodeToPNG());
                    UnityEngine.Object.Destroy(image);
                }
            } finally {
                effect.Stop();
                Time.timeScale = timeScale;
                animator.speed = speed;
                // Canvases are null-checked because any of them may have been destroyed during the
                // yields.
                for (int i = 0; i < canvases.Length; i++) if (canvases[i] != null) canvases[i].enabled = canvasEnabled[i];
                camera.transform.SetPositionAndRotation(pos, rot);
                camera.fieldOfView = fov;
                camera.nearClipPlane = near;
                if (follow != null) follow.enabled = following;
                if (feedback != null) feedback.enabled = feeling;
            }
            // These checks confirm that the time scale, camera position and canvas states all
            // match what was saved.
            check(Time.timeScale == timeScale && camera.transform.position == pos, "Nox conduit capture restores gameplay time and camera");
            check(canvases.Select((canvas, i) => canvas == null || canvas.enabled == canvasEnabled[i]).All(restored => restored),
                "Nox conduit capture restores all canvas visibility states");
        }
    }
}
