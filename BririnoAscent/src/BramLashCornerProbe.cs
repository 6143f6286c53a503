/*
 * Confirms that the eyelash renderer's active mesh keeps every vertex attribute and every upper
 * lash triangle of the stock lash mesh while its lower lash triangles stay clear of the inner
 * corner. It then captures four variants from three angles. Two temporary copies of the stock
 * mesh, split into upper and lower triangle sets, show each half alone. During capture the
 * animator is frozen, the parent CharacterVisual is disabled and the camera is moved; the finally
 * block restores these and destroys the temporary copies before the last checks compare against
 * the snapshots.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Bririno.Ascent
{
    public static class BramLashCornerProbe
    {
        /// <summary>
        /// Vertex numbers 65 to 124 and from 190 upward count as lower lash; all others count as
        /// upper.
        /// </summary>
        static bool Lower(int i)=>(i>=65&&i<125)||i>=190;
        public static IEnumerator Run(SkinnedMeshRenderer[] skins, Animator animator, Camera camera, Vector3 forward, string directory, Action<bool,string> check)
        {
            var r = skins.Single(s=>s.name=="Reviewed Eyelashes");
            var current = r.sharedMesh;
            var original = Resources.Load<Mesh>("Characters/BramReviewedFace/Eyelashes_Margin");
            int[] tris=original.triangles;
            // Each triangle is classed by its first vertex: for index position 7, i/3*3 gives 6,
            // the start of the third triangle, so all three of its indices are kept or dropped
            // together.
            int[] Sel(bool lower)=>tris.Where((index,i)=>Lower(tris[i/3*3])==lower).ToArray();
            var upperMesh=UnityEngine.Object.Instantiate(original); upperMesh.triangles=Sel(false);
            var lowerMesh=UnityEngine.Object.Instantiate(original); lowerMesh.triangles=Sel(true);
            check(r.enabled&&current.name=="Bram lash inner corner clearance"&&current.triangles.Length==1002,"lash corner clearance active with 334 retained triangles");
            var v=current.vertices;
            check(v.SequenceEqual(original.vertices)&&current.normals.SequenceEqual(original.normals)&&
                current.tangents.SequenceEqual(original.tangents)&&current.uv.SequenceEqual(original.uv)&&
                current.boneWeights.SequenceEqual(original.boneWeights)&&current.bindposes.SequenceEqual(original.bindposes),
                "lash corner preserves every vertex normal tangent UV and bone binding");
            check(current.triangles.Where((index,i)=>!Lower(current.triangles[i/3*3])).SequenceEqual(Sel(false)),"lash corner retains every upper lash triangle");
            // Every retained index whose vertex number falls in a lower range must have a
            // mesh-space x at least 0.021 away from zero.
            check(current.triangles.Where(Lower).All(i=>Mathf.Abs(v[i].x)>=.021f),"retained lower lash cards stay outside inner clearance");
            var skinRoots=skins.Select(s=>s.sharedMesh).ToArray(); var mats=skins.Select(s=>s.sharedMaterial).ToArray();
            var visual=r.GetComponentInParent<CharacterVisual>();
            bool enabled=visual.enabled; float speed=animator.speed; float fov=camera.fieldOfView; var position=camera.transform.position; var rotation=camera.transform.rotation;
            animator.speed=0; visual.enabled=false;
            var eyes=skins.Single(s=>s.name=="Reviewed Eyes");
            // Each angle gives four captures: the stock mesh, the upper set only, the lower set
            // only and the active mesh.
            string[] names={"before","upper-only","lower-only","after"}; var modes=new[]{original,upperMesh,lowerMesh,current};
            try {
                for(int angle=0; angle<3; angle++)
                {
                    var target=eyes.bounds.center; camera.fieldOfView=35;
                    camera.transform.position=target+Quaternion.Euler(0,new[]{0f,-30f,30f}[angle],0)*forward*.30f; camera.transform.LookAt(target);
                    for(int mode=0; mode<4; mode++)
                    {
                        r.sharedMesh=modes[mode]; for(int i=0;i<8;i++) yield return null;
                        yield return new WaitForEndOfFrame();
                        var shot=ScreenCapture.CaptureScreenshotAsTexture();
                        // The screenshot texture is destroyed even when encoding or writing the
                        // file fails.
                        try { var file=Path.Combine(directory,$"lash-corner-{angle}-{names[mode]}.png");
                            File.WriteAllBytes(file,shot.EncodeToPNG()); Debug.Log("[LashCornerCapture] "+file);
                        } finally { UnityEngine.Object.Destroy(shot); }
                    }
                }
            } finally {
                r.sharedMesh=current; animator.speed=speed; visual.enabled=enabled; camera.fieldOfView=fov; camera.transform.SetPositionAndRotation(position,rotation);
                UnityEngine.Object.Destroy(upperMesh); UnityEngine.Object.Destroy(lowerMesh);
            }
            check(skins.Select((s,i)=>s.sharedMesh==skinRoots[i]&&s.sharedMaterial==mats[i]).All(b=>b),"lash corner restores all meshes and materials");
            // Rotation is compared within 0.001 degrees rather than by exact equality.
            check(animator.speed==speed&&visual.enabled==enabled&&camera.fieldOfView==fov&&camera.transform.position==position&&Quaternion.Angle(camera.transform.rotation,rotation)<.001f,"lash corner restores animation and camera");
        }
    }
}
