/*
 * Builds and drives an enemy's visual body. On Start it hides and shrinks the root, loads a prefab
 * model from Resources by archetype (or builds a primitive prototype when none exists), upgrades
 * placeholder cube meshes, records the model's rest pose, hooks an animation-event relay and
 * applies the starting phase. Gameplay then calls the public methods for movement, attacks,
 * skills, boss and specialist phases and weak points; they set animator parameters and timers and
 * spawn combat effects. Authored animation events call back into OnAuthoredAttackContact and
 * OnAuthoredSkillRelease, which place effects from attack sockets or cached contact poses.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Bririno.Ascent
{
    public sealed partial class EnemyVisual : MonoBehaviour
    {
        /// <summary>
        /// Without an EnemyAgent this returns before any model exists, so model stays null;
        /// SetBossPhase and the aura builder check for that.
        /// </summary>
        void Start()
        {
            agent=GetComponent<EnemyAgent>();
            if(agent==null)return;
            // Only a boss RiftWarden gets the longer 2.1 s arrival, and arrivalRemaining starts at
            // the full duration.
            if(agent.IsBoss&&agent.Archetype==EnemyArchetype.RiftWarden){arrivalDuration=2.1f;arrivalRemaining=arrivalDuration;}
            networkAgent=GetComponent<NetworkEnemyAgent>();
            // The full-size scale is saved in entityScale before the root shrinks to 8% of it, and
            // the root renderer is disabled so only the child model draws.
            entityScale=transform.localScale;transform.localScale*=0.08f;Renderer r=GetComponent<Renderer>();if(r!=null)r.enabled=false;
            model=LoadModel();
            // When no prefab loads, the prototype flag is set and primitives are built under a new
            // child; any archetype not listed falls through to the swarm heart builder.
            if(model==null)
            {prototype=true;model=new(agent.Archetype+" 3D Prototype");model.transform.SetParent(transform,false);if(agent.Archetype==EnemyArchetype.Chaser)BuildChaser();else if(agent.Archetype==EnemyArchetype.RuneCaster)BuildRuneCaster();else if(agent.Archetype==EnemyArchetype.MoonwellCorruptor)BuildMoonwellCorruptor();else if(agent.Archetype==EnemyArchetype.VaultCustodian)BuildVaultCustodian();else if(agent.Archetype==EnemyArchetype.TrialChampion)BuildTrialChampion();else if(agent.Archetype==EnemyArchetype.RiftWarden)BuildRiftWarden();else BuildSwarmHeart();}
            // Runs for both loaded and prototype models, so either path can have its placeholder
            // cubes swapped.
            ApplyReplaceableGeometryDetail();
            // Layer 29 is reapplied by SetBossPhase and the specialist aura so parts added later
            // share the layer.
            SetLayerRecursively(model.transform,29);
            // The identity scale multiplies the existing local scale rather than replacing it,
            // which keeps any scale a model profile already placed.
            model.transform.localScale=Vector3.Scale(model.transform.localScale,IdentityModelScale());
            identityScaleApplied=true;
            // The rest pose is captured after identity scaling, so these cached values already
            // include it.
            modelPosition=model.transform.localPosition;modelScale=model.transform.localScale;modelRotation=model.transform.localRotation;
            // The animator is only set by LoadModel here; an existing relay on its object is
            // reused, otherwise one is added, and Initialize links it back to this visual.
            if(animator!=null){animator.fireEvents=true;animator.updateMode=AnimatorUpdateMode.Normal;animationEventRelay=animator.GetComponent<EnemyAnimationEventRelay>();if(animationEventRelay==null)animationEventRelay=animator.gameObject.AddComponent<EnemyAnimationEventRelay>();animationEventRelay.Initialize(this);}
            // Rig and material caches are filled before the Spawn trigger and phase setup, which
            // read them.
            CacheRig();CacheAttackRig();CacheBossRig();CaptureMaterials();CreateRuneAttackCharge();Trigger("Spawn");
            // Room specialists go through SetSpecialistPhase, which ignores phases below 2, while
            // others use SetBossPhase; both run non-dramatically so no spawn-time effects play.
            if(agent.IsRoomSpecialist)SetSpecialistPhase(agent.BossPhase,false);else SetBossPhase(agent.BossPhase,false);
            SetHeroIntroHidden(heroIntroEnemiesHidden);
        }
        GameObject LoadModel()
        {
            // Unlisted archetypes load the swarm heart path, matching the prototype fallback in
            // Start.
            string path=agent.Archetype switch{EnemyArchetype.Chaser=>"Enemies/RiftlingChaser",EnemyArchetype.RuneCaster=>"Enemies/RiftlingRuneCaster",EnemyArchetype.MoonwellCorruptor=>"Enemies/MoonwellCorruptor",EnemyArchetype.VaultCustodian=>"Enemies/VaultCustodian",EnemyArchetype.TrialChampion=>"Enemies/TrialChampion",EnemyArchetype.RiftWarden=>"Enemies/RiftWarden",_=>"Enemies/SwarmHeart"};
            GameObject prefab=Resources.Load<GameObject>(path);
            // A missing resource returns null, which makes Start build a prototype; a found prefab
            // is instantiated as a child of this transform.
            if(prefab==null)return null;GameObject loaded=Instantiate(prefab,transform);loaded.name=prefab.name+" Model";
            loaded.transform.SetLocalPositionAndRotation(Vector3.zero,Quaternion.identity);
            modelProfile=loaded.GetComponent<EnemyModelProfile>();
            // A model profile both places the model and supplies the animator; without one, or if
            // its animator is null, the first Animator in the children is used.
            if(modelProfile!=null)
            {
                modelProfile.ApplyPlacement();animator=modelProfile.Animator;
            }
            animator??=loaded.GetComponentInChildren<Animator>();
            return loaded;
        }
        void ApplyReplaceableGeometryDetail()
        {
            int original=0;
            // Only meshes named Cube with 24 vertices, including those on inactive children, count
            // as placeholders; each becomes an archetype signature mesh when one exists, otherwise
            // a bevelled box, and the matching counter rises.
            foreach(MeshFilter filter in model.GetComponentsInChildren<MeshFilter>(true))if(filter!=null&&filter.sharedMesh!=null&&filter.sharedMesh.name=="Cube"&&filter.sharedMesh.vertexCount==24){original++;Mesh signature=EnemySignatureMeshes.ReplacementFor(agent.Archetype,filter.name,filter.sharedMesh);if(signature!=null){filter.sharedMesh=signature;SignatureGeometryPartCount++;}else{filter.sharedMesh=EnvironmentGeometryMeshes.BeveledBox;BeveledGeometryPartCount++;}}
            // authoredGeometry is true only when no placeholder cube was found at all.
            authoredGeometry=original==0;
            // Bosses get no contact shadow quad.
            if(!agent.IsBoss)CreateContactShadow();
        }
        void CreateContactShadow()
        {
            // The quad sits 0.018 above the root's origin and is rotated 90° about X so it lies
            // flat on the ground.
            contactShadow=GameObject.CreatePrimitive(PrimitiveType.Quad);contactShadow.name="Enemy Contact Shadow";contactShadow.transform.SetParent(transform,false);
            contactShadow.transform.localPosition=new(0,0.018f,0);
            contactShadow.transform.localRotation=Quaternion.Euler(90,0,0);
            Vector3 size=agent.Archetype switch{EnemyArchetype.Chaser=>new(0.82f,0.66f,1),EnemyArchetype.RuneCaster=>new(0.96f,0.86f,1),EnemyArchetype.MoonwellCorruptor=>new(1.14f,1,1),EnemyArchetype.VaultCustodian=>new(1.12f,0.94f,1),EnemyArchetype.TrialChampion=>new(1.04f,0.86f,1),_=>new(0.96f,0.82f,1)};
            contactShadow.transform.localScale=size;
            // The primitive's collider is destroyed so the shadow takes no part in physics.
            if(contactShadow.GetComponent<Collider>()is Collider c)Destroy(c);
            Renderer renderer=contactShadow.GetComponent<Renderer>();
            RuntimeMaterials.ApplyContactShadow(renderer);
            if(renderer!=null){renderer.shadowCastingMode=ShadowCastingMode.Off;renderer.receiveShadows=false;}
        }
        public void SetMoving(bool moving)
        {
            if(deathStarted)return;
            // movementAmount eases toward 1 or 0 at 7 units per second; at 60 fps each frame moves
            // about 0.117, so a full start or stop takes roughly 9 frames, while IsMoving switches
            // at once.
            movementAmount=Mathf.MoveTowards(movementAmount,moving?1:0,Time.deltaTime*7);
            SetFloat("Speed",movementAmount);SetBool("IsMoving",moving);
        }
        /// <summary>
        /// The highlight can only stay on while an agent exists and is not dying.
        /// </summary>
        public void SetVisibilityHighlight(bool value)=>visibilityHighlighted=value&&agent!=null&&!agent.IsDying;
        public void PlayAttack(float impactDelay=0,float recovery=0,float elapsed=0)
        {
            if(deathStarted)return;
            // Clears all contact state left from the previous attack so a new swing never reuses
            // an earlier baked pose, queued relocation or trail.
            ClearBakedContactPose();contactEventPresented=false;DevelopmentLastBakedContactUsed=false;developmentPoseDisplay?.Hide();DevelopmentCancelBoundedContactCulling();developmentFollowingTrails.Clear();DevelopmentContactEventFrame=-1;DevelopmentLateContactFrame=-1;DevelopmentContactRelocations=0;DevelopmentContactPoseCached=false;DevelopmentLastContactPoseCacheUsed=false;attackStartFrame=Time.frameCount;attackPresentationCancelled=false;
            // Zero or negative arguments fall back to defaults: windup 0.46 s for bosses, 0.3 s
            // otherwise, and recovery 0.16 s.
            attackWindupDuration=impactDelay>0?impactDelay:agent!=null&&agent.IsBoss?0.46f:0.3f;
            attackRecoveryDuration=recovery>0?recovery:0.16f;
            // Remaining time is windup plus recovery minus elapsed, but never below recovery; with
            // 0.3, 0.16 and elapsed 0.1 it is 0.36, and with elapsed 1 it is 0.16. Negative
            // elapsed counts as 0.
            attackRemaining=Mathf.Max(attackRecoveryDuration,attackWindupDuration+attackRecoveryDuration-Mathf.Max(0,elapsed));
            // A late join already past the windup marks the rune charge resolved.
            clawTrailSampling=false;clawTrailTimer=0;runeChargeResolved=elapsed>=attackWindupDuration;
            ConfigureActionTiming(0.3f,attackWindupDuration,attackRecoveryDuration);
            PlaySynchronizedAction("Attack",.72f,elapsed,attackWindupDuration);
            AnimateRuneCharge();
        }
        public Vector3 GetAttackReleasePosition(Vector3 direction)
        {
            // The direction is flattened; one that is nearly vertical or zero falls back to the
            // enemy's forward.
            direction.y=0;if(direction.sqrMagnitude<.01f)direction=transform.forward;else direction.Normalize();
            Transform source=primaryAttackOrigin;
            // For a Chaser, the secondary socket replaces the primary when it lies further along
            // the attack direction.
            if(agent!=null&&agent.Archetype==EnemyArchetype.Chaser&&secondaryAttackOrigin!=null&&source!=null&&Vector3.Dot(secondaryAttackOrigin.position-source.position,direction)>0)source=secondaryAttackOrigin;
            // The fallback sits 0.9 m up (1.12 m for RuneCaster) and 0.42 m ahead of the root.
            Vector3 fallback=transform.position+Vector3.up*(agent!=null&&agent.Archetype==EnemyArchetype.RuneCaster?1.12f:0.9f)+direction*.42f;
            if(source==null)return fallback;
            Vector3 release=source.position+direction*(agent!=null&&agent.Archetype==EnemyArchetype.RuneCaster?.18f:.12f);
            // The socket point is used only within 2.5 × max(0.5, lossy Y scale) of
            // CenterVfxPosition; at scale 1 that is 2.5 m, and at scale 0.3 the 0.5 floor gives
            // 1.25 m.
            return Vector3.Distance(release,CenterVfxPosition)<=2.5f*Mathf.Max(.5f,transform.lossyScale.y)?release:fallback;
        }
        public void PlaySkill(float impactDelay=0,float recovery=0,float elapsed=0)
        {
            if(deathStarted)return;
            // Skill windup and recovery default to 0.72 s and 0.22 s when the arguments are not
            // positive.
            skillStartFrame=Time.frameCount;skillPresentationCancelled=false;skillWindupDuration=impactDelay>0?impactDelay:.72f;skillRecoveryDuration=recovery>0?recovery:.22f;
            skillRemaining=Mathf.Max(skillRecoveryDuration,skillWindupDuration+skillRecoveryDuration-Mathf.Max(0,elapsed));
            ConfigureActionTiming(.72f,skillWindupDuration,skillRecoveryDuration);
            PlaySynchronizedAction("Skill",.64f,elapsed,skillWindupDuration);
        }
        public void SetBossPhase(int phase,bool dramatic=true)
        {
            // The phase is clamped to 1–3 and stored even for non-bosses before the early return.
            phase=Mathf.Clamp(phase,1,3);bool changed=phase!=bossPhase;bossPhase=phase;
            if(model==null||agent==null||!agent.IsBoss)return;
            // Phase2 or Phase3 fires only on an actual change to that phase; the integer parameter
            // is set on every call.
            SetInteger("BossPhase",phase);if(changed&&phase>=2)Trigger(phase==2?"Phase2":"Phase3");
            // Visuals, glow, aura and the temple controller are refreshed even when the phase is
            // unchanged; the controller receives !dramatic as its second argument.
            EnsureBossPhaseVisuals();SetLayerRecursively(model.transform,29);ApplyBossCoreGlow();ApplyBossAuraColor();FindFirstObjectByType<RiftTempleStateController>()?.SetBossPhase(phase,!dramatic,agent.Archetype);
            // Effects, camera focus and shake play only for a real, dramatic phase change.
            if(!changed||!dramatic)return;
            phaseTransitionRemaining=.7f;Color c=agent.BossPhaseColor;
            // The newly entered phase visual restarts at 0.05 scale.
            if(phase==2&&phaseTwoVisual!=null)phaseTwoVisual.localScale=Vector3.one*.05f;
            if(phase==3&&phaseThreeVisual!=null)phaseThreeVisual.localScale=Vector3.one*.05f;
            CombatCameraFeedback.PlayBossPhaseFocus(phase);
            CombatFeedback.PlayAt(CombatCue.BossPhase,transform.position,true);CombatVfx.Ring(transform.position,c,phase==3?6.2f:5.3f,.46f,0,false);CombatVfx.Burst(transform.position+Vector3.up*1.2f,agent.BossPhaseSecondaryColor,phase==3?12:8,phase==3?3.8f:2.8f,.22f);
            CombatCameraFeedback.Impulse(phase==3?.26f:.2f,.32f,phase==3?2.8f:2.1f,.055f);
        }
        public void SetSpecialistPhase(int phase,bool dramatic=true)
        {
            // Phases below 2 and dying or non-specialist agents are ignored.
            if(phase<2||agent==null||!agent.IsRoomSpecialist||agent.IsDying)return;
            // The stored phase only rises, and the aura is ensured even when the call turns out to
            // be a duplicate.
            bool changed=bossPhase<phase;bossPhase=Mathf.Max(bossPhase,phase);EnsureSpecialistPhaseAura();
            if(!changed){SpecialistPhaseDuplicatePresentationsSkipped++;return;}
            SetInteger("BossPhase",phase);Trigger("Phase2");
            Color accent=agent.Archetype==EnemyArchetype.MoonwellCorruptor?new Color(.3f,1,.68f):agent.Archetype==EnemyArchetype.VaultCustodian?new Color(1,.78f,.24f):new Color(1,.34f,.14f);
            // Each archetype sets its own bit: MoonwellCorruptor 1, VaultCustodian 2, any other 4.
            int presentationMask=agent.Archetype==EnemyArchetype.MoonwellCorruptor?1:agent.Archetype==EnemyArchetype.VaultCustodian?2:4;SpecialistPhasePresentationMask|=presentationMask;
            SpecialistPhasePresentations++;
            // Counters and animator changes apply even when the effects are skipped.
            if(!dramatic)return;
            CombatFeedback.PlayAt(CombatCue.BossPhase,transform.position,true);
            CombatVfx.Ring(transform.position,accent,agent.Archetype==EnemyArchetype.VaultCustodian?4.4f:3.7f,.42f,0,false);
            CombatVfx.Burst(CenterVfxPosition,Color.Lerp(accent,Color.white,.24f),Application.isMobilePlatform?7:11,3.1f,.32f);
            if(agent.Archetype==EnemyArchetype.TrialChampion)
            {
                CombatVfx.Slash(CenterVfxPosition,accent,1,2.1f,.28f,0,false);
                CombatVfx.Slash(CenterVfxPosition,Color.Lerp(accent,Color.white,.35f),2,2.1f,.28f,0,false);
            }
            CombatCameraFeedback.Impulse(.13f,.30f,1.25f,.025f);
        }
        void EnsureSpecialistPhaseAura()
        {
            // The aura is built at most once per visual and needs a model and a specialist agent.
            if(specialistPhaseAuraRoot!=null||model==null||agent==null||!agent.IsRoomSpecialist)return;
            Color accent=agent.Archetype==EnemyArchetype.MoonwellCorruptor?new Color(.24f,1,.64f):agent.Archetype==EnemyArchetype.VaultCustodian?new Color(1,.72f,.2f):new Color(1,.28f,.1f);
            specialistPhaseAuraRoot=NewOrbit("Specialist Phase II Aura",new Vector3(0,agent.Archetype==EnemyArchetype.VaultCustodian?.72f:1.02f,0));
            // Mobile always uses 4 shards; otherwise MoonwellCorruptor gets 6 and the rest 4.
            int count=Application.isMobilePlatform?4:agent.Archetype==EnemyArchetype.MoonwellCorruptor?6:4;
            for(int index=0;index<count;index++)
            {
                // Shards are spaced evenly around a ring, 60° apart for 6 and 90° for 4, and
                // odd-indexed shards sit 0.18 higher.
                float angle=index*Mathf.PI*2/count;float radius=agent.Archetype==EnemyArchetype.VaultCustodian?1.08f:.92f;
                Vector3 scale=agent.Archetype==EnemyArchetype.TrialChampion?new Vector3(.08f,.62f,.1f):agent.Archetype==EnemyArchetype.VaultCustodian?new Vector3(.18f,.34f,.12f):Vector3.one*.13f;
                Transform shard=AddPart(agent.Archetype==EnemyArchetype.MoonwellCorruptor?PrimitiveType.Sphere:PrimitiveType.Cube,"Phase II Aura Shard",new Vector3(Mathf.Cos(angle)*radius,(index%2)*.18f,Mathf.Sin(angle)*radius),scale,accent,new Vector3(22,-angle*Mathf.Rad2Deg,agent.Archetype==EnemyArchetype.TrialChampion?42:16),specialistPhaseAuraRoot);
                RuntimeMaterials.ApplyCharacterGlow(shard.GetComponent<Renderer>(),accent,2.05f);
            }
            SpecialistPhaseAuraPartCount=count;
            SetLayerRecursively(specialistPhaseAuraRoot,29);
        }
        public void SetBossWeakPoint(bool active,float duration=0)
        {
            // Opening lasts at least 0.05 s; closing zeroes the timer.
            if(agent==null||!agent.IsBoss)return;weakPointRemaining=active?Mathf.Max(.05f,duration):0;SetBool("WeakPointActive",active);
            // Shell hit and crack stage reset on both open and close, hiding every crack.
            bossShellHitRemaining=0;bossCoreCrackStage=0;
            for(int index=0;index<bossCoreCracks.Count;index++)if(bossCoreCracks[index]!=null)bossCoreCracks[index].gameObject.SetActive(false);
            if(bossWeakPointRing!=null)bossWeakPointRing.gameObject.SetActive(active);
            if(bossWeakPointProngs!=null)bossWeakPointProngs.gameObject.SetActive(active);
            if(active)
            {
                bool warden=agent.Archetype==EnemyArchetype.RiftWarden;Color open=warden?new Color(.22f,.94f,1):new Color(1,.82f,.28f);
                Trigger("WeakPointOpen");
                CombatFeedback.PlayBossWeakPointOpen(agent.Archetype,CoreVfxPosition);
                if(warden)CombatVfx.WardenCoreAccent(CoreVfxPosition,new(.88f,.48f,1),0);else{CombatVfx.Ring(CoreVfxPosition,open,2.1f,.32f,0,false);CombatVfx.Burst(CoreVfxPosition,Color.white,7,1.7f,.22f);}
            }
            ApplyBossCoreGlow();
        }
        public void PlayBossWeakPointHit(Vector3 point)
        {
            // Hits count only while the weak point is open.
            if(agent==null||!agent.IsBoss||weakPointRemaining<=0)return;
            // The crack stage is capped at the crack count; with 3 cracks a fourth hit stays at 3.
            bossCoreCrackStage=Mathf.Min(bossCoreCracks.Count,bossCoreCrackStage+1);
            bossShellHitRemaining=BossShellHitDuration;
            // The shell direction comes from the stored localHitDirection, not from point, and
            // falls back to straight up in 2D when it has almost no horizontal part.
            Vector2 planarHit=new(localHitDirection.x,localHitDirection.z);
            bossShellHitDirection=planarHit.sqrMagnitude>.01f?planarHit.normalized:Vector2.up;
            // The first crackStage cracks are shown and the rest hidden.
            for(int index=0;index<bossCoreCracks.Count;index++)if(bossCoreCracks[index]!=null)bossCoreCracks[index].gameObject.SetActive(index<bossCoreCrackStage);
            bool warden=agent.Archetype==EnemyArchetype.RiftWarden;
            Color effect=warden?new Color(.3f,1,.94f):new Color(1,.9f,.42f);
            Trigger("WeakPointHit");
            CombatFeedback.PlayBossWeakPointHit(agent.Archetype,point);
            CombatVfx.Impact(point,effect,warden?.52f:.92f,.16f);
            if(warden)CombatVfx.WardenCoreAccent(CoreVfxPosition,new(.94f,.42f,1),0);else CombatVfx.Burst(point,Color.white,6,1.9f,.22f);
            CombatCameraFeedback.Impulse(warden?.18f:.14f,.16f,warden?2.1f:1.7f,.035f);
        }
        public void OnAuthoredAttackContact()
        {
            if(presentationPaused||agent==null||agent.IsDying||attackPresentationCancelled)return;
            agent.DevelopmentNotifyAnimationImpact();networkAgent?.DevelopmentNotifyRemoteAnimationImpact();AuthoredAttackContactEvents++;
            // The contact direction is the flattened forward, or world forward when facing almost
            // vertically.
            Vector3 attackDirection=transform.forward;attackDirection.y=0;
            attackDirection=attackDirection.sqrMagnitude>.01f?attackDirection.normalized:Vector3.forward;
            LastAttackReleaseDirection=attackDirection;
            // Bosses place contact 0.75 m ahead of their centre; others use the socket-based
            // release position.
            Vector3 contactPosition=agent.IsBoss?CenterVfxPosition+attackDirection*.75f:GetAttackReleasePosition(attackDirection);
            // A Chaser with a baked pose uses its cached position and direction instead.
            bool usedBake=bakedContactCached&&agent.Archetype==EnemyArchetype.Chaser;
            if(usedBake){contactPosition=bakedContactPosition;attackDirection=bakedContactDirection;LastAttackReleaseDirection=attackDirection;}
            contactEventPresented=true;DevelopmentLastBakedContactUsed=usedBake;
            // A cached development contact pose, when enabled, overrides the position chosen so
            // far.
            DevelopmentLastContactPoseCacheUsed=DevelopmentUseContactPosePresentation&&DevelopmentContactPoseCached;
            if(DevelopmentLastContactPoseCacheUsed)contactPosition=developmentCachedContact;
            DevelopmentLastAuthoredContactPosition=contactPosition;DevelopmentEventSelectedContactPosition=contactPosition;
            DevelopmentContactEventFrame=Time.frameCount;
            DevelopmentContactEventPrimarySocket=primaryAttackOrigin!=null?primaryAttackOrigin.position:Vector3.zero;
            DevelopmentContactEventSecondarySocket=secondaryAttackOrigin!=null?secondaryAttackOrigin.position:Vector3.zero;
            // The early-relocation path reads the secondary point before clearing the baked pose,
            // hands everything to the queue and spawns no effects here.
            if(DevelopmentUseEarlyContactRelocation&&agent.Archetype==EnemyArchetype.Chaser&&primaryAttackOrigin!=null&&secondaryAttackOrigin!=null)
            {
                Vector3 cachedSecondary=usedBake?bakedContactSecondary:secondaryAttackOrigin.position;
                ClearBakedContactPose();
                DevelopmentQueueEarlyContactRelocation(contactPosition,cachedSecondary,attackDirection);
                return;
            }
            // The late-socket path only records direction and frame; the effect is presented
            // later.
            if(DevelopmentUseLateSocketPresentation&&agent.Archetype==EnemyArchetype.Chaser&&primaryAttackOrigin!=null&&secondaryAttackOrigin!=null)
            {
                ClearBakedContactPose();
                developmentLateContactDirection=attackDirection;
                developmentLateContactQueuedFrame=Time.frameCount;
                developmentLateContactPending=true;
                return;
            }
            // Every non-deferred contact spawns an impact tinted by the surface type, larger for
            // bosses.
            CombatVfx.Impact(contactPosition,EnemySurfaceFeedback.Primary(SurfaceType),agent.IsBoss?.48f:.26f,.16f);
            if(agent.Archetype==EnemyArchetype.Chaser)
            {
                Color violet=new(1,.20f,.62f);
                // The primary trail runs from 0.48 m behind to 0.34 m ahead of the contact point.
                CombatVfx.WeaponTrail(contactPosition-attackDirection*.48f,contactPosition+attackDirection*.34f,violet,Application.isMobilePlatform?.065f:.085f,.14f);
                if(secondaryAttackOrigin!=null)
                {
                    // The secondary point follows the same priority as the primary: development
                    // cache, then baked pose, then the live socket.
                    Vector3 secondary=usedBake?bakedContactSecondary:secondaryAttackOrigin.position;
                    if(DevelopmentLastContactPoseCacheUsed)secondary=developmentCachedSecondary;
                    DevelopmentPresentedSecondaryContact=secondary;
                    CombatVfx.WeaponTrail(secondary-attackDirection*.42f,secondary+attackDirection*.28f,Color.Lerp(violet,Color.white,.28f),Application.isMobilePlatform?.055f:.075f,.13f);
                }
                ClawTrailPresentations++;
            }
            else if(agent.Archetype==EnemyArchetype.RuneCaster)
            {
                // The rune charge stops at release before the trail and burst appear.
                StopRuneCharge();
                Color runeGold=new(.36f,.92f,1);
                CombatVfx.WeaponTrail(contactPosition-attackDirection*.16f,contactPosition+attackDirection*.76f,runeGold,Application.isMobilePlatform?.075f:.10f,.16f);
                CombatVfx.Burst(contactPosition+attackDirection*.18f,Color.Lerp(runeGold,Color.white,.18f),Application.isMobilePlatform?3:5,.36f,.16f,0,false,.4f,2.2f,.65f);
                RuneReleasePresentations++;
            }
            // The baked pose is cleared so the next attack has to bake its own.
            ClearBakedContactPose();
        }
        public void OnAuthoredSkillRelease()
        {
            if(presentationPaused||agent==null||agent.IsDying||skillPresentationCancelled)return;
            agent.DevelopmentNotifyAnimationImpact();networkAgent?.DevelopmentNotifyRemoteAnimationImpact();
            AuthoredSkillReleaseEvents++;
            // The skill release ring is 1.5 wide for bosses and 0.72 for others.
            CombatVfx.Ring(transform.position,EnemySurfaceFeedback.Primary(SurfaceType),agent.IsBoss?1.5f:.72f,.13f);
        }
    }
}
