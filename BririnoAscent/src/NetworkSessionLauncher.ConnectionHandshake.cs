/*
 * Validates co-op player requests on the host, admits incoming connections, keeps per-identity
 * reconnect snapshots, and handles a client losing its connection. A client builds its handshake
 * in BuildHandshake from its platform identity or a command-line smoke identity. The host parses
 * it in ApproveConnection, enforces the three-player cap, unique user ids and the lobby lock, then
 * parks the identity in pendingIdentities. Disconnects go through OnClientDisconnected: on the
 * host it refreshes the recovery roster, and on a client it returns to the lobby, follows a
 * host-migration plan, or auto-reconnects. The suppressDisconnectRecovery flag is shared by these
 * paths and stays set while FollowMigrationSuccessor tears down and rejoins.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Bririno.Ascent
{
    public partial class NetworkSessionLauncher : MonoBehaviour
    {
        /// <summary>
        /// Host-only gate for a player's role request. Role changes are accepted in two windows:
        /// after the run is over or complete (rematch selection), or while the upgrade choices are
        /// showing and this player has not yet locked in this round's blessing. Outside those
        /// windows the request is dropped silently.
        /// </summary>
        public void HandleRoleChange(CoopNetworkPlayer player, HeroRoleId requestedRole)
        {
            if (!IsHost || player == null) return;
            // Uses the cached AscentGame if there is one, otherwise searches the scene once and
            // stores the result in ascentGame.
            AscentGame game = ascentGame ?? (ascentGame = FindFirstObjectByType<AscentGame>());
            bool rematchSelection = game != null && (game.IsRunOver || game.IsRunComplete);
            // Outside rematch selection, a player whose BlessingSelectionToken already equals the
            // current round token has chosen a blessing, so a role swap would no longer match the
            // build they picked for.
            if (game?.Player == null || (!rematchSelection
                && (!game.Player.ShowUpgradeChoices
                    || player.BlessingSelectionToken == BlessingRoundToken(game))))
                return;
            // The player object makes the final call; if it refuses, nothing below runs and the
            // approval counter stays unchanged.
            if (!player.ServerApproveRole(requestedRole)) return;
            // During rematch selection, a new role withdraws this player's ready flag and clears
            // the shared all-ready timestamp, so readiness has to be reached again with the new
            // role.
            if (rematchSelection)
            {
                player.ServerClearRematchReady();
                rematchAllReadySince = -1f;
            }
            approvedRoleChanges++;
            Debug.Log($"Network role change approved: {player.DisplayName}, {requestedRole}.");
        }

        /// <summary>
        /// Host-only check that a requested blessing is one the player could legally have been
        /// offered this wave. Rather than trusting the client, it rebuilds the player's offer set
        /// from the run seed, wave, role and current build, and approves the choice only if the
        /// requested id is among those offers.
        /// </summary>
        public void HandleBlessingSelection(CoopNetworkPlayer player, BlessingId requestedBlessing)
        {
            if (!IsHost || player == null) return;
            // Unlike HandleRoleChange, this looks up AscentGame on every call and does not store
            // it in ascentGame.
            AscentGame game = FindFirstObjectByType<AscentGame>();
            if (game?.Player == null || !game.Player.ShowUpgradeChoices) return;
            int token = BlessingRoundToken(game);
            // A player may pick only once per round: a token equal to the current round token
            // means a selection was already approved.
            if (player.BlessingSelectionToken == token) return;
            Dictionary<BlessingId, int> stacks =
                NetworkHeroBuildCodec.DecodeDictionary(player.BuildCode);
            // Stream mixes wave, role and the build's total stack count. Example: wave 4, RoleId
            // 2, five total stacks gives 5000 + 524 + 34 + 5 = 5563. Because stacks grow with each
            // approved pick, a later offer in the same wave would use a different stream.
            int stream = 5000 + game.Wave * 131 + (int)player.RoleId * 17
                       + NetworkHeroBuildCodec.TotalStacks(player.BuildCode);
            // unchecked lets the multiplications wrap instead of throwing, so the seed is fully
            // determined by RunSeed and stream for any values.
            var random = new System.Random(unchecked(game.RunSeed * 486187739 + stream * 16777619 + 31));
            // Three offers are rolled from the player's role and current stacks; the requested
            // blessing must appear among them.
            BlessingDefinition[] offers = BlessingCatalog.RollNetworkOffers(player.RoleId, stacks, 3, random);
            bool offered = false;
            foreach (var offer in offers)
                if (offer.Id == requestedBlessing) { offered = true; break; }
            if (!offered || !player.ServerApproveBlessing(requestedBlessing, token)) return;
            approvedBlessingSelections++;
            Debug.Log($"Network blessing approved: {player.DisplayName}, wave {game.Wave}, {requestedBlessing}.");
        }

        /// <summary>
        /// Returns the first spawned player object owned by this peer, in ActivePlayers order, or
        /// null when none is spawned yet.
        /// </summary>
        CoopNetworkPlayer FindLocalNetworkPlayer()
        {
            foreach (var networkPlayer in CoopNetworkPlayer.ActivePlayers)
                if (networkPlayer != null && networkPlayer.IsSpawned && networkPlayer.IsOwner)
                    return networkPlayer;
            return null;
        }

        /// <summary>
        /// Identifies one blessing round by run seed and wave. Example: RunSeed 7 and wave 3 give 7
        /// * 31 + 3 = 220. Wrapping multiplication is allowed, and a result of zero is replaced
        /// with int.MinValue, so the token is never zero.
        /// </summary>
        static int BlessingRoundToken(AscentGame game)
        {
            int token = unchecked(game.RunSeed * 31 + game.Wave);
            return token == 0 ? int.MinValue : token;
        }

        /// <summary>
        /// Builds the connection payload: UTF-8 JSON holding the game version, a user id and a
        /// display name. It starts from the platform identity. Private co-op validation on a
        /// private relay overrides that, and the first matching smoke flag in the chain below
        /// overrides both. Only one branch of the chain applies.
        /// </summary>
        byte[] BuildHandshake()
        {
            IPlatformService platform = PlatformServices.Current;
            string userId = platform.LocalUserId;
            string displayName = platform.LocalDisplayName;
            // Both conditions are required; private relay alone keeps the platform identity.
            if (UsesPrivateRelay && DevelopmentStorageScope.PrivateCoopValidation)
            {
                // Private co-op validation launches use their own identity.
                userId = "private-coop-" + SmokeClientIdentity();
                displayName = "PRIVATE COOP TEST";
            }
            // Stable smoke identities, selected by command-line flag.
            string[] cmdArgs = Environment.GetCommandLineArgs();
            // The order of this chain matters: when several flags are present, the earliest one
            // listed wins.
            if (Array.IndexOf(cmdArgs, "-ascentNetworkPairHostSmoke") >= 0
                || Array.IndexOf(cmdArgs, "-ascentNetworkTrioHostSmoke") >= 0)
            {
                userId = "smoke-host";
                displayName = "SMOKE HOST";
            }
            else if (Array.IndexOf(cmdArgs, "-ascentNetworkIntentionalLeaveHostSmoke") >= 0)
            {
                userId = "intentional-leave-host";
                displayName = "LEAVE HOST";
            }
            else if (Array.IndexOf(cmdArgs, "-ascentNetworkIntentionalLeaveObserverSmoke") >= 0)
            {
                userId = "intentional-leave-observer";
                displayName = "LEAVE OBSERVER";
            }
            else if (Array.IndexOf(cmdArgs, "-ascentNetworkIntentionalLeaveClientSmoke") >= 0)
            {
                userId = "intentional-leave-client";
                displayName = "LEAVE CLIENT";
            }
            else if (Array.IndexOf(cmdArgs, "-ascentNetworkBleedoutHostSmoke") >= 0)
            {
                userId = "bleedout-host";
                displayName = "BLEEDOUT HOST";
            }
            else if (Array.IndexOf(cmdArgs, "-ascentNetworkBleedoutClientSmoke") >= 0)
            {
                userId = "bleedout-client";
                displayName = "BLEEDOUT CLIENT";
            }
            else if (Array.IndexOf(cmdArgs, "-ascentNetworkDownedPresentationHostSmoke") >= 0)
            {
                userId = "downed-presentation-host";
                displayName = "DOWNED HOST";
            }
            else if (Array.IndexOf(cmdArgs, "-ascentNetworkDownedPresentationClientSmoke") >= 0)
            {
                userId = "downed-presentation-client";
                displayName = "DOWNED CLIENT";
            }
            else if (Array.IndexOf(cmdArgs, "-ascentNetworkSpecialistHostSmoke") >= 0)
            {
                userId = "specialist-host";
                displayName = "SPECIALIST HOST";
            }
            else if (Array.IndexOf(cmdArgs, "-ascentNetworkSpecialistClientSmoke") >= 0)
            {
                userId = "specialist-client";
                displayName = "SPECIALIST CLIENT";
            }
            else if (Array.IndexOf(cmdArgs, "-ascentNetworkVaultHostSmoke") >= 0)
            {
                userId = "vault-host";
                displayName = "VAULT HOST";
            }
            else if (Array.IndexOf(cmdArgs, "-ascentNetworkVaultClientSmoke") >= 0)
            {
                // Client flags that may run as several processes at once take a suffix from
                // SmokeClientIdentity, so each client gets a distinct user id and
                // IsIdentityAvailable does not reject the second one.
                string identity = SmokeClientIdentity();
                userId = "vault-" + identity; displayName = "VAULT " + identity.ToUpperInvariant();
            }
            else if (Array.IndexOf(cmdArgs, "-ascentNetworkWardHostSmoke") >= 0)
            {
                userId = "ward-host";
                displayName = "WARD HOST";
            }
            else if (Array.IndexOf(cmdArgs, "-ascentNetworkWardClientSmoke") >= 0)
            {
                string identity = SmokeClientIdentity();
                userId = "ward-" + identity; displayName = "WARD " + identity.ToUpperInvariant();
            }
            else if (Array.IndexOf(cmdArgs, "-ascentNetworkMoonwellHostSmoke") >= 0)
            {
                userId = "moonwell-host";
                displayName = "MOONWELL HOST";
            }
            else if (Array.IndexOf(cmdArgs, "-ascentNetworkMoonwellClientSmoke") >= 0)
            {
                string identity = SmokeClientIdentity();
                userId = "moonwell-" + identity; displayName = "MOONWELL " + identity.ToUpperInvariant();
            }
            else if (Array.IndexOf(cmdArgs, "-ascentNetworkEnemyInitialConfigHostSmoke") >= 0)
            {
                userId = "enemy-config-host";
                displayName = "ENEMY CONFIG HOST";
            }
            else if (Array.IndexOf(cmdArgs, "-ascentNetworkEnemyInitialConfigClientSmoke") >= 0)
            {
                userId = "enemy-config-client";
                displayName = "ENEMY CONFIG CLIENT";
            }
            else if (Array.IndexOf(cmdArgs, "-ascentNetworkEnemyLateJoinHostSmoke") >= 0)
            {
                userId = "enemy-late-host";
                displayName = "ENEMY LATE HOST";
            }
            else if (Array.IndexOf(cmdArgs, "-ascentNetworkEnemyLateJoinClientSmoke") >= 0)
            {
                userId = "enemy-late-client";
                displayName = "ENEMY LATE CLIENT";
            }
            else if (Array.IndexOf(cmdArgs, "-ascentNetworkEnemyReconnectHostSmoke") >= 0)
            {
                userId = "enemy-reconnect-host";
                displayName = "ENEMY RECONNECT HOST";
            }
            else if (Array.IndexOf(cmdArgs, "-ascentNetworkEnemyReconnectClientSmoke") >= 0)
            {
                userId = "enemy-reconnect-client";
                displayName = "ENEMY RECONNECT CLIENT";
            }
            else if (Array.IndexOf(cmdArgs, "-ascentNetworkSpecialistLateJoinHostSmoke") >= 0)
            {
                userId = "specialist-late-host";
                displayName = "SPECIALIST LATE HOST";
            }
            else if (Array.IndexOf(cmdArgs, "-ascentNetworkSpecialistLateJoinClientSmoke") >= 0)
            {
                string identity = SmokeClientIdentity();
                userId = "specialist-late-" + identity; displayName = "SPECIALIST LATE " + identity.ToUpperInvariant();
            }
            else if (Array.IndexOf(cmdArgs, "-ascentNetworkRuneLateJoinHostSmoke") >= 0)
            {
                userId = "rune-late-host"; displayName = "RUNE LATE HOST";
            }
            else if (Array.IndexOf(cmdArgs, "-ascentNetworkRuneLateJoinClientSmoke") >= 0)
            {
                userId = "rune-late-client"; displayName = "RUNE LATE CLIENT";
            }
            else if (Array.IndexOf(cmdArgs, "-ascentNetworkRuneReconnectHostSmoke") >= 0)
            {
                userId = "rune-reconnect-host"; displayName = "RUNE RECONNECT HOST";
            }
            else if (Array.IndexOf(cmdArgs, "-ascentNetworkRuneReconnectClientSmoke") >= 0)
            {
                userId = "rune-reconnect-client"; displayName = "RUNE RECONNECT CLIENT";
            }
            else if (Array.IndexOf(cmdArgs, "-ascentNetworkRuneMigrationStateHostSmoke") >= 0)
            {
                userId = "rune-migration-host"; displayName = "RUNE MIGRATION HOST";
            }
            else if (Array.IndexOf(cmdArgs, "-ascentNetworkSpecialistVoteLifecycleHostSmoke") >= 0)
            {
                userId = "specialist-lifecycle-host"; displayName = "SPECIALIST LIFECYCLE HOST";
            }
            else if (Array.IndexOf(cmdArgs, "-ascentNetworkSpecialistVoteLifecycleClientSmoke") >= 0)
            {
                userId = "specialist-lifecycle-client"; displayName = "SPECIALIST LIFECYCLE CLIENT";
            }
            else if (Array.IndexOf(cmdArgs, "-ascentSpecialistRelicVoteVisualCapture") >= 0)
            {
                userId = "specialist-vote-capture"; displayName = "SPECIALIST VOTE CAPTURE";
            }
            else if (Array.IndexOf(cmdArgs, "-ascentNetworkSpecialistTrioHostSmoke") >= 0)
            {
                userId = "specialist-trio-host"; displayName = "SPECIALIST TRIO HOST";
            }
            else if (Array.IndexOf(cmdArgs, "-ascentNetworkSpecialistTrioClientSmoke") >= 0)
            {
                string identity = SmokeClientIdentity();
                userId = "specialist-trio-" + identity; displayName = "SPECIALIST " + identity.ToUpperInvariant();
            }
            else if (Array.IndexOf(cmdArgs, "-ascentNetworkReviveApproachHostSmoke") >= 0)
            {
                userId = "revive-approach-host"; displayName = "APPROACH HOST";
            }
            else if (Array.IndexOf(cmdArgs, "-ascentNetworkReviveApproachClientSmoke") >= 0)
            {
                userId = "revive-approach-client"; displayName = "APPROACH CLIENT";
            }
            else if (Array.IndexOf(cmdArgs, "-ascentNetworkReviveInterruptHostSmoke") >= 0)
            {
                userId = "revive-interrupt-host"; displayName = "INTERRUPT HOST";
            }
            else if (Array.IndexOf(cmdArgs, "-ascentNetworkReviveInterruptClientSmoke") >= 0)
            {
                userId = "revive-interrupt-client"; displayName = "INTERRUPT CLIENT";
            }
            else if (Array.IndexOf(cmdArgs, "-ascentNetworkBleedoutReconnectHostSmoke") >= 0)
            {
                userId = "bleedout-reconnect-host"; displayName = "BLEEDOUT RECONNECT HOST";
            }
            else if (Array.IndexOf(cmdArgs, "-ascentNetworkBleedoutReconnectClientSmoke") >= 0)
            {
                userId = "bleedout-reconnect-client"; displayName = "BLEEDOUT RECONNECT CLIENT";
            }
            else if (Array.IndexOf(cmdArgs, "-ascentNetworkReviveHandoffHostSmoke") >= 0)
            {
                userId = "revive-target";
                displayName = "REVIVE TARGET";
            }
            else if (Array.IndexOf(cmdArgs, "-ascentNetworkReviveHandoffPrimarySmoke") >= 0)
            {
                userId = "revive-primary";
                displayName = "REVIVE PRIMARY";
            }
            else if (Array.IndexOf(cmdArgs, "-ascentNetworkReviveHandoffSecondarySmoke") >= 0)
            {
                userId = "revive-secondary";
                displayName = "REVIVE SECONDARY";
            }
            else if (Array.IndexOf(cmdArgs, "-ascentNetworkPartyDefeatHostSmoke") >= 0)
            {
                userId = "party-defeat-host"; displayName = "DEFEAT HOST";
            }
            else if (Array.IndexOf(cmdArgs, "-ascentNetworkPartyDefeatReconnectSmoke") >= 0)
            {
                userId = "party-defeat-reconnect";
                displayName = "DEFEAT RECONNECT";
            }
            else if (Array.IndexOf(cmdArgs, "-ascentNetworkPartyDefeatObserverSmoke") >= 0)
            {
                userId = "party-defeat-observer";
                displayName = "DEFEAT OBSERVER";
            }
            else if (Array.IndexOf(cmdArgs, "-ascentNetworkWardenShatterHostSmoke") >= 0)
            {
                userId = "warden-shatter-host";
                displayName = "WARDEN HOST";
            }
            else if (Array.IndexOf(cmdArgs, "-ascentNetworkWardenShatterClientSmoke") >= 0)
            {
                userId = "warden-shatter-client";
                displayName = "WARDEN CLIENT";
            }
            else if (Array.IndexOf(cmdArgs, "-ascentNetworkBossHazardPatternHostSmoke") >= 0)
            {
                userId = "boss-pattern-host";
                displayName = "PATTERN HOST";
            }
            else if (Array.IndexOf(cmdArgs, "-ascentNetworkBossHazardPatternClientSmoke") >= 0)
            {
                // The pattern client takes a per-process identity only when the trio review flag
                // is also present; otherwise every pattern client shares the fixed id
                // "boss-pattern-client".
                bool identifiedClient = Array.IndexOf(cmdArgs, "-ascentCompactPartyBossTrioReview") >= 0;
                string identity = identifiedClient ? SmokeClientIdentity() : string.Empty;
                userId = identifiedClient ? "boss-pattern-" + identity : "boss-pattern-client";
                displayName = identifiedClient ? "PATTERN " + identity.ToUpperInvariant() : "PATTERN CLIENT";
            }
            else if (Array.IndexOf(cmdArgs, "-ascentNetworkClientSmoke") >= 0)
            {
                string identity = SmokeClientIdentity();
                userId = "smoke-client-" + identity;
                displayName = "SMOKE " + identity.ToUpperInvariant();
            }
            else if (Array.IndexOf(cmdArgs, "-ascentNetworkModerationHostSmoke") >= 0)
            {
                userId = "moderation-host";
                displayName = "MODERATION HOST";
            }
            else if (Array.IndexOf(cmdArgs, "-ascentNetworkModerationClientSmoke") >= 0)
            {
                userId = "moderation-client";
                displayName = "MODERATION CLIENT";
            }
            else if (Array.IndexOf(cmdArgs, "-ascentNetworkKickHostSmoke") >= 0)
            {
                userId = "kick-host";
                displayName = "KICK HOST";
            }
            else if (Array.IndexOf(cmdArgs, "-ascentNetworkKickClientSmoke") >= 0)
            {
                userId = "kick-client";
                displayName = "KICK CLIENT";
            }
            else if (Array.IndexOf(cmdArgs, "-ascentNetworkMigrationHostSmoke") >= 0)
            {
                userId = "migration-host";
                displayName = "MIGRATION HOST";
            }
            else if (Array.IndexOf(cmdArgs, "-ascentNetworkMigrationTrioHostSmoke") >= 0)
            {
                // Pair and trio migration hosts share the same id and name, so both modes present
                // as one identity.
                userId = "migration-host";
                displayName = "MIGRATION HOST";
            }
            else if (Array.IndexOf(cmdArgs, "-ascentNetworkMigrationClientSmoke") >= 0)
            {
                userId = "migration-client";
                displayName = "MIGRATION CLIENT";
            }
            else if (Array.IndexOf(cmdArgs, "-ascentNetworkMigrationReplacementSmoke") >= 0)
            {
                userId = "migration-replacement";
                displayName = "MIGRATION REPLACEMENT";
            }
            else if (Array.IndexOf(cmdArgs, "-ascentNetworkMigrationFollowerSmoke") >= 0)
            {
                userId = "migration-follower";
                displayName = "MIGRATION FOLLOWER";
            }
            else if (Array.IndexOf(cmdArgs, "-ascentNetworkLateResultHostSmoke") >= 0)
            {
                userId = "late-result-host";
                displayName = "LATE RESULT HOST";
            }
            else if (Array.IndexOf(cmdArgs, "-ascentNetworkLateResultClientSmoke") >= 0)
            {
                userId = "late-result-client";
                displayName = "LATE RESULT CLIENT";
            }
            else if (Array.IndexOf(cmdArgs, "-ascentNetworkLateResultObserverSmoke") >= 0)
            {
                userId = "late-result-observer";
                displayName = "LATE RESULT OBSERVER";
            }

            // Deliberately long non-ASCII display names for the revive smoke roles.
            if (Array.IndexOf(cmdArgs, "-ascentLongPartyNamesSmoke") >= 0)
            {
                // These overrides match on userId, so they only take effect when one of the three
                // revive handoff flags set it above; the user id itself is unchanged.
                if (userId == "revive-target") displayName = "긴이름의소생대상가나다라";
                else if (userId == "revive-primary") displayName = "긴이름의첫구조자가나다라";
                else if (userId == "revive-secondary") displayName = "긴이름의다음구조자가나다라";
            }

            // Application.version goes into the payload so the host can compare builds while
            // reading the handshake.
            return System.Text.Encoding.UTF8.GetBytes(JsonUtility.ToJson(new NetworkHandshake
            {
                gameVersion = Application.version, userId = userId, displayName = displayName
            }));
        }

        /// <summary>
        /// Netcode connection-approval callback on the host. It checks four things: the handshake
        /// parses, there is room, the user id is not already present, and the lobby is open or the
        /// user is returning. An approved client gets a player object placed on a ring and its
        /// identity is parked in pendingIdentities.
        /// </summary>
        void ApproveConnection(
            NetworkManager.ConnectionApprovalRequest request,
            NetworkManager.ConnectionApprovalResponse response)
        {
            // compatible gates the two identity checks below, so they never read a handshake that
            // failed to parse.
            bool compatible = TryReadHandshake(request.Payload, out NetworkHandshake handshake);
            // Caps the session at three. Example: two connected and one pending gives 3 <= 3,
            // which is allowed; two connected and two pending gives 4, which is rejected; three
            // connected is always rejected.
            bool hasCapacity = manager.ConnectedClientsIds.Count < 3
                && manager.ConnectedClientsIds.Count + manager.PendingClients.Count <= 3;
            bool identityAvailable = compatible && IsIdentityAvailable(handshake.userId, request.ClientNetworkId);
            // A user id with a saved reconnect state, stored by CaptureReconnectState, may rejoin
            // even while the lobby is locked.
            bool returningIdentity = compatible && reconnectStates.ContainsKey(handshake.userId);
            bool lobbyLocked = IsLobbyLocked && !returningIdentity;
            response.Approved = compatible && hasCapacity && identityAvailable && !lobbyLocked;
            response.CreatePlayerObject = response.Approved;
            response.Pending = false;
            // When several checks fail, only one reason is sent, in this priority: invalid
            // handshake, then locked lobby, then full lobby, then duplicate identity.
            // FormatDisconnectReason and IsRetryableDisconnect look for these same codes.
            response.Reason = !compatible ? "INCOMPATIBLE_OR_INVALID_CLIENT"
                : lobbyLocked ? "LOBBY_LOCKED"
                : !hasCapacity ? "LOBBY_FULL"
                : !identityAvailable ? "IDENTITY_ALREADY_CONNECTED" : string.Empty;
            if (!response.Approved) return;

            // The slot is the number already connected, so the first joiner gets slot 0.
            int slot = manager.ConnectedClientsIds.Count;
            // Slots are 120 degrees apart. Slot 0 gives angle 0 and position (0, 1, R); slot 1
            // gives about (0.866R, 1, -0.5R), where R is MigrationBossResidualHazardSeconds used
            // as the ring radius.
            float angle = slot * Mathf.PI * 2f / 3f;
            response.Position = new Vector3(
                Mathf.Sin(angle) * MigrationBossResidualHazardSeconds,
                1f,
                Mathf.Cos(angle) * MigrationBossResidualHazardSeconds);
            // Faces the player back toward the origin. Because the position sits at height 1, the
            // forward vector also tilts slightly downward.
            response.Rotation = Quaternion.LookRotation(-response.Position.Value.normalized, Vector3.up);
            // Recording the identity here lets IsIdentityAvailable reject a second request for the
            // same user id before the first client's player object has spawned.
            pendingIdentities[request.ClientNetworkId] = handshake;
            UnityEngine.Debug.Log(
                $"Network player approved: slot {slot + 1}/3, {handshake.displayName}");
        }

        /// <summary>
        /// Returns false if any other client already uses stableUserId, either through a spawned
        /// player or a pending approval. The requesting client's own id is skipped in both sets, so
        /// a repeated request from the same connection does not block itself.
        /// </summary>
        bool IsIdentityAvailable(string stableUserId, ulong requestingClientId)
        {
            foreach (var player in CoopNetworkPlayer.ActivePlayers)
                if (player != null && player.IsSpawned
                    && player.OwnerClientId != requestingClientId
                    && player.UserId == stableUserId)
                    return false;
            foreach (var pending in pendingIdentities)
                if (pending.Key != requestingClientId && pending.Value.userId == stableUserId)
                    return false;
            return true;
        }

        void OnClientConnected(ulong clientId)
        {
            // On a client, its own successful connection clears any leftover notice from an
            // earlier failure.
            if (manager != null && !manager.IsServer && clientId == manager.LocalClientId)
                sessionNotice = string.Empty;
            // The host starts one identity-assignment coroutine per connecting client, including
            // itself.
            if (manager != null && manager.IsServer)
                StartCoroutine(AssignIdentityAndRestore(clientId));
        }

        /// <summary>
        /// Runs on every peer whenever Netcode reports a disconnect. It records diagnostics for
        /// unexpected losses, refreshes the host's recovery roster, and on clients chooses one
        /// recovery path: return to the lobby, follow a migration plan, or auto-reconnect.
        /// </summary>
        void OnClientDisconnected(ulong clientId)
        {
            // The pending identity is dropped even if the client never spawned, so its user id
            // becomes available again.
            pendingIdentities.Remove(clientId);
            // A disconnect counts as unexpected unless the local user is leaving or recovery is
            // suppressed. On the host, its own local client id is also excluded; a client counts
            // every disconnect it sees.
            if (!userLeaving && !suppressDisconnectRecovery
                && ((manager == null || !manager.IsServer) || clientId != manager.LocalClientId))
            {
                unexpectedDisconnectCount++;
                // An empty or whitespace reason from the manager is recorded as CONNECTION_LOST.
                lastDisconnectReason = string.IsNullOrWhiteSpace(manager?.DisconnectReason)
                    ? "CONNECTION_LOST" : manager.DisconnectReason;
                Debug.LogWarning(
                    "[NetworkDiagnostics] disconnect "
                    + $"client={clientId} count={unexpectedDisconnectCount} "
                    + $"reason={lastDisconnectReason} transport={TransportName} "
                    + $"rtt={RoundTripTimeMs}ms peak={PeakRoundTripTimeMs}ms jitter={NetworkJitterMs}ms");
            }

            // Recompute the host recovery roster once the departing
            // participant's player object is gone.
            if (manager != null && manager.IsServer && HasHostRecoveryStandby && !suppressDisconnectRecovery)
                StartCoroutine(RefreshHostRecoveryRosterAfterDeparture(clientId));

            // Everything below is client-side only, and it is skipped while a migration rejoin has
            // suppressed recovery.
            if (manager == null || manager.IsServer || suppressDisconnectRecovery) return;
            if (UsesPrivateRelay)
            {
                // A closed internet relay room is never reconnected; the
                // client always returns to the lobby with the outcome shown.
                sessionNotice = "INTERNET ROOM CLOSED / CONNECTION LOST";
                StartCoroutine(ReturnToLocalLobbyNextFrame());
                return;
            }
            // A client keeps this notice on every path below except the migration path, where
            // FollowMigrationSuccessor later replaces it.
            sessionNotice = FormatDisconnectReason(manager.DisconnectReason);

            // Host loss with a pending successor plan: this client either
            // becomes the new host or follows the successor.
            if (cachedMigrationPlan.Pending && migrationRecoveryRoutine == null)
            {
                SetRecoveryTransitionStage(HostRecoveryTransitionStage.Synchronizing);
                migrationRecoveryRoutine = StartCoroutine(
                    localMigrationUserId == cachedMigrationPlan.SuccessorUserId.ToString()
                        ? RecoverAsMigratedHost() : FollowMigrationSuccessor());
            }
            else if (!IsRetryableDisconnect(manager.DisconnectReason))
            {
                StartCoroutine(ReturnToLocalLobbyNextFrame());
            }
            else if (reconnectRoutine == null)
            {
                // Only one auto-reconnect coroutine runs at a time; later disconnects while it is
                // active change only the notice.
                reconnectRoutine = StartCoroutine(AutoReconnectClient());
            }
        }

        /// <summary>
        /// Polls once per frame for up to one real-time second until the departed client's player
        /// object is no longer spawned, then rebuilds the standby roster. If the object is still
        /// there when the second runs out, it proceeds anyway.
        /// </summary>
        IEnumerator RefreshHostRecoveryRosterAfterDeparture(ulong clientId)
        {
            float departureDeadline = Time.realtimeSinceStartup + 1.0f;
            while (Time.realtimeSinceStartup < departureDeadline)
            {
                bool stillSpawned = false;
                foreach (var player in CoopNetworkPlayer.ActivePlayers)
                    if (player != null && player.IsSpawned && player.OwnerClientId == clientId)
                    {
                        stillSpawned = true;
                        break;
                    }
                if (!stillSpawned) break;
                yield return null;
            }

            // Hosting or standby may have ended during the wait, so both are checked again before
            // touching the roster.
            if (!IsHost || !HasHostRecoveryStandby) yield break;
            // Clears the stored roster signature and refresh countdown before
            // EnsureHostRecoveryStandby runs, so the stored roster state from before the departure
            // is not reused.
            hostRecoveryStandbyRosterSignature = int.MinValue;
            hostRecoveryStandbyRefreshRemaining = 0f;
            EnsureHostRecoveryStandby(ascentGame ?? (ascentGame = FindFirstObjectByType<AscentGame>()));
            Debug.Log($"[HostRecoveryStandbyRosterDeparture] client={clientId} connected={ConnectedPlayers} plan={cachedMigrationPlan.RosterCount} roster={MigrationRosterCount}.");
        }

        /// <summary>
        /// Client path after host loss when another peer is the successor. It holds disconnect
        /// recovery off, waits for arbitration and for the old session to finish shutting down,
        /// then points the transport at the successor and starts a new client. The routine field is
        /// cleared at the end so a later loss can start recovery again.
        /// </summary>
        IEnumerator FollowMigrationSuccessor()
        {
            // Do not interleave a fresh client authorization with the old
            // instance teardown; disconnect recovery stays suppressed meanwhile.
            suppressDisconnectRecovery = true;
            // While suppressDisconnectRecovery is true, OnClientDisconnected returns before its
            // client recovery branches, so teardown events from the old session start nothing.
            yield return new WaitForSecondsRealtime(PartyDefeatArbitrationSeconds);
            SetRecoveryTransitionStage(HostRecoveryTransitionStage.WaitingForHost);
            sessionNotice = "WAITING FOR NEW HOST";

            // Waits at most four real-time seconds for the old session to stop; past that deadline
            // it continues even if the old session is still running or connecting.
            float shutdownDeadline = Time.realtimeSinceStartup + 4f;
            while (Time.realtimeSinceStartup < shutdownDeadline && (IsRunning || IsConnectionPending))
                yield return null;

            float reconnectDelay = 1.75f;
            string successorAddress = cachedMigrationPlan.ConnectAddress.ToString();
            if (MigrationResultRematchSmoke())
                reconnectDelay = 3f;
            // These smoke modes reconnect to the configured smoke client address instead of the
            // address carried in the migration plan.
            if (MigrationPartyDefeatSmoke() || MigrationLateResultSmoke()
                || MigrationUnexpectedHostLossSmoke())
                successorAddress = SmokeClientAddress();
            yield return new WaitForSecondsRealtime(reconnectDelay);
            SetRecoveryTransitionStage(HostRecoveryTransitionStage.Reconnecting);

            SetClientAddress(successorAddress);
            // Recovery is enabled again just before StartClient, so a failure of the new
            // connection goes through the normal disconnect handling.
            suppressDisconnectRecovery = false;
            lastSessionWasClient = true;
            StartClient();
            migrationRecoveryRoutine = null;
        }

        /// <summary>
        /// Maps a disconnect reason to a short notice. Checks run in order and use substring
        /// matching, so a code embedded in longer text still matches. Example: "Connection attempt
        /// failed" becomes "CONNECTION TIMED OUT". Unrecognized text is cut to its first 72
        /// characters.
        /// </summary>
        static string FormatDisconnectReason(string reason)
        {
            if (string.IsNullOrWhiteSpace(reason)) return "HOST CONNECTION LOST";
            if (reason.Contains("LOBBY_FULL")) return "LOBBY FULL";
            if (reason.Contains("LOBBY_LOCKED")) return "LOBBY LOCKED BY HOST";
            if (reason.Contains("KICKED_BY_HOST")) return "REMOVED BY HOST";
            if (reason.Contains("IDENTITY_ALREADY_CONNECTED")) return "ACCOUNT ALREADY CONNECTED";
            if (reason.Contains("INCOMPATIBLE_OR_INVALID_CLIENT")) return "VERSION OR IDENTITY MISMATCH";
            if (reason.Contains("Timeout", StringComparison.OrdinalIgnoreCase)
                || reason.Contains("attempt", StringComparison.OrdinalIgnoreCase))
                return "CONNECTION TIMED OUT";
            return reason.Length > 72 ? reason.Substring(0, 72) : reason;
        }

        /// <summary>
        /// Same pattern as FormatDisconnectReason for platform lobby errors. The first matching
        /// code wins, an empty input gives a generic failure notice, and other text is cut at 72
        /// characters.
        /// </summary>
        static string FormatPlatformError(string error)
        {
            if (string.IsNullOrWhiteSpace(error)) return "PLATFORM LOBBY FAILED";
            if (error.Contains("NOT_INITIALIZED")) return "STEAM NOT INITIALIZED";
            if (error.Contains("PENDING")) return "STEAM OPERATION ALREADY PENDING";
            if (error.Contains("PREFLIGHT")) return "LOBBY DETAILS UNAVAILABLE";
            if (error.Contains("METADATA_MISSING") || error.Contains("METADATA_INVALID"))
                return "LOBBY DATA IS INCOMPLETE";
            if (error.Contains("GAME_VERSION_MISMATCH")) return "GAME VERSION DOES NOT MATCH";
            if (error.Contains("NETWORK_PROTOCOL_MISMATCH")) return "NETWORK PROTOCOL DOES NOT MATCH";
            return error.Length > 72 ? error.Substring(0, 72) : error;
        }

        /// <summary>
        /// Transport errors are matched on the broad words MISMATCH and UNAVAILABLE, so any error
        /// text containing either maps to that notice.
        /// </summary>
        static string FormatTransportError(string error)
        {
            if (string.IsNullOrWhiteSpace(error)) return "NETWORK TRANSPORT FAILED";
            if (error.Contains("MISMATCH")) return "NETWORK TRANSPORT COMPONENT MISMATCH";
            if (error.Contains("UNAVAILABLE")) return "NETWORK TRANSPORT UNAVAILABLE";
            return error.Length > 72 ? error.Substring(0, 72) : error;
        }

        static bool IsRetryableDisconnect(string reason)
        {
            // An unexplained loss of a client connection is the exact
            // situation reconnect exists for; deliberate rejections stay
            // fail-closed.
            if (string.IsNullOrWhiteSpace(reason)) return true;
            // The excluded codes are the same rejection reasons ApproveConnection sends plus
            // KICKED_BY_HOST; any other reason, including timeouts, counts as retryable.
            return !reason.Contains("LOBBY_FULL") && !reason.Contains("LOBBY_LOCKED")
                && !reason.Contains("KICKED_BY_HOST")
                && !reason.Contains("IDENTITY_ALREADY_CONNECTED")
                && !reason.Contains("INCOMPATIBLE_OR_INVALID_CLIENT");
        }

        /// <summary>
        /// Host-only snapshot of a departing player, keyed by stable user id; a later snapshot for
        /// the same id replaces the earlier one. A player without a user id cannot be matched on
        /// return, so nothing is stored for them.
        /// </summary>
        public void CaptureReconnectState(CoopNetworkPlayer player)
        {
            if (manager == null || !manager.IsServer || player == null
                || string.IsNullOrWhiteSpace(player.UserId)) return;
            // Remove both tests and clears the kicked mark, so a kick affects only this one
            // departure.
            if (kickedClientIds.Remove(player.OwnerClientId))
            {
                // The host removed this identity; no reconnect record is kept.
                reconnectStates.Remove(player.UserId);
                return;
            }
            // OwnerClientId 0 is the Netcode server's own client id, so WasSessionHost marks the
            // snapshot taken of the host player.
            reconnectStates[player.UserId] = new NetworkReconnectState
            {
                DisplayName = player.DisplayName,
                WasSessionHost = player.OwnerClientId == 0UL,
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

        /// <summary>
        /// Returns the first remote player in ActivePlayers order whose build is non-zero, or null
        /// if there is none.
        /// </summary>
        CoopNetworkPlayer FindRemotePlayerWithBuild()
        {
            foreach (var player in CoopNetworkPlayer.ActivePlayers)
                if (IsRemotePlayerWithBuild(player)) return player;
            return null;
        }

        /// <summary>
        /// Like FindRemotePlayerWithBuild, but the player must also have the given role; if several
        /// match, the first in ActivePlayers order is returned.
        /// </summary>
        CoopNetworkPlayer FindRemotePlayerWithRole(HeroRoleId role)
        {
            foreach (var player in CoopNetworkPlayer.ActivePlayers)
                if (IsRemotePlayerWithBuild(player)
                    && player.RoleId == role) return player;
            return null;
        }

        /// <summary>
        /// A player counts as remote with a build when it is spawned, is not owned by this peer,
        /// and has a non-zero BuildCode.
        /// </summary>
        bool IsRemotePlayerWithBuild(CoopNetworkPlayer player)
            => player != null && player.IsSpawned
               && player.OwnerClientId != manager.LocalClientId
               && player.BuildCode != 0;

        /// <summary>
        /// Counts spawned players that have a user id, local and remote alike.
        /// </summary>
        int CountActivePartyPlayers()
        {
            int count = 0;
            foreach (var player in CoopNetworkPlayer.ActivePlayers)
                if (player != null && player.IsSpawned && !string.IsNullOrWhiteSpace(player.UserId))
                    count++;
            return count;
        }

        /// <summary>
        /// Counts only players that pass IsRemotePlayerWithBuild, so the local player is never
        /// included.
        /// </summary>
        int CountRemotePlayersWithBuild()
        {
            int count = 0;
            foreach (var player in CoopNetworkPlayer.ActivePlayers)
                if (IsRemotePlayerWithBuild(player)) count++;
            return count;
        }

    }
}
