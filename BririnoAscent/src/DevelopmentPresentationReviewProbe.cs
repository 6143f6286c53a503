/*
 * Runs a development-only comparison between the legacy cube reward shape and the shared faceted
 * crystal mesh, and only when the -ascentRewardCrystalReview command-line argument is present. Run
 * is a coroutine that first validates the crystal geometry. It then freezes the camera and spawns
 * the same six bursts in two passes. Each pass pauses time to compare shard count, mesh, emission
 * and pose, saves a screenshot, and lets the shards be collected. Every result goes to the check
 * callback as a flag plus a label, and a finally block restores time, camera components and the
 * legacy flag. RewardPickupAccent throttles pickup pulses to one per 0.12 seconds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Bririno.Ascent
{
    /// <summary>Deterministic proof ledger for settled combat decoration bounds.</summary>
    internal static class RewardCrystalProbe
    {
        public static IEnumerator Run(AscentGame game, Action<bool, string> check)
        {
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentRewardCrystalReview") < 0)
                yield break;
            // Geometry checks run before anything is spawned, so mesh faults are reported even if
            // the scene part stalls.
            ValidateGeometry(check);
            var camera = Camera.main;
            var follow = camera.GetComponent<FollowCamera>();
            var feedback = camera.GetComponent<CombatCameraFeedback>();
            bool followWasEnabled = follow.enabled;
            bool feedbackWasEnabled = feedback != null && feedback.enabled;
            // Previous time and shard or kill totals are recorded here so the finally block and
            // the closing check can compare against them.
            float oldFixedStep = Time.captureDeltaTime, oldScale = Time.timeScale;
            int shards = game.Shards, kills = game.DefeatedEnemies;
            try
            {
                // A fixed 1/60 capture step makes each yielded frame advance game time by the same
                // amount, so both passes reach the same flight age.
                Time.captureDeltaTime = 1f / 60f;
                Time.timeScale = 1f;
                // 120 frames lets the follow camera settle into its normal combat framing before
                // it is measured and then frozen.
                for (int i = 0; i < 120; i++) yield return null;
                check(camera.fieldOfView >= 45f && camera.transform.position.y - game.Player.transform.position.y > 6f, "Crystal comparison uses normal combat camera");
                // The camera is frozen so that both screenshots share identical framing, which the
                // check at the end of each pass confirms.
                follow.enabled = false;
                if (feedback != null) feedback.enabled = false;
                var cameraPosition = camera.transform.position;
                var cameraRotation = camera.transform.rotation;
                float cameraField = camera.fieldOfView;
                var anchor = game.Player.transform.position + game.Player.transform.forward * 3f;

                Mesh shared = RewardShardGeometry.Crystal;
                Vector3[] positions = null;
                Quaternion[] rotations = null;
                Vector3[] sizes = null;
                for (int pass = 0; pass < 2; pass++)
                {
                    // Pass 0 spawns legacy cubes and pass 1 spawns crystals; nothing else changes
                    // between passes.
                    RiftShardReward.DevelopmentLegacyRewardShape = pass == 0;
                    int arrivalsBefore = RiftShardReward.DevelopmentArrivals;
                    int accentsBefore = RiftShardReward.DevelopmentPickupAccents;
                    for (int i = 0; i < 6; i++)
                        RiftShardReward.SpawnBurst(game, anchor + game.Player.transform.right * ((i % 3 - 1) * 0.65f) + game.Player.transform.forward * ((i / 3 - 0.5f) * 0.65f), false, true);
                    for (int i = 0; i < 5; i++) yield return new WaitForEndOfFrame();
                    // Capture the same dense flight state, not fresh offset bursts.
                    Time.timeScale = 0f;
                    var captured = UnityEngine.Object.FindObjectsByType<RiftShardReward>(FindObjectsSortMode.None);
                    // Twenty-four shards are expected from the six bursts on desktop and twelve on
                    // mobile.
                    int expectedShards = Application.isMobilePlatform ? 12 : 24;
                    check(captured.Length == expectedShards, "Cube/crystal visible shard count unchanged: " + pass);
                    // The mesh must be the shared crystal exactly when pass is 1; in pass 0 the
                    // cubes must not use it.
                    check(captured.All(s => s.GetComponent<MeshFilter>().sharedMesh == shared == (pass == 1)), "All normal shards use one shared mesh: " + pass);
                    check(captured.All(s => s.GetComponent<Collider>() == null), "Decoration has no collision shape: " + pass);
                    // Accesses .material, so a renderer that still used a shared material is given
                    // its own instance here.
                    check(captured.All(s => Mathf.Abs(s.GetComponent<Renderer>().material.GetColor("_EmissionColor").maxColorComponent - 0.39f) < 0.01f), "Cube/crystal comparison retains subdued emission: " + pass);
                    if (pass == 0)
                    {
                        positions = captured.Select(s => s.transform.position).ToArray();
                        rotations = captured.Select(s => s.transform.rotation).ToArray();
                        sizes = captured.Select(s => s.transform.localScale).ToArray();
                    }
                    else check(captured.All(s => Enumerable.Range(0, positions.Length).Any(i => (s.transform.position - positions[i]).sqrMagnitude < 1e-5f && Quaternion.Angle(s.transform.rotation, rotations[i]) < .1f && s.transform.localScale == sizes[i])), "Geometry change preserves flight position, scale and rotation at same age");
                    check(camera.transform.position == cameraPosition && camera.transform.rotation == cameraRotation && camera.fieldOfView == cameraField, "Cube/crystal camera framing identical: " + pass);
                    // Waiting for end of frame ensures the captured screenshot contains the fully
                    // rendered paused frame.
                    yield return new WaitForEndOfFrame();
                    var image = ScreenCapture.CaptureScreenshotAsTexture();
                    File.WriteAllBytes(Path.Combine(DevelopmentStorageScope.PersistentPath, "Reward-shape-" + (pass == 0 ? "cube" : "crystal") + ".png"), image.EncodeToPNG());
                    UnityEngine.Object.Destroy(image);
                    Time.timeScale = 1f;
                    // 150 frames at normal speed give every shard time to fly to the player and be
                    // released.
                    for (int i = 0; i < 150; i++) yield return null;
                    check(UnityEngine.Object.FindObjectsByType<RiftShardReward>(FindObjectsSortMode.None).Length == 0 && RiftShardReward.DevelopmentArrivals - arrivalsBefore == expectedShards, "Cube/crystal all collect and return to pool: " + pass);
                    int pickupAccents = RiftShardReward.DevelopmentPickupAccents - accentsBefore;
                    // Twenty-four arrivals must yield between one and five accents, so pickups are
                    // coalesced rather than pulsing once per shard.
                    check(pickupAccents > 0 && pickupAccents <= 5, "Cube/crystal preserves coalesced pickup accents: " + pass);
                }
                // Reading Crystal again must return the cached instance rather than build a new
                // mesh.
                check(RewardShardGeometry.Crystal == shared, "Repeated bursts do not allocate replacement meshes");
                check(game.Shards == shards && game.DefeatedEnemies == kills, "Crystal decoration does not alter currency or kills");
            }
            finally
            {
                // Runs even after a failed check so later code never sees the legacy shape or
                // leftover shards.
                RiftShardReward.DevelopmentLegacyRewardShape = false;
                var rewards = UnityEngine.Object.FindObjectsByType<RiftShardReward>(FindObjectsSortMode.None);
                for (int i = 0; i < rewards.Length; i++) rewards[i].Release();
                Time.timeScale = oldScale;
                Time.captureDeltaTime = oldFixedStep;
                follow.enabled = followWasEnabled;
                if (feedback != null) feedback.enabled = feedbackWasEnabled;
            }
        }

        private static void ValidateGeometry(Action<bool, string> check)
        {
            var mesh = RewardShardGeometry.Crystal;
            var vertices = mesh.vertices;
            var normals = mesh.normals;
            var triangles = mesh.triangles;
            // 24 triangles with three unshared vertices each give 72 vertices and 72 indices.
            check(vertices.Length == 72 && triangles.Length == 72 && mesh.subMeshCount == 1, "Crystal is one 24-triangle mesh");
            check(mesh.bounds.size.y > mesh.bounds.size.x * 1.8f && mesh.bounds.size.y < 1.5f, "Crystal has elongated but bounded silhouette");
            var weld = new Dictionary<Vector3, int>();
            var edges = new Dictionary<(int, int), int>();
            float volume = 0;
            for (int i = 0; i < triangles.Length; i += 3)
            {
                var a = vertices[triangles[i]]; var b = vertices[triangles[i + 1]]; var c = vertices[triangles[i + 2]];
                var face = Vector3.Cross(b - a, c - a);
                // A positive dot with the centroid means the face points away from the origin,
                // which holds for this mesh built around the origin.
                check(face.sqrMagnitude > 1e-5f && Vector3.Dot(face, (a + b + c) / 3f) > 0, "Crystal nondegenerate outward face: " + i / 3);
                check(Vector3.Dot(face.normalized, normals[triangles[i]]) > .999f && normals[triangles[i]] == normals[triangles[i + 1]] && normals[triangles[i]] == normals[triangles[i + 2]], "Crystal flat facet normals: " + i / 3);
                // Sums signed tetrahedra from the origin; a closed, outward-wound mesh gives its
                // enclosed volume.
                volume += Vector3.Dot(a, Vector3.Cross(b, c)) / 6f;
                Weld(a, b, weld); Weld(b, c, weld); Weld(c, a, weld);
            }
            // Merges equal positions into one index so the unshared triangle corners can form
            // shared edges, then counts each undirected edge.
            void Weld(Vector3 a, Vector3 b, Dictionary<Vector3,int> w)
            { if (!w.TryGetValue(a, out var ai)) { ai = w.Count; w.Add(a, ai); } if (!w.TryGetValue(b, out var bi)) { bi = w.Count; w.Add(b, bi); } var key = (Math.Min(ai, bi), Math.Max(ai, bi)); edges.TryGetValue(key, out int count); edges[key] = count + 1; }
            // In a closed surface every edge borders exactly two triangles; a count of one would
            // mark an open boundary.
            bool watertight = volume > .05f && edges.Values.All(count => count == 2);
            check(watertight, "Crystal is closed with positive volume and no boundary edges");
            check(mesh.uv.Length == vertices.Length && mesh.uv.All(p => p.x >= 0 && p.x <= 1 && p.y >= 0 && p.y <= 1), "Crystal UVs are finite and bounded");
        }
    }

    /// <summary>Compact once-per-interval visual acknowledgement of pickup arithmetic.</summary>
    public sealed class RewardPickupAccent : MonoBehaviour
    {
        /// <summary>
        /// Minimum gap in seconds between two accepted pulses.
        /// </summary>
        const float Interval = 0.12f;
        bool hasPulse;
        float lastPulse;

        internal bool TryAcquire(float now)
        {
            // With lastPulse 1.00, now 1.10 is refused and now 1.12 is accepted; a now earlier
            // than lastPulse is also accepted.
            if (hasPulse && now >= lastPulse && now - lastPulse < Interval) return false;
            hasPulse = true;
            lastPulse = now;
            return true;
        }
        /// <summary>
        /// Clearing the flag lets the first pulse after re-enabling pass at once.
        /// </summary>
        void OnDisable() => hasPulse = false;
    }
}
