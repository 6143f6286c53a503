/*
 * Runs the server side of the boss rune projectiles and related boss events, and sends combat
 * requests from clients to the server. ResolveRuneProjectile closes one slot in the replicated
 * four-slot projectile batch, copies it into the restored-migration snapshot, presents it and
 * passes it to TrackBossRuneOutcome. TrackBossRuneOutcome collects one bit per target role until
 * the volley's required roles are all in, then queues a follow-up and may award a clear or a
 * break. CaptureBossRuneMigrationState moves active bolts forward to the current server time and
 * packs the boss state with a hash signature; RestoreBossRuneMigrationState on the next host ages
 * every timer by the migration delay, rewrites the replicated variables, raises the local sequence
 * counters and respawns the bolts still in flight. The server publishers return early unless
 * IsServer, and the client Route methods return false on the server.
 */
using System;
using UnityEngine;
using Unity.Collections;
using Unity.Netcode;

namespace Bririno.Ascent
{
    public sealed partial class NetworkEnemyAgent : NetworkBehaviour
    {
        /// <summary>
        /// Finds the active slot whose SpawnSequence matches, writes its resolution fields,
        /// publishes the batch and returns after that one slot. A sequence that is unknown or
        /// already resolved changes nothing. A resolvedClientId of ulong.MaxValue and a null role,
        /// stored as 255, mean no resolving client or role.
        /// </summary>
        public void ResolveRuneProjectile(int sequence, Vector3 point, bool hit, bool dodged = false,
            ulong resolvedClientId = ulong.MaxValue, HeroRoleId? resolvedRole = null)
        {
            if (!IsSpawned || NetworkManager == null || !IsServer) return;
            NetworkRuneProjectileBatchState batch = runeProjectiles.Value;
            for (int i = 0; i < 4; i++)
            {
                NetworkRuneProjectileState state = batch.Get(i);
                // Inactive slots are skipped, so a second resolution for the same spawn is ignored
                // and the volley tracker sees each bolt only once.
                if (state.SpawnSequence != sequence || !state.Active) continue;
                state.Active = false;
                state.Hit = hit;
                state.Dodged = dodged;
                state.ResolutionPoint = point;
                state.ResolutionServerTime = NetworkManager.ServerTime.Time;
                // Pre-increment, so resolution numbers start at 1 and keep rising across calls.
                state.ResolutionSequence = ++serverRuneResolutionSequence;
                state.ResolutionSpawnSequence = sequence;
                state.ResolutionClientId = resolvedClientId;
                state.ResolutionRole = resolvedRole.HasValue ? (byte)resolvedRole.Value : (byte)255;
                batch.Set(i, state);
                // The batch is changed in a local and assigned back here, so the network variable
                // publishes the whole updated batch.
                runeProjectiles.Value = batch;
                // Keeps the restored-migration snapshot in step, so a bolt that was carried over
                // from the old host and then resolved shows its outcome there as well.
                MirrorRestoredMigrationRuneResolution(state);
                if (DevelopmentRuneDeliveryTraceEnabled)
                    DevelopmentTraceRuneOrigin("resolution-published", $"enemy={NetworkObjectId} spawn={sequence} volley={state.VolleySequence} slot={state.VolleySlot} resolution={state.ResolutionSequence} targetClient={state.TargetClientId} resolvedClient={resolvedClientId} targetRole={state.TargetRole} resolvedRole={state.ResolutionRole} hit={hit} dodged={dodged} eventServerTime={state.ResolutionServerTime:R}");
                PresentRuneProjectileResolutionRpc(state);
                // The serverLast fields hold only the most recent resolution; each call overwrites
                // them.
                serverLastRuneProjectileHit = hit;
                serverLastRuneProjectileDodged = dodged;
                serverLastRuneProjectileResolutionPoint = point;
                serverLastRuneProjectileTargetClientId = state.TargetClientId;
                serverLastRuneProjectileResolutionClientId = state.ResolutionClientId;
                serverLastRuneProjectileTargetRole = state.TargetRole;
                serverLastRuneProjectileResolutionRole = state.ResolutionRole;
                serverLastRuneProjectileVolleySlot = state.VolleySlot;
                PresentBossRuneCharacterReaction(state, false);
                // Tracking runs last and leaves requiredRoleMask at 0, so the tracker takes the
                // role mask from the targeted slots in the batch.
                TrackBossRuneOutcome(state);
                return;
            }
        }

        /// <summary>
        /// Overwrites the snapshot slot that has the same spawn sequence as the resolution. If no
        /// slot matches, the snapshot stays as it was.
        /// </summary>
        private void MirrorRestoredMigrationRuneResolution(NetworkRuneProjectileState resolution)
        {
            NetworkRuneProjectileBatchState restored = restoredBossMigrationProjectiles.Value;
            for (int i = 0; i < 4; i++)
            {
                if (restored.Get(i).SpawnSequence != resolution.SpawnSequence) continue;
                restored.Set(i, resolution);
                restoredBossMigrationProjectiles.Value = restored;
                return;
            }
        }

