/*
 * Carries a host-chosen rune volley over the network and turns it into aim points for a release.
 * BossRuneVolleyPlan packs up to four lane directions and three targets into fixed fields,
 * serialized and compared field by field. BossRuneLaunchPlan holds up to four aim points, built
 * from such a plan by Distributed or from a three-way fan by Fan or TryFan. DirectionFrom converts
 * a slot into a unit direction from the real release origin. The launch plan throws
 * ArgumentException on non-finite input.
 */
using System;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Bririno.Ascent
{
    /// <summary>
    /// Fixed-capacity authoritative rune volley sent by the host. The first
    /// TargetCount directions are locked target lanes; the remaining directions
    /// up to DirectionCount are unlocked pressure lanes. Clients derive the same
    /// geometry from the received plan instead of spawning independent danger.
    /// </summary>
    public struct BossRuneVolleyPlan : INetworkSerializable, IEquatable<BossRuneVolleyPlan>
    {
        /// <summary>
        /// Distributed accepts at most 4 directions and 3 targets, with TargetCount not above
        /// DirectionCount.
        /// </summary>
        public byte DirectionCount;
        public byte TargetCount;
        public Vector3 Direction0;
        public Vector3 Direction1;
        public Vector3 Direction2;
        public Vector3 Direction3;
        public Vector3 TargetPoint0;
        public Vector3 TargetPoint1;
        public Vector3 TargetPoint2;
        public ulong TargetClientId0;
        public ulong TargetClientId1;
        public ulong TargetClientId2;
        public byte TargetRole0;
        public byte TargetRole1;
        public byte TargetRole2;
        public FixedString64Bytes TargetUserId0;
        public FixedString64Bytes TargetUserId1;
        public FixedString64Bytes TargetUserId2;

        /// <summary>
        /// Indexes other than 0 to 2, negatives included, read Direction3. The target getters
        /// likewise map them to slot 2.
        /// </summary>
        public Vector3 GetDirection(int index) => index switch { 0 => Direction0, 1 => Direction1, 2 => Direction2, _ => Direction3 };
        public void SetDirection(int index, Vector3 value)
        {
            switch (index) { case 0: Direction0 = value; break; case 1: Direction1 = value; break; case 2: Direction2 = value; break; default: Direction3 = value; break; }
        }
        public Vector3 GetTargetPoint(int index) => index switch { 0 => TargetPoint0, 1 => TargetPoint1, _ => TargetPoint2 };
        public ulong GetTargetClientId(int index) => index switch { 0 => TargetClientId0, 1 => TargetClientId1, _ => TargetClientId2 };
        /// <summary>
        /// Clamps the received byte into the role catalog's range, so an out-of-range value becomes
        /// the last catalog role instead of an undefined enum value.
        /// </summary>
        public HeroRoleId GetTargetRole(int index) => (HeroRoleId)Mathf.Clamp((int)(index switch { 0 => TargetRole0, 1 => TargetRole1, _ => TargetRole2 }), 0, HeroRoleCatalog.All.Count - 1);
        public string GetTargetUserId(int index) => (index switch { 0 => TargetUserId0, 1 => TargetUserId1, _ => TargetUserId2 }).ToString();

        public void SetTarget(int index, Vector3 point, ulong clientId, HeroRoleId role, string stableUserId = null)
        {
            // Null or whitespace ids are stored as the default fixed string.
            FixedString64Bytes userId = string.IsNullOrWhiteSpace(stableUserId) ? default : new FixedString64Bytes(stableUserId);
            switch (index)
            {
                case 0: TargetPoint0 = point; TargetClientId0 = clientId; TargetRole0 = (byte)role; TargetUserId0 = userId; break;
                case 1: TargetPoint1 = point; TargetClientId1 = clientId; TargetRole1 = (byte)role; TargetUserId1 = userId; break;
                default: TargetPoint2 = point; TargetClientId2 = clientId; TargetRole2 = (byte)role; TargetUserId2 = userId; break;
            }
        }

        /// <summary>
        /// One method both reads and writes, so this field order is the wire format. Every slot is
        /// sent whatever the counts are.
        /// </summary>
        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref DirectionCount); serializer.SerializeValue(ref TargetCount);
            serializer.SerializeValue(ref Direction0); serializer.SerializeValue(ref Direction1); serializer.SerializeValue(ref Direction2); serializer.SerializeValue(ref Direction3);
            serializer.SerializeValue(ref TargetPoint0); serializer.SerializeValue(ref TargetPoint1); serializer.SerializeValue(ref TargetPoint2);
            serializer.SerializeValue(ref TargetClientId0); serializer.SerializeValue(ref TargetClientId1); serializer.SerializeValue(ref TargetClientId2);
            serializer.SerializeValue(ref TargetRole0); serializer.SerializeValue(ref TargetRole1); serializer.SerializeValue(ref TargetRole2);
            serializer.SerializeValue(ref TargetUserId0); serializer.SerializeValue(ref TargetUserId1); serializer.SerializeValue(ref TargetUserId2);
        }

        /// <summary>
        /// Unity's Vector3 == is approximate, so points differing by a tiny amount still compare
        /// equal.
        /// </summary>
        public bool Equals(BossRuneVolleyPlan other) => DirectionCount == other.DirectionCount && TargetCount == other.TargetCount
            && Direction0 == other.Direction0 && Direction1 == other.Direction1 && Direction2 == other.Direction2 && Direction3 == other.Direction3
            && TargetPoint0 == other.TargetPoint0 && TargetPoint1 == other.TargetPoint1 && TargetPoint2 == other.TargetPoint2
            && TargetClientId0 == other.TargetClientId0 && TargetClientId1 == other.TargetClientId1 && TargetClientId2 == other.TargetClientId2
            && TargetRole0 == other.TargetRole0 && TargetRole1 == other.TargetRole1 && TargetRole2 == other.TargetRole2
            && TargetUserId0.Equals(other.TargetUserId0) && TargetUserId1.Equals(other.TargetUserId1) && TargetUserId2.Equals(other.TargetUserId2);
    }

    /// <summary>
    /// Aim points for one rune release, derived either from a received volley
    /// plan or from a fan around a single target root.
    /// </summary>
    public readonly struct BossRuneLaunchPlan
    {
        // Aim height above the target so the arc rises and falls.
        public const float PartyCenterHeight = 0.45f;
        public const float PressureAimRange = 9f;
        /// <summary>
        /// Number of valid slots. A default instance has 0, so any GetAimPoint call on it throws.
        /// </summary>
        public readonly int Count;
        private readonly Vector3 point0, point1, point2, point3;
        private BossRuneLaunchPlan(int count, Vector3 point0, Vector3 point1, Vector3 point2, Vector3 point3)
        {
            Count = count; this.point0 = point0; this.point1 = point1; this.point2 = point2; this.point3 = point3;
        }

        public Vector3 GetAimPoint(int slot)
        {
            if (slot < 0 || slot >= Count) throw new ArgumentOutOfRangeException(nameof(slot));
            return slot switch { 0 => point0, 1 => point1, 2 => point2, _ => point3 };
        }

        /// <summary>
        /// Unit vector from the release origin to the aim point, pitch included. An origin within
        /// 0.001 units of the point throws.
        /// </summary>
        public Vector3 DirectionFrom(int slot, Vector3 releaseOrigin)
        {
            RequireFinite(releaseOrigin);
            var focus = GetAimPoint(slot) - releaseOrigin;
            if (focus.sqrMagnitude < 0.000001f)
                throw new ArgumentException("Release origin coincides with locked aim point");
            return focus.normalized;
        }

        /// <summary>
        /// Fan around the target root. Returns false when the root has no
        /// horizontal distance from the origin.
        /// </summary>
        public static bool TryFan(Vector3 warningOrigin, Vector3 targetRoot, Vector3 warningDirection,
                                  float spreadDegrees, out BossRuneLaunchPlan plan)
        {
            RequireFinite(warningOrigin);
            RequireFinite(targetRoot);
            var flatFocus = targetRoot - warningOrigin;
            flatFocus.y = 0f;
            plan = default;
            // This is the same range test Fan throws on, since a squared length of 1e-6 equals a
            // range of 0.001. Fan can then throw only for a non-finite direction or spread.
            if (flatFocus.sqrMagnitude < 0.000001f) return false;
            plan = Fan(warningOrigin, targetRoot, warningDirection, spreadDegrees);
            return true;
        }

        /// <summary>
        /// Three launch slots at the target's horizontal range, rotated by
        /// -spread, 0 and +spread, aimed at root height + PartyCenterHeight.
        /// </summary>
        public static BossRuneLaunchPlan Fan(Vector3 warningOrigin, Vector3 targetRoot,
                                             Vector3 warningDirection, float spreadDegrees)
        {
            RequireFinite(warningOrigin); RequireFinite(targetRoot); RequireFinite(warningDirection);
            if (!Finite(spreadDegrees)) throw new ArgumentException("Non-finite fan spread");
            // The root supplies only range and height; the points follow warningDirection.
            // Example: origin at zero, root (3, 0, 4), forward warning, spread 20 gives range 5
            // and a middle point at (0, 0.45, 5).
            var flatFocus = targetRoot - warningOrigin; flatFocus.y = 0f;
            float range = flatFocus.magnitude;
            if (range < 0.001f) throw new ArgumentException("Fan target has no horizontal range");
            // A warning direction with horizontal length 0.1 or less falls back to world forward.
            var forward = NetworkDirection(warningDirection, Vector3.forward, false);
            // The fourth slot is unused and stays zero.
            return new BossRuneLaunchPlan(3,
                AimPoint(-spreadDegrees, warningOrigin, targetRoot, forward, range),
                AimPoint(0f, warningOrigin, targetRoot, forward, range),
                AimPoint(spreadDegrees, warningOrigin, targetRoot, forward, range), default);
        }

        /// <summary>
        /// The first TargetCount points are the locked target points; the
        /// remaining points up to DirectionCount lie along the pressure lanes.
        /// </summary>
        public static BossRuneLaunchPlan Distributed(Vector3 warningOrigin, BossRuneVolleyPlan warning, float pressureRange)
        {
            RequireFinite(warningOrigin);
            // Rejects counts that the fixed fields cannot hold, more targets than lanes, and a
            // range that is non-finite or not positive.
            if (warning.DirectionCount < 1 || warning.DirectionCount > 4 || warning.TargetCount > 3
                || warning.TargetCount > warning.DirectionCount || !Finite(pressureRange) || pressureRange <= 0f)
                throw new ArgumentException("Invalid distributed launch plan");
            float height = warningOrigin.y;
            if (warning.TargetCount > 0)
            {
                height = 0f;
                // Every target point is checked for finiteness here, before Point reads them.
                for (int i = 0; i < warning.TargetCount; i++) { var target = warning.GetTargetPoint(i); RequireFinite(target); height += target.y; }
                // Mean target height. Example: targets at y 1 and 2 give 1.5, so pressure points
                // aim at 1.95.
                height /= warning.TargetCount;
            }
            return new BossRuneLaunchPlan(warning.DirectionCount, Point(0), Point(1), Point(2), Point(3));

            Vector3 Point(int slot)
            {
                // Slots past DirectionCount stay zero and cannot be reached through GetAimPoint.
                if (slot >= warning.DirectionCount) return default;
                if (slot < warning.TargetCount)
                {
                    var target = warning.GetTargetPoint(slot);
                    // Target lanes aim at the locked point itself, lifted by PartyCenterHeight,
                    // and ignore the lane direction.
                    return target + Vector3.up * PartyCenterHeight;
                }
                var direction = warning.GetDirection(slot); RequireFinite(direction);
                var flat = NetworkDirection(direction, Vector3.forward, false);
                // Pressure lanes aim pressureRange along the flattened lane, at the shared height.
                var point = warningOrigin + flat * pressureRange; point.y = height + PartyCenterHeight;
                return point;
            }
        }

        /// <summary>Normalises a direction, flattening it unless pitch is kept; degenerate input yields the fallback.</summary>
        public static Vector3 NetworkDirection(Vector3 direction, Vector3 fallback, bool preserveLockedPitch)
        {
            RequireFinite(direction); RequireFinite(fallback);
            // Flattening happens before the length test, so a near-vertical direction falls back
            // unless pitch is kept.
            if (!preserveLockedPitch) direction.y = 0f;
            return direction.sqrMagnitude > 0.01f ? direction.normalized : fallback;
        }

        private static Vector3 AimPoint(float angle, Vector3 warningOrigin, Vector3 targetRoot, Vector3 forward, float range)
        {
            // Rotates forward about world up, then scales it to range. Only the height comes from
            // the target root.
            var point = warningOrigin + Quaternion.Euler(0f, angle, 0f) * forward * range;
            point.y = targetRoot.y + PartyCenterHeight;
            return point;
        }

        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        private static void RequireFinite(Vector3 point)
        {
            if (!Finite(point.x) || !Finite(point.y) || !Finite(point.z)) throw new ArgumentException("Non-finite rune geometry");
        }
    }
}
