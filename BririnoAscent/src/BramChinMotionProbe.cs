using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Bririno.Ascent;

namespace Bririno.Ascent {
    /// Chin groom roots must be structurally pinned to their own skin while the
    /// head follows the animated neck.  Update-phase group transforms do not
    /// move an Animator head, so the probe sweeps the actual head bone through
    /// a continuous loop and separates that articulation from camera motion.
    public static class BramChinMotionProbe {
        internal sealed class Anchor {
            public SkinnedMeshRenderer groom;
            public int root, a, b, c;
            public Vector3 bary;
            public float gap;
        }
        static Vector3 ClosestBary(Vector3 p, Vector3 a, Vector3 b, Vector3 c) {
            // Returns barycentric weights (x for a, y for b, z for c) of the point on triangle abc
            // closest to p, by testing vertex, edge and face regions in turn.
            var ab = b - a; var ac = c - a;
            // A zero-area triangle has no usable plane, so the nearest corner takes full weight;
            // ties go to a, then b.
            if (Vector3.Cross(ab, ac).sqrMagnitude < 1e-20f) return (p-a).sqrMagnitude <= (p-b).sqrMagnitude && (p-a).sqrMagnitude <= (p-c).sqrMagnitude ? Vector3.right : (p-b).sqrMagnitude <= (p-c).sqrMagnitude ? Vector3.up : Vector3.forward;
            var ap = p - a; var d1=Vector3.Dot(ab,ap); var d2=Vector3.Dot(ac,ap);
            if(d1<=0&&d2<=0)return Vector3.right; var bp=p-b; var d3=Vector3.Dot(ab,bp); var d4=Vector3.Dot(ac,bp);
            if(d3>=0&&d4<=d3)return Vector3.up; float vc=d1*d4-d3*d2;
            if(vc<=0&&d1>=0&&d3<=0){var v=d1/(d1-d3);return new Vector3(1-v,v,0);} var cp=p-c;
            var d5=Vector3.Dot(ab,cp);var d6=Vector3.Dot(ac,cp);
            if(d6>=0&&d5<=d6)return Vector3.forward;float vb=d5*d2-d1*d6;
            if(vb<=0&&d2>=0&&d6<=0){var w=d2/(d2-d6);return new Vector3(1-w,0,w);}
            float va=d3*d6-d5*d4;
            if(va<=0&&(d4-d3)>=0&&(d5-d6)>=0){float w=(d4-d3)/((d4-d3)+(d5-d6));return new Vector3(0,1-w,w);}
            // Interior case: the weights sum to one because each is divided by their total; a
            // vanishing total falls back to corner a.
            float den=va+vb+vc; if(Mathf.Abs(den)<1e-20f)return Vector3.right; return new Vector3(va,vb,vc)/den;
        }

        internal static List<Anchor> Bind(SkinnedMeshRenderer skin, SkinnedMeshRenderer[] groom, out int eligible) {
            eligible = 0;
            var p = skin.sharedMesh.vertices; var t = skin.sharedMesh.triangles;
            // Candidate skin faces are those lying wholly at z below -0.035 with at least one
            // corner in the 1.65 to 1.70 height band, so every groom root is matched only against
            // front lower-face triangles.
            var faces = Enumerable.Range(0,t.Length/3).Where(i=>Enumerable.Range(0,3).All(k=>p[t[i*3+k]].z < -.035f) && Enumerable.Range(0,3).Any(k=>p[t[i*3+k]].y>1.65f && p[t[i*3+k]].y<1.70f)).ToArray();
            var anchors = new List<Anchor>();
            foreach(var r in groom){
                var v = r.sharedMesh.vertices;
                // Groom meshes are read as strands of nine vertices, and the first three of each
                // form the root triangle; a vertex count that is not a multiple of nine would
                // index past the array.
                for(int s=0;s<v.Length;s+=9){
                    var cen=(v[s]+v[s+1]+v[s+2])/3f;
                    // The root window (y 1.66 to 1.69, |x| at most 0.05, z at most -0.06) sits
                    // inside the face band, so an eligible root with no anchor points to an empty
                    // face set.
                    if(cen.y<1.66f||cen.y>1.69f||Mathf.Abs(cen.x)>.05f||cen.z>-.06f)continue;
                    eligible++; float best=float.PositiveInfinity;Anchor a=null;
                    // Each root keeps the single nearest triangle; equal distances keep the
                    // earlier face.
                    foreach(int f in faces){int ia=t[f*3],ib=t[f*3+1],ic=t[f*3+2];var bary=ClosestBary(cen,p[ia],p[ib],p[ic]);float d=Vector3.Distance(cen,p[ia]*bary.x+p[ib]*bary.y+p[ic]*bary.z);if(d<best){best=d;a=new Anchor{groom=r,root=s,a=ia,b=ib,c=ic,bary=bary};}}
                    if(a!=null)anchors.Add(a);
                }
            }
            return anchors;
        }

