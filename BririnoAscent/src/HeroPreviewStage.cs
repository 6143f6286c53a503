/*
 * Builds and drives a hidden character preview stage: small per-role preview slots, one
 * interactive showcase slot and a three-model party lineup. Each has its own camera rendering into
 * a RenderTexture that a UI RawImage displays. Initialize creates the stage root, and Bind and
 * BindShowcase then build the scenes under it. The public Set, Rotate, Zoom and Play methods
 * change the role, cosmetic, view and animation. Update and LateUpdate animate sway, the selection
 * pulse and the launch rift, then refit the active camera to the measured viewport bounds of its
 * models and resize render targets to match the on-screen rectangle. The read-only properties
 * report counters and framing checks computed from the live scene.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Bririno.Ascent
{
    public sealed partial class HeroPreviewStage : MonoBehaviour
    {
        /// <summary>
        /// Colours and intensities for a slot's key, rim and fill spot lights. For picks a set by
        /// role and scales all three intensities by 1 for the showcase and by 0.62 for small
        /// previews.
        /// </summary>
        private readonly struct RolePreviewLighting
        {
            public readonly Color KeyColor, RimColor, FillColor;
            public readonly float KeyIntensity, RimIntensity, FillIntensity;
            RolePreviewLighting(Color keyColor,Color rimColor,Color fillColor,float keyIntensity,float rimIntensity,float fillIntensity){KeyColor=keyColor;RimColor=rimColor;FillColor=fillColor;KeyIntensity=keyIntensity;RimIntensity=rimIntensity;FillIntensity=fillIntensity;}
            /// <summary>
            /// For example, the Lumi key in a small preview is 8.2 × 0.62 = 5.084. Bram also swaps
            /// its key and fill bases with the mode: the showcase gets key 5 and fill 1.5, while a
            /// small preview gets key 9 × 0.62 = 5.58 and fill 4.4 × 0.62 = 2.728. The discard
            /// branch serves Nox and any other role.
            /// </summary>
            public static RolePreviewLighting For(HeroRoleId role,bool showcase){float boost=showcase?1f:.62f;return role switch
            {
                HeroRoleId.Lumi=>new(new Color(.78f,.9f,1),new Color(.25f,.82f,1),new Color(.9f,.95f,1),8.2f*boost,5.8f*boost,3.2f*boost),
                HeroRoleId.Bram=>new(new Color(1,.8f,.62f),new Color(.28f,.78f,1),new Color(1,.92f,.82f),(showcase?5f:9f)*boost,5.2f*boost,(showcase?1.5f:4.4f)*boost),
                _=>new(new Color(.84f,.7f,1),new Color(1,.32f,.76f),new Color(.92f,.94f,1),9.4f*boost,6.4f*boost,6.2f*boost)
            };}
        }
        /// <summary>
        /// Layer that every preview object is moved to. Cameras and lights use int.MinValue as
        /// their culling mask, which has only bit 31 set, so they see this layer alone; change both
        /// together.
        /// </summary>
        private const int PreviewLayer = 31;

        /// <summary>
        /// State of one preview: the pivot that yaws the model, its camera, three lights in key,
        /// rim, fill order, the render target and the RawImage showing it. ManualYaw and Zoom01 (0
        /// to 1, default 0.5) are user view state. The three camera values are filled per role by
        /// ConfigureSlot, for the showcase only.
        /// </summary>
        private sealed class PreviewSlot
        {
            public PreviewSlot(HeroRoleId role,Transform pivot,CharacterVisual visual,Camera camera,Light[] lights,RenderTexture texture,RawImage target,Renderer pedestal,bool isShowcase)
            {
                Role=role;Pivot=pivot;Visual=visual;Camera=camera;Lights=lights;Texture=texture;Target=target;Pedestal=pedestal;IsShowcase=isShowcase;
            }

            /// <summary>
            /// Mutable because ConfigureSlot reuses the same slot when the showcase switches role.
            /// </summary>
            public HeroRoleId Role;
            public readonly Transform Pivot;
            public readonly CharacterVisual Visual;
            public readonly Camera Camera;
            public readonly Light[] Lights;
            /// <summary>
            /// Writable because ResizePreview swaps in a reallocated texture and returns it here.
            /// </summary>
            public RenderTexture Texture;
            public readonly RawImage Target;
            public readonly Renderer Pedestal; public readonly bool IsShowcase; public float ManualYaw; public float Zoom01=.5f;
            public readonly PreviewResizeGate ResizeGate=new PreviewResizeGate(); public float BaseCameraDistance,CameraHeight,LookHeight;
        }

        /// <summary>
        /// Lineup scene. Its arrays are indexed by catalog position, and the code compares that
        /// index with (int)SelectedRole, so role enum values must match catalog order.
        /// BasePositions hold the rest layout that selection offsets are added to. SelectionBlend
        /// holds the eased 0-to-1 selection amount per model. Lights has four entries: one key per
        /// model, then a shared rim.
        /// </summary>
        private sealed class PartyLineup
        {
            public PartyLineup(Transform root,Transform[] pivots,CharacterVisual[] visuals,Renderer[] pedestals,Vector3[] basePositions,float[] selectionBlend,Transform selectionEffectRoot,Renderer selectionEffectRenderer,Transform selectionEffectCore,Renderer selectionEffectCoreRenderer,Camera camera,Light[] lights,RenderTexture texture,RawImage target)
            {
                Root=root;Pivots=pivots;Visuals=visuals;Pedestals=pedestals;BasePositions=basePositions;SelectionBlend=selectionBlend;SelectionEffectRoot=selectionEffectRoot;SelectionEffectRenderer=selectionEffectRenderer;SelectionEffectCore=selectionEffectCore;SelectionEffectCoreRenderer=selectionEffectCoreRenderer;Camera=camera;Lights=lights;Texture=texture;Target=target;
            }

            public readonly Transform Root;
            public readonly Transform[] Pivots;
            public readonly CharacterVisual[] Visuals;
            public readonly Renderer[] Pedestals;
            public readonly Vector3[] BasePositions;
            public readonly float[] SelectionBlend;
            public readonly Transform SelectionEffectRoot;
            public readonly Renderer SelectionEffectRenderer;
            public readonly Transform SelectionEffectCore;
            public readonly Renderer SelectionEffectCoreRenderer;
            public readonly Camera Camera;
            public readonly Light[] Lights;
            public RenderTexture Texture;
            public readonly RawImage Target;
            public readonly PreviewResizeGate ResizeGate=new PreviewResizeGate();
            public HeroRoleId SelectedRole=HeroRoleId.Lumi;
            public float ManualYaw;
            public float Zoom01=.5f;
            /// <summary>
            /// Cosmetic applied to all three models; it also tints the pedestals and the selection
            /// pulse.
            /// </summary>
            public IxdetraCosmeticId Cosmetic;
            public HeroRoleId SelectionEffectRole;
            /// <summary>
            /// Pulse timing: Elapsed counts up to Duration, which is 0.52 s once played.
            /// EndLineupSelectionEffect jumps Elapsed to Duration.
            /// </summary>
            public float SelectionEffectElapsed;
            public float SelectionEffectDuration;
        }

        /// <summary>
        /// Launch rift under the showcase pivot: six parts (ground rift, halo, core sphere and
        /// three shards) with matching renderers. Role selects the motion variant, and Elapsed over
        /// Duration gives the progress.
        /// </summary>
        private sealed class ShowcaseLaunchEffect
        {
            public ShowcaseLaunchEffect(Transform root,Transform[] parts,Renderer[] renderers)
            {
                Root=root;Parts=parts;Renderers=renderers;
            }

            public readonly Transform Root;
            public readonly Transform[] Parts;
            public readonly Renderer[] Renderers;
            public HeroRoleId Role;
            public float Elapsed;
            public float Duration;
        }

        /// <summary>
        /// Parent of every preview object, placed 1000 units below this component. It stays null
        /// until Initialize runs.
        /// </summary>
        Transform stageRoot;
        PreviewSlot showcase;
        PartyLineup lineup;
        ShowcaseLaunchEffect launchEffect;
        bool lineupVisible;
        bool visible;
        /// <summary>
        /// While the fit is pending, StabilizeShowcaseMeshFraming refits distance and centring on
        /// every LateUpdate. It stays armed until showcaseCameraFitUntil, 0.25 s after the last
        /// camera reset or texture resize.
        /// </summary>
        bool showcaseCameraFitPending;
        float showcaseCameraFitUntil;
        /// <summary>
        /// Unscaled time of the next render-target size check; LateUpdate pushes it 0.5 s ahead
        /// each time the check runs.
        /// </summary>
        float nextQualityRefresh;
        /// <summary>
        /// Every slot made by CreateSlot, including the showcase.
        /// </summary>
        readonly System.Collections.Generic.List<PreviewSlot> slots=new();
        /// <summary>
        /// Reused buffer for GetWorldCorners, so DesiredPreviewSize allocates no array per call.
        /// </summary>
        readonly Vector3[] previewCorners=new Vector3[4];
        /// <summary>
        /// Scratch list shared by the mesh-bounds methods; each caller clears it before filling.
        /// </summary>
        readonly System.Collections.Generic.List<Renderer> framingRenderers=new();
        /// <summary>
        /// Reports Lumi and the default cosmetic before BindShowcase has created the showcase.
        /// </summary>
        public HeroRoleId ShowcaseRole=>showcase?.Role??HeroRoleId.Lumi;
        public IxdetraCosmeticId ShowcaseCosmetic=>showcase?.Visual?.CosmeticId??default;
        /// <summary>
        /// The lineup masks set one bit per role id or cosmetic id found on the lineup models.
        /// </summary>
        public bool ShowcaseLineupVisible=>lineupVisible&&lineup!=null; public int LineupRoleMask=>LineupMask(false);
        public int LineupCosmeticMask=>LineupMask(true);
        /// <summary>
        /// Expects the four lights that CreatePartyLineup builds: three keys and a rim.
        /// </summary>
        public int LineupModelCount=>lineup?.Visuals?.Length??0; public bool LineupLightingReady=>lineup!=null&&lineup.Lights!=null&&lineup.Lights.Length==4;
        /// <summary>
        /// True when the three centre anchors appear left to right in catalog order. Index 0 sits
        /// at +x, which the lineup camera, placed on the +z side looking back at the root, shows on
        /// the left.
        /// </summary>
        public bool LineupScreenOrderReady{get{Vector3 positions;return TryGetLineupScreenOrder(out positions)&&positions.x<positions.y&&positions.y<positions.z;}}
        public string LineupScreenOrderDiagnostic{get{Vector3 positions;return TryGetLineupScreenOrder(out positions)?$"{positions.x:0.000}/{positions.y:0.000}/{positions.z:0.000}":"unavailable";}}
        /// <summary>
        /// Passes when every sampled mesh corner is in front of the camera and inside a 2% margin
        /// of the viewport.
        /// </summary>
        public bool LineupFramingReady{get{Vector4 bounds;float depth;return TryGetLineupViewportBounds(out bounds,out depth)&&depth>0f&&bounds.x>=.02f&&bounds.y>=.02f&&bounds.z<=.98f&&bounds.w<=.98f;}}
        /// <summary>
        /// Checks that every slot pivot is farther from the lineup root than that slot camera's far
        /// plane plus 2, so no slot camera can draw the lineup. The lineup sits 32 units left of
        /// the stage origin and slots step right in 8-unit increments, so the first slot is 32
        /// units away against a far plane of 12.
        /// </summary>
        public bool LineupPreviewIsolationReady{get{if(lineup?.Root==null||lineup.Camera==null)return false;foreach(PreviewSlot slot in slots)if(Vector3.Distance(slot.Pivot.position,lineup.Root.position)<=slot.Camera.farClipPlane+2f)return false;return true;}}
        public string LineupFramingDiagnostic{get{Vector4 bounds;float depth;return TryGetLineupViewportBounds(out bounds,out depth)?$"{bounds.x:0.000}/{bounds.y:0.000}-{bounds.z:0.000}/{bounds.w:0.000}@{depth:0.00}":"unavailable";}}
        /// <summary>
        /// Corrections counts each camera move made by StabilizeLineupFraming. Overflow is the
        /// largest distance any edge has passed beyond the 3.5% margin.
        /// </summary>
        public int LineupAdaptiveFramingCorrections{get;private set;}public float LineupMaximumViewportOverflow{get;private set;}
        public bool LineupEquipmentReady=>ValidateLineupEquipment(); public HeroRoleId LineupSelectedRole=>lineup?.SelectedRole??default;public int LineupSelectionChanges{get;private set;}
        public int ShowcaseLaunchPoses{get;private set;}public HeroRoleId ShowcaseLaunchRole{get;private set;}public IxdetraCosmeticId ShowcaseLaunchCosmetic{get;private set;}
        public int ShowcaseLaunchEffectsPlayed{get;private set;}public int ShowcaseLaunchEffectsEnded{get;private set;}public int ShowcaseLaunchEffectRoleMask{get;private set;}public int ShowcaseLaunchPrewarmCount{get;private set;}public int ShowcaseLaunchPeakParts{get;private set;}
        public bool ShowcaseLaunchEffectActive=>launchEffect?.Root!=null&&launchEffect.Root.gameObject.activeSelf;
        public bool ShowcaseLaunchEffectReady=>ValidateShowcaseLaunchEffect();
        /// <summary>
        /// These Bram checks report ready and zero counts when the showcase shows another role or
        /// has no visual.
        /// </summary>
        public bool ShowcaseBramUpperArmCoverReady=>showcase?.Visual==null||showcase.Role!=HeroRoleId.Bram||showcase.Visual.BramUpperArmCoverReady;
        public int ShowcaseBramUpperArmCoverCount=>showcase?.Visual!=null&&showcase.Role==HeroRoleId.Bram?showcase.Visual.BramUpperArmCoverCount:0;
        public int ShowcaseBramUpperArmCoverLodRegistrations=>showcase?.Visual!=null&&showcase.Role==HeroRoleId.Bram?showcase.Visual.BramUpperArmCoverLodRegistrations:0;
        /// <summary>
        /// Launch framing results are written by FrameShowcaseLaunchCamera when it records. The
        /// aspect mask is written by ProbeShowcaseLaunchAspects.
        /// </summary>
        public bool ShowcaseLaunchFramingReady{get;private set;}public Vector2 ShowcaseLaunchHeroCenter{get;private set;}=new Vector2(.5f,.5f);public float ShowcaseLaunchHeroHeight{get;private set;}public string ShowcaseLaunchFramingDiagnostic{get;private set;}="unavailable";public int ShowcaseLaunchAspectMask{get;private set;}
        public bool LineupSelectionHighlightReady=>ValidateLineupSelectionHighlight(); public bool LineupSelectionDepthReady=>ValidateLineupSelectionDepth();
        public int LineupSelectionDepthRoleMask{get;private set;}public int LineupSelectionDepthTransitions{get;private set;}
        public bool LineupRolePoseReady=>ValidateLineupRolePose(); public bool LineupSelectionEffectActive=>lineup?.SelectionEffectRoot!=null&&lineup.SelectionEffectRoot.gameObject.activeSelf;
        public bool LineupSelectionEffectReady=>LineupSelectionEffectActive&&lineup.SelectionEffectRenderer!=null&&lineup.SelectionEffectCore!=null&&lineup.SelectionEffectCoreRenderer!=null&&lineup.SelectionEffectCore.gameObject.activeSelf&&lineup.SelectionEffectDuration>0f;public int LineupSelectionEffectsPlayed{get;private set;}
        public int LineupSelectionEffectsEnded{get;private set;}public int LineupSelectionEffectRoleMask{get;private set;}public float LineupSelectionEffectPeakScale{get;private set;}
        public int ShowcaseRoleChanges{get;private set;}
        public int ShowcaseCosmeticChanges{get;private set;}
        public int ShowcaseActionsPlayed{get;private set;}
        public int ShowcaseAuthoredTriggersPlayed{get;private set;}
        public int ShowcaseRotations{get;private set;}
        public int ShowcaseZoomChanges{get;private set;}
        public int ShowcaseIdlePoses{get;private set;}
        /// <summary>
        /// Zoom and camera distance are read from whichever view the RawImage currently shows.
        /// </summary>
        public float ShowcaseZoom01=>lineupVisible?lineup?.Zoom01??0:showcase?.Zoom01??0;
        public float ShowcaseCameraDistance=>lineupVisible?(lineup==null?0:Vector3.Distance(lineup.Camera.transform.position,lineup.Root.position)):(showcase==null?0:Vector3.Distance(showcase.Camera.transform.position,showcase.Pivot.position));
        /// <summary>
        /// Counts inactive renderers too, so it reports whether a model was built, not whether it
        /// is drawn.
        /// </summary>
        public bool ShowcaseModelVisible=>showcase!=null&&showcase.Visual!=null&&showcase.Visual.GetComponentsInChildren<Renderer>(true).Length>0;
        public bool ShowcaseLightingReady=>showcase!=null&&showcase.Lights.Length==3&&showcase.Lights[0]!=null&&showcase.Lights[1]!=null&&showcase.Lights[2]!=null;
        public bool ShowcaseFramingReady
        {
            get
            {
                // Anchor-based framing check: every anchor must be in front of the camera and
                // within a 2.5% margin of the viewport edges.
                if(!TryGetShowcaseViewportBounds(out var bounds,out float depth))return false;
                return depth>0f&&bounds.x>=.025f&&bounds.y>=.025f&&bounds.z<=.975f&&bounds.w<=.975f;
            }
        }
        /// <summary>
        /// Format is min x/min y-max x/max y@nearest depth, in viewport units.
        /// </summary>
        public string ShowcaseFramingDiagnostic=>TryGetShowcaseViewportBounds(out var bounds,out float depth)?$"{bounds.x:0.000}/{bounds.y:0.000}-{bounds.z:0.000}/{bounds.w:0.000}@{depth:0.00}":"unavailable";
        public bool ShowcaseEquipmentIsolated
        {
            get
            {
                // Bram is exempt. Any other role fails if its hierarchy, inactive children
                // included, still holds a child named "Aegis Tower Shield".
                if(showcase==null||showcase.Role==HeroRoleId.Bram)return true;
                foreach(Transform child in showcase.Visual.GetComponentsInChildren<Transform>(true))if(child.name=="Aegis Tower Shield")return false;
                return true;
            }
        }
        /// <summary>
        /// Must run before Bind or BindShowcase, since both place every object relative to
        /// stageRoot. The local offset keeps the stage 1000 units below this component, away from
        /// whatever it sits in.
        /// </summary>
        public void Initialize() { stageRoot=new GameObject("ASCENT CHARACTER PREVIEW STAGE").transform; stageRoot.SetParent(transform,false); stageRoot.localPosition=new Vector3(0,-1000,0); }

        /// <summary>
        /// Small preview rendered at 384×256.
        /// </summary>
        public void Bind(HeroRoleDefinition role,RawImage target) { CreateSlot(role,target,false,new Vector2Int(384,256)); }
        /// <summary>
        /// The showcase slot and the lineup share one RawImage; this call leaves it showing the
        /// showcase texture, and SetShowcaseLineup swaps between the two. Mobile uses 512×640
        /// instead of 720×900. HeroShowcaseDrag receives this stage so drag input can call the
        /// public view methods.
        /// </summary>
        public void BindShowcase(RawImage target) { showcase=CreateSlot(HeroRoleCatalog.Get(HeroRoleId.Lumi),target,true,Application.isMobilePlatform?new Vector2Int(512,640):new Vector2Int(720,900)); lineup=CreatePartyLineup(target,Application.isMobilePlatform?new Vector2Int(512,640):new Vector2Int(720,900));target.texture=showcase.Texture;target.gameObject.AddComponent<HeroShowcaseDrag>().Initialize(this); }
        /// <summary>
        /// Builds the lineup 32 units left of the stage root: a pivot, model and pedestal per
        /// catalog entry, then the render target, camera, four lights and the hidden selection
        /// pulse. It finishes by configuring the models with the Origin cosmetic, placing the
        /// camera and syncing the enabled state.
        /// </summary>
        PartyLineup CreatePartyLineup(RawImage target,Vector2Int resolution)
        {
            Vector3 center=stageRoot.position+Vector3.left*32f;Transform root=new GameObject("Ixdetra Party Lineup").transform;root.SetParent(stageRoot,true);root.position=center;
            Transform[] pivots=new Transform[HeroRoleCatalog.All.Count];CharacterVisual[] visuals=new CharacterVisual[HeroRoleCatalog.All.Count];Renderer[] pedestals=new Renderer[HeroRoleCatalog.All.Count];
            Vector3[] basePositions=new Vector3[HeroRoleCatalog.All.Count];float[] selectionBlend=new float[HeroRoleCatalog.All.Count];
            for(int i=0;i<HeroRoleCatalog.All.Count;i++)
            {
                HeroRoleDefinition role=HeroRoleCatalog.All[i];
                // For i = 0, 1, 2 the pivots sit at x = 0.88, 0 and −0.88, with the middle one
                // 0.08 forward and the outer ones turned −8 and 8 degrees.
                // UpdateLineupSelectionPose rebuilds each pivot position every frame from
                // basePositions, so that array must hold this layout.
                Transform pivot=new GameObject(role.DisplayName+" Lineup Pivot").transform;pivot.SetParent(root,false);pivot.localPosition=new Vector3((1-i)*.88f,0f,i==1?.08f:0f);pivot.localRotation=Quaternion.Euler(0,i==0?-8:i==2?8:0,0);basePositions[i]=pivot.localPosition;
                var visualObject=new GameObject(role.DisplayName+" Lineup Model");visualObject.transform.SetParent(pivot,false);var visual=visualObject.AddComponent<CharacterVisual>();
                // Pedestals hang from the root, not the pivot, so the selection scale on a pivot
                // does not scale its pedestal. Their own size is set by RefreshLineupSelection.
                var pedestal=GameObject.CreatePrimitive(PrimitiveType.Cylinder);pedestal.name=role.DisplayName+" Lineup Pedestal";pedestal.transform.SetParent(root,false);pedestal.transform.localPosition=pivot.localPosition+Vector3.down*.48f;pedestal.transform.localScale=new Vector3(.92f,.08f,.92f);Destroy(pedestal.GetComponent<Collider>());
                pivots[i]=pivot;visuals[i]=visual;pedestals[i]=pedestal.GetComponent<Renderer>();
            }
            // Runs after every child exists, so the whole lineup, pedestals included, lands on the
            // preview layer.
            SetLayerRecursively(root.gameObject,PreviewLayer);
            // SupportedSamples receives the texture to choose a sample count. Create is then
            // called so the texture is allocated before the camera first renders to it.
            var texture=new RenderTexture(resolution.x,resolution.y,16,RenderTextureFormat.ARGB32){name="Ixdetra Party Lineup",antiAliasing=1,filterMode=FilterMode.Bilinear};texture.antiAliasing=PreviewRenderQuality.SupportedSamples(texture,Application.isMobilePlatform);texture.Create();
            // A field of view of 24 is the rest value that the selection pulse narrows and
            // EndLineupSelectionEffect restores. A far plane of 14 is the floor that
            // UpdateLineupDepthRange raises when the camera pulls back.
            var cameraObject=new GameObject("Ixdetra Party Lineup Camera");cameraObject.transform.SetParent(stageRoot,true);var camera=cameraObject.AddComponent<Camera>();camera.clearFlags=CameraClearFlags.SolidColor;camera.backgroundColor=new Color(.008f,.014f,.045f,1f);camera.cullingMask=int.MinValue;camera.fieldOfView=24f;camera.nearClipPlane=.1f;camera.farClipPlane=14f;camera.allowHDR=false;camera.allowMSAA=!Application.isMobilePlatform;camera.targetTexture=texture;camera.aspect=(float)resolution.x/resolution.y;camera.GetUniversalAdditionalCameraData().renderPostProcessing=false;
            // Order matters: lights 0 to 2 are the per-model keys, indexed by model index when
            // selection brightens one, and light 3 is the rim behind the lineup.
            Light[] lights={CreateLight("Lineup Lumi Key",center+new Vector3(2.2f,3.2f,2.7f),center+new Vector3(1.05f,.9f,0),7.2f,48),CreateLight("Lineup Bram Key",center+new Vector3(0f,3.6f,2.5f),center+new Vector3(0f,.95f,0),7.8f,46),CreateLight("Lineup Nox Key",center+new Vector3(-2.2f,3.2f,2.7f),center+new Vector3(-1.05f,.9f,0),7.4f,48),CreateLight("Lineup Rim",center+new Vector3(0f,2.7f,-1.8f),center+Vector3.up,5.4f,70)};
            // The Bram key is lerped 28% toward white; the rim gets a fixed cool blue that
            // EndLineupSelectionEffect also restores.
            lights[0].color=HeroRoleCatalog.Get(HeroRoleId.Lumi).AccentColor;lights[1].color=Color.Lerp(HeroRoleCatalog.Get(HeroRoleId.Bram).AccentColor,Color.white,.28f);lights[2].color=HeroRoleCatalog.Get(HeroRoleId.Nox).AccentColor;lights[3].color=new Color(.55f,.72f,1f);
            // The selection pulse is a flat glowing disc. A darker, slightly taller core disc sits
            // inside it. Both start inactive until PlayLineupSelectionEffect shows them.
            var selectionEffect=GameObject.CreatePrimitive(PrimitiveType.Cylinder);selectionEffect.name="Lineup Selection Ground Pulse";selectionEffect.transform.SetParent(root,false);
            selectionEffect.transform.localScale=new Vector3(.35f,.008f,.35f);Destroy(selectionEffect.GetComponent<Collider>());SetLayerRecursively(selectionEffect,PreviewLayer);Renderer selectionRenderer=selectionEffect.GetComponent<Renderer>();RuntimeMaterials.ApplyGlow(selectionRenderer,HeroRoleCatalog.Get(HeroRoleId.Lumi).AccentColor,1.8f);selectionEffect.SetActive(false);
            var selectionCore=GameObject.CreatePrimitive(PrimitiveType.Cylinder);selectionCore.name="Lineup Selection Pulse Core";selectionCore.transform.SetParent(root,false);
            selectionCore.transform.localScale=new Vector3(.24f,.009f,.24f);Destroy(selectionCore.GetComponent<Collider>());SetLayerRecursively(selectionCore,PreviewLayer);Renderer coreRenderer=selectionCore.GetComponent<Renderer>();RuntimeMaterials.ApplyTint(coreRenderer,new Color(.012f,.016f,.055f));selectionCore.SetActive(false);
            // Configuration needs the finished PartyLineup. The camera is placed before enabled
            // state is synced, so the first enabled frame already renders from the right pose.
            PartyLineup result=new PartyLineup(root,pivots,visuals,pedestals,basePositions,selectionBlend,selectionEffect.transform,selectionRenderer,selectionCore.transform,coreRenderer,camera,lights,texture,target);ConfigureLineup(result,IxdetraCosmeticId.Origin);UpdateLineupCamera(result);UpdateLineupEnabled(result);return result;
        }
        /// <summary>
        /// Rebuilds all three models with one cosmetic. The layer is reapplied after Configure
        /// because Configure builds a new model under each visual.
        /// </summary>
        void ConfigureLineup(PartyLineup target,IxdetraCosmeticId cosmetic)
        {
            if(target==null)return;target.Cosmetic=cosmetic;
            for(int i=0;i<target.Visuals.Length;i++)
            {
                HeroRoleDefinition role=HeroRoleCatalog.All[i];target.Visuals[i].Configure(role,cosmetic);SetLayerRecursively(target.Pivots[i].gameObject,PreviewLayer);PoseShowcaseEquipment(target.Visuals[i],role.Id);
                // Pedestal tint mixes a dark base with 48% of the role's cosmetic accent.
                // RefreshLineupSelection then overrides it with 82% or 38% by selection.
                RuntimeMaterials.ApplyTint(target.Pedestals[i],Color.Lerp(new Color(.025f,.035f,.085f),IxdetraCosmeticCatalog.Accent(role,cosmetic),.48f));
                target.Visuals[i].PlayIdle();
            }
            // Runs after PlayIdle, so the selected model ends in its selection pose and the others
            // in companion idle, not in plain idle.
            RefreshLineupSelection(target);PresentLineupSelectionPose(target);
        }
        /// <summary>
        /// Each new slot is placed 8 units right of the previous one (slots.Count × 8), so slot
        /// scenes never overlap. Camera and lights are built around that centre.
        /// </summary>
        PreviewSlot CreateSlot(HeroRoleDefinition role,RawImage target,bool isShowcase,Vector2Int resolution)
        {
            int index=slots.Count;
            var center=stageRoot.position+Vector3.right*index*8f;
            Transform pivot=new GameObject(role.DisplayName+(isShowcase?" Showcase Pivot":" Preview Pivot")).transform;pivot.SetParent(stageRoot,true);pivot.position=center;
            var visualObject=new GameObject(role.DisplayName+(isShowcase?" Showcase Model":" Preview Model"));visualObject.transform.SetParent(pivot,false);
            var visual=visualObject.AddComponent<CharacterVisual>();SetLayerRecursively(pivot.gameObject,PreviewLayer);
            // The showcase pedestal is wider and thicker (1.65 × 0.1) than a small preview's (1.35
            // × 0.08).
            var pedestal=GameObject.CreatePrimitive(PrimitiveType.Cylinder);pedestal.name=role.DisplayName+" Preview Pedestal";pedestal.transform.SetParent(stageRoot,true);pedestal.transform.position=center+Vector3.down*.48f;pedestal.transform.localScale=isShowcase?new Vector3(1.65f,.1f,1.65f):new Vector3(1.35f,.08f,1.35f);Destroy(pedestal.GetComponent<Collider>());SetLayerRecursively(pedestal,PreviewLayer);var pedestalRenderer=pedestal.GetComponent<Renderer>();
            var texture=new RenderTexture(resolution.x,resolution.y,16,RenderTextureFormat.ARGB32){name=role.DisplayName+(isShowcase?" Interactive Showcase":" Character Preview"),antiAliasing=1,filterMode=FilterMode.Bilinear};
            // The RawImage is bound at once, so the target shows this texture even before the
            // first render.
            texture.antiAliasing=PreviewRenderQuality.SupportedSamples(texture,Application.isMobilePlatform);texture.Create();target.texture=texture;target.color=Color.white;
            // This is the starting view. For the showcase, ConfigureSlot's call to
            // UpdateShowcaseCamera replaces it with per-role values.
            var cameraObject=new GameObject(role.DisplayName+(isShowcase?" Showcase Camera":" Preview Camera"));cameraObject.transform.SetParent(stageRoot,true);cameraObject.transform.position=center+(isShowcase?new Vector3(0,1.32f,4.2f):new Vector3(0,1.4f,4.8f));cameraObject.transform.LookAt(center+Vector3.up*(isShowcase?.9f:.85f));
            var camera=cameraObject.AddComponent<Camera>();camera.clearFlags=CameraClearFlags.SolidColor;camera.backgroundColor=isShowcase?new Color(.008f,.014f,.045f,1f):new Color(.018f,.024f,.06f,1f);camera.cullingMask=int.MinValue;camera.fieldOfView=isShowcase?30f:35f;camera.nearClipPlane=.1f;camera.farClipPlane=12f;camera.allowHDR=false;camera.allowMSAA=!Application.isMobilePlatform;camera.targetTexture=texture;camera.aspect=(float)resolution.x/resolution.y;camera.GetUniversalAdditionalCameraData().renderPostProcessing=false;
            // Light order is key, rim, fill. ConfigureSlot writes Lights[0..2] in that same order.
            Light[] lights={CreateLight(role.DisplayName+" Preview Key",center+new Vector3(-2,3.5f,2.5f),center+Vector3.up*.75f,7.2f,55),CreateLight(role.DisplayName+" Preview Rim",center+new Vector3(2.2f,2.4f,-.8f),center+Vector3.up,isShowcase?5.2f:2.4f,62),CreateLight(role.DisplayName+" Preview Fill",center+new Vector3(0,1.7f,3.2f),center+Vector3.up*.95f,isShowcase?2.5f:1.4f,78)};
            // ConfigureSlot runs before the launch effect is attached. launchEffect is a single
            // field, so building another showcase slot would replace it.
            var slot=new PreviewSlot(role.Id,pivot,visual,camera,lights,texture,target,pedestalRenderer,isShowcase);slots.Add(slot);ConfigureSlot(slot,role);if(isShowcase)CreateShowcaseLaunchEffect(slot);UpdateSlotEnabled(slot);return slot;
        }
        /// <summary>
        /// Parts 0 and 1 are cylinders, part 2 is a sphere and parts 3 to 5 are cubes. The rift
        /// hangs from the showcase pivot, so it yaws with the model. It starts hidden with a cyan
        /// glow, which PlayShowcaseLaunchEffect retints per role.
        /// </summary>
        void CreateShowcaseLaunchEffect(PreviewSlot slot)
        {
            Transform root=new GameObject("Showcase Launch Rift").transform;root.SetParent(slot.Pivot,false);
            Transform[] parts=new Transform[6];Renderer[] renderers=new Renderer[6];
            for(int i=0;i<parts.Length;i++)
            {
                var part=GameObject.CreatePrimitive(i<2?PrimitiveType.Cylinder:i==2?PrimitiveType.Sphere:PrimitiveType.Cube);
                part.name=i==0?"Launch Ground Rift":i==1?"Launch Energy Halo":i==2?"Launch Role Core":$"Launch Rift Shard {i-2}";part.transform.SetParent(root,false);var collider=part.GetComponent<Collider>();if(collider!=null)Destroy(collider);
                parts[i]=part.transform;renderers[i]=part.GetComponent<Renderer>();RuntimeMaterials.ApplyGlow(renderers[i],new Color(.28f,.85f,1f),i==2?2.2f:1.35f);
            }
            SetLayerRecursively(root.gameObject,PreviewLayer);root.gameObject.SetActive(false);launchEffect=new ShowcaseLaunchEffect(root,parts,renderers);
        }
        /// <summary>
        /// Counts every call, failed ones too. Reading renderer.material creates each renderer's
        /// material instance now rather than on first play. A missing material or shader makes the
        /// prewarm fail.
        /// </summary>
        public bool PrewarmShowcaseLaunch()
        {
            ShowcaseLaunchPrewarmCount++;if(!ValidateShowcaseLaunchEffect())return false;
            foreach(Renderer renderer in launchEffect.Renderers){Material material=renderer!=null?renderer.material:null;if(material==null||material.shader==null)return false;}
            return true;
        }
        /// <summary>
        /// Makes a shadowless spot light with range 10 that lights the preview layer only, aimed at
        /// target.
        /// </summary>
        Light CreateLight(string name,Vector3 position,Vector3 target,float intensity,float angle)
        {
            var lightObject=new GameObject(name);lightObject.transform.SetParent(stageRoot,true);lightObject.transform.position=position;lightObject.transform.LookAt(target);
            var light=lightObject.AddComponent<Light>();light.type=LightType.Spot;light.range=10;light.spotAngle=angle;light.intensity=intensity;light.cullingMask=int.MinValue;light.shadows=LightShadows.None;return light;
        }
        /// <summary>
        /// Rebuilds the model for the role and optional cosmetic, renames the pivot and reapplies
        /// the layer. The pedestal is tinted toward the cosmetic accent: 42% for the showcase, 28%
        /// for small previews.
        /// </summary>
        void ConfigureSlot(PreviewSlot slot,HeroRoleDefinition role,IxdetraCosmeticId? cosmeticOverride=null)
        {
            slot.Role=role.Id;slot.Visual.Configure(role,cosmeticOverride);slot.Pivot.name=role.DisplayName+(slot.IsShowcase?" Showcase Pivot":" Preview Pivot");SetLayerRecursively(slot.Pivot.gameObject,PreviewLayer);var accent=IxdetraCosmeticCatalog.Accent(role,slot.Visual.CosmeticId);RuntimeMaterials.ApplyTint(slot.Pedestal,Color.Lerp(new Color(.025f,.035f,.085f),accent,slot.IsShowcase?.42f:.28f));
            // Key and fill come straight from RolePreviewLighting. The showcase rim is also pulled
            // 38% toward the cosmetic accent, so the rim follows cosmetic changes.
            var lighting=RolePreviewLighting.For(role.Id,slot.IsShowcase);slot.Lights[0].color=lighting.KeyColor;slot.Lights[0].intensity=lighting.KeyIntensity;slot.Lights[1].color=slot.IsShowcase?Color.Lerp(lighting.RimColor,accent,.38f):lighting.RimColor;slot.Lights[1].intensity=lighting.RimIntensity;slot.Lights[2].color=lighting.FillColor;slot.Lights[2].intensity=lighting.FillIntensity;
            if(slot.IsShowcase)
            {
                // Per-role camera base for the showcase (distance, height, look height): Lumi and
                // any unlisted role 3.65/1.3/0.9, Bram 5.2/1.3/1.03, Nox 5.25/1.42/1.15.
                // UpdateShowcaseCamera then applies the current zoom and arms the mesh fit.
                PoseShowcaseEquipment(slot.Visual,role.Id);slot.BaseCameraDistance=role.Id==HeroRoleId.Nox?5.25f:role.Id==HeroRoleId.Bram?5.2f:3.65f;slot.CameraHeight=role.Id==HeroRoleId.Nox?1.42f:1.3f;slot.LookHeight=role.Id==HeroRoleId.Nox?1.15f:role.Id==HeroRoleId.Bram?1.03f:.9f;UpdateShowcaseCamera();
            }
        }
        /// <summary>
        /// Used by both the showcase slot and the lineup models. It gives Bram's shield a fixed
        /// pose and leaves every other role unchanged.
        /// </summary>
        static void PoseShowcaseEquipment(CharacterVisual visual,HeroRoleId role)
        {
            if(role!=HeroRoleId.Bram||visual==null)return;
            // The shield is moved under the model profile when there is one, so the local pose
            // below is relative to that transform. Roles other than Bram are left untouched. The
            // model that Configure replaced is inactive until its Destroy lands at the end of the
            // frame, so the profile is taken from the active model and the shield from within it.
            CharacterModelProfile profile=visual.GetComponentInChildren<CharacterModelProfile>(false);
            Transform shield=null;foreach(Transform child in (profile!=null?profile.transform:visual.transform).GetComponentsInChildren<Transform>(true))if(child.name=="Aegis Tower Shield"){shield=child;break;}
            if(shield==null)return;
            shield.SetParent(profile!=null?profile.transform:visual.transform,false);
            // These values are in the space of the parent chosen just above, so changing which
            // transform becomes the parent moves where the shield lands.
            shield.localPosition=new Vector3(.62f,.82f,.08f);shield.localRotation=Quaternion.Euler(0f,-10f,8f);shield.localScale=new Vector3(.28f,.45f,.06f);
        }
        /// <summary>
        /// Switching role resets yaw to 0 and zoom to 0.5 before the rebuild, then replays idle.
        /// </summary>
        public void SetShowcaseRole(HeroRoleId role,IxdetraCosmeticId? cosmeticOverride=null){if(showcase==null)return;showcase.ManualYaw=0;showcase.Zoom01=.5f;ConfigureSlot(showcase,HeroRoleCatalog.Get(role),cosmeticOverride);PlayShowcaseIdle();ShowcaseRoleChanges++;}
        /// <summary>
        /// Cosmetics outside the catalog range are ignored. Yaw and zoom are saved and restored
        /// around the rebuild, so changing skin keeps the user's view. The lineup receives the same
        /// cosmetic, so both views match.
        /// </summary>
        public void SetShowcaseCosmetic(IxdetraCosmeticId cosmetic){if(showcase!=null&&cosmetic>=0&&(int)cosmetic<IxdetraCosmeticCatalog.All.Count){float yaw=showcase.ManualYaw;float zoom=showcase.Zoom01;ConfigureSlot(showcase,HeroRoleCatalog.Get(showcase.Role),cosmetic);ConfigureLineup(lineup,cosmetic);showcase.ManualYaw=yaw;showcase.Zoom01=zoom;UpdateShowcaseCamera();PlayShowcaseIdle();ShowcaseCosmeticChanges++;}}
        /// <summary>
        /// Hiding the lineup ends its pulse first, which restores its FOV and light levels. The
        /// RawImage texture then swaps, and both enabled states are recomputed so only one camera
        /// renders.
        /// </summary>
        public void SetShowcaseLineup(bool value){if(lineup==null||showcase==null)return;if(!value)EndLineupSelectionEffect(lineup);lineupVisible=value;showcase.Target.texture=value?lineup.Texture:showcase.Texture;UpdateSlotEnabled(showcase);UpdateLineupEnabled(lineup);}
        public void SetLineupSelection(HeroRoleId role)
        {
            // Role ids outside the catalog range are ignored.
            if(lineup==null||(int)role<0||(int)role>=HeroRoleCatalog.All.Count)return;
            lineup.SelectedRole=role;
            // Order: pedestal and light highlight, then poses, then the pulse. The depth mask is
            // not set here; UpdateLineupSelectionPose sets it once the eased move has finished.
            RefreshLineupSelection(lineup);
            PresentLineupSelectionPose(lineup);
            PlayLineupSelectionEffect(lineup,role);
            LineupSelectionChanges++;
            LineupSelectionDepthTransitions++;
        }

        /// <summary>
        /// Readies the showcase for a role launch. The lineup is hidden first, so the showcase
        /// camera is the active one.
        /// </summary>
        public void PrepareShowcaseLaunch(HeroRoleId role,IxdetraCosmeticId cosmetic)
        {
            // SetShowcaseRole resets zoom to 0.5, which the next line raises to 0.62. With no
            // showcase the method returns before any launch counters change.
            SetShowcaseLineup(false);SetShowcaseRole(role,cosmetic);if(showcase==null)return;
            showcase.ManualYaw=0;showcase.Zoom01=.62f;UpdateShowcaseCamera();
            // Role-specific launch action: Lumi dashes, Bram plays a skill, and every other role
            // plays attack 3.
            switch(role)
            {
                case HeroRoleId.Lumi:PlayShowcaseAction(visual=>visual.PlayDash(false));break;
                case HeroRoleId.Bram:PlayShowcaseAction(visual=>visual.PlaySkill());break;
                default:PlayShowcaseAction(visual=>visual.PlayAttack(3));break;
            }
            ShowcaseLaunchRole=role;ShowcaseLaunchCosmetic=cosmetic;ShowcaseLaunchPoses++;PlayShowcaseLaunchEffect(role);
        }
        /// <summary>
        /// Retints the rift with the role accent darkened 38% toward black. The core (part 2) is
        /// lighter and glows at 1.05 against 0.42 for the rest.
        /// </summary>
        void PlayShowcaseLaunchEffect(HeroRoleId role)
        {
            if(!ValidateShowcaseLaunchEffect())return;
            Color accent=HeroRoleCatalog.Get(role).AccentColor,deep=Color.Lerp(accent,Color.black,.38f);
            launchEffect.Role=role;launchEffect.Elapsed=0;launchEffect.Duration=1.15f;launchEffect.Root.localPosition=Vector3.zero;launchEffect.Root.localRotation=Quaternion.identity;
            for(int i=0;i<launchEffect.Renderers.Length;i++)RuntimeMaterials.ApplyGlow(launchEffect.Renderers[i],i==2?Color.Lerp(deep,accent,.35f):deep,i==2?1.05f:.42f);
            launchEffect.Root.gameObject.SetActive(true);ShowcaseLaunchEffectsPlayed++;ShowcaseLaunchEffectRoleMask|=1<<(int)role;ShowcaseLaunchPeakParts=Mathf.Max(ShowcaseLaunchPeakParts,launchEffect.Parts.Length);
            // The effect is posed at half its duration, where arc = 1 and the parts reach full
            // size, so FrameShowcaseLaunchCamera fits the peak. It is then rewound to 0.
            // StabilizeShowcaseMeshFraming skips while the effect is active, so this framing holds
            // for the full 1.15 s.
            launchEffect.Elapsed=launchEffect.Duration*.5f;UpdateShowcaseLaunchEffect(0);FrameShowcaseLaunchCamera((float)showcase.Texture.width/showcase.Texture.height,true);launchEffect.Elapsed=0;UpdateShowcaseLaunchEffect(0);
        }
        /// <summary>
        /// Does nothing when the rift is already hidden, so the ended counter only counts real
        /// endings.
        /// </summary>
        public void EndShowcaseLaunchEffect()
        {
            if(launchEffect?.Root==null||!launchEffect.Root.gameObject.activeSelf)return;
            launchEffect.Root.gameObject.SetActive(false);ShowcaseLaunchEffectsEnded++;
        }
        /// <summary>
        /// Sets every part's transform from progress (0 to 1) and arc = sin(progress·π), which
        /// peaks at 1 midway. Values are absolute, so missed frames do not accumulate error.
        /// </summary>
        void UpdateShowcaseLaunchEffect(float deltaTime)
        {
            if(launchEffect?.Root==null||!launchEffect.Root.gameObject.activeSelf)return;
            launchEffect.Elapsed+=Mathf.Max(0,deltaTime);
            float progress=Mathf.Clamp01(launchEffect.Elapsed/Mathf.Max(.01f,launchEffect.Duration));
            float arc=Mathf.Sin(progress*Mathf.PI);
            launchEffect.Parts[0].localPosition=new Vector3(0,-.455f,.08f);
            // The ground rift grows linearly from 0.2 to 0.92 wide, just under the pivot.
            launchEffect.Parts[0].localScale=new Vector3(.2f+progress*.72f,.006f,.2f+progress*.72f);
            // The halo rises from −0.12 to 1.03, is widest at mid-effect and spins 90 degrees in
            // total for Bram and 220 for the others.
            launchEffect.Parts[1].localPosition=new Vector3(0,-.12f+progress*1.15f,.12f);
            launchEffect.Parts[1].localScale=new Vector3(.14f+arc*.38f,.005f,.14f+arc*.38f);
            launchEffect.Parts[1].localRotation=Quaternion.Euler(0,progress*(launchEffect.Role==HeroRoleId.Bram?90:220),0);
            launchEffect.Parts[2].localPosition=new Vector3(0,.78f+arc*.14f,.14f);launchEffect.Parts[2].localScale=Vector3.one*(.045f+arc*(launchEffect.Role==HeroRoleId.Bram?.105f:.075f));
            for(int i=3;i<launchEffect.Parts.Length;i++)
            {
                // The three shards start 120 degrees apart and turn a total of 420 degrees for
                // Lumi, 90 for Bram and −280 for others.
                int index=i-3;float angle=index*120f+progress*(launchEffect.Role==HeroRoleId.Lumi?420f:launchEffect.Role==HeroRoleId.Bram?90f:-280f);
                // Bram's shard radius is a fixed 0.62. Other roles start at 0.42 and widen by arc
                // × 0.32, reaching 0.74 mid-effect.
                float radius=launchEffect.Role==HeroRoleId.Bram?.62f:.42f+arc*.32f;float radians=angle*Mathf.Deg2Rad;
                // Shard heights are staggered at 0.35, 0.75 and 1.15, each lifted by up to 0.18 at
                // the arc peak.
                launchEffect.Parts[i].localPosition=new Vector3(Mathf.Cos(radians)*radius,.35f+index*.4f+arc*.18f,.18f+Mathf.Sin(radians)*radius);
                launchEffect.Parts[i].localRotation=Quaternion.Euler(angle*.35f,angle,launchEffect.Role==HeroRoleId.Bram?45:progress*180);
                launchEffect.Parts[i].localScale=launchEffect.Role==HeroRoleId.Bram?new Vector3(.055f,.16f,.035f)*(1+arc*.22f):new Vector3(.018f,.16f,.018f)*(1+arc*.35f);
            }
            // Hides the rift on the frame progress reaches 1, after 1.15 s of unscaled time.
            if(progress>=1f)EndShowcaseLaunchEffect();
        }
        /// <summary>
        /// Requires exactly six parts and six renderers, none null; the launch methods rely on
        /// those indices.
        /// </summary>
        bool ValidateShowcaseLaunchEffect()
        {
            if(launchEffect?.Root==null||launchEffect.Parts==null||launchEffect.Renderers==null||launchEffect.Parts.Length!=6||launchEffect.Renderers.Length!=6)return false;
            for(int i=0;i<launchEffect.Parts.Length;i++)if(launchEffect.Parts[i]==null||launchEffect.Renderers[i]==null)return false;
            return true;
        }
        /// <summary>
        /// Places the camera at the role's base pose, then moves it along its view axis so the
        /// anchor height fills about 54% of the viewport. It recentres vertically and pulls back if
        /// the whole composition exceeds 90%. With record false it only moves the camera.
        /// </summary>
        void FrameShowcaseLaunchCamera(float aspect,bool record)
        {
            if(showcase?.Camera==null||showcase.Pivot==null)return;
            Camera camera=showcase.Camera;camera.aspect=Mathf.Max(.2f,aspect);
            float distance=showcase.BaseCameraDistance;
            camera.transform.position=showcase.Pivot.position+new Vector3(0,showcase.CameraHeight,distance);
            camera.transform.LookAt(showcase.Pivot.position+Vector3.up*showcase.LookHeight);
            if(TryGetShowcaseViewportBounds(out var heroBounds,out float heroDepth))
            {
                float currentHeight=Mathf.Max(.01f,heroBounds.w-heroBounds.y);
                // Apparent height scales inversely with distance. Example: base 3.65 and measured
                // height 0.45 give 3.65 × 0.45 / 0.54 ≈ 3.04, within the 2.05 to 4.8 clamp, so the
                // camera moves 0.61 closer.
                float adaptiveDistance=Mathf.Clamp(distance*currentHeight/.54f,2.05f,4.8f);
                camera.transform.position-=camera.transform.forward*(adaptiveDistance-distance);distance=adaptiveDistance;
            }
            CenterLaunchComposition(camera,distance);
            if(TryGetShowcaseLaunchCompositionBounds(out var compositionBounds,out _))
            {
                // Span is the larger extent over 0.9. Example: a composition 0.99 tall gives 1.1,
                // so the camera backs off by distance × 0.1 × 1.08, slightly more than needed, and
                // then recentres.
                float viewportSpan=Mathf.Max((compositionBounds.z-compositionBounds.x)/.9f,(compositionBounds.w-compositionBounds.y)/.9f);
                if(viewportSpan>1f)
                {
                    float requiredIncrease=distance*(viewportSpan-1f)*1.08f;
                    camera.transform.position-=camera.transform.forward*requiredIncrease;
                    distance+=requiredIncrease;
                    CenterLaunchComposition(camera,distance);
                }
            }
            // Only recording calls publish the framing properties; ProbeShowcaseLaunchAspects
            // frames without recording.
            if(!record)return;
            bool heroReady=TryGetShowcaseViewportBounds(out var bounds,out float depth);
            bool compositionReady=TryGetShowcaseLaunchCompositionBounds(out var composition,out float compositionDepth);
            ShowcaseLaunchHeroHeight=heroReady?bounds.w-bounds.y:0;
            ShowcaseLaunchHeroCenter=heroReady?new Vector2((bounds.x+bounds.z)*.5f,(bounds.y+bounds.w)*.5f):new Vector2(.5f,.5f);
            // Launch framing passes when the hero spans 38% to 70% of the viewport height and the
            // full composition stays within a 3.5% margin in front of the camera.
            ShowcaseLaunchFramingReady=heroReady&&compositionReady&&depth>0&&compositionDepth>0&&ShowcaseLaunchHeroHeight>=.38f&&ShowcaseLaunchHeroHeight<=.70f&&composition.x>=.035f&&composition.y>=.035f&&composition.z<=.965f&&composition.w<=.965f;
            ShowcaseLaunchFramingDiagnostic=compositionReady?$"hero:{ShowcaseLaunchHeroHeight:0.000} composition:{composition.x:0.000}/{composition.y:0.000}-{composition.z:0.000}/{composition.w:0.000}@{compositionDepth:0.00} aspect:{aspect:0.000}":"unavailable";
        }
        /// <summary>
        /// Moves the camera only vertically. verticalSpan is the frustum height at that distance.
        /// If the composition centre sits at 0.4, the camera drops 0.1 × span, which raises the
        /// content toward 0.5.
        /// </summary>
        void CenterLaunchComposition(Camera camera,float distance)
        {
            if(!TryGetShowcaseLaunchCompositionBounds(out var bounds,out _))return;
            float desiredY=(bounds.y+bounds.w)*.5f;
            float verticalSpan=2f*distance*Mathf.Tan(camera.fieldOfView*.5f*Mathf.Deg2Rad);
            camera.transform.position-=camera.transform.up*((.5f-desiredY)*verticalSpan);
        }
        /// <summary>
        /// Gathers the pedestal's box corners, the six rift renderers' corners and up to eight
        /// profile anchors. At least 16 samples are needed, two boxes' worth, before the result
        /// counts.
        /// </summary>
        bool TryGetShowcaseLaunchCompositionBounds(out Vector4 viewportBounds,out float minimumDepth)
        {
            viewportBounds=new Vector4(1,1,0,0);minimumDepth=float.MaxValue;
            if(showcase?.Camera==null||launchEffect?.Renderers==null)return false;
            int sampled=0;
            if(showcase.Pedestal!=null)SampleRendererBounds(showcase.Camera,showcase.Pedestal,ref viewportBounds,ref minimumDepth,ref sampled);
            foreach(Renderer renderer in launchEffect.Renderers)if(renderer!=null)SampleRendererBounds(showcase.Camera,renderer,ref viewportBounds,ref minimumDepth,ref sampled);
            CharacterModelProfile profile=showcase.Visual!=null?showcase.Visual.GetComponentInChildren<CharacterModelProfile>(true):null;
            if(profile!=null)
            {
                Transform[] anchors={profile.GroundAnchor,profile.HeadAnchor,profile.LeftHandSocket,profile.RightHandSocket,profile.LeftFootSocket,profile.RightFootSocket,profile.LeftWeaponTip,profile.RightWeaponTip};
                foreach(Transform anchor in anchors)
                {
                    if(anchor==null)continue;
                    Vector3 viewport=showcase.Camera.WorldToViewportPoint(anchor.position);
                    SampleViewport(viewport,ref viewportBounds,ref minimumDepth);sampled++;
                }
            }
            return sampled>=16;
        }
        /// <summary>
        /// Projects all eight corners of the renderer's world-space bounding box and counts each as
        /// a sample.
        /// </summary>
        static void SampleRendererBounds(Camera camera,Renderer renderer,ref Vector4 viewportBounds,ref float minimumDepth,ref int sampled)
        {
            Bounds bounds=renderer.bounds;Vector3 center=bounds.center,extents=bounds.extents;
            for(int x=-1;x<=1;x+=2)for(int y=-1;y<=1;y+=2)for(int z=-1;z<=1;z+=2)
            {
                Vector3 viewport=camera.WorldToViewportPoint(center+Vector3.Scale(extents,new Vector3(x,y,z)));
                SampleViewport(viewport,ref viewportBounds,ref minimumDepth);sampled++;
            }
        }
        /// <summary>
        /// Widens min/max x and y and keeps the nearest depth. Bounds start at (1,1,0,0), so the
        /// first sample sets every edge.
        /// </summary>
        static void SampleViewport(Vector3 viewport,ref Vector4 viewportBounds,ref float minimumDepth)
        {
            viewportBounds.x=Mathf.Min(viewportBounds.x,viewport.x);viewportBounds.y=Mathf.Min(viewportBounds.y,viewport.y);
            viewportBounds.z=Mathf.Max(viewportBounds.z,viewport.x);viewportBounds.w=Mathf.Max(viewportBounds.w,viewport.y);
            minimumDepth=Mathf.Min(minimumDepth,viewport.z);
        }
        /// <summary>
        /// Runs only while the rift is showing. It reframes at 16:9 (bit 0) and 20:9 (bit 1)
        /// without recording, checks the margins and a 38% hero height, then restores the camera's
        /// pose and aspect. It returns true only when both aspects pass.
        /// </summary>
        public bool ProbeShowcaseLaunchAspects()
        {
            if(!ShowcaseLaunchEffectActive||showcase?.Camera==null)return false;
            Camera camera=showcase.Camera;Vector3 position=camera.transform.position;Quaternion rotation=camera.transform.rotation;float aspect=camera.aspect;
            float[] aspects={1280f/720f,20f/9f};ShowcaseLaunchAspectMask=0;
            for(int i=0;i<aspects.Length;i++)
            {
                FrameShowcaseLaunchCamera(aspects[i],false);
                bool ready=TryGetShowcaseLaunchCompositionBounds(out var bounds,out float depth)&&depth>0&&bounds.x>=.035f&&bounds.y>=.035f&&bounds.z<=.965f&&bounds.w<=.965f&&TryGetShowcaseViewportBounds(out var heroBounds,out _)&&heroBounds.w-heroBounds.y>=.38f;
                if(ready)ShowcaseLaunchAspectMask|=1<<i;
            }
            camera.aspect=aspect;camera.transform.position=position;camera.transform.rotation=rotation;return ShowcaseLaunchAspectMask==3;
        }
        /// <summary>
        /// The selected pedestal grows to 1.08 wide (others 0.92), takes an 82% accent tint (others
        /// 38%) and its key light is set to 9.6 (others 5.6). ValidateLineupSelectionHighlight
        /// checks against thresholds just inside these values. The rim, index 3, is left alone.
        /// </summary>
        void RefreshLineupSelection(PartyLineup target)
        {
            if(target?.Pedestals==null)return;
            for(int i=0;i<target.Pedestals.Length;i++)
            {
                bool selected=i==(int)target.SelectedRole;var role=HeroRoleCatalog.All[i];Renderer pedestal=target.Pedestals[i];
                pedestal.transform.localScale=selected?new Vector3(1.08f,.115f,1.08f):new Vector3(.92f,.08f,.92f);
                RuntimeMaterials.ApplyTint(pedestal,Color.Lerp(new Color(.025f,.035f,.085f),IxdetraCosmeticCatalog.Accent(role,target.Cosmetic),selected?.82f:.38f));
                if(i<target.Lights.Length)target.Lights[i].intensity=selected?9.6f:5.6f;
            }
        }

        /// <summary>
        /// The selected model plays its selection pose and the rest play companion idle. Null
        /// visuals are skipped.
        /// </summary>
        void PresentLineupSelectionPose(PartyLineup target)
        {
            if(target?.Visuals==null)return;
            for(int i=0;i<target.Visuals.Length;i++)
            {
                CharacterVisual visual=target.Visuals[i];if(visual==null)continue;
                if(i==(int)target.SelectedRole)visual.PlayLineupSelectionPose();else visual.PlayLineupCompanionIdle();
            }
        }

        /// <summary>
        /// Restarts the pulse from zero even while one is running, coloured by the role's cosmetic
        /// accent. The core is tinted just 12% toward that accent. CombatFeedback is also notified
        /// with the role.
        /// </summary>
        void PlayLineupSelectionEffect(PartyLineup target,HeroRoleId role)
        {
            if(target?.SelectionEffectRoot==null||target.SelectionEffectRenderer==null)return;
            target.SelectionEffectRole=role;target.SelectionEffectElapsed=0;target.SelectionEffectDuration=.52f;
            Color accent=IxdetraCosmeticCatalog.Accent(HeroRoleCatalog.Get(role),target.Cosmetic);
            RuntimeMaterials.ApplyGlow(target.SelectionEffectRenderer,accent,1.2f);RuntimeMaterials.ApplyTint(target.SelectionEffectCoreRenderer,Color.Lerp(new Color(.012f,.016f,.055f),accent,.12f));target.SelectionEffectCore.gameObject.SetActive(true);
            target.SelectionEffectRoot.gameObject.SetActive(true);LineupSelectionEffectsPlayed++;LineupSelectionEffectRoleMask|=1<<(int)role;CombatFeedback.PlayLineupSelection(role);
        }

        /// <summary>
        /// Only acts on an active pulse. It restores everything the pulse animated: FOV 24,
        /// selected key 9.6, other keys 5.6, rim 5.4 and the rim's blue.
        /// </summary>
        void EndLineupSelectionEffect(PartyLineup target)
        {
            if(target?.SelectionEffectRoot==null||!target.SelectionEffectRoot.gameObject.activeSelf)return;
            target.SelectionEffectRoot.gameObject.SetActive(false);if(target.SelectionEffectCore!=null)target.SelectionEffectCore.gameObject.SetActive(false);target.SelectionEffectElapsed=target.SelectionEffectDuration;
            if(target.Camera!=null)target.Camera.fieldOfView=24f;
            for(int i=0;i<target.Lights.Length;i++)target.Lights[i].intensity=i==(int)target.SelectedRole?9.6f:i<3?5.6f:5.4f;
            if(target.Lights.Length>3)target.Lights[3].color=new Color(.55f,.72f,1f);
            LineupSelectionEffectsEnded++;
        }

        /// <summary>
        /// Saves the view currently shown (lineup or showcase) as a PNG. The camera renders once on
        /// demand so the pixels are current. ReadPixels reads RenderTexture.active, which is
        /// swapped in and restored in finally. It returns true only if a non-empty file exists.
        /// </summary>
        public bool CaptureShowcase(string path)
        {
            RenderTexture texture=lineupVisible?lineup?.Texture:showcase?.Texture;Camera camera=lineupVisible?lineup?.Camera:showcase?.Camera;
            if(texture==null||camera==null||string.IsNullOrWhiteSpace(path))return false;
            var previous=RenderTexture.active;
            try
            {
                // Creates the target folder when the path has one; a bare file name writes to the
                // working directory.
                string directory=System.IO.Path.GetDirectoryName(path);if(!string.IsNullOrWhiteSpace(directory))System.IO.Directory.CreateDirectory(directory);
                camera.Render();
                RenderTexture.active=texture;Texture2D copy=new Texture2D(texture.width,texture.height,TextureFormat.RGB24,false);copy.ReadPixels(new Rect(0,0,texture.width,texture.height),0,0);copy.Apply(false,false);
                System.IO.File.WriteAllBytes(path,copy.EncodeToPNG());Destroy(copy);return System.IO.File.Exists(path)&&new System.IO.FileInfo(path).Length>0;
            }
            finally{RenderTexture.active=previous;}
        }
        /// <summary>
        /// Coroutine that resizes the window through four sizes and checks both views at each, for
        /// eight cases. It logs each case, restores the window and then quits with 0 on pass or 74
        /// otherwise. It always fails on mobile.
        /// </summary>
        public System.Collections.IEnumerator RunWindowResizeSmoke()
        {
            var requested=new Vector2Int(Screen.width,Screen.height);var previous=Screen.fullScreenMode;
            Vector2Int[] dimensions={new(1280,720),new(3840,2160),new(1920,1080),new(1280,720)};
            var windows=new HashSet<Vector2Int>();var textures=new HashSet<Vector2Int>();bool passed=!Application.isMobilePlatform;int cases=0;
            var liveTextureNames=new HashSet<string>();
            foreach(PreviewSlot slot in slots)liveTextureNames.Add(slot.Texture.name);liveTextureNames.Add(lineup.Texture.name);
            int expectedResources=slots.Count+1;
            // Counts live textures by name. ResizePreview gives replacements the old name, so a
            // replaced texture that was not destroyed pushes the count above slots + 1.
            int CountLiveTextures(){int count=0;foreach(RenderTexture texture in Resources.FindObjectsOfTypeAll<RenderTexture>())if(liveTextureNames.Contains(texture.name))count++;return count;}
            try
            {
                foreach(Vector2Int dimension in dimensions)
                {
                    // One second lets the window size settle before it is recorded.
                    Screen.SetResolution(dimension.x,dimension.y,FullScreenMode.Windowed);yield return new WaitForSecondsRealtime(1f);windows.Add(new Vector2Int(Screen.width,Screen.height));
                    for(int isLineup=0;isLineup<2;isLineup++)
                    {
                        SetShowcaseLineup(isLineup==1);
                        RenderTexture before=isLineup==1?lineup.Texture:showcase.Texture;
                        // 3.2 s spans several 0.5 s quality refreshes, giving ResizePreview time
                        // to swap the texture.
                        yield return new WaitForSecondsRealtime(3.2f);
                        RenderTexture after=isLineup==1?lineup.Texture:showcase.Texture;
                        RawImage target=isLineup==1?lineup.Target:showcase.Target;Camera camera=isLineup==1?lineup.Camera:showcase.Camera;
                        Vector2Int desired=DesiredPreviewSize(target,true);textures.Add(new Vector2Int(after.width,after.height));
                        // The case needs the camera and the RawImage to both point at the new
                        // texture, allocated and rendering.
                        bool sameDisplay=camera.targetTexture==after&&target.texture==after&&after.IsCreated()&&camera.enabled;
                        bool desiredSize=after.width==desired.x&&after.height==desired.y;bool retired=before==after||before==null;
                        int afterIdentity=after.GetInstanceID();
                        // Waits again and confirms the texture did not change a second time.
                        yield return new WaitForSecondsRealtime(.7f);
                        bool displayIdentityStable=(isLineup==1?lineup.Texture:showcase.Texture).GetInstanceID()==afterIdentity;
                        int resourceCount=CountLiveTextures();
                        bool casePassed=sameDisplay&&desiredSize&&retired&&displayIdentityStable&&resourceCount==expectedResources;
                        passed&=casePassed;
                        cases++;
                        Debug.Log($"[PreviewWindowResizeSmoke] requested={dimension} actual={Screen.width}x{Screen.height} party={isLineup==1} texture={after.width}x{after.height} expected={desired} msaa={after.antiAliasing} bindings={sameDisplay} retired={retired} stable={displayIdentityStable} liveTextures={resourceCount}/{expectedResources} passed={casePassed}");
                    }
                }
                // Also requires at least two distinct window sizes and texture sizes, so a run
                // where nothing resized cannot pass.
                passed&=windows.Count>=2&&textures.Count>=2&&cases==8;
            }
            finally{Screen.SetResolution(requested.x,requested.y,previous);}
            // The finally block restores the starting resolution and full-screen mode even if the
            // coroutine is stopped early.
            yield return new WaitForSecondsRealtime(.5f);Debug.Log($"[PreviewWindowResizeSmoke] cases={cases}/8 distinctWindows={windows.Count} distinctBuffers={textures.Count} passed={passed} (programmatic window resizing; not manual dragging or allocation-failure injection)");Application.Quit(passed?0:74);
        }
        /// <summary>
        /// Writes before and after PNGs of the current view: first at 720×900 without MSAA, then at
        /// the size PreviewRenderQuality picks for 1440×1800 with supported MSAA. The live texture
        /// is reallocated in place and restored afterwards. Desktop only.
        /// </summary>
        public bool CapturePixelDensityComparison(string directory)
        {
            RenderTexture texture=lineupVisible?lineup?.Texture:showcase?.Texture;Camera camera=lineupVisible?lineup?.Camera:showcase?.Camera;
            if(texture==null||camera==null||Application.isMobilePlatform)return false;
            string name=lineupVisible?"Party":ShowcaseRole.ToString();
            int width=texture.width,height=texture.height;int antiAliasing=texture.antiAliasing;bool msaa=camera.allowMSAA;
            try
            {
                // The texture is released before its size or sample count changes, because Unity
                // does not allow changing those on an allocated RenderTexture.
                texture.Release();texture.width=720;texture.height=900;texture.antiAliasing=1;camera.allowMSAA=false;
                if(!texture.Create()||!CaptureShowcase(System.IO.Path.Combine(directory,name+"-Before.png")))return false;
                Vector2Int afterSize=PreviewRenderQuality.Size(new Vector2(1440,1800),true,false,SystemInfo.maxTextureSize);
                texture.Release();texture.width=afterSize.x;texture.height=afterSize.y;texture.antiAliasing=PreviewRenderQuality.SupportedSamples(texture,false);
                camera.allowMSAA=true;if(!texture.Create()||!CaptureShowcase(System.IO.Path.Combine(directory,name+"-After.png")))return false;
                // Passes when the texture reached the requested size and the current view's
                // framing checks hold (lineup bounds, or showcase anchors and meshes).
                bool quality=texture.width==afterSize.x&&texture.height==afterSize.y&&texture.IsCreated()&&(lineupVisible?LineupFramingReady:ShowcaseFramingReady&&ShowcaseMeshFramingReady);
                var pipeline=GraphicsSettings.currentRenderPipeline as UnityEngine.Rendering.Universal.UniversalRenderPipelineAsset;
                Debug.Log($"[PreviewPixelDensityCapture] role={name} before=720x900/1x after={texture.width}x{texture.height}/{texture.antiAliasing}x pipelineMsaa={pipeline?.msaaSampleCount} samePose=True passed={quality}");
                return quality;
            }
            finally
            {
                // Runs on every exit path, early false returns included, so the live preview goes
                // back to its own size, samples and MSAA flag.
                texture.Release();texture.width=width;texture.height=height;texture.antiAliasing=antiAliasing;texture.Create();camera.allowMSAA=msaa;
            }
        }
        /// <summary>
        /// Lineup yaw is clamped to ±28 degrees. Showcase yaw wraps into −180 to 180: 170 + 20
        /// gives Repeat(370, 360) − 180 = −170. Nothing happens without a showcase, even in lineup
        /// view.
        /// </summary>
        public void RotateShowcase(float degrees){if(showcase==null)return;if(lineupVisible&&lineup!=null)lineup.ManualYaw=Mathf.Clamp(lineup.ManualYaw+degrees,-28f,28f);else showcase.ManualYaw=Mathf.Repeat(showcase.ManualYaw+degrees+180,360)-180;ShowcaseRotations++;}
        public void ZoomShowcase(float normalizedDelta)
        {
            // Deltas below 0.0001 are ignored and not counted.
            if(showcase==null||Mathf.Abs(normalizedDelta)<.0001f)return;
            if(lineupVisible&&lineup!=null){lineup.Zoom01=Mathf.Clamp01(lineup.Zoom01+normalizedDelta);UpdateLineupCamera(lineup);}
            else
            {
                showcase.Zoom01=Mathf.Clamp01(showcase.Zoom01+normalizedDelta);UpdateShowcaseCamera();
            }
            ShowcaseZoomChanges++;
        }
        /// <summary>
        /// Resets only the visible view's yaw and zoom, then replays idle.
        /// </summary>
        public void ResetShowcaseView(){if(showcase==null)return;if(lineupVisible&&lineup!=null){lineup.ManualYaw=0;lineup.Zoom01=.5f;UpdateLineupCamera(lineup);}else{showcase.ManualYaw=0;showcase.Zoom01=.5f;UpdateShowcaseCamera();}PlayShowcaseIdle();}
        /// <summary>
        /// Zoom 0 puts the camera 11 units from the root, zoom 1 puts it 9.8 and 0.5 puts it 10.4.
        /// The offset uses world axes from the root's position only, so ManualYaw turns the lineup
        /// in front of a fixed camera.
        /// </summary>
        void UpdateLineupCamera(PartyLineup target)
        {
            if(target?.Camera==null)return;float distance=Mathf.Lerp(11f,9.8f,target.Zoom01);target.Camera.aspect=(float)target.Texture.width/target.Texture.height;
            target.Camera.transform.position=target.Root.position+new Vector3(0,1.25f,distance);target.Camera.transform.LookAt(target.Root.position+Vector3.up*.25f);
        }
        /// <summary>
        /// Distance runs from base + 0.85 at zoom 0 to base − 0.8 at zoom 1; Lumi's 3.65 gives 4.5
        /// to 2.85. This is a starting pose: arming the fit lets StabilizeShowcaseMeshFraming
        /// resize it to the mesh.
        /// </summary>
        void UpdateShowcaseCamera()
        {
            if(showcase==null||showcase.Camera==null)return;
            float distance=Mathf.Lerp(showcase.BaseCameraDistance+.85f,showcase.BaseCameraDistance-.8f,showcase.Zoom01);
            showcase.Camera.aspect=(float)showcase.Texture.width/showcase.Texture.height;showcase.Camera.transform.position=showcase.Pivot.position+new Vector3(0,showcase.CameraHeight,distance);
            showcase.Camera.transform.LookAt(showcase.Pivot.position+Vector3.up*showcase.LookHeight);
            showcaseCameraFitPending=true;showcaseCameraFitUntil=Time.unscaledTime+.25f;
        }
        /// <summary>
        /// Uses up to ten profile anchors, including ones on inactive objects. At least eight must
        /// be assigned, or the bounds are reported unavailable.
        /// </summary>
        bool TryGetShowcaseViewportBounds(out Vector4 viewportBounds,out float minimumDepth)
        {
            viewportBounds=new Vector4(1,1,0,0);minimumDepth=float.MaxValue;
            if(showcase?.Visual==null||showcase.Camera==null)return false;
            CharacterModelProfile profile=showcase.Visual.GetComponentInChildren<CharacterModelProfile>(true);if(profile==null)return false;
            Transform[] points={profile.GroundAnchor,profile.CenterVfxAnchor,profile.HitVfxAnchor,profile.HeadAnchor,profile.LeftHandSocket,profile.RightHandSocket,profile.LeftFootSocket,profile.RightFootSocket,profile.LeftWeaponTip,profile.RightWeaponTip};int visible=0;
            foreach(Transform point in points)
            {
                if(point==null)continue;
                visible++;Vector3 viewport=showcase.Camera.WorldToViewportPoint(point.position);
                viewportBounds.x=Mathf.Min(viewportBounds.x,viewport.x);viewportBounds.y=Mathf.Min(viewportBounds.y,viewport.y);
                viewportBounds.z=Mathf.Max(viewportBounds.z,viewport.x);viewportBounds.w=Mathf.Max(viewportBounds.w,viewport.y);
                minimumDepth=Mathf.Min(minimumDepth,viewport.z);
            }
            return visible>=8;
        }
        /// <summary>
        /// Same 2.5% margin as the anchor check, measured on mesh bounding-box corners.
        /// </summary>
        bool ShowcaseMeshFramingReady
        {
            get
            {
                if(!TryGetShowcaseMeshBounds(out Vector4 bounds,out float depth))return false;
                return depth>0&&bounds.x>=.025f&&bounds.y>=.025f&&bounds.z<=.975f&&bounds.w<=.975f;
            }
        }
        /// <summary>
        /// Logs the camera distance with anchor and mesh bounds. Per-renderer sizes are logged only
        /// when the command line contains the renderer trace flag.
        /// </summary>
        public void DevelopmentTraceShowcaseFraming()
        {
            if(showcase?.Visual==null)return;
            TryGetShowcaseMeshBounds(out Vector4 mesh,out float depth);
            Debug.Log($"[ShowcaseCameraFit] role={showcase.Role} distance={ShowcaseCameraDistance:F3} anchors={ShowcaseFramingDiagnostic} mesh={mesh}");
            if(System.Array.IndexOf(System.Environment.GetCommandLineArgs(),"-ascentTraceShowcaseRenderers")<0)return;
            var renderers=showcase.Visual.GetComponentsInChildren<Renderer>();
            foreach(var renderer in renderers)
            {
                if(!renderer.enabled||renderer.forceRenderingOff)continue;
                Debug.Log($"[ShowcaseRendererFit] role={showcase.Role} renderer={renderer.name} size={renderer.bounds.size} centerOffset={renderer.bounds.center-showcase.Pivot.position}");
            }
        }
        /// <summary>
        /// The default fit also requires the mesh's larger extent to be at least 68% of the
        /// viewport and its centre within 0.05 of the middle on both axes.
        /// </summary>
        public bool DevelopmentShowcaseDefaultFitReady=>TryGetShowcaseMeshBounds(out Vector4 bounds,out float depth)&&depth>0&&ShowcaseMeshFramingReady&&ShowcaseFramingReady&&Mathf.Max(bounds.z-bounds.x,bounds.w-bounds.y)>=.68f&&Mathf.Abs((bounds.x+bounds.z)*.5f-.5f)<=.05f&&Mathf.Abs((bounds.y+bounds.w)*.5f-.5f)<=.05f;
        public bool DevelopmentShowcaseSafetyFitReady=>ShowcaseMeshFramingReady&&ShowcaseFramingReady;
        /// <summary>
        /// Samples only active, enabled, non-forced-off mesh and skinned renderers. At least eight
        /// samples, one renderer's box, are needed.
        /// </summary>
        bool TryGetShowcaseMeshBounds(out Vector4 bounds,out float depth)
        {
            bounds=new Vector4(1,1,0,0);depth=float.MaxValue;
            if(showcase?.Visual==null||showcase.Camera==null)return false;
            framingRenderers.Clear();showcase.Visual.GetComponentsInChildren(false,framingRenderers);int sampled=0;
            foreach(Renderer renderer in framingRenderers)
            {
                if(renderer==null||!renderer.enabled||renderer.forceRenderingOff||(!(renderer is MeshRenderer)&&!(renderer is SkinnedMeshRenderer)))continue;
                SampleRendererBounds(showcase.Camera,renderer,ref bounds,ref depth,ref sampled);
            }
            return sampled>=8;
        }
        /// <summary>
        /// Skipped while the launch rift owns the framing.
        /// </summary>
        void StabilizeShowcaseMeshFraming()
        {
            if(showcase?.Camera==null||!showcase.Camera.enabled||ShowcaseLaunchEffectActive)return;
            Camera camera=showcase.Camera;
            if(showcaseCameraFitPending)
            {
                // While the fit is armed it makes up to five passes toward a target extent from
                // 0.6 at zoom 0 to 0.9 at zoom 1 (0.75 at the default zoom), recentring after each
                // move.
                float targetDiagonal=Mathf.Lerp(.6f,.9f,showcase.Zoom01);
                for(int pass=0;pass<5;pass++)
                {
                    if(!TryGetShowcaseMeshBounds(out Vector4 sample,out float currentDepth)||currentDepth<=0)return;
                    float currentDiagonal=Mathf.Max(sample.z-sample.x,sample.w-sample.y);
                    float scale=currentDiagonal/targetDiagonal;
                    // The nearest corner depth stands in for distance. An extent of 0.9 against a
                    // 0.75 target gives scale 1.2, so the camera backs off 0.18 × depth. The 0.9
                    // factor damps the step so repeated passes settle rather than overshoot.
                    camera.transform.position-=camera.transform.forward*(currentDepth*(scale-1f)*.9f);
                    if(!TryGetShowcaseMeshBounds(out sample,out float fittedDepth)||fittedDepth<=0)return;
                    float verticalSpan=2f*fittedDepth*Mathf.Tan(camera.fieldOfView*.5f*Mathf.Deg2Rad);
                    float horizontalSpan=verticalSpan*camera.aspect;
                    Vector2 composition=new Vector2((sample.x+sample.z)*.5f,(sample.y+sample.w)*.5f);
                    // If the mesh centre is at 0.6 across, the camera moves right by 0.1 of the
                    // visible width, which shifts the mesh back toward the middle.
                    camera.transform.position+=camera.transform.right*((composition.x-.5f)*horizontalSpan)+camera.transform.up*((composition.y-.5f)*verticalSpan);
                }
                // The fit disarms once its 0.25 s window has passed.
                showcaseCameraFitPending=Time.unscaledTime<showcaseCameraFitUntil;
            }
            // The safety pass runs every frame, fit armed or not. Up to three times, if any edge
            // is within 4% of the border, it pulls back and recentres.
            for(int pass=0;pass<3;pass++)
            {
                if(!TryGetShowcaseMeshBounds(out Vector4 bounds,out float depth)||depth<=0)return;
                if(bounds.x>=.04f&&bounds.y>=.04f&&bounds.z<=.96f&&bounds.w<=.96f)return;
                float maximumDiagonal=Mathf.Max((bounds.z-bounds.x)/.9f,(bounds.w-bounds.y)/.9f);
                // Pulls back only when the mesh exceeds 90% of the view, with an 8% overshoot.
                if(maximumDiagonal>1f)camera.transform.position-=camera.transform.forward*(depth*(maximumDiagonal-1f)*1.08f);
                if(!TryGetShowcaseMeshBounds(out bounds,out depth)||depth<=0)return;
                float currentVerticalSpan=2f*depth*Mathf.Tan(camera.fieldOfView*.5f*Mathf.Deg2Rad);
                float currentHorizontalSpan=currentVerticalSpan*camera.aspect;
                Vector2 desiredCenter=new Vector2((bounds.x+bounds.z)*.5f,(bounds.y+bounds.w)*.5f);
                camera.transform.position+=camera.transform.right*((desiredCenter.x-.5f)*currentHorizontalSpan)+camera.transform.up*((desiredCenter.y-.5f)*currentVerticalSpan);
            }
        }
        /// <summary>
        /// Combines the box corners of all three lineup models. At least 24 samples, three
        /// renderers' boxes, are needed before the bounds count.
        /// </summary>
        bool TryGetLineupViewportBounds(out Vector4 viewportBounds,out float minimumDepth)
        {
            viewportBounds=new Vector4(1,1,0,0);minimumDepth=float.MaxValue;
            if(lineup?.Visuals==null||lineup.Camera==null)return false;
            int sampled=0;
            foreach(CharacterVisual visual in lineup.Visuals)
            {
                if(visual==null)continue;
                framingRenderers.Clear();visual.GetComponentsInChildren(false,framingRenderers);
                foreach(Renderer renderer in framingRenderers)
                {
                    if(renderer==null||!renderer.enabled||renderer.forceRenderingOff||(!(renderer is MeshRenderer)&&!(renderer is SkinnedMeshRenderer)))continue;
                    SampleRendererBounds(lineup.Camera,renderer,ref viewportBounds,ref minimumDepth,ref sampled);
                }
            }
            return sampled>=24;
        }
        /// <summary>
        /// ORs one bit per model, at the role id or the cosmetic id. Null visuals add nothing.
        /// </summary>
        int LineupMask(bool cosmetic)
        {
            if(lineup?.Visuals==null)return 0;int mask=0;
            foreach(CharacterVisual visual in lineup.Visuals)if(visual!=null)mask|=cosmetic?(1<<(int)visual.CosmeticId):(1<<(int)visual.RoleId);
            return mask;
        }
        /// <summary>
        /// Passes only when the "Aegis Tower Shield" child exists in model 1 and in no other model.
        /// </summary>
        bool ValidateLineupEquipment()
        {
            if(lineup?.Visuals==null||lineup.Visuals.Length!=HeroRoleCatalog.All.Count)return false;
            for(int i=0;i<lineup.Visuals.Length;i++)
            {
                bool hasBram=false;foreach(Transform child in lineup.Visuals[i].GetComponentsInChildren<Transform>(true))if(child.name=="Aegis Tower Shield"){hasBram=true;break;}
                if(hasBram!=(i==1))return false;
            }
            return true;
        }
        /// <summary>
        /// Selected pedestal at least 1.07 wide with a key of at least 9; others at most 0.93 wide
        /// with a key of at most 6. This matches the values RefreshLineupSelection and the pulse's
        /// end state write.
        /// </summary>
        bool ValidateLineupSelectionHighlight()
        {
            if(lineup?.Pedestals==null||lineup.Lights==null)return false;
            for(int i=0;i<lineup.Pedestals.Length;i++)
            {
                bool selected=i==(int)lineup.SelectedRole;Vector3 scale=lineup.Pedestals[i].transform.localScale;
                if((selected&&(scale.x<1.07f||lineup.Lights[i].intensity<9f))||(!selected&&(scale.x>.93f||lineup.Lights[i].intensity>6f)))return false;
            }
            return true;
        }
        /// <summary>
        /// The selected pivot must have moved at least 0.36 forward and be scaled to at least
        /// 1.065. Others must be at least 0.075 back and scaled to at most 0.98.
        /// UpdateLineupSelectionPose reaches these only after easing most of the way.
        /// </summary>
        bool ValidateLineupSelectionDepth()
        {
            if(lineup?.Pivots==null||lineup.BasePositions==null||lineup.Pivots.Length!=3||lineup.BasePositions.Length!=3)return false;
            for(int i=0;i<lineup.Pivots.Length;i++)
            {
                bool selected=i==(int)lineup.SelectedRole;Transform pivot=lineup.Pivots[i];if(pivot==null)return false;
                float forwardDepth=pivot.localPosition.z-lineup.BasePositions[i].z;
                if((selected&&(forwardDepth<.36f||pivot.localScale.x<1.065f))||(!selected&&(forwardDepth>-.075f||pivot.localScale.x>.98f)))return false;
            }
            return true;
        }
        /// <summary>
        /// Reads the flags CharacterVisual reports for the selection pose and the companion idle.
        /// </summary>
        bool ValidateLineupRolePose()
        {
            if(lineup?.Visuals==null||lineup.Visuals.Length!=3)return false;
            for(int i=0;i<lineup.Visuals.Length;i++)
            {
                CharacterVisual visual=lineup.Visuals[i];if(visual==null)return false;
                if((i==(int)lineup.SelectedRole&&!visual.LineupSelectionPoseReady)||(i!=(int)lineup.SelectedRole&&!visual.LineupCompanionIdleReady))return false;
            }
            return true;
        }
        /// <summary>
        /// Writes each model's centre-anchor viewport x into component 0, 1 or 2, so callers can
        /// compare screen order.
        /// </summary>
        bool TryGetLineupScreenOrder(out Vector3 positions)
        {
            positions=Vector3.zero;
            if(lineup?.Visuals==null||lineup.Visuals.Length!=3||lineup.Camera==null)return false;
            for(int i=0;i<lineup.Visuals.Length;i++)
            {
                CharacterModelProfile profile=lineup.Visuals[i]?.GetComponentInChildren<CharacterModelProfile>(true);
                if(profile==null||profile.CenterVfxAnchor==null)return false;
                positions[i]=lineup.Camera.WorldToViewportPoint(profile.CenterVfxAnchor.position).x;
            }
            return true;
        }
        
        /// <summary>
        /// In lineup view all models play idle, including the selected one. The counter rises only
        /// when some model was actually played.
        /// </summary>
        public void PlayShowcaseIdle() { if(lineupVisible&&lineup?.Visuals!=null){foreach(CharacterVisual visual in lineup.Visuals){if((object)visual==null)continue;visual.PlayIdle();}}else if(showcase?.Visual!=null)showcase.Visual.PlayIdle(); else return; ShowcaseIdlePoses++; }
        /// <summary>
        /// Attack index cycles 1, 2, 3 by the running action count.
        /// </summary>
        public void PlayShowcaseAttack() { PlayShowcaseAction(visual => visual.PlayAttack(ShowcaseActionsPlayed%3+1)); }
        public void PlayShowcaseDash() { PlayShowcaseAction(visual => visual.PlayDash(false)); }
        public void PlayShowcaseSkill() { PlayShowcaseAction(visual => visual.PlaySkill()); }
        /// <summary>
        /// In lineup view only the selected model plays the action and the others return to
        /// companion idle. The authored-trigger counter adds the difference in the visual's own
        /// count across the call.
        /// </summary>
        void PlayShowcaseAction(System.Action<CharacterVisual> action)
        {
            if(action==null)return;
            if(lineupVisible&&lineup?.Visuals!=null)
            {
                for(int i=0;i<lineup.Visuals.Length;i++)
                {
                    CharacterVisual visual=lineup.Visuals[i];if(visual==null)continue;
                    if(i==(int)lineup.SelectedRole)
                    {
                        int before=visual.AuthoredActionTriggersPlayed;action(visual);ShowcaseAuthoredTriggersPlayed+=Mathf.Max(0,visual.AuthoredActionTriggersPlayed-before);
                    }
                    else visual.PlayLineupCompanionIdle();
                }
            }
            else
            {
                if(showcase?.Visual==null)return;
                int before=showcase.Visual.AuthoredActionTriggersPlayed;action(showcase.Visual);ShowcaseAuthoredTriggersPlayed+=Mathf.Max(0,showcase.Visual.AuthoredActionTriggersPlayed-before);
            }
            ShowcaseActionsPlayed++;
        }
        /// <summary>
        /// Hiding ends both effects and cancels pending resizes, so nothing reallocates while
        /// hidden. Enabled state is then recomputed for every camera and light.
        /// </summary>
        public void SetVisible(bool value)
        {
            visible=value;
            if(!value)
            {
                EndShowcaseLaunchEffect();EndLineupSelectionEffect(lineup);
            }
            foreach(PreviewSlot slot in slots){if(!value)slot.ResizeGate.CancelPending();UpdateSlotEnabled(slot);}
            if(!value)lineup?.ResizeGate.CancelPending();
            UpdateLineupEnabled(lineup);
        }
        /// <summary>
        /// Rebuilds every slot showing that role, using the role's default cosmetic.
        /// </summary>
        public void Refresh(HeroRoleId role) { foreach(PreviewSlot slot in slots) if(slot.Role==role&&slot.Visual!=null) ConfigureSlot(slot,HeroRoleCatalog.Get(role)); }
        /// <summary>
        /// Enabled state is rechecked each frame because a target RawImage can be deactivated
        /// without a call to this class.
        /// </summary>
        void Update()
        {
            if(!visible)return;
            for(int i=0;i<slots.Count;i++)
            {
                PreviewSlot slot=slots[i];UpdateSlotEnabled(slot);
                if(slot.Pivot==null)continue;
                // The showcase sways ±4 degrees slowly. Small previews sway ±18 degrees, each
                // offset in phase by its index so they do not move in step.
                float sway = slot.IsShowcase ? Mathf.Sin(Time.unscaledTime * .32f) * 4f : Mathf.Sin(Time.unscaledTime * .65f + i * .55f) * 18f;
                slot.Pivot.localRotation=Quaternion.Euler(0, slot.ManualYaw + sway, 0);
            }
            // The lineup root takes the user's yaw directly, with no sway.
            if(lineup!=null){lineup.Root.localRotation=Quaternion.Euler(0,lineup.ManualYaw,0);UpdateLineupEnabled(lineup);}
            UpdateShowcaseLaunchEffect(Time.unscaledDeltaTime);
        }

        /// <summary>
        /// Runs after animation so the framing methods measure this frame's final poses. Sizes are
        /// rechecked every 0.5 s. The showcase mesh fit runs only while the showcase is visible;
        /// lineup pose, pulse and framing run only while the lineup is visible.
        /// </summary>
        void LateUpdate()
        {
            if(visible&&Time.unscaledTime>=nextQualityRefresh)
            {
                nextQualityRefresh=Time.unscaledTime+.5f;
                RefreshPreviewQuality();
            }
            if(visible&&!lineupVisible)StabilizeShowcaseMeshFraming();
            if(!visible||!lineupVisible)return;
            UpdateLineupSelectionPose(lineup,Time.unscaledDeltaTime);
            UpdateLineupSelectionEffect(lineup,Time.unscaledDeltaTime);
            StabilizeLineupFraming(lineup);
        }

        /// <summary>
        /// Skipped on mobile, so those textures keep their creation size. Disabled cameras cancel
        /// their pending resize instead.
        /// </summary>
        void RefreshPreviewQuality()
        {
            if(Application.isMobilePlatform)return;
            foreach(PreviewSlot slot in slots)
            {
                if(slot.Camera!=null&&slot.Camera.enabled)slot.Texture=ResizePreview(slot.Texture,slot.Target,slot.Camera,slot.IsShowcase,slot.ResizeGate);
                else slot.ResizeGate.CancelPending();
            }
            if(lineup?.Camera!=null&&lineup.Camera.enabled)lineup.Texture=ResizePreview(lineup.Texture,lineup.Target,lineup.Camera,true,lineup.ResizeGate);
            else lineup?.ResizeGate.CancelPending();
        }

        /// <summary>
        /// Returns either the old texture or a reallocated copy at the RawImage's on-screen size,
        /// when the gate allows a resize. The descriptor copy keeps format, depth and sample count.
        /// </summary>
        RenderTexture ResizePreview(RenderTexture texture,RawImage target,Camera camera,bool large,PreviewResizeGate gate)
        {
            if(texture==null||target==null)return texture;
            Vector2Int desired=DesiredPreviewSize(target,large);
            if(!gate.ShouldResize(new Vector2Int(texture.width,texture.height),desired,Time.unscaledTimeAsDouble))return texture;
            RenderTextureDescriptor descriptor=texture.descriptor;descriptor.width=desired.x;descriptor.height=desired.y;
            var replacement=new RenderTexture(descriptor){name=texture.name,filterMode=texture.filterMode,wrapMode=texture.wrapMode};
            bool allocated=false;
            try{allocated=replacement.Create();}catch(UnityException){}catch(System.OutOfMemoryException){}
            if(!allocated)
            {
                // The old image and render binding remain valid. Back off for a few seconds instead of retrying every 0.5 s.
                replacement.Release();Object.Destroy(replacement);gate.AllocationFailed(Time.unscaledTimeAsDouble);
                Debug.LogWarning("Preview allocation failed; retained the current image. Retrying no sooner than 10 seconds.");
                return texture;
            }
            // Camera and image are rebound to the replacement before the old texture is released,
            // so neither is ever left pointing at a freed texture.
            camera.targetTexture=replacement;target.texture=replacement;
            // Only the showcase camera takes the new aspect here and re-arms the mesh fit. The
            // lineup camera takes its aspect in UpdateLineupCamera.
            if(camera==showcase?.Camera){camera.aspect=(float)replacement.width/replacement.height;showcaseCameraFitPending=true;showcaseCameraFitUntil=Time.unscaledTime+.25f;}
            texture.Release();Object.Destroy(texture);return replacement;
        }

        /// <summary>
        /// Measures the RawImage's on-screen width and height in pixels from its corners, which
        /// come in bottom-left, top-left, top-right, bottom-right order. Overlay canvases project
        /// with a null camera. PreviewRenderQuality turns the pixel size into a texture size capped
        /// by the device maximum.
        /// </summary>
        Vector2Int DesiredPreviewSize(RawImage target,bool large)
        {
            target.rectTransform.GetWorldCorners(previewCorners);Canvas canvas=target.canvas;
            Camera eventCamera=canvas!=null&&canvas.renderMode!=RenderMode.ScreenSpaceOverlay?canvas.worldCamera:null;
            Vector2 lowerLeft=RectTransformUtility.WorldToScreenPoint(eventCamera,previewCorners[0]);
            Vector2 upperLeft=RectTransformUtility.WorldToScreenPoint(eventCamera,previewCorners[1]);
            Vector2 lowerRight=RectTransformUtility.WorldToScreenPoint(eventCamera,previewCorners[3]);
            return PreviewRenderQuality.Size(new Vector2(Vector2.Distance(lowerLeft,lowerRight),Vector2.Distance(lowerLeft,upperLeft)),large,false,SystemInfo.maxTextureSize);
        }

        /// <summary>
        /// Centres the pulse under the pulsing role's pivot and grows it over 0.52 s.
        /// </summary>
        void UpdateLineupSelectionEffect(PartyLineup target,float deltaTime)
        {
            if(target?.SelectionEffectRoot==null||!target.SelectionEffectRoot.gameObject.activeSelf)return;
            target.SelectionEffectElapsed+=Mathf.Max(0,deltaTime);
            float progress=Mathf.Clamp01(target.SelectionEffectElapsed/Mathf.Max(.01f,target.SelectionEffectDuration));
            float arc=Mathf.Sin(progress*Mathf.PI);
            int selected=Mathf.Clamp((int)target.SelectionEffectRole,0,target.Pivots.Length-1);
            Transform selectedPivot=target.Pivots[selected];
            if(selectedPivot!=null)target.SelectionEffectRoot.localPosition=new Vector3(selectedPivot.localPosition.x,-.34f,selectedPivot.localPosition.z);
            // Scale runs from 0.65 to 2.2 with an 8% bulge at the arc peak. At mid-effect that is
            // 1.425 × 1.08 ≈ 1.54. The core stays at 66% of the pulse.
            float pulseScale=Mathf.Lerp(.65f,2.2f,progress)*(1f+arc*.08f);
            target.SelectionEffectRoot.localScale=new Vector3(pulseScale,.008f,pulseScale);
            LineupSelectionEffectPeakScale=Mathf.Max(LineupSelectionEffectPeakScale,pulseScale);
            if(target.SelectionEffectCore!=null){target.SelectionEffectCore.localPosition=target.SelectionEffectRoot.localPosition+Vector3.up*.008f;target.SelectionEffectCore.localScale=new Vector3(pulseScale*.66f,.009f,pulseScale*.66f);}
            // The selected key rises to 13 mid-pulse. Other keys hold at 5.6.
            for(int i=0;i<3&&i<target.Lights.Length;i++)target.Lights[i].intensity=i==selected?9.6f+arc*3.4f:5.6f;
            if(target.Lights.Length>3){target.Lights[3].color=Color.Lerp(new Color(.55f,.72f,1f),HeroRoleCatalog.Get(target.SelectionEffectRole).AccentColor,arc*.72f);target.Lights[3].intensity=5.4f+arc*2.2f;}
            // Narrows the view to 22.85 degrees at the peak for a slight punch-in; the end of the
            // pulse restores 24.
            if(target.Camera!=null)target.Camera.fieldOfView=24f-arc*1.15f;
            if(progress>=1f)EndLineupSelectionEffect(target);
        }

        /// <summary>
        /// Eases each model toward selected or not with response = 1 − e^(−18·dt). At 60 fps that
        /// is about 0.26 of the remaining gap per frame, the same at any frame rate.
        /// </summary>
        void UpdateLineupSelectionPose(PartyLineup target,float deltaTime)
        {
            if(target?.Pivots==null||target.BasePositions==null||target.SelectionBlend==null)return;
            float response=1f-Mathf.Exp(-Mathf.Max(0,deltaTime)*18f);
            for(int i=0;i<target.Pivots.Length;i++)
            {
                float selectedTarget=i==(int)target.SelectedRole?1f:0f;
                target.SelectionBlend[i]=Mathf.Lerp(target.SelectionBlend[i],selectedTarget,response);
                float blend=target.SelectionBlend[i];Transform pivot=target.Pivots[i];if(pivot==null)continue;
                // At blend 1 a model sits 0.44 forward, 0.04 up and at scale 1.1. At blend 0 it
                // sits 0.12 back at scale 0.94. Its pedestal follows the forward offset but not
                // the lift.
                float forwardOffset=Mathf.Lerp(-.12f,.44f,blend);
                pivot.localPosition=target.BasePositions[i]+new Vector3(0,.04f*blend,forwardOffset);
                pivot.localScale=Vector3.one*Mathf.Lerp(.94f,1.1f,blend);
                if(i<target.Pedestals.Length&&target.Pedestals[i]!=null){Transform pedestal=target.Pedestals[i].transform;pedestal.localPosition=target.BasePositions[i]+new Vector3(0,-.48f,forwardOffset);}
            }
            // Records the role once the depth check passes, meaning the selected model has eased
            // far enough.
            if(ValidateLineupSelectionDepth())LineupSelectionDepthRoleMask|=1<<(int)target.SelectedRole;
        }

        /// <summary>
        /// Once the lineup bounds are available, it recomputes the far plane, measures how far the
        /// models exceed a 3.5% margin, and if they do, pulls back and recentres.
        /// </summary>
        void StabilizeLineupFraming(PartyLineup target)
        {
            if(target?.Camera==null||!TryGetLineupViewportBounds(out Vector4 bounds,out float depth)||depth<=0)return;
            UpdateLineupDepthRange(target);
            // Positive values mean overflow: a left edge at 0.02 gives 0.035 − 0.02 = 0.015.
            float overflow=Mathf.Max(Mathf.Max(.035f-bounds.x,.035f-bounds.y),Mathf.Max(bounds.z-.965f,bounds.w-.965f));
            LineupMaximumViewportOverflow=Mathf.Max(LineupMaximumViewportOverflow,Mathf.Max(0,overflow));
            if(overflow<=0)return;
            Camera camera=target.Camera;
            const float leftGravityHairSafetyScale=.92999995f;
            // The larger extent over the safety scale. Above 1, the camera backs away from the
            // root by that ratio with an 8% overshoot.
            float scale=Mathf.Max((bounds.z-bounds.x)/leftGravityHairSafetyScale,(bounds.w-bounds.y)/leftGravityHairSafetyScale);
            if(scale>1f)
            {
                float currentDistance=Vector3.Distance(camera.transform.position,target.Root.position);
                camera.transform.position-=camera.transform.forward*(currentDistance*(scale-1f)*1.08f);
            }
            // Recentres on both axes with the frustum size at the nearest depth, after the
            // pull-back has changed the bounds.
            if(TryGetLineupViewportBounds(out bounds,out depth)&&depth>0)
            {
                Vector2 desiredComposition=new Vector2((bounds.x+bounds.z)*.5f,(bounds.y+bounds.w)*.5f);
                float span=2f*depth*Mathf.Tan(camera.fieldOfView*.5f*Mathf.Deg2Rad),width=span*camera.aspect;
                camera.transform.position-=camera.transform.right*((.5f-desiredComposition.x)*width);
                camera.transform.position-=camera.transform.up*((.5f-desiredComposition.y)*span);
            }
            LineupAdaptiveFramingCorrections++;UpdateLineupDepthRange(target);
        }
        /// <summary>
        /// The far plane stays at least 6 units past the root. At the default 10.4 distance that
        /// gives 16.4; the 14 floor applies only when the camera is closer than 8.
        /// </summary>
        static void UpdateLineupDepthRange(PartyLineup target){target.Camera.farClipPlane=Mathf.Max(14f,Vector3.Distance(target.Camera.transform.position,target.Root.position)+6f);}
        public string LineupDepthDiagnostic=>lineup?.Camera==null?"unavailable":$"distance={Vector3.Distance(lineup.Camera.transform.position,lineup.Root.position):F3} far={lineup.Camera.farClipPlane:F3}";
        /// <summary>Renders the title camera viewport for every role at each yaw and zoom extreme and writes one PNG per case.</summary>
        public System.Collections.IEnumerator DevelopmentCaptureLineupSweep(string directory,System.Action<bool> completed)
        {
            // Completes with false at once unless diagnostic validation is on, the lineup is
            // showing and a real graphics device exists.
            if(!DevelopmentStorageScope.DiagnosticSmokeValidation||!ShowcaseLineupVisible||SystemInfo.graphicsDeviceType==GraphicsDeviceType.Null){completed(false);yield break;}
            bool passed=true;int cases=0;
            foreach(HeroRoleDefinition role in HeroRoleCatalog.All)
            {
                // Each role gets six cases: three yaws (−28, 0, 28) times two zooms. A zoom of ±1
                // from the reset 0.5 clamps to 0 or 1, and ±28 is the yaw clamp limit.
                foreach(float yaw in new[]{-28f,0f,28f})
                {
                    foreach(float zoom in new[]{-1f,1f})
                    {
                        SetLineupSelection(role.Id);ResetShowcaseView();RotateShowcase(yaw);ZoomShowcase(zoom);
                        // Waits half a second for easing and framing, then for the end of the
                        // frame so the screen capture holds the finished image.
                        yield return new WaitForSecondsRealtime(.5f);
                        yield return new WaitForEndOfFrame();
                        Vector4 bounds=new Vector4(1,1,0,0);float near=float.MaxValue,far=0;int samples=0;
                        foreach(CharacterVisual visual in lineup.Visuals)
                        {
                            framingRenderers.Clear();visual.GetComponentsInChildren(false,framingRenderers);
                            foreach(Renderer renderer in framingRenderers)
                            {
                                if(!renderer.enabled||renderer.forceRenderingOff||(!(renderer is MeshRenderer)&&!(renderer is SkinnedMeshRenderer)))continue;
                                Bounds worldBounds=renderer.bounds;
                                for(int x=-1;x<=1;x+=2)for(int y=-1;y<=1;y+=2)for(int z=-1;z<=1;z+=2)
                                {
                                    Vector3 viewport=lineup.Camera.WorldToViewportPoint(worldBounds.center+Vector3.Scale(worldBounds.extents,new Vector3(x,y,z)));
                                    SampleViewport(viewport,ref bounds,ref near);far=Mathf.Max(far,viewport.z);samples++;
                                }
                            }
                        }
                        // Framed requires all corners to lie between the near and far planes and
                        // within a 1% margin of the viewport.
                        bool framed=samples>0&&near>=lineup.Camera.nearClipPlane&&far<=lineup.Camera.farClipPlane&&bounds.x>=.01f&&bounds.y>=.01f&&bounds.z<=.99f&&bounds.w<=.99f;
                        // Captures the whole screen, not the lineup texture.
                        var screenshot=ScreenCapture.CaptureScreenshotAsTexture();string path=System.IO.Path.Combine(directory,$"LineupSweep_{role.Id}_{yaw}_{zoom}.png");
                        if(screenshot!=null){System.IO.File.WriteAllBytes(path,screenshot.EncodeToPNG());Destroy(screenshot);}
                        passed&=framed&&System.IO.File.Exists(path);cases++;
                        Debug.Log($"[LineupGpuSweep] role={role.Id} yaw={yaw} zoom={zoom} bounds={bounds} depth={near:F3}-{far:F3} farPlane={lineup.Camera.farClipPlane:F3} framed={framed} path={path}");
                    }
                }
            }
            // Leaves the lineup reset and with Lumi selected.
            ResetShowcaseView();SetLineupSelection(HeroRoleId.Lumi);
            Debug.Log($"[LineupGpuSweepSummary] cases={cases} passed={passed} graphics={SystemInfo.graphicsDeviceType}");
            completed(passed);
        }
        /// <summary>
        /// A slot renders only while the stage is visible and its RawImage is active. The showcase
        /// also stops while the lineup replaces it.
        /// </summary>
        void UpdateSlotEnabled(PreviewSlot slot)
        {
            bool isEnabled=visible&&slot.Target!=null&&slot.Target.gameObject.activeInHierarchy&&(!slot.IsShowcase||!lineupVisible);
            if(slot.Camera!=null)slot.Camera.enabled=isEnabled;
            foreach(Light light in slot.Lights)if(light!=null)light.enabled=isEnabled;
        }
        /// <summary>
        /// The lineup renders only while the stage is visible, lineup view is on and its RawImage
        /// is active.
        /// </summary>
        void UpdateLineupEnabled(PartyLineup target)
        {
            if(target==null)return;
            bool isEnabled=visible&&lineupVisible&&target.Target!=null&&target.Target.gameObject.activeInHierarchy;
            if(target.Camera!=null)target.Camera.enabled=isEnabled;
            foreach(Light light in target.Lights)if(light!=null)light.enabled=isEnabled;
        }

        /// <summary>
        /// Releases the textures currently held. Textures that ResizePreview replaced were already
        /// destroyed there.
        /// </summary>
        void OnDestroy()
        {
            foreach(PreviewSlot slot in slots) if(slot.Texture!=null){slot.Texture.Release();Destroy(slot.Texture);}
            if(lineup?.Texture!=null){lineup.Texture.Release();Destroy(lineup.Texture);}
        }

        /// <summary>
        /// Recursively sets the layer on the whole hierarchy, inactive children included, so
        /// preview cameras and lights reach every part.
        /// </summary>
        static void SetLayerRecursively(GameObject root,int layer)
        {
            root.layer=layer;
            foreach(Transform child in root.transform) SetLayerRecursively(child.gameObject,layer);
        }
    }
}