        /// <summary>
        /// Returns default, where Valid is false, unless this is the spawned server and the agent
        /// is an initialized boss. The host user id comes from the first spawned active player
        /// owned by the server client, or stays default if there is none. The projectiles are
        /// advanced in a copy of the batch, so the live replicated batch is not changed.
        /// </summary>
        public NetworkBossRuneMigrationState CaptureBossRuneMigrationState()
        {
            if (!IsSpawned || NetworkManager == null || !IsServer) return default;
            FixedString64Bytes hostUserId = default;
            foreach (CoopNetworkPlayer candidate in CoopNetworkPlayer.ActivePlayers)
                if (candidate != null && candidate.IsSpawned && candidate.OwnerClientId == NetworkManager.ServerClientId)
                {
                    hostUserId = candidate.UserId;
                    break;
                }

            NetworkRuneProjectileBatchState batch = runeProjectiles.Value;
            NetworkRuneProjectileBatchState migratedBatch = batch;
            // Builds a rolling 17/31 hash. unchecked lets overflow wrap instead of throwing.
            // Example: a slot with spawn 5 and resolution 0 gives 17*31+5 = 532, then 532*31+0 =
            // 16492.
            int signature = 17;
            for (int i = 0; i < 4; i++)
            {
                NetworkRuneProjectileState projectile = batch.Get(i);
                // Every slot feeds the signature, inactive ones included, before the Active check.
                signature = unchecked(signature * 31 + projectile.SpawnSequence);
                signature = unchecked(signature * 31 + projectile.ResolutionSequence);
                if (!projectile.Active) continue;
                // Moves the bolt forward by its flight time so far, floored at zero. Example: it
                // started at 10.0 and it is now 10.5, with speed 12 and lifetime 2; the origin
                // moves 6 units along Direction and the lifetime drops to 1.5.
                float elapsed = Mathf.Max(0f, (float)(NetworkManager.ServerTime.Time - projectile.ServerStartTime));
                projectile.Origin += projectile.Direction * projectile.Speed * elapsed;
                projectile.Lifetime = Mathf.Max(0f, projectile.Lifetime - elapsed);
                // Survivors receive this exact simulation time, the already-gated origin, and the
                // unchanged spawn identity. Do not reset ServerStartTime: that would replay the bolt's
                // opening distance and change its resolution point after the host is lost.
                projectile.ServerStartTime = 0d;
                // A bolt with 0.02 s or less left is marked inactive only, with no resolution
                // fields, so the next host neither respawns it nor counts it.
                if (projectile.Lifetime <= 0.02f) projectile.Active = false;
                migratedBatch.Set(i, projectile);
            }

            // A null agent, a non-boss or uncombat-initialized state discards the projectile work
            // above and returns default.
            if (agent == null || !agent.IsBoss || !agent.AuthoritativeCombatStateInitialized) return default;
            NetworkBossRuneAdaptState adapt = bossRuneAdapt.Value;
            // An age is 0 when its stream was never published (Sequence 0). Otherwise it is the
            // seconds since that state's ServerTime, floored at zero.
            float adaptAge = adapt.Sequence > 0
                ? Mathf.Max(0f, (float)(NetworkManager.ServerTime.Time - adapt.ServerTime))
                : 0f;
            NetworkBossRecoveryPacingState pacing = bossRecoveryPacing.Value;
            float pacingAge = pacing.Sequence > 0
                ? Mathf.Max(0f, (float)(NetworkManager.ServerTime.Time - pacing.ServerTime))
                : 0f;
            // The queued follow-up, the retaliation flag and the adapt and pacing sequences also
            // feed the signature, so the signature changes when any pending order changes.
            signature = unchecked(signature * 31 + (byte)agent.AuthoritativeQueuedBossRuneFollowUp);
            signature = unchecked(signature * 31 + agent.AuthoritativeQueuedBossRuneFollowUpVolleySequence);
            signature = unchecked(signature * 31 + (agent.AuthoritativeTrinityRetaliationPending ? 1 : 0));
            signature = unchecked(signature * 31 + adapt.Sequence);
            signature = unchecked(signature * 31 + pacing.Sequence);
            // Sequence holds the signature, not a counter; the restore path writes it to
            // restoredBossMigrationSequence. A fissure plan is captured only while the current
            // action is BossFissure.
            return new NetworkBossRuneMigrationState
            {
                Valid = true,
                Archetype = (int)(agent?.Archetype ?? EnemyArchetype.Chaser),
                Sequence = signature,
                EnemyPosition = transform.position,
                HealthFraction = agent?.AuthoritativeHealthFraction ?? 1f,
                PoiseFraction = agent?.AuthoritativePoiseFraction ?? 1f,
                BossPhase = agent?.AuthoritativeBossPhase ?? 1,
                WeakPointRemaining = agent?.WeakPointRemaining ?? 0f,
                PendingAction = agent.AuthoritativeBossMigrationAction,
                PendingActionDirection = agent.AuthoritativeBossMigrationDirection,
                PendingActionRemaining = agent.AuthoritativeBossActionRemaining,
                PendingActionDuration = agent.AuthoritativeBossActionDuration,
                ResidualHazardRemaining = agent.AuthoritativeBossResidualHazardRemaining,
                BossPatternStep = agent.AuthoritativeBossPatternStep,
                QueuedFollowUp = agent.AuthoritativeQueuedBossRuneFollowUp,
                QueuedFollowUpVolleySequence = agent.AuthoritativeQueuedBossRuneFollowUpVolleySequence,
                TrinityRetaliationPending = agent.AuthoritativeTrinityRetaliationPending,
                PatternCooldownRemaining = agent.AuthoritativeBossPatternCooldownRemaining,
                LastResolvedAction = agent.AuthoritativeLastResolvedBossAction,
                LastResolvedActionAge = agent.AuthoritativeLastResolvedBossActionAge,
                PendingAdapt = adapt,
                PendingAdaptAge = adaptAge,
                RecoveryPacing = pacing,
                RecoveryPacingAge = pacingAge,
                CapturedHostUserId = hostUserId,
                PendingFissurePlan = action.Value.Kind == NetworkEnemyAction.BossFissure ? action.Value.BossRuneVolley : default,
                Projectiles = migratedBatch
            };
        }

