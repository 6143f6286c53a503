/*
 * Draws the end-of-match party as a small 3D scene into a RenderTexture, which is shown on a UI
 * RawImage. Each slot has a pivot, a character model and a pedestal, and the scene also has an MVP
 * crown and spotlight plus a camera and lights limited to one layer. Initialize must run first: it
 * builds the texture, the party, the camera and the lighting, then leaves the stage hidden.
 * SetPartyMembers, SetOutcome, SetMvpParticipant, FocusParticipant and SetParticipantStatus each
 * update the shared per-slot lists and then call ApplyParticipantHighlights, which rewrites pivot
 * scales, pedestal materials and crown placement. The read-only properties check the built scene
 * against those same rules and log the first slot or corner that fails.
 */
namespace Bririno.Ascent
{
    public sealed class ResultVictoryStage : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// The stage objects, the camera and every light are limited to this layer, so the camera
        /// draws only the stage and the lights touch nothing outside it.
        /// </summary>
        const int VictoryLayer = 30;
        /// <summary>
        /// The pedestal base colour is the input colour scaled by this factor. For example, an
        /// accent of (1, 0.5, 0) gives a tint of (0.24, 0.12, 0), with alpha forced to 1.
        /// </summary>
        const float PedestalTint = 0.24f;
        /// <summary>
        /// These are the emission strengths for a plain, a focused and an MVP pedestal. The
        /// pedestal emission colour is the chosen colour multiplied by one of them.
        /// </summary>
        const float PedestalEmission = 0.08f;
        const float FocusedPedestalEmission = 0.13f;
        const float MvpPedestalEmission = 0.18f;
        static readonly int EmissionColorId = UnityEngine.Shader.PropertyToID("_EmissionColor");
        static readonly int SmoothnessId = UnityEngine.Shader.PropertyToID("_Smoothness");
        static readonly int RimStrengthId = UnityEngine.Shader.PropertyToID("_RimStrength");
        UnityEngine.Transform stageRoot;
        UnityEngine.Camera stageCamera;
        UnityEngine.RenderTexture texture;
        UnityEngine.UI.RawImage target;
        /// <summary>
        /// BuildParty fills every per-slot list below in the same order, so one index addresses the
        /// same pivot, model, pedestal, key light and member data in all of them. Slots are shown
        /// or hidden later but never added or removed.
        /// </summary>
        readonly System.Collections.Generic.List<CharacterVisual> visuals = new System.Collections.Generic.List<CharacterVisual>();
        readonly System.Collections.Generic.List<UnityEngine.Transform> pivots = new System.Collections.Generic.List<UnityEngine.Transform>();
        readonly System.Collections.Generic.List<UnityEngine.Renderer> pedestals = new System.Collections.Generic.List<UnityEngine.Renderer>();
        /// <summary>
        /// Holds the local Y of each model's ground point inside its pivot. AlignPedestal records
        /// it, and DevelopmentGroundContactReady compares it against the pedestal top.
        /// </summary>
        readonly System.Collections.Generic.List<float> restingGroundHeights = new System.Collections.Generic.List<float>();
        readonly System.Collections.Generic.List<RematchParticipantState> participantStatuses = new System.Collections.Generic.List<RematchParticipantState>();
        /// <summary>
        /// A status colour with alpha above zero overrides the pedestal highlight colour.
        /// Color.clear means the slot has no status.
        /// </summary>
        readonly System.Collections.Generic.List<UnityEngine.Color> statusColors = new System.Collections.Generic.List<UnityEngine.Color>();
        readonly System.Collections.Generic.List<bool> downed = new System.Collections.Generic.List<bool>();
        readonly System.Collections.Generic.List<HeroRoleId> memberRoles = new System.Collections.Generic.List<HeroRoleId>();
        readonly System.Collections.Generic.List<string> memberIds = new System.Collections.Generic.List<string>();
        readonly System.Collections.Generic.List<UnityEngine.Light> lights = new System.Collections.Generic.List<UnityEngine.Light>();
        readonly System.Collections.Generic.List<UnityEngine.Light> memberKeyLights = new System.Collections.Generic.List<UnityEngine.Light>();
        UnityEngine.Transform mvpCrown;
        UnityEngine.Light mvpSpotlight;
        /// <summary>
        /// 255 lies above every valid role, so MvpSpotlightReady stays false until
        /// SetMvpParticipant stores a real role.
        /// </summary>
        HeroRoleId mvpRole = (HeroRoleId)255;
        string mvpParticipantId = string.Empty;
        string focusedParticipantId = string.Empty;
        bool visible;
        bool victoryOutcome = true;
        /// <summary>
        /// SetPartyMembers increments this revision and SetMvpParticipant copies it into
        /// mvpPartyRevision. Because they start at 0 and -1, the first MVP call cannot take the
        /// "nothing changed" early return.
        /// </summary>
        int partyRevision;
        int mvpPartyRevision = -1;
        /// <summary>
        /// The slot that carries the crown, or -1 before any MVP is placed. UpdateCrownPlacement
        /// does nothing while it is negative.
        /// </summary>
        int mvpSlot = -1;
        public HeroRoleId MvpRole => mvpRole;
        /// <summary>
        /// One bit per role built in BuildParty, at 1 &lt;&lt; role. PresentationReady expects 7,
        /// meaning bits 0 to 2 are set.
        /// </summary>
        public int RoleMask { get; private set; }
        public bool PortraitPosesReady { get {
                if (ParticipantCount == 0) return false;
                // Each shown slot must report its portrait ready for the same pose flag
                // SetResultPortrait received: every member on a loss, only downed members on a
                // win. An empty party counts as not ready.
                for (int i = 0; i < visuals.Count; i++) if (pivots[i].gameObject.activeSelf && !visuals[i].ResultPortraitReady(!victoryOutcome || downed[i])) {
                        UnityEngine.Debug.Log(string.Format("[ResultPortrait] slot={0} {1}", i, visuals[i].DevelopmentResultPortraitDiagnostic));
                        return false;
                    }
                return true; } }
        /// <summary>
        /// Holds one bit per participating role, built the same way as RoleMask but only from the
        /// current roster.
        /// </summary>
        public int ParticipantMask { get; private set; }
        public int ParticipantCount { get; private set; }
        public int CosmeticSignature { get; private set; }
        public int NamedParticipants { get; private set; }
        public int ReconnectStatusCount { get; private set; }
        public int MissingStatusCount { get; private set; }
        public int LateReturnStatusCount { get; private set; }
        /// <summary>
        /// This requires a shown crown, an existing spotlight and a role no higher than Nox. It
        /// does not look at whether the spotlight is enabled.
        /// </summary>
        public bool MvpSpotlightReady => mvpCrown != null && mvpCrown.gameObject.activeSelf &&
                                         mvpSpotlight != null && mvpRole <= HeroRoleId.Nox;
        /// <summary>
        /// True only when every participant has a non-blank display name.
        /// </summary>
        public bool PartyIdentityReady => ParticipantCount > 0 && NamedParticipants == ParticipantCount;
        public bool DevelopmentFocusedPortraitInFrame {
            get {
                if (stageCamera == null) return false;
                bool focused = false;
                for (int i = 0; i < visuals.Count; i++) {
                    if (!pivots[i].gameObject.activeSelf) continue;
                    if (memberIds[i] == focusedParticipantId) {
                        focused = true;
                        // 1.32 is the scale ApplyParticipantHighlights gives the focused slot. A
                        // different scale means highlights have not been reapplied since the focus
                        // changed.
                        if (!UnityEngine.Mathf.Approximately(pivots[i].localScale.x, 1.32f)) return false;
                    }
                    var animator = visuals[i].GetComponentInChildren<UnityEngine.Animator>(true);
                    if (animator == null || !animator.isHuman) return false;
                    // For every shown slot, six points must land in front of the near plane and
                    // inside a 2% margin of the viewport: head, ground, both weapon effect points
                    // and both hand bones.
                    foreach (var anchor in new[] { visuals[i].PresentationHeadPosition,
                        visuals[i].PresentationGroundPosition, visuals[i].GetWeaponVfxPosition(false),
                        visuals[i].GetWeaponVfxPosition(true), animator.GetBoneTransform(UnityEngine.HumanBodyBones.LeftHand).position,
                        animator.GetBoneTransform(UnityEngine.HumanBodyBones.RightHand).position }) {
                        var viewport = stageCamera.WorldToViewportPoint(anchor);
                        if (viewport.z <= stageCamera.nearClipPlane || viewport.x < 0.02f || viewport.x > 0.98f || viewport.y < 0.02f || viewport.y > 0.98f) {
                            UnityEngine.Debug.Log(string.Format("[ResultFocusViewport] clipped slot={0} anchor={1}", i, viewport));
                            return false;
                        }
                    }
                }
                if (mvpCrown != null && mvpCrown.gameObject.activeInHierarchy) {
                    foreach (var renderer in mvpCrown.GetComponentsInChildren<UnityEngine.Renderer>()) {
                        var bounds = renderer.bounds;
                        // Walks the eight corners of the axis-aligned bounds. Bit 0 of the index
                        // picks min or max X, bit 1 picks Y and bit 2 picks Z, so index 5 gives
                        // (max X, min Y, max Z).
                        for (var i = 0; i < 8; i++) {
                            var corner = new UnityEngine.Vector3((i & 1) == 0 ? bounds.min.x : bounds.max.x,
                                (i & 2) == 0 ? bounds.min.y : bounds.max.y,
                                (i & 4) == 0 ? bounds.min.z : bounds.max.z);
                            var viewport = stageCamera.WorldToViewportPoint(corner);
                            // Crown corners only need to stay inside the frame, with no margin.
                            if (viewport.z <= stageCamera.nearClipPlane || viewport.x < 0f || viewport.x > 1f || viewport.y < 0f || viewport.y > 1f) {
                                UnityEngine.Debug.Log(string.Format("[ResultFocusViewport] clipped crown={0}", viewport));
                                return false;
                            }
                        }
                    }
                }
                // The focused participant must have been found among the shown slots. The pedestal
                // framing and crown clearance checks must also pass.
                return focused && DevelopmentPedestalsInFrame && DevelopmentCrownClearanceReady;
            }
        }
        bool DevelopmentCrownClearanceReady {
            get {
                // On a defeat the crown counts as clear only when it exists and is hidden.
                if (!victoryOutcome) return mvpCrown != null && !mvpCrown.gameObject.activeSelf;
                if (mvpSlot < 0 || mvpCrown == null || !mvpCrown.gameObject.activeSelf) return false;
                var visual = visuals[mvpSlot];
                // The target point sits 15% of the model height above the head and is measured in
                // viewport Y.
                var headTarget = ResultHeadPosition(mvpSlot) + UnityEngine.Vector3.up * visual.PresentationHeight * 0.15f;
                float headY = stageCamera.WorldToViewportPoint(headTarget).y;
                float lowestCrown = float.PositiveInfinity;
                foreach (var renderer in mvpCrown.GetComponentsInChildren<UnityEngine.Renderer>()) {
                    var material = renderer.sharedMaterial;
                    // These limits sit just above the base and emission colours ApplyCrownMaterial
                    // passes in, so a crown material brightened elsewhere fails here.
                    if (material.color.maxColorComponent > 0.421f ||
                        material.GetColor(EmissionColorId).maxColorComponent > 0.161f) return false;
                    var bounds = renderer.bounds;
                    for (int i = 0; i < 8; i++) {
                        var corner = new UnityEngine.Vector3((i & 1) == 0 ? bounds.min.x : bounds.max.x,
                            (i & 2) == 0 ? bounds.min.y : bounds.max.y,
                            (i & 4) == 0 ? bounds.min.z : bounds.max.z);
                        lowestCrown = UnityEngine.Mathf.Min(lowestCrown, stageCamera.WorldToViewportPoint(corner).y);
                    }
                }
                // Converts the viewport gap between the crown's lowest corner and the head target
                // into texture pixels. For example, a 0.005 gap on the 448-pixel desktop texture
                // is about 2.2 pixels and passes, while anything under 2 pixels fails.
                float pixels = (lowestCrown - headY) * texture.height;
                if (pixels < 2f) {
                    UnityEngine.Debug.Log(string.Format("[ResultCrown] head overlap slot={0} gapPixels={1}", mvpSlot, pixels));
                    return false;
                }
                return true;
            }
        }
        public bool DevelopmentGroundContactReady { get {
                // Fails if AlignPedestal has not recorded a height for every slot.
                if (restingGroundHeights.Count != pivots.Count) return false;
                for (int i = 0; i < pivots.Count; i++) {
                    if (!pivots[i].gameObject.activeSelf) continue;
                    if (!visuals[i].GroundIndicatorsHidden) return false;
                    var t = pedestals[i].transform;
                    // A Unity cylinder primitive is two units tall, so its top sits one Y-scale
                    // above its centre.
                    float top = t.localPosition.y + t.localScale.y;
                    // The model's ground point must sit 0.008 above the pedestal top, within
                    // 0.001. This is the gap AlignPedestal leaves.
                    if (UnityEngine.Mathf.Abs(restingGroundHeights[i] - top - 0.008f) > 0.001f) return false;
                }
                // An empty party fails even though no slot was rejected.
                return ParticipantCount > 0; } }
        public bool DevelopmentPedestalAppearanceReady { get {
                if (pedestals.Count != pivots.Count || pedestals.Count == 0) return false;
                for (int i = 0; i < pedestals.Count; i++) {
                    if (!pivots[i].gameObject.activeSelf) continue;
                    // After ApplyPedestalMaterial has run, sharedMaterial is the per-renderer copy
                    // that Renderer.material created.
                    var material = pedestals[i].sharedMaterial;
                    if (material == null || !material.HasProperty(EmissionColorId)) return false;
                    var emission = material.GetColor(EmissionColorId);
                    // The caps follow from ApplyPedestalMaterial. For input channels up to 1, the
                    // base colour is at most 0.24 and the emission at most 0.18 at the strongest
                    // strength. Smoothness and rim strength must equal the values it writes.
                    if (material.color.maxColorComponent > 0.241f ||
                        emission.maxColorComponent > 0.181f ||
                        !UnityEngine.Mathf.Approximately(material.GetFloat(SmoothnessId), MvpPedestalEmission) ||
                        !UnityEngine.Mathf.Approximately(material.GetFloat(RimStrengthId), 0.06f)) return false;
                    // When a status is set, the base colour must equal that status colour times
                    // PedestalTint with alpha 1, within a small squared-distance tolerance.
                    if (statusColors[i].a > 0f) {
                        var expected = statusColors[i] * PedestalTint;
                        expected.a = 1f;
                        if (((UnityEngine.Vector4)(material.color - expected)).sqrMagnitude > 0.00001f) return false;
                    }
                }
                return true; } }
        public bool DevelopmentMemberLightingReady { get {
                // A count of four lights means the three member key lights plus the MVP spotlight.
                if (!visible || memberKeyLights.Count != pivots.Count || lights.Count != 4) return false;
                for (int i = 0; i < pivots.Count; i++) {
                    var key = memberKeyLights[i];
                    if (key == null || !key.enabled || key.cullingMask != 1 << VictoryLayer ||
                        !UnityEngine.Mathf.Approximately(key.intensity, 5.5f)) return false;
                    // Points half a unit and one and a half units above each pivot must lie within
                    // the key light's range. They must also lie inside half its inner cone, which
                    // is 22 degrees for the 44-degree inner angle BuildLighting sets.
                    foreach (float height in new[] { 0.5f, 1.5f }) {
                        var toTarget = pivots[i].TransformPoint(UnityEngine.Vector3.up * height) - key.transform.position;
                        if (toTarget.magnitude >= key.range || UnityEngine.Vector3.Angle(key.transform.forward, toTarget) >= key.innerSpotAngle * 0.5f) return false;
                    }
                }
                // The spotlight (intensity 3.2) must stay dimmer than the key lights (5.5) and be
                // enabled exactly when the outcome is a victory.
                return mvpSpotlight != null && mvpSpotlight.intensity < memberKeyLights[0].intensity &&
                       mvpSpotlight.enabled == victoryOutcome; } }
        public bool DevelopmentPedestalsInFrame {
            get {
                if (stageCamera == null || texture == null || target == null) return false;
                if (target.rectTransform.rect.height <= 0f) return false;
                // The UI rect, the texture and the camera must agree on aspect within 0.01. Both
                // texture sizes give about 2.098 (940/448 and 705/336), so a RawImage of another
                // shape fails here.
                float uiAspect = target.rectTransform.rect.width / target.rectTransform.rect.height;
                float textureAspect = (float)texture.width / texture.height;
                if (UnityEngine.Mathf.Abs(uiAspect - textureAspect) > 0.01f || UnityEngine.Mathf.Abs(stageCamera.aspect - uiAspect) > 0.01f) {
                    UnityEngine.Debug.Log(string.Format("[ResultViewport] aspect mismatch ui={0} texture={1} camera={2}",
                        uiAspect, textureAspect, stageCamera.aspect));
                    return false;
                }
                int inspected = 0;
                foreach (var pedestal in pedestals) {
                    if (!pedestal.gameObject.activeInHierarchy) continue;
                    inspected++;
                    var bounds = pedestal.bounds;
                    for (var index = 0; index < 8; index++) {
                        var corner = new UnityEngine.Vector3((index & 1) == 0 ? bounds.min.x : bounds.max.x,
                            (index & 2) == 0 ? bounds.min.y : bounds.max.y,
                            (index & 4) == 0 ? bounds.min.z : bounds.max.z);
                        var viewport = stageCamera.WorldToViewportPoint(corner);
                        if (viewport.z <= stageCamera.nearClipPlane || viewport.x < 0f || viewport.x > 1f ||
                            viewport.y < 0f || viewport.y > 1f) {
                            UnityEngine.Debug.Log(string.Format("[ResultViewport] clipped pedestal={0} corner={1} viewport={2}",
                                pedestal.name, index, viewport));
                            return false;
                        }
                    }
                }
                // Hidden slots are skipped, so the number of active pedestals inspected must equal
                // ParticipantCount and be non-zero.
                return inspected == ParticipantCount && inspected > 0;
            }
        }
        /// <summary>
        /// A victory is ready when every catalog role was built and all three role bits are set.
        /// Every model must also have renderers, every participant a name, and the crown must be
        /// shown for a valid role.
        /// </summary>
        public bool PresentationReady => target != null && texture != null && stageCamera != null &&
                                         visuals.Count == HeroRoleCatalog.All.Count && RoleMask == 7 &&
                                         ModelsVisible && PartyIdentityReady && MvpSpotlightReady;
        /// <summary>
        /// A defeat is ready when the stage is shown with a live camera, the models and names pass,
        /// the crown is hidden and the spotlight is off.
        /// </summary>
        public bool DefeatPresentationReady => visible && !victoryOutcome && stageCamera != null &&
                                               stageCamera.enabled && target != null && texture != null &&
                                               ModelsVisible && PartyIdentityReady && mvpCrown != null &&
                                               !mvpCrown.gameObject.activeSelf &&
                                               mvpSpotlight != null && !mvpSpotlight.enabled;
        public int DownedParticipantCount {
            get {
                int downedCount = 0;
                // Hidden slots are not counted even if their downed flag is still set.
                for (int i = 0; i < downed.Count; i++) if (pivots[i].gameObject.activeSelf && downed[i]) downedCount++;
                return downedCount;
            }
        }
        public bool ModelsVisible {
            get {
                if (visuals.Count != HeroRoleCatalog.All.Count) return false;
                for (int i = 0; i < visuals.Count; i++) {
                    if (!pivots[i].gameObject.activeSelf) continue;
                    // Renderers on inactive children count too. An active slot with a null visual
                    // or no renderers at all fails.
                    if (visuals[i] == null || visuals[i].GetComponentsInChildren<UnityEngine.Renderer>(true).Length == 0) return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Must run once before any other public call, since the other methods index the lists and
        /// use the camera and texture built here.
        /// </summary>
        public void Initialize(UnityEngine.UI.RawImage image)
        {
            target = image;
            stageRoot = new UnityEngine.GameObject("RESULT 3D PARTY VICTORY STAGE").transform;
            stageRoot.SetParent(transform, false);
            stageRoot.localPosition = new UnityEngine.Vector3(0f, -1400f, 0f);
            // The texture is 940x448 on desktop and 705x336 on mobile, with a 16-bit depth buffer.
            // Both sizes keep the aspect that DevelopmentPedestalsInFrame compares against the
            // RawImage and camera.
            texture = new UnityEngine.RenderTexture(UnityEngine.Application.isMobilePlatform ? 705 : 940,
                UnityEngine.Application.isMobilePlatform ? 336 : 448, 16,
                UnityEngine.RenderTextureFormat.ARGB32) {
                name = "Result Party Victory Render", antiAliasing = 1,
                filterMode = UnityEngine.FilterMode.Bilinear
            };
            texture.Create();
            target.texture = texture;
            target.color = UnityEngine.Color.white;
            target.raycastTarget = false;
            BuildParty();
            BuildCamera();
            BuildLighting();
            // visible is forced true first so that SetVisible(false) gets past its equality check
            // and actually disables the camera and lights.
            visible = true;
            SetVisible(false);
        }

        void BuildParty()
        {
            // The slot order is fixed to these three roles. The outer slots sit at x = ±1.95 and
            // slightly toward the camera, while the middle slot is set back.
            var order = new[] { HeroRoleId.Lumi, HeroRoleId.Bram, HeroRoleId.Nox };
            var positions = new[] { new UnityEngine.Vector3(1.95f, 0f, 0.28f), new UnityEngine.Vector3(0f, 0f, -0.12f),
                new UnityEngine.Vector3(-1.95f, 0f, 0.28f) };
            for (int index = 0; index < order.Length; index++) {
                var definition = HeroRoleCatalog.Get(order[index]);
                var pivot = new UnityEngine.GameObject(definition.DisplayName + " Result Victory Pivot").transform;
                pivot.SetParent(stageRoot, false);
                pivot.localPosition = positions[index];
                var modelObject = new UnityEngine.GameObject(definition.DisplayName + " Result Victory Model");
                modelObject.transform.SetParent(pivot, false);
                var visual = modelObject.AddComponent<CharacterVisual>();
                visual.Configure(definition);
                // Every model starts in its standing pose. SetPartyMembers and
                // ApplyResultPortraits change the pose later.
                visual.SetResultPortrait(false);
                var pedestal = UnityEngine.GameObject.CreatePrimitive(UnityEngine.PrimitiveType.Cylinder);
                pedestal.name = definition.DisplayName + " Victory Pedestal";
                pedestal.transform.SetParent(pivot, false);
                pedestal.transform.localPosition = UnityEngine.Vector3.down * 0.48f;
                // The cylinder is 0.9 wide and 0.11 tall, because the primitive's height of two
                // units is multiplied by 0.055.
                pedestal.transform.localScale = new UnityEngine.Vector3(0.9f, 0.055f, 0.9f);
                var collider = pedestal.GetComponent<UnityEngine.Collider>();
                // The pedestal is only drawn, so its collider is removed.
                if (collider != null) UnityEngine.Object.Destroy(collider);
                var pedestalRenderer = pedestal.GetComponent<UnityEngine.Renderer>();
                ApplyPedestalMaterial(pedestalRenderer, definition.AccentColor, PedestalEmission);
                // The layer is applied after the pedestal is parented, so the pedestal and the
                // whole model pick up the victory layer.
                SetLayerRecursively(pivot.gameObject, VictoryLayer);
                pivots.Add(pivot); visuals.Add(visual); pedestals.Add(pedestalRenderer);
                // This placeholder entry must exist before AlignPedestal writes to this index.
                // That call also reads the pivot, visual and pedestal added on the line above.
                restingGroundHeights.Add(0f);
                AlignPedestal(index);
                participantStatuses.Add(RematchParticipantState.Ready);
                statusColors.Add(UnityEngine.Color.clear);
                downed.Add(false);
                memberRoles.Add(order[index]);
                memberIds.Add(string.Empty);
                RoleMask |= 1 << (int)order[index];
            }
            // The crown is built once under the stage root and stays hidden until
            // SetMvpParticipant moves it onto a slot.
            BuildMvpCrown();
        }

        public void SetPartyMembers(ResultPartyMemberSnapshot[] members)
        {
            // A null array leaves the previous roster and statuses untouched, and does not bump
            // the revision.
            if (members == null) return;
            partyRevision++;
            ParticipantMask = 0;
            ParticipantCount = 0;
            CosmeticSignature = 0;
            NamedParticipants = 0;
            int activeSlots = 0;
            foreach (var snapshot in members) {
                // Non-participants are skipped and members beyond the slot count are dropped.
                // Slots therefore fill in snapshot order whatever the role, and a role may land in
                // a slot first built for another.
                if (!snapshot.IsParticipant || activeSlots >= visuals.Count) continue;
                pivots[activeSlots].gameObject.SetActive(true);
                ParticipantMask |= 1 << (int)snapshot.Role;
                ParticipantCount++;
                // Each slot's cosmetic id is packed two bits apart. For example, cosmetic 1 in
                // slot 0 and cosmetic 2 in slot 1 gives 1 | (2 << 2) = 9.
                CosmeticSignature |= ((int)snapshot.Cosmetic) << (activeSlots * 2);
                if (!string.IsNullOrWhiteSpace(snapshot.DisplayName)) NamedParticipants++;
                // The model is reconfigured only when the slot's role or cosmetic changes. After
                // that the pedestal is realigned to the new ground point, and the layer is
                // reapplied to everything now under the pivot.
                if (memberRoles[activeSlots] != snapshot.Role ||
                    visuals[activeSlots].CosmeticId != snapshot.Cosmetic) {
                    memberRoles[activeSlots] = snapshot.Role;
                    visuals[activeSlots].Configure(HeroRoleCatalog.Get(snapshot.Role), snapshot.Cosmetic);
                    AlignPedestal(activeSlots);
                    SetLayerRecursively(pivots[activeSlots].gameObject, VictoryLayer);
                }
                memberIds[activeSlots] = snapshot.ParticipantId;
                downed[activeSlots] = snapshot.IsDowned;
                // The defeat or downed pose is used on a loss or for a downed member, matching
                // ApplyResultPortraits.
                visuals[activeSlots].SetResultPortrait(!victoryOutcome || snapshot.IsDowned);
                activeSlots++;
            }
            // Leftover slots are hidden and their downed flag cleared. Their stored ids stay, but
            // every lookup skips inactive pivots.
            for (; activeSlots < visuals.Count; activeSlots++) {
                pivots[activeSlots].gameObject.SetActive(false);
                downed[activeSlots] = false;
            }
            // Resetting the statuses also reapplies highlights for the new roster.
            ClearParticipantStatuses();
        }

        void AlignPedestal(int index)
        {
            // Places the pedestal top 0.008 below the model's ground point in pivot space. For
            // example, a ground point at y 0 with a Y-scale of 0.055 puts the centre at -0.063 and
            // the top at -0.008.
            float pedestalGroundY = pivots[index].InverseTransformPoint(visuals[index].PresentationGroundPosition).y;
            restingGroundHeights[index] = pedestalGroundY;
            var t = pedestals[index].transform;
            var position = t.localPosition;
            position.y = pedestalGroundY - t.localScale.y - 0.008f;
            t.localPosition = position;
        }

        public void ClearParticipantStatuses()
        {
            // All three counters and every slot's status are reset before highlights are
            // recomputed.
            ReconnectStatusCount = MissingStatusCount = LateReturnStatusCount = 0;
            for (int index = 0; index < participantStatuses.Count; index++) {
                participantStatuses[index] = RematchParticipantState.Ready;
                statusColors[index] = UnityEngine.Color.clear;
            }
            ApplyParticipantHighlights();
        }

        public void SetParticipantStatus(string participantId, RematchParticipantState state,
            UnityEngine.Color color)
        {
            for (int index = 0; index < memberIds.Count; index++) {
                // Only the first active slot with this id is updated. An id with no active slot
                // changes nothing and skips the highlight pass.
                if (!pivots[index].gameObject.activeSelf || memberIds[index] != participantId) continue;
                var previous = participantStatuses[index];
                // Undoes the counter for the old state before counting the new one, so setting the
                // same state twice leaves the counts unchanged.
                if (previous == RematchParticipantState.Reconnect) ReconnectStatusCount--;
                else if (previous == RematchParticipantState.Missing) MissingStatusCount--;
                else if (previous == RematchParticipantState.LateReturn) LateReturnStatusCount--;
                participantStatuses[index] = state;
                statusColors[index] = color;
                if (state == RematchParticipantState.Reconnect) ReconnectStatusCount++;
                else if (state == RematchParticipantState.Missing) MissingStatusCount++;
                else if (state == RematchParticipantState.LateReturn) LateReturnStatusCount++;
                ApplyParticipantHighlights();
                return;
            }
        }

        void BuildMvpCrown()
        {
            mvpCrown = new UnityEngine.GameObject("MVP Ascendant Crown").transform;
            mvpCrown.SetParent(stageRoot, false);
            var halo = UnityEngine.GameObject.CreatePrimitive(UnityEngine.PrimitiveType.Cylinder);
            halo.name = "MVP Crown Halo";
            halo.transform.SetParent(mvpCrown, false);
            // The halo is a flattened cylinder, 0.42 wide and 0.07 tall.
            halo.transform.localScale = new UnityEngine.Vector3(0.42f, 0.035f, 0.42f);
            ApplyCrownMaterial(halo);
            for (int index = 0; index < 5; index++) {
                // Five rays are spaced 72 degrees apart on a 0.38 radius. Each is turned by its
                // angle about Y and tilted 45 degrees.
                float angle = index * UnityEngine.Mathf.PI * 2f / 5f;
                var point = UnityEngine.GameObject.CreatePrimitive(UnityEngine.PrimitiveType.Cube);
                point.name = "MVP Crown Ray";
                point.transform.SetParent(mvpCrown, false);
                point.transform.localPosition = new UnityEngine.Vector3(UnityEngine.Mathf.Cos(angle) * 0.38f, 0.16f,
                    UnityEngine.Mathf.Sin(angle) * 0.38f);
                point.transform.localRotation = UnityEngine.Quaternion.Euler(0f, -angle * UnityEngine.Mathf.Rad2Deg, 45f);
                point.transform.localScale = new UnityEngine.Vector3(0.08f, 0.34f, 0.08f);
                ApplyCrownMaterial(point);
            }
            SetLayerRecursively(mvpCrown.gameObject, VictoryLayer);
            mvpCrown.gameObject.SetActive(false);
        }

        void BuildCamera()
        {
            stageCamera = new UnityEngine.GameObject("Result Party Victory Camera").AddComponent<UnityEngine.Camera>();
            stageCamera.transform.SetParent(stageRoot, false);
            stageCamera.transform.localPosition = new UnityEngine.Vector3(0f, 1.9f, 5.55f);
            // The camera sits 5.55 in front of the stage centre and aims 1.25 above the stage
            // root.
            stageCamera.transform.LookAt(stageRoot.TransformPoint(UnityEngine.Vector3.up * 1.25f));
            stageCamera.clearFlags = UnityEngine.CameraClearFlags.SolidColor;
            stageCamera.backgroundColor = new UnityEngine.Color(0.008f, 0.014f, 0.042f, 1f);
            // The culling mask draws only the victory layer, and the camera renders into the
            // texture instead of the screen.
            stageCamera.cullingMask = 1 << VictoryLayer;
            stageCamera.fieldOfView = 42f;
            stageCamera.nearClipPlane = 0.1f;
            stageCamera.farClipPlane = 12f;
            stageCamera.allowHDR = false;
            stageCamera.allowMSAA = false;
            stageCamera.targetTexture = texture;
            // Turns off URP post-processing for this camera through the URP camera data.
            UnityEngine.Rendering.Universal.CameraExtensions.GetUniversalAdditionalCameraData(stageCamera).renderPostProcessing = false;
        }

        void BuildLighting()
        {
            for (int index = 0; index < pivots.Count; index++) {
                var pivot = pivots[index].localPosition;
                var key = CreateLight("Member " + (index + 1) + " Key",
                    pivot + new UnityEngine.Vector3(-0.65f, 2.6f, 3.2f), new UnityEngine.Color(0.92f, 0.95f, 1f), 5.5f, 64f);
                key.transform.LookAt(stageRoot.TransformPoint(pivot + UnityEngine.Vector3.up * 0.85f));
                key.innerSpotAngle = 44f; key.range = 6f; lights.Add(key);
                memberKeyLights.Add(key);
            }
            // The spotlight starts centred. SetMvpParticipant later moves it above the chosen slot
            // and aims it there.
            mvpSpotlight = CreateLight("MVP Gold Spotlight", new UnityEngine.Vector3(0f, 4.2f, 2.4f),
                new UnityEngine.Color(1f, 0.83f, 0.55f), 3.2f, 30f);
            lights.Add(mvpSpotlight);
        }

        /// <summary>
        /// Builds a shadowless spot light with range 12 under the stage root, aimed 0.8 above the
        /// stage root and limited to the victory layer.
        /// </summary>
        UnityEngine.Light CreateLight(string name, UnityEngine.Vector3 localPosition, UnityEngine.Color color,
            float intensity, float angle)
        {
            var obj = new UnityEngine.GameObject(name);
            obj.transform.SetParent(stageRoot, false);
            obj.transform.localPosition = localPosition;
            obj.transform.LookAt(stageRoot.TransformPoint(UnityEngine.Vector3.up * 0.8f));
            var light = obj.AddComponent<UnityEngine.Light>();
            light.type = UnityEngine.LightType.Spot;
            light.range = 12f;
            light.spotAngle = angle;
            light.intensity = intensity;
            light.color = color;
            light.cullingMask = 1 << VictoryLayer;
            light.shadows = UnityEngine.LightShadows.None;
            return light;
        }

        /// <summary>
        /// With an empty id, the MVP is chosen by role match.
        /// </summary>
        public void SetMvpRole(HeroRoleId role) => SetMvpParticipant(string.Empty, role);

        public void SetMvpParticipant(string participantId, HeroRoleId role)
        {
            // Ignored on a defeat, which keeps the crown and spotlight as SetOutcome left them.
            if (!victoryOutcome) return;
            // Any role above Nox falls back to Lumi.
            if (role > HeroRoleId.Nox) role = HeroRoleId.Lumi;
            // Skips the work only when the same MVP is already shown and no new roster has arrived
            // since it was placed.
            if (mvpRole == role && mvpParticipantId == participantId && MvpSpotlightReady &&
                mvpPartyRevision == partyRevision) return;
            // The role and id are stored before the slot search, so they stay updated even when no
            // slot is shown and the method returns early.
            mvpRole = role;
            mvpParticipantId = participantId ?? string.Empty;
            int requestedSlot = -1;
            // The slot is chosen in order: the active slot with this participant id, then the
            // first active slot with this role, then the first active slot of any kind.
            if (!string.IsNullOrWhiteSpace(participantId)) {
                for (int index = 0; index < memberIds.Count; index++)
                    if (pivots[index].gameObject.activeSelf && memberIds[index] == participantId) {
                        requestedSlot = index; break;
                    }
            }
            if (requestedSlot < 0)
                for (int index = 0; index < memberRoles.Count; index++)
                    if (pivots[index].gameObject.activeSelf && memberRoles[index] == role) {
                        requestedSlot = index; break;
                    }
            if (requestedSlot < 0)
                for (int index = 0; index < pivots.Count; index++) if (pivots[index].gameObject.activeSelf) { requestedSlot = index; break; }
            if (requestedSlot < 0) return;
            // Highlights read the MVP id or role rather than mvpSlot, so they can run before the
            // slot is assigned.
            ApplyParticipantHighlights();
            mvpSlot = requestedSlot;
            if (mvpCrown != null) {
                // The crown becomes a child of the chosen pivot, so it follows that pivot's sway
                // and scale. Its 0.62 scale is relative to the pivot.
                mvpCrown.SetParent(pivots[requestedSlot], false);
                mvpCrown.localScale = UnityEngine.Vector3.one * 0.62f;
                mvpCrown.gameObject.SetActive(true);
                UpdateCrownPlacement();
            }
            if (mvpSpotlight != null) {
                // The spotlight is placed 4.1 above and 2.2 in front of the chosen pivot and aimed
                // 0.82 above it.
                mvpSpotlight.transform.localPosition = pivots[requestedSlot].localPosition + new UnityEngine.Vector3(0f, 4.1f, 2.2f);
                mvpSpotlight.transform.LookAt(stageRoot.TransformPoint(pivots[requestedSlot].localPosition + UnityEngine.Vector3.up * 0.82f));
            }
            mvpPartyRevision = partyRevision;
        }

        public void FocusParticipant(string participantId)
        {
            // A null or empty id clears the focus.
            focusedParticipantId = participantId ?? string.Empty;
            ApplyParticipantHighlights();
        }

        void ApplyParticipantHighlights()
        {
            for (int index = 0; index < pivots.Count; index++) {
                bool active = pivots[index].gameObject.activeSelf;
                // A slot is the MVP only on a victory and only while active. It is matched by
                // participant id when one is set, otherwise by role.
                bool mvp = victoryOutcome && active && (!string.IsNullOrWhiteSpace(mvpParticipantId)
                    ? memberIds[index] == mvpParticipantId : memberRoles[index] == mvpRole);
                bool focused = active && !string.IsNullOrWhiteSpace(focusedParticipantId) &&
                               memberIds[index] == focusedParticipantId;
                // Focus takes priority for scale (1.32), then MVP (1.08); any other slot shrinks
                // to 0.94.
                pivots[index].localScale = UnityEngine.Vector3.one * (focused ? 1.32f : mvp ? 1.08f : 0.94f);
                var definition = HeroRoleCatalog.Get(memberRoles[index]);
                // The highlight colour comes from the status colour if one is set, else a gold
                // blend for the MVP, a whitened accent for focus, or a slightly darkened accent.
                var emission = statusColors[index].a > 0f ? statusColors[index]
                    : mvp ? UnityEngine.Color.Lerp(definition.AccentColor, new UnityEngine.Color(1f, 0.70f, 0.16f), 0.55f)
                    : focused ? UnityEngine.Color.Lerp(definition.AccentColor, UnityEngine.Color.white, 0.34f)
                    : UnityEngine.Color.Lerp(definition.AccentColor, UnityEngine.Color.black, 0.08f);
                // Emission strength follows MVP first, then focus. A slot can therefore show a
                // status colour but still carry MVP-strength emission.
                ApplyPedestalMaterial(pedestals[index], emission, mvp ? MvpPedestalEmission : focused ? FocusedPedestalEmission : PedestalEmission);
            }
            UpdateCrownPlacement();
        }

        UnityEngine.Vector3 ResultHeadPosition(int slot)
        {
            // Uses whichever is higher, the model's head point or the humanoid head bone, so the
            // crown clears the taller of the two.
            var target = visuals[slot].PresentationHeadPosition;
            var animator = visuals[slot].GetComponentInChildren<UnityEngine.Animator>(true);
            var head = animator != null && animator.isHuman
                ? animator.GetBoneTransform(UnityEngine.HumanBodyBones.Head)
                : null;
            if (head != null && head.position.y > target.y) target = head.position;
            return target;
        }

        void UpdateCrownPlacement()
        {
            if (!victoryOutcome || mvpSlot < 0 || mvpCrown == null) return;
            // Raises the crown above the head by a fraction of the model height. Update calls this
            // every frame so the crown follows the animated head.
            mvpCrown.position = ResultHeadPosition(mvpSlot) + UnityEngine.Vector3.up * visuals[mvpSlot].PresentationHeight * PedestalTint;
        }

        static void ApplyPedestalMaterial(UnityEngine.Renderer pedestal, UnityEngine.Color color, float emission)
        {
            // The base colour is the input scaled by PedestalTint with alpha forced to 1. The
            // emission is the input scaled by the given strength.
            var tint = color * PedestalTint; tint.a = 1f;
            RuntimeMaterials.ApplyTint(pedestal, tint);
            // Renderer.material gives this renderer its own material copy, so setting values here
            // does not change other pedestals.
            var material = pedestal.material;
            material.SetColor(EmissionColorId, color * emission);
            material.SetFloat(SmoothnessId, MvpPedestalEmission);
            material.SetFloat(RimStrengthId, 0.06f);
        }

        public void SetOutcome(bool victory)
        {
            // Repeating the current outcome does nothing.
            if (victoryOutcome == victory) return;
            victoryOutcome = victory;
            // On a defeat the crown is hidden. Switching back to victory does not show it again; a
            // later SetMvpParticipant call does that.
            if (!victory && mvpCrown != null) mvpCrown.gameObject.SetActive(false);
            // The spotlight stays off while the stage is hidden, whatever the outcome.
            if (mvpSpotlight != null) mvpSpotlight.enabled = visible && victory;
            ApplyResultPortraits(); ApplyParticipantHighlights();
        }

        public void SetVisible(bool value)
        {
            if (visible == value) return;
            visible = value;
            // Showing or hiding the stage switches the camera on or off, so a hidden stage does no
            // rendering.
            if (stageCamera != null) stageCamera.enabled = value;
            // Every light follows visibility, except that the MVP spotlight is also kept off on a
            // defeat.
            foreach (var light in lights) if (light != null) light.enabled = value && (light != mvpSpotlight || victoryOutcome);
            // Showing the stage reapplies each slot's pose.
            if (value) ApplyResultPortraits();
        }

        void Update()
        {
            // Sway and crown spin run only while the stage is shown on a victory.
            if (!visible || !victoryOutcome) return;
            // Each pivot swings ±5 degrees about Y on unscaled time. The cycle is 2π/0.48, about
            // 13.1 seconds, and each slot is offset by 0.8 radians so the three do not move in
            // step.
            for (int index = 0; index < pivots.Count; index++) if (pivots[index] != null) pivots[index].localRotation =
                    UnityEngine.Quaternion.Euler(0f, UnityEngine.Mathf.Sin(UnityEngine.Time.unscaledTime * 0.48f + index * 0.8f) * 5f, 0f);
            UpdateCrownPlacement();
            // The crown turns 42 degrees per second about its own Y axis.
            if (mvpCrown != null) mvpCrown.localRotation = UnityEngine.Quaternion.Euler(0f, UnityEngine.Time.unscaledTime * 42f, 0f);
        }

        void ApplyResultPortraits()
        {
            for (int index = 0; index < visuals.Count; index++) {
                // Hidden slots keep whatever pose they last had.
                if (pivots[index].gameObject.activeSelf) visuals[index].SetResultPortrait(!victoryOutcome || downed[index]);
            }
        }

        /// <summary>
        /// Releases the render texture and destroys it with the stage.
        /// </summary>
        void OnDestroy() { if (texture != null) { texture.Release(); UnityEngine.Object.Destroy(texture); } }
        /// <summary>
        /// Strips the collider, then gives the crown part its dark gold tint, emission, smoothness
        /// and rim values.
        /// </summary>
        static void ApplyCrownMaterial(UnityEngine.GameObject item)
        {
            var collider = item.GetComponent<UnityEngine.Collider>(); if (collider != null) UnityEngine.Object.Destroy(collider);
            var renderer = item.GetComponent<UnityEngine.Renderer>();
            RuntimeMaterials.ApplyTint(renderer, new UnityEngine.Color(0.42f, 0.26f, 0.07f));
            renderer.material.SetColor(EmissionColorId, new UnityEngine.Color(0.16f, 0.08f, 0.015f));
            renderer.material.SetFloat(SmoothnessId, 0.35f); renderer.material.SetFloat(RimStrengthId, 0.08f);
        }
        static void SetLayerRecursively(UnityEngine.GameObject root, int layer)
        {
            // Recurses through every child, so parts nested at any depth land on the layer the
            // camera and lights draw.
            root.layer = layer; foreach (UnityEngine.Transform child in root.transform) SetLayerRecursively(child.gameObject, layer);
        }
    }
}
