/*
 * Stages a boss-defeat sequence on unscaled time. Play builds a temporary root holding a ring of
 * glowing shard primitives and a hidden reward relic. Update then drives a fixed timeline from the
 * shared elapsed counter: shards burst outward, tumble, sink, shrink and are hidden by 1.35 s. The
 * relic rises from below at 0.42 s, arcs toward the player from 0.96 s, and counts as collected at
 * 1.64 s; the sequence ends at 1.78 s. The read-only properties report these phases and readiness
 * checks, CancelForNewRun tears everything down, and a later Play replaces any earlier root.
 */
using System.Collections.Generic;
using UnityEngine;
namespace Bririno.Ascent
{
    public sealed class BossVictoryPresentation : MonoBehaviour
    {
        private Transform sequenceRoot,rewardRoot,rewardTarget;private Vector3 rewardAttractionOrigin;private float elapsed,nextRewardTrail;private bool attractionStarted;private EnemyArchetype bossArchetype;private int rewardVisualParts;
        /// <summary>
        /// Mobile builds make 10 shards and others make 16. FragmentsActive and the readiness
        /// checks compare against the same count, so they report false if any shard was not built.
        /// </summary>
        public bool Active{get;private set;}public bool FragmentsActive=>Active&&elapsed<1.35f&&fragments.Count>=(Application.isMobilePlatform?10:16);
        public bool RewardVisible=>Active&&elapsed>=.42f&&rewardRoot!=null&&rewardRoot.gameObject.activeSelf;public bool RewardAttracting=>Active&&attractionStarted&&!RewardCollected;
        /// <summary>
        /// Attraction runs from 0.96 s to 1.64 s. For example, at elapsed 1.30 the progress is
        /// (1.30-0.96)/0.68 = 0.5.
        /// </summary>
        public bool RewardCollected{get;private set;}public float RewardCollectionProgress=>RewardCollected?1f:!attractionStarted?0f:Mathf.Clamp01((elapsed-.96f)/.68f);
        public bool PresentationReady=>sequenceRoot!=null&&fragments.Count>=(Application.isMobilePlatform?10:16)&&rewardRoot!=null;
        public string RewardDisplayName=>bossArchetype==EnemyArchetype.RiftWarden?"WARDEN PRISM":"ASCENDANT RELIC";public int RewardVisualParts=>rewardVisualParts;
        /// <summary>
        /// Nine is exactly what the warden branch of CreateRewardRelic builds: one core, four
        /// blades and four orbit nodes. The other branch builds seven.
        /// </summary>
        public bool RiftWardenRewardReady=>bossArchetype==EnemyArchetype.RiftWarden&&rewardRoot!=null&&rewardVisualParts>=9;
        public bool RiftWardenFragmentsReady=>bossArchetype==EnemyArchetype.RiftWarden&&fragments.Count>=(Application.isMobilePlatform?10:16);
        /// <summary>
        /// Restarts the sequence from zero at center. The archetype picks the colours, shard
        /// shapes, names and relic design.
        /// </summary>
        public void Play(Vector3 center,RiftTempleStateController temple,EnemyArchetype archetype=EnemyArchetype.SwarmHeart)
        {
            // Destroy is deferred, so the old root can still render this frame, but the reset
            // state here detaches it from the new timeline.
            if(sequenceRoot!=null)Destroy(sequenceRoot.gameObject);fragments.Clear();elapsed=0f;nextRewardTrail=0f;Active=true;attractionStarted=false;RewardCollected=false;bossArchetype=archetype;rewardVisualParts=0;
            sequenceRoot=new GameObject("Boss Victory Replaceable Presentation").transform;sequenceRoot.SetParent(transform,true);sequenceRoot.position=center;
            // The player may be absent. A null target makes the relic fly to a fixed point behind
            // the root instead.
            rewardTarget=FindFirstObjectByType<AscentGame>()?.Player?.transform;
            bool isWarden=archetype==EnemyArchetype.RiftWarden;Color primary=isWarden?new Color(0.16f,0.78f,1f):new Color(1f,0.12f,0.38f),accent=isWarden?new Color(0.86f,0.28f,1f):new Color(1f,0.58f,0.12f);
            int count=Application.isMobilePlatform?10:16;
            for(int i=0;i<count;i++)
            {
                // Shards are spaced evenly round a circle. Warden shards are all capsules;
                // otherwise every third shard is a cube.
                float angle=i*Mathf.PI*2f/count;GameObject fragment=GameObject.CreatePrimitive(isWarden?PrimitiveType.Capsule:i%3==0?PrimitiveType.Cube:PrimitiveType.Capsule);fragment.name=$"{(isWarden?"Rift Warden Prism":"Swarm Heart Final")} Fragment {i+1}";fragment.transform.SetParent(sequenceRoot,false);fragment.transform.localPosition=Vector3.zero;
                fragment.transform.localRotation=Quaternion.Euler(i*29f,i*47f,i*61f);fragment.transform.localScale=new Vector3(.18f,.34f,.16f)*(i%2==0?1f:.72f);
                // Primitives come with colliders, and removing them keeps the shards out of
                // physics.
                Collider collider=fragment.GetComponent<Collider>();if(collider!=null)Destroy(collider);
                RuntimeMaterials.ApplyGlow(fragment.GetComponent<Renderer>(),i%2==0?primary:accent,isWarden?5f:4.4f);
                // The direction gets an upward tilt of .34, .47 or .60, and the speed cycles
                // through four values. Shard 5 on desktop gets tilt .34+2*.13=.60 and speed
                // 2.1+1*.38=2.48, so its burst ends 2.48 units from the centre before it sinks.
                Vector3 direction=new Vector3(Mathf.Cos(angle),.34f+i%3*.13f,Mathf.Sin(angle)).normalized;fragments.Add(new FragmentState(fragment.transform,direction,fragment.transform.localRotation,fragment.transform.localScale,2.1f+i%4*.38f));
            }
            // The relic is built under the same root as the shards and starts hidden.
            CreateRewardRelic(isWarden);
            // The temple result and the defeat effects fire once, at the defeat point.
            temple?.SetResult(true);CombatCameraFeedback.PlayBossDefeatFocus(center);CombatVfx.Ring(center,isWarden?new Color(.4f,.92f,1f):Color.white,5.4f,.48f);CombatVfx.Burst(center,accent,Application.isMobilePlatform?10:16,4.2f,.22f);
        }
        public void CancelForNewRun()
        {
            Active=false;RewardCollected=false;attractionStarted=false;elapsed=0f;nextRewardTrail=0f;rewardVisualParts=0;fragments.Clear();
            // Deactivating first hides the root at once, because Destroy only takes effect at the
            // end of the frame.
            if(sequenceRoot!=null){sequenceRoot.gameObject.SetActive(false);Destroy(sequenceRoot.gameObject);}
            // With no root left, Update returns immediately until the next Play.
            sequenceRoot=null;rewardRoot=null;rewardTarget=null;rewardAttractionOrigin=Vector3.zero;
        }
        private void CreateRewardRelic(bool warden)
        {
            // The relic starts 1.25 below the centre, which matches the start of the emerge lerp
            // in UpdateRewardRelic.
            rewardRoot=new GameObject(warden?"Replaceable Warden Prism Reward":"Replaceable Ascendant Reward Relic").transform;rewardRoot.SetParent(sequenceRoot,false);rewardRoot.localPosition=Vector3.down*1.25f;
            if(warden)
            {
                CreateRewardPart(PrimitiveType.Capsule,"Warden Prism Core",Vector3.zero,new Vector3(.48f,.78f,.48f),new Vector3(0f,45f,45f),new Color(.48f,.94f,1f),5.8f);
                for(int i=0;i<4;i++)
                {
                    float angle=i*Mathf.PI*.5f;
                    // Blades sit on the four axes at radius .86. The expression -angle*57.29578
                    // converts radians to degrees, so each blade turns with its place on the ring.
                    CreateRewardPart(PrimitiveType.Capsule,$"Warden Cardinal Blade {i+1}",new Vector3(Mathf.Cos(angle)*.86f,0f,Mathf.Sin(angle)*.86f),new Vector3(.12f,.52f,.16f),new Vector3(22f,-angle*57.29578f,45f),i%2==0?new Color(.16f,.8f,1f):new Color(.86f,.28f,1f),4.6f);
                }
                for(int i=0;i<4;i++)
                {
                    // The half-step offset puts each node between two blades.
                    float angle=(i+.5f)*Mathf.PI*.5f;
                    CreateRewardPart(PrimitiveType.Sphere,$"Warden Orbit Node {i+1}",new Vector3(Mathf.Cos(angle)*.64f,Mathf.Sin(angle*2f)*.18f,Mathf.Sin(angle)*.64f),Vector3.one*.14f,Vector3.zero,new Color(.28f,1f,.86f),4.2f);
                }
            }
            else
            {
                CreateRewardPart(PrimitiveType.Sphere,"Ascendant Reward Core",Vector3.zero,Vector3.one*.48f,Vector3.zero,new Color(.36f,1f,.78f),5.2f);
                for(int i=0;i<6;i++)
                {
                    float angle=i*Mathf.PI*2f/6f;
                    // Sin(angle*2) bobs the crowns up and down by up to .16.
                    CreateRewardPart(PrimitiveType.Capsule,$"Reward Crown {i+1}",new Vector3(Mathf.Cos(angle)*.82f,Mathf.Sin(angle*2f)*.16f,Mathf.Sin(angle)*.82f),new Vector3(.1f,.38f,.1f),new Vector3(24f,-angle*57.29578f,32f),new Color(1f,.75f,.18f),3.8f);
                }
            }
            // UpdateRewardRelic reveals the relic once elapsed reaches 0.42.
            rewardRoot.gameObject.SetActive(false);
        }

