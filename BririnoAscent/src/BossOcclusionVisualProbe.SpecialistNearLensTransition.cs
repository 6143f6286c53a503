/*
 * Runs a scripted development check of one specialist enemy standing close to the camera, then
 * quits the application with exit code 0 on success or 71 on failure. The coroutine first checks
 * the six specialist production materials and moves the boss away. It then spawns a warning enemy,
 * searches for a camera position where that enemy sits between the lens and the hero, and steps
 * the enemy through idle, attack warning and recovery phases. At each phase it reads EnemyVisual
 * foreground counters and renderer property blocks and captures screenshots. Command-line flags
 * add a boundary pass and a Vault camera sweep, or switch warning fades to baselines. Reads follow
 * refresh calls and frame yields so the values reflect an updated frame.
 */
using System;
using System.Collections;
using UnityEngine;

namespace Bririno.Ascent
{
    public sealed partial class BossOcclusionVisualProbe : MonoBehaviour
    {
        /// <summary>
        /// Every path ends in Application.Quit. The early exits use 71 when the spawn or a visual
        /// component is missing. The final exit uses 0 only when all fourteen flags combined into
        /// passed hold.
        /// </summary>
        private IEnumerator RunSpecialistNearLensTransition(AscentGame game, EnemyAgent boss, Camera camera, NetworkEnemyAction action)
        {
            // The action's enum name is built into every screenshot file name, so captures from
            // different actions get distinct paths.
            string captureName = action.ToString();
            // The &= below keeps this false once any material fails, and the loop still checks all
            // six materials (three specialists times Body and Glow), whatever action is being
            // tested.
            bool specialistMaterials = true;
            string[] specialists = { "MoonwellCorruptor", "TrialChampion", "VaultCustodian" };
            foreach (string specialist in specialists)
                foreach (string part in new[] { "Body", "Glow" })
                {
                    // Builds paths such as "Enemies/ProductionMaterials/VaultCustodian_Glow". A
                    // null result makes the flag false.
                    Material material = Resources.Load<Material>("Enemies/ProductionMaterials/" + specialist + "_" + part);
                    // The shader must match by exact name and be supported, and the material must
                    // expose _OcclusionFade. The part != "Glow" clause exempts Body materials from
                    // the _EMISSION keyword check.
                    specialistMaterials &= material != null
                        && material.shader != null
                        && material.shader.name == "Ascent/Enemy Lit Occlusion"
                        && material.shader.isSupported
                        && material.HasProperty("_OcclusionFade")
                        && (part != "Glow" || material.IsKeywordEnabled("_EMISSION"));
                }
            // Freezes the boss's timing and parks it 20 units along x, away from the champion's
            // spot at (0, 0, -0.8).
            boss.DevelopmentHoldTimingProbe();
            boss.transform.position = new Vector3(20f, 0f, 0f);
            // Realtime wait, so the 2.2 s delay is not scaled by Time.timeScale.
            yield return new WaitForSecondsRealtime(2.2f);
            EnemyAgent champion = game.DevelopmentSpawnWarningEnemy(action);
            if (champion == null)
            {
                Debug.LogError("[SpecialistNearLensTransition] spawn failed passed=False");
                Application.Quit(71);
                yield break;
            }
            // The champion is made invulnerable before it is placed, so nothing in the scene can
            // kill it during the probe.
            champion.DevelopmentSetInvulnerable();
            champion.transform.position = new Vector3(0f, 0f, -0.8f);
            // One frame passes before the agent's timing is held and the agent is disabled, which
            // stops its own updates. The visual is still put into combat idle.
            yield return null;
            champion.DevelopmentHoldTimingProbe();
            champion.enabled = false;
            champion.GetComponent<EnemyVisual>()?.DevelopmentEnterCombatIdle();
            // The 48 frames let the idle visual settle before any positions are measured.
            for (int frame = 0; frame < 48; frame++) yield return null;
            EnemyVisual visual = champion.GetComponent<EnemyVisual>();
            CharacterVisual heroVisual = game.Player.GetComponent<CharacterVisual>();
            if (visual == null || heroVisual == null)
            {
                Debug.LogError("[SpecialistNearLensTransition] visual missing passed=False");
                Application.Quit(71);
                yield break;
            }
            // Each flag is on only if that exact argument is present. When on, the matching Vault
            // warning fade is switched off so later captures and checks use the unfaded baseline
            // ranges.
            bool baselineWarningBody = Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentVaultWarningBodyBaseline") >= 0;
            bool baselineWarningPeripheral = Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentVaultWarningPeripheralBaseline") >= 0;
            if (baselineWarningBody) visual.DevelopmentSetVaultWarningBodyFade(false);
            if (baselineWarningPeripheral) visual.DevelopmentSetVaultWarningPeripheralFade(false);
            Vector3 heroFocus = heroVisual.CenterVfxPosition;
            // outward is the unit direction from the hero's center to the enemy's center. The
            // default camera point one unit beyond the enemy stays in place if the search finds
            // nothing, and then idle fails through candidateFound.
            Vector3 outward = (visual.CenterVfxPosition - heroFocus).normalized;
            Vector3 cameraPoint = visual.CenterVfxPosition + outward;
            bool candidateFound = false;
            // The search tries up to 125 points. Height is the outer loop, then lateral offset in
            // the order 0, -0.3, 0.3, -0.6, 0.6, then distance. The first point that occludes the
            // hero wins, so lower and more central points are preferred. For example, height 0,
            // lateral 0, distance 0.4 is tried first.
            float[] lateralOffsets = { 0f, -0.3f, 0.3f, -0.6f, 0.6f };
            float[] heightOffsets = { 0f, 0.4f, 0.8f, 1.2f, 1.6f };
            float[] distances = { 0.4f, 0.7f, 1f, 1.3f, 1.6f };
            foreach (float height in heightOffsets)
            {
                foreach (float lateral in lateralOffsets)
                {
                    foreach (float distance in distances)
                    {
                        // The lateral term uses the camera's right vector before the move, so the
                        // candidate set depends on the camera's starting orientation.
                        Vector3 candidate = visual.CenterVfxPosition + outward * distance
                            + Vector3.up * height
                            + camera.transform.right * lateral;
                        if (!visual.DevelopmentNearLensOccludesFocus(candidate, heroFocus)) continue;
                        cameraPoint = candidate;
                        candidateFound = true;
                        break;
                    }
                    // These breaks carry the inner break out through both outer loops once a
                    // candidate is found.
                    if (candidateFound) break;
                }
                if (candidateFound) break;
            }
            camera.transform.position = cameraPoint;
            camera.transform.LookAt(heroFocus);
            // Snapshot of the telegraph marker count before any warning. Later checks require the
            // count to rise above this and finally return to it.
            int initialMarkers = EnemyAttackTelegraph.ActiveCount;
            // For 48 frames, occlusion is refreshed from the new camera position each frame before
            // idle is measured.
            for (int frame = 0; frame < 48; frame++)
            {
                CameraOcclusionVisibility.Refresh(camera.transform.position);
                yield return null;
            }
            bool boundaryPassed = true;
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentNearLensBoundarySmoke") >= 0)
            {
                Renderer boundaryRenderer = null;
                float largestBounds = 0f;
                // Among enabled renderers, including those on inactive children, that use
                // _OcclusionFade and whose bounds contain the camera point, this keeps the one
                // with the largest squared bounds size.
                foreach (Renderer renderer in champion.GetComponentsInChildren<Renderer>(true))
                {
                    if (renderer == null || !renderer.enabled || renderer.sharedMaterial == null
                        || !renderer.sharedMaterial.HasProperty("_OcclusionFade")
                        || !renderer.bounds.Contains(cameraPoint))
                        continue;
                    float bounds = renderer.bounds.size.sqrMagnitude;
                    if (bounds <= largestBounds) continue;
                    largestBounds = bounds;
                    boundaryRenderer = renderer;
                }
                // The -1 sentinels remain if no renderer qualifies, and boundaryRenderer != null
                // then fails the pass.
                float firstFade = -1f;
                float lastFade = -1f;
                float previousFade = -1f;
                float maximumStep = 0f;
                int insideSamples = 0;
                int outsideSamples = 0;
                if (boundaryRenderer != null)
                {
                    // Eleven samples move the camera along x from edge - 0.1 to edge + 0.3 in 0.04
                    // steps, keeping the camera point's y and z. Sample 2 is at edge - 0.02 and
                    // sample 3 at edge + 0.02, so capture 03 is the first sample past the bounds
                    // edge.
                    float boundaryEdge = boundaryRenderer.bounds.max.x;
                    MaterialPropertyBlock fadeBlock = new MaterialPropertyBlock();
                    for (int sample = 0; sample <= 10; sample++)
                    {
                        camera.transform.position = new Vector3(
                            boundaryEdge - 0.1f + sample * 0.04f,
                            cameraPoint.y,
                            cameraPoint.z);
                        camera.transform.LookAt(heroFocus);
                        CameraOcclusionVisibility.Refresh(camera.transform.position);
                        // One frame yield plus end of frame, so the property block and the
                        // screenshot reflect a rendered frame at the new position.
                        yield return null;
                        yield return new WaitForEndOfFrame();
                        boundaryRenderer.GetPropertyBlock(fadeBlock);
                        float fade = fadeBlock.GetFloat(Shader.PropertyToID("_OcclusionFade"));
                        if (sample == 0) firstFade = fade;
                        if (sample == 10) lastFade = fade;
                        // maximumStep is the largest fade change between consecutive samples. The
                        // first sample is skipped through the -1 sentinel.
                        if (previousFade >= 0f)
                            maximumStep = Mathf.Max(maximumStep, Mathf.Abs(fade - previousFade));
                        previousFade = fade;
                        if (boundaryRenderer.bounds.Contains(camera.transform.position))
                            insideSamples++;
                        else
                            outsideSamples++;
                        if (sample == 0 || sample == 3 || sample == 10)
                            Capture($"SpecialistNearLens-{captureName}-Boundary-{sample:00}.png");
                    }
                }
                // Passing needs samples both inside and outside the bounds, fade at most 0.1 at
                // sample 0, at least 0.3 at sample 10, and no step above 0.2.
                boundaryPassed = boundaryRenderer != null && insideSamples > 0 && outsideSamples > 0
                    && firstFade <= 0.1f && lastFade >= 0.3f && maximumStep <= 0.2f;
                Debug.Log($"[SpecialistNearLensBoundary] action={action} renderer={(boundaryRenderer != null ? boundaryRenderer.name : "missing")} inside={insideSamples} outside={outsideSamples} fade={firstFade:0.000}->{lastFade:0.000} maximumStep={maximumStep:0.000} passed={boundaryPassed}");
                // The camera goes back to the chosen point and settles 48 frames, so the idle
                // snapshot below is taken from the same position as without this pass.
                camera.transform.position = cameraPoint;
                camera.transform.LookAt(heroFocus);
                for (int frame = 0; frame < 48; frame++)
                {
                    CameraOcclusionVisibility.Refresh(camera.transform.position);
                    yield return null;
                }
            }
            bool idleBlocked = visual.DevelopmentNearLensOccludesFocus(camera.transform.position, heroFocus);
            bool idlePriority = visual.ForegroundAttenuated;
            float idleVisibility = visual.ForegroundVisibility;
            float idleSkill = visual.DevelopmentSkillRemaining;
            int idleCameraInside = visual.ForegroundCameraInsideRendererCount;
            bool idleDither = visual.ForegroundDitherRendererCount > 0
                && visual.ForegroundFallbackHiddenRendererCount == 0
                && visual.ForegroundShadowSuppressedRendererCount > 0;
            // Idle requires a found candidate, the camera still blocking the hero, attenuation on
            // with visibility at most 0.56, no skill time left, and no telegraph. It also requires
            // dithering with no fallback-hidden renderers, at least one shadow-suppressed
            // renderer, and the camera inside at least one renderer.
            bool idle = candidateFound && idleBlocked && idlePriority && idleVisibility <= 0.56f
                && idleSkill <= 0f
                && idleDither && idleCameraInside > 0 && !champion.IsTelegraphingAttack;
            // Coverage goes off for the dither baseline capture and back on after a frame.
            // Peripheral fade then goes off for the second baseline, so each capture differs from
            // idle by one setting.
            visual.DevelopmentSetNearLensCoverage(false);
            yield return new WaitForEndOfFrame();
            string baselinePath = Capture("SpecialistNearLens-" + captureName + "-00-DitherBaseline.png");
            yield return null;
            visual.DevelopmentSetNearLensCoverage(true);
            visual.DevelopmentSetNearLensPeripheralFade(false);
            yield return new WaitForEndOfFrame();
            string peripheralBaselinePath = Capture("SpecialistNearLens-" + captureName + "-01-PeripheralBaseline.png");
            // With peripheral fade off, both Vault hammer renderers must read _OcclusionFade
            // between 0.30 and 0.55. Actions other than VaultSlam pass this automatically.
            bool peripheralBaseline = action != NetworkEnemyAction.VaultSlam || VaultPeripheralFadeInRange(champion, 0.30f, 0.55f);
            yield return null;
            visual.DevelopmentSetNearLensPeripheralFade(true);
            yield return new WaitForEndOfFrame();
            string idlePath = Capture("SpecialistNearLens-" + captureName + "-01-Idle.png");
            // With peripheral fade on again, both hammers must read between 0 and 0.05.
            bool peripheralIdle = action != NetworkEnemyAction.VaultSlam || VaultPeripheralFadeInRange(champion, 0f, 0.05f);
            LogSpecialistNearLensFootprint(champion, camera);
            // Starts the skill probe. Over the next 24 frames, warningVisible latches true if any
            // frame has a telegraph, no attenuation and more markers than at the start.
            bool primed = champion.DevelopmentPrimeSpecialistSkillProbe();
            bool warningVisible = false;
            for (int frame = 0; frame < 24; frame++)
            {
                CameraOcclusionVisibility.Refresh(camera.transform.position);
                warningVisible |= champion.IsTelegraphingAttack
                    && !visual.ForegroundAttenuated
                    && EnemyAttackTelegraph.ActiveCount > initialMarkers;
                yield return null;
            }
            AscentWorldUi worldUi = FindFirstObjectByType<AscentWorldUi>();
            // The UI check passes if either value of the second argument reports the warning
            // ready.
            bool warningUi = worldUi.DevelopmentCommonWarningReady(action, false, false, null)
                || worldUi.DevelopmentCommonWarningReady(action, true, false, null);
            // VaultSlam may keep up to three shadow-suppressed renderers during the warning, while
            // other actions must have none.
            int maximumVaultShadowSuppressedRenderers = 3;
            // Unlike warningVisible, these conditions are read once, after the 24 frames. The
            // enemy must still warn with this action, be fully visible (at least 0.95), not
            // attenuated, and have no renderer containing the camera.
            bool warning = primed && warningVisible && champion.CurrentWarningAction == action
                && !visual.ForegroundAttenuated
                && visual.ForegroundVisibility >= 0.95f
                && (action == NetworkEnemyAction.VaultSlam
                    ? visual.ForegroundShadowSuppressedRendererCount <= maximumVaultShadowSuppressedRenderers
                    : visual.ForegroundShadowSuppressedRendererCount == 0)
                && visual.ForegroundCameraInsideRendererCount == 0
                && EnemyAttackTelegraph.ActiveCount > initialMarkers
                && warningUi;
            yield return new WaitForEndOfFrame();
            string warningPath = Capture("SpecialistNearLens-" + captureName + "-02-Warning.png");
            // For VaultSlam in peripheral-baseline mode the hammers must read 0.95 to 1.01.
            // Otherwise they must read 0 to 0.05.
            bool peripheralWarning = action != NetworkEnemyAction.VaultSlam
                || (baselineWarningPeripheral
                    ? VaultPeripheralFadeInRange(champion, 0.95f, 1.01f)
                    : VaultPeripheralFadeInRange(champion, 0f, 0.05f));
            // For VaultSlam, the Demon renderer's _NearCameraFadeStart must lie between 1.0 and
            // 1.11 during the warning.
            bool nearCameraWarning = action != NetworkEnemyAction.VaultSlam
                || VaultBodyNearFadeInRange(champion, 1.0f, 1.11f);
            // Non-Vault runs log this placeholder instead of a path.
            string nearCameraBaselinePath = "not-applicable";
            if (action == NetworkEnemyAction.VaultSlam)
            {
                // Near-camera fade is switched off only for the baseline capture and then restored
                // before the sweep.
                visual.DevelopmentSetNearCameraFade(false);
                yield return new WaitForEndOfFrame();
                nearCameraBaselinePath = Capture("SpecialistNearLens-" + captureName + "-02-WarningNearFadeBaseline.png");
                visual.DevelopmentSetNearCameraFade(true);
            }
            bool vaultCameraSweep = true;
            // The sweep runs only for VaultSlam with its flag.
            if (action == NetworkEnemyAction.VaultSlam
                && Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentVaultCameraSweepSmoke") >= 0)
            {
                // Each warning fade is set to the opposite of its baseline flag, so only the
                // baselined fade is off during the sweep.
                visual.DevelopmentSetVaultWarningBodyFade(!baselineWarningBody);
                visual.DevelopmentSetVaultWarningPeripheralFade(!baselineWarningPeripheral);
                float minimumSweepFade = float.MaxValue;
                float maximumSweepFade = 0f;
                float maximumSweepStep = 0f;
                float maximumSlewExcess = 0f;
                float previousSweepFade = -1f;
                int insideSamples = 0;
                int outsideSamples = 0;
                int warningSamples = 0;
                int blockedWarningSamples = 0;
                System.Collections.Generic.List<string> sweepPaths = new System.Collections.Generic.List<string>();
                float bodyCoverage20 = -1f, bodyCoverage40 = -1f, bodyCoverage60 = -1f;
                float peripheralCoverage20 = -1f, peripheralCoverage40 = -1f, peripheralCoverage60 = -1f;
                // There are 81 samples. travel rises 0 to 1 over samples 0 to 40 and falls back by
                // sample 80, moving the camera up to 3 units outward. For example, samples 20 and
                // 60 both give travel 0.5, which is 1.5 units out.
                for (int sample = 0; sample <= 80; sample++)
                {
                    float travel = sample <= 40 ? sample / 40f : (80 - sample) / 40f;
                    camera.transform.position = cameraPoint + outward * (3f * travel);
                    camera.transform.LookAt(heroFocus);
                    CameraOcclusionVisibility.Refresh(camera.transform.position);
                    yield return null;
                    float fade = VaultBodyNearFadeStart(champion);
                    minimumSweepFade = Mathf.Min(minimumSweepFade, fade);
                    maximumSweepFade = Mathf.Max(maximumSweepFade, fade);
                    if (previousSweepFade >= 0f)
                    {
                        float step = Mathf.Abs(fade - previousSweepFade);
                        maximumSweepStep = Mathf.Max(maximumSweepStep, step);
                        // The slew excess is how far a step exceeds 8 per second times this
                        // frame's deltaTime. At deltaTime 1/60 a step up to about 0.133 counts as
                        // no excess.
                        maximumSlewExcess = Mathf.Max(maximumSlewExcess, step - Time.deltaTime * 8f);
                    }
                    previousSweepFade = fade;
                    if (VaultBodyContainsCamera(champion, camera.transform.position))
                        insideSamples++;
                    else
                        outsideSamples++;
                    // The pass needs this in all 81 samples.
                    if (champion.IsTelegraphingAttack && EnemyAttackTelegraph.ActiveCount > initialMarkers)
                        warningSamples++;
                    // This count is only logged and does not affect the pass.
                    if (visual.DevelopmentNearLensOccludesFocus(camera.transform.position, heroFocus)
                        && champion.IsTelegraphingAttack)
                        blockedWarningSamples++;
                    // Body and hammer coverage are sampled at the two half-way points and at the
                    // far point.
                    if (sample == 20) bodyCoverage20 = VaultBodyOcclusionFade(champion);
                    if (sample == 40) bodyCoverage40 = VaultBodyOcclusionFade(champion);
                    if (sample == 60) bodyCoverage60 = VaultBodyOcclusionFade(champion);
                    if (sample == 20) peripheralCoverage20 = VaultPeripheralFade(champion);
                    if (sample == 40) peripheralCoverage40 = VaultPeripheralFade(champion);
                    if (sample == 60) peripheralCoverage60 = VaultPeripheralFade(champion);
                    // Capture samples wait an extra end of frame, so those samples span more time
                    // than the others.
                    if (sample == 0 || sample == 20 || sample == 40 || sample == 60 || sample == 80)
                    {
                        yield return new WaitForEndOfFrame();
                        sweepPaths.Add(Capture($"SpecialistNearLens-{captureName}-"
                            + (baselineWarningBody ? "SweepBaseline" : baselineWarningPeripheral ? "SweepPeripheralBaseline" : "Sweep")
                            + $"-{sample:00}.png"));
                    }
                }
                // The sweep passes when the camera was both inside and outside the Demon bounds
                // and the warning held throughout. The near fade start must have spanned at most
                // 0.05 to at least 1.05 without exceeding the slew limit by over 0.05. Coverage
                // must match the baseline mode at samples 20, 40 and 60, and the near fade start
                // must end between 1.0 and 1.11.
                vaultCameraSweep = insideSamples > 0
                    && outsideSamples > 0
                    && warningSamples == 81
                    && minimumSweepFade <= 0.05f
                    && maximumSweepFade >= 1.05f
                    && maximumSlewExcess <= 0.05f
                    && (baselineWarningBody
                        ? bodyCoverage20 >= 0.95f && bodyCoverage40 >= 0.95f && bodyCoverage60 >= 0.95f
                        : bodyCoverage20 <= 0.10f && bodyCoverage40 <= 0.10f && bodyCoverage60 <= 0.10f)
                    && (baselineWarningPeripheral
                        ? peripheralCoverage20 >= 0.95f && peripheralCoverage40 >= 0.95f && peripheralCoverage60 >= 0.95f
                        : peripheralCoverage20 <= 0.05f && peripheralCoverage40 <= 0.05f && peripheralCoverage60 <= 0.05f)
                    && VaultBodyNearFadeInRange(champion, 1.0f, 1.11f);
                Debug.Log($"[VaultCameraSweep] baselineBody={baselineWarningBody} baselinePeripheral={baselineWarningPeripheral} inside={insideSamples} outside={outsideSamples} warning={warningSamples}/81 blockedWarning={blockedWarningSamples}/81 fade={minimumSweepFade:0.000}..{maximumSweepFade:0.000} bodyCoverage={bodyCoverage20:0.000}/{bodyCoverage40:0.000}/{bodyCoverage60:0.000} peripheralCoverage={peripheralCoverage20:0.000}/{peripheralCoverage40:0.000}/{peripheralCoverage60:0.000} maximumStep={maximumSweepStep:0.000} maximumSlewExcess={maximumSlewExcess:0.000} paths={string.Join("|", sweepPaths)} temporalPassed={vaultCameraSweep}");
                // Both warning fades are turned on afterwards regardless of the baseline flags,
                // and the camera returns to the chosen point.
                visual.DevelopmentSetVaultWarningBodyFade(true);
                visual.DevelopmentSetVaultWarningPeripheralFade(true);
                camera.transform.position = cameraPoint;
                camera.transform.LookAt(heroFocus);
            }
            // The skill is primed again and then immediately held, which tests cancelling a
            // warning. recoveryHeld needs skill time left with no telegraph and no attenuation,
            // either right away or in any of the next 120 frames.
            bool recoveryPrimed = champion.DevelopmentPrimeSpecialistSkillProbe();
            CameraOcclusionVisibility.Refresh(camera.transform.position);
            float skillAtCancel = visual.DevelopmentSkillRemaining;
            champion.DevelopmentHoldTimingProbe();
            bool recoveryHeld = recoveryPrimed && skillAtCancel > 0f
                && !champion.IsTelegraphingAttack && !visual.ForegroundAttenuated;
            for (int frame = 0; frame < 120; frame++)
            {
                CameraOcclusionVisibility.Refresh(camera.transform.position);
                recoveryHeld |= !champion.IsTelegraphingAttack && visual.DevelopmentSkillRemaining > 0f
                    && !visual.ForegroundAttenuated;
                yield return null;
            }
            // One last refresh, so the restored snapshot reads post-recovery state.
            CameraOcclusionVisibility.Refresh(camera.transform.position);
            bool restoredBlocked = visual.DevelopmentNearLensOccludesFocus(camera.transform.position, heroFocus);
            bool restoredPriority = visual.ForegroundAttenuated;
            float restoredSkill = visual.DevelopmentSkillRemaining;
            int restoredCameraInside = visual.ForegroundCameraInsideRendererCount;
            bool restoredDither = visual.ForegroundDitherRendererCount > 0
                && visual.ForegroundFallbackHiddenRendererCount == 0
                && visual.ForegroundShadowSuppressedRendererCount > 0;
            // Restored mirrors the idle check, but it also requires recovery to have been seen,
            // the skill time to have run out, and the marker count back at its starting value.
            bool restored = recoveryHeld && !champion.IsTelegraphingAttack
                && visual.DevelopmentSkillRemaining <= 0f
                && restoredBlocked && restoredPriority
                && visual.ForegroundVisibility <= 0.56f
                && restoredDither && restoredCameraInside > 0
                && EnemyAttackTelegraph.ActiveCount == initialMarkers;
            yield return new WaitForEndOfFrame();
            string restoredPath = Capture("SpecialistNearLens-" + captureName + "-03-Restored.png");
            bool nearCameraExited = true;
            bool warningBodyExited = true;
            bool warningPeripheralExited = true;
            // For VaultSlam, the camera moves 3 units out for 24 frames. The near fade start must
            // drop to 0 to 0.05, and both warning visibilities must return to at least 0.95.
            if (action == NetworkEnemyAction.VaultSlam)
            {
                camera.transform.position = cameraPoint + outward * 3f;
                camera.transform.LookAt(heroFocus);
                for (int frame = 0; frame < 24; frame++)
                {
                    CameraOcclusionVisibility.Refresh(camera.transform.position);
                    yield return null;
                }
                nearCameraExited = VaultBodyNearFadeInRange(champion, 0f, 0.05f);
                warningBodyExited = visual.DevelopmentVaultWarningBodyVisibility >= 0.95f;
                warningPeripheralExited = visual.DevelopmentVaultWarningPeripheralVisibility >= 0.95f;
            }
            // The counters are read in the same frame that the visual is disabled, so they must
            // already be zero when disabling returns.
            visual.enabled = false;
            bool disableRestored = visual.ForegroundShadowSuppressedRendererCount == 0
                && visual.ForegroundFallbackHiddenRendererCount == 0;
            bool passed = specialistMaterials && boundaryPassed && idle && peripheralBaseline && peripheralIdle
                && warning && peripheralWarning && nearCameraWarning && vaultCameraSweep
                && nearCameraExited && warningBodyExited && warningPeripheralExited
                && restored && disableRestored;
            Debug.Log($"[SpecialistNearLensTransition] action={action} specialistMaterials={specialistMaterials} candidate={candidateFound}/{cameraPoint} blocked={idleBlocked}/{restoredBlocked} idle={idle}/{idlePriority}/{idleVisibility:0.00}/{idleSkill:0.00} dither={idleDither}/{restoredDither} cameraInside={idleCameraInside}/{restoredCameraInside} renderers={visual.ForegroundDitherRendererCount}/{visual.ForegroundFallbackHiddenRendererCount} shadowOnDisable={disableRestored} peripheral={peripheralBaseline}/{peripheralIdle}/{peripheralWarning}/{warningPeripheralExited} nearCamera={nearCameraWarning}/{nearCameraExited} warningBodyExited={warningBodyExited}/{visual.DevelopmentVaultWarningBodyVisibility:0.00} primed={primed} warningVisible={warningVisible} warningUi={warningUi} warning={warning} recoveryPrimed={recoveryPrimed} skillAtCancel={skillAtCancel:0.00} recoveryHeld={recoveryHeld} restored={restored}/{restoredPriority}/{restoredSkill:0.00} markers={EnemyAttackTelegraph.ActiveCount}/{initialMarkers} foreground={visual.ForegroundVisibility:0.00} paths={baselinePath}|{peripheralBaselinePath}|{idlePath}|{warningPath}|{nearCameraBaselinePath}|{restoredPath} passed={passed}");
            // Reached on every path that did not abort earlier, with 71 as the failure exit code.
            Application.Quit(passed ? 0 : 71);
        }

        /// <summary>
        /// Requires an EnemyModelProfile. Every renderer whose name starts with "Vault Hammer" must
        /// be a near-lens peripheral with _OcclusionFade inside the range, and any failure returns
        /// false at once. Exactly two such renderers must be found, so zero or three also fail.
        /// </summary>
        private static bool VaultPeripheralFadeInRange(EnemyAgent champion, float minimum, float maximum)
        {
            EnemyModelProfile profile = champion.GetComponentInChildren<EnemyModelProfile>(true);
            if (profile == null) return false;
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            int checkedWings = 0;
            foreach (Renderer renderer in champion.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null || !renderer.name.StartsWith("Vault Hammer", StringComparison.Ordinal)) continue;
                if (!profile.IsNearLensPeripheral(renderer)) return false;
                renderer.GetPropertyBlock(block);
                float fade = block.GetFloat(Shader.PropertyToID("_OcclusionFade"));
                if (fade < minimum || fade > maximum) return false;
                checkedWings++;
            }
            return checkedWings == 2;
        }