        /// <summary>
        /// Returns how many bolts are still active after aging, or 0 for an invalid migration or
        /// off the server. migrationElapsed is the delay since capture, clamped at zero. It is
        /// subtracted from every remaining timer and added to every age, so resumed timers line up
        /// with the time that passed during the handoff.
        /// </summary>
        public int RestoreBossRuneMigrationState(NetworkBossRuneMigrationState migration, float migrationElapsed)
        {
            if (!migration.Valid || !IsSpawned || NetworkManager == null || !IsServer) return 0;
            migrationElapsed = Mathf.Max(0f, migrationElapsed);
            agent?.RestoreBossHostMigrationState(
                migration.HealthFraction,
                migration.PoiseFraction,
                migration.BossPhase,
                Mathf.Max(0f, migration.WeakPointRemaining - migrationElapsed));
            float restoredAction = Mathf.Max(0f, migration.PendingActionRemaining - migrationElapsed);
            float restoredResidualHazard = 0f;
            // Finds the residual hazard: the longest remaining lifetime of any active bolt after
            // the delay is taken off.
            NetworkRuneProjectileBatchState restoredProjectiles = migration.Projectiles;
            for (int i = 0; i < 4; i++)
            {
                NetworkRuneProjectileState projectile = restoredProjectiles.Get(i);
                if (projectile.Active)
                    restoredResidualHazard = Mathf.Max(restoredResidualHazard, projectile.Lifetime - migrationElapsed);
            }
            // A fissure with targets stays pending for at least 0.65 s and at least 0.12 s past
            // the last bolt. Example: 0.2 s remaining and 0.1 s elapsed gives 0.1; a bolt with 1.0
            // s left becomes 0.9; max(0.1, 0.65, 1.02) = 1.02.
            if (migration.PendingAction == NetworkEnemyAction.BossFissure && migration.PendingFissurePlan.TargetCount > 0)
                restoredAction = Mathf.Max(restoredAction, 0.65f, restoredResidualHazard + 0.12f);
            float restoredActionResidualHazard =
                Mathf.Max(0f, migration.ResidualHazardRemaining - migrationElapsed);
            // Each agent restore call reports whether it succeeded. A null agent counts as false,
            // and a false result clears the matching replicated marker further down.
            bool actionRestored = agent?.RestoreBossHostMigrationAction(
                migration.PendingAction,
                migration.PendingActionDirection,
                migration.PendingActionDuration,
                restoredAction,
                restoredActionResidualHazard,
                migration.BossPatternStep,
                migration.PendingFissurePlan) ?? false;
            bool pendingOrdersRestored = agent?.RestoreBossHostMigrationPendingOrders(
                migration.QueuedFollowUp,
                migration.QueuedFollowUpVolleySequence,
                migration.TrinityRetaliationPending,
                Mathf.Max(0f, migration.PatternCooldownRemaining - migrationElapsed),
                migration.LastResolvedAction,
                migration.LastResolvedActionAge + migrationElapsed) ?? false;
            // Account for the short client capture and serialization path so resumed recovery continues
            // from the same age and grace without a second delay after the body transition.
            float migratedRecoveryAge = migration.RecoveryPacingAge + migrationElapsed;
            // Grace is whatever is left after the aged recovery. Example: grace 1.5, pacing age
            // 0.4 and elapsed 0.3 leave 0.8.
            bool recoveryRestored = agent?.RestoreBossHostMigrationRecovery(
                migration.RecoveryPacing.Active,
                Mathf.Max(0f, migration.RecoveryPacing.ResumeGraceDuration - migratedRecoveryAge)) ?? false;
            // Takes the agent's values after its restore, falling back to the captured values when
            // there is no agent.
            healthFraction.Value = agent?.AuthoritativeHealthFraction ?? migration.HealthFraction;
            poiseFraction.Value = agent?.AuthoritativePoiseFraction ?? migration.PoiseFraction;
            bossPhase.Value = agent?.AuthoritativeBossPhase ?? migration.BossPhase;
            restoredBossMigrationSequence.Value = migration.Sequence;
            // The action marker is set only if the agent accepted the action and more than 0.02 s
            // of it remains.
            restoredBossMigrationAction.Value = actionRestored && restoredAction > 0.02f
                ? migration.PendingAction : NetworkEnemyAction.None;
            // Reads the plan back from action.Value, so this is the plan as rebound on this host;
            // the log below compares it with the captured plan.
            restoredBossMigrationFissurePlan.Value = actionRestored && migration.PendingAction == NetworkEnemyAction.BossFissure
                ? action.Value.BossRuneVolley : default;
            restoredBossMigrationQueuedFollowUp.Value = pendingOrdersRestored
                ? migration.QueuedFollowUp
                : NetworkEnemyAction.None;
            restoredBossMigrationQueuedFollowUpVolleySequence.Value = pendingOrdersRestored
                ? migration.QueuedFollowUpVolleySequence
                : 0;
            restoredBossMigrationRetaliationPending.Value = pendingOrdersRestored
                && migration.TrinityRetaliationPending;
            // Moves the adapt ServerTime back so its age carries on from the capture. Example: age
            // 1.0 plus 0.5 elapsed sets ServerTime to now minus 1.5, and the adapt is presented
            // because 1.5 ≤ 3.5.
            if (migration.PendingAdapt.Sequence > 0)
            {
                NetworkBossRuneAdaptState adapt = migration.PendingAdapt;
                float adaptAge = migration.PendingAdaptAge + migrationElapsed;
                adapt.ServerTime = NetworkManager.ServerTime.Time - adaptAge;
                // Raises the local counter so the next adapt publishes a number above the migrated
                // one.
                serverBossRuneAdaptSequence = Mathf.Max(serverBossRuneAdaptSequence, adapt.Sequence);
                bossRuneAdapt.Value = adapt;
                // Late clients still have a snapshot for the handoff; only a plausibly current event should animate.
                if (adaptAge <= 3.5f)
                    PresentBossRuneAdapt(adapt);
            }
            if (migration.RecoveryPacing.Sequence > 0)
            {
                NetworkBossRecoveryPacingState pacing = migration.RecoveryPacing;
                pacing.ServerTime = NetworkManager.ServerTime.Time - migratedRecoveryAge;
                serverBossRecoveryPacingSequence = Mathf.Max(serverBossRecoveryPacingSequence, pacing.Sequence);
                bossRecoveryPacing.Value = pacing;
                // Pacing is always republished, but it is presented only if the agent accepted the
                // recovery.
                if (recoveryRestored) PresentBossRecoveryPacing(pacing);
            }
            // These restored* variables keep the captured values, not the agent's, and the weak
            // point is aged by the migration delay.
            restoredBossMigrationResidualHazard.Value = restoredActionResidualHazard;
            restoredBossMigrationHealth.Value = migration.HealthFraction;
            restoredBossMigrationPoise.Value = migration.PoiseFraction;
            restoredBossMigrationPhase.Value = migration.BossPhase;
            restoredBossMigrationWeakPoint.Value = Mathf.Max(0f, migration.WeakPointRemaining - migrationElapsed);
            Debug.Log($"[BossFissureMigrationRebind] restored={actionRestored} remaining={restoredAction:0.000}s captured={migration.PendingFissurePlan.TargetCount}/{migration.PendingFissurePlan.GetTargetUserId(0)}/{migration.PendingFissurePlan.GetTargetUserId(1)} rebound={restoredBossMigrationFissurePlan.Value.TargetCount}/{restoredBossMigrationFissurePlan.Value.GetTargetUserId(0)}/{restoredBossMigrationFissurePlan.Value.GetTargetUserId(1)} marker={restoredBossMigrationSequence.Value}/{restoredBossMigrationAction.Value}");
            NetworkRuneProjectileBatchState projectiles = migration.Projectiles;
            int active = 0;
            // Raises both sequence counters from every slot, inactive ones included, then ages the
            // active bolts. Unlike the capture step, ServerStartTime is set to now, because the
            // origin already includes the flight so far.
            for (int i = 0; i < 4; i++)
            {
                NetworkRuneProjectileState p = projectiles.Get(i);
                serverRuneProjectileSequence = Mathf.Max(serverRuneProjectileSequence, p.SpawnSequence);
                serverRuneResolutionSequence = Mathf.Max(serverRuneResolutionSequence, p.ResolutionSequence);
                if (!p.Active) continue;
                p.Origin += p.Direction * p.Speed * migrationElapsed;
                p.Lifetime = Mathf.Max(0f, p.Lifetime - migrationElapsed);
                p.ServerStartTime = NetworkManager.ServerTime.Time;
                // A bolt that expired during the handoff is closed here as a miss, with no client
                // or role (ulong.MaxValue and 255) and a fresh resolution number, instead of being
                // respawned.
                if (p.Lifetime <= 0.02f)
                {
                    p.Active = false;
                    p.Hit = false;
                    p.Dodged = false;
                    p.ResolutionPoint = p.Origin;
                    p.ResolutionServerTime = NetworkManager.ServerTime.Time;
                    p.ResolutionSequence = ++serverRuneResolutionSequence;
                    p.ResolutionSpawnSequence = p.SpawnSequence;
                    p.ResolutionClientId = ulong.MaxValue;
                    p.ResolutionRole = 255;
                }
                else active++;
                projectiles.Set(i, p);
            }
            runeProjectiles.Value = projectiles;
            // The same aged batch becomes both the live batch and the restored-migration snapshot
            // that ResolveRuneProjectile keeps in step.
            restoredBossMigrationProjectiles.Value = projectiles;
            // The successor host is now authoritative. Ordinary arrival/dodge logic resolves these
            // using surviving localhost or connected-client facts; no outcome is synthesized.
            for (int i = 0; i < 4; i++)
            {
                NetworkRuneProjectileState state = projectiles.Get(i);
                if (!state.Active) continue;
                // Recreates each surviving bolt locally at its aged origin with its remaining
                // lifetime, passing this agent and the original spawn sequence.
                EnemyProjectile.SpawnNetworked(agent?.Game, state.Origin, state.Direction, 0f,
                    state.Speed, state.Lifetime, this, state.SpawnSequence);
            }
            // The enemy is placed at its captured position after the bolts are rebuilt.
            transform.position = migration.EnemyPosition;
            return active;
        }

