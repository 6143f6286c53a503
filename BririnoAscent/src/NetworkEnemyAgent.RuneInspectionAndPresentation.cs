using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using Unity.Netcode;
using UnityEngine;

namespace Bririno.Ascent
{
    public sealed partial class NetworkEnemyAgent : NetworkBehaviour
    {
        public bool DevelopmentInspectRemoteRuneLifecycle(int volleySequence, out int spawns, out int presented, out int lateSkipped, out int resolved, out int hits, out int dodges, out int expirations, out int spawnSlotMask, out int resolutionSlotMask, out bool sequencesMatched, out int resolutionsBeforeSpawn, out int duplicateSpawnsSuppressed, out int duplicateResolutionsSuppressed, out int duplicatesInjected)
        {
            spawns = presented = lateSkipped = resolved = hits = dodges = expirations = 0;
            spawnSlotMask = resolutionSlotMask = 0;
            sequencesMatched = false;
            resolutionsBeforeSpawn = duplicateSpawnsSuppressed = duplicateResolutionsSuppressed = duplicatesInjected = 0;
            if (volleySequence != DevelopmentIndependentRuneVolleySequence) return false;
            spawns = developmentIndependentRuneSpawns.Count;
            presented = developmentIndependentRunePresented;
            lateSkipped = developmentIndependentRuneLateSkipped;
            resolved = developmentIndependentRuneResolutions.Count;
            hits = developmentIndependentRuneHits;
            dodges = developmentIndependentRuneDodges;
            expirations = developmentIndependentRuneExpirations;
            spawnSlotMask = developmentIndependentRuneSpawnSlotMask;
            resolutionSlotMask = developmentIndependentRuneResolutionSlotMask;
            sequencesMatched = developmentIndependentRuneSpawns.SetEquals(developmentIndependentRuneResolvedSpawns);
            resolutionsBeforeSpawn = developmentIndependentRuneResolutionsBeforeSpawn;
            duplicateSpawnsSuppressed = developmentIndependentRuneDuplicateSpawnsSuppressed;
            duplicateResolutionsSuppressed = developmentIndependentRuneDuplicateResolutionsSuppressed;
            duplicatesInjected = developmentIndependentRuneDuplicatesInjected;
            const int expectedMask = 15;
            return spawns == 4 && presented + lateSkipped == spawns && resolved == 4 && hits == 1 && dodges == 1 && expirations == 2 && spawnSlotMask == expectedMask && resolutionSlotMask == expectedMask && sequencesMatched;
        }

        public bool DevelopmentInspectBramRuneInterception(int volleySequence, out int intendedHits, out int interceptedHits, out int interceptedDodges, out int pressureExpirations)
        {
            DevelopmentInspectRuneVolleyAssignments(volleySequence, out intendedHits, out interceptedHits, out interceptedDodges, out pressureExpirations);
            return intendedHits == 1 && interceptedHits == 1 && interceptedDodges == 0 && pressureExpirations == 2;
        }

        public bool DevelopmentInspectRuneVolleyTargetDodge(int volleySequence, out int intendedHits, out int intendedDodges, out int pressureExpirations)
        {
            intendedHits = intendedDodges = pressureExpirations = 0;
            if (!IsServer || volleySequence <= 0) return false;
            NetworkRuneProjectileBatchState batch = runeProjectiles.Value;
            for (int slot = 0; slot < 4; ++slot)
            {
                NetworkRuneProjectileState projectile = batch.Get(slot);
                if (projectile.VolleySequence != volleySequence || projectile.Active || projectile.ResolutionSpawnSequence != projectile.SpawnSequence) continue;
                bool targeted = projectile.TargetClientId != ulong.MaxValue && projectile.TargetRole < HeroRoleCatalog.All.Count;
                bool intended = targeted && projectile.ResolutionClientId == projectile.TargetClientId;
                if (!targeted && !projectile.Hit && !projectile.Dodged) pressureExpirations++;
                else if (intended && projectile.Hit) intendedHits++;
                else if (intended && projectile.Dodged) intendedDodges++;
            }
            return intendedHits == 1 && intendedDodges == 1 && pressureExpirations == 2;
        }

