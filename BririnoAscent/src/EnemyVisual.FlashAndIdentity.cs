/*
 * Computes each enemy renderer's colour, emission, rim and visibility into its material property
 * block, and builds the primitive body models for four enemy archetypes. ApplyFlash eases shared
 * fields such as foregroundVisibility and per-renderer fade values by Time.deltaTime, so it is
 * meant to run once per frame. For each renderer it starts again from the stored base colour,
 * emission and rim. It then layers identity, boss phase, weak-point shell, rune-surface, recovery
 * and hit-flash effects in a fixed order before writing the block back. IdentityColor and
 * IdentityModelScale give colour and proportions from the archetype and elite modifier, and the
 * Build methods lay out parts through AddPart and AddLimb.
 */
using UnityEngine;
using UnityEngine.Rendering;
namespace Bririno.Ascent{

public sealed partial class EnemyVisual:MonoBehaviour {
/// <summary>
/// Foreground attenuation fades faster (4.8 per second) toward .42 than it recovers (3.6 per
/// second) toward 1.
/// </summary>
void ApplyFlash(){foregroundVisibility=Mathf.MoveTowards(foregroundVisibility,foregroundAttenuated?.42f:1,Time.deltaTime*(foregroundAttenuated?4.8f:3.6f));
// The flash runs from 1 down to 0 as hitFlashRemaining runs out. The .01 floor keeps a zero
// duration from dividing by zero.
float flash=hitFlashRemaining>0?Mathf.Clamp01(hitFlashRemaining/Mathf.Max(.01f,hitFlashDuration)):0;targetPriorityHighlighted=agent!=null&&!agent.IsDying&&agent.Game!=null&&agent.Game.Player!=null&&agent.Game.Player.PresentationTarget==agent;
// Non-boss tint and emission strengths go by rank: room specialists first, then elites, then
// RuneCasters, then the rest. Bosses get 0 here because the boss tell below stands in for them.
Color tell=agent!=null?agent.BossPhaseColor:BossPhasePresentation.Primary(bossPhase),identity=IdentityColor();float elite=agent==null||agent.IsBoss?0:agent.IsRoomSpecialist?BossShellHitDuration:agent.IsElite?.25f:agent.Archetype==EnemyArchetype.RuneCaster?.2f:.16f,eliteEmission=agent==null||agent.IsBoss?0:agent.IsRoomSpecialist?.08f:agent.IsElite?.1f:.035f;
// Boss tell strength rises with phase: .025, then .065 at phase 2, then .12 at phase 3. The pulse
// swings between .82 and 1.18, and it beats faster at higher phases.
Color visibility=agent!=null&&agent.IsBoss?new Color(1,.38f,.12f):new Color(1,.16f,.48f),target=new Color(1,.58f,.08f);float bossTell=agent!=null&&agent.IsBoss?bossPhase==3?.12f:bossPhase==2?.065f:.025f:0,pulse=1+Mathf.Sin(Time.time*(2.2f+bossPhase*.75f))*.18f;
// The envelope goes 0 to 1 and back to 0 over the rune-surface duration. For example, duration 2
// and remaining 1 give progress .5 and envelope 1. With nothing remaining the envelope is 0.
float runeSurfaceProgress=bossRuneSurfaceDuration>0?1-Mathf.Clamp01(bossRuneSurfaceRemaining/bossRuneSurfaceDuration):1,runeSurfaceEnvelope=bossRuneSurfaceRemaining>0?Mathf.Sin(Mathf.Clamp01(runeSurfaceProgress)*Mathf.PI):0;Color runeSurfaceColor=bossRuneSurfaceReaction==BossRuneBossReaction.CoreFlare?new Color(1,.08f,.36f):bossRuneSurfaceReaction==BossRuneBossReaction.EnergyBackflow?new Color(.58f,.16f,1):new Color(.16f,1,.9f);
// Recovery strength breathes at 5 rad/s between 60% and 84% of bossRecoveryPacingBlend. A
// ShieldCrack reaction lights shell renderers and every other reaction lights core renderers.
// depth projects the renderer's centre along the rune direction so the wave reaches parts in
// order.
float recover=bossRecoveryPacingBlend*(.72f+Mathf.Sin(Time.time*5)*.12f);foreach(var state in renderers){if(state.Renderer==null)continue;bool reactsToRune=bossRuneSurfaceReaction==BossRuneBossReaction.ShieldCrack?state.IsBossShell:state.IsBossCore;float runeSurfaceStrength=0;if(reactsToRune&&runeSurfaceEnvelope>0){float depth=Vector3.Dot(state.Renderer.bounds.center-CoreVfxPosition,bossRuneSurfaceDirection);
// The sine term sends a ripple along the direction, so each part's strength swings between .64 and
// 1 times the envelope. Reading the current block first keeps any properties this loop does not
// set.
runeSurfaceStrength=runeSurfaceEnvelope*(.82f+.18f*Mathf.Sin(runeSurfaceProgress*Mathf.PI*6-depth*5.4f));}state.Renderer.GetPropertyBlock(state.Block);
// Non-boss surfaces that use no palette are pulled toward dark slate. Elites and specialists are
// pulled less (24%) than ordinary enemies (38%).
if(state.ColorProperty!=0){Color c=state.BaseColor;if(agent!=null&&!agent.IsBoss&&!state.UsesPaletteSurface)c=Color.Lerp(c,new Color(.18f,.2f,.29f,c.a),agent.IsElite||agent.IsRoomSpecialist?.24f:.38f);
float tint=state.UsesPaletteSurface?(agent.IsElite?.2f:.1f):elite;
// The order matters because each Lerp blends the result so far. The identity tint comes first,
// then boss tell (cores skip it), then the gold shell cue (up to 52%), then rune colour (up to
// 68%), then recovery darkening (up to 58%).
c=Color.Lerp(c,identity,tint);c=Color.Lerp(c,tell,state.IsBossCore?0:bossTell);if(state.IsBossShell)c=Color.Lerp(c,new Color(1,.72f,.18f),bossWeakPointShellBlend*.52f);if(runeSurfaceStrength>0)c=Color.Lerp(c,runeSurfaceColor,Mathf.Clamp01(runeSurfaceStrength*.68f));if(recover>0&&(state.IsBossCore||state.IsBossShell))c=Color.Lerp(c,new Color(.08f,.18f,.3f,c.a),recover*.58f);
// On RiftWardens, every renderer except a core that isn't also a shell gets only 38% of the white
// hit flash. Alpha is reset to the base alpha so the blends above never change transparency.
float bodyScale=agent!=null&&agent.Archetype==EnemyArchetype.RiftWarden&&(!state.IsBossCore||state.IsBossShell)?.38f:1f;c=Color.Lerp(c,Color.white,flash*bodyScale);c.a=state.BaseColor.a;state.Block.SetColor(state.ColorProperty,c);}
// Emission and rim start from the base values every frame, so the additions below do not build up
// across frames.
Color emission=state.BaseEmission;float rim=state.BaseRimStrength;if(state.IsBossShell){emission+=new Color(1,.62f,.12f)*(.08f+bossWeakPointShellBlend*.52f);rim=Mathf.Max(rim,.2f+bossWeakPointShellBlend*.52f);}
// Boss parts other than the core glow with the phase colour. The rim floor grows with phase and
// flash; for example, phase 2 with no flash gives .12+.11=.23.
if(agent!=null&&agent.IsBoss&&!state.IsBossCore){emission+=tell*(bossTell*1.8f*pulse);rim=Mathf.Max(rim,.12f+bossPhase*.055f+flash*.18f);}
else if(eliteEmission>0){emission+=identity*eliteEmission;rim=Mathf.Max(rim,agent.IsElite?.34f:agent.IsRoomSpecialist?BossShellHitDuration:.18f);}
// Max is used rather than assignment, so a larger rim from earlier steps survives.
if(visibilityHighlighted){emission+=visibility*.12f;rim=Mathf.Max(rim,.62f);}
// The target-priority highlight comes after the visibility highlight, and its .85 rim floor is
// higher.
if(targetPriorityHighlighted){emission+=target*.16f;rim=Mathf.Max(rim,.85f);}
// The maxima record the largest boost seen so far and are only ever raised here.
if(runeSurfaceStrength>0){float emissionAge=runeSurfaceStrength*(bossRuneSurfaceReaction==BossRuneBossReaction.CoreFlare?2.2f:bossRuneSurfaceReaction==BossRuneBossReaction.EnergyBackflow?1.8f:2.45f),rimAim=runeSurfaceStrength*(bossRuneSurfaceReaction==BossRuneBossReaction.ShieldCrack?1.35f:1.05f);emission+=runeSurfaceColor*emissionAge;rim=Mathf.Max(rim,state.BaseRimStrength+rimAim);MaximumBossRuneSurfaceEmissionBoost=Mathf.Max(MaximumBossRuneSurfaceEmissionBoost,emissionAge);MaximumBossRuneSurfaceRimBoost=Mathf.Max(MaximumBossRuneSurfaceRimBoost,rimAim);}
// At full recovery, emission drops to 24% and the rim slides most of the way toward .08.
if(recover>0&&(state.IsBossCore||state.IsBossShell)){emission*=Mathf.Lerp(1,.24f,recover);rim=Mathf.Lerp(rim,.08f,recover*.72f);}
if(state.HasEmission)state.Block.SetColor(EmissionColorId,emission);
// Toon rim renderers get half the computed rim.
if(state.HasRim)state.Block.SetFloat(RimStrengthId,state.ToonRim?rim*.5f:rim);
if(agent!=null&&agent.Archetype==EnemyArchetype.RiftWarden&&(!state.IsBossCore||state.IsBossShell))state.Block.SetFloat(SurfaceHighlightCompressionId,bossWeakPointShellBlend);
// A renderer with the occlusion-fade property fades through the shader, so anything the fallback
// below hid is switched back on first.
if(state.HasOcclusionFade){if(state.DisabledByForeground){state.Renderer.enabled=state.OriginallyEnabled;state.DisabledByForeground=false;}
// For a VaultCustodian skinned mesh, near-camera fading is on only while the lens position sits
// inside the renderer's bounds. The fade start eases toward 1.1 or 0 at 8 per second, and 0 is
// written while the development toggle is off.
bool gpuNearFade=agent!=null&&agent.Archetype==EnemyArchetype.VaultCustodian&&state.Renderer is SkinnedMeshRenderer&&state.Renderer.bounds.Contains(nearLensCameraPosition);if(state.HasNearCameraFade){state.NearCameraFadeStart=Mathf.MoveTowards(state.NearCameraFadeStart,gpuNearFade?1.1f:0,Time.deltaTime*8);state.Block.SetFloat(NearCameraFadeStartId,developmentNearCameraFadeEnabled?state.NearCameraFadeStart:0);}
float specialistCueVisibility=nearLensSpecialistFade?Mathf.Clamp01(Vector3.Distance(state.Renderer.bounds.ClosestPoint(nearLensCameraPosition),nearLensCameraPosition)/.25f):1,peripheralVisibility=state.NearLensPeripheral?Mathf.InverseLerp(.42f,1,foregroundVisibility):1;
// The VaultCustodian's peripheral warning fade eases between 0 and 1 at 6 per second while its
// warning body hides the focus.
if(state.NearLensPeripheral&&agent!=null&&agent.Archetype==EnemyArchetype.VaultCustodian)state.WarningPeripheralVisibility=Mathf.MoveTowards(state.WarningPeripheralVisibility,vaultWarningBodyOccludesFocus?0:1,Time.deltaTime*6);
float warningPeripheralVisibility=state.WarningPeripheralVisibility;
// Only the renderer named "Demon" fades toward .06 rather than to zero.
if(state.HasNearCameraFade&&state.Renderer.name=="Demon"&&agent!=null&&agent.Archetype==EnemyArchetype.VaultCustodian)state.WarningBodyVisibility=Mathf.MoveTowards(state.WarningBodyVisibility,vaultWarningBodyOccludesFocus?.06f:1,Time.deltaTime*6);
float warningBodyVisibility=state.WarningBodyVisibility;
// The development toggles only override the factors used this frame, so the stored
// WarningBodyVisibility and WarningPeripheralVisibility keep easing underneath.
if(!developmentNearLensCoverageEnabled)specialistCueVisibility=1;if(!developmentNearLensPeripheralFadeEnabled)peripheralVisibility=1;if(!developmentVaultWarningBodyFadeEnabled)warningBodyVisibility=1;if(!developmentVaultWarningPeripheralFadeEnabled)warningPeripheralVisibility=1;
// The final opacity is the product of all factors, so any one of them at 0 hides the part.
float visibilityValue=foregroundVisibility*deathVisibility*specialistCueVisibility*peripheralVisibility*warningBodyVisibility*warningPeripheralVisibility;if(agent!=null&&agent.Archetype==EnemyArchetype.RiftWarden&&IsWardenForegroundBody(state))visibilityValue*=developmentWardenBodyVisibility;state.Block.SetFloat(OcclusionFadeId,visibilityValue);
// Shadows are cut whenever one of the listed fades is below .99. The specialist, peripheral and
// death factors are not in this check.
bool compatibilityShadowFade=foregroundVisibility<.99f||warningBodyVisibility<.99f||warningPeripheralVisibility<.99f||(agent!=null&&agent.Archetype==EnemyArchetype.RiftWarden&&IsWardenForegroundBody(state)&&developmentWardenBodyVisibility<.99f);
// Writing shadowCastingMode only on change avoids touching the renderer every frame.
ShadowCastingMode shadowCastingMode=compatibilityShadowFade?ShadowCastingMode.Off:state.OriginalShadowCastingMode;if(state.Renderer.shadowCastingMode!=shadowCastingMode)state.Renderer.shadowCastingMode=shadowCastingMode;}
// Renderers without occlusion-fade support are switched off outright once foregroundVisibility
// drops below .55, and attenuation always drives it toward .42. Only renderers that began enabled
// and are currently on are hidden. DisabledByForeground makes sure only those are switched back
// on, and the counter records both kinds of toggle.
state.Renderer.SetPropertyBlock(state.Block);if(!state.HasOcclusionFade){bool shouldMap=foregroundVisibility<.55f;if(shouldMap&&state.OriginallyEnabled&&state.Renderer.enabled){state.Renderer.enabled=false;state.DisabledByForeground=true;DevelopmentForegroundFallbackToggles++;}else if(!shouldMap&&state.DisabledByForeground){state.Renderer.enabled=state.OriginallyEnabled;state.DisabledByForeground=false;DevelopmentForegroundFallbackToggles++;}}}}
/// <summary>
/// An elite modifier decides the colour before the archetype does. Without an agent the colour is a
/// fixed violet, and archetypes not listed use a default red.
/// </summary>
Color IdentityColor(){if(agent==null)return new Color(.68f,.3f,1);if(agent.Elite==EliteModifier.Charger)return new Color(1,.34f,.06f);if(agent.Elite==EliteModifier.Bulwark)return new Color(.08f,.7f,1);if(agent.Elite==EliteModifier.Volatile)return new Color(1,.08f,.25f);return agent.Archetype switch{EnemyArchetype.Chaser=>new Color(.88f,.12f,.3f),EnemyArchetype.RuneCaster=>new Color(.18f,.58f,1),EnemyArchetype.MoonwellCorruptor=>new Color(.08f,.78f,.44f),EnemyArchetype.VaultCustodian=>new Color(.82f,.61f,.26f),EnemyArchetype.TrialChampion=>new Color(1,BossShellHitDuration,.08f),EnemyArchetype.RiftWarden=>new Color(.12f,.72f,1),_=>new Color(.86f,.08f,.3f)};}
/// <summary>
/// The archetype proportions are scaled per axis by the elite modifier. For example, a Chaser
/// Charger gives (.94*.94, 1.06*1.12, .94*.94) ≈ (.88, 1.19, .88). Volatile grows every axis by
/// 10%.
/// </summary>
Vector3 IdentityModelScale(){if(agent==null)return Vector3.one;Vector3 scale=agent.Archetype switch{EnemyArchetype.Chaser=>new Vector3(.94f,1.06f,.94f),EnemyArchetype.RuneCaster=>new Vector3(.82f,1.04f,.82f),EnemyArchetype.MoonwellCorruptor=>new Vector3(1.08f,1.12f,1.08f),EnemyArchetype.VaultCustodian=>new Vector3(1.16f,1.04f,1.16f),EnemyArchetype.TrialChampion=>new Vector3(1.08f,1.14f,1.08f),EnemyArchetype.SwarmHeart=>Vector3.one*1.08f,
EnemyArchetype.RiftWarden=>new Vector3(1.04f,1.12f,1.04f),_=>Vector3.one};if(agent.Elite==EliteModifier.Charger)scale=Vector3.Scale(scale,new Vector3(.94f,1.12f,.94f));else if(agent.Elite==EliteModifier.Bulwark)scale=Vector3.Scale(scale,new Vector3(1.14f,1.04f,1.14f));else if(agent.Elite==EliteModifier.Volatile)scale*=1.1f;return scale;}
/// <summary>
/// The claws take the arm transforms returned by AddLimb as their last argument. That is why their
/// positions are small offsets such as -.43 in y instead of body heights.
/// </summary>
void BuildChaser(){Color body=new(.47f,.16f,.72f);AddPart(PrimitiveType.Capsule,"Torso",new Vector3(0,.82f,0),new Vector3(.64f,.7f,.5f),body);AddPart(PrimitiveType.Sphere,"Head",new Vector3(0,1.58f,.02f),new Vector3(.54f,.46f,.5f),new Color(.16f,.06f,.25f));AddPart(PrimitiveType.Cube,"Mask",new Vector3(0,1.57f,.29f),new Vector3(.44f,.28f,.09f),new Color(.93f,.67f,1));AddPart(PrimitiveType.Cube,"Mask Eye",new Vector3(0,1.59f,.35f),new Vector3(.25f,.055f,.025f),new Color(1,.16f,.72f));AddPart(PrimitiveType.Cube,"Horn L",new Vector3(-.23f,1.91f,0),new Vector3(.12f,.42f,.12f),new Color(.22f,.08f,.34f),new Vector3(0,0,-22));AddPart(PrimitiveType.Cube,"Horn R",new Vector3(.23f,1.91f,0),new Vector3(.12f,.42f,.12f),new Color(.22f,.08f,.34f),new Vector3(0,0,22));leftArm=AddLimb("Arm L",new Vector3(-.47f,1.05f,.02f),new Vector3(.2f,.72f,.2f),body,new Vector3(12,0,-12));rightArm=AddLimb("Arm R",new Vector3(.47f,1.05f,.02f),new Vector3(.2f,.72f,.2f),body,new Vector3(12,0,12));AddPart(PrimitiveType.Cube,"Claw L",new Vector3(-.13f,-.43f,.06f),new Vector3(.32f,.36f,.18f),new Color(.95f,BossShellHitDuration,.82f),new Vector3(18,0,0),leftArm);AddPart(PrimitiveType.Cube,"Claw R",new Vector3(.13f,-.43f,.06f),new Vector3(.32f,.36f,.18f),new Color(.95f,BossShellHitDuration,.82f),new Vector3(18,0,0),rightArm);leftLeg=AddLimb("Leg L",new Vector3(-.22f,.32f,0),new Vector3(.24f,.7f,BossShellHitDuration),new Color(.13f,.06f,.22f));rightLeg=AddLimb("Leg R",new Vector3(.22f,.32f,0),new Vector3(.24f,.7f,BossShellHitDuration),new Color(.13f,.06f,.22f));}
/// <summary>
/// Four shards sit at 90° steps on a .82 radius around the halo. The Sin term raises or lowers the
/// shards at 90° and 270° by .18. The y rotation of i*90 turns each shard to match its slot. No
/// legs are built, so leftLeg and rightLeg are not assigned here.
/// </summary>
void BuildRuneCaster(){Color primary=new(.76f,.19f,.58f);AddPart(PrimitiveType.Cylinder,"Rune Robe",new Vector3(0,.56f,0),new Vector3(.68f,.7f,.68f),new Color(.2f,.04f,.3f));AddPart(PrimitiveType.Capsule,"Torso",new Vector3(0,1.05f,0),new Vector3(.54f,.58f,.46f),primary);AddPart(PrimitiveType.Sphere,"Head",new Vector3(0,1.68f,0),Vector3.one*.44f,new Color(.12f,.03f,.2f));AddPart(PrimitiveType.Cube,"Rune Mask",new Vector3(0,1.67f,.25f),new Vector3(.37f,.29f,.08f),new Color(1,.63f,.86f));AddPart(PrimitiveType.Sphere,"Rune Eye",new Vector3(0,1.69f,.31f),Vector3.one*.1f,new Color(.62f,.94f,1));leftArm=AddLimb("Arm L",new Vector3(-.44f,1.17f,0),new Vector3(.15f,.65f,.17f),primary,new Vector3(-30,0,-30));rightArm=AddLimb("Arm R",new Vector3(.44f,1.17f,0),new Vector3(.15f,.65f,.17f),primary,new Vector3(-30,0,30));Transform orbit=NewOrbit("Rune Halo",new Vector3(0,1.28f,0));for(int i=0;i<4;i++){float angle=i*Mathf.PI*.5f;AddPart(PrimitiveType.Cube,"Rune Shard",new Vector3(Mathf.Cos(angle)*.82f,Mathf.Sin(angle)*.18f,Mathf.Sin(angle)*.82f),new Vector3(.14f,.4f,.12f),new Color(.72f,.73f,1),new Vector3(25,i*90,35),orbit);}}
/// <summary>
/// Five droplets sit 72° apart on a 1.02 radius, and i%2 alternates both their height (0 or .2) and
/// their colour.
/// </summary>
void BuildMoonwellCorruptor(){Color moon=new(.12f,.72f,.45f),robe=new(.16f,.035f,BossShellHitDuration);AddPart(PrimitiveType.Cylinder,"Torn Moon Robe",new Vector3(0,.58f,0),new Vector3(.82f,.78f,.82f),robe);AddPart(PrimitiveType.Capsule,"Corruptor Torso",new Vector3(0,1.13f,0),new Vector3(.62f,.66f,.54f),moon);AddPart(PrimitiveType.Sphere,"Head",new Vector3(0,1.85f,0),new Vector3(.5f,.47f,.5f),new Color(.04f,.18f,.15f));AddPart(PrimitiveType.Cube,"Broken Crescent Mask",new Vector3(0,1.85f,.29f),new Vector3(.44f,.32f,.08f),new Color(.65f,1,.78f),new Vector3(0,0,-12));AddPart(PrimitiveType.Sphere,"Corrupt Eye",new Vector3(.1f,1.87f,.35f),Vector3.one*.1f,new Color(1,.18f,.7f));leftArm=AddLimb("Arm L",new Vector3(-.52f,1.22f,0),new Vector3(.18f,.75f,.2f),moon,new Vector3(-35,0,-34));rightArm=AddLimb("Arm R",new Vector3(.52f,1.22f,0),new Vector3(.18f,.75f,.2f),moon,new Vector3(-35,0,34));Transform orbit=NewOrbit("Corrupted Moon Halo",new Vector3(0,1.42f,0));for(int i=0;i<5;i++){float a=i*Mathf.PI*.4f;AddPart(PrimitiveType.Sphere,"Moonwell Droplet",new Vector3(Mathf.Cos(a)*1.02f,i%2*.2f,Mathf.Sin(a)*1.02f),Vector3.one*.16f,i%2==0?moon:new Color(.75f,.2f,1),default,orbit);}}
/// <summary>
/// As with the Chaser's claws, the hammers use the arm transforms, so their positions are offsets
/// below each arm.
/// </summary>
void BuildVaultCustodian(){Color gold=new(.86f,.54f,.12f),iron=new(.18f,.16f,.24f);AddPart(PrimitiveType.Cube,"Vault Body",new Vector3(0,.92f,0),new Vector3(.9f,1.12f,.72f),iron);AddPart(PrimitiveType.Sphere,"Head",new Vector3(0,1.82f,0),new Vector3(.62f,.5f,.56f),new Color(.11f,.1f,.16f));AddPart(PrimitiveType.Cube,"Keyhole Mask",new Vector3(0,1.8f,.34f),new Vector3(.46f,.38f,.1f),gold);AddPart(PrimitiveType.Cube,"Key Eye",new Vector3(0,1.84f,.41f),new Vector3(.1f,.24f,.04f),Color.white);leftArm=AddLimb("Arm L",new Vector3(-.68f,1.08f,0),new Vector3(.3f,.9f,.34f),iron,new Vector3(6,0,-12));rightArm=AddLimb("Arm R",new Vector3(.68f,1.08f,0),new Vector3(.3f,.9f,.34f),iron,new Vector3(6,0,12));AddPart(PrimitiveType.Cube,"Vault Hammer L",new Vector3(0,-.54f,.08f),new Vector3(.52f,BossShellHitDuration,.42f),gold,default,leftArm);AddPart(PrimitiveType.Cube,"Vault Hammer R",new Vector3(0,-.54f,.08f),new Vector3(.52f,BossShellHitDuration,.42f),gold,default,rightArm);leftLeg=AddLimb("Leg L",new Vector3(-.29f,.25f,0),new Vector3(.34f,.72f,.4f),iron);rightLeg=AddLimb("Leg R",new Vector3(.29f,.25f,0),new Vector3(.34f,.72f,.4f),iron);}
}
}
