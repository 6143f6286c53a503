/*
 * Drives a follow camera for the Target that, on each LateUpdate, runs one of three modes: a timed
 * room-transition sweep, a timed hero-intro orbit, or steady combat follow. The hero intro first
 * builds a close portrait pose in PrepareHeroIntroBridge, and StageHeroIntroParty can then place
 * two companions into it. LateUpdate blends from that pose into an orbit that ends exactly at the
 * fixed combat offset. In combat follow, EvaluateCombatFraming derives a desired focus offset and
 * field of view from game state, the revive-return and boss-rune passes adjust them, and
 * LateUpdate eases them into a base pose before CombatCameraFeedback shake and zoom are layered
 * on. Public properties expose counters and diagnostics of these framing passes.
 */
using System.Collections.Generic;
using Unity.Profiling;
using UnityEngine;

namespace Bririno.Ascent
{
    /// <summary>
    /// Expects a Camera and optionally a CombatCameraFeedback on the same GameObject; both are
    /// fetched with GetComponent, and the paths that use the Camera either check it or return early
    /// when it is missing.
    /// </summary>
    public class FollowCamera : MonoBehaviour
    {
        /// <summary>
        /// While Target is null LateUpdate returns at once and the intro bridge reports an
        /// unavailable source.
        /// </summary>
        public Transform Target;
        Camera attachedCamera;
        CombatCameraFeedback combatFeedback;
        AscentGame game;
        /// <summary>
        /// Smoothed field of view before the feedback zoom kick; it also sets how far back the
        /// camera sits, with 50 to 57 mapping to 1x to 1.2x the combat offset.
        /// </summary>
        float adaptiveFov = 50f;
        /// <summary>
        /// Smoothed ground-plane shift of the look-at focus away from Target, eased toward the
        /// offset that the framing passes ask for.
        /// </summary>
        Vector3 compositionOffset;
        /// <summary>
        /// Camera pose without feedback shake; intro and transition frames overwrite it through
        /// CaptureBasePose, so combat follow resumes from where the camera was left.
        /// </summary>
        Vector3 basePosition;
        Quaternion baseRotation;
        /// <summary>
        /// Last sampled Target position and a horizontal, clamped, low-pass velocity derived from
        /// it, used for the movement lead in crowd framing.
        /// </summary>
        Vector3 previousTargetPosition;
        Vector3 smoothedTargetVelocity;
        static readonly ProfilerMarker LateUpdateMarker = new ProfilerMarker(ProfilerCategory.Scripts, "FollowCamera.LateUpdate");
        /// <summary>
        /// World-axis offset above and behind Target with no yaw taken from the Target, shared by
        /// combat follow, room transitions and the final pose of the intro orbit.
        /// </summary>
        static readonly Vector3 CombatOffset = new Vector3(0f, 8.2f, -9.2f);
        bool basePoseInitialized;
        bool targetSampleInitialized;
        /// <summary>
        /// Intro timing uses realtimeSinceStartup, so the orbit keeps its pace when Time.timeScale
        /// changes; introRemaining above zero is what LateUpdate tests.
        /// </summary>
        float introDuration;
        float introRemaining;
        float introStartTime;
        float introEndTime;
        /// <summary>
        /// Portrait pose from PrepareHeroIntroBridge that the intro orbit blends away from.
        /// </summary>
        Vector3 introBridgePosition;
        Quaternion introBridgeRotation;
        float introBridgeFov = 42f;
        public string HeroIntroBridgeDiagnostic { get; private set; } = "unavailable";
        float roomTransitionDuration;
        float roomTransitionEndTime;
        const float ReviveReturnDuration = 0.55f;
        /// <summary>
        /// Settle state that eases the camera out of revive framing; see UpdateReviveReturnFraming.
        /// </summary>
        Vector3 reviveReturnStartOffset;
        float reviveReturnStartFov = 50f;
        float reviveReturnRemaining;
        bool reviveWasActive;
        /// <summary>
        /// World point and remaining seconds of the current boss rune result framing.
        /// </summary>
        Vector3 bossRuneResultPoint;
        float bossRuneResultFramingRemaining;
        const float BossRuneResultFramingDuration = 1.05f;

        void Awake() { attachedCamera = GetComponent<Camera>(); combatFeedback = GetComponent<CombatCameraFeedback>(); }
        /// <summary>
        /// The game lookup happens here and is retried in EvaluateCombatFraming, so the camera
        /// still finds the game if it did not exist yet at Start.
        /// </summary>
        void Start() { if (combatFeedback == null) combatFeedback = GetComponent<CombatCameraFeedback>(); game = FindFirstObjectByType<AscentGame>(); }