        public bool DevelopmentInspectFallbackRuneVolley(int volleySequence, out int active, out int resolved, out int targetedHits, out int targetedDodges, out int pressureExpirations, out int targetedSlots, out int pressureSlots, out bool uniqueTargets, out int slotMask)
        {
            active = resolved = targetedHits = targetedDodges = pressureExpirations = targetedSlots = pressureSlots = slotMask = 0;
            uniqueTargets = true;
            if (!IsServer || volleySequence <= 0) return false;
            HashSet<ulong> targetedClients = new();
            NetworkRuneProjectileBatchState batch = runeProjectiles.Value;
            for (int slot = 0; slot < 4; ++slot)
            {
                NetworkRuneProjectileState projectile = batch.Get(slot);
                if (projectile.VolleySequence != volleySequence) continue;
                if (projectile.VolleySlot < 4) slotMask |= 1 << projectile.VolleySlot;
                bool targeted = projectile.TargetClientId != ulong.MaxValue && projectile.TargetRole < HeroRoleCatalog.All.Count;
                if (targeted) { ++targetedSlots; uniqueTargets &= targetedClients.Add(projectile.TargetClientId); }
                else ++pressureSlots;
                if (projectile.Active) { ++active; continue; }
                if (projectile.ResolutionSpawnSequence != projectile.SpawnSequence || projectile.ResolutionSequence <= 0) continue;
                ++resolved;
                if (targeted && projectile.Hit && projectile.ResolutionClientId == projectile.TargetClientId) ++targetedHits;
                else if (targeted && projectile.Dodged && projectile.ResolutionClientId == projectile.TargetClientId) ++targetedDodges;
                else if (!targeted && !projectile.Hit && !projectile.Dodged) ++pressureExpirations;
            }
            return targetedSlots == 1 && pressureSlots == 3 && uniqueTargets && slotMask == 15;
        }

