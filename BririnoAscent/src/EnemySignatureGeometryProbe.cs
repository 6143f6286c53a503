/*
 * Runs as a coroutine that checks the shaped enemy signature meshes and how live enemies use them,
 * reporting each result with a label through the supplied check callback. It first tests the
 * geometry of the three cached meshes: size, bounds, winding, volume and closed seams. It then
 * compares every live Chaser and RuneCaster against its authored Resources prefab. Only when a
 * command-line flag is present does it move the main camera for two close-up screenshots, then
 * restore the camera.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Bririno.Ascent
{
    internal static class EnemySignatureGeometryProbe
    {
        /// <summary>
        /// Must run as a Unity coroutine, because the rune orbit check and the screenshots need
        /// frames to advance between yields. Both archetypes should be present in game.Enemies; the
        /// close-up pass uses First, which throws if an archetype is absent.
        /// </summary>
        public static IEnumerator Run(AscentGame game, Action<bool, string> check)
        {
            var meshes = new[]
            {
                EnemySignatureMeshes.LeftClaw, EnemySignatureMeshes.RightClaw,
                EnemySignatureMeshes.Rune
            };
            foreach (var mesh in meshes)
            {
                var vertices = mesh.vertices;
                var triangles = mesh.triangles;
                var normals = mesh.normals;
                // Each builder emits three fresh vertices per triangle, so 144 allows at most 48
                // triangles; a two-ring rune emits 24 triangles and a four-ring claw 48.
                check(vertices.Length <= 144 && triangles.Length <= 144,
                    "signature bounded mesh: " + mesh.name);
                check(vertices.All(p => float.IsFinite(p.sqrMagnitude) &&
                    Mathf.Abs(p.x) <= 0.501f && Mathf.Abs(p.y) <= 0.501f &&
                    Mathf.Abs(p.z) <= 0.501f),
                    "signature retains unit bounds: " + mesh.name);
                var outward = true;
                var volume = 0f;
                // Keys are exact vertex positions rather than indices, because every triangle owns
                // its own vertex copies; only positions can join neighbouring triangles across
                // their seams.
                var edges = new System.Collections.Generic.Dictionary<
                    (Vector3 A, Vector3 B), int>();
                for (var i = 0; i < triangles.Length; i += 3)
                {
                    var a = vertices[triangles[i]];
                    var b = vertices[triangles[i + 1]];
                    var c = vertices[triangles[i + 2]];
                    // The cross product gives the face normal implied by index order. It must be
                    // non-degenerate and agree within about 8 degrees (dot above 0.99) with the
                    // stored normal of the first vertex; flat stored normals make that comparison
                    // valid.
                    var normal = Vector3.Cross(b - a, c - a);
                    outward &= float.IsFinite(normal.sqrMagnitude) &&
                        normal.sqrMagnitude > 0.000000000001f &&
                        Vector3.Dot(normal.normalized,
                            normals[triangles[i]]) > 0.99f;
                    // Signed volume of the tetrahedron from the origin to this triangle. Summed
                    // over a closed surface it equals the enclosed volume, which is positive only
                    // when triangles wind outward, so a flipped mesh fails the 0.001 threshold.
                    volume += Vector3.Dot(a, Vector3.Cross(b, c)) / 6f;
                    // Directed seams must cancel exactly; undirected matching
                    // would hide a tear as two traversals of one shared edge.
                    edges.TryGetValue((a, b), out var count);
                    edges[(a, b)] = count + 1;
                    edges.TryGetValue((b, c), out count);
                    edges[(b, c)] = count + 1;
                    edges.TryGetValue((c, a), out count);
                    edges[(c, a)] = count + 1;
                }
                check(outward && volume > 0.001f,
                    "signature finite outward triangles: " + mesh.name);
                // On a closed, consistently wound surface each directed edge occurs exactly once
                // and its reverse exactly once. An open border leaves a reverse missing, and a
                // flipped neighbour repeats a direction.
                check(edges.All(e => e.Value == 1 &&
                    edges.TryGetValue((e.Key.B, e.Key.A), out var reverse) &&
                    reverse == 1),
                    "signature closed consistently wound surface: " + mesh.name);
                // The generated meshes are not named Cube, so a replacement request for one must
                // return null; an already shaped part is never swapped again.
                check(EnemySignatureMeshes.ReplacementFor(
                    EnemyArchetype.Chaser, "Rift Claw R", mesh) == null,
                    "authored replacement is not overwritten: " + mesh.name);
            }
            // Exact set equality holds because BuildClaw changes only the sign of x terms between
            // sides, so negating x maps every left vertex onto a right vertex.
            check(EnemySignatureMeshes.LeftClaw.vertices
                .Select(p => new Vector3(-p.x, p.y, p.z)).ToHashSet()
                .SetEquals(EnemySignatureMeshes.RightClaw.vertices),
                "paired claws are mirrored without negative transform scale");
            foreach (var archetype in new[]
                { EnemyArchetype.Chaser, EnemyArchetype.RuneCaster })
            {
                var enemies = game.Enemies.Where(e => e.Archetype == archetype).ToArray();
                check(enemies.Length > 0, "live signature archetype present: "
                    + archetype.ToString());
                // The prefab is the reference layout. parts keeps only filters, inactive ones
                // included, whose mesh ReplacementFor would swap: two claws for Chaser and four
                // rune shards for RuneCaster.
                var authored = Resources.Load<GameObject>("Enemies/" +
                    (archetype == EnemyArchetype.Chaser ? "RiftlingChaser"
                        : "RiftlingRuneCaster"));
                var parts = authored.GetComponentsInChildren<MeshFilter>(true)
                    .Where(f =>
                        EnemySignatureMeshes.ReplacementFor(archetype, f.name,
                            f.sharedMesh) != null)
                    .ToArray();
                check(parts.Length == (archetype == EnemyArchetype.Chaser ? 2 : 4),
                    "authored signature count: " + archetype.ToString());
                foreach (var enemy in enemies)
                {
                    var visual = enemy.GetComponent<EnemyVisual>();
                    var filters = enemy.GetComponentsInChildren<MeshFilter>(true);
                    check(visual.SignatureGeometryPartCount == parts.Length &&
                        visual.GeometryDetailReady && visual.AttackOriginReady,
                        "signature replacement keeps visual/attack contract: "
                        + archetype.ToString());
                    foreach (var source in parts)
                    {
                        // Single throws when no live filter, or more than one, matches the
                        // authored name and local position, so a missing or duplicated part ends
                        // the coroutine instead of failing a check.
                        var live = filters.Single(f => f.name == source.name &&
                            f.transform.localPosition ==
                                source.transform.localPosition);
                        // Reference equality: the replacement is the lazily cached static mesh, so
                        // every enemy of an archetype must share the same instance.
                        check(live.sharedMesh == EnemySignatureMeshes
                            .ReplacementFor(archetype, source.name,
                                source.sharedMesh),
                            "live signature uses shared shaped mesh: "
                            + source.name);
                        // The live parent name is expected to be the authored parent's name with
                        // the prefab name suffixed, for example RiftlingChaser becomes
                        // RiftlingChaser Model.
                        check(live.transform.localRotation ==
                                source.transform.localRotation &&
                            live.transform.localScale ==
                                source.transform.localScale &&
                            live.transform.parent.name == source.transform.parent.name
                                .Replace(authored.name, authored.name + " Model"),
                            "signature preserves local placement and parent: "
                            + source.name);
                        check(live.GetComponent<Collider>() == null &&
                            live.GetComponent<Renderer>().sharedMaterial
                                == source.GetComponent<Renderer>().sharedMaterial,
                            "signature retains material and no collider: "
                            + source.name);
                    }
                    // Compares the anchor on the first EnemyModelProfile under the live enemy with
                    // the prefab root's anchor by name and local position, rotation and scale.
                    var authoredProfile =
                        enemy.GetComponentInChildren<EnemyModelProfile>();
                    var attackAnchor = authoredProfile.AttackOriginAnchor;
                    var expectedAnchor = authored.GetComponent<EnemyModelProfile>()
                        .AttackOriginAnchor;
                    check(attackAnchor != null &&
                        attackAnchor.name == expectedAnchor.name &&
                        attackAnchor.localPosition ==
                            expectedAnchor.localPosition &&
                        attackAnchor.localRotation ==
                            expectedAnchor.localRotation &&
                        attackAnchor.localScale == expectedAnchor.localScale,
                        "signature preserves configured attack anchor: "
                            + archetype.ToString());
                    if (archetype == EnemyArchetype.RuneCaster)
                    {
                        // The anchor's parent is taken as the orbit rig. Its rotation must change
                        // by more than 1 degree over three frames, showing the orbit still
                        // animates after the mesh swap.
                        var rig = attackAnchor.parent;
                        var start = rig.localRotation;
                        for (var i = 0; i < 3; i++) yield return null;
                        check(Quaternion.Angle(start, rig.localRotation) > 1f,
                            "rune orbit still rotates independently");
                    }
                }
            }
            // Close-ups are opt-in. Without the flag the coroutine ends here, and the camera
            // restore check never runs.
            if (Array.IndexOf(Environment.GetCommandLineArgs(),
                    "-ascentEnemySignatureCloseups") < 0) yield break;
            var camera = Camera.main;
            var follow = camera.GetComponent<FollowCamera>();
            var feedback = camera.GetComponent<CombatCameraFeedback>();
            // Saves pose, field of view and enabled states so the finally block can restore
            // gameplay framing even if a capture step throws.
            var previousPosition = camera.transform.position;
            var previousRotation = camera.transform.rotation;
            var previousFov = camera.fieldOfView;
            var followWasEnabled = follow != null && follow.enabled;
            var feedbackWasEnabled = feedback != null && feedback.enabled;
            try
            {
                // Animated placeholder snaps take precedence and would make
                // the two inspection photographs identical.
                if (follow != null) follow.enabled = false;
                if (feedback != null) feedback.enabled = false;
                foreach (var archetype in new[]
                    { EnemyArchetype.Chaser, EnemyArchetype.RuneCaster })
                {
                    var enemy = game.Enemies.First(e => e.Archetype == archetype);
                    // Frames the centre of the first skinned renderer's bounds from 3.5 units in
                    // front, 1.1 to the enemy's right and 0.7 above, with a narrow 36 degree field
                    // of view.
                    var point = enemy.GetComponentInChildren<SkinnedMeshRenderer>()
                        .bounds.center;
                    camera.transform.position = point + enemy.transform.forward
                        * 3.5f + enemy.transform.right * 1.1f + Vector3.up * 0.7f;
                    camera.transform.LookAt(point);
                    camera.fieldOfView = 36f;
                    // Waiting for end of frame lets the moved camera render before the capture
                    // call. Each archetype writes its own file under the persistent path.
                    yield return new WaitForEndOfFrame();
                    ScreenCapture.CaptureScreenshot(Path.Combine(
                        DevelopmentStorageScope.PersistentPath,
                        "enemy-signature-" + archetype.ToString() + ".png"));
                    // One more frame passes before the camera moves on to the next archetype.
                    yield return null;
                }
            }
            finally
            {
                camera.transform.SetPositionAndRotation(
                    previousPosition, previousRotation);
                camera.fieldOfView = previousFov;
                if (follow != null) follow.enabled = followWasEnabled;
                if (feedback != null) feedback.enabled = feedbackWasEnabled;
            }
            // Position uses Unity's approximate Vector3 equality, while field of view is compared
            // exactly.
            check(camera.transform.position == previousPosition &&
                camera.fieldOfView == previousFov,
                "signature closeups restore gameplay camera");
        }
    }
}
