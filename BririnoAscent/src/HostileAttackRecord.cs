/*
 * Describes hostile attack areas on the ground plane and tests points and movement paths against
 * them. A record stores one attack as a circle, a straight band or a swept segment. The history
 * keeps the latest 64 records in a ring buffer, and the geometry helpers do the hit math, dropping
 * the height axis before measuring. TryHit picks the helper that matches the record's shape and
 * also reports how far along the attack the point lies.
 */
using UnityEngine;

namespace Bririno.Ascent
{
    /// <summary>
    /// DirectionOrEnd and Radius change meaning with Shape. For Line they hold the direction and
    /// the half width, and for SweptSegment the end point and the radius. Circle uses only Origin
    /// and Radius.
    /// </summary>
    public readonly struct HostileAttackRecord
    {
        public readonly int Sequence;
        public readonly NetworkEnemyAction Action;
        public readonly HostileAttackShape Shape;
        public readonly Vector3 Origin;
        public readonly Vector3 DirectionOrEnd;
        public readonly float Length;
        public readonly float Radius;
        public readonly double ServerTime;

        HostileAttackRecord(int sequence, NetworkEnemyAction action, HostileAttackShape shape,
            Vector3 origin, Vector3 directionOrEnd, float length, float radius, double serverTime)
        {
            Sequence = sequence; Action = action; Shape = shape; Origin = origin;
            DirectionOrEnd = directionOrEnd; Length = length; Radius = radius; ServerTime = serverTime;
        }

        public static HostileAttackRecord Circle(int sequence, NetworkEnemyAction action, Vector3 origin, float radius, double serverTime) =>
            new HostileAttackRecord(sequence, action, HostileAttackShape.Circle, origin,
                Vector3.zero, 0f, radius, serverTime);

        public static HostileAttackRecord Line(int sequence, NetworkEnemyAction action, Vector3 origin,
            Vector3 direction, float length, float halfWidth, double serverTime) =>
            new HostileAttackRecord(sequence, action, HostileAttackShape.Line, origin, direction,
                length, halfWidth, serverTime);

        public static HostileAttackRecord SweptSegment(int sequence, NetworkEnemyAction action, Vector3 from, Vector3 to, float radius, double serverTime) =>
            new HostileAttackRecord(sequence, action, HostileAttackShape.SweptSegment, from, to, 0f, radius, serverTime);

        /// <summary>
        /// Progress runs from 0 to 1 along the attack and stays 0 for circles. Example: a line from
        /// the origin toward +z with length 10, hit at (0,0,4), gives 0.4. The max with 0.001 keeps
        /// a zero length from dividing by zero.
        /// </summary>
        public bool TryHit(Vector3 point, out float progress)
        {
            progress = 0f;
            if (Shape == HostileAttackShape.Circle) return HostileAttackGeometry.InsideCircle(point, Origin, Radius);
            if (Shape == HostileAttackShape.Line)
            {
                if (!HostileAttackGeometry.InsideLine(point, Origin, DirectionOrEnd, Length, Radius)) return false;
                var direction = DirectionOrEnd; direction.y = 0f; direction.Normalize();
                progress = Mathf.Clamp01(Vector3.Dot(point - Origin, direction) / Mathf.Max(0.001f, Length));
                return true;
            }
            // Any shape other than Circle or Line falls through to the swept-segment test. Its
            // progress is the clamped position of the closest point along the segment.
            return HostileAttackGeometry.SegmentHitProgress(Origin, DirectionOrEnd, point, Radius, out progress);
        }
    }

    /// <summary>
    /// Ring buffer: next is the slot the next record writes to, and once 64 records exist each new
    /// one overwrites the oldest.
    /// </summary>
    public sealed class HostileAttackHistory
    {
        const int Capacity = 64;
        readonly HostileAttackRecord[] records = new HostileAttackRecord[Capacity];
        int next;
        public int Count { get; private set; }
        /// <summary>
        /// Steps back one slot with wraparound. After a write into slot 63, next is 0 and Latest
        /// reads slot 63. With nothing recorded it returns the default record.
        /// </summary>
        public HostileAttackRecord Latest => Count == 0 ? default : records[(next - 1 + Capacity) % Capacity];
        public void Record(HostileAttackRecord attack)
        {
            records[next] = attack;
            next = (next + 1) % Capacity;
            if (Count < Capacity) Count++;
        }
    }

    public static class HostileAttackGeometry
    {
        public static bool InsideCircle(Vector3 point, Vector3 origin, float radius)
        {
            var delta = point - origin; delta.y = 0f;
            return delta.sqrMagnitude <= radius * radius;
        }

        /// <summary>
        /// The band starts at origin and runs length units along direction, with halfWidth on each
        /// side. Its ends are flat, so a point behind the origin or past length misses even when it
        /// lies within halfWidth of the axis. A near-zero direction counts as a miss.
        /// </summary>
        public static bool InsideLine(Vector3 point, Vector3 origin, Vector3 direction, float length, float halfWidth)
        {
            direction.y = 0f;
            if (direction.sqrMagnitude <= .0001f) return false;
            direction.Normalize();
            var delta = point - origin; delta.y = 0f;
            float along = Vector3.Dot(delta, direction);
            return along >= 0f && along <= length && (delta - direction * along).sqrMagnitude <= halfWidth * halfWidth;
        }

