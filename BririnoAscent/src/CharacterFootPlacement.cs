/*
 * Keeps a humanoid character's feet grounded and its hands on a revive target by combining
 * horizontal nudges of the whole visual with Animator IK. Callers push state in through
 * SetPresentationState, SetReviveChannel, SetReviveApproach and the transition probe/cancel pair.
 * LateUpdate then picks a support foot, measures how far it drifted from its anchor and hands a
 * clamped offset to the owning visual. OnAnimatorIK raycasts each foot to the ground and reaches
 * the hands toward the revive contact point. Foot and root positions stored at the end of each
 * LateUpdate are the previous-frame baseline that the next frame's foot choice and transition
 * correction read. Initialize must run first to resolve bones and reset state, and the public
 * counters and maxima record how often and how far corrections were applied.
 */
using UnityEngine;

namespace Bririno.Ascent
{
    public sealed class CharacterFootPlacement : MonoBehaviour
    {
        /// <summary>
        /// Reused buffer for the ground raycast in ApplyFoot; RaycastNonAlloc fills at most 8 hits,
        /// so any further hits are not seen.
        /// </summary>
        private readonly RaycastHit[] hits = new RaycastHit[8];
        private Animator animator;
        private CharacterVisual visual;
        private Transform leftFoot;
        private Transform rightFoot;
        private Transform leftHand;
        private Transform rightHand;
        private Transform leftUpperArm;
        private Transform rightUpperArm;
        /// <summary>
        /// targetWeight is chosen in SetPresentationState. It scales the planted-attack offset
        /// directly, while currentWeight eases toward it in OnAnimatorIK to drive foot IK.
        /// </summary>
        private float targetWeight;
        private float currentWeight;
        private bool attackPlanted;
        private bool wasAttackPlanted;
        /// <summary>
        /// The foot treated as planted and its world position when chosen. The attack plant,
        /// locomotion lock, stop settle and revive approach all share this pair.
        /// </summary>
        private Transform supportFoot;
        private Vector3 supportAnchor;
        /// <summary>
        /// Previous-frame world foot and root positions. They are overwritten at the end of
        /// LateUpdate, so everything earlier in that frame compares against the last frame.
        /// </summary>
        private Vector3 lastLeftPosition;
        private Vector3 lastRightPosition;
        private Vector3 lastRootPosition;
        /// <summary>
        /// Previous-frame foot positions in root-local space, plus the root rotation, so a foot can
        /// be re-placed as if carried rigidly by the root.
        /// </summary>
        private Vector3 lastLeftRootLocal;
        private Vector3 lastRightRootLocal;
        private Quaternion lastRootRotation;
        private float locomotionAmount;
        private Vector3 lastLocomotionDirection = Vector3.forward;
        private float locomotionLockElapsed;
        private float settleRemaining;
        /// <summary>
        /// Frames left in the transition stabilization window. ProbeLocomotionTransition sets it to
        /// at least 3, and each LateUpdate consumes one.
        /// </summary>
        private int transitionProbeFrames;
        private Transform transitionSupportFoot;
        /// <summary>
        /// The last correction applied during a probe. After the window ends it is faded out over
        /// TransitionReleaseDuration seconds.
        /// </summary>
        private Vector3 transitionVisualOffset;
        private float transitionReleaseRemaining;
        private const float TransitionReleaseDuration = 0.14f;
        private bool actionActive;
        private bool wasLocomoting;
        private bool reviveChannelActive;
        private bool reviveIkWasApplied;
        private float reviveIkWeight;
        private Vector3 reviveContactTarget;
        private HeroRoleId reviveRole;
        private bool reviveApproachActive;
        private float reviveApproachPhase;

        public int DevelopmentTransitionFrames => transitionProbeFrames;
        public float DevelopmentTransitionReleaseRemaining => transitionReleaseRemaining;
        public float DevelopmentTransitionStoredOffset => transitionVisualOffset.magnitude;
        public float DevelopmentTransitionAppliedOffset { get; private set; }
        /// <summary>
        /// Every foot path returns early unless this holds: a humanoid animator and both feet
        /// resolved.
        /// </summary>
        public bool Ready => animator != null && animator.isHuman && leftFoot != null && rightFoot != null;
        public int Applications { get; private set; }
        public float MaximumCorrection { get; private set; }
        public int LocomotionLockApplications { get; private set; }
        public int LocomotionSettles { get; private set; }
        public int DirectionChangeReleases { get; private set; }
        public float MaximumLocomotionCorrection { get; private set; }
        public int LocomotionTransitionProbes { get; private set; }
        public float MaximumLocomotionTransitionFootDisplacement { get; private set; }
        public int LocomotionTransitionCorrections { get; private set; }
        public float MaximumLocomotionTransitionCorrection { get; private set; }
        public bool ReviveHandIkReady => animator != null && animator.isHuman && leftHand != null && rightHand != null;
        public int ReviveIkApplications { get; private set; }
        public int ReviveIkReleases { get; private set; }
        /// <summary>
        /// One bit per role that received revive hand IK, set as 1 &lt;&lt; (int)role.
        /// </summary>
        public int ReviveIkRoleMask { get; private set; }
        public float MaximumReviveIkReach { get; private set; }
        public float MaximumReviveIkTargetError { get; private set; }
        public int ReviveApproachFootLocks { get; private set; }