        public float AdaptiveFieldOfView => adaptiveFov;
        public Vector3 CompositionOffset => compositionOffset;
        public bool DownedFramingActive { get; private set; }
        /// <summary>
        /// Empty unless downed framing was chosen this frame and the assigned rescuer has a role.
        /// </summary>
        public string DownedFramingRescuer => DownedFramingActive && game?.PlayerRescueAssignee?.Role != null ? game.PlayerRescueAssignee.Role.DisplayName : string.Empty;
        public bool ReviveFramingActive { get; private set; }
        /// <summary>
        /// The revive, boss-rune and crowd counters and maxima from here down only grow; nothing in
        /// the class resets them, so they cover every framing pass since the component was created.
        /// </summary>
        public int ReviveFramingApplications { get; private set; }
        public float MaximumReviveFramingOffset { get; private set; }
        public bool ReviveReturnSettling => reviveReturnRemaining > 0f;
        public int ReviveReturnSettlesStarted { get; private set; }
        public int ReviveReturnSettlesCompleted { get; private set; }
        public float MaximumReviveReturnOffsetStep { get; private set; }
        public bool BossRuneResultFramingActive => bossRuneResultFramingRemaining > 0f;
        public int BossRuneResultFramingPresentations { get; private set; }
        public float MaximumBossRuneResultFieldOfView { get; private set; }
        public float LastBossRuneResultPresentationAge { get; private set; }
        public int BossRuneResultLatePresentationsSkipped { get; private set; }
        public bool CombatCrowdFramingActive { get; private set; }
        public int CombatCrowdFramingSamples { get; private set; }
        public int MaximumNearbyHostilesFramed { get; private set; }
        public float MaximumCombatCrowdFieldOfView { get; private set; }
        /// <summary>
        /// The bridge and party values are reset at the start of each attempt and filled in only
        /// when the attempt passes its early checks; the bridge error values stay at 1 when it
        /// fails early.
        /// </summary>
        public bool HeroIntroBridgeReady { get; private set; }
        public float HeroIntroBridgeHeightError { get; private set; }
        public float HeroIntroBridgeCenterError { get; private set; }
        public bool HeroIntroPartyStagingReady { get; private set; }
        public int HeroIntroPartyStagingRoleMask { get; private set; }
        public float HeroIntroPartyMinimumSpacing { get; private set; }
        public int HeroIntroPartyIdlePresentations { get; private set; }
        public Vector4 HeroIntroPartyViewportBounds { get; private set; }
        public string HeroIntroPartyStagingDiagnostic { get; private set; } = "unavailable";

        /// <summary>
        /// Starts a short framing toward point. The age is floored at zero and subtracted from the
        /// 1.05 s window, so a result reported 0.2 s late frames for 0.85 s, while one 0.5 s or
        /// more late is counted as skipped and returns false. A new call replaces the point and
        /// restarts the window.
        /// </summary>
        public bool PresentBossRuneResult(Vector3 point, float presentationAge = 0f)
        {
            presentationAge = Mathf.Max(0f, presentationAge);
            if (presentationAge >= 0.5f) { BossRuneResultLatePresentationsSkipped++; return false; }
            bossRuneResultPoint = point;
            bossRuneResultFramingRemaining = Mathf.Max(0f, BossRuneResultFramingDuration - presentationAge);
            BossRuneResultFramingPresentations++;
            LastBossRuneResultPresentationAge = presentationAge;
            // Records the field-of-view floor that UpdateBossRuneResultFraming will enforce, so
            // the maximum is known from the moment of presentation.
            MaximumBossRuneResultFieldOfView = Mathf.Max(
                MaximumBossRuneResultFieldOfView,
                Application.isMobilePlatform
                    ? 54.5f
                    : 55.5f);
            return true;
        }

        /// <summary>
        /// The default source height of 0 means no bridge is built, and the orbit then starts
        /// directly. A duration of zero or less leaves introRemaining at or below zero, so
        /// LateUpdate skips the orbit even though any bridge pose is applied at once.
        /// </summary>
        public void PlayHeroIntro(float duration, float sourceViewportHeight = 0f, float sourceCenterY = 0.5f)
        {
            introDuration = duration;
            introRemaining = duration;
            introStartTime = Time.realtimeSinceStartup;
            introEndTime = introStartTime + duration;
            PrepareHeroIntroBridge(sourceViewportHeight, sourceCenterY);
        }

