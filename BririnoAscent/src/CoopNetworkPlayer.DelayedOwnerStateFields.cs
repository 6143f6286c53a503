/*
 * Declares the read-only fields of a nested snapshot of owner state: position, facing, role,
 * build, revive flag and combat action data, stamped with the time it falls due.
 */
using System;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Bririno.Ascent
{
    public sealed partial class CoopNetworkPlayer : NetworkBehaviour
    {
        private readonly partial struct DelayedOwnerState
        {
            public readonly Vector3 Position;
            public readonly Vector3 Forward;
            public readonly int Role;
            public readonly uint Build;
            public readonly bool ReviveApproach;
            public readonly NetworkCombatAction Action;
            public readonly int ActionSequence;
            public readonly bool DashCancelledAttack;
            /// <summary>
            /// Read-only like the other fields.
            /// </summary>
            public readonly float DueTime;
        }
    }
}
