/*
 * Packs a hero's blessing stacks into one uint, two bits per blessing at a shift of twice the
 * blessing id, and unpacks, checks and summarises that value. NetworkPositionHistory keeps a ring
 * buffer of timestamped positions and interpolates between them. Pack clamps each count to the
 * catalog maximum. IsValidSingleStackGain accepts a requested value only if it differs from the
 * current one by a single added stack on a role-compatible blessing, and TryAddStack builds such a
 * value and runs it through that check. Every loop walks BlessingCatalog.All, so bits of ids
 * outside the catalog play no part in totals, decoding or checks.
 */
using System;
using System.Collections.Generic;

namespace Bririno.Ascent
{
    public static class NetworkHeroBuildCodec
    {
        /// <summary>
        /// Two bits cap any blessing at 3 stacks and let a uint hold sixteen fields.
        /// </summary>
        private const int BitsPerBlessing = 2;
        private const uint StackMask = 0b11;

        public static uint Pack(IReadOnlyDictionary<BlessingId, int> stacks)
        {
            if (stacks == null) return 0;
            var packed = 0u;
            var definitions = BlessingCatalog.All;
            foreach (var definition in definitions)
            {
                // A missing key leaves value at 0, so absent blessings pack as zero.
                stacks.TryGetValue(definition.Id, out var value);
                var shift = (int)definition.Id * BitsPerBlessing;
                // Example: id 3 with 2 stacks is shifted by 6, giving 2 << 6 = 128.
                packed |= (uint)Math.Clamp(value, 0, definition.MaxStacks) << shift;
            }

            return packed;
        }

        /// <summary>
        /// A two-bit field can never exceed 3, so this only rejects fields above a catalog maximum
        /// lower than 3.
        /// </summary>
        public static bool IsStructurallyValid(uint packed)
        {
            var definitions = BlessingCatalog.All;
            foreach (var definition in definitions)
            {
                var stacks = GetStacks(packed, definition.Id);
                if (stacks > definition.MaxStacks) return false;
            }

            return true;
        }

        public static bool IsValidSingleStackGain(uint current, uint requested, HeroRoleId role)
        {
            if (!IsStructurallyValid(requested)) return false;
            // Exactly one more stack in total, together with the loop forbidding any field from
            // shrinking, means one field rose by exactly one. Example: current fields (1,0) and
            // requested (0,2) pass this count check but fail the loop because the first field
            // dropped.
            if (TotalStacks(requested) != TotalStacks(current) + 1) return false;

            var definitions = BlessingCatalog.All;
            foreach (var definition in definitions)
            {
                var beforeStacks = GetStacks(current, definition.Id);
                var afterStacks = GetStacks(requested, definition.Id);
                if (afterStacks < beforeStacks) return false;
                if (afterStacks > beforeStacks && !definition.IsCompatible(role)) return false;
            }

            return true;
        }

        public static int GetStacks(uint packed, BlessingId id)
            => (int)((packed >> ((int)id * BitsPerBlessing)) & StackMask);

        public static int TotalStacks(uint packed)
        {
            var total = 0;
            var definitions = BlessingCatalog.All;
            foreach (var definition in definitions)
                total += GetStacks(packed, definition.Id);
            return total;
        }

        /// <summary>
        /// Blessings with zero stacks are left out, and the rest follow catalog order.
        /// </summary>
        public static CheckpointBlessing[] Decode(uint packed)
        {
            var result = new List<CheckpointBlessing>();
            var definitions = BlessingCatalog.All;
            foreach (var definition in definitions)
            {
                var stacks = GetStacks(packed, definition.Id);
                if (stacks <= 0) continue;
                result.Add(new CheckpointBlessing
                {
                    id = (int)definition.Id,
                    stacks = stacks
                });
            }

            return result.ToArray();
        }

        public static Dictionary<BlessingId, int> DecodeDictionary(uint packed)
        {
            var result = new Dictionary<BlessingId, int>();
            var definitions = BlessingCatalog.All;
            foreach (var definition in definitions)
            {
                var stacks = GetStacks(packed, definition.Id);
                if (stacks > 0) result[definition.Id] = stacks;
            }

            return result;
        }