        /// <summary>
        /// Feeds one late presentation age to each boss-rune presentation path: surface, boss cue,
        /// boss VFX, character reaction, local result, camera impulse and framing, result VFX,
        /// result audio and haptic. It then checks that every path returned false, left its played
        /// counters unchanged and raised its late-skip counter by exactly one. Ages below 0.5 s are
        /// not probed and return false.
        /// </summary>
        public bool DevelopmentProbeLateBossRunePresentation(float presentationAge, out bool surfaceRejected, out bool audioRejected, out bool vfxRejected, out bool budgetStable, out bool materialStable)
        {
            // All outputs start false, so an early return reports nothing as rejected or stable.
            surfaceRejected = audioRejected = vfxRejected = budgetStable = materialStable = false;
            if (visual == null || presentationAge < 0.5f) return false;
            CoopNetworkPlayer player = null;
            // Takes the first non-downed player that has already presented a role glyph, so the
            // character reaction path is exercised on a live presenter; with none the probe
            // returns false.
            foreach (CoopNetworkPlayer candidate in CoopNetworkPlayer.ActivePlayers)
                if (candidate != null && !candidate.IsDowned && candidate.BossRuneRoleGlyphPresentations > 0)
                { player = candidate; break; }
            if (player == null) return false;
            // Every counter is snapshotted before any call, because each rejection test below
            // compares against these values. For example, a late-skip count of 3 must read 4
            // afterwards.
            int initialSurfacePresentations = visual.BossRuneSurfacePresentations;
            int initialReactionCues = CombatFeedback.BossRuneBossReactionSignalsPlayed;
            int initialLateCues = CombatFeedback.BossRuneBossReactionLateSignalsSkipped;
            int initialLateVfx = BossRuneBossReactionVfx.LateSpawnsSkipped;
            int initialCharacterGlyphs = player.BossRuneRoleGlyphPresentations;
            int initialAuthoredFrames = player.BossRuneAuthoredReactionSeekApplications;
            int initialLatePlayerReactions = player.BossRuneLatePresentationsSkipped;
            int initialResults = CombatFeedback.LocalBossRuneResultsPlayed;
            int initialResultSequence = CombatFeedback.LocalBossRuneResultSequence;
            int initialLateResults = CombatFeedback.LocalBossRuneLateResultsSkipped;
            int initialResultCues = CombatFeedback.LocalBossRuneResultAudioSignalsPlayed;
            int initialLateResultCues = CombatFeedback.LocalBossRuneResultAudioLateSignalsSkipped;
            int initialResultHaptics = CombatFeedback.LocalBossRuneResultHapticsPlayed;
            int initialLateResultHaptics = CombatFeedback.LocalBossRuneResultHapticsLateSkipped;
            int initialLateImpulses = CombatCameraFeedback.BossRuneResultLateImpulsesSkipped;
            // A missing camera leaves its counters at 0, but ageResultRejected also requires
            // camera != null, so the probe then fails.
            FollowCamera camera = UnityEngine.Object.FindFirstObjectByType<FollowCamera>();
            int initialCameraFramings = camera == null ? 0 : camera.BossRuneResultFramingPresentations;
            int initialCameraLate = camera == null ? 0 : camera.BossRuneResultLatePresentationsSkipped;
            // A missing UI also fails the probe, because bannerUnchanged requires ui != null.
            AscentRuntimeUi ui = UnityEngine.Object.FindFirstObjectByType<AscentRuntimeUi>();
            int initialBannerPresentations = ui == null ? 0 : ui.BossRuneResultBannerPresentations;
            int initialResultVfxBursts = CombatVfx.BossRuneElevatedResults;
            int initialHitResultVfx = CombatVfx.BossRuneHitResults;
            int initialLateResultVfx = CombatVfx.BossRuneLateResultsSkipped;
            int initialAuthoredFrameVfx = AuthoredCombatVfx.PresentationSeekApplications;
            int initialLiveVfx = CombatVfxBudget.ActiveCount;
            bool initialMaterialStable = visual.BossRuneSurfaceSharedMaterialsStable;

            // Sits one unit along the agent's forward from the core VFX point; the boss cue call
            // below uses the unshifted core point.
            Vector3 corePosition = visual.CoreVfxPosition + transform.forward;
            // All ten calls pass the same presentationAge with fixed arguments (ShieldCrack,
            // Lumi's accent colour, a hit result from Lumi to Bram), so only the age should decide
            // rejection.
            bool reactionAccepted = visual.PresentBossRuneSurfaceReaction(BossRuneBossReaction.ShieldCrack, corePosition, presentationAge);
            bool cueAccepted = CombatFeedback.PlayBossRuneBossReaction(BossRuneBossReaction.ShieldCrack, visual.CoreVfxPosition, presentationAge);
            bool acceptedVfx = BossRuneBossReactionVfx.Spawn(visual, BossRuneBossReaction.ShieldCrack, HeroRoleCatalog.Get(HeroRoleId.Lumi).AccentColor, corePosition, presentationAge);
            bool playerAccepted = player.PresentBossRuneReaction(BossRuneCharacterReaction.HitStagger, corePosition, transform.forward, presentationAge);
            bool resultAccepted = CombatFeedback.PlayLocalBossRuneResult(HeroRoleId.Lumi, HeroRoleId.Bram, true, false, false, corePosition, presentationAge);
            bool resultImpulseAccepted = CombatCameraFeedback.PlayBossRuneResult(true, false, false, presentationAge);
            bool bannerAccepted = camera != null && camera.PresentBossRuneResult(corePosition, presentationAge);
            bool resultVfxAccepted = CombatVfx.BossRuneResult(corePosition, HeroRoleCatalog.Get(HeroRoleId.Lumi).AccentColor, true, false, false, presentationAge);
            bool acceptedResultCue = CombatFeedback.PlayLocalBossRuneResultAudio(CombatCue.BossRuneLocalHit, presentationAge);
            bool acceptedResultHaptic = CombatFeedback.PlayLocalBossRuneResultHaptic(CombatHaptic.Damage, presentationAge);
            // Rejection needs both a false return and untouched counters, so a call that returned
            // false but still presented counts as not rejected.
            surfaceRejected = !reactionAccepted && visual.BossRuneSurfacePresentations == initialSurfacePresentations;
            audioRejected = !cueAccepted && CombatFeedback.BossRuneBossReactionSignalsPlayed == initialReactionCues && CombatFeedback.BossRuneBossReactionLateSignalsSkipped == initialLateCues + 1;
            vfxRejected = !acceptedVfx && BossRuneBossReactionVfx.LateSpawnsSkipped == initialLateVfx + 1;
            // A rejected VFX spawn must leave the live VFX count exactly where it was.
            budgetStable = CombatVfxBudget.ActiveCount == initialLiveVfx;
            // The shared-material flag must hold both before and after the surface call.
            materialStable = initialMaterialStable && visual.BossRuneSurfaceSharedMaterialsStable;
            bool characterRejected = !playerAccepted && player.BossRuneRoleGlyphPresentations == initialCharacterGlyphs && player.BossRuneAuthoredReactionSeekApplications == initialAuthoredFrames && player.BossRuneLatePresentationsSkipped == initialLatePlayerReactions + 1;
            bool resultRejected = !resultAccepted && CombatFeedback.LocalBossRuneResultsPlayed == initialResults && CombatFeedback.LocalBossRuneResultSequence == initialResultSequence && CombatFeedback.LocalBossRuneLateResultsSkipped == initialLateResults + 1;
            // Camera impulse, camera framing and the framing late-skip counter are judged
            // together; any one of them failing fails the whole group.
            bool ageResultRejected = !resultImpulseAccepted && CombatCameraFeedback.BossRuneResultLateImpulsesSkipped == initialLateImpulses + 1 &&
                !bannerAccepted && camera != null && camera.BossRuneResultFramingPresentations == initialCameraFramings &&
                camera.BossRuneResultLatePresentationsSkipped == initialCameraLate + 1;
            bool bannerUnchanged = ui != null && ui.BossRuneResultBannerPresentations == initialBannerPresentations;
            bool resultVfxRejected = !resultVfxAccepted && CombatVfx.BossRuneElevatedResults == initialResultVfxBursts && CombatVfx.BossRuneHitResults == initialHitResultVfx && CombatVfx.BossRuneLateResultsSkipped == initialLateResultVfx + 1 && AuthoredCombatVfx.PresentationSeekApplications == initialAuthoredFrameVfx;
            bool resultCueRejected = !acceptedResultCue && CombatFeedback.LocalBossRuneResultAudioSignalsPlayed == initialResultCues && CombatFeedback.LocalBossRuneResultAudioLateSignalsSkipped == initialLateResultCues + 1 && !acceptedResultHaptic && CombatFeedback.LocalBossRuneResultHapticsPlayed == initialResultHaptics && CombatFeedback.LocalBossRuneResultHapticsLateSkipped == initialLateResultHaptics + 1;
            // Passes only when all eleven checks hold; the individual out flags let a caller see
            // which path failed.
            return surfaceRejected && audioRejected && vfxRejected && characterRejected && resultRejected && ageResultRejected && bannerUnchanged && resultVfxRejected && resultCueRejected && budgetStable && materialStable;
        }