        /// <summary>
        /// Tracks one volley at a time through the serverRuneVolley fields. Each outcome sets its
        /// target role's bit in the resolved mask; when that mask equals the required mask, the
        /// volley is scored. Example: if roles 0 and 2 are required (mask 5), the outcome for role
        /// 1 is ignored, and the volley is scored only once both the bit-1 and bit-4 outcomes have
        /// arrived.
        /// </summary>
        private void TrackBossRuneOutcome(NetworkRuneProjectileState outcome, byte requiredRoleMask = 0)
        {
            // Rejects outcomes with no volley, a slot outside 0–3 or an unknown role.
            if (outcome.VolleySequence <= 0 || outcome.VolleySlot >= 4 ||
                outcome.TargetRole >= HeroRoleCatalog.All.Count) return;
            // Only an earlier completed sequence is stale.
            if (outcome.VolleySequence < serverTrackedRuneVolleySequence) return;
            if (outcome.VolleySequence > serverTrackedRuneVolleySequence)
            {
                serverTrackedRuneVolleySequence = outcome.VolleySequence;
                // A mask given by the caller is cut to its low three bits. Otherwise the mask is
                // derived from the slots in the current batch.
                serverRuneVolleyRequiredRoleMask = requiredRoleMask != 0
                    ? (byte)(requiredRoleMask & 7)
                    : ResolveBossRuneRequiredRoleMask(outcome.VolleySequence);
                serverRuneVolleyResolvedRoleMask = 0;
                serverRuneVolleySafeRoleMask = 0;
                serverRuneVolleyFailed = false;
                serverRuneVolleyDirectDodge = false;
                serverRuneVolleyAllyIntercept = false;
            }
            byte bit = (byte)(1 << outcome.TargetRole);
            if ((serverRuneVolleyRequiredRoleMask & bit) == 0) return;
            // A role that was already counted is ignored, so duplicates cannot change the flags.
            if ((serverRuneVolleyResolvedRoleMask & bit) != 0) return;
            serverRuneVolleyResolvedRoleMask |= bit;
            // ulong.MaxValue means no client resolved the bolt. A resolution by a different client
            // than the target counts as an ally intercept, which takes priority over recording a
            // direct dodge.
            bool resolvedByAlly = outcome.ResolutionClientId != ulong.MaxValue;
            bool allyIntercept = resolvedByAlly && outcome.TargetClientId != ulong.MaxValue
                && outcome.ResolutionClientId != outcome.TargetClientId;
            if (allyIntercept) serverRuneVolleyAllyIntercept = true;
            else if (outcome.Dodged && resolvedByAlly) serverRuneVolleyDirectDodge = true;
            // A single hit fails the whole volley. Only unhit roles enter the safe mask.
            if (outcome.Hit) serverRuneVolleyFailed = true;
            else serverRuneVolleySafeRoleMask |= bit;
            if (serverRuneVolleyResolvedRoleMask != serverRuneVolleyRequiredRoleMask) return;

            NetworkEnemyAction followUp = SelectBossRuneFollowUp(
                serverRuneVolleyFailed,
                serverRuneVolleyDirectDodge,
                serverRuneVolleyAllyIntercept);
            BossRuneAdaptReason adaptReason = SelectBossRuneAdaptReason(
                serverRuneVolleyFailed,
                serverRuneVolleyDirectDodge,
                serverRuneVolleyAllyIntercept);
            // The adapt event is published only if the agent accepts the queued follow-up.
            if (agent != null && agent.QueueBossRuneFollowUp(followUp, outcome.VolleySequence))
                PublishBossRuneAdapt(outcome.VolleySequence, followUp, adaptReason);
            // A break or clear happens only for a full three-role volley (mask 7). The stored
            // failed or awarded volley sequence stops the same volley from being awarded twice.
            if (serverRuneVolleyFailed)
            {
                // Suppress break side effects only for an exact duplicate of this complete failed volley.
                if (serverRuneVolleyRequiredRoleMask == 7
                    && serverFailedRuneVolleySequence != outcome.VolleySequence)
                    AwardTrinityBreak(outcome.VolleySequence);
            }
            else if (serverRuneVolleyRequiredRoleMask == 7
                && (serverRuneVolleySafeRoleMask & serverRuneVolleyRequiredRoleMask) == serverRuneVolleyRequiredRoleMask
                && serverAwardedRuneVolleySequence != outcome.VolleySequence)
                AwardTrinityClear(outcome.VolleySequence);
        }