        /// <summary>
        /// Resolves feet and hands from the profile's sockets when present, otherwise from humanoid
        /// bones; upper arms come only from bones. All state and counters are then reset. Until
        /// this runs the animator is null, so Ready is false and LateUpdate and OnAnimatorIK do
        /// nothing.
        /// </summary>
        public void Initialize(CharacterVisual owner, CharacterModelProfile profile)
        {
            visual = owner;
            animator = GetComponent<Animator>();
            leftFoot = profile != null && profile.LeftFootSocket != null
                ? profile.LeftFootSocket
                : animator != null && animator.isHuman ? animator.GetBoneTransform(HumanBodyBones.LeftFoot) : null;
            rightFoot = profile != null && profile.RightFootSocket != null
                ? profile.RightFootSocket
                : animator != null && animator.isHuman ? animator.GetBoneTransform(HumanBodyBones.RightFoot) : null;
            leftHand = profile != null && profile.LeftHandSocket != null
                ? profile.LeftHandSocket
                : animator != null && animator.isHuman ? animator.GetBoneTransform(HumanBodyBones.LeftHand) : null;
            rightHand = profile != null && profile.RightHandSocket != null
                ? profile.RightHandSocket
                : animator != null && animator.isHuman ? animator.GetBoneTransform(HumanBodyBones.RightHand) : null;
            leftUpperArm = animator != null && animator.isHuman ? animator.GetBoneTransform(HumanBodyBones.LeftUpperArm) : null;
            rightUpperArm = animator != null && animator.isHuman ? animator.GetBoneTransform(HumanBodyBones.RightUpperArm) : null;
            targetWeight = 0f;
            currentWeight = 0f;
            Applications = 0;
            MaximumCorrection = 0f;
            LocomotionLockApplications = 0;
            LocomotionSettles = 0;
            DirectionChangeReleases = 0;
            MaximumLocomotionCorrection = 0f;
            LocomotionTransitionProbes = 0;
            MaximumLocomotionTransitionFootDisplacement = 0f;
            LocomotionTransitionCorrections = 0;
            MaximumLocomotionTransitionCorrection = 0f;
            transitionProbeFrames = 0;
            transitionReleaseRemaining = 0f;
            transitionVisualOffset = Vector3.zero;
            attackPlanted = false;
            wasAttackPlanted = false;
            supportFoot = null;
            locomotionAmount = 0f;
            locomotionLockElapsed = 0f;
            settleRemaining = 0f;
            actionActive = false;
            wasLocomoting = false;
            lastLocomotionDirection = Vector3.forward;
            reviveChannelActive = false;
            reviveIkWasApplied = false;
            reviveIkWeight = 0f;
            ReviveIkApplications = 0;
            ReviveIkReleases = 0;
            ReviveIkRoleMask = 0;
            MaximumReviveIkReach = 0f;
            MaximumReviveIkTargetError = 0f;
            reviveApproachActive = false;
            reviveApproachPhase = 0f;
            ReviveApproachFootLocks = 0;
            // Seeding the baselines with current positions keeps the first PlantCandidate speed
            // and the first transition delta from measuring a jump from the origin.
            lastLeftPosition = leftFoot != null ? leftFoot.position : transform.position;
            lastRightPosition = rightFoot != null ? rightFoot.position : transform.position;
            lastRootPosition = visual != null ? visual.transform.position : transform.position;
            DevelopmentTransitionAppliedOffset = 0f;
            // Runs after the foot baselines are set, so the root-local copies match them.
            RecordRootFrame();
        }

