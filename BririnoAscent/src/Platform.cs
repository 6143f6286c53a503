/*
 * Connects the game to Steam through a pluggable bridge: a config asset loaded from Resources
 * supplies the app id and the bridge's type name, the registry builds that bridge by reflection,
 * and the service wraps it behind the platform interfaces. Lobby metadata travels to and from
 * Steam as a flat string dictionary that the codec writes and checks field by field. The service
 * runs one lobby operation at a time: each start sets a pending flag and bumps a generation
 * counter that its callback captures, and leaving or cancelling bumps the counter so late
 * callbacks are dropped. Lobby operations initialize lazily, and the other calls fall back to
 * false, empty or default values until initialization has succeeded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Bririno.Ascent
{
    /// <summary>Steam Input action set and action identifiers.</summary>
    public static class SteamInputActionIds
    {
        public const string Gameplay = "Gameplay";
        public const string Menus = "Menus";
        public const string Move = "Move";
        public const string Aim = "Aim";
        public const string Attack = "Attack";
        public const string Dash = "Dash";
        public const string Skill = "Skill";
        public const string Revive = "Revive";
        public const string Focus = "Focus";
        public const string Rally = "Rally";
        public const string Danger = "Danger";
        public const string Pause = "Pause";
        public const string Navigate = "Navigate";
        public const string Confirm = "Confirm";
        public const string Cancel = "Cancel";
        public const string TabLeft = "TabLeft";
        public const string TabRight = "TabRight";

        /// <summary>
        /// Move, Aim and Navigate appear in neither list, so code walking these arrays covers only
        /// the listed digital actions.
        /// </summary>
        public static readonly string[] GameplayDigital = { Attack, Dash, Skill, Revive, Focus, Rally, Danger, Pause };
        public static readonly string[] MenuDigital = { Confirm, Cancel, TabLeft, TabRight };
    }

    public readonly struct InputPromptGlyph
    {
        public readonly string ActionId;
        public readonly string FallbackLabel;
        public readonly string ImagePath;

        /// <summary>
        /// A blank or whitespace path counts as no image, which leaves FallbackLabel as the only
        /// thing to show.
        /// </summary>
        public bool HasImage => !string.IsNullOrWhiteSpace(ImagePath);

        public InputPromptGlyph(string actionId, string fallbackLabel, string imagePath)
        {
            ActionId = actionId;
            FallbackLabel = fallbackLabel;
            ImagePath = imagePath;
        }
    }

    /// <summary>
    /// Settings asset read at runtime from a Resources folder at ResourcePath; Load returns null
    /// when no asset exists there, and both the registry and the service treat a null config as
    /// unconfigured.
    /// </summary>
    [CreateAssetMenu(fileName = "SteamPlatformConfig", menuName = "ASCENT/Steam Platform Config")]
    public sealed class SteamPlatformConfig : ScriptableObject
    {
        public const string ResourcePath = "Platform/SteamPlatformConfig";

        [Min(0f)]
        public uint AppId;
        public bool PreferSteamWhenBridgeAvailable;
        public bool RequireSteamForDesktopBuild;
        [Tooltip("Assembly-qualified type implementing ISteamPlatformBridge.")]
        public string BridgeTypeName;
        [Tooltip("Assembly-qualified type implementing IAscentNetworkTransportProvider.")]
        public string TransportProviderTypeName;
        /// <summary>
        /// Capped at three to match the member limit that SteamLobbyMetadataCodec.TryDeserialize
        /// enforces; CreateLobbyAsync clamps requested sizes to this value.
        /// </summary>
        [Range(1f, 3f)]
        public int MaximumLobbyMembers = 3;
        public string DefaultBranch = "default";

        /// <summary>
        /// An AppId of zero means no Steam app is set, and SteamPlatformService.Initialize then
        /// does nothing.
        /// </summary>
        public bool IsConfigured => AppId != 0u;

        public static SteamPlatformConfig Load() => Resources.Load<SteamPlatformConfig>(ResourcePath);
    }

    /// <summary>
    /// Steam lobby invitation; the sender name is sanitized on construction, and an invite with a
    /// blank lobby id is invalid and is ignored by the service.
    /// </summary>
    public readonly struct PlatformInvite
    {
        public readonly string LobbyId;
        public readonly string SenderName;

        public bool IsValid => !string.IsNullOrWhiteSpace(LobbyId);

        public PlatformInvite(string lobbyId, string senderName)
        {
            LobbyId = lobbyId;
            SenderName = DisplayNameText.Sanitize(senderName);
        }
    }

    /// <summary>Reads the string key/value lobby data published on Steam and
    /// rejects anything malformed before it reaches the lobby flow.</summary>
    public static class SteamLobbyMetadataCodec
    {
        public const string SchemaVersion = "1";
        public const string SchemaKey = "ascent_schema";
        public const string GameVersionKey = "ascent_game_version";
        public const string ProtocolKey = "ascent_protocol";
        public const string DifficultyKey = "ascent_difficulty";
        public const string MemberCountKey = "ascent_members";
        public const string StateKey = "ascent_state";
        public const string ConnectAddressKey = "ascent_connect";
        /// <summary>
        /// Number of entries TrySerialize writes (the schema key plus six data keys), also used as
        /// the dictionary's initial capacity.
        /// </summary>
        public const int FieldCount = 7;
        private const int MaximumGameVersionLength = 32;
        private const int MaximumConnectAddressLength = 256;

        /// <summary>
        /// Checks in a fixed order and returns the first failing stage as the error code:
        /// arguments, schema version, presence of the six data fields, text safety, digit-only
        /// numbers, then metadata validity and member count. On any failure lobby stays default; on
        /// success error is empty.
        /// </summary>
        public static bool TryDeserialize(string lobbyId, string ownerId, int maximumMembers,
            IReadOnlyDictionary<string, string> fields, out PlatformLobby lobby, out string error)
        {
            lobby = default(PlatformLobby);
            // The 1..3 bound mirrors the config's MaximumLobbyMembers range, so a caller passing 4
            // is rejected before any field is read.
            if (string.IsNullOrWhiteSpace(lobbyId) || maximumMembers < 1 || maximumMembers > 3 || fields == null)
            {
                error = "STEAM_LOBBY_DATA_INVALID";
                return false;
            }
            // The schema is checked on its own first, so data written under a different schema
            // reports a mismatch instead of a missing field.
            if (!TryRead(fields, SchemaKey, out string schema) ||
                !string.Equals(schema, SchemaVersion, StringComparison.Ordinal))
            {
                error = "STEAM_LOBBY_SCHEMA_MISMATCH";
                return false;
            }
            if (!TryRead(fields, GameVersionKey, out string gameVersion) ||
                !TryRead(fields, ProtocolKey, out string protocolText) ||
                !TryRead(fields, DifficultyKey, out string difficultyText) ||
                !TryRead(fields, MemberCountKey, out string memberText) ||
                !TryRead(fields, StateKey, out string stateText) ||
                !TryRead(fields, ConnectAddressKey, out string connectAddress))
            {
                error = "STEAM_LOBBY_DATA_MISSING";
                return false;
            }
            if (!IsSafeText(gameVersion, MaximumGameVersionLength) ||
                !IsSafeText(connectAddress, MaximumConnectAddressLength))
            {
                error = "STEAM_LOBBY_TEXT_INVALID";
                return false;
            }
            // NumberStyles.None accepts digits only: "-1", " 2" and "1,000" all fail here, so
            // negative difficulty or state values never reach the casts below.
            if (!ushort.TryParse(protocolText, NumberStyles.None, CultureInfo.InvariantCulture, out ushort protocol) ||
                !int.TryParse(difficultyText, NumberStyles.None, CultureInfo.InvariantCulture, out int difficulty) ||
                !int.TryParse(memberText, NumberStyles.None, CultureInfo.InvariantCulture, out int members) ||
                !int.TryParse(stateText, NumberStyles.None, CultureInfo.InvariantCulture, out int state))
            {
                error = "STEAM_LOBBY_NUMBER_INVALID";
                return false;
            }
            // State is narrowed to byte because TrySerialize writes it as a byte value; difficulty
            // goes through as an int.
            PlatformLobbyMetadata metadata = new PlatformLobbyMetadata(gameVersion, protocol,
                (ExpeditionDifficultyId)difficulty, members, (PlatformLobbyState)(byte)state);
            // Example: members "3" with maximumMembers 2 parses fine but fails here with
            // STEAM_LOBBY_DATA_INVALID.
            if (!metadata.IsValid || members > maximumMembers)
            {
                error = "STEAM_LOBBY_DATA_INVALID";
                return false;
            }
            // A null owner becomes an empty string rather than a failure, so lobby data without a
            // known owner still deserializes.
            lobby = new PlatformLobby(lobbyId.Trim(), ownerId?.Trim() ?? string.Empty, connectAddress.Trim(),
                maximumMembers, metadata);
            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Writes the same seven keys TryDeserialize reads, formatting every number with the
        /// invariant culture so the reader's digit-only parsing sees plain digits on any machine.
        /// </summary>
        public static bool TrySerialize(PlatformLobby lobby, out Dictionary<string, string> fields, out string error)
        {
            fields = null;
            // Refuses a lobby whose own member count exceeds its MaxMembers, the same rule the
            // reader applies against maximumMembers.
            if (!lobby.IsValid || !lobby.Metadata.IsValid || lobby.Metadata.MemberCount > lobby.MaxMembers)
            {
                error = "STEAM_LOBBY_DATA_INVALID";
                return false;
            }
            // Checked before the dictionary is built, so on any failure fields stays null.
            if (!IsSafeText(lobby.Metadata.GameVersion, MaximumGameVersionLength) ||
                !IsSafeText(lobby.ConnectAddress, MaximumConnectAddressLength))
            {
                error = "STEAM_LOBBY_TEXT_INVALID";
                return false;
            }
            fields = new Dictionary<string, string>(FieldCount, StringComparer.Ordinal)
            {
                [SchemaKey] = SchemaVersion,
                [GameVersionKey] = lobby.Metadata.GameVersion,
                [ProtocolKey] = lobby.Metadata.ProtocolVersion.ToString(CultureInfo.InvariantCulture),
                [DifficultyKey] = ((int)lobby.Metadata.Difficulty).ToString(CultureInfo.InvariantCulture),
                [MemberCountKey] = lobby.Metadata.MemberCount.ToString(CultureInfo.InvariantCulture),
                [StateKey] = ((byte)lobby.Metadata.State).ToString(CultureInfo.InvariantCulture),
                [ConnectAddressKey] = lobby.ConnectAddress
            };
            error = string.Empty;
            return true;
        }

        /// <summary>
        /// A present but blank value counts as missing; on failure value is reset to empty rather
        /// than keeping what the dictionary returned.
        /// </summary>
        private static bool TryRead(IReadOnlyDictionary<string, string> fields, string key, out string value)
        {
            if (fields.TryGetValue(key, out value) && !string.IsNullOrWhiteSpace(value)) return true;
            value = string.Empty;
            return false;
        }

        /// <summary>
        /// Rejects blank text, text over maximumLength, text with leading or trailing whitespace
        /// and text containing any control character; for example "1.4 " fails because it differs
        /// from its trimmed form.
        /// </summary>
        private static bool IsSafeText(string value, int maximumLength)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length > maximumLength ||
                !string.Equals(value, value.Trim(), StringComparison.Ordinal)) return false;
            for (int i = 0; i < value.Length; i++)
            {
                if (char.IsControl(value[i])) return false;
            }
            return true;
        }
    }

    /// <summary>Holds the native Steam bridge, either installed directly or
    /// created from the type named in the platform config.</summary>
    public static class SteamPlatformBridgeRegistry
    {
        /// <summary>
        /// Shared across the process; Install replaces whatever bridge is current without checks.
        /// </summary>
        public static ISteamPlatformBridge Current { get; private set; }

        public static void Install(ISteamPlatformBridge bridge) => Current = bridge;

        /// <summary>
        /// Removes the bridge only if it is still the same instance, so an owner clearing its old
        /// bridge cannot remove one installed after it.
        /// </summary>
        public static void Clear(ISteamPlatformBridge bridge)
        {
            if (Current == bridge) Current = null;
        }

        public static bool TryInstallConfigured(SteamPlatformConfig config)
        {
            // Returns true at once if any bridge is present, even one placed by Install rather
            // than built from config.
            if (Current != null) return true;
            if (config == null || string.IsNullOrWhiteSpace(config.BridgeTypeName)) return false;
            // With throwOnError false an unknown or unloadable type name yields null instead of
            // throwing, so a bad name just makes the method return false.
            Type bridgeType = Type.GetType(config.BridgeTypeName, false);
            // Interfaces report IsAbstract as true, so naming the interface itself is refused here
            // as well.
            if (bridgeType == null || bridgeType.IsAbstract ||
                !typeof(ISteamPlatformBridge).IsAssignableFrom(bridgeType)) return false;
            try
            {
                // Activator.CreateInstance needs a public parameterless constructor; a constructor
                // that throws is logged as a warning and leaves Current null, so the method
                // returns false.
                Current = Activator.CreateInstance(bridgeType) as ISteamPlatformBridge;
            }
            catch (Exception exception)
            {
                Debug.LogWarning("Steam bridge creation failed: " + exception.Message);
            }
            return Current != null;
        }
    }

    /// <summary>
    /// Steam implementation of the platform service. Lobby operations run one
    /// at a time; a generation counter discards callbacks of operations that
    /// were cancelled or superseded.
    /// </summary>
    public sealed class SteamPlatformService : IPlatformService, IAsyncPlatformLobbyService,
        IAsyncPlatformLobbyPreflightService, IAsyncPlatformLobbySearchService, IPlatformInviteService,
        IAsyncPlatformHostMigrationService, IPlatformInputGlyphService, IPlatformCloudChangeService,
        IPlatformAchievementBatchService, IPlatformLobbyMetadataService
    {
        /// <summary>
        /// Both are set once in the constructor and may be null; Initialize refuses to run without
        /// them.
        /// </summary>
        private readonly SteamPlatformConfig config;
        private readonly ISteamPlatformBridge bridge;
        /// <summary>
        /// Bumped when each lobby operation starts and by LeaveLobby and
        /// CancelHostMigrationPreparation; every callback compares its captured value with this and
        /// returns silently if the counter has moved on.
        /// </summary>
        private int lobbyOperationGeneration;
        /// <summary>
        /// Lobby held before the first successful PrepareHostMigrationAsync; restored by
        /// CancelHostMigrationPreparation and cleared once a lobby operation succeeds or the lobby
        /// is left.
        /// </summary>
        private PlatformLobby preMigrationLobby;

        public string ProviderName => "STEAM";
        public string LocalUserId => IsInitialized ? bridge.LocalUserId : string.Empty;
        /// <summary>
        /// Before initialization a fixed placeholder is returned; afterwards the bridge's name is
        /// sanitized on every read.
        /// </summary>
        public string LocalDisplayName => IsInitialized ? DisplayNameText.Sanitize(bridge.LocalDisplayName) : "STEAM USER";
        public bool IsInitialized { get; private set; }
        public PlatformCapability Capabilities => IsInitialized ? bridge.Capabilities : default(PlatformCapability);
        public PlatformLobby CurrentLobby { get; private set; }
        public bool IsLobbyOperationPending { get; private set; }
        public PlatformInvite PendingInvite { get; private set; }

        public event Action<string> CloudFileChanged;

        public SteamPlatformService(SteamPlatformConfig targetConfig, ISteamPlatformBridge targetBridge)
        {
            config = targetConfig;
            bridge = targetBridge;
        }

        /// <summary>
        /// Safe to call repeatedly: it returns without logging when config, AppId, bridge or bridge
        /// availability is missing, and logs only a failed bridge.Initialize. Events are hooked
        /// only after a successful start, and the IsInitialized guard keeps them from being hooked
        /// twice.
        /// </summary>
        public void Initialize()
        {
            if (IsInitialized || config == null || !config.IsConfigured || bridge == null || !bridge.IsAvailable) return;
            if (!bridge.Initialize(config.AppId, out string error))
            {
                Debug.LogWarning("Steam initialization failed: " + error);
                return;
            }
            bridge.LobbyInviteReceived += OnLobbyInviteReceived;
            // Cloud change events are optional; with a bridge lacking ISteamCloudChangeBridge,
            // CloudFileChanged is never raised.
            if (bridge is ISteamCloudChangeBridge cloudBridge) cloudBridge.CloudFileChanged += OnCloudFileChanged;
            IsInitialized = true;
            Debug.Log(string.Format("Platform service initialized: STEAM / {0} / app {1}", LocalDisplayName, config.AppId));
        }

        public bool UnlockAchievement(string achievementId) => IsInitialized && bridge.UnlockAchievement(achievementId);

        /// <summary>
        /// Unlocks go through UnlockAchievement; this call succeeds only on bridges that also
        /// implement ISteamAchievementStoreBridge.
        /// </summary>
        public bool StoreAchievementChanges() =>
            IsInitialized && bridge is ISteamAchievementStoreBridge store && store.StoreAchievementChanges();

        /// <summary>
        /// Succeeds only when the bridge supports glyphs, finds one and returns a non-blank path;
        /// on false, absoluteImagePath may still hold whatever the bridge wrote.
        /// </summary>
        public bool TryGetDigitalActionGlyph(string actionId, out string absoluteImagePath)
        {
            absoluteImagePath = string.Empty;
            return IsInitialized && bridge is ISteamInputGlyphBridge glyphs &&
                glyphs.TryGetDigitalActionGlyph(actionId, out absoluteImagePath) &&
                !string.IsNullOrWhiteSpace(absoluteImagePath);
        }

        public bool TryCreateLobby(int maxMembers, string connectAddress, out PlatformLobby lobby)
        {
            lobby = default(PlatformLobby);
            return false;
        }

        public bool TryJoinLobby(string lobbyId, out PlatformLobby lobby)
        {
            lobby = default(PlatformLobby);
            return false;
        }

        /// <summary>
        /// The updated copy is serialized through the codec and sent by the bridge, and
        /// CurrentLobby is replaced only after both succeed, so a failure keeps the old metadata
        /// and returns the codec's or bridge's error code.
        /// </summary>
        public bool TryUpdateLobbyMetadata(PlatformLobbyMetadata metadata, out string error)
        {
            if (!IsInitialized || !CurrentLobby.IsValid)
            {
                error = "STEAM_LOBBY_NOT_OWNED";
                return false;
            }
            if (!metadata.IsValid)
            {
                error = "LOBBY_METADATA_INVALID";
                return false;
            }
            ISteamLobbyMetadataBridge metadataBridge = bridge as ISteamLobbyMetadataBridge;
            if (metadataBridge == null)
            {
                error = "STEAM_LOBBY_METADATA_UNAVAILABLE";
                return false;
            }
            PlatformLobby updated = CurrentLobby.WithMetadata(metadata);
            if (!SteamLobbyMetadataCodec.TrySerialize(updated, out Dictionary<string, string> fields, out error) ||
                !metadataBridge.TrySetLobbyMetadata(updated, fields, out error)) return false;
            CurrentLobby = updated;
            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Example: maxMembers 5 with MaximumLobbyMembers 3 asks the bridge for 3, and 0 becomes 1.
        /// config cannot be null here, because BeginLobbyOperation only succeeds after Initialize,
        /// which requires it.
        /// </summary>
        public void CreateLobbyAsync(int maxMembers, string connectAddress, Action<bool, PlatformLobby, string> completed)
        {
            if (!BeginLobbyOperation(completed)) return;
            // Incremented only after BeginLobbyOperation succeeds, so a refused request never
            // invalidates the operation already pending.
            int generation = ++lobbyOperationGeneration;
            bridge.CreateLobby(Mathf.Clamp(maxMembers, 1, config.MaximumLobbyMembers), connectAddress,
                (success, lobby, error) => CompleteLobbyOperation(generation, success, lobby, error, completed));
        }

        public void JoinLobbyAsync(string lobbyId, Action<bool, PlatformLobby, string> completed)
        {
            if (!BeginLobbyOperation(completed)) return;
            int generation = ++lobbyOperationGeneration;
            bridge.JoinLobby(lobbyId,
                (success, lobby, error) => CompleteLobbyOperation(generation, success, lobby, error, completed));
        }

        /// <summary>
        /// Fetches a lobby's details without joining it: the result goes to the callback, but
        /// CurrentLobby is left untouched.
        /// </summary>
        public void RequestLobbyDetailsAsync(string lobbyId, Action<bool, PlatformLobby, string> completed)
        {
            if (!BeginLobbyOperation(completed)) return;
            ISteamLobbyPreflightBridge preflight = bridge as ISteamLobbyPreflightBridge;
            if (preflight == null)
            {
                // BeginLobbyOperation has already claimed the pending flag, so it must be released
                // here or every later lobby call would be refused.
                IsLobbyOperationPending = false;
                completed?.Invoke(false, default(PlatformLobby), "STEAM_LOBBY_PREFLIGHT_UNAVAILABLE");
                return;
            }
            int generation = ++lobbyOperationGeneration;
            preflight.RequestLobbyDetails(lobbyId, (success, lobby, error) =>
            {
                if (generation != lobbyOperationGeneration) return;
                IsLobbyOperationPending = false;
                completed?.Invoke(success && lobby.IsValid, lobby, error);
            });
        }

        /// <summary>
        /// Error precedence is pending first, then not initialized, then no search support; a
        /// refused or failed search hands the callback an empty array rather than null.
        /// </summary>
        public void SearchLobbiesAsync(PlatformLobbySearchFilter filter, Action<bool, PlatformLobbyListing[], string> completed)
        {
            Initialize();
            if (!IsInitialized || IsLobbyOperationPending || !(bridge is ISteamLobbySearchBridge search))
            {
                completed?.Invoke(false, Array.Empty<PlatformLobbyListing>(),
                    IsLobbyOperationPending ? "STEAM_LOBBY_OPERATION_PENDING" :
                    !IsInitialized ? "STEAM_NOT_INITIALIZED" : "STEAM_LOBBY_SEARCH_UNAVAILABLE");
                return;
            }
            // Search claims the same pending slot as the other lobby operations, so no lobby call
            // can start until its results arrive or it is superseded.
            IsLobbyOperationPending = true;
            int generation = ++lobbyOperationGeneration;
            search.SearchLobbies(filter.FriendsOnly, (success, candidates, error) =>
            {
                if (generation != lobbyOperationGeneration) return;
                IsLobbyOperationPending = false;
                PlatformLobbyListing[] listings = success
                    ? PlatformLobbySearch.FilterAndSort(candidates, filter, 3)
                    : Array.Empty<PlatformLobbyListing>();
                completed?.Invoke(success, listings, error);
            });
        }

        /// <summary>
        /// On success the current lobby is swapped for a placeholder built from the ticket with
        /// default metadata, while the earlier lobby is kept in preMigrationLobby so a cancel can
        /// restore it.
        /// </summary>
        public void PrepareHostMigrationAsync(string successorUserId, string successorConnectAddress,
            Action<bool, PlatformHostMigrationTicket, string> completed)
        {
            Initialize();
            if (!IsInitialized || IsLobbyOperationPending || !CurrentLobby.IsValid)
            {
                completed?.Invoke(false, default(PlatformHostMigrationTicket),
                    IsLobbyOperationPending ? "STEAM_LOBBY_OPERATION_PENDING" : "STEAM_LOBBY_NOT_OWNED");
                return;
            }
            IsLobbyOperationPending = true;
            int generation = ++lobbyOperationGeneration;
            bridge.PrepareHostMigration(successorUserId, successorConnectAddress, (success, ticket, error) =>
            {
                if (generation != lobbyOperationGeneration) return;
                IsLobbyOperationPending = false;
                if (success && ticket.IsValid)
                {
                    // Only the first snapshot is kept, so preparing twice still restores the lobby
                    // from before the first preparation.
                    if (!preMigrationLobby.IsValid) preMigrationLobby = CurrentLobby;
                    CurrentLobby = new PlatformLobby(ticket.LobbyId, ticket.SuccessorUserId, ticket.ConnectAddress,
                        ticket.MaximumMembers, default(PlatformLobbyMetadata));
                }
                completed?.Invoke(success && ticket.IsValid, ticket, error);
            });
        }

        /// <summary>
        /// Finishes through CompleteLobbyOperation, whose success path installs the new lobby and
        /// drops the pre-migration snapshot.
        /// </summary>
        public void CompleteHostMigrationAsync(PlatformHostMigrationTicket ticket, Action<bool, PlatformLobby, string> completed)
        {
            Initialize();
            if (!IsInitialized || IsLobbyOperationPending || !ticket.IsValid)
            {
                completed?.Invoke(false, default(PlatformLobby),
                    IsLobbyOperationPending ? "STEAM_LOBBY_OPERATION_PENDING" : "STEAM_MIGRATION_TICKET_INVALID");
                return;
            }
            IsLobbyOperationPending = true;
            int generation = ++lobbyOperationGeneration;
            bridge.CompleteHostMigration(ticket,
                (success, lobby, error) => CompleteLobbyOperation(generation, success, lobby, error, completed));
        }

        /// <summary>
        /// Bumping the generation drops any in-flight preparation or completion callback, so a late
        /// success cannot overwrite the restored lobby.
        /// </summary>
        public void CancelHostMigrationPreparation()
        {
            if (!IsInitialized) return;
            lobbyOperationGeneration++;
            IsLobbyOperationPending = false;
            if (preMigrationLobby.IsValid) CurrentLobby = preMigrationLobby;
            preMigrationLobby = default(PlatformLobby);
            bridge.CancelHostMigrationPreparation();
        }

        /// <summary>
        /// Shared gate for create, join and details requests: it initializes lazily and claims the
        /// single pending slot, or else reports the refusal synchronously through the callback and
        /// returns false.
        /// </summary>
        private bool BeginLobbyOperation(Action<bool, PlatformLobby, string> completed)
        {
            Initialize();
            if (IsInitialized && !IsLobbyOperationPending)
            {
                IsLobbyOperationPending = true;
                return true;
            }
            completed?.Invoke(false, default(PlatformLobby),
                IsLobbyOperationPending ? "STEAM_LOBBY_OPERATION_PENDING" : "STEAM_NOT_INITIALIZED");
            return false;
        }

        /// <summary>
        /// Stale callbacks return without touching state or calling completed. A result that claims
        /// success with an invalid lobby is reported as a failure and does not replace
        /// CurrentLobby.
        /// </summary>
        private void CompleteLobbyOperation(int generation, bool success, PlatformLobby lobby, string error,
            Action<bool, PlatformLobby, string> completed)
        {
            if (generation != lobbyOperationGeneration) return;
            IsLobbyOperationPending = false;
            if (success && lobby.IsValid)
            {
                CurrentLobby = lobby;
                preMigrationLobby = default(PlatformLobby);
            }
            completed?.Invoke(success && lobby.IsValid, lobby, error);
        }

        /// <summary>
        /// Resets local lobby state even if Steam never initialized; bumping the generation turns
        /// any pending callback into a no-op, which is why the pending flag can be cleared
        /// directly.
        /// </summary>
        public void LeaveLobby()
        {
            lobbyOperationGeneration++;
            if (IsInitialized) bridge.LeaveLobby();
            CurrentLobby = default(PlatformLobby);
            preMigrationLobby = default(PlatformLobby);
            IsLobbyOperationPending = false;
        }

        public bool TryInvite(string userId, out string message)
        {
            if (IsInitialized) return bridge.TryInvite(userId, out message);
            message = "STEAM_NOT_INITIALIZED";
            return false;
        }

        public bool TryOpenInviteOverlay(out string message)
        {
            if (IsInitialized) return bridge.TryOpenInviteOverlay(out message);
            message = "STEAM_NOT_INITIALIZED";
            return false;
        }

        public void ClearPendingInvite() => PendingInvite = default(PlatformInvite);

        /// <summary>
        /// A later valid invite replaces an earlier pending one; an invalid invite is dropped and
        /// leaves the current one in place.
        /// </summary>
        private void OnLobbyInviteReceived(PlatformInvite invite)
        {
            if (invite.IsValid) PendingInvite = invite;
        }

        /// <summary>
        /// Blank file names are never forwarded to listeners.
        /// </summary>
        private void OnCloudFileChanged(string fileName)
        {
            if (!string.IsNullOrWhiteSpace(fileName)) CloudFileChanged?.Invoke(fileName);
        }

        public bool TryReadCloudFile(string fileName, out byte[] data)
        {
            // When Steam is not initialized, data is set to null and false is returned.
            if (IsInitialized) return bridge.TryReadCloudFile(fileName, out data);
            data = null;
            return false;
        }

        public bool TryWriteCloudFile(string fileName, byte[] data) => IsInitialized && bridge.TryWriteCloudFile(fileName, data);
    }
}