        /// <summary>
        /// Averages _OcclusionFade over renderers named with the "Vault Hammer" prefix, returning
        /// -1 unless exactly two exist. For example, 0.02 and 0.04 give 0.03.
        /// </summary>
        private static float VaultPeripheralFade(EnemyAgent champion)
        {
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            float total = 0f;
            int checkedWings = 0;
            foreach (Renderer renderer in champion.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null || !renderer.name.StartsWith("Vault Hammer", StringComparison.Ordinal)) continue;
                renderer.GetPropertyBlock(block);
                total += block.GetFloat(Shader.PropertyToID("_OcclusionFade"));
                checkedWings++;
            }
            return checkedWings == 2 ? total / 2f : -1f;
        }

        /// <summary>
        /// A missing Demon renderer yields -1, which fails any range with a non-negative minimum.
        /// </summary>
        private static bool VaultBodyNearFadeInRange(EnemyAgent champion, float minimum, float maximum)
        {
            float fade = VaultBodyNearFadeStart(champion);
            return fade >= minimum && fade <= maximum;
        }

        /// <summary>
        /// Reads _NearCameraFadeStart from the first skinned renderer named exactly "Demon",
        /// including inactive children, or returns -1 when there is none.
        /// </summary>
        private static float VaultBodyNearFadeStart(EnemyAgent champion)
        {
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            foreach (SkinnedMeshRenderer renderer in champion.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (renderer == null || renderer.name != "Demon") continue;
                renderer.GetPropertyBlock(block);
                return block.GetFloat(Shader.PropertyToID("_NearCameraFadeStart"));
            }
            return -1f;
        }

