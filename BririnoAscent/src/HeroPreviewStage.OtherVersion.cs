/*
 * A coroutine that photographs a hero's head from four sides and writes each image as a PNG into
 * the given directory. It then reports through the completed callback whether all four files exist
 * and are non-empty. It builds a reference CharacterVisual for the role and attaches it under the
 * head bone. It freezes the animator, measures head angles and eye offsets, then orbits the
 * showcase camera around the eyes while rendering into a temporary square texture. Camera,
 * texture, animator, LOD and visual settings are saved first and written back in one finally
 * block. Its only yields are yield break, so a single MoveNext runs the whole capture in one
 * frame.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Bririno.Ascent
{
    // Another version of the game: the face capture needs CharacterVisual.Display, HeadPivotPosition
    // and InverseCharacterFaceCorrection, ExpressiveAvatarVfx, TitleProfileShieldScene,
    // CharacterArticulationAnchor and CharacterFrontFaceReference, which exist nowhere in this
    // version. Left out of the build.
    public sealed partial class HeroPreviewStage : MonoBehaviour
    {
        public System.Collections.IEnumerator DevelopmentCaptureFace(string directory,HeroRoleId role,System.Action<bool> completed)
        {
            // A missing showcase, visual or camera, or a visible showcase lineup, reports false
            // and stops; the null-conditional also covers a null showcase. Nothing has been
            // changed yet, so nothing needs restoring.
            if(showcase?.Visual==null||showcase.Camera==null||ShowcaseLineupVisible){completed(false);yield break;}
            Animator animator=showcase.Visual.GetComponentInChildren<Animator>(true);
            Transform head=animator!=null?animator.GetBoneTransform(HumanBodyBones.Head):null;
            // The finally block writes these saved values back. The camera's far clip distance,
            // held in distance, also serves as the orbit radius of the four shots.
            Transform original=showcase.Camera.transform;Vector3 position=original.position;Quaternion rotation=original.rotation;float fov=showcase.Camera.fieldOfView;
            float distance=showcase.Camera.farClipPlane;RenderTexture texture=showcase.Texture,temporaryTexture=null,previousTarget=showcase.Camera.targetTexture,previousActive=RenderTexture.active;
            float aspect=showcase.Camera.aspect;bool enabled=animator!=null&&animator.enabled,visualEnabled=showcase.Visual.enabled;
            GameObject viewReference=null;LODGroup lodGroup=null;bool lodGroupEnabled=false;
            // This loop makes up to four attempts to build a reference visual for the role. A
            // candidate is destroyed and retried when it has no Display, or when it names an
            // overlay or shield scene whose object was not created. The first acceptable candidate
            // ends the loop.
            for(int i=0;i<4;i++)
            {
                var candidate=new GameObject(role+" DevelopmentFaceReference");
                var visual=candidate.AddComponent<CharacterVisual>();visual.Configure(HeroRoleCatalog.Get(role),null);
                if(visual.Display==null||((visual.Display.avatarOverlayEffectScene!=ExpressiveAvatarVfx.None||visual.Display.profileShieldScene!=TitleProfileShieldScene.None)&&(visual.Display.AvatarOverlayEffect==null||visual.Display.ProfileShield==null))){Destroy(candidate);continue;}
                // From here on, animator and head belong to the accepted candidate rather than to
                // showcase.Visual. The later freeze and the restore in the finally block therefore
                // act on the candidate's animator.
                viewReference=candidate;animator=visual.GetComponentInChildren<Animator>(true);head=animator?.GetBoneTransform(HumanBodyBones.Head);break;
            }
            // This check sits before the try, so the finally block does not run on this path; only
            // the candidate, if there is one, needs destroying.
            if(head==null||viewReference==null){if(viewReference!=null)Destroy(viewReference);completed(false);yield break;}
            // This list collects the transforms of skinned renderers whose updateWhenOffscreen
            // this method turns on, and the finally block walks it.
            var temporary=new List<Transform>();
            try
            {
                lodGroup=showcase.Visual.GetComponentInChildren<LODGroup>(true);
                // With no LOD group, the saved flag defaults to true so the restore line always
                // has a value. The group is disabled for the duration of the capture.
                lodGroupEnabled=lodGroup!=null?lodGroup.enabled:true;
                if(lodGroup!=null)lodGroup.enabled=false;
                foreach(SkinnedMeshRenderer renderer in showcase.Visual.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    // Null renderers and renderers already updating off screen are skipped, so the
                    // list holds only the renderers changed here.
                    if(renderer==null||renderer.updateWhenOffscreen)continue;
                    temporary.Add(renderer.transform);renderer.updateWhenOffscreen=true;
                }
                viewReference.transform.SetParent(head,false);viewReference.SetActive(true);
                // Disabling the animator and then calling Update(0) evaluates one pose at zero
                // elapsed time. The head therefore stays fixed while it is measured and
                // photographed.
                if(animator!=null)animator.enabled=false;
                showcase.Visual.enabled=false;
                animator?.Update(0);
                Vector3 eyes=CharacterArticulationAnchor.HeadEyeCenter(head);
                // The eyes and head axes are taken into head-local space.
                // InverseTransformDirection of the head's own forward, up and right gives its
                // local axes, so these come out near (0,0,1), (0,1,0) and (1,0,0). As a result,
                // angleBeforeReference and rollBeforeReference below trace to about 0 degrees.
                Vector3 localEyes=head.InverseTransformPoint(eyes);
                Vector3 localForward=head.InverseTransformDirection(head.forward).normalized;
                Vector3 localUp=head.InverseTransformDirection(head.up).normalized;
                Vector3 localRight=head.InverseTransformDirection(head.right).normalized;
                float angleBeforeReference=Vector3.Angle(localForward,Vector3.forward);
                float rollBeforeReference=Mathf.Atan2(Vector3.Dot(localRight,Vector3.up),Vector3.Dot(localUp,Vector3.up))*Mathf.Rad2Deg;
                CharacterFrontFaceReference.Apply(viewReference.transform);
                // The reference's local rotation is the head's world rotation multiplied by the
                // fixed face correction.
                viewReference.transform.localRotation=head.rotation*CharacterVisual.InverseCharacterFaceCorrection;
                Vector3 localCameraRight=head.InverseTransformDirection(viewReference.transform.right);
                Vector3 localUpAxis=Vector3.up;
                Vector3 localForwardAxis=Vector3.forward;
                // Roll measures the reference's right axis within the head-local Y-Z plane. A
                // right axis of (0,0,1) gives atan2(0,1) = 0 degrees, and one of (0,1,0) gives 90
                // degrees.
                float roll=Mathf.Atan2(Vector3.Dot(localCameraRight,localUpAxis),Vector3.Dot(localCameraRight,localForwardAxis))*Mathf.Rad2Deg;
                // Offsets are metres multiplied by 100, so they are centimetres. Local eyes at
                // (0.01, 0.08, 0.05), with localUp near (0,1,0), log as (1, 8, 5).
                float eyeX=Vector3.Dot(localEyes,new Vector3(1,0,0))*100f,eyeY=Vector3.Dot(localEyes,localUp)*100f,eyeZ=Vector3.Dot(localEyes,localForwardAxis)*100f;
                // The raw and expected pivot positions get the same centimetre conversion, so the
                // two can be compared side by side in the log.
                float rawPenultimateX=CharacterArticulationAnchor.RawHeadPenultimatePivotWorld.x*100f;
                float rawPenultimateY=CharacterArticulationAnchor.RawHeadPenultimatePivotWorld.y*100f;
                float rawPenultimateZ=CharacterArticulationAnchor.RawHeadPenultimatePivotWorld.z*100f;
                float expectedPenultimateX=CharacterArticulationAnchor.ExpectedHeadPenultimatePivotWorld.x*100f;
                float expectedPenultimateY=CharacterArticulationAnchor.ExpectedHeadPenultimatePivotWorld.y*100f;
                float expectedPenultimateZ=CharacterArticulationAnchor.ExpectedHeadPenultimatePivotWorld.z*100f;
                // This is the distance in metres between the head bone and the display's head
                // pivot placed in world space. It stays 0 when no CharacterVisual is found, and it
                // is logged multiplied by 100.
                float playbackDrift=0;
                CharacterVisual display=showcase.Visual.GetComponentInChildren<CharacterVisual>(true);
                if(display!=null)playbackDrift=Vector3.Distance(head.position,showcase.Visual.transform.TransformPoint(display.HeadPivotPosition));
                // The target is a square 1200 by 1200 texture with 24-bit depth, half-float colour
                // and no mipmaps. The next line sets the camera aspect to 1 to match it.
                temporaryTexture=new RenderTexture(1200,1200,24,RenderTextureFormat.ARGBHalf){name="Development Face Reference Contact",useMipMap=false,autoGenerateMips=false};
                temporaryTexture.Create();showcase.Camera.targetTexture=temporaryTexture;showcase.Camera.aspect=1;
                bool allReady=true;
                for(int i=0;i<4;i++)
                {
                    // The angle steps through 0, 90, 180 and 270 degrees, all at eye height. With
                    // the head axes as reference, i = 0 places the camera distance units along
                    // head.right, i = 1 along head.forward, i = 2 along -head.right and i = 3
                    // along -head.forward.
                    float angle=i*Mathf.PI/2;float horizontal=Mathf.Cos(angle)*distance;
                    showcase.Camera.transform.position=eyes+head.right*horizontal+head.forward*(Mathf.Sin(angle)*distance);
                    // The camera looks at the eyes using world up as its up direction.
                    showcase.Camera.transform.rotation=Quaternion.LookRotation(eyes-showcase.Camera.transform.position,Vector3.up);
                    // Render draws into the temporary target. Making that target active is what
                    // lets ReadPixels below copy from it.
                    showcase.Camera.Render();RenderTexture.active=temporaryTexture;
                    // ReadPixels copies the active render texture into a CPU-side RGB24 texture,
                    // and Apply uploads it before encoding.
                    Texture2D image=new Texture2D(temporaryTexture.width,temporaryTexture.height,TextureFormat.RGB24,false);image.ReadPixels(new Rect(0,0,temporaryTexture.width,temporaryTexture.height),0,0);image.Apply(false,false);
                    // Files are numbered 1 to 4, for example FaceReference_Source_<role>_1.png.
                    // WriteAllBytes replaces any file already there, and the Texture2D is
                    // destroyed after encoding.
                    string path=System.IO.Path.Combine(directory,$"FaceReference_Source_{role}_{i+1}.png");System.IO.File.WriteAllBytes(path,image.EncodeToPNG());Destroy(image);
                    // The &= keeps allReady true only if each of the four files exists with a
                    // length above zero.
                    allReady&=System.IO.File.Exists(path)&&new System.IO.FileInfo(path).Length>0;
                }
                // angleAfterReference is computed from the same localForward as
                // angleBeforeReference. playbackDrift is converted to centimetres here.
                Debug.Log($"[FaceReferenceContact] role={role} angle={angleBeforeReference:F5} rollBeforeReference={rollBeforeReference:F5} angleAfterReference={Vector3.Angle(localForward,Vector3.forward):F5} roll={roll:F5} eyesCm=({eyeX:F3},{eyeY:F3},{eyeZ:F3}) rawPenultimateCm=({rawPenultimateX:F3},{rawPenultimateY:F3},{rawPenultimateZ:F3}) expectedPenultimateCm=({expectedPenultimateX:F3},{expectedPenultimateY:F3},{expectedPenultimateZ:F3}) playbackDriftCm={playbackDrift*100:F3} passed={allReady}");
                // The callback fires inside the try, before the finally block restores the camera
                // and the other settings.
                completed(allReady);
            }
            finally
            {
                // This restores the saved render target, active texture, aspect, field of view,
                // far clip distance, camera pose and showcase texture.
                RenderTexture.active=previousActive;showcase.Camera.targetTexture=previousTarget;showcase.Camera.aspect=aspect;showcase.Camera.fieldOfView=fov;showcase.Camera.farClipPlane=distance;showcase.Camera.transform.SetPositionAndRotation(position,rotation);showcase.Texture=texture;
                // Release frees the GPU memory, and Destroy removes the texture object.
                if(temporaryTexture!=null){temporaryTexture.Release();Destroy(temporaryTexture);}
                if(animator!=null)animator.enabled=enabled;showcase.Visual.enabled=visualEnabled;
                if(lodGroup!=null)lodGroup.enabled=lodGroupEnabled;
                // Each recorded renderer's GameObject is set active.
                foreach(Transform value in temporary)value.gameObject.SetActive(true);
                // The reference, parented under the head during the capture, is destroyed last.
                Destroy(viewReference);
            }
        }
    }
}