        /// <summary>
        /// Builds a portrait pose that shows the Target at a requested viewport height and vertical
        /// center. It fixes the field of view at 42, places the camera at a yawed offset, dollies
        /// along the view line to match the height, pitches to match the center, and then measures
        /// the result.
        /// </summary>
        void PrepareHeroIntroBridge(float sourceViewportHeight, float sourceCenterY)
        {
            HeroIntroBridgeReady = false;
            HeroIntroBridgeHeightError = 1f;
            HeroIntroBridgeCenterError = 1f;
            // A source height of 0.01 or less means there is no framing to match; the bridge stays
            // not ready.
            if (Target == null || attachedCamera == null || sourceViewportHeight <= 0.01f)
            {
                HeroIntroBridgeDiagnostic = "source:unavailable";
                return;
            }
            var visual = Target.GetComponent<CharacterVisual>();
            if (visual == null)
            {
                HeroIntroBridgeDiagnostic = "visual:missing";
                return;
            }
            var foot = visual.PresentationGroundPosition;
            var head = visual.PresentationHeadPosition;
            var focus = Vector3.Lerp(foot, head, 0.5f);
            // Requests are clamped to a usable band: for example, a source height of 0.9 is aimed
            // at 0.7. The upper limit for the center is lower on mobile.
            var targetHeight = Mathf.Clamp(sourceViewportHeight, 0.38f, 0.7f);
            var targetCenterY = Mathf.Clamp(sourceCenterY, 0.42f, Application.isMobilePlatform ? 0.56f : 0.62f);
            introBridgeFov = 42f;
            attachedCamera.fieldOfView = introBridgeFov;
            // Uses the same yaw (150) and height and distance (2.8, 6.2) as the start of the intro
            // orbit in LateUpdate, so the bridge pose and the orbit begin close together.
            var bridgeOffset = Quaternion.Euler(0f, 150f, 0f) * new Vector3(0f, 2.8f, -6.2f);
            var position = Target.position + bridgeOffset;
            var rotation = Quaternion.LookRotation(focus - position, Vector3.up);
            // Runs four dolly passes. Each moves along the view direction by depth times the
            // relative height shortfall, capped at 1.5 m. Example: depth 6 and a height of 0.3
            // against a target of 0.5 give 6 × 0.4 = 2.4, clamped to 1.5 m closer; an oversized
            // subject gives a negative step and backs the camera off. The pose is set before
            // projecting because WorldToViewportPoint uses the camera's current transform.
            for (var iteration = 0; iteration < 4; iteration++)
            {
                transform.SetPositionAndRotation(position, rotation);
                var viewportFoot = attachedCamera.WorldToViewportPoint(foot);
                var viewportHead = attachedCamera.WorldToViewportPoint(head);
                // Height is floored at 0.01 and depth at 1, so the ratio and the step stay finite
                // when the subject is tiny or very close.
                var currentHeight = Mathf.Max(0.01f, Mathf.Abs(viewportHead.y - viewportFoot.y));
                var depth = Mathf.Max(1f, (viewportFoot.z + viewportHead.z) * 0.5f);
                position += transform.forward * Mathf.Clamp(depth * (1f - currentHeight / targetHeight), -1.5f, 1.5f);
                rotation = Quaternion.LookRotation(focus - position, Vector3.up);
                transform.SetPositionAndRotation(position, rotation);
            }
            transform.SetPositionAndRotation(position, rotation);
            var viewportFootBeforeCenter = attachedCamera.WorldToViewportPoint(foot);
            var viewportHeadBeforeCenter = attachedCamera.WorldToViewportPoint(head);
            var centerY = (viewportFootBeforeCenter.y + viewportHeadBeforeCenter.y) * 0.5f;
            // Converts the viewport center error into an angle for the 42° view: half the view
            // height spans tan(21°), about 0.384, so an error of 0.1 gives atan(0.1 × 2 × 0.384),
            // about 4.4°.
            var pitchDelta = Mathf.Atan((targetCenterY - centerY) * 2f * Mathf.Tan(introBridgeFov * 0.5f * Mathf.Deg2Rad)) * Mathf.Rad2Deg;
            // Rotates about the camera's own right axis. A positive angle tilts the view down,
            // which raises a subject on screen that sits below the target center.
            rotation = Quaternion.AngleAxis(pitchDelta, rotation * Vector3.right) * rotation;
            introBridgePosition = position;
            introBridgeRotation = rotation;
            transform.SetPositionAndRotation(position, rotation);
            // Re-projects with the final pose. The bridge counts as ready only if foot and head
            // are both in front of the camera and both errors are within 0.045.
            var viewportFootAfter = attachedCamera.WorldToViewportPoint(foot);
            var viewportHeadAfter = attachedCamera.WorldToViewportPoint(head);
            var portraitHeight = Mathf.Abs(viewportHeadAfter.y - viewportFootAfter.y);
            var portraitCenterY = (viewportFootAfter.y + viewportHeadAfter.y) * 0.5f;
            HeroIntroBridgeHeightError = Mathf.Abs(portraitHeight - targetHeight);
            HeroIntroBridgeCenterError = Mathf.Abs(portraitCenterY - targetCenterY);
            HeroIntroBridgeReady = viewportFootAfter.z > 0f && viewportHeadAfter.z > 0f
                && HeroIntroBridgeHeightError <= 0.045f && HeroIntroBridgeCenterError <= 0.045f;
            HeroIntroBridgeDiagnostic = $"height:{portraitHeight:0.000}/{targetHeight:0.000} center:{portraitCenterY:0.000}/{targetCenterY:0.000} error:{HeroIntroBridgeHeightError:0.000}/{HeroIntroBridgeCenterError:0.000}";
            // Makes the bridge pose the base pose and clears the target velocity, so motion from
            // before the intro does not feed combat follow.
            CaptureBasePose();
        }

