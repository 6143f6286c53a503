/*
 * Stands in for a real platform service on a single device, keeping identity, achievements and one
 * shared lobby record in key/value preferences and cloud files in a folder under the persistent
 * path. Lobby state lives in those preferences, so two instances sharing one preference store act
 * like two clients on the same machine: one creates or hands off a lobby and the other reads it by
 * id. Every public entry point calls Initialize first, which fills in the user id, achievements
 * and cloud root. Migration and standby calls invoke their callbacks synchronously before
 * returning.
 */
using System;
using System.IO;
using UnityEngine;
namespace Bririno.Ascent
{
    // Persistent device identity/offline mock.
    public sealed class LocalPlatformService :
        IPlatformService,
        IAsyncPlatformHostMigrationService,
        IAsyncPlatformHostRecoveryStandbyService,
        IPlatformLobbyMetadataService
    {
        /// <summary>
        /// Every stored key starts with this prefix, so mock data stays apart from other preference
        /// keys.
        /// </summary>
        private const string Prefix = "Ascent.PlatformMock.";
        private const string UserIdKey = Prefix + "UserId";
        private const string AchievementsKey = Prefix + "Achievements";
        private const string LobbyIdKey = Prefix + "Lobby.Id";
        private const string LobbyOwnerKey = Prefix + "Lobby.Owner";
        private const string LobbyAddressKey = Prefix + "Lobby.Address";
        private const string LobbySizeKey = Prefix + "Lobby.Size";
        private const string LobbyGameVersionKey = Prefix + "Lobby.GameVersion";
        private const string LobbyProtocolKey = Prefix + "Lobby.Protocol";
        private const string LobbyDifficultyKey = Prefix + "Lobby.Difficulty";
        /// <summary>
        /// Metadata keys are written only by TryUpdateLobbyMetadata; a freshly created lobby has
        /// none, and joins then read the fallbacks in TryJoinLobby.
        /// </summary>
        private const string LobbyMembersKey = Prefix + "Lobby.Members";
        private const string LobbyStateKey = Prefix + "Lobby.State";
        /// <summary>
        /// Holds the token of the latest migration or standby ticket; LeaveLobby does not delete
        /// it.
        /// </summary>
        private const string LobbyTransferTokenKey = Prefix + "Lobby.TransferToken";
        /// <summary>
        /// Set by Initialize; until then it is null, which is why TryResolveCloudPath initializes
        /// before combining paths.
        /// </summary>
        private string cloudRoot;
        /// <summary>
        /// True only on the instance that created or completed a migration into the current lobby;
        /// metadata updates, migration, standby and deletion on leave all require it.
        /// </summary>
        private bool ownsCurrentLobby;
        /// <summary>
        /// Snapshot of the owned lobby taken when a migration is prepared, so
        /// CancelHostMigrationPreparation can restore ownership and the stored keys.
        /// </summary>
        private PlatformLobby migrationSourceLobby;
        private bool migrationPreparationPending;
        /// <summary>
        /// Lets the retry smoke flag swallow only the first migration callback of this instance;
        /// later calls run normally.
        /// </summary>
        private bool developmentHostTransferHangConsumed;
        /// <summary>
        /// Ordinal set, so ids differing only in case count as separate achievements.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<string> achievements =
            new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        private readonly LocalPreferences preferences;

        public LocalPlatformService()
        {
            preferences = new LocalPreferences();
        }

        /// <summary>
        /// Used by the validator so two instances share one in-memory store.
        /// </summary>
        private LocalPlatformService(LocalPreferences preferences)
        {
            this.preferences = preferences;
        }

        public bool DevelopmentPreferencesIsolated => preferences.Isolated;
        public int DevelopmentPreferenceBackingCalls => preferences.BackingCalls;

        /// <summary>
        /// Runs a fixed scenario against isolated in-memory preferences and reports each step to
        /// check as a pass flag plus a label. It relies on the synchronous callbacks: the ticket is
        /// assigned inside a callback and used on the following lines.
        /// </summary>
        public static void DevelopmentValidateManualPreferences(
            Action<bool, string> check)
        {
            var preferences = new LocalPreferences(forceIsolated: true);
            var first = new LocalPlatformService(preferences);
            var second = new LocalPlatformService(preferences);
            first.Initialize();
            second.Initialize();
            // The second Initialize finds the id the first one saved in the shared store, so both
            // ids match.
            check(first.LocalUserId == second.LocalUserId &&
                      !string.IsNullOrEmpty(first.LocalUserId),
                  "memory identity round-trip");

            check(first.UnlockAchievement(
                      "manual-preference-fixture"),
                  "memory achievement");

            check(first.TryCreateLobby(
                      3,
                      "127.0.0.1:7777",
                      out var createdLobby),
                  "memory lobby create");
            var metadata = new PlatformLobbyMetadata(
                Application.version,
                69,
                ExpeditionDifficultyId.Standard,
                1,
                PlatformLobbyState.Open);
            // second joins the lobby first created and must read back exactly the metadata first
            // just stored.
            check(first.TryUpdateLobbyMetadata(metadata, out _) &&
                      second.TryJoinLobby(createdLobby.Id, out var joinedLobby) &&
                      joinedLobby.Metadata.Equals(metadata),
                  "memory metadata join");
            PlatformHostMigrationTicket ticket = default;
            first.PrepareHostMigrationAsync(
                "manual-successor", "127.0.0.1:7788",
                (ok, value, _) =>
                { check(ok, "memory migration prepare"); ticket = value; });
            // Restores first as owner, which lets the standby preparation below succeed.
            first.CancelHostMigrationPreparation();
            check(first.CurrentLobby.OwnerId == first.LocalUserId,
                  "memory migration cancel");
            first.PrepareHostRecoveryStandbyAsync(
                "manual-successor", "127.0.0.1:7788",
                (ok, value, _) =>
                { check(ok, "memory standby prepare"); ticket = value; });
            // The ticket matches the stored token, so the token key is removed and reads back as
            // empty.
            first.CancelHostRecoveryStandby(ticket);
            check(preferences.GetString(LobbyTransferTokenKey, "") ==
                      string.Empty,
                  "memory standby cancel");
            // Completing with the standby ticket makes second the owner of the shared lobby
            // record.
            second.CompleteHostMigrationAsync(
                ticket,
                (ok, _, _) =>
                    check(ok, "memory migration complete"));
            // second owns the lobby and the stored id matches, so all lobby keys are deleted and
            // first can no longer join.
            second.LeaveLobby();
            check(!first.TryJoinLobby(createdLobby.Id, out _),
                  "memory owned lobby deletion");
            // Identity and achievement keys survive the lobby deletion.
            check(preferences.GetString(UserIdKey, "") ==
                      first.LocalUserId &&
                      preferences.GetString(AchievementsKey, "") ==
                      "manual-preference-fixture",
                  "memory identity achievement retained");
            // Isolated mode never reaches PlayerPrefs, so the backing counter must still be zero.
            check(first.DevelopmentPreferencesIsolated &&
                      second.DevelopmentPreferencesIsolated &&
                      preferences.BackingCalls == 0,
                  "actual PlayerPrefs untouched");
        }

        public string ProviderName => "LOCAL MOCK";
        public string LocalUserId { get; private set; }
        public string LocalDisplayName => "LOCAL IXDETRA";
        public bool IsInitialized { get; private set; }
        public PlatformCapability Capabilities =>
            PlatformCapability.Identity |
            PlatformCapability.Achievements |
            PlatformCapability.Lobbies |
            PlatformCapability.CloudStorage;
        public PlatformLobby CurrentLobby { get; private set; }

        /// <summary>
        /// Runs once per instance; later calls return at once. A missing or blank stored id is
        /// replaced by "local-" plus 32 hex digits and saved, so the same preference store yields
        /// the same id on later runs.
        /// </summary>
        public void Initialize()
        {
            if (IsInitialized)
            {
                return;
            }

            LocalUserId = preferences.GetString(UserIdKey, string.Empty);
            if (string.IsNullOrWhiteSpace(LocalUserId))
            {
                LocalUserId = "local-" + Guid.NewGuid().ToString("N");
                preferences.SetString(UserIdKey, LocalUserId);
                preferences.Save();
            }

            // Achievements are stored as one ';'-joined string; empty pieces, such as from an
            // unset key, are skipped.
            foreach (var value in preferences.GetString(AchievementsKey, string.Empty).Split(';'))
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    achievements.Add(value);
                }
            }

