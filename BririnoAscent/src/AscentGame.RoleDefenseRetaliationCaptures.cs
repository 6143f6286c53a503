/*
 * Two development coroutines drive scripted boss encounters, check combat results, UI banners,
 * feedback counters and frame timing, save screenshots, and then quit with exit code 0 on success
 * or a nonzero code on failure. Each one freezes the enemies and companions, waits up to 4 s for
 * the boss phase banner to clear, places the actors and triggers boss actions. After each action
 * it waits one frame plus end-of-frame before reading state, so the UI and the captured pixels
 * reflect the result. The role-defense run resolves three prism attacks directly and then replays
 * delayed guard feedback; the retaliation run lets the re-enabled boss perform its retaliation
 * while the player dashes out. Both take baselines of static feedback counters and compare deltas,
 * then finish with a FramePerformanceSampler measurement and one log line.
 */
using System.Collections;
using System.IO;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Time = UnityEngine.Time;

namespace Bririno.Ascent
{
    public partial class AscentGame : MonoBehaviour
    {
        /// <summary>
        /// Runs three prism attacks in a fixed order: Bram guarding the cage, Bram shielding the
        /// sweep, and Nox perfect-dodging the sweep. Each step adds at most one to its outcome,
        /// banner, color, sensory and screenshot counters, and passing needs every one of them at
        /// 3. A delayed-feedback replay and a role check follow. Any failed check quits with code
        /// 40.
        /// </summary>
        private IEnumerator DevelopmentRunRoleDefenseVisualCapture()
        {
            // This is a real-time wait, so Time.timeScale neither stretches nor shortens it before
            // the enemies are frozen.
            yield return new WaitForSecondsRealtime(2.95f);
            EnemyAgent boss = null;
            foreach (EnemyAgent enemy in Enemies)
            {
                if (enemy == null) continue;
                // Making enemies invulnerable and disabling their behaviour leaves only the
                // scripted calls below to drive the boss; if several enemies report IsBoss, the
                // last one found is kept.
                enemy.DevelopmentSetInvulnerable();
                enemy.enabled = false;
                if (enemy.IsBoss) boss = enemy;
            }
            CoopCompanion lumi = null;
            CoopCompanion nox = null;
            // Companions are disabled so they stay where they are placed, and they are picked by
            // their current role id.
            foreach (CoopCompanion companion in Companions)
            {
                if (companion == null) continue;
                companion.enabled = false;
                if (companion.Role.Id == HeroRoleId.Bram) lumi = companion;
                else if (companion.Role.Id == HeroRoleId.Nox) nox = companion;
            }
            if (boss != null)
            {
                // The boss stands 1.6 units along +z and faces -z, toward the companions, which
                // are placed at z = -2.7.
                boss.transform.position = new Vector3(0f, 0f, 1.6f);
                boss.transform.forward = Vector3.back;
            }

            AscentWorldUi worldUi = UnityEngine.Object.FindFirstObjectByType<AscentWorldUi>();
            AscentRuntimeUi runtimeUi = UnityEngine.Object.FindFirstObjectByType<AscentRuntimeUi>();
            // Waits while the boss phase banner is showing, but gives up after 4 s of real time so
            // a banner that never clears can't stall the run.
            float phaseBannerDeadline = Time.realtimeSinceStartup + 4f;
            while (worldUi != null && worldUi.BossPhaseBannerActive && Time.realtimeSinceStartup < phaseBannerDeadline) yield return null;
            // With the Null graphics device nothing is rendered, so the screenshot checks count as
            // passed without a file.
            bool nullGraphics = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;
            string captureDirectory = Path.Combine(
                Application.persistentDataPath,
                "CombatCaptures",
                "RoleDefense");
            int screenshotPasses = 0;
            int outcomePasses = 0;
            int bannerPasses = 0;
            int colorPasses = 0;
            int sensoryPasses = 0;
            bool lateSyncPassed = false;
            // These counters are running totals; the baselines let the final check count only the
            // signals produced by this run.
            int guardAudioBefore = CombatFeedback.GuardImpactSignalsPlayed;
            int aegisAudioBefore = CombatFeedback.AegisImpactSignalsPlayed;
            int dodgeAudioBefore = CombatFeedback.PerfectDodgeSpatialSignalsPlayed;
            int guardSensoryBefore = CombatImpactFeedback.GuardSurvivalFeedbacks;
            int aegisSensoryBefore = CombatImpactFeedback.AegisSurvivalFeedbacks;
            int dodgeSensoryBefore = CombatImpactFeedback.DodgeSurvivalFeedbacks;
            // Spawn protection ends before any attack resolves, because the guard and shield steps
            // require the player's health to drop.
            DevelopmentEndSpawnProtection();

            // The scripted steps run only when the boss, the player and both companions were
            // found. Otherwise every pass counter stays 0 and lateSyncPassed stays false, so the
            // run fails.
            if (boss != null && Player != null && lumi != null && nox != null)
            {
                Player.Configure(HeroRoleCatalog.Get(HeroRoleId.Bram));
                lumi.Configure(HeroRoleCatalog.Get(HeroRoleId.Lumi));
                nox.Configure(HeroRoleCatalog.Get(HeroRoleId.Nox));
                lumi.transform.position = new Vector3(-2.7f, 1f, -2.7f);
                nox.transform.position = new Vector3(2.7f, 1f, -2.7f);

                // Primes the boss for the cage action, then reads wall 0 of the cage from the
                // boss's current prism centre and direction.
                boss.DevelopmentPrimeBossActionTimingProbe(
                    NetworkEnemyAction.BossPrismCage);
                EnemyAgent.PrismCageWall(
                    boss.CurrentPrismCenter,
                    boss.CurrentPrismDirection,
                    0,
                    1f,
                    out Vector3 cageOrigin,
                    out Vector3 cageDirection,
                    out float cageLength);
                // The player stands at the midpoint of that wall, one unit up; for example, origin
                // (1,0,0), direction (0,0,1) and length 4 give (1,1,2).
                Player.transform.position =
                    cageOrigin +
                    cageDirection * (cageLength * 0.5f) +
                    Vector3.up;
                // Only the first of the three defense values is set here and the expected outcome
                // is Guarded; the next step sets only the second value and expects Shielded.
                Player.ApplyAuthoritativeDefense(2f, 0f, 0f);
                float healthBefore = Player.Health;
                // The pending action is resolved directly instead of waiting for the boss's own
                // timing, so the result is ready on the next frame.
                bool resolved = boss.DevelopmentResolvePendingBossRuneAction(
                    NetworkEnemyAction.BossPrismCage);
                // One frame lets the UI and feedback systems react to the resolution, and
                // end-of-frame lets the capture read the finished image.
                yield return null;
                yield return new WaitForEndOfFrame();
                // A guard still loses some health, so the health must drop; the dodge step instead
                // requires unchanged health.
                if (resolved &&
                    Player.Health < healthBefore &&
                    Player.LastSurvivalOutcome == NetworkSurvivalOutcome.Guarded &&
                    Player.LastSurvivalAction == NetworkEnemyAction.BossPrismCage)
                    outcomePasses++;
                // The banner must contain the expected label for this outcome, be at least 75%
                // opaque, fit its area and be framed.
                if (runtimeUi != null &&
                    runtimeUi.SurvivalResultBannerLabel.Contains("방어 · 프리즘 감옥") &&
                    runtimeUi.SurvivalResultBannerAlpha >= 0.75f &&
                    runtimeUi.SurvivalResultBannerFits &&
                    runtimeUi.SurvivalResultBannerFramed) bannerPasses++;
                // The guard and shield steps share this accent. The RGBA difference must have a
                // squared length under 0.001: red off by 0.03 gives 0.0009 and passes, while 0.04
                // gives 0.0016 and fails.
                Color defenseColor = new Color(1f, 0.72f, 0.22f);
                if (runtimeUi != null &&
                    ((Vector4)(runtimeUi.SurvivalResultBannerAccent - defenseColor)).sqrMagnitude < 0.001f)
                    colorPasses++;
                // The guard step expects a heavy haptic and a 0.045 camera shake, the shield step
                // a light haptic and 0.028, and the dodge step a medium haptic and 0.06; every
                // step needs a spatial blend of at least 0.89.
                if (CombatFeedback.LastSurvivalResultAudioCue == CombatCue.GuardImpact &&
                    CombatFeedback.LastSurvivalResultSpatialBlend >= 0.89f &&
                    CombatImpactFeedback.LastSurvivalHaptic == CombatHaptic.Heavy &&
                    Mathf.Abs(CombatImpactFeedback.LastSurvivalCameraShake - 0.045f) < 0.001f)
                    sensoryPasses++;
                string path = DevelopmentCaptureWardenImpactFrame(
                    nullGraphics,
                    captureDirectory,
                    "01_Bram_Guard_Cage.png");
                // The screenshot counts when the helper's returned path exists on disk, or when
                // nothing can be rendered.
                if (nullGraphics || File.Exists(path)) screenshotPasses++;

                yield return new WaitForSecondsRealtime(0.12f);
                // Health is restored after the guard step so the shield step again measures a drop
                // from a known value.
                Player.RestoreHealth(1f);
                Player.ApplyAuthoritativeDefense(0f, 2f, 0f);
                boss.DevelopmentPrimeBossActionTimingProbe(
                    NetworkEnemyAction.BossPrismSweep);
                Vector3 sweepDirection = boss.CurrentPrismDirection;
                // For the sweep, the player stands 4.2 units from the prism centre along the
                // boss's current prism direction, one unit up.
                Player.transform.position =
                    boss.CurrentPrismCenter +
                    sweepDirection * 4.2f +
                    Vector3.up;
                healthBefore = Player.Health;
                resolved = boss.DevelopmentResolvePendingBossRuneAction(
                    NetworkEnemyAction.BossPrismSweep);
                yield return null;
                yield return new WaitForEndOfFrame();
                if (resolved &&
                    Player.Health < healthBefore &&
                    Player.LastSurvivalOutcome == NetworkSurvivalOutcome.Shielded &&
                    Player.LastSurvivalAction == NetworkEnemyAction.BossPrismSweep)
                    outcomePasses++;
                if (runtimeUi != null &&
                    runtimeUi.SurvivalResultBannerLabel.Contains("방어막 · 프리즘 회전") &&
                    runtimeUi.SurvivalResultBannerAlpha >= 0.75f &&
                    runtimeUi.SurvivalResultBannerFits &&
                    runtimeUi.SurvivalResultBannerFramed) bannerPasses++;
                if (runtimeUi != null &&
                    ((Vector4)(runtimeUi.SurvivalResultBannerAccent - defenseColor)).sqrMagnitude < 0.001f)
                    colorPasses++;
                if (CombatFeedback.LastSurvivalResultAudioCue == CombatCue.AegisImpact &&
                    CombatFeedback.LastSurvivalResultSpatialBlend >= 0.89f &&
                    CombatImpactFeedback.LastSurvivalHaptic == CombatHaptic.Light &&
                    Mathf.Abs(CombatImpactFeedback.LastSurvivalCameraShake - 0.028f) < 0.001f)
                    sensoryPasses++;
                path = DevelopmentCaptureWardenImpactFrame(
                    nullGraphics,
                    captureDirectory,
                    "02_Bram_Aegis_Sweep.png");
                if (nullGraphics || File.Exists(path)) screenshotPasses++;

                yield return new WaitForSecondsRealtime(0.12f);
                // Roles are reassigned so the player is Nox and a companion holds Bram for the
                // dodge step; the companions are moved back to their starting spots.
                Player.Configure(HeroRoleCatalog.Get(HeroRoleId.Nox));
                lumi.Configure(HeroRoleCatalog.Get(HeroRoleId.Lumi));
                nox.Configure(HeroRoleCatalog.Get(HeroRoleId.Bram));
                lumi.transform.position = new Vector3(-2.7f, 1f, -2.7f);
                nox.transform.position = new Vector3(2.7f, 1f, -2.7f);
                boss.DevelopmentPrimeBossActionTimingProbe(
                    NetworkEnemyAction.BossPrismSweep);
                sweepDirection = boss.CurrentPrismDirection;
                Player.transform.position =
                    boss.CurrentPrismCenter +
                    sweepDirection * 4.2f +
                    Vector3.up;
                // The player faces along the sweep, and the dash starts before the sweep resolves,
                // so the attack lands while the player is dashing.
                Player.transform.forward = sweepDirection;
                healthBefore = Player.Health;
                int dodgeBefore = Player.PerfectDodges;
                Player.DevelopmentBeginCombatDash();
                resolved = boss.DevelopmentResolvePendingBossRuneAction(
                    NetworkEnemyAction.BossPrismSweep);
                yield return null;
                yield return new WaitForEndOfFrame();
                // A perfect dodge must leave health unchanged (within float tolerance) and raise
                // PerfectDodges by exactly one.
                if (resolved &&
                    Mathf.Approximately(Player.Health, healthBefore) &&
                    Player.PerfectDodges == dodgeBefore + 1 &&
                    Player.LastSurvivalOutcome == NetworkSurvivalOutcome.Dodged &&
                    Player.LastSurvivalAction == NetworkEnemyAction.BossPrismSweep)
                    outcomePasses++;
                if (runtimeUi != null &&
                    runtimeUi.SurvivalResultBannerLabel.Contains("완벽 회피 · 프리즘 회전") &&
                    runtimeUi.SurvivalResultBannerAlpha >= 0.75f &&
                    runtimeUi.SurvivalResultBannerFits &&
                    runtimeUi.SurvivalResultBannerFramed) bannerPasses++;
                // The dodge banner is expected to use Nox's own accent color instead of the shared
                // defense color.
                Color noxColor = HeroRoleCatalog.Get(HeroRoleId.Nox).AccentColor;
                if (runtimeUi != null &&
                    ((Vector4)(runtimeUi.SurvivalResultBannerAccent - noxColor)).sqrMagnitude < 0.001f)
                    colorPasses++;
                if (CombatFeedback.LastSurvivalResultAudioCue == CombatCue.PerfectDodge &&
                    CombatFeedback.LastSurvivalResultSpatialBlend >= 0.89f &&
                    CombatImpactFeedback.LastSurvivalHaptic == CombatHaptic.Medium &&
                    Mathf.Abs(CombatImpactFeedback.LastSurvivalCameraShake - 0.06f) < 0.001f)
                    sensoryPasses++;
                path = DevelopmentCaptureWardenImpactFrame(
                    nullGraphics,
                    captureDirectory,
                    "03_Nox_Dodge_Sweep.png");
                // After this point the three capture steps are done; the rest of the block checks
                // delayed feedback for the guard outcome.
                if (nullGraphics || File.Exists(path)) screenshotPasses++;

                // Guard feedback arriving 0.2 s late keeps its audio at the
                // matching offset but skips haptics and camera shake; at 0.45 s
                // the audio is skipped as well.
                int audioPlayedBeforeLate = CombatFeedback.GuardImpactSignalsPlayed;
                int audioSkippedBeforeLate =
                    CombatFeedback.SurvivalResultAudioLateSignalsSkipped;
                int hapticPlayedBeforeLate =
                    CombatFeedback.SurvivalResultHapticsPlayed;
                int hapticSkippedBeforeLate =
                    CombatFeedback.SurvivalResultHapticsLateSkipped;
                int cameraPlayedBeforeLate =
                    CombatCameraFeedback.SurvivalResultImpulsesPlayed;
                int cameraSkippedBeforeLate =
                    CombatCameraFeedback.SurvivalResultLateImpulsesSkipped;
                // The 0.2 s replay must add exactly one guard audio signal, begin playback within
                // 0.02 s of the 0.2 s offset, and keep the largest recorded seek error within 0.02
                // s.
                Player.PlayAuthoritativeSurvivalFeedback(
                    NetworkSurvivalOutcome.Guarded,
                    4f,
                    boss.transform.position,
                    NetworkEnemyAction.BossPrismCage,
                    0.2f);
                bool delayedAudioSynchronized =
                    CombatFeedback.GuardImpactSignalsPlayed ==
                        audioPlayedBeforeLate + 1 &&
                    Mathf.Abs(CombatFeedback.LastSurvivalResultAudioPlaybackOffset -
                        0.2f) <= 0.02f &&
                    CombatFeedback.MaximumSurvivalResultAudioSeekError <= 0.02f;
                bool stalePhysicalFeedbackSkipped =
                    CombatFeedback.SurvivalResultHapticsPlayed ==
                        hapticPlayedBeforeLate &&
                    CombatFeedback.SurvivalResultHapticsLateSkipped ==
                        hapticSkippedBeforeLate + 1 &&
                    CombatCameraFeedback.SurvivalResultImpulsesPlayed ==
                        cameraPlayedBeforeLate &&
                    CombatCameraFeedback.SurvivalResultLateImpulsesSkipped ==
                        cameraSkippedBeforeLate + 1;
                // The 0.45 s replay is measured against the baselines taken before the first
                // replay. The audio skip count must rise by one in total, and the haptic and
                // camera skip counts by two, one from each replay.
                Player.PlayAuthoritativeSurvivalFeedback(
                    NetworkSurvivalOutcome.Guarded,
                    4f,
                    boss.transform.position,
                    NetworkEnemyAction.BossPrismCage,
                    0.45f);
                lateSyncPassed = delayedAudioSynchronized &&
                    stalePhysicalFeedbackSkipped &&
                    CombatFeedback.SurvivalResultAudioLateSignalsSkipped ==
                        audioSkippedBeforeLate + 1 &&
                    CombatFeedback.SurvivalResultHapticsLateSkipped ==
                        hapticSkippedBeforeLate + 2 &&
                    CombatCameraFeedback.SurvivalResultLateImpulsesSkipped ==
                        cameraSkippedBeforeLate + 2;
            }

            // Each role sets bit 1 << id, and 7 needs ids 0, 1 and 2 all present. Ids 2, 0 and 1
            // give 4|1|2 = 7, while two actors sharing an id leave a bit clear, for example 1|1|4
            // = 5; a missing player starts the mask at 0.
            int roleMask = Player != null && Player.Role != null
                ? 1 << (int)Player.Role.Id
                : 0;
            foreach (CoopCompanion companion in Companions)
                if (companion != null && companion.Role != null)
                    roleMask |= 1 << (int)companion.Role.Id;
            bool performanceComplete = false;
            FramePerformanceSampler.Report performanceReport = default;
            // Samples frames for 3.2 s. The loop waits until the callback has stored the report,
            // so a default report is never read as the result.
            yield return FramePerformanceSampler.Measure(
                "role-defense-visual",
                3.2f,
                report =>
                {
                    performanceReport = report;
                    performanceComplete = true;
                });
            while (!performanceComplete) yield return null;
            // Expected deltas are 2 for guard audio (the cage step and the 0.2 s replay, since the
            // 0.45 s replay skips audio) and 3 for guard sensory (the cage step and both replays).
            // Shield and dodge expect one each.
            bool sensorySignalsReady =
                CombatFeedback.GuardImpactSignalsPlayed -
                    guardAudioBefore == 2 &&
                CombatFeedback.AegisImpactSignalsPlayed -
                    aegisAudioBefore == 1 &&
                CombatFeedback.PerfectDodgeSpatialSignalsPlayed -
                    dodgeAudioBefore == 1 &&
                CombatImpactFeedback.GuardSurvivalFeedbacks -
                    guardSensoryBefore == 3 &&
                CombatImpactFeedback.AegisSurvivalFeedbacks -
                    aegisSensoryBefore == 1 &&
                CombatImpactFeedback.DodgeSurvivalFeedbacks -
                    dodgeSensoryBefore == 1;
            // Every check must hold; a single missed step fails the run even if the others pass.
            bool passed = boss != null &&
                outcomePasses == 3 &&
                bannerPasses == 3 &&
                colorPasses == 3 &&
                sensoryPasses == 3 &&
                sensorySignalsReady &&
                lateSyncPassed &&
                screenshotPasses == 3 &&
                roleMask == 7 &&
                performanceReport.Passed;
            // The three skip counts in this log are running totals, not deltas from this run's
            // baselines.
            Debug.Log(string.Format(
                "[RoleDefenseVisualCapture] outcomes={0}/3 banners={1}/3 colors={2}/3 sensory={3}/3 signals={4} lateSync={5} audio={6}/{7}/{8} feedback={9}/{10}/{11} audioSkipped={12} hapticSkipped={13} cameraSkipped={14} screenshots={15}/3 roles={16} resolution={17}x{18} directory={19} averageFrame={20:0.00}ms p95={21:0.00}ms vfxPeak={22}/{23} criticalRejected={24} passed={25}",
                outcomePasses,
                bannerPasses,
                colorPasses,
                sensoryPasses,
                sensorySignalsReady,
                lateSyncPassed,
                CombatFeedback.GuardImpactSignalsPlayed - guardAudioBefore,
                CombatFeedback.AegisImpactSignalsPlayed - aegisAudioBefore,
                CombatFeedback.PerfectDodgeSpatialSignalsPlayed - dodgeAudioBefore,
                CombatImpactFeedback.GuardSurvivalFeedbacks - guardSensoryBefore,
                CombatImpactFeedback.AegisSurvivalFeedbacks - aegisSensoryBefore,
                CombatImpactFeedback.DodgeSurvivalFeedbacks - dodgeSensoryBefore,
                CombatFeedback.SurvivalResultAudioLateSignalsSkipped,
                CombatFeedback.SurvivalResultHapticsLateSkipped,
                CombatCameraFeedback.SurvivalResultLateImpulsesSkipped,
                screenshotPasses,
                roleMask,
                Screen.width,
                Screen.height,
                captureDirectory,
                performanceReport.AverageMs,
                performanceReport.P95Ms,
                performanceReport.VfxPeak,
                CombatVfxQuality.Active.MaxActiveEffects,
                performanceReport.CriticalVfxRejected,
                passed));
            yield return null;
            // Yields one last frame, then exits with 0 on a pass or 40 on a failure; the
            // retaliation run uses 23.
            Application.Quit(passed ? 0 : 40);
        }