        private void CreateRewardPart(PrimitiveType primitive,string partName,Vector3 position,Vector3 scale,Vector3 rotation,Color color,float emission)
        {
            // Each part adds one to rewardVisualParts, which RiftWardenRewardReady reads. Play and
            // CancelForNewRun reset the count.
            GameObject part=GameObject.CreatePrimitive(primitive);part.name=partName;part.transform.SetParent(rewardRoot,false);part.transform.localPosition=position;part.transform.localRotation=Quaternion.Euler(rotation);part.transform.localScale=scale;Collider collider=part.GetComponent<Collider>();if(collider!=null)Destroy(collider);RuntimeMaterials.ApplyGlow(part.GetComponent<Renderer>(),color,emission);rewardVisualParts++;
        }
        private void Update()
        {
            // Unscaled time keeps the sequence running even when Time.timeScale is slowed or zero.
            if(!Active||sequenceRoot==null)return;elapsed+=Time.unscaledDeltaTime;
            // expansion eases from 0 to 1 over the first 0.42 s. fade eases from 1 to 0 between
            // 0.82 s and 1.35 s.
            float expansion=Mathf.SmoothStep(0f,1f,Mathf.Clamp01(elapsed/.42f)),fade=1f-Mathf.SmoothStep(.82f,1.35f,elapsed);
            for(int i=0;i<fragments.Count;i++)
            {
                // A shard whose object has been destroyed compares equal to null and is skipped.
                FragmentState fragment=fragments[i];if(fragment.Transform==null)continue;
                // Position is the outward burst plus a sink of 1.4 per second after 0.55 s. Scale
                // floors at .01, so it never reaches zero before the shard is hidden.
                fragment.Transform.localPosition=fragment.Direction*fragment.Speed*expansion+Vector3.down*Mathf.Max(0f,elapsed-.55f)*1.4f;fragment.Transform.localRotation=fragment.BaseRotation*Quaternion.Euler(elapsed*(120f+i*7f),elapsed*(180f+i*11f),elapsed*95f);fragment.Transform.localScale=fragment.BaseScale*Mathf.Max(.01f,fade);
                if(elapsed>=1.35f)fragment.Transform.gameObject.SetActive(false);
            }
            UpdateRewardRelic();
            // By this time the relic was collected at 1.64 s, so nothing is left animating.
            if(elapsed>=1.78f)Active=false;
        }
        private void UpdateRewardRelic()
        {
            // Nothing shows before 0.42 s, and nothing moves after collection.
            if(rewardRoot==null||RewardCollected)return;if(elapsed<.42f)return;
            rewardRoot.gameObject.SetActive(true);
            if(elapsed<.96f)
            {
                // Emerge ramps over 0.42–0.84 s, then holds at 1 until 0.96 s. It raises the relic
                // from -1.25 to .28 with a ±4.5% scale pulse.
                float emerge=Mathf.SmoothStep(0f,1f,Mathf.Clamp01((elapsed-.42f)/.42f));rewardRoot.localPosition=Vector3.up*Mathf.Lerp(-1.25f,.28f,emerge);rewardRoot.localScale=Vector3.one*(emerge*(1f+Mathf.Sin(Time.unscaledTime*5.5f)*.045f));rewardRoot.Rotate(0f,56f*Time.unscaledDeltaTime,0f);return;
            }
            if(!attractionStarted)
            {
                // This runs once. The world-space start is captured here so the flight begins
                // where the emerge ended, and the first trail burst fires this frame.
                attractionStarted=true;rewardAttractionOrigin=rewardRoot.position;nextRewardTrail=elapsed;CombatVfx.Ring(rewardAttractionOrigin,RewardAccent,1.5f,.24f);
            }
            // The target is re-read every frame, so the relic follows a moving player.
            Vector3 target=rewardTarget!=null?rewardTarget.position+Vector3.up*.9f:sequenceRoot.position+Vector3.back*3f+Vector3.up;
            float traveled=Mathf.SmoothStep(0f,1f,RewardCollectionProgress);
            // The sin(traveled*π) term adds an arc peaking 1.15 above the straight line at
            // mid-flight. At progress .5 the relic is halfway, and the next line scales it to
            // Lerp(1,.16,.5)=.58.
            rewardRoot.position=Vector3.Lerp(rewardAttractionOrigin,target,traveled)+Vector3.up*(Mathf.Sin(traveled*Mathf.PI)*1.15f);
            rewardRoot.localScale=Vector3.one*Mathf.Lerp(1f,.16f,traveled);rewardRoot.Rotate(90f*Time.unscaledDeltaTime,240f*Time.unscaledDeltaTime,45f*Time.unscaledDeltaTime);
            if(elapsed>=nextRewardTrail)
            {
                // Trail bursts repeat every 0.14 s, or every 0.20 s with fewer particles on
                // mobile.
                nextRewardTrail=elapsed+(Application.isMobilePlatform?.20f:.14f);CombatVfx.Burst(rewardRoot.position,RewardAccent,Application.isMobilePlatform?2:3,.42f,.22f);
            }
            if(elapsed<1.64f)return;
            // Collection happens once, since RewardCollected makes later calls return at the top.
            RewardCollected=true;rewardRoot.gameObject.SetActive(false);CombatVfx.Ring(target,RewardAccent,2.2f,.28f);CombatVfx.Impact(target,Color.white,.34f,.16f);CombatFeedback.Play(CombatCue.RewardCollect);
        }

        /// <summary>
        /// This colour is used for the start ring, the trail and the collection effects.
        /// </summary>
        private Color RewardAccent=>bossArchetype==EnemyArchetype.RiftWarden?new Color(.34f,.82f,1f):new Color(.42f,1f,.84f);
        private readonly System.Collections.Generic.List<FragmentState> fragments=new System.Collections.Generic.List<FragmentState>();
        /// <summary>
        /// Holds each shard's launch values, recorded once in Play. Update derives every pose from
        /// these values and elapsed instead of accumulating changes.
        /// </summary>
        private readonly struct FragmentState
        {
            public readonly Transform Transform;public readonly Vector3 Direction,BaseScale;public readonly Quaternion BaseRotation;public readonly float Speed;
            public FragmentState(Transform transform,Vector3 direction,Quaternion baseRotation,Vector3 baseScale,float speed){Transform=transform;Direction=direction;BaseRotation=baseRotation;BaseScale=baseScale;Speed=speed;}
        }
    }
}
