/*
 * Shared enums for cosmetics, readable-sign colors, motion feedback, cloud save sync, platform
 * capabilities, lobbies, rematch, manual reports, input prompts and rebinding. Every member has an
 * explicit value, so its number stays fixed wherever the value is stored or sent as an integer.
 */
namespace Bririno.Ascent
{
    /// <summary>
    /// Stable IDs for each masking cosmetic entry.
    /// </summary>
    public enum IxdetraCosmeticId
    {
        Origin = 0,
        Radiant = 1,
        Eclipse = 2
    }

    /// <summary>
    /// Compact semantic states used to map readable signs between
    /// world feedback, HUD, and party UI.
    /// </summary>
    public enum SemanticColorPurpose
    {
        Safe = 0,
        Rescue = 1,
        Focus = 2,
        Rally = 3,
        Danger = 4
    }

    /// <summary>
    /// Optional motion feedback mode for combat/rescue emphasis.
    /// </summary>
    public enum MotionFeedbackLevel
    {
        Off = 0,
        Reduced = 1,
        Full = 2
    }

    public enum SaveCloudSyncState
    {
        Unavailable = 0,
        NoRemoteData = 1,
        InSync = 2,
        UploadFailed = 3,
        Deferred = 4,
        ConflictResolved = 5
    }

    /// <summary>
    /// Each member is a distinct bit, so values combine: Identity | Lobbies is 1 | 4 = 5, and None
    /// (0) means no capability at all.
    /// </summary>
    [System.Flags]
    public enum PlatformCapability
    {
        None = 0,
        Identity = 1 << 0,
        Achievements = 1 << 1,
        Lobbies = 1 << 2,
        Invites = 1 << 3,
        CloudStorage = 1 << 4
    }

    /// <summary>
    /// Byte-backed like the network enums, unlike the int-backed enums around it.
    /// </summary>
    public enum PlatformLobbyState : byte
    {
        Open = 0,
        InProgress = 1,
        Results = 2,
        Migrating = 3
    }

    public enum LobbyBrowserFilterMode : byte
    {
        CompatibleOpen = 0,
        Friends = 1,
        Ascendant = 2,
        AllCompatible = 3
    }

    public enum RematchParticipantState : byte
    {
        Left = 0,
        NotReady = 1,
        Ready = 2,
        Reconnect = 3,
        Missing = 4,
        LateReturn = 5
    }

    public enum ManualReportResult
    {
        None = 0,
        SaveFailed = 1,
        SavedFolderRequested = 2,
        SavedFolderRequestFailed = 3,
        Saved = 4
    }

    public enum InputPromptScheme
    {
        KeyboardMouse = 0,
        Xbox = 1,
        PlayStation = 2,
        SteamDeck = 3
    }

    /// <summary>
    /// The names match NetworkCombatAction but the numbers do not: Attack is 0 here and 1 there,
    /// because NetworkCombatAction reserves 0 for None, so converting between the two needs a
    /// mapping, not a cast.
    /// </summary>
    public enum RebindableAction
    {
        Attack = 0,
        Dash = 1,
        Skill = 2,
        Revive = 3
    }
}
