/*
 * Captures screenshots of a character's eye region under controlled variations and reports each
 * result through the caller's check callback. Compare first verifies that the margin lash mesh
 * differs from the eyelid-fit mesh only in its lower-lash vertices. It then swaps the two meshes
 * on the lash renderer across several camera placements. Run keeps the meshes and instead toggles
 * the lashes, the cornea, light shadows and unlit materials. Both freeze the animator, disable the
 * CharacterVisual component, move the camera, write PNGs into the given directory, restore
 * everything in a finally block and then check that restoration held. They yield
 * WaitForEndOfFrame, so they are meant to run as Unity coroutines.
 */
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Bririno.Ascent
{
    public static class BramLidSeamProbe
    {
        // Exhaust the immediate margin costume hypothesis before changing
        // rendered eyelid positions: compare only the observed/simplified
        // meshes, holding every other production renderer fixed.
        public static IEnumerator Compare(SkinnedMeshRenderer[] skins,
            Animator animator, Camera camera, Vector3 forward,
            string directory, System.Action<bool, string> check)
        {
            // Single throws if no renderer or more than one renderer carries the name, so skins
            // must contain exactly one of each.
            SkinnedMeshRenderer lashes = skins.Single(r => r.name ==
                "Reviewed Eyelashes");
            SkinnedMeshRenderer eyes = skins.Single(r => r.name == "Reviewed Eyes");
            // The assigned mesh is kept so the finally block restores exactly this mesh, even when
            // it is a different asset from the margin resource.
            Mesh production = lashes.sharedMesh;
            Mesh current = Resources.Load<Mesh>(
                "Characters/BramReviewedFace/Eyelashes_Margin");
            Material material = lashes.sharedMaterial;
            Mesh original = Resources.Load<Mesh>(
                "Characters/BramReviewedFace/Eyelashes_Eyelid_Fit");
            // The renderer passes if it holds the margin resource itself or a mesh with the
            // alternative name, and it must also be enabled.
            check((production == current || production.name ==
                "Bram lash inner corner clearance") && lashes.enabled,
                "lower lash margin stage connected and visible");
            // With triangles, UVs, bone weights and bindposes equal element by element, swapping
            // the meshes can change only vertex positions and normals.
            check(current.triangles.SequenceEqual(original.triangles) &&
                current.uv.SequenceEqual(original.uv) && current.boneWeights
                .SequenceEqual(original.boneWeights) && current.bindposes.SequenceEqual
                (original.bindposes),
                "lash margin retains all 368 triangles UV and original skin binding");
            Vector3[] before = original.vertices, after = current.vertices;
            Vector3[] bn = original.normals, an = current.normals;
            // Only indices where IsLowerLashVertex() is false are compared, so 130 positions and
            // normals must match exactly. The length check also guards the indexing into after,
            // an and bn.
            check(before.Length == 250 && Enumerable.Range(0, 250).Where(i => !IsLowerLashVertex(i))
                .All(i => before[i] == after[i] && bn[i] == an[i]),
                "lash margin preserves 130 upper positions and normals");
            // This counts moved vertices without saying which ones. Together with the check above,
            // exactly the 120 IsLowerLashVertex() indices move, each by less than 0.002 units.
            // The 1e-7 threshold ignores float noise.
            check(before.Select((v, i) => Vector3.Distance(v, after[i]))
                .Count(d => d > 0.0000001f) == 120 && before.Select((v, i) =>
                Vector3.Distance(v, after[i])).Max() < 0.0020f,
                "lash margin changes only 120 lower vertices within 2mm");
            // The cutoff passes when it is within 0.001 of 0.65.
            check(material.name == "Bram Runtime Eyelashes" && material.shader.isSupported
                && Mathf.Abs(material.GetFloat("_Cutoff") - 0.65f) < 0.001f
                && lashes.shadowCastingMode ==
                UnityEngine.Rendering.ShadowCastingMode.Off,
                "lash margin retains original material cutoff and no shadow");
            // These are snapshots of the other renderers' meshes and materials, kept in the same
            // order so the final check can compare them index by index.
            SkinnedMeshRenderer[] others = skins.Where(r => r != lashes).ToArray();
            Mesh[] meshes = others.Select(r => r.sharedMesh).ToArray();
            Material[] mats = others.Select(r => r.sharedMaterial).ToArray();
            var visual = lashes.GetComponentInParent<CharacterVisual>();
            bool enabled = visual.enabled;
            float speed=animator.speed,fov=camera.fieldOfView; var pose=(camera.transform.position,camera.transform.rotation);
            // A speed of zero holds the current animation frame, so each before and after pair
            // shows the same pose.
            animator.speed = 0f; visual.enabled=false;
            // Two distances, three yaw angles and two mesh states give 12 captures.
            try { for(int distance=0;distance<2;distance++)for(int angle=0;angle<3;angle++){
                    // For example, distance 1 and angle 2 aim at the eye bounds centre lowered by
                    // 0.035. The camera sits 0.75 along forward, turned 30 degrees about world up.
                    // Distance 0 aims at the centre itself from 0.3.
                    var target=eyes.bounds.center-Vector3.up*(distance==0?0f:.035f); camera.fieldOfView=35f;camera.transform
                        .position=target+Quaternion.Euler(0f,new[]{0f,-30f,30f}[angle],0f)*forward*(distance==0?.3f:.75f);
                    // The original mesh ("before") is shown first and the margin mesh ("after")
                    // second, so each pair differs only in the lash mesh.
                    camera.transform.LookAt(target); foreach(bool show in new[]{false,true}){lashes.sharedMesh=show?current:original;
                        // Eight frames pass and then the end of the frame, so the capture shows a
                        // finished frame drawn after the swap.
                        for(int frame=0;frame<8;frame++)yield return null;yield return new WaitForEndOfFrame();var shot=ScreenCapture
                            .CaptureScreenshotAsTexture();string path=Path.Combine(directory,$"lash-margin-{distance}-{angle}-{(show?
                            "after":"before")}.png");File.WriteAllBytes(path,shot.EncodeToPNG());Object.Destroy(shot);
                        Debug.Log($"[LashMarginCapture] {path}");}}}
            finally { lashes.sharedMesh=production; animator.speed=speed;visual.enabled=enabled;
                camera.fieldOfView=fov;camera.transform.SetPositionAndRotation(pose.position,pose.rotation); }
            check(lashes.enabled && lashes.sharedMesh == production && lashes.sharedMaterial == material && others.Select((r,i)=>
                r.sharedMesh==meshes[i] && r.sharedMaterial==mats[i]).All(v=>v) && animator.speed==speed && visual.enabled==enabled
                && camera.transform.position==pose.position && camera.fieldOfView==fov,
                "lash margin comparison restores production meshes materials camera and animation");
        }

        /// <summary>
        /// Three yaw angles and six modes give 18 captures, all taken 0.3 from the eye centre.
        /// </summary>
        public static IEnumerator Run(SkinnedMeshRenderer[] skins, Animator animator,
            Camera camera, Vector3 forward, string directory, System.Action<bool, string> check)
        {
            SkinnedMeshRenderer lashes = skins.Single(r => r.name == "Reviewed Eyelashes");
            SkinnedMeshRenderer eyes = skins.Single(r => r.name == "Reviewed Eyes");
            SkinnedMeshRenderer cornea = skins.Single(r => r.name == "Reviewed Cornea");
            SkinnedMeshRenderer skin = skins.Single(r => r.name == "Reviewed Head Neck Fit");
            Material skinMaterial = skin.sharedMaterial, eyeMaterial = eyes.sharedMaterial;
            var shader = Resources.Load<Shader>("Diagnostics/EyeAlbedo");
            check(shader != null && shader.isSupported, "lid seam unlit diagnostic supported");
            // The unlit materials take their base textures from the real skin and eye materials.
            var flatSkin=new Material(shader); flatSkin.SetTexture("_BaseMap",
                skinMaterial.GetTexture("_BaseMap")); flatSkin.SetFloat("_Cutoff",0f);
            var flatEyes=new Material(shader); flatEyes.SetTexture("_BaseMap",
                eyeMaterial.GetTexture("_BaseMap")); flatEyes.SetFloat("_Cutoff",.1f);
            // The property blocks of material slot 0 are saved because the unlit mode clears them
            // and the restore step reapplies them.
            var skinBlock=new MaterialPropertyBlock();skin.GetPropertyBlock(skinBlock,0);
            var eyeBlock=new MaterialPropertyBlock();eyes.GetPropertyBlock(eyeBlock,0);
            // Shadow settings are recorded in the same order as the lights, so index i restores
            // light i.
            var lights=Object.FindObjectsByType<Light>(FindObjectsSortMode.None);
            var shadows=lights.Select(l=>l.shadows).ToArray();
            var visual=eyes.GetComponentInParent<CharacterVisual>();
            bool enabled = visual.enabled, lashEnabled=lashes.enabled,corneaEnabled=cornea.enabled;
            // Meshes are recorded only so the final check can confirm none changed.
            var meshes=skins.Select(r=>r.sharedMesh).ToArray();
            float speed = animator.speed;float fov=camera.fieldOfView;var pose=(camera.transform.position,camera.transform.rotation);
            animator.speed=0f;visual.enabled=false;
            try {
                for(int angle=0;angle<3;angle++){
                    camera.fieldOfView=35f;var target=eyes.bounds.center;
                    camera.transform.position=target+Quaternion.Euler(0f,new[]{0f,-30f,30f}[angle],0f)*forward*.3f;
                    camera.transform.LookAt(target);
                    // The "restored" mode meets none of the conditions below, so it reapplies the
                    // saved state and gives a last shot to compare with "all".
                    foreach(string mode in new[]{"all","no-lashes","no-cornea","no-shadows",
                            "unlit-skin-eyes","restored"}){
                        // The unlit mode also hides the lashes and the cornea, leaving only the
                        // skin and eye textures in view.
                        bool flat=mode=="unlit-skin-eyes";
                        // Each toggle is ANDed with the saved state, so a renderer that was
                        // disabled at the start stays disabled in every mode.
                        lashes.enabled=lashEnabled && mode!="no-lashes" && !flat;
                        cornea.enabled=corneaEnabled && mode!="no-cornea" && !flat;
                        for(int i=0;i<lights.Length;i++)lights[i].shadows=mode=="no-shadows" ?
                            LightShadows.None:shadows[i];
                        skin.sharedMaterial=flat ? flatSkin:skinMaterial;
                        eyes.sharedMaterial=flat ? flatEyes:eyeMaterial;
                        // Passing null clears the block, so the saved per-renderer values cannot
                        // override the unlit material.
                        skin.SetPropertyBlock(flat ? null : skinBlock, 0);
                        eyes.SetPropertyBlock(flat ? null : eyeBlock, 0);
                        for(int frame=0;frame<8;frame++)yield return null;yield return new WaitForEndOfFrame();
                        var shot=ScreenCapture.CaptureScreenshotAsTexture();
                        string path=Path.Combine(directory,$"lid-seam-{angle}-{mode}.png");
                        File.WriteAllBytes(path,shot.EncodeToPNG());Object.Destroy(shot);
                        Debug.Log($"[LidSeamCapture] {path}");
                    }
                }
            } finally {
                // The saved state is reapplied first. The two unlit materials are destroyed last,
                // once no renderer still uses them.
                lashes.enabled=lashEnabled;cornea.enabled=corneaEnabled;skin.sharedMaterial=skinMaterial;
                eyes.sharedMaterial=eyeMaterial;skin.SetPropertyBlock(skinBlock,0);eyes.SetPropertyBlock(eyeBlock,0);
                for(int i=0;i<lights.Length;i++)lights[i].shadows=shadows[i];
                animator.speed=speed;visual.enabled=enabled;camera.fieldOfView=fov;
                camera.transform.SetPositionAndRotation(pose.position,pose.rotation);
                Object.Destroy(flatSkin);Object.Destroy(flatEyes);
            }
            // This compares every snapshot taken before the loop with the current state.
            check(skins.Select((r,i)=>r.sharedMesh==meshes[i]).All(v=>v)
                    && skin.sharedMaterial==skinMaterial && eyes.sharedMaterial==eyeMaterial
                    && lashes.enabled==lashEnabled && cornea.enabled==corneaEnabled
                    && lights.Select((l,i)=>l.shadows==shadows[i]).All(v=>v)
                    && animator.speed==speed && visual.enabled==enabled && camera
                    .fieldOfView==fov && camera.transform.position==pose.position,
                "lid seam diagnosis restores all geometry materials visibility shadows animation camera");
        }
        /// <summary>
        /// Indices 65 to 124 and every index from 190 upward count as lower lash. With 250
        /// vertices, that is 60 plus 60, which makes 120.
        /// </summary>
        internal static bool IsLowerLashVertex(int i) => i >= 65 && i < 125 || i >= 190;
    }
}
