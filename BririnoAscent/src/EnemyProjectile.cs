/*
 * Pooled hostile rune bolts that fly in a straight line, clip against rune ground surfaces, sweep
 * the party for damage and return to a static stack when they end. There are four spawn routes:
 * local authoritative bolts, bolts owned by a network enemy agent, visual-only bolts, and
 * replicated visuals keyed by owner id and sequence. SpawnInternal pops or builds an instance and
 * resets all per-lease state. Update then moves the bolt each frame and ends it through Release on
 * a party resolution, ground contact or lifetime expiry; Release notifies the owning agent,
 * unregisters the replicated key and pushes the object back to the pool. Replicated visuals can
 * also end through ResolveReplicatedVisual or ReleaseReplicatedVisuals, and a short tombstone
 * table stops a late expiry message from replaying an expiry burst already shown locally. Static
 * counters record every presentation path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Unity.Netcode;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace Bririno.Ascent
{
    public class EnemyProjectile : MonoBehaviour
    {
        /// <summary>
        /// Invoked at the end of SpawnInternal's state reset, after the fields are set but before
        /// the tail is re-enabled and the replicated key is registered.
        /// </summary>
        internal static System.Action<EnemyProjectile> DevelopmentSpawnObserver;
        /// <summary>
        /// Reset to default on each spawn and written by Update only while
        /// DevelopmentGroundFixtureActive is set, so it describes the most recent frame of the
        /// current lease.
        /// </summary>
        internal DevelopmentFlightStep DevelopmentLastStep { get; private set; }
        /// <summary>
        /// Static switch that enables flight-step recording, lease-release counting and the
        /// loopback visual-step probe for all instances at once.
        /// </summary>
        internal static bool DevelopmentGroundFixtureActive;
        /// <summary>
        /// Counts Create calls, meaning new GameObjects built when the pool was empty or when
        /// Prewarm grew it.
        /// </summary>
        internal static int DevelopmentCreatedCount { get; private set; }
        /// <summary>
        /// Number of Release calls made during the current lease while the fixture flag is set;
        /// SpawnInternal zeroes it.
        /// </summary>
        internal int DevelopmentLeaseReleases { get; private set; }
        /// <summary>
        /// Null for visual-only spawns and cleared by Release; when it is null, Update skips ground
        /// clipping and party damage.
        /// </summary>
        public AscentGame Game;
        /// <summary>
        /// Stored normalized at spawn; a zero input stays zero, so the bolt does not move, and
        /// rotation falls back to world forward.
        /// </summary>
        public Vector3 Direction;
        public float Damage;
        /// <summary>
        /// Seconds of flight remaining: clamped to at least 0.01 at spawn, reduced each Update, and
        /// the bolt expires when it reaches zero or less.
        /// </summary>
        float lifetime;
        float speed;
        /// <summary>
        /// Countdown between trail samples; the only effect here is the ReplicatedTrailSamples
        /// counter.
        /// </summary>
        float trailTimer;
        /// <summary>
        /// True for Spawn, SpawnTuned and SpawnNetworked, false for SpawnVisual and
        /// SpawnReplicatedVisual; it gates ground clipping and party damage.
        /// </summary>
        bool authoritative;
        bool approachWarned;
        /// <summary>
        /// Set only by SpawnNetworked; Release reports the outcome to this agent when it is present
        /// and networkSequence is positive.
        /// </summary>
        NetworkEnemyAgent networkOwner;
        int networkSequence;
        /// <summary>
        /// Valid only for SpawnReplicatedVisual leases; while valid, this instance is the
        /// ReplicatedVisuals entry for the key.
        /// </summary>
        ReplicatedProjectileKey replicatedKey;
        /// <summary>
        /// Renderer of the base sphere primitive, disabled on every spawn so only the rune parts
        /// show.
        /// </summary>
        Renderer coreRenderer;
        Renderer prismRenderer;
        Renderer[] runeRenderers;
        Renderer[] directionRenderers;
        Transform runeSpinRoot;
        TrailRenderer flightTail;
        /// <summary>
        /// Left null when the border material resource fails to load, in which case
        /// UpdateDirectionContrast does nothing.
        /// </summary>
        Renderer[] directionBorders;
        Material directionBorderMaterial;
        /// <summary>
        /// Cached Camera.main, looked up again whenever it is null.
        /// </summary>
        Camera presentationCamera;
        /// <summary>
        /// True exactly when the instance matches the state Release leaves behind: inactive,
        /// unowned, unkeyed, and with an empty, disabled trail.
        /// </summary>
        internal bool DevelopmentReturnedStateClean =>
            !gameObject.activeInHierarchy && Game == null && networkOwner == null &&
            networkSequence == 0 && !replicatedKey.IsValid && !flightTail.enabled && !flightTail.emitting && flightTail.positionCount == 0;
        /// <summary>
        /// Checks that the instance holds exactly the state SpawnInternal sets for a local
        /// authoritative spawn with these arguments, using exact float equality and the normalized
        /// direction.
        /// </summary>
        internal bool DevelopmentFreshLease(AscentGame game, Vector3 origin, Vector3 direction, float requestedDamage,
            float requestedSpeed, float requestedLifetime)
            => gameObject.activeInHierarchy && Game == game && authoritative && networkOwner == null &&
               networkSequence == 0 && !replicatedKey.IsValid && transform.position == origin &&
               Direction == direction.normalized && Damage == requestedDamage && speed == requestedSpeed &&
               lifetime == requestedLifetime && trailTimer == 0f && !approachWarned && flightTail.enabled && flightTail.emitting &&
               flightTail.positionCount == 0 && DevelopmentLastStep.Updates == 0 && DevelopmentLeaseReleases == 0 &&
               !developmentNaturalRuneObserved;
        /// <summary>
        /// Sequence number for collision log lines; it is pre-incremented, so the first event
        /// logged for a lease is 1.
        /// </summary>
        int developmentNaturalRuneCollisionEvents;
        int developmentNaturalRuneEnemy;
        int developmentNaturalRuneRelease;
        /// <summary>
        /// Frames observed after the initial sample; the initial call in
        /// DevelopmentObserveNaturalRuneSource does not count.
        /// </summary>
        int developmentNaturalRuneFrames;
        int developmentNaturalRuneActorSamples;
        /// <summary>
        /// Smallest vertical gap seen between any sampled actor's center and the bolt's height
        /// span; reset to float.MaxValue when observation starts.
        /// </summary>
        float developmentNaturalRuneMinimumVerticalGap;
        /// <summary>
        /// Starts per-lease observation by resetting all counters and taking an initial sample with
        /// from and to both at the current position. SpawnInternal and Release clear the flag
        /// again.
        /// </summary>
        internal void DevelopmentObserveNaturalRuneSource(int enemy, int release)
        {
            developmentNaturalRuneObserved = true;
            developmentNaturalRuneEnemy = enemy;
            developmentNaturalRuneRelease = release;
            developmentNaturalRuneFrames = 0;
            developmentNaturalRuneActorSamples = 0;
            developmentNaturalRuneMinimumVerticalGap = float.MaxValue;
            developmentNaturalRuneCollisionEvents = 0;
            DevelopmentObserveNaturalRuneActors(transform.position, transform.position, true);
        }
        void DevelopmentRecordNaturalRuneCollision(string stage, string detail)
        {
            // Logs nothing unless observation is on, a game is attached and no network session is
            // running.
            if (!developmentNaturalRuneObserved || Game == null || NetworkSessionLauncher.Active?.IsRunning == true) return;
            PlayerHero player = Game.Player;
            Vector3 position = player != null ? player.transform.position : Vector3.zero;
            Debug.Log(string.Format(
                "[NaturalRuneFlightEvent] pid={0} event={1} step={2} stage={3} frame={4} time={5:R} delta={6:R} sourceEnemy={7} release={8} projectile={9} position={10} localPlayerObserved={11} dashWindowObserved={12} {13} radius=0.85 clock=Unity observationOnly=True partyRulesChanged=False presentMatched=False scope=OriginalOfflineRuneFlight",
                Process.GetCurrentProcess().Id, ++developmentNaturalRuneCollisionEvents, developmentNaturalRuneFrames, stage, Time.frameCount, Time.timeAsDouble,
                Time.deltaTime, developmentNaturalRuneEnemy, developmentNaturalRuneRelease, GetInstanceID(), position.ToString("F6"), player != null,
                NormalExpeditionProbe.DevelopmentRuneDashWindow, detail));
        }
        /// <summary>
        /// Samples the local player, if not defeated, and every companion that is not downed
        /// against the segment travelled this frame.
        /// </summary>
        void DevelopmentObserveNaturalRuneActors(Vector3 from, Vector3 to, bool initial)
        {
            if (!developmentNaturalRuneObserved || Game == null) return;
            if (Game.Player != null && !Game.Player.IsDefeated)
                Sample(Game.Player.transform, Game.Player.Role.Id, Game.Player.Health);
            foreach (CoopCompanion companion in Game.Companions)
                if (companion != null && !companion.IsDowned)
                    Sample(companion.transform, companion.Role.Id, companion.Health);
            // Per-frame calls bump the frame count; the initial call only logs geometry.
            if (!initial) developmentNaturalRuneFrames++;

            void Sample(Transform actor, HeroRoleId role, float health)
            {
                Vector3 center = actor.position + Vector3.up * 0.45f;
                // The gap is zero when the center's height lies between the segment's endpoint
                // heights, otherwise it is the distance to the nearer one. Example: center y 0.45
                // with from.y 1.2 and to.y 1.0 gives min(0.75, 0.55) = 0.55.
                float gap = center.y >= Mathf.Min(from.y, to.y) && center.y <= Mathf.Max(from.y, to.y)
                    ? 0f : Mathf.Min(Mathf.Abs(from.y - center.y), Mathf.Abs(to.y - center.y));
                developmentNaturalRuneMinimumVerticalGap = Mathf.Min(developmentNaturalRuneMinimumVerticalGap, gap);
                developmentNaturalRuneActorSamples++;
                // Only the initial pass logs per-actor geometry; later passes just update the
                // minimum gap and the sample count.
                if (initial) Debug.Log(string.Format(
                    "[NaturalRuneActorGeometry] frame={0} enemy={1} release={2} projectile={3} actor={4} role={5} health={6:R} center={7} origin={8} verticalGap={9:R} radius=0.85 readOnly=True currentPositions=True actualCollision=False",
                    Time.frameCount, developmentNaturalRuneEnemy, developmentNaturalRuneRelease, GetInstanceID(),
                    actor.GetInstanceID(), role, health, center.ToString("F6"), from.ToString("F6"), gap));
            }
        }
        bool developmentNaturalRuneObserved;
        internal bool DevelopmentAuthoritative => authoritative;
        /// <summary>
        /// While set, Update returns immediately, so the bolt neither moves nor ages, and no trail,
        /// approach or collision logic runs. SpawnInternal clears it.
        /// </summary>
        bool developmentTimingHeld;
        /// <summary>
        /// Holds an authoritative bolt where it spawned, without flight, lifetime or contact, until
        /// DevelopmentReleaseTimingProbe returns it to the pool.
        /// </summary>
        internal void DevelopmentHoldTimingProbe()
        {
            // Ignores inactive bolts, visual bolts and bolts owned by a network agent.
            if (gameObject.activeInHierarchy && authoritative && networkOwner == null)
                developmentTimingHeld = true;
        }
        internal void DevelopmentReleaseTimingProbe()
        {
            // Release with notifyAuthority false and no presentation, at the bolt's current
            // position; the held flag stays set until the next SpawnInternal clears it.
            if (gameObject.activeInHierarchy && authoritative && networkOwner == null)
                Release(false, false, transform.position, false);
        }
        /// <summary>
        /// LIFO stack of inactive instances: Release and Prewarm push, and SpawnInternal pops,
        /// skipping entries whose GameObject has been destroyed and so compares equal to null.
        /// </summary>
        static readonly Stack<EnemyProjectile> Pool = new Stack<EnemyProjectile>();
        /// <summary>
        /// Live replicated visuals by owner and sequence; SpawnInternal adds entries, and Release
        /// and OnDestroy remove them.
        /// </summary>
        static readonly Dictionary<ReplicatedProjectileKey, EnemyProjectile> ReplicatedVisuals
            = new Dictionary<ReplicatedProjectileKey, EnemyProjectile>();
        /// <summary>
        /// Tombstones for replicated visuals that expired locally, mapped to a realtimeSinceStartup
        /// deadline 1.25 s ahead and pruned lazily on the next replicated call.
        /// </summary>
        static readonly Dictionary<ReplicatedProjectileKey, float> RecentlyAutoExpiredVisuals
            = new Dictionary<ReplicatedProjectileKey, float>();
        /// <summary>
        /// Scratch list shared by pruning and disconnect release, so keys are collected before the
        /// dictionaries change during enumeration.
        /// </summary>
        static readonly List<ReplicatedProjectileKey> ExpiredVisualKeys = new List<ReplicatedProjectileKey>();
        /// <summary>
        /// Cumulative presentation statistics that this class only ever increments, or raises in
        /// the case of peaks and maxima.
        /// </summary>
        public static int ReplicatedGlyphsPresented { get; private set; }
        public static int ReplicatedDirectionalGlyphsPresented { get; private set; }
        public static int ReplicatedTrailSamples { get; private set; }
        public static int ReplicatedLaunchCues { get; private set; }
        public static int ReplicatedApproachWarnings { get; private set; }
        public static int ReplicatedVisualPeak { get; private set; }
        public static int ReplicatedVisualAutoExpirations { get; private set; }
        public static int ReplicatedVisualResolutionReleases { get; private set; }
        public static int ReplicatedVisualReplacements { get; private set; }
        public static int ReplicatedVisualDisconnectReleases { get; private set; }
        public static int ReplicatedHitResolutionPresentations { get; private set; }
        public static int ReplicatedDodgeResolutionPresentations { get; private set; }
        public static int ReplicatedExpiryResolutionPresentations { get; private set; }
        public static int ReplicatedDuplicateExpiryPresentationsSuppressed { get; private set; }
        public static int BossRuneSocketConvergencePresentations { get; private set; }
        public static int BossRuneSocketConvergenceLateSkips { get; private set; }
        public static int BossRuneSocketConvergenceSegments { get; private set; }
        public static int BossRuneSocketConvergenceRoleMask { get; private set; }
        /// <summary>
        /// Starts at float.MaxValue, so that value means no convergence has been drawn yet.
        /// </summary>
        public static float MinimumBossRuneSocketConvergenceLength { get; private set; } = float.MaxValue;
        public static float MinimumNoxBossRuneSocketConvergenceMidpointClearance { get; private set; } = float.MaxValue;
        public static Vector3 LastBossRuneSocketConvergenceEndpoint { get; private set; }
        public static float MaximumBossRuneSocketConvergencePresentationAge { get; private set; }
        public static int ActiveReplicatedVisualCount => ReplicatedVisuals.Count;
        internal static int DevelopmentLocalPlayerHitResolutions { get; private set; }
        internal static int DevelopmentLocalPlayerDodgeResolutions { get; private set; }
        internal static EnemyProjectile DevelopmentFindVisual(ulong owner, int sequence)
            => ReplicatedVisuals.TryGetValue(new ReplicatedProjectileKey(owner, sequence), out EnemyProjectile projectile) ? projectile : null;
        internal float DevelopmentVisualLifetime => lifetime;
        /// <summary>
        /// True once borders exist for all three direction parts and the spine's border is wider
        /// than 1.8 times the spine; UpdateDirectionContrast's 1.9 x-scale meets this once it has
        /// run with a camera.
        /// </summary>
        internal bool DevelopmentDirectionContrastReady
            => directionBorderMaterial != null && directionBorders is { Length: 3 }
               && directionBorders[0].gameObject.activeInHierarchy
               && directionBorders[0].transform.localScale.x
               > directionRenderers[0].transform.localScale.x * 1.8f;
        /// <summary>
        /// All three direction parts plus the prism and spin root exist; used only to count
        /// directional replicated glyphs.
        /// </summary>
        bool DirectionalSilhouetteReady
            => prismRenderer != null && runeSpinRoot != null && directionRenderers is { Length: 3 }
               && directionRenderers[0] != null && directionRenderers[1] != null && directionRenderers[2] != null;

        /// <summary>
        /// Default tuning of speed 8 and lifetime 2.5 gives a 20-unit range.
        /// </summary>
        public static void Spawn(AscentGame game, Vector3 position, Vector3 direction, float damage) =>
            SpawnInternal(game, position, direction, damage, true, 8f, 2.5f, null, 0, default);
        public static void SpawnTuned(AscentGame game, Vector3 position, Vector3 direction, float damage,
            float speed, float lifetime) =>
            SpawnInternal(game, position, direction, damage, true, speed, lifetime, null, 0, default);
        /// <summary>
        /// Builds at most one instance per call and reports whether the pool now holds
        /// requiredAvailable. Example: pool 2 with 4 required creates one, leaving 3, and returns
        /// false, so the caller must call again. The new instance gets the same glow setup as a
        /// spawn before it is parked inactive.
        /// </summary>
        public static bool Prewarm(int requiredAvailable)
        {
            if (Pool.Count >= requiredAvailable) return true;
            EnemyProjectile probe = Create();
            Color color = EnemyRunePresentation.Ember;
            Color hollow = EnemyRunePresentation.Direction;
            CombatVfxQuality.Profile quality = CombatVfxQuality.Active;
            RuntimeMaterials.ApplyGlow(probe.prismRenderer, color, 0.45f);
            for (int i = 0; i < probe.runeRenderers.Length; i++)
            {
                probe.runeRenderers[i].gameObject.SetActive(i < 4 || quality.SecondaryRings);
                RuntimeMaterials.ApplyGlow(probe.runeRenderers[i], i < 4 ? color : new Color(1f, 0.42f, 0.08f), i < 4 ? 0.7f : 0.35f);
            }
            for (int i = 0; i < probe.directionRenderers.Length; i++) RuntimeMaterials.ApplyGlow(probe.directionRenderers[i], hollow, 0.65f);
            probe.gameObject.SetActive(false);
            Pool.Push(probe);
            return Pool.Count >= requiredAvailable;
        }
        /// <summary>
        /// No game, no damage and not authoritative: the bolt only flies and expires, with no
        /// ground clip, no registration and no authority notice.
        /// </summary>
        public static void SpawnVisual(Vector3 position, Vector3 direction) =>
            SpawnInternal(null, position, direction, 0f, false, 8f, 2.5f, null, 0, default);
        public static void SpawnNetworked(AscentGame game, Vector3 position, Vector3 direction, float damage,
            float speed, float lifetime, NetworkEnemyAgent owner, int sequence) =>
            SpawnInternal(game, position, direction, damage, true, speed, lifetime, owner, sequence, default);
        /// <summary>
        /// Rejects invalid sequences and bolts whose flight already ended, then starts the visual
        /// partway along its path. Example: speed 8, elapsed 0.25, lifetime 2.5 starts 2 units
        /// along the direction with 2.25 s left. Negative elapsed time is treated as zero.
        /// </summary>
        public static void SpawnReplicatedVisual(Vector3 origin, Vector3 direction, float speed, float elapsed,
            float lifetime, ulong ownerId, int sequence)
        {
            if (sequence <= 0 || elapsed >= lifetime) return;
            PruneRecentlyAutoExpiredVisuals();
            ReplicatedProjectileKey key = new ReplicatedProjectileKey(ownerId, sequence);
            // A second spawn for a live key replaces it; Release drops the old dictionary entry
            // before the new one is written.
            if (ReplicatedVisuals.TryGetValue(key, out EnemyProjectile existing) && existing != null)
            {
                ReplicatedVisualReplacements++;
                existing.Release(false, false, existing.transform.position, false);
            }
            SpawnInternal(null, origin + direction.normalized * speed * Mathf.Max(0f, elapsed), direction, 0f, false,
                speed, lifetime - Mathf.Max(0f, elapsed), null, 0, key);
        }
        /// <summary>
        /// Ends a replicated visual at the authority's point without re-notifying anyone, then
        /// plays the hit, dodge or expiry effect. It plays even if no live visual existed.
        /// </summary>
        public static void ResolveReplicatedVisual(ulong ownerId, int sequence, Vector3 point, bool hit, bool dodged)
        {
            PruneRecentlyAutoExpiredVisuals();
            ReplicatedProjectileKey key = new ReplicatedProjectileKey(ownerId, sequence);
            if (ReplicatedVisuals.TryGetValue(key, out EnemyProjectile projectile) && projectile != null)
            {
                ReplicatedVisualResolutionReleases++;
                projectile.Release(false, false, point, false);
            }
            // Release the glyph immediately when the message wins, while retaining a short
            // identity tombstone so the expiry RPC cannot present a second hit/dodge effect.
            if (!hit && !dodged && RecentlyAutoExpiredVisuals.Remove(key))
            {
                ReplicatedDuplicateExpiryPresentationsSuppressed++;
                return;
            }
            // For a hit or dodge, any tombstone is discarded and the effect still plays, even if
            // the glyph already expired locally and showed its expiry burst.
            RecentlyAutoExpiredVisuals.Remove(key);
            PlayResolutionPresentation(point, hit, dodged, true);
        }
        /// <summary>
        /// Releases remote glyphs owned by a disconnected peer.
        /// </summary>
        public static int ReleaseReplicatedVisuals(ulong ownerId)
        {
            // Keys are gathered first because Release removes entries from ReplicatedVisuals.
            ExpiredVisualKeys.Clear();
            foreach (KeyValuePair<ReplicatedProjectileKey, EnemyProjectile> pair in ReplicatedVisuals)
                if (pair.Key.OwnerId == ownerId) ExpiredVisualKeys.Add(pair.Key);
            int removed = 0;
            foreach (ReplicatedProjectileKey key in ExpiredVisualKeys)
            {
                // Keys whose instance was destroyed are skipped and not counted.
                if (!ReplicatedVisuals.TryGetValue(key, out EnemyProjectile projectile) || projectile == null) continue;
                projectile.Release(false, false, projectile.transform.position, false);
                removed++;
            }
            ReplicatedVisualDisconnectReleases += removed;
            return removed;
        }
        /// <summary>
        /// Draws a two-segment bent trail from the resolution point to the socket through a raised,
        /// role-offset apex. Returns false and counts a late skip when the age is 0.22 s or more,
        /// which matches the trail duration. The travel direction is flattened and falls back to
        /// the socket line, then to world forward.
        /// </summary>
        public static bool PresentBossRuneSocketConvergence(Vector3 resolutionPoint, Vector3 socketPoint,
            Vector3 travelDirection, HeroRoleId role, BossRuneCharacterReaction reaction, float presentationAge)
        {
            presentationAge = Mathf.Max(0f, presentationAge);
            MaximumBossRuneSocketConvergencePresentationAge =
                Mathf.Max(MaximumBossRuneSocketConvergencePresentationAge, presentationAge);
            if (presentationAge >= 0.22f) { BossRuneSocketConvergenceLateSkips++; return false; }
            travelDirection.y = 0f;
            if (travelDirection.sqrMagnitude < 0.001f) travelDirection = socketPoint - resolutionPoint;
            travelDirection = travelDirection.sqrMagnitude < 0.001f ? Vector3.forward : travelDirection.normalized;
            Vector3 start = resolutionPoint;
            Vector3 line = socketPoint - start;
            float distance = line.magnitude;
            // Long paths keep only their last 1.4 units. Example: a resolution point 3 units away
            // starts the trail 1.4 units before the socket.
            if (distance > 1.4f)
            {
                start = socketPoint - line.normalized * 1.4f;
                line = socketPoint - start;
                distance = 1.4f;
            }
            else if (distance < 0.32f)
            {
                // Very short paths get a synthetic start 0.62 behind the socket along travel and
                // 0.08 up, giving a length of about 0.625.
                start = socketPoint - travelDirection * 0.62f + Vector3.up * 0.08f;
                line = socketPoint - start;
                distance = line.magnitude;
            }
            Vector3 horizontal = Vector3.Cross(Vector3.up, line.normalized);
            float lumiSign = -0.12f, bramSign = 0.08f;
            // Lateral apex offset by role: Lumi -0.12, Bram 0.08, any other role 0.24.
            float sign = role == HeroRoleId.Lumi ? lumiSign : role == HeroRoleId.Bram ? bramSign : 0.24f;
            Vector3 middle = Vector3.Lerp(start, socketPoint, 0.54f);
            // Lift is 14% of the length, clamped to 0.1–0.28, plus 0.1 for Nox. Example: 1.4 gives
            // 0.196, or 0.296 for Nox; 0.5 gives 0.07, clamped to 0.1.
            float lift = Mathf.Clamp(distance * 0.14f, 0.1f, 0.28f)
                + (role == HeroRoleId.Nox ? 0.1f : 0f);
            Vector3 apex = middle + Vector3.up * lift + horizontal * sign;
            Color accent = HeroRoleCatalog.Get(role).AccentColor;
            Color tint = reaction switch
            {
                BossRuneCharacterReaction.HitStagger => Color.Lerp(accent, new Color(1f, 0.2f, 0.06f), 0.42f),
                BossRuneCharacterReaction.InterceptGuard => Color.Lerp(accent, new Color(1f, 0.82f, 0.22f), 0.36f),
                _ => Color.Lerp(accent, new Color(0.18f, 0.9f, 1f), 0.5f)
            };
            // Bram draws thickest and Nox thinnest; the second segment is 78% of the first's
            // width.
            float width = role == HeroRoleId.Bram ? 0.13f : role == HeroRoleId.Nox ? 0.07f : 0.09f;
            CombatVfx.WeaponTrail(start, apex, Color.Lerp(tint, Color.white, 0.18f), width, 0.22f, presentationAge);
            CombatVfx.WeaponTrail(apex, socketPoint, tint, width * 0.78f, 0.22f, presentationAge);
            BossRuneSocketConvergencePresentations++;
            BossRuneSocketConvergenceSegments += 2;
            // One bit per role id, so the mask shows which roles have had a convergence drawn.
            BossRuneSocketConvergenceRoleMask |= 1 << (int)role;
            MinimumBossRuneSocketConvergenceLength = Mathf.Min(MinimumBossRuneSocketConvergenceLength, distance);
            if (role == HeroRoleId.Nox)
                MinimumNoxBossRuneSocketConvergenceMidpointClearance =
                    Mathf.Min(MinimumNoxBossRuneSocketConvergenceMidpointClearance, Vector3.Distance(middle, apex));
            LastBossRuneSocketConvergenceEndpoint = socketPoint;
            return true;
        }
        /// <summary>
        /// Drops tombstones whose deadline has passed; realtimeSinceStartup is unaffected by time
        /// scale.
        /// </summary>
        static void PruneRecentlyAutoExpiredVisuals()
        {
            if (RecentlyAutoExpiredVisuals.Count == 0) return;
            float now = Time.realtimeSinceStartup;
            ExpiredVisualKeys.Clear();
            foreach (KeyValuePair<ReplicatedProjectileKey, float> pair in RecentlyAutoExpiredVisuals)
                if (pair.Value <= now) ExpiredVisualKeys.Add(pair.Key);
            foreach (ReplicatedProjectileKey key in ExpiredVisualKeys) RecentlyAutoExpiredVisuals.Remove(key);
        }
        /// <summary>
        /// Dodge takes precedence when both flags are set; neither flag means an expiry burst. Only
        /// replicated calls bump the counters, and mobile platforms emit fewer particles.
        /// </summary>
        static void PlayResolutionPresentation(Vector3 point, bool hit, bool dodged, bool replicated)
        {
            if (dodged)
            {
                Color color = new Color(0.28f, 0.9f, 1f);
                CombatVfx.Ring(point, color, 1.45f, 0.28f);
                CombatVfx.Ring(point + Vector3.up * 0.08f, Color.white, 0.72f, 0.18f);
                CombatVfx.Burst(point + Vector3.up * 0.18f, Color.Lerp(color, Color.white, 0.3f),
                    Application.isMobilePlatform ? 5 : 8, 1.5f, 0.22f);
                CombatFeedback.PlayAt(CombatCue.PerfectDodge, point);
                if (replicated) ReplicatedDodgeResolutionPresentations++;
            }
            else if (hit)
            {
                Color color = new Color(1f, 0.24f, 0.06f);
                CombatVfx.Impact(point + Vector3.up * 0.12f, Color.Lerp(color, Color.white, 0.18f), 0.32f, 0.16f);
                CombatVfx.Slash(point + Vector3.up * 0.16f, color, 1, 0.65f);
                CombatVfx.Burst(point + Vector3.up * 0.12f, Color.Lerp(color, new Color(1f, 0.72f, 0.16f), 0.42f),
                    Application.isMobilePlatform ? 5 : 9, 0.7f, 0.22f, 0f, false, 0.4f, 2f, 0.65f);
                if (replicated) ReplicatedHitResolutionPresentations++;
            }
            else
            {
                Color color = new Color(0.72f, 0.2f, 0.035f);
                CombatVfx.Burst(point + Vector3.up * 0.1f, color, Application.isMobilePlatform ? 3 : 6,
                    0.35f, 0.22f, 0f, false, 0.3f, 2.2f, 0.45f);
                if (replicated) ReplicatedExpiryResolutionPresentations++;
            }
        }
        /// <summary>
        /// Shared spawn path: takes a pooled or new instance, resets its transform, materials and
        /// every per-lease field, clamps speed and lifetime, restarts the tail, plays the flight
        /// cue, and registers valid replicated keys.
        /// </summary>
        static void SpawnInternal(AscentGame game, Vector3 position, Vector3 direction, float damage,
            bool authoritative, float speed, float lifetime, NetworkEnemyAgent owner,
            int networkSequence, ReplicatedProjectileKey replicatedKey)
        {
            EnemyProjectile projectile = null;
            while (Pool.Count > 0 && projectile == null) projectile = Pool.Pop();
            if (projectile == null) projectile = Create();
            projectile.DevelopmentLastStep = default;
            projectile.DevelopmentLeaseReleases = 0;
            Color color = EnemyRunePresentation.Ember;
            Color hollow = EnemyRunePresentation.Direction;
            CombatVfxQuality.Profile quality = CombatVfxQuality.Active;
            projectile.transform.position = position;
            projectile.transform.rotation = Quaternion.LookRotation(direction.sqrMagnitude > 0.01f ? direction : Vector3.forward, Vector3.up);
            projectile.transform.localScale = Vector3.one * 0.38f;
            projectile.coreRenderer.enabled = false;
            RuntimeMaterials.ApplyGlow(projectile.prismRenderer, color, 0.45f);
            for (int i = 0; i < projectile.runeRenderers.Length; i++)
            {
                // Renderers 0–3 are the prongs and are always active; 4 and 5 are the halos, shown
                // only when the quality profile enables secondary rings.
                projectile.runeRenderers[i].gameObject.SetActive(i < 4 || quality.SecondaryRings);
                RuntimeMaterials.ApplyGlow(projectile.runeRenderers[i], i < 4 ? color : new Color(1f, 0.42f, 0.08f), i < 4 ? 0.7f : 0.35f);
            }
            for (int i = 0; i < projectile.directionRenderers.Length; i++) RuntimeMaterials.ApplyGlow(projectile.directionRenderers[i], hollow, 0.65f);
            projectile.gameObject.SetActive(true);
            projectile.Game = game;
            projectile.Direction = direction.normalized;
            projectile.Damage = damage;
            projectile.authoritative = authoritative;
            projectile.approachWarned = false;
            // Clamps keep the bolt moving and alive. Example: speed 0 becomes 0.1 and lifetime 0
            // becomes 0.01, so it expires on the first Update.
            projectile.speed = Mathf.Max(0.1f, speed);
            projectile.lifetime = Mathf.Max(0.01f, lifetime);
            projectile.trailTimer = 0f;
            projectile.networkOwner = owner;
            projectile.networkSequence = networkSequence;
            projectile.replicatedKey = replicatedKey;
            projectile.developmentNaturalRuneObserved = false;
            projectile.developmentTimingHeld = false;
            DevelopmentSpawnObserver?.Invoke(projectile);
            projectile.runeSpinRoot.localRotation = Quaternion.identity;
            projectile.SetApproachEmphasis(false);
            projectile.UpdateDirectionContrast();
            // Caps the tail at about 0.85 units of travel. Example: speed 8 gives 0.85/8 = 0.106,
            // capped to 0.1; speed 12 gives about 0.071.
            projectile.flightTail.time = Mathf.Min(0.1f, 0.85f / projectile.speed);
            // Clearing before re-enabling keeps the tail from linking to points left from an
            // earlier lease.
            projectile.flightTail.Clear();
            projectile.flightTail.enabled = true;
            projectile.flightTail.emitting = true;
            CombatFeedback.PlayAt(CombatCue.EnemyRuneFlight, position);
            if (replicatedKey.IsValid)
            {
                // Indexer assignment, so a replacement for the same key overwrites the entry; the
                // peak tracks the largest simultaneous count.
                ReplicatedVisuals[replicatedKey] = projectile;
                ReplicatedVisualPeak = Mathf.Max(ReplicatedVisualPeak, ReplicatedVisuals.Count);
                ReplicatedGlyphsPresented++;
                if (projectile.DirectionalSilhouetteReady)
                    ReplicatedDirectionalGlyphsPresented++;
                ReplicatedLaunchCues++;
            }
        }

        /// <summary>
        /// Builds a fresh instance without pooling it; the caller activates it or pushes it. The
        /// sphere's collider is removed, so contacts come only from segment queries.
        /// </summary>
        static EnemyProjectile Create()
        {
            DevelopmentCreatedCount++;
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            go.name = "Riftling Rune";
            Collider col = go.GetComponent<Collider>();
            if (col != null) Object.Destroy(col);
            EnemyProjectile projectile = go.AddComponent<EnemyProjectile>();
            projectile.coreRenderer = go.GetComponent<Renderer>();
            projectile.BuildRuneGeometry();
            return projectile;
        }

        /// <summary>
        /// Spin parts go under runeSpinRoot so only they rotate. Direction parts attach to the bolt
        /// itself, which Update keeps facing Direction, so they stay aligned with flight.
        /// </summary>
        void BuildRuneGeometry()
        {
            GameObject spinRoot = new GameObject("Enemy Rune Spin Root");
            spinRoot.transform.SetParent(transform, false);
            runeSpinRoot = spinRoot.transform;
            GameObject prism = CreateRunePart(PrimitiveType.Cube, "Enemy Rune Prism", runeSpinRoot,
                Vector3.zero, new Vector3(0.72f, 0.72f, 0.72f), Quaternion.Euler(35f, 45f, 25f));
            prismRenderer = prism.GetComponent<Renderer>();
            prism.GetComponent<MeshFilter>().sharedMesh = EnemySignatureMeshes.Rune;
            prism.transform.localScale = new Vector3(0.85f, 1.3f, 0.85f);
            prism.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            runeRenderers = new Renderer[6];
            // Four prongs on a 1.12 radius in the local XY plane at 90° steps, each turned by
            // angle − 90 so its long axis points outward. Example: i = 1 sits at (0, 1.12, 0).
            for (int i = 0; i < 4; i++)
            {
                float angle = i * 90f;
                float radians = angle * Mathf.Deg2Rad;
                Vector3 pos = new Vector3(Mathf.Cos(radians) * 1.12f, Mathf.Sin(radians) * 1.12f, 0f);
                GameObject prong = CreateRunePart(PrimitiveType.Cube, $"Enemy Rune Prong {i + 1}", runeSpinRoot, pos,
                    new Vector3(0.18f, 0.62f, 0.16f), Quaternion.Euler(0f, 0f, angle - 90f));
                runeRenderers[i] = prong.GetComponent<Renderer>();
            }
            GameObject halo = CreateRunePart(PrimitiveType.Cylinder, "Enemy Rune Halo 1", runeSpinRoot,
                Vector3.zero, new Vector3(1.55f, 0.035f, 1.55f), Quaternion.Euler(90f, 0f, 0f));
            runeRenderers[4] = halo.GetComponent<Renderer>();
            GameObject halo2 = CreateRunePart(PrimitiveType.Cylinder, "Enemy Rune Halo 2", runeSpinRoot,
                Vector3.zero, new Vector3(1.3f, 0.025f, 1.3f), Quaternion.Euler(0f, 0f, 90f));
            runeRenderers[5] = halo2.GetComponent<Renderer>();
            halo.GetComponent<MeshFilter>().sharedMesh = EnemyRunePresentation.HollowHalo;
            halo2.GetComponent<MeshFilter>().sharedMesh = EnemyRunePresentation.HollowHalo;
            directionRenderers = new Renderer[3];
            GameObject spine = CreateRunePart(PrimitiveType.Cube, "Enemy Rune Direction Spine", transform,
                new Vector3(0f, 0f, 0.95f), new Vector3(0.18f, 0.12f, 1.45f), Quaternion.identity);
            directionRenderers[0] = spine.GetComponent<Renderer>();
            GameObject leftWing = CreateRunePart(PrimitiveType.Cube, "Enemy Rune Direction Wing L", transform,
                new Vector3(-0.36f, 0f, 1.72f), new Vector3(0.12f, 0.14f, 0.72f), Quaternion.Euler(0f, 42f, 0f));
            directionRenderers[1] = leftWing.GetComponent<Renderer>();
            GameObject rightWing = CreateRunePart(PrimitiveType.Cube, "Enemy Rune Direction Wing R", transform,
                new Vector3(0.36f, 0f, 1.72f), new Vector3(0.12f, 0.14f, 0.72f), Quaternion.Euler(0f, -42f, 0f));
            directionRenderers[2] = rightWing.GetComponent<Renderer>();
            Material unlit = Resources.Load<Material>("Materials/AscentMobileTint");
            if (unlit != null)
            {
                // Dark unlit copy drawn at render queue 1999, just before default geometry, so the
                // scaled borders sit behind the ember direction parts as an outline.
                directionBorderMaterial = new Material(unlit) { name = "Hostile Rune Direction Border",
                    color = new Color(0.018f, 0.009f, 0.008f), renderQueue = 1999 };
                directionBorderMaterial.SetColor("_EmissionColor", Color.black);
                directionBorderMaterial.SetFloat("_Metallic", 0f); directionBorderMaterial.SetFloat("_Smoothness", 0f);
                directionBorderMaterial.SetFloat("_RimStrength", 0f); directionBorderMaterial.SetFloat("_SurfaceVariation", 0f);
                directionBorders = new Renderer[directionRenderers.Length];
                for (int i = 0; i < directionBorders.Length; i++)
                {
                    // Each border shares its direction part's mesh; UpdateDirectionContrast places
                    // and scales it every frame.
                    GameObject border = new GameObject("Enemy Rune Direction Border " + i, typeof(MeshFilter), typeof(MeshRenderer));
                    border.transform.SetParent(transform, false);
                    border.GetComponent<MeshFilter>().sharedMesh = directionRenderers[i].GetComponent<MeshFilter>().sharedMesh;
                    directionBorders[i] = border.GetComponent<Renderer>();
                    directionBorders[i].sharedMaterial = directionBorderMaterial;
                }
            }
            // The tail starts disabled and not emitting; SpawnInternal turns it on per lease and
            // Release turns it off.
            GameObject tailObject = new GameObject("Hostile Ember Flight Tail");
            tailObject.transform.SetParent(transform, false);
            flightTail = tailObject.AddComponent<TrailRenderer>();
            flightTail.time = 0.1f;
            flightTail.minVertexDistance = 0.035f;
            flightTail.startWidth = 0.07f;
            flightTail.endWidth = 0f;
            flightTail.numCapVertices = 2;
            flightTail.startColor = EnemyRunePresentation.Ember;
            flightTail.endColor = new Color(1f, 0.24f, 0.045f, 0f);
            flightTail.emitting = false;
            flightTail.enabled = false;
            RuntimeMaterials.ApplyGlow(flightTail, EnemyRunePresentation.Ember, 1.2f);
            // Passing true includes inactive children, so the halos get shadows disabled even when
            // hidden.
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
            {
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }
        }

        /// <summary>
        /// Creates a primitive under the parent with the given local pose and strips its collider.
        /// </summary>
        static GameObject CreateRunePart(PrimitiveType primitiveType, string name, Transform parent,
            Vector3 localPosition, Vector3 localScale, Quaternion localRotation)
        {
            GameObject part = GameObject.CreatePrimitive(primitiveType);
            part.name = name;
            part.transform.SetParent(parent, false);
            part.transform.localPosition = localPosition;
            part.transform.localScale = localScale;
            part.transform.localRotation = localRotation;
            Collider col = part.GetComponent<Collider>();
            if (col != null) Object.Destroy(col);
            return part;
        }
        /// <summary>
        /// Per frame: move with optional ground clip, advance timers, warn on approach, sweep for
        /// party damage, then end on ground contact or expiry. The party sweep runs before the
        /// ground check, so a bolt touching both on the same frame resolves as a party result.
        /// </summary>
        void Update()
        {
            if (developmentTimingHeld) return;
            Vector3 start = transform.position;
            // Example: speed 8 at 1/60 s moves 0.133 units.
            Vector3 requested = start + Direction * speed * Time.deltaTime;
            Vector3 end = requested;
            RuneGroundSurface contactSurface = null;
            RuneGroundSurface.DevelopmentContactGeometry contactGeometry = default;
            // Only authoritative bolts with a game clip against ground; visual and replicated
            // bolts pass through it and end only by expiry or a resolve message.
            bool groundContact = authoritative && Game != null
                && RuneGroundSurface.TryClip(start, requested, out end, out contactSurface, out contactGeometry);
            transform.position = end;
            transform.rotation = Quaternion.LookRotation(Direction.sqrMagnitude > 0.01f ? Direction : Vector3.forward, Vector3.up);
            // 260° per second around the flight axis, scaled by the accessibility motion setting.
            runeSpinRoot?.Rotate(0f, 0f, 260f * Time.deltaTime * AccessibilitySettings.MotionScale, Space.Self);
            lifetime -= Time.deltaTime;
            trailTimer -= Time.deltaTime;
            if (trailTimer <= 0f)
            {
                trailTimer = Application.isMobilePlatform ? 0.14f : 0.075f;
                if (replicatedKey.IsValid) ReplicatedTrailSamples++;
            }
            if (DevelopmentGroundFixtureActive)
                DevelopmentLastStep = new DevelopmentFlightStep { Frame = Time.frameCount,
                    Updates = DevelopmentLastStep.Updates + 1, From = start, Requested = requested, To = end,
                    Delta = Time.deltaTime, Remaining = lifetime, Ground = groundContact,
                    Surface = contactSurface != null ? contactSurface.GetInstanceID() : 0 };
            DevelopmentObserveNaturalRuneActors(start, end, false);
            if (DevelopmentGroundFixtureActive && replicatedKey.IsValid)
                RuneGroundLoopbackProbe.RecordVisualStep(this);
            // Once per lease, coming within 4.2 units of any party member's center replays the
            // flight cue and widens the direction markers.
            float partyDistance = ClosestPartyDistance(end);
            if (!approachWarned && partyDistance <= 4.2f)
            {
                approachWarned = true;
                SetApproachEmphasis(true);
                CombatFeedback.PlayAt(CombatCue.EnemyRuneFlight, end);
                if (replicatedKey.IsValid) ReplicatedApproachWarnings++;
            }

            if (authoritative && Game != null)
            {
                // The scope carries the owner and sequence for the damage call and is disposed at
                // block end, including on the early return.
                using (NetworkEnemyAgent.DevelopmentRuneDamageOriginScope originScope =
                       NetworkEnemyAgent.DevelopmentBeginRuneDamageOrigin(networkOwner, networkSequence))
                {
                    if (developmentNaturalRuneObserved)
                        DevelopmentRecordNaturalRuneCollision("projectile-before-original-collision",
                            $"from={start.ToString("F6")} to={end.ToString("F6")} requestedDamage={Damage:R}");
                    // Sweeps start→end with radius 0.85, using the clipped end, so a bolt stopped
                    // by ground cannot hit beyond it.
                    HostileProjectileResolution resolution = Game.DamageFirstPartyAlongSegment(
                        start, end, 0.85f, Damage, out ulong hitClientId, out HeroRoleId? resolvedRole);
                    if (DevelopmentGroundFixtureActive)
                    {
                        DevelopmentFlightStep sampled = DevelopmentLastStep;
                        sampled.PartyQueries++;
                        sampled.Resolution = resolution;
                        DevelopmentLastStep = sampled;
                    }
                    if (developmentNaturalRuneObserved)
                        DevelopmentRecordNaturalRuneCollision("projectile-after-original-collision",
                            $"resolution={resolution} resolvedRole={resolvedRole}");
                    if (resolution == HostileProjectileResolution.Hit
                        && resolvedRole == Game.Player?.Role.Id)
                        DevelopmentLocalPlayerHitResolutions++;
                    if (resolution == HostileProjectileResolution.Dodged
                        && resolvedRole == Game.Player?.Role.Id)
                        DevelopmentLocalPlayerDodgeResolutions++;
                    // Any party outcome ends the bolt and notifies the owning agent with the hit
                    // client id and role; no effect is played here.
                    if (resolution != HostileProjectileResolution.None)
                    {
                        Release(resolution == HostileProjectileResolution.Hit, resolution == HostileProjectileResolution.Dodged, end, true,
                            hitClientId, resolvedRole);
                        return;
                    }
                }
            }
            // Ground contact plays the unreplicated expiry burst and reports a non-hit, non-dodge
            // outcome to the owner.
            if (groundContact)
            {
                if (developmentNaturalRuneObserved)
                {
                    Bounds bounds = contactSurface.GetComponent<Renderer>().bounds;
                    Debug.Log(string.Format(
                        "[NaturalRuneGroundContact] pid={0} frame={1} enemy={2} release={3} projectile={4} surface={5} surfaceName={6} boundsCenter={7} boundsSize={8} from={9} requestedTo={10} point={11} lifetimeRemaining={12:R} originalPartyResolution=None hit=False dodged=False additionalDamage=False meshContact=True physicsContact=False authoritative=True",
                        Process.GetCurrentProcess().Id, Time.frameCount, developmentNaturalRuneEnemy,
                        developmentNaturalRuneRelease, GetInstanceID(), contactSurface.GetInstanceID(),
                        contactSurface.name.Replace(' ', '_'), bounds.center.ToString("F6"),
                        bounds.size.ToString("F6"), start.ToString("F6"), requested.ToString("F6"),
                        end.ToString("F6"), lifetime));
                    contactGeometry.Record(developmentNaturalRuneEnemy, developmentNaturalRuneRelease, GetInstanceID());
                    NormalExpeditionProbe.DevelopmentCaptureRuneGroundContact();
                }
                PlayResolutionPresentation(end, false, false, false);
                Release(false, false, end, true);
                return;
            }
            // For replicated visuals, a 1.25 s tombstone makes the authority's later expiry
            // resolve skip its duplicate burst.
            if (lifetime <= 0f)
            {
                bool replicated = replicatedKey.IsValid;
                if (replicated)
                {
                    ReplicatedVisualAutoExpirations++;
                    PruneRecentlyAutoExpiredVisuals();
                    RecentlyAutoExpiredVisuals[replicatedKey] = Time.realtimeSinceStartup + 1.25f;
                }
                PlayResolutionPresentation(end, false, false, replicated);
                Release(false, false, end, true);
            }
        }

        /// <summary>
        /// Scales the direction parts' x extents by 1.45 while approaching. Example: the spine goes
        /// from 0.18 to 0.261, and the wings from 0.12 to 0.174.
        /// </summary>
        void SetApproachEmphasis(bool approaching)
        {
            float lengthen = approaching ? 1.45f : 1f;
            directionRenderers[0].transform.localScale = new Vector3(0.18f * lengthen, 0.12f, 1.45f);
            for (int i = 1; i < directionRenderers.Length; i++)
                directionRenderers[i].transform.localScale = new Vector3(0.12f * lengthen, 0.14f, 0.72f);
        }
        /// <summary>
        /// Runs after Update's movement, so borders follow the parts' final positions for the
        /// frame.
        /// </summary>
        void LateUpdate() => UpdateDirectionContrast();
        /// <summary>
        /// Places each border 0.055 along the camera's forward from its part, so it sits just
        /// behind it from the viewer's side, and scales it by 1.9, 1.7 and 1.08 so it shows around
        /// the part.
        /// </summary>
        void UpdateDirectionContrast()
        {
            if (directionBorders == null) return;
            if (presentationCamera == null) presentationCamera = Camera.main;
            if (presentationCamera == null) return;
            Vector3 offset = presentationCamera.transform.forward * 0.055f;
            for (int i = 0; i < directionBorders.Length; i++)
            {
                Transform part = directionRenderers[i].transform, border = directionBorders[i].transform;
                border.SetPositionAndRotation(part.position + offset, part.rotation);
                border.localScale = Vector3.Scale(part.localScale, new Vector3(1.9f, 1.7f, 1.08f));
            }
        }
        /// <summary>
        /// Nearest center, 0.45 above the feet, among networked players with health, the undefeated
        /// local player and non-downed companions; float.MaxValue when none qualify, so no warning
        /// fires.
        /// </summary>
        float ClosestPartyDistance(Vector3 position)
        {
            float closest = float.MaxValue;
            foreach (CoopNetworkPlayer coop in CoopNetworkPlayer.ActivePlayers)
                if (coop != null && coop.Health > 0f)
                    closest = Mathf.Min(closest, Vector3.Distance(position, coop.transform.position + Vector3.up * 0.45f));
            if (Game?.Player != null && !Game.Player.IsDefeated)
                closest = Mathf.Min(closest, Vector3.Distance(position, Game.Player.transform.position + Vector3.up * 0.45f));
            if (Game != null)
                foreach (CoopCompanion companion in Game.Companions)
                    if (companion != null && !companion.IsDowned)
                        closest = Mathf.Min(closest, Vector3.Distance(position, companion.transform.position + Vector3.up * 0.45f));
            return closest;
        }
        /// <summary>
        /// Notifies the owner before clearing the owner fields, unregisters the replicated key,
        /// empties the tail, then deactivates and pools the instance. Damage, speed, direction and
        /// the authoritative flag are left for the next spawn to overwrite.
        /// </summary>
        void Release(bool hit, bool dodged, Vector3 point, bool notifyAuthority,
            ulong resolvedClientId = ulong.MaxValue, HeroRoleId? resolvedRole = null)
        {
            if (DevelopmentGroundFixtureActive) DevelopmentLeaseReleases++;
            if (developmentNaturalRuneObserved)
            {
                Debug.Log(string.Format(
                    "[NaturalRuneProjectileEnd] pid={0} frame={1} stamp={2} frequency={3} enemy={4} release={5} projectile={6} hit={7} dodged={8} notifyAuthority={9} resolvedRole={10} frames={11} actorSamples={12} minimumVerticalGap={13:R} lifetimeRemaining={14:R} point={15} playerHealth={16:R} readOnly=True currentPositions=True partyRulesChanged=False groundTermination=True",
                    Process.GetCurrentProcess().Id, Time.frameCount, Stopwatch.GetTimestamp(), Stopwatch.Frequency,
                    developmentNaturalRuneEnemy, developmentNaturalRuneRelease, GetInstanceID(), hit, dodged,
                    notifyAuthority, resolvedRole, developmentNaturalRuneFrames, developmentNaturalRuneActorSamples,
                    developmentNaturalRuneMinimumVerticalGap, lifetime, point.ToString("F6"), Game?.Player?.Health));
                developmentNaturalRuneObserved = false;
            }
            // Visual bolts and local bolts without an owner never report.
            if (notifyAuthority && networkOwner != null && networkSequence > 0)
                networkOwner.ResolveRuneProjectile(networkSequence, point, hit, dodged, resolvedClientId, resolvedRole);
            if (replicatedKey.IsValid) ReplicatedVisuals.Remove(replicatedKey);
            flightTail.emitting = false;
            flightTail.Clear();
            flightTail.enabled = false;
            Game = null;
            networkOwner = null;
            networkSequence = 0;
            replicatedKey = default;
            gameObject.SetActive(false);
            Pool.Push(this);
        }
        /// <summary>
        /// Destroys the trail's material and this instance's border material; a pooled reference
        /// left in the stack is then skipped by SpawnInternal's null check.
        /// </summary>
        void OnDestroy()
        {
            if (replicatedKey.IsValid) ReplicatedVisuals.Remove(replicatedKey);
            if (flightTail != null && flightTail.sharedMaterial != null) Destroy(flightTail.sharedMaterial);
            if (directionBorderMaterial != null) Destroy(directionBorderMaterial);
        }

        /// <summary>
        /// Identity of a replicated bolt; default has sequence 0 and is invalid. The hash XORs the
        /// owner's low word times 397, its high word and the sequence.
        /// </summary>
        readonly struct ReplicatedProjectileKey : IEquatable<ReplicatedProjectileKey>
        {
            readonly ulong ownerId;
            readonly int sequence;
            public ulong OwnerId => ownerId;
            public bool IsValid => sequence > 0;
            public ReplicatedProjectileKey(ulong ownerId, int sequence)
            {
                this.ownerId = ownerId;
                this.sequence = sequence;
            }
            public bool Equals(ReplicatedProjectileKey other) => ownerId == other.ownerId && sequence == other.sequence;
            public override bool Equals(object obj) => obj is ReplicatedProjectileKey other && Equals(other);
            public override int GetHashCode() => (int)ownerId * 397 ^ (int)(ownerId >> 32) ^ sequence;
        }
        /// <summary>
        /// Snapshot of one Update: positions before, requested and after clipping, time step,
        /// remaining lifetime, ground contact and surface id, party query count and resolution.
        /// </summary>
        internal struct DevelopmentFlightStep
        {
            internal int Frame, Updates, PartyQueries, Surface;
            internal Vector3 From, Requested, To;
            internal float Delta, Remaining;
            internal bool Ground;
            internal HostileProjectileResolution Resolution;
        }
    }
}
