/*
 * Nested value types for NetworkEnemyAgent. One is a damage-event key with value equality over its
 * four fields. One is a disposable scope that temporarily sets the shared static rune-origin trace
 * fields and puts the earlier values back on Dispose. Three are immutable records that pair
 * network state with a float release time.
 */
using System;
using Unity.Netcode;

namespace Bririno.Ascent
{
    public sealed partial class NetworkEnemyAgent : NetworkBehaviour
    {
        /// <summary>
        /// Equality and hashing cover sender, skill flag, sequence and hit index, so two events
        /// differing only in hitIndex are distinct keys in a HashSet or Dictionary.
        /// </summary>
        private readonly struct CombatDamageEvent : IEquatable<CombatDamageEvent>
        {
            private readonly ulong sender;
            private readonly bool skill;
            private readonly int sequence;
            private readonly byte hitIndex;

            public CombatDamageEvent(ulong sender, bool skill, int sequence, byte hitIndex)
            {
                this.sender = sender;
                this.skill = skill;
                this.sequence = sequence;
                this.hitIndex = hitIndex;
            }

            public bool Equals(CombatDamageEvent other) =>
                sender == other.sender && skill == other.skill && sequence == other.sequence && hitIndex == other.hitIndex;

            public override bool Equals(object obj) => obj is CombatDamageEvent other && Equals(other);

            /// <summary>
            /// Combines the same four fields that Equals compares, which keeps hashing consistent
            /// with equality.
            /// </summary>
            public override int GetHashCode() => HashCode.Combine(sender, skill, sequence, hitIndex);
        }

        public readonly struct DevelopmentRuneDamageOriginScope : IDisposable
        {
            private readonly bool enabled;
            private readonly bool previousActive;
            private readonly ulong previousEnemy;
            private readonly int previousSpawn;

            public DevelopmentRuneDamageOriginScope(NetworkEnemyAgent owner, int spawn)
            {
                // All six conditions must hold; for example spawn 0 or a client-side owner leaves
                // enabled false and the static fields untouched.
                enabled = developmentRuneOriginTraceRequested &&
                          owner != null &&
                          owner.IsSpawned &&
                          owner.IsServer &&
                          spawn > 0 &&
                          DevelopmentRuneDeliveryTraceEnabled;
                // The previous values are captured even when disabled, but only an enabled scope
                // writes them back. Nested scopes restore correctly only when disposed in reverse
                // order of creation.
                previousActive = developmentRuneOriginActive;
                previousEnemy = developmentRuneOriginEnemy;
                previousSpawn = developmentRuneOriginSpawn;
                if (!enabled) return;
                developmentRuneOriginActive = true;
                developmentRuneOriginEnemy = owner.NetworkObjectId;
                developmentRuneOriginSpawn = spawn;
            }

            public void Dispose()
            {
                // A disabled scope, including a default-constructed one, never changed anything,
                // so there is nothing to restore.
                if (!enabled) return;
                developmentRuneOriginActive = previousActive;
                developmentRuneOriginEnemy = previousEnemy;
                developmentRuneOriginSpawn = previousSpawn;
            }
        }

        /// <summary>
        /// Pairs an action state with the time it is due; fields are readonly, so a changed entry
        /// must be rebuilt.
        /// </summary>
        private readonly struct DevelopmentDelayedAction
        {
            public readonly NetworkEnemyActionState State;
            public readonly float ReleaseAt;

            public DevelopmentDelayedAction(NetworkEnemyActionState state, float releaseAt)
            {
                State = state;
                ReleaseAt = releaseAt;
            }
        }

        private readonly struct DevelopmentDelayedRuneState
        {
            /// <summary>
            /// Keeps both the earlier and the new batch state together with one release time.
            /// </summary>
            public readonly NetworkRuneProjectileBatchState Previous;
            public readonly NetworkRuneProjectileBatchState Current;
            public readonly float ReleaseAt;

            public DevelopmentDelayedRuneState(
                NetworkRuneProjectileBatchState previous,
                NetworkRuneProjectileBatchState current,
                float releaseAt)
            {
                Previous = previous;
                Current = current;
                ReleaseAt = releaseAt;
            }
        }

        private readonly struct DevelopmentDelayedRuneEvent
        {
            public readonly NetworkRuneProjectileState State;
            /// <summary>
            /// Flag carried alongside the projectile state and its release time.
            /// </summary>
            public readonly bool Spawn;
            public readonly float ReleaseAt;

            public DevelopmentDelayedRuneEvent(
                NetworkRuneProjectileState state,
                bool spawn,
                float releaseAt)
            {
                State = state;
                Spawn = spawn;
                ReleaseAt = releaseAt;
            }
        }
    }
}