        /// <summary>
        /// Lets the boss choose and perform its retaliation after a scripted Trinity break. The
        /// wounded player dashes sideways near impact, one companion stands inside the attack and
        /// one outside. It checks the warning UI, the telegraph, dodge healing, companion damage,
        /// the attack radius, two screenshots and frame timing, and quits with 23 on failure.
        /// </summary>
        private IEnumerator DevelopmentRunTrinityRetaliationVisualCapture()
        {
            yield return new WaitForSecondsRealtime(2.95f);
            EnemyAgent boss = null;
            foreach (EnemyAgent enemy in Enemies)
            {
                if (enemy == null) continue;
                enemy.DevelopmentSetInvulnerable();
                if (enemy.IsBoss)
                {
                    boss = enemy;
                    enemy.enabled = false;
                }
                else enemy.enabled = false;
            }
            if (boss != null)
            {
                boss.transform.position = new Vector3(0f, 0f, 1.6f);
                // The boss is moved and prepared for the break probe but stays disabled until the
                // break is presented.
                boss.DevelopmentPrepareTrinityBreakProbe();
            }

            // The player starts wounded so the dodge healing can be measured;
            // the first companion stands inside the wedge, the second outside.
            SpawnProtectionRemaining = 0f;
            if (Player != null)
            {
                Player.transform.position = new Vector3(0f, 1f, -2.8f);
                Player.TakeDamage(20f);
            }
            CoopCompanion insideCompanion = null;
            CoopCompanion safeCompanion = null;
            int companionIndex = 0;
            foreach (CoopCompanion companion in Companions)
            {
                if (companion == null) continue;
                companion.enabled = false;
                // companionIndex counts non-null companions. The first is placed at x = -3.2 and
                // every later one at x = 5.8, each replacing safeCompanion, so passing requires
                // exactly two.
                if (companionIndex++ == 0)
                {
                    insideCompanion = companion;
                    companion.transform.position = new Vector3(-3.2f, 1f, -2f);
                }
                else
                {
                    safeCompanion = companion;
                    companion.transform.position = new Vector3(5.8f, 1f, -2f);
                }
            }

            AscentWorldUi worldUi =
                UnityEngine.Object.FindFirstObjectByType<AscentWorldUi>();
            float phaseBannerDeadline = Time.realtimeSinceStartup + 4f;
            while (worldUi != null && worldUi.BossPhaseBannerActive &&
                   Time.realtimeSinceStartup < phaseBannerDeadline) yield return null;
            // One more frame after the banner wait before the break is presented.
            yield return null;

            // Sequence baseline, or 0 when there is no boss, used to prove the boss's very next
            // action is the retaliation.
            int sequenceBefore = boss?.DevelopmentBossActionSequence ?? 0;
            NetworkEnemyAgent.DevelopmentPresentTrinityBreak(boss);
            // Re-enabling the boss after presenting the break lets it pick its next action itself
            // instead of having it resolved by a scripted call.
            if (boss != null) boss.enabled = true;

            // Wait until the boss starts Retaliation as its next action.
            float retaliationDeadline = Time.realtimeSinceStartup + 1.2f;
            while (boss != null && boss.DevelopmentBossAction !=
                   NetworkEnemyAction.BossRetaliation &&
                   Time.realtimeSinceStartup < retaliationDeadline) yield return null;
            // The action must be the retaliation and the sequence must have advanced by exactly
            // one: 7 to 8 passes, but another action first would give 9 and fail.
            bool retaliationStarted = boss != null &&
                boss.DevelopmentBossAction == NetworkEnemyAction.BossRetaliation &&
                boss.DevelopmentBossActionSequence == sequenceBefore + 1;
            // Null-safe baselines taken at the start of the retaliation, before any damage or
            // healing from it.
            float playerHealthBefore = Player?.Health ?? 0f;
            int playerDodgesBefore = Player?.TrinityRetaliationDodges ?? 0;
            int presentationBefore = CombatFeedback.TrinityRetaliationDodgesPresented;
            float insideHealthBefore = insideCompanion?.Health ?? 0f;
            float safeHealthBefore = safeCompanion?.Health ?? 0f;
            // 0.18 s into the action, at end of frame, the warning and telegraph are checked and
            // the first screenshot is read.
            yield return new WaitForSecondsRealtime(0.18f);
            yield return new WaitForEndOfFrame();

            bool warningReady = worldUi != null && worldUi.TrinityRetaliationWarningActive &&
                worldUi.TrinityRetaliationWarningFits && worldUi.TrinityRetaliationWarningFramed;
            bool telegraphReady = EnemyAttackTelegraph.ActiveCount > 0;

            bool nullGraphics = SystemInfo.graphicsDeviceType ==
                UnityEngine.Rendering.GraphicsDeviceType.Null;
            // This placeholder stays in the log when nothing can be rendered.
            string screenshotPath = "not-captured-null-graphics";
            if (!nullGraphics)
            {
                string captureDirectory = Path.Combine(Application.persistentDataPath, "CombatCaptures");
                // The directory is created only here; the dodge capture reuses it, which holds
                // because both captures run only with real graphics.
                Directory.CreateDirectory(captureDirectory);
                screenshotPath = Path.Combine(captureDirectory, "TrinityRetaliation.png");
                Texture2D screenshot = new Texture2D(Screen.width, Screen.height,
                    TextureFormat.RGB24, false);
                // ReadPixels copies the current render target, which at end of frame holds the
                // finished image; the texture is destroyed once the PNG is written.
                screenshot.ReadPixels(new Rect(0f, 0f,
                    Screen.width, Screen.height), 0, 0, false);
                screenshot.Apply(false, false);
                File.WriteAllBytes(screenshotPath, screenshot.EncodeToPNG());
                UnityEngine.Object.Destroy(screenshot);
            }

            // Dash sideways once the retaliation nears its impact.
            float dashDeadline = Time.realtimeSinceStartup + 1f;
            // Waits until the attack reaches 82% progress, the action changes, or 1 s passes,
            // whichever comes first.
            while (boss != null && boss.DevelopmentBossAction ==
                   NetworkEnemyAction.BossRetaliation &&
                   boss.BossActionProgress < 0.82f &&
                   Time.realtimeSinceStartup < dashDeadline) yield return null;
            if (Player != null)
            {
                Player.SetVirtualMove(Vector2.right);
                // Sideways input plus a queued dash; the input is cleared one frame later so the
                // dash, not continued walking, moves the player.
                Player.QueueVirtualDash();
            }
            yield return null;
            if (Player != null) Player.SetVirtualMove(Vector2.zero);

            // Allows up to 0.5 s for the retaliation to finish resolving before results are read.
            float resolutionDeadline = Time.realtimeSinceStartup + 0.5f;
            while (boss != null && boss.DevelopmentBossAction ==
                   NetworkEnemyAction.BossRetaliation &&
                   Time.realtimeSinceStartup < resolutionDeadline)
                yield return null;
            yield return null;
            yield return new WaitForEndOfFrame();

            // The boss is disabled again before results are read and frames are measured.
            if (boss != null) boss.enabled = false;
        // With MaxHealth 100, the dodge must heal at least 2.9, so 80 rising to 83 passes; a
        // missing player gives a gain of 0.
        float playerHealthGain = (Player?.Health ?? playerHealthBefore) - playerHealthBefore;
        bool playerDodged = Player != null &&
                Player.LastSurvivalOutcome == NetworkSurvivalOutcome.Dodged &&
                Player.LastSurvivalAction == NetworkEnemyAction.BossRetaliation &&
                Player.TrinityRetaliationDodges == playerDodgesBefore + 1 &&
                playerHealthGain >= Player.MaxHealth * 0.029f;
            // The dodge presentation must be counted exactly once and attributed to the Lumi role.
            bool dodgePresented = CombatFeedback.TrinityRetaliationDodgesPresented ==
                presentationBefore + 1 &&
                CombatFeedback.LastTrinityRetaliationDodgeRole == HeroRoleId.Lumi;
            // The inside companion must lose more than 1 health, and the safe one must stay within
            // 0.01 of its starting health.
            bool insideHit = insideCompanion != null &&
                insideCompanion.Health < insideHealthBefore - 1f;
            bool safeAvoided = safeCompanion != null &&
                Mathf.Abs(safeCompanion.Health - safeHealthBefore) <= 0.01f;
            // Reads the last recorded hostile attack. At placement, the inside companion is about
            // 4.8 units from the boss in the XZ plane and the safe one about 6.8 units away.
            NetworkEnemyAction resolvedAttackAction = LatestHostileAttack.Action;
            float resolvedAttackRadius = LatestHostileAttack.Radius;
            bool authoritativeResolution =
                resolvedAttackAction == NetworkEnemyAction.BossRetaliation &&
                resolvedAttackRadius >= 6.39f;
            // The warning must have turned off after the attack resolved.
            bool warningReleased = worldUi != null && !worldUi.TrinityRetaliationWarningActive;
            string dodgeScreenshotPath = "not-captured-null-graphics";
            if (!nullGraphics)
            {
                string captureDirectory = Path.Combine(Application.persistentDataPath,
                    "CombatCaptures");
                dodgeScreenshotPath = Path.Combine(captureDirectory,
                    "TrinityRetaliationDodge.png");
                Texture2D screenshot = new Texture2D(Screen.width, Screen.height,
                    TextureFormat.RGB24, false);
                screenshot.ReadPixels(new Rect(0f, 0f,
                    Screen.width, Screen.height), 0, 0, false);
                screenshot.Apply(false, false);
                File.WriteAllBytes(dodgeScreenshotPath, screenshot.EncodeToPNG());
                UnityEngine.Object.Destroy(screenshot);
            }
            bool performanceComplete = false;
            FramePerformanceSampler.Report performanceReport = default;
            yield return FramePerformanceSampler.Measure("trinity-retaliation-visual",
                4f, report =>
                {
                    performanceReport = report;
                    performanceComplete = true;
                });
            while (!performanceComplete) yield return null;
            // && binds tighter than ||, so this passes with no graphics, or when both PNG files
            // exist.
            bool screenshotSaved = nullGraphics ||
                File.Exists(screenshotPath) && File.Exists(dodgeScreenshotPath);
            // companionIndex == 2 also rules out extra companions that would have been placed at
            // the safe spot.
            bool passed = retaliationStarted && companionIndex == 2 &&
                warningReady && warningReleased && telegraphReady &&
                playerDodged && dodgePresented && insideHit && safeAvoided &&
                authoritativeResolution && screenshotSaved && performanceReport.Passed;
            // Inside damage is logged as 0 when there is no inside companion.
            Debug.Log(string.Format(
                "[TrinityRetaliationVisualCapture] started={0} sequence={1}->{2} companions={3} warning={4} released={5} telegraph={6} radius={7:0.00} playerDodged={8} healing={9:0.0} dodgePresentation={10} insideDamage={11:0.0} safeAvoided={12} action={13} resolution={14}x{15} warningPath={16} dodgePath={17} averageFrame={18:0.00}ms p95={19:0.00}ms vfxRejected={20} criticalRejected={21} performance={22} passed={23}",
                retaliationStarted, sequenceBefore, boss?.DevelopmentBossActionSequence ?? 0, companionIndex,
                warningReady, warningReleased, telegraphReady, resolvedAttackRadius,
                playerDodged, playerHealthGain, dodgePresented,
                insideHealthBefore - (insideCompanion?.Health ?? insideHealthBefore),
                safeAvoided, resolvedAttackAction, Screen.width, Screen.height,
                screenshotPath, dodgeScreenshotPath,
                performanceReport.AverageMs, performanceReport.P95Ms, performanceReport.VfxRejected,
                performanceReport.CriticalVfxRejected, performanceReport.Passed, passed));
            yield return null;
            // Exits with 0 on a pass or 23 on a failure.
            Application.Quit(passed ? 0 : 23);
        }
    }
}
