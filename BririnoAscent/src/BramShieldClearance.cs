/*
 * Keeps Bram's left-hand shield from intersecting the head once the rig is posed, and answers
 * shield contact queries. Each LateUpdate measures the distance from a point above the head to the
 * shield's clearance boxes. When that distance falls under the margin, it first bends the lower
 * arm, then falls back to turning the wrist, in each case bisecting to the smallest rotation that
 * clears. The rotation it overwrites is put back in the next Update or on disable, so corrections
 * last one frame and never compound. BramShieldContactVolume tests a target collider against a
 * convex sweep mesh, and BramShieldPreview draws a label.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Bririno.Ascent
{
    /// <summary>
    /// Order 200 runs this component's callbacks after components at the default order.
    /// </summary>
    [DefaultExecutionOrder(200)]
    public sealed class BramShieldClearance : MonoBehaviour
    {
        /// <summary>
        /// Rig bones and the shield mesh transform are found once in Start; if any is missing,
        /// LateUpdate does nothing.
        /// </summary>
        private Transform hand, head, plate, forearm;
        /// <summary>
        /// Clearance boxes in the plate's local space, read once in Start.
        /// </summary>
        private Bounds[] envelope;
        private Quaternion authoredRotation;
        /// <summary>
        /// adjusted and forearmAdjusted mark which bone carries a correction, so Restore writes
        /// back only the rotation it actually replaced.
        /// </summary>
        private bool adjusted;
        private bool forearmAdjusted;
        private Quaternion authoredForearmRotation;
        public int ForearmCorrections { get; private set; }
        public float MaximumForearmAdjustment { get; private set; }
        public int Corrections { get; private set; }
        public float MaximumWristAdjustment { get; private set; }

        /// <summary>
        /// Only a humanoid Animator supplies the bones; the shield is the first MeshFilter whose
        /// object name matches exactly.
        /// </summary>
        private void Start()
        {
            var animator = GetComponentInChildren<Animator>();
            if (animator == null || !animator.isHuman) return;
            hand = animator.GetBoneTransform(HumanBodyBones.LeftHand);
            head = animator.GetBoneTransform(HumanBodyBones.Head);
            forearm = animator.GetBoneTransform(HumanBodyBones.LeftLowerArm);
            foreach (var meshFilter in GetComponentsInChildren<MeshFilter>())
                if (meshFilter.name == "Aegis Tower Shield") { plate = meshFilter.transform; break; }
            if (plate != null) envelope = ReadEnvelope(plate);
        }
        private void Update() { Restore(); }
        private void OnDisable() { Restore(); }
        /// <summary>
        /// Puts back the saved local rotations and clears both flags; with no correction pending,
        /// it changes nothing.
        /// </summary>
        private void Restore()
        {
            if (adjusted && hand != null) hand.localRotation = authoredRotation;
            if (forearmAdjusted && forearm != null) forearm.localRotation = authoredForearmRotation;
            adjusted = false;
            forearmAdjusted = false;
        }

        /// <summary>
        /// The plate must be a direct child of the hand, because the wrist fix turns the hand to
        /// move the plate. The wrist target rotates the plate's forward axis onto the head-to-hand
        /// direction, aiming the shield's face away from the head.
        /// </summary>
        private void LateUpdate()
        {
            if (hand == null || head == null || plate == null || plate.parent != hand) return;
            // The head point is 0.09 up in the head's local space, so it follows head tilt and
            // scale.
            Vector3 center = head.TransformPoint(new Vector3(0f, 0.09f, 0f));
            // Clearance below 0.045 means a world distance under 0.205; for example, a distance of
            // 0.19 gives 0.03 and triggers correction.
            if (Clearance(center) >= 0.045f) return;
            // A successful forearm bend ends the frame; on failure the forearm has already been
            // put back before the wrist is tried.
            if (TryForearmCorrection(center)) return;
            Vector3 targetDirection = hand.position - center;
            if (targetDirection.sqrMagnitude < 0.0001f) return;

            authoredRotation = hand.localRotation;
            Quaternion initial = hand.rotation;
            Quaternion target = Quaternion.FromToRotation(plate.forward,
                targetDirection.normalized) * initial;
            float low = 0f, high = 1f;
            hand.rotation = target;
            // If even the full rotation does not clear, the hand returns to its starting rotation
            // and no correction is recorded.
            if (Clearance(center) < 0.045f) { hand.rotation = initial; return; }
            // Bisection keeps high at a fraction that clears and low at one that does not. Ten
            // halvings narrow the interval to 1/1024 of the full rotation, and ending on high
            // guarantees the applied pose clears.
            for (int iteration = 0; iteration < 10; iteration++)
            {
                float middle = (low + high) * 0.5f;
                hand.rotation = Quaternion.Slerp(initial, target, middle);
                if (Clearance(center) >= 0.045f) high = middle; else low = middle;
            }
            hand.rotation = Quaternion.Slerp(initial, target, high);
            adjusted = true;
            Corrections++;
            MaximumWristAdjustment = Mathf.Max(MaximumWristAdjustment,
                Quaternion.Angle(initial, hand.rotation));
        }

        /// <summary>Distance from the head point to the shield envelope, less a fixed margin.</summary>
        private float Clearance(Vector3 center)
        {
            return DistanceToEnvelope(plate, envelope, center) - 0.16f;
        }

        /// <summary>Tries to clear the head by rotating the lower arm before adjusting the wrist.</summary>
        private bool TryForearmCorrection(Vector3 center)
        {
            if (forearm == null) return false;
            Vector3 wristDirection = hand.position - forearm.position;
            Vector3 toHead = forearm.position - center;
            if (wristDirection.sqrMagnitude < 0.0001f || toHead.sqrMagnitude < 0.0001f) return false;
            Quaternion initial = forearm.localRotation;
            Quaternion initialWorld = forearm.rotation;
            // The target swings the elbow-to-wrist direction toward the head-to-elbow direction,
            // pointing the forearm away from the head.
            Quaternion target = Quaternion.FromToRotation(wristDirection.normalized,
                toHead.normalized) * initialWorld;
            // Only correct an overlap; never reorient the whole arm 180 degrees.
            float angle = Quaternion.Angle(initialWorld, target);
            // For example, a 150 degree target is slerped at 90/150 = 0.6, which caps the swing at
            // 90 degrees.
            if (angle > 90f) target = Quaternion.Slerp(initialWorld, target, 90f / angle);
            // Steps through the capped swing in sixteenths and stops at the first step that
            // clears. The previous step is known not to clear, so bisecting between the two finds
            // the smallest clearing fraction; for example, step 5 bisects between 0.25 and 0.3125.
            for (int attempt = 1; attempt <= 16; attempt++)
            {
                float travel = attempt / 16f;
                float low = (attempt - 1) / 16f;
                forearm.rotation = Quaternion.Slerp(initialWorld, target, travel);
                if (Clearance(center) < 0.045f) continue;
                for (int iteration = 0; iteration < 10; iteration++)
                {
                    float middle = (low + travel) * 0.5f;
                    forearm.rotation = Quaternion.Slerp(initialWorld, target, middle);
                    if (Clearance(center) >= 0.045f) travel = middle;
                    else low = middle;
                }
                forearm.rotation = Quaternion.Slerp(initialWorld, target, travel);
                // Saves the local rotation from before any stepping, which Restore writes back
                // next frame.
                authoredForearmRotation = initial;
                forearmAdjusted = true;
                ForearmCorrections++;
                MaximumForearmAdjustment = Mathf.Max(MaximumForearmAdjustment,
                    Quaternion.Angle(initialWorld, forearm.rotation));
                return true;
            }
            // No step cleared, so the bone is put back and the caller tries the wrist instead.
            forearm.localRotation = initial;
            return false;
        }

        /// <summary>
        /// Each child named with the Shield Clearance prefix becomes a box in plate space, centred
        /// at its local position and sized by its local scale. With no such children, the mesh
        /// bounds serve as the single box.
        /// </summary>
        public static Bounds[] ReadEnvelope(Transform plate)
        {
            var volumes = new List<Bounds>();
            foreach (Transform child in plate)
                if (child.name.StartsWith("Shield Clearance ", StringComparison.Ordinal))
                    volumes.Add(new Bounds(child.localPosition, child.localScale));
            if (volumes.Count == 0) volumes.Add(plate.GetComponent<MeshFilter>().sharedMesh.bounds);
            return volumes.ToArray();
        }

        public static float DistanceToEnvelope(Transform plate, Bounds[] volumes, Vector3 worldPoint)
        {
            // The point is moved into plate space so the axis-aligned boxes follow the plate's
            // rotation. Each closest point is moved back to world space before measuring, so plate
            // scale is reflected in the result. A point inside any box gives 0, and an empty array
            // gives float.MaxValue.
            Vector3 local = plate.InverseTransformPoint(worldPoint);
            float closest = float.MaxValue;
            foreach (Bounds volume in volumes)
                closest = Mathf.Min(closest, Vector3.Distance(worldPoint,
                    plate.TransformPoint(volume.ClosestPoint(local))));
            return closest;
        }
    }

    /// <summary>Exact physical projection for a split Bram shield push.</summary>
    public sealed class BramShieldContactVolume : MonoBehaviour
    {
        /// <summary>
        /// Sweep shape tested against targets; LocalStart is the push origin in this object's
        /// space.
        /// </summary>
        public Mesh SweepMesh;
        public Vector3 LocalStart;
        private GameObject queryObject;
        private MeshCollider query;
        public Vector3 StartPoint => transform.TransformPoint(LocalStart);

        /// <summary>
        /// Returns false without a query when this component is disabled, has no mesh, or the
        /// target is missing, disabled or inactive. On overlap, point is the target surface point
        /// nearest the start, and distance is its forward projection clamped at zero. For example,
        /// a start at the origin facing +z and a point at (0.3, 0, 1.2) give 1.2.
        /// </summary>
        public bool TryContact(Collider target, out Vector3 point, out float distance)
        {
            point = Vector3.zero;
            distance = float.PositiveInfinity;
            if (!isActiveAndEnabled || SweepMesh == null || target == null || !target.enabled
                || !target.gameObject.activeInHierarchy) return false;
            // The query collider is made once and reused. It is hidden, not saved, and parked far
            // away, since ComputePenetration takes the pose explicitly. It is made convex because
            // Unity mesh triggers must be convex.
            if (query == null)
            {
                queryObject = new GameObject("Shield envelope query")
                {
                    hideFlags = HideFlags.HideAndDontSave, layer = 2 /* ignore raycast */
                };
                queryObject.transform.position = Vector3.one * 1000f;
                query = queryObject.AddComponent<MeshCollider>();
                query.sharedMesh = SweepMesh;
                query.convex = true;
                query.isTrigger = true;
            }
            // ComputePenetration takes the collider's scale from its own transform, so the current
            // world scale is copied on each call.
            query.transform.localScale = transform.lossyScale;
            if (!Physics.ComputePenetration(query, transform.position, transform.rotation,
                    target, target.transform.position, target.transform.rotation,
                    out _, out _)) return false;
            point = target.ClosestPoint(StartPoint);
            distance = Mathf.Max(0f, Vector3.Dot(point - StartPoint, transform.forward));
            return true;
        }

        /// <summary>
        /// Destroy is not allowed outside play mode, hence DestroyImmediate there. Clearing the
        /// fields makes the next TryContact rebuild the query.
        /// </summary>
        private void OnDisable()
        {
            if (queryObject != null)
            {
                if (Application.isPlaying) Destroy(queryObject);
                else DestroyImmediate(queryObject);
            }
            queryObject = null;
            query = null;
        }
    }

    /// <summary>
    /// Draws a fixed description box in the top-left corner on each GUI pass.
    /// </summary>
    public sealed class BramShieldPreview : MonoBehaviour
    {
        public Animator Actor;
        public Transform Socket;
        public MeshFilter Plate;
        public AnimationClip Clip;
        private void OnGUI() => GUI.Box(new Rect(12, 12, 510, 62),
            "BRAM LEFT SHIELD · authored motion candidate\nGuard > short shield push > guard · 1.2s loop\nNo damage, input, roll compatibility or final art certification");
    }
}
