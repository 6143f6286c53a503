/*
 * Captures the head-and-neck renderer under seven materials from two camera angles, comparing the
 * neck colour filter off and on against diagnostic materials. Run first checks the production
 * material's filter and detail values, then builds five temporary materials and checks that their
 * shaders are supported. It then writes one PNG per angle and mode. A finally block restores
 * material, property block, animator, camera and CharacterVisual state and destroys the
 * temporaries, and a closing check confirms the restoration.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Bririno.Ascent
{
    public static class BramNeckSurfaceProbe
    {
        public static IEnumerator Run(SkinnedMeshRenderer[] skins, Animator animator,
            Camera camera, Vector3 forward, string directory, Action<bool, string> check)
        {
            var skin = skins.Single(r => r.name == "Reviewed Head Neck Fit");
            var eyes = skins.Single(r => r.name == "Reviewed Eyes");
            Material current = skin.sharedMaterial;
            Material before = new(current);
            before.SetFloat("_NeckFilterStrength", 0f);
            // The filter must be at 0.85 and detail at 0.025, each within 0.001.
            check(Mathf.Abs(current.GetFloat("_NeckFilterStrength") - 0.85f) < 0.001f &&
                Mathf.Abs(current.GetFloat("_DetailStrength") - 0.025f) < 0.001f,
                "neck colour filter enabled without changing face micro relief");
            // The albedo diagnostic reuses the production base map with cutoff 0, and solid is a
            // plain grey lit material.
            Material albedo = new(Resources.Load<Shader>("Diagnostics/EyeAlbedo"));
            albedo.SetTexture("_BaseMap", current.GetTexture("_BaseMap"));
            albedo.SetFloat("_Cutoff", 0f);
            Material solid = new(Shader.Find("Universal Render Pipeline/Lit"));
            solid.SetColor("_BaseColor", new Color(0.5f, 0.5f, 0.5f, 1f));
            solid.SetFloat("_Smoothness", 0.26f);
            Material normal = new(Resources.Load<Shader>("Diagnostics/BramSurface"));
            // grid copies normal and differs only by _Mode 1.
            Material grid = new(normal);
            grid.SetFloat("_Mode", 1f);
            // temporary lists each material created here so the finally block can destroy them.
            // current is left out because it belongs to the renderer.
            Material[] temporary = { albedo, solid, normal, grid, before };
            check(temporary.All(m => m.shader.isSupported), "neck isolation diagnostic shaders supported");
            string[] modes = { "before", "base-albedo", "solid-lit", "normals",
                               "uv-grid", "after", "restored" };
            // after and restored both render current, giving two captures of the production
            // material per angle; 2 angles × 7 modes make 14 files.
            Material[] mats = { before, albedo, solid, normal, grid, current, current };
            var block = new MaterialPropertyBlock();
            skin.GetPropertyBlock(block, 0);
            var visual = skin.GetComponentInParent<CharacterVisual>();
            bool enabled = visual.enabled;
            float speed = animator.speed, fov = camera.fieldOfView;
            Vector3 cameraPosition = camera.transform.position;
            Quaternion cameraRotation = camera.transform.rotation;
            Mesh mesh = skin.sharedMesh;
            animator.speed = 0f;
            visual.enabled = false;
            try
            {
                // Angle 0 looks straight along forward and angle 1 yaws by −35 degrees, from 0.43
                // units at a point 0.035 below the eye bounds centre.
                for (int angle = 0; angle < 2; angle++)
                {
                    Vector3 target = eyes.bounds.center - Vector3.up * 0.035f;
                    camera.fieldOfView = 35f;
                    camera.transform.position = target + Quaternion.Euler(
                        0,
                        angle == 0 ? 0f : -35f,
                        0) * forward * 0.43f;
                    camera.transform.LookAt(target);
                    for (int mode = 0; mode < modes.Length; mode++)
                    {
                        skin.sharedMaterial = mats[mode];
                        // The saved block is kept for modes 0, 5 and 6, which show the filter-off
                        // copy and the production material. It is cleared for the four diagnostic
                        // modes so their own values show.
                        skin.SetPropertyBlock(mode == 0 || mode >= 5 ? block : null, 0);
                        // Eight frames, then the end of frame, pass before the capture; each
                        // texture is destroyed even if the write fails.
                        for (int frame = 0; frame < 8; frame++) yield return null;
                        yield return new WaitForEndOfFrame();
                        Texture2D shot = ScreenCapture.CaptureScreenshotAsTexture();
                        try
                        {
                            string path = Path.Combine(directory,
                                $"neck-surface-{angle}-{modes[mode]}.png");
                            File.WriteAllBytes(path, shot.EncodeToPNG());
                            Debug.Log("[NeckSurfaceCapture] " + path);
                        }
                        finally { UnityEngine.Object.Destroy(shot); }
                    }
                }
            }
            finally
            {
                // This runs whether the loop ends or throws, returning the renderer and camera to
                // their saved state.
                skin.sharedMaterial = current;
                skin.SetPropertyBlock(block, 0);
                animator.speed = speed;
                visual.enabled = enabled;
                camera.fieldOfView = fov;
                camera.transform.SetPositionAndRotation(cameraPosition, cameraRotation);
                foreach (var m in temporary) UnityEngine.Object.Destroy(m);
            }
            // The mesh is compared by reference to confirm that no material swap replaced it.
            check(skin.sharedMesh == mesh && skin.sharedMaterial == current &&
                animator.speed == speed && visual.enabled == enabled &&
                camera.fieldOfView == fov &&
                camera.transform.position == cameraPosition &&
                Quaternion.Angle(camera.transform.rotation, cameraRotation) < 0.001f,
                "neck isolation restores mesh material animation and camera");
        }
    }
}
