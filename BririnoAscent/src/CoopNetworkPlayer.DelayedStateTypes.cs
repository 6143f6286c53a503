/*
 * Immutable value types nested in CoopNetworkPlayer. Three stamp a float DueTime onto a snapshot:
 * owner movement and combat state, downed-state revive data, or a survival event. A fourth pairs a
 * double server time with a combo step.
 */
using System;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public sealed partial class CoopNetworkPlayer : NetworkBehaviour
    {
        private readonly partial struct DelayedOwnerState
        {
            /// <summary>
            /// Parameters take reviveApproach before action, unlike the assignment order, so
            /// positional callers must follow the parameter order.
            /// </summary>
            public DelayedOwnerState(Vector3 position, Vector3 forward, int role, uint build, bool reviveApproach, NetworkCombatAction action, int actionSequence, bool dashCancelledAttack, float dueTime)
            {
                Position = position;
                Forward = forward;
                Role = role;
                Build = build;
                Action = action;
                ActionSequence = actionSequence;
                DashCancelledAttack = dashCancelledAttack;
                ReviveApproach = reviveApproach;
                DueTime = dueTime;
            }
        }

        /// <summary>
        /// DownedUntil is a double like ServerTime, while ReviveProgress, Duration and DueTime are
        /// floats.
        /// </summary>
        private readonly struct DelayedDownedMirror
        {
            public readonly float ReviveProgress;
            public readonly double DownedUntil;
            public readonly float Duration;
            public readonly float DueTime;

            public DelayedDownedMirror(float reviveProgress, double downedUntil, float duration, float dueTime)
            {
                ReviveProgress = reviveProgress;
                DownedUntil = downedUntil;
                Duration = duration;
                DueTime = dueTime;
            }
        }

        private readonly struct DelayedSurvivalPresentation
        {
            public readonly NetworkSurvivalEvent Event;
            public readonly float DueTime;

            public DelayedSurvivalPresentation(NetworkSurvivalEvent survivalEvent, float dueTime)
            {
                Event = survivalEvent;
                DueTime = dueTime;
            }
        }

        /// <summary>
        /// Carries no DueTime, only a server time and Lumi's combo step.
        /// </summary>
        private readonly struct AuthorizedCombatEvent
        {
            public readonly double ServerTime;
            public readonly int LumiComboStep;

            public AuthorizedCombatEvent(double serverTime, int lumiComboStep)
            {
                ServerTime = serverTime;
                LumiComboStep = lumiComboStep;
            }
        }
    }
}