            cloudRoot = Path.Combine(DevelopmentStorageScope.PersistentPath, "PlatformMockCloud");
            IsInitialized = true;
            Debug.Log("Platform service initialized: " + ProviderName + " / " + LocalDisplayName);
        }

        /// <summary>
        /// Returns true both for a new unlock and for an id already held; only a new id rewrites
        /// and saves the stored list. Blank ids are rejected with false.
        /// </summary>
        public bool UnlockAchievement(string achievementId)
        {
            if (string.IsNullOrWhiteSpace(achievementId))
            {
                return false;
            }

            if (!achievements.Add(achievementId))
            {
                return true;
            }

            preferences.SetString(
                AchievementsKey,
                string.Join(";", achievements));
            preferences.Save();
            Debug.Log("Local achievement unlocked: " + achievementId);
            return true;
        }

        /// <summary>
        /// Always succeeds and replaces any earlier lobby record in the store. The id is "LOCAL-"
        /// plus six uppercase hex digits; the size is clamped to 1..4, so 6 becomes 4 and 0 becomes
        /// 1; a blank address falls back to the loopback default.
        /// </summary>
        public bool TryCreateLobby(int maxMembers, string connectAddress, out PlatformLobby lobby)
        {
            Initialize();
            string id = "LOCAL-" + Guid.NewGuid().ToString("N").Substring(0, 6).ToUpperInvariant();
            lobby = new PlatformLobby(
                id,
                LocalUserId,
                string.IsNullOrWhiteSpace(connectAddress) ? "127.0.0.1:7777" : connectAddress.Trim(),
                Mathf.Clamp(maxMembers, 1, 4));
            CurrentLobby = lobby;
            ownsCurrentLobby = true;
            preferences.SetString(LobbyIdKey, lobby.Id);
            preferences.SetString(LobbyOwnerKey, lobby.OwnerId);
            preferences.SetString(LobbyAddressKey, lobby.ConnectAddress);
            preferences.SetInt(LobbySizeKey, lobby.MaxMembers);
            preferences.Save();
            return true;
        }

        /// <summary>
        /// Succeeds only when the trimmed id matches the single stored lobby id, ignoring case, so
        /// "local-ab12cd" finds "LOCAL-AB12CD".
        /// </summary>
        public bool TryJoinLobby(string lobbyId, out PlatformLobby lobby)
        {
            Initialize();
            lobby = default;
            if (string.IsNullOrWhiteSpace(lobbyId) ||
                !string.Equals(
                    preferences.GetString(LobbyIdKey, string.Empty),
                    lobbyId.Trim(),
                    StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // Missing metadata keys fall back to empty version, protocol 0, difficulty 0, one
            // member and state 0; the protocol is clamped into the ushort range before the cast.
            var metadata = new PlatformLobbyMetadata(
                preferences.GetString(LobbyGameVersionKey, string.Empty),
                (ushort)Mathf.Clamp(preferences.GetInt(LobbyProtocolKey, 0),
                    0, ushort.MaxValue),
                (ExpeditionDifficultyId)preferences.GetInt(
                    LobbyDifficultyKey, 0),
                preferences.GetInt(
                    LobbyMembersKey, 1),
                (PlatformLobbyState)(byte)preferences.GetInt(
                    LobbyStateKey, 0));
            lobby = new PlatformLobby(
                preferences.GetString(LobbyIdKey, ""),
                preferences.GetString(LobbyOwnerKey, ""),
                preferences.GetString(LobbyAddressKey, "127.0.0.1:7777"),
                preferences.GetInt(
                    LobbySizeKey, 3),
                metadata);
            // The lobby becomes current and unowned even when IsValid turns out false.
            CurrentLobby = lobby;
            ownsCurrentLobby = false;
            return lobby.IsValid;
        }

        public bool TryUpdateLobbyMetadata(
            PlatformLobbyMetadata metadata,
            out string error)
        {
            Initialize();
            // Only the owning instance may write metadata; a joined instance gets
            // LOCAL_LOBBY_NOT_OWNED.
            if (!CurrentLobby.IsValid || !ownsCurrentLobby)
            {
                error = "LOCAL_LOBBY_NOT_OWNED";return false;
            }
            if (!metadata.IsValid)
            {
                error = "LOBBY_METADATA_INVALID";return false;
            }
            CurrentLobby = CurrentLobby.WithMetadata(metadata);
            preferences.SetString(LobbyGameVersionKey, metadata.GameVersion);
            preferences.SetInt(LobbyProtocolKey, metadata.ProtocolVersion);
            preferences.SetInt(
                LobbyDifficultyKey, (int)metadata.Difficulty);
            preferences.SetInt(LobbyMembersKey, metadata.MemberCount);
            preferences.SetInt(LobbyStateKey, (byte)metadata.State);
            preferences.Save();
            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Deletes the stored record only when this instance owns the current lobby and the store
        /// still holds that lobby's id, so a lobby already handed to or recreated by another
        /// instance is left alone. Local state is cleared in every case.
        /// </summary>
        public void LeaveLobby()
        {
            if (ownsCurrentLobby &&
                CurrentLobby.IsValid &&
                string.Equals(
                    preferences.GetString(LobbyIdKey, string.Empty),
                    CurrentLobby.Id,
                    StringComparison.OrdinalIgnoreCase))
            {
                preferences.DeleteKey(LobbyIdKey);
                preferences.DeleteKey(LobbyOwnerKey);
                preferences.DeleteKey(LobbyAddressKey);
                preferences.DeleteKey(LobbySizeKey);
                preferences.DeleteKey(LobbyGameVersionKey);
                preferences.DeleteKey(LobbyProtocolKey);
                preferences.DeleteKey(LobbyDifficultyKey);
                preferences.DeleteKey(LobbyMembersKey);
                preferences.DeleteKey(LobbyStateKey);
                preferences.Save();
            }
            CurrentLobby = default;
            ownsCurrentLobby = false;
        }

        public void PrepareHostMigrationAsync(
            string successorUserId,
            string successorConnectAddress,
            Action<bool, PlatformHostMigrationTicket, string> completed)
        {
            Initialize();
            // With the smoke flag on the command line, the first call returns without invoking
            // completed, so the caller's retry path is exercised.
            if (Array.IndexOf(Environment.GetCommandLineArgs(),
                    "-ascentHostTransferRetrySmoke") >= 0 &&
                !developmentHostTransferHangConsumed)
            {
                developmentHostTransferHangConsumed = true;
                Debug.LogWarning("[HostTransferRetrySmoke] suppressing the first platform handoff callback.");
                return;
            }
            // A blank successor id fails with the same not-owned error as an unowned lobby.
            if (!CurrentLobby.IsValid ||
                !ownsCurrentLobby ||
                string.IsNullOrWhiteSpace(successorUserId))
            {
                completed?.Invoke(
                    false, default, "LOCAL_LOBBY_NOT_OWNED");
                return;
            }
            // A blank successor address keeps the current lobby's address.
            string address = string.IsNullOrWhiteSpace(successorConnectAddress)
                ? CurrentLobby.ConnectAddress
                : successorConnectAddress.Trim();
            string token = Guid.NewGuid().ToString("N");
            var ticket = new PlatformHostMigrationTicket(
                CurrentLobby.Id,
                successorUserId.Trim(),
                address,
                token,
                CurrentLobby.MaxMembers);
            // The snapshot is taken before CurrentLobby is replaced below, so cancelling can
            // restore the original owner and address.
            migrationSourceLobby = CurrentLobby;
            migrationPreparationPending = true;
            // The stored owner and address switch to the successor now, before completion, so
            // another instance that joins sees the heir.
            preferences.SetString(LobbyOwnerKey, ticket.SuccessorUserId);
            preferences.SetString(LobbyAddressKey, address);
            preferences.SetString(LobbyTransferTokenKey, token);
            preferences.Save();
            CurrentLobby = new PlatformLobby(
                ticket.LobbyId,
                ticket.SuccessorUserId,
                address,
                ticket.MaximumMembers);
            // LocalUserId remains the stable device/debug identity. OwnerId now
            // follows the selected heir.
            ownsCurrentLobby = false;
            completed?.Invoke(true, ticket, string.Empty);
        }

        /// <summary>
        /// Does nothing unless a preparation is pending. Otherwise it writes the snapshot's id,
        /// owner, address and size back, removes the transfer token and makes this instance owner
        /// again.
        /// </summary>
        public void CancelHostMigrationPreparation()
        {
            if (!migrationPreparationPending ||
                !migrationSourceLobby.IsValid)
            {
                return;
            }
            CurrentLobby = migrationSourceLobby;
            ownsCurrentLobby = true;
            preferences.SetString(LobbyIdKey, CurrentLobby.Id);
            preferences.SetString(LobbyOwnerKey, CurrentLobby.OwnerId);
            preferences.SetString(
                LobbyAddressKey,
                CurrentLobby.ConnectAddress);
            preferences.SetInt(LobbySizeKey, CurrentLobby.MaxMembers);
            preferences.DeleteKey(LobbyTransferTokenKey);
            preferences.Save();
            migrationSourceLobby = default;
            migrationPreparationPending = false;
        }

        /// <summary>
        /// Accepts any ticket whose lobby id, successor id and token are non-blank, and makes this
        /// instance the owner under the ticket's successor id. Members are clamped to 1..4 again,
        /// so a ticket carrying 7 yields 4.
        /// </summary>
        public void CompleteHostMigrationAsync(
            PlatformHostMigrationTicket ticket,
            Action<bool, PlatformLobby, string> completed)
        {
            Initialize();
            if (!ticket.IsValid)
            {
                completed?.Invoke(
                    false, default, "LOCAL_MIGRATION_TICKET_INVALID");
                return;
            }
            CurrentLobby = new PlatformLobby(
                ticket.LobbyId,
                ticket.SuccessorUserId,
                ticket.ConnectAddress,
                Mathf.Clamp(ticket.MaximumMembers, 1, 4));
            ownsCurrentLobby = true;
            migrationSourceLobby = default;
            migrationPreparationPending = false;
            preferences.SetString(LobbyIdKey, ticket.LobbyId);
            preferences.SetString(LobbyOwnerKey, ticket.SuccessorUserId);
            preferences.SetString(LobbyAddressKey, ticket.ConnectAddress);
            preferences.SetInt(LobbySizeKey, CurrentLobby.MaxMembers);
            preferences.DeleteKey(LobbyTransferTokenKey);
            preferences.Save();
            completed?.Invoke(true, CurrentLobby, string.Empty);
        }

        /// <summary>
        /// Unlike migration preparation, only the transfer token is stored; owner, address and
        /// ownership stay unchanged, so the caller remains host.
        /// </summary>
        public void PrepareHostRecoveryStandbyAsync(
            string successorUserId,
            string successorConnectAddress,
            Action<bool, PlatformHostMigrationTicket, string> completed)
        {
            Initialize();
            if (!CurrentLobby.IsValid ||
                !ownsCurrentLobby ||
                string.IsNullOrWhiteSpace(successorUserId))
            {
                completed?.Invoke(
                    false, default, "LOCAL_LOBBY_NOT_OWNED");
                return;
            }
            string address = string.IsNullOrWhiteSpace(successorConnectAddress)
                ? CurrentLobby.ConnectAddress
                : successorConnectAddress.Trim();
            var ticket = new PlatformHostMigrationTicket(
                CurrentLobby.Id,
                successorUserId.Trim(),
                address,
                Guid.NewGuid().ToString("N"),
                CurrentLobby.MaxMembers);
            preferences.SetString(
                LobbyTransferTokenKey, ticket.TransferToken);
            preferences.Save();
            completed?.Invoke(true, ticket, string.Empty);
        }

        /// <summary>
        /// Only an owner holding the ticket's lobby can cancel. The token is removed only if it
        /// equals the ticket's token, so an older ticket does not clear a newer standby's token.
        /// </summary>
        public void CancelHostRecoveryStandby(
            PlatformHostMigrationTicket ticket)
        {
            if (!ticket.IsValid ||
                !ownsCurrentLobby ||
                !string.Equals(
                    CurrentLobby.Id,
                    ticket.LobbyId,
                    StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            if (string.Equals(
                    preferences.GetString(
                        LobbyTransferTokenKey, string.Empty),
                    ticket.TransferToken,
                    StringComparison.Ordinal))
            {
                preferences.DeleteKey(LobbyTransferTokenKey);
            }
            preferences.Save();
        }

        public bool TryInvite(string userId, out string message)
        {
            message = "LOCAL MOCK에는 친구 오버레이가 없습니다. Steam 어댑터 연결 후 활성화됩니다.";
            return false;
        }

        /// <summary>
        /// Returns false with null data when the name is rejected, the file is missing or reading
        /// throws; read errors are logged as warnings.
        /// </summary>
        public bool TryReadCloudFile(string fileName, out byte[] data)
        {
            data = null;
            if (!TryResolveCloudPath(fileName, out var path) || !File.Exists(path))
            {
                return false;
            }

            try
            {
                data = File.ReadAllBytes(path);
                return true;
            }
            catch (Exception exception)
            {
                Debug.LogWarning("Local cloud read failed: " + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// The folder is created on each write, so the first write works before the folder exists.
        /// </summary>
        public bool TryWriteCloudFile(string fileName, byte[] data)
        {
            if (data == null || !TryResolveCloudPath(fileName, out var path))
            {
                return false;
            }

            try
            {
                Directory.CreateDirectory(cloudRoot);
                File.WriteAllBytes(path, data);
                return true;
            }
            catch (Exception exception)
            {
                Debug.LogWarning("Local cloud write failed: " + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Keeps files directly in cloudRoot: blank names, invalid file-name characters, ".." and
        /// either slash are rejected, so "save.dat" resolves but "../save.dat" and "a/b" do not.
        /// </summary>
        private bool TryResolveCloudPath(string fileName, out string path)
        {
            Initialize();
            path = null;
            if (string.IsNullOrWhiteSpace(fileName) ||
                fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                fileName.Contains("..") || fileName.Contains("/") || fileName.Contains("\\"))
            {
                return false;
            }

            path = Path.Combine(cloudRoot, fileName);
            return true;
        }

        /// <summary>
        /// Routes reads and writes either to PlayerPrefs or to in-process dictionaries, chosen once
        /// at construction. BackingCalls counts each PlayerPrefs access, which lets the validator
        /// prove isolation.
        /// </summary>
        private sealed class LocalPreferences
        {
            private readonly System.Collections.Generic.Dictionary<
                string,
                string> strings =
                new System.Collections.Generic.Dictionary<string, string>(
                    StringComparer.Ordinal);
            private readonly System.Collections.Generic.Dictionary<string, int>
                integers =
                new System.Collections.Generic.Dictionary<string, int>(
                    StringComparer.Ordinal);
            /// <summary>
            /// True when forced or when either development storage scope is active.
            /// </summary>
            public bool Isolated { get; }
            public int BackingCalls { get; private set; }
            public LocalPreferences(bool forceIsolated = false)
            {
                Isolated = forceIsolated ||
                    DevelopmentStorageScope.ManualPlayReview ||
                    DevelopmentStorageScope.MainVisualValidation;
            }
            private void ObserveBackingCall() { BackingCalls++; }
            public string GetString(string key, string fallback = "")
            {
                if (Isolated)
                {
                    return strings.TryGetValue(key, out string value)
                        ? value : fallback;
                }
                ObserveBackingCall();
                return PlayerPrefs.GetString(key, fallback);
            }
            public int GetInt(string key, int fallback = 0)
            {
                if (Isolated)
                {
                    return integers.TryGetValue(key, out int value)
                        ? value : fallback;
                }
                ObserveBackingCall();
                return PlayerPrefs.GetInt(key, fallback);
            }
            /// <summary>
            /// Removing the int entry first keeps one type per key, so a later GetInt for this key
            /// returns its fallback, as it does for a string stored under PlayerPrefs.
            /// </summary>
            public void SetString(string key, string value)
            {
                if (Isolated)
                {
                    integers.Remove(key);
                    strings[key] = value;
                    return;
                }
                ObserveBackingCall();
                PlayerPrefs.SetString(key, value);
            }
            public void SetInt(string key, int value)
            {
                if (Isolated)
                {
                    strings.Remove(key);
                    integers[key] = value;
                    return;
                }
                ObserveBackingCall();
                PlayerPrefs.SetInt(key, value);
            }
            public void DeleteKey(string key)
            {
                if (Isolated)
                {
                    strings.Remove(key);
                    integers.Remove(key);
                    return;
                }
                ObserveBackingCall();
                PlayerPrefs.DeleteKey(key);
            }
            /// <summary>
            /// No-op when isolated, so the dictionaries last only as long as this object.
            /// </summary>
            public void Save()
            {
                if (!Isolated)
                {
                    ObserveBackingCall();
                    PlayerPrefs.Save();
                }
            }
        }
    }

    /// <summary>
    /// Immutable per-candidate values for revive selection; ClaimedByOther defaults to false when
    /// omitted.
    /// </summary>
    public readonly struct ReviveSelectionSnapshot
    {
        public readonly Vector3 Position;
        public readonly string Label;
        public readonly float Progress;
        public readonly int CompanionId;
        public readonly ulong NetworkId;
        public readonly bool ClaimedByOther;
        public ReviveSelectionSnapshot(
            Vector3 position,
            string label,
            float progress,
            int companionId,
            ulong networkId,
            bool claimedByOther = false)
        {
            Position = position;
            Label = label;
            Progress = progress;
            CompanionId = companionId;
            NetworkId = networkId;
            ClaimedByOther = claimedByOther;
        }
    }
}
