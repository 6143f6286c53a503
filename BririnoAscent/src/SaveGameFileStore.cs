/*
 * Keeps one save file on disk together with a .bak backup, a .tmp staging file and a Conflicts
 * folder, and can mirror it to platform cloud storage. Each save is a JSON envelope that holds the
 * JSON payload and its SHA-256 checksum, and every copy read back must pass TryDecode before it is
 * considered. TrySave writes locally first and moves the previous primary to the backup, then
 * uploads unless the upload is deferred or the cloud is unusable. TryLoadBest reads the local,
 * backup and cloud copies and keeps the newest valid one. It sets aside same-revision copies whose
 * bytes differ, then rewrites the local file and the cloud copy to match the winner.
 * LastCloudSyncState and LastConflictPath report the outcome of the most recent load or save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace Bririno.Ascent
{
    /// <summary>
    /// Durable local persistence with validation, backup recovery, atomic replacement, and optional cloud copy.
    /// </summary>
    public sealed class SaveGameFileStore
    {
        private readonly string directory;
        private readonly string fileName;

        public string PrimaryPath => Path.Combine(directory, fileName);
        public string BackupPath => PrimaryPath + ".bak";
        public string ConflictDirectory => Path.Combine(directory, "Conflicts");
        private string TemporaryPath => PrimaryPath + ".tmp";
        /// <summary>
        /// Set only when a divergent candidate is handled during TryLoadBest, and cleared at the
        /// start of each load and after each successful local save. When several candidates
        /// conflict, it holds the path computed for the last one handled.
        /// </summary>
        public string LastConflictPath { get; private set; } = string.Empty;
        public SaveCloudSyncState LastCloudSyncState { get; private set; } = SaveCloudSyncState.Unavailable;

        public SaveGameFileStore(string directoryPath, string saveFileName)
        {
            directory = directoryPath;
            fileName = saveFileName;
        }

        /// <summary>
        /// Returns false with null data only when no candidate decodes; otherwise best and source
        /// describe the winner, and source is "local", "backup" or "cloud". The cloud state is
        /// computed before the early return, so it is still meaningful when nothing loads.
        /// </summary>
        public bool TryLoadBest(IPlatformService platform, out AscentSaveData best, out string source)
        {
            best = null;
            source = string.Empty;
            LastConflictPath = string.Empty;
            List<Candidate> candidates = new List<Candidate>();

            ConsiderFile(PrimaryPath, "local", candidates);
            ConsiderFile(BackupPath, "backup", candidates);

            bool cloudAvailable = SupportsCloud(platform);
            bool loadedCloud = false;
            bool cloudReadFailed = false;
            if (cloudAvailable)
            {
                try
                {
                    loadedCloud = platform.TryReadCloudFile(fileName, out byte[] bytes);
                    if (loadedCloud)
                    {
                        ConsiderBytes(bytes, "cloud", candidates);
                    }
                }
                catch (Exception exception)
                {
                    // cloudReadFailed later blocks the upload step, so a cloud copy that could not
                    // be read is not overwritten.
                    cloudReadFailed = true;
                    Debug.LogWarning("Cloud save download failed: " + exception.Message);
                }
            }

            // A cloud read that throws leaves loadedCloud false, so it is reported as NoRemoteData
            // rather than Unavailable.
            LastCloudSyncState = cloudAvailable ? (loadedCloud ? SaveCloudSyncState.InSync : SaveCloudSyncState.NoRemoteData) : SaveCloudSyncState.Unavailable;

            if (candidates.Count == 0)
            {
                return false;
            }

            // Linear scan for the maximum under IsNewer. Example: local r5, backup r4 and cloud r5
            // with later ticks; local is selected first, backup loses, and cloud wins on
            // savedUtcTicks.
            Candidate selected = candidates[0];
            for (int index = 1; index < candidates.Count; index++)
            {
                if (IsNewer(candidates[index], selected))
                {
                    selected = candidates[index];
                }
            }

            best = selected.Data;
            source = selected.Source;
            foreach (Candidate candidate in candidates)
            {
                // Only candidates with the winner's revision but different file bytes count as
                // divergent. Older revisions are dropped without a warning, and byte-identical
                // copies, such as a backup equal to the primary, are skipped. The == test is
                // reference identity. The state becomes ConflictResolved even when
                // PreserveConflict only logs a failure.
                if (candidate == selected || candidate.Data.revision != selected.Data.revision || candidate.Fingerprint == selected.Fingerprint)
                {
                    continue;
                }

                PreserveConflict(candidate);
                LastCloudSyncState = SaveCloudSyncState.ConflictResolved;
            }

            // The directory may not exist yet when the winner came from the cloud, and
            // WriteAtomically needs it for the .tmp file.
            Directory.CreateDirectory(directory);
            if (source != "local")
            {
                try
                {
                    // preserveCurrentAsBackup is false here, so recovery never overwrites the
                    // existing .bak. When the backup itself wins, a rejected primary is replaced
                    // while the backup stays intact.
                    WriteAtomically(selected.Bytes, false);
                }
                catch (Exception exception)
                {
                    Debug.LogWarning("Save recovery could not promote the selected data locally: " + exception.Message);
                }
            }

            // A cloud winner is not uploaded again, and nothing is uploaded when the cloud copy
            // could not be read. Any other winner is pushed so the cloud matches the chosen copy.
            if (source != "cloud" && cloudAvailable && !cloudReadFailed)
            {
                try
                {
                    // After a successful upload, ConflictResolved is kept if it was already set,
                    // so InSync does not hide the conflict outcome.
                    if (!platform.TryWriteCloudFile(fileName, selected.Bytes))
                    {
                        LastCloudSyncState = SaveCloudSyncState.UploadFailed;
                    }
                    else if (LastCloudSyncState != SaveCloudSyncState.ConflictResolved)
                    {
                        LastCloudSyncState = SaveCloudSyncState.InSync;
                    }
                }
                catch (Exception exception)
                {
                    LastCloudSyncState = SaveCloudSyncState.UploadFailed;
                    Debug.LogWarning("Cloud save synchronization failed: " + exception.Message);
                }
            }
            return true;
        }

        /// <summary>
        /// Returns false only if encoding or the local write throws. A failed or skipped upload
        /// still returns true and is reported through LastCloudSyncState. With deferCloudWrite the
        /// platform is not contacted at all, and the state becomes Deferred.
        /// </summary>
        public bool TrySave(AscentSaveData value, IPlatformService platform, bool deferCloudWrite = false)
        {
            try
            {
                byte[] bytes = Encode(value);
                Directory.CreateDirectory(directory);
                // Passing true makes the old primary the .bak file. After a save that replaced an
                // existing primary, the backup therefore holds the save before it.
                WriteAtomically(bytes, true);
                LastConflictPath = string.Empty;
                if (deferCloudWrite)
                {
                    LastCloudSyncState = SaveCloudSyncState.Deferred;
                }
                else if (!SupportsCloud(platform))
                {
                    LastCloudSyncState = SaveCloudSyncState.Unavailable;
                }
                else
                {
                    try
                    {
                        LastCloudSyncState = platform.TryWriteCloudFile(fileName, bytes)
                            ? SaveCloudSyncState.InSync
                            : SaveCloudSyncState.UploadFailed;
                    }
                    catch (Exception exception)
                    {
                        LastCloudSyncState = SaveCloudSyncState.UploadFailed;
                        Debug.LogWarning("Cloud save upload failed: " + exception.Message);
                    }
                }
                return true;
            }
            catch (Exception exception)
            {
                Debug.LogError("Save write failed: " + exception.Message);
                return false;
            }
        }

        private static bool SupportsCloud(IPlatformService platform)
        {
            // Cloud use needs a non-null, initialized platform that advertises the CloudStorage
            // capability flag.
            return platform != null && platform.IsInitialized && (platform.Capabilities & PlatformCapability.CloudStorage) != 0;
        }

        private void ConsiderFile(string path, string candidateSource, ICollection<Candidate> candidates)
        {
            // A missing file is skipped without logging. A file that exists but cannot be read is
            // logged and skipped, so one unreadable copy never stops the others from being
            // considered.
            if (!File.Exists(path))
            {
                return;
            }
            try
            {
                ConsiderBytes(File.ReadAllBytes(path), candidateSource, candidates);
            }
            catch (Exception exception)
            {
                Debug.LogWarning("Save candidate '" + candidateSource + "' could not be read: " + exception.Message);
            }
        }

        private static void ConsiderBytes(byte[] bytes, string candidateSource, ICollection<Candidate> candidates)
        {
            if (!TryDecode(bytes, out AscentSaveData candidate))
            {
                Debug.LogWarning("Save candidate '" + candidateSource + "' failed checksum or schema validation.");
                return;
            }
            // Fingerprint hashes the raw file bytes, not the payload, so two copies with equal
            // data but different formatting count as different.
            candidates.Add(new Candidate { Data = candidate, Bytes = bytes, Source = candidateSource, Fingerprint = BytesChecksum(bytes) });
        }

        /// <summary>
        /// Orders by revision, then savedUtcTicks, then source priority, and each step must be
        /// strictly greater. Example: two r3 copies with equal ticks, one local and one cloud;
        /// SourcePriority gives 3 against 2, so local wins.
        /// </summary>
        private static bool IsNewer(Candidate candidate, Candidate current)
        {
            if (candidate.Data.revision != current.Data.revision)
            {
                return candidate.Data.revision > current.Data.revision;
            }
            if (candidate.Data.savedUtcTicks != current.Data.savedUtcTicks)
            {
                return candidate.Data.savedUtcTicks > current.Data.savedUtcTicks;
            }
            return SourcePriority(candidate.Source) > SourcePriority(current.Source);
        }

        /// <summary>
        /// local ranks 3, cloud ranks 2, and any other source (the backup) ranks 1.
        /// </summary>
        private static int SourcePriority(string source) => source == "local" ? 3 : source == "cloud" ? 2 : 1;

        private sealed class Candidate
        {
            public AscentSaveData Data;
            public byte[] Bytes;
            public string Source;
            public string Fingerprint;
        }

        private void PreserveConflict(Candidate candidate)
        {
            try
            {
                Directory.CreateDirectory(ConflictDirectory);
                // Slashes are replaced so the source text cannot add directory levels to the file
                // name.
                string safeSource = candidate.Source.Replace("/", "-").Replace("\\", "-");
                // The name joins the base file name, revision, ticks, source and the first 8 of
                // the fingerprint's 64 hex characters. For example, save.dat at revision 7 from
                // the cloud gives save-r7-, the ticks, -cloud- and 8 hex digits, then .json.
                // Identical bytes map to the same name, so repeated loads do not write duplicates.
                string conflictName = $"{Path.GetFileNameWithoutExtension(fileName)}-r{candidate.Data.revision}-{candidate.Data.savedUtcTicks}-{safeSource}-{candidate.Fingerprint.Substring(0,8)}.json";
                LastConflictPath = Path.Combine(ConflictDirectory, conflictName);
                if (!File.Exists(LastConflictPath))
                {
                    WriteDurable(LastConflictPath, candidate.Bytes);
                }
                Debug.LogWarning($"Divergent save revision {candidate.Data.revision} resolved in favor of a newer candidate; preserved {candidate.Source} at {LastConflictPath}.");
            }
            catch (Exception exception)
            {
                Debug.LogWarning("Divergent save could not be preserved: " + exception.Message);
            }
        }

        /// <summary>
        /// Writes and flushes the full new content to .tmp first, so the primary is only swapped
        /// once the bytes are on disk. With no primary yet, a plain move is enough. Otherwise
        /// File.Replace swaps .tmp in and keeps the old primary as .bak when asked, and the last
        /// argument tells it to ignore metadata merge errors.
        /// </summary>
        private void WriteAtomically(byte[] bytes, bool preserveCurrentAsBackup)
        {
            WriteDurable(TemporaryPath, bytes);
            if (!File.Exists(PrimaryPath))
            {
                File.Move(TemporaryPath, PrimaryPath);
                return;
            }
            try
            {
                File.Replace(TemporaryPath, PrimaryPath, preserveCurrentAsBackup ? BackupPath : null, true);
            }
            catch (NotSupportedException)
            {
                FallbackReplace(preserveCurrentAsBackup);
            }
            catch (IOException)
            {
                FallbackReplace(preserveCurrentAsBackup);
            }
        }

        /// <summary>
        /// Copies rather than moves the primary to .bak, so a failure before the delete leaves the
        /// primary in place. The primary is deleted first because File.Move does not overwrite an
        /// existing destination.
        /// </summary>
        private void FallbackReplace(bool preserveCurrentAsBackup)
        {
            if (preserveCurrentAsBackup)
            {
                File.Copy(PrimaryPath, BackupPath, true);
            }
            File.Delete(PrimaryPath);
            File.Move(TemporaryPath, PrimaryPath);
        }

        private static void WriteDurable(string path, byte[] bytes)
        {
            // FileMode.Create truncates any existing file, and FileShare.None blocks other opens
            // during the write. Flush(true) asks the OS to write through to disk before the caller
            // renames the file.
            using(FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
        }

        /// <summary>
        /// The checksum covers the compact payload string exactly as stored, so TryDecode can
        /// verify it without serializing again. The envelope is pretty-printed and written as UTF-8
        /// without a byte-order mark.
        /// </summary>
        private static byte[] Encode(AscentSaveData value)
        {
            string payload = JsonUtility.ToJson(value);
            SaveEnvelope envelope = new SaveEnvelope { payload = payload, checksum = Checksum(payload) };
            string json = JsonUtility.ToJson(envelope, true);
            return new UTF8Encoding(false).GetBytes(json);
        }

        /// <summary>
        /// Accepts the bytes only if the envelope is format 1 with a non-blank payload whose
        /// checksum matches exactly. The comparison is ordinal, so case matters. The payload must
        /// also be version 1 with a non-negative revision and non-null progression and records. Any
        /// exception, including malformed JSON, yields false with value null.
        /// </summary>
        private static bool TryDecode(byte[] bytes, out AscentSaveData value)
        {
            value = null;
            try
            {
                string json = Encoding.UTF8.GetString(bytes);
                SaveEnvelope envelope = JsonUtility.FromJson<SaveEnvelope>(json);
                if (envelope == null || envelope.formatVersion != 1 || string.IsNullOrWhiteSpace(envelope.payload))
                {
                    return false;
                }
                if (!string.Equals(envelope.checksum, Checksum(envelope.payload), StringComparison.Ordinal))
                {
                    return false;
                }
                value = JsonUtility.FromJson<AscentSaveData>(envelope.payload);
                return value != null && value.version == 1 && value.revision >= 0L && value.progression != null && value.records != null;
            }
            catch
            {
                value = null;
                return false;
            }
        }

        /// <summary>
        /// SHA-256 of the UTF-8 payload, as 64 uppercase hex characters with BitConverter's dashes
        /// removed.
        /// </summary>
        private static string Checksum(string payload)
        {
            using(SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(payload));
                return BitConverter.ToString(hash).Replace("-", string.Empty);
            }
        }

        /// <summary>
        /// Same hex form as Checksum but over raw bytes; the result serves as the fingerprint that
        /// tells copies apart.
        /// </summary>
        private static string BytesChecksum(byte[] bytes)
        {
            using(SHA256 sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", string.Empty);
            }
        }
    }
}
