/*
 * Poses a character's Animator through the Move, Attack1, Attack2 and Attack3 states, 32
 * normalized phases each. After each pose it bakes the head-neck skin and the chin and cheek groom
 * meshes. It measures how far each bound groom root drifts from its skin triangle, and how far
 * duplicated seam vertices split apart in position and normal. Every measurement goes to the
 * caller's check callback, and screenshots plus a JSON report are written to a chin-animation
 * folder. Animator parameters, bone local transforms, renderer visibility and camera are saved
 * before sampling, restored in the outer finally, and then verified.
 */
using System; using System.Collections; using System.Collections.Generic; using System.IO; using System.Linq; using UnityEngine; using UnityEngine.SceneManagement;
namespace Bririno.Ascent {
/// <summary>Deforms real Bram groom with the attached armature across locomotion and action production states.</summary>
public static class BramChinAnimationProbe {
 /// <summary>
 /// Worst values from one pose: the largest root-to-skin distance, the largest seam vertex offset
 /// from its group's first vertex, and the largest normal angle within a seam group.
 /// </summary>
 [Serializable] sealed class Sample { public string state; public int frame; public float phase; public float groomGapMeters; public float seamGapMeters; public float seamNormalDegrees; }
 /// <summary>
 /// Running maxima over every sample, plus the negative-control reading; result stays FAIL unless
 /// Run reaches its final line.
 /// </summary>
 [Serializable] sealed class Report { public string result="FAIL"; public string scope="Move and Attack1/2/3 production states, 32 poses each; selected chin/cheek roots and duplicated head-neck UV boundary. No transition or clothing collision certification."; public int roots; public int seamGroups; public float maximumGroomGapMeters; public float maximumSeamGapMeters; public float maximumSeamNormalDegrees; public float negativeControlSeamGapMeters; public System.Collections.Generic.List<Sample> samples = new System.Collections.Generic.List<Sample>(); }
 /// <summary>
 /// Yields frames so screenshots can be captured, so it must be driven as a Unity coroutine.
 /// </summary>
 public static IEnumerator Run(SkinnedMeshRenderer[] skins, Animator animator, Camera camera, Vector3 forward, string directory, Action<bool,string> check) {
  // Single throws unless exactly one renderer carries each of these names.
  var skin = skins.Single(r=>r.name=="Reviewed Head Neck Fit"); var face = skins.Single(r=>r.name=="Reviewed Eyes"); var groom = skins.Where(r=>r.name=="Reviewed chin" || r.name=="Reviewed cheek").ToArray();
  // Each anchor pairs a groom root index with a skin triangle (a, b, c) and barycentric weights;
  // the check requires both count figures to equal 699.
  var anchors = BramChinMotionProbe.Bind(skin, groom, out var missed); check(groom.Length==2 && anchors.Count==missed && missed==699, "animated chin binds all 699 selected groom roots");
  var baseMesh = skin.sharedMesh; var rest=baseMesh.vertices; var uv=baseMesh.uv;
  // Rest vertices below 1.71 on y are grouped by position rounded to millionths, so 0.0123456 and
  // 0.0123459 share key 12346. A group is kept only if it holds a vertex in each of the two UV
  // ranges, which marks a position duplicated across an atlas split.
  var seams = Enumerable.Range(0,rest.Length).Where(i=>rest[i].y<1.71f).GroupBy(i=>new Vector3Int(Mathf.RoundToInt(rest[i].x*1000000),Mathf.RoundToInt(rest[i].y*1000000),Mathf.RoundToInt(rest[i].z*1000000))).Select(g=>g.ToArray()).Where(g=>g.Any(i=>uv[i].x>.22f && uv[i].x<.55f && uv[i].y>.84f) && g.Any(i=>uv[i].x>.85f && uv[i].y<.84f)).ToArray();
  check(seams.Length==192,"animated neck includes all 192 duplicated atlas boundary groups");
  // The groom gap divides world distances by lossyScale.x, which is meaningful only when all three
  // axes match.
  var scale=skin.transform.lossyScale.x; check(scale>0 && Mathf.Abs(scale-skin.transform.lossyScale.y)<.001f && Mathf.Abs(scale-skin.transform.lossyScale.z)<.001f,"animated chin uses uniform positive model scale");
  check(!animator.IsInTransition(0),"animated chin starts outside an Animator transition");
  // Renderers whose names start with "Reviewed " are left out, so the head-only shots can hide
  // everything else while keeping the reviewed parts visible.
  var visual=skin.GetComponentInParent<CharacterVisual>(); var renderers=visual.GetComponentsInChildren<Renderer>().Where(r=>!r.name.StartsWith("Reviewed ",StringComparison.Ordinal)).ToArray(); var oldVis=renderers.Select(r=>r.enabled).ToArray(); var oldVisual=visual.enabled; var oldEnabled=animator.enabled; var oldSpeed=animator.speed; var oldFov=camera.fieldOfView; var oldCull=animator.cullingMode; var cameraPos=camera.transform.position; var cameraRot=camera.transform.rotation; var oldInfo=animator.GetCurrentAnimatorStateInfo(0);
  var pose=animator.GetComponentsInChildren<Transform>(); var positions=pose.Select(t=>t.localPosition).ToArray(); var rotations=pose.Select(t=>t.localRotation).ToArray();
  var floats=new[]{"Speed","MoveDirectionX","MoveDirectionZ","LocomotionRate","LocomotionPhase","ActionPhase","ActionSpeed"}; var floatValues=floats.Select(animator.GetFloat).ToArray(); var moving=animator.GetBool("IsMoving"); var acting=animator.GetBool("IsActing");
  var baked=new Mesh(); var hairMeshes=groom.ToDictionary(r=>r,r=>new Mesh()); var folder=Path.Combine(directory,"chin-animation"); Directory.CreateDirectory(folder); var report=new Report{roots=missed,seamGroups=seams.Length};
  // Used by the closing check to compare each bone against the pre-run snapshot.
  bool seamPoseEqual(int i)=>pose[i].localPosition==positions[i] && Quaternion.Angle(pose[i].localRotation,rotations[i])<.01f;
  // Bakes into meshes created once and reused for every sample. A groom root is the centroid of
  // three consecutive baked groom vertices starting at anchor.root, and the skin point is the
  // barycentric blend of the baked triangle, both in world space.
  Sample Measure(string state,int frame,float phase){skin.BakeMesh(baked); var vertices=baked.vertices; var normals=baked.normals; var hair=new Dictionary<SkinnedMeshRenderer,Vector3[]>(); foreach(var g in groom){g.BakeMesh(hairMeshes[g]); hair[g]=hairMeshes[g].vertices;} var sample=new Sample{state=state,frame=frame,phase=phase};
   foreach(var anchor in anchors){var h=hair[anchor.groom]; var root=anchor.groom.transform.TransformPoint((h[anchor.root]+h[anchor.root+1]+h[anchor.root+2])/3f); var surface=skin.transform.TransformPoint(vertices[anchor.a]*anchor.bary.x+vertices[anchor.b]*anchor.bary.y+vertices[anchor.c]*anchor.bary.z); sample.groomGapMeters=Mathf.Max(sample.groomGapMeters,Vector3.Distance(root,surface)/scale);}
   // Seam offsets are taken in baked mesh coordinates against group[0], so any duplicate drifting
   // away raises the maximum.
   foreach(var group in seams) foreach(var v in group){sample.seamGapMeters=Mathf.Max(sample.seamGapMeters,Vector3.Distance(vertices[group[0]],vertices[v])); sample.seamNormalDegrees=Mathf.Max(sample.seamNormalDegrees,Vector3.Angle(normals[group[0]],normals[v]));}
   return sample;}
  // With speed 0 the Animator advances only through the manual Update calls below; AlwaysAnimate
  // keeps it evaluating when culled.
  try{visual.enabled=false; animator.enabled=true; animator.cullingMode=AnimatorCullingMode.AlwaysAnimate; animator.speed=0;
   // A copy of the mesh with one seam vertex moved 5 mm along x must produce a gap above 4 mm,
   // which shows the seam measurement can register a split. The finally reinstates the shared mesh
   // before real sampling.
   var negative=UnityEngine.Object.Instantiate(baseMesh); try{var negativeVertices=negative.vertices; negativeVertices[seams[0][0]]+=Vector3.right*.005f; negative.vertices=negativeVertices; skin.sharedMesh=negative; report.negativeControlSeamGapMeters=Measure("negative-control",-1,0).seamGapMeters;} finally{skin.sharedMesh=baseMesh; UnityEngine.Object.Destroy(negative);} check(report.negativeControlSeamGapMeters>.004f,"animated neck negative control detects a 5 mm separated seam vertex");
   var upper=animator.GetBoneTransform(HumanBodyBones.Head); var lower=animator.GetBoneTransform(HumanBodyBones.LeftHand);
   // Move is driven as locomotion and the attacks as actions; the directional parameters are
   // zeroed for the attacks.
   foreach(var stateName in new[]{"Move","Attack1","Attack2","Attack3"}){int state=Animator.StringToHash(stateName); check(animator.HasState(0,state),"animated chin production state exists: "+stateName); bool locomotion=stateName=="Move"; animator.SetBool("IsMoving",locomotion); animator.SetBool("IsActing",!locomotion); animator.SetFloat("Speed",locomotion?.45f:0); animator.SetFloat("MoveDirectionX",0); animator.SetFloat("MoveDirectionZ",locomotion?.45f:0); animator.SetFloat("LocomotionRate",1); animator.SetFloat("ActionSpeed",1); Vector3 upperRest=default,lowerRest=default; float maxMove=0; var actual=true;
    // Phase is frame/32, giving 0, 0.03125 up to 0.96875. Play sets the phase, and Update(0) at
    // speed 1 evaluates that pose without advancing time. Frame 0 records the head and left-hand
    // positions used to show the bones really move.
    for(int frame=0;frame<32;frame++){var phase=frame/32f; animator.SetFloat("LocomotionPhase",phase); animator.SetFloat("ActionPhase",phase); animator.Play(state,0,phase); animator.speed=1; animator.Update(0); animator.speed=0; actual&=animator.GetCurrentAnimatorStateInfo(0).shortNameHash==state; if(frame==0){upperRest=upper.position; lowerRest=lower.position;} maxMove=Mathf.Max(maxMove,Vector3.Distance(upper.position,upperRest),Vector3.Distance(lower.position,lowerRest));
     var s=Measure(stateName,frame,phase); report.samples.Add(s); report.maximumGroomGapMeters=Mathf.Max(report.maximumGroomGapMeters,s.groomGapMeters); report.maximumSeamGapMeters=Mathf.Max(report.maximumSeamGapMeters,s.seamGapMeters); report.maximumSeamNormalDegrees=Mathf.Max(report.maximumSeamNormalDegrees,s.seamNormalDegrees);
     // Every fourth frame, eight per state, the camera is placed 0.62 from a point 6 cm below the
     // face bounds centre, 30 degrees around forward. Waiting a frame and then end of frame lets
     // the new pose render before capture.
     if(frame%4==0){var center=face.bounds.center-Vector3.up*.06f; camera.fieldOfView=35; camera.transform.position=center+(Quaternion.Euler(0,30,0)*forward)*.62f; camera.transform.LookAt(center); yield return null; yield return new WaitForEndOfFrame(); var shot=ScreenCapture.CaptureScreenshotAsTexture(); try{File.WriteAllBytes(Path.Combine(folder,$"{stateName}-{frame:D3}.png"), shot.EncodeToPNG());}finally{UnityEngine.Object.Destroy(shot);}
      // Every eighth frame the non-reviewed renderers are hidden for a head-only shot, and their
      // saved visibility is reapplied even if the capture fails.
      if(frame%8==0){try{foreach(var r in renderers) r.enabled=false; yield return null; yield return new WaitForEndOfFrame(); var headShot=ScreenCapture.CaptureScreenshotAsTexture(); try{File.WriteAllBytes(Path.Combine(folder,$"{stateName}-{frame:D3}-head-only.png"), headShot.EncodeToPNG());}finally{UnityEngine.Object.Destroy(headShot);}} finally{for(int i=0;i<renderers.Length;i++) renderers[i].enabled=oldVis[i];}}}}
   // Fails if the state was left or if neither tracked bone moved more than 0.005 after scale
   // division.
   check(actual && maxMove/scale>.005f,"animated chin samples actual changing production bones: "+stateName);}
   // 128 is 4 states times 32 frames.
   check(report.samples.Count==128 && report.maximumGroomGapMeters<.0005f,"all 128 animation poses retain chin groom roots within 0.5 mm of skin"); check(report.maximumSeamGapMeters<.00001f && report.maximumSeamNormalDegrees<.1f,"all sampled head-neck seam duplicates retain position and normal continuity");}
  finally{UnityEngine.Object.Destroy(baked); foreach(var hair in hairMeshes.Values)UnityEngine.Object.Destroy(hair); skin.sharedMesh=baseMesh; for(int i=0;i<renderers.Length;i++) renderers[i].enabled=oldVis[i]; for(int i=0;i<floats.Length;i++) animator.SetFloat(floats[i],floatValues[i]); animator.SetBool("IsMoving",moving); animator.SetBool("IsActing",acting); animator.speed=1; animator.Play(oldInfo.fullPathHash,0,oldInfo.normalizedTime); animator.Update(0); for(int i=0;i<pose.Length;i++){pose[i].localPosition=positions[i];pose[i].localRotation=rotations[i];} animator.speed=oldSpeed;animator.cullingMode=oldCull;animator.enabled=oldEnabled;visual.enabled=oldVisual; camera.fieldOfView=oldFov; camera.transform.SetPositionAndRotation(cameraPos,cameraRot); File.WriteAllText(Path.Combine(folder,"report.json"),JsonUtility.ToJson(report,true));}
  // The finally above replays the saved state at its saved time and then writes back every bone's
  // local position and rotation, so this compares the scene against the pre-run snapshot.
  check(skin.sharedMesh==baseMesh && animator.speed==oldSpeed && animator.enabled==oldEnabled && visual.enabled==oldVisual && animator.cullingMode==oldCull && animator.GetBool("IsMoving")==moving && animator.GetBool("IsActing")==acting && renderers.Select(r=>r.enabled).SequenceEqual(oldVis) && Enumerable.Range(0,pose.Length).All(seamPoseEqual) && floats.Select(animator.GetFloat).SequenceEqual(floatValues) && camera.fieldOfView==oldFov && camera.transform.position==cameraPos && Quaternion.Angle(camera.transform.rotation,cameraRot)<.001f,"animated chin restores production pose parameters and camera");
  // Overwrites the FAIL report written in the finally now that execution has completed.
  report.result="PASS"; File.WriteAllText(Path.Combine(folder,"report.json"),JsonUtility.ToJson(report,true)); Debug.Log($"[ChinAnimation] PASS samples={report.samples.Count} groomGapMeters={report.maximumGroomGapMeters:F7} seamGapMeters={report.maximumSeamGapMeters:F7} report={Path.Combine(folder,"report.json")}");
 }
}}