        /// <summary>
        /// Builds the mask from the slots of this volley that have a target client and a valid
        /// role. With no such slot it falls back to every role; with 3 roles that is (1&lt;&lt;3)-1
        /// = 7.
        /// </summary>
        private byte ResolveBossRuneRequiredRoleMask(int volleySequence)
        {
            byte mask = 0;
            NetworkRuneProjectileBatchState batch = runeProjectiles.Value;
            for (int i = 0; i < 4; i++)
            {
                NetworkRuneProjectileState state = batch.Get(i);
                if (state.VolleySequence != volleySequence
                    || state.TargetClientId == ulong.MaxValue
                    || state.TargetRole >= HeroRoleCatalog.All.Count) continue;
                mask |= (byte)(1 << state.TargetRole);
            }
            return mask != 0
                ? mask
                : (byte)((1 << HeroRoleCatalog.All.Count) - 1);
        }

        /// <summary>
        /// Priority is ally intercept, then direct dodge, then hit. A volley that was all safe with
        /// neither flag gives None.
        /// </summary>
        public static NetworkEnemyAction SelectBossRuneFollowUp(bool anyHit, bool directDodge, bool allyIntercept)
        {
            if (allyIntercept) return NetworkEnemyAction.BossPrismSweep;
            if (directDodge) return NetworkEnemyAction.BossPrismCage;
            return anyHit ? NetworkEnemyAction.BossPulse : NetworkEnemyAction.None;
        }

