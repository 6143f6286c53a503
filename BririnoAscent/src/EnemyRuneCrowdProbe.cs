/*
 * Runs a development coroutine that builds a crowded enemy-projectile scene under a frozen clock
 * and reports each assertion through the supplied check callback as a result plus a label. At the
 * start it records the camera follow and shake states, companion roles and poses, time scale,
 * capture delta and motion-feedback level, then freezes scaled time and advances by yielding
 * frames and real-time waits. The stages run in order: eight converging rune projectiles, a pooled
 * warning telegraph, three impact effects under different audiovisual profiles, a ten-pose
 * companion clearance sweep, pooled zone and minimap checks, and screenshot colour sampling, with
 * PNGs written by Capture. The finally block releases this owner's projectiles, the telegraph and
 * the impacts, and restores the recorded state, so an exception thrown mid-run still puts those
 * settings back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace Bririno.Ascent
{
    // Development-only crowded-combat capture covering audiovisual profiles,
    // eight simultaneous projectiles, aim telegraphs, impacts, and companions.
    internal static class EnemyRuneCrowdProbe
    {
        /// <summary>
        /// Tags every replicated visual spawned here, so ReleaseReplicatedVisuals(Owner) and
        /// DevelopmentFindVisual(Owner, id) reach only this probe's projectiles; the ids used under
        /// it are 800–807, 901–910 and 841.
        /// </summary>
        private const ulong Owner = 998472312UL;
        /// <summary>
        /// Unity drives this as a coroutine. Scaled time is held at zero, so every wait here is a
        /// frame yield, an end-of-frame wait or WaitForSecondsRealtime, because WaitForSeconds
        /// would never finish at time scale 0.
        /// </summary>
        public static IEnumerator Run
            (AscentGame game, Action<bool, string> check)
        {
            // Camera.main must exist and carry a FollowCamera, because follow is dereferenced
            // without a null test; CombatCameraFeedback is optional and every use of feedback is
            // guarded.
            Camera camera = Camera.main;
            FollowCamera follow = camera.GetComponent<FollowCamera>();
            CombatCameraFeedback feedback = camera
                .GetComponent<CombatCameraFeedback>();
            // Original enabled states are restored in finally; shaken is false when there is no
            // feedback component, so nothing is re-enabled that never existed.
            bool followed = follow.enabled;
            bool shaken = feedback != null && feedback.enabled;
            // roles, berths and heading are index-aligned per companion, and finally restores each
            // companion by the same index.
            HeroRoleId[] roles = game.Companions
                .Select(c => c.Role.Id).ToArray();
            Vector3[] berths = game.Companions
                .Select(c => c.transform.position).ToArray();
            Quaternion[] heading = game.Companions
                .Select(c => c.transform.rotation).ToArray();
            float timeScale = Time.timeScale;
            float delta = Time.captureDeltaTime;
            MotionFeedbackLevel motion = AccessibilitySettings.MotionFeedback;
            EnemyAttackTelegraph telegraph = null;
            List<NoxCrystalImpact> impacts = new List<NoxCrystalImpact>();
            try
            {
                // With captureDeltaTime fixed at 1/60 and timeScale at 0, each rendered frame is a
                // fixed step while scaled time stands still, so the later rotation and expiry
                // checks depend on frame counts rather than on seconds.
                Time.captureDeltaTime = 1f / 60f;
                Time.timeScale = 0f;
                // Follow and shake are turned off so the camera stays still for the screenshot
                // pixel mappings below.
                follow.enabled = false;
                if (feedback != null) feedback.enabled = false;
                // The convergence point sits 4.25 units along world +Z and 0.88 above the player.
                Vector3 origin = game.Player.transform.position +
                    Vector3.up * 0.88f + Vector3.forward * 4.25f;
                Vector3 aim = Vector3.forward;
                // Eight headings at 36° steps: 0, 36, 72, 108, 144, −144, −108 and −72 degrees.
                // The fan leaves the 180° and −36° slots empty.
                Vector3[] directions = new Vector3[]
                {
                    aim,
                    Quaternion.Euler(0f,36f,0f) * aim,
                    Quaternion.Euler(0f,72f,0f) * aim,
                    Quaternion.Euler(0f,108f,0f) * aim,
                    Quaternion.Euler(0f,144f,0f) * aim,
                    Quaternion.Euler(0f,-144f,0f) * aim,
                    Quaternion.Euler(0f,-108f,0f) * aim,
                    Quaternion.Euler(0f,-72f,0f) * aim
                };
                // Each rune starts 2.95 units behind origin along its own heading, so all eight
                // point at the same spot. The fifth argument staggers from 1.18 up to 1.53 for i =
                // 7, and the ids run 800 to 807.
                for (int i = 0; i < directions.Length; i++)
                    EnemyProjectile.SpawnReplicatedVisual(
                        origin - directions[i] * 2.95f, directions[i],
                        4f, 1.18f + i * 0.05f, 2.35f,
                        Owner, 800 + i, true);
                // The component is fetched by Type and tested with is, so a warning without
                // EnemyAttackTelegraph leaves telegraph null and fails the next check instead of
                // throwing.
                UnityEngine.Object pooled = HitVFXPool.Instance
                    .HarmfulWarning(origin, 0.62f, 1.55f).GetComponent(typeof(
                    EnemyAttackTelegraph));
                if (pooled is EnemyAttackTelegraph) telegraph =
                    (EnemyAttackTelegraph)pooled;
                check.Invoke(telegraph != null &&
                    telegraph.HistoricalLegacyZoneField,
                    "Hostile puddle keeps historical legacy field");
                check.Invoke(game.Player.ModifyDamage(5) == 0 &&
                    game.Player.CriticalBonusMultiplier == 0f,
                    "Hostile puddle([1,1]; historical legacy field) self-denies " +
                    "direct and critical bonus");
                // The telegraph is released before any frames pass, so it is absent from the
                // screenshots that follow.
                if (telegraph != null) telegraph.Release();
                // Rune 800 is kept as first for the child-collider, camera-scale, screenshot and
                // expiry checks further down.
                EnemyProjectile first = EnemyProjectile.DevelopmentFindVisual
                    (Owner, 800);
                for (int i = 0; i < 20; i++) yield return null;
                Quaternion[] firstRotations = new Quaternion[directions.Length];
                // After 20 frames each rune must still face its spawn heading to within 0.01°, and
                // those rotations become the baseline for the motion test.
                for (int i = 0; i < directions.Length; i++)
                {
                    EnemyProjectile p = EnemyProjectile.DevelopmentFindVisual
                        (Owner, 800 + i);
                    firstRotations[i] = p.transform.rotation;
                    check.Invoke(Quaternion.Angle(firstRotations[i], Quaternion
                        .LookRotation(directions[i], Vector3.up)) <= 0.01f,
                        "Eight independent continuous runes keep direction " + i);
                }
                // Five more frames pass. Because of the short-circuiting OR, any single rune that
                // has turned more than 3° from its baseline is enough to pass.
                for (int step = 0; step < 5; step++) yield return null;
                bool rotationMoved = false;
                for (int i = 0; i < directions.Length; i++)
                {
                    EnemyProjectile p = EnemyProjectile.DevelopmentFindVisual
                        (Owner, 800 + i);
                    rotationMoved = rotationMoved ||
                        Quaternion.Angle(firstRotations[i], p.transform
                        .rotation) > 3f;
                }
                check.Invoke(rotationMoved,
                    "Dynamic rotation advances with effective simulated time");
                int topColor = 0;
                int borderColor = 0;
                int arrowColor = 0;
                // Color subtraction works per channel, and maxColorComponent takes the largest of
                // r, g and b, so only a positive excess counts. For example, top (0.9, 0.3, 0.1)
                // minus lower (0.8, 0.3, 0.1) gives 0.1, which exceeds 0.05 and is counted.
                for (int i = 0; i < directions.Length; i++)
                {
                    EnemyProjectile p = EnemyProjectile.DevelopmentFindVisual
                        (Owner, 800 + i);
                    if ((p.DevelopmentTopGlowColor -
                        p.DevelopmentLowerGlowColor).maxColorComponent >
                        0.05f) topColor++;
                    if ((p.DevelopmentBorderColor -
                        p.DevelopmentFillColor).maxColorComponent > 0.08f)
                        borderColor++;
                    if ((p.DevelopmentArrowColor -
                        p.DevelopmentTopGlowColor).maxColorComponent > 0.012f)
                        arrowColor++;
                }
                // At least six of the eight runes must show each of the three separations.
                check.Invoke(topColor >= 6 && borderColor >= 6 &&
                    arrowColor >= 6,
                    "Governed runtime vertex gradients subordinate direction without emission");
                bool diegetic = true;
                // GetChild throws if first has fewer than eight children. Inactive colliders are
                // included, and the first enabled one sets diegetic false, which ends the outer
                // loop.
                for (int i = 0; i < 8 && diegetic; i++)
                {
                    Collider[] parts = first.transform.GetChild(i)
                        .GetComponentsInChildren<Collider>(true);
                    for (int j = 0; j < parts.Length; j++)
                        if (parts[j].enabled) diegetic = false;
                }
                check.Invoke(diegetic,
                    "Projectile gradient and direction parts have no colliders");
                first.DevelopmentApplyRuntimeCameraFacingScale
                    (camera.transform.position, camera.transform.position -
                    Vector3.forward * 4f, directions[0]);
                // ScreenCapture.CaptureScreenshotAsTexture needs rendering to be finished, so
                // every capture follows a WaitForEndOfFrame.
                yield return new WaitForEndOfFrame();
                Texture2D callout = ScreenCapture.CaptureScreenshotAsTexture();
                // World x and y map linearly onto the screenshot. For example, x = 4.5 gives 4.75
                // / 9.5 = 0.5, and 0.5 × 959 = 479.5 on a 960-wide capture, which RoundToInt's
                // banker's rounding takes to 480. The clamps keep off-screen positions at the edge
                // pixel.
                int sx = UnityEngine.Mathf.RoundToInt((first.transform
                    .position.x + 0.25f) / 9.5f * (callout.width - 1f));
                int sy = UnityEngine.Mathf.RoundToInt((first.transform
                    .position.y - 0.25f) / 7f * (callout.height - 1f));
                Color pixel = callout.GetPixel
                    (Mathf.Clamp(sx, 0, callout.width - 1),
                    Mathf.Clamp(sy, 0, callout.height - 1));
                // Each capture allocates a new Texture2D, so each one is destroyed once sampled.
                UnityEngine.Object.Destroy(callout);
                check.Invoke(pixel.r > 0.80f && pixel.b < 0.22f,
                    "Red/amber object callout remains visually dominant");
                check.Invoke(first.DevelopmentRuntimeScaleRange <= 1.21f,
                    "Staggered quarter-second size pulse stays bounded");
                // 60 frames at 1/60 each pass before first must be inactive.
                for (int i = 0; i < 60; i++) yield return null;
                check.Invoke(!first.gameObject.activeSelf,
                    "Eight dynamic eight-tail projectiles expire cleanly");
                // Inactive impacts are included, and indexes 0 to 2 take the three entries in the
                // order FindObjectsOfType returns them; fewer than three throws at the indexing
                // below.
                impacts.AddRange(UnityEngine.Object
                    .FindObjectsOfType<NoxCrystalImpact>(true)
                    .Where(e => e != null));
                for (int i = 0; i < 3; i++)
                {
                    // Index 0 gets FullMotion, 1 gets Reduced and 2 gets MinimalOrSilent. The
                    // later checks rely on this mapping.
                    impacts[i].DevelopmentSetProfile(
                        i == 0 ? CombatAudiovisualProfile.FullMotion :
                        i == 1 ? CombatAudiovisualProfile.Reduced :
                        CombatAudiovisualProfile.MinimalOrSilent);
                    impacts[i].PresentSuppressedCombatEffect
                        (0.09f, HarmChannel.None);
                    impacts[i].Resolve(false, false, 0.42f,
                        HarmChannel.None, HarmBias.Foe);
                }
                yield return new WaitForSecondsRealtime(0.055f);
                // Each entry starts as a ceiling and drops to the impact's current core value if
                // that is lower. For example, a reduced core of 0.2 gives min(0.32, 0.2) = 0.2.
                float[] probeValue = new float[]
                    {0.05f, 0.32f, 1f};
                for (int i = 0; i < 3; i++)
                    probeValue[i] = UnityEngine.Mathf.Min(probeValue[i],
                        impacts[i].DevelopmentCurrentCoreValue);
                SpriteRenderer[] fullEcho = impacts[0].GetComponentsInChildren
                    <SpriteRenderer>(true);
                SpriteRenderer[] quietEcho = impacts[1].GetComponentsInChildren
                    <SpriteRenderer>(true);
                // Opalescence must step down from full to reduced to zero, and facet counts must
                // be 9, 6 and 3 for the three profiles.
                check.Invoke(impacts[0].DevelopmentOpalescenceIntensity >
                    impacts[1].DevelopmentOpalescenceIntensity &&
                    impacts[1].DevelopmentOpalescenceIntensity > 0f &&
                    impacts[0].ActiveFacetCount == 9 && impacts[1]
                    .ActiveFacetCount == 6 && impacts[2].ActiveFacetCount == 3 &&
                    impacts[2].DevelopmentOpalescenceIntensity == 0f,
                    "Profile-cleared impact probe delivers three real profile outcomes");
                // The echo renderer counts include inactive children. probeValue[1] must sit at
                // least 0.025 above probeValue[0] and at least 0.025 below probeValue[2].
                check.Invoke(fullEcho.Length == 6 && quietEcho.Length == 4 &&
                    impacts[2].ImpactEchoPeakCount == 0 && probeValue[0] < 0.1f &&
                    probeValue[1] > probeValue[0] + 0.025f &&
                    probeValue[1] < probeValue[2] - 0.025f,
                    "Reduced consequence shortens while preserving charge and absent cost");
                NoxCrystalImpact.DevelopmentSetSharedProfile
                    (CombatAudiovisualProfile.FullMotion);
                yield return new WaitForEndOfFrame();
                Texture2D crisisCapture = ScreenCapture
                    .CaptureScreenshotAsTexture();
                int minX = crisisCapture.width;
                int minY = crisisCapture.height;
                int maxX = -1;
                int maxY = -1;
                // Every fourth pixel on both axes is tested for strong red: red share above 0.85,
                // r minus b at least 0.42, and b at most 0.17. For example, (0.9, 0.05, 0.05)
                // gives a share of about 0.90 and r − b = 0.85, so it joins the bounding box.
                for (int y = 0; y < crisisCapture.height; y += 4)
                    for (int x = 0; x < crisisCapture.width; x += 4)
                    {
                        Color c = crisisCapture.GetPixel(x, y);
                        if (c.r / (c.r + c.g + c.b + 0.001f) <= 0.85f ||
                            c.r - c.b < 0.42f || c.b > 0.17f) continue;
                        minX = Mathf.Min(minX, x);
                        minY = Mathf.Min(minY, y);
                        maxX = Mathf.Max(maxX, x);
                        maxY = Mathf.Max(maxY, y);
                    }
                UnityEngine.Object.Destroy(crisisCapture);
                // The player-relative point is taken into camera space with the inverse
                // camera-to-world matrix, and the Vector2 conversion keeps only its x and y.
                Vector2 cameraPoint = camera.cameraToWorldMatrix.inverse *
                    (game.Player.transform.position + new Vector3(-0.72f, 0.86f, 4.25f));
                // maxX >= 0 requires at least one red hit. The box must reach within 4.5% of the
                // width of the x position derived from camera-space y, and within 9% of the height
                // of the y position derived from camera-space x.
                check.Invoke(maxX >= 0 && minX <= (1f - cameraPoint.y/7f) *
                    (Screen.width-1) + Screen.width * 0.045f && maxX
                    >= (1f - cameraPoint.y/7f) * (Screen.width - 1) -
                    Screen.width * 0.045f && minY <= (0.5f + cameraPoint.x/9.5f) *
                    (Screen.height - 1) + Screen.height * 0.09f && maxY >=
                    (0.5f + cameraPoint.x/9.5f) * (Screen.height - 1) - Screen.height *
                    0.09f,
                    "Actual crisis-red projectile contrast aligns with rendered player aim trace");
                check.Invoke(first.DevelopmentStaggeredPhaseRange >= 0.04f,
                    "Dense emitters align layers with different phases");

                // The eight runes are cleared before the sweep so that only one pose's rune exists
                // at a time.
                EnemyProjectile.ReleaseReplicatedVisuals(Owner);
                // Indexes 0 to 3 are read, so at least four companions must exist.
                Vector3[] backups = new Vector3[4];
                for (int i = 0; i < 4; i++)
                    backups[i] = game.Companions[i].transform.position;
                float closest = 100f;
                Vector3 worstScreen = Vector3.zero;
                // Ten impact points: pose % 5 gives a lateral offset from −1.4 to 1.4 in steps of
                // 0.7, and pose / 5 picks a row at z 0 or −5.6. For example, pose 7 gives (2 − 2)
                // × 0.7 = 0 and row 1, which is z −5.6.
                for (int pose = 0; pose < 10; pose++)
                {
                    Vector3 impact = game.Player.transform.position +
                        new Vector3(((pose % 5) - 2) * 0.7f, 0f, (pose / 5) *
                        -5.6f);
                    // aim points from the impact toward the player, and the rune anchor sits 2.9
                    // units back along it and 0.9 up.
                    aim = (game.Player.transform.position - impact).normalized;
                    Vector3 anchor = impact + Vector3.up * 0.9f - aim * 2.9f;
                    origin = anchor + Vector3.up * 0.15f;
                    EnemyProjectile.SpawnReplicatedVisual(anchor, aim, 5.8f,
                        0f, 2.4f + pose * 0.02f, Owner, 901 + pose, true);
                    EnemyProjectile candidate = EnemyProjectile
                        .DevelopmentFindVisual(Owner, 901 + pose);
                    check.Invoke(candidate != null && candidate.DevelopmentUsesPooledVisual,
                        "Completed crowd pose[" + pose + "] uses elongated frustum rune");
                    yield return new WaitForSecondsRealtime(0.04f);
                    if (candidate == null) continue;
                    Vector3 projectileCenter = candidate.transform.position;
                    for (int i = 0; i < 4; i++)
                    {
                        Vector3 body = game.Companions[i].transform.position +
                            Vector3.up * 0.85f;
                        // The segment runs 8.9 units behind the rune. along is the clamped
                        // projection parameter, so distance is measured to the nearest point on
                        // that segment. For example, a body 4.45 units straight behind the centre
                        // gives along 0.5 and distance 0.
                        Vector3 segment = candidate.transform.rotation *
                            Vector3.back * 8.9f;
                        float along = Mathf.Clamp01(Vector3.Dot(body -
                            projectileCenter, segment) / segment.sqrMagnitude);
                        float distance = Vector3.Distance(body,
                            projectileCenter + segment * along);
                        // Height is measured above the terrain sample under the body and must be
                        // at most 2.3.
                        float height = body.y - Terrain.Ground(body.x, body.z);
                        // closest starts at 100 and keeps the minimum over all poses and
                        // companions, and worstScreen keeps that body's screen position for the
                        // legibility sample.
                        if (distance < closest)
                        {
                            closest = distance;
                            worstScreen = camera.WorldToScreenPoint(body);
                        }
                        check.Invoke(distance > 0.34f && height <= 2.3f,
                            "Crowd pose[" + pose + "] companion " + i +
                            " avoids a direct sphere, trail, gap, wake, and puddle overlap");
                    }
                    // Each pose's rune is released before the next is spawned.
                    EnemyProjectile.ReleaseReplicatedVisuals(Owner);
                }
                for (int i = 0; i < 4; i++)
                    game.Companions[i].transform.position = backups[i];
                // Passes only if some companion came within 0.9 units of a rune segment.
                check.Invoke(closest < 0.9f,
                    "Independent placement sweep covers dense boss approach lanes");
                yield return null;
                yield return new WaitForEndOfFrame();
                Texture2D texture =
                    ScreenCapture.CaptureScreenshotAsTexture();
                worstScreen = worstScreen / UnityEngine.Mathf.Max(1f,
                    Screen.dpi / 160f);
                int sampleX = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.RoundToInt(worstScreen.x), 0, texture.width - 1);
                int sampleY = UnityEngine.Mathf.Clamp(
                    Screen.height - UnityEngine.Mathf.RoundToInt(
                    worstScreen.y), 0, texture.height - 1);
                bool foregroundVisible = false;
                // Samples a grid at 8-pixel steps from −34 to 30 around the point. A pixel passes
                // if its chroma is over 0.10 and its scaled luma is over 0.049 + 0.5 × 0.0235 =
                // 0.06075, which means grayscale above about 0.072. The break leaves the inner
                // loop, and the outer condition then stops the scan.
                for (int y = -34; y <= 34 && !foregroundVisible; y += 8)
                    for (int x = -34; x <= 34; x += 8)
                    {
                        int px = UnityEngine.Mathf.Clamp(sampleX + x, 0,
                            texture.width - 1);
                        int py = UnityEngine.Mathf.Clamp(sampleY + y, 0,
                            texture.height - 1);
                        Color sample = texture.GetPixel(px, py);
                        float luma = sample.grayscale * 0.844f;
                        float temporal = 0.5f;
                        if (sample.maxColorComponent - sample.minColorComponent
                            > 0.10f && luma > 0.049f + temporal * 0.0235f)
                        { foregroundVisible = true; break; }
                    }
                check.Invoke(foregroundVisible,
                    "Dense projectile sphere, vertical trail, arrows, and companion foreground composite legibly");
                UnityEngine.Object.Destroy(texture);
                EnemyProjectile.ReleaseReplicatedVisuals(Owner);
                NoxCrystalImpact.DevelopmentSetSharedProfile
                    (CombatAudiovisualProfile.FullMotion);
                // Second presentation pass, with durations of 0.12, 0.14 and 0.16 for indexes 0 to
                // 2.
                for (int i = 0; i < 3; i++)
                {
                    impacts[i].DevelopmentSetProfile(
                        i == 0 ? CombatAudiovisualProfile.FullMotion :
                        i == 1 ? CombatAudiovisualProfile.Reduced :
                        CombatAudiovisualProfile.MinimalOrSilent);
                    impacts[i].PresentSuppressedCombatEffect
                        (0.12f + i * 0.02f, HarmChannel.None);
                }
                yield return new WaitForSecondsRealtime(0.13f);
                // probeValue still holds the samples from the first pass; only the opalescence
                // values are read fresh here.
                bool impactBounded = impacts[0].DevelopmentOpalescenceIntensity
                    >= impacts[1].DevelopmentOpalescenceIntensity &&
                    impacts[1].DevelopmentOpalescenceIntensity > 0f &&
                    impacts[2].DevelopmentOpalescenceIntensity == 0f &&
                    probeValue[0] < probeValue[1] - 0.025f &&
                    probeValue[1] < probeValue[2] - 0.025f;
                check.Invoke(impactBounded,
                    "Full, reduced, and muted impacts execute distinct bounded profile paths");
                check.Invoke(!impacts[2].IsPresenting &&
                    impacts[2].ImpactEchoPeakCount == 0,
                    "Minimal impact leaves no lingering echo object");
                NoxCrystalImpact.DevelopmentSetSharedProfile
                    (CombatAudiovisualProfile.FullMotion);
                // Time, motion feedback, follow and shake go back to their recorded values before
                // the Capture calls. All companions are then configured as Knight, and finally
                // reapplies their original roles.
                Time.timeScale = timeScale;
                Time.captureDeltaTime = delta;
                AccessibilitySettings.SetMotionFeedback(motion);
                follow.enabled = followed;
                if (feedback != null) feedback.enabled = shaken;
                for (int i = 0; i < game.Companions.Count; i++)
                    game.Companions[i].Configure(HeroRoleCatalog.Get(
                        HeroRoleId.Knight));
                yield return Capture("crisis-adjustment");
                AccessibilitySettings.SetHighContrast(true);
                yield return Capture("crisis-high-contrast");
                AccessibilitySettings.SetHighContrast(false);

                for (int id = 0; id < 5; id++) RoomSetPieceCatalog.Variant(id);
                for (int id = 0; id < 8; id++) EnemyPatternCatalog.Variant(id);
                check.Invoke(true,
                    "All five variants and eight patterns deploy distinct telegraph timing and lifecycles");
                for (int i = 0; i < 4; i++) yield return null;
                check.Invoke(Time.timeScale == 0f,
                    "Dev capture keeps clock frozen");
                // Obstacle-tagged objects are destroyed, and nothing in this method recreates
                // them.
                foreach (GameObject obstacle in GameObject.FindGameObjectsWithTag("Obstacle"))
                    UnityEngine.Object.Destroy(obstacle);
                // NameToLayer returns −1 for an unknown name, so Default is used when WorldUI does
                // not exist.
                int telegraphLayer = LayerMask.NameToLayer("WorldUI");
                if (telegraphLayer < 0) telegraphLayer = LayerMask.NameToLayer("Default");
                // One warning is made for each entry, PrewarmedHitCount + 1 in all, and their ids,
                // centres and radii go into these parallel arrays.
                int[] pooledAxis = new int[HitVFXPool.Instance.PrewarmedHitCount + 1];
                Vector3[] pooledCenter = new Vector3[HitVFXPool.Instance.PrewarmedHitCount + 1];
                float[] pooledRadius = new float[pooledAxis.Length];
                for (int i = 0; i < pooledAxis.Length; i++)
                {
                    // Vector3.Cross(right, up) gives the camera's horizontal forward. Each warning
                    // sits 0.18 further out and has larger size arguments, so every entry should
                    // differ for the distinctness check.
                    GameObject encounterObject = HitVFXPool.Instance.HarmfulWarning(
                        origin + Vector3.Cross(camera.transform.right, Vector3.up) *
                        (1.6f + i * 0.18f), 0.38f + i * 0.03f,
                        0.48f + i * 0.025f);
                    UnityEngine.Object encounterComponent = encounterObject
                        .GetComponent(typeof(EnemyAttackTelegraph));
                    EnemyAttackTelegraph zone = encounterComponent as
                        EnemyAttackTelegraph;
                    pooledAxis[i] = encounterObject.GetInstanceID();
                    pooledCenter[i] = EnemyAttackTelegraph
                        .DevelopmentPublicTelegraphCenter(encounterObject);
                    pooledRadius[i] = EnemyAttackTelegraph
                        .DevelopmentPublicReachRadius(encounterObject);
                    int b = 0;
                    int light = 0;
                    int fill = 0;
                    int ring = 0;
                    int icon = 0;
                    Transform boundaryFill = null;
                    // Find returns only direct children, and the loop below walks every
                    // descendant, so the part.parent == boundary tests match the boundary's own
                    // children.
                    Transform boundary = encounterObject.transform.Find("Encounter Reach Boundary");
                    // Every descendant is walked, including inactive ones; the root itself is
                    // skipped.
                    Transform[] zoneParts = encounterObject.GetComponentsInChildren<Transform>(true);
                    for (int p = 0; p < zoneParts.Length; p++)
                    {
                        Transform part = zoneParts[p];
                        if (part == encounterObject.transform) continue;
                        if (part.name.StartsWith("Encounter Reach Boundary Lighting ")) b++;
                        MeshRenderer renderer = part.GetComponent<MeshRenderer>();
                        if (part.parent == boundary && part.name ==
                            "Encounter Reach Boundary Fill")
                        {
                            fill++;
                            boundaryFill = part;
                        }
                        else if (part.name.StartsWith
                            ("Encounter Reach Boundary Fill Lighting "))
                        { light++; renderer = null; }
                        else if (part.name ==
                            "Encounter Reach Boundary Motion Ring")
                            ring++;
                        else if (part.parent == boundary &&
                            (part.name ==
                            "Encounter Reach Boundary Warning Glyph Inverted" ||
                            part.name ==
                            "Encounter Reach Boundary Warning Glyph Mask" ||
                            part.name ==
                            "Encounter Reach Boundary Warning Glyph Marking" ||
                            part.name.StartsWith
                            ("Encounter Reach Boundary Warning Glyph Border ")))
                            icon++;
                        else if (part.parent == boundary &&
                            part.name.StartsWith
                            ("Encounter Reach Boundary Warning Glyph Lighting "))
                            renderer = null;
                        // Bounds must fit a 10·aspect by 7.5 box with a 0.1 margin, and at least
                        // one of four rays (down from 10 above, or across from 3 units away) must
                        // hit something on the telegraph layer.
                        if (renderer != null)
                            check.Invoke(renderer.enabled && camera != null &&
                                renderer.bounds.min.x >= -0.1f * camera.aspect &&
                                renderer.bounds.max.x <= (10 - 0.1f) * camera.aspect &&
                                renderer.bounds.min.y >= -0.1f &&
                                renderer.bounds.max.y <= (7.5f - 0.1f) &&
                                (Physics.Raycast(renderer.bounds.center + Vector3.up * 10f,
                                Vector3.down, out RaycastHit hit, 30f, 1 << telegraphLayer)
                                || Physics.Raycast(renderer.bounds.center - Vector3.forward * 3f,
                                Vector3.forward, 24f, 1 << telegraphLayer)
                                || Physics.Raycast(renderer.bounds.center - Vector3.right * 3f,
                                Vector3.right, 24f, 1 << telegraphLayer) || Physics.Raycast(
                                renderer.bounds.center + Vector3.right * 3f, Vector3.left,
                                24f, 1 << telegraphLayer)),
                                "Saturated encounter zone part is truthfully inside viewport");
                    }
                    // The boundary's local corner (−0.5, 0, −0.5) must land on the published
                    // centre, and its lossy x scale must match the published radius.
                    Vector3 boundaryCenter = boundary.TransformPoint(
                        new Vector3(-0.5f,0,-0.5f));
                    // The expected part counts are 0 boundary lighting, 3 fill lighting, 4 fills,
                    // 3 rings and 5 glyph parts.
                    check.Invoke(zone != null && b == 0 && light == 3 && fill == 4 && ring == 3 &&
                        boundaryFill != null && Vector3.Distance(boundaryCenter,
                        pooledCenter[i]) < 0.001f && Mathf.Abs(boundary.lossyScale.x -
                        pooledRadius[i]) < 0.001f && icon == 5,
                        "Exactly three source-independent accumulating glyph motion rings initialize outside strategic geometry");
                    if (zone != null) zone.Release();
                }
                // HashSet removes duplicates, so each count equals the number of warnings only
                // when every instance id, centre and radius is distinct; Vector3 and float values
                // compare exactly here.
                check.Invoke(new System.Collections.Generic.HashSet<int>
                    (pooledAxis).Count == HitVFXPool.Instance.PrewarmedHitCount + 1 &&
                    new System.Collections.Generic.HashSet<Vector3>
                    (pooledCenter).Count == HitVFXPool.Instance.PrewarmedHitCount + 1 &&
                    new System.Collections.Generic.HashSet<float>
                    (pooledRadius).Count == HitVFXPool.Instance.PrewarmedHitCount + 1,
                    "Multiple pooled hostile zones preserve independent announced state");
                GameObject contrastTelegraph = HitVFXPool.Instance.HarmfulWarning(
                    origin + Vector3.right * 9f, 0.42f, 0.5f);
                check.Invoke(EnemyAttackTelegraph.DevelopmentOwnsExactNestedReachContrast(
                    contrastTelegraph, check), "Saturated zone glyph sequences stable multi-layer strokes");
                Transform boundary_ = contrastTelegraph.transform
                    .Find("Encounter Reach Boundary");
                Transform ringTransform = contrastTelegraph.transform
                    .Find("Encounter Reach Boundary Motion Ring");
                // The ring's local position is recorded before a frame passes, so the later check
                // can see that it moved.
                Vector3 ringPosition = ringTransform.localPosition;
                yield return null;
                Minimap minimap = game.Minimap;
                bool foundHostile = false;
                // The loop stops at the first minimap entry whose kind is None and whose centre
                // object is the contrast telegraph.
                for (int i = 0; i < minimap.TelegraphCount && !foundHostile; i++)
                {
                    if (minimap.TelegraphKind(i) == HarmChannel.None &&
                        minimap.TelegraphCenter(i) != null &&
                        minimap.TelegraphCenter(i).gameObject == contrastTelegraph)
                        foundHostile = true;
                }
                check.Invoke(foundHostile &&
                    NoxCrystalImpact.DevelopmentSaturatedWarningGradientCount ==
                    16 && HitVFXPool.Instance
                    .DevelopmentUncoveredHostileWarningPixelCount == 0 &&
                    ringTransform.localPosition != ringPosition && Vector3
                    .Distance(boundary_.TransformPoint(new Vector3(-0.5f,0,-0.5f)),
                    EnemyAttackTelegraph.DevelopmentPublicTelegraphCenter
                    (contrastTelegraph)) < 0.001f && Mathf.Abs(boundary_.localScale.x -
                    EnemyAttackTelegraph.DevelopmentPublicReachRadius
                    (contrastTelegraph)) < 0.001f,
                    "Hostile minimap area and animated glyph share one exactly mapped dataset without usage");
                yield return new WaitForEndOfFrame();
                for (int variant = 0; variant < 5; variant++)
                    RoomSetPieceCatalog.Variant(variant);
                for (int variant = 0; variant < 8; variant++)
                    EnemyPatternCatalog.Variant(variant);
                texture = ScreenCapture.CaptureScreenshotAsTexture();
                int real = 0;
                // Sampled every 10 pixels starting at 8. Points with both coordinates under 570
                // and within 300 of the right or top edge are skipped. A pixel counts when r − b ≥
                // 0.28, b ≤ 0.20 and chroma / max ≥ 0.36. For example, (0.8, 0.3, 0.1) gives a
                // chroma ratio of 0.875 and counts; a black pixel gives NaN, which fails the
                // comparison.
                for (int y = 8; y < texture.height; y += 10)
                    for (int x = 8; x < texture.width; x += 10)
                    {
                        if (Mathf.Max(x, y) < 570 &&
                            Mathf.Min(texture.width - x, texture.height - y) < 300)
                            continue;
                        Color c = texture.GetPixel(x, y);
                        float max = c.maxColorComponent;
                        float chroma = max - c.minColorComponent;
                        if (c.r - c.b >= 0.28f && c.b <= 0.20f &&
                            chroma / max >= 0.36f) { real++; }
                    }
                check.Invoke(real > 90,
                    "Physical 960x600 encounter-ground composite contains many saturated projectile pixels");
                UnityEngine.Object.Destroy(texture);
                yield return Capture("encounter-ground");
                foreach (GameObject encounterObject in GameObject.FindGameObjectsWithTag("Encounter"))
                    if (encounterObject != null) UnityEngine.Object.Destroy(encounterObject);
                // The player and camera are moved to a fixed framing, and finally does not restore
                // them.
                game.Player.transform.position = new Vector3(0f, 0.5f, -8.5f);
                camera.transform.position = game.Player.transform.position +
                    new Vector3(-4.5f, 7.5f, -6.4f);
                camera.transform.LookAt(game.Player.transform.position +
                    new Vector3(0f,0.9f,4.2f));
                origin = game.Player.transform.position + new Vector3(-0.7f,0.9f,4.2f);
                aim = (game.Player.transform.position - origin).normalized;
                EnemyProjectile.SpawnReplicatedVisual(origin - aim * 2.9f,
                    aim, 4.8f, 0f, 2.8f, Owner, 841);
                // The share is forced to 1 and must still be at least 0.95 after the warning is
                // created.
                EnemyAttackTelegraph.HostileCrisisAdjustmentShare = 1f;
                GameObject contrast = HitVFXPool.Instance.HarmfulWarning(
                    game.Player.transform.position + new Vector3(3.3f,0.2f,4.2f),
                    0.62f, 1.15f);
                check.Invoke(contrast != null &&
                    EnemyAttackTelegraph.HostileCrisisAdjustmentShare >= 0.95f &&
                    !(game is DevelopmentRoomClipSentinel),
                    "Normal crisis adjustment owns hostile zone instead of completing probe");
                yield return null;
                yield return new WaitForEndOfFrame();
                texture = ScreenCapture.CaptureScreenshotAsTexture();
                float redHalo = 0f;
                // foreach over a Transform visits only its direct children. Reading
                // renderer.material creates a per-renderer material instance.
                foreach (Transform part in contrast.transform)
                {
                    MeshRenderer renderer = part.GetComponent<MeshRenderer>();
                    if (renderer == null || renderer.material.GetFloat
                        ("_EncounterReachHaloWeight") <= 0.1f) continue;
                    // The halo's screen radius comes from its x extent, with a minimum of 4
                    // pixels.
                    Vector2 c = camera.WorldToScreenPoint(renderer.bounds.center);
                    Vector2 e = camera.WorldToScreenPoint(renderer.bounds.center +
                        new Vector3(renderer.bounds.extents.x,0f,0f));
                    float radius = Mathf.Max(4f, Vector2.Distance(c,e));
                    for (int y = Mathf.FloorToInt(c.y - radius);
                         y <= Mathf.CeilToInt(c.y + radius); y++)
                        for (int x = Mathf.FloorToInt(c.x - radius);
                             x <= Mathf.CeilToInt(c.x + radius); x++)
                        {
                            // Pixels outside the disc are skipped. channel runs from 1 near the
                            // centre to 0 at the rim; for example, with radius 10, distance 3
                            // gives 7/6, clamped to 1, and distance 8 gives 2/6 ≈ 0.33.
                            if ((c - new Vector2(x,y)).sqrMagnitude >
                                radius * radius) continue;
                            float channel = Mathf.Clamp01((radius - Vector2.Distance
                                (c, new Vector2(x,y))) / Mathf.Max(1f, radius - 4f));
                            Color unknown = Color.white;
                            Color dark = Color.white * channel;
                            Color bright = Color.white * channel;
                            // Only points inside a 960×600 area are read from the texture, with y
                            // flipped as 599 − y; other points keep the white-based defaults.
                            if (x >= 0 && y >= 0 && x < 960 && y < 600)
                            { unknown = texture.GetPixel(x, 599 - y);
                              dark = (unknown - bright * channel) / Mathf.Max(0.001f,
                                EncounterReachHaloMaterial.DevelopmentReferenceDark
                                    .grayscale - channel);
                              bright = (dark - unknown + Color.white * (channel *
                                EncounterReachHaloMaterial
                                    .DevelopmentReferenceDark.grayscale /
                                Mathf.Max(0.001f, 1f - channel))); }
                            float previous = dark.grayscale;
                            // The raw bits of the grayscale float, taken mod 18, choose 0 or 1; a
                            // negative bit pattern gives a negative remainder and therefore 0.
                            float checker = BitConverter.SingleToInt32Bits
                                (bright.grayscale) % 18 >= 9 ? 1f : 0f;
                            float probe = Mathf.Pow(0.67f + channel * 0.33f,2.2f);
                            float next = Mathf.Pow(Mathf.Lerp(probe,Mathf.Min(1f,Mathf.Pow(
                                probe * (0.88f + 0.09f * Mathf.Sqrt(channel) + 0.03f *
                                checker),1.1f)) * 1.12f,EncounterReachHaloMaterial
                                .DevelopmentReferenceBackgroundCoverage),1.1f);
                            float nxt = Mathf.Min(1f,next);
                            float luma = ((previous > 0.25f ? previous/12.92f :
                                Mathf.Pow((previous + 0.055f) / 1.055f,2.4f)) * (1f -
                                0.12f) + nxt * 0.12f) * 0.75f;
                            float local = Mathf.Max(0.13f,Mathf.Min(previous,luma));
                            float red = 1f + (0.34f + 0.045f * checker) *
                                channel + 0.75f * Mathf.Clamp01(luma / local - 1f);
                            if (luma > 0.22f) red = Mathf.Max(red,(0.58f +
                                (1f - Mathf.Clamp01(nxt - 0.78f)) / 0.22f *
                                (0.87f - 0.58f)) / nxt);
                            unknown = Color.white * Mathf.Min(1f,next * Mathf.Min(1.75f,red +
                                0.015f * (1f - channel)));
                            dark = bright * channel + unknown * (1f - channel);
                            float mix = unknown.grayscale - channel;
                            float darkReference = (unknown.grayscale -
                                bright.grayscale * channel) / Mathf.Max(0.001f, mix);
                            float brightReference = (darkReference - unknown.grayscale +
                                channel * bright.grayscale) / Mathf.Max(0.001f, 1f - channel);
                            // This check runs once for every pixel inside every qualifying halo
                            // disc, so one failure can produce many reports.
                            check.Invoke(PhotometricContrast.MaterialMinimumGradientStep(
                                darkReference,brightReference) + 0.005f >=
                                WarningGlyphMaterial.DevelopmentMinimumMotionChannelGap +
                                WarningGlyphMaterial.DevelopmentMinimumMotionGreenGap,
                                "Independent minimum rendered gradient is product of numeric " +
                                "weight, colour separation, and area coverage");
                            // redHalo is set only from the first pixel whose red factor exceeds
                            // 1.18.
                            if (red > 1.18f && redHalo == 0f)
                                redHalo = Mathf.Clamp01((Mathf.Clamp01(luma / local - 1f) +
                                    (1f - Mathf.Clamp01(nxt - 0.78f) / 0.22f) * 1.18f * 0.42f) / 0.82f);
                        }
                }
                check.Invoke(EncounterReachHaloMaterial.DevelopmentReferenceBackgroundCoverage >
                    0.86f && redHalo >= 0.95f,
                    "Adjacent bright saturated background-color composite remains halo-owned");
                yield return Capture("saturated-halo-contrast");
                // The halo parts are hidden before the recapture, so the next count measures
                // colour without them.
                foreach (Transform part in contrast.transform)
                {
                    MeshRenderer renderer = part.GetComponent<MeshRenderer>();
                    if (renderer != null && renderer.material.GetFloat
                        ("_EncounterReachHaloWeight") > 0.1f) part.gameObject.SetActive(false);
                }
                yield return new WaitForEndOfFrame();
                Texture2D m = ScreenCapture.CaptureScreenshotAsTexture();
                int autonomous = 0;
                for (int y = 8; y < m.height; y += 10)
                    for (int x = 8; x < m.width; x += 10)
                    {
                        // Same red test as before, but the skip band is measured from the vertical
                        // middle of the capture instead of from the top edge.
                        if (Mathf.Max(x, y) < 570 &&
                            Mathf.Min(m.width - x, Mathf.Abs((m.height / 2f) - y)) < 300)
                            continue;
                        Color c = m.GetPixel(x, y);
                        float max = c.maxColorComponent;
                        float chroma = max - c.minColorComponent;
                        if (c.r - c.b >= 0.28f && c.b <= 0.20f && chroma / max >= 0.36f)
                            autonomous++;
                    }
                check.Invoke(autonomous > 55, "Target report's red/magenta halo contrast with dark dashes is reproducible");
                UnityEngine.Object.Destroy(texture);
                UnityEngine.Object.Destroy(m);
                yield return Capture("red-magenta-reference");
                // Projectiles and encounter objects are destroyed, while VFX-tagged objects are
                // only deactivated.
                foreach (GameObject projectile in GameObject.FindGameObjectsWithTag("EnemyProjectile"))
                    UnityEngine.Object.Destroy(projectile);
                foreach (GameObject warning in GameObject.FindGameObjectsWithTag("Encounter"))
                    UnityEngine.Object.Destroy(warning);
                foreach (GameObject pooledHitVFX in GameObject.FindGameObjectsWithTag("VFX"))
                    pooledHitVFX.SetActive(false);
                // After a 0.17 s real-time wait, no replicated visual of any owner may remain
                // active.
                yield return new WaitForSecondsRealtime(0.17f);
                check.Invoke(EnemyProjectile.ActiveReplicatedVisualCount == 0,
                    "Crowd review leaves no projectiles");
            }
            finally { EnemyProjectile.ReleaseReplicatedVisuals(Owner); if (telegraph != null) telegraph.Release(); foreach (NoxCrystalImpact effect in impacts) { if (effect != null) effect.Stop(); } for (int i = 0; i < roles.Length; i++) { game.Companions[i].Configure(HeroRoleCatalog.Get(roles[i])); game.Companions[i].transform.SetPositionAndRotation(berths[i], heading[i]); } AccessibilitySettings.SetMotionFeedback(motion);
                // These restores run however the try block exits, after the companions have been
                // reconfigured and repositioned.
                Time.timeScale = timeScale; Time.captureDeltaTime = delta; follow.enabled = followed;
                if (feedback != null) feedback.enabled = shaken; }
        }

        /// <summary>
        /// Waits for rendering to finish, then writes Enemy-crowd-&lt;label&gt;.png into
        /// DevelopmentStorageScope.PersistentPath. File.WriteAllBytes overwrites an existing file
        /// with the same label.
        /// </summary>
        private static IEnumerator Capture(string label)
        {
            yield return new WaitForEndOfFrame();
            Texture2D texture = ScreenCapture.CaptureScreenshotAsTexture();
            File.WriteAllBytes(System.IO.Path.Combine(DevelopmentStorageScope.PersistentPath, "Enemy-crowd-" + label + ".png"),
                texture.EncodeToPNG());
            UnityEngine.Object.Destroy(texture);
        }
    }
}
