/*
 * Shows a pooled, fading ground-crack ribbon: Play reuses or creates an instance, and Configure
 * builds a jittered ribbon mesh and sets shader values through a MaterialPropertyBlock on one
 * shared telegraph material. Update advances elapsed time and ApplyTimeline sets reveal, fade and
 * width, until the duration passes and Release hides the object and returns it to the pool.
 * presentationAge starts an effect partway through, and ages at or past the duration play nothing.
 * DevelopmentValidateTimeline checks the seek, skip and reclaim paths.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Bririno.Ascent
{
    /// <summary>Fixed hostile-red ground disclosure; it never feeds deterministic boss timing.</summary>
    public sealed class GroundFissureVfx : MonoBehaviour
    {
        /// <summary>
        /// Destroyed instances stay in the stack but compare equal to null under Unity's equality,
        /// so Play skips them.
        /// </summary>
        static readonly Stack<GroundFissureVfx> Pool = new Stack<GroundFissureVfx>();
        static readonly int ColorId=Shader.PropertyToID("_Color"), ProgressId=Shader.PropertyToID("_Progress"), ShapeModeId=Shader.PropertyToID("_ShapeMode"), DetailId=Shader.PropertyToID("_Detail");
        static Material template;
        Mesh mesh;
        MeshFilter filter;
        MeshRenderer meshRenderer;
        MaterialPropertyBlock properties;
        Color color;
        float elapsed, duration, maximumWidth;
        bool active;
        /// <summary>
        /// Direction is flattened onto the ground; a near-zero vector falls back to forward.
        /// Duration is 0.58 s on mobile and 0.82 s elsewhere.
        /// </summary>
        public static void Play(Vector3 origin,Vector3 direction,float length,float width,Color warningColor,float presentationAge=0){presentationAge=Mathf.Max(0,presentationAge);float sharedDuration=Application.isMobilePlatform?.58f:.82f;if(presentationAge>=sharedDuration)return;direction.y=0;direction=direction.sqrMagnitude>.01f?direction.normalized:Vector3.forward;GroundFissureVfx effect=null;while(Pool.Count>0&&effect==null)effect=Pool.Pop();
            if(effect==null)effect=new GameObject("Ground Fissure Impact").AddComponent<GroundFissureVfx>();effect.Configure(origin,direction,length,width,warningColor,presentationAge);developmentLastInstance=effect;}
        static GroundFissureVfx developmentLastInstance;
        /// <summary>
        /// Sits 0.07 above the origin and tints the warning color 32% toward orange-red; generation
        /// is bumped on each reuse for the validation check.
        /// </summary>
        void Configure(Vector3 origin,Vector3 direction,float length,float width,Color warningColor,float presentationAge){EnsureComponents();transform.SetPositionAndRotation(origin+Vector3.up*.07f,Quaternion.LookRotation(direction));transform.localScale=Vector3.one;color=Color.Lerp(warningColor,new Color(1,.22f,.08f),.32f);elapsed=presentationAge;duration=Application.isMobilePlatform?.58f:.82f;maximumWidth=width*1.18f;active=true;developmentGeneration++;
            BuildRibbon(Mathf.Max(.5f,length),Mathf.Max(.08f,width));if(properties==null)properties=new MaterialPropertyBlock();properties.Clear();
            // Detail is 6 on mobile and 10 elsewhere; ApplyTimeline then immediately overwrites
            // progress and alpha for the starting age.
            properties.SetColor(ColorId,new Color(color.r,color.g,color.b,.92f));properties.SetFloat(ProgressId,0);properties.SetFloat(ShapeModeId,1);properties.SetFloat(DetailId,Application.isMobilePlatform?6:10);meshRenderer.SetPropertyBlock(properties);meshRenderer.enabled=true;gameObject.SetActive(true);ApplyTimeline();}
        /// <summary>
        /// Runs once per instance, with meshRenderer as the marker; the telegraph material is
        /// loaded once and shared by every instance.
        /// </summary>
        void EnsureComponents(){if(meshRenderer!=null)return;filter=gameObject.AddComponent<MeshFilter>();meshRenderer=gameObject.AddComponent<MeshRenderer>();mesh=new Mesh{name="ASCENT Ground Fissure Ribbon"};mesh.MarkDynamic();filter.sharedMesh=mesh;if(template==null)template=Resources.Load<Material>("Materials/AscentTelegraph");meshRenderer.sharedMaterial=template;meshRenderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;meshRenderer.receiveShadows=false;}
        /// <summary>
        /// Builds segments+1 rows of two vertices (26 vertices and 72 indices at 12 segments); the
        /// sine envelope makes the ribbon narrowest at the ends, with half-width 0.28·width there
        /// and 0.5·width in the middle, and zero sideways jitter.
        /// </summary>
        void BuildRibbon(float length,float width){int segments=Application.isMobilePlatform?7:12;var vertices=new Vector3[(segments+1)*2];var uvs=new Vector2[vertices.Length];var triangles=new int[segments*6];for(int step=0;step<=segments;step++){float t=step/(float)segments,envelope=Mathf.Sin(t*Mathf.PI),offset=Mathf.Sin(step*8.73f+length*1.31f)*width*.38f*envelope,half=width*Mathf.Lerp(.28f,.5f,envelope);vertices[step*2]=new Vector3(offset-half,0,t*length);vertices[step*2+1]=new Vector3(offset+half,0,t*length);uvs[step*2]=new Vector2(0,t);uvs[step*2+1]=new Vector2(1,t);
            // Each segment is two triangles joining its row to the next one.
            if(step==segments)continue;int i=step*6,v=step*2;triangles[i]=v;triangles[i+1]=v+2;triangles[i+2]=v+1;triangles[i+3]=v+1;triangles[i+4]=v+2;triangles[i+5]=v+3;}
            // Clears the old geometry before assigning the new arrays.
            mesh.Clear();mesh.vertices=vertices;mesh.uv=uvs;mesh.triangles=triangles;mesh.RecalculateBounds();}
        void Update(){if(!active)return;elapsed+=Time.deltaTime;if(elapsed>=duration)Release();else ApplyTimeline();}
        /// <summary>
        /// Reveal rises over the first 0.18 s (0.83 at 0.15 s), fade begins at 48% of life, and
        /// width eases out from 0.24 to maximumWidth over 0.22 s as an x-scale relative to the
        /// built mesh.
        /// </summary>
        void ApplyTimeline(){float life=Mathf.Clamp01(elapsed/duration),reveal=Mathf.Clamp01(elapsed/.18f),fade=1-Mathf.SmoothStep(.48f,1,life);properties.SetFloat(ProgressId,reveal);properties.SetColor(ColorId,new Color(color.r,color.g,color.b,fade*.92f));meshRenderer.SetPropertyBlock(properties);float width=Mathf.Lerp(.24f,maximumWidth,Mathf.Sin(Mathf.Clamp01(elapsed/.22f)*Mathf.PI*.5f));transform.localScale=new Vector3(width/Mathf.Max(.01f,maximumWidth),1,1);}
        /// <summary>
        /// The guard prevents pushing the same instance twice; the released generation shows the
        /// validator that this use has been reclaimed.
        /// </summary>
        void Release(){if(!active)return;active=false;meshRenderer.enabled=false;gameObject.SetActive(false);Pool.Push(this);developmentReleasedGeneration=developmentGeneration;}
        int developmentGeneration,developmentReleasedGeneration;
        public static IEnumerator DevelopmentValidateTimeline(System.Action<bool> completed)
        {
            // Plays far below the scene at age 0.15 and checks that elapsed and progress were
            // seeded to 0.15 and 0.15/0.18.
            var origin=Vector3.down*1000;developmentLastInstance=null;Play(origin,Vector3.forward,4,.7f,Color.cyan,.15f);var e=developmentLastInstance;int generation=e!=null?e.developmentGeneration:-1;
            // A second play at age 2, beyond any duration, must create no instance.
            bool sought=e!=null&&Mathf.Abs(e.elapsed-.15f)<.001f&&Mathf.Abs(e.properties.GetFloat(ProgressId)-(.15f/.18f))<.001f;float remaining=e!=null?e.duration-e.elapsed:99;developmentLastInstance=null;Play(origin,Vector3.forward,4,.7f,Color.cyan,2f);bool skipped=developmentLastInstance==null;
            // Waits past the remaining life (about 0.67 s on desktop) so the first instance should
            // have been released.
            yield return new WaitForSeconds(remaining<1f?remaining+.06f:.1f);bool expired=e!=null&&e.developmentReleasedGeneration>=generation;bool passed=sought&&skipped&&expired;Debug.Log("[WardenGroundTimeline] age=0.150 remaining="+remaining.ToString("F3")+" sought="+sought+" expiredInputSkipped="+skipped+" reclaimed="+expired+" passed="+passed);completed(passed);
        }
        /// <summary>
        /// The mesh is created per instance, so it is destroyed with it.
        /// </summary>
        void OnDestroy(){active=false;if(mesh!=null)Destroy(mesh);}
    }
}