        /// <summary>
        /// Uses the same priority as SelectBossRuneFollowUp, so the reason always matches the
        /// chosen follow-up.
        /// </summary>
        public static BossRuneAdaptReason SelectBossRuneAdaptReason(
            bool anyHit, bool directDodge, bool allyIntercept)
        {
            if (allyIntercept) return BossRuneAdaptReason.AllyIntercept;
            if (directDodge) return BossRuneAdaptReason.DirectDodge;
            return anyHit ? BossRuneAdaptReason.Hit : BossRuneAdaptReason.None;
        }

        private void PublishBossRuneAdapt(int volleySequence, NetworkEnemyAction followUp, BossRuneAdaptReason reason)
        {
            // A None follow-up or reason publishes nothing. The state also records the volley's
            // required role mask.
            if (!IsServer || followUp == NetworkEnemyAction.None || reason == BossRuneAdaptReason.None) return;
            bossRuneAdapt.Value = new NetworkBossRuneAdaptState
            {
                VolleySequence = volleySequence,
                Sequence = ++serverBossRuneAdaptSequence,
                ServerTime = NetworkManager.ServerTime.Time,
                FollowUp = followUp,
                Reason = reason,
                RequiredRoleMask = serverRuneVolleyRequiredRoleMask,
            };
            PresentBossRuneAdapt(bossRuneAdapt.Value);
        }

