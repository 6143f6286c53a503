/*
 * Picks horizontal directions relative to the lanes of a volley plan and measures angular gaps,
 * without touching scene state. SelectPressureDirection and FindSafeDirections both score each
 * candidate with MinimumAngle, the smallest gap to any plan lane, and keep the highest score. The
 * separation methods report the closest pairs of lanes.
 */
using UnityEngine;

namespace Bririno.Ascent
{
    /// <summary>
    /// Pure geometry helpers over a host rune volley plan.
    /// </summary>
    public static class BossRuneVolleyGeometry
    {
        // Candidate yaw offsets around the party axis; the candidate farthest
        // from every lane in the plan wins.
        private static readonly float[] PressureOffsets = { -58f, 58f, -42f, 42f, -28f, 28f };

        /// <summary>
        /// Ties keep the earlier offset. With an empty plan every candidate scores 180, so -58
        /// wins.
        /// </summary>
        public static Vector3 SelectPressureDirection(Vector3 origin, Vector3 partyCenter, BossRuneVolleyPlan plan)
        {
            var centre = Flatten(partyCenter - origin);
            var best = Quaternion.Euler(0f, PressureOffsets[0], 0f) * centre;
            // Starts below any real angle so the first candidate is always accepted.
            float bestAngle = -1f;
            foreach (float offset in PressureOffsets)
            {
                var candidate = Quaternion.Euler(0f, offset, 0f) * centre;
                float angle = MinimumAngle(candidate, plan);
                if (angle > bestAngle) { bestAngle = angle; best = candidate; }
            }
            return best.normalized;
        }

        /// <summary>The two safest directions; the second stays at least 60 degrees from the first.</summary>
        public static void FindSafeDirections(BossRuneVolleyPlan plan, out Vector3 first, out Vector3 second)
        {
            first = FindSafest(plan, Vector3.zero);
            second = FindSafest(plan, first);
        }

        private static Vector3 FindSafest(BossRuneVolleyPlan plan, Vector3 excluded)
        {
            // Tries 24 yaws every 15 degrees from world forward. A zero excluded vector, as on the
            // first call, disables the 60 degree exclusion.
            var best = Vector3.forward; float bestAngle = -1f;
            for (int i = 0; i < 24; i++)
            {
                var candidate = Quaternion.Euler(0f, i * 15f, 0f) * Vector3.forward;
                if (excluded.sqrMagnitude > 0.01f && Mathf.Abs(Vector3.SignedAngle(excluded, candidate, Vector3.up)) < 60f)
                    continue;
                float angle = MinimumAngle(candidate, plan);
                if (angle > bestAngle) { bestAngle = angle; best = candidate; }
            }
            return best;
        }

        public static float MinimumLaneSeparation(BossRuneVolleyPlan plan)
        {
            float result = 180f;
            for (int i = 0; i < plan.DirectionCount; i++)
                for (int j = i + 1; j < plan.DirectionCount; j++)
                    result = Mathf.Min(result, Mathf.Abs(Vector3.SignedAngle(plan.GetDirection(i), plan.GetDirection(j), Vector3.up)));
            // Fewer than two lanes report 180, the widest possible gap.
            return plan.DirectionCount > 1 ? result : 180f;
        }

        public static float PressureLaneSeparation(BossRuneVolleyPlan plan)
        {
            // Only the last lane counts as pressure. The method returns 180 when no lane lies
            // beyond the targets or there are no targets.
            if (plan.DirectionCount <= plan.TargetCount || plan.TargetCount == 0) return 180f;
            var pressure = plan.GetDirection(plan.DirectionCount - 1);
            float result = 180f;
            for (int i = 0; i < plan.TargetCount; i++)
                result = Mathf.Min(result, Mathf.Abs(Vector3.SignedAngle(pressure, plan.GetDirection(i), Vector3.up)));
            return result;
        }

        private static float MinimumAngle(Vector3 candidate, BossRuneVolleyPlan plan)
        {
            float result = 180f;
            for (int i = 0; i < plan.DirectionCount; i++)
                result = Mathf.Min(result, Mathf.Abs(Vector3.SignedAngle(candidate, plan.GetDirection(i), Vector3.up)));
            return result;
        }

        private static Vector3 Flatten(Vector3 direction)
        {
            direction.y = 0f;
            // A horizontal length of 0.1 or less falls back to world forward.
            return direction.sqrMagnitude > 0.01f ? direction.normalized : Vector3.forward;
        }
    }
}
