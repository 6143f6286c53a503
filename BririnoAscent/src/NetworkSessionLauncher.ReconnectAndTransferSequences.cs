/*
 * Runs the network session's reconnect, identity-restore and host-transfer paths as hand-written
 * IEnumerator state machines, advanced one MoveNext per step by a coroutine runner. Small capture
 * classes store a platform or sampler result in a callback and raise a finished flag that waiting
 * code polls. On the server, a client's JSON handshake is validated by TryReadHandshake and held
 * in pendingIdentities. IdentityRestoreSequence consumes it once the client's player object exists
 * and may also apply a saved NetworkReconnectState keyed by user id. On a client,
 * ClientReconnectSequence retries StartClient with growing delays and then falls back to the local
 * lobby. On a host, HostTransferPreparationSequence obtains a platform migration ticket under a
 * generation counter that makes late callbacks harmless, and command-line arguments pick test
 * identities, roles and shorter timeouts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Unity.Profiling;
using Unity.Netcode;
using Unity.Collections;
using UnityEngine;

namespace Bririno.Ascent
{
    public partial class NetworkSessionLauncher : MonoBehaviour
    {
        /// <summary>
        /// Identity payload a connecting client sends as UTF-8 JSON. JsonUtility fills these public
        /// fields by name, and TryReadHandshake decides whether the result is acceptable.
        /// </summary>
        [Serializable]
        private sealed class NetworkHandshake
        {
            public string gameVersion;
            public string userId;
            public string displayName;
        }

        /// <summary>
        /// Adds up Health of every active player that passes IsRemotePlayerWithBuild, skipping the
        /// excluded one, and returns 0 when none qualify. For example, remote players at 40 and 25
        /// with the 40 excluded give 25.
        /// </summary>
        private float SumOtherRemoteHealth(CoopNetworkPlayer excluded)
        {
            var health = 0f;
            foreach (var candidate in CoopNetworkPlayer.ActivePlayers)
                if (IsRemotePlayerWithBuild(candidate) && candidate != excluded) health += candidate.Health;
            return health;
        }
        /// <summary>
        /// Defaults to the loopback address until the private setter changes it.
        /// </summary>
        public string ClientAddress { get; private set; } = "127.0.0.1";
        /// <summary>
        /// Returns the text after the first -ascentNetworkClientId= argument, which is empty if
        /// nothing follows the equals sign. Without such an argument every client reports
        /// "default".
        /// </summary>
        private static string SmokeClientIdentity()
        {
            foreach (var argument in Environment.GetCommandLineArgs())
                if (argument != null && argument.StartsWith("-ascentNetworkClientId=", StringComparison.Ordinal))
                    return argument.Substring("-ascentNetworkClientId=".Length);
            return "default";
        }
        /// <summary>
        /// Scans for -ascentNetworkClientRole= and parses its value case-insensitively, so "bram"
        /// and "Bram" both match. An argument whose value does not parse is skipped and the scan
        /// continues, and Nox is the fallback.
        /// </summary>
        private static HeroRoleId SmokeClientRole()
        {
            foreach (var argument in Environment.GetCommandLineArgs())
                if (argument != null && argument.StartsWith("-ascentNetworkClientRole=", StringComparison.Ordinal) &&
                    Enum.TryParse<HeroRoleId>(argument.Substring("-ascentNetworkClientRole=".Length), true, out var role)) return role;
            return HeroRoleId.Nox;
        }
        /// <summary>
        /// Uses the same explicit role lookup as SmokeClientRole, but the fallback depends on
        /// flags. The primary revive-handoff flag wins and gives Bram, otherwise the secondary flag
        /// gives Nox, and with neither flag the role is Lumi.
        /// </summary>
        private static HeroRoleId SmokeReviveApproachRole()
        {
            var args = Environment.GetCommandLineArgs();
            foreach (var argument in args)
                if (argument != null && argument.StartsWith("-ascentNetworkClientRole=", StringComparison.Ordinal) &&
                    Enum.TryParse<HeroRoleId>(argument.Substring("-ascentNetworkClientRole=".Length), true, out var roleArgument)) return roleArgument;
            return Array.IndexOf(args, "-ascentNetworkReviveHandoffPrimarySmoke") >= 0 ? HeroRoleId.Bram :
                Array.IndexOf(args, "-ascentNetworkReviveHandoffSecondarySmoke") >= 0 ? HeroRoleId.Nox : HeroRoleId.Lumi;
        }

        /// <summary>
        /// Validates a client's connection payload and returns the parsed handshake. On false the
        /// out value may still hold a parsed but rejected object, so only the return value signals
        /// acceptance.
        /// </summary>
        private static bool TryReadHandshake(byte[] payload, out NetworkHandshake handshake)
        {
            handshake = null;
            // The 1024-byte cap bounds the decoding and JSON parsing work for any payload.
            if (payload == null || payload.Length == 0 || payload.Length > 1024) return false;
            // JsonUtility throws on malformed JSON, and the catch turns every such failure into a
            // rejection instead of letting it escape connection handling.
            try
            {
                handshake = JsonUtility.FromJson<NetworkHandshake>(Encoding.UTF8.GetString(payload));
            }
            catch
            {
                return false;
            }
            // Versions must match exactly as strings. userId is measured in UTF-8 bytes because it
            // has to fit a FixedString64Bytes, while displayName is limited to 64 UTF-16 chars. A
            // 30-character name of three-byte characters is 90 bytes: it passes as displayName but
            // would fail as userId.
            return handshake != null && handshake.gameVersion == Application.version &&
                !string.IsNullOrWhiteSpace(handshake.userId) &&
                Encoding.UTF8.GetByteCount(handshake.userId) <= FixedString64Bytes.UTF8MaxLengthInBytes &&
                !string.IsNullOrWhiteSpace(handshake.displayName) && handshake.displayName.Length <= 64;
        }

        /// <summary>
        /// Caches the local blessing offers together with the seed, wave, role and build they
        /// belong to. The key fields start at int.MinValue, -1, -1 and uint.MaxValue while the
        /// array starts empty.
        /// </summary>
        private BlessingDefinition[] cachedLocalOffers = Array.Empty<BlessingDefinition>();
        private int cachedOfferSeed = int.MinValue;
        private int cachedOfferWave = -1;
        private int cachedOfferRole = -1;
        private uint cachedOfferBuild = uint.MaxValue;
        /// <summary>
        /// Holds validated handshakes by transport client id until that client's player object
        /// spawns. IdentityRestoreSequence removes each entry as it applies it.
        /// </summary>
        private readonly Dictionary<ulong, NetworkHandshake> pendingIdentities = new();
        /// <summary>
        /// Holds saved player state by user id. IdentityRestoreSequence removes an entry whenever
        /// it finds one, whether or not the entry is still young enough to restore.
        /// </summary>
        private readonly Dictionary<string, NetworkReconnectState> reconnectStates = new();
        private readonly HashSet<ulong> kickedClientIds = new();
        /// <summary>
        /// Roster keyed by string whose size is logged when host-recovery standby becomes ready.
        /// </summary>
        private readonly Dictionary<string, NetworkReconnectState> migrationRoster = new();
        private readonly Dictionary<string, RematchRosterIdentity> rematchExpectedRoster = new Dictionary<string, RematchRosterIdentity>();
        private string localMigrationUserId = string.Empty;
        private float rematchAllReadySince = -1f;
        private int rematchMinimumParticipants = 1;
        /// <summary>
        /// Per-client pass/fail results, read through DevelopmentFocusScope. A missing key means
        /// that client has not reported.
        /// </summary>
        private readonly Dictionary<ulong, bool> developmentFocusedResults = new();
        private float partyDefeatCandidateSince = -1f;
        private float partyDefeatReconnectGraceUntil = -1f;
        private string partyDefeatRescuerName = string.Empty;
        private string partyDefeatRescuerUserId = string.Empty;
        private string sessionNotice = string.Empty;
        private string lobbyPreviewCompatibilityError = string.Empty;
        private PlatformLobbyListing[] lobbySearchResults = Array.Empty<PlatformLobbyListing>();
        private string lastDisconnectReason = string.Empty;

        private bool recoveryVisualProgressMeshPassed = true;
        private bool recoveryVisualPresentationPassed = true;

        /// <summary>
        /// Profiler marker named for the launcher's Update, so that work shows up as its own sample
        /// in the Unity Profiler.
        /// </summary>
        private static readonly ProfilerMarker UpdateMarker = new ProfilerMarker(ProfilerCategory.Scripts, "NetworkSessionLauncher.Update");

        /// <summary>
        /// The boss and its network agent that SpawnRuneVolley fires from.
        /// </summary>
        private struct RuneVolleySource
        {
            public EnemyAgent enemy;
            public NetworkEnemyAgent networkEnemy;
        }

        /// <summary>
        /// The boss visual whose arrival IsBossArrivalReady waits on.
        /// </summary>
        private struct BossArrivalScope
        {
            public EnemyVisual bossVisual;
        }

        /// <summary>
        /// Fires five rune projectiles heading along +X at height 1 on the given z lane: four at x
        /// = 12, 12.35, 12.7 and 13.05, then one at x = 14. All come from the boss in scope and
        /// pass ulong.MaxValue as the last argument.
        /// </summary>
        private static void SpawnRuneVolley(float z, ref NetworkSessionLauncher.RuneVolleySource scope)
        {
            for (var burst = 0; burst < 4; burst++)
                scope.networkEnemy.SpawnRuneProjectile(scope.enemy.Game, new Vector3(12f + burst * 0.35f, 1f, z),
                    Vector3.right, 0f, 1f, 0.35f, ulong.MaxValue);
            scope.networkEnemy.SpawnRuneProjectile(scope.enemy.Game, new Vector3(14f, 1f, z), Vector3.right, 0f, 1f,
                0.35f, ulong.MaxValue);
        }
        /// <summary>
        /// Holds player predicates as instance methods behind a shared Instance. The static
        /// delegate fields are not assigned in this class, so they stay null until something
        /// assigns them, for example NetworkObjectOrder to CompareNetworkObjectId.
        /// </summary>
        [Serializable]
        private sealed class PlayerQueries
        {
            public static readonly PlayerQueries Instance = new();
            public static Comparison<CoopNetworkPlayer> NetworkObjectOrder;
            public static Predicate<CoopNetworkPlayer> RepeatedHitDownedCheck;
            public static Predicate<CoopNetworkPlayer> BossPulseDownedCheck;

            /// <summary>
            /// Sorts ascending by NetworkObjectId, so ids 7 and 3 order as 3 then 7.
            /// </summary>
            internal int CompareNetworkObjectId(CoopNetworkPlayer left, CoopNetworkPlayer right) => left.NetworkObjectId.CompareTo(right.NetworkObjectId);
            /// <summary>
            /// True only when the player's last outcome was a hit, the player took at least two
            /// server-side attack hits, and the downed presentation has started (sequence above 0).
            /// </summary>
            internal bool IsDownedAfterRepeatedHits(CoopNetworkPlayer player) => player.LastSurvivalOutcome == NetworkSurvivalOutcome.Hit && player.ServerAttackHits >= 2 && player.LastDownedPresentationSequence > 0;
            /// <summary>
            /// Applies the same hit and downed-presentation checks, but requires the last action to
            /// be BossPulse instead of a hit count.
            /// </summary>
            internal bool IsDownedByBossPulse(CoopNetworkPlayer player) => player.LastSurvivalOutcome == NetworkSurvivalOutcome.Hit && player.LastSurvivalAction == NetworkEnemyAction.BossPulse && player.LastDownedPresentationSequence > 0;
        }

        /// <summary>
        /// Callback target for a sampler report: OnReport stores the report and raises
        /// runePerformanceComplete, which a waiting sequence can poll each frame.
        /// </summary>
        private sealed class RunePerformanceCapture
        {
            public FramePerformanceSampler.Report runePerformanceReport;
            public bool runePerformanceComplete;

            internal void OnReport(FramePerformanceSampler.Report report)
            {
                runePerformanceReport = report;
                runePerformanceComplete = true;
            }
        }

        /// <summary>
        /// Follows the same capture pattern as RunePerformanceCapture, with separate fields for the
        /// primary-side report.
        /// </summary>
        private sealed class PrimaryRunePerformanceCapture
        {
            public FramePerformanceSampler.Report primaryRunePerformanceReport;
            public bool primaryRunePerformanceComplete;

            internal void OnReport(FramePerformanceSampler.Report report)
            {
                primaryRunePerformanceReport = report;
                primaryRunePerformanceComplete = true;
            }
        }

        /// <summary>
        /// Collects a target frame-pacing report plus two timeline results. Only OnReport sets
        /// framePacingComplete, so that flag says nothing about whether the timeline results have
        /// arrived.
        /// </summary>
        private sealed class FramePacingCapture
        {
            public FramePerformanceSampler.TargetReport framePacingReport;
            public bool framePacingComplete;
            public bool groundTimeline;
            public bool compactTimeline;

            internal void OnReport(FramePerformanceSampler.TargetReport report)
            {
                framePacingReport = report;
                framePacingComplete = true;
            }

            internal void OnGroundTimeline(bool result) => groundTimeline = result;

            internal void OnCompactTimeline(bool result) => compactTimeline = result;
        }

        /// <summary>
        /// Carries the host game and launcher into predicate callbacks that wait for boss arrival
        /// and for per-client results.
        /// </summary>
        private sealed class DevelopmentFocusScope
        {
            public AscentGame hostGame;
            public NetworkSessionLauncher launcher;
            public Predicate<ulong> missingResultCheck;

            /// <summary>
            /// Ready only while the host game exists and is not paused, not playing the hero intro
            /// and not over. The boss visual must also exist, not be presentation-paused, have
            /// settled its arrival and have restored its arrival root. Any null makes the result
            /// false.
            /// </summary>
            internal bool IsBossArrivalReady(ref NetworkSessionLauncher.BossArrivalScope scope) => hostGame != null && !hostGame.IsPaused && !hostGame.IsHeroIntroPlaying && !hostGame.IsRunOver &&
                scope.bossVisual != null && !scope.bossVisual.DevelopmentPresentationPaused &&
                scope.bossVisual.DevelopmentArrivalSettled && scope.bossVisual.DevelopmentArrivalRootRestored;

            internal bool IsMissingResult(ulong id) => !launcher.developmentFocusedResults.ContainsKey(id);

            internal bool HasResult(ulong id) => launcher.developmentFocusedResults.ContainsKey(id);

            /// <summary>
            /// Uses the dictionary indexer, which throws KeyNotFoundException for an id with no
            /// result, so check HasResult first.
            /// </summary>
            internal bool ResultPassed(ulong id) => launcher.developmentFocusedResults[id];
        }

        /// <summary>
        /// Follows the same capture pattern for the handoff sampler report.
        /// </summary>
        private sealed class HandoffPerformanceCapture
        {
            public FramePerformanceSampler.Report handoffPerformanceReport;
            public bool handoffPerformanceComplete;

            internal void OnReport(FramePerformanceSampler.Report report)
            {
                handoffPerformanceReport = report;
                handoffPerformanceComplete = true;
            }
        }

        /// <summary>
        /// Clears the static Active only if it still points at this instance. It detaches the three
        /// manager callbacks so the manager no longer calls into a destroyed object, and leaves the
        /// platform lobby when this instance hosted or is host.
        /// </summary>
        private void OnDestroy()
        {
            if (Active == this) Active = null;
            if (manager != null)
            {
                manager.OnClientConnectedCallback -= OnClientConnected;
                manager.OnClientDisconnectCallback -= OnClientDisconnected;
                manager.OnTransportFailure -= OnPrivateRelayFailure;
            }
            if (hostedSession || IsHost) PlatformServices.Current.LeaveLobby();
        }

        /// <summary>
        /// Result holder for PrepareHostMigrationAsync; generation is the launcher's
        /// platformOperationGeneration at the time of the request.
        /// </summary>
        private sealed class HostMigrationPreparation
        {
            public int generation;
            public NetworkSessionLauncher launcher;
            public bool succeeded;
            public PlatformHostMigrationTicket resultTicket;
            public string resultError;
            public bool finished;

            internal void OnPrepared(bool success, PlatformHostMigrationTicket ticket, string error)
            {
                // Drops any callback that arrives after the launcher's generation has moved on,
                // for example after a timeout bumped it, and leaves finished false.
                if (generation != launcher.platformOperationGeneration) return;
                succeeded = success;
                resultTicket = ticket;
                resultError = error;
                finished = true;
            }
        }

        /// <summary>
        /// Completion handler for host-recovery standby preparation, which clears the pending
        /// platform operation first on every path.
        /// </summary>
        private sealed class HostRecoveryStandbyPreparation
        {
            public NetworkSessionLauncher launcher;
            public CoopNetworkPlayer elected;
            public IAsyncPlatformHostRecoveryStandbyService standbyService;

            internal void OnPrepared(bool success, PlatformHostMigrationTicket ticket, string error)
            {
                launcher.platformOperationPending = false;
                var game = launcher.ascentGame ??= FindFirstObjectByType<AscentGame>();
                // Starts standby only if every check holds. The ticket must be valid, this process
                // must still be host, disconnect recovery must not be suppressed and the manager
                // must not be shutting down. The game and a spawned successor must exist, and the
                // expedition state must accept the migration as standby.
                if (success && ticket.IsValid && launcher.IsHost && !launcher.suppressDisconnectRecovery &&
                launcher.manager?.ShutdownInProgress != true && game != null &&
                    elected != null && elected.IsSpawned &&
                    NetworkExpeditionState.Active?.BeginHostMigration(elected, ticket,
                        launcher.BuildPartyDefeatMigrationState(), standby: true) == true)
                {
                    launcher.ObserveHostMigrationPlan(true);
                    // Records the current roster signature, starts a 0.25 second refresh countdown
                    // and a sync window, then names the successor in the session notice.
                    launcher.hostRecoveryStandbyRosterSignature = launcher.CalculateHostRecoveryStandbySignature(game);
                    launcher.hostRecoveryStandbyRefreshRemaining = 0.25f;
                    launcher.BeginHostRecoveryStandbySyncWindow();
                    launcher.sessionNotice = $"HOST RECOVERY SYNCING · {elected.DisplayName.ToUpperInvariant()}";
                    Debug.Log($"[HostRecoveryStandby] ready successor={elected.UserId} lobby={ticket.LobbyId} roster={launcher.migrationRoster.Count}.");
                    return;
                }
                // Cancels a valid ticket on any failure, including a successful callback whose
                // later checks failed. A warning is logged only when an error text came back.
                if (ticket.IsValid) standbyService.CancelHostRecoveryStandby(ticket);
                if (!string.IsNullOrWhiteSpace(error))
                    Debug.LogWarning($"[HostRecoveryStandby] preparation failed: {FormatPlatformError(error)}");
            }
        }

        /// <summary>
        /// Completion holder for a lobby claim. OnClaimed counts success only when the returned
        /// lobby is also valid, and it releases the pending platform operation.
        /// </summary>
        private sealed class LobbyClaimRequest
        {
            public bool claimSucceeded;
            public string claimError;
            public bool claimFinished;
            public NetworkSessionLauncher launcher;

            internal void OnClaimed(bool success, PlatformLobby lobby, string error)
            {
                claimSucceeded = success && lobby.IsValid;
                claimError = error;
                claimFinished = true;
                launcher.platformOperationPending = false;
            }
        }

        /// <summary>
        /// Returns a fresh identity-restore state machine for the client, to be run as a coroutine.
        /// </summary>
        private IEnumerator AssignIdentityAndRestore(ulong clientId) =>
            new IdentityRestoreSequence(0) { clientId = clientId, launcher = this };

        /// <summary>
        /// Server-side coroutine that waits up to two real-time seconds for a client's player
        /// object, then applies its pending handshake and any recent reconnect state. State 0 sets
        /// the deadline and state 1 covers each later frame; every other state ends the sequence.
        /// </summary>
        private sealed class IdentityRestoreSequence : IEnumerator<object>, IEnumerator, IDisposable
        {
            private int state;
            private object current;
            public ulong clientId;
            public NetworkSessionLauncher launcher;
            private float deadline;
            private NetworkObject playerObject;
            private NetworkHandshake handshake;
            private CoopNetworkPlayer player;
            private NetworkReconnectState savedState;
            private int restoredBoons;
            private NetworkClient client;
            private AscentGame game;
            private bool lateResult;

            public IdentityRestoreSequence(int initialState) => state = initialState;

            void IDisposable.Dispose()
            {
            }

            bool IEnumerator.MoveNext()
            {
                switch (state)
                {
                    case 0:
                        state = -1;
                        // Uses realtimeSinceStartup, so pausing or time scaling does not stretch
                        // the two-second wait.
                        deadline = Time.realtimeSinceStartup + 2f;
                        playerObject = null;
                        break;
                    case 1:
                        state = -1;
                        client = null;
                        break;
                    default:
                        return false;
                }

                if (Time.realtimeSinceStartup < deadline)
                {
                    // Polls the manager once per frame; yielding null resumes the sequence next
                    // frame in state 1.
                    if (launcher.manager.ConnectedClients.TryGetValue(clientId, out client)) playerObject = client.PlayerObject;
                    if (playerObject == null)
                    {
                        current = null;
                        state = 1;
                        return true;
                    }
                }

                // Ends without acting if the object never appeared before the deadline or no
                // validated handshake is waiting. In the first case the handshake stays in
                // pendingIdentities.
                if (playerObject == null || !launcher.pendingIdentities.TryGetValue(clientId, out handshake)) return false;
                // Removes the handshake before use, so a second sequence for the same client finds
                // nothing and stops.
                launcher.pendingIdentities.Remove(clientId);
                player = playerObject.GetComponent<CoopNetworkPlayer>();
                if (player == null) return false;
                player.ServerAssignIdentity(handshake.userId, handshake.displayName);
                // Consumes a saved state on lookup even when it is too old, so an expired state
                // can never be restored later.
                if (launcher.reconnectStates.TryGetValue(handshake.userId, out savedState))
                {
                    launcher.reconnectStates.Remove(handshake.userId);
                    // Measures age from SavedAt: a state saved at 100 s and looked up at 130 s is
                    // 30 s old, and restores only if ReconnectLifetime is at least 30.
                    if (Time.realtimeSinceStartup - savedState.SavedAt <= ReconnectLifetime)
                    {
                        game = launcher.ascentGame ??= FindFirstObjectByType<AscentGame>();
                        // Returns the player in result-only mode if the saved state says so, or if
                        // the run already ended as a party defeat whose defeat phase is Expired.
                        lateResult = savedState.ResultLobbyOnly || (game != null && game.IsRunOver &&
                            game.RunEndReason == "IXDETRA PARTY DEFEATED" &&
                            NetworkExpeditionState.Active?.PartyDefeatState.Phase == NetworkPartyDefeatPhase.Expired);
                        player.ServerRestoreState(savedState, lateResult);
                        launcher.reconnectRestores++;
                        if (lateResult)
                        {
                            launcher.LateResultReturns++;
                            launcher.sessionNotice = $"LATE RETURN · {handshake.displayName.ToUpperInvariant()}";
                        }
                        Debug.Log(
                            $"Network player restored after reconnect: {handshake.displayName}, build 0x{savedState.BuildCode:X8}.");
                        if (lateResult)
                            Debug.Log($"[LateResultReturn] user={handshake.userId} role={savedState.Role} health={savedState.Health:F1} combatLocked={player.IsLateResultReturn} returns={launcher.LateResultReturns}");
                        game = null;
                    }
                }

                // Runs for every assigned player, restored or not, so late joiners also get party
                // boons. The count is 0 when there is no active expedition state.
                restoredBoons = NetworkExpeditionState.Active?.ServerReconcileSpecialistPartyBoons(player) ?? 0;
                if (restoredBoons > 0)
                    Debug.Log(
                    $"Network late join party boons restored: {handshake.displayName}, stacks {restoredBoons}, code 0x{NetworkExpeditionState.Active.SpecialistPartyBoonCode:X8}.");
                return false;
            }

            object IEnumerator<object>.Current => current;

            void IEnumerator.Reset() => throw new NotSupportedException();

            object IEnumerator.Current => current;
        }

        /// <summary>
        /// Starts a new client reconnect state machine bound to this launcher.
        /// </summary>
        private IEnumerator AutoReconnectClient() => new ClientReconnectSequence(0) { launcher = this };

        /// <summary>
        /// Client coroutine that retries StartClient. States 1 to 3 mean waiting out the delay,
        /// waiting for the connection, and resuming after a forced shutdown. reconnectAttempt,
        /// reconnectRemaining and reconnectRoutine live on the launcher and are reset when the
        /// sequence succeeds or gives up.
        /// </summary>
        private sealed class ClientReconnectSequence : IEnumerator<object>, IEnumerator, IDisposable
        {
            private int state;
            private object current;
            public NetworkSessionLauncher launcher;
            private string[] arguments;
            private bool smokeMode;
            private int maxAttempts;
            private float deadline;

            public ClientReconnectSequence(int initialState) => state = initialState;

            void IDisposable.Dispose()
            {
            }

            bool IEnumerator.MoveNext()
            {
                switch (state)
                {
                    case 0:
                        state = -1;
                        arguments = Environment.GetCommandLineArgs();
                        smokeMode = Array.IndexOf(arguments, "-ascentNetworkClientSmoke") >= 0;
                        // Allows a single attempt when -ascentNetworkClientSmoke is present,
                        // otherwise three.
                        maxAttempts = smokeMode ? 1 : 3;
                        launcher.reconnectAttempt = 1;
                        return BeginAttempt();
                    case 1:
                        state = -1;
                        return WaitBeforeAttempt();
                    case 2:
                        state = -1;
                        return WaitForConnection();
                    case 3:
                        state = -1;
                        launcher.suppressDisconnectRecovery = false;
                        return FinishAttempt();
                    default:
                        return false;
                }
            }

            private bool BeginAttempt()
            {
                if (launcher.reconnectAttempt > maxAttempts) return GiveUp();
                // The delay grows with the attempt: normally 0.75, 1.5 and 2.25 seconds for
                // attempts 1, 2 and 3, or a flat 0.2 seconds in smoke mode.
                launcher.reconnectRemaining = smokeMode ? 0.2f : 0.75f * launcher.reconnectAttempt;
                return WaitBeforeAttempt();
            }

            private bool WaitBeforeAttempt()
            {
                // Counts down unscaled frame time, one frame per MoveNext, so the delay ignores
                // Time.timeScale.
                if (launcher.reconnectRemaining > 0f)
                {
                    launcher.reconnectRemaining -= Time.unscaledDeltaTime;
                    current = null;
                    state = 1;
                    return true;
                }

                launcher.StartClient();
                // Gives each connection attempt 4 real-time seconds, or 1.25 in smoke mode.
                deadline = Time.realtimeSinceStartup + (smokeMode ? 1.25f : 4f);
                return WaitForConnection();
            }

            private bool WaitForConnection()
            {
                if (Time.realtimeSinceStartup < deadline)
                {
                    // Treats the attempt as a success once the local client is running and has its
                    // player object; the notice and attempt counters are cleared and the sequence
                    // ends.
                    if (launcher.IsClient && launcher.manager.LocalClient?.PlayerObject != null)
                    {
                        launcher.sessionNotice = string.Empty;
                        launcher.reconnectAttempt = 0;
                        launcher.reconnectRemaining = 0f;
                        launcher.reconnectRoutine = null;
                        return false;
                    }

                    current = null;
                    state = 2;
                    return true;
                }

                // On timeout, shuts down a still-running manager with disconnect recovery
                // suppressed. The sequence then waits one frame in state 3 before clearing the
                // suppression and counting the failure.
                if (launcher.IsRunning)
                {
                    launcher.suppressDisconnectRecovery = true;
                    launcher.manager.Shutdown();
                    current = null;
                    state = 3;
                    return true;
                }

                return FinishAttempt();
            }

            private bool FinishAttempt()
            {
                // Shows the manager's last disconnect reason, then moves to the next attempt,
                // which gives up once the count passes maxAttempts.
                launcher.sessionNotice = FormatDisconnectReason(launcher.manager.DisconnectReason);
                launcher.reconnectAttempt++;
                return BeginAttempt();
            }

            /// <summary>
            /// Resets the reconnect counters and returns the game to the local lobby, passing the
            /// last notice as the message.
            /// </summary>
            private bool GiveUp()
            {
                launcher.reconnectAttempt = 0;
                launcher.reconnectRemaining = 0f;
                launcher.reconnectRoutine = null;
                (launcher.ascentGame ??= FindFirstObjectByType<AscentGame>())?.ReturnToLocalLobby(launcher.sessionNotice);
                return false;
            }

            object IEnumerator<object>.Current => current;

            void IEnumerator.Reset() => throw new NotSupportedException();

            object IEnumerator.Current => current;
        }

        /// <summary>
        /// Host coroutine that waits 1.25 real-time seconds, then shuts this host down and leaves
        /// the lobby if a migration plan is still pending, and finally returns to the local lobby.
        /// </summary>
        private sealed class GracefulHostTransferSequence : IEnumerator<object>, IEnumerator, IDisposable
        {
            private int state;
            private object current;
            public NetworkSessionLauncher launcher;
            private float deadline;

            public GracefulHostTransferSequence(int initialState) => state = initialState;

            void IDisposable.Dispose()
            {
            }

            bool IEnumerator.MoveNext()
            {
                switch (state)
                {
                    case 0:
                        state = -1;
                        launcher.sessionNotice = "HOST TRANSFER PREPARING";
                        current = new WaitForSecondsRealtime(1.25f);
                        state = 1;
                        return true;
                    case 1:
                        state = -1;
                        // Abandons the transfer with nothing shut down if hosting ended or the
                        // pending plan was withdrawn during the wait.
                        if (!launcher.IsHost || !launcher.cachedMigrationPlan.Pending)
                        {
                            launcher.hostTransferRoutine = null;
                            return false;
                        }

                        // userLeaving and suppressDisconnectRecovery stay set during the shutdown
                        // and are cleared only after the lobby return below.
                        launcher.userLeaving = true;
                        launcher.suppressDisconnectRecovery = true;
                        launcher.sessionNotice = "HOST TRANSFER IN PROGRESS";
                        launcher.manager.Shutdown();
                        PlatformServices.Current.LeaveLobby();
                        launcher.hostedSession = false;
                        deadline = Time.realtimeSinceStartup + 3f;
                        break;
                    case 2:
                        state = -1;
                        break;
                    default:
                        return false;
                }

                // Waits frame by frame until the manager is neither running nor pending a
                // connection, for at most 3 real-time seconds, then moves on either way.
                if (Time.realtimeSinceStartup < deadline && (launcher.IsRunning || launcher.IsConnectionPending))
                {
                    current = null;
                    state = 2;
                    return true;
                }

                (launcher.ascentGame ??= FindFirstObjectByType<AscentGame>())?.ReturnToLocalLobby("HOST TRANSFERRED");
                launcher.suppressDisconnectRecovery = false;
                launcher.userLeaving = false;
                launcher.hostTransferRoutine = null;
                return false;
            }

            object IEnumerator<object>.Current => current;

            void IEnumerator.Reset() => throw new NotSupportedException();

            object IEnumerator.Current => current;
        }

        /// <summary>
        /// Host coroutine that asks the platform for a migration ticket for the successor and waits
        /// for the callback under a timeout. On success it starts the expedition migration and
        /// yields into the graceful transfer.
        /// </summary>
        private sealed class HostTransferPreparationSequence : IEnumerator<object>, IEnumerator, IDisposable
        {
            private int state;
            private object current;
            public CoopNetworkPlayer successor;
            public IAsyncPlatformHostMigrationService migrationService;
            public NetworkSessionLauncher launcher;
            private HostMigrationPreparation preparation;
            private float timeout;
            private float deadline;
            private NetworkPartyDefeatMigrationState defeatState;

            public HostTransferPreparationSequence(int initialState) => state = initialState;

            void IDisposable.Dispose()
            {
            }

            bool IEnumerator.MoveNext()
            {
                switch (state)
                {
                    case 0:
                        state = -1;
                        preparation = new HostMigrationPreparation { launcher = launcher };
                        // Increments the launcher's platform generation so this request owns it;
                        // the callback of any earlier, still-outstanding preparation will now be
                        // dropped.
                        preparation.generation = ++launcher.platformOperationGeneration;
                        preparation.finished = false;
                        preparation.succeeded = false;
                        preparation.resultTicket = default;
                        preparation.resultError = string.Empty;
                        launcher.platformOperationPending = true;
                        launcher.sessionNotice = "PREPARING PLATFORM HANDOFF";
                        migrationService.PrepareHostMigrationAsync(successor.UserId, launcher.transportProvider?.AdvertisedAddress ?? "127.0.0.1:7777", preparation.OnPrepared);
                        timeout = 8f;
                        // Shortens the 8 second platform wait to 0.75 seconds in a
                        // HostTransferRetrySmoke run.
                        if (HostTransferRetrySmoke()) timeout = 0.75f;
                        deadline = Time.realtimeSinceStartup + timeout;
                        break;
                    case 1:
                        state = -1;
                        break;
                    case 2:
                        state = -1;
                        return false;
                    default:
                        return false;
                }

                // Yields one frame at a time until the callback marks the preparation finished or
                // the real-time deadline passes.
                if (!preparation.finished && Time.realtimeSinceStartup < deadline)
                {
                    current = null;
                    state = 1;
                    return true;
                }

                if (!preparation.finished)
                {
                    // Bumps the generation so a callback arriving after the timeout returns early
                    // in OnPrepared. The request is cancelled, a retry is offered, and the current
                    // party keeps running.
                    launcher.platformOperationGeneration++;
                    migrationService.CancelHostMigrationPreparation();
                    launcher.platformOperationPending = false;
                    launcher.hostTransferRetryAvailable = true;
                    launcher.sessionNotice = "HOST TRANSFER TIMED OUT · RETRY";
                    launcher.hostTransferRoutine = null;
                    Debug.LogWarning("[HostTransferTimeout] platform callback missed its deadline; the original party remains active.");
                    return false;
                }

                launcher.platformOperationPending = false;
                defeatState = launcher.BuildPartyDefeatMigrationState();
                // Fails if the platform reported failure, the ticket is invalid, this process is
                // no longer host, or the expedition state is missing or refuses the migration. A
                // missing state yields null, which does not equal true.
                if (!preparation.succeeded || !preparation.resultTicket.IsValid || !launcher.IsHost ||
                    NetworkExpeditionState.Active?.BeginHostMigration(successor,
                        preparation.resultTicket, defeatState, standby: false) != true)
                {
                    migrationService.CancelHostMigrationPreparation();
                    launcher.hostTransferRetryAvailable = true;
                    launcher.sessionNotice = $"HOST TRANSFER FAILED · {FormatPlatformError(preparation.resultError)} · RETRY";
                    launcher.hostTransferRoutine = null;
                    return false;
                }

                launcher.hostTransferRetryAvailable = false;
                launcher.sessionNotice = $"HOST SUCCESSOR: {successor.DisplayName.ToUpper()}";
                launcher.ObserveHostMigrationPlan(true);
                Debug.Log(
                    $"Host migration announced: client {successor.OwnerClientId}, {successor.UserId}, lobby {preparation.resultTicket.LobbyId}.");
                // Yields the enumerator from CompleteGracefulHostTransfer, which Unity's
                // StartCoroutine runs as a nested coroutine. The sequence then resumes in state 2
                // and ends.
                current = launcher.CompleteGracefulHostTransfer();
                state = 2;
                return true;
            }

            object IEnumerator<object>.Current => current;

            void IEnumerator.Reset() => throw new NotSupportedException();

            object IEnumerator.Current => current;
        }
    }
}