        /// <summary>
        /// Records the volley first so it cannot clear twice, extends the weak point, heals only
        /// spawned players with health above zero, then publishes and presents the clear.
        /// </summary>
        private void AwardTrinityClear(int volleySequence)
        {
            serverAwardedRuneVolleySequence = volleySequence;
            agent?.ExtendBossWeakPoint(TrinityClearWeakPointBonus);
            foreach (CoopNetworkPlayer player in CoopNetworkPlayer.ActivePlayers)
                if (player != null && player.IsSpawned && player.Health > 0f)
                    player.ApplyServerHealing(TrinityClearHealingFraction);
            trinityClear.Value = new NetworkTrinityClearState
            {
                VolleySequence = volleySequence,
                Sequence = ++serverTrinityClearSequence,
                ServerTime = NetworkManager.ServerTime.Time,
                WeakPointBonus = TrinityClearWeakPointBonus,
                HealingFraction = TrinityClearHealingFraction,
            };
            PresentTrinityClear(trinityClear.Value);
        }

        /// <summary>
        /// Records the volley as failed, applies the 0.03 healing and 0.65 delay to the agent, and
        /// publishes those same two numbers.
        /// </summary>
        private void AwardTrinityBreak(int volleySequence)
        {
            serverFailedRuneVolleySequence = volleySequence;
            agent?.ApplyTrinityBreakRecovery(0.03f, 0.65f);
            trinityBreak.Value = new NetworkTrinityBreakState
            {
                VolleySequence = volleySequence,
                Sequence = ++serverTrinityBreakSequence,
                ServerTime = NetworkManager.ServerTime.Time,
                HealingFraction = 0.03f,
                NextPatternDelay = 0.65f,
            };
            PresentTrinityBreak(trinityBreak.Value);
        }

        /// <summary>
        /// Flattens the direction to the ground plane. A length of 0.1 or less (sqrMagnitude ≤
        /// 0.01) falls back to the enemy's backward vector. Strength is clamped to 0–1 and every
        /// call uses a new sequence.
        /// </summary>
        public void PublishHitReaction(Vector3 direction, float strength, bool poiseBroken, Vector3 contactPoint,
            EnemySurfaceType surface)
        {
            if (!IsSpawned || !IsServer) return;
            direction.y = 0f;
            if (direction.sqrMagnitude > 0.01f) direction.Normalize();
            else direction = -transform.forward;
            hit.Value = new NetworkEnemyHitState
            {
                Direction = direction,
                Strength = Mathf.Clamp01(strength),
                PoiseBroken = poiseBroken,
                ContactPoint = contactPoint,
                Surface = surface,
                Sequence = ++serverHitSequence
            };
        }

        /// <summary>
        /// Duration is clamped to 0.1–8 s. The current hit counter is carried over unchanged.
        /// </summary>
        public void PublishWeakPointWindow(float duration)
        {
            if (!IsSpawned || !IsServer) return;
            weakPoint.Value = new NetworkBossWeakPointState
            {
                Active = true,
                Duration = Mathf.Clamp(duration, 0.1f, 8f),
                ServerStartTime = NetworkManager.ServerTime.Time,
                Sequence = ++serverWeakPointSequence,
                HitSequence = serverWeakPointHitSequence
            };
        }

        /// <summary>
        /// Does nothing if the window is already closed. Otherwise it publishes a default, inactive
        /// state with a new sequence and the same hit counter.
        /// </summary>
        public void CloseWeakPoint()
        {
            if (!IsSpawned || !IsServer || !weakPoint.Value.Active) return;
            weakPoint.Value = new NetworkBossWeakPointState
            {
                ServerStartTime = NetworkManager.ServerTime.Time,
                Sequence = ++serverWeakPointSequence,
                HitSequence = serverWeakPointHitSequence
            };
        }

        /// <summary>
        /// Only while the window is open; it changes just the hit point and the hit counter and
        /// keeps the window's timing.
        /// </summary>
        public void PublishWeakPointHit(Vector3 point)
        {
            if (!IsSpawned || !IsServer || !weakPoint.Value.Active) return;
            var value = weakPoint.Value;
            value.LastHitPoint = point;
            value.HitSequence = ++serverWeakPointHitSequence;
            weakPoint.Value = value;
        }

