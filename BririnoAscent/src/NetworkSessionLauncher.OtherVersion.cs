// Another version of the game: the graceful host transfer through relay receipts, drain-only
// transports and claim bundles (PrivateRelayPatternLobbyService, DrainOnlyTransportProvider,
// RelaySlicedTransportProvider, PendingClaimBundle...), which exist nowhere in this version. Its
// lines stand here unchanged and stay out of the build; this version's transfer runs through
// HostTransferPreparationSequence and GracefulHostTransferSequence.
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
        /// Hands hosting of a running session to a chosen successor. PrepareGracefulHostTransfer
        /// raises a host-transfer barrier, captures the migration snapshot, plan and boss rune
        /// state, and commits the successor through the async migration service.
        /// CompleteGracefulHostTransfer then uses cachedMigrationPlan to transfer through a private
        /// relay, an async or a synchronous platform service, and treats the handoff as done once
        /// the expedition's migration epoch reaches the plan's epoch plus one. Both methods share
        /// hostTransferRoutine, sessionNotice and suppressDisconnectRecovery; a null
        /// hostTransferRoutine makes preparation abort and stops completion from retrying. A failed
        /// completion shows a notice and either restarts itself after 1.25 seconds or cancels the
        /// migration.
        /// </summary>
        private IEnumerator CompleteGracefulHostTransfer()
        {
            string notice = "HOST TRANSFER EXPIRED";
            // One deadline covers both the platform call and the wait for the new epoch. Smoke
            // tests get a flat 20 seconds; otherwise, with an acknowledgement timeout of 10, the
            // whole transfer has 12 seconds.
            float timeout = TransportSmokeTestConfig.Enabled ? 20f : PlatformHostMigrationService.AcknowledgementTimeoutSeconds + 2f;
            IPlatformService platform = PlatformServices.Current;
            float deadline = Time.realtimeSinceStartup + timeout;
            // Records whether the platform call returned before the deadline; the async branch
            // uses it to choose between a timeout notice and the platform's own error text.
            bool operationCompleted = false;

            if (UsesPrivateRelay)
            {
                // If no result arrives, receipt stays default and error keeps "inactive", so the
                // failure notice still carries a reason.
                PrivateRelayHostMigrationReceipt receipt = default;
                string error = "inactive";
                PrivateRelayPatternLobbyService pattern = platform as PrivateRelayPatternLobbyService;
                if (pattern != null)
                {
                    // The task is polled once per frame rather than awaited, so the coroutine can
                    // stop at the deadline. On timeout the task is left running and its result is
                    // ignored.
                    Task<Tuple<bool, PrivateRelayHostMigrationReceipt, string>> transfer =
                        pattern.TransferHostAsync(MigrationTicket(cachedMigrationPlan));
                    while (!transfer.IsCompleted && Time.realtimeSinceStartup < deadline) yield return null;
                    if (transfer.IsCompleted)
                    {
                        operationCompleted = true;
                        Tuple<bool, PrivateRelayHostMigrationReceipt, string> outcome = transfer.Result;
                        // On success the receipt is kept; on failure the platform's error text
                        // replaces "inactive".
                        if (outcome.Item1) receipt = outcome.Item2;
                        else error = outcome.Item3;
                    }
                    else error = "timeout";
                }
                else yield return platform.TransferPrivateRelayHostAsync(
                    MigrationTicket(cachedMigrationPlan),
                    (ok, returnedReceipt, transferError) =>
                    {
                        // Runs inside the callback and writes the captured locals, which are read
                        // only after the yield returns.
                        operationCompleted = true;
                        if (ok) receipt = returnedReceipt;
                        else error = transferError;
                    });
                // Accepted only when the receipt is valid and the expedition state applies the
                // plan; with no active expedition the null-conditional gives null, which is not
                // true.
                if (receipt.Valid &&
                    NetworkExpeditionState.Active?.ApplyReceivedHostMigrationPlan(cachedMigrationPlan, receipt) == true)
                {
                    Debug.Log($"[PlatformHostMigration] Private Relay transfer accepted evented={receipt.EventedTransfer}.");
                    // Waits until the epoch moves exactly one past the plan's, so a plan with
                    // epoch 4 waits for 5. The unchecked addition wraps uint.MaxValue to 0 instead
                    // of throwing.
                    while (Time.realtimeSinceStartup < deadline &&
                           NetworkExpeditionState.Active.Snapshot.HostMigrationEpoch !=
                           unchecked(cachedMigrationPlan.Epoch + 1u))
                        yield return null;
                    if (NetworkExpeditionState.Active.Snapshot.HostMigrationEpoch ==
                        unchecked(cachedMigrationPlan.Epoch + 1u))
                    {
                        // Success leaves the lobby and ends without touching sessionNotice or
                        // hostTransferRoutine.
                        platformService?.LeaveLobby();
                        yield break;
                    }
                    // The failure notice names the successor, using placeholders for a missing
                    // player or connection id.
                    string transferIdentity = receipt.PlayerAdded
                        ? $"addPlayer=({receipt.NewHostPlayerId ?? "unknown-player"},{receipt.NewHostConnectionId ?? "unknown"}/{receipt.NewHostAllocationId})"
                        : $"playerId={receipt.NewHostPlayerId ?? "unknown"}";
                    notice = $"PRIVATE RELAY TRANSFER FAILED · {receipt.Reason} · {transferIdentity}";
                }
                else notice = $"PRIVATE RELAY TRANSFER FAILED · {error}".Replace('\n', ' ');
            }
            else if (platform is IAsyncPlatformHostMigrationService asyncMigration)
            {
                Task<Tuple<bool, PlatformHostMigrationTicket, string>> task =
                    asyncMigration.TransferHostAsync(MigrationTicket(cachedMigrationPlan));
                while (!task.IsCompleted && Time.realtimeSinceStartup < deadline) yield return null;
                // False only when the deadline passed first; a faulted task still counts as
                // completed.
                operationCompleted = task.IsCompleted;
                if (task.IsCompleted && task.Result.Item1 &&
                    NetworkExpeditionState.Active?.ApplyReceivedHostMigrationPlan(cachedMigrationPlan, task.Result.Item2) == true)
                {
                    Debug.Log("[PlatformHostMigration] Relay allocation/identity transfer recorded; waiting for stable peer connections.");
                    while (Time.realtimeSinceStartup < deadline &&
                           NetworkExpeditionState.Active.Snapshot.HostMigrationEpoch !=
                           unchecked(cachedMigrationPlan.Epoch + 1u))
                        yield return null;
                    if (NetworkExpeditionState.Active.Snapshot.HostMigrationEpoch ==
                        unchecked(cachedMigrationPlan.Epoch + 1u))
                    {
                        platformService?.LeaveLobby();
                        yield break;
                    }
                    // The platform accepted the transfer, but the epoch never advanced before the
                    // deadline.
                    notice = "HOST TRANSFER FAILED · SUCCESSOR DID NOT CONNECT";
                }
                else
                    notice = operationCompleted
                        ? $"HOST TRANSFER FAILED · {(task.IsCompleted ? task.Result.Item3 : task.Exception?.GetBaseException().Message ?? "ERROR")}"
                            .Replace('\n', ' ')
                        : "HOST TRANSFER FAILED · TIMEOUT";
            }
            else if (platform is IPlatformHostMigrationService migration)
            {
                // The synchronous service finishes inside the call, so there is no timeout case
                // here.
                operationCompleted = true;
                if (migration.TransferHost(MigrationTicket(cachedMigrationPlan), out PlatformHostMigrationTicket ticket, out string error) &&
                    NetworkExpeditionState.Active?.ApplyReceivedHostMigrationPlan(cachedMigrationPlan, ticket) == true)
                {
                    // The current transports are kept so they can be reinstated once the session
                    // has drained.
                    RelaySlicedTransportProvider transport = transportProvider;
                    PrivateRelayNetworkProvider privateTransport = privateRelayProvider;
                    transport?.StopRelay();
                    privateTransport?.StopPrivateNetwork();
                    // A drain-only transport on the build's port replaces the live one before
                    // shutdown, so the shutdown below runs through it.
                    DrainOnlyTransportProvider successorTransport =
                        new DrainOnlyTransportProvider(BuildConfiguration.NetworkPort);
                    manager.NetworkConfig.NetworkTransport = successorTransport.Component;
                    ConfigureTransport(successorTransport.Component);
                    if (TransportSmokeTestConfig.Enabled)
                    {
                        string authority = TransportSmokeTestConfig.ServerAuthority;
                        // The authority splits at its last colon: "host:7777" gives address "host"
                        // and port 7777. A missing colon, a colon at either end or a non-numeric
                        // port leaves the transport's defaults.
                        int separator = authority.LastIndexOf(':');
                        if (separator > 0 && separator < authority.Length - 1 &&
                            ushort.TryParse(authority.Substring(separator + 1), out ushort smokePort))
                        {
                            successorTransport.Component.ConnectionConfig.Address = authority.Substring(0, separator);
                            successorTransport.Component.ConnectionConfig.Port = smokePort;
                        }
                    }
                    else if (IPAddress.TryParse(ticket.AuthorityAddress, out IPAddress directAddress))
                    {
                        successorTransport.Component.ConnectionConfig.Address = ticket.AuthorityAddress;
                        // The transfer token is read as a port; if parsing fails directPort is 0
                        // and the build's port is used.
                        ushort.TryParse(ticket.TransferToken, out ushort directPort);
                        successorTransport.Component.ConnectionConfig.Port =
                            directPort > 0 ? directPort : BuildConfiguration.NetworkPort;
                    }
                    else
                    {
                        // An authority that is not an IP address cancels the migration and ends
                        // before anything is shut down.
                        error = $"invalid direct-address authority '{ticket.AuthorityAddress}'";
                        NetworkExpeditionState.Active.CancelHostMigration();
                        sessionNotice = $"HOST TRANSFER FAILED · {error}";
                        yield break;
                    }
                    // Set before the shutdown so that dropping the session here is not handled as
                    // a lost connection; every exit path below clears it again.
                    suppressDisconnectRecovery = true;
                    manager.Shutdown(discardMessageQueue: true);
                    // The drain gets its own window, one acknowledgement timeout long, separate
                    // from the overall deadline.
                    float drainDeadline = Time.realtimeSinceStartup + PlatformHostMigrationService.AcknowledgementTimeoutSeconds;
                    while (Time.realtimeSinceStartup < drainDeadline &&
                           (manager.ShutdownInProgress || manager.IsServer || manager.IsClient || manager.IsConnectedClient))
                        yield return null;
                    // If the manager is still running in any role once the window closes, the
                    // transfer is abandoned and the migration cancelled.
                    if (manager.ShutdownInProgress || manager.IsServer || manager.IsClient || manager.IsConnectedClient)
                    {
                        notice = $"HOST TRANSFER FAILED · drain_timeout client={manager.IsClient} runner={manager.IsConnectedClient}";
                        sessionNotice = notice;
                        NetworkExpeditionState.Active.CancelHostMigration();
                        suppressDisconnectRecovery = false;
                        yield break;
                    }
                    // The relay transport is reinstated (null if there was none), and
                    // configuration falls back to the private relay component.
                    manager.NetworkConfig.NetworkTransport = transport?.Component;
                    ConfigureTransport(transport?.Component ?? privateTransport?.Component);
                    // The local id is read before StartServer so it can still be recorded as the
                    // transition peer if the server fails to start.
                    ulong previousPeerId = manager.LocalClientId;
                    if (manager.StartServer())
                    {
                        // Peers reconnecting through the restarted server are routed to the
                        // transition handlers as well as the normal connection handlers.
                        manager.OnClientConnectedCallback += HandlePeerTransitionConnected;
                        manager.OnClientDisconnectCallback += HandlePeerTransitionDisconnected;
                        SceneRestorationManager.Reset();
                        SubscribeConnectionHandlers();
                        suppressDisconnectRecovery = false;
                        platformService?.LeaveLobby();
                        yield break;
                    }
                    peerTransitionClientId = previousPeerId;
                    ConfigureTransport(transportProvider?.Component ?? privateRelayProvider?.Component);
                    suppressDisconnectRecovery = false;
                    notice = "HOST TRANSFER FAILED · relay resume did not start";
                }
                else
                    notice = $"HOST TRANSFER FAILED · {error}".Replace('\n', ' ');
            }
            else
                notice = "HOST TRANSFER FAILED · platform host handoff unavailable";
            // Every failure that reaches this point publishes its notice and logs it.
            sessionNotice = notice;
            Debug.LogWarning($"[PlatformHostMigration] {notice}");
            // A retry happens only if the routine was not cleared in the meantime. After 1.25 real
            // seconds it restarts while a plan exists and this peer is still host; the new
            // coroutine replaces the handle.
            if (hostTransferRoutine != null)
            {
                yield return new WaitForSecondsRealtime(1.25f);
                if (HasHostMigrationPlan && IsHost)
                {
                    hostTransferRoutine = StartCoroutine(CompleteGracefulHostTransfer());
                    yield break;
                }
            }
            // Otherwise the migration is cancelled, disconnect recovery resumes and the routine
            // handle is released.
            NetworkExpeditionState.Active?.CancelHostMigration();
            suppressDisconnectRecovery = false;
            hostTransferRoutine = null;
        }

        /// <summary>
        /// Freezes the session and publishes the successor choice; on success the barrier and the
        /// cached snapshot stay in place for the completion step, and on every abort both are
        /// cleared.
        /// </summary>
        private IEnumerator PrepareGracefulHostTransfer(CoopNetworkPlayer successor, IAsyncPlatformHostMigrationService migrationService)
        {
            NetworkExpeditionState expedition = NetworkExpeditionState.Active;
            AscentGame game = ascentGame ?? (ascentGame = FindFirstObjectByType<AscentGame>());
            // The condition short-circuits, so BeginCoordinatedHostMigration runs only when the
            // expedition, the game and the successor are all present; it also supplies the pending
            // claim bundles.
            if (expedition == null || game == null || successor == null || !expedition.BeginCoordinatedHostMigration(out PendingClaimBundle[] bundles))
            {
                sessionNotice = "HOST TRANSFER FAILED · PARTY REMAINS CONNECTED";
                hostTransferRoutine = null;
                yield break;
            }

            // Raised before the capture; every abort path below lowers it again.
            expedition.SetHostTransferBarrier(true);
            cachedMigrationSnapshot = NetworkExpeditionState.CaptureHostMigrationSnapshot(game, bundles);
            migrationSnapshotCapturedAt = Time.unscaledTime;
            cachedMigrationPlan = CreateHostMigrationPlan(cachedMigrationSnapshot);
            // Boss rune state is captured for the player whose slot matches the successor's.
            cachedBossRuneMigrationState = game.CaptureBossRuneMigration(player => player.PlayerSlot == successor.PlayerSlot);
            cachedBossRuneMigrationCapturedAt = Time.unscaledTime;
            // The lobby id is stored so the checks after each yield can detect a change of lobby.
            string lobbyId = PlatformServices.Current.CurrentLobby.Id;

            // Yields one frame before committing; the state is checked again right after.
            yield return null;

            // Aborts if the routine was cancelled, this peer lost host, or the lobby changed. A
            // retry is offered only while this peer is still host.
            if (hostTransferRoutine == null || !IsHost || lobbyId != PlatformServices.Current.CurrentLobby.Id)
            {
                expedition.SetHostTransferBarrier(false);
                hostTransferRetryAvailable = IsHost;
                ClearRetainedHostMigrationSnapshot();
                sessionNotice = BuildMigrationStatus();
                hostTransferRoutine = null;
                yield break;
            }

            NetworkHostMigrationSnapshot snapshot = cachedMigrationSnapshot;
            // Commits the successor's stable id with the snapshot as metadata. The callback opens
            // the expedition's promotion window, and the service decides when it runs.
            bool committed = migrationService.TryCommitHostMigration(lobbyId, successor.StableUserId.ToString(), snapshot.ToMetadataValue(), out string error,
                () => expedition.BeginPromotionWindow());

            // The same checks are repeated because the session may have changed while the commit
            // was running.
            if (hostTransferRoutine == null || !IsHost || lobbyId != PlatformServices.Current.CurrentLobby.Id)
            {
                Debug.LogWarning($"Host migration commit returned after the live session changed: {error}");
                expedition.SetHostTransferBarrier(false);
                hostTransferRetryAvailable = IsHost;
                ClearRetainedHostMigrationSnapshot();
                sessionNotice = BuildMigrationStatus();
                hostTransferRoutine = null;
                yield break;
            }

            // Claim bundles are released whether or not the commit succeeded.
            foreach (PendingClaimBundle bundle in bundles) expedition.ReleasePendingClaimBundle(bundle);
            sessionNotice = committed ? $"HOST SUCCESSOR: {MigrationSuccessorName.ToUpperInvariant()}" : FormatPlatformError(error);
            // Only a failed commit lowers the barrier and drops the retained snapshot; a
            // successful one keeps both for the completion step.
            if (!committed)
            {
                expedition.SetHostTransferBarrier(false);
                hostTransferRetryAvailable = IsHost;
                ClearRetainedHostMigrationSnapshot();
            }
            // Cleared on both outcomes; this routine does not start the completion step itself.
            hostTransferRoutine = null;
        }
    }
}