        /// <summary>
        /// Client-side change callback for the replicated four-slot batch. It records receipt, then
        /// presents the change now or queues it when an action delay is simulated.
        /// </summary>
        private void OnRuneProjectilesChanged(NetworkRuneProjectileBatchState previous, NetworkRuneProjectileBatchState current)
        {
            // The server already owns authoritative feedback; host-mode sharing one NetworkManager must not present replicated VFX.
            if (IsServer || NetworkManager == null) return;
            // Per slot, a rising spawn or resolution sequence is logged as a batch receipt before
            // any presentation happens.
            if (RuneGroundLoopbackProbe.Enabled)
                for (int slot = 0; slot < 4; ++slot)
                {
                    NetworkRuneProjectileState p = current.Get(slot), o = previous.Get(slot);
                    if (p.SpawnSequence > o.SpawnSequence) RuneGroundLoopbackProbe.RecordReceive(this, p, "batch-spawn");
                    if (p.ResolutionSequence > o.ResolutionSequence) RuneGroundLoopbackProbe.RecordReceive(this, p, "batch-resolution");
                }
            // Recording happens before the delay branch, so the development counters reflect when
            // the batch arrived, not when it is shown.
            DevelopmentRecordRemoteRuneBatch(previous, current);
            // The queued entry keeps both states with a due time in real seconds. For example, a
            // delay of 0.2 at realtime 10.0 is due at 10.2.
            if (developmentActionDelay > 0f)
                // Loopback has no measurable RPC latency. Preserve a supplied callback-to-visual interval without changing the shared presentation methods.
                developmentDelayedRuneStates.Add(new DevelopmentDelayedRuneState(previous, current, Time.realtimeSinceStartup + developmentActionDelay));
            else PresentRuneProjectiles(previous, current);
        }
        // The spawn and resolution RPCs carry the same state as the batch variable; whichever
        // arrives first presents it and the sequence sets drop the other.
        [Rpc(SendTo.NotServer)]
        private void PresentRuneProjectileSpawnRpc(NetworkRuneProjectileState projectile)
        {
            if (IsServer || NetworkManager == null) return;
            // The receipt is logged even when the delay suppresses presentation below.
            RuneGroundLoopbackProbe.RecordReceive(this, projectile, "rpc-spawn");
            // Under a simulated action delay the delayed batch presents the spawn instead.
            if (developmentActionDelay <= 0f) PresentRuneProjectileSpawn(projectile);
        }
        [Rpc(SendTo.NotServer)]
        private void PresentRuneProjectileResolutionRpc(NetworkRuneProjectileState projectile)
        {
            if (IsServer || NetworkManager == null) return;
            RuneGroundLoopbackProbe.RecordReceive(this, projectile, "rpc-resolution");
            // Under a simulated delay this RPC only records; the delayed batch presents the
            // resolution.
            if (developmentActionDelay <= 0f) PresentRuneProjectileResolution(projectile);
        }
        /// <summary>
        /// Each slot is compared independently, so one batch update can present spawns and
        /// resolutions across several slots.
        /// </summary>
        private void PresentRuneProjectiles(NetworkRuneProjectileBatchState previous, NetworkRuneProjectileBatchState current)
        {
            for (int slot = 0; slot < 4; ++slot) PresentRuneProjectile(previous.Get(slot), current.Get(slot));
        }
        /// <summary>
        /// Handles state that already exists when the object spawns on a client. Passing default as
        /// the previous batch makes every populated slot look new to the recorder.
        /// </summary>
        private void RestoreRuneProjectilesOnNetworkSpawn(NetworkRuneProjectileBatchState current)
        {
            DevelopmentRecordRemoteRuneBatch(default, current);
            for (int slot = 0; slot < 4; ++slot)
            {
                NetworkRuneProjectileState projectile = current.Get(slot);
                // Active slots go through the normal spawn path, which may still skip them as late
                // by elapsed time. Slots that already resolved are marked as seen and counted as
                // suppressed history rather than presented.
                if (projectile.Active) PresentRuneProjectileSpawn(projectile);
                else if (projectile.ResolutionSequence > 0 && remotePresentedRuneResolutions.Add(projectile.ResolutionSequence))
                {
                    // Marking the resolved spawn hides any spawn for that sequence that arrives
                    // afterwards.
                    if (projectile.ResolutionSpawnSequence > 0) remoteResolvedRuneSpawns.Add(projectile.ResolutionSpawnSequence);
                    ++RemoteHistoricalRuneResolutionsSuppressed;
                }
            }
        }
        /// <summary>
        /// A spawn is presented only when its sequence advanced and the projectile is still active.
        /// When both sequences advance in one update, the spawn is handled before the resolution.
        /// </summary>
        private void PresentRuneProjectile(NetworkRuneProjectileState previous, NetworkRuneProjectileState current)
        {
            if (current.SpawnSequence > previous.SpawnSequence && current.Active) PresentRuneProjectileSpawn(current);
            if (current.ResolutionSequence > previous.ResolutionSequence) PresentRuneProjectileResolution(current);
        }
        /// <summary>
        /// Shared by the batch and RPC paths. The remotePresentedRuneSpawns set makes the first
        /// arrival of a spawn sequence present it and drops every later copy.
        /// </summary>
        private void PresentRuneProjectileSpawn(NetworkRuneProjectileState current)
        {
            // A non-positive spawn sequence marks an empty slot.
            if (NetworkManager == null || current.SpawnSequence <= 0) return;
            // HashSet.Add returns false for a sequence already presented; for the tracked volley
            // such duplicates are counted before returning.
            if (!remotePresentedRuneSpawns.Add(current.SpawnSequence))
            {
                if (current.VolleySequence == DevelopmentIndependentRuneVolleySequence) ++developmentIndependentRuneDuplicateSpawnsSuppressed;
                return;
            }
            if (current.VolleySequence == DevelopmentIndependentRuneVolleySequence) developmentIndependentRunePresentedSpawns.Add(current.SpawnSequence);
            // The set only grows, so from the fifth distinct spawn on, every new spawn increments
            // the slot-reuse counter.
            if (remotePresentedRuneSpawns.Count > 4) ++RemoteRuneProjectileSlotReuses;
            // Age on the server clock, clamped at zero so a start time slightly ahead of the local
            // server-time estimate gives 0 rather than a negative age.
            float elapsed = Mathf.Max(0f, (float)(NetworkManager.ServerTime.Time - current.ServerStartTime));
            // Reconnect or RPC/coroutine latency may replay a spent lifetime.
            // A projectile already resolved before its spawn arrives is never shown.
            bool visible = elapsed < current.Lifetime && !remoteResolvedRuneSpawns.Contains(current.SpawnSequence);
            // Each spawn sequence of the tracked volley is counted once and sets its slot bit;
            // slots 0 to 3 give bits 1, 2, 4 and 8.
            if (current.VolleySequence == DevelopmentIndependentRuneVolleySequence && current.VolleySlot < 4 && developmentIndependentRuneSpawns.Add(current.SpawnSequence))
            {
                developmentIndependentRuneSpawnSlotMask |= 1 << current.VolleySlot;
                if (visible) ++developmentIndependentRunePresented; else ++developmentIndependentRuneLateSkipped;
            }
            if (visible)
            {
                // The visual receives the elapsed time and lifetime together and is keyed by this
                // agent's NetworkObjectId and the spawn sequence.
                EnemyProjectile.SpawnReplicatedVisual(current.Origin, current.Direction, current.Speed, elapsed, current.Lifetime, NetworkObjectId, current.SpawnSequence);
                ++RemoteRuneProjectilesSpawned;
                LastRemoteRuneProjectileElapsed = elapsed;
            }
            else ++RemoteLateRuneProjectileSpawnsSkipped;
            // The visual-clock record is written for both shown and skipped spawns.
            RuneGroundLoopbackProbe.RecordVisualClock(this, current, "applied-spawn", null, -1f);
        }