        /// <summary>
        /// Places exactly two companions on either side of the hero, faces them toward the bridge
        /// camera, starts their idle, and nudges each toward a screen slot. It needs a ready
        /// bridge; any other companion count, or a missing camera, leaves it not ready.
        /// </summary>
        public void StageHeroIntroParty(IReadOnlyList<CoopCompanion> companions)
        {
            HeroIntroPartyStagingReady = false;
            HeroIntroPartyStagingRoleMask = 0;
            HeroIntroPartyMinimumSpacing = 0f;
            HeroIntroPartyIdlePresentations = 0;
            if (!HeroIntroBridgeReady || Target == null || attachedCamera == null
                || companions == null || companions.Count != 2)
            {
                HeroIntroPartyStagingDiagnostic = "party:unavailable";
                return;
            }
            // Ground direction from the bridge camera to the hero. If the camera has less than 0.1
            // m of horizontal separation, world forward is used so that normalizing stays well
            // defined.
            var awayFromHero = Target.position - introBridgePosition;
            awayFromHero.y = 0f;
            if (awayFromHero.sqrMagnitude < 0.01f) awayFromHero = Vector3.forward;
            awayFromHero.Normalize();
            // Up × away gives the horizontal right-hand axis as seen from the camera. Index 0
            // (side -1) therefore lands on the left and index 1 on the right, matching the 0.24
            // and 0.76 slots.
            var sideAxis = Vector3.Cross(Vector3.up, awayFromHero).normalized;
            var screenX = new float[2];
            // Bounds start inverted (minimums 1, maximums 0), so the first projected points
            // replace them. A skipped companion leaves its screenX at 0, which fails the slot
            // test.
            var viewportBounds = new Vector4(1f, 1f, 0f, 0f);
            for (var index = 0; index < companions.Count; index++)
            {
                var companion = companions[index];
                if (companion == null || companion.Role == null) continue;
                var side = index == 0 ? -1f : 1f;
                // Placed 0.35 m beyond the hero, away from the camera, and 1.7 m to each side.
                companion.transform.position = Target.position + awayFromHero * 0.35f + sideAxis * side * 1.7f;
                companion.transform.rotation = Quaternion.LookRotation(-awayFromHero, Vector3.up);
                // Sets one bit per role id, so two companions with the same role set a single bit.
                HeroIntroPartyStagingRoleMask |= 1 << (int)companion.Role.Id;
                var visual = companion.GetComponent<CharacterVisual>();
                visual?.PlayHeroIntroCompanionIdle();
                if (visual != null) HeroIntroPartyIdlePresentations++;
                // Only companions with a visual are nudged. Others keep their placed position and
                // use a fallback head 1.6 m above their root.
                if (visual != null)
                    FrameHeroIntroCompanion(companion.transform, visual, index == 0 ? 0.24f : 0.76f, 0.515f);
                var foot = visual != null ? visual.PresentationGroundPosition : companion.transform.position;
                var head = visual != null ? visual.PresentationHeadPosition : companion.transform.position + Vector3.up * 1.6f;
                var viewportFoot = attachedCamera.WorldToViewportPoint(foot);
                var viewportHead = attachedCamera.WorldToViewportPoint(head);
                // Uses the point 52% of the way from foot to head, the same point
                // FrameHeroIntroCompanion aims at the slot.
                var center = Vector3.Lerp(viewportFoot, viewportHead, 0.52f);
                screenX[index] = center.x;
                viewportBounds.x = Mathf.Min(viewportBounds.x, Mathf.Min(viewportFoot.x, viewportHead.x));
                viewportBounds.y = Mathf.Min(viewportBounds.y, Mathf.Min(viewportFoot.y, viewportHead.y));
                viewportBounds.z = Mathf.Max(viewportBounds.z, Mathf.Max(viewportFoot.x, viewportHead.x));
                viewportBounds.w = Mathf.Max(viewportBounds.w, Mathf.Max(viewportFoot.y, viewportHead.y));
            }
            HeroIntroPartyViewportBounds = viewportBounds;
            HeroIntroPartyMinimumSpacing = Mathf.Abs(screenX[1] - screenX[0]);
            // The slots must land within 0.08–0.40 and 0.60–0.92 of the width and be at least 0.38
            // apart. Every foot and head must lie between 0.06 and 0.94 in height, and both
            // companions must have played the idle.
            var outerChairsOnScreen = screenX[0] >= 0.08f && screenX[0] <= 0.40f
                && screenX[1] >= 0.60f && screenX[1] <= 0.92f;
            var fullCharactersOnScreen = viewportBounds.y >= 0.06f && viewportBounds.w <= 0.94f;
            HeroIntroPartyStagingReady = outerChairsOnScreen && fullCharactersOnScreen
                && HeroIntroPartyStagingRoleMask != 0 && HeroIntroPartyMinimumSpacing >= 0.38f
                && HeroIntroPartyIdlePresentations == 2;
            HeroIntroPartyStagingDiagnostic = $"roles:{HeroIntroPartyStagingRoleMask} x:{screenX[0]:0.000}/{screenX[1]:0.000} spacing:{HeroIntroPartyMinimumSpacing:0.000} bounds:{viewportBounds.x:0.000}/{viewportBounds.y:0.000}-{viewportBounds.z:0.000}/{viewportBounds.w:0.000} idle:{HeroIntroPartyIdlePresentations}/2";
        }

        /// <summary>
        /// Takes up to four steps. Each projects the companion's focus, un-projects the target
        /// viewport point at the same depth, and moves the companion horizontally toward it by at
        /// most 2.2 m. Height is left alone so the companion keeps its ground level. It stops early
        /// once the focus depth is 0.1 or less.
        /// </summary>
        void FrameHeroIntroCompanion(Transform companion, CharacterVisual visual, float targetX, float targetY)
        {
            for (var iteration = 0; iteration < 4; iteration++)
            {
                var focus = Vector3.Lerp(visual.PresentationGroundPosition, visual.PresentationHeadPosition, 0.52f);
                var viewport = attachedCamera.WorldToViewportPoint(focus);
                if (viewport.z <= 0.1f) return;
                var desired = attachedCamera.ViewportToWorldPoint(new Vector3(targetX, targetY, viewport.z));
                var move = desired - focus; move.y = 0f;
                companion.position += Vector3.ClampMagnitude(move, 2.2f);
            }
        }

        /// <summary>
        /// Uses real time like the intro. A later call restarts the sweep, and while a sweep is
        /// running LateUpdate gives it priority over the intro.
        /// </summary>
        public void PlayRoomTransition(float duration) { roomTransitionDuration = duration; roomTransitionEndTime = Time.realtimeSinceStartup + duration; }

