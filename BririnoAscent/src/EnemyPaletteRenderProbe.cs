/*
 * Renders a test quad twice per colour swatch, once with a copy of a loaded enemy material and
 * once with a material built from a shader found by name. It reports through the check callback
 * whether both renders are visible and whether they match. Scene lights, sun, fog and the active
 * render target are saved first, overridden inside try, and restored in finally. The local Capture
 * function shares the quad, camera and textures with Validate, and relies on the camera's target
 * texture being set.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace Bririno.Ascent
{
    internal static class EnemyPaletteRenderProbe
    {
        public static void Validate(Action<bool, string> check)
        {
            // Every scene light is captured with its enabled flag, so all can be switched off for
            // the probe and restored by index afterwards.
            var lights = UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None);
            var previousEnabled = Array.ConvertAll(lights, l => l.enabled);
            var previousSun = RenderSettings.sun;
            var previousFog = RenderSettings.fog;
            var previousTarget = RenderTexture.active;
            var root = new GameObject("Isolated enemy palette GPU probe");
            var quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            quad.transform.SetParent(root.transform);
            // Layer 27 ties the quad, the camera culling mask and the key light together, so only
            // probe geometry and the probe light contribute to the capture.
            quad.layer = 27;
            quad.transform.position = new Vector3(0f, 1000f, 0f);
            var cameraObject = new GameObject("Palette probe camera");
            cameraObject.transform.SetParent(root.transform);
            var camera = cameraObject.AddComponent<Camera>();
            // Disabled so the camera draws only when Capture calls Render.
            camera.enabled = false;
            camera.transform.position = quad.transform.position + Vector3.back * 2f;
            camera.orthographic = true;
            // A half-height of 0.6 gives a 1.2-unit view, so the 1-unit quad covers the centre
            // pixel Capture samples; the 0.1 to 5 clip range contains the quad 2 units ahead.
            camera.orthographicSize = 0.6f;
            camera.cullingMask = 1 << 27;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = Color.black;
            camera.nearClipPlane = 0.1f;
            camera.farClipPlane = 5f;
            var lightObject = new GameObject("Palette probe key");
            lightObject.transform.SetParent(root.transform);
            var key = lightObject.AddComponent<Light>();
            key.type = LightType.Directional;
            key.intensity = 1f;
            key.color = Color.white;
            key.shadows = LightShadows.None;
            key.cullingMask = 1 << 27;
            var target = new RenderTexture(32, 32, 24, RenderTextureFormat.ARGB32);
            var pixels = new Texture2D(32, 32, TextureFormat.RGB24, false);
            var whiteSource = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            var refMaterial = new Material(Resources.Load<Material>("Enemies/ProductionMaterials/RiftlingChaser_Body"));
            // The portable material copies its shade, rim and outline parameters from the
            // reference, so only base colour, texture, smoothness and metallic differ between the
            // two renders.
            var portableMaterial = new Material(Shader.Find("Ascent/Stylized Character"));
            foreach (var name in new[] { "_ShadeColor", "_RimColor", "_OutlineColor" })
                portableMaterial.SetColor(name, refMaterial.GetColor(name));
            foreach (var name in new[] { "_ShadeStep", "_ShadeSoftness", "_AmbientStrength", "_LightScale", "_SpecStrength", "_RimPower", "_RimStrength", "_OutlineWidth" })
                portableMaterial.SetFloat(name, refMaterial.GetFloat(name));
            try
            {
                foreach (var light in lights) light.enabled = false;
                RenderSettings.sun = key;
                RenderSettings.fog = false;
                camera.targetTexture = target;
                // The reference gets each swatch through its base map under a white tint, while
                // the portable material gets the paired colour directly as base colour over a
                // plain white map.
                refMaterial.SetTexture("_BaseMap", whiteSource);
                refMaterial.SetColor("_BaseColor", Color.white);
                refMaterial.SetColor("_EmissionColor", Color.black);
                portableMaterial.SetTexture("_BaseMap", Texture2D.whiteTexture);
                portableMaterial.SetColor("_EmissionColor", Color.black);
                var swatches = new[] { Color.red, Color.blue, Color.green };
                var references = new[] { new Color(0.65f, 0.4f, .3f), new Color(.28f, .36f, .45f), new Color(.64f, .53f, .32f) };
                for (var swatch = 0; swatch < swatches.Length; swatch++)
                {
                    whiteSource.SetPixel(0, 0, swatches[swatch]);
                    whiteSource.Apply();
                    portableMaterial.SetColor("_BaseColor", references[swatch]);
                    // Swatch 0 uses smoothness .22, swatch 1 uses .12, and swatch 2 uses .36 with
                    // metallic .24; the other swatches are non-metallic.
                    portableMaterial.SetFloat("_Smoothness", swatch == 1 ? .12f : swatch == 2 ? .36f : .22f);
                    portableMaterial.SetFloat("_Metallic", swatch == 2 ? .24f : 0f);
                    var refColor = Capture(refMaterial); var portableColor = Capture(portableMaterial);
                    // This is the largest per-channel gap: for example, (0.50, 0.40, 0.30) against
                    // (0.52, 0.40, 0.29) gives 0.02, which passes the 0.025 tolerance.
                    var difference = Mathf.Max(Mathf.Abs(refColor.r - portableColor.r), Mathf.Abs(refColor.g - portableColor.g), Mathf.Abs(refColor.b - portableColor.b));
                    Debug.Log($"[EnemyPaletteGPU] space={QualitySettings.activeColorSpace} swatch={swatch} actual={refColor} reference={portableColor} maxDifference={difference:F4}");
                    // The 0.06 grayscale floor fails a capture that shows only the black clear
                    // colour.
                    check(portableColor.grayscale > .06f && refColor.grayscale > .06f, "palette GPU swatch visible: " + swatch);
                    check(difference < .025f, "palette GPU matches working-space toon reference: " + swatch);
                }
            }
            finally
            {
                camera.targetTexture = null; RenderTexture.active = previousTarget;
                RenderSettings.sun = previousSun; RenderSettings.fog = previousFog;
                // The null check skips lights destroyed during the probe, so the remaining lights
                // still get their saved state.
                for (var index = 0; index < lights.Length; index++) if (lights[index] != null) lights[index].enabled = previousEnabled[index];
                // Deactivating first removes the probe from rendering at once, since Destroy
                // completes only at the end of the frame.
                root.SetActive(false); UnityEngine.Object.Destroy(root);
                target.Release(); UnityEngine.Object.Destroy(target);
                UnityEngine.Object.Destroy(pixels); UnityEngine.Object.Destroy(whiteSource);
                UnityEngine.Object.Destroy(refMaterial); UnityEngine.Object.Destroy(portableMaterial);
            }

            Color Capture(Material material)
            {
                quad.GetComponent<Renderer>().sharedMaterial = material;
                // ReadPixels copies from RenderTexture.active, so the target is made active after
                // rendering; the finally block restores the previous one.
                camera.Render(); RenderTexture.active = target;
                pixels.ReadPixels(new Rect(0, 0, 32, 32), 0, 0); pixels.Apply();
                // This is the centre pixel of the 32x32 capture, which lies inside the quad.
                return pixels.GetPixel(16, 16);
            }
        }
    }
}