        /// <summary>
        /// Read from the command line on every access. It needs the manual-play scope plus both
        /// switches, and the flags below each require the one before them.
        /// </summary>
        public static bool DevelopmentOriginalRuneCallbackSmoke => DevelopmentStorageScope.ManualPlayReview && Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentNetworkLoopbackOnly") >= 0 && Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentOriginalBossRuneCallbackSmoke") >= 0;
        public int DevelopmentOriginalRuneCallbacks { get; private set; }
        public int DevelopmentOriginalRuneReadoutObservations { get; private set; }
        public int DevelopmentOriginalRuneReadoutFailures { get; private set; }
        public static bool DevelopmentRuneBannerLifetimeTrace => DevelopmentOriginalRuneCallbackSmoke && Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentRuneBannerLifetimeTrace") >= 0;
        public int DevelopmentRuneBannerLifetimeCompletions { get; private set; }
        public int DevelopmentRuneBannerLifetimeFailures { get; private set; }
        public static bool DevelopmentRuneDeliveryTraceEnabled => DevelopmentOriginalRuneCallbackSmoke && Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentRuneDeliveryOrderTrace") >= 0;
        public static bool DevelopmentLegacyRuneGuardContactOrder => DevelopmentRuneDeliveryTraceEnabled && Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentRuneGuardContactLegacy") >= 0;

