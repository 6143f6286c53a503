/*
 * Pools and animates small reward shards that fly from a defeat point to the player. SpawnBurst
 * picks the count, colors and compact styling, fires one CombatVfx burst and calls SpawnOne for
 * each shard. SpawnOne reuses an instance from the shared static stack or builds a cube, then
 * resets its mesh, motion and glow. Each shard's Update first arcs under gravity for a staggered
 * delay and then homes on the target with rising speed. On arrival it plays pickup effects, and
 * Release hides it and pushes it back on the stack. A coroutine behind a command-line flag drives
 * these paths at fixed frame rates and checks counts, materials, pausing and camera framing.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Bririno.Ascent
{
    public sealed class RiftShardReward : MonoBehaviour
    {
        /// <summary>
        /// Shared by all shards; an instance is pushed here only by Release, and its active flag
        /// keeps it from being pushed twice.
        /// </summary>
        private static readonly Stack<RiftShardReward> Pool = new Stack<RiftShardReward>();
        /// <summary>
        /// These static counters are read by RewardShardReadabilityProbe to compare arrivals and
        /// accents across passes.
        /// </summary>
        internal static int DevelopmentCompactBursts { get; private set; }
        internal static bool DevelopmentLegacyRewardPresentation;
        internal static bool DevelopmentLegacyRewardShape;
        internal static int DevelopmentArrivals { get; private set; }
        internal static int DevelopmentPickupAccents { get; private set; }

        private Transform target;
        private Vector3 velocity;
        private float delay;
        private float elapsed;
        private float homingSpeed;
        private bool active;
        private bool compactPickup;
        /// <summary>
        /// Component on the target that rations compact pickup effects; every compact shard aimed
        /// at the same target shares it.
        /// </summary>
        private RewardPickupAccent pickupAccent;
        private MeshFilter meshFilter;
        /// <summary>
        /// The primitive's cube mesh, kept so a reused shard can switch back from the crystal
        /// shape.
        /// </summary>
        private Mesh originalCube;

        public static void SpawnBurst(AscentGame game, Vector3 origin, bool boss, bool compact = true)
        {
            if (game?.Player == null) return;
            // Bosses drop 12 shards (7 on mobile), other enemies 4 (2 on mobile).
            int count = boss ? Application.isMobilePlatform ? 7 : 12 : Application.isMobilePlatform ? 2 : 4;
            Color cyan = boss ? new Color(1, 0.55f, 0.18f) : new Color(0.25f, 0.88f, 1);
            Color violet = boss ? new Color(1, 0.2f, 0.55f) : new Color(0.72f, 0.3f, 1);
            // A boss burst or DevelopmentLegacyDeathVfx forces the full-size burst.
            compact &= !boss;
            compact &= !CombatVfx.DevelopmentLegacyDeathVfx;
            if (compact) DevelopmentCompactBursts++;
            CombatVfx.Burst(origin + Vector3.up, cyan, boss ? 9 : 4, compact ? 0.45f : boss ? 1.8f : 0.8f, 0.22f, 0, false,
                compact ? 0.45f : 1, compact ? 2 : 1, compact ? 0.65f : 1);
            // The compact pickup also needs DevelopmentLegacyRewardPresentation to be off; shard
            // colors alternate cyan and violet by index.
            bool compactPickup = compact;
            compactPickup &= !DevelopmentLegacyRewardPresentation;
            for (int i = 0; i < count; i++) SpawnOne(game.Player.transform, origin, i, count, boss, i % 2 == 0 ? cyan : violet, compactPickup);
        }

        private static void SpawnOne(Transform target, Vector3 origin, int index, int count, bool boss, Color color, bool compactPickup)
        {
            RiftShardReward reward = null;
            while (Pool.Count > 0 && reward == null) reward = Pool.Pop();
            if (reward == null)
            {
                var cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
                cube.name = "Rift Reward Shard";
                // The collider is removed so shards take no part in physics.
                var collider = cube.GetComponent<Collider>(); if (collider != null) Destroy(collider);
                reward = cube.AddComponent<RiftShardReward>();
                reward.meshFilter = cube.GetComponent<MeshFilter>();
                reward.originalCube = reward.meshFilter.sharedMesh;
            }
            bool useCrystal = compactPickup;
            useCrystal &= !DevelopmentLegacyRewardShape;
            // The mesh is set on every spawn because a pooled shard may still carry the other
            // shape from its last use.
            reward.meshFilter.sharedMesh = useCrystal ? RewardShardGeometry.Crystal : reward.originalCube;
            // Spreads launch directions evenly around a circle; with 4 shards they are 0, 90, 180
            // and 270 degrees.
            float angle = index * Mathf.PI * 2 / count;
            reward.target = target;
            reward.transform.position = origin + Vector3.up * (boss ? 1.4f : 0.75f);
            reward.transform.rotation = Quaternion.Euler(index * 31, index * 47, index * 19);
            reward.transform.localScale = Vector3.one * (boss ? 0.26f : 0.16f);
            // The upward part cycles through 0.7, 0.88 and 1.06 by index % 3, then everything is
            // scaled by 2.25 (3.5 for bosses), so shards leave at different heights.
            reward.velocity = new Vector3(Mathf.Cos(angle), 0.7f + index % 3 * 0.18f, Mathf.Sin(angle)) * (boss ? 3.5f : 2.25f);
            // Staggers homing: index 0 starts after 0.14 s and index 3 after 0.245 s. Resetting
            // elapsed restarts the timing for a reused shard.
            reward.delay = 0.14f + index * 0.035f; reward.elapsed = 0;
            reward.homingSpeed = boss ? 11 : 8.5f;
            reward.compactPickup = compactPickup;
            reward.pickupAccent = compactPickup ? target.GetComponent<RewardPickupAccent>() : null;
            // Added on demand, so every compact shard heading to that target shares one accent.
            if (compactPickup && reward.pickupAccent == null) reward.pickupAccent = target.gameObject.AddComponent<RewardPickupAccent>();
            var renderer = reward.GetComponent<Renderer>();
            // The compact color is darkened to 65% with glow 0.6. With a color whose peak is 1,
            // the emission peak is 0.65 × 0.6 = 0.39, the value the probe checks; the legacy path
            // peaks at 1.5, or 2 for bosses.
            RuntimeMaterials.ApplyGlow(renderer, compactPickup ? Color.Lerp(Color.black, color, 0.65f) : color, compactPickup ? 0.6f : boss ? 2 : 1.5f);
            if (compactPickup)
            {
                // renderer.material gives this renderer its own material instance, so these
                // settings stay off other renderers; HasProperty skips shaders that lack them.
                var material = renderer.material;
                if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 0.38f);
                if (material.HasProperty("_RimStrength")) material.SetFloat("_RimStrength", 0.1f);
            }
            reward.gameObject.SetActive(true);
            reward.active = true;
        }

        private void Update()
        {
            // deltaTime is zero while timeScale is 0, so shards freeze in place and no pickup
            // happens during a pause.
            if (!active || Time.deltaTime <= 0) return;
            elapsed += Time.deltaTime;
            transform.Rotate(180 * Time.deltaTime, 260 * Time.deltaTime, 120 * Time.deltaTime, Space.Self);
            if (elapsed < delay)
            {
                // Ballistic phase: gravity of 4.5 builds up and no target is needed yet.
                velocity += Vector3.down * (4.5f * Time.deltaTime);
                transform.position += velocity * Time.deltaTime;
                return;
            }
            // A lost target releases the shard without counting an arrival.
            if (target == null) { Release(); return; }
            Vector3 destination = target.position + Vector3.up * 0.78f;
            // Speed grows by 15 units per second each second, so a normal shard starting at 8.5
            // moves at 10 after 0.1 s and can catch a moving player.
            homingSpeed += Time.deltaTime * 15;
            transform.position = Vector3.MoveTowards(transform.position, destination, homingSpeed * Time.deltaTime);
            // Shards shrink toward 0.07 at 0.38 units per second while homing.
            transform.localScale = Vector3.MoveTowards(transform.localScale, Vector3.one * 0.07f, Time.deltaTime * 0.38f);
            // Arrival means being within sqrt(0.08), about 0.28 units, of a point 0.78 above the
            // target.
            if ((transform.position - destination).sqrMagnitude > 0.08f) return;
            // Non-compact shards always play an impact. A compact shard plays its burst only if
            // TryAcquire grants a pulse, so several shards landing together give one burst.
            bool compactAccent = !compactPickup || pickupAccent != null && pickupAccent.TryAcquire(Time.time);
            if (compactAccent)
            {
                if (compactPickup) CombatVfx.Burst(destination, new Color(0.25f, 0.78f, 1), 2, 0.18f, 0.22f, 0, false, 0.25f, 2, 0.45f);
                else CombatVfx.Impact(destination, new Color(0.42f, 0.9f, 1), 0.18f, 0.16f, 0, false);
            }
            // Every shard counts as an arrival; only those that played an effect count as accents.
            DevelopmentArrivals++; if (compactAccent) DevelopmentPickupAccents++;
            // The collect cue plays on every arrival, whether or not an accent played.
            CombatFeedback.Play(CombatCue.RewardCollect, false);
            Release();
        }

        public void Release()
        {
            // This guard keeps a second Release from pushing the same instance onto the pool
            // again.
            if (!active) return;
            active = false; target = null; pickupAccent = null;
            gameObject.SetActive(false);
            Pool.Push(this);
        }

        /// <summary>
        /// A destroyed shard still on the stack is later dropped by the null check in SpawnOne.
        /// </summary>
        private void OnDestroy() => active = false;
    }

    internal static class RewardShardReadabilityProbe
    {
        /// <summary>
        /// By default this finds only active objects, so hidden pooled shards are left out and the
        /// result counts shards in flight.
        /// </summary>
        private static RiftShardReward[] ActiveShards() => Object.FindObjectsByType<RiftShardReward>(FindObjectsSortMode.None);

        public static System.Collections.IEnumerator Run(AscentGame game, System.Action<bool, string> check)
        {
            // Runs only when the game is launched with this argument; otherwise the coroutine ends
            // at once.
            if (!System.Environment.GetCommandLineArgs().Contains("-ascentRewardShardReview")) yield break;
            var camera = Camera.main;
            var follow = camera.GetComponent<FollowCamera>();
            var feedback = camera.GetComponent<CombatCameraFeedback>();
            // Camera, time and score state is saved here and restored or compared later.
            bool followed = follow.enabled, shaken = feedback != null && feedback.enabled;
            float delta = Time.captureDeltaTime, scale = Time.timeScale;
            int currency = game.Shards, kills = game.DefeatedEnemies;
            var recipientA = new GameObject("Reward probe recipient A");
            var recipientB = new GameObject("Reward probe recipient B");
            var accentA = recipientA.AddComponent<RewardPickupAccent>();
            var accentB = recipientB.AddComponent<RewardPickupAccent>();
            try
            {
                // The accent checks expect one pulse per recipient per moment, independent
                // recipients, and a next pulse allowed somewhere between 0.1 and 0.121 s later or
                // when the clock goes backward.
                check(accentA.TryAcquire(10), "First pickup pulse is visible");
                for (int i = 0; i < 100; i++) check(!accentA.TryAcquire(10), "Simultaneous / paused pickup pulses coalesce: " + i);
                check(accentB.TryAcquire(10), "Different recipient has independent pickup pulse");
                check(!accentA.TryAcquire(10.1f) && accentA.TryAcquire(10.121f), "Pulse recovers only after short game-time interval");
                check(accentA.TryAcquire(0), "Pulse recovers if game clock is reset");
                // Toggling the recipient off and on is expected to reset its rationing.
                recipientA.SetActive(false); recipientA.SetActive(true);
                check(accentA.TryAcquire(0), "Re-enabled recipient has immediate first pulse");

                // captureDeltaTime fixes each frame's time step regardless of real frame rate; 120
                // frames at 1/60 lets the camera settle for two seconds.
                Time.captureDeltaTime = 1f / 60; Time.timeScale = 1;
                for (int i = 0; i < 120; i++) yield return null;
                check(camera.fieldOfView >= 45 && camera.transform.position.y - game.Player.transform.position.y > 6, "Reward review uses ordinary combat camera");
                // Follow and shake are turned off so the framing stays fixed for screenshots; this
                // is checked after each pass.
                follow.enabled = false; if (feedback != null) feedback.enabled = false;
                var viewPosition = camera.transform.position;
                var viewRotation = camera.transform.rotation;
                float fov = camera.fieldOfView;
                var ground = game.Player.transform.position + game.Player.transform.forward * 3;
                // Six normal bursts of 4 shards each (2 on mobile).
                int expected = Application.isMobilePlatform ? 12 : 24;
                foreach (int fps in new[] { 30, 60, 120 })
                {
                    Time.captureDeltaTime = 1f / fps;
                    for (int pass = 0; pass < 2; pass++)
                    {
                        // Pass 0 sets DevelopmentLegacyRewardPresentation, giving cubes, emission
                        // 1.5 and an accent per arrival; pass 1 gives compact crystals at 0.39
                        // with rationed accents.
                        RiftShardReward.DevelopmentLegacyRewardPresentation = pass == 0;
                        int arrivals = RiftShardReward.DevelopmentArrivals, accents = RiftShardReward.DevelopmentPickupAccents;
                        // Lays bursts in a 3 by 2 grid: i % 3 - 1 gives -1, 0, 1 sideways, i / 3 -
                        // 0.5 gives -0.5 or 0.5 forward, each times 0.65.
                        for (int i = 0; i < 6; i++) RiftShardReward.SpawnBurst(game, ground + game.Player.transform.right * ((i % 3 - 1) * 0.65f) + game.Player.transform.forward * ((i / 3 - 0.5f) * 0.65f), false, true);
                        check(ActiveShards().Length == expected, "Reward count preserved: " + fps + "/" + pass);
                        foreach (var shard in ActiveShards())
                        {
                            var material = shard.GetComponent<Renderer>().material;
                            // Reads as (mesh == Crystal) == (pass == 1): crystals only on the
                            // compact pass.
                            check(shard.GetComponent<MeshFilter>().sharedMesh == RewardShardGeometry.Crystal == (pass == 1), "Normal reward geometry on pooled reuse: " + fps + "/" + pass);
                            float peak = material.GetColor("_EmissionColor").maxColorComponent;
                            check(Mathf.Abs(peak - (pass == 0 ? 1.5f : 0.39f)) < 0.01f, "Normal shard emission restored on reuse: " + fps + "/" + pass);
                        }
                        // About a twelfth of a second of flight; at 60 fps that is 5 frames.
                        for (int i = 0; i < Mathf.RoundToInt(fps / 12f); i++) yield return new WaitForEndOfFrame();
                        if (fps == 60) Capture("Reward-flight-" + (pass == 0 ? "before" : "after"));
                        var frozen = ActiveShards();
                        var positions = frozen.Select(s => s.transform.position).ToArray();
                        // With timeScale 0 for three frames, each shard must stay active at its
                        // recorded position; the lambda index pairs frozen with positions.
                        Time.timeScale = 0;
                        for (int i = 0; i < 3; i++) yield return null;
                        check(frozen.Where((s, i) => s != null && s.gameObject.activeSelf && s.transform.position == positions[i]).Count() == expected, "Pause freezes reward flight without releases: " + fps + "/" + pass);
                        Time.timeScale = 1;
                        bool captured = false;
                        // Three seconds of frames at each rate, after which every shard is
                        // expected to have arrived and been released.
                        for (int i = 0; i < fps * 3; i++)
                        {
                            yield return new WaitForEndOfFrame();
                            // At 60 fps a screenshot is taken four frames after the first arrival.
                            if (fps == 60 && !captured && RiftShardReward.DevelopmentArrivals > arrivals)
                            {
                                for (int frame = 0; frame < 4; frame++) yield return new WaitForEndOfFrame();
                                Capture("Reward-pickup-" + (pass == 0 ? "before" : "after"));
                                captured = true;
                            }
                        }
                        int arrivalCount = RiftShardReward.DevelopmentArrivals - arrivals;
                        int accentCount = RiftShardReward.DevelopmentPickupAccents - accents;
                        check(ActiveShards().Length == 0 && arrivalCount == expected, "Every shard arrives/releases: " + fps + "/" + pass);
                        // The first pass expects one accent per shard; the compact pass expects
                        // between 1 and 5 accents for all arrivals.
                        check(pass == 0 ? accentCount == expected : accentCount > 0 && accentCount <= 5,
                            $"Pickup accents {fps}fps pass{pass}: {arrivalCount} arrivals / {accentCount} accents");
                        check(camera.transform.position == viewPosition && camera.transform.rotation == viewRotation && camera.fieldOfView == fov,
                            "Reward comparison retains camera framing");
                    }
                }
                RiftShardReward.DevelopmentLegacyRewardPresentation = false;
                // Boss, normal and compact pooled geometry and materials must reset.
                for (int profile = 0; profile < 3; profile++)
                {
                    bool boss = profile == 0, compact = profile == 2;
                    int arrivals = RiftShardReward.DevelopmentArrivals, accents = RiftShardReward.DevelopmentPickupAccents;
                    RiftShardReward.SpawnBurst(game, ground, boss, compact);
                    int count = ActiveShards().Length;
                    check(count == (boss ? Application.isMobilePlatform ? 7 : 12 : Application.isMobilePlatform ? 2 : 4), "Profile shard counts preserved: " + profile);
                    foreach (var shard in ActiveShards())
                    {
                        var material = shard.GetComponent<Renderer>().material;
                        check(shard.GetComponent<MeshFilter>().sharedMesh == RewardShardGeometry.Crystal == compact, "Boss/specialist/normal pooled geometry reset: " + profile);
                        check(Mathf.Abs(material.GetColor("_EmissionColor").maxColorComponent - (boss ? 2 : compact ? 0.39f : 1.5f)) < 0.01f, "Boss/specialist/normal pooled material reset: " + profile);
                        check(Mathf.Abs(material.GetFloat("_Smoothness") - (compact ? 0.38f : 0.72f)) < 0.01f, "Pooled specular reset: " + profile);
                    }
                    // captureDeltaTime is still 1/120 from the last rate, so 240 frames is two
                    // seconds of game time.
                    for (int i = 0; i < 240; i++) yield return null;
                    check(RiftShardReward.DevelopmentArrivals - arrivals == count && ActiveShards().Length == 0, "Profile collects/releases: " + profile);
                    if (!compact) check(RiftShardReward.DevelopmentPickupAccents - accents == count, "Boss/specialist pickup accents unchanged: " + profile);
                }
                // Shards only animate; score and kill totals must not change.
                check(game.Shards == currency && game.DefeatedEnemies == kills, "Reward presentation never alters currency / kills");
            }
            finally
            {
                RiftShardReward.DevelopmentLegacyRewardPresentation = false;
                // Releasing shards still in flight returns them to the pool so none keep flying
                // after the run.
                foreach (var shard in ActiveShards()) shard.Release();
                Object.Destroy(recipientA); Object.Destroy(recipientB);
                Time.timeScale = scale; Time.captureDeltaTime = delta;
                follow.enabled = followed; if (feedback != null) feedback.enabled = shaken;
            }
        }

        private static void Capture(string name)
        {
            // The captured texture is destroyed after writing, since a Texture2D is not freed
            // along with its managed reference.
            var image = ScreenCapture.CaptureScreenshotAsTexture();
            File.WriteAllBytes(Path.Combine(DevelopmentStorageScope.PersistentPath, name + ".png"), image.EncodeToPNG());
            Object.Destroy(image);
        }
    }
}
