/*
 * Renders and checks a character's fine groom: five face-hair renderers plus the face material,
 * against older meshes and materials loaded from Resources. Run is a coroutine that first checks
 * each part's mesh, binding, tint and LOD membership through the caller's check callback. It then
 * swaps meshes, materials and stubble shading into a series of named modes and writes a PNG
 * screenshot of each into the given directory. Further captures cover two window sizes, forced
 * LODs, small actor moves and both sides of the automatic LOD switch. A finally block puts the
 * renderers, camera, animator, actor, LOD and screen back, and a last check confirms that restore.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;
namespace Bririno.Ascent
{
                    public static class BramFineGroomProbe
{
/// <summary>
/// Returns a new mesh instance holding only some strands, for the thinned comparison modes; the
/// caller owns it and must destroy it. A strand is a run of 42 indices (14 triangles). Strand s is
/// kept when s*37 % total &lt; keep. Since 37 % 4 == 1, keep=3,total=4 drops strands 3, 7, 11 and
/// so on, which is a quarter. Since 37 is odd, keep=1,total=2 keeps the even strands, which is
/// half.
/// </summary>
static Mesh SparseBeard(Mesh source,int keep,int total)
{var triangles=source.triangles;
                    // Throws when the index count is not a whole number of 42-index strands, so a
                    // changed mesh layout cannot be silently miscut.
                    if(triangles.Length%42!=0)throw new InvalidOperationException("Beard strand triangle layout changed");
                    var retained=new int[triangles.Length];
                    var count=0;
                    for(var strand=0;strand<triangles.Length/42;strand++)
                    {if(strand*37%total>=keep)continue;
                    Array.Copy(triangles,strand*42,retained,count,42);
                    count+=42;
                    }
                    // Trims the unused tail when strands were skipped; with keep>=total nothing is
                    // skipped and the array keeps its full length.
                    if(count!=retained.Length)Array.Resize(ref retained,count);
                    // Instantiate copies the source mesh, so the shared mesh stays intact; only
                    // the copy gets the reduced index list.
                    var diagnostic=UnityEngine.Object.Instantiate(source);
                    diagnostic.name="Bram diagnostic beard "+keep+"/"+total;
                    diagnostic.triangles=retained;
                    diagnostic.RecalculateBounds();
                    return diagnostic;
}
                    /// <summary>
                    /// check(passed, label) reports each assertion; the coroutine must be run with
                    /// StartCoroutine, because the captures need yielded frames. Single throws
                    /// unless exactly one renderer carries each expected name.
                    /// </summary>
                    public static IEnumerator Run(SkinnedMeshRenderer[] skins,Animator animator,Camera camera,Vector3 forward,string directory,Action<bool,string> check)
{
var names=new[]{"Eyebrows","moustache","cheek","chin","sideburn"};
                    var parts=names.Select(n=>skins.Single(r=>r.name=="Reviewed "+n)).ToArray();
                    var face=skins.Single(r=>r.name=="Reviewed Head Neck Fit");
                    var originalFace=face.sharedMaterial;
                    // Three face variants differ only in _StubbleShadeStrength (0, 0.06, 0.12),
                    // and a fourth turns on _StubbleMaskDebug; all are destroyed in the finally
                    // block.
                    var before=new Material(originalFace);before.SetFloat("_StubbleShadeStrength",0);
                    var after=new Material(originalFace);after.SetFloat("_StubbleShadeStrength",0.06f);
                    var thin75=new Material(originalFace);thin75.SetFloat("_StubbleShadeStrength",0.12f);
                    var mask=new Material(originalFace);mask.SetFloat("_StubbleMaskDebug",1);
                    var meshes=parts.Select(r=>r.sharedMesh).ToArray();
                    var materials=parts.Select(r=>r.sharedMaterial).ToArray();
                    // Older meshes and materials are loaded per part name; all beard parts share
                    // the Stubble_Refined material, and only Eyebrows uses its own.
                    var oldMeshes=names.Select(n=>Resources.Load<Mesh>("Characters/BramReviewedFace/"+n+"_Refined_Identity")).ToArray();
                    var oldMaterials=names.Select(n=>Resources.Load<Material>("Characters/BramReviewedFace/"+(n=="Eyebrows"?"Eyebrows":"Stubble")+"_Refined")).ToArray();
                    var otherSkins=skins.Except(parts).ToArray();
                    var otherMeshes=otherSkins.Select(r=>r.sharedMesh).ToArray();
                    var otherMaterials=otherSkins.Select(r=>r.sharedMaterial).ToArray();
                    // Saves each part's current property block for submesh 0 so the finally block
                    // can put it back after the modes clear and override blocks.
                    var otherBlocks=parts.Select(r=>{var b=new MaterialPropertyBlock();r.GetPropertyBlock(b,0);return b;}).ToArray();
                    var visible=parts.Select(r=>r.enabled).ToArray();
                    // Index 0 is Eyebrows, which gets no thinned copy; the beard parts get a 3/4
                    // copy here and a 1/2 copy on the next line.
                    var beardMeshes=parts.Select((r,p)=>p==0?null:SparseBeard(meshes[p],3,4)).ToArray();
                    var browMeshes=parts.Select((r,p)=>p==0?null:SparseBeard(meshes[p],1,2)).ToArray();

                    var visual=parts[0].GetComponentInParent<CharacterVisual>();
                    var oldVisual=visual.enabled;
                    var lod=visual.GetComponentInChildren<LODGroup>();
                    for(var p=0;p<parts.Length;p++)
                    {
                    var source=oldMeshes[p];
                    var compact=meshes[p];
                    var sourceVertices=source.vertices;
                    var compactVertices=compact.vertices;
                    check(compact.name=="Bram fine groom "+names[p]&&materials[p].shader.isSupported,"fine groom active and supported: "+names[p]);
                    // Expected fine triangles: Eyebrows keeps all source triangles, while beard
                    // parts drop every index whose 9-vertex group number is a multiple of 4. For
                    // example, indices 0 to 8 (group 0) and 36 to 44 (group 4) are dropped, and 9
                    // to 17 (group 1) stay.
                    var expected=p==0?source.triangles:source.triangles.Where(index=>index/9%4!=0).ToArray();
                    check(expected.SequenceEqual(compact.triangles)&&
                    source.uv.SequenceEqual(compact.uv)&&
                    source.boneWeights.SequenceEqual(compact.boneWeights)&&
                    source.bindposes.SequenceEqual(compact.bindposes),"fine groom preserves complete selected strands UV and binding: "+names[p]);
                    // Vertex counts must match, and no vertex may move more than 0.001 units from
                    // the older mesh.
                    check(sourceVertices.Length==compactVertices.Length&&sourceVertices.Select((x,i)=>Vector3.Distance(x,compactVertices[i])).Max()<0.001f,"fine groom movement below 1mm: "+names[p]);
                    // Every 9-vertex group's first three vertices form a root centroid; a move
                    // beyond 0.000001 throws instead of reporting through check, which stops the
                    // coroutine before any state is changed.
                    for(var i=0;i<sourceVertices.Length;i+=9)
                    {var centroidA=(sourceVertices[i]+sourceVertices[i+1]+sourceVertices[i+2])/3;
                    var centroidB=(compactVertices[i]+compactVertices[i+1]+compactVertices[i+2])/3;
                    if(Vector3.Distance(centroidA,centroidB)>.000001f)throw new InvalidOperationException("Fine groom root centroid moved");
                    }

                    check(materials[p].GetColor("_BaseColor")==materials[p].GetColor("_Color")&&
                    materials[p].GetColor("_EmissionColor")==Color.black&&parts[p].shadowCastingMode==UnityEngine.Rendering.ShadowCastingMode.Off,"fine groom no emission hard shadow or divergent tint: "+names[p]);
                    if(p>0)
                    {var beardTints=new[]{new Color(.34f,.26f,.20f),new Color(.44f,.33f,.26f),new Color(.40f,.30f,.235f),new Color(.38f,.285f,.22f)};
                    var tint=materials[p].GetColor("_BaseColor");
                    check(Mathf.Abs(tint.r-beardTints[p-1].r)<.0001f&&Mathf.Abs(tint.g-beardTints[p-1].g)<.0001f&&Mathf.Abs(tint.b-beardTints[p-1].b)<.0001f,"beard regional tint is serialized: "+names[p]);
                    }
                    var lods=lod.GetLODs();
                    // Eyebrows must appear in every LOD level, while beard parts must appear in
                    // LOD0 only.
                    check(lods[0].renderers.Contains(parts[p])&&(p==0?lods.Skip(1).All(l=>l.renderers.Contains(parts[p])):lods.Skip(1).All(l=>!l.renderers.Contains(parts[p]))),"fine groom LOD membership avoids sub-pixel beard strands: "+names[p]);
                    }
                    var originalCamera=camera.transform.position;
                    var originalRotation=camera.transform.rotation;
                    var originalFov=camera.fieldOfView;
                    var originalSpeed=animator.speed;
                    // Aim point for all captures: the eye renderer's bounds centre lowered by
                    // 0.035 units.
                    var source_anchor=skins.Single(r=>r.name=="Reviewed Eyes").bounds.center-Vector3.up*.035f;
                    var actorTransform=animator.transform;
                    var originalActor=actorTransform.position;
                    var originalActorRotation=actorTransform.rotation;
                    var originalResolution=new Vector2Int(Screen.width,Screen.height);
                    var originalFullScreen=Screen.fullScreenMode;
                    // Animator speed 0 holds the pose still across captures; the CharacterVisual
                    // component is also disabled until the finally block.
                    animator.speed=0;visual.enabled=false;
                    try
                    {
                    // Two distances (0.5 and 0.95 along forward) times three yaws (0, -35, -75
                    // degrees) give six views; only the first view runs all twelve modes, so 12 +
                    // 5*6 = 42 images are written.
                    for(var step=0;step<2;step++)
                    {
                    for(var side=0;side<3;side++)
                    {
                    camera.fieldOfView=35;
                    camera.transform.position=source_anchor+Quaternion.Euler(0,new[]{0,-35,-75}[side],0)*forward*(step==0?.5f:.95f);
                    camera.transform.LookAt(source_anchor);
                    var modes=step==0&&side==0?new[]{"before","bare","brows-only","beard-only","legacy","shade00","after","thin75","thin50","shade06","shade12","shade-mask"}:new[]{"shade00","after","thin75","thin50","shade06","shade12"};
                    foreach(var name in modes)
                    {
                    // Face material per mode: shade00 uses strength 0, shade06 uses 0.06, shade12
                    // uses 0.12, shade-mask uses the mask debug; every other mode uses the
                    // original face material.
                    face.sharedMaterial=name=="shade00"?before:name=="shade06"?after:name=="shade12"?thin75:name=="shade-mask"?mask:originalFace;
                    for(var p=0;p<parts.Length;p++)
                    {
                    // A part shows only if it was enabled at the start; bare hides all parts,
                    // brows-only keeps just Eyebrows and beard-only keeps just the beard parts.
                    parts[p].enabled=visible[p]&&name!="bare"&&(name!="brows-only"||p==0)&&(name!="beard-only"||p>0);
                    // before, bare, brows-only and beard-only use the older meshes and materials;
                    // the other modes use the fine ones.
                    var fine=name=="legacy"||name=="after"||name=="thin75"||name=="thin50"||name=="shade00"||name=="shade06"||name=="shade12"||name=="shade-mask";
                    parts[p].sharedMesh=fine?meshes[p]:oldMeshes[p];
                    // thin75 swaps the beard parts to the 3/4-strand copies, and thin50 to the
                    // 1/2-strand copies, while keeping the fine materials.
                    if(p>0&&name=="thin75")parts[p].sharedMesh=beardMeshes[p];
                    if(p>0&&name=="thin50")parts[p].sharedMesh=browMeshes[p];
                    parts[p].sharedMaterial=fine?materials[p]:oldMaterials[p];
                    // Clears the block each pass so a legacy tint override does not carry into the
                    // next mode.
                    parts[p].SetPropertyBlock(null,0);
                    if(p>0&&name=="legacy")
                    {var legacyTints=new[]{new Color(.36f,.275f,.205f),new Color(.36f,.275f,.205f),new Color(.36f,.275f,.205f),new Color(.36f,.275f,.205f)};
                    var b=new MaterialPropertyBlock();b.SetColor("_BaseColor",legacyTints[p-1]);parts[p].SetPropertyBlock(b,0);
                    }
                    }
                    // Six frames let the swapped meshes and materials settle; waiting for the end
                    // of frame then lets the screenshot read a finished frame.
                    for(var frame=0;frame<6;frame++)yield return null;
                    yield return new WaitForEndOfFrame();
                    var image=ScreenCapture.CaptureScreenshotAsTexture();
                    var output=Path.Combine(directory,string.Format("fine-groom-{0}-{1}-{2}.png",step,side,name));
                    File.WriteAllBytes(output,image.EncodeToPNG());
                    UnityEngine.Object.Destroy(image);Debug.Log("[FineGroomCapture] "+output);
                    }}}

                    // Puts the fine setup back before the resolution captures, so those images
                    // show the fine groom with the original face.
                    face.sharedMaterial=originalFace;
                    for(var p=0;p<parts.Length;p++)
                    {parts[p].enabled=visible[p];parts[p].sharedMesh=meshes[p];parts[p].sharedMaterial=materials[p];parts[p].SetPropertyBlock(null,0);}

                    var resolutions=new[]{new Vector2Int(1920,1080),new Vector2Int(2560,1440)};
                    foreach(var scale in resolutions)
                    {Screen.SetResolution(scale.x,scale.y,FullScreenMode.Windowed);yield return new WaitForSecondsRealtime(1);
                    check(Screen.width==scale.x&&Screen.height==scale.y,string.Format("fine groom temporal output uses {0}x{1}",scale.x,scale.y));
                    camera.fieldOfView=35;
                    camera.transform.position=source_anchor+forward*.95f;
                    camera.transform.LookAt(source_anchor);
                    foreach(var lodIndex in new[]{0,1})
                    {
                    lod.ForceLOD(lodIndex);
                    foreach(var motion in new[]{-1,0,1})
                    {
                    // motion -1, 0 and 1 moves the actor 0.012 units along the camera's right axis
                    // and turns it -4, 0 or 4 degrees; file names use motion+1, giving 0 to 2.
                    actorTransform.SetPositionAndRotation(originalActor+camera.transform.right*(motion*.012f),
                    Quaternion.AngleAxis(motion*4,Vector3.up)*originalActorRotation);
                    for(var frame=0;frame<3;frame++)yield return null;
                    yield return new WaitForEndOfFrame();
                    var image=ScreenCapture.CaptureScreenshotAsTexture();
                    check(image!=null&&image.width==scale.x&&image.height==scale.y,
                    string.Format("fine groom temporal frame {0}p LOD{1} motion {2} captured at native output size",scale.y,lodIndex,motion));
                    var output=Path.Combine(directory,string.Format("fine-groom-temporal-{0}p-lod{1}-motion{2}.png",scale.y,lodIndex,motion+1));
                    File.WriteAllBytes(output,image.EncodeToPNG());
                    UnityEngine.Object.Destroy(image);Debug.Log("[FineGroomTemporalCapture] "+output);
                    }
                    }
                    // Resets the actor and returns LOD choice to automatic (-1) before the
                    // auto-LOD captures.
                    actorTransform.SetPositionAndRotation(originalActor,originalActorRotation);
                    lod.ForceLOD(-1);
                    var lo2=lod.GetLODs()[0];
                    var scale2=lod.size*Mathf.Max(Mathf.Abs(lod.transform.lossyScale.x),Mathf.Abs(lod.transform.lossyScale.y),Mathf.Abs(lod.transform.lossyScale.z));
                    // Distance at which the LOD group's screen height equals LOD0's transition
                    // height: world size * lodBias / (2*tan(fov/2) * transition). For example,
                    // size 0.5, scale 1, bias 1, fov 35 and transition 0.5 give 0.5/(0.6306*0.5) ≈
                    // 1.59.
                    var lod1Distance=scale2*QualitySettings.lodBias/(2*Mathf.Tan(camera.fieldOfView*Mathf.Deg2Rad*.5f)*lo2.screenRelativeTransitionHeight);
                    // Captures at 94% and 106% of that distance, so one image lands on each side
                    // of the LOD0-to-LOD1 switch.
                    foreach(var side in new[]{.94f,1.06f})
                    {
                    camera.transform.position=source_anchor+forward*(lod1Distance*side);
                    camera.transform.LookAt(source_anchor);
                    for(var frame=0;frame<5;frame++)yield return null;
                    yield return new WaitForEndOfFrame();
                    var image=ScreenCapture.CaptureScreenshotAsTexture();
                    var name=side<1?"near":"far";
                    var output=Path.Combine(directory,string.Format("fine-groom-auto-lod-{0}p-{1}.png",scale.y,name));
                    File.WriteAllBytes(output,image.EncodeToPNG());
                    UnityEngine.Object.Destroy(image);
                    Debug.Log(string.Format("[FineGroomAutoLodCapture] side={0} distance={1:F3} path={2}",name,lod1Distance*side,output));
                    }
                    actorTransform.SetPositionAndRotation(originalActor,originalActorRotation);lod.ForceLOD(-1);
                    }
                    }
                    finally
                    {
                    // Restores parts from the values saved at the start, including their original
                    // property blocks; it runs even when a capture step throws.
                    for(var p=0;p<parts.Length;p++)
                    {parts[p].enabled=visible[p];parts[p].sharedMesh=meshes[p];parts[p].sharedMaterial=materials[p];parts[p].SetPropertyBlock(otherBlocks[p],0);}
                    face.sharedMaterial=originalFace;
                    // Destroys only the material and mesh copies made here; the shared originals
                    // are left alone.
                    UnityEngine.Object.Destroy(before);UnityEngine.Object.Destroy(after);UnityEngine.Object.Destroy(thin75);UnityEngine.Object.Destroy(mask);
                    foreach(var beard in beardMeshes.Concat(browMeshes))if(beard!=null)UnityEngine.Object.Destroy(beard);
                    actorTransform.SetPositionAndRotation(originalActor,originalActorRotation);lod.ForceLOD(-1);
                    // Returns the window to its starting size and full-screen mode after the
                    // forced resolutions.
                    Screen.SetResolution(originalResolution.x,originalResolution.y,originalFullScreen);
                    animator.speed=originalSpeed;visual.enabled=oldVisual;camera.fieldOfView=originalFov;camera.transform.SetPositionAndRotation(originalCamera,originalRotation);
                    }
                    // Checks the restore only after a normal finish; it also confirms that the
                    // other renderers kept their meshes and materials.
                    check(face.sharedMaterial==originalFace&&parts.Select((r,i)=>r.enabled==visible[i]&&r.sharedMesh==meshes[i]&&r.sharedMaterial==materials[i]).All(v=>v)&&
                    otherSkins.Select((r,i)=>r.sharedMesh==otherMeshes[i]&&r.sharedMaterial==otherMaterials[i]).All(v=>v)&&
                    camera.transform.position==originalCamera&&camera.fieldOfView==originalFov&&animator.speed==originalSpeed&&visual.enabled==oldVisual&&
                    actorTransform.position==originalActor&&actorTransform.rotation==originalActorRotation,
                    "fine groom comparison restores five groom parts camera animation and preserves face eyes hair equipment");
}
}
}