        /// <summary>
        /// Builds a new scope for the given enemy and spawn on each call.
        /// </summary>
        public static DevelopmentRuneDamageOriginScope DevelopmentBeginRuneDamageOrigin(NetworkEnemyAgent owner, int spawn) => new(owner, spawn);

        /// <summary>
        /// Logs only while a rune origin scope is active, the delivery trace is on and the action
        /// is Rune; every other case returns silently.
        /// </summary>
        public static void DevelopmentTraceRuneSurvivalOrigin(CoopNetworkPlayer player, int survivalSequence, NetworkSurvivalOutcome outcome, NetworkEnemyAction action, float damage, double serverTime)
        {
            if (!developmentRuneOriginActive || !DevelopmentRuneDeliveryTraceEnabled || action != NetworkEnemyAction.Rune) return;
            // The R format keeps damage and server time round-trippable in the log.
            DevelopmentTraceRuneOrigin("survival-published", string.Format(
                "enemy={0} spawn={1} networkActor={2} resolvedClient={3} role={4} survival={5} outcome={6} action={7} appliedDamage={8:R} eventServerTime={9:R} synchronousCollisionScope=True",
                developmentRuneOriginEnemy, developmentRuneOriginSpawn, player.NetworkObjectId, player.OwnerClientId, player.RoleId, survivalSequence,
                outcome, action, damage, serverTime));
        }

