/*
 * Keeps one in-memory save document and persists it through SaveGameFileStore, passing the
 * platform service for cloud-aware loading and saving. Initialize runs lazily from Data and Save.
 * In-memory validation never touches disk, and disk validation uses the store without a platform.
 * The normal path loads the store's best loadable document; if none loads, it migrates PlayerPrefs
 * progression into a new revision-1 document and deletes those keys once that first save succeeds.
 * Every loaded document passes through NormalizeRoot, and every Save bumps the revision and stamps
 * UTC ticks.
 */
using System;
using System.IO;
using UnityEngine;

namespace Bririno.Ascent {
[Serializable]
public sealed class RunRecordSaveData
{
    /// <summary>
    /// NormalizeRoot clamps these to zero or above; highestDifficulty is also capped to a valid
    /// difficulty index.
    /// </summary>
    public int bestShards, bestKills, clears, highestDifficulty, lastSeed;
    public float bestClearSeconds;
    public float bestLumiDamage, bestBramDefense;
    public int bestNoxControl;
}

[Serializable]
public sealed class AscentSaveData
{
    /// <summary>
    /// Overwritten with CurrentVersion by NormalizeRoot on every load and save.
    /// </summary>
    public int version = 1;
    /// <summary>
    /// Incremented on each Save; a negative loaded value is raised to 0.
    /// </summary>
    public long revision;
    public long savedUtcTicks;
    public MetaProgressionSave progression = new MetaProgressionSave();
    /// <summary>
    /// May be null; NormalizeRoot does not create one.
    /// </summary>
    public ExpeditionCheckpointData checkpoint;
    public RunRecordSaveData records = new RunRecordSaveData();
    public string[] earnedAchievementIds = Array.Empty<string>();
}

[Serializable]
internal sealed class SaveEnvelope
{
    public int formatVersion = 1;
    public string payload;
    public string checksum;
}

/// <summary>
/// Owns durable player progress. Newer local/cloud revision wins; stagnant files are
/// preserved as conflicts instead of being silently overwritten.
/// </summary>
public static class SaveGameRepository
{
    public const int CurrentVersion = 1;
    public const string CloudFileName = "ascent-save-v1.json";
    const string LegacyMetaKey = "Ascent.MetaProgression";
    const string LegacyCheckpointKey = "Ascent.ExpeditionCheckpoint.v1";
    const string LegacyCheckpointChecksumKey = "Ascent.ExpeditionCheckpointChecksum.v1";
    const string LegacyBestShardsKey = "Ascent.Record.BestShards";
    const string LegacyBestKillsKey = "Ascent.Record.BestKills";
    const string LegacyClearsKey = "Ascent.Record.Clears";
    const string LegacyBestClearSecondsKey = "Ascent.Record.BestClearSeconds";
    const string LegacyHighestDifficultyKey = "Ascent.Record.HighestDifficulty";
    const string LegacyLastSeedKey = "Ascent.Record.LastSeed";
    /// <summary>
    /// Created on first need by EnsureStore, which the path properties also call without loading
    /// any data.
    /// </summary>
    static SaveGameFileStore store;
    static AscentSaveData data;
    static bool initialized;
    /// <summary>
    /// Forwarded to each Save outside the validation modes; the migration save in Initialize always
    /// passes deferCloudWrite: false.
    /// </summary>
    static bool cloudWritesDeferred;
    /// <summary>
    /// Any read of Data can trigger the first load or the migration.
    /// </summary>
    public static AscentSaveData Data { get { Initialize(); return data; } }
    public static string LocalPath { get { EnsureStore(); return store.PrimaryPath; } }
    public static SaveCloudSyncState CloudSyncState { get { EnsureStore(); return store.LastCloudSyncState; } }
    public static string LastConflictPath { get { EnsureStore(); return store.LastConflictPath; } }
    public static bool CloudWritesDeferred => cloudWritesDeferred;
    /// <summary>
    /// Stays empty in in-memory mode and after a migration.
    /// </summary>
    public static string LoadedSource { get; private set; } = string.Empty;
    public static void Initialize()
    {
        if (initialized) return;
        // Set before loading, so an exception later in this method is not retried by the next
        // call.
        initialized = true;
        if (DevelopmentStorageScope.InMemoryValidation)
        {
            data = new AscentSaveData();
            return;
        }
        EnsureStore();
        if (DevelopmentStorageScope.CheckpointDiskValidation)
        {
            // A null platform keeps this load local; a failed load starts from an empty document.
            if (!store.TryLoadBest(null, out data, out string isolatedSource)) data = new AscentSaveData();
            LoadedSource = isolatedSource;
            NormalizeRoot();
            return;
        }
        PlatformServices.Initialize();
        if (store.TryLoadBest(PlatformServices.Current, out data, out string source))
        {
            LoadedSource = source;
            NormalizeRoot();
            Debug.Log($"Save data loaded from {source}: revision {data.revision}");
            return;
        }
        // Reached only when the store loads nothing: the PlayerPrefs values become a fresh
        // document.
        data = MigrateLegacy();
        NormalizeRoot();
        data.revision = 1;
        data.savedUtcTicks = DateTime.UtcNow.Ticks;
        // The PlayerPrefs keys are deleted only after this save succeeds, so a failed write leaves
        // them for the next launch to migrate again.
        if (store.TrySave(data, PlatformServices.Current, deferCloudWrite: false)) {
            DeleteLegacyProgressionKeys();
            Debug.Log("Save data initialized and legacy PlayerPrefs progression migrated.");
        }
    }
    /// <summary>
    /// Revision and timestamp advance even when the write fails. For example, a loaded revision 5
    /// is written as 6. In-memory mode returns true without writing.
    /// </summary>
    public static bool Save()
    {
        Initialize();
        NormalizeRoot();
        data.revision++;
        data.savedUtcTicks = DateTime.UtcNow.Ticks;
        if (DevelopmentStorageScope.InMemoryValidation) return true;
        // Disk validation passes a null platform, so it never reaches the cloud.
        return store.TrySave(data, DevelopmentStorageScope.CheckpointDiskValidation ? null : PlatformServices.Current, cloudWritesDeferred);
    }
    public static void SetCloudWritesDeferred(bool deferred) => cloudWritesDeferred = deferred;
    /// <summary>Replaces the live document from the platform's revision-safe store
    /// after Steam Cloud reports a changed file. Returns false when the isolated
    /// development store is active or when the platform had no valid revision.</summary>
    public static bool ReloadFromPlatform(out string source)
    {
        Initialize();
        if (DevelopmentStorageScope.InMemoryValidation) { source = "isolated-in-memory-regression"; return false; }
        if (DevelopmentStorageScope.CheckpointDiskValidation) { source = "isolated-disk-regression"; return false; }
        if (!store.TryLoadBest(PlatformServices.Current, out AscentSaveData loaded, out source)) return false;
        data = loaded; NormalizeRoot(); LoadedSource = source;
        // The dependent caches are told to drop data built from the replaced document.
        MetaProgression.InvalidateCache(); ExpeditionCheckpoint.InvalidateCache();
        Debug.Log($"Save data reloaded after platform cloud change from {source}: revision {data.revision}");
        return true;
    }
    /// <summary>
    /// Replaces the checkpoint and saves at once; passing null clears it.
    /// </summary>
    public static void SetCheckpoint(ExpeditionCheckpointData checkpoint) { Data.checkpoint = checkpoint; Save(); }
    static void EnsureStore() { if (store == null) store = new SaveGameFileStore(Path.Combine(DevelopmentStorageScope.PersistentPath, "Saves"), CloudFileName); }
    static void NormalizeRoot()
    {
        if (data == null) data = new AscentSaveData();
        data.version = CurrentVersion;
        data.revision = Math.Max(0, data.revision);
        if (data.progression == null) data.progression = new MetaProgressionSave();
        if (data.records == null) data.records = new RunRecordSaveData();
        // The achievement list is rebuilt through the catalog on every load and save.
        data.earnedAchievementIds = PlatformAchievementCatalog.Normalize(data.earnedAchievementIds);
        data.records.bestShards = Mathf.Max(0, data.records.bestShards);
        data.records.bestKills = Mathf.Max(0, data.records.bestKills);
        data.records.clears = Mathf.Max(0, data.records.clears);
        data.records.bestClearSeconds = Mathf.Max(0, data.records.bestClearSeconds);
        // With N difficulties the value is clamped to 0..N-1; for example, with 3 entries a stored
        // 7 becomes 2.
        data.records.highestDifficulty = Mathf.Clamp(data.records.highestDifficulty, 0, ExpeditionDifficultyCatalog.All.Length - 1);
        data.records.lastSeed = Mathf.Max(0, data.records.lastSeed);
        data.records.bestLumiDamage = Mathf.Max(0, data.records.bestLumiDamage);
        data.records.bestBramDefense = Mathf.Max(0, data.records.bestBramDefense);
        data.records.bestNoxControl = Mathf.Max(0, data.records.bestNoxControl);
    }
    static AscentSaveData MigrateLegacy()
    {
        var migrated = new AscentSaveData();
        string metaJson = PlayerPrefs.GetString(LegacyMetaKey, string.Empty);
        if (!string.IsNullOrWhiteSpace(metaJson))
        {
            // A null parse result keeps the default progression; a parse exception is logged and
            // the default is kept.
            try { migrated.progression = JsonUtility.FromJson<MetaProgressionSave>(metaJson) ?? migrated.progression; }
            catch (Exception e) { Debug.LogWarning("Legacy progression migration failed: " + e.Message); }
        }
        migrated.records.bestShards = Mathf.Max(0, PlayerPrefs.GetInt(LegacyBestShardsKey, 0));
        migrated.records.bestKills = Mathf.Max(0, PlayerPrefs.GetInt(LegacyBestKillsKey, 0));
        migrated.records.clears = Mathf.Max(0, PlayerPrefs.GetInt(LegacyClearsKey, 0));
        migrated.records.bestClearSeconds = Mathf.Max(0, PlayerPrefs.GetFloat(LegacyBestClearSecondsKey, 0));
        migrated.records.highestDifficulty = Mathf.Clamp(PlayerPrefs.GetInt(LegacyHighestDifficultyKey, 0), 0, ExpeditionDifficultyCatalog.All.Length - 1);
        migrated.records.lastSeed = Mathf.Max(0, PlayerPrefs.GetInt(LegacyLastSeedKey, 0));
        string checkpointJson = PlayerPrefs.GetString(LegacyCheckpointKey, string.Empty);
        // The stored checkpoint is migrated only when its saved checksum matches the recomputed
        // one; otherwise it is dropped without a message.
        if (!string.IsNullOrWhiteSpace(checkpointJson) && PlayerPrefs.GetString(LegacyCheckpointChecksumKey, string.Empty) == LegacyChecksum(checkpointJson))
        {
            try { migrated.checkpoint = JsonUtility.FromJson<ExpeditionCheckpointData>(checkpointJson); }
            catch (Exception e) { Debug.LogWarning("Legacy checkpoint migration failed: " + e.Message); }
        }
        return migrated;
    }
    static void DeleteLegacyProgressionKeys()
    {
        PlayerPrefs.DeleteKey(LegacyMetaKey);
        PlayerPrefs.DeleteKey(LegacyCheckpointKey);
        PlayerPrefs.DeleteKey(LegacyCheckpointChecksumKey);
        PlayerPrefs.DeleteKey(LegacyBestShardsKey);
        PlayerPrefs.DeleteKey(LegacyBestKillsKey);
        PlayerPrefs.DeleteKey(LegacyClearsKey);
        PlayerPrefs.DeleteKey(LegacyBestClearSecondsKey);
        PlayerPrefs.DeleteKey(LegacyHighestDifficultyKey);
        PlayerPrefs.DeleteKey(LegacyLastSeedKey);
        // Writes the deletions to PlayerPrefs storage.
        PlayerPrefs.Save();
    }
    static string LegacyChecksum(string value)
    {
        // 32-bit FNV-1a over each UTF-16 code unit with wrapping multiplication, formatted as
        // eight uppercase hex digits to match the stored checksum string.
        unchecked { uint hash = 2166136261; foreach (char c in value) { hash ^= c; hash *= 16777619; } return hash.ToString("X8"); }
    }
}
}