        public void ProbeLocomotionTransition()
        {
            if (!Ready) return;
            // Max keeps a repeated probe from shortening a window still in progress. Clearing the
            // offset and release drops any fade left over from an earlier probe.
            transitionProbeFrames = Mathf.Max(transitionProbeFrames, 3);
            transitionSupportFoot = PlantCandidate();
            transitionVisualOffset = Vector3.zero;
            transitionReleaseRemaining = 0f;
            LocomotionTransitionProbes++;
        }

        public void CancelLocomotionTransition()
        {
            // Only acts while probe frames remain, so calling it again after the window has ended
            // cannot restart a fade. A stored offset above 0.5 mm (0.00000025 squared) starts the
            // release; a smaller one is simply dropped.
            if (transitionProbeFrames <= 0) return;
            transitionProbeFrames = 0;
            transitionReleaseRemaining = transitionVisualOffset.sqrMagnitude > 0.00000025f
                ? TransitionReleaseDuration
                : 0f;
        }

        public void SetPresentationState(
            float movement,
            Vector3 localDirection,
            bool attackPlanted,
            bool actionActive,
            bool downed)
        {
            // Being downed masks planting, movement and action all at once.
            this.attackPlanted = attackPlanted && !downed;
            locomotionAmount = downed ? 0f : movement;
            this.actionActive = actionActive && !downed;
            // Direction is compared on the ground plane only; 0.01 squared means a direction
            // shorter than 0.1 is ignored.
            localDirection.y = 0f;
            if (locomotionAmount > 0.16f && localDirection.sqrMagnitude > 0.01f)
            {
                localDirection.Normalize();
                var worldDirection = visual != null ? visual.transform.TransformDirection(localDirection) : localDirection;
                // A dot below -0.34 is a turn of about 110 degrees or more between updates. The
                // held foot and settle are then released, so the lock does not pull the body back
                // along the old heading.
                if (wasLocomoting && Vector3.Dot(lastLocomotionDirection, worldDirection) < -0.34f)
                {
                    supportFoot = null;
                    locomotionLockElapsed = 0f;
                    settleRemaining = 0f;
                    DirectionChangeReleases++;
                }
                lastLocomotionDirection = worldDirection;
            }
            // Foot IK weights: 0 when not ready or downed, 0.98 (Lumi) or 0.92 for a planted
            // attack, 0.28 during an action, 0.62 when nearly still (movement under 0.08), and
            // 0.16 while moving.
            if (!Ready || downed)
            {
                targetWeight = 0f;
            }
            else if (attackPlanted)
            {
                targetWeight = visual != null && visual.RoleId == HeroRoleId.Lumi ? 0.98f : 0.92f;
            }
            else if (actionActive)
            {
                targetWeight = 0.28f;
            }
            else
            {
                targetWeight = movement < 0.08f ? 0.62f : 0.16f;
            }
        }

        public void SetReviveChannel(bool active, Vector3 contactTarget, HeroRoleId role)
        {
            // The contact target and role are stored even when inactive, so the hands fade out
            // using the last role's splits.
            reviveChannelActive = active && ReviveHandIkReady;
            reviveContactTarget = contactTarget;
            reviveRole = role;
        }

        public void SetReviveApproach(bool active, float phase, HeroRoleId role)
        {
            // True only on the call where the phase reaches 0.62 from below, or on a call that
            // starts the approach at 0.62 or above. For example, phases 0.5 then 0.7 lock on the
            // second call, while 0.7 then 0.8 do not lock again. The comparison reads the previous
            // stored phase.
            var lockFeet = active && phase >= 0.62f && (!reviveApproachActive || reviveApproachPhase < 0.62f);
            reviveApproachActive = active;
            reviveApproachPhase = Mathf.Clamp01(phase);
            reviveRole = role;
            // Approach state and role are stored before this return, so they stay current even
            // when no lock happens.
            if (!Ready || !lockFeet) return;
            supportFoot = LowerFoot();
            supportAnchor = supportFoot.position;
            locomotionLockElapsed = 0f;
            ReviveApproachFootLocks++;
        }