        public static bool TryAddStack(uint packed, BlessingId id, HeroRoleId role, out uint result)
        {
            // On the early rejections the out value is the unchanged input.
            result = packed;
            var definition = BlessingCatalog.Get(id);
            if (definition == null || !definition.IsCompatible(role)) return false;

            var current = GetStacks(packed, id);
            if (current >= definition.MaxStacks) return false;
            var shift = (int)id * BitsPerBlessing;
            // Clears the blessing's two-bit field, then writes the incremented count. Example: id
            // 2 with 1 stack uses shift 4, clears bits worth 48 and ORs in 2 << 4 = 32.
            result = (packed & ~(StackMask << shift)) | ((uint)(current + 1) << shift);
            // Re-checking the whole value also fails if any other field of packed already exceeds
            // its maximum.
            return IsValidSingleStackGain(packed, result, role);
        }

        public static string Summary(uint packed)
        {
            // A nonzero value whose only set bits fall outside catalog ids yields an empty string
            // instead.
            if (packed == 0) return "NO BLESSINGS";
            var definitions = BlessingCatalog.All;
            var output = new System.Text.StringBuilder();
            foreach (var definition in definitions)
            {
                var stacks = GetStacks(packed, definition.Id);
                if (stacks <= 0) continue;
                if (output.Length > 0) output.Append(" · ");
                output.Append(BlessingCatalog.KoreanName(definition.Id)).Append(" ×").Append(stacks);
            }

            return output.ToString();
        }
    }

    /// <summary>
    /// Holds up to 32 samples. Once it is full, each new sample overwrites the oldest.
    /// </summary>
    public sealed class NetworkPositionHistory
    {
        private const int Capacity = 32;
        private readonly double[] times = new double[Capacity];
        private readonly UnityEngine.Vector3[] positions = new UnityEngine.Vector3[Capacity];
        private int count;
        /// <summary>
        /// next is the slot the next write goes to, so the newest sample sits one slot before it.
        /// </summary>
        private int next;

        public void Record(double serverTime, UnityEngine.Vector3 position)
        {
            if (count > 0)
            {
                var latest = (next - 1 + Capacity) % Capacity;
                // A sample that is not newer than the latest one replaces only that position and
                // keeps its time, so stored times stay ascending.
                if (serverTime <= times[latest])
                {
                    positions[latest] = position;
                    return;
                }
            }

            times[next] = serverTime;
            positions[next] = position;
            next = (next + 1) % Capacity;
            if (count < Capacity) count++;
        }

        public bool TrySample(double serverTime, out UnityEngine.Vector3 position)
        {
            position = default;
            if (count == 0) return false;
            var before = false;
            var after = false;
            var beforeTime = double.MinValue;
            var afterTime = double.MaxValue;
            var beforePosition = default(UnityEngine.Vector3);
            var afterPosition = default(UnityEngine.Vector3);
            // Walks from newest to oldest and keeps the latest sample at or before the query time
            // and the earliest at or after it.
            for (var offset = 0; offset < count; offset++)
            {
                var index = (next - 1 - offset + Capacity) % Capacity;
                var sampleTime = times[index];
                if (sampleTime <= serverTime && sampleTime > beforeTime)
                {
                    before = true;
                    beforeTime = sampleTime;
                    beforePosition = positions[index];
                }

                if (sampleTime >= serverTime && sampleTime < afterTime)
                {
                    after = true;
                    afterTime = sampleTime;
                    afterPosition = positions[index];
                }
            }

            // A query older than every sample gets the earliest later sample. Because count is
            // nonzero, one side is always found.
            if (!before)
            {
                position = afterPosition;
                return after;
            }

            // A query newer than every sample holds the newest position without extrapolating.
            if (!after)
            {
                position = beforePosition;
                return true;
            }

            // An exact time match sets both neighbours to the same sample, so span is 0. Example:
            // (0,0,0) at 1.0 and (2,0,0) at 1.2, queried at 1.05, give t = 0.25 and (0.5,0,0).
            var span = afterTime - beforeTime;
            position = span <= 0.0001
                ? beforePosition
                : UnityEngine.Vector3.Lerp(beforePosition, afterPosition, UnityEngine.Mathf.Clamp01((float)((serverTime - beforeTime) / span)));
            return true;
        }
    }
}