        /// <summary>
        /// Stopwatch ticks are comparable only inside one process, which is why the log pairs them
        /// with the process id and the same-process flags.
        /// </summary>
        private static void DevelopmentTraceRuneOrigin(string stage, string detail)
        {
            UnityEngine.Debug.Log(string.Format("[RuneCausalOrigin] pid={0} clock={1} frequency={2} frame={3} stage={4} {5} sameProcessClock=True crossProcessClock=False readOnly=True",
                System.Diagnostics.Process.GetCurrentProcess().Id, Stopwatch.GetTimestamp(), Stopwatch.Frequency, Time.frameCount, stage, detail));
        }

        /// <summary>
        /// Open while either the player's survival sequence or the local rune result sequence is
        /// ahead of what was rendered, or during the recorded delivery frame and the one after. For
        /// example, a delivery at frame 100 keeps frames 100 and 101 open.
        /// </summary>
        public static bool DevelopmentRuneDeliveryUiWindow(PlayerHero player, int renderedSurvival, int renderedRune) =>
            DevelopmentRuneDeliveryTraceEnabled && ((player.LastSurvivalSequence > renderedSurvival || CombatFeedback.LocalBossRuneResultSequence > renderedRune) ||
                                                     Time.frameCount >= developmentRuneDeliveryFrame && Time.frameCount <= developmentRuneDeliveryFrame + 1);

        public static void DevelopmentTraceRuneDelivery(string stage, PlayerHero player, string detail)
        {
            if (!DevelopmentRuneDeliveryTraceEnabled) return;
            long stamp = Stopwatch.GetTimestamp();
            // Only the "rune-before" stage sets the frame that DevelopmentRuneDeliveryUiWindow
            // uses.
            if (stage == "rune-before") developmentRuneDeliveryFrame = Time.frameCount;
            // The order counter is pre-incremented, so the first line logs order=1. A null player
            // logs empty actor, role and health fields.
            UnityEngine.Debug.Log(string.Format("[RuneDeliveryOrder] order={0} clock={1} frequency={2} frame={3} unscaled={4:R} stage={5} actor={6} role={7} health={8:R} survival={9} rune={10} handoff={11} {12} sameClientClock=True presentMatch=False readOnly=True",
                ++developmentRuneDeliveryOrder, stamp, Stopwatch.Frequency, Time.frameCount, Time.unscaledTimeAsDouble, stage, player?.GetInstanceID(), player?.Role.Id, player?.Health,
                player?.LastSurvivalSequence, CombatFeedback.LocalBossRuneResultSequence, CombatFeedback.LocalBossTargetHandoffSequence, detail));
        }

