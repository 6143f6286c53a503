/*
 * Watches the current platform's cloud-change events for ascent-save-v1.json and reloads the save
 * only at hero selection, after a run ends, or on completion. Otherwise it marks the change
 * pending and defers SaveGameRepository cloud writes, and Update applies the change once a
 * boundary is reached. A failed reload is retried every 2 s of unscaled time with writes kept
 * deferred. Bind moves the subscription whenever PlatformServices.Current changes.
 */
using System;
using UnityEngine;

namespace Bririno.Ascent
{
    /// <summary>
    /// Defers Dynamic Cloud Sync until an expedition reaches one of its persistent boundaries.
    /// No save is rewritten while transient combat state may be exposed.
    /// </summary>
    public sealed class CloudSaveSyncCoordinator : MonoBehaviour
    {
        private AscentGame game;
        private IPlatformService boundPlatform;
        private IPlatformCloudChangeService cloudChanges;
        /// <summary>
        /// Set while a cloud change waits to be applied; nextRetryAt throttles Update's retries.
        /// </summary>
        private bool pending;
        private float nextRetryAt;
        public string LastStatus { get; private set; } = "CLOUD SYNC IDLE";
        public bool HasPendingChange => pending;
        public int DeferredChanges { get; private set; }
        public int AppliedChanges { get; private set; }

        public void Initialize(AscentGame targetGame)
        {
            game = targetGame;
            Bind(PlatformServices.Current);
        }

        private void Update()
        {
            // Rebinds whenever the platform service instance changes, so events come only from the
            // current one.
            if (boundPlatform != PlatformServices.Current) Bind(PlatformServices.Current);
            if (pending && CanApply(game) && Time.unscaledTime >= nextRetryAt) ApplyPending();
        }

        private void Bind(IPlatformService platform)
        {
            // The old handler is removed first, so a rebind never leaves two subscriptions.
            if (cloudChanges != null) cloudChanges.CloudFileChanged -= HandleCloudFileChanged;
            boundPlatform = platform;
            // A platform without cloud change support yields null, and no events are received.
            cloudChanges = platform as IPlatformCloudChangeService;
            if (cloudChanges != null) cloudChanges.CloudFileChanged += HandleCloudFileChanged;
        }

        private void HandleCloudFileChanged(string fileName)
        {
            if (!string.Equals(fileName, "ascent-save-v1.json", StringComparison.OrdinalIgnoreCase)) return;
            pending = true;
            // Resetting the retry time lets Update apply the change on the first boundary frame.
            nextRetryAt = 0f;
            if (CanApply(game)) ApplyPending();
            else
            {
                SaveGameRepository.SetCloudWritesDeferred(true);
                DeferredChanges++;
                LastStatus = "CLOUD UPDATE DEFERRED UNTIL EXPEDITION BOUNDARY";
                Debug.Log("Steam Dynamic Cloud Sync update deferred while an expedition is active.");
            }
        }

        private void ApplyPending()
        {
            pending = false;
            // Deferral is lifted before the reload; on failure it is set again below.
            SaveGameRepository.SetCloudWritesDeferred(false);
            if (SaveGameRepository.ReloadFromPlatform(out var source))
            {
                PlatformAchievementProgress.SynchronizeEarned();
                AppliedChanges++;
                LastStatus = $"CLOUD UPDATE APPLIED · {source.ToUpperInvariant()} · {SaveGameRepository.CloudSyncState}";
            }
            else
            {
                // Example: a failed load at unscaled time 10 is retried at 12, if a boundary still
                // holds.
                pending = true;
                nextRetryAt = Time.unscaledTime + 2f;
                SaveGameRepository.SetCloudWritesDeferred(true);
                LastStatus = "CLOUD UPDATE LOAD RETRY PENDING";
            }
        }

        /// <summary>
        /// A missing game counts as a boundary, so changes apply immediately.
        /// </summary>
        public static bool CanApply(AscentGame targetGame)
            => targetGame == null || CanApply(targetGame.ChoosingHero, targetGame.IsRunOver, targetGame.IsRunComplete);

        public static bool CanApply(bool choosingHero, bool runOver, bool runComplete)
            => choosingHero || runOver || runComplete;
        private void OnDestroy()
        {
            if (cloudChanges != null) cloudChanges.CloudFileChanged -= HandleCloudFileChanged;
            // Lifts the deferral, so cloud writes are not left blocked after this component is
            // gone.
            SaveGameRepository.SetCloudWritesDeferred(false);
        }
    }
}