        /// <summary>
        /// Runs after the Update pass, so Target has already moved this frame. Exactly one branch
        /// sets the pose, and each branch ends by refreshing occlusion from the final camera
        /// position.
        /// </summary>
        void LateUpdate()
        {
            using var profileScope = LateUpdateMarker.Auto();
            if (Target == null) return;
            // Example: at progress 0.5 rise is 1, so the offset is yawed 38° and lifted 1.4 m, and
            // the field of view is 43. At both ends rise is 0, giving the plain combat offset at
            // 50. CaptureBasePose makes combat follow continue from this pose.
            var remainingRoomTransitionTime = Mathf.Max(0f, roomTransitionEndTime - Time.realtimeSinceStartup);
            if (remainingRoomTransitionTime > 0f)
            {
                var progress = 1f - remainingRoomTransitionTime / Mathf.Max(0.01f, roomTransitionDuration);
                var rise = Mathf.Sin(progress * Mathf.PI);
                var sway = Quaternion.Euler(0f, rise * 38f, 0f) * (CombatOffset + Vector3.up * rise * 1.4f);
                transform.position = Target.position + sway;
                transform.LookAt(Target.position + Vector3.up * 0.9f);
                CaptureBasePose();
                if (attachedCamera != null) attachedCamera.fieldOfView = Mathf.Lerp(50f, 43f, rise);
                CameraOcclusionVisibility.Refresh(transform.position);
                return;
            }
            if (introRemaining > 0f)
            {
                introRemaining = Mathf.Max(0f, introEndTime - Time.realtimeSinceStartup);
                // For the first 62% of the intro the orbit yaws from 150° to 210°. Over the rest
                // it eases yaw to 360°, height from 2.8 to 8.2 and distance from 6.2 to 9.2, which
                // equals CombatOffset, so combat follow starts where the intro stops.
                var progress = Mathf.Clamp01((Time.realtimeSinceStartup - introStartTime) / Mathf.Max(0.01f, introDuration));
                var blend = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.62f, 1f, progress));
                var angle = progress < 0.62f
                    ? Mathf.SmoothStep(150f, 210f, progress / 0.62f)
                    : Mathf.Lerp(210f, 360f, blend);
                var height = Mathf.Lerp(2.8f, CombatOffset.y, blend);
                var distance = Mathf.Lerp(6.2f, -CombatOffset.z, blend);
                var introOffset = Quaternion.Euler(0f, angle, 0f)
                    * new Vector3(0f, height, -distance);
                var introPosition = Target.position + introOffset;
                // The look height eases from 1.15 m to the 0.8 m that combat follow uses.
                var introRotation = Quaternion.LookRotation(Target.position + Vector3.up * Mathf.Lerp(1.15f, 0.8f, blend) - introPosition, Vector3.up);
                // With a ready bridge, the first 28% of the intro eases from the portrait pose
                // into the orbit. Without one, the orbit pose applies from the first frame.
                var bridgeBlend = HeroIntroBridgeReady
                    ? Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0f, 0.28f, progress))
                    : 1f;
                transform.SetPositionAndRotation(
                    Vector3.Lerp(introBridgePosition, introPosition, bridgeBlend),
                    Quaternion.Slerp(introBridgeRotation, introRotation, bridgeBlend));
                CaptureBasePose();
                // The inner lerp holds 42, since introBridgeFov is only ever set to 42; the view
                // widens to 50 over the final blend.
                if (attachedCamera != null)
                    attachedCamera.fieldOfView = Mathf.Lerp(
                        Mathf.Lerp(introBridgeFov, 42f, bridgeBlend),
                        50f,
                        blend);
                CameraOcclusionVisibility.Refresh(transform.position);
                return;
            }
            // Order matters. Velocity is sampled before crowd framing reads it, the revive return
            // must see the ReviveFramingActive value just set by EvaluateCombatFraming, and the
            // boss-rune pass adds on top of the revive-adjusted values.
            UpdateTargetVelocity();
            EvaluateCombatFraming(out var desiredOffset, out var desiredFov);
            UpdateReviveReturnFraming(ref desiredOffset, ref desiredFov);
            UpdateBossRuneResultFraming(ref desiredOffset, ref desiredFov);
            var motionLevel = AccessibilitySettings.MotionLevel;
            var previousOffset = compositionOffset;
            var settlingAfterRevive = ReviveReturnSettling;
            // With motion feedback off, the composition and field of view snap to neutral with no
            // easing.
            if (motionLevel == MotionFeedbackLevel.Off)
            {
                compositionOffset = Vector3.zero;
                adaptiveFov = 50f;
            }
            else
            {
                // This easing does not depend on frame rate: at 60 fps with responsiveness 5.2,
                // blend is 1 − e^(−0.087), about 0.083 per frame.
                var responsiveness = motionLevel == MotionFeedbackLevel.Reduced ? 3.2f : 5.2f;
                var blend = 1f - Mathf.Exp(-Time.unscaledDeltaTime * responsiveness);
                var desiredCompositionOffset = Vector3.Lerp(compositionOffset, desiredOffset, blend);
                // During the revive return the per-frame move is also capped at min(0.14, dt ×
                // 4.8) m, which is 0.08 m at 60 fps; the largest step taken is recorded below.
                compositionOffset = settlingAfterRevive
                    ? Vector3.MoveTowards(compositionOffset, desiredCompositionOffset, Mathf.Min(0.14f, Time.unscaledDeltaTime * 4.8f))
                    : desiredCompositionOffset;
                adaptiveFov = Mathf.Lerp(adaptiveFov, desiredFov, 1f - Mathf.Exp(-Time.unscaledDeltaTime * 4.5f));
            }
            if (settlingAfterRevive) MaximumReviveReturnOffsetStep = Mathf.Max(MaximumReviveReturnOffsetStep, Vector3.Distance(previousOffset, compositionOffset));
            var focus = Target.position + compositionOffset;
            // Boss arrival and boss defeat each pull the focus by their own blend. Defeat is
            // applied second, so it dominates when both are active.
            if (combatFeedback != null && combatFeedback.TryGetBossArrivalFocus(out var bossFocus, out var bossBlend))
                focus = Vector3.Lerp(focus, bossFocus, bossBlend);
            if (combatFeedback != null && combatFeedback.TryGetBossDefeatFocus(out var defeatFocus, out var defeatBlend))
                focus = Vector3.Lerp(focus, defeatFocus, defeatBlend);
            // A field of view of 50 keeps the combat offset and 57 or more scales its height and
            // depth by 1.2. For example, 53.5 gives 1.1 and an offset of (0, 9.02, -10.12).
            var zoomInfluence = Mathf.InverseLerp(
                50f,
                57f,
                adaptiveFov);
            var distanceScale = Mathf.Lerp(1f, 1.2f, zoomInfluence);
            var desiredPosition = focus + new Vector3(CombatOffset.x, CombatOffset.y * distanceScale, CombatOffset.z * distanceScale);
            var responsivenessChanged = motionLevel == MotionFeedbackLevel.Reduced ? 3.8f : 5.8f;
            var rotationResponsiveness = motionLevel == MotionFeedbackLevel.Reduced ? 4.2f : 7.2f;
            // On the first combat frame with no prior pose, the base snaps to the desired pose
            // instead of easing in from its default value.
            if (!basePoseInitialized)
            {
                basePosition = desiredPosition;
                baseRotation = Quaternion.LookRotation(focus + Vector3.up * 0.8f - desiredPosition, Vector3.up);
                basePoseInitialized = true;
            }
            // Position eases toward desiredPosition, and rotation eases toward looking 0.8 m above
            // the focus from the eased position, so the aim follows where the camera actually is.
            basePosition = Vector3.Lerp(basePosition, desiredPosition, 1f - Mathf.Exp(-Time.unscaledDeltaTime * responsivenessChanged));
            var desiredRotation = Quaternion.LookRotation(focus + Vector3.up * 0.8f - basePosition, Vector3.up);
            baseRotation = Quaternion.Slerp(baseRotation, desiredRotation, 1f - Mathf.Exp(-Time.unscaledDeltaTime * rotationResponsiveness));
            transform.SetPositionAndRotation(basePosition, baseRotation);
            // The feedback offset is added after the base pose is stored, so shake never builds up
            // in basePosition.
            if (combatFeedback != null) transform.position += combatFeedback.GetPositionOffset(transform);
            if (attachedCamera != null)
            {
                // ZoomKick is subtracted, which narrows the view. The final field of view lerps by
                // dt × 10 per frame (about 0.17 at 60 fps), and that factor reaches 1 or more on
                // frames of 0.1 s or longer, where the target is reached at once.
                var overlayContribution = combatFeedback != null ? combatFeedback.ZoomKick : 0f;
                var desiredCameraFov = adaptiveFov - overlayContribution;
                attachedCamera.fieldOfView = motionLevel == MotionFeedbackLevel.Off
                    ? desiredCameraFov
                    : Mathf.Lerp(attachedCamera.fieldOfView, desiredCameraFov, Time.unscaledDeltaTime * 10f);
            }
            CameraOcclusionVisibility.Refresh(transform.position);
        }

        /// <summary>
        /// Shifts the offset toward the rune point by 24% of the horizontal distance, capped at 1.1
        /// m; a point 6 m away gives 1.44, clamped to 1.1. It also raises the field of view to at
        /// least 54.5 on mobile or 55.5 elsewhere. The window counts down in unscaled time.
        /// </summary>
        void UpdateBossRuneResultFraming(ref Vector3 desiredOffset, ref float desiredFov)
        {
            if (bossRuneResultFramingRemaining <= 0f || Target == null) return;
            bossRuneResultFramingRemaining = Mathf.Max(0f, bossRuneResultFramingRemaining - Time.unscaledDeltaTime);
            var toPowerSite = bossRuneResultPoint - Target.position;
            toPowerSite.y = 0f;
            desiredOffset += Vector3.ClampMagnitude(toPowerSite * 0.24f, 1.1f);
            var maximumResultFov = Application.isMobilePlatform ? 54.5f : 55.5f;
            desiredFov = Mathf.Max(desiredFov, maximumResultFov);
            MaximumBossRuneResultFieldOfView = Mathf.Max(MaximumBossRuneResultFieldOfView, desiredFov);
        }

        /// <summary>
        /// Acts as a small state machine. While revive framing is active it stores the desired
        /// values and clears any settle. On the first frame after it ends, it starts a 0.55 s
        /// settle from the current smoothed offset and field of view, reaching the fresh desired
        /// values through SmoothStep, which gives a blend of 0.5 at half time.
        /// </summary>
        void UpdateReviveReturnFraming(ref Vector3 desiredOffset, ref float desiredFov)
        {
            if (ReviveFramingActive) { reviveWasActive = true; reviveReturnRemaining = 0f; reviveReturnStartOffset = desiredOffset; reviveReturnStartFov = desiredFov; return; }
            if (reviveWasActive) { reviveWasActive = false; reviveReturnRemaining = ReviveReturnDuration; reviveReturnStartOffset = compositionOffset; reviveReturnStartFov = adaptiveFov; ReviveReturnSettlesStarted++; }
            if (reviveReturnRemaining <= 0f) return;
            var progress = 1f - reviveReturnRemaining / ReviveReturnDuration;
            var blend = Mathf.SmoothStep(0f, 1f, progress);
            desiredOffset = Vector3.Lerp(reviveReturnStartOffset, desiredOffset, blend);
            desiredFov = Mathf.Lerp(reviveReturnStartFov, desiredFov, blend);
            reviveReturnRemaining = Mathf.Max(0f, reviveReturnRemaining - Time.unscaledDeltaTime);
            // Counted once, on the frame the remaining time reaches zero.
            if (reviveReturnRemaining <= 0f) ReviveReturnSettlesCompleted++;
        }

        /// <summary>
        /// Reads Target.position, so a Target must exist; both callers reach this only after
        /// checking it. Zeroing the velocity and marking the sample fresh makes the next velocity
        /// update measure from this pose.
        /// </summary>
        void CaptureBasePose()
        {
            basePosition = transform.position;
            baseRotation = transform.rotation;
            basePoseInitialized = true;
            previousTargetPosition = Target.position;
            smoothedTargetVelocity = Vector3.zero;
            targetSampleInitialized = true;
        }

        /// <summary>
        /// The first call only seeds the sample. After that, velocity is horizontal, dt is floored
        /// at 1 ms, and the speed is capped at 9 m/s before smoothing at rate 6.5, so a teleport
        /// adds at most 9 m/s of raw velocity.
        /// </summary>
        void UpdateTargetVelocity()
        {
            if (!targetSampleInitialized) { previousTargetPosition = Target.position; targetSampleInitialized = true; return; }
            var deltaTime = Mathf.Max(0.001f, Time.unscaledDeltaTime);
            var rawVelocity = (Target.position - previousTargetPosition) / deltaTime;
            rawVelocity.y = 0f;
            rawVelocity = Vector3.ClampMagnitude(rawVelocity, 9f);
            smoothedTargetVelocity = Vector3.Lerp(smoothedTargetVelocity, rawVelocity, 1f - Mathf.Exp(-deltaTime * 6.5f));
            previousTargetPosition = Target.position;
        }

        /// <summary>
        /// Picks one of three cases each frame: the player is downed, the player is approaching or
        /// performing a revive with a selection, or general crowd framing. Defaults are no offset
        /// and a field of view of 50, which are also returned when motion scale is zero, Target or
        /// the game is missing, or the game is choosing a hero, playing the intro or changing
        /// rooms. The flags are cleared first so they describe only this frame.
        /// </summary>
        void EvaluateCombatFraming(out Vector3 desiredOffset, out float desiredFov)
        {
            desiredOffset = Vector3.zero;
            desiredFov = 50f;
            DownedFramingActive = false; ReviveFramingActive = false; CombatCrowdFramingActive = false;
            var motionScale = AccessibilitySettings.MotionScale;
            if (motionScale <= 0f || Target == null) return;
            if (game == null) game = FindFirstObjectByType<AscentGame>();
            if (game == null || game.ChoosingHero || game.IsHeroIntroPlaying || game.IsRoomTransitioning) return;
            var player = game.Player;
            if (player != null && player.IsDowned)
            {
                // With no rescuer assigned the offset stays zero and the field of view is a flat
                // 52 that motion scale does not reduce.
                var rescuer = game.PlayerRescueAssignee;
                DownedFramingActive = true;
                if (rescuer != null)
                {
                    var toRescuer = rescuer.transform.position - Target.position; toRescuer.y = 0f;
                    // The offset points halfway toward the rescuer, capped at 2.6 m, and the field
                    // of view grows with rescuer distance between 2.2 and 8 m. Example on desktop:
                    // a rescuer 5.1 m away gives 0.5, so 52 + 0.5 × 6 = 55 at full motion scale; a
                    // lower motion scale pulls the result toward 50.
                    desiredOffset = Vector3.ClampMagnitude(toRescuer * 0.5f, 2.6f) * motionScale;
                    desiredFov = Mathf.Lerp(
                            52f,
                            Application.isMobilePlatform ? 57f : 58f,
                            Mathf.InverseLerp(2.2f, 8f, toRescuer.magnitude)) * motionScale
                        + 50f * (1f - motionScale);
                }
                else
                    desiredFov = 52f;
            }
            else if (player != null && (player.IsApproachingRevive || player.IsReviving) && player.TryGetReviveSelection(out var selection))
            {
                // The offset is 42% of the way toward the selection, capped at 1.15 m. The field
                // of view rises toward 53.5 on mobile or 52.5 elsewhere as the selection gets 1.2
                // to 4.2 m away.
                var toSelection = selection.Position - Target.position; toSelection.y = 0f;
                desiredOffset = Vector3.ClampMagnitude(toSelection * 0.42f, 1.15f) * motionScale;
                desiredFov = Mathf.Lerp(
                        50f,
                        Application.isMobilePlatform ? 53.5f : 52.5f,
                        Mathf.InverseLerp(1.2f, 4.2f, toSelection.magnitude)) * motionScale
                    + 50f * (1f - motionScale);
                ReviveFramingActive = true; ReviveFramingApplications++;
                MaximumReviveFramingOffset = Mathf.Max(MaximumReviveFramingOffset, desiredOffset.magnitude);
            }
            else
            {
                // The weighted center starts as the player position with weight 1. Every point
                // passed to Add is flattened to the player's height and ignored beyond 16 m.
                var center = new ReviveCrowdCenter { origin = Target.position, weightedCenter = Target.position, totalWeight = 1f, maximumSpread = 0f };
                var standingSurvivors = 0;
                // A standing companion weighs 0.46 and a downed one 0.24. Only standing companions
                // count toward the extra spread zoom.
                foreach (var companion in game.Companions)
                {
                    if (companion == null) continue;
                    Add(companion.transform.position, companion.IsDowned ? 0.24f : 0.46f, ref center);
                    if (!companion.IsDowned) standingSurvivors++;
                }
                // Remote players are added only when not owned locally and standing.
                foreach (var remoteSurvivor in CoopNetworkPlayer.ActivePlayers)
                    if (remoteSurvivor != null && !remoteSurvivor.IsOwner && !remoteSurvivor.IsDowned)
                        Add(remoteSurvivor.transform.position, ReviveReturnDuration, ref center);
                // The player's presentation target is added only while it is not dying and is
                // within 14 m.
                var minionTarget = player != null ? player.PresentationTarget : null;
                if (minionTarget != null && !minionTarget.IsDying)
                {
                    var distance = Vector3.Distance(center.origin, minionTarget.transform.position);
                    if (distance <= 14f) Add(minionTarget.transform.position, minionTarget.IsBoss ? 0.72f : player.Role?.Id == HeroRoleId.Nox ? 0.68f : ReviveReturnDuration, ref center);
                }
                EnemyAgent activeBoss = null;
                var bossDistance = 0f; var nearbyHostileCount = 0;
                var hostileCrowdCenter = Vector3.zero;
                // A single pass collects the last boss found within 18 m and the living non-boss
                // hostiles within 10.5 m. It also keeps the largest telegraph push from any
                // attacker within 11 m, which rises from 1.1 to 2.4 with telegraph progress.
                foreach (var enemy in game.Enemies)
                {
                    if (enemy == null) continue;
                    var distance = Vector3.Distance(center.origin, enemy.transform.position);
                    if (enemy.IsBoss && distance <= 18f) activeBoss = enemy;
                    if (!enemy.IsBoss && !enemy.IsDying && distance <= 10.5f)
                    {
                        nearbyHostileCount++;
                        hostileCrowdCenter += enemy.transform.position;
                    }
                    if (enemy.IsTelegraphingAttack && distance <= 11f) bossDistance = Mathf.Max(bossDistance, Mathf.Lerp(1.1f, 2.4f, enemy.AttackTelegraphProgress));
                }
                // Established nearby enemies establish a sustained combat silhouette
                // independent of whether any one enemy is currently swinging.
                if (nearbyHostileCount >= 3)
                {
                    // The mean of the crowd weighs 0.12 with 3 hostiles and 0.32 with 8 or more.
                    hostileCrowdCenter /= nearbyHostileCount;
                    Add(hostileCrowdCenter,
                        Mathf.Lerp(0.12f, 0.32f, Mathf.InverseLerp(3f, 8f, nearbyHostileCount)),
                        ref center);
                    CombatCrowdFramingActive = true;
                    CombatCrowdFramingSamples++;
                    MaximumNearbyHostilesFramed = Mathf.Max(MaximumNearbyHostilesFramed, nearbyHostileCount);
                }
                var telegraphDistance = 0f;
                // The boss pull grows with distance. At 5 m or closer the weight is 0, so the boss
                // only widens the spread; at 14 m or more the full weight applies, and the
                // field-of-view boost rises from 3.2 to 5.4 alongside it.
                if (activeBoss != null)
                {
                    var distance = Vector3.Distance(center.origin, activeBoss.transform.position);
                    var urgency = Mathf.InverseLerp(5f, 14f, distance);
                    Add(activeBoss.transform.position, Mathf.Lerp(0f, ReviveReturnDuration, urgency), ref center);
                    telegraphDistance = Mathf.Lerp(3.2f, 5.4f, urgency);
                }
                // Example: the player at the origin plus one standing companion 4 m to the side
                // gives (4 × 0.46) / 1.46, about 1.26 m, which becomes about 0.58 m after the 0.46
                // factor below.
                var localDesired = center.weightedCenter / center.totalWeight - center.origin;
                localDesired.y = 0f;
                // The movement lead grows from nothing at 0.45 m/s to 1.15 m along the direction
                // of travel at 6.5 m/s.
                var localBlend = Mathf.InverseLerp(0.45f, 6.5f, smoothedTargetVelocity.magnitude);
                var predictive = smoothedTargetVelocity.sqrMagnitude > 0.01f
                    ? smoothedTargetVelocity.normalized * localBlend * 1.15f
                    : Vector3.zero;
                // With no presentation target, the player's aim direction adds 0.48 times its
                // length.
                var runeHintInfluence = minionTarget == null && player != null
                    ? player.CameraAimDirection * 0.48f
                    : Vector3.zero;
                // The combined offset is capped at 2.75 m and then scaled by motion scale.
                desiredOffset = Vector3.ClampMagnitude(localDesired * 0.46f + predictive + runeHintInfluence, 2.75f) * motionScale;
                // Example: a 7 m spread gives (7 − 4) × 0.62 = 1.86. With two standing companions
                // it adds min(7 − 2.6, 2) × 0.55 = 1.1 more, and five nearby hostiles add (5 − 2)
                // × 0.72 = 2.16.
                var spreadZoom = Mathf.Clamp(center.maximumSpread - 4f, 0f, 5f) * 0.62f;
                if (standingSurvivors >= 2) spreadZoom += Mathf.Clamp(center.maximumSpread - 2.6f, 0f, 2f) * ReviveReturnDuration;
                var hostileDensityZoom = Mathf.Clamp(nearbyHostileCount - 2, 0, 5) * 0.72f;
                var maximumFov = Application.isMobilePlatform
                    ? 58f
                    : 60f;
                // Every boost scales with motion scale, and the sum is clamped between 50 and 58
                // on mobile or 60 elsewhere.
                desiredFov = Mathf.Clamp(
                    50f
                        + (spreadZoom + telegraphDistance + bossDistance + hostileDensityZoom)
                        * motionScale,
                    50f,
                    maximumFov);
                if (CombatCrowdFramingActive)
                    MaximumCombatCrowdFieldOfView = Mathf.Max(
                        MaximumCombatCrowdFieldOfView,
                        desiredFov);
            }
        }

        /// <summary>
        /// Accumulates a weighted sum of ground points around origin. weightedCenter divided by
        /// totalWeight is their mean, and maximumSpread is the farthest accepted point.
        /// </summary>
        struct ReviveCrowdCenter
        {
            public Vector3 origin;
            public Vector3 weightedCenter;
            public float totalWeight;
            public float maximumSpread;
        }

        /// <summary>
        /// Flattens the point to the origin's height, drops points more than 16 m away, and adds
        /// the weighted position. A weight of zero leaves the mean unchanged but can still raise
        /// maximumSpread.
        /// </summary>
        static void Add(Vector3 position, float weight, ref ReviveCrowdCenter crowd)
        {
            position.y = crowd.origin.y;
            var distance = Vector3.Distance(crowd.origin, position);
            if (distance > 16f) return;
            crowd.weightedCenter += position * weight;
            crowd.totalWeight += weight;
            crowd.maximumSpread = Mathf.Max(crowd.maximumSpread, distance);
        }
    }
}
