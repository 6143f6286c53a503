/*
 * Drives the player-facing session commands for the networked co-op game. These include hosting,
 * joining through a platform lobby or a private relay code, accepting invites, leaving, and
 * handing host duties to another player. Lobby operations that may finish later share one
 * generation counter, so a callback from a superseded request finds the counter changed and does
 * nothing. Host-side rematch logic keeps an expected roster, a minimum ready count and a ready
 * timer, and only restarts the run once everyone has stayed ready long enough. Local players also
 * get deterministic blessing offers seeded from the run, and can send role, ready and party
 * commands through their own network player.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

namespace Bririno.Ascent
{
    public partial class NetworkSessionLauncher : MonoBehaviour
    {
        /// <summary>
        /// Ignores out-of-range indices and any request made while a session is running,
        /// reconnecting or waiting on a platform call; otherwise it uses the chosen result's lobby
        /// id as the client address and starts joining.
        /// </summary>
        public void JoinLobbySearchResult(int index)
        {
            if (index < 0 || index >= lobbySearchResults.Length || IsRunning || IsReconnecting || platformOperationPending) return;
            SetClientAddress(lobbySearchResults[index].Lobby.Id);
            StartClient();
        }

        /// <summary>
        /// Needs a valid current platform lobby; the lobby id itself is the code placed on the
        /// system clipboard, and the notice reports either outcome.
        /// </summary>
        public void CopyLobbyCode()
        {
            PlatformLobby lobby = PlatformServices.Current.CurrentLobby;
            if (!lobby.IsValid)
            {
                sessionNotice = "방 코드를 사용할 수 없습니다";
                return;
            }
            GUIUtility.systemCopyBuffer = lobby.Id;
            sessionNotice = "방 코드를 복사했습니다";
        }

        /// <summary>
        /// Needs both a platform that implements the invite interface and CanInviteFriends.
        /// </summary>
        public void OpenInviteOverlay()
        {
            IPlatformInviteService invites = PlatformServices.Current as IPlatformInviteService;
            if (invites == null || !CanInviteFriends)
            {
                sessionNotice = "친구 초대를 사용할 수 없습니다";
                return;
            }
            string error;
            // On success a non-blank error string is still shown as the notice, otherwise a
            // default opened message; on failure the error is passed through FormatPlatformError.
            sessionNotice = invites.TryOpenInviteOverlay(out error) ? (string.IsNullOrWhiteSpace(error) ? "Steam 친구 초대 창이 열렸습니다" : error) : FormatPlatformError(error);
        }

        /// <summary>
        /// Does nothing without a valid pending invite, and refuses while already in or joining a
        /// session so the player must leave first.
        /// </summary>
        public void AcceptPendingInvite()
        {
            IPlatformInviteService invites = PlatformServices.Current as IPlatformInviteService;
            if (invites == null || !invites.PendingInvite.IsValid) return;
            if (IsRunning || IsReconnecting || platformOperationPending)
            {
                sessionNotice = "현재 방에서 먼저 나가세요";
                return;
            }
            // The lobby id is read before ClearPendingInvite, so the invite is consumed before the
            // join starts and cannot be accepted twice.
            string lobbyId = invites.PendingInvite.LobbyId;
            invites.ClearPendingInvite();
            SetClientAddress(lobbyId);
            StartClient();
        }

        public void DeclinePendingInvite()
        {
            IPlatformInviteService invites = PlatformServices.Current as IPlatformInviteService;
            if (invites == null || !invites.PendingInvite.IsValid) return;
            invites.ClearPendingInvite();
            sessionNotice = "INVITE DECLINED";
        }

        /// <summary>
        /// Refuses while a session is running or connecting, or before the player prefab is ready.
        /// </summary>
        public void StartHost()
        {
            if (IsRunning || IsConnectionPending || !PlayerPrefabReady) return;
            // A normal host start clears the rematch roster and limits; a host taking over through
            // migration keeps them so the carried-over party rules still apply.
            if (!migrationLobbyClaimed)
            {
                rematchMinimumParticipants = 1;
                rematchReconnectGraceDeadline = 0f;
                rematchExpectedRoster.Clear();
            }
            userLeaving = false;
            lastSessionWasClient = false;
            sessionNotice = string.Empty;
            // Migration boss-rune data and the expected roster are copied into locals at the
            // start, before any later step in this method runs.
            NetworkBossRuneMigrationState migratedBossRunes = cachedBossRuneMigrationState;
            float migratedBossRunesCapturedAt = cachedBossRuneMigrationCapturedAt;
            NetworkMigrationRosterIdentity expectedMigrationRoster = cachedMigrationPlan.RosterIdentity;
            bool restoreMigratedBossRunes = migrationLobbyClaimed && migratedBossRunes.Valid;
            string transportError = "NETWORK_TRANSPORT_UNAVAILABLE";
            // The transport must be configured with the fixed 7777 before the network manager
            // starts; on failure the provider's error, or the default unavailable code, becomes
            // the notice.
            if (transportProvider == null || !transportProvider.ConfigureHost(transport, 7777, out transportError))
            {
                sessionNotice = FormatTransportError(transportError);
                return;
            }
            // The handshake must be in ConnectionData before StartHost, since it is sent with the
            // connection.
            manager.NetworkConfig.ConnectionData = BuildHandshake();
            if (!manager.StartHost()) return;
            hostedSession = true;
            NetworkExpeditionState expeditionState = Instantiate(expeditionPrefab).GetComponent<NetworkExpeditionState>();
            // A migrated host passes the cached party boon code into the new expedition state; a
            // fresh host passes 0.
            expeditionState.ConfigureAndSpawn(FindFirstObjectByType<AscentGame>(), migrationLobbyClaimed ? cachedMigrationSnapshot.SpecialistPartyBoonCode : 0u);
            // A rematch configuration is restored only if the snapshot recorded one, meaning
            // revision above 0.
            if (migrationLobbyClaimed && cachedMigrationSnapshot.RematchConfigRevision > 0) expeditionState.RestoreRematchConfiguration(cachedMigrationSnapshot);
            FindFirstObjectByType<AscentGame>()?.EnterNetworkCombatAsHost(this);
            if (restoreMigratedBossRunes) StartCoroutine(RestoreBossRuneMigration(migratedBossRunes, migratedBossRunesCapturedAt, expectedMigrationRoster));
            // Private relay sessions stop here and never create or update a platform lobby.
            if (UsesPrivateRelay) return;

            IPlatformService platform = PlatformServices.Current;
            // After migration the flag is cleared and no new lobby is created.
            if (migrationLobbyClaimed)
            {
                migrationLobbyClaimed = false;
                sessionNotice = "HOST MIGRATION COMPLETE";
                return;
            }
            if (platform is IAsyncPlatformLobbyService asyncLobbies)
            {
                // Bumping the generation makes any older lobby callback stale; the one created
                // below only acts if no newer operation or leave has happened since.
                int generation = ++platformOperationGeneration;
                platformOperationPending = true;
                sessionNotice = "CREATING STEAM LOBBY";
                // The lobby is advertised with the transport provider's address, or with the local
                // fallback on port 7777 when no provider exists.
                asyncLobbies.CreateLobbyAsync(3, transportProvider?.AdvertisedAddress ?? "127.0.0.1:7777",
                    (success, _, error) =>
                    {
                        if (generation != platformOperationGeneration) return;
                        platformOperationPending = false;
                        sessionNotice = success ? string.Empty : FormatPlatformError(error);
                        if (success) PublishLobbyMetadata(true);
                    });
            }
            else if (platform.TryCreateLobby(3,
                                             transportProvider?.AdvertisedAddress ?? "127.0.0.1:7777",
                                             out PlatformLobby _)) PublishLobbyMetadata(true);
        }

        /// <summary>
        /// Returns true only if every fissure target, apart from the captured old host and ids
        /// outside the expected roster, is a spawned living player with a matching stable id; a
        /// plan with zero targets returns true.
        /// </summary>
        private static bool MigratedFissureTargetsAvailable(NetworkBossRuneMigrationState migration, NetworkMigrationRosterIdentity expectedRoster)
        {
            BossRuneVolleyPlan plan = migration.PendingFissurePlan;
            for (int i = 0; i < plan.TargetCount; i++)
            {
                FixedString64Bytes targetUserId = new FixedString64Bytes(plan.GetTargetUserId(i));
                if (targetUserId.Equals(migration.CapturedHostUserId) || !expectedRoster.Contains(targetUserId)) continue;
                bool connected = false;
                foreach (CoopNetworkPlayer player in CoopNetworkPlayer.ActivePlayers)
                    if (player != null && player.IsSpawned && player.Health > 0f && player.StableUserId.Equals(targetUserId))
                    {
                        connected = true;
                        break;
                    }
                if (!connected) return false;
            }
            return true;
        }

        /// <summary>
        /// Waits one frame, then re-checks that this peer is host and the migration is still valid
        /// with its targets present before running the restore.
        /// </summary>
        private IEnumerator RestoreMigratedBossRunes(NetworkBossRuneMigrationState migration, float capturedAt, NetworkMigrationRosterIdentity expectedRoster)
        {
            yield return null;
            if (IsHost && ascentGame != null && migration.Valid && MigratedFissureTargetsAvailable(migration, expectedRoster))
                yield return RestoreBossRuneMigration(migration, capturedAt, expectedRoster);
        }

        /// <summary>
        /// Uses the same busy and prefab checks as StartHost and marks the session as a client one
        /// for later rejoin logic.
        /// </summary>
        public void StartClient()
        {
            if (IsRunning || IsConnectionPending || !PlayerPrefabReady) return;
            userLeaving = false;
            lastSessionWasClient = true;
            if (UsesPrivateRelay)
            {
                // With a private relay the address is treated as a relay code and normalized,
                // bypassing platform lobbies.
                StartClientTransport(PrivateRelayTransport.NormalizeCode(ClientAddress));
                return;
            }

            IPlatformService platform = PlatformServices.Current;
            if (platform is IAsyncPlatformLobbyService asyncLobbies)
            {
                // Async platforms chain their steps: a preflight when supported, then the lobby
                // join, then the transport start in the join callback.
                if (platform is IAsyncPlatformLobbyPreflightService preflight)
                    BeginLobbyPreflight(platform, asyncLobbies, preflight);
                else
                    BeginAsyncLobbyJoin(platform, asyncLobbies, ClientAddress);
                return;
            }
            // Synchronous path: if TryJoinLobby fails, the raw client address is used as the
            // transport address.
            string address = ClientAddress;
            if (platform.TryJoinLobby(ClientAddress, out PlatformLobby lobby))
            {
                // An incompatible lobby is left straight away, so the client never connects to a
                // mismatched host.
                if (!PlatformLobbyCompatibility.TryValidate(lobby, Application.version, 69, out string compatibilityError))
                {
                    platform.LeaveLobby();
                    sessionNotice = FormatPlatformError(compatibilityError);
                    return;
                }
                address = lobby.ConnectAddress;
            }
            StartClientTransport(address);
        }

        /// <summary>
        /// Fetches lobby details first so an incompatible lobby is rejected before joining; the
        /// preview fields are reset so the UI never shows stale data while waiting.
        /// </summary>
        private void BeginLobbyPreflight(IPlatformService service, IAsyncPlatformLobbyService asyncLobbies, IAsyncPlatformLobbyPreflightService preflight)
        {
            string lobbyId = ClientAddress;
            int generation = ++platformOperationGeneration;
            platformOperationPending = true;
            sessionNotice = "CHECKING STEAM LOBBY";
            lobbyPreview = default;
            lobbyPreviewCompatibilityError = string.Empty;
            preflight.RequestLobbyDetailsAsync(lobbyId, (success, lobby, error) =>
            {
                // Stale callbacks exit here without clearing the pending flag, which belongs to
                // the newer operation.
                if (generation != platformOperationGeneration) return;
                platformOperationPending = false;
                if (!success)
                {
                    sessionNotice = FormatPlatformError(error);
                    return;
                }
                lobbyPreview = lobby;
                // The validation error is written straight into the preview field, so the UI can
                // show why a lobby was rejected.
                if (!PlatformLobbyCompatibility.TryValidate(lobby, Application.version, 69, out lobbyPreviewCompatibilityError))
                {
                    sessionNotice = FormatPlatformError(lobbyPreviewCompatibilityError);
                    return;
                }
                sessionNotice = "LOBBY COMPATIBLE";
                // Only a compatible preview leads to the actual join, which takes a new generation
                // of its own.
                BeginAsyncLobbyJoin(service, asyncLobbies, lobbyId);
            });
        }

        /// <summary>
        /// Joins the lobby, checks compatibility again against the joined data, and only then
        /// starts the transport to the lobby's connect address.
        /// </summary>
        private void BeginAsyncLobbyJoin(IPlatformService service, IAsyncPlatformLobbyService asyncLobbies, string lobbyId)
        {
            int generation = ++platformOperationGeneration;
            platformOperationPending = true;
            sessionNotice = "JOINING STEAM LOBBY";
            asyncLobbies.JoinLobbyAsync(lobbyId, (success, lobby, error) =>
            {
                if (generation != platformOperationGeneration) return;
                platformOperationPending = false;
                if (!success)
                {
                    sessionNotice = FormatPlatformError(error);
                    return;
                }
                if (!PlatformLobbyCompatibility.TryValidate(lobby, Application.version, 69, out string compatibilityError))
                {
                    // A lobby that fails the check after joining is left, but it stays in the
                    // preview with its error for display.
                    service.LeaveLobby();
                    lobbyPreview = lobby;
                    lobbyPreviewCompatibilityError = compatibilityError;
                    sessionNotice = FormatPlatformError(compatibilityError);
                    return;
                }
                lobbyPreview = lobby;
                lobbyPreviewCompatibilityError = string.Empty;
                StartClientTransport(lobby.ConnectAddress);
            });
        }

        /// <summary>
        /// Picks the lobby state in priority order: Migrating during any host transfer, migration
        /// claim or recovery lock, then Results when the run ended, then InProgress when locked,
        /// else Open; an explicit override replaces all of these.
        /// </summary>
        private PlatformLobbyMetadata BuildLobbyMetadata(PlatformLobbyState? stateOverride = null)
        {
            AscentGame game = ascentGame ?? (ascentGame = FindFirstObjectByType<AscentGame>());
            PlatformLobbyState state = PlatformLobbyState.Open;
            if (hostTransferRoutine != null || migrationLobbyClaimed || IsRecoveryInputLocked) state = PlatformLobbyState.Migrating;
            else if (game != null && (game.IsRunOver || game.IsRunComplete)) state = PlatformLobbyState.Results;
            else if (IsLobbyLocked) state = PlatformLobbyState.InProgress;
            if (stateOverride.HasValue) state = stateOverride.Value;
            return new PlatformLobbyMetadata(Application.version, 69,
                game?.DifficultyId ?? ExpeditionDifficultyId.Standard,
                Mathf.Clamp(ConnectedPlayers, 1, 3), state);
        }

        /// <summary>
        /// Only the host of a valid lobby on a platform that supports metadata publishes anything.
        /// </summary>
        private void PublishLobbyMetadata(bool force = false, PlatformLobbyState? stateOverride = null)
        {
            IPlatformService platform = PlatformServices.Current;
            if (!IsHost || !platform.CurrentLobby.IsValid || !(platform is IPlatformLobbyMetadataService service)) return;
            PlatformLobbyMetadata metadata = BuildLobbyMetadata(stateOverride);
            // Unchanged metadata is skipped unless forced; publishedLobbyMetadata changes only
            // after a successful update, so a failed update is tried again next call.
            if (!force && metadata.Equals(publishedLobbyMetadata)) return;
            if (service.TryUpdateLobbyMetadata(metadata, out string error))
                publishedLobbyMetadata = metadata;
            else if (!string.IsNullOrWhiteSpace(error))
                Debug.LogWarning($"Lobby metadata update failed: {error}");
        }

        /// <summary>
        /// Shared last step for every client join path: configure the transport, set the handshake,
        /// then start the client and enter client combat.
        /// </summary>
        private void StartClientTransport(string connectAddress)
        {
            string transportError = "NETWORK_TRANSPORT_UNAVAILABLE";
            if (transportProvider == null || !transportProvider.ConfigureClient(transport, connectAddress, out transportError))
            {
                sessionNotice = FormatTransportError(transportError);
                return;
            }
            manager.NetworkConfig.ConnectionData = BuildHandshake();
            if (manager.StartClient()) FindFirstObjectByType<AscentGame>()?.EnterNetworkCombatAsClient();
            else
            {
                sessionNotice = "CLIENT START FAILED";
                // Logs the manager's listening and shutdown state, since a running or
                // shutting-down manager is a likely cause of a local refusal.
                Debug.LogWarning($"Network client start rejected locally: listening={manager.IsListening}, shuttingDown={manager.ShutdownInProgress}.");
            }
        }

        /// <summary>
        /// Returns false when there is nothing to leave or a leave is already under way.
        /// </summary>
        public bool LeaveSession()
        {
            if (!(IsRunning || IsReconnecting || platformOperationPending) || userLeaving) return false;
            // A host that would transfer duties does not disconnect here: it reports a transfer
            // already running, starts one, or stays connected when none can start.
            if (WillTransferHostOnLeave)
            {
                if (HasHostMigrationPlan || hostTransferRoutine != null)
                {
                    sessionNotice = "HOST TRANSFER IN PROGRESS";
                    return true;
                }
                if (BeginHostTransfer()) return true;
                sessionNotice = "HOST TRANSFER UNAVAILABLE · PARTY REMAINS CONNECTED";
                return false;
            }
            // suppressDisconnectRecovery is set before shutdown so the disconnect is not treated
            // as a drop to recover from.
            userLeaving = true;
            suppressDisconnectRecovery = true;
            sessionNotice = IsHost ? "HOST SESSION CLOSED" : "LEFT NETWORK SESSION";
            // Bumping the generation makes every pending lobby callback stale, which is why the
            // pending flags can be cleared right away.
            ++platformOperationGeneration;
            platformOperationPending = false;
            lobbySearchPending = false;
            // Any reconnect attempt is stopped and its counters zeroed so no retry runs after the
            // leave.
            if (reconnectRoutine != null)
            {
                StopCoroutine(reconnectRoutine);
                reconnectRoutine = null;
                reconnectAttempt = 0;
                reconnectRemaining = 0f;
            }
            if (IsRunning) manager.Shutdown(false);
            PlatformServices.Current.LeaveLobby();
            hostedSession = false;
            StartCoroutine(ReturnToLocalLobbyAfterLeave());
            return true;
        }

        /// <summary>
        /// Waits one frame, returns the game to the local lobby with the current notice, then
        /// clears userLeaving so a later leave is accepted.
        /// </summary>
        private IEnumerator ReturnAfterIntentionalLeave()
        {
            yield return null;
            (ascentGame ??= FindFirstObjectByType<AscentGame>())?.ReturnToLocalLobby(sessionNotice);
            userLeaving = false;
        }

        public void RejoinLastSession()
        {
            if (!CanRejoin) return;
            sessionNotice = "REJOINING LAST SESSION";
            StartClient();
        }

        /// <summary>
        /// Host only; the enemy is spawned through its network component, and the EnemyAgent on the
        /// same instance is returned, or null when not host or no prefab is set.
        /// </summary>
        public EnemyAgent SpawnNetworkEnemy(Vector3 position, EnemyArchetype archetype, bool boss, float delay, EliteModifier elite, float difficulty)
        {
            if (!IsHost || enemyPrefab == null) return null;
            GameObject instance = Instantiate(enemyPrefab, position, Quaternion.identity);
            NetworkEnemyAgent network = instance.GetComponent<NetworkEnemyAgent>();
            network.ConfigureAndSpawn(FindFirstObjectByType<AscentGame>(), position, archetype, boss, delay, elite, difficulty);
            return instance.GetComponent<EnemyAgent>();
        }

        /// <summary>
        /// Offers are cached per run seed, wave, role and build code, so repeat calls return the
        /// same array until one of these changes.
        /// </summary>
        public BlessingDefinition[] GetLocalBlessingOffers()
        {
            AscentGame game = ascentGame ?? (ascentGame = FindFirstObjectByType<AscentGame>());
            CoopNetworkPlayer local = FindLocalNetworkPlayer();
            if (game == null || local == null) return Array.Empty<BlessingDefinition>();
            if (cachedOfferSeed == game.RunSeed && cachedOfferWave == game.Wave && cachedOfferRole == (int)local.RoleId && cachedOfferBuild == local.BuildCode)
                return cachedLocalOffers;
            Dictionary<BlessingId, int> build = NetworkHeroBuildCodec.DecodeDictionary(local.BuildCode);
            // Worked example: wave 2, role value 1 and 3 total stacks give salt 5000 + 262 + 17 +
            // 3 = 5282.
            int offerSalt = 5000 + game.Wave * 131 + (int)local.RoleId * 17 + NetworkHeroBuildCodec.TotalStacks(local.BuildCode);
            // unchecked lets the multiply wrap on overflow; a seeded System.Random gives the same
            // sequence for the same seed, so equal inputs roll equal offers.
            int seed = unchecked(game.RunSeed * 486187739 + offerSalt * 16777619 + 31);
            cachedOfferSeed = game.RunSeed;
            cachedOfferWave = game.Wave;
            cachedOfferRole = (int)local.RoleId;
            cachedOfferBuild = local.BuildCode;
            cachedLocalOffers = BlessingCatalog.RollNetworkOffers(local.RoleId, build, 3, new System.Random(seed));
            return cachedLocalOffers;
        }

        /// <summary>
        /// Reads the offers through the cached list so the index refers to the same array the UI
        /// shows.
        /// </summary>
        public void RequestLocalBlessingSelection(int offerIndex)
        {
            CoopNetworkPlayer local = FindLocalNetworkPlayer();
            BlessingDefinition[] offers = GetLocalBlessingOffers();
            if (local == null || offerIndex < 0 || offerIndex >= offers.Length) return;
            local.RequestBlessingSelection(offers[offerIndex].Id);
        }

        public void RequestLocalRoleChange(HeroRoleId role)
        {
            FindLocalNetworkPlayer()?.RequestRoleChange(role);
        }

        /// <summary>
        /// Returns false without sending when no session is running or the local player is not
        /// spawned.
        /// </summary>
        public bool RequestLocalPartyCommand(NetworkPartyCommandKind kind, Vector3 position, Vector3 direction, NetworkEnemyAgent target = null)
        {
            CoopNetworkPlayer local = FindLocalNetworkPlayer();
            if (!IsRunning || local == null || !local.IsSpawned) return false;
            local.RequestPartyCommand(kind, position, direction, target);
            return true;
        }

        public void SetLocalReady(bool ready)
        {
            FindLocalNetworkPlayer()?.SetPartyReady(ready);
        }

        public void SetLocalRematchReady(bool ready)
        {
            FindLocalNetworkPlayer()?.SetRematchReady(ready);
        }

        /// <summary>
        /// Works only after the run is over or complete; the role steps to the next catalog entry
        /// and wraps from the last back to 0.
        /// </summary>
        public void CycleLocalRematchRole()
        {
            CoopNetworkPlayer local = FindLocalNetworkPlayer();
            AscentGame game = ascentGame ?? (ascentGame = FindFirstObjectByType<AscentGame>());
            if (local == null || game == null || (!game.IsRunOver && !game.IsRunComplete)) return;
            local.RequestRoleChange((HeroRoleId)(((int)local.RoleId + 1) % HeroRoleCatalog.All.Count));
        }

        /// <summary>
        /// Host only, after the run ends, and only when the expedition state accepts the config;
        /// the seed is raised to at least 1.
        /// </summary>
        public bool SetHostRematchConfiguration(ExpeditionDifficultyId difficulty, int seed)
        {
            AscentGame game = ascentGame ?? (ascentGame = FindFirstObjectByType<AscentGame>());
            if (!IsHost || game == null || (!game.IsRunOver && !game.IsRunComplete) ||
                NetworkExpeditionState.Active?.ConfigureRematch(difficulty, Mathf.Max(1, seed)) != true) return false;
            // Changing the config clears every ready flag and the ready timer, so players must
            // confirm the new settings again.
            ClearPartyRematchReady();
            rematchAllReadySince = -1f;
            // D6 zero-pads the seed, so 42 is shown as 000042.
            sessionNotice = $"다음 탐험: {ExpeditionDifficultyCatalog.KoreanName(difficulty)} / {Mathf.Max(1, seed):D6}";
            return true;
        }

        public void CycleHostRematchDifficulty()
        {
            if (!IsHost) return;
            // Steps to the next difficulty, wrapping modulo the catalog length, and keeps the
            // current seed.
            ExpeditionDifficultyId next = (ExpeditionDifficultyId)(((int)RematchDifficulty + 1) % ExpeditionDifficultyCatalog.All.Length);
            SetHostRematchConfiguration(next, RematchSeed);
        }

        public void RerollHostRematchSeed()
        {
            if (!IsHost) return;
            unchecked
            {
                // Linear congruential step with wrapping; from seed 1: 1664525 + 1013904223 =
                // 1015568748, and mod 1000000 that gives 568748.
                int next = RematchSeed * 1664525 + 1013904223;
                // int.MinValue is swapped for int.MaxValue before Mathf.Abs, so the result is
                // never negative, and a result of 0 is later raised to 1.
                next = Mathf.Abs(next == int.MinValue ? int.MaxValue : next) % 1000000;
                SetHostRematchConfiguration(RematchDifficulty, Mathf.Max(1, next));
            }
        }

        /// <summary>
        /// Absent ids are gathered first, then removed in a second loop, because removing entries
        /// while enumerating a Dictionary throws.
        /// </summary>
        public bool ExcludeMissingRematchParticipants()
        {
            if (!CanExcludeMissingRematchParticipants) return false;
            List<string> absent = new List<string>();
            foreach (KeyValuePair<string, RematchRosterIdentity> expected in rematchExpectedRoster)
                if (FindPlayerByUserId(expected.Key) == null) absent.Add(expected.Key);
            foreach (string userId in absent)
            {
                reconnectStates.Remove(userId);
                rematchExpectedRoster.Remove(userId);
            }
            // The new minimum is the remaining roster size, or the connected count if the roster
            // became empty, and never below 1: a roster of 3 with one absent becomes 2.
            rematchMinimumParticipants = Mathf.Max(1, rematchExpectedRoster.Count > 0 ? rematchExpectedRoster.Count : ConnectedPlayers);
            rematchReconnectGraceDeadline = 0f;
            rematchAllReadySince = -1f;
            // The lobby is locked after exclusion, which the metadata state shows as InProgress.
            NetworkExpeditionState.Active?.SetLobbyLocked(true);
            sessionNotice = $"MISSING PARTY EXCLUDED · {ConnectedPlayers} READY SLOTS";
            Debug.Log($"[ServerRematchRosterReduced] excluded={absent.Count} expected={rematchMinimumParticipants} lobbyLocked={IsLobbyLocked}");
            return true;
        }

        /// <summary>
        /// Excludes one roster member only if that id is on the roster and no connected player has
        /// it.
        /// </summary>
        public bool ExcludeMissingRematchParticipant(string userId)
        {
            if (!CanExcludeMissingRematchParticipants || string.IsNullOrWhiteSpace(userId) ||
                !rematchExpectedRoster.ContainsKey(userId) || FindPlayerByUserId(userId) != null) return false;
            // The display name is read before removal; a blank name falls back to the user id in
            // the notice.
            string displayName = rematchExpectedRoster[userId].DisplayName;
            reconnectStates.Remove(userId);
            rematchExpectedRoster.Remove(userId);
            rematchMinimumParticipants = Mathf.Max(1, rematchExpectedRoster.Count);
            rematchAllReadySince = -1f;
            NetworkExpeditionState.Active?.SetLobbyLocked(true);
            sessionNotice = $"{(string.IsNullOrWhiteSpace(displayName) ? userId : displayName).ToUpperInvariant()} EXCLUDED · {rematchMinimumParticipants} READY SLOTS";
            Debug.Log($"[ServerRematchMemberExcluded] user={userId} expected={rematchMinimumParticipants} lobbyLocked={IsLobbyLocked}");
            return true;
        }

        /// <summary>
        /// Snapshots reconnect states, roster, minimum, grace deadline, lock and notice, runs a
        /// real single exclusion, checks its effects, then puts everything back.
        /// </summary>
        private bool DevelopmentValidateMissingRematchExclusion()
        {
            if (!IsHost || RematchMissingParticipants <= 0) return false;
            Dictionary<string, NetworkReconnectState> reconnects = new Dictionary<string, NetworkReconnectState>(reconnectStates);
            Dictionary<string, RematchRosterIdentity> expected = new Dictionary<string, RematchRosterIdentity>(rematchExpectedRoster);
            int minimum = rematchMinimumParticipants;
            float graceDeadline = rematchReconnectGraceDeadline;
            bool lobbyLocked = IsLobbyLocked;
            string previousNotice = sessionNotice;
            string missing = string.Empty;
            foreach (KeyValuePair<string, RematchRosterIdentity> candidate in rematchExpectedRoster)
                if (FindPlayerByUserId(candidate.Key) == null) { missing = candidate.Key; break; }
            // The grace deadline is set to the current time just before the exclusion call.
            rematchReconnectGraceDeadline = Time.unscaledTime;
            bool applied = ExcludeMissingRematchParticipant(missing);
            // Passes only if the id was removed, exactly one entry went, and the lobby ended up
            // locked.
            bool validated = applied && !rematchExpectedRoster.ContainsKey(missing) &&
                             rematchExpectedRoster.Count == expected.Count - 1 && IsLobbyLocked;
            reconnectStates.Clear();
            foreach (KeyValuePair<string, NetworkReconnectState> item in reconnects) reconnectStates[item.Key] = item.Value;
            rematchExpectedRoster.Clear();
            foreach (KeyValuePair<string, RematchRosterIdentity> item in expected) rematchExpectedRoster[item.Key] = item.Value;
            rematchMinimumParticipants = minimum;
            // The restored deadline is at least one second from now.
            rematchReconnectGraceDeadline = Mathf.Max(graceDeadline, Time.unscaledTime + 1f);
            rematchAllReadySince = -1f;
            NetworkExpeditionState.Active?.SetLobbyLocked(lobbyLocked);
            sessionNotice = previousNotice;
            Debug.Log($"[MigrationRematchExclusionSmoke] user={missing} applied={applied} restored={rematchExpectedRoster.Count}/{expected.Count} expected={rematchMinimumParticipants} passed={validated}");
            return validated;
        }

        private void ClearPartyRematchReady()
        {
            foreach (CoopNetworkPlayer player in CoopNetworkPlayer.ActivePlayers)
                if (player != null && player.IsSpawned) player.ServerClearRematchReady();
        }

        /// <summary>
        /// Called by the host; rematchStarting blocks re-entry while a restart is under way.
        /// </summary>
        private void TryStartPartyRematch(AscentGame game)
        {
            if (rematchStarting || game == null || !IsHost) return;
            EnsureRematchExpectedRoster();
            NetworkExpeditionState expedition = NetworkExpeditionState.Active;
            // The expedition must accept the current run's difficulty and seed as the rematch base
            // before readiness is checked.
            if (expedition == null || !expedition.InitializeRematch(game.DifficultyId, game.RunSeed)) return;
            int players = 0;
            CoopNetworkPlayer serverIdentity = null;
            foreach (CoopNetworkPlayer player in CoopNetworkPlayer.ActivePlayers)
            {
                if (player == null || !player.IsSpawned) continue;
                ++players;
                if (player.IsOwner) serverIdentity = player;
                // Any spawned player not ready resets the timer, so readiness must be unbroken.
                if (!player.RematchReady) { rematchAllReadySince = -1f; return; }
            }
            // Also needs the minimum count, an owner-side player whose role seeds the restart, and
            // nobody missing from the roster.
            if (players < rematchMinimumParticipants || serverIdentity == null || RematchMissingParticipants > 0)
            {
                rematchAllReadySince = -1f;
                return;
            }
            // The first pass with everyone ready only starts the timer; the restart needs 0.5
            // seconds of unscaled time with that state held.
            if (rematchAllReadySince < 0f)
            {
                rematchAllReadySince = Time.unscaledTime;
                return;
            }
            if (Time.unscaledTime - rematchAllReadySince < 0.5f) return;
            rematchStarting = true;
            CancelHostRecoveryStandby();
            foreach (CoopNetworkPlayer player in CoopNetworkPlayer.ActivePlayers)
                if (player != null && player.IsSpawned) player.ServerPrepareRematch();
            ExpeditionDifficultyId difficulty = expedition.RematchDifficulty;
            int seed = expedition.RematchSeed;
            // The new run uses the difficulty and seed held by the expedition, not the ones from
            // the finished run.
            bool restarted = game.RestartNetworkRun(serverIdentity.RoleId, difficulty, seed);
            if (restarted)
            {
                // On success the roster and limits reset as in a fresh host start, so the next
                // rematch builds a new roster.
                ++RematchStarts;
                rematchMinimumParticipants = 1;
                rematchReconnectGraceDeadline = 0f;
                rematchExpectedRoster.Clear();
                sessionNotice = "PARTY REMATCH STARTED";
                expedition.ClearRematchConfiguration();
            }
            else sessionNotice = "PARTY REMATCH FAILED";
            rematchAllReadySince = -1f;
            rematchStarting = false;
            Debug.Log($"[ServerPartyRematch] players={players} role={serverIdentity.RoleId} difficulty={difficulty} seed={seed} started={restarted} count={RematchStarts}");
        }

        /// <summary>
        /// Fills the roster only when it is empty, recording every spawned player with a non-blank
        /// user id, and sets the minimum to that count, at least 1.
        /// </summary>
        private void EnsureRematchExpectedRoster()
        {
            if (rematchExpectedRoster.Count > 0) return;
            foreach (CoopNetworkPlayer player in CoopNetworkPlayer.ActivePlayers)
                if (player != null && player.IsSpawned && !string.IsNullOrWhiteSpace(player.UserId))
                    rematchExpectedRoster[player.UserId] = new RematchRosterIdentity(player.DisplayName, player.RoleId);
            rematchMinimumParticipants = Mathf.Max(1, rematchExpectedRoster.Count);
        }

        /// <summary>
        /// The notice and forced metadata publish happen only when the expedition state accepts the
        /// new lock value.
        /// </summary>
        public void ToggleLobbyLock()
        {
            if (!CanManageParty) return;
            bool nextState = !IsLobbyLocked;
            if (!NetworkExpeditionState.Active.SetLobbyLocked(nextState)) return;
            sessionNotice = nextState ? "LOBBY LOCKED" : "LOBBY OPEN";
            PublishLobbyMetadata(true);
            Debug.Log(sessionNotice);
        }

        /// <summary>
        /// Refuses unless this peer is host with no transfer plan or routine already running and an
        /// active expedition state.
        /// </summary>
        public bool BeginHostTransfer()
        {
            if (!IsHost || HasHostMigrationPlan || hostTransferRoutine != null || NetworkExpeditionState.Active == null) return false;
            // With a recovery standby ready, migration is switched on at once, the lobby is marked
            // Migrating, and the successor from the cached plan finishes the transfer.
            if (HasHostRecoveryStandby)
            {
                if (!NetworkExpeditionState.Active.ActivateHostMigration()) return false;
                PublishLobbyMetadata(true, PlatformLobbyState.Migrating);
                hostTransferRetryAvailable = false;
                ObserveHostMigrationPlan(true);
                sessionNotice = $"HOST SUCCESSOR: {MigrationSuccessorName.ToUpperInvariant()}";
                Debug.Log($"Host recovery standby activated for graceful transfer: {cachedMigrationPlan.SuccessorUserId}.");
                hostTransferRoutine = StartCoroutine(CompleteGracefulHostTransfer());
                return true;
            }
            // Otherwise it needs a successor and a platform that supports async host migration,
            // and then prepares the transfer in a coroutine.
            CoopNetworkPlayer successor = FindMigrationSuccessor();
            if (successor == null || !(PlatformServices.Current is IAsyncPlatformHostMigrationService migrationService)) return false;
            PublishLobbyMetadata(true, PlatformLobbyState.Migrating);
            hostTransferRetryAvailable = false;
            hostTransferRoutine = StartCoroutine(PrepareGracefulHostTransfer(successor, migrationService));
            return true;
        }

        /// <summary>
        /// Returns an enumerator object carrying the successor, migration service and launcher;
        /// each coroutine step advances its sequence.
        /// </summary>
        private IEnumerator PrepareGracefulHostTransfer(CoopNetworkPlayer successor, IAsyncPlatformHostMigrationService migrationService) =>
            new HostTransferPreparationSequence(0) { successor = successor, migrationService = migrationService, launcher = this };
    }
}