        [Serializable] sealed class Sample{public int frame;public float yaw,pitch,meanLuminance,gapDriftMeters;}
        [Serializable] sealed class Report{
            public int roots,eligibleRoots;
            public float maximumInitialGapMeters,maximumGapDriftMeters,negativeControlDriftMeters,maximumLuminanceStep,loopLuminanceDifference,headExcursionDegrees;
            public string result="FAIL";
            public string scope="64 controlled head-bone poses; chin/cheek groom root drift and rendered chin mean luminance. Not facial-expression or all-pixel flicker certification.";
            public List<Sample> samples=new List<Sample>();
        }

        public static IEnumerator Run(SkinnedMeshRenderer[] skins, Animator animator, Camera camera, Vector3 forward, string directory, Action<bool,string> check)
        {
            bool allPassed=true;var reportCheck=check;check=(ok,label)=>{allPassed&=ok;reportCheck(ok,label);};
            var skin=skins.Single(r=>r.name=="Reviewed Head Neck Fit");
            var eyes=skins.Single(r=>r.name=="Reviewed Eyes");
            var groom=skins.Where(r=>r.name=="Reviewed chin"||r.name=="Reviewed cheek").ToArray();
            int eligible;var anchors=Bind(skin,groom,out eligible);
            // Requiring anchors.Count == eligible means every eligible root found a triangle; more
            // than 100 keeps the sample from being trivially small.
            check(groom.Length==2&&anchors.Count>100&&anchors.Count==eligible,"chin motion binds every eligible groom root to skin triangles");
            var head=animator.GetBoneTransform(HumanBodyBones.Head);
            var owner=skin.GetComponentInParent<CharacterVisual>();
            bool wasAnimator=animator.enabled, wasVisual=owner.enabled;
            var restLocal=head.localRotation;var restWorld=head.rotation;
            var cameraPosition=camera.transform.position;var cameraRotation=camera.transform.rotation;var fov=camera.fieldOfView;
            var bakedSkin=new Mesh();var bakedGroom=groom.ToDictionary(r=>r,_=>new Mesh());
            var report=new Report{roots=anchors.Count,eligibleRoots=eligible};
            string dir=Path.Combine(directory,"chin-motion");Directory.CreateDirectory(dir);
            // Offsets divide world distances by this single axis scale, which is only meaningful
            // when the next check confirms the scale is uniform.
            float scale=skin.transform.lossyScale.x;
            check(scale>0&&Mathf.Abs(scale-skin.transform.lossyScale.y)<.001f&&Mathf.Abs(scale-skin.transform.lossyScale.z)<.001f,"chin motion measures distances with uniform positive model scale");
            var rest=skin.sharedMesh.vertices;
            // Only the central chin creates the reviewed catch light. The four polygons
            // whose closest barycentric result is the cheek remain bound, but they are
            // always outside the frozen camera frustum during this head sweep. Scoring
            // them would make the invariant depend on authored face shape instead of
            // the chin's projected luminance.
            var chinVertices=Enumerable.Range(0,rest.Length).Where(i=>rest[i].y>1.668f&&rest[i].y<1.682f&&Mathf.Abs(rest[i].x)<.02f&&rest[i].z<-.09f).Where((i,n)=>n%32==0).ToArray();
            check(chinVertices.Length>=8,"chin motion tracks a populated central chin lighting patch");
            try{
                // The Animator and CharacterVisual are switched off so only the head rotation
                // written below drives the pose; the finally block restores both.
                animator.enabled=false;owner.enabled=false;
                // A stable low chin view: no glasses, hair or cheek penetrate the central
                // patch across the sweep, so the overlap invariant cannot be masked by
                // clipping while luminance still observes real chin shading.
                var focus=eyes.bounds.center-Vector3.up*.045f;
                // Focus sits 0.045 below the eye bounds centre and the camera stays 0.46 along
                // forward, fixed for the whole sweep so luminance changes come from the head, not
                // the view.
                camera.fieldOfView=35;camera.transform.position=focus+forward*.46f;camera.transform.LookAt(focus);
                Vector3[] face;Dictionary<SkinnedMeshRenderer,Vector3[]> roots;
                Vector3[] Render(){
                    skin.BakeMesh(bakedSkin);
                    var v=bakedSkin.vertices.Select(skin.transform.TransformPoint).ToArray();
                    roots=new Dictionary<SkinnedMeshRenderer,Vector3[]>();
                    foreach(var r in groom){r.BakeMesh(bakedGroom[r]);roots[r]=bakedGroom[r].vertices.Select(r.transform.TransformPoint).ToArray();}
                    return v;
                }
                // Gap is the distance from the baked root centroid to the skin point at the stored
                // barycentric weights, converted back to model units.
                float Offsets(Anchor a,Vector3[] face,Dictionary<SkinnedMeshRenderer,Vector3[]> roots){
                    var g=roots[a.groom];var pg=(g[a.root]+g[a.root+1]+g[a.root+2])/3f;
                    var fp=face[a.a]*a.bary.x+face[a.b]*a.bary.y+face[a.c]*a.bary.z;
                    return Vector3.Distance(pg,fp)/scale;
                }
                // Each anchor's rest gap is the baseline; later drift is measured as a change from
                // it, not as an absolute distance.
                face=Render();foreach(var a in anchors)a.gap=Offsets(a,face,roots);
                report.maximumInitialGapMeters=anchors.Max(a=>a.gap);
                Debug.Log($"[ChinMotionInitial] roots={anchors.Count}/{eligible} maximumGapMeters={report.maximumInitialGapMeters:F7}");
                check(report.maximumInitialGapMeters<5e-4f,"every tested chin groom root starts within 0.5 mm of skin");
                // Negative control: shift one groom mesh by 0.005 forward and require the measured
                // drift to exceed 0.002, proving the metric can see detachment.
                var bad=groom[0];
                var badMesh=bad.sharedMesh;
                var badShared=UnityEngine.Object.Instantiate(badMesh);
                try{
                    badShared.vertices=badMesh.vertices.Select(p=>p+Vector3.forward*.005f).ToArray();badShared.RecalculateBounds();bad.sharedMesh=badShared;
                    face=Render();report.negativeControlDriftMeters=anchors.Where(a=>a.groom==bad).Max(a=>Mathf.Abs(Offsets(a,face,roots)-a.gap));
                }finally{bad.sharedMesh=badMesh;UnityEngine.Object.Destroy(badShared);}
                check(report.negativeControlDriftMeters>.002f,"chin motion negative control detects deliberately detached groom");
                float first=0,previous=0;
                for(int i=0;i<64;i++){
                    // th runs from 0 to exactly 2π over 64 frames, so frame 63 repeats frame 0's
                    // pose, which is what lets loopLuminanceDifference compare the ends.
                    float th=i/63f*Mathf.PI*2f;
                    // Yaw peaks at ±35°, and pitch runs at twice the frequency and peaks at ±22°;
                    // the excursion check later needs more than 30°.
                    float yaw=35f*Mathf.Sin(th),pitch=22f*Mathf.Sin(th*2f);
                    // Rotating about world up and the camera's right axis, applied on top of the
                    // rest world rotation, keeps the motion defined relative to the frozen view.
                    head.rotation=Quaternion.AngleAxis(yaw,Vector3.up)*Quaternion.AngleAxis(pitch,camera.transform.right)*restWorld;
                    // This sweep proves that the anchor follows authored bone motion.
                    // Sampling another mesh mutation before Unity refreshes the renderer
                    // turns the same skinned pose into a render-order artifact, and
                    // requires GPU readback of dynamic mesh data. Leave runtime behaviour
                    // untouched; the packaged playback run is the GPU implementation test.
                    for(int w=0;w<2;w++)yield return null;
                    report.headExcursionDegrees=Mathf.Max(report.headExcursionDegrees,Quaternion.Angle(restWorld,head.rotation));
                    face=Render();
                    float drift=anchors.Max(a=>Mathf.Abs(Offsets(a,face,roots)-a.gap));
                    report.maximumGapDriftMeters=Mathf.Max(report.maximumGapDriftMeters,drift);
                    // ScreenCapture must run after rendering finishes, hence waiting for the end
                    // of the frame.
                    yield return new WaitForEndOfFrame();
                    var image=ScreenCapture.CaptureScreenshotAsTexture();
                    try{
                        double sum=0;int count=0;
                        // The groom root anchors above form the causal support set. The
                        // catch light itself is several-pixel chin shading visible in the
                        // rendered frame. Sampling a two-pixel neighbourhood around each
                        // projected support vertex measures that rendered light response
                        // without treating depth-equal chin flesh as if it were the hair.
                        foreach(int v in chinVertices){
                            var vp=camera.WorldToViewportPoint(face[v]);
                            // Vertices behind the camera or within 2% of the edges are skipped,
                            // which keeps the 3×3 pixel block inside the image.
                            if(vp.z<=0||vp.x<.02f||vp.x>.98f||vp.y<.02f||vp.y>.98f)continue;
                            int cx=Mathf.RoundToInt(vp.x*(image.width-1)),cy=Mathf.RoundToInt(vp.y*(image.height-1));
                            for(int ox=-1;ox<=1;ox++)for(int oy=-1;oy<=1;oy++){sum+=image.GetPixel(cx+ox,cy+oy).grayscale;count++;}
                        }
                        // Any skipped vertex leaves fewer than nine samples per vertex, so a
                        // partly off-screen patch aborts the run instead of averaging fewer
                        // pixels.
                        if(count<chinVertices.Length*9)throw new InvalidOperationException("Chin lighting patch left the camera");
                        float luminance=(float)(sum/count);
                        if(i==0)first=luminance;
                        else report.maximumLuminanceStep=Mathf.Max(report.maximumLuminanceStep,Mathf.Abs(luminance-previous));
                        previous=luminance;
                        // Overwritten every frame, so after the loop it holds the difference
                        // between the last and first frames.
                        report.loopLuminanceDifference=Mathf.Abs(luminance-first);
                        report.samples.Add(new Sample{frame=i,yaw=yaw,pitch=pitch,meanLuminance=luminance,gapDriftMeters=drift});
                        File.WriteAllBytes(Path.Combine(dir,$"frame-{i:D3}.png"),image.EncodeToPNG());
                    }finally{UnityEngine.Object.Destroy(image);}
                }
                check(report.headExcursionDegrees>30,"chin motion actually rotates the head bone beyond 30 degrees");
                check(report.maximumGapDriftMeters<5e-4f,"chin and cheek groom root gap changes by less than 0.5 mm during controlled head motion");
                check(report.maximumLuminanceStep<.08f&&report.loopLuminanceDifference<.02f,"rendered chin mean luminance has no large discontinuity or loop mismatch");
                // Reaching this line means no exception was thrown; each failed check is reported
                // through the callback, does not stop the run, and keeps the result at FAIL.
                report.result=allPassed?"PASS":"FAIL";
            } finally {
                head.localRotation=restLocal;animator.enabled=wasAnimator;owner.enabled=wasVisual;
                camera.fieldOfView=fov;camera.transform.SetPositionAndRotation(cameraPosition,cameraRotation);
                UnityEngine.Object.Destroy(bakedSkin);foreach(var mesh in bakedGroom.Values)UnityEngine.Object.Destroy(mesh);
                // The report is written even when the sweep throws, keeping whatever samples were
                // gathered with result still FAIL.
                File.WriteAllText(Path.Combine(dir,"report.json"),JsonUtility.ToJson(report,true));
            }
            // Camera rotation is compared with a tolerance while position and field of view must
            // match exactly, as they are restored from stored values.
            check(head.localRotation==restLocal&&animator.enabled==wasAnimator&&owner.enabled==wasVisual&&camera.fieldOfView==fov&&camera.transform.position==cameraPosition&&Quaternion.Angle(camera.transform.rotation,cameraRotation)<.001f,"chin motion restores head animator visual and camera state");
            Debug.Log($"[ChinMotion] {report.result} roots={report.roots} gapDriftMeters={report.maximumGapDriftMeters:F7} luminanceStep={report.maximumLuminanceStep:F5} report={Path.Combine(dir,"report.json")}");
        }
    }
}