        /// <summary>
        /// Runs after animation has posed the bones. The order is: anchor the planted attack,
        /// correct toward it, then apply the locomotion lock only when not planted, then transition
        /// stabilization, and last the baselines.
        /// </summary>
        private void LateUpdate()
        {
            if (!Ready) return;
            // The rising edge of a planted attack picks the lower foot (the left one on a tie) and
            // freezes its position as the anchor.
            if (attackPlanted && !wasAttackPlanted)
            {
                supportFoot = leftFoot.position.y <= rightFoot.position.y ? leftFoot : rightFoot;
                supportAnchor = supportFoot.position;
            }
            if (attackPlanted && supportFoot != null && visual != null)
            {
                var offset = supportAnchor - supportFoot.position;
                offset.y = 0f;
                // Horizontal only, capped at 8.5 cm, then scaled by targetWeight. For example, a
                // 0.2 m drift becomes 0.085 × 0.92 = 0.078 m.
                offset = Vector3.ClampMagnitude(offset, 0.085f);
                // Counts every planted frame, even when the offset is under the 0.5 mm threshold;
                // ApplyFoot also adds to this counter.
                Applications++;
                if (offset.sqrMagnitude > 0.00000025f)
                {
                    visual.ApplyFootPlacementOffset(offset * targetWeight);
                    MaximumCorrection = Mathf.Max(MaximumCorrection, offset.magnitude);
                }
            }
            wasAttackPlanted = attackPlanted;
            if (!attackPlanted)
            {
                UpdateLocomotionFootLock();
            }
            // Must run before the baselines below are overwritten, because it reads last frame's
            // foot and root positions.
            UpdateLocomotionTransitionStabilization();
            lastLeftPosition = leftFoot.position;
            lastRightPosition = rightFoot.position;
            RecordRootFrame();
            lastRootPosition = visual != null ? visual.transform.position : transform.position;
        }

        /// <summary>
        /// Stores the foot positions in the current root's local space. Next frame, TransformPoint
        /// gives where each foot would be if the root's move and turn had carried it rigidly.
        /// </summary>
        private void RecordRootFrame()
        {
            if (visual == null) return;
            lastLeftRootLocal = visual.transform.InverseTransformPoint(lastLeftPosition);
            lastRightRootLocal = visual.transform.InverseTransformPoint(lastRightPosition);
            lastRootRotation = visual.transform.rotation;
        }

