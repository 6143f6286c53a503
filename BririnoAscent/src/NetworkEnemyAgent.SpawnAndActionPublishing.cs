/*
 * Sets up networked enemies on the server and mirrors their configuration, actions and rune
 * projectiles to clients. ConfigureAndSpawn writes the archetype, elite, boss, difficulty and
 * delay variables, then spawns the object. OnNetworkSpawn then applies those values on every peer,
 * subscribes the change handlers and replays the current state on clients that join late. On the
 * server, Update samples position history about thirty times a second and pushes health, poise,
 * shield, rift mark and boss phase. The Publish methods stamp each action with server time and a
 * rising sequence. SpawnRuneProjectile stores projectiles in a four-slot replicated batch that
 * reuses resolved slots.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Unity.Profiling;

namespace Bririno.Ascent
{
    public sealed partial class NetworkEnemyAgent : NetworkBehaviour
    {
        public int RemoteBossRuneSurfaceReactions { get; private set; }
        public int RemoteBossRuneSynchronizedPresentations { get; private set; }
        public float MaximumBossRunePresentationAge { get; private set; }
        public float MaximumBossRunePresentationSkew { get; private set; }
        /// <summary>
        /// Each property read from the visual falls back to 0, 0f or false when no EnemyVisual was
        /// found on this object, so callers need no null check of their own.
        /// </summary>
        public int BossRuneBossReactionReadabilityMask =>
            visual != null ? visual.BossRuneReactionReadabilityMask : 0;
        public float MinimumBossRuneBossReactionScreenDiameter =>
            visual != null ? visual.MinimumBossRuneReactionScreenDiameter : 0f;
        public float MinimumBossRuneBossReactionLineWidth =>
            visual != null ? visual.MinimumBossRuneReactionLineWidth : 0f;
        public float MaximumBossRuneBossReactionLodScale =>
            visual != null ? visual.MaximumBossRuneReactionLodScale : 0f;
        public int BossRuneSurfaceReactionMask =>
            visual != null ? visual.BossRuneSurfaceReactionMask : 0;
        public int BossRuneSurfaceCoreRendererResponses =>
            visual != null ? visual.BossRuneSurfaceCoreRendererResponses : 0;
        public int BossRuneSurfaceShellRendererResponses =>
            visual != null ? visual.BossRuneSurfaceShellRendererResponses : 0;
        public float MaximumBossRuneSurfaceEmissionBoost =>
            visual != null ? visual.MaximumBossRuneSurfaceEmissionBoost : 0f;
        public float MaximumBossRuneSurfaceRimBoost =>
            visual != null ? visual.MaximumBossRuneSurfaceRimBoost : 0f;
        public bool BossRuneSurfaceSharedMaterialsStable =>
            visual != null && visual.BossRuneSurfaceSharedMaterialsStable;
        /// <summary>
        /// Without a visual, the core VFX anchor is taken as a point 1.4 units above the enemy's
        /// transform.
        /// </summary>
        public Vector3 BossCoreVfxPosition =>
            visual != null ? visual.CoreVfxPosition :
            transform.position + Vector3.up * 1.4f;
        public int RemoteBossRuneReadabilityLayouts { get; private set; }
        public int RemoteBossRuneReadabilityPlayers { get; private set; }
        public int RemoteLocalBossRuneResults { get; private set; }
        public int RemoteLocalBossRuneHits { get; private set; }
        public int RemoteLocalBossRuneDodges { get; private set; }
        public int RemoteLocalBossRuneClears { get; private set; }
        public HeroRoleId LastRemoteLocalBossRuneRole { get; private set; }
        public int RemoteLateRuneProjectileSpawnsSkipped { get; private set; }
        public float LastRemoteRuneProjectileElapsed { get; private set; }
        public Vector3 LastRemoteRuneProjectileResolutionPoint { get; private set; }
        public bool LastRemoteRuneProjectileHit { get; private set; }
        public Vector3 LastRemoteRuneProjectileHitPoint { get; private set; }
        public Vector3 LastRemoteRuneProjectileDodgePoint { get; private set; }
        /// <summary>
        /// These members expose, read-only, the server's record of the most recent rune projectile
        /// resolution.
        /// </summary>
        public int LastRuneProjectileResolutionSequence => serverRuneResolutionSequence;
        public bool LastRuneProjectileHit => serverLastRuneProjectileHit;
        public bool LastRuneProjectileDodged => serverLastRuneProjectileDodged;
        public Vector3 LastRuneProjectileResolutionPoint =>
            serverLastRuneProjectileResolutionPoint;
        public ulong LastRuneProjectileTargetClientId =>
            serverLastRuneProjectileTargetClientId;
        public ulong LastRuneProjectileResolutionClientId =>
            serverLastRuneProjectileResolutionClientId;
        /// <summary>
        /// Any stored role value not below the catalog count yields null instead of a cast to an
        /// undefined HeroRoleId.
        /// </summary>
        public HeroRoleId? LastRuneProjectileTargetRole =>
            serverLastRuneProjectileTargetRole >= HeroRoleCatalog.All.Count ? null :
                (HeroRoleId)serverLastRuneProjectileTargetRole;
        public HeroRoleId? LastRuneProjectileResolutionRole =>
            serverLastRuneProjectileResolutionRole >= HeroRoleCatalog.All.Count ? null :
                (HeroRoleId)serverLastRuneProjectileResolutionRole;
        public byte LastRuneProjectileVolleySlot => serverLastRuneProjectileVolleySlot;
        public int AcceptedRewoundHits { get; private set; }
        public int RejectedCombatRequests { get; private set; }
        public float LastApprovedRemoteDamage { get; private set; }
        public int ServerNoxRiftMarkApplications { get; private set; }
        public float LastServerNoxRiftMarkDuration { get; private set; }
        public int DevelopmentDuplicateDamageRejections { get; private set; }
        public int DevelopmentReorderedCooldownRejections { get; private set; }
        public int DevelopmentStaleSequenceRejections { get; private set; }
        public int DevelopmentTimestampRejections { get; private set; }
        public int DevelopmentInvalidProjectileRoleRejections { get; private set; }
        /// <summary>
        /// SpawnRuneProjectile increments this when all four projectile slots are still active and
        /// the spawn is dropped.
        /// </summary>
        public int ServerRuneProjectileCapacityRejections { get; private set; }
        /// <summary>
        /// SpawnRuneProjectile increments this when it overwrites a slot that already held an
        /// earlier projectile.
        /// </summary>
        public int ServerRuneProjectileSlotReuses { get; private set; }

        /// <summary>
        /// Only the server acts here: it fills the replicated configuration before calling Spawn,
        /// so the values ship with the spawn itself.
        /// </summary>
        public void ConfigureAndSpawn(AscentGame game, Vector3 position,
            EnemyArchetype type, bool isBoss, float delay, EliteModifier modifier, float multiplier)
        {
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) return;
            // Components are cached here because ApplyConfiguration and the visual properties use
            // them before OnNetworkSpawn's own lookup.
            agent = GetComponent<EnemyAgent>(); visual = GetComponent<EnemyVisual>();
            lastVisualPosition = transform.position;
            // The given height is discarded and y is fixed at 1, so every spawn starts at the same
            // height.
            transform.position = new Vector3(position.x, 1f, position.z);
            archetype.Reset((int)type); elite.Reset((int)modifier);
            // Out-of-range inputs are bounded before replication, for example a multiplier of 7
            // becomes 5 and a delay of -1 becomes 0.
            boss.Reset(isBoss); difficulty.Reset(Mathf.Clamp(multiplier, .25f, 5f));
            spawnDelay.Reset(Mathf.Clamp(delay, 0f, 5f));
            // Spawn runs OnNetworkSpawn, which applies the configuration with a game found by
            // scene search; the next line applies it again with the caller's game.
            NetworkObject.Spawn(true);
            ApplyConfiguration(game);
        }

        /// <summary>
        /// Runs on the server and on clients. It builds the agent from the replicated variables,
        /// attaches the world indicators and hooks the change callbacks. On clients it also replays
        /// any state that already exists.
        /// </summary>
        public override void OnNetworkSpawn()
        {
            agent = GetComponent<EnemyAgent>(); visual = GetComponent<EnemyVisual>();
            lastVisualPosition = transform.position;
            ConfigureDevelopmentActionSimulation();
            // Clients receive no game reference, so the first AscentGame in the scene is used.
            ApplyConfiguration(FindFirstObjectByType<AscentGame>());
            // This check runs only on a client started with one of three specific command-line
            // switches.
            if (!IsServer && agent != null &&
                (Array.IndexOf(Environment.GetCommandLineArgs(),
                    "-ascentNetworkEnemyInitialConfigClientSmoke") >= 0 ||
                 Array.IndexOf(Environment.GetCommandLineArgs(),
                    "-ascentNetworkEnemyLateJoinClientSmoke") >= 0 ||
                 Array.IndexOf(Environment.GetCommandLineArgs(),
                    "-ascentNetworkEnemyReconnectClientSmoke") >= 0))
            {
                // A lane matches when the enemy stands within 0.1 units of x = -3 or x = 3, with z
                // = 5.
                bool southLane = Mathf.Abs(transform.position.x + 3f) < .1f &&
                    Mathf.Abs(transform.position.z - 5f) < .1f;
                bool northLane = Mathf.Abs(transform.position.x - 3f) < .1f &&
                    Mathf.Abs(transform.position.z - 5f) < .1f;
                // Slot 0 is the south lane and slot 1 the north lane; any other position gives -1
                // and is skipped.
                int slot = southLane ? 0 : northLane ? 1 : -1;
                if (slot >= 0)
                {
                    // Each slot expects fixed values. Slot 0 expects Chaser, Charger, difficulty
                    // 1.35, delay 2.5 and scale 1. Slot 1 expects RuneCaster, Bulwark, difficulty
                    // 0.75, delay 3.5 and scale 0.82. All floats are compared within 0.001.
                    bool passed = (int)agent.Archetype == (slot == 0 ?
                        (int)EnemyArchetype.Chaser : (int)EnemyArchetype.RuneCaster) &&
                        !agent.IsBoss &&
                        (int)agent.Elite == (slot == 0 ?
                            (int)EliteModifier.Charger : (int)EliteModifier.Bulwark) &&
                        Mathf.Abs(agent.DifficultyMultiplier - (slot == 0 ?
                            1.35f : .75f)) < .001f &&
                        Mathf.Abs(agent.SpawnDelay - (slot == 0 ? 2.5f : 3.5f)) < .001f &&
                        Vector3.Distance(transform.localScale, Vector3.one * (slot == 0 ?
                            1f : .82f)) < .001f;
                    // A passing slot sets its own bit, so slot 1 ORs in the value 2.
                    if (passed) RemoteRegularInitialConfigurationMask |= 1 << slot;
                    Debug.Log(string.Format(
                        "[NetworkRegularInitialConfiguration] slot={0} position={1} archetype={2} boss={3} elite={4} difficulty={5:F3} delay={6:F3} scale={7} passed={8}",
                        slot, transform.position, agent.Archetype, agent.IsBoss, agent.Elite,
                        agent.DifficultyMultiplier, agent.SpawnDelay, transform.localScale,
                        passed));
                }
            }
            if (!IsServer && agent != null &&
                agent.IsRoomSpecialist)
            {
                // MoonwellCorruptor maps to bit 0, VaultCustodian to bit 1, and any other room
                // specialist to bit 2.
                int slot = agent.Archetype == EnemyArchetype.MoonwellCorruptor ? 0 :
                    agent.Archetype == EnemyArchetype.VaultCustodian ? 1 : 2;
                // The expected scales match the ones ApplyConfiguration assigns to map
                // specialists.
                float expectedScale = agent.Archetype == EnemyArchetype.VaultCustodian ?
                    1.42f : 1.25f;
                bool passed = !agent.IsBoss && agent.Elite == EliteModifier.None &&
                    Mathf.Abs(agent.DifficultyMultiplier - 1f) < .001f &&
                    Mathf.Abs(agent.SpawnDelay) < .001f &&
                    Vector3.Distance(transform.localScale,
                        Vector3.one * expectedScale) < .001f;
                if (passed) RemoteSpecialistInitialConfigurationMask |= 1 << slot;
                Debug.Log(string.Format(
                    "[NetworkSpecialistInitialConfiguration] archetype={0} boss={1} elite={2} difficulty={3:F3} delay={4:F3} scale={5} passed={6}",
                    agent.Archetype, agent.IsBoss, agent.Elite,
                    agent.DifficultyMultiplier, agent.SpawnDelay, transform.localScale,
                    passed));
            }
            // Clients play the arrival presentation themselves for a RiftWarden boss or a room
            // specialist, at the position where it spawned.
            if (!IsServer && agent != null && ((agent.IsBoss &&
                agent.Archetype == EnemyArchetype.RiftWarden) ||
                agent.IsRoomSpecialist))
                agent.Game?.PlayReplicatedBossArrival(agent.Archetype, transform.position);
            // Each indicator is reused if one is already present, otherwise added, and is then
            // given this agent to follow.
            roleSynergyIndicator = GetComponent<RoleSynergyWorldIndicator>();
            if (roleSynergyIndicator == null)
                roleSynergyIndicator = gameObject.AddComponent<RoleSynergyWorldIndicator>();
            roleSynergyIndicator.Configure(this);
            bossRuneAdaptWorldIndicator = GetComponent<BossRuneAdaptWorldIndicator>();
            if (bossRuneAdaptWorldIndicator == null)
                bossRuneAdaptWorldIndicator = gameObject.AddComponent<BossRuneAdaptWorldIndicator>();
            bossRuneAdaptWorldIndicator.Configure(this);
            bossRecoveryResumeWorldIndicator =
                GetComponent<BossRecoveryResumeWorldIndicator>();
            if (bossRecoveryResumeWorldIndicator == null)
                bossRecoveryResumeWorldIndicator =
                    gameObject.AddComponent<BossRecoveryResumeWorldIndicator>();
            bossRecoveryResumeWorldIndicator.Configure(this);
            // OnNetworkDespawn removes these same fifteen subscriptions, so the two lists must
            // stay in step.
            death.OnValueChanged += OnDeathChanged;
            action.OnValueChanged += OnActionChanged;
            runeProjectiles.OnValueChanged += OnRuneProjectilesChanged;
            hit.OnValueChanged += OnHitChanged;
            roleSkillHit.OnValueChanged += OnRoleSkillHitChanged;
            riftMark.OnValueChanged += OnRiftMarkChanged;
            bossPhase.OnValueChanged += OnBossPhaseChanged;
            weakPoint.OnValueChanged += OnWeakPointChanged;
            roleSynergy.OnValueChanged += OnRoleSynergyChanged;
            roleSynergyCharge.OnValueChanged += OnRoleSynergyChargeChanged;
            trinityClear.OnValueChanged += OnTrinityClearChanged;
            trinityBreak.OnValueChanged += OnTrinityBreakChanged;
            bossRuneAdapt.OnValueChanged += OnBossRuneAdaptChanged;
            bossRecoveryPacing.OnValueChanged += OnBossRecoveryPacingChanged;
            finalExecution.OnValueChanged += OnFinalExecutionChanged;
            // The server records a first history sample at once and schedules the next one 1/30 of
            // a second later.
            if (IsServer)
            {
                double serverTimeSeconds = NetworkManager.ServerTime.Time;
                serverPositionHistory.Record(serverTimeSeconds, transform.position);
                nextServerHistorySample = serverTimeSeconds + 1d / 30d;
            }
            // Change callbacks do not fire for values that arrive with the spawn, so clients call
            // the handlers directly with a default previous value. A sequence above zero, or an
            // active or non-empty flag, skips variables that were never written.
            if (!IsServer && action.Value.Sequence > 0)
                OnActionChanged(default, action.Value);
            // Rune projectiles go through a dedicated restore path instead of the change handler.
            if (!IsServer && runeProjectiles.Value.HasAnySpawn)
                RestoreRuneProjectilesOnNetworkSpawn(runeProjectiles.Value);
            if (!IsServer && death.Value.IsDying) OnDeathChanged(default, death.Value);
            if (!IsServer && roleSkillHit.Value.Sequence > 0)
                OnRoleSkillHitChanged(default, roleSkillHit.Value);
            if (!IsServer && riftMark.Value.Sequence > 0)
                OnRiftMarkChanged(default, riftMark.Value);
            if (!IsServer && basicAttackHit.Value.Sequence > 0)
                OnBasicAttackHitChanged(default, basicAttackHit.Value);
            if (!IsServer && weakPoint.Value.Active)
                OnWeakPointChanged(default, weakPoint.Value);
            if (!IsServer && roleSynergy.Value.Sequence > 0)
                OnRoleSynergyChanged(default, roleSynergy.Value);
            if (!IsServer && roleSynergyCharge.Value.RoleMask != 0)
                OnRoleSynergyChargeChanged(default, roleSynergyCharge.Value);
            if (!IsServer && trinityClear.Value.Sequence > 0)
                OnTrinityClearChanged(default, trinityClear.Value);
            if (!IsServer && trinityBreak.Value.Sequence > 0)
                OnTrinityBreakChanged(default, trinityBreak.Value);
            if (!IsServer && bossRuneAdapt.Value.Sequence > 0)
                OnBossRuneAdaptChanged(default, bossRuneAdapt.Value);
            if (!IsServer && bossRecoveryPacing.Value.Sequence > 0)
                OnBossRecoveryPacingChanged(default, bossRecoveryPacing.Value);
            if (!IsServer && finalExecution.Value.Sequence > 0)
                OnFinalExecutionChanged(default, finalExecution.Value);
        }

        /// <summary>
        /// Tears down what OnNetworkSpawn set up, then clears the rift mark and remote telegraphs
        /// and takes the agent out of the game's enemy list.
        /// </summary>
        public override void OnNetworkDespawn()
        {
            death.OnValueChanged -= OnDeathChanged;
            action.OnValueChanged -= OnActionChanged;
            runeProjectiles.OnValueChanged -= OnRuneProjectilesChanged;
            hit.OnValueChanged -= OnHitChanged;
            roleSkillHit.OnValueChanged -= OnRoleSkillHitChanged;
            riftMark.OnValueChanged -= OnRiftMarkChanged;
            bossPhase.OnValueChanged -= OnBossPhaseChanged;
            weakPoint.OnValueChanged -= OnWeakPointChanged;
            roleSynergy.OnValueChanged -= OnRoleSynergyChanged;
            roleSynergyCharge.OnValueChanged -= OnRoleSynergyChargeChanged;
            trinityClear.OnValueChanged -= OnTrinityClearChanged;
            trinityBreak.OnValueChanged -= OnTrinityBreakChanged;
            bossRuneAdapt.OnValueChanged -= OnBossRuneAdaptChanged;
            bossRecoveryPacing.OnValueChanged -= OnBossRecoveryPacingChanged;
            finalExecution.OnValueChanged -= OnFinalExecutionChanged;
            agent?.ClearReplicatedRiftMark();
            ReleaseRemoteTelegraphs(false);
            if (!IsServer)
                EnemyProjectile.ReleaseReplicatedVisuals(NetworkObjectId);
            if (agent?.Game != null) agent.Game.Enemies.Remove(agent);
        }

        /// <summary>
        /// Copies the replicated variables onto the EnemyAgent. It runs from OnNetworkSpawn on
        /// every peer and a second time on the server from ConfigureAndSpawn.
        /// </summary>
        void ApplyConfiguration(AscentGame game)
        {
            if (agent == null) agent = GetComponent<EnemyAgent>();
            agent.Game = game;
            // Values outside the enum range are clamped to the nearest end, so an archetype of 9
            // becomes 6 and an elite of -1 becomes 0.
            agent.Archetype = (EnemyArchetype)Mathf.Clamp(archetype.Value, 0, 6);
            agent.Elite = (EliteModifier)Mathf.Clamp(elite.Value, 0, 3);
            agent.IsBoss = boss.Value; agent.DifficultyMultiplier = difficulty.Value;
            agent.SpawnDelay = spawnDelay.Value;
            bool mapSpecialist = agent.Archetype == EnemyArchetype.MoonwellCorruptor ||
                agent.Archetype == EnemyArchetype.VaultCustodian ||
                agent.Archetype == EnemyArchetype.TrialChampion;
            // Scale is chosen in this order: a boss gets 1.65, VaultCustodian 1.42, the other map
            // specialists 1.25, RuneCaster 0.82, and everything else 1. A RuneCaster boss
            // therefore gets 1.65.
            transform.localScale = agent.IsBoss ? Vector3.one * 1.65f :
                mapSpecialist ? Vector3.one * (agent.Archetype == EnemyArchetype.VaultCustodian ? 1.42f : 1.25f) :
                agent.Archetype == EnemyArchetype.RuneCaster ? Vector3.one * .82f : Vector3.one;
            // The Contains check stops the server's second call from adding the same agent twice.
            if (game != null && !game.Enemies.Contains(agent)) game.Enemies.Add(agent);
            gameObject.name = agent.IsBoss ?
                "Network " + agent.DisplayName + " Boss" :
                "Network " + agent.Archetype;
        }

        /// <summary>
        /// Clients animate from observed motion and replicated actions. The server records position
        /// history and publishes its authoritative combat values every frame.
        /// </summary>
        void Update()
        {
            using ProfilerMarker.AutoScope scope = UpdateMarker.Auto();
            if (!IsSpawned || agent == null) return;
            if (!IsServer)
            {
                UpdateDevelopmentDelayedActions();
                // Speed is the distance moved since the last frame divided by deltaTime, with
                // deltaTime floored at 0.001 so it never divides by zero.
                float observedSpeed = Vector3.Distance(transform.position, lastVisualPosition) /
                    Mathf.Max(.001f, Time.deltaTime);
                // Moving 0.01 units in 0.016 s gives about 0.63 units/s, which is above 0.12, so
                // the walk shows unless a remote action is still playing.
                visual?.SetMoving(observedSpeed > .12f && remoteActionRemaining <= 0f);
                lastVisualPosition = transform.position; UpdateRemoteAction(); return;
            }
            double serverTimeSeconds = NetworkManager.ServerTime.Time;
            // The next sample time is set from the current time, not the previous target, so a
            // long frame yields one sample rather than a burst of catch-up samples.
            if (serverTimeSeconds >= nextServerHistorySample)
            {
                serverPositionHistory.Record(serverTimeSeconds, transform.position);
                nextServerHistorySample = serverTimeSeconds + 1d / 30d;
            }
            // Health, poise and shield are assigned every frame; the network variables carry each
            // new value to clients.
            healthFraction.Value = agent.AuthoritativeHealthFraction;
            poiseFraction.Value = agent.AuthoritativePoiseFraction;
            shieldFraction.Value = agent.AuthoritativeShieldFraction;
            SynchronizeAuthoritativeRiftMark();
            bossPhase.Value = agent.AuthoritativeBossPhase;
        }

        /// <summary>
        /// Publishes only when the agent's rift mark revision changes, so each change produces
        /// exactly one new replicated state.
        /// </summary>
        void SynchronizeAuthoritativeRiftMark()
        {
            if (!IsServer || NetworkManager == null || agent == null) return;
            if (agent.AuthoritativeRiftMarkRevision == lastPublishedRiftMarkRevision) return;
            lastPublishedRiftMarkRevision = agent.AuthoritativeRiftMarkRevision;
            PublishRiftMark(agent.AuthoritativeRiftMarked, agent.RiftMarkRemaining);
        }

        /// <summary>
        /// When active, the duration is capped at 8 seconds; an inactive mark sends 0. The server
        /// start time lets clients work out how much time remains.
        /// </summary>
        void PublishRiftMark(bool active, float duration)
        {
            if (!IsServer || NetworkManager == null) return;
            riftMark.Value = new NetworkRiftMarkState {
                Active = active,
                Duration = active ? Mathf.Clamp(duration, TrinityClearHealingFraction, 8f) : 0f,
                ServerStartTime = NetworkManager.ServerTime.Time,
                Sequence = ++serverRiftMarkSequence
            };
        }

        /// <summary>
        /// Server-only. It replaces the replicated action with a flattened direction and a bounded
        /// duration. The start time is backdated by presentationAge, so clients join an action
        /// already in progress. ulong.MaxValue is the default target client.
        /// </summary>
        public void PublishAction(NetworkEnemyAction kind, Vector3 origin,
            Vector3 direction, Vector3 targetPoint, float duration,
            ulong targetClientId = ulong.MaxValue,
            HeroRoleId targetRole = HeroRoleId.Lumi,
            bool targetHandoff = false,
            float presentationAge = 0f)
        {
            if (!IsServer) return;
            direction.y = 0f;
            // Near-zero directions, with squared length 0.01 or less, are left as they are instead
            // of being normalized.
            if (direction.sqrMagnitude > .01f) direction.Normalize();
            duration = Mathf.Clamp(duration, TrinityClearHealingFraction, 3f);
            // The age is kept below the duration so the action never arrives already finished.
            // With duration 1.2 and age 2, the age becomes 1.19 and the start is 1.19 s ago.
            presentationAge = Mathf.Clamp(presentationAge, 0f,
                Mathf.Max(0f, duration - .01f));
            action.Value = new NetworkEnemyActionState {
                Kind = kind, Origin = origin, Direction = direction,
                TargetPoint = targetPoint, TargetClientId = targetClientId,
                TargetRole = (byte)targetRole, TargetHandoff = targetHandoff,
                Duration = duration,
                ServerStartTime = NetworkManager.ServerTime.Time - presentationAge,
                Sequence = ++serverActionSequence
            };
        }

        /// <summary>
        /// Publishes a boss fissure that carries the whole volley plan, returning the new action
        /// sequence, or 0 when nothing was published.
        /// </summary>
        public int PublishBossFissureAction(Vector3 origin, float duration,
            BossRuneVolleyPlan plan, bool targetHandoff,
            float presentationAge = 0f)
        {
            if (!IsServer || plan.DirectionCount <= 0) return 0;
            Vector3 firstDirection = plan.GetDirection(0);
            // With no targets, the first target point falls 6 units along the first direction, and
            // the target client and role become ulong.MaxValue and 0.
            Vector3 firstTarget = plan.TargetCount > 0 ? plan.GetTargetPoint(0) :
                origin + firstDirection * 6f;
            // Fissures may last up to 4.5 seconds, compared with 3 for ordinary actions.
            duration = Mathf.Clamp(duration, TrinityClearHealingFraction, 4.5f);
            presentationAge = Mathf.Clamp(presentationAge, 0f,
                Mathf.Max(0f, duration - .01f));
            action.Value = new NetworkEnemyActionState {
                Kind = NetworkEnemyAction.BossFissure, Origin = origin,
                Direction = firstDirection, TargetPoint = firstTarget,
                TargetClientId = plan.TargetCount > 0 ?
                    plan.GetTargetClientId(0) : ulong.MaxValue,
                TargetRole = plan.TargetCount > 0 ? (byte)plan.GetTargetRole(0) : (byte)0,
                TargetHandoff = targetHandoff,
                Duration = duration,
                ServerStartTime = NetworkManager.ServerTime.Time - presentationAge,
                Sequence = ++serverActionSequence, BossRuneVolley = plan
            };
            // Callers can match this sequence against the later replicated action state.
            return serverActionSequence;
        }

        /// <summary>
        /// Replaces the current action with None under a new sequence, so clients stop presenting
        /// it.
        /// </summary>
        public void CancelPublishedAction()
        {
            // When no action is set, nothing is published, which avoids a needless sequence
            // increase.
            if (!IsSpawned || NetworkManager == null || !IsServer ||
                action.Value.Kind == NetworkEnemyAction.None) return;
            action.Value = new NetworkEnemyActionState {
                Kind = NetworkEnemyAction.None,
                ServerStartTime = NetworkManager.ServerTime.Time,
                Sequence = ++serverActionSequence
            };
        }

        public void SpawnRuneProjectile(AscentGame game, Vector3 origin,
            Vector3 direction, float damage, float speed = 8f, float lifetime = 1.4f,
            ulong targetClientId = ulong.MaxValue,
            HeroRoleId? targetRole = null, byte volleySlot = byte.MaxValue,
            int volleySequence = 0, bool preserveLockedPitch = false)
        {
            // Speed and lifetime are bounded before the branch, so the local and networked paths
            // use the same limits.
            speed = Mathf.Clamp(speed, 1f, 16f);
            lifetime = Mathf.Clamp(lifetime, .2f, 4f);
            // When unspawned, without a network manager, or on a client, only a plain local
            // projectile is created and nothing is replicated.
            if (!IsSpawned || NetworkManager == null || !IsServer)
            {
                EnemyProjectile.SpawnTuned(game, origin, direction, damage, speed, lifetime);
                return;
            }
            direction = BossRuneLaunchPlan.NetworkDirection(
                direction, transform.forward, preserveLockedPitch);
            // The sequence is taken before the capacity check, so a dropped spawn still uses up a
            // number.
            int spawnSequence = ++serverRuneProjectileSequence;
            NetworkRuneProjectileBatchState batch = runeProjectiles.Value;
            int slotIndex = -1, oldestResolutionSequence = int.MaxValue;
            // Active slots are skipped. A never-used slot is taken at once; otherwise the inactive
            // slot with the oldest resolution sequence is chosen. Suppose slots 0 and 3 are active
            // and slots 1 and 2 resolved at 7 and 3: slot 2 is chosen.
            for (int i = 0; i < 4; i++)
            {
                NetworkRuneProjectileState current = batch.Get(i);
                if (current.Active) continue;
                if (current.SpawnSequence <= 0) { slotIndex = i; break; }
                if (current.ResolutionSequence < oldestResolutionSequence)
                {
                    oldestResolutionSequence = current.ResolutionSequence;
                    slotIndex = i;
                }
            }
            // With all four slots active the spawn is dropped and counted.
            if (slotIndex < 0)
            {
                ServerRuneProjectileCapacityRejections++;
                Debug.LogWarning($"Rune projectile capacity reached for enemy {NetworkObjectId}.");
                return;
            }
            NetworkRuneProjectileState published = batch.Get(slotIndex);
            if (published.SpawnSequence > 0) ServerRuneProjectileSlotReuses++;
            // The resolution client and role start as MaxValue and are set only when the
            // projectile later resolves.
            var projectile = new NetworkRuneProjectileState {
                Origin = origin, Direction = direction, Speed = speed,
                Lifetime = lifetime, ServerStartTime = NetworkManager.ServerTime.Time,
                SpawnSequence = spawnSequence, VolleySequence = volleySequence,
                TargetClientId = targetClientId, ResolutionClientId = ulong.MaxValue,
                TargetRole = targetRole.HasValue ? (byte)targetRole.Value : byte.MaxValue,
                ResolutionRole = byte.MaxValue, VolleySlot = volleySlot, Active = true
            };
            // Writing the changed batch back into the network variable is what replicates it.
            batch.Set(slotIndex, projectile); runeProjectiles.Value = batch;
            // The RPC and the server's own networked projectile both carry the same spawn
            // sequence, which ties them to this slot's state.
            PresentRuneProjectileSpawnRpc(projectile);
            EnemyProjectile.SpawnNetworked(game, origin, direction, damage, speed,
                lifetime, this, spawnSequence);
        }

    }
}
