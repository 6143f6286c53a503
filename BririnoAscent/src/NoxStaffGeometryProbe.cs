/*
 * Checks, for the Nox hero only, that the staff rig in the right hand is built and posed as
 * expected, and reports each condition through the caller's check callback. It first inspects the
 * hierarchy, meshes, colliders and LODs. It then drives NoxStaffGrip's RestorePose/ApplyPose pair
 * by hand over five animator states at three normalized times, and after that lets live animation
 * run for 72 frames. When a command-line flag is present, it also freezes the rig, moves the main
 * camera to four framings and saves screenshots, restoring every camera, component and skin
 * setting it changed in a finally block.
 */
using System;
using System.Collections;
using System.Linq;
using System.IO;
using UnityEngine;

namespace Bririno.Ascent
{
    internal static class NoxStaffGeometryProbe
    {
        public static IEnumerator Run(CharacterVisual visual, Action<bool, string> check)
        {
            // Other roles have no staff rig, so the coroutine ends without reporting any check.
            if (visual.RoleId != HeroRoleId.Nox) yield break;
            Animator animator = visual.GetComponentInChildren<Animator>();
            Transform hand = animator.GetBoneTransform(HumanBodyBones.RightHand);
            // Find matches exact child names, so the staff must be a direct child of the
            // right-hand bone and the focus a direct child of the staff.
            Transform staff = hand.Find("Void Rune Staff"), focus = staff.Find("Void Focus");
            NoxStaffGrip grip = visual.GetComponentInChildren<NoxStaffGrip>();
            Transform tip = visual.GetComponentInChildren<CharacterModelProfile>().RightWeaponTip;
            // This is reference equality: the profile's tip must be the very transform under the
            // focus, not another object at the same spot.
            check(tip == focus.Find("Right Weapon Tip"), "Nox crafted staff retains original projectile anchor identity");
            check(grip != null && grip.Ready && grip.Hand == hand && grip.Staff == staff, "Nox owned 15-bone finger grip configured");
            // Unity's == on Vector3 and Quaternion is approximate, so these comparisons tolerate
            // float noise; the staff's up axis must match PalmAxis within 0.0001.
            check(staff.localPosition == grip.PalmCenter
                && staff.localScale == new Vector3(0.045f,0.58f,0.045f)
                && Vector3.Distance(staff.localRotation*Vector3.up,grip.PalmAxis)<0.0001f
                && focus.localPosition == new Vector3(0f,1.05f,0f)
                && focus.localScale == Vector3.one*0.18f
                && focus.localRotation == Quaternion.identity
                && tip.localPosition == Vector3.up*0.18f,
                "Nox palm-fit staff axis; original focus/tip subtree unchanged");
            var mesh=staff.GetComponent<MeshFilter>().sharedMesh;
            var crystal=focus.GetComponent<MeshFilter>().sharedMesh;
            check(mesh.name=="Nox Crafted Rune Staff" && crystal.name=="Nox Faceted Rune Focus" && mesh.subMeshCount==3,
                "Nox custom shaft, leather and fork mesh replaces primitive cylinder/sphere");
            // The vertex caps (4000 and 300) bound the meshes; sqrMagnitude is not finite if any
            // component is NaN or infinite, so one test covers all three axes.
            check(mesh.vertexCount<4000 && crystal.vertexCount<300 && mesh.vertices.Concat(crystal.vertices).All(v=>float.IsFinite(v.sqrMagnitude)),
                "Nox staff meshes bounded and finite");
            // A squared length above 0.9 means a length above about 0.95, which rejects zero or
            // collapsed normals while still allowing rounding.
            check(mesh.normals.All(n=>float.IsFinite(n.sqrMagnitude)&&n.sqrMagnitude>.9f)&&crystal.normals.All(n=>float.IsFinite(n.sqrMagnitude)&&n.sqrMagnitude>.9f),
                "Nox staff face normals finite and nonzero");
            check(staff.GetComponentsInChildren<Collider>().Length==0,"Nox staff remains visual-only without combat colliders");
            LODGroup group=visual.GetComponentInChildren<LODGroup>();
            // The staff renderer must appear in every LOD level, or the staff would disappear when
            // the body switches level.
            check(group.GetLODs().All(l=>l.renderers.Contains(staff.GetComponent<Renderer>())),"Nox staff retained in every body LOD");
            foreach(string state in new[] {"Idle","Move","Attack","Void Script","Revive Channel"}) {
                int hash = Animator.StringToHash(state); check(animator.HasState(0,hash),"Nox staff pose exists: "+state);
                foreach(float time in new[] {0.1f,0.4f,0.75f}) {
                    // Restoring first and then forcing Update(0) samples the chosen point of the
                    // state without advancing time, so the rotations recorded next are the
                    // animated pose.
                    grip.RestorePose(); animator.Play(hash,0,time); animator.Update(0f);
                    Quaternion[] before=grip.Fingers.Select(t=>t.localRotation).ToArray();
                    Quaternion wrist=hand.localRotation; Vector3 handPosition=hand.position;
                    // The double call tests repeat stability: the second call restores before it
                    // saves again, so the saved pose stays the animated one rather than becoming
                    // the closed one, and the restore check below depends on that.
                    grip.ApplyPose(); grip.ApplyPose();
                    check(grip.Fingers.Select((t,i)=>Quaternion.Angle(t.localRotation,grip.ClosedRotations[i])<.05f).All(v=>v)
                        && hand.localRotation==wrist && hand.position==handPosition,
                        "Nox repeat-stable finger pose leaves animated wrist untouched: "+state+"/"+time);
                    float minimum=float.PositiveInfinity,maximum=0f;
                    // Only the first 12 of the 15 bones are measured. Each radius is the bone's
                    // hand-space offset from PalmCenter with the PalmAxis component removed, which
                    // is its distance from the staff axis.
                    foreach(Transform bone in grip.Fingers.Take(12)) {
                        Vector3 delta=hand.InverseTransformPoint(bone.position)-grip.PalmCenter;
                        float radius=Vector3.ProjectOnPlane(delta,grip.PalmAxis).magnitude;
                        minimum=Mathf.Min(minimum,radius); maximum=Mathf.Max(maximum,radius);
                    }
                    // Every measured joint must lie strictly between 0.032 and 0.056 hand units
                    // from the axis.
                    check(minimum>.032f&&maximum<.056f,"Nox finger joint centres wrap outside 26mm grip: "+state+"/"+time);
                    // The value 1.0824 follows from the subtree asserted above: the focus sits at
                    // staff y 1.05 with uniform scale 0.18 and identity rotation, and the tip sits
                    // at focus y 0.18, so 1.05 + 0.18 × 0.18 = 1.0824 in staff space.
                    Vector3 expected=staff.TransformPoint(Vector3.up*1.0824f);
                    check(Vector3.Distance(expected,tip.position)<.00001f && float.IsFinite(tip.position.sqrMagnitude),
                        "Nox relocated staff keeps focus-relative tip: "+state+"/"+time);
                    // A dot product above 0.1 with world up allows the staff to tilt up to roughly
                    // 84 degrees from vertical.
                    check(Vector3.Distance(visual.GetWeaponVfxPosition(true),tip.position)<.00001f
                        && Vector3.Dot(staff.up,Vector3.up)>.1f,"Nox VFX uses relocated crystal; staff points upward: "+state+"/"+time);
                    grip.RestorePose();
                    check(grip.Fingers.Select((t,i)=>Quaternion.Angle(t.localRotation,before[i])<.05f).All(v=>v),
                        "Nox grip restores authored fingers without drift: "+state+"/"+time);
                }
            }
            // With the animated pose restored and the closed pose applied on top, disabling the
            // component must undo the closed pose through OnDisable.
            grip.RestorePose(); Quaternion[] releasePose=grip.Fingers.Select(t=>t.localRotation).ToArray();
            grip.ApplyPose(); grip.enabled=false;
            check(grip.Fingers.Select((t,i)=>Quaternion.Angle(t.localRotation,releasePose[i])<.05f).All(v=>v),"Nox disabling grip restores authored fingers");
            grip.enabled=true;
            // Idle, attack and skill each run 24 frames. Waiting until end of frame observes the
            // result after the grip's LateUpdate, so on every frame the fingers must be closed and
            // the VFX point must sit on the tip.
            for(int action=0;action<3;action++) {
                if(action==0) visual.PlayIdle(); else if(action==1) visual.PlayAttack(1,0f); else visual.PlaySkill(0f);
                for(int frame=0;frame<24;frame++) {
                    yield return new WaitForEndOfFrame();
                    check(grip.Fingers.Select((t,i)=>Quaternion.Angle(t.localRotation,grip.ClosedRotations[i])<.05f).All(v=>v)
                        && Vector3.Distance(visual.GetWeaponVfxPosition(true),tip.position)<.00001f,
                        "Nox live animation/late-update grip and VFX retained: "+action+"/"+frame);
                }
            }
            visual.PlayIdle(); animator.Update(0f);
            // Everything below runs only when this command-line argument is present.
            if(Array.IndexOf(Environment.GetCommandLineArgs(),"-ascentNoxStaffReview")<0) yield break;
            var camera=Camera.main; var follow=camera.GetComponent<FollowCamera>();
            var feedback = camera.GetComponent<CombatCameraFeedback>();
            var foot=visual.GetComponentInChildren<CharacterFootPlacement>();
            // Each setting changed below is captured here first, so the finally block can put it
            // back even if a capture throws.
            Vector3 position=camera.transform.position; Quaternion rotation=camera.transform.rotation; float fov=camera.fieldOfView,speed=animator.speed,near=camera.nearClipPlane;
            var skins=visual.GetComponentsInChildren<SkinnedMeshRenderer>(); var offscreen=skins.Select(s=>s.updateWhenOffscreen).ToArray();
            bool following=follow!=null&&follow.enabled, feeling=feedback!=null&&feedback.enabled, feet=foot!=null&&foot.enabled,updating=visual.enabled,animating=animator.enabled;
            try {
                if(follow!=null) follow.enabled=false;
                if(feedback!=null) feedback.enabled=false;
                // With the visual, foot placement and (after each manual Update) the animator
                // disabled, and speed at 0, nothing moves the posed rig before capture; the 0.03
                // near plane lets the close view sit next to the hand.
                visual.enabled=false; if(foot!=null) foot.enabled=false; animator.speed=0f; camera.nearClipPlane=.03f;
                // Forcing skinned meshes to update while offscreen keeps their bounds current, so
                // close framings are not culled.
                foreach(var skin in skins) skin.updateWhenOffscreen=true;
                string[] states={"Idle","Attack","Void Script","Idle"};
                for(int view=0;view<states.Length;view++) {
                    grip.RestorePose(); animator.enabled=true; animator.Play(states[view],0,.4f); animator.Update(0f);
                    grip.ApplyPose(); animator.enabled=false;
                    // View 3 frames the palm centre from 0.65 forward, 0.2 right and 0.06 up; the
                    // other views frame the staff mesh's bounds centre from 2.8, 0.8 and 0.2.
                    Vector3 center = view == 3
                        ? hand.TransformPoint(grip.PalmCenter)
                        : staff.TransformPoint(mesh.bounds.center);
                    camera.transform.position = center + visual.transform.forward*(view == 3 ? .65f : 2.8f)
                        + visual.transform.right*(view == 3 ? .2f : .8f) + Vector3.up*(view == 3 ? .06f : .2f);
                    camera.transform.LookAt(center); camera.fieldOfView=38f;
                    // Fifteen frames followed by end of frame let rendering settle before the
                    // screen is read; the texture is destroyed once it has been encoded.
                    for(int frame=0;frame<15;frame++) yield return null;
                    yield return new WaitForEndOfFrame();
                    var image=ScreenCapture.CaptureScreenshotAsTexture();
                    File.WriteAllBytes(Path.Combine(DevelopmentStorageScope.PersistentPath,"Nox-staff-"+view+".png"),image.EncodeToPNG());
                    UnityEngine.Object.Destroy(image);
                }
            } finally {
                visual.enabled=updating; if(foot!=null) foot.enabled=feet; animator.enabled=animating; animator.speed=speed; visual.PlayIdle();
                camera.transform.SetPositionAndRotation(position,rotation); camera.fieldOfView=fov; camera.nearClipPlane=near;
                for(int i=0;i<skins.Length;i++) skins[i].updateWhenOffscreen=offscreen[i];
                if(follow!=null) follow.enabled=following; if(feedback!=null) feedback.enabled=feeling;
            }
            // This check runs after the finally block, so it reads the restored camera and skin
            // values.
            check(camera.transform.position==position && camera.fieldOfView==fov && camera.nearClipPlane==near && skins.Select((s,i)=>s.updateWhenOffscreen==offscreen[i]).All(v=>v),"Nox staff review restores game camera and skin culling");
        }
    }
}
