/*
 * Drives a review character from keyboard, mouse and gamepad input. Update reads a camera-relative
 * move vector, starts dashes, rolls and attacks on fresh button presses, and advances their
 * timers. It then passes the frame's step through the static sweep helpers, which shorten it or
 * slide it against two supplied collider sets before the position and the camera offset are
 * written. LateUpdate corrects foot clearance and, during rolls, lifts the pelvis so the baked
 * mesh stays above the floor. Start checks the animator and scene setup; any exception there or in
 * LateUpdate goes through Fail, which records Failure and disables the component.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Bririno.Ascent
{
    // Input-driven, review-only locomotion harness: no save, wallet, field or battle
    // state.
    public sealed class BramReviewMovement : MonoBehaviour
    {
        /// <summary>
        /// WalkSpeed applies while the walk action is held and RunSpeed otherwise; RunSpeed also
        /// caps animationSpeed and is the MoveSpeed restored when a plain dash ends.
        /// </summary>
        public float WalkSpeed = 1.035005f;
        public float RunSpeed = 4.85725f;
        /// <summary>
        /// AttackImpactTime is the unshielded marker; CrossesAttackImpact always uses it, while
        /// Update picks CurrentImpactTime so the shield timing can apply.
        /// </summary>
        public const float AttackDuration = 1f;
        public const float AttackCooldown = 1.2f;
        public const float AttackImpactTime = .33333334f;
        /// <summary>
        /// RollProgress spreads the 2.38 m of RollDistance over the RollPrepare to RollTravelEnd
        /// window; the last ~0.47 s of RollDuration is recovery with no travel.
        /// </summary>
        public const float RollDuration = 1.4666667f, RollPrepare = .1f, RollTravelEnd = 1f, RollDistance = 238f / 100f;
        /// <summary>
        /// A plain dash (RollReview off) covers 8.5 × 0.28 = 2.38 m, the same as a roll; rolls use
        /// a 2 s cooldown set in Update instead of DashCooldown.
        /// </summary>
        public const float DashSpeed = 8.5f;
        public const float DashDuration = .28f;
        public const float DashCooldown = 1f;
        public UnityEngine.Animator Actor;
        public Camera ReviewCamera;
        /// <summary>
        /// Start enforces the combinations: ShieldRollReview needs ShieldReview and RollReview, and
        /// AttackReview needs RollReview.
        /// </summary>
        public bool RollReview;
        public bool AttackReview;
        public bool ShieldReview;
        public bool ShieldRollReview;
        // Review-only body radius (m) for shield-holding walk/run; zero keeps the
        // default walk radius.
        public float ShieldWalkClearanceRadius;
        /// <summary>
        /// Only colliders listed here count in the sweeps; walking slides along them, while dashes,
        /// rolls and attack envelopes only shorten travel.
        /// </summary>
        public Collider[] ReviewObstacles = Array.Empty<Collider>();
        public float EnvironmentWalkRadius => ShieldWalkClearanceRadius > 0f
            ? ShieldWalkClearanceRadius : BramReviewObstacleSweep.WalkRadius;
        /// <summary>
        /// Body obstacles are always handled with Constrain, so touching one stops the step instead
        /// of sliding.
        /// </summary>
        public Collider[] ReviewBodyObstacles = Array.Empty<Collider>();
        /// <summary>
        /// The attack check uses a wider capsule against walls than against bodies; either overlap
        /// rejects the attack.
        /// </summary>
        public bool AttackWallSpaceBlocked => BramReviewObstacleSweep.Overlaps(transform.position, 1.265f, ReviewObstacles);
        public bool AttackBodySpaceBlocked => BramReviewObstacleSweep.Overlaps(
            transform.position, .4075f, ReviewBodyObstacles);
        public bool AttackSpaceBlocked => AttackWallSpaceBlocked || AttackBodySpaceBlocked;
        /// <summary>
        /// With ShieldReview the attack becomes a 1.2 s swing, a 1.5 s cooldown and an impact at
        /// 0.45 s, instead of 1 s, 1.2 s and about 0.333 s.
        /// </summary>
        public float CurrentAttackDuration => ShieldReview ? 1.2f : AttackDuration;
        public float CurrentAttackCooldown => ShieldReview ? 1.5f : AttackCooldown;
        public float CurrentImpactTime => ShieldReview ? .45f : AttackImpactTime;
        /// <summary>
        /// Raised once per attack and passes AttackStarts, so a listener can match the impact to
        /// the attack that produced it.
        /// </summary>
        public event Action<int> AttackImpact;
        public int ImpactSequence { get; private set; }
        public static bool CrossesAttackImpact(float before, float after) => CrossesImpact(before, after, AttackImpactTime);
        /// <summary>
        /// Edge-triggered: with marker 0.3333, a frame going from 0.30 to 0.35 returns true and the
        /// next frame, 0.35 to 0.40, returns false, so each marker fires once.
        /// </summary>
        public static bool CrossesImpact(float before, float after, float marker) =>
            before < marker && after >= marker;
        public bool IsAttacking => attackRemaining > 0f;
        public int AttackStarts { get; private set; }
        public float AttackCooldownRemaining { get; private set; }
        /// <summary>
        /// Elapsed seconds of the current attack, counted up from the remaining timer.
        /// </summary>
        public float AttackTime => IsAttacking ? CurrentAttackDuration - attackRemaining : 0f;
        public bool AttackStartObstructed { get; private set; }
        public Vector3 AttackDirection { get; private set; }
        /// <summary>
        /// Stays true after the timer ends while the animator is still in, or blending into,
        /// ReviewAttack. That keeps the wide-radius constraint and blocks dash starts until the
        /// blend leaves the state.
        /// </summary>
        public bool UsesAttackEnvelope
        {
            get
            {
                if (!AttackReview || Actor == null) return false;
                return IsAttacking || Actor.GetCurrentAnimatorStateInfo(0).IsName("ReviewAttack") ||
                    (Actor.IsInTransition(0) && Actor.GetNextAnimatorStateInfo(0).IsName("ReviewAttack"));
            }
        }
        public bool BodyObstructed { get; private set; }
        public bool RollHitObstacle { get; private set; }
        public bool RollStartObstructed { get; private set; }
        public bool MovementObstructed { get; private set; }
        /// <summary>
        /// Edge detection: the attack button must be seen released while focused before another
        /// press can start an attack.
        /// </summary>
        private bool attackArmed = true;
        /// <summary>
        /// Like UsesAttackEnvelope, this covers the blend into and out of ReviewRoll as well as the
        /// timed dash.
        /// </summary>
        public bool UsesRollEnvelope => RollReview && Actor != null &&
            (IsDashing || Actor.GetCurrentAnimatorStateInfo(0).IsName("ReviewRoll") ||
                (Actor.IsInTransition(0) && Actor.GetNextAnimatorStateInfo(0).IsName("ReviewRoll")));
        public float RollTime => RollReview && IsDashing ? RollDuration - dashRemaining : 0f;
        /// <summary>
        /// Once set, the remaining roll frames compute zero distance, but the timer keeps running
        /// so the recovery animation plays out.
        /// </summary>
        public bool RollTravelBlocked { get; private set; }
        public bool IsDashing => dashRemaining > 0f;
        public float CooldownRemaining { get; private set; }
        public int DashStarts { get; private set; }
        public Vector3 DashDirection { get; private set; }
        public Vector3 Velocity { get; private set; }
        public Vector2 MoveInput { get; private set; }
        public string Failure { get; private set; }
        public float Speed => Velocity.magnitude;
        public float FootLift { get; private set; }
        // Pelvis lift applied in LateUpdate so the rolling body's lowest vertex stays
        // above the floor.
        public float RollBodyLift { get; private set; }
        private InputActionMap input;
        private InputAction move, walk, dash, attack;
        /// <summary>
        /// The locomotion speeds hold the MoveSpeed value captured at attack or dash start, so the
        /// animator parameter stays fixed during the action.
        /// </summary>
        private float attackRemaining, attackLocomotionSpeed;
        private InputDevice attackDevice;
        private bool dashArmed = true;
        private float dashRemaining, dashLocomotionSpeed;
        private float animationSpeed;
        private InputDevice dashDevice;
        private bool focused = true;
        private BramPlanarFootClearance clearance;
        /// <summary>
        /// The roll-only fields are created in Start only when RollReview is set, and LateUpdate
        /// reads them only while the roll envelope is active.
        /// </summary>
        private SkinnedMeshRenderer[] rollSkins;
        private Mesh rollMesh;
        private readonly List<Vector3> rollPoints = new List<Vector3>();
        private Transform pelvis;

        /// <summary>
        /// Builds a private action map: two keyboard composites and the left stick all feed Move,
        /// so whichever is active drives it; OnEnable enables the map.
        /// </summary>
        private void Awake()
        {
            input = new InputActionMap("Bram isolated review");
            move = input.AddAction("Move", InputActionType.Value);
            move.AddCompositeBinding("2DVector").With("Up", "<Keyboard>/w")
                .With("Down", "<Keyboard>/s").With("Left", "<Keyboard>/a").With("Right", "<Keyboard>/d");
            move.AddCompositeBinding("2DVector").With("Up", "<Keyboard>/upArrow")
                .With("Down", "<Keyboard>/downArrow").With("Left", "<Keyboard>/leftArrow")
                .With("Right", "<Keyboard>/rightArrow");
            move.AddBinding("<Gamepad>/leftStick");
            walk = input.AddAction("Walk", InputActionType.Button, "<Keyboard>/leftShift");
            dash = input.AddAction("Dash", InputActionType.Button, "<Keyboard>/space");
            dash.AddBinding("<Gamepad>/buttonEast");
            attack = input.AddAction("Attack", InputActionType.Button, "<Keyboard>/j");
            attack.AddBinding("<Mouse>/leftButton");
            attack.AddBinding("<Gamepad>/buttonSouth");
        }

        private void OnEnable()
        {
            input?.Enable();
            // The subscription is removed in OnDisable, keeping add and remove balanced across
            // enable cycles.
            InputSystem.onDeviceChange += DeviceChanged;
        }

        private void Start()
        {
            try
            {
                if (Actor == null || ReviewCamera == null) throw new InvalidOperationException("Review actor/camera missing");
                // A nonzero radius must be finite, lie between WalkRadius 0.4 and RollRadius 1.25,
                // and come with ShieldRollReview; for example 0.6 passes, while 0.3 or NaN throws.
                if (ShieldWalkClearanceRadius != 0f &&
                    (!ShieldRollReview || !float.IsFinite(ShieldWalkClearanceRadius) || ShieldWalkClearanceRadius < BramReviewObstacleSweep.WalkRadius ||
                    ShieldWalkClearanceRadius > BramReviewObstacleSweep.RollRadius))
                    throw new InvalidOperationException("Shield locomotion clearance requires a valid measured radius and authored shield roll scene");
                if (ShieldRollReview && (!ShieldReview || !RollReview || Actor.runtimeAnimatorController == null ||
                    !Actor.runtimeAnimatorController.animationClips.Any(c => c.name == "ShieldRoll")))
                    throw new InvalidOperationException("Shield roll requires its authored controller; rebuild Shield Roll Review");
                // Single throws unless exactly one child renderer is named Boots, and the
                // exception reaches Fail.
                clearance = new BramPlanarFootClearance(Actor,
                    Actor.GetComponentsInChildren<SkinnedMeshRenderer>().Single(r => r.name == "Boots"));
                // Root motion is off, so only the position written by Update moves the body.
                Actor.applyRootMotion = false;
                Actor.SetFloat("MoveSpeed", 0);
                if (!Actor.HasState(0, Animator.StringToHash("Base Layer.ReviewDash"))) throw new InvalidOperationException("Rebuild Bram Playable Review: dash state missing");
                if (RollReview)
                {
                    if (!Actor.HasState(0, Animator.StringToHash("Base Layer.ReviewRoll"))) throw new InvalidOperationException("Roll state missing");
                    rollSkins = Actor.GetComponentsInChildren<SkinnedMeshRenderer>();
                    rollMesh = new Mesh();
                    // Single requires exactly one pelvis transform; LateUpdate raises it during
                    // rolls.
                    pelvis = Actor.GetComponentsInChildren<Transform>().Single(t => t.name == "pelvis");
                }
                if (AttackReview && (!RollReview || !Actor.HasState(0, Animator.StringToHash("Base Layer.ReviewAttack")))) throw new InvalidOperationException("Attack review requires Roll review and attack state");
            }
            catch (Exception e) { Fail(e); }
        }

        /// <summary>
        /// Losing focus cancels a dash and disarms both buttons, so a button still held when focus
        /// returns does not fire until it is released.
        /// </summary>
        public void SetInputFocused(bool value)
        {
            focused = value;
            if (!value)
            {
                CancelDash();
                dashArmed = false;
                attackArmed = false;
            }
            if (input == null) return;
            // The map is only enabled when the component is active, so a focus event cannot revive
            // input on a disabled component.
            if (value && isActiveAndEnabled) input.Enable(); else input.Disable();
        }
        private void OnApplicationFocus(bool value) => SetInputFocused(value);

        private void Update()
        {
            if (Actor == null || Failure != null) return;
            // Input is clamped to unit length, and a magnitude under 0.12 is treated as zero
            // (stick dead zone).
            MoveInput = focused ? Vector2.ClampMagnitude(move.ReadValue<Vector2>(), 1f) : Vector2.zero;
            if (MoveInput.magnitude < .12f) MoveInput = Vector2.zero;
            var forward = Vector3.ProjectOnPlane(ReviewCamera.transform.forward, Vector3.up).normalized;
            // Up × forward gives the camera's flattened right; with forward (0,0,1) it yields
            // (1,0,0).
            var right = Vector3.Cross(Vector3.up, forward);
            // For example, full stick forward with walk released gives 4.857 m/s along the
            // camera's flattened forward.
            var desired = (forward * MoveInput.y + right * MoveInput.x) * (walk.IsPressed() ? WalkSpeed : RunSpeed);
            var deltaTime = Time.deltaTime;
            // Syncs transforms so the following casts see moved colliders; skipped when there is
            // nothing to test.
            if ((ReviewObstacles != null && ReviewObstacles.Length > 0) ||
                (ReviewBodyObstacles != null && ReviewBodyObstacles.Length > 0)) Physics.SyncTransforms();
            CooldownRemaining = Mathf.Max(0, CooldownRemaining - deltaTime);
            AttackCooldownRemaining = Mathf.Max(0, AttackCooldownRemaining - deltaTime);
            // Dash is disabled in shield review unless the shield roll scene is active.
            var dashPressed = (!ShieldReview || ShieldRollReview) && focused && dash.IsPressed();
            // Rearming needs a focused frame without the press, which mirrors the attack edge
            // detection below.
            if (!dashPressed && focused) dashArmed = true;
            if (dashPressed && dashArmed)
            {
                dashArmed = false;
                // Only computed when a roll could otherwise start; while dashing or on cooldown it
                // is false. The value persists until the next press for the overlay.
                RollStartObstructed = RollReview && !IsDashing && CooldownRemaining <= 0 &&
                    // Roll start needs more space than walking, so it checks a wider radius.
                    (BramReviewObstacleSweep.Overlaps(transform.position, 1.265f, ReviewObstacles) ||
                    BramReviewObstacleSweep.Overlaps(transform.position, 1.265f, ReviewBodyObstacles));
                if (!IsDashing && !IsAttacking && !UsesAttackEnvelope && CooldownRemaining <= 0 && !RollStartObstructed)
                {
                    // With no stick input, the dash or roll goes where the body already faces.
                    DashDirection = desired.sqrMagnitude > .0001f ? desired.normalized : transform.forward;
                    dashRemaining = RollReview ? RollDuration : DashDuration;
                    CooldownRemaining = RollReview ? 2f : DashCooldown;
                    RollTravelBlocked = false;
                    RollHitObstacle = false;
                    dashLocomotionSpeed = animationSpeed;
                    // The device is remembered so DeviceChanged can cancel the dash if that device
                    // goes away.
                    dashDevice = dash.activeControl?.device;
                    DashStarts++;
                    if (RollReview)
                    {
                        transform.rotation = Quaternion.LookRotation(DashDirection);
                        // A roll faces its direction instantly and starts its clip from the
                        // beginning; a plain dash instead starts at the current locomotion phase
                        // when moving.
                        Actor.CrossFadeInFixedTime("Base Layer.ReviewRoll", .08f, 0, 0);
                    }
                    else
                        Actor.CrossFade("Base Layer.ReviewDash", .06f, 0,
                            Speed > .1f ? MotionPhase() : 0);
                }
            }
            // Review attack — fixed-duration, non-stacking, with a space precheck
            // against ReviewObstacles and ReviewBodyObstacles.
            var attackPressed = AttackReview && focused && attack.IsPressed();
            if (!attackPressed && focused) attackArmed = true;
            if (attackPressed && attackArmed)
            {
                attackArmed = false;
                // Attacks cannot start during a dash, during the roll envelope's blend, or on
                // cooldown; a press that is refused still consumes the arm.
                if (!IsAttacking && !IsDashing && !UsesRollEnvelope && AttackCooldownRemaining <= 0)
                {
                    // Updated only when the attack was otherwise allowed, so the overlay keeps the
                    // last real check.
                    AttackStartObstructed = AttackSpaceBlocked;
                    if (!AttackStartObstructed)
                    {
                        // As with dashes, no input means attacking straight ahead, and the body
                        // snaps to face the attack.
                        AttackDirection = desired.sqrMagnitude > .0001f ? desired.normalized : transform.forward;
                        transform.rotation = Quaternion.LookRotation(AttackDirection);
                        attackLocomotionSpeed = animationSpeed;
                        attackRemaining = CurrentAttackDuration;
                        AttackCooldownRemaining = CurrentAttackCooldown;
                        attackDevice = attack.activeControl?.device;
                        AttackStarts++;
                        Actor.CrossFadeInFixedTime("Base Layer.ReviewAttack", .08f, 0, 0);
                    }
                }
            }
            Vector3 traveled;
            // Captured before the timers advance, so the frame on which a roll ends still uses
            // roll radius and roll block flags.
            var rolling = RollReview && IsDashing;
            if (IsAttacking)
            {
                Velocity = Vector3.zero;
                traveled = Vector3.zero;
                // For example, with 0.34 s remaining of 1 s and a 0.02 s frame, elapsed goes from
                // 0.66 to 0.68.
                var before = CurrentAttackDuration - attackRemaining;
                attackRemaining = Mathf.Max(0, attackRemaining - deltaTime);
                // The impact fires on the single frame that crosses the marker and reports which
                // attack it belongs to.
                if (CrossesImpact(before, CurrentAttackDuration - attackRemaining, CurrentImpactTime))
                {
                    ImpactSequence = AttackStarts;
                    AttackImpact?.Invoke(AttackStarts);
                }
                // On the frame the timer reaches zero, the animator is sent back to locomotion.
                if (!IsAttacking)
                {
                    attackDevice = null;
                    ReturnToLocomotion();
                }
            }
            else if (IsDashing)
            {
                // The step is clamped to the time left, so the final frame consumes only that
                // much; leftover time is handed to locomotion below.
                var step = Mathf.Min(deltaTime, dashRemaining);
                if (RollReview)
                {
                    var start = RollDuration - dashRemaining;
                    // For example, a step from 0.5 s to 0.55 s gives progress 0.417 then 0.5, so
                    // 0.083 × 2.38 ≈ 0.198 m of travel.
                    var distance = RollTravelBlocked ? 0f :
                        RollDistance * (RollProgress(start + step) - RollProgress(start));
                    traveled = DashDirection * distance;
                    // Velocity is derived from distance for turning and speed display; the 0.198 m
                    // over 0.05 s above is about 3.95 m/s. A zero frame time gives zero.
                    Velocity = deltaTime > 0f ? traveled / deltaTime : Vector3.zero;
                }
                else
                {
                    // A plain dash moves at constant speed for the clamped step.
                    Velocity = DashDirection * DashSpeed;
                    traveled = Velocity * step;
                }
                dashRemaining = Mathf.Max(0, dashRemaining - step);
                if (!IsDashing)
                {
                    ReturnToLocomotion();
                    // A roll ends at rest, while a plain dash spends the leftover frame time at
                    // the desired velocity; for example, 0.015 s of a 0.02 s frame.
                    Velocity = RollReview ? Vector3.zero : desired;
                    traveled += Velocity * (deltaTime - step);
                    dashDevice = null;
                }
            }
            else
            {
                var previous = Velocity;
                // Speeds up at 8 m/s² and brakes at 12 m/s² when the target is slower; going from
                // rest to run speed takes about 0.61 s.
                Velocity = Vector3.MoveTowards(previous, desired, (desired.sqrMagnitude < previous.sqrMagnitude ? 12 : 8) * deltaTime);
                // Trapezoidal integration: the average of the old and new velocity times the frame
                // time.
                traveled = (previous + Velocity) * (.5f * deltaTime);
            }
            var source = transform.position;
            // locomotion covers the roll and its animator blend; enveloped adds the attack
            // envelope.
            var locomotion = rolling || UsesRollEnvelope;
            var enveloped = locomotion || UsesAttackEnvelope;
            bool blocked;
            // Dashes and envelopes only shorten travel, using RollRadius inside an envelope and
            // the walk radius for a plain dash.
            if (IsDashing || enveloped)
                traveled = BramReviewObstacleSweep.Constrain(source, traveled,
                    enveloped ? BramReviewObstacleSweep.RollRadius : EnvironmentWalkRadius,
                    ReviewObstacles, out blocked);
            else
            {
                var velocity = Velocity;
                // Walking slides along walls, and the velocity is clipped against the same planes
                // so it stops pressing into them.
                traveled = BramReviewObstacleSweep.Slide(source, traveled, EnvironmentWalkRadius, ReviewObstacles, ref velocity, out blocked);
                // With a shield radius, a blocked slide whose remaining velocity no longer follows
                // the input brakes at 12 m/s².
                if (ShieldWalkClearanceRadius > 0f && blocked && Vector3.Dot(velocity, desired) <= 1e-5f)
                    velocity = Vector3.MoveTowards(velocity, Vector3.zero, 12f * deltaTime);
                Velocity = velocity;
            }
            // Body obstacles are checked on the travel that walls already allowed; the roll radius
            // applies only during the roll envelope, so attacks use the walk radius here.
            traveled = BramReviewObstacleSweep.Constrain(source, traveled,
                locomotion ? BramReviewObstacleSweep.RollRadius : BramReviewObstacleSweep.WalkRadius,
                ReviewBodyObstacles, out var bodyBlocked);
            BodyObstructed = bodyBlocked;
            if (bodyBlocked)
            {
                Velocity = Vector3.zero;
                blocked = true;
            }
            MovementObstructed = blocked;
            if (blocked)
            {
                // Blocked dashes, rolls and envelopes stop dead rather than keeping their speed.
                if (IsDashing || enveloped) Velocity = Vector3.zero;
                // Setting RollTravelBlocked keeps the rest of the roll stationary while its timer
                // and animation finish.
                if (rolling)
                {
                    RollTravelBlocked = true;
                    RollHitObstacle = true;
                }
            }
            var next = source + traveled;
            // The body is pinned to the ground plane and kept within 20 m of the origin.
            next.y = 0f;
            next = Vector3.ClampMagnitude(next, 20f);
            transform.position = next;
            // The camera moves by the same delta, which keeps its offset from the body.
            ReviewCamera.transform.position += next - source;
            // Turns toward the velocity at 540°/s; near-zero speed is skipped so LookRotation
            // never gets a zero vector.
            if (Velocity.sqrMagnitude > .0001f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation,
                    Quaternion.LookRotation(Velocity), 540 * Time.deltaTime);
            // During an attack or dash the captured speed is held; otherwise the value eases
            // toward the speed, capped at RunSpeed, by 12 per second.
            animationSpeed = IsAttacking ? attackLocomotionSpeed : IsDashing ? dashLocomotionSpeed :
                Mathf.MoveTowards(animationSpeed, Mathf.Min(Speed, RunSpeed), 12 * deltaTime);
            Actor.SetFloat("MoveSpeed", animationSpeed);
        }

        // Interrupts any active roll/dash — blocked (travel zeroed) while rolling,
        // restored to idle/locomotion otherwise (a plain dash interrupt).
        private void CancelDash()
        {
            // An active roll is not ended: travel stops but the timer continues, so the roll
            // animation completes.
            if (RollReview && IsDashing)
            {
                RollTravelBlocked = true;
                Velocity = Vector3.zero;
            }
            else
            {
                if (IsDashing && Actor != null) ReturnToLocomotion();
                dashRemaining = 0;
                dashDevice = null;
                Velocity = Vector3.zero;
            }
        }

        /// <summary>
        /// Smoothstep over the travel window: 0 up to 0.1 s, 1 from 1 s on; at 0.55 s, (0.55 −
        /// 0.1)/0.9 = 0.5, which gives 0.5.
        /// </summary>
        public static float RollProgress(float time)
        {
            var progress = Mathf.Clamp01((time - RollPrepare) / (RollTravelEnd - RollPrepare));
            return progress * progress * (3 - 2 * progress);
        }

        /// <summary>
        /// Returns the fractional cycle position of the state being entered if blending, otherwise
        /// of the current state.
        /// </summary>
        private float MotionPhase()
        {
            var info = Actor.IsInTransition(0) ? Actor.GetNextAnimatorStateInfo(0) : Actor.GetCurrentAnimatorStateInfo(0);
            return Mathf.Repeat(info.normalizedTime, 1);
        }

        /// <summary>
        /// A roll returns to idle from the start of the clip with speed 0; a plain dash returns at
        /// run speed and the current phase, which matches the velocity it hands over.
        /// </summary>
        private void ReturnToLocomotion()
        {
            if (RollReview)
            {
                animationSpeed = 0;
                Actor.SetFloat("MoveSpeed", 0);
                Actor.CrossFadeInFixedTime("Base Layer.Playable", .12f, 0, 0);
            }
            else
            {
                animationSpeed = RunSpeed;
                Actor.SetFloat("MoveSpeed", animationSpeed);
                Actor.CrossFade("Base Layer.Playable", .1f, 0, MotionPhase());
            }
        }

        /// <summary>
        /// The attack device only loses its arm, while losing the dash device also cancels the dash
        /// in progress.
        /// </summary>
        private void DeviceChanged(InputDevice device, InputDeviceChange change)
        {
            if (device == attackDevice && (change == InputDeviceChange.Disconnected || change == InputDeviceChange.Disabled || change == InputDeviceChange.Removed))
                attackArmed = false;
            if (device == dashDevice && (change == InputDeviceChange.Disconnected || change == InputDeviceChange.Disabled || change == InputDeviceChange.Removed))
            {
                CancelDash();
                dashArmed = false;
            }
        }

        /// <summary>
        /// Runs after the animator has posed the skeleton, so corrections apply on top of the
        /// animated pose.
        /// </summary>
        private void LateUpdate()
        {
            if (clearance == null || Failure != null) return;
            try
            {
                var rollActive = UsesRollEnvelope;
                if (rollActive)
                {
                    FootLift = 0f;
                    // Foot correction runs outside the timed roll or during its prepare phase;
                    // otherwise FootLift stays 0.
                    if (!IsDashing || RollTime < RollPrepare)
                    {
                        clearance.Correct(0);
                        FootLift = clearance.MaxLift;
                    }
                    var worldMinimum = float.PositiveInfinity;
                    // Bakes every skinned mesh with scale and takes the lowest world-space vertex
                    // height across all of them.
                    foreach (var skin in rollSkins)
                    {
                        skin.BakeMesh(rollMesh, true);
                        rollMesh.GetVertices(rollPoints);
                        foreach (var point in rollPoints)
                            worldMinimum = Mathf.Min(worldMinimum, skin.transform.TransformPoint(point).y);
                    }
                    // For example, a lowest vertex at −0.012 m gives a lift of 0.0125 m; a frame
                    // above 0.04 m, or one with no vertices (infinite minimum), throws into Fail.
                    RollBodyLift = Mathf.Max(0f,
                        .0005f - worldMinimum);
                    if (!float.IsFinite(worldMinimum) || RollBodyLift > .04f)
                        throw new InvalidOperationException("Roll blend body clearance exceeded 40mm: " + RollBodyLift);
                    pelvis.position += Vector3.up * RollBodyLift;
                }
                else
                {
                    RollBodyLift = 0;
                    clearance.Correct(0);
                    FootLift = clearance.MaxLift;
                }
            }
            catch (Exception e) { Fail(e); }
        }

        /// <summary>
        /// Failure makes Update and LateUpdate return early, and disabling the component runs
        /// OnDisable's reset.
        /// </summary>
        private void Fail(Exception error)
        {
            Failure = error.Message;
            Debug.LogException(error);
            enabled = false;
        }

        /// <summary>
        /// Besides resetting motion, it clears both arms, so a button held across re-enabling must
        /// be released first.
        /// </summary>
        private void OnDisable()
        {
            InputSystem.onDeviceChange -= DeviceChanged;
            CancelDash();
            dashRemaining = 0;
            dashDevice = null;
            Velocity = Vector3.zero;
            animationSpeed = 0;
            dashArmed = false;
            input?.Disable();
            MoveInput = Vector2.zero;
            attackRemaining = 0;
            attackDevice = null;
            attackArmed = false;
            if (Actor != null) Actor.SetFloat("MoveSpeed", 0);
        }
        private void OnDestroy()
        {
            // The mesh created in Start is destroyed here along with the clearance helper and the
            // input map.
            clearance?.Dispose();
            input?.Dispose();
            if (rollMesh != null) DestroyImmediate(rollMesh);
        }

        private void OnGUI()
        {
            // The overlay text is chosen from the review flags and shows speed, the dash cooldown
            // and either roll obstruction message.
            GUI.Box(new Rect(12, 12, 460, 124), $"Bram 이동 검토 · 최종 아트/전투 아님\nWASD / 방향키 / 패드 왼스틱 · Shift: 걷기\nSpace / 패드 B: {(ShieldReview && !ShieldRollReview ? "방패 구르기 미검증 · 비활성" : RollReview ? "구르기 (준비·이동·회복)" : "대시 (달리기 임시 동작)")}\n{(AttackReview ? $"J / 마우스 왼쪽 / 패드 A: {(ShieldReview ? "방패" : "맨손")} 공격 · 피해 판정 없음\n" : "")}속도 {Speed:F2} m/s · 대기 {CooldownRemaining:F1}s\n{(RollStartObstructed ? "구르기 공간 부족 · 뒤로 이동해 공간을 확보하세요" : RollHitObstacle ? "장애물에 전진 중단 · 회복 동작 유지" : "")}");
        }
    }

    // Review-only capsule sweeps against an explicitly supplied collider set.
    public static class BramReviewObstacleSweep
    {
        /// <summary>
        /// WalkRadius and RollRadius bound the shield clearance radius accepted in Start.
        /// </summary>
        public const float WalkRadius = .4f;
        public const float RollRadius = 1.25f;
        /// <summary>
        /// The gap kept between the capsule and a hit surface after a cast.
        /// </summary>
        public const float Skin = .015f;

        /// <summary>
        /// The capsule sphere centres sit 0.05 m and 1.85 m above the position.
        /// </summary>
        private static Vector3 Bottom(Vector3 position) => position + Vector3.up * .05f;
        private static Vector3 Top(Vector3 position) => position + Vector3.up * 1.85f;

        /// <summary>
        /// The queries use all layers, so this filter limits hits to enabled, active, non-trigger
        /// members of the supplied array.
        /// </summary>
        private static bool Included(Collider candidate, Collider[] obstacles)
        {
            if (candidate == null || !candidate.enabled || !candidate.gameObject.activeInHierarchy) return false;
            if (candidate.isTrigger) return false;
            return Array.IndexOf(obstacles, candidate) >= 0;
        }

        /// <summary>
        /// True while the capsule at position overlaps any of the supplied colliders.
        /// </summary>
        public static bool Overlaps(Vector3 position, float radius, Collider[] obstacles)
        {
            if (obstacles == null || obstacles.Length == 0) return false;
            // Any listed collider touching the capsule counts, whatever its distance from the
            // centre.
            foreach (var hit in Physics.OverlapCapsule(Bottom(position), Top(position), radius, ~0,
                QueryTriggerInteraction.Ignore))
                if (Included(hit, obstacles)) return true;
            return false;
        }

        /// <summary>
        /// Shortens the requested travel so the capsule stops short of the first
        /// supplied collider it would hit; an overlap at the start blocks outright.
        /// </summary>
        public static Vector3 Constrain(Vector3 position, Vector3 requested, float radius, Collider[] obstacles, out bool blocked)
        {
            blocked = false;
            // With nothing to test, or a negligible request, the travel comes back unchanged and
            // unblocked.
            if (obstacles == null || obstacles.Length == 0 || requested.sqrMagnitude < 1e-12f) return requested;
            if (Overlaps(position, radius, obstacles)) { blocked = true; return Vector3.zero; }
            var distance = requested.magnitude;
            var allowed = distance;
            // The cast reaches Skin past the request. For example, a 0.5 m request hitting at 0.3
            // m allows 0.285 m, returning 57% of the request with blocked set.
            foreach (var hit in Physics.CapsuleCastAll(Bottom(position), Top(position), radius,
                requested / distance, distance + Skin, ~0, QueryTriggerInteraction.Ignore))
            {
                if (!Included(hit.collider, obstacles)) continue;
                allowed = Mathf.Min(allowed, Mathf.Max(0, hit.distance - Skin));
            }
            blocked = allowed < distance;
            return (requested * (allowed / distance));
        }

        // True when `value` does not point into any of the given blocking planes.
        private static bool Fits(Vector3 value, Vector3[] planes, int count)
        {
            for (var index = 0; index < count; index++)
                if (Vector3.Dot(value, planes[index]) < -1e-5f) return false;
            return true;
        }

        private static Vector3 Clip(Vector3 value, Vector3[] planes, int count)
        {
            // Motion that already moves away from or along every plane is kept whole.
            if (Fits(value, planes, count)) return value;
            // Candidate projections of `value` onto every individual plane, each
            // checked against all planes via Fits() — the valid candidate with the
            // least squared distance to `value` wins.
            var best = Vector3.zero;
            var bestDistance = value.sqrMagnitude;
            for (var index = 0; index < count; index++)
            {
                var plane = planes[index];
                // Removes the part along one normal; a candidate counts only if it also fits the
                // other planes.
                var candidate = value - plane * Vector3.Dot(value, plane);
                var distance = (candidate - value).sqrMagnitude;
                if (Fits(candidate, planes, count) && distance < bestDistance) { best = candidate; bestDistance = distance; }
            }
            // In a corner, for example normals (1,0,0) and (0,0,1) with value (−1,0,−1), each
            // projection fails the other plane, so the result is zero.
            return (best.sqrMagnitude < 1e-10f ? Vector3.zero : best);
        }

        /// <summary>
        /// Moves the capsule along the requested travel, sliding along the walls it
        /// meets for up to four casts; every blocking normal found so far is applied
        /// together via Clip(). A near-vertical contact normal stops the slide.
        /// velocity is clipped against the same planes, and cleared on a hard stop.
        /// Overlap-at-start blocks immediately.
        /// </summary>
        public static Vector3 Slide(Vector3 position, Vector3 requested, float radius, Collider[] obstacles, ref Vector3 velocity, out bool blocked)
        {
            blocked = false;
            if (obstacles == null || obstacles.Length == 0 || requested.sqrMagnitude < 1e-12f) return requested;
            if (Overlaps(position, radius, obstacles))
            {
                blocked = true;
                velocity = Vector3.zero;
                return Vector3.zero;
            }
            // Four slots match the four-cast limit, so normalCount cannot overflow.
            var normals = new Vector3[4];
            var normalCount = 0;
            var consumed = Vector3.zero;
            var remaining = requested;
            var remainingVelocity = velocity;
            for (var iteration = 0; iteration < 4 && remaining.sqrMagnitude > 1e-12f; iteration++)
            {
                var current = position + consumed;
                var distance = remaining.magnitude;
                var closest = float.PositiveInfinity;
                var normal = Vector3.zero;
                foreach (var hit in Physics.CapsuleCastAll(Bottom(current), Top(current), radius,
                    remaining / distance, distance + Skin, ~0, QueryTriggerInteraction.Ignore))
                {
                    if (!Included(hit.collider, obstacles)) continue;
                    // Only the horizontal part of the normal is used, so a flat floor or ceiling
                    // contact leaves too little length and stops the slide.
                    var candidate = Vector3.ProjectOnPlane(hit.normal, Vector3.up).normalized;
                    if (candidate.sqrMagnitude < .5f) { blocked = true; velocity = Vector3.zero; return consumed; }
                    // Skip any contact whose surface isn't blocking this step's motion.
                    if (Vector3.Dot(remaining / distance, candidate) >= -1e-5f) continue;
                    // Only the nearest blocking hit decides this cast's stop point and plane.
                    if (hit.distance < closest) { closest = hit.distance; normal = candidate; }
                }
                if (closest == float.PositiveInfinity)
                {
                    consumed += remaining;
                    return consumed;
                }
                blocked = true;
                var alignment = -Vector3.Dot(remaining / distance, normal);
                // Dividing Skin by alignment keeps the perpendicular gap equal to Skin; for
                // example, a hit at 0.2 m with alignment 0.5 allows 0.2 − 0.03 = 0.17 m.
                var allowedDistance = Mathf.Clamp(closest - Skin / alignment, 0f, distance);
                var step = remaining / distance * allowedDistance;
                consumed += step;
                remaining -= step;
                // Accumulate this cast's blocking normal rather than projecting the
                // original `requested` delta one plane at a time — see Clip().
                normals[normalCount++] = normal;
                // What is left of the original request is clipped against every normal so far, so
                // later casts cannot slide back into an earlier wall.
                remaining = Clip(requested - consumed, normals, normalCount);
                // Velocity is always clipped from the value passed in, against the same
                // accumulated planes.
                velocity = Clip(remainingVelocity, normals, normalCount);
            }
            // Iteration cap reached with motion still remaining: stop the carried velocity.
            if (remaining.sqrMagnitude > 1e-12f) velocity = Vector3.zero;
            return consumed;
        }
    }

    /// <summary>
    /// Only writes a warning log line naming the skipped flag; it keeps no state.
    /// </summary>
    internal static class BramReviewedFaceRetirement
    {
        /// <summary>
        /// Logs that the retired face review was skipped for the given flag.
        /// </summary>
        public static void Report(string flag)
        {
            Debug.LogWarning("[ReviewedFaceRetired] " + flag +
                " skipped: photoreal Bram face review retired under the guardian helm.");
        }
    }
}
