/*
 * Lifts a character's boot soles clear of a ground height by bending each leg with two-bone IK.
 * The constructor finds each side's thigh, calf and foot bones and splits the boot vertices by
 * which side's bones dominate their skinning. Correct bakes the skinned mesh, measures each sole's
 * lowest world height, and raises any foot below ground plus 0.5 mm. It repeats up to three times
 * and records the lift and bone-length drift. Dispose frees the baked mesh.
 */
using System; using System.Collections.Generic; using System.Linq; using UnityEngine;
namespace Bririno.Ascent { public sealed class BramPlanarFootClearance:IDisposable {
 readonly SkinnedMeshRenderer boots; readonly Leg[] legs; readonly Mesh baked=new Mesh(); readonly List<Vector3> points=new List<Vector3>();
 public float MaxLegLengthError{get;private set;} public float MaxLift{get;private set;} public Vector2 RawSoles{get;private set;}
 sealed class Leg { public Transform hip,knee,foot; public int[] vertices; public float lift; }
 /// <summary>
 /// Each side's bones must exist exactly once under the animator, because Single throws otherwise.
 /// Both legs also need at least one vertex.
 /// </summary>
 public BramPlanarFootClearance(Animator actor,SkinnedMeshRenderer renderer){boots=renderer;var bones=actor.GetComponentsInChildren<Transform>();var weights=boots.sharedMesh.boneWeights;legs=new[]{"l","r"}.Select(side=>new Leg{hip=bones.Single(b=>b.name=="thigh_"+side),knee=bones.Single(b=>b.name=="calf_"+side),foot=bones.Single(b=>b.name=="foot_"+side),vertices=Enumerable.Range(0,weights.Length).Where(i=>DominantSide(weights[i])==side).ToArray()}).ToArray();if(legs.Any(l=>l.vertices.Length==0)||legs.Sum(l=>l.vertices.Length)!=weights.Length)throw new InvalidOperationException("Boot vertices must belong to exactly one leg");}
 /// <summary>
 /// Sums the skin weight on bones named with _l or _r. One side needs at least half the vertex
 /// weight, and equal totals go to the right.
 /// </summary>
 string DominantSide(BoneWeight w){float left=0,right=0;void Add(int index,float weight){if(weight<=0)return;string name=boots.bones[index].name;if(name.EndsWith("_l",StringComparison.Ordinal))left+=weight;if(name.EndsWith("_r",StringComparison.Ordinal))right+=weight;}Add(w.boneIndex0,w.weight0);Add(w.boneIndex1,w.weight1);Add(w.boneIndex2,w.weight2);Add(w.boneIndex3,w.weight3);if(Mathf.Max(left,right)<.5f)throw new InvalidOperationException("Ambiguous boot weights");return left>right?"l":"r";}
 /// <summary>
 /// Baking with scale captures the current skinned pose in the renderer's local space. Both legs
 /// read the same points list, so each call reflects any bones moved since the last call.
 /// </summary>
 public Vector2 Measure(){boots.BakeMesh(baked,true);baked.GetVertices(points);return new Vector2(Measure(legs[0]),Measure(legs[1]));}
 public Vector2 Correct(float groundHeight){if(!float.IsFinite(groundHeight))throw new ArgumentOutOfRangeException(nameof(groundHeight));RawSoles=Measure();Vector2 soles=RawSoles;MaxLift=0;MaxLegLengthError=0;foreach(Leg leg in legs)leg.lift=0;
 // Runs up to three passes with a re-measure after each, because raising the foot may not move the
 // lowest vertex by exactly the lift. Lift accumulates per leg, and more than 80 mm throws.
 for(int iteration=0;iteration<3;iteration++){bool changed=false;for(int side=0;side<2;side++){float lift=groundHeight+.0005f-soles[side];if(lift<=0)continue;Leg leg=legs[side];leg.lift+=lift;MaxLift=Mathf.Max(MaxLift,leg.lift);if(leg.lift>.08f)throw new InvalidOperationException("Foot clearance exceeded 80mm");Lift(leg,lift);changed=true;}if(!changed)break;soles=Measure();}
 return soles;}
 /// <summary>
 /// The law of cosines places the knee. With upper=lower=.45 and hip–target distance .6,
 /// along=(.2025-.2025+.36)/1.2=.3, and the knee sits sqrt(.2025-.09)≈.335 off the axis in the
 /// current bend plane. The hip then swings the knee there, the calf brings the foot onto the
 /// target, and the foot's world rotation is restored.
 /// </summary>
 void Lift(Leg leg,float lift){Vector3 a=leg.hip.position,k=leg.knee.position,f=leg.foot.position;Quaternion footRotation=leg.foot.rotation;Vector3 target=f+Vector3.up*lift;float upper=Vector3.Distance(a,k),lower=Vector3.Distance(k,f),length=Vector3.Distance(a,target);if(length<=Mathf.Abs(upper-lower)+.00001f||length>=upper+lower-.00001f)throw new InvalidOperationException("Foot clearance target outside fixed leg reach");Vector3 axis=(target-a).normalized,toKnee=k-a-axis*Vector3.Dot(k-a,axis);if(toKnee.sqrMagnitude<1e-10f)throw new InvalidOperationException("Undefined knee bend plane");float along=(upper*upper-lower*lower+length*length)/(2*length);Vector3 knee=a+axis*along+toKnee.normalized*Mathf.Sqrt(Mathf.Max(0,upper*upper-along*along));leg.hip.rotation=StableRotation(k-a,knee-a)*leg.hip.rotation;leg.knee.rotation=StableRotation(leg.foot.position-leg.knee.position,target-leg.knee.position)*leg.knee.rotation;leg.foot.rotation=footRotation;MaxLegLengthError=Mathf.Max(new[]{MaxLegLengthError,Mathf.Abs(Vector3.Distance(leg.hip.position,leg.knee.position)-upper),Mathf.Abs(Vector3.Distance(leg.knee.position,leg.foot.position)-lower)});if(Vector3.Distance(leg.foot.position,target)>.0001f)throw new InvalidOperationException("Foot IK target mismatch distance="+Vector3.Distance(leg.foot.position,target)+" hipScale="+leg.hip.lossyScale+" kneeScale="+leg.knee.lossyScale+" upper="+upper+" lower="+lower+" hip="+a+" knee="+k+" target="+target+" actual="+leg.foot.position);}
 /// <summary>
 /// Taking atan2 of the sine and cosine keeps small angles accurate. Parallel vectors give
 /// identity, and opposite ones fall back to FromToRotation.
 /// </summary>
 static Quaternion StableRotation(Vector3 from,Vector3 to){from.Normalize();to.Normalize();Vector3 axis=Vector3.Cross(from,to);float sine=axis.magnitude;if(sine<1e-8f)return Vector3.Dot(from,to)>=0?Quaternion.identity:Quaternion.FromToRotation(from,to);return Quaternion.AngleAxis(Mathf.Atan2(sine,Vector3.Dot(from,to))*Mathf.Rad2Deg,axis/sine);}
 /// <summary>
 /// The result is positive infinity for an empty vertex set, which the constructor rules out.
 /// </summary>
 float Measure(Leg leg){float low=float.PositiveInfinity;foreach(int i in leg.vertices)low=Mathf.Min(low,boots.transform.TransformPoint(points[i]).y);return low;}
 public void Dispose()=>UnityEngine.Object.DestroyImmediate(baked);
}}
