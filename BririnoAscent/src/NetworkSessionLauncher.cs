/*
 * Runs the co-op network session on a Unity Netcode NetworkManager. It exposes read-only status
 * for menus and overlays: connection quality, lobby preview and search, rematch roster,
 * host-migration plan and the host-recovery transition screen. Each frame, Update first refreshes
 * migration, recovery-screen and diagnostics state on every peer. On the host it then publishes
 * lobby metadata, expires bleedouts of disconnected downed players, decides whether the whole
 * party is defeated, keeps a recovery standby ready, and either starts a rematch or closes a
 * blessing round once every player has chosen. The party-defeat timers and the reconnect-state
 * dictionary are shared between those host steps.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Reflection;
using Unity.Collections;
using Unity.Netcode;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace Bririno.Ascent
{
    public partial class NetworkSessionLauncher : MonoBehaviour
    {
        private const int MaximumPlayers = 3;
        /// <summary>
        /// A public const is copied into any assembly that references it when that assembly is
        /// compiled, so changing this value needs those callers rebuilt too.
        /// </summary>
        public const ushort CurrentProtocolVersion = 69;
        /// <summary>
        /// Seconds a saved reconnect state still counts as a possible rescuer in
        /// EvaluateNetworkPartyDefeat. It is measured as realtimeSinceStartup minus the state's
        /// SavedAt.
        /// </summary>
        private const float ReconnectLifetime = 600f;
        private const float RematchReadyHoldSeconds = 0.5f;
        private const float RematchReconnectGraceSeconds = 15f;
        /// <summary>
        /// How long every active player must stay downed, with no disconnected rescuer, before
        /// defeat is confirmed. This short wait means a revive landing in the same moment is not
        /// overruled.
        /// </summary>
        private const float PartyDefeatArbitrationSeconds = 0.18f;
        /// <summary>
        /// Extra unscaled-time grace given when a disconnected player who was still standing might
        /// come back and rescue the party.
        /// </summary>
        private const float PartyDefeatReconnectGraceSeconds = 6f;
        private const int MigrationBossRuneVolleySequence = 51001;
        private const int MigrationBossQueuedFollowUpVolleySequence = 62001;
        private const float MigrationBossHealthFraction = 0.43f;
        private const float MigrationBossPoiseFraction = 0.37f;
        private const int MigrationBossPhase = 3;
        private const float MigrationBossWeakPointSeconds = 5.5f;
        private const float MigrationBossResidualHazardSeconds = 2.4f;
        private NetworkManager manager;
        /// <summary>
        /// Replaced by UsePrivateRelay. The manager's NetworkConfig.NetworkTransport is pointed at
        /// the same instance so the two never disagree.
        /// </summary>
        private NetworkTransport transport;
        private IAscentNetworkTransportProvider transportProvider;
        private GameObject playerPrefab;
        private GameObject enemyPrefab;
        private GameObject expeditionPrefab;
        private AscentGame ascentGame;
        private int reconnectRestores;
        private int approvedBlessingSelections;
        private int approvedRoleChanges;
        private bool suppressDisconnectRecovery;
        private bool userLeaving;
        private bool lastSessionWasClient;
        private bool hostedSession;
        /// <summary>
        /// IsReconnecting is simply "this coroutine handle is non-null", so it must be cleared when
        /// the routine ends.
        /// </summary>
        private Coroutine reconnectRoutine;
        private Coroutine hostTransferRoutine;
        private Coroutine migrationRecoveryRoutine;
        private Coroutine recoveryTransitionClearRoutine;
        private bool hostTransferRetryAvailable;
        private int reconnectAttempt;
        private float reconnectRemaining;
        /// <summary>
        /// Set while a platform call is in flight. It blocks lobby search, rejoin, transport swaps
        /// and host transfer through IsConnectionPending.
        /// </summary>
        private bool platformOperationPending;
        private int platformOperationGeneration;
        private float hostRecoveryStandbyRefreshRemaining;
        private int hostRecoveryStandbyRosterSignature;
        private int hostRecoveryStandbySyncEpoch;
        private float hostRecoveryStandbySyncDeadline;
        private int hostRecoveryStandbySyncRetries;
        private int observedMigrationEpoch;
        private int observedMigrationLiveRosterSignature;
        private int scheduledMigrationAckEpoch;
        private float scheduledMigrationAckReadyAt;
        private int suppressedMigrationAckEpoch;
        private int developmentStaleRosterAckEpoch;
        private float developmentMigrationAckDelay;
        private bool developmentDropMigrationAckOnce;
        /// <summary>
        /// Holds both kinds of plan. The Standby flag decides whether it counts as a recovery
        /// standby or a real migration plan; Pending must be set for either.
        /// </summary>
        private HostMigrationNetworkPlan cachedMigrationPlan;
        private NetworkMigrationRosterIdentity cachedMigrationRosterIdentity;
        private ExpeditionNetworkSnapshot cachedMigrationSnapshot;
        private NetworkPartyDefeatMigrationState cachedPartyDefeatMigrationState;
        private float cachedPartyDefeatMigrationCapturedAt;
        private NetworkBossRuneMigrationState cachedBossRuneMigrationState;
        private float cachedBossRuneMigrationCapturedAt;
        private bool migrationLobbyClaimed;
        private int lastObservedBossRuneBossReactions;
        private int lastObservedBossRuneCoreFlares;
        private int lastObservedBossRuneEnergyBackflows;
        private int lastObservedBossRuneShieldCracks;
        private int lastObservedBossRuneReadabilityMask;
        private float lastObservedBossRuneMinimumDiameter;
        private float lastObservedBossRuneMinimumLineWidth;
        private float lastObservedBossRuneMaximumLodScale;
        private int lastObservedBossRuneAudioSignals;
        private int lastObservedBossRuneCoreFlareAudio;
        private int lastObservedBossRuneEnergyBackflowAudio;
        private int lastObservedBossRuneShieldCrackAudio;
        private float lastObservedBossRuneAudioCoreError;
        private int lastObservedBossRuneSurfaceReactions;
        private int lastObservedBossRuneSurfaceMask;
        private int lastObservedBossRuneSurfaceCoreRenderers;
        private int lastObservedBossRuneSurfaceShellRenderers;
        private float lastObservedBossRuneSurfaceEmission;
        private float lastObservedBossRuneSurfaceRim;
        private bool lastObservedBossRuneSurfaceMaterialsStable;
        private int lastObservedBossRuneSynchronizedPresentations;
        private float lastObservedBossRunePresentationAge;
        private float lastObservedBossRunePresentationSkew;
        private bool bossRuneLateProbeRun;
        private bool bossRuneLateProbePassed;
        private bool bossRuneLateSurfaceRejected;
        private bool bossRuneLateAudioRejected;
        private bool bossRuneLateVfxRejected;
        private bool bossRuneLateBudgetStable;
        private bool bossRuneLateMaterialsStable;
        private int lastObservedBossRunePlayerSynchronizedPresentations;
        private int lastObservedBossRuneAuthoredSeekApplications;
        private float lastObservedBossRunePlayerPresentationSkew;
        private float lastObservedBossRuneAuthoredSeekError;
        private int lastObservedBossRuneSocketConvergences;
        private int lastObservedBossRuneSocketConvergenceLateSkips;
        private int lastObservedBossRuneSocketConvergenceSegments;
        private int lastObservedBossRuneSocketConvergenceRoleMask;
        private float lastObservedBossRuneSocketConvergenceEndpointError;
        private float lastObservedLocalBossRunePresentationAge;
        private float lastObservedLocalBossRunePresentationSkew;
        private float lastObservedBossRuneFramingPresentationAge;
        private static bool developmentIndependentRuneLifecycleHostPassed;
        private bool rematchStarting;
        /// <summary>
        /// Unscaled-time deadline read by RematchReconnectGraceRemaining.
        /// </summary>
        private float rematchReconnectGraceDeadline;
        /// <summary>
        /// Latches once defeat has been announced so EvaluateNetworkPartyDefeat does not call
        /// PlayerDefeated again. It is cleared only when some participant is found standing.
        /// </summary>
        private bool networkPartyDefeatConfirmed;
        /// <summary>
        /// While true, EvaluateNetworkPartyDefeat does nothing at all.
        /// </summary>
        private bool partyDefeatMigrationRestorePending;
        private PlatformLobby lobbyPreview;
        private bool lobbySearchPending;
        private LobbyBrowserFilterMode lobbyBrowserFilter;

        private float diagnosticsSampleRemaining;
        private PlatformLobbyMetadata publishedLobbyMetadata;
        private float smoothedRoundTripTimeMs;
        private float smoothedJitterMs;
        private float peakRoundTripTimeMs;
        private int unexpectedDisconnectCount;
        private HostRecoveryTransitionStage recoveryTransitionStage;
        /// <summary>
        /// Recorded on the realtimeSinceStartup clock, because RecoveryTransitionStageElapsed
        /// subtracts it from that clock.
        /// </summary>
        private float recoveryTransitionStageStartedAt;
        private int recoveryTransitionSequence;
        private int recoveryTransitionCheckpointWave;
        private int recoveryTransitionCheckpointRoom;
        private int recoveryTransitionCheckpointRevision;
        private static bool developmentBossRuneAdaptSequencePassed;
        private static bool developmentBossRuneAdaptImpactPassed;
        private bool developmentFocusedHostReady;
        private int recoveryVisualCaptureMask;
        private bool recoveryVisualCompleteMessagePassed;
        private bool recoveryVisualControlPassed;

        public static NetworkSessionLauncher Active { get; private set; }
        /// <summary>
        /// True only while the manager is listening, whether as host, server or client.
        /// </summary>
        public bool IsRunning =>
            manager != null
            && manager.IsListening;
        public bool IsHost => manager != null && manager.IsHost;
        public bool IsClient => manager != null && manager.IsClient;
        public string LobbyCode => PlatformServices.Current.CurrentLobby.Id;

        public string PlatformName => PlatformServices.Current.ProviderName;

        /// <summary>
        /// Returns zero when no manager exists. On the host this count includes the host itself, so
        /// ConnectionQuality treats a host with one connected id as a solo session.
        /// </summary>
        public int ConnectedPlayers =>
            manager == null
                ? 0
                : manager.ConnectedClientsIds.Count;
        /// <summary>
        /// All three network prefabs must be assigned before a session can spawn anything.
        /// </summary>
        public bool PlayerPrefabReady =>
            playerPrefab != null && enemyPrefab != null && expeditionPrefab != null;
        public int ReconnectRestores => reconnectRestores;
        public string SessionNotice => sessionNotice;
        public bool HasLobbyPreview => lobbyPreview.IsValid;

        /// <summary>
        /// A preview counts as joinable only when one is loaded and its compatibility error is
        /// blank.
        /// </summary>
        public bool LobbyPreviewCompatible =>
            HasLobbyPreview
            && string.IsNullOrWhiteSpace(lobbyPreviewCompatibilityError);

        /// <summary>
        /// Builds "difficulty · members/max · state · joinability". For example, two members in a
        /// three-slot room give "… · 2/3 · …". The last part is either the joinable label or the
        /// formatted compatibility error. Returns an empty string when no preview is loaded.
        /// </summary>
        public string LobbyPreviewSummary =>
            HasLobbyPreview
                ? string.Format(
                    "{0} · {1}/{2} · {3} · {4}",
                    ExpeditionDifficultyCatalog.KoreanName(
                        lobbyPreview.Metadata.Difficulty),
                    lobbyPreview.Metadata.MemberCount,
                    lobbyPreview.MaxMembers,
                    LobbyStateDisplayName(
                        lobbyPreview.Metadata.State),
                    LobbyPreviewCompatible
                        ? "참가 가능"
                        : FormatPlatformError(
                            lobbyPreviewCompatibilityError))
                : string.Empty;

        /// <summary>
        /// Searching needs a platform that offers asynchronous lobby search. It is also refused
        /// while a session runs, a reconnect is in progress or another platform call is pending.
        /// </summary>
        public bool CanSearchLobbies =>
            PlatformServices.Current is
                IAsyncPlatformLobbySearchService
            && !IsRunning
            && !IsReconnecting
            && !platformOperationPending;
        public bool IsLobbySearchPending => lobbySearchPending;
        public int LobbySearchResultCount =>
            lobbySearchResults.Length;
        public LobbyBrowserFilterMode LobbySearchFilter =>
            lobbyBrowserFilter;
        /// <summary>
        /// Any filter mode other than the three named ones falls through to the "all" label.
        /// </summary>
        public string LobbySearchFilterLabel =>
            lobbyBrowserFilter == LobbyBrowserFilterMode.CompatibleOpen
                ? "참가 가능"
                : lobbyBrowserFilter ==
                    LobbyBrowserFilterMode.Friends
                    ? "친구"
                    : lobbyBrowserFilter ==
                        LobbyBrowserFilterMode.Ascendant
                        ? "승천자"
                        : "전체";
        /// <summary>
        /// Unknown or future lobby states fall back to the generic "checking status" label instead
        /// of throwing.
        /// </summary>
        internal static string LobbyStateDisplayName(
            PlatformLobbyState state)
        {
            return state switch
            {
                PlatformLobbyState.Open
                    => "대기 중",
                PlatformLobbyState.InProgress =>
                    "진행 중",
                PlatformLobbyState.Results =>
                    "결과 확인 중",
                PlatformLobbyState.Migrating =>
                    "방장 변경 중",
                _
                    => "상태 확인 중"
            };
        }
        /// <summary>
        /// Reports false when no local network player is spawned yet.
        /// </summary>
        public bool IsLocalReady =>
            FindLocalNetworkPlayer()?.PartyReady ?? false;
        public bool IsLocalRematchReady =>
            FindLocalNetworkPlayer()?.RematchReady ?? false;
        /// <summary>
        /// Counts only spawned, non-null players, so despawned entries left in ActivePlayers do not
        /// inflate the ready total.
        /// </summary>
        public int RematchReadyCount
        {
            get
            {
                int count = 0;
                foreach (CoopNetworkPlayer player
                    in CoopNetworkPlayer.ActivePlayers)
                {
                    if (player != null
                        && player.IsSpawned
                        && player.RematchReady)
                        count++;
                }
                return count;
            }
        }
        public int RematchStarts { get; private set; }
        public HeroRoleId LocalRematchRole =>
            FindLocalNetworkPlayer()?.RoleId
            ?? HeroRoleId.Lumi;
        /// <summary>
        /// With no NetworkExpeditionState, the rematch settings fall back to Standard difficulty,
        /// seed 1 and revision 0.
        /// </summary>
        public ExpeditionDifficultyId RematchDifficulty =>
            NetworkExpeditionState.Active?.RematchDifficulty
            ?? ExpeditionDifficultyId.Standard;
        public int RematchSeed =>
            NetworkExpeditionState.Active?.RematchSeed ?? 1;
        public int RematchConfigRevision =>
            NetworkExpeditionState.Active?
                .RematchConfigRevision ?? 0;
        /// <summary>
        /// Prefers the recorded rematch roster. Without one it uses the larger of connected players
        /// and the minimum. For example, an empty roster, two connected and a minimum of three give
        /// 3.
        /// </summary>
        public int RematchExpectedParticipants =>
            rematchExpectedRoster.Count > 0
                ? rematchExpectedRoster.Count
                : Mathf.Max(
                    ConnectedPlayers,
                    rematchMinimumParticipants);
        /// <summary>
        /// With no roster, the result is the shortfall against the minimum, floored at zero.
        /// Otherwise it counts roster user ids with no spawned player. For example, roster {a, b,
        /// c} with b absent gives 1.
        /// </summary>
        public int RematchMissingParticipants
        {
            get
            {
                if (rematchExpectedRoster.Count == 0)
                    return Mathf.Max(
                        0,
                        rematchMinimumParticipants
                        - ConnectedPlayers);
                int missing = 0;
                foreach (KeyValuePair<string,
                    RematchRosterIdentity> identity
                    in rematchExpectedRoster)
                    if (FindPlayerByUserId(identity.Key)
                        == null)
                        missing++;
                return missing;
            }
        }
        /// <summary>
        /// Zero whenever nobody is missing, even if the deadline is still in the future. Otherwise
        /// it is the time left on the unscaled clock, never negative.
        /// </summary>
        public float RematchReconnectGraceRemaining =>
            RematchMissingParticipants <= 0
                ? 0f
                : Mathf.Max(
                    0f,
                    rematchReconnectGraceDeadline
                    - Time.unscaledTime);
        /// <summary>
        /// The host may drop absent players only after the grace period has run out and the run is
        /// over or complete. Reading this property also fills the ascentGame cache as a side
        /// effect.
        /// </summary>
        public bool CanExcludeMissingRematchParticipants =>
            IsHost
            && RematchMissingParticipants > 0
            && RematchReconnectGraceRemaining <= 0f
            && (ascentGame
                ?? (ascentGame = FindFirstObjectByType<AscentGame>()))
                is { }
                    rematchGame
            && (rematchGame.IsRunOver
                || rematchGame.IsRunComplete);
        public int NetworkPartyDefeatConfirmations { get; private set; }
        public int NetworkPartyDefeatDeferrals { get; private set; }
        public int NetworkPartyDefeatReconnectRecoveries { get; private set; }
        public int LateResultReturns { get; private set; }
        /// <summary>
        /// partyDefeatReconnectGraceUntil is -1 when no grace is running, so the clamp makes this
        /// read zero.
        /// </summary>
        public float NetworkPartyDefeatGraceRemaining =>
            Mathf.Max(
                0f,
                partyDefeatReconnectGraceUntil
                - Time.unscaledTime);
        /// <summary>
        /// A connected player reports LateReturn ahead of Ready or NotReady. An absent user in the
        /// expected roster is Reconnect while grace remains and Missing after it. Any other id,
        /// including a blank one, is Left.
        /// </summary>
        public RematchParticipantState
            GetRematchParticipantState(string userId)
        {
            CoopNetworkPlayer player =
                FindPlayerByUserId(userId);
            if (player != null)
                return player.IsLateResultReturn
                    ? RematchParticipantState.LateReturn
                    : player.RematchReady
                        ? RematchParticipantState.Ready
                        : RematchParticipantState.NotReady;
            return !string.IsNullOrWhiteSpace(userId)
                && rematchExpectedRoster.ContainsKey(userId)
                ? RematchReconnectGraceRemaining > 0f
                    ? RematchParticipantState.Reconnect
                    : RematchParticipantState.Missing
                : RematchParticipantState.Left;
        }
        public bool IsReconnecting => reconnectRoutine != null;
        public int ReconnectAttempt => reconnectAttempt;
        public float ReconnectRemaining => reconnectRemaining;
        /// <summary>
        /// Also true while the manager is shutting down. It is false when there is no manager.
        /// </summary>
        public bool IsConnectionPending =>
            platformOperationPending
            || (manager?.ShutdownInProgress ?? false);
        /// <summary>
        /// Rejoin is offered only to a peer whose last session was as a client, and only while
        /// nothing is running or pending.
        /// </summary>
        public bool CanRejoin =>
            !IsRunning
            && lastSessionWasClient
            && !IsReconnecting
            && !platformOperationPending;

        /// <summary>
        /// Invites need the invite interface, the Invites capability bit and a valid current lobby;
        /// all three are checked.
        /// </summary>
        public bool CanInviteFriends =>
            PlatformServices.Current is IPlatformInviteService
            && (PlatformServices.Current.Capabilities
                & PlatformCapability.Invites) != 0
            && PlatformServices.Current.CurrentLobby.IsValid;
        /// <summary>
        /// Returns a default invite when the platform has no invite service, so HasPendingInvite
        /// reads IsValid on that default value.
        /// </summary>
        public PlatformInvite PendingInvite =>
            PlatformServices.Current
                as IPlatformInviteService
                is { } inviteService
                ? inviteService.PendingInvite
                : default;
        public bool HasPendingInvite => PendingInvite.IsValid;
        public bool IsLobbyLocked =>
            NetworkExpeditionState.Active?.IsLobbyLocked
            ?? false;
        public bool CanManageParty =>
            IsHost && NetworkExpeditionState.Active != null;

        public string TransportName =>
            transportProvider?.ProviderName ?? "TRANSPORT UNAVAILABLE";

        public int RoundTripTimeMs =>
            Mathf.RoundToInt(smoothedRoundTripTimeMs);

        public int NetworkJitterMs =>
            Mathf.RoundToInt(smoothedJitterMs);

        public int PeakRoundTripTimeMs =>
            Mathf.RoundToInt(peakRoundTripTimeMs);

        public int UnexpectedDisconnectCount =>
            unexpectedDisconnectCount;

        public string LastDisconnectReason =>
            lastDisconnectReason;
        public HostRecoveryTransitionStage RecoveryTransitionStage =>
            recoveryTransitionStage;
        public int RecoveryTransitionSequence =>
            recoveryTransitionSequence;
        /// <summary>
        /// Measured on realtimeSinceStartup, unlike the rematch and party-defeat timers, which use
        /// unscaledTime.
        /// </summary>
        public float RecoveryTransitionStageElapsed =>
            recoveryTransitionStage
                == HostRecoveryTransitionStage.None
                ? 0f
                : Mathf.Max(
                    0f,
                    Time.realtimeSinceStartup
                    - recoveryTransitionStageStartedAt);
        public bool IsRecoveryTransitionVisible =>
            recoveryTransitionStage
                != HostRecoveryTransitionStage.None;
        /// <summary>
        /// Input is locked only in the five in-progress stages. None, Complete and Failed leave it
        /// free so the player can dismiss the result.
        /// </summary>
        public bool IsRecoveryInputLocked =>
            recoveryTransitionStage
                is HostRecoveryTransitionStage.Synchronizing
                or HostRecoveryTransitionStage.WaitingForHost
                or HostRecoveryTransitionStage.BecomingHost
                or HostRecoveryTransitionStage.Reconnecting
                or HostRecoveryTransitionStage.Restoring;
        /// <summary>
        /// Stages map to fixed bar fractions that rise in stage order. Complete and Failed both
        /// fill the bar, and None shows it empty.
        /// </summary>
        public float RecoveryTransitionProgress
        {
            get
            {
                return
                    recoveryTransitionStage
                    switch
                    {
                        HostRecoveryTransitionStage
                            .Synchronizing => 0.14f,
                        HostRecoveryTransitionStage
                            .WaitingForHost => 0.30f,
                        HostRecoveryTransitionStage
                            .BecomingHost => 0.48f,
                        HostRecoveryTransitionStage
                            .Reconnecting => 0.65f,
                        HostRecoveryTransitionStage
                            .Restoring => 0.84f,
                        HostRecoveryTransitionStage
                            .Complete => 1f,
                        HostRecoveryTransitionStage
                            .Failed => 1f,
                        _ => 0f
                    };
            }
        }
        public string RecoveryTransitionTitle
        {
            get
            {
                return
                    recoveryTransitionStage
                    switch
                    {
                        HostRecoveryTransitionStage
                            .Synchronizing =>
                            "파티 연결을 복구합니다",
                        HostRecoveryTransitionStage
                            .WaitingForHost =>
                            "새 방장을 기다립니다",
                        HostRecoveryTransitionStage
                            .BecomingHost =>
                            "새 방장으로 전환합니다",
                        HostRecoveryTransitionStage
                            .Reconnecting =>
                            "파티에 다시 연결합니다",
                        HostRecoveryTransitionStage
                            .Restoring =>
                            "원정 진행을 복원합니다",
                        HostRecoveryTransitionStage
                            .Complete =>
                            "파티 연결이 복구되었습니다",
                        HostRecoveryTransitionStage
                            .Failed =>
                            "연결을 복구하지 못했습니다",
                        _ => string.Empty
                    };
            }
        }
        /// <summary>
        /// Wave and revision are clamped to at least 1, so a checkpoint still at zero is shown as
        /// zone 1, version 1.
        /// </summary>
        public string RecoveryTransitionDetail
        {
            get
            {
                return recoveryTransitionStage
                    == HostRecoveryTransitionStage.None
                    ? string.Empty
                    : string.Format(
                        "저장 지점 · 구역 {0} · {1} · 버전 {2}",
                        Mathf.Max(
                            1,
                            recoveryTransitionCheckpointWave),
                        RecoveryRoomLabel,
                        Mathf.Max(
                            1,
                            recoveryTransitionCheckpointRevision));
            }
        }
        /// <summary>
        /// The stored room integer is cast to the enum. Any value outside the five listed room
        /// types shows the fallback label.
        /// </summary>
        private string RecoveryRoomLabel =>
            (ExpeditionRoomType)
            recoveryTransitionCheckpointRoom
            switch
            {
                ExpeditionRoomType.Combat =>
                    "전투",
                ExpeditionRoomType.Recovery =>
                    "회복",
                ExpeditionRoomType.Elite =>
                    "정예",
                ExpeditionRoomType.Treasure =>
                    "보물",
                ExpeditionRoomType.Boss =>
                    "보스",
                _ => "확인 중"
            };

        /// <summary>
        /// Checks run in order: offline, solo host, no sample yet, then latency bands. For example,
        /// 95 ms fails the ≤60 test and passes ≤120, giving "GOOD". A 0 ms reading gives
        /// "MEASURING".
        /// </summary>
        public string ConnectionQuality
        {
            get
            {
                if (!IsRunning)
                    return "OFFLINE";
                if (IsHost && ConnectedPlayers <= 1)
                    return "LOCAL";
                if (RoundTripTimeMs <= 0)
                    return "MEASURING";
                return RoundTripTimeMs <= 60
                    ? "EXCELLENT"
                    : RoundTripTimeMs <= 120
                        ? "GOOD"
                        : RoundTripTimeMs <= 200
                            ? "FAIR"
                            : "POOR";
            }
        }

        /// <summary>
        /// Relies on ConnectionQuality returning exactly "LOCAL". Otherwise it reads like "GOOD ·
        /// 95 MS · J4", and the local player's motion summary is appended when it is not blank.
        /// </summary>
        public string NetworkDiagnosticsSummary
        {
            get
            {
                string summary = ConnectionQuality == "LOCAL"
                    ? "LOCAL · " + TransportName
                    : string.Format("{0} · {1} MS · J{2}",
                        ConnectionQuality, RoundTripTimeMs, NetworkJitterMs);
                string presentationSummary = FindLocalNetworkPlayer()?.MotionSimulationSummary;
                return string.IsNullOrWhiteSpace(presentationSummary)
                    ? summary
                    : summary + " · " + presentationSummary;
            }
        }
        /// <summary>
        /// Both properties require Pending and split on the Standby flag, so at most one of them is
        /// true at a time.
        /// </summary>
        public bool HasHostRecoveryStandby =>
            cachedMigrationPlan.Pending
            && cachedMigrationPlan.Standby;
        public bool HasHostMigrationPlan =>
            cachedMigrationPlan.Pending
            && !cachedMigrationPlan.Standby;
        /// <summary>
        /// Compares the local UserId string against the successor id's ToString(). With no local
        /// player the left side is null, so the result is false.
        /// </summary>
        public bool IsHostMigrationSuccessor =>
            cachedMigrationPlan.Pending
            && FindLocalNetworkPlayer()?.UserId
                == cachedMigrationPlan.SuccessorUserId
                    .ToString();
        public int MigrationRosterCount => migrationRoster.Count;
        public int MigrationSnapshotRevision =>
            cachedMigrationSnapshot.Revision;
        public int HostRecoveryStandbySyncRetries =>
            hostRecoveryStandbySyncRetries;
        /// <summary>
        /// Falls back to the raw successor id when that user has no spawned player.
        /// </summary>
        public string MigrationSuccessorName =>
            FindPlayerByUserId(cachedMigrationPlan.SuccessorUserId.ToString())?.DisplayName
            ?? cachedMigrationPlan.SuccessorUserId.ToString();
        /// <summary>
        /// Transfer needs an idle host with no plan already pending, an eligible successor, and a
        /// platform that supports asynchronous host migration.
        /// </summary>
        public bool CanTransferHost =>
            IsHost
            && !IsConnectionPending
            && !HasHostMigrationPlan
            && FindMigrationSuccessor() != null
            && PlatformServices.Current is
                IAsyncPlatformHostMigrationService;
        /// <summary>
        /// A private relay room closes when the host leaves, so a transfer is only promised on
        /// other transports and only when someone else is connected.
        /// </summary>
        public bool WillTransferHostOnLeave =>
            !UsesPrivateRelay
            && IsHost
            && ConnectedPlayers > 1;
        public bool UsesPrivateRelay =>
            transport is PrivateRelayTransport;
        public PrivateRelayTransport PrivateRelay =>
            transport as PrivateRelayTransport;
        /// <summary>
        /// Refuses and returns false while any session, shutdown, reconnect or platform call is
        /// active, because swapping the transport then would cut live traffic. The old transport is
        /// shut down before the new one is attached to the manager's GameObject. Disabling resolves
        /// the default provider from the registry. The manager must already exist, since it is
        /// dereferenced without a check.
        /// </summary>
        public bool UsePrivateRelay(bool enabled)
        {
            if (IsRunning
                || IsConnectionPending
                || IsReconnecting
                || platformOperationPending)
                return false;
            transport?.Shutdown();
            transportProvider = enabled
                ? new PrivateRelayProvider()
                : NetworkTransportProviderRegistry.Resolve();
            transport =
                transportProvider.Attach(
                    manager.gameObject
                );
            manager.NetworkConfig.NetworkTransport =
                transport;
            sessionNotice =
                enabled
                    ? "PRIVATE INTERNET · HOST LEAVING CLOSES ROOM"
                    : "LOCAL / STEAM MODE";
            return true;
        }
        /// <summary>
        /// True from the start of the transfer routine until a migration plan appears.
        /// </summary>
        public bool IsHostTransferPreparing =>
            IsHost
            && hostTransferRoutine != null
            && !HasHostMigrationPlan;
        public bool HostTransferRetryAvailable =>
            IsHost && hostTransferRetryAvailable;
        public string HostMigrationPolicy =>
            "ELECTED SUCCESSOR / ROOM RESTART";

        /// <summary>
        /// The comparison is on a nullable token, so a missing local player yields false. A token
        /// from an earlier round never equals the current BlessingRoundToken.
        /// </summary>
        public bool IsLocalBlessingSelected()
        {
            AscentGame game =
                FindFirstObjectByType<AscentGame>();
            return game != null
                && FindLocalNetworkPlayer()
                    ?.BlessingSelectionToken
                    == BlessingRoundToken(game);
        }

        /// <summary>
        /// Runs every frame inside a profiler marker scope that is disposed at the end of the
        /// method.
        /// </summary>
        private void Update()
        {
            using var updateScope = UpdateMarker.Auto();
            // These four steps run on every peer, because clients also track migration plans and
            // show the recovery screen.
            ObserveHostMigrationPlan();
            TryAcknowledgeHostMigrationStandby();
            UpdateRecoveryTransition();
            UpdateNetworkDiagnostics();
            if (!IsHost)
                return;
            // Everything from here on is host-only authority work.
            PublishLobbyMetadata();
            // Caches the game reference so FindFirstObjectByType runs only until a game is found.
            AscentGame game =
                ascentGame
                ?? (ascentGame =
                    FindFirstObjectByType<AscentGame>());
            ExpireDisconnectedBleedouts(game);
            EvaluateNetworkPartyDefeat(game);
            EnsureHostRecoveryStandby(game);
            // Once the run has ended, only rematch handling runs and the blessing check below is
            // skipped for this frame.
            if (game != null
                && (game.IsRunOver || game.IsRunComplete))
            {
                TryStartPartyRematch(game);
                return;
            }
            if (game?.Player == null
                || !game.Player.ShowUpgradeChoices)
                return;
            // Every spawned player must be PartyReady and hold this round's token. The first one
            // that is not aborts the whole check until a later frame.
            int token = BlessingRoundToken(game);
            bool hasParticipants = false;
            foreach (CoopNetworkPlayer player
                in CoopNetworkPlayer.ActivePlayers)
            {
                if (player == null
                    || !player.IsSpawned)
                    continue;
                hasParticipants = true;
                if (!player.PartyReady
                    || player.BlessingSelectionToken != token)
                    return;
            }
            // hasParticipants stops an empty player list from completing the round by default.
            if (hasParticipants)
                game.CompleteNetworkBlessingSelection();
        }
        /// <summary>
        /// Uses the remaining bleedout time saved at disconnect, minus the real time elapsed since
        /// capture. For example, 10 s saved at t=100 reads -1 at t=111 and expires. Entries that
        /// were not downed, or that have no capture time, are skipped.
        /// </summary>
        private void ExpireDisconnectedBleedouts(
            AscentGame game)
        {
            if (game == null
                || game.IsRunOver
                || game.IsRunComplete
                || reconnectStates.Count == 0)
                return;
            string expiredUserId = null;
            foreach (KeyValuePair<string, NetworkReconnectState> state
                in reconnectStates)
            {
                NetworkReconnectState value = state.Value;
                if (!value.WasDowned
                    || value.DownedCapturedAt <= 0f
                    || value.DownedTimeRemaining
                        - (Time.realtimeSinceStartup
                            - value.DownedCapturedAt) > 0f)
                    continue;
                // Stops at the first expired entry, so at most one bleedout expires per frame. It
                // also means the dictionary is never changed while it is being enumerated.
                expiredUserId = state.Key;
                break;
            }
            if (string.IsNullOrWhiteSpace(expiredUserId))
                return;
            // The entry is removed before the game is notified, so the same user cannot expire
            // twice.
            reconnectStates.Remove(expiredUserId);
            game.NetworkDisconnectedPlayerBleedoutExpired(
                expiredUserId);
        }

        /// <summary>
        /// Host and server only. It decides between recovery, reconnect grace, a short arbitration
        /// wait and confirmed defeat. State carries over between frames through the candidate
        /// timestamp, the grace deadline and the confirmed flag.
        /// </summary>
        public void EvaluateNetworkPartyDefeat(
            AscentGame game = null
        )
        {
            if (!IsHost
                || manager == null
                || !manager.IsServer
                || partyDefeatMigrationRestorePending)
                return;
            // Fills both the parameter and the cached field when neither is set.
            game
                ??= ascentGame
                    ??= FindFirstObjectByType<AscentGame>();
            if (game == null
                || game.IsRunOver
                || game.IsRunComplete)
                return;
            // Counts only spawned, server-side players with a user id. It stops early at the first
            // one still standing.
            bool hasActiveParticipant = false;
            bool hasStandingParticipant = false;
            foreach (CoopNetworkPlayer player
                in CoopNetworkPlayer.ActivePlayers)
            {
                if (player == null
                    || !player.IsSpawned
                    || !player.IsServer
                    || string.IsNullOrWhiteSpace(player.UserId))
                    continue;
                hasActiveParticipant = true;
                if (!player.IsDowned)
                {
                    hasStandingParticipant = true;
                    break;
                }
            }
            // Either nobody is active or someone is standing, so all pending timers and rescuer
            // data are reset. If a grace was running when someone stood, this counts as a
            // reconnect recovery and is published. With no active players, the confirmed flag is
            // left as it was.
            if (!hasActiveParticipant || hasStandingParticipant)
            {
                bool recoveredFromReconnect =
                    hasStandingParticipant
                    && partyDefeatReconnectGraceUntil > 0f;
                if (recoveredFromReconnect)
                {
                    NetworkPartyDefeatReconnectRecoveries++;
                    NetworkExpeditionState.Active?.PublishPartyDefeatState(
                        NetworkPartyDefeatPhase.Recovered,
                        0d,
                        partyDefeatRescuerName);
                }
                if (hasStandingParticipant)
                    networkPartyDefeatConfirmed = false;
                partyDefeatCandidateSince = -1f;
                partyDefeatReconnectGraceUntil = -1f;
                partyDefeatRescuerName = string.Empty;
                partyDefeatRescuerUserId = string.Empty;
                return;
            }
            if (networkPartyDefeatConfirmed)
                return;
            // Looks for a disconnected player who was standing with health above zero and was
            // saved within ReconnectLifetime. The first match becomes the rescuer shown to the
            // party.
            bool rescuerDisconnected = false;
            foreach (KeyValuePair<string, NetworkReconnectState> candidate in reconnectStates)
            {
                NetworkReconnectState state = candidate.Value;
                if (state == null
                    || state.WasDowned
                    || state.Health <= 0f
                    || Time.realtimeSinceStartup - state.SavedAt > ReconnectLifetime)
                    continue;
                rescuerDisconnected = true;
                partyDefeatRescuerUserId = candidate.Key;
                partyDefeatRescuerName = string.IsNullOrWhiteSpace(state.DisplayName)
                    ? "RESCUER"
                    : state.DisplayName;
                break;
            }
            // The rescuer path skips arbitration. The grace is started once, counted as one
            // deferral and published with a server-time deadline. Defeat then waits until the
            // unscaled deadline passes.
            if (rescuerDisconnected)
            {
                partyDefeatCandidateSince = -1f;
                if (partyDefeatReconnectGraceUntil < 0f)
                {
                    partyDefeatReconnectGraceUntil = Time.unscaledTime
                        + PartyDefeatReconnectGraceSeconds;
                    NetworkPartyDefeatDeferrals++;
                    NetworkExpeditionState.Active?.PublishPartyDefeatState(
                        NetworkPartyDefeatPhase.Waiting,
                        manager.ServerTime.Time
                            + PartyDefeatReconnectGraceSeconds,
                        partyDefeatRescuerName);
                }
                if (Time.unscaledTime < partyDefeatReconnectGraceUntil)
                    return;
            }
            else
            {
                // No rescuer, so defeat needs the arbitration wait. The first frame with everyone
                // down only records the time. For example, down at t=10.00: at 10.10 it is still
                // waiting, and at 10.20 it confirms.
                partyDefeatReconnectGraceUntil = -1f;
                if (partyDefeatCandidateSince < 0f)
                {
                    partyDefeatCandidateSince = Time.unscaledTime;
                    return;
                }
                if (Time.unscaledTime - partyDefeatCandidateSince
                    < PartyDefeatArbitrationSeconds)
                    return;
            }
            // Latch before calling PlayerDefeated so that later frames return early instead of
            // defeating the party again.
            networkPartyDefeatConfirmed = true;
            NetworkPartyDefeatConfirmations++;
            NetworkExpeditionState.Active?.PublishPartyDefeatState(
                NetworkPartyDefeatPhase.Expired,
                0d,
                partyDefeatRescuerName);
            Debug.Log(
                $"[NetworkPartyDefeat] activeAllDown=True reconnectDeferred={NetworkPartyDefeatDeferrals} reconnectRecovered={NetworkPartyDefeatReconnectRecoveries} confirmations={NetworkPartyDefeatConfirmations}");
            game.PlayerDefeated();
        }
    }
}
