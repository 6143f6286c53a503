/*
 * Checks the skin material's stored surface settings and textures, then captures the head-and-neck
 * renderer from two distances and two angles. The captures use three modified copies of the
 * material plus the original. The copies differ from current only in detail strength and, for
 * baseOnly, age blend, and a check confirms that before shares current's textures and age blend.
 * The meshes and materials of all renderers are snapshotted by index before the loop. They are
 * compared after the finally block restores material, animator, camera and CharacterVisual state.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Bririno.Ascent
{
    public static class BramSkinSurfaceProbe
    {
        public static IEnumerator Run(SkinnedMeshRenderer[] skins, Animator animator,
            Camera camera, Vector3 forward, string directory, Action<bool, string> check)
        {
            var skin = skins.Single(r => r.name == "Reviewed Head Neck Fit");
            var eyes = skins.Single(r => r.name == "Reviewed Eyes");
            Material current = skin.sharedMaterial;
            // Detail must be 0.025 and age blend 0.28, each within 0.0001. Pore frequency and
            // region smoothness are compared exactly, so 1800.0001 would fail.
            check(current.shader.isSupported &&
                Mathf.Abs(current.GetFloat("_DetailStrength") - 0.025f) < 0.0001f,
                "skin surface reduced slope supported and persisted");
            check(Mathf.Abs(current.GetFloat("_AgeBlend") - 0.28f) < 0.0001f &&
                current.GetFloat("_PoreFrequency") == 1800f &&
                current.GetFloat("_RegionSmoothness") == 1f &&
                Mathf.Abs(current.GetFloat("_Smoothness") - 0.26f) < 0.0001f,
                "skin surface retains age pore scale and gloss settings");
            check(current.GetTexture("_BaseMap") != null && current.GetTexture("_AgeMap") != null,
                "skin surface original base and age textures present");
            // before raises detail to 0.085 and noRelief zeroes it. baseOnly copies noRelief and
            // also zeroes age blend, so the modes step from stronger relief, to none, to none
            // without age.
            Material before = new Material(current);
            before.SetFloat("_DetailStrength", 0.085f);
            Material noRelief = new Material(current);
            noRelief.SetFloat("_DetailStrength", 0f);
            Material baseOnly = new Material(noRelief);
            baseOnly.SetFloat("_AgeBlend", 0f);
            check(before.GetTexture("_BaseMap") == current.GetTexture("_BaseMap") &&
                before.GetTexture("_AgeMap") == current.GetTexture("_AgeMap") &&
                before.GetFloat("_AgeBlend") == current.GetFloat("_AgeBlend"),
                "skin surface before after share textures and age blend");
            string[] modes = { "before", "no-relief", "base-only", "after", "restored" };
            Material[] materials = { before, noRelief, baseOnly, current, current };
            // Every renderer in skins is snapshotted, not only skin, so the final check can
            // compare each one by index.
            Mesh[] meshes = skins.Select(r => r.sharedMesh).ToArray();
            Material[] originals = skins.Select(r => r.sharedMaterial).ToArray();
            var visual = skin.GetComponentInParent<CharacterVisual>();
            bool enabled = visual.enabled;
            float speed = animator.speed, fov = camera.fieldOfView;
            Vector3 position = camera.transform.position;
            Quaternion rotation = camera.transform.rotation;
            // No property block is saved or cleared here, so any per-renderer block stays in place
            // during the captures.
            animator.speed = 0f;
            visual.enabled = false;
            try
            {
                // Two distances × two angles × five modes give 20 captures. Distance 0 aims 0.035
                // below the eye bounds centre from 0.43 units, distance 1 aims 0.10 below from
                // 0.70 units, and angle 1 yaws by −28 degrees.
                for (int distance = 0; distance < 2; distance++)
                for (int angle = 0; angle < 2; angle++)
                {
                    Vector3 target = eyes.bounds.center - Vector3.up * (distance == 0 ? 0.035f : 0.10f);
                    camera.fieldOfView = 35f;
                    camera.transform.position = target + Quaternion.Euler(
                        0, angle == 0 ? 0f : -28f, 0) * forward * (distance == 0 ? 0.43f : 0.70f);
                    camera.transform.LookAt(target);
                    for (int mode = 0; mode < modes.Length; mode++)
                    {
                        skin.sharedMaterial = materials[mode];
                        for (int frame = 0; frame < 8; frame++) yield return null;
                        yield return new WaitForEndOfFrame();
                        Texture2D shot = ScreenCapture.CaptureScreenshotAsTexture();
                        try
                        {
                            // For distance 1, angle 0 and mode 2 the file is
                            // skin-surface-1-0-base-only.png.
                            string path = Path.Combine(directory,
                                $"skin-surface-{distance}-{angle}-{modes[mode]}.png");
                            File.WriteAllBytes(path, shot.EncodeToPNG());
                            Debug.Log("[SkinSurfaceCapture] " + path);
                        }
                        finally { UnityEngine.Object.Destroy(shot); }
                    }
                }
            }
            finally
            {
                // Only skin's material was swapped, so only it is reset. The three copies are
                // destroyed while current stays.
                skin.sharedMaterial = current;
                animator.speed = speed;
                visual.enabled = enabled;
                camera.fieldOfView = fov;
                camera.transform.SetPositionAndRotation(position, rotation);
                UnityEngine.Object.Destroy(before);
                UnityEngine.Object.Destroy(noRelief);
                UnityEngine.Object.Destroy(baseOnly);
            }
            // Each renderer must still hold the mesh and material it had at the snapshot, matched
            // by its position in skins.
            check(skins.Select((r, i) => r.sharedMesh == meshes[i] &&
                    r.sharedMaterial == originals[i]).All(v => v),
                "skin surface restores all original meshes and materials");
            check(animator.speed == speed && visual.enabled == enabled && camera.fieldOfView == fov &&
                camera.transform.position == position &&
                Quaternion.Angle(camera.transform.rotation, rotation) < 0.001f,
                "skin surface restores animation and camera");
        }
    }
}
