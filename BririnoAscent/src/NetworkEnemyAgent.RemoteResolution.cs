/*
 * Holds the server-written replicated state of a networked enemy, the client-side bookkeeping used
 * to present its actions on remote peers, and the code that plays an action's resolution there.
 * Every NetworkVariable here can be read by everyone and written only by the server.
 * PlayRemoteResolution drops any action whose sequence is not newer than the last one resolved. It
 * then picks ring, fissure, burst or prism effects by action kind, scaled by the replicated boss
 * phase and by how late the action arrived. ReleaseRemoteTelegraphs tears down the remote
 * indicator lists, and FindActionTargetPlayer maps a client id to an active player.
 */
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Bririno.Ascent
{
    public sealed partial class NetworkEnemyAgent : NetworkBehaviour
    {
        public float LastRemoteAnimationTimingDelta { get; private set; } = -1f;
        public string LastCombatRejection { get; private set; } = string.Empty;
        /// <summary>
        /// Clients see these initial values until the server writes: 1 for difficulty,
        /// healthFraction, poiseFraction and bossPhase, 0 for shieldFraction, and default for the
        /// rest.
        /// </summary>
        readonly NetworkVariable<int> archetype = new(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        readonly NetworkVariable<int> elite = new(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        readonly NetworkVariable<bool> boss = new(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        readonly NetworkVariable<float> difficulty = new(1f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        readonly NetworkVariable<float> spawnDelay = new(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        readonly NetworkVariable<float> healthFraction = new(1f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        readonly NetworkVariable<float> poiseFraction = new(1f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        readonly NetworkVariable<float> shieldFraction = new(0f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        readonly NetworkVariable<NetworkRiftMarkState> riftMark = new(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        readonly NetworkVariable<NetworkEnemyDeathState> death = new(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        readonly NetworkVariable<int> bossPhase = new(1, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        readonly NetworkVariable<NetworkEnemyActionState> action = new(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        readonly NetworkVariable<BossRuneVolleyPlan> restoredBossMigrationFissurePlan = new(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        readonly NetworkVariable<NetworkRuneProjectileBatchState> restoredBossMigrationProjectiles = new(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        readonly NetworkVariable<NetworkEnemyAction> restoredBossMigrationQueuedFollowUp = new(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        readonly NetworkVariable<int> restoredBossMigrationQueuedFollowUpVolleySequence = new(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        readonly NetworkVariable<bool> restoredBossMigrationRetaliationPending = new(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        readonly NetworkVariable<NetworkRuneProjectileBatchState> runeProjectiles = new(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        readonly NetworkVariable<NetworkEnemyHitState> hit = new(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        readonly NetworkVariable<NetworkRoleSkillHitState> roleSkillHit = new(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        readonly NetworkVariable<NetworkBasicAttackHitState> basicAttackHit = new(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        readonly NetworkVariable<NetworkBossWeakPointState> weakPoint = new(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        readonly NetworkVariable<NetworkRoleSynergyState> roleSynergy = new(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        readonly NetworkVariable<NetworkRoleSynergyChargeState> roleSynergyCharge = new(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        readonly NetworkVariable<NetworkTrinityClearState> trinityClear = new(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        readonly NetworkVariable<NetworkTrinityBreakState> trinityBreak = new(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        readonly NetworkVariable<NetworkBossRuneAdaptState> bossRuneAdapt = new(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        readonly NetworkVariable<NetworkBossRecoveryPacingState> bossRecoveryPacing = new(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        readonly NetworkVariable<NetworkBossExecutionState> finalExecution = new(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        readonly NetworkVariable<int> restoredBossMigrationSequence = new(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        readonly NetworkVariable<NetworkEnemyAction> restoredBossMigrationAction = new(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        readonly NetworkVariable<float> restoredBossMigrationResidualHazard = new(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        readonly NetworkVariable<float> restoredBossMigrationHealth = new(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        readonly NetworkVariable<float> restoredBossMigrationPoise = new(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        readonly NetworkVariable<int> restoredBossMigrationPhase = new(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        readonly NetworkVariable<float> restoredBossMigrationWeakPoint = new(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        readonly Dictionary<ulong, float> lastDamageRequest = new();
        readonly Dictionary<ulong, float> lastSpecialRequest = new();
        /// <summary>
        /// A HashSet, so an event equal to one already stored is kept once; what counts as equal is
        /// decided by CombatDamageEvent's own equality.
        /// </summary>
        readonly HashSet<CombatDamageEvent> acceptedDamageEvents = new();
        readonly HashSet<ulong> acceptedRoleSynergySmokeEvents = new();
        /// <summary>
        /// These four lists own the presentation objects made for remote peers.
        /// ReleaseRemoteTelegraphs releases every entry and then clears each list, so anything
        /// added here must support Release.
        /// </summary>
        readonly List<EnemyAttackTelegraph> remoteTelegraphs = new();
        readonly List<BossSafeLaneIndicator> remoteSafeLanes = new();
        readonly List<BossFissureTargetIndicator> remoteTargetIndicators = new();
        readonly List<EnemyAttackTelegraph> remoteRuneAimMarkers = new();
        readonly NetworkPositionHistory serverPositionHistory = new();
        readonly HashSet<int> remotePresentedRuneSpawns = new(); readonly HashSet<int> remotePresentedRuneResolutions = new();
        /// <summary>
        /// Starts at ulong.MaxValue, the same value FindActionTargetPlayer treats as no client.
        /// </summary>
        readonly HashSet<int> remoteResolvedRuneSpawns = new(); ulong serverLastRuneProjectileTargetClientId = ulong.MaxValue;
        ulong serverLastRuneProjectileResolutionClientId = ulong.MaxValue;
        /// <summary>
        /// The role and volley-slot fields start at byte.MaxValue, so a stored value of 0 can be
        /// told apart from one never set.
        /// </summary>
        byte serverLastRuneProjectileTargetRole = byte.MaxValue;
        byte serverLastRuneProjectileResolutionRole = byte.MaxValue;
        byte serverLastRuneProjectileVolleySlot = byte.MaxValue;
        float lastBossRuneReadabilityTime = -10f;
        /// <summary>
        /// Static, so one profiler marker is shared by every instance rather than created per
        /// enemy.
        /// </summary>
        static readonly Unity.Profiling.ProfilerMarker UpdateMarker =
            new(Unity.Profiling.ProfilerCategory.Scripts, "NetworkEnemyAgent.Update");
        /// <summary>
        /// Three slots seeded with double.MinValue, which compares lower than any real time value.
        /// </summary>
        readonly double[] recentRoleSkillTimes = { double.MinValue, double.MinValue, double.MinValue };
        readonly List<DevelopmentDelayedAction> developmentDelayedActions = new();
        readonly List<DevelopmentDelayedRuneState> developmentDelayedRuneStates = new();
        readonly List<DevelopmentDelayedRuneEvent> developmentDelayedRuneEvents = new();
        readonly List<DevelopmentDelayedHitState> developmentDelayedHitStates = new();
        /// <summary>
        /// Unlike the per-instance sets above, these static sets and the delivery frame are shared
        /// by all NetworkEnemyAgent instances in the process.
        /// </summary>
        static readonly HashSet<int> developmentIndependentRuneSpawns = new();
        static readonly HashSet<int> developmentIndependentRuneResolutions = new();
        static readonly HashSet<int> developmentIndependentRuneResolvedSpawns = new();
        static readonly HashSet<int> developmentIndependentRunePresentedSpawns = new();
        static int developmentRuneDeliveryFrame = -2;
        /// <summary>
        /// Evaluated once when the type is initialised. It is true only when the exact argument
        /// "-ascentRuneDeliveryOrderTrace" is among the process arguments, since Array.IndexOf
        /// returns -1 when it is absent.
        /// </summary>
        static readonly bool developmentRuneOriginTraceRequested =
            System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-ascentRuneDeliveryOrderTrace") >= 0;

        /// <summary>
        /// Plays the visual and camera effects for a resolved enemy action on a remote peer, once
        /// per action sequence.
        /// </summary>
        void PlayRemoteResolution(NetworkEnemyAction kind, NetworkEnemyActionState state)
        {
            // Repeated or out-of-order deliveries are counted and play nothing. For example, with
            // last resolved sequence 7, a state carrying 7 or 5 returns here, while 8 plays and
            // becomes the new last.
            if (state.Sequence <= lastResolvedActionSequence)
            {
                RemoteDuplicateResolutionsPrevented++;
                return;
            }

            // The sequence is recorded before any effect runs, so a second call with the same
            // state is rejected above.
            lastResolvedActionSequence = state.Sequence;
            RemoteActionResolutions++;
            // How long after the action's end the resolution arrived: server time minus start time
            // minus duration, floored at zero. For example, server time 10.4, start 10.0 and
            // duration 0.3 give 0.1, and an arrival before the end gives 0.
            float ageAtArrival = Mathf.Max(0f, (float)(
                NetworkManager.ServerTime.Time -
                state.ServerStartTime -
                state.Duration));
            // These three kinds get the specialist impact in addition to the branch effect below;
            // visual may be null, in which case the call is skipped.
            if (kind is NetworkEnemyAction.CorruptPool or
                NetworkEnemyAction.VaultSlam or
                NetworkEnemyAction.ChampionCross)
                visual?.PresentSpecialistSkillImpact(kind, state.TargetPoint, state.Direction);
            // The ring sits at TargetPoint for VaultSlam and at Origin otherwise. Radius is 6.4
            // for retaliation, 7 for a pulse in phase 3 (else 6.2), 4.1 for VaultSlam from phase 2
            // (else 3.65), and for Melee 3.2 on a boss or 2.2 otherwise.
            if (kind is NetworkEnemyAction.Melee || kind == NetworkEnemyAction.BossPulse
                || kind == NetworkEnemyAction.BossRetaliation || kind == NetworkEnemyAction.VaultSlam) CombatVfx.Ring(kind == NetworkEnemyAction.VaultSlam ? state.TargetPoint : state.Origin, kind == NetworkEnemyAction.BossRetaliation ? EnemyAgent.TrinityRetaliationColor : kind == NetworkEnemyAction.BossPulse ? agent.BossPhaseColor : new Color(1, .25f, .48f), kind == NetworkEnemyAction.BossRetaliation ? 6.4f : kind == NetworkEnemyAction.BossPulse ? (ReplicatedBossPhase == 3 ? 7 : 6.2f) : kind == NetworkEnemyAction.VaultSlam ? (ReplicatedBossPhase >= 2 ? 4.1f : 3.65f) : agent.IsBoss ? 3.2f : 2.2f, .2f);
            else if (kind == NetworkEnemyAction.BossFissure)
            {
                Color cadence = agent.BossPhaseColor;
                // The profile's spread is only used by the fallback loop when the volley carries
                // no directions.
                BossFissureProfile profile = EnemyAttackTiming.BossFissure(ReplicatedBossPhase);
                // With volley directions, one fissure is drawn per direction. Otherwise three are
                // fanned at minus, zero and plus the profile spread around state.Direction; a
                // spread of 20 gives -20, 0 and 20 degrees.
                if (state.BossRuneVolley.DirectionCount > 0)
                    for (int i = 0; i < state.BossRuneVolley.DirectionCount; i++)
                        CombatVfx.BossFissure(state.Origin, state.BossRuneVolley.GetDirection(i), 9f,
                            .72f, cadence);
                else
                    for (int i = -1; i <= 1; i++)
                        CombatVfx.BossFissure(state.Origin,
                            Quaternion.Euler(0, i * profile.SpreadDegrees, 0) * state.Direction,
                            9f, ReplicatedBossPhase >= 3 ? .72f : .62f, cadence);
                // The fissure impulse fires however late the action arrived, unlike the prism
                // branches, which gate it on age.
                CombatCameraFeedback.Impulse(.2f, .24f, 2.2f, .035f);
            }
            else if (kind is NetworkEnemyAction.Charge or NetworkEnemyAction.ChampionCross)
                CombatVfx.Burst(transform.position + Vector3.up * .5f, new(1, .35f, .16f), 6, 2, .22f);
            else if (kind == NetworkEnemyAction.CorruptPool)
                CombatVfx.Ring(state.TargetPoint, new(.12f, 1, .48f), ReplicatedBossPhase >= 2 ? 3.25f : 2.8f, .3f);
            else if (kind == NetworkEnemyAction.BossSummon)
                CombatVfx.Ring(state.Origin, new(.72f, .28f, 1), 3.4f, .32f);
            else if (kind == NetworkEnemyAction.BossPrismSweep)
            {
                Color prism = new(.18f, .84f, 1f);
                // Four fissures at 90-degree steps from state.Direction, each starting 1.35 units
                // out from the origin. They are given ageAtArrival so a late arrival can start
                // them partway through.
                for (int i = 0; i < 4; i++)
                {
                    Vector3 direction = Quaternion.Euler(0f, i * 90f, 0f) * state.Direction;
                    CombatVfx.BossFissure(state.Origin + direction * 1.35f, direction, 7.4500003f,
                        .783f, prism, true, ageAtArrival);
                }
                RiftWardenAttackPresentation.PlayResolution(kind, state.Origin, state.Direction,
                    ageAtArrival);
                // The camera impulse only plays when the resolution arrived less than 0.15 after
                // the action's end.
                if (ageAtArrival < .15f) CombatCameraFeedback.Impulse(.22f, .22f, 2.35f, .035f);
            }
            else if (kind == NetworkEnemyAction.BossPrismCage)
            {
                Color cage = new(.9f, .26f, 1f);
                for (int i = 0; i < 4; i++)
                {
                    // PrismCageWall supplies wall i's start, end and length, and the fissure is
                    // drawn along exactly that segment.
                    EnemyAgent.PrismCageWall(state.Origin, state.Direction, i, 1f,
                        out Vector3 start, out Vector3 end, out float length);
                    CombatVfx.BossFissure(start, end, length, .725f, cage,
                        true, ageAtArrival);
                }
                RiftWardenAttackPresentation.PlayResolution(kind, state.Origin, state.Direction,
                    ageAtArrival);
                // The ring also receives ageAtArrival, so it is aged to match the walls.
                CombatVfx.Ring(state.Origin, new(.28f, 1f, .86f), 3.0500002f, .24f,
                    presentationAge: ageAtArrival);
                if (ageAtArrival < .15f) CombatCameraFeedback.Impulse(.25f, .26f, 2.5f, .04f);
            }
        }

        /// <summary>
        /// Stops the rune charge and releases every entry in the four remote lists, skipping null
        /// entries, then clears them. handoffTargets only changes how fissure target indicators are
        /// let go, calling ReleaseForHandoff instead of Release.
        /// </summary>
        void ReleaseRemoteTelegraphs(bool handoffTargets = false)
        {
            visual?.StopRuneCharge();
            foreach (EnemyAttackTelegraph telegraph in remoteTelegraphs)
                telegraph?.Release();
            remoteTelegraphs.Clear();
            foreach (EnemyAttackTelegraph runeAim in remoteRuneAimMarkers) runeAim?.Release();
            remoteRuneAimMarkers.Clear();
            foreach (BossSafeLaneIndicator indicator in remoteSafeLanes)
                indicator?.Release();
            remoteSafeLanes.Clear();
            foreach (BossFissureTargetIndicator indicator in remoteTargetIndicators)
            {
                if (handoffTargets) indicator?.ReleaseForHandoff();
                else indicator?.Release();
            }
            remoteTargetIndicators.Clear();
        }

        /// <summary>
        /// Scans the active players linearly and returns the first non-null one whose OwnerClientId
        /// matches. It returns null for ulong.MaxValue or when no player matches.
        /// </summary>
        static CoopNetworkPlayer FindActionTargetPlayer(ulong clientId)
        {
            if (clientId == ulong.MaxValue) return null;
            foreach (CoopNetworkPlayer player in CoopNetworkPlayer.ActivePlayers)
                if (player != null && player.OwnerClientId == clientId) return player;
            return null;
        }
    }
}
