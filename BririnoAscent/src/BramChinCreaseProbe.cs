/*
 * Captures screenshots that compare a character's face rendered with a baseline mesh against a
 * depth-edited chin mesh. Each capture uses either the scene's lighting or a temporary neutral
 * rig, from three yaw angles. Run is a coroutine: it validates the edited mesh through the
 * caller's check callback, records light, volume, ambient, camera, animator and rig state, then
 * switches mesh, material and lighting before each capture. InspectLowerFace runs once
 * mid-sequence to log where viewport rays hit the posed face, in bind-pose coordinates and UVs. A
 * finally block restores every recorded value, and two closing checks confirm it.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace Bririno.Ascent {
    /// <summary>Development-only chin crease comparison with temporary neutral inspection lighting.</summary>
    public static class BramChinCreaseProbe {
        /// <summary>
        /// Casts a 4x4 grid of camera rays at the face as currently posed and logs the nearest hit
        /// of each ray, mapped back to the unskinned shared-mesh position and UV; rays that miss
        /// log nothing.
        /// </summary>
        static void InspectLowerFace(SkinnedMeshRenderer skin, Camera camera) {
            Mesh bake = new Mesh();
            try {
                skin.BakeMesh(bake);
                // Baked vertices are local to the renderer, so they are moved to world space to
                // meet the camera rays; they keep the shared mesh's vertex order, so one set of
                // barycentric weights reads both arrays.
                Vector3[] rest = bake.vertices.Select(skin.transform.TransformPoint).ToArray();
                Vector3[] source = skin.sharedMesh.vertices;
                Vector2[] uvs = skin.sharedMesh.uv;
                int[] t = bake.triangles;
                // vt is measured down from the viewport top, hence 1 - vt below, so vt 0.56
                // becomes viewport y 0.44.
                foreach (float x in new[] { 0.54f, 0.58f, 0.62f, 0.66f }) foreach (float vt in new[] { 0.56f, 0.59f, 0.62f, 0.65f }) {
                    Ray ray = camera.ViewportPointToRay(new Vector3(x, 1f - vt, 0f));
                    float best = float.PositiveInfinity; Vector3 hit = default; Vector2 uv = default;
                    // Brute-force Möller–Trumbore ray-triangle test over every triangle, keeping
                    // the closest hit.
                    for (int k = 0; k < t.Length; k += 3) {
                        int a = t[k], b = t[k + 1], c = t[k + 2];
                        Vector3 e1 = rest[b] - rest[a], e2 = rest[c] - rest[a];
                        Vector3 p = Vector3.Cross(ray.direction, e2);
                        // A near-zero determinant means the ray runs parallel to the triangle's
                        // plane.
                        float det = Vector3.Dot(e1, p); if (Mathf.Abs(det) < 1e-12f) continue;
                        Vector3 o = ray.origin - rest[a];
                        float u = Vector3.Dot(o, p) / det; if (u < 0 || u > 1) continue;
                        Vector3 q = Vector3.Cross(o, e1);
                        // u and v weight vertices b and c; the hit lies inside only when both are
                        // non-negative and sum to at most 1.
                        float v = Vector3.Dot(ray.direction, q) / det; if (v < 0 || u + v > 1) continue;
                        // Rejects hits behind the ray origin and hits no nearer than the best so
                        // far.
                        float dist = Vector3.Dot(e2, q) / det; if (dist <= 0 || dist >= best) continue;
                        // Vertex a takes the remaining weight: u 0.2 and v 0.3 give weights a 0.5,
                        // b 0.2, c 0.3.
                        best = dist; hit = source[a] * (1 - u - v) + source[b] * u + source[c] * v; uv = uvs[a] * (1 - u - v) + uvs[b] * u + uvs[c] * v;
                    }
                    // best stays infinite when no triangle was hit.
                    if (float.IsFinite(best)) Debug.Log($"[ChinSurfacePick] viewportTop=({x:F2},{vt:F2}) rest={hit:F6} uv={uv:F6}");
                }
            } finally { UnityEngine.Object.Destroy(bake); }
        }
        /// <summary>
        /// Yields frames, so it must be driven as a coroutine; check receives each condition with
        /// its description.
        /// </summary>
        public static IEnumerator Run(SkinnedMeshRenderer[] skins, Animator animator, Camera camera, Vector3 forward, string directory, Action<bool, string> check) {
            // Single throws unless exactly one renderer has each name.
            var face = skins.Single(r => r.name == "Reviewed Head Neck Fit");
            var eyes = skins.Single(r => r.name == "Reviewed Eyes");
            var baseline = face.sharedMesh;
            var material = face.sharedMaterial;
            var chinMesh = Resources.Load<Mesh>("Characters/BramReviewedFace/Head_ChinCrease_Baseline");
            var chin = chinMesh.vertices;
            var b = baseline.vertices;
            // Matching vertex count, UVs, triangles and bone weights let the edited mesh swap onto
            // the same renderer and skeleton.
            check(chin.Length == b.Length && chinMesh.uv.SequenceEqual(baseline.uv) && chinMesh.triangles.SequenceEqual(baseline.triangles) && chinMesh.boneWeights.SequenceEqual(baseline.boneWeights), "chin crease keeps source topology atlas and skin binding");
            var baseNormal = chinMesh.normals;
            var sourceNormal = baseline.normals;
            // Every vertex keeps exact x and y and moves at most 0.00121, so only depth changes;
            // at least one must move over 0.00001, and no normal may turn 35 degrees or more.
            check(chin.Select((p, i) => p.x == b[i].x && p.y == b[i].y && Vector3.Distance(p, b[i]) <= 0.00121f).All(v => v) && chin.Select((p, i) => Vector3.Distance(p, b[i])).Max() > 0.00001f && baseNormal.Select((n, i) => Vector3.Angle(n, sourceNormal[i])).Max() < 35f, "chin surface uses bounded depth-only deformation and stable normals");
            // Because && binds tighter than ||, a vertex passes by lying in the edit region (y
            // between 1.645 and 1.688, z below -0.035, and above 1.658 unless at least 0.01 off
            // centre in x) or by being unchanged with a normal within 0.00001.
            check(chin.Select((p, i) => p.y < 1.688f && p.y > 1.645f && (p.y > 1.658f || Mathf.Abs(p.x) >= 0.01f) && p.z < -0.035f || p == b[i] && Vector3.Distance(baseNormal[i], sourceNormal[i]) < 0.00001f).All(v => v), "chin surface preserves lower lip rim central chin tip and neck");
            // Flat mid-grey material for the solid captures, showing shape without texture.
            var chinMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            chinMaterial.SetColor("_BaseColor", new Color(0.5f, 0.5f, 0.5f)); chinMaterial.SetFloat("_Smoothness", 0.26f);
            var carriedSeamMaterial = new Material(material);
            carriedSeamMaterial.SetFloat("_SeamAlbedoDebug", 1f);
            var lights = UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None);
            var lightStates = lights.Select(l => l.enabled).ToArray();
            var shadowStates = lights.Select(l => l.shadows).ToArray();
            var volumes = UnityEngine.Object.FindObjectsByType<Volume>(FindObjectsSortMode.None);
            var volumeStates = volumes.Select(v => v.enabled).ToArray();
            var ambientMode = RenderSettings.ambientMode;
            var ambientLight = RenderSettings.ambientLight;
            var ambientIntensity = RenderSettings.ambientIntensity;
            var reflection = RenderSettings.reflectionIntensity;
            // Declared before Restore so the local function captures them; both are assigned
            // before its first call.
            Light key = default, fill = default;
            // neutral true turns off all scene lights and volumes, sets flat dark grey ambient
            // without reflections and turns on the temporary lights; false restores recorded
            // states and turns those off. Shadow modes are always restored, undoing the previous
            // capture's changes.
            void Restore(bool neutral) {
                for (int i = 0; i < lights.Length; i++) { lights[i].enabled = !neutral && lightStates[i]; lights[i].shadows = shadowStates[i]; }
                for (int i = 0; i < volumes.Length; i++) volumes[i].enabled = !neutral && volumeStates[i];
                RenderSettings.ambientMode = neutral ? AmbientMode.Flat : ambientMode;
                RenderSettings.ambientLight = neutral ? new Color(.12f, .12f, .12f) : ambientLight;
                RenderSettings.ambientIntensity = neutral ? 1 : ambientIntensity;
                RenderSettings.reflectionIntensity = neutral ? 0 : reflection;
                key.enabled = fill.enabled = neutral;
            }
            var character = face.GetComponentInParent<CharacterVisual>();
            bool rigWasEnabled = character.enabled;
            float animatorSpeed = animator.speed, field = camera.fieldOfView;
            var originalCameraPosition = camera.transform.position;
            var originalCameraRotation = camera.transform.rotation;
            var originalBlock = new MaterialPropertyBlock();
            // Saved because each capture clears submesh 0's property block.
            face.GetPropertyBlock(originalBlock, 0);
            var keyObject = new GameObject("Temporary chin inspection key");
            key = keyObject.AddComponent<Light>();
            var fillObject = new GameObject("Temporary chin inspection fill");
            fill = fillObject.AddComponent<Light>();
            key.type = fill.type = LightType.Directional;
            key.color = fill.color = Color.white;
            key.intensity = .5f;
            fill.intensity = .22f;
            key.shadows = fill.shadows = LightShadows.None;
            // Temporary lights affect only the face's layer.
            key.cullingMask = fill.cullingMask = 1 << face.gameObject.layer;
            try {
                animator.speed = 0f;
                character.enabled = false;
                var angles = new[] { 0f, -35f, -70f };
                var labels = new[] { "arena-before", "arena-after", "neutral-before", "neutral-after", "solid-before", "solid-after", "albedo-after", "arena-unshadowed", "arena-hard-shadow" };
                for (int i = 0; i < angles.Length; i++) {
                    var horizontal = Quaternion.Euler(0, angles[i], 0) * forward;
                    // Aim point sits 0.065 below the eyes' bounds centre; the camera is placed
                    // 0.33 out along the yawed direction.
                    var center = eyes.bounds.center - Vector3.up * .065f;
                    camera.fieldOfView = 35f;
                    camera.transform.position = center + horizontal * .33f;
                    camera.transform.LookAt(center);
                    // Key shines back at the face from the camera side, tilted down and toward
                    // camera right; fill comes from the opposite side.
                    key.transform.rotation = Quaternion.LookRotation((-horizontal + Vector3.down * .35f + camera.transform.right * .45f).normalized);
                    fill.transform.rotation = Quaternion.LookRotation((-horizontal - camera.transform.right * .8f).normalized);
                    for (int r = 0; r < labels.Length; r++) {
                        // Captures 2 to 6 use neutral lighting, the rest the scene's.
                        Restore(r is >= 2 and < 7);
                        // Even indices below 6 show the chin mesh, the others the baseline; r 4
                        // shows the chin mesh in grey, r 5 the baseline in grey.
                        face.sharedMesh = r % 2 == 0 && r < 6 ? chinMesh : baseline;
                        // r 7 removes all scene shadows; r 8 hardens soft shadows only.
                        if (r == 7) foreach (var l in lights) l.shadows = LightShadows.None;
                        if (r == 8) foreach (var l in lights) if (l.shadows == LightShadows.Soft) l.shadows = LightShadows.Hard;
                        face.sharedMaterial = r == 6 ? carriedSeamMaterial : r is 4 or 5 ? chinMaterial : material;
                        face.SetPropertyBlock(null, 0);
                        // Eight frames let mesh, lighting and material changes take effect before
                        // capturing.
                        for (int settle = 0; settle < 8; settle++) yield return null;
                        // The single ray probe runs at -35 degrees on the baseline mesh under
                        // scene lighting.
                        if (i == 1 && r == 1) InspectLowerFace(face, camera);
                        yield return new WaitForEndOfFrame();
                        var image = ScreenCapture.CaptureScreenshotAsTexture();
                        try {
                            // Angle index 1 with capture 5 gives chin-crease-1-solid-after.png; 27
                            // files per run.
                            string file = Path.Combine(directory, $"chin-crease-{i}-{labels[r]}.png");
                            File.WriteAllBytes(file, image.EncodeToPNG());
                            Debug.Log("[ChinCreaseCapture] " + file);
                        } finally { UnityEngine.Object.Destroy(image); }
                    }
                }
            } finally {
                // Also runs when a capture throws, so the scene is never left in neutral lighting.
                Restore(false);
                face.sharedMesh = baseline;
                face.sharedMaterial = material;
                face.SetPropertyBlock(originalBlock, 0);
                animator.speed = animatorSpeed;
                character.enabled = rigWasEnabled;
                camera.fieldOfView = field;
                camera.transform.SetPositionAndRotation(originalCameraPosition, originalCameraRotation);
                UnityEngine.Object.Destroy(keyObject); UnityEngine.Object.Destroy(fillObject); UnityEngine.Object.Destroy(chinMaterial); UnityEngine.Object.Destroy(carriedSeamMaterial);
            }
            check(lights.Select((l, i) => l.enabled == lightStates[i] && l.shadows == shadowStates[i]).All(v => v) && volumes.Select((v, i) => v.enabled == volumeStates[i]).All(v => v) && RenderSettings.ambientMode == ambientMode && RenderSettings.ambientLight == ambientLight && RenderSettings.ambientIntensity == ambientIntensity && RenderSettings.reflectionIntensity == reflection, "chin comparison restores lights volumes and environment");
            // Camera position is compared exactly, rotation within 0.001 degree.
            check(face.sharedMesh == baseline && face.sharedMaterial == material && animator.speed == animatorSpeed && character.enabled == rigWasEnabled && camera.fieldOfView == field && camera.transform.position == originalCameraPosition && Quaternion.Angle(camera.transform.rotation, originalCameraRotation) < .001f, "chin comparison restores character and camera");
        }
    }
}
