/*
 * Checks that a skinned head-and-neck renderer carries a collar-fitted mesh and seam shader, then
 * captures comparison screenshots of it. MatchesCollarFit recomputes each vertex's expected
 * position from a reference mesh loaded from Resources and compares it with the live mesh. Run
 * calls it first and reports each result through the check callback. Run then puts four materials
 * on the renderer in turn, from four yaw angles, and writes one PNG per combination. A finally
 * block restores the material, property block, animator speed, camera pose and CharacterVisual
 * state, and a last check confirms the restoration.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Bririno.Ascent
{
    public static class BramNeckSeamProbe
    {
        /// <summary>
        /// Returns false at the first mismatch. To return true, vertices at or above the cutoff
        /// height must be unchanged, lower vertices must sit on the recomputed fitted position with
        /// unit normals, at least one vertex must have moved, and topology, UVs, bone weights and
        /// bind poses must equal the reference.
        /// </summary>
        public static bool MatchesCollarFit(Mesh mesh)
        {
            Mesh source = Resources.Load<Mesh>("Characters/BramReviewedFace/Head_Neck_Seamless");
            // A null or differently named mesh, a missing resource or a differing vertex count
            // returns false before any indexing, so the arrays below can be walked by the same
            // index.
            if (mesh == null || source == null || mesh.name != "Bram collar fitted head neck" ||
                mesh.vertexCount != source.vertexCount) return false;
            Vector3[] original = source.vertices, current = mesh.vertices;
            Vector3[] currentNormals = mesh.normals, sourceNormals = source.normals;
            int changed = 0;
            for (int i = 0; i < original.Length; i++)
            {
                // Vertices at y 1.64 or above must match the reference exactly, normals included.
                if (original[i].y >= 1.64f)
                {
                    if (original[i] != current[i] || currentNormals[i] != sourceNormals[i]) return false;
                    continue;
                }
                // The weight is 1 at y 1.53 or below and falls along a smoothstep to 0 at 1.64.
                // For y 1.585 the inverse lerp gives 0.5, smoothstep keeps 0.5, so the weight is
                // 0.5.
                float weight = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(1.53f, 1.64f, original[i].y));
                // X is scaled by 1 − 0.38·weight, and z moves toward 0.015 by the factor 1 −
                // 0.5·weight, while y is kept. At weight 0.5, x = 0.2 becomes 0.162 and z = 0.115
                // becomes 0.09.
                Vector3 expected = new(
                    original[i].x * (1f - (1f - 0.62f) * weight),
                    original[i].y,
                    0.015f + (original[i].z - 0.015f) * (1f - (1f - 0.5f) * weight));
                // The finite check is needed because a NaN normal makes the magnitude comparison
                // false, so that comparison alone would let it pass.
                if (Vector3.Distance(current[i], expected) > 0.0000001f ||
                    !float.IsFinite(currentNormals[i].sqrMagnitude) ||
                    Mathf.Abs(currentNormals[i].magnitude - 1f) > 0.001f) return false;
                // Counting moved vertices lets the final return reject a mesh that is an unchanged
                // copy of the reference.
                if (Vector3.Distance(original[i], current[i]) > 0.0000001f) changed++;
            }
            // UV channel 1 is read as four-component values and channel 2 as two-component values,
            // and each must match the reference element for element.
            List<Vector4> tangentA = new(), tangentB = new();
            List<Vector2> uvA = new(), uvB = new();
            source.GetUVs(1, tangentA);
            mesh.GetUVs(1, tangentB);
            source.GetUVs(2, uvA);
            mesh.GetUVs(2, uvB);
            return changed > 0 && mesh.uv.SequenceEqual(source.uv) &&
                   mesh.triangles.SequenceEqual(source.triangles) &&
                   mesh.boneWeights.SequenceEqual(source.boneWeights) &&
                   mesh.bindposes.SequenceEqual(source.bindposes) && tangentA.SequenceEqual(tangentB) &&
                   uvA.SequenceEqual(uvB);
        }

        public static IEnumerator Run(SkinnedMeshRenderer[] skins, Animator animator,
            Camera camera, Vector3 forward, string directory, Action<bool, string> check)
        {
            // Single throws unless exactly one renderer carries each name.
            var skin = skins.Single(r => r.name == "Reviewed Head Neck Fit");
            var eyes = skins.Single(r => r.name == "Reviewed Eyes");
            Material current = skin.sharedMaterial;
            Mesh mesh = skin.sharedMesh;
            check(MatchesCollarFit(mesh) && current.GetFloat("_NeckSeamStrength") > 0.99f,
                "head neck continuity mesh and shader connected");
            // This comparison uses a different reference mesh. Lower vertices may drift up to
            // 0.065 units, while vertices at y 1.64 or above must equal it exactly. A length
            // mismatch short-circuits before any indexing.
            Mesh source = Resources.Load<Mesh>("Characters/BramReviewedFace/Head_Eyelid_Fit_Identity");
            Vector3[] vertices = mesh.vertices, original = source.vertices;
            Vector3[] normals = mesh.normals, originalNormals = source.normals;
            check(vertices.Length == original.Length && Enumerable.Range(0, vertices.Length).All(
                    i => original[i].y < 1.64f
                        ? Vector3.Distance(vertices[i], original[i]) < 0.065f
                        : vertices[i] == original[i] && normals[i] == originalNormals[i]) &&
                mesh.uv.SequenceEqual(source.uv) && mesh.triangles.SequenceEqual(source.triangles) &&
                mesh.boneWeights.SequenceEqual(source.boneWeights) &&
                mesh.bindposes.SequenceEqual(source.bindposes),
                "collar fit protects upper face and retains atlas topology and animation binding in player");
            // UV channel 2 must cover every vertex and contain both an exact 1 and an exact 0 in
            // x.
            List<Vector2> weights = new();
            mesh.GetUVs(2, weights);
            check(weights.Count == mesh.vertexCount && weights.Any(w => w.x == 1.0f) &&
                weights.Any(w => w.x == 0.0f), "seam band has full boundary convergence and unaffected regions");

            // before zeroes the seam strength, and the two albedo variants set _SeamAlbedoDebug on
            // copies of before and of current. modes names each mats entry by index for the file
            // names.
            Material before = new(current);
            before.SetFloat("_NeckSeamStrength", 0.0f);
            Material plainBefore = new(before);
            plainBefore.SetFloat("_SeamAlbedoDebug", 1f);
            Material plainAfter = new(current);
            plainAfter.SetFloat("_SeamAlbedoDebug", 1f);
            Material[] mats = { before, current, plainBefore, plainAfter };
            string[] modes = { "before", "after", "albedo-before", "albedo-after" };
            // The property block for submaterial 0 and the animator, camera and CharacterVisual
            // state are saved so the finally block can put them back.
            var block = new MaterialPropertyBlock();
            skin.GetPropertyBlock(block, 0);
            var visual = skin.GetComponentInParent<CharacterVisual>();
            bool enabled = visual.enabled;
            float speed = animator.speed, fov = camera.fieldOfView;
            Vector3 pos = camera.transform.position;
            Quaternion rot = camera.transform.rotation;
            animator.speed = 0f;
            visual.enabled = false;
            try
            {
                // The 4 angles × 4 materials give 16 captures; file names carry the index 0–3, not
                // the yaw in degrees.
                var angles = new[] { 0f, -60f, 60f, 160f };
                for (int angle = 0; angle < angles.Length; angle++)
                {
                    Vector3 target = eyes.bounds.center - Vector3.up * 0.06f;
                    camera.fieldOfView = 35f;
                    // The camera sits 0.49 units from a point 0.06 below the eye bounds centre,
                    // rotated about world up by the yaw.
                    camera.transform.position = target + Quaternion.Euler(
                        0, angles[angle], 0) * forward * 0.49f;
                    camera.transform.LookAt(target);
                    for (int mode = 0; mode < mats.Length; mode++)
                    {
                        skin.sharedMaterial = mats[mode];
                        // Clearing the property block lets the swapped material's own values show;
                        // the saved block is reapplied in finally.
                        skin.SetPropertyBlock(null, 0);
                        // Eight frames pass, then the end-of-frame wait, so
                        // CaptureScreenshotAsTexture reads a finished frame.
                        for (int frame = 0; frame < 8; frame++) yield return null;
                        yield return new WaitForEndOfFrame();
                        Texture2D shot = ScreenCapture.CaptureScreenshotAsTexture();
                        try
                        {
                            // For angle index 2 and mode 3 this writes
                            // neck-seam-2-albedo-after.png into directory.
                            string path = Path.Combine(directory,
                                $"neck-seam-{angle}-{modes[mode]}.png");
                            File.WriteAllBytes(path, shot.EncodeToPNG());
                            Debug.Log("[NeckSeamCapture] " + path);
                        }
                        finally { UnityEngine.Object.Destroy(shot); }
                    }
                }
            }
            finally
            {
                // This runs when the capture loop finishes or throws. Only the three copies are
                // destroyed, because current is the renderer's own material.
                skin.sharedMaterial = current;
                skin.SetPropertyBlock(block, 0);
                animator.speed = speed;
                visual.enabled = enabled;
                camera.fieldOfView = fov;
                camera.transform.SetPositionAndRotation(pos, rot);
                UnityEngine.Object.Destroy(before);
                UnityEngine.Object.Destroy(plainBefore);
                UnityEngine.Object.Destroy(plainAfter);
            }
            // Rotation is compared within 0.001 degrees rather than exactly.
            check(skin.sharedMesh == mesh && skin.sharedMaterial == current &&
                animator.speed == speed && visual.enabled == enabled &&
                camera.fieldOfView == fov &&
                camera.transform.position == pos &&
                Quaternion.Angle(camera.transform.rotation, rot) < 0.001f,
                "neck seam comparison restores production state");
        }
    }
}