        /// <summary>
        /// Coroutine that samples the banner for up to 3 real seconds or until it expires. It
        /// captures a screenshot at the first fade frame and at expiry, then records one
        /// completion.
        /// </summary>
        private IEnumerator DevelopmentObserveOriginalRuneBannerLifetime(NetworkRuneProjectileState result, HeroRoleId targetRole, int sequenceAfter, string bannerExpected, float bannerDeadline, int bannerPresentations, bool accepted, int callbackFrame, int earlySamples = 0, int earlyFailures = 0, int earlyFadeSamples = 0)
        {
            // Readings already taken by the callback observer count toward the lifetime totals.
            int bannerSamples = earlySamples, bannerFailures = earlyFailures, bannerFadeSamples = earlyFadeSamples;
            bool expiredObserved = false, fadeCaptured = false;
            // Real time keeps the observation window independent of time scale.
            float observeUntil = Time.realtimeSinceStartup + 3f;
            while (Time.realtimeSinceStartup < observeUntil && !expiredObserved)
            {
                // Waiting for end of frame lets the UI render before it is read and captured.
                yield return new WaitForEndOfFrame();
                AscentRuntimeUi ui = UnityEngine.Object.FindFirstObjectByType<AscentRuntimeUi>();
                float remaining = bannerDeadline - Time.unscaledTime;
                // For example, with a deadline of 10.0: unscaled time 9.5 leaves 0.5 (visible),
                // 9.8 leaves 0.2 (fade), and 10.0 or later is expired.
                string stage = remaining <= 0f ? "expired" : (remaining <= 0.28f ? "fade" : "visible");
                DevelopmentReadOriginalRuneBanner(ui, bannerExpected, sequenceAfter, bannerDeadline, bannerPresentations, accepted, callbackFrame, stage, ref bannerSamples, ref bannerFailures, ref bannerFadeSamples);
                expiredObserved = stage == "expired";
                // The fade capture is taken once; the expired capture also ends the loop, so at
                // most two images are written.
                if (expiredObserved || (stage == "fade" && !fadeCaptured))
                {
                    fadeCaptured |= stage == "fade";
                    string stageDirectory = Path.Combine(DevelopmentStorageScope.PersistentPath, "CombatCaptures", "OriginalRuneBanner");
                    Directory.CreateDirectory(stageDirectory);
                    string path = Path.Combine(stageDirectory, $"Rune-{result.ResolutionSequence}-{targetRole}-{stage}.png");
                    // The captured texture is destroyed in finally, even if encoding or the write
                    // throws.
                    Texture2D texture = ScreenCapture.CaptureScreenshotAsTexture();
                    try { File.WriteAllBytes(path, texture.EncodeToPNG()); }
                    finally { Destroy(texture); }
                    UnityEngine.Debug.Log($"[OriginalRuneBannerCapture] stage={stage} frame={Time.frameCount} path={path} readOnly=True");
                }
                // Yielding null moves to the next frame before the next end-of-frame wait, so each
                // loop step covers one frame.
                yield return null;
            }
            // Count a completed callback regardless of polarity; a miss is a validation failure, not missing evidence.
            bool passed = accepted && bannerFailures == 0 && expiredObserved && bannerFadeSamples > 0;
            // A completion is counted for every run, whether it passed or not.
            int completions = ++DevelopmentRuneBannerLifetimeCompletions;
            if (!passed) DevelopmentRuneBannerLifetimeFailures++;
            UnityEngine.Debug.Log($"[OriginalRuneBannerLifetime] callbackFrame={callbackFrame} sequence={sequenceAfter} accepted={accepted} samples={bannerSamples} failures={bannerFailures} fadeSamples={bannerFadeSamples} expiredObserved={expiredObserved} passed={passed} sameProcessClock=True naturalCombat=False originalTiming=True readOnly=True");
        }

        /// <summary>
        /// Takes one sample. It passes only when the UI exists, its readout matches the expected
        /// text, sequence and deadline, the banner presentation count still equals the given count,
        /// and the callback was accepted.
        /// </summary>
        private void DevelopmentReadOriginalRuneBanner(AscentRuntimeUi ui, string expected, int sequence, float deadline, int presentations, bool accepted, int callbackFrame, string stage, ref int samples, ref int failures, ref int fadeSamples)
        {
            // Keeps this evidence when ui is null, because the readout call, which would overwrite
            // it, is then skipped.
            string evidence = "ui=missing";
            bool passed = ui != null && ui.DevelopmentRuneBannerLifetimeReadout(expected, sequence, deadline, out evidence) && ui.BossRuneResultBannerPresentations == presentations && accepted;
            samples++;
            if (!passed) failures++;
            // Fade samples are counted whether or not the sample passed.
            if (stage == "fade") fadeSamples++;
            UnityEngine.Debug.Log($"[OriginalRuneBannerReadout] sample={samples} frame={Time.frameCount} callbackFrame={callbackFrame} sequence={sequence} stage={stage} passed={passed} clock={Stopwatch.GetTimestamp()} frequency={Stopwatch.Frequency} {evidence}");
        }
    }
}
