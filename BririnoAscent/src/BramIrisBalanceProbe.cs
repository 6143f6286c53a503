/*
 * Confirms that the eye renderer's active mesh differs from the stock eye mesh only by a small,
 * local UV shift, then captures both meshes from six camera poses so they can be compared side by
 * side. Each result goes to the check callback rather than being thrown. While capturing, the
 * coroutine freezes the animator, disables the parent CharacterVisual and moves the camera. Its
 * finally block puts back the current mesh and that state, and a last check confirms the
 * restoration.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Bririno.Ascent
{
    public static class BramIrisBalanceProbe
    {
        public static IEnumerator Run(SkinnedMeshRenderer[] skins, Animator animator, Camera camera, Vector3 forward, string directory, Action<bool,string> check)
        {
            // Single throws unless exactly one renderer has this name.
            var eyes = skins.Single(r => r.name == "Reviewed Eyes");
            var current = eyes.sharedMesh;
            var material = eyes.sharedMaterial;
            var original = Resources.Load<Mesh>("Characters/BramReviewedFace/Eyes");
            check(current.name=="Bram balanced iris UV" && material.shader.isSupported,"balanced iris UV active with supported original material");
            check(current.vertices.SequenceEqual(original.vertices)&&current.normals.SequenceEqual(original.normals)&&
                current.tangents.SequenceEqual(original.tangents)&&current.triangles.SequenceEqual(original.triangles),
                "iris mapping preserves physical eyes normals tangents and topology");
            check(current.boneWeights.SequenceEqual(original.boneWeights)&&current.bindposes.SequenceEqual(original.bindposes),
                "iris mapping preserves original eye rig and gaze pose");
            var a=original.uv; var b=current.uv;
            // The largest per-vertex UV shift must lie strictly between 0.005 and 0.023, so
            // identical UVs fail as well.
            check(a.Length==b.Length&&a.Select((v,i)=>Vector2.Distance(v,b[i])).Max()>0.005f&&a.Select((v,i)=>Vector2.Distance(v,b[i])).Max()<0.023f,
                "iris has bounded measurable UV change");
            // A vertex may move only if its stock UV lies within 0.21 of (0.29,0.29) or
            // (0.71,0.71); for example (0.5,0.5) is about 0.297 from both, so its UV must stay
            // exactly equal.
            check(a.Select((v,i)=>Mathf.Min(Vector2.Distance(v,Vector2.one*.29f),Vector2.Distance(v,Vector2.one*.71f))<.21f || v==b[i]).All(v=>v),
                "iris mapping leaves distant atlas islands unchanged");
            var others=skins.Where(r=>r!=eyes).ToArray();
            var otherMeshes=others.Select(r=>r.sharedMesh).ToArray();
            var otherMaterials=others.Select(r=>r.sharedMaterial).ToArray();
            var visual=eyes.GetComponentInParent<CharacterVisual>();
            bool visualEnabled=visual.enabled;
            float speed=animator.speed; var position=camera.transform.position; var rotation=camera.transform.rotation; float fov=camera.fieldOfView;
            animator.speed=0; visual.enabled=false;
            try {
                // Two distances times three yaw angles give six poses, each captured before and
                // after, for twelve PNG files such as iris-balance-1-2-after.png.
                for(int distance=0; distance<2; distance++) for(int angle=0; angle<3; angle++)
                {
                    var target=eyes.bounds.center-Vector3.up*(distance==0?0f:.035f);
                    // The yaw of 0, -30 or 30 degrees turns forward around world up; the near pose
                    // is 0.43 units from the eye centre, the far pose 0.8 units from a point 0.035
                    // below it.
                    camera.fieldOfView=35; camera.transform.position=target+Quaternion.Euler(0,new[]{0f,-30f,30f}[angle],0)*forward*(distance==0?.43f:.8f);
                    camera.transform.LookAt(target);
                    foreach(bool after in new[]{false,true})
                    {
                        eyes.sharedMesh=after?current:original;
                        // Several rendered frames pass after the mesh swap, then the end-of-frame
                        // wait lets the screenshot read a finished image.
                        for(int f=0;f<8;f++) yield return null; yield return new WaitForEndOfFrame();
                        var shot=ScreenCapture.CaptureScreenshotAsTexture();
                        var path=Path.Combine(directory,$"iris-balance-{distance}-{angle}-"+(after?"after":"before")+".png");
                        File.WriteAllBytes(path,shot.EncodeToPNG()); UnityEngine.Object.Destroy(shot); Debug.Log("[IrisBalanceCapture] "+path);
                    }
                }
            } finally {
                eyes.sharedMesh=current; animator.speed=speed; visual.enabled=visualEnabled; camera.fieldOfView=fov; camera.transform.SetPositionAndRotation(position,rotation);
            }
            check(eyes.sharedMesh==current&&eyes.sharedMaterial==material&&others.Select((r,i)=>r.sharedMesh==otherMeshes[i]&&r.sharedMaterial==otherMaterials[i]).All(v=>v)&&
                animator.speed==speed&&visual.enabled==visualEnabled&&camera.transform.position==position&&camera.transform.rotation==rotation&&camera.fieldOfView==fov,
                "iris comparison restores camera animation and preserves face cornea hair groom materials");
        }
    }
}
