/*
 * Runs a visual comparison of rift seal presentation as a coroutine, but only when the process was
 * started with one of two review command-line flags. The rune flag also checks the shared rune
 * mesh. It starts a combat room with the objective controller disabled, freezes time and camera
 * following, and places an attack warning near the first seal. It then records the dash
 * transforms, the camera pose and the reward counts. Two passes switch the legacy style on and
 * then off, report every expectation through the check callback, and save before and after
 * screenshots to the persistent development path. The finally block resets both legacy switches,
 * releases the warning, and restores the controller, follower and time scale.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Bririno.Ascent
{
    internal static class SealRangeReadabilityProbe
    {
        public static IEnumerator Run(AscentGame game, Action<bool, string> check)
        {
            // Rune review takes precedence: when both flags are present, the rune mode runs.
            bool runeReview = Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentSealRuneReview") >= 0;
            if(!runeReview && Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentSealRangeReview") < 0)
            {
                yield break;
            }

            if(runeReview)
            {
                ValidateRune(check);
            }

            EncounterObjectiveController objective = UnityEngine.Object.FindFirstObjectByType<EncounterObjectiveController>();
            Camera camera = Camera.main;
            FollowCamera follower = camera.GetComponent<FollowCamera>();
            bool wasActive = objective.enabled;
            bool wasFollowerActive = follower.enabled;
            float wasTimeScale = Time.timeScale;
            EnemyAttackTelegraph warning = null;
            try
            {
                objective.enabled = false;
                objective.BeginRoom(ExpeditionRoomType.Combat, 1, 0);
                // One frame passes after BeginRoom, so anything it sets up over a frame is in
                // place before objects are searched for and the camera pose is recorded.
                yield return null;
                follower.enabled = false;
                // With timeScale at 0, yield null and WaitForEndOfFrame still advance, because
                // they count frames rather than scaled time.
                Time.timeScale = 0f;

                Vector3 center = objective.DevelopmentSealPosition(0);
                // The warning sits 0.65 units left of the first seal, inside its own 1.35 radius,
                // so it overlaps the seal area. Later checks confirm the styling never moves,
                // rescales, hides or suppresses it.
                warning = EnemyAttackTelegraph.ShowCircle(center + Vector3.left * 0.65f, 1.35f, EnemyRunePresentation.Ember, "AREA", 4);
                warning.SetProgress(0.75f);
                Vector3 warningScale = warning.transform.localScale;
                Vector3 warningPosition = warning.transform.position;
                Vector3 cameraPosition = camera.transform.position;
                Quaternion cameraRotation = camera.transform.rotation;
                int shards = game.Shards;
                int defeated = game.DefeatedEnemies;

                var ranges = UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None)
                    .Where(t => t.name == "Objective Range" && t.parent.name.StartsWith("Rift Seal Node")).ToArray();
                check(ranges.Length == 48, "Three seal nodes retain all 48 range dashes");
                // Positions and scales are captured by array index, so each dash can be compared
                // with its own starting values in both passes.
                var positions = ranges.Select(t => t.position).ToArray();
                var rangeSizes = ranges.Select(t => t.localScale).ToArray();
                var portals = UnityEngine.Object.FindObjectsByType<MeshFilter>(FindObjectsSortMode.None)
                    .Where(f => f.name == "Unstable Rift").ToArray();

                for(int pass = 0; pass < 2; pass++)
                {
                    if(runeReview) objective.DevelopmentSetLegacySealRune(pass == 0);
                    else objective.DevelopmentSetLegacySealStyle(pass == 0);
                    if(runeReview)
                    {
                        // The chained == parses as (sharedMesh == Rune) == (pass == 1). On pass 0,
                        // with the legacy rune, the centres must not use the shared rune; on pass
                        // 1 they must.
                        check(portals.Length == 3 && portals.All(p => p.sharedMesh == SealRuneGeometry.Rune == (pass == 1)), "All three seal centres switch between cylinder and shared rune: " + pass);
                        // Array.IndexOf maps each dash back to the scale recorded before the
                        // passes, and all 48 must match exactly.
                        check(ranges.Count(t => t.localScale == rangeSizes[Array.IndexOf(ranges, t)]) == 48, "Rune-only change retains all range segment dimensions: " + pass);
                    }
                    check(objective.DevelopmentSealPresentationMatches(), "Seal style contract: " + pass);
                    check(ranges.Count(t => t.position == positions[Array.IndexOf(ranges, t)]) == 48, "Seal range centres stay fixed: " + pass);
                    if(pass == 1)
                    {
                        // A dash counts as tangential when its local x axis is nearly
                        // perpendicular to the line from its node centre, with the absolute dot
                        // product under 0.01.
                        check(ranges.All(t => Mathf.Abs(Vector3.Dot(t.right, (t.position - t.parent.position).normalized)) < 0.01f), "Quiet range dashes are tangential, not radial spokes");
                        // Top area is the x scale times the z scale; for example, 0.12 by 0.12
                        // gives 0.0144, within a tolerance of 0.0001.
                        check(ranges.All(t => Mathf.Abs(t.localScale.x * t.localScale.z - 0.0144f) < 0.0001f), "Idle dash top area is 0.0144 versus legacy 0.0272 square units");
                    }
                    check(warning.gameObject.activeInHierarchy && warning.transform.localScale == warningScale && warning.transform.position == warningPosition && !warning.OverlapSuppressed, "Seal styling leaves attack warning radius, position and visibility unchanged: " + pass);
                    check(camera.transform.position == cameraPosition && camera.transform.rotation == cameraRotation, "Seal comparison holds camera framing: " + pass);
                    // Waits for rendering to finish so the capture shows the pass just configured.
                    yield return new WaitForEndOfFrame();
                    var shot = ScreenCapture.CaptureScreenshotAsTexture();
                    File.WriteAllBytes(Path.Combine(DevelopmentStorageScope.PersistentPath, (runeReview ? "Seal-rune-" : "Seal-range-") + (pass == 0 ? "before" : "after") + ".png"), shot.EncodeToPNG());
                    // The captured texture is destroyed on each pass because runtime textures are
                    // not freed by garbage collection.
                    UnityEngine.Object.Destroy(shot);
                }
                // Compares against the shard and defeat counts taken before the passes, so the
                // style switches must leave progress and rewards unchanged.
                check(objective.Progress == 0f && !objective.IsComplete && game.Shards == shards && game.DefeatedEnemies == defeated, "Style-only comparison does not complete objectives or change rewards");
            }
            finally
            {
                objective.DevelopmentSetLegacySealStyle(false);
                objective.DevelopmentSetLegacySealRune(false);
                warning?.Release();
                objective.enabled = wasActive;
                follower.enabled = wasFollowerActive;
                Time.timeScale = wasTimeScale;
            }
        }

        /// <summary>
        /// Checks the cached rune mesh. 312 vertices and 312 indices mean 104 triangles with no
        /// shared vertices. Every face must have non-zero area and a stored normal within about 2.6
        /// degrees of its geometric normal (dot over 0.999). The bounds must stay under 1 in height
        /// and 0.7 in width, and the width seen from every 30-degree yaw must exceed 0.42.
        /// </summary>
        private static void ValidateRune(Action<bool, string> check)
        {
            Mesh mesh = SealRuneGeometry.Rune;
            var vertices = mesh.vertices;
            var normals = mesh.normals;
            var triangles = mesh.triangles;
            check(mesh.subMeshCount == 1 && triangles.Length == 312 && vertices.Length == 312, "Seal rune has one shared submesh with 104 triangles");
            bool faces = true;
            for(int i = 0; i < triangles.Length; i += 3)
            {
                var a = vertices[triangles[i]];
                var b = vertices[triangles[i + 1]];
                var c = vertices[triangles[i + 2]];
                var normal = Vector3.Cross(b - a, c - a);
                faces &= normal.sqrMagnitude > 0.0000001f && Vector3.Dot(normal.normalized, normals[triangles[i]]) > 0.999f;
            }
            check(faces, "Rune faces are nondegenerate with matching flat normals");
            check(mesh.bounds.size.y < 1f && mesh.bounds.size.x < 0.7f && mesh.bounds.size.z < 0.7f, "Rune remains inside compact unit-height envelope");
            for(int degrees = 0; degrees < 360; degrees += 30)
            {
                var horizontal = Quaternion.Euler(0f, degrees, 0f) * Vector3.right;
                float projected = vertices.Max(v => Vector3.Dot(v, horizontal)) - vertices.Min(v => Vector3.Dot(v, horizontal));
                check(projected > 0.42f, "Crossed rune retains projected geometric width at yaw " + degrees);
            }
            check(SealRuneGeometry.Rune == mesh, "Rune mesh accessor reuses the same mesh");
        }
    }
}
