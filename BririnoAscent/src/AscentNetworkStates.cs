/*
 * Defines the value-type payloads that Unity Netcode sends for boss, enemy, rune and role events.
 * Each struct writes and reads its fields through NetworkSerialize, so one method handles both
 * directions and the order of its calls is the wire layout. The migration payload nests the adapt
 * state, the recovery pacing state, a volley plan and a four-slot projectile batch, and
 * serializing it descends into each of them. Most structs base IEquatable on a Sequence counter
 * alone, so a change to other fields only counts once that counter moves.
 */
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Bririno.Ascent
{
    /// <summary>
    /// Holds a follow-up action with its reason and a role bitmask. VolleySequence and Sequence are
    /// separate counters, and only Sequence takes part in equality.
    /// </summary>
    public struct NetworkBossRuneAdaptState : INetworkSerializable, System.IEquatable<NetworkBossRuneAdaptState>
    {
        public int VolleySequence;
        public int Sequence;
        public double ServerTime;
        public NetworkEnemyAction FollowUp;
        public BossRuneAdaptReason Reason;
        public byte RequiredRoleMask;

        /// <summary>
        /// The same method runs for reading and writing, so the call order is the byte layout.
        /// Reordering, adding or removing a line changes the format, and both peers must use the
        /// matching version of this struct.
        /// </summary>
        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref VolleySequence);
            serializer.SerializeValue(ref Sequence);
            serializer.SerializeValue(ref ServerTime);
            serializer.SerializeValue(ref FollowUp);
            serializer.SerializeValue(ref Reason);
            serializer.SerializeValue(ref RequiredRoleMask);
        }

        /// <summary>
        /// Two states with equal Sequence compare equal even if FollowUp, Reason or
        /// RequiredRoleMask differ. A sender that changes the content must also change Sequence, or
        /// the change is treated as no change.
        /// </summary>
        public bool Equals(NetworkBossRuneAdaptState other) => Sequence == other.Sequence;
    }

    /// <summary>
    /// Describes a timed pacing window that starts at ServerTime and lasts Duration, with a
    /// separate ResumeGraceDuration and an Active flag. Nothing here checks that the durations are
    /// non-negative.
    /// </summary>
    public struct NetworkBossRecoveryPacingState : INetworkSerializable, System.IEquatable<NetworkBossRecoveryPacingState>
    {
        public int Sequence;
        public double ServerTime;
        public float Duration;
        public float ResumeGraceDuration;
        public bool Active;
        public bool QueuedFollowUpPreserved;

        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref Sequence);
            serializer.SerializeValue(ref ServerTime);
            serializer.SerializeValue(ref Duration);
            serializer.SerializeValue(ref ResumeGraceDuration);
            serializer.SerializeValue(ref Active);
            serializer.SerializeValue(ref QueuedFollowUpPreserved);
        }

        /// <summary>
        /// Only Sequence is compared, so toggling Active without a new Sequence compares equal to
        /// the previous value.
        /// </summary>
        public bool Equals(NetworkBossRecoveryPacingState other) => Sequence == other.Sequence;
    }

    /// <summary>
    /// Active, Completed and TimedOut are independent bools. This struct does not prevent a
    /// combination such as both Completed and TimedOut being set.
    /// </summary>
    public struct NetworkBossExecutionState : INetworkSerializable, System.IEquatable<NetworkBossExecutionState>
    {
        public bool Active;
        public bool Completed;
        public bool TimedOut;
        public float Duration;
        public double ServerStartTime;
        public int Sequence;

        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref Active);
            serializer.SerializeValue(ref Completed);
            serializer.SerializeValue(ref TimedOut);
            serializer.SerializeValue(ref Duration);
            serializer.SerializeValue(ref ServerStartTime);
            serializer.SerializeValue(ref Sequence);
        }

        /// <summary>
        /// Equality ignores the three flags and the timing fields. Finishing or timing out
        /// therefore needs a new Sequence to register as a change.
        /// </summary>
        public bool Equals(NetworkBossExecutionState other) => Sequence == other.Sequence;
    }

    /// <summary>
    /// Fixed-capacity packet payload for the four-rune source leg.
    /// </summary>
    public struct NetworkRuneProjectileBatchState : INetworkSerializable, System.IEquatable<NetworkRuneProjectileBatchState>
    {
        /// <summary>
        /// Matches the four slot fields below. Get and Set do not read this constant, so changing
        /// it alone does not add slots.
        /// </summary>
        public const int Capacity = 4;

        /// <summary>
        /// Four named fields instead of an array keep the batch a fixed-size value with no heap
        /// allocation. Get and Set map indices onto them.
        /// </summary>
        public NetworkRuneProjectileState Slot0;
        public NetworkRuneProjectileState Slot1;
        public NetworkRuneProjectileState Slot2;
        public NetworkRuneProjectileState Slot3;

        /// <summary>
        /// Any index other than 0, 1 or 2 falls through to Slot3, including negatives and values
        /// past Capacity. For example, Get(-1) and Get(9) both return Slot3 and no exception is
        /// raised.
        /// </summary>
        public NetworkRuneProjectileState Get(int index)
        {
            return index switch
            {
                0 => Slot0,
                1 => Slot1,
                2 => Slot2,
                _ => Slot3
            };
        }

        /// <summary>
        /// Uses the same fallback as Get, so Set(6, s) silently overwrites Slot3. Callers must keep
        /// indices in 0..3 to avoid clobbering the last slot.
        /// </summary>
        public void Set(int index, NetworkRuneProjectileState state)
        {
            switch (index)
            {
                case 0: Slot0 = state; break;
                case 1: Slot1 = state; break;
                case 2: Slot2 = state; break;
                default: Slot3 = state; break;
            }
        }

        /// <summary>
        /// Counts a slot as spawned only when its SpawnSequence is positive. A default batch, with
        /// every SpawnSequence at 0, gives false, and negative values are treated the same as 0.
        /// </summary>
        public bool HasAnySpawn => Slot0.SpawnSequence > 0 || Slot1.SpawnSequence > 0 ||
                                   Slot2.SpawnSequence > 0 || Slot3.SpawnSequence > 0;

        /// <summary>
        /// Each slot serializes itself in slot order, so the batch layout is four projectile
        /// layouts back to back, always all four, even when slots are empty.
        /// </summary>
        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            Slot0.NetworkSerialize(serializer);
            Slot1.NetworkSerialize(serializer);
            Slot2.NetworkSerialize(serializer);
            Slot3.NetworkSerialize(serializer);
        }

        /// <summary>
        /// Unlike most structs here, equality checks all four slots through each slot's own Equals.
        /// A difference in any single slot makes the whole batch unequal.
        /// </summary>
        public bool Equals(NetworkRuneProjectileBatchState other) =>
            Slot0.Equals(other.Slot0) && Slot1.Equals(other.Slot1) &&
            Slot2.Equals(other.Slot2) && Slot3.Equals(other.Slot3);
    }

    /// <summary>
    /// Complete, already-resolved continuation payload.
    /// </summary>
    public struct NetworkBossRuneMigrationState : INetworkSerializable, System.IEquatable<NetworkBossRuneMigrationState>
    {
        /// <summary>
        /// Marks whether the payload carries a usable snapshot. It is serialized first and also
        /// takes part in equality, so clearing it counts as a change.
        /// </summary>
        public bool Valid;
        public int Archetype;
        public int PayloadRevision;
        public int Sequence;
        public Vector3 EnemyPosition;
        /// <summary>
        /// HealthFraction and PoiseFraction are plain floats. This struct does not clamp them to
        /// 0..1.
        /// </summary>
        public float HealthFraction;
        public float PoiseFraction;
        public int BossPhase;
        public float WeakPointRemaining;
        public NetworkEnemyAction PendingAction;
        public Vector3 PendingActionDirection;
        public float PendingActionRemaining;
        public float PendingActionDuration;
        public float ResidualHazardRemaining;
        public int BossPatternStep;
        public NetworkEnemyAction QueuedFollowUp;
        public int QueuedFollowUpVolleySequence;
        public bool TrinityRetaliationPending;
        public float PatternCooldownRemaining;
        public NetworkEnemyAction LastResolvedAction;
        public float LastResolvedActionAge;
        /// <summary>
        /// Each nested state travels with an Age float beside it: PendingAdapt/PendingAdaptAge,
        /// RecoveryPacing/RecoveryPacingAge and LastResolvedAction/LastResolvedActionAge.
        /// </summary>
        public NetworkBossRuneAdaptState PendingAdapt;
        public float PendingAdaptAge;
        public NetworkBossRecoveryPacingState RecoveryPacing;
        public float RecoveryPacingAge;
        /// <summary>
        /// A fixed-capacity string keeps the struct free of managed references. An id longer than
        /// the 64-byte buffer's capacity cannot be stored.
        /// </summary>
        public FixedString64Bytes CapturedHostUserId;
        public BossRuneVolleyPlan PendingFissurePlan;
        public NetworkRuneProjectileBatchState Projectiles;

        /// <summary>
        /// This is the longest layout in the file. Nested structs are written in place at their
        /// position, so the wire format also depends on their own NetworkSerialize order.
        /// </summary>
        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref Valid);
            serializer.SerializeValue(ref Archetype);
            serializer.SerializeValue(ref PayloadRevision);
            serializer.SerializeValue(ref Sequence);
            serializer.SerializeValue(ref EnemyPosition);
            serializer.SerializeValue(ref HealthFraction);
            serializer.SerializeValue(ref PoiseFraction);
            serializer.SerializeValue(ref BossPhase);
            serializer.SerializeValue(ref WeakPointRemaining);
            serializer.SerializeValue(ref PendingAction);
            serializer.SerializeValue(ref PendingActionDirection);
            serializer.SerializeValue(ref PendingActionRemaining);
            serializer.SerializeValue(ref PendingActionDuration);
            serializer.SerializeValue(ref ResidualHazardRemaining);
            serializer.SerializeValue(ref BossPatternStep);
            serializer.SerializeValue(ref QueuedFollowUp);
            serializer.SerializeValue(ref QueuedFollowUpVolleySequence);
            serializer.SerializeValue(ref TrinityRetaliationPending);
            serializer.SerializeValue(ref PatternCooldownRemaining);
            serializer.SerializeValue(ref LastResolvedAction);
            serializer.SerializeValue(ref LastResolvedActionAge);
            serializer.SerializeValue(ref PendingAdapt);
            serializer.SerializeValue(ref PendingAdaptAge);
            serializer.SerializeValue(ref RecoveryPacing);
            serializer.SerializeValue(ref RecoveryPacingAge);
            serializer.SerializeValue(ref CapturedHostUserId);
            // The plan is serialized by calling its NetworkSerialize directly rather than through
            // SerializeValue. Its bytes still land at this exact point in the stream.
            PendingFissurePlan.NetworkSerialize(serializer);
            // SerializeValue on an INetworkSerializable struct invokes its NetworkSerialize, which
            // writes all four projectile slots here.
            serializer.SerializeValue(ref Projectiles);
        }

        /// <summary>
        /// Only PayloadRevision, Valid and Sequence are compared. New position, health or
        /// projectile data with the same revision and sequence compares equal, so producers must
        /// bump PayloadRevision or Sequence when the content changes.
        /// </summary>
        public bool Equals(NetworkBossRuneMigrationState other) =>
            PayloadRevision == other.PayloadRevision && Valid == other.Valid && Sequence == other.Sequence;
    }

    /// <summary>
    /// Carries one hit's direction, strength, contact point and surface, plus whether poise broke.
    /// Sequence tells successive hits apart.
    /// </summary>
    public struct NetworkEnemyHitState : INetworkSerializable, System.IEquatable<NetworkEnemyHitState>
    {
        public Vector3 Direction;
        public float Strength;
        public bool PoiseBroken;
        public Vector3 ContactPoint;
        public EnemySurfaceType Surface;
        public int Sequence;

        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref Direction);
            serializer.SerializeValue(ref Strength);
            serializer.SerializeValue(ref PoiseBroken);
            serializer.SerializeValue(ref ContactPoint);
            serializer.SerializeValue(ref Surface);
            serializer.SerializeValue(ref Sequence);
        }

        /// <summary>
        /// Two hits with identical data but different Sequence are unequal, which lets repeated
        /// identical hits still register.
        /// </summary>
        public bool Equals(NetworkEnemyHitState other) => Sequence == other.Sequence;
    }

    /// <summary>
    /// A timed mark that starts at ServerStartTime and lasts Duration. ServerStartTime is a double,
    /// while Duration is a float.
    /// </summary>
    public struct NetworkRiftMarkState : INetworkSerializable, System.IEquatable<NetworkRiftMarkState>
    {
        public bool Active;
        public float Duration;
        public double ServerStartTime;
        public int Sequence;

        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref Active);
            serializer.SerializeValue(ref Duration);
            serializer.SerializeValue(ref ServerStartTime);
            serializer.SerializeValue(ref Sequence);
        }

        public bool Equals(NetworkRiftMarkState other) => Sequence == other.Sequence;
    }

    /// <summary>
    /// Identifies the target by a network object id and the source by a client id, both ulong.
    /// SourceActionSequence links back to the attacking action, separately from this event's own
    /// Sequence.
    /// </summary>
    public struct NetworkBasicAttackHitState : INetworkSerializable, System.IEquatable<NetworkBasicAttackHitState>
    {
        public byte SourceRole;
        public byte ComboStep;
        public NetworkBasicAttackHitResult Result;
        public Vector3 Position;
        public Vector3 Direction;
        public Vector3 EffectOrigin;
        public double ServerTime;
        public int Sequence;
        public int SourceActionSequence;
        public bool RiftMarkConsumed;
        /// <summary>
        /// RiftMarkBonusDamage sits alongside RiftMarkConsumed. Nothing here ties the bonus to zero
        /// when the flag is false.
        /// </summary>
        public float RiftMarkBonusDamage;
        public ulong TargetNetworkObjectId;
        public ulong SourceClientId;

        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref SourceRole);
            serializer.SerializeValue(ref ComboStep);
            serializer.SerializeValue(ref Result);
            serializer.SerializeValue(ref Position);
            serializer.SerializeValue(ref Direction);
            serializer.SerializeValue(ref EffectOrigin);
            serializer.SerializeValue(ref ServerTime);
            serializer.SerializeValue(ref Sequence);
            serializer.SerializeValue(ref SourceActionSequence);
            serializer.SerializeValue(ref RiftMarkConsumed);
            serializer.SerializeValue(ref RiftMarkBonusDamage);
            serializer.SerializeValue(ref TargetNetworkObjectId);
            serializer.SerializeValue(ref SourceClientId);
        }

        /// <summary>
        /// Equality ignores Result, position and target. A new hit must carry a new Sequence.
        /// </summary>
        public bool Equals(NetworkBasicAttackHitState other) => Sequence == other.Sequence;
    }

    /// <summary>
    /// HitIndex is a byte, so it ranges from 0 to 255. RiftMarkApplied pairs with RiftMarkDuration,
    /// the counterpart to the consumption fields on basic attack hits.
    /// </summary>
    public struct NetworkRoleSkillHitState : INetworkSerializable, System.IEquatable<NetworkRoleSkillHitState>
    {
        public byte SourceRole;
        public NetworkRoleSkillHitResult Result;
        public Vector3 Position;
        public Vector3 Direction;
        public double ServerTime;
        public int Sequence;
        public byte HitIndex;
        public bool RiftMarkApplied;
        public float RiftMarkDuration;
        public ulong SourceClientId;

        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref SourceRole);
            serializer.SerializeValue(ref Result);
            serializer.SerializeValue(ref Position);
            serializer.SerializeValue(ref Direction);
            serializer.SerializeValue(ref ServerTime);
            serializer.SerializeValue(ref Sequence);
            serializer.SerializeValue(ref HitIndex);
            serializer.SerializeValue(ref RiftMarkApplied);
            serializer.SerializeValue(ref RiftMarkDuration);
            serializer.SerializeValue(ref SourceClientId);
        }

        /// <summary>
        /// Only Sequence is compared, so multi-hit skills need a distinct Sequence per hit, not
        /// just a different HitIndex.
        /// </summary>
        public bool Equals(NetworkRoleSkillHitState other) => Sequence == other.Sequence;
    }

    /// <summary>
    /// IsDying is serialized first, followed by the impact direction, contact point, surface and
    /// the Duration of the death.
    /// </summary>
    public struct NetworkEnemyDeathState : INetworkSerializable, System.IEquatable<NetworkEnemyDeathState>
    {
        public bool IsDying;
        public Vector3 Direction;
        public Vector3 ContactPoint;
        public EnemySurfaceType Surface;
        public float Duration;
        public int Sequence;

        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref IsDying);
            serializer.SerializeValue(ref Direction);
            serializer.SerializeValue(ref ContactPoint);
            serializer.SerializeValue(ref Surface);
            serializer.SerializeValue(ref Duration);
            serializer.SerializeValue(ref Sequence);
        }

        /// <summary>
        /// Flipping IsDying with an unchanged Sequence compares equal.
        /// </summary>
        public bool Equals(NetworkEnemyDeathState other) => Sequence == other.Sequence;
    }

    /// <summary>
    /// Tracks an exposure window plus the last hit on it. Sequence identifies the window, and
    /// HitSequence counts hits within it.
    /// </summary>
    public struct NetworkBossWeakPointState : INetworkSerializable, System.IEquatable<NetworkBossWeakPointState>
    {
        public bool Active;
        public float Duration;
        public double ServerStartTime;
        public Vector3 LastHitPoint;
        public int Sequence;
        public int HitSequence;

        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref Active);
            serializer.SerializeValue(ref Duration);
            serializer.SerializeValue(ref ServerStartTime);
            serializer.SerializeValue(ref LastHitPoint);
            serializer.SerializeValue(ref Sequence);
            serializer.SerializeValue(ref HitSequence);
        }

        /// <summary>
        /// Equality also includes Active and HitSequence, so a new hit or a toggle of Active counts
        /// as a change even when Sequence stays the same.
        /// </summary>
        public bool Equals(NetworkBossWeakPointState other) =>
            Active == other.Active && Sequence == other.Sequence && HitSequence == other.HitSequence;
    }

    /// <summary>
    /// Position, damage and server time of a synergy trigger, distinguished by Sequence.
    /// </summary>
    public struct NetworkRoleSynergyState : INetworkSerializable, System.IEquatable<NetworkRoleSynergyState>
    {
        public Vector3 Position;
        public float Damage;
        public double ServerTime;
        public int Sequence;

        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref Position);
            serializer.SerializeValue(ref Damage);
            serializer.SerializeValue(ref ServerTime);
            serializer.SerializeValue(ref Sequence);
        }

        public bool Equals(NetworkRoleSynergyState other) => Sequence == other.Sequence;
    }

    /// <summary>
    /// RoleMask is a byte bitmask, and ExpiresAt is an absolute server time rather than a duration.
    /// </summary>
    public struct NetworkRoleSynergyChargeState : INetworkSerializable, System.IEquatable<NetworkRoleSynergyChargeState>
    {
        public byte RoleMask;
        public double ExpiresAt;
        public int Sequence;

        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref RoleMask);
            serializer.SerializeValue(ref ExpiresAt);
            serializer.SerializeValue(ref Sequence);
        }

        /// <summary>
        /// Compares RoleMask as well as Sequence, so adding or removing a role bit registers as a
        /// change without a new Sequence. A change to ExpiresAt alone does not.
        /// </summary>
        public bool Equals(NetworkRoleSynergyChargeState other) =>
            RoleMask == other.RoleMask && Sequence == other.Sequence;
    }
}
