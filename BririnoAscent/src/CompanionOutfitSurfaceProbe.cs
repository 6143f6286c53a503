/*
 * Runs as a coroutine that verifies Lumi's and Nox's outfit materials, reporting each result
 * through check as a pass flag and a label. It first tests loaded material values and renderer
 * slots, then plays a hit reaction and reads per-slot property blocks to confirm the cloth flashes
 * and recovers. With the -ascentOutfitSurfaceComparison argument it also frames the camera,
 * freezes the pose and saves two screenshots, one with glossier material copies and one with the
 * originals. It restores camera, animation and materials in a finally block before checking that
 * restore.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Bririno.Ascent
{
    internal static class CompanionOutfitSurfaceProbe
    {
        public static IEnumerator Run(CharacterVisual visual, HeroRoleId role, Action<bool, string> check)
        {
            // Other roles end at once and report nothing.
            if (role != HeroRoleId.Lumi && role != HeroRoleId.Nox)
                yield break;

            string prefix = role.ToString();
            Material cloth = Resources.Load<Material>("Characters/ProductionMaterials/" + prefix + "_Body");
            Material armor = Resources.Load<Material>(role == HeroRoleId.Nox
                ? "Characters/NoxStaff/Nox_StaffMetal"
                : "Characters/ProductionMaterials/" + prefix + "_Equipment");
            Material glow = Resources.Load<Material>("Characters/ProductionMaterials/" + prefix + "_Glow");
            Renderer[] renderers = visual.GetComponentsInChildren<Renderer>(true);
            // Cloth must be a different material from the equipment, exactly non-metallic, with
            // smoothness 0.16 within 0.001.
            check(cloth != armor
                && Mathf.Abs(cloth.GetFloat("_Smoothness") - 0.16f) < 0.001f && cloth.GetFloat("_Metallic") == 0f,
                prefix + ": cloth is non-metallic with broad rough reflection");
            // Expected values differ by role: Nox has smoothness 0.33 and metallic 0.60, Lumi has
            // 0.30 and 0.35.
            check(armor != null && Mathf.Abs(armor.GetFloat("_Smoothness") - (role == HeroRoleId.Nox ? 0.33f : 0.30f)) < 0.001f
                && Mathf.Abs(armor.GetFloat("_Metallic") - (role == HeroRoleId.Nox ? 0.60f : 0.35f)) < 0.001f,
                prefix + ": equipment retains a distinct satin metal response");
            check(cloth.GetTexture("_BaseMap") != null && cloth.GetTexture("_BumpMap") != null
                && cloth.IsKeywordEnabled("_NORMALMAP"),
                prefix + ": original cloth albedo and normal maps retained");
            // Renderers were gathered including inactive children, so a slot on a hidden part
            // still counts.
            check(renderers.Any(r => r.sharedMaterials.Contains(cloth))
                && renderers.Any(r => r.sharedMaterials.Contains(armor))
                && renderers.Any(r => r.sharedMaterials.Contains(glow)),
                prefix + ": live cloth armor and glow slots connected");
            // An emission channel above 1.5 means the glow colour stays in HDR range.
            check(Mathf.Abs(glow.GetFloat("_Smoothness") - 0.76f) < 0.001f
                && glow.GetColor("_EmissionColor").maxColorComponent > 1.5f,
                prefix + ": visor and skill signature glow not reduced");
            check(visual.ProductionAttachmentContractReady && visual.ProductionBindingOwnershipReady,
                prefix + ": original weapon and rig bindings intact");

            Renderer clothRenderer = renderers.First(r => r.sharedMaterials.Contains(cloth));
            // Property blocks are read per material index, so the tint is the one applied to the
            // cloth slot alone.
            int clothSlot = Array.IndexOf(clothRenderer.sharedMaterials, cloth);
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            clothRenderer.GetPropertyBlock(block, clothSlot);
            Color clothTint = block.GetColor("_BaseColor");
            // After two frames the flash must lift the slot's grayscale more than 0.05 above the
            // tint captured before the hit.
            visual.PlayHitReaction(visual.transform.position + Vector3.forward, 0.5f, false, 0f);
            yield return null;
            yield return null;
            clothRenderer.GetPropertyBlock(block, clothSlot);
            check(block.GetColor("_BaseColor").grayscale > clothTint.grayscale + 0.05f,
                prefix + ": matte cloth preserves hit flash");
            // After 30 more frames and a return to idle, the tint must be back within 0.02 of that
            // baseline.
            for (int i = 0; i < 30; i++)
                yield return null;
            visual.PlayIdle();
            clothRenderer.GetPropertyBlock(block, clothSlot);
            check(Mathf.Abs(block.GetColor("_BaseColor").grayscale - clothTint.grayscale) < 0.02f,
                prefix + ": cloth hit flash restores role tint");

            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentOutfitSurfaceComparison") < 0)
                yield break;

            Camera camera = Camera.main;
            FollowCamera follow = camera.GetComponent<FollowCamera>();
            CombatCameraFeedback feedback = camera.GetComponent<CombatCameraFeedback>();
            // Everything the comparison changes is snapshotted here so the finally block can put
            // it back.
            Vector3 cameraPosition = camera.transform.position;
            Quaternion cameraRotation = camera.transform.rotation;
            float cameraFov = camera.fieldOfView;
            bool followEnabled = follow != null && follow.enabled;
            bool feedbackEnabled = feedback != null && feedback.enabled;
            Animator outfitAnimator = visual.GetComponentInChildren<Animator>();
            float animatorSpeed = outfitAnimator.speed;
            bool visualEnabled = visual.enabled;
            CharacterFootPlacement footPlacement = visual.GetComponentInChildren<CharacterFootPlacement>();
            bool footPlacementEnabled = footPlacement != null && footPlacement.enabled;
            Material[][] originals = renderers.Select(r => r.sharedMaterials).ToArray();
            SkinnedMeshRenderer[] meshes = visual.GetComponentsInChildren<SkinnedMeshRenderer>();
            Mesh[] sharedMeshes = meshes.Select(s => s.sharedMesh).ToArray();
            Dictionary<Material, Material> copies = new Dictionary<Material, Material>();
            try
            {
                if (follow != null) follow.enabled = false;
                if (feedback != null) feedback.enabled = false;
                // Frames the character from a point 1 unit above its origin, 3.8 in front, 1.1 to
                // the side and 0.35 higher, then waits 45 frames before changing anything else.
                Vector3 target = visual.transform.position + Vector3.up * 1.0f;
                camera.transform.position = target + visual.transform.forward * 3.8f
                    + visual.transform.right * 1.1f + Vector3.up * 0.35f;
                camera.transform.LookAt(target);
                camera.fieldOfView = 36f;
                for (int frame = 0; frame < 45; frame++)
                    yield return null;
                // Freezing the animator and disabling the visual and foot placement keeps the pose
                // identical across both screenshots.
                outfitAnimator.speed = 0f;
                visual.enabled = false;
                if (footPlacement != null) footPlacement.enabled = false;
                foreach (Material source in new[] { cloth, armor })
                {
                    // Copies are glossier than the checked values: cloth gets 0.12 metallic and
                    // 0.38 smoothness against 0 and 0.16.
                    Material duplicate = new Material(source);
                    duplicate.SetFloat("_Metallic", source == cloth ? 0.12f : 0.52f);
                    duplicate.SetFloat("_Smoothness", source == cloth ? 0.38f : 0.58f);
                    copies.Add(source, duplicate);
                }
                // Phase 0 shows the copies and phase 1 the originals; WaitForEndOfFrame lets the
                // capture see the finished frame.
                for (int phase = 0; phase < 2; phase++)
                {
                    for (int i = 0; i < renderers.Length; i++)
                        renderers[i].sharedMaterials = phase == 0
                            ? originals[i].Select(m => m != null && copies.TryGetValue(m, out Material copy) ? copy : m).ToArray()
                            : originals[i];
                    yield return new WaitForEndOfFrame();
                    string path = Path.Combine(DevelopmentStorageScope.PersistentPath,
                        prefix + (phase == 0 ? "-outfit-gloss-control.png" : "-outfit-refined.png"));
                    Texture2D shot = ScreenCapture.CaptureScreenshotAsTexture();
                    File.WriteAllBytes(path, shot.EncodeToPNG());
                    UnityEngine.Object.Destroy(shot);
                    yield return null;
                }
            }
            finally
            {
                // Renderers get their original arrays back before the copies are destroyed.
                for (int i = 0; renderers != null && i < renderers.Length; i++)
                    if (renderers[i] != null) renderers[i].sharedMaterials = originals[i];
                foreach (Material copy in copies.Values)
                    UnityEngine.Object.Destroy(copy);
                outfitAnimator.speed = animatorSpeed;
                visual.enabled = visualEnabled;
                if (footPlacement != null) footPlacement.enabled = footPlacementEnabled;
                camera.transform.SetPositionAndRotation(cameraPosition, cameraRotation);
                camera.fieldOfView = cameraFov;
                if (follow != null) follow.enabled = followEnabled;
                if (feedback != null) feedback.enabled = feedbackEnabled;
            }
            // Materials and skinned meshes must match the snapshot taken before the comparison.
            check(renderers.Select((r, i) => r.sharedMaterials.SequenceEqual(originals[i])).All(v => v)
                && meshes.Select((s, i) => s.sharedMesh == sharedMeshes[i]).All(v => v),
                prefix + ": comparison restores materials without altering skinned meshes");
            check(camera.transform.position == cameraPosition && outfitAnimator.speed == animatorSpeed
                && visual.enabled == visualEnabled,
                prefix + ": comparison restores camera and animation");
        }
    }
}
