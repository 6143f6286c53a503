/*
 * Runs a scripted development check of the hero party during a combat wave, then saves a
 * screenshot, logs a long diagnostic line and quits with a pass or fail exit code. The coroutine
 * first waits in real time while the player attacks and issues a rally command. It then gathers
 * the character visuals near the player and tallies their readiness flags and on-screen placement.
 * Next it drives a hit reaction, guard or dash and a skill windup on each visual, comparing shared
 * counters before and after. Enemy, UI, camera, lighting, VFX and frame-time results are folded
 * into one acceptance flag, and any failing parts are named in a second log line.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace Bririno.Ascent
{
    public partial class AscentGame : MonoBehaviour
    {
        /// <summary>
        /// The sequence is only meaningful as a coroutine, because the waits and frame yields give
        /// effects, lighting and UI time to update between the steps that set state and the steps
        /// that read it.
        /// </summary>
        private IEnumerator RunDevelopmentPartyVisualCapture()
        {
            // Null entries in Enemies are skipped here and in every later enemy loop, so a
            // destroyed enemy never stops the run.
            foreach (var enemy in Enemies)
            {
                if (enemy != null)
                    enemy.DevelopmentSetInvulnerable();
            }

            // Realtime waits are not scaled by Time.timeScale, so the script keeps its timing even
            // if game time is slowed or paused.
            yield return new WaitForSecondsRealtime(8.45f);
            // The null-conditional call skips the showcase attack when there is no player, and the
            // rally command below is guarded the same way.
            Player?.DevelopmentShowcaseSingleAttack(HeroRoleId.Lumi);
            yield return new WaitForSecondsRealtime(0.5f);
            if (Player != null)
                IssueRallyCommand(Player.transform.position);
            yield return new WaitForSecondsRealtime(1.75f);

            // Falls back to the first Camera found when none is tagged main. If both are null, the
            // viewport work is skipped and acceptance fails on the camera check.
            var capturedCamera = Camera.main != null ? Camera.main : FindFirstObjectByType<Camera>();
            var capturedVisuals = new List<CharacterVisual>();
            // Only visuals within 12 world units of the player are gathered. With no player, the
            // list stays empty and every count-equals-three check fails.
            foreach (var visual in CharacterVisual.ActiveVisuals)
            {
                if (visual != null && Player != null &&
                    Vector3.Distance(visual.transform.position, Player.transform.position) <= 12f)
                    capturedVisuals.Add(visual);
            }

            // Each counter below tallies visuals whose flag is true, and acceptance requires most
            // of them to equal exactly 3, one per party role.
            int visibleCount = 0;
            int importedModelCount = 0;
            int attachmentContractCount = 0;
            int hitAnchorContractCount = 0;
            int bindingContractCount = 0;
            int equipmentContractCount = 0;
            int productionModelCount = 0;
            int productionLodCount = 0;
            int productionLodTransitionCount = 0;
            int productionLodTransitionProbeCount = 0;
            // Starts above any expected LOD count so the first Mathf.Min picks the real value. It
            // stays 99 only when no visual was captured.
            int minimumProductionLodCount = 99;
            int readabilityFootprintCount = 0;
            int materialCount = 0;
            int roleMask = 0;
            // Viewport distances lie in roughly 0..1, so 1 works as the starting maximum; world
            // spacing starts at 99 units. With fewer than two visuals, neither value ever changes.
            float closestViewportSpacing = 1f;
            float closestWorldSpacing = 99f;
            var viewportPositions = new List<Vector2>();
            var placementDescription = new System.Text.StringBuilder();
            foreach (var visual in capturedVisuals)
            {
                // Sets one bit per role id, so a party whose role ids are 0, 1 and 2 yields 0b111.
                // A duplicate role sets the same bit twice and leaves a bit missing.
                roleMask |= 1 << (int)visual.RoleId;
                if (visual.UsesImportedSkinnedModel)
                    importedModelCount++;
                if (visual.ProductionAttachmentContractReady)
                    attachmentContractCount++;
                if (visual.ProductionHitAnchorContractReady)
                    hitAnchorContractCount++;
                if (visual.ProductionBindingOwnershipReady)
                    bindingContractCount++;
                if (visual.ProductionEquipmentContractReady)
                    equipmentContractCount++;
                if (visual.ProductionModelContractReady)
                    productionModelCount++;
                // This counter is filled from CombatLightingLayerReady, and later it gates
                // combatLightingReady and is logged as the lighting layer count.
                if (visual.CombatLightingLayerReady)
                    productionLodCount++;
                if (visual.ProductionLodTransitionContractReady)
                    productionLodTransitionCount++;
                // The probe's returned bool decides whether this visual's probe count is added at
                // all. Acceptance needs a total of at least 9, for example 3 probes on each of
                // three visuals.
                if (visual.DevelopmentProbeProductionLodTransitions())
                    productionLodTransitionProbeCount += visual.ProductionLodTransitionProbes;
                minimumProductionLodCount =
                    Mathf.Min(minimumProductionLodCount, visual.ProductionLodCount);
                if (visual.ReadabilityFootprintReady)
                    readabilityFootprintCount++;
                materialCount += visual.CombatReadabilityMaterialCount;
                // Without a camera, the counters above are still tallied but no viewport data is
                // recorded, so visibleCount stays 0 and viewportPositions stays empty.
                if (capturedCamera == null)
                    continue;

                // Viewport x and y run from 0 to 1 across the screen, and z is the depth in front
                // of the camera. A point behind the camera has z <= 0.
                var viewport = capturedCamera.WorldToViewportPoint(visual.CenterVfxPosition);
                // Counts a visual as framed only if it is in front of the camera and inside a
                // margin of 6% horizontally and 8% vertically. For example, y = 0.95 fails even
                // though it is on screen.
                if (viewport.z > 0f && viewport.x >= 0.06f && viewport.x <= 0.94f &&
                    viewport.y >= 0.08f && viewport.y <= 0.92f)
                    visibleCount++;
                viewportPositions.Add(new Vector2(viewport.x, viewport.y));
                // Builds comma-separated entries such as "Lumi:0.48/0.52/9.3" (role, x, y, depth)
                // for the log line.
                if (placementDescription.Length > 0)
                    placementDescription.Append(',');
                placementDescription.Append(
                    $"{visual.RoleId}:{viewport.x:F2}/{viewport.y:F2}/{viewport.z:F1}");
            }
            // Checks every unordered pair once to find the smallest on-screen distance between
            // party members; three visuals give three pairs.
            for (var first = 0; first < viewportPositions.Count; first++)
            {
                for (var second = first + 1; second < viewportPositions.Count; second++)
                {
                    closestViewportSpacing = Mathf.Min(
                        closestViewportSpacing,
                        Vector2.Distance(viewportPositions[first], viewportPositions[second]));
                }
            }
            for (var first = 0; first < capturedVisuals.Count; first++)
            {
                var firstPosition = capturedVisuals[first].transform.position;
                for (var second = first + 1; second < capturedVisuals.Count; second++)
                {
                    var secondPosition = capturedVisuals[second].transform.position;
                    // Zeroing Y compares ground positions only. For example, (0,0,0) and (1,5,1)
                    // are about 1.41 units apart, not 5.2.
                    firstPosition.y = 0f;
                    secondPosition.y = 0f;
                    closestWorldSpacing = Mathf.Min(
                        closestWorldSpacing,
                        Vector3.Distance(firstPosition, secondPosition));
                }
            }

            // reactionMask bits: 1 means Lumi's hit reaction played once, 2 means Bram's reaction
            // and guard impact each played once, and 4 means the dash pose was entered.
            int reactionMask = 0;
            int reactionAnchorCount = 0;
            bool noxDashPoseActive = false;
            foreach (var visual in capturedVisuals)
            {
                // These counters are snapshotted first so the checks below see exactly one new
                // presentation from this call, not ones left over from earlier combat.
                var reactionBefore = visual.SurvivalHitReactionPresentations;
                var guardImpactsBefore = visual.BramGuardImpactPresentations;
                if (visual.RoleId == HeroRoleId.Lumi)
                    visual.PlayHitReaction(visual.transform.position + visual.transform.right * 2f, 1f, false);
                else if (visual.RoleId == HeroRoleId.Bram)
                {
                    // For Bram, the guard is shown before the hit so that the reaction, called
                    // with its final argument true, can register a guard impact, which the bit-2
                    // check counts.
                    visual.ShowGuard(0.6f);
                    visual.PlayHitReaction(visual.transform.position - visual.transform.forward * 2f, 1f, true);
                }
                else
                {
                    visual.PlayDash();
                    // Holds the dash flag of the last visual that is neither Lumi nor Bram, read
                    // immediately after PlayDash is called.
                    noxDashPoseActive = visual.DevelopmentDashAnimationActive;
                }

                // The impact is tinted with the role accent color moved 22% toward white, at each
                // visual's hit VFX position.
                CombatVfx.Impact(visual.HitVfxPosition,
                    Color.Lerp(HeroRoleCatalog.Get(visual.RoleId).AccentColor, Color.white, 0.22f),
                    0.32f, 0.16f, 0f, false);
                // A visual without a ready hit anchor does not stop the run; its geometry and
                // model diagnostics are logged, and the reaction anchor count falls below 3.
                if (visual.DevelopmentReactionHitAnchorReady)
                    reactionAnchorCount++;
                else
                    Debug.Log($"[PartyReactionAnchor] role={visual.RoleId} geometry={visual.DevelopmentHitAnchorGeometryDiagnostic} diagnostic={visual.ProductionModelDiagnostic}");
                if (visual.RoleId == HeroRoleId.Lumi &&
                    visual.SurvivalHitReactionPresentations == reactionBefore + 1)
                    reactionMask |= 1;
                if (visual.RoleId == HeroRoleId.Bram &&
                    visual.SurvivalHitReactionPresentations == reactionBefore + 1 &&
                    visual.BramGuardImpactPresentations == guardImpactsBefore + 1)
                    reactionMask |= 2;
            }
            // One frame plus an end-of-frame wait lets the reactions and impacts render before the
            // windups start. The dash bit uses the value captured earlier.
            yield return null;
            yield return new WaitForEndOfFrame();
            if (noxDashPoseActive)
                reactionMask |= 4;

            // SkillWindupEvents is a shared running total, so the number of windups played here is
            // taken as the difference from this snapshot.
            var windupEventsBefore = RoleSkillVfx.SkillWindupEvents;
            foreach (var visual in capturedVisuals)
            {
                var visualRole = HeroRoleCatalog.Get(visual.RoleId);
                RoleSkillVfx.PlayWindup(
                    visual,
                    visual.transform,
                    visual.RoleId,
                    visualRole.AccentColor,
                    visual.transform.forward,
                    RoleSkillTiming.Windup(visual.RoleId));
            }
            yield return null;
            yield return new WaitForEndOfFrame();

            // For example, a total of 5 before and 8 after gives 3, one per visual. The role and
            // anchor masks are read as they stand, not as differences, so bits set earlier also
            // count.
            var capturedWindupCount = RoleSkillVfx.SkillWindupEvents - windupEventsBefore;
            bool skillWindupAccepted = capturedWindupCount == 3 &&
                (RoleSkillVfx.SkillWindupRoleMask & 0b111) == 0b111 &&
                (RoleSkillVfx.SkillWindupAnchorMask & 0b111) == 0b111 &&
                RoleSkillVfx.MaximumSkillWindupScale <= 1f;

            // A Null graphics device has no screen pixels to read, so the screenshot is skipped
            // and the framing, separation and file checks are treated as passed.
            bool captureSkipped = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
            string capturePath = "not-captured-null-graphics";
            if (!captureSkipped)
            {
                var directory = Path.Combine(Application.persistentDataPath, "CombatCaptures");
                // CreateDirectory does nothing if the folder already exists, so repeated runs
                // overwrite the same PartyWave3.png.
                Directory.CreateDirectory(directory);
                capturePath = Path.Combine(directory, "PartyWave3.png");
                // ReadPixels reads the current render target, so it waits until the frame has
                // finished rendering before copying the screen.
                yield return new WaitForEndOfFrame();
                // RGB24 with no mipmaps matches the full screen size, and the copy starts at the
                // bottom-left origin.
                var texture = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
                texture.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0, false);
                texture.Apply(false, false);
                File.WriteAllBytes(capturePath, texture.EncodeToPNG());
                // Destroying the texture frees its memory once the PNG bytes are on disk.
                Object.Destroy(texture);
            }

            // Even when the capture is skipped, framing still requires the skill windup check to
            // pass.
            bool framed = (captureSkipped || visibleCount == 3) && skillWindupAccepted;
            // Requires exactly three visuals, at least 0.04 of the viewport apart on screen and at
            // least 1.4 units apart on the ground. For example, a closest viewport spacing of 0.03
            // fails.
            bool separated = captureSkipped ||
                (capturedVisuals.Count == 3 && closestViewportSpacing >= 0.04f && closestWorldSpacing >= 1.4f);
            bool screenshotWritten = captureSkipped || File.Exists(capturePath);
            var runtimeUi = FindFirstObjectByType<AscentRuntimeUi>();
            // A missing runtime UI counts as a failure, not as a clear HUD.
            bool hudClear = runtimeUi != null && !runtimeUi.NetworkPanelVisible &&
                !runtimeUi.CombatGuideVisible;
            // The player's effect scale must be about 1, and each companion's must be below 0.9. A
            // null companion fails the check, while an empty companion list leaves only the player
            // test.
            bool captureRoleEffectsNormalized = Player != null &&
                Mathf.Approximately(RoleSkillVfx.PresentationScale(Player.transform), 1f);
            foreach (var companion in Companions)
                captureRoleEffectsNormalized &= companion != null &&
                    RoleSkillVfx.PresentationScale(companion.transform) < 0.9f;
            int legacyTelegraphShapeLabels = 0;
            // Text meshes are matched by object name, and any one found fails vfxPriority.
            foreach (var label in FindObjectsByType<TextMesh>(FindObjectsSortMode.None))
            {
                if (label != null && label.name == "Telegraph Shape Label")
                    legacyTelegraphShapeLabels++;
            }
            bool vfxPriority = captureRoleEffectsNormalized && legacyTelegraphShapeLabels == 0;
            bool telegraphPriorityReady = DevelopmentValidateTelegraphPriority() &&
                EnemyAttackTelegraph.PriorityPresentationReady;
            // Distinct tier keys are collected so the hierarchy check can require at least two
            // different enemy tiers.
            var identityTierKeys = new HashSet<int>();
            bool enemyIdentityPresentationReady = true;
            bool enemyGeometryReady = true;
            int enemySourceGeometryParts = 0;
            int enemySignatureGeometryParts = 0;
            int enemyImportedModelCount = 0;
            int enemyGeometryContractCount = 0;
            int enemyContactShadowCount = 0;
            int enemyContractCount = 0;
            foreach (var enemy in Enemies)
            {
                if (enemy == null)
                    continue;

                var visual = enemy.GetComponent<EnemyVisual>();
                enemyContractCount++;
                // An enemy without an EnemyVisual makes both readiness flags false for the whole
                // wave, while still counting toward enemyContractCount.
                enemyIdentityPresentationReady &= visual != null && visual.IdentityPresentationReady;
                enemyGeometryReady &= visual != null && visual.GeometryDetailReady;
                if (visual != null)
                {
                    identityTierKeys.Add(visual.IdentityTierKey);
                    enemySourceGeometryParts += visual.BeveledGeometryPartCount;
                    enemySignatureGeometryParts += visual.SignatureGeometryPartCount;
                    if (visual.UsesImportedSkinnedModel)
                        enemyImportedModelCount++;
                    // An enemy meets the geometry rule with an imported model or any beveled or
                    // signature parts. Acceptance needs every counted enemy to meet it and at
                    // least one enemy to exist.
                    if (visual.UsesImportedSkinnedModel || visual.BeveledGeometryPartCount > 0 ||
                        visual.SignatureGeometryPartCount > 0)
                        enemyGeometryContractCount++;
                    // Bosses are left out of the contact shadow count, which is only logged.
                    if (visual.ContactShadowReady && !enemy.IsBoss)
                        enemyContactShadowCount++;
                }
            }
            bool enemyHierarchyReady = enemyIdentityPresentationReady &&
                identityTierKeys.Count >= 2;
            // The foreground probe is given the camera position and is skipped, counting as
            // failed, when there is no camera.
            bool targetPriorityReady = capturedCamera != null &&
                EnemyVisual.DevelopmentProbeForegroundPriority(capturedCamera.transform.position);
            // Both values are shared CombatVfx state read directly: all three role bits must be
            // set and at least three role impacts recorded.
            bool roleImpactPresentationReady =
                (CombatVfx.RoleImpactMask & 0b111) == 0b111 && CombatVfx.RoleImpactEvents >= 3;
            bool partyReadabilityReady = readabilityFootprintCount == 3;
            int roleReadabilityActiveCount = 0;
            foreach (var visual in capturedVisuals)
            {
                if (visual.CombatReadabilityActive)
                    roleReadabilityActiveCount++;
            }

            var performanceComplete = false;
            var performanceReport = default(FramePerformanceSampler.Report);
            // The sampler runs as a nested coroutine over 4 seconds. The loop after it keeps
            // waiting until the callback has delivered the report.
            yield return FramePerformanceSampler.Measure("trio-combat-readability", 4f,
                report => { performanceReport = report; performanceComplete = true; });
            while (!performanceComplete)
                yield return null;

            // Despite its name, environmentExposure holds a field-of-view value: the follow
            // camera's adaptive FOV if present, otherwise the camera FOV, otherwise 0. It is only
            // logged.
            var cameraFollow = capturedCamera != null ? capturedCamera.GetComponent<FollowCamera>() : null;
            float environmentExposure = cameraFollow != null ? cameraFollow.AdaptiveFieldOfView :
                capturedCamera != null ? capturedCamera.fieldOfView : 0f;
            var targetUi = FindFirstObjectByType<AscentWorldUi>();
            // With no player or no presentation target, prioritizedEnemy is null, which fails both
            // targetPriority and combatLightingLayerReady.
            var prioritizedEnemy = Player?.PresentationTarget != null ? Player.PresentationTarget.GetComponent<EnemyVisual>() : null;
            bool targetPriority = prioritizedEnemy != null && prioritizedEnemy.TargetPriorityHighlighted &&
                targetUi != null && targetUi.TargetEnemyBarPrioritized;
            // Visible enemy bars are capped at 5 on mobile and 7 elsewhere, and no overlaps may
            // remain after resolution.
            bool healthBarStyleReady = targetUi != null && targetUi.TargetEnemyBarContrastReady &&
                targetUi.EnemyBarsVisible <= (Application.isMobilePlatform ? 5 : 7) &&
                targetUi.EnemyBarResidualOverlaps == 0;
            // Separation corrections are summed only for the log. Formation readiness also needs
            // at least one steering application across the wave.
            int separationCorrections = 0;
            int formationSteeringApplications = 0;
            foreach (var enemy in Enemies)
            {
                if (enemy != null)
                {
                    separationCorrections += enemy.SeparationCorrections;
                    formationSteeringApplications += enemy.FormationSteeringApplications;
                }
            }
            bool enemySeparationReady = EnemyAgent.SeparationProfileReady;
            bool enemyFormationReady = EnemyAgent.FormationProfileReady && formationSteeringApplications > 0;
            bool crowdFramingReady = cameraFollow != null &&
                cameraFollow.CombatCrowdFramingSamples > 0 &&
                cameraFollow.MaximumNearbyHostilesFramed >= 3 &&
                cameraFollow.MaximumCombatCrowdFieldOfView >= 52f;
            // Needs at least three readability materials in total and all three captured visuals
            // showing combat readability.
            bool silhouetteLegibilityReady = materialCount >= 3 && roleReadabilityActiveCount == 3;
            bool environmentReady = templeState != null && templeState.EnvironmentDepthContractReady;
            bool environmentSurfaceReady = templeState != null && templeState.EnvironmentSurfaceContractReady;
            bool environmentGeometryReady = templeState != null && templeState.EnvironmentGeometryDetailReady;
            bool combatLightingLayerReady = prioritizedEnemy != null && prioritizedEnemy.CombatLightingLayerReady;
            // Target rim tracking updates are required only on non-mobile platforms.
            bool combatLightingReady = templeState != null && templeState.CombatLightingContractReady &&
                templeState.CombatLightingTrackingUpdates > 0 &&
                templeState.PartyKeyLightIntensity > 0.5f && productionLodCount == 3 && combatLightingLayerReady &&
                (Application.isMobilePlatform || templeState.TargetRimTrackingUpdates > 0);
            // Exposure must be lowered but not removed: the role effect minimum must fall in
            // [0.45, 1) and the lighting scale in [0.65, 1), with at least one application of
            // each.
            bool roleEffectExposureReady = CombatVfx.RoleEffectsExposureAttenuated > 0 &&
                CombatVfx.MinimumRoleEffectExposure >= 0.45f &&
                CombatVfx.MinimumRoleEffectExposure < 1f &&
                templeState != null && templeState.CombatExposureAttenuationApplications > 0 &&
                templeState.MinimumCombatExposureScale >= 0.65f &&
                templeState.MinimumCombatExposureScale < 1f;
            // Logged before the main line so windup details appear even when other checks fail.
            Debug.Log($"[RoleSkillWindupCapture] ready={skillWindupAccepted} events={capturedWindupCount} roles=0x{RoleSkillVfx.SkillWindupRoleMask:X} anchors=0x{RoleSkillVfx.SkillWindupAnchorMask:X} maxScale={RoleSkillVfx.MaximumSkillWindupScale:F2} anchorMisses={RoleSkillVfx.DevelopmentSkillWindupAnchorMisses}");
            // Every check must hold. Adding a condition here also needs a matching entry in the
            // failures list below, or a failure will be logged with no name.
            bool accepted = capturedCamera != null && capturedVisuals.Count == 3 && roleMask == 0b111 &&
                reactionMask == 0b111 && reactionAnchorCount == 3 && framed && importedModelCount == 3 &&
                attachmentContractCount == 3 && hitAnchorContractCount == 3 && bindingContractCount == 3 &&
                equipmentContractCount == 3 && productionModelCount == 3 &&
                productionLodTransitionCount == 3 && productionLodTransitionProbeCount >= 9 &&
                minimumProductionLodCount >= 3 && partyReadabilityReady &&
                roleImpactPresentationReady && separated && screenshotWritten && hudClear && vfxPriority &&
                telegraphPriorityReady && targetPriorityReady && enemyHierarchyReady && enemyGeometryReady &&
                enemyContractCount > 0 && enemyGeometryContractCount == enemyContractCount &&
                targetPriority && healthBarStyleReady && enemySeparationReady &&
                enemyFormationReady && crowdFramingReady && silhouetteLegibilityReady && environmentReady &&
                environmentSurfaceReady && environmentGeometryReady && combatLightingReady && roleEffectExposureReady &&
                performanceReport.Passed;
            // This single line reports every measured value, including the ones that do not affect
            // acceptance, with null templeState, UI or camera shown through fallback values.
            Debug.Log($"[PartyVisualCapture] wave={Wave} characters={capturedVisuals.Count} roles={roleMask} reactions=0x{reactionMask:X}/noxDashEntered:{noxDashPoseActive}/anchors:{reactionAnchorCount} framed={visibleCount} imported={importedModelCount} attachments={attachmentContractCount} hitAnchors={hitAnchorContractCount} bindings={bindingContractCount} equipment={equipmentContractCount} production={productionModelCount} minLods={minimumProductionLodCount} lodTransitions={productionLodTransitionCount}/probes:{productionLodTransitionProbeCount} partyReadability={partyReadabilityReady} footprints={readabilityFootprintCount} silhouetteActive={roleReadabilityActiveCount} readabilityMaterials={materialCount} roleImpacts={roleImpactPresentationReady} impactMask={CombatVfx.RoleImpactMask} impactEvents={CombatVfx.RoleImpactEvents} roleVfxScale={CombatVfx.MaximumRoleEffectScale:F2}/clamped:{CombatVfx.RoleEffectsClampedForReadability} exposurePriority={roleEffectExposureReady}/role:{CombatVfx.RoleEffectsExposureAttenuated}@{CombatVfx.MinimumRoleEffectExposure:F2}/lighting:{templeState?.CombatExposureAttenuationApplications ?? 0}@{templeState?.MinimumCombatExposureScale ?? 1f:F2} environmentDepth={environmentReady}/{templeState?.EnvironmentFloorReliefParts}/{templeState?.EnvironmentDistantMonumentParts}/fog:{RenderSettings.fog} environmentSurfaces={environmentSurfaceReady}/stone:{templeState?.EnvironmentStoneSurfaceParts ?? 0}/metal:{templeState?.EnvironmentMetalSurfaceParts ?? 0}/rune:{templeState?.EnvironmentRuneSurfaceParts ?? 0} environmentGeometry={environmentGeometryReady}/bevel:{templeState?.EnvironmentBeveledParts ?? 0}/contact:{templeState?.EnvironmentContactShadowParts ?? 0} combatLighting={combatLightingReady}/layers:{productionLodCount}+{combatLightingLayerReady}/updates:{templeState?.CombatLightingTrackingUpdates ?? 0}/key:{templeState?.PartyKeyLightIntensity ?? 0f:F2}/rim:{templeState?.TargetRimTrackingUpdates ?? 0} viewportSpacing={closestViewportSpacing:F3} worldSpacing={closestWorldSpacing:F2}m viewport={placementDescription} adaptiveFov={environmentExposure:F1} crowdFraming={crowdFramingReady}/samples:{cameraFollow?.CombatCrowdFramingSamples ?? 0}/hostiles:{cameraFollow?.MaximumNearbyHostilesFramed ?? 0}/maxFov:{cameraFollow?.MaximumCombatCrowdFieldOfView ?? 0f:F1} targetPriority={targetPriority}/contrast:{targetUi?.TargetEnemyBarContrastReady ?? false} enemyBars={targetUi?.EnemyBarsVisible ?? -1} barResolutions={targetUi?.EnemyBarOverlapResolutions ?? -1} barOverlaps={targetUi?.EnemyBarResidualOverlaps ?? -1} enemySeparation={enemySeparationReady}/corrections:{separationCorrections} enemyFormation={enemyFormationReady}/steering:{formationSteeringApplications} foregroundPriority={targetPriorityReady}/applications:{EnemyVisual.ForegroundPriorityApplications}/active:{EnemyVisual.ForegroundPriorityActiveCount} hudClear={hudClear} vfxPriority={vfxPriority} telegraphPriority={telegraphPriorityReady}/attenuations:{EnemyAttackTelegraph.DominantThreatAttenuations} activeTelegraphs={EnemyAttackTelegraph.ActiveCount} suppressedTelegraphs={EnemyAttackTelegraph.SuppressedActiveCount}/crowd:{EnemyAttackTelegraph.CrowdAttenuatedActiveCount} telegraphLabels={legacyTelegraphShapeLabels} enemyHierarchy={enemyHierarchyReady} enemyTiers={identityTierKeys.Count} enemyGeometry={enemyGeometryReady}/sources:{enemyGeometryContractCount}/{enemyContractCount}/imported:{enemyImportedModelCount}/signature:{enemySignatureGeometryParts}/bevel:{enemySourceGeometryParts}/contact:{enemyContactShadowCount} avg={performanceReport.AverageMs:F2}ms p95={performanceReport.P95Ms:F2}ms criticalRejected={performanceReport.CriticalVfxRejected} resolution={Screen.width}x{Screen.height} path={capturePath} passed={accepted}");
            if (!accepted)
            {
                // Each entry pairs a condition with a short label, grouping the conditions used in
                // acceptance.
                var failures = new (bool Passed, string Name)[]
                {
                    (capturedCamera != null, "camera"),
                    (capturedVisuals.Count == 3 && roleMask == 0b111, "party"),
                    (reactionMask == 0b111 && reactionAnchorCount == 3, "reactions"),
                    (visibleCount == 3 || captureSkipped, "framed"),
                    (skillWindupAccepted, "skillWindup"),
                    (importedModelCount == 3 && attachmentContractCount == 3 && hitAnchorContractCount == 3 && bindingContractCount == 3, "contracts"),
                    (equipmentContractCount == 3 && productionModelCount == 3, "production"),
                    (productionLodTransitionCount == 3 && productionLodTransitionProbeCount >= 9 && minimumProductionLodCount >= 3, "lod"),
                    (partyReadabilityReady, "partyReadability"),
                    (roleImpactPresentationReady, "roleImpacts"),
                    (separated, "separated"),
                    (screenshotWritten, "screenshot"),
                    (hudClear, "hudClear"),
                    (vfxPriority, "vfxPriority"),
                    (telegraphPriorityReady, "telegraphPriority"),
                    (targetPriorityReady, "foregroundPriority"),
                    (enemyHierarchyReady, "enemyHierarchy"),
                    (enemyGeometryReady && enemyContractCount > 0 && enemyGeometryContractCount == enemyContractCount, "enemyGeometry"),
                    (targetPriority, "targetPriority"),
                    (healthBarStyleReady, "healthBars"),
                    (enemySeparationReady, "enemySeparation"),
                    (enemyFormationReady, "enemyFormation"),
                    (crowdFramingReady, "crowdFraming"),
                    (silhouetteLegibilityReady, "silhouette"),
                    (environmentReady && environmentSurfaceReady && environmentGeometryReady, "environment"),
                    (combatLightingReady, "combatLighting"),
                    (roleEffectExposureReady, "exposure"),
                    (performanceReport.Passed, "performance")
                };
                // Keeps the entries that failed, maps them to their labels and joins them with
                // commas, for example "failed=hudClear,performance", followed by the foreground
                // probe detail.
                Debug.Log("[PartyVisualCaptureFailure] failed=" +
                    string.Join(",", System.Array.ConvertAll(System.Array.FindAll(failures, item => !item.Passed),
                    item => item.Name)) + " foregroundProbe=" + EnemyVisual.DevelopmentForegroundPriorityProbeDetail);
            }
            // Waits one more frame so the quit happens after the final log lines have been issued.
            yield return null;
            // Exit code 0 signals acceptance and 16 signals any failed check to whatever process
            // launched the build.
            Application.Quit(accepted ? 0 : 16);
        }
    }
}