        /// <summary>
        /// Duration is floored at zero, and every call publishes a new sequence.
        /// </summary>
        public void PublishFinalExecution(bool active, float duration, bool completed, bool timedOut)
        {
            if (!IsSpawned || NetworkManager == null || !IsServer) return;
            finalExecution.Value = new NetworkBossExecutionState
            {
                Active = active,
                Completed = completed,
                TimedOut = timedOut,
                Duration = Mathf.Max(0f, duration),
                ServerStartTime = NetworkManager.ServerTime.Time,
                Sequence = ++serverFinalExecutionSequence
            };
        }

        // Clients keep their local predictions. The server resolves these packets and replicates the sole outcome.
        public bool RouteDamage(float damage, NetworkDamageKind kind, int hitIndex, Vector3 effectOrigin)
        {
            // Returns false on the server or before spawn, and true once the request has been
            // sent.
            if (!IsSpawned || IsServer) return false;
            Vector3 attackOrigin = ClientAttackOrigin();
            // A non-finite effect origin is replaced by the client's attack origin.
            if (!IsFinite(effectOrigin)) effectOrigin = attackOrigin;
            // hitIndex is clamped to 0–255 so it fits the byte field.
            RequestDamageRpc(
                Mathf.Max(0f, damage),
                (byte)kind,
                ClientDamageSequence(kind),
                (byte)Mathf.Clamp(hitIndex, 0, byte.MaxValue),
                attackOrigin,
                effectOrigin,
                ClientHitTime(),
                default);
            return true;
        }

        public bool RouteConsumeRiftMark(float bonusDamage)
        {
            if (!IsSpawned || IsServer) return false;
            RequestConsumeRiftMarkRpc(
                Mathf.Max(0f, bonusDamage),
                ClientAttackOrigin(),
                ClientHitTime(),
                default);
            return true;
        }

        public bool RouteKnockback(Vector3 origin, float force)
        {
            if (!IsSpawned || IsServer) return false;
            // Knockback force is clamped to 0–8 before sending.
            RequestKnockbackRpc(
                origin,
                Mathf.Clamp(force, 0f, 8f),
                ClientHitTime(),
                default);
            return true;
        }

        // Client harness probing the host's authority boundary. Every payload remains well
        // inside normal combat ranges, so a correctly rejecting host must leave enemy health unchanged.
        public void SendCombatValidationSmokeRequests()
        {
            // Sends three requests: one stamped 2 s in the past, one whose attack origin is 100
            // units off, and one with 99999 skill damage. The first two share a single damage
            // sequence.
            if (!IsSpawned || IsServer) return;
            Vector3 localOrigin = ClientAttackOrigin();
            int sequence = ClientDamageSequence(NetworkDamageKind.Basic);
            RequestDamageRpc(
                1f, (byte)NetworkDamageKind.Basic, sequence, 0,
                localOrigin, localOrigin, ClientHitTime() - 2d, default);
            RequestDamageRpc(
                1f, (byte)NetworkDamageKind.Basic, sequence, 0,
                localOrigin + Vector3.right * 100f, localOrigin, ClientHitTime(), default);
            RequestDamageRpc(
                99999f, (byte)NetworkDamageKind.Skill, ClientDamageSequence(NetworkDamageKind.Skill),
                0, localOrigin, localOrigin, ClientHitTime(), default);
        }

        /// <summary>
        /// The damage sequence comes from the caller, not from ClientDamageSequence, and timeOffset
        /// shifts the reported hit time. An effectOrigin equal to the zero vector counts as unset
        /// and becomes the attack origin.
        /// </summary>
        public bool DevelopmentRouteDamagePacket(
            float damage, NetworkDamageKind kind, int sequence, double timeOffset = 0d,
            Vector3 effectOrigin = default)
        {
            if (!IsSpawned || IsServer) return false;
            Vector3 attackOrigin = ClientAttackOrigin();
            if (effectOrigin == default) effectOrigin = attackOrigin;
            RequestDamageRpc(
                Mathf.Max(0f, damage), (byte)kind, sequence, 0,
                attackOrigin, effectOrigin, ClientHitTime() + timeOffset, default);
            return true;
        }

        public bool DevelopmentApplyLumiBasicRiftMark()
        {
            // Server only, and not while the agent is dying. It applies a 4-second rift mark and
            // syncs it; it returns true only if both the agent and the replicated mark show it
            // active.
            if (!IsSpawned || !IsServer || agent == null || agent.IsDying) return false;
            agent.ApplyRiftMark(4f);
            SynchronizeAuthoritativeRiftMark();
            return agent.AuthoritativeRiftMarked && riftMark.Value.Active;
        }
    }
}