        /// <summary>
        /// Same lookup as the near-fade helper, but it reads _OcclusionFade.
        /// </summary>
        private static float VaultBodyOcclusionFade(EnemyAgent champion)
        {
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            foreach (SkinnedMeshRenderer renderer in champion.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (renderer == null || renderer.name != "Demon") continue;
                renderer.GetPropertyBlock(block);
                return block.GetFloat(Shader.PropertyToID("_OcclusionFade"));
            }
            return -1f;
        }

        /// <summary>
        /// Casts a ray from the camera toward the focus and returns false when they are within 0.5.
        /// Otherwise it returns true if an enabled Demon renderer's bounds are entered more than
        /// 0.3 short of the focus. For example, with distance 5 an entry at 4.8 does not block, but
        /// 4.6 does.
        /// </summary>
        private static bool VaultBodyRayBlocksFocus(EnemyAgent champion, Vector3 cameraPosition, Vector3 focus)
        {
            Vector3 offset = focus - cameraPosition;
            float distance = offset.magnitude;
            if (distance <= 0.5f) return false;
            foreach (SkinnedMeshRenderer renderer in champion.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (renderer == null || renderer.name != "Demon" || !renderer.enabled) continue;
                if (renderer.bounds.IntersectRay(new Ray(cameraPosition, offset / distance), out float entry)
                    && entry < distance - 0.3f)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Only the first Demon renderer found is tested, and with none the camera counts as
        /// outside.
        /// </summary>
        private static bool VaultBodyContainsCamera(EnemyAgent champion, Vector3 cameraPosition)
        {
            foreach (SkinnedMeshRenderer renderer in champion.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (renderer != null && renderer.name == "Demon")
                    return renderer.bounds.Contains(cameraPosition);
            return false;
        }


        /// <summary>
        /// Logs one line per enabled renderer using _OcclusionFade. The eight bounds corners are
        /// projected to the viewport, and the rectangle spanned by the corners in front of the
        /// camera, clamped to 0..1, is reported as an upper bound on screen area. For example, x
        /// from -0.2 to 0.5 and y from 0.1 to 1.3 give 0.5 × 0.9 = 0.45.
        /// </summary>
        private static void LogSpecialistNearLensFootprint(EnemyAgent champion, Camera camera)
        {
            foreach (Renderer renderer in champion.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null || !renderer.enabled || renderer.sharedMaterial == null
                    || !renderer.sharedMaterial.HasProperty("_OcclusionFade")) continue;
                Bounds bounds = renderer.bounds;
                Vector3 center = bounds.center;
                Vector3 extents = bounds.extents;
                // The inverted start values (minimum 1, maximum 0) are replaced by the first
                // front-facing corner. With no such corner the area is forced to 0 below.
                float xMinimum = 1f;
                float xMaximum = 0f;
                float yMinimum = 1f;
                float yMaximum = 0f;
                int frontFacingCorners = 0;
                for (int x = -1; x <= 1; x += 2)
                for (int y = -1; y <= 1; y += 2)
                for (int z = -1; z <= 1; z += 2)
                {
                    Vector3 corner = center + Vector3.Scale(extents, new Vector3(x, y, z));
                    Vector3 viewport = camera.WorldToViewportPoint(corner);
                    // Corners at or behind the camera plane have no valid projection and are
                    // skipped.
                    if (viewport.z <= 0f) continue;
                    frontFacingCorners++;
                    xMinimum = Mathf.Min(xMinimum, viewport.x);
                    xMaximum = Mathf.Max(xMaximum, viewport.x);
                    yMinimum = Mathf.Min(yMinimum, viewport.y);
                    yMaximum = Mathf.Max(yMaximum, viewport.y);
                }
                float viewportArea = frontFacingCorners > 0
                    ? Mathf.Max(0f, Mathf.Min(1f, xMaximum) - Mathf.Max(0f, xMinimum))
                      * Mathf.Max(0f, Mathf.Min(1f, yMaximum) - Mathf.Max(0f, yMinimum))
                    : 0f;
                // ClosestPoint returns the camera position itself when it lies inside the bounds,
                // so this distance is 0 whenever cameraInside is true.
                float nearestDistance = Vector3.Distance(bounds.ClosestPoint(camera.transform.position), camera.transform.position);
                Debug.Log(string.Format(
                    "[SpecialistNearLensFootprint] renderer={0} mesh={1} material={2} bounds={3} nearestDistance={4:0.000} cameraInside={5} frontCorners={6}/8 viewportAreaUpperBound={7:0.000}",
                    renderer.name,
                    renderer is SkinnedMeshRenderer skinned && skinned.sharedMesh != null ? skinned.sharedMesh.name : "non-skinned",
                    renderer.sharedMaterial.name,
                    bounds.size,
                    nearestDistance,
                    bounds.Contains(camera.transform.position),
                    frontFacingCorners,
                    viewportArea));
            }
        }
    }
}
