/*
 * Defines small value types that Netcode for GameObjects writes to and reads from a network
 * buffer. Each one describes a single event or presentation state, such as a revive interruption,
 * a survival outcome, a downed state, a skill, a dash, an attack or a skill release. Every type
 * carries a ServerTime and an int Sequence next to its payload. Each type has one NetworkSerialize
 * method that handles both directions. Equality differs by type: two types compare only Sequence,
 * and the rest compare every field with small tolerances on floating values.
 */
using System;
using Bririno.Ascent;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Bririno.Ascent
{
    /// <summary>
    /// Equality rests on Sequence alone, so two interruptions with the same Sequence compare equal
    /// even when Reason, target or ServerTime differ.
    /// </summary>
    public struct NetworkReviveInterruptionEvent : INetworkSerializable, IEquatable<NetworkReviveInterruptionEvent>
    {
        public NetworkReviveInterruptionReason Reason;
        public ulong TargetNetworkObjectId;
        public double ServerTime;
        public int Sequence;

        /// <summary>
        /// The serializer decides whether this call reads or writes, so the order of these calls is
        /// the byte layout. Reordering them on one peer only would make the other peer read values
        /// into the wrong fields.
        /// </summary>
        public void NetworkSerialize<T>(BufferSerializer<T> serializer)
            where T : IReaderWriter
        {
            serializer.SerializeValue(ref Reason);
            serializer.SerializeValue(ref TargetNetworkObjectId);
            serializer.SerializeValue(ref ServerTime);
            serializer.SerializeValue(ref Sequence);
        }

        public bool Equals(NetworkReviveInterruptionEvent other)
        {
            return Sequence == other.Sequence;
        }
    }

    /// <summary>
    /// Carries the result of an enemy attack together with the damage applied and where the hit
    /// came from.
    /// </summary>
    public struct NetworkSurvivalEvent : INetworkSerializable, IEquatable<NetworkSurvivalEvent>
    {
        public NetworkSurvivalOutcome Outcome;
        public NetworkEnemyAction AttackAction;
        public float AppliedDamage;
        public Vector3 HitSource;
        public double ServerTime;
        public int Sequence;

        public void NetworkSerialize<T>(BufferSerializer<T> serializer)
            where T : IReaderWriter
        {
            serializer.SerializeValue(ref Outcome);
            serializer.SerializeValue(ref AttackAction);
            serializer.SerializeValue(ref AppliedDamage);
            serializer.SerializeValue(ref HitSource);
            serializer.SerializeValue(ref ServerTime);
            serializer.SerializeValue(ref Sequence);
        }

        /// <summary>
        /// Compares every field. Mathf.Approximately tolerates float rounding in AppliedDamage, and
        /// Vector3 == uses Unity's approximate comparison. ServerTime matches within one
        /// microsecond, so 10.0000005 equals 10.0 but 10.000002 does not.
        /// </summary>
        public bool Equals(NetworkSurvivalEvent other)
        {
            return Sequence == other.Sequence
                && Outcome == other.Outcome
                && AttackAction == other.AttackAction
                && Mathf.Approximately(AppliedDamage, other.AppliedDamage)
                && HitSource == other.HitSource
                && Math.Abs(ServerTime - other.ServerTime) <= 0.000001d;
        }
    }

    /// <summary>
    /// As with the revive event, equality looks only at Sequence. A value that flips IsDowned but
    /// keeps the same Sequence therefore compares equal to the old one.
    /// </summary>
    public struct NetworkDownedPresentationState : INetworkSerializable, IEquatable<NetworkDownedPresentationState>
    {
        public bool IsDowned;
        public Vector3 HitSource;
        public double ServerTime;
        public int Sequence;

        public void NetworkSerialize<T>(BufferSerializer<T> serializer)
            where T : IReaderWriter
        {
            serializer.SerializeValue(ref IsDowned);
            serializer.SerializeValue(ref HitSource);
            serializer.SerializeValue(ref ServerTime);
            serializer.SerializeValue(ref Sequence);
        }

        public bool Equals(NetworkDownedPresentationState other)
        {
            return Sequence == other.Sequence;
        }
    }

    public struct NetworkSkillPresentationState : INetworkSerializable, IEquatable<NetworkSkillPresentationState>
    {
        public int Role;
        public Vector3 Direction;
        public double ServerTime;
        public int Sequence;
        /// <summary>
        /// Because Cancelled takes part in equality, a state that differs from an earlier one only
        /// by this flag compares unequal.
        /// </summary>
        public bool Cancelled;

        public void NetworkSerialize<T>(BufferSerializer<T> serializer)
            where T : IReaderWriter
        {
            serializer.SerializeValue(ref Role);
            serializer.SerializeValue(ref Direction);
            serializer.SerializeValue(ref ServerTime);
            serializer.SerializeValue(ref Sequence);
            // Cancelled is written last, after Sequence; readers must expect it in that position.
            serializer.SerializeValue(ref Cancelled);
        }

        public bool Equals(NetworkSkillPresentationState other)
        {
            // Sequence is checked first, so states from different sequences fail fast. The
            // Direction and ServerTime checks tolerate small floating-point drift.
            return Sequence == other.Sequence
                && Cancelled == other.Cancelled
                && Role == other.Role
                && Direction == other.Direction
                && Math.Abs(ServerTime - other.ServerTime) <= 0.000001d;
        }
    }

    public struct NetworkDashPresentationState : INetworkSerializable, IEquatable<NetworkDashPresentationState>
    {
        public Vector3 Origin;
        public Vector3 Direction;
        public double ServerTime;
        public int Sequence;
        /// <summary>
        /// Serialized after Sequence and included in equality, so a dash that differs only in
        /// whether it cancelled an attack counts as a new state.
        /// </summary>
        public bool CancelledAttack;

        public void NetworkSerialize<T>(BufferSerializer<T> serializer)
            where T : IReaderWriter
        {
            serializer.SerializeValue(ref Origin);
            serializer.SerializeValue(ref Direction);
            serializer.SerializeValue(ref ServerTime);
            serializer.SerializeValue(ref Sequence);
            serializer.SerializeValue(ref CancelledAttack);
        }

        public bool Equals(NetworkDashPresentationState other)
        {
            return Sequence == other.Sequence
                && Origin == other.Origin
                && Direction == other.Direction
                && CancelledAttack == other.CancelledAttack
                && Math.Abs(ServerTime - other.ServerTime) <= 0.000001d;
        }
    }

    public struct NetworkAttackPresentationState : INetworkSerializable, IEquatable<NetworkAttackPresentationState>
    {
        public Vector3 Origin;
        public Vector3 Direction;
        /// <summary>
        /// ContactPoint is serialized between Direction and ServerTime; this three-vector prefix
        /// must stay in the same order on every peer.
        /// </summary>
        public Vector3 ContactPoint;
        public double ServerTime;
        public int Sequence;
        /// <summary>
        /// A byte, so the combo step is limited to 0 through 255 and takes one byte on the wire.
        /// </summary>
        public byte ComboStep;

        public void NetworkSerialize<T>(BufferSerializer<T> serializer)
            where T : IReaderWriter
        {
            serializer.SerializeValue(ref Origin);
            serializer.SerializeValue(ref Direction);
            serializer.SerializeValue(ref ContactPoint);
            serializer.SerializeValue(ref ServerTime);
            serializer.SerializeValue(ref Sequence);
            serializer.SerializeValue(ref ComboStep);
        }

        /// <summary>
        /// Every payload field counts toward equality, including ComboStep and ContactPoint. Two
        /// attacks with equal Sequence but different combo steps therefore compare unequal.
        /// </summary>
        public bool Equals(NetworkAttackPresentationState other)
        {
            return Sequence == other.Sequence
                && Origin == other.Origin
                && Direction == other.Direction
                && ContactPoint == other.ContactPoint
                && ComboStep == other.ComboStep
                && Math.Abs(ServerTime - other.ServerTime) <= 0.000001d;
        }
    }

    public struct NetworkSkillReleaseState : INetworkSerializable, IEquatable<NetworkSkillReleaseState>
    {
        public int Role;
        public Vector3 Direction;
        public double ServerTime;
        public int Sequence;
        /// <summary>
        /// Part of both the wire layout, written last, and equality. A release that differs only in
        /// projectile count is a distinct state.
        /// </summary>
        public int ProjectileCount;

        public void NetworkSerialize<T>(BufferSerializer<T> serializer)
            where T : IReaderWriter
        {
            serializer.SerializeValue(ref Role);
            serializer.SerializeValue(ref Direction);
            serializer.SerializeValue(ref ServerTime);
            serializer.SerializeValue(ref Sequence);
            serializer.SerializeValue(ref ProjectileCount);
        }

        public bool Equals(NetworkSkillReleaseState other)
        {
            // Role and ProjectileCount are compared exactly as ints. Direction and ServerTime use
            // the same approximate checks as the other presentation states.
            return Sequence == other.Sequence
                && Role == other.Role
                && Direction == other.Direction
                && ProjectileCount == other.ProjectileCount
                && Math.Abs(ServerTime - other.ServerTime) <= 0.000001d;
        }
    }
}
