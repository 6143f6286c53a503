/*
 * Keeps a standby host ready so a co-op expedition can outlive its host, and also handles
 * host-transfer cancellation, recovery transition stages and kicking players. On the host,
 * EnsureHostRecoveryStandby asks the platform service to prepare a standby for the elected
 * successor. The elected successor is the remote player with the lowest client id. It then
 * refreshes the replicated migration payload when a coarse state hash or the roster changes, or
 * when client acknowledgements time out. ObserveHostMigrationPlan copies the replicated plan,
 * snapshot, party-defeat and boss-rune payloads and a per-player roster into local caches, but
 * only once all their revisions match. Clients acknowledge only from those caches, and both cancel
 * paths reset the same cache fields together.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Bririno.Ascent
{
    public partial class NetworkSessionLauncher : MonoBehaviour
    {
        /// <summary>
        /// Builds the party-defeat payload carried in the migration plan. It is filled only while a
        /// party defeat is waiting, its reconnect grace is still running, and the named rescuer has
        /// a saved reconnect state that is neither downed nor at zero health. In every other case
        /// the default, non-waiting state is returned.
        /// </summary>
        private NetworkPartyDefeatMigrationState BuildPartyDefeatMigrationState()
        {
            NetworkExpeditionState state = NetworkExpeditionState.Active;
            NetworkReconnectState rescuer = null;
            // The conditions short-circuit in order, so rescuer is read below only when
            // TryGetValue found a non-null entry.
            bool waitingRescuerConnected = state != null &&
                                           state.PartyDefeatState.Phase == NetworkPartyDefeatPhase.Waiting &&
                                           partyDefeatReconnectGraceUntil > Time.unscaledTime &&
                                           !string.IsNullOrWhiteSpace(partyDefeatRescuerUserId) &&
                                           reconnectStates.TryGetValue(partyDefeatRescuerUserId, out rescuer) &&
                                           rescuer != null &&
                                           !rescuer.WasDowned &&
                                           rescuer.Health > 0f;
            // A default state has Waiting false, so the successor sees no pending party defeat to
            // restore.
            if (!waitingRescuerConnected) return new NetworkPartyDefeatMigrationState();
            return new NetworkPartyDefeatMigrationState
            {
                Waiting = true,
                GraceRemaining = NetworkPartyDefeatGraceRemaining,
                Sequence = state.PartyDefeatState.Sequence,
                RescuerUserId = TruncateFixed128(partyDefeatRescuerUserId),
                RescuerName = TruncateFixed64(rescuer.DisplayName),
                Role = (int)rescuer.Role,
                Health = rescuer.Health,
                BuildCode = rescuer.BuildCode,
                Position = rescuer.Position,
                Rotation = rescuer.Rotation,
                BlessingSelectionToken = rescuer.BlessingSelectionToken,
                PartyReady = rescuer.PartyReady,
                RematchReady = rescuer.RematchReady,
                ServerAttackDodges = rescuer.ServerAttackDodges,
                ResolvedHostileAttackSequence = rescuer.ResolvedHostileAttackSequence,
                ContributionDamage = rescuer.ContributionDamage,
                ContributionDefense = rescuer.ContributionDefense,
                ContributionControl = rescuer.ContributionControl
            };
        }

        /// <summary>
        /// Shortens the text one UTF-16 character at a time, from the end, until its UTF-8 encoding
        /// fits the fixed string. For example, a plain ASCII name whose UTF-8 form is three bytes
        /// over the limit loses its last three characters. Null or whitespace-only input gives an
        /// empty fixed string.
        /// </summary>
        private static FixedString64Bytes TruncateFixed64(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return new FixedString64Bytes();
            while (System.Text.Encoding.UTF8.GetByteCount(value) > FixedString64Bytes.UTF8MaxLengthInBytes)
                value = value.Substring(0, value.Length - 1);
            return new FixedString64Bytes(value);
        }

        /// <summary>
        /// Same trimming as TruncateFixed64, against the larger 128-byte type's limit. It is used
        /// for user ids.
        /// </summary>
        private static FixedString128Bytes TruncateFixed128(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return new FixedString128Bytes();
            while (System.Text.Encoding.UTF8.GetByteCount(value) > FixedString128Bytes.UTF8MaxLengthInBytes)
                value = value.Substring(0, value.Length - 1);
            return new FixedString128Bytes(value);
        }
        /// <summary>
        /// Host-only. Nothing happens unless the replicated state reports that it actually
        /// cancelled a migration. After that it tells the platform service to drop any standby,
        /// stops the transfer coroutine and clears every cached migration payload, so a later plan
        /// starts from empty caches.
        /// </summary>
        public void CancelHostTransfer()
        {
            if (!IsHost || NetworkExpeditionState.Active?.CancelHostMigration() != true) return;
            // The ticket is built from cachedMigrationPlan before anything below clears it, so the
            // platform receives the same lobby, successor and token that it prepared.
            if (cachedMigrationPlan.Standby &&
                PlatformServices.Current is IAsyncPlatformHostRecoveryStandbyService standbyService)
                standbyService.CancelHostRecoveryStandby(MigrationTicket(cachedMigrationPlan));
            if (hostTransferRoutine != null)
            {
                StopCoroutine(hostTransferRoutine);
                hostTransferRoutine = null;
            }
            // Clearing Pending lets EnsureHostRecoveryStandby prepare a new standby on a later
            // call.
            cachedMigrationPlan.Pending = false;
            migrationRoster.Clear();
            cachedMigrationRosterIdentity = new NetworkMigrationRosterIdentity();
            cachedMigrationSnapshot = new ExpeditionNetworkSnapshot();
            cachedPartyDefeatMigrationState = new NetworkPartyDefeatMigrationState();
            cachedPartyDefeatMigrationCapturedAt = 0f;
            cachedBossRuneMigrationState = new NetworkBossRuneMigrationState();
            cachedBossRuneMigrationCapturedAt = 0f;
            hostRecoveryStandbyRosterSignature = 0;
            hostRecoveryStandbyRefreshRemaining = 0f;
            sessionNotice = "HOST TRANSFER CANCELLED";
        }

        /// <summary>
        /// Called with the running game to keep a standby successor prepared. With a standby
        /// already in place, it updates the notice, retries timed-out syncs, cancels if the
        /// successor changed, and otherwise refreshes the payload at most every 0.25 s of unscaled
        /// time when the state hash or roster moved. Without a standby, and with at least two
        /// players, it starts one asynchronous prepare call.
        /// </summary>
        private void EnsureHostRecoveryStandby(AscentGame game)
        {
            if (UsesPrivateRelay) return;
            if (HostTransferRetrySmoke()) return;
            if (!IsHost || suppressDisconnectRecovery || manager?.ShutdownInProgress == true || game == null ||
                NetworkExpeditionState.Active == null)
                return;
            // An announced plan or a running transfer coroutine means a hand-over is already in
            // progress, so standby upkeep stays out of its way.
            if (HasHostMigrationPlan || hostTransferRoutine != null) return;
            if (HasHostRecoveryStandby)
            {
                // Every standby client has acknowledged the current payload.
                if (NetworkExpeditionState.Active.AllMigrationStandbyClientsAcknowledged)
                {
                    sessionNotice = $"HOST RECOVERY READY · {MigrationSuccessorName.ToUpperInvariant()}";
                    // Zeroing the sync epoch means the next unacknowledged period opens a fresh
                    // timeout window, because RefreshTimedOutHostRecoveryStandby sees an epoch
                    // that differs from the plan's.
                    hostRecoveryStandbySyncEpoch = 0;
                    hostRecoveryStandbySyncDeadline = 0f;
                }
                else
                {
                    sessionNotice = $"HOST RECOVERY SYNCING · {MigrationSuccessorName.ToUpperInvariant()}";
                    // If a timed-out refresh just went out, this call stops here, so the same
                    // payload is not refreshed a second time below.
                    if (RefreshTimedOutHostRecoveryStandby(game)) return;
                }

                // The standby stays valid only while its successor is still spawned and is still
                // the player FindMigrationSuccessor would pick. For example, if the successor
                // leaves, standbyPeer is null and the standby is cancelled. A later call then
                // prepares a new one for the next-lowest client id.
                CoopNetworkPlayer standbyPeer = FindPlayerByUserId(
                    cachedMigrationPlan.SuccessorUserId.ToString());
                CoopNetworkPlayer currentSuccessor = FindMigrationSuccessor();
                if (standbyPeer == null || currentSuccessor == null ||
                    currentSuccessor.UserId != standbyPeer.UserId)
                {
                    CancelHostRecoveryStandby();
                    return;
                }

                // The countdown only advances when this method runs, so it relies on being called
                // every frame.
                hostRecoveryStandbyRefreshRemaining -= Time.unscaledDeltaTime;
                if (hostRecoveryStandbyRefreshRemaining > 0f) return;
                hostRecoveryStandbyRefreshRemaining = 0.25f;
                // The coarse hash and the roster identity together decide whether the replicated
                // payload is out of date. Small changes, such as health moving within the same
                // 10-point band, do not trigger a refresh.
                int signature = CalculateHostRecoveryStandbySignature(game);
                NetworkMigrationRosterIdentity liveRoster =
                    NetworkMigrationRosterIdentity.CaptureActivePlayers();
                if (signature == hostRecoveryStandbyRosterSignature &&
                    liveRoster.Equals(cachedMigrationPlan.RosterIdentity)) return;

                // The signature is stored only when the refresh succeeds, so a failed refresh is
                // retried after the next 0.25 s interval.
                if (NetworkExpeditionState.Active.RefreshHostMigrationStandby(
                        BuildPartyDefeatMigrationState()))
                {
                    hostRecoveryStandbyRosterSignature = signature;
                    BeginHostRecoveryStandbySyncWindow();
                    // force is set because the epoch or payload revision may match what was
                    // observed earlier, and the local caches still have to be rebuilt from the new
                    // payload.
                    ObserveHostMigrationPlan(true);
                    Debug.Log(
                        $"[HostRecoveryStandby] refreshed epoch={cachedMigrationPlan.Epoch} roster={migrationRoster.Count} snapshot={cachedMigrationSnapshot.Revision}.");
                }
                return;
            }

            // Preparing a standby needs no pending plan, no platform call already in flight, and
            // at least one other player to hand over to.
            if (cachedMigrationPlan.Pending || platformOperationPending || ConnectedPlayers < 2) return;
            IPlatformService platform = PlatformServices.Current;
            if (!(platform is IAsyncPlatformHostRecoveryStandbyService standbyService)) return;
            CoopNetworkPlayer elected = FindMigrationSuccessor();
            if (elected == null) return;
            // This flag blocks further prepare calls until the callback runs. The callback clears
            // it first, whatever the result.
            platformOperationPending = true;
            // The advertised transport address is handed to the platform. If there is no provider
            // or no address, the loopback fallback is used.
            standbyService.PrepareHostRecoveryStandbyAsync(
                elected.UserId,
                transportProvider?.AdvertisedAddress ?? "127.0.0.1:7777",
                (ok, preparedTicket, error) =>
                {
                    platformOperationPending = false;
                    // NetworkExpeditionState.Active is read again inside the callback, because the
                    // expedition may have ended while the platform call was running.
                    if (ok && NetworkExpeditionState.Active?.EstablishHostMigrationStandby(preparedTicket) == true)
                    {
                        hostRecoveryStandbyRosterSignature = CalculateHostRecoveryStandbySignature(game);
                        BeginHostRecoveryStandbySyncWindow();
                        ObserveHostMigrationPlan(true);
                        Debug.Log($"[HostRecoveryStandby] prepared epoch={cachedMigrationPlan.Epoch} successor={preparedTicket.SuccessorUserId}.");
                    }
                    else
                    {
                        sessionNotice = $"HOST RECOVERY UNAVAILABLE · {error}";
                        Debug.LogWarning($"[HostRecoveryStandby] prepare failed ok={ok} error={error}.");
                    }
                });
        }

        /// <summary>
        /// Tears down an existing standby on both sides: it cancels the platform ticket and the
        /// replicated migration, then resets all caches, sync-window fields and the retry count.
        /// Unlike CancelHostTransfer, it also clears the Standby flag and the sync bookkeeping, so
        /// the next standby begins with the shortest timeout.
        /// </summary>
        private void CancelHostRecoveryStandby()
        {
            if (!HasHostRecoveryStandby) return;
            // The ticket is captured before the plan fields are reset below.
            PlatformHostMigrationTicket ticket = MigrationTicket(cachedMigrationPlan);
            if (PlatformServices.Current is IAsyncPlatformHostRecoveryStandbyService standbyService)
                standbyService.CancelHostRecoveryStandby(ticket);
            NetworkExpeditionState.Active?.CancelHostMigration();
            cachedMigrationPlan.Pending = false;
            cachedMigrationPlan.Standby = false;
            migrationRoster.Clear();
            cachedMigrationRosterIdentity = new NetworkMigrationRosterIdentity();
            cachedMigrationSnapshot = new ExpeditionNetworkSnapshot();
            cachedPartyDefeatMigrationState = new NetworkPartyDefeatMigrationState();
            cachedPartyDefeatMigrationCapturedAt = 0f;
            cachedBossRuneMigrationState = new NetworkBossRuneMigrationState();
            cachedBossRuneMigrationCapturedAt = 0f;
            hostRecoveryStandbyRosterSignature = 0;
            hostRecoveryStandbyRefreshRemaining = 0f;
            hostRecoveryStandbySyncEpoch = 0;
            hostRecoveryStandbySyncDeadline = 0f;
            hostRecoveryStandbySyncRetries = 0;
            Debug.Log("[HostRecoveryStandby] cancelled.");
        }

        /// <summary>
        /// Returns true only when a sync window has expired and a refresh of the standby payload
        /// succeeded. The first call for a new epoch just opens a window. If the refresh is
        /// rejected, another attempt follows 2.5 s later without counting as a retry.
        /// </summary>
        private bool RefreshTimedOutHostRecoveryStandby(AscentGame game)
        {
            if (hostRecoveryStandbySyncEpoch != cachedMigrationPlan.Epoch)
            {
                BeginHostRecoveryStandbySyncWindow();
                return false;
            }
            if (Time.realtimeSinceStartup < hostRecoveryStandbySyncDeadline) return false;
            if (NetworkExpeditionState.Active?.RefreshHostMigrationStandby(
                    BuildPartyDefeatMigrationState()) != true)
            {
                hostRecoveryStandbySyncDeadline = Time.realtimeSinceStartup + 2.5f;
                return false;
            }

            // Each successful timed-out refresh increases the retry count. That count lengthens
            // the next window and is reset only when the standby is cancelled.
            hostRecoveryStandbySyncRetries++;
            // The signature is updated so that the throttled check in EnsureHostRecoveryStandby
            // does not refresh again for the same state.
            hostRecoveryStandbyRosterSignature =
                CalculateHostRecoveryStandbySignature(game);
            ObserveHostMigrationPlan(true);
            BeginHostRecoveryStandbySyncWindow();
            Debug.LogWarning(
                $"[HostRecoveryStandbyTimeout] retry={hostRecoveryStandbySyncRetries} epoch={cachedMigrationPlan.Epoch} roster={cachedMigrationPlan.RosterCount} snapshot={cachedMigrationPlan.SnapshotRevision} payload={cachedMigrationPlan.PayloadRevision}.");
            return true;
        }

        /// <summary>
        /// Opens an acknowledgement window for the current plan epoch. Its length is 1.5 s plus
        /// 0.75 s per retry, capped at 6 s. For example, retries 0, 1 and 2 give 1.5, 2.25 and 3.0
        /// s, and 6 or more retries give 6 s.
        /// </summary>
        private void BeginHostRecoveryStandbySyncWindow()
        {
            hostRecoveryStandbySyncEpoch = cachedMigrationPlan.Epoch;
            hostRecoveryStandbySyncDeadline = Time.realtimeSinceStartup +
                    Mathf.Min(6f, 1.5f + hostRecoveryStandbySyncRetries * 0.75f);
        }

        /// <summary>
        /// Folds the expedition snapshot, the first boss found and every spawned player into a
        /// 17/31 rolling hash. The hash is compared only against an earlier value from this same
        /// process. Values are bucketed to ignore small changes: player health by tens (91 and 95
        /// both add 9), revive progress by quarters, and boss health and poise by whole percent.
        /// </summary>
        private int CalculateHostRecoveryStandbySignature(AscentGame game = null)
        {
            // When no game is passed in, the cached ascentGame is used, and it is looked up in the
            // scene once if it has not been set yet.
            game ??= ascentGame ?? (ascentGame = FindFirstObjectByType<AscentGame>());
            ExpeditionNetworkSnapshot snapshot =
                NetworkExpeditionState.Active?.Snapshot ?? new ExpeditionNetworkSnapshot();
            int hash = 17;
            // Overflow wraps around instead of throwing, which is what a rolling hash needs.
            unchecked
            {
                hash = hash * 31 + snapshot.Wave;
                hash = hash * 31 + snapshot.Room;
                hash = hash * 31 + snapshot.Difficulty;
                hash = hash * 31 + snapshot.Seed;
                hash = hash * 31 + snapshot.Shards;
                hash = hash * 31 + snapshot.Defeated;
                hash = hash * 31 + snapshot.ObjectiveType;
                hash = hash * 31 + snapshot.RouteCount;
                hash = hash * 31 + snapshot.Route0;
                hash = hash * 31 + snapshot.Route1;
                hash = hash * 31 + snapshot.HistoryCount;
                hash = hash * 31 + snapshot.History0;
                hash = hash * 31 + snapshot.History1;
                hash = hash * 31 + snapshot.History2;
                hash = hash * 31 + snapshot.History3;
                hash = hash * 31 + snapshot.History4;
                hash = hash * 31 + (snapshot.ChoosingHero ? 1 : 0);
                hash = hash * 31 + (snapshot.ChoosingRoute ? 1 : 0);
                hash = hash * 31 + (snapshot.ChoosingBlessing ? 1 : 0);
                hash = hash * 31 + snapshot.RematchConfigRevision;
                hash = hash * 31 + snapshot.RematchDifficulty;
                hash = hash * 31 + snapshot.RematchSeed;
                hash = hash * 31 + (snapshot.RunOver ? 1 : 0);
                hash = hash * 31 + (snapshot.RunComplete ? 1 : 0);

                if (game != null)
                {
                    foreach (EnemyAgent enemy in game.Enemies)
                    {
                        // Only the first non-null boss in the enemy list contributes, because of
                        // the break below.
                        if (enemy == null || !enemy.IsBoss) continue;
                        NetworkBossRuneMigrationState runeState =
                            enemy.GetComponent<NetworkEnemyAgent>()?.CaptureBossRuneMigrationState() ?? new NetworkBossRuneMigrationState();
                        hash = hash * 31 + (int)enemy.Archetype;
                        hash = hash * 31 + enemy.BossPhase;
                        hash = hash * 31 + (runeState.Valid ? 1 : 0);
                        hash = hash * 31 + Mathf.RoundToInt(runeState.HealthFraction * 100f);
                        hash = hash * 31 + Mathf.RoundToInt(runeState.PoiseFraction * 100f);
                        hash = hash * 31 + (byte)runeState.PendingAction;
                        hash = hash * 31 + runeState.BossPatternStep;
                        hash = hash * 31 + runeState.Sequence;
                        // Weak-point and residual-hazard timers add only whether they are still
                        // above 0.02, so a ticking timer alone does not change the signature.
                        hash = hash * 31 + (runeState.WeakPointRemaining > .02f ? 1 : 0);
                        hash = hash * 31 +
                               (runeState.ResidualHazardRemaining > .02f ? 1 : 0);
                        break;
                    }
                }

                // Players without a user id are skipped, the same as in roster capture. The order
                // of the active-player list affects the result.
                foreach (CoopNetworkPlayer player in CoopNetworkPlayer.ActivePlayers)
                {
                    if (player == null || !player.IsSpawned || string.IsNullOrWhiteSpace(player.UserId)) continue;
                    hash = hash * 31 + player.UserId.GetHashCode();
                    hash = hash * 31 + (int)player.RoleId;
                    hash = hash * 31 + (int)player.BuildCode;
                    hash = hash * 31 + Mathf.FloorToInt(player.Health / 10f);
                    hash = hash * 31 + (player.IsDowned ? 1 : 0);
                    hash = hash * 31 + Mathf.FloorToInt(player.ReviveProgress * 4f);
                    hash = hash * 31 + (player.RematchReady ? 1 : 0);
                    hash = hash * 31 + (player.IsLateResultReturn ? 1 : 0);
                }
            }
            return hash;
        }

        /// <summary>
        /// Converts the plan's fixed-size strings into a platform ticket, so that prepare and
        /// cancel calls identify the same standby.
        /// </summary>
        private static PlatformHostMigrationTicket MigrationTicket(HostMigrationNetworkPlan plan)
        {
            return new PlatformHostMigrationTicket(
                plan.LobbyId.ToString(),
                plan.SuccessorUserId.ToString(),
                plan.ConnectAddress.ToString(),
                plan.TransferToken.ToString(),
                plan.MaximumMembers);
        }

        /// <summary>
        /// Hands hosting to the successor once the plan is announced: after a short delay the host
        /// shuts down, leaves the lobby and returns to the local lobby, and the successor takes
        /// over from the plan it holds.
        /// </summary>
        private IEnumerator CompleteGracefulHostTransfer() => new GracefulHostTransferSequence(0) { launcher = this };

        /// <summary>
        /// Elects the successor: the spawned, non-owned player with a user id and the lowest
        /// OwnerClientId. Owned players are excluded, so on the host its own player is never
        /// picked. For example, remote clients 3 and 1 elect client 1. Returns null when no such
        /// player exists.
        /// </summary>
        private CoopNetworkPlayer FindMigrationSuccessor()
        {
            CoopNetworkPlayer successor = null;
            // While MigrationHostSmoke() holds, a player whose user id is exactly
            // "migration-client" wins before the lowest-id rule is applied.
            if (MigrationHostSmoke())
            {
                foreach (CoopNetworkPlayer candidate in CoopNetworkPlayer.ActivePlayers)
                    if (candidate != null && candidate.IsSpawned && !candidate.IsOwner &&
                        candidate.UserId == "migration-client")
                        return candidate;
            }
            foreach (CoopNetworkPlayer candidate in CoopNetworkPlayer.ActivePlayers)
            {
                if (candidate == null || !candidate.IsSpawned || candidate.IsOwner ||
                    string.IsNullOrWhiteSpace(candidate.UserId)) continue;
                if (successor == null || candidate.OwnerClientId < successor.OwnerClientId) successor = candidate;
            }
            return successor;
        }

        /// <summary>
        /// Counts spawned players that have a user id, including the local one. These are the
        /// players the roster capture would record.
        /// </summary>
        private int CountMigrationReadyPlayers()
        {
            int count = 0;
            foreach (CoopNetworkPlayer player in CoopNetworkPlayer.ActivePlayers)
                if (player != null && player.IsSpawned && !string.IsNullOrWhiteSpace(player.UserId)) count++;
            return count;
        }

        /// <summary>
        /// Returns the first spawned player whose user id matches exactly. Null or whitespace ids
        /// always give null.
        /// </summary>
        private CoopNetworkPlayer FindPlayerByUserId(string stableUserId)
        {
            if (string.IsNullOrWhiteSpace(stableUserId)) return null;
            foreach (CoopNetworkPlayer candidate in CoopNetworkPlayer.ActivePlayers)
                if (candidate != null && candidate.IsSpawned && candidate.UserId == stableUserId) return candidate;
            return null;
        }

        /// <summary>
        /// Mirrors the replicated migration plan into local caches. A pending plan is cached only
        /// when its snapshot, party-defeat and boss-rune payloads, and the live roster, all match
        /// the plan's revisions and identity. This ensures the cached roster and payloads belong to
        /// one capture. When the plan is no longer pending, the caches are emptied.
        /// </summary>
        private void ObserveHostMigrationPlan(bool force = false)
        {
            NetworkExpeditionState state = NetworkExpeditionState.Active;
            if (state == null) return;
            HostMigrationNetworkPlan replicated = state.MigrationPlan;
            // Hashing the roster costs a pass over all players, so it is done only while a plan is
            // pending.
            int liveRosterSignature = replicated.Pending
                ? CalculateMigrationLiveRosterSignature()
                : 0;
            // Despite its name, this is true when the caches are behind the pending plan. It keeps
            // later calls coming back until the matching payloads arrive.
            bool capturedCandidateIsCurrent =
                replicated.Pending &&
                (cachedMigrationSnapshot.Revision < replicated.SnapshotRevision ||
                 cachedBossRuneMigrationState.PayloadRevision != replicated.PayloadRevision ||
                 cachedPartyDefeatMigrationState.PayloadRevision !=
                     replicated.PayloadRevision ||
                 !cachedMigrationPlan.RosterIdentity.Equals(replicated.RosterIdentity));
            // With nothing new — same epoch, same pending flag, same roster hash and caches up to
            // date — the call ends early unless force is set.
            if (!force && !capturedCandidateIsCurrent &&
                replicated.Epoch == observedMigrationEpoch &&
                replicated.Pending == cachedMigrationPlan.Pending &&
                liveRosterSignature == observedMigrationLiveRosterSignature) return;
            observedMigrationEpoch = replicated.Epoch;
            observedMigrationLiveRosterSignature = liveRosterSignature;
            if (!replicated.Pending)
            {
                cachedMigrationPlan = replicated;
                migrationRoster.Clear();
                cachedMigrationRosterIdentity = new NetworkMigrationRosterIdentity();
                cachedMigrationSnapshot = new ExpeditionNetworkSnapshot();
                cachedPartyDefeatMigrationState = new NetworkPartyDefeatMigrationState();
                cachedPartyDefeatMigrationCapturedAt = 0f;
                cachedBossRuneMigrationState = new NetworkBossRuneMigrationState();
                cachedBossRuneMigrationCapturedAt = 0f;
                return;
            }

            ExpeditionNetworkSnapshot snapshot = state.Snapshot;
            NetworkPartyDefeatMigrationState defeatState = state.PartyDefeatMigrationState;
            NetworkBossRuneMigrationState bossRuneState = state.BossRuneMigration;
            NetworkMigrationRosterIdentity liveRoster =
                NetworkMigrationRosterIdentity.CaptureActivePlayers();
            bool exactPayload = snapshot.Revision >= replicated.SnapshotRevision &&
                                defeatState.PayloadRevision == replicated.PayloadRevision &&
                                bossRuneState.PayloadRevision == replicated.PayloadRevision &&
                                liveRoster.Count == replicated.RosterCount &&
                                liveRoster.Equals(replicated.RosterIdentity);
            // The observed epoch and roster hash are already recorded, but the lag test above
            // still brings the next call back here.
            if (!exactPayload) return; // Wait for the companion snapshots of this exact epoch.

            bool payloadChanged = cachedMigrationPlan.Epoch != replicated.Epoch ||
                                  cachedMigrationPlan.PayloadRevision != replicated.PayloadRevision;
            // Server time elapsed since the payload was captured, clamped at zero, and zero when
            // there is no capture time or no manager. For example, a capture at server time 100.0
            // seen at 100.4 back-dates the local captured-at by 0.4 s.
            float payloadAge = replicated.PayloadCapturedServerTime > 0d &&
                               manager != null
                ? Mathf.Max(0f, (float)(manager.ServerTime.Time - replicated.PayloadCapturedServerTime))
                : 0f;
            cachedMigrationPlan = replicated;
            migrationRoster.Clear();
            cachedMigrationRosterIdentity = liveRoster;
            cachedMigrationSnapshot = snapshot;
            // Capture times are reset only when a payload is new, so a re-observation of the same
            // payload keeps its original age.
            if (payloadChanged || cachedPartyDefeatMigrationState.PayloadRevision != defeatState.PayloadRevision)
            {
                cachedPartyDefeatMigrationState = defeatState;
                cachedPartyDefeatMigrationCapturedAt = Time.realtimeSinceStartup - payloadAge;
            }
            if (payloadChanged || cachedBossRuneMigrationState.PayloadRevision != bossRuneState.PayloadRevision)
            {
                cachedBossRuneMigrationState = bossRuneState;
                cachedBossRuneMigrationCapturedAt = Time.realtimeSinceStartup - payloadAge;
            }
            // The previous local user id is kept if no local player is found.
            localMigrationUserId = FindLocalNetworkPlayer()?.UserId ?? localMigrationUserId;
            // The roster is keyed by user id, so a repeated id keeps only the last player in the
            // list. The entries reuse the reconnect-state type, which lets the successor restore
            // each player like a reconnect.
            foreach (CoopNetworkPlayer player in CoopNetworkPlayer.ActivePlayers)
            {
                if (player == null || !player.IsSpawned || string.IsNullOrWhiteSpace(player.UserId)) continue;
                migrationRoster[player.UserId] = new NetworkReconnectState
                {
                    DisplayName = player.DisplayName,
                    WasSessionHost = player.OwnerClientId == NetworkManager.ServerClientId,
                    Role = player.RoleId,
                    Health = player.Health,
                    BuildCode = player.BuildCode,
                    Position = player.transform.position,
                    Rotation = player.transform.rotation,
                    BlessingSelectionToken = player.BlessingSelectionToken,
                    PartyReady = player.PartyReady,
                    RematchReady = player.RematchReady,
                    ResultLobbyOnly = player.IsLateResultReturn,
                    WasDowned = player.IsDowned,
                    DownedTimeRemaining = player.DownedTimeRemaining,
                    DownedDuration = player.DownedDuration,
                    DownedReviveProgress = player.ReviveProgress,
                    DownedCapturedAt = Time.realtimeSinceStartup,
                    ServerAttackDodges = player.ServerAttackDodges,
                    ResolvedHostileAttackSequence = player.LatestResolvedHostileAttackSequence,
                    ContributionDamage = player.ContributionDamage,
                    ContributionDefense = player.ContributionDefense,
                    ContributionControl = player.ContributionControl,
                    SavedAt = Time.realtimeSinceStartup
                };
            }
            // The notice depends on the plan kind and the local role. Standby plans say recovery
            // is ready, on standby, or name the successor. Announced transfers tell the successor
            // it is next, and tell everyone else who the new host will be.
            sessionNotice = replicated.Standby
                ? IsHost
                    ? $"HOST RECOVERY READY · {MigrationSuccessorName.ToUpperInvariant()}"
                    : IsHostMigrationSuccessor
                        ? "HOST RECOVERY STANDBY"
                        : $"RECOVERY SUCCESSOR · {MigrationSuccessorName.ToUpperInvariant()}"
                : IsHostMigrationSuccessor
                ? "YOU ARE THE HOST SUCCESSOR"
                    : $"HOST TRANSFER: {MigrationSuccessorName.ToUpperInvariant()}";
        }

        /// <summary>
        /// A finer-grained roster hash than the standby signature, used to spot any change to the
        /// players that the migration roster records. Health adds tenths (37.46 adds 375), and
        /// downed duration and revive progress add hundredths, so nearly every change alters it.
        /// </summary>
        private int CalculateMigrationLiveRosterSignature()
        {
            int hash = 17;
            unchecked
            {
                foreach (CoopNetworkPlayer player in CoopNetworkPlayer.ActivePlayers)
                {
                    if (player == null || !player.IsSpawned ||
                        string.IsNullOrWhiteSpace(player.UserId)) continue;
                    hash = hash * 31 + player.OwnerClientId.GetHashCode();
                    hash = hash * 31 + player.UserId.GetHashCode();
                    hash = hash * 31 + (int)player.RoleId;
                    hash = hash * 31 + (int)player.BuildCode;
                    hash = hash * 31 + Mathf.RoundToInt(player.Health * 10f);
                    hash = hash * 31 + (player.IsDowned ? 1 : 0);
                    hash = hash * 31 + Mathf.RoundToInt(player.DownedDuration * 100f);
                    hash = hash * 31 + Mathf.RoundToInt(player.ReviveProgress * 100f);
                    hash = hash * 31 + (player.PartyReady ? 1 : 0);
                    hash = hash * 31 + (player.RematchReady ? 1 : 0);
                    hash = hash * 31 + (player.IsLateResultReturn ? 1 : 0);
                    hash = hash * 31 + player.ServerAttackDodges;
                    hash = hash * 31 + player.LatestResolvedHostileAttackSequence;
                    hash = hash * 31 +
                           Mathf.RoundToInt(player.ContributionDamage * 10f);
                    hash = hash * 31 +
                           Mathf.RoundToInt(player.ContributionDefense * 10f);
                    hash = hash * 31 + player.ContributionControl;
                }
            }
            return hash;
        }

        /// <summary>
        /// Client-side acknowledgement of a standby plan. It acknowledges only when the cached
        /// roster, snapshot and payload revisions all match the plan, and when the live roster
        /// matches too. Once the scheduled delay has passed, the acknowledgement is sent on every
        /// call while these conditions hold.
        /// </summary>
        private void TryAcknowledgeHostMigrationStandby()
        {
            NetworkExpeditionState state = NetworkExpeditionState.Active;
            HostMigrationNetworkPlan plan = cachedMigrationPlan;
            // On the server, or without a pending standby plan, the ack schedule is cleared so the
            // next standby starts fresh.
            if (state == null || state.IsServer || !plan.Pending || !plan.Standby)
            {
                scheduledMigrationAckEpoch = 0;
                scheduledMigrationAckReadyAt = 0f;
                suppressedMigrationAckEpoch = 0;
                return;
            }
            NetworkMigrationRosterIdentity currentRoster =
                NetworkMigrationRosterIdentity.CaptureActivePlayers();
            // Requiring both the live roster and the cached one to equal the plan means the roster
            // has not changed since caching.
            bool exactPayload = migrationRoster.Count == plan.RosterCount &&
                                currentRoster.Equals(plan.RosterIdentity) &&
                                // The identity is authored by the Host now; do not acknowledge a successor-local capture.
                                cachedMigrationRosterIdentity.Equals(plan.RosterIdentity) &&
                                cachedMigrationSnapshot.Revision >= plan.SnapshotRevision &&
                                cachedBossRuneMigrationState.PayloadRevision == plan.PayloadRevision &&
                                cachedPartyDefeatMigrationState.PayloadRevision == plan.PayloadRevision;
            if (!exactPayload) return;
            FixedString64Bytes staleScenario = new FixedString64Bytes("migration-replacement");
            NetworkMigrationRosterIdentity identity = plan.RosterIdentity;
            bool containsReplacement = identity.UserId0.Equals(staleScenario) ||
                                       identity.UserId1.Equals(staleScenario) ||
                                       identity.UserId2.Equals(staleScenario);
            // When MigrationStaleRosterAckSmoke() holds and the plan's roster contains
            // "migration-replacement", one ack per epoch is sent through the unchecked path with
            // an identity built from three fixed ids. The regular ack below still follows.
            if (MigrationStaleRosterAckSmoke() && containsReplacement &&
                developmentStaleRosterAckEpoch != plan.Epoch)
            {
                NetworkMigrationRosterIdentity staleIdentity =
                    NetworkMigrationRosterIdentity.FromUserIds(
                        new[] { "migration-host", "migration-client", "migration-follower" });
                developmentStaleRosterAckEpoch = plan.Epoch;
                state.DevelopmentSendHostMigrationStandbyAckUnchecked(
                    plan.Epoch, staleIdentity.Count, staleIdentity,
                    cachedMigrationSnapshot.Revision, plan.PayloadRevision);
                Debug.LogWarning(
                    $"[HostRecoveryStandbyStaleRosterAckSmoke] epoch={plan.Epoch} stale={staleIdentity} current={plan.RosterIdentity} sent=True");
            }
            // Each new epoch gets its own send time, developmentMigrationAckDelay seconds from
            // now.
            if (scheduledMigrationAckEpoch != plan.Epoch)
            {
                scheduledMigrationAckEpoch = plan.Epoch;
                scheduledMigrationAckReadyAt = Time.realtimeSinceStartup + developmentMigrationAckDelay;
                // Never withhold every ACK: a three-party Host needs two exact identity matches to unblock cutover.
                if (developmentDropMigrationAckOnce && suppressedMigrationAckEpoch == 0 &&
                    plan.RosterCount >= 3)
                {
                    suppressedMigrationAckEpoch = plan.Epoch;
                    Debug.LogWarning(
                        $"[HostRecoveryStandbyAckSimulation] dropped epoch={plan.Epoch} roster={migrationRoster.Count} snapshot={cachedMigrationSnapshot.Revision} payload={plan.PayloadRevision}.");
                }
            }
            // A withheld epoch is never acknowledged, and the others wait until their scheduled
            // time.
            if (suppressedMigrationAckEpoch == plan.Epoch ||
                Time.realtimeSinceStartup < scheduledMigrationAckReadyAt) return;
            state.AcknowledgeHostMigrationStandby(
                plan.Epoch, migrationRoster.Count, currentRoster,
                cachedMigrationSnapshot.Revision, plan.PayloadRevision);
        }

        /// <summary>
        /// Moves the local recovery transition to a new stage and plays its camera and combat
        /// feedback. Setting the stage it is already in does nothing, so callers may repeat it
        /// every frame. The sequence number tags each stage change, so captures started for an
        /// earlier change can be told apart.
        /// </summary>
        private void SetRecoveryTransitionStage(HostRecoveryTransitionStage stage)
        {
            if (recoveryTransitionStage == stage) return;
            if (stage == HostRecoveryTransitionStage.Synchronizing)
            {
                // Entering Synchronizing records the wave and room being restored. The revision
                // checkpoint takes the newer of the cached snapshot and the plan's revision.
                recoveryTransitionCheckpointWave = cachedMigrationSnapshot.Wave;
                recoveryTransitionCheckpointRoom = cachedMigrationSnapshot.Room;
                recoveryTransitionCheckpointRevision = Mathf.Max(
                    cachedMigrationSnapshot.Revision,
                    cachedMigrationPlan.SnapshotRevision);
            }
            recoveryTransitionStage = stage;
            recoveryTransitionStageStartedAt = Time.realtimeSinceStartup;
            recoveryTransitionSequence++;
            PcGamepadSupport.SuppressCombatForCurrentFrame();
            // The feedback cue is placed at the local network player, then at the game's player,
            // and finally at the origin.
            Vector3 cuePosition = FindLocalNetworkPlayer()?.transform.position ??
                                  ascentGame?.Player?.transform.position ?? Vector3.zero;
            CombatFeedback.PresentHostRecoveryTransition(stage, cuePosition);
            CombatCameraFeedback.PlayHostRecoveryTransition(stage);
            Debug.Log(
                $"[HostRecoveryTransition] sequence={recoveryTransitionSequence} stage={stage} progress={RecoveryTransitionProgress:0.00} checkpoint={RecoveryTransitionDetail}.");
            if (RecoveryVisualCaptureEnabled())
                StartCoroutine(CaptureRecoveryStage(stage, recoveryTransitionSequence));
            // Terminal stages clear themselves after a delay. An older clear routine is stopped
            // first, so only the latest terminal stage schedules the reset.
            if (stage == HostRecoveryTransitionStage.Complete ||
                stage == HostRecoveryTransitionStage.Failed)
            {
                if (recoveryTransitionClearRoutine != null)
                    StopCoroutine(recoveryTransitionClearRoutine);
                recoveryTransitionClearRoutine =
                    StartCoroutine(ClearRecoveryTransitionAfterDelay(stage));
            }
        }

        /// <summary>
        /// Waits in real time, so time-scale changes do not stretch the delay. The stage is reset
        /// only if nothing has replaced the terminal stage in the meantime.
        /// </summary>
        private IEnumerator ClearRecoveryTransitionAfterDelay(
            HostRecoveryTransitionStage terminalStage)
        {
            // Failure remains readable.
            yield return new WaitForSecondsRealtime(
                terminalStage == HostRecoveryTransitionStage.Complete ? 1.35f : 2.25f);
            if (recoveryTransitionStage == terminalStage)
            {
                recoveryTransitionStage = HostRecoveryTransitionStage.None;
                recoveryTransitionStageStartedAt = 0f;
            }
            recoveryTransitionClearRoutine = null;
        }

        /// <summary>
        /// Advances the transition from observed state. Reconnecting becomes Restoring once the
        /// local client owns a player object. Restoring becomes Complete once at least
        /// PartyDefeatArbitrationSeconds have passed in that stage and the local player reports a
        /// restore revision above zero.
        /// </summary>
        private void UpdateRecoveryTransition()
        {
            if (recoveryTransitionStage == HostRecoveryTransitionStage.Reconnecting &&
                IsClient && manager?.LocalClient?.PlayerObject != null)
            {
                SetRecoveryTransitionStage(HostRecoveryTransitionStage.Restoring);
                return;
            }
            if (recoveryTransitionStage != HostRecoveryTransitionStage.Restoring) return;
            CoopNetworkPlayer localPlayer = FindLocalNetworkPlayer();
            if (RecoveryTransitionStageElapsed >= PartyDefeatArbitrationSeconds && localPlayer != null &&
                localPlayer.RestoreRevision > 0)
                SetRecoveryTransitionStage(HostRecoveryTransitionStage.Complete);
        }
        /// <summary>
        /// Only the host may kick, never itself, and only clients the manager lists as connected.
        /// </summary>
        public bool CanKickPartyMember(ulong clientId)
        {
            return IsHost && manager != null && clientId != manager.LocalClientId &&
                   manager.ConnectedClients.ContainsKey(clientId);
        }

        public void KickPartyMember(ulong clientId)
        {
            if (!CanKickPartyMember(clientId)) return;
            // The id is recorded before disconnecting, so later handling can tell a kick apart
            // from an ordinary disconnect.
            kickedClientIds.Add(clientId);
            manager.DisconnectClient(clientId, "KICKED_BY_HOST");
            sessionNotice = $"PLAYER {clientId} REMOVED";
            Debug.Log($"Network player removed by host: client {clientId}.");
        }
    }
}