        /// <summary>
        /// Signed distance to the same rectangle: positive outside, and negative inside by the
        /// depth to the nearest edge. With origin at zero, direction +z, length 10 and half width
        /// 1, the point (3,0,5) gives 2 and (0,0,5) gives -1. A near-zero direction or a negative
        /// length returns negative infinity.
        /// </summary>
        public static float SignedFiniteLineClearance(Vector3 point, Vector3 origin, Vector3 direction, float length, float halfWidth)
        {
            direction.y = 0f;
            if (direction.sqrMagnitude <= .0001f || length < 0f) return float.NegativeInfinity;
            direction.Normalize();
            var delta = point - origin; delta.y = 0f;
            float along = Vector3.Dot(delta, direction);
            float longitudinal = Mathf.Max(-along, along - length);
            float lateral = (delta - direction * along).magnitude - Mathf.Abs(halfWidth);
            float outsideLongitudinal = Mathf.Max(0f, longitudinal);
            float outsideLateral = Mathf.Max(0f, lateral);
            return Mathf.Sqrt(outsideLongitudinal * outsideLongitudinal + outsideLateral * outsideLateral) +
                Mathf.Min(0f, Mathf.Max(longitudinal, lateral));
        }

        /// <summary>
        /// Clips the moving segment's parameter range, 0 to 1, against the rectangle's two slabs:
        /// one along the direction and one across it. Any range left over means the path touches
        /// the band. When that misses and reserve is positive, the path still counts as a hit if it
        /// passes within reserve of any of the four rectangle edges.
        /// </summary>
        public static bool SegmentIntersectsLine(Vector3 from, Vector3 to, Vector3 origin, Vector3 direction, float length, float halfWidth, float reserve)
        {
            direction.y = 0f;
            if (direction.sqrMagnitude <= .0001f) return false;
            direction.Normalize();
            var right = new Vector3(-direction.z, 0f, direction.x);
            var delta = from - origin; delta.y = 0f;
            var motion = to - from; motion.y = 0f;
            float enter = 0f, leave = 1f;
            reserve = Mathf.Max(0f, reserve);
            if (ClipSegmentAxis(Vector3.Dot(delta, direction), Vector3.Dot(motion, direction),
                    0f, length, ref enter, ref leave) &&
                ClipSegmentAxis(Vector3.Dot(delta, right), Vector3.Dot(motion, right),
                    -halfWidth, halfWidth, ref enter, ref leave)) return true;
            if (reserve <= 0f) return false;
            // Flattened here because the reserve checks measure full three-dimensional distances.
            origin.y = to.y = from.y = 0f;
            var left = origin - right * halfWidth;
            var farRight = origin + right * halfWidth;
            var farLeft = farRight + direction * length;
            var nearLeft = left + direction * length;
            return SegmentsWithinReserve(from, to, left, farRight, reserve) ||
                SegmentsWithinReserve(from, to, farRight, farLeft, reserve) ||
                SegmentsWithinReserve(from, to, farLeft, nearLeft, reserve) ||
                SegmentsWithinReserve(from, to, nearLeft, left, reserve);
        }

        /// <summary>
        /// Compares each endpoint against the other segment, so only endpoint-to-segment distances
        /// are measured.
        /// </summary>
        static bool SegmentsWithinReserve(Vector3 from, Vector3 to, Vector3 edgeFrom, Vector3 edgeTo, float reserve)
        {
            return SegmentHitProgress(from, to, edgeFrom, reserve, out _) ||
                SegmentHitProgress(from, to, edgeTo, reserve, out _) ||
                SegmentHitProgress(edgeFrom, edgeTo, from, reserve, out _) ||
                SegmentHitProgress(edgeFrom, edgeTo, to, reserve, out _);
        }

        /// <summary>
        /// Narrows enter and leave to the part of the segment whose projection lies between minimum
        /// and maximum. Example: start -2, delta 4 and range 0 to 10 give 0.5 and 3, so enter
        /// becomes 0.5 and leave stays 1. A motion nearly parallel to the axis leaves the window
        /// unchanged and only checks the start.
        /// </summary>
        static bool ClipSegmentAxis(float start, float delta, float minimum, float maximum,
            ref float enter, ref float leave)
        {
            if (Mathf.Abs(delta) < .000001f) return start >= minimum && start <= maximum;
            float first = (minimum - start) / delta;
            float second = (maximum - start) / delta;
            if (first > second) (first, second) = (second, first);
            enter = Mathf.Max(enter, first);
            leave = Mathf.Min(leave, second);
            return enter <= leave;
        }

        /// <summary>
        /// Finds the closest point on the segment by projecting and clamping. A segment shorter
        /// than 0.01 is treated as the single point from, with progress 0.
        /// </summary>
        public static bool SegmentHitProgress(Vector3 from, Vector3 to, Vector3 point, float radius, out float progress)
        {
            var motion = to - from;
            float lengthSqr = motion.sqrMagnitude;
            progress = lengthSqr <= .0001f ? 0f : Mathf.Clamp01(Vector3.Dot(point - from, motion) / lengthSqr);
            return (point - (from + motion * progress)).sqrMagnitude <= radius * radius;
        }

        /// <summary>
        /// Half-open window: a time equal to end falls outside it.
        /// </summary>
        public static bool InsideTimeWindow(double time, double start, double end) => time >= start && time < end;
    }
}