        /// <summary>
        /// While probe frames remain, finds where the support foot would be had it moved only with
        /// the root's horizontal translation, and shifts the visual by the difference, capped at
        /// 0.38 m. For example, a foot at x=1.00, a root step of +0.10 and a foot now at 1.25 give
        /// a rigid spot of 1.10 and an offset of -0.15. Afterwards it fades the stored offset out.
        /// </summary>
        private void UpdateLocomotionTransitionStabilization()
        {
            // Reset every frame, so it reads 0 whenever nothing was applied.
            DevelopmentTransitionAppliedOffset = 0f;
            if (visual == null) return;

            Vector3 offset;
            if (transitionProbeFrames > 0)
            {
                var startSupport = transitionSupportFoot == leftFoot ? lastLeftPosition : lastRightPosition;
                var rootDelta = visual.transform.position - lastRootPosition;
                rootDelta.y = 0f;
                var rigidFoot = startSupport + rootDelta;
                offset = rigidFoot - transitionSupportFoot.position;
                offset.y = 0f;
                var rawMagnitude = offset.magnitude;
                var liveStartLocal = transitionSupportFoot == leftFoot ? lastLeftRootLocal : lastRightRootLocal;
                var liveStartWorld = visual.transform.TransformPoint(liveStartLocal);
                // These two extents feed only the diagnostic log. The first is the foot shift
                // caused by the root's turn alone; the second is the shift the animated pose added
                // on top of it.
                var rigidExtent = Vector3.ProjectOnPlane(liveStartWorld - startSupport, Vector3.up);
                var poseExtent = Vector3.ProjectOnPlane(transitionSupportFoot.position - liveStartWorld, Vector3.up);
                offset = Vector3.ClampMagnitude(offset, 0.38f);
                // The clamped offset is recorded before the threshold test, so a tiny final
                // correction clears the stored offset instead of leaving an older one to be faded.
                RecordTransitionCorrection(offset);
                if (offset.sqrMagnitude > 0.00000025f)
                {
                    visual.ApplyFootPlacementOffset(offset);
                    DevelopmentTransitionAppliedOffset = offset.magnitude;
                    LocomotionTransitionCorrections++;
                    MaximumLocomotionTransitionCorrection = Mathf.Max(
                        MaximumLocomotionTransitionCorrection,
                        offset.magnitude);
                }
                // How far the support foot moved horizontally since last frame, before any
                // correction.
                var residual = transitionSupportFoot.position - startSupport;
                residual.y = 0f;
                MaximumLocomotionTransitionFootDisplacement = Mathf.Max(
                    MaximumLocomotionTransitionFootDisplacement,
                    residual.magnitude);
                // The per-frame sample log is written only when this command-line flag is present.
                // With a three-frame window the logged frame runs 1, 2, 3.
                if (System.Array.IndexOf(
                        System.Environment.GetCommandLineArgs(),
                        "-ascentLocomotionTransitionSmoke") >= 0)
                {
                    Debug.Log(string.Format(
                        "[FootTransitionSample] role={0} transition={1} frame={2} dt={3:F4} raw={4:F4} rigid={5:F4} pose={6:F4} rootStep={7:F4} rootTurn={8:F2} correction={9:F4} residual={10:F4} foot={11} root={12:F3} state={13}",
                        visual.RoleId,
                        LocomotionTransitionProbes,
                        4 - transitionProbeFrames,
                        Time.deltaTime,
                        rawMagnitude,
                        rigidExtent.magnitude,
                        poseExtent.magnitude,
                        Vector3.Distance(lastRootPosition, visual.transform.position),
                        Quaternion.Angle(lastRootRotation, visual.transform.rotation),
                        offset.magnitude,
                        residual.magnitude,
                        transitionSupportFoot.name,
                        visual.transform.position,
                        visual.DevelopmentAnimationStateDiagnostic));
                    // A screenshot is taken only on the second probe of the session, only with a
                    // second flag, and only when a real graphics device exists (headless runs
                    // report Null).
                    if (LocomotionTransitionProbes == 2
                        && System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-ascentLocomotionCapture") >= 0
                        && SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
                    {
                        string capturesDirectory = System.IO.Path.Combine(DevelopmentStorageScope.PersistentPath, "LocomotionCaptures");
                        System.IO.Directory.CreateDirectory(capturesDirectory);
                        string capturePath = System.IO.Path.Combine(capturesDirectory, string.Format(
                            "{0}-pivot-{1}.png",
                            visual.RoleId,
                            4 - transitionProbeFrames));
                        ScreenCapture.CaptureScreenshot(capturePath);
                        Debug.Log("[LocomotionCapture] path=" + capturePath);
                    }
                }
                transitionProbeFrames--;
                // Consuming the last frame starts the fade of the offset recorded on that frame.
                if (transitionProbeFrames == 0) transitionReleaseRemaining = TransitionReleaseDuration;
                return;
            }

            // Outside a probe, nothing happens unless a fade is running and the stored offset
            // exceeds 0.5 mm.
            if (transitionReleaseRemaining <= 0f || transitionVisualOffset.sqrMagnitude <= 0.00000025f) return;
            var release = StepTransitionRelease(Time.deltaTime);
            visual.ApplyFootPlacementOffset(release);
            DevelopmentTransitionAppliedOffset = release.magnitude;
        }

        private void RecordTransitionCorrection(Vector3 correction)
        {
            transitionVisualOffset = correction.sqrMagnitude > 0.00000025f
                ? correction
                : Vector3.zero;
        }

        /// <summary>
        /// Counts the remaining time down (never below zero) and scales the stored offset by
        /// SmoothStep of the remaining fraction. At 60 fps the first step leaves 0.1233 s, a
        /// fraction of 0.881 and a blend of 0.961, so 0.38 m becomes 0.365 m. A zero deltaTime
        /// returns the same value again, and reaching zero clears the offset so later steps return
        /// nothing.
        /// </summary>
        private Vector3 StepTransitionRelease(float deltaTime)
        {
            transitionReleaseRemaining = Mathf.Max(0f, transitionReleaseRemaining - deltaTime);
            float blend = Mathf.SmoothStep(0f, 1f, transitionReleaseRemaining / TransitionReleaseDuration);
            var applied = transitionVisualOffset * blend;
            if (transitionReleaseRemaining <= 0f) transitionVisualOffset = Vector3.zero;
            return applied;
        }

        /// <summary>
        /// Self-check that saves the transition state, runs three scenarios through check, and
        /// restores the state in finally even if check throws.
        /// </summary>
        public void DevelopmentCheckTransitionRelease(System.Action<bool, string> check)
        {
            int oldProbeFrames = transitionProbeFrames;
            float oldRemaining = transitionReleaseRemaining;
            Vector3 oldOffset = transitionVisualOffset;
            try
            {
                foreach (int rate in new[] { 30, 60, 120 })
                {
                    transitionProbeFrames = 1;
                    transitionVisualOffset = Vector3.right * 0.38f;
                    transitionReleaseRemaining = 0f;
                    CancelLocomotionTransition();
                    float previousMagnitude = 0.38f;
                    bool monotonic = true;
                    // Enough steps to pass the full duration: 6 at 30 fps, 10 at 60, 18 at 120,
                    // each covering more than 0.14 s.
                    int steps = Mathf.CeilToInt(TransitionReleaseDuration * rate) + 1;
                    for (int i = 0; i < steps; i++)
                    {
                        // Probe frames are already zero here, so this cancel must be a no-op. The
                        // check fails if it restarts the fade or makes the magnitude grow.
                        CancelLocomotionTransition();
                        float magnitude = StepTransitionRelease(1f / rate).magnitude;
                        monotonic &= magnitude <= previousMagnitude + 0.000001f;
                        previousMagnitude = magnitude;
                    }
                    check(
                        monotonic && transitionReleaseRemaining <= 0f && transitionVisualOffset == Vector3.zero,
                        $"foot transition release expires despite repeated interruptions at {rate}fps");
                }

                transitionProbeFrames = 1;
                transitionVisualOffset = Vector3.right * 0.38f;
                transitionReleaseRemaining = 0f;
                CancelLocomotionTransition();
                // A 0.07 s step and then a zero-time step after cancelling must return the same
                // half-faded offset.
                var frozen = StepTransitionRelease(0.07f);
                CancelLocomotionTransition();
                check(
                    Vector3.Distance(frozen, StepTransitionRelease(0f)) < 0.000001f,
                    "foot transition cancellation while paused does not restore the original offset");

                transitionVisualOffset = Vector3.right * 0.38f;
                RecordTransitionCorrection(Vector3.zero);
                check(transitionVisualOffset == Vector3.zero,
                    "zero final foot correction cannot replay an older release offset");
            }
            finally
            {
                transitionProbeFrames = oldProbeFrames;
                transitionReleaseRemaining = oldRemaining;
                transitionVisualOffset = oldOffset;
            }
        }

        /// <summary>
        /// While moving, holds one support foot and nudges the visual so it stays over its anchor.
        /// It switches feet when the candidate changes after 0.24 s, and forces the other foot at
        /// 0.5 s. On stopping it settles on the lower foot for 0.2 s (0.26 s for Bram). An active
        /// action clears all of it.
        /// </summary>
        private void UpdateLocomotionFootLock()
        {
            if (actionActive)
            {
                settleRemaining = 0f;
                supportFoot = null;
                locomotionLockElapsed = 0f;
                wasLocomoting = false;
                return;
            }
            bool locomoting = locomotionAmount > 0.16f && !actionActive;
            // The falling edge of movement: the lower foot becomes the settle anchor.
            if (!locomoting && wasLocomoting)
            {
                supportFoot = LowerFoot();
                supportAnchor = supportFoot.position;
                settleRemaining = visual != null && visual.RoleId == HeroRoleId.Bram ? 0.26f : 0.2f;
                LocomotionSettles++;
            }
            if (locomoting)
            {
                locomotionLockElapsed += Time.deltaTime;
                var candidate = PlantCandidate();
                // Re-pick on the first moving frame, when nothing is held, or when the other foot
                // becomes the candidate after at least 0.24 s on one foot.
                bool peakSwitch = !wasLocomoting || supportFoot == null ||
                    (candidate != supportFoot && locomotionLockElapsed >= 0.24f);
                bool safetySwitch = locomotionLockElapsed >= 0.5f;
                if (peakSwitch || safetySwitch)
                {
                    // The safety switch alternates away from the held foot rather than trusting
                    // the candidate. For example, left held for 0.5 s becomes right.
                    supportFoot = safetySwitch && supportFoot != null
                        ? supportFoot == leftFoot ? rightFoot : leftFoot
                        : candidate;
                    supportAnchor = supportFoot.position;
                    locomotionLockElapsed = 0f;
                }
                // During a revive approach, the lock weight moves from the role weight toward 0.82
                // (Bram) or 0.70 as the phase grows, with a tighter 4.5 cm cap. For example, Lumi
                // at phase 0.5 gets lerp(0.36, 0.70, 0.5) = 0.53.
                var roleWeight = reviveApproachActive
                    ? Mathf.Lerp(RoleLockWeight(), reviveRole == HeroRoleId.Bram ? 0.82f : 0.70f, reviveApproachPhase)
                    : RoleLockWeight();
                ApplyHorizontalLock(roleWeight, reviveApproachActive ? 0.045f : 0.062f);
            }
            else if (settleRemaining > 0f && !actionActive)
            {
                settleRemaining -= Time.deltaTime;
                // Full 0.72 weight until the last 0.08 s, then a linear fade; 0.04 s left gives
                // 0.36. A negative remainder gives 0, and ApplyHorizontalLock then does nothing.
                ApplyHorizontalLock(0.72f * Mathf.Clamp01(settleRemaining / 0.08f), 0.055f);
            }
            else if (!attackPlanted)
            {
                // Idle with no settle left, so the next movement picks a fresh foot.
                supportFoot = null;
            }
            wasLocomoting = locomoting;
        }

        /// <summary>
        /// On equal heights the left foot wins.
        /// </summary>
        private Transform LowerFoot() => leftFoot.position.y <= rightFoot.position.y ? leftFoot : rightFoot;

        /// <summary>
        /// If the feet differ in height by more than 1.8 cm, the lower one is chosen. Otherwise it
        /// is the one that moved less since last frame, compared by squared speed. The 1 ms floor
        /// on dt avoids dividing by zero on paused frames.
        /// </summary>
        private Transform PlantCandidate()
        {
            float dt = Mathf.Max(0.001f, Time.deltaTime);
            var leftSpeed = (leftFoot.position - lastLeftPosition).sqrMagnitude / (dt * dt);
            var rightSpeed = (rightFoot.position - lastRightPosition).sqrMagnitude / (dt * dt);
            if (Mathf.Abs(leftFoot.position.y - rightFoot.position.y) > 0.018f) return LowerFoot();
            return leftSpeed <= rightSpeed ? leftFoot : rightFoot;
        }

        /// <summary>
        /// Lock strength per role: Lumi 0.36, Bram 0.54, others 0.44, and 0.42 with no visual.
        /// </summary>
        private float RoleLockWeight()
        {
            if (visual == null) return 0.42f;
            return visual.RoleId == HeroRoleId.Lumi
                ? 0.36f
                : visual.RoleId == HeroRoleId.Bram ? 0.54f : 0.44f;
        }

        /// <summary>
        /// Pulls the visual horizontally toward the anchor, by the drift capped at the maximum and
        /// then scaled by weight. For example, a 0.1 m drift with a 0.062 cap and weight 0.44 moves
        /// it 0.027 m. Drift under 0.5 mm is skipped and not counted.
        /// </summary>
        private void ApplyHorizontalLock(float weight, float maximum)
        {
            if (supportFoot == null || visual == null || weight <= 0f) return;
            var offset = supportAnchor - supportFoot.position;
            offset.y = 0f;
            offset = Vector3.ClampMagnitude(offset, maximum);
            if (offset.sqrMagnitude <= 0.00000025f) return;
            visual.ApplyFootPlacementOffset(offset * weight);
            LocomotionLockApplications++;
            MaximumLocomotionCorrection = Mathf.Max(MaximumLocomotionCorrection, offset.magnitude);
        }

        private void OnAnimatorIK(int layerIndex)
        {
            if (!Ready || layerIndex != 0) return;
            // Eases at 9 per second, so going from 0 to 0.62 takes about 0.07 s.
            currentWeight = Mathf.MoveTowards(currentWeight, targetWeight, Time.deltaTime * 9f);
            ApplyFoot(AvatarIKGoal.LeftFoot, leftFoot, currentWeight);
            ApplyFoot(AvatarIKGoal.RightFoot, rightFoot, currentWeight);
            ApplyReviveHands();
        }

        /// <summary>
        /// Revive hand weight rises at 8 per second and falls at 11 per second. Each hand gets a
        /// per-role share; Lumi uses both hands evenly, the others favour the right. Every IK pass
        /// above 0.02 counts as an application, and one release is counted when the weight drops
        /// below that.
        /// </summary>
        private void ApplyReviveHands()
        {
            var previousWeight = reviveIkWeight;
            reviveIkWeight = Mathf.MoveTowards(reviveIkWeight, reviveChannelActive ? 1f : 0f, Time.deltaTime * (reviveChannelActive ? 8f : 11f));
            var leftSupport = reviveRole == HeroRoleId.Lumi ? 0.82f : reviveRole == HeroRoleId.Bram ? 0.38f : 0.18f;
            var rightSupport = reviveRole == HeroRoleId.Lumi ? 0.82f : reviveRole == HeroRoleId.Bram ? 0.96f : 0.88f;
            ApplyReviveHand(AvatarIKGoal.LeftHand, leftHand, leftUpperArm, -1f, reviveIkWeight * leftSupport);
            ApplyReviveHand(AvatarIKGoal.RightHand, rightHand, rightUpperArm, 1f, reviveIkWeight * rightSupport);
            if (reviveIkWeight > 0.02f)
            {
                reviveIkWasApplied = true;
                ReviveIkApplications++;
                ReviveIkRoleMask |= 1 << (int)reviveRole;
            }
            else if (reviveIkWasApplied && previousWeight > 0.02f)
            {
                reviveIkWasApplied = false;
                ReviveIkReleases++;
            }
        }

        private void ApplyReviveHand(AvatarIKGoal goal, Transform hand, Transform upperArm, float side, float weight)
        {
            // Weights are set before the early return, so a zero weight still releases any earlier
            // hand IK.
            animator.SetIKPositionWeight(goal, weight);
            animator.SetIKRotationWeight(goal, weight * 0.72f);
            if (weight <= 0.001f || hand == null) return;
            // Each hand is offset sideways across the line from the body to the target, left for
            // -1 and right for +1. This makes the two hands land apart, 11 cm for Lumi and 7.5 cm
            // for the other roles.
            var across = Vector3.Cross(Vector3.up, reviveContactTarget - transform.position).normalized * side *
                (reviveRole == HeroRoleId.Lumi ? 0.11f : 0.075f);
            var target = reviveContactTarget + across;
            // Without an upper arm bone, reach is measured from the hand itself.
            var root = upperArm != null ? upperArm.position : hand.position;
            var offset = target - root;
            var reachLimit = reviveRole == HeroRoleId.Bram ? 0.82f : 0.76f;
            // Bounds the target to arm reach from the shoulder (0.82 m for Bram, 0.76 m
            // otherwise). For example, a target 1.0 m away lands at 0.76 m, recording an error of
            // 0.24 m.
            var bounded = root + Vector3.ClampMagnitude(offset, reachLimit);
            MaximumReviveIkReach = Mathf.Max(MaximumReviveIkReach, Vector3.Distance(root, bounded));
            MaximumReviveIkTargetError = Mathf.Max(MaximumReviveIkTargetError, Vector3.Distance(bounded, target));
            animator.SetIKPosition(goal, bounded);
            var hold = reviveContactTarget - hand.position;
            // When the hand is within about 3 cm of the contact point, the body's forward
            // direction is used as the aim.
            if (hold.sqrMagnitude < 0.001f) hold = transform.forward;
            // The hand faces the contact point, pitched 90 degrees and rolled 12 degrees outward
            // per side.
            animator.SetIKRotation(goal, Quaternion.LookRotation(hold.normalized, Vector3.up) * Quaternion.Euler(90f, 0f, side * 12f));
        }

        /// <summary>
        /// Casts from 38 cm above the foot down 0.92 m, so it reaches 0.54 m below the foot. It
        /// takes the highest hit that is not on this character's own colliders, and falls back to
        /// the visual's ground VFX point. Only the foot height changes; the rotation tilts it to
        /// the surface normal.
        /// </summary>
        private void ApplyFoot(AvatarIKGoal goal, Transform foot, float weight)
        {
            animator.SetIKPositionWeight(goal, weight);
            animator.SetIKRotationWeight(goal, weight * 0.72f);
            if (weight <= 0.001f || foot == null) return;
            var from = foot.position + Vector3.up * 0.38f;
            var count = Physics.RaycastNonAlloc(from, Vector3.down, hits, 0.92f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            bool found = false;
            float surface = float.NegativeInfinity;
            var contact = foot.position;
            var normal = Vector3.up;
            for (int i = 0; i < count; i++)
            {
                var hit = hits[i];
                if (hit.collider == null) continue;
                if (visual != null && (hit.collider.transform == visual.transform || hit.collider.transform.IsChildOf(visual.transform))) continue;
                if (hit.point.y <= surface) continue;
                surface = hit.point.y;
                contact = hit.point;
                normal = hit.normal;
                found = true;
            }
            if (!found && visual != null)
            {
                contact = visual.GroundVfxPosition;
                normal = Vector3.up;
                found = true;
            }
            if (!found) return;
            // Aims 2.5 cm above the surface, capped at ±12 cm. A surface at 0.10 with the foot at
            // 0.05 gives +0.075; a surface at 0.30 gives +0.275, capped to +0.12.
            var correction = Mathf.Clamp(contact.y + 0.025f - foot.position.y, -0.12f, 0.12f);
            var target = new Vector3(foot.position.x, foot.position.y + correction, foot.position.z);
            var amount = Mathf.Abs(target.y - foot.position.y);
            MaximumCorrection = Mathf.Max(MaximumCorrection, amount);
            Applications++;
            animator.SetIKPosition(goal, target);
            animator.SetIKRotation(goal, Quaternion.FromToRotation(Vector3.up, normal) * foot.rotation);
        }
    }
}
