/*
 * Development-only coroutines that stage a boss fight, trigger one scripted outcome (the team
 * finisher, a trinity clear or a trinity break), check the presentation and UI state that results,
 * and then quit the application with exit code 0 on a pass or a code specific to the probe on a
 * fail. Each runner follows the same order: wait for arrival presentations to end, freeze and
 * place the enemies, player and companions, wait for the phase banner, trigger the outcome, wait
 * to the end of a frame, capture PNGs under persistentDataPath/CombatCaptures, run
 * FramePerformanceSampler for four seconds, and log one summary line. The two trinity runners
 * share DevelopmentProbeOutcomeWarningPriority, which reports its result through a callback. The
 * finisher runner also uses DevelopmentCaptureWardenImpactFrame to capture its later frames.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace Bririno.Ascent
{
    public partial class AscentGame : MonoBehaviour
    {
        /// <summary>
        /// Runs the boss finisher probe from a lethal hit through the reward collection to the
        /// result screen, and passes only if every staged check, both screenshots and the
        /// performance sample pass.
        /// </summary>
        private IEnumerator DevelopmentRunFinisherVisualCapture()
        {
            // Deadlines use realtimeSinceStartup, so they keep counting in real seconds even if
            // the game slows or pauses time scale.
            float readyDeadline = Time.realtimeSinceStartup + 20f;
            while ((IsHeroIntroPlaying || IsBossPresentationPlaying || IsRoomTransitioning ||
                    bossArrivalPresentationPending || BossArrivalRemaining > 0f) &&
                   Time.realtimeSinceStartup < readyDeadline)
                yield return null;
            // Re-testing the same condition tells a timeout apart from a ready scene;
            // Application.Quit is ignored in the editor, so yield break is what stops the probe
            // there.
            if (IsHeroIntroPlaying || IsBossPresentationPlaying || IsRoomTransitioning ||
                bossArrivalPresentationPending || BossArrivalRemaining > 0f)
            {
                Debug.LogError("[FinisherCapture] arrival timeout");
                Application.Quit(25);
                yield break;
            }
            EnemyAgent boss = null;
            int companionIndex = 0;
            // Disabling every enemy stops its per-frame behaviour so it stays where it is placed;
            // non-boss enemies are made invulnerable so that only the boss can die, and if several
            // report IsBoss the last one in the list is kept.
            foreach (var enemy in Enemies)
            {
                if (enemy == null)
                    continue;
                enemy.enabled = false;
                if (enemy.IsBoss)
                    boss = enemy;
                else
                    enemy.DevelopmentSetInvulnerable();
            }
            // Fixed positions keep the camera framing the same between runs, so screenshots can be
            // compared.
            if (boss != null)
                boss.transform.position = new Vector3(0f, 0f, 1.6f);
            if (Player != null)
                Player.transform.position = new Vector3(0f, 1f, -4.15f);
            // companionIndex counts the non-null companions placed: the first goes to x = -3.05
            // and any later one to +3.05, and the pass check needs exactly 2.
            foreach (var companion in Companions)
            {
                if (companion == null)
                    continue;
                companion.enabled = false;
                companion.transform.position = new Vector3(
                    companionIndex++ == 0 ? -3.05f : 3.05f,
                    1f,
                    -3.2f);
            }
            // A missing world UI is not fatal here; the banner wait is skipped and every HUD check
            // that needs worldUi evaluates false.
            var worldUi = FindFirstObjectByType<AscentWorldUi>();
            // Wait for the boss phase banner to release the top frame before
            // staging the final strike.
            float phaseBannerDeadline = Time.realtimeSinceStartup + 4f;
            while (worldUi != null && worldUi.BossPhaseBannerActive &&
                   Time.realtimeSinceStartup < phaseBannerDeadline)
                yield return null;
            // The boss is made vulnerable again only after the banner wait, so nothing can kill it
            // while the scene is still settling.
            bool bossFound = boss != null;
            boss?.DevelopmentSetVulnerable();
            boss?.DevelopmentPrepareFinalExecutionProbe();
            // The 30-second focus command has to outlast the whole probe, because resultClean
            // later needs PartyCommandRemaining to still be above zero on the result screen.
            SetPartyCommand(
                "FOCUS FIRE",
                30f,
                new Vector3(8f, 0f, 0f),
                Color.cyan,
                Vector3.forward,
                null,
                false,
                NetworkPartyCommandKind.Focus,
                Player.Role.Id);
            // The command counts as staged when at least one TacticalWorldPing exists right after
            // SetPartyCommand.
            bool longCommandStaged = UnityEngine.Object.FindObjectsByType<TacticalWorldPing>(FindObjectsSortMode.None).Length > 0;
            // 99999 damage is applied at a point two units in front of the boss, which is meant to
            // kill it outright and start the finisher presentation.
            if (boss != null)
                boss.TakeDamage(99999f, NetworkDamageKind.Skill, 0, boss.transform.position + boss.transform.forward * 2f);
            // After 0.43 s the finisher should be staged but not yet at impact; waiting for end of
            // frame makes the frame finish rendering before the checks and ReadPixels run.
            yield return new WaitForSecondsRealtime(0.43f);
            yield return new WaitForEndOfFrame();
            // Requires exactly three unique and three staged roles and no impact yet, so the
            // capture shows the build-up frame.
            bool staged = bossFinisherPresentation != null &&
                          bossFinisherPresentation.PresentationReady &&
                          bossFinisherPresentation.Active &&
                          bossFinisherPresentation.UniqueRoles == 3 &&
                          bossFinisherPresentation.StagedRoles == 3 &&
                          !bossFinisherPresentation.ImpactTriggered;
            var runtimeUi = FindFirstObjectByType<AscentRuntimeUi>();
            // The expected announcement string has to match exactly, and runtimeUi is looked up
            // once here and reused by the reward and result checks.
            bool finisherHudReady = worldUi != null &&
                                    worldUi.BossFinisherTitleActive &&
                                    worldUi.BossFinisherCombatHudSuppressed &&
                                    worldUi.DevelopmentOutcomeAnnouncementReady("합동 마무리 · LUMI · BRAM · NOX") &&
                                    worldUi.DevelopmentFinisherKoreanReady() &&
                                    runtimeUi != null &&
                                    runtimeUi.BossFinisherCombatChromeHidden;
            // A facing dot of at least 0.94 lets damage text turn at most about 20 degrees from
            // the camera (acos 0.94 ≈ 19.9°).
            float damageFacingDot = DamageNumber.LastCameraFacingDot;
            bool damageTextFacing = damageFacingDot >= 0.94f;
            // Each active visual sets bit RoleId, so roleMask == 7 (binary 111) needs role ids 0,
            // 1 and 2 all present; a role id of 3 adds 8 and fails the equality.
            int roleMask = 0;
            foreach (var visual in CharacterVisual.ActiveVisuals)
                if (visual != null)
                    roleMask |= 1 << (int)visual.RoleId;

            // A null graphics device has no frame to read, so capture is skipped, the placeholder
            // path is logged, and the saved checks treat the screenshot as present.
            bool nullGraphics = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
            string screenshotPath = "not-captured-null-graphics";
            if (!nullGraphics)
            {
                string captureDirectory = Path.Combine(Application.persistentDataPath, "CombatCaptures");
                // The directory is created only in this first capture; the reward capture below
                // reuses it under the same nullGraphics condition.
                Directory.CreateDirectory(captureDirectory);
                screenshotPath = Path.Combine(captureDirectory, "BossFinisher.png");
                // ReadPixels copies from the active render target into this RGB24 texture without
                // mipmaps, Apply uploads it, and Destroy frees the native texture, which the
                // garbage collector does not release.
                var screenshot = new Texture2D(
                    Screen.width,
                    Screen.height,
                    TextureFormat.RGB24,
                    false);
                screenshot.ReadPixels(
                    new Rect(0f, 0f, Screen.width, Screen.height),
                    0,
                    0,
                    false);
                screenshot.Apply(false, false);
                File.WriteAllBytes(screenshotPath, screenshot.EncodeToPNG());
                UnityEngine.Object.Destroy(screenshot);
            }
            // 0.3 s after the first capture the impact should have fired and handed off to the
            // victory presentation.
            yield return new WaitForSecondsRealtime(0.3f);
            bool bridged = bossFinisherPresentation != null &&
                           bossFinisherPresentation.ImpactTriggered &&
                           bossFinisherPresentation.VictoryBridged &&
                           bossVictoryPresentation != null &&
                           bossVictoryPresentation.PresentationReady;
            // Waits up to two real seconds for the reward to start flying, then a further 0.22 s
            // if it did, so the second capture shows the reward in flight.
            float rewardDeadline = Time.realtimeSinceStartup + 2f;
            while (bossVictoryPresentation != null &&
                   !bossVictoryPresentation.RewardAttracting &&
                   Time.realtimeSinceStartup < rewardDeadline)
                yield return null;
            if (bossVictoryPresentation != null && bossVictoryPresentation.RewardAttracting)
                yield return new WaitForSecondsRealtime(0.22f);
            yield return new WaitForEndOfFrame();
            // Progress below 1 confirms the reward is still travelling, not already collected, at
            // capture time.
            bool rewardAttracting = bossVictoryPresentation != null &&
                                    bossVictoryPresentation.RewardAttracting &&
                                    bossVictoryPresentation.RewardCollectionProgress < 1f;
            // The expected text is built from BossRewardDisplayName through
            // CombatHudText.RewardName, so the check follows whatever reward the boss drops.
            bool rewardHudReady = worldUi != null &&
                                  worldUi.BossFinisherTitleActive &&
                                  worldUi.BossFinisherCombatHudSuppressed &&
                                  worldUi.DevelopmentOutcomeAnnouncementReady("보상 회수 중 · " + CombatHudText.RewardName(BossRewardDisplayName)) &&
                                  worldUi.DevelopmentFinisherKoreanReady() &&
                                  runtimeUi != null &&
                                  runtimeUi.BossFinisherCombatChromeHidden;
            string rewardScreenshotPath = "not-captured-null-graphics";
            if (!nullGraphics)
            {
                string captureDirectory = Path.Combine(Application.persistentDataPath, "CombatCaptures");
                rewardScreenshotPath = Path.Combine(captureDirectory, "BossRewardSequence.png");
                var rewardScreenshot = new Texture2D(
                    Screen.width,
                    Screen.height,
                    TextureFormat.RGB24,
                    false);
                rewardScreenshot.ReadPixels(
                    new Rect(0f, 0f, Screen.width, Screen.height),
                    0,
                    0,
                    false);
                rewardScreenshot.Apply(false, false);
                File.WriteAllBytes(rewardScreenshotPath, rewardScreenshot.EncodeToPNG());
                UnityEngine.Object.Destroy(rewardScreenshot);
            }
            // The performance state is declared here, and the closure passed to Measure below
            // fills it.
            bool performanceComplete = false;
            FramePerformanceSampler.Report performanceReport = default;
            float collectedDeadline = Time.realtimeSinceStartup + 2f;
            // Up to two more seconds are given for the reward to be collected before the collected
            // HUD check runs anyway.
            while (!IsBossRewardCollected &&
                   Time.realtimeSinceStartup < collectedDeadline)
                yield return null;
            yield return new WaitForEndOfFrame();
            bool collectedHudReady = IsBossRewardCollected &&
                                     worldUi != null &&
                                     worldUi.DevelopmentFinisherKoreanReady();
            // The helper's path is discarded and its file is not part of the saved checks; it also
            // excludes the next four frames from sampling, and Measure starts right after this.
            DevelopmentCaptureWardenImpactFrame(
                nullGraphics,
                Path.Combine(Application.persistentDataPath, "CombatCaptures"),
                "BossRewardCollectedKorean.png");
            // A failed collected check also fails rewardHudReady, and through it the overall
            // result.
            rewardHudReady &= collectedHudReady;
            // Measure samples for four seconds and reports through the callback; the flag loop
            // below keeps the probe waiting until that callback has run.
            yield return FramePerformanceSampler.Measure(
                "boss-finisher-visual",
                4f,
                report =>
                {
                    performanceReport = report;
                    performanceComplete = true;
                });
            while (!performanceComplete)
                yield return null;
            // Read after the four-second sample, so the victory presentation has had time to mark
            // the reward collected.
            bool rewardCollected = bossVictoryPresentation != null &&
                                   bossVictoryPresentation.RewardCollected;
            yield return new WaitForEndOfFrame();
            // The result screen has to be up with its Korean text ready, and the end-of-frame wait
            // lets the UI lay out first.
            bool resultPresented = IsRunComplete &&
                                   runtimeUi != null &&
                                   runtimeUi.DevelopmentResultKoreanReady();
            // resultClean needs both the ping found at staging and the 30-second command still
            // running, plus world UI hidden behind the result screen.
            bool resultClean = longCommandStaged &&
                               PartyCommandRemaining > 0f &&
                               worldUi != null &&
                               worldUi.DevelopmentResultWorldHidden;
            resultPresented &= resultClean;
            DevelopmentCaptureWardenImpactFrame(nullGraphics,
                Path.Combine(Application.persistentDataPath, "CombatCaptures"), "ResultRewardsKorean.png");
            // The log reports the world-hidden value under the name resultClean, and
            // resultPresented already includes it.
            Debug.Log($"[ResultKorean] longCommandStaged={longCommandStaged} commandRemaining={PartyCommandRemaining:0.0} worldHidden={resultClean} passed={resultPresented}");
            bool screenshotSaved = nullGraphics || File.Exists(screenshotPath);
            bool rewardScreenshotSaved = nullGraphics || File.Exists(rewardScreenshotPath);
            // Every staged check must hold: boss found, two companions placed, roles 0 to 2
            // visible, finisher, reward and result checks, both screenshots saved (or graphics
            // null), and performance passed.
            bool passed = bossFound && companionIndex == 2 && roleMask == 7 &&
                          staged && finisherHudReady && damageTextFacing && bridged &&
                          rewardAttracting && rewardHudReady && rewardCollected &&
                          resultPresented &&
                          screenshotSaved && rewardScreenshotSaved &&
                          performanceReport.Passed;
            Debug.Log($"[BossFinisherVisualCapture] staged={staged} hud={finisherHudReady} damageFacing={damageFacingDot:0.000} roles={roleMask} unique={bossFinisherPresentation?.UniqueRoles ?? 0} companions={companionIndex} impact={bossFinisherPresentation?.ImpactTriggered ?? false} victory={bossFinisherPresentation?.VictoryBridged ?? false} rewardAttracting={rewardAttracting} rewardHud={rewardHudReady} rewardCollected={rewardCollected} result={resultPresented} resolution={Screen.width}x{Screen.height} path={screenshotPath} rewardPath={rewardScreenshotPath} averageFrame={performanceReport.AverageMs:0.00}ms p95={performanceReport.P95Ms:0.00}ms vfxRejected={performanceReport.VfxRejected} criticalRejected={performanceReport.CriticalVfxRejected} performance={performanceReport.Passed} passed={passed}");
            yield return null;
            // Exit code 25 serves both the arrival timeout and a failed check; the log lines tell
            // them apart.
            Application.Quit(passed ? 0 : 25);
        }

        /// <summary>
        /// Runs the trinity clear probe: it triggers the clear on a frozen boss, then checks the
        /// weak-point extension, a single cue, the framed announcement, warning priority, release
        /// of the announcement and performance, and quits with 0 or 21.
        /// </summary>
        private IEnumerator DevelopmentRunTrinityClearVisualCapture()
        {
            float readyDeadline = Time.realtimeSinceStartup + 20f;
            while ((IsHeroIntroPlaying || IsBossPresentationPlaying || IsRoomTransitioning ||
                    bossArrivalPresentationPending || BossArrivalRemaining > 0f) &&
                   Time.realtimeSinceStartup < readyDeadline)
                yield return null;
            if (IsHeroIntroPlaying || IsBossPresentationPlaying || IsRoomTransitioning ||
                bossArrivalPresentationPending || BossArrivalRemaining > 0f)
            {
                Debug.LogError("[OutcomeCapture] arrival timeout");
                Application.Quit(21);
                yield break;
            }
            EnemyAgent boss = null;
            // Here the boss is also invulnerable and held by the timing probe, because this
            // outcome should extend its weak point, not kill it.
            foreach (var enemy in Enemies)
            {
                if (enemy == null) continue;
                enemy.DevelopmentSetInvulnerable();
                enemy.DevelopmentHoldTimingProbe();
                enemy.enabled = false;
                if (enemy.IsBoss) boss = enemy;
            }
            if (boss != null)
                boss.transform.position = new Vector3(0f, 0f, 1.6f);
            if (Player != null)
                Player.transform.position = new Vector3(0f, 1f, -4.15f);
            int companionIndex = 0;
            foreach (var companion in Companions)
            {
                if (companion == null) continue;
                companion.enabled = false;
                companion.transform.position = new Vector3(companionIndex++ == 0 ? -3.05f : 3.05f, 1f, -3.2f);
            }
            var worldUi = FindFirstObjectByType<AscentWorldUi>();
            float phaseBannerDeadline = Time.realtimeSinceStartup + 4f;
            while (worldUi != null && worldUi.BossPhaseBannerActive &&
                   Time.realtimeSinceStartup < phaseBannerDeadline)
                yield return null;
            // One extra frame after the banner wait lets the scene settle before the counters are
            // read as baselines.
            yield return null;
            // Baselines are read just before triggering, so the gain and cue counts below cover
            // only this trigger.
            int cueBefore = CombatFeedback.TrinityClearCuesPlayed;
            float weakPointBefore = boss?.WeakPointRemaining ?? 0f;
            // Accent rings under the player and each companion with a role are drawn only for the
            // capture and take no part in the checks.
            if (Player?.Role != null)
                CombatVfx.Ring(Player.transform.position + Vector3.up * 0.08f, Player.Role.AccentColor,
                    1.45f, 1.25f);
            foreach (var companion in Companions)
                if (companion?.Role != null)
                    CombatVfx.Ring(companion.transform.position + Vector3.up * 0.08f, companion.Role.AccentColor,
                        1.45f, 1.25f);
            NetworkEnemyAgent.DevelopmentPresentTrinityClear(boss);
            yield return null;
            yield return new WaitForEndOfFrame();
            // The gain is after minus before; for example 1.0 s before and 3.4 s after gives 2.4,
            // which passes the 2.3 threshold. Without a boss both read 0, and coreExtended fails
            // on the null check.
            float weakPointGain = (boss?.WeakPointRemaining ?? 0f) - weakPointBefore;
            // The announcement must be active, framed and fitting, and between 2.5% and 12% of the
            // screen height.
            bool announcementReady = worldUi != null && worldUi.TrinityClearAnnouncementActive &&
                                     worldUi.TrinityClearAnnouncementFramed &&
                                     worldUi.TrinityClearAnnouncementFits &&
                                     worldUi.TrinityClearAnnouncementHeightFraction >= 0.025f &&
                                     worldUi.TrinityClearAnnouncementHeightFraction <= 0.12f;
            announcementReady &= worldUi != null && worldUi.DevelopmentOutcomeAnnouncementReady(
                "삼중 룬 성공 · 약점 노출 +2.4초 · 파티 체력 5% 회복");
            // Exactly one cue must play; zero or a duplicate cue both fail.
            bool cueUnique = CombatFeedback.TrinityClearCuesPlayed - cueBefore == 1;
            bool coreExtended = boss != null && boss.IsWeakPointExposed &&
                                weakPointGain >= 2.3f;
            // Unlike the finisher, which counts character visuals, roles here come from the player
            // and companions, and the same 7 mask requires ids 0, 1 and 2.
            int roleMask = Player?.Role != null ? 1 << (int)Player.Role.Id : 0;
            foreach (var companion in Companions)
                if (companion?.Role != null)
                    roleMask |= 1 << (int)companion.Role.Id;
            bool nullGraphics = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
            string screenshotPath = "not-captured-null-graphics";
            if (!nullGraphics)
            {
                string captureDirectory = Path.Combine(Application.persistentDataPath, "CombatCaptures");
                Directory.CreateDirectory(captureDirectory);
                screenshotPath = Path.Combine(captureDirectory, "TrinityClear.png");
                var screenshot = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
                screenshot.ReadPixels(new Rect(0f, 0f, Screen.width, Screen.height), 0, 0, false);
                screenshot.Apply(false, false);
                File.WriteAllBytes(screenshotPath, screenshot.EncodeToPNG());
                UnityEngine.Object.Destroy(screenshot);
            }
            bool performanceComplete = false;
            FramePerformanceSampler.Report performanceReport = default;
            // The warning probe runs after the screenshot, so the capture shows the announcement
            // before the forced attack warning replaces it; its result is ANDed into
            // announcementReady.
            yield return DevelopmentProbeOutcomeWarningPriority(boss,
                value => announcementReady &= value);
            yield return FramePerformanceSampler.Measure(
                "trinity-clear-visual",
                4f,
                report =>
                {
                    performanceReport = report;
                    performanceComplete = true;
                });
            while (!performanceComplete)
                yield return null;
            // After the warning probe and the four-second sample the clear announcement must no
            // longer be active.
            bool announcementReleased = worldUi != null && !worldUi.TrinityClearAnnouncementActive;
            bool screenshotSaved = nullGraphics || File.Exists(screenshotPath);
            bool passed = boss != null && companionIndex == 2 && roleMask == 7 &&
                          announcementReady && announcementReleased && cueUnique &&
                          coreExtended &&
                          screenshotSaved && performanceReport.Passed;
            Debug.Log($"[TrinityClearVisualCapture] roles={roleMask} companions={companionIndex} announcement={announcementReady} released={announcementReleased} height={worldUi?.TrinityClearAnnouncementHeightFraction ?? 0f:0.000} cues={CombatFeedback.TrinityClearCuesPlayed - cueBefore} weakPointGain={weakPointGain:0.00}s resolution={Screen.width}x{Screen.height} path={screenshotPath} averageFrame={performanceReport.AverageMs:0.00}ms p95={performanceReport.P95Ms:0.00}ms vfxRejected={performanceReport.VfxRejected} criticalRejected={performanceReport.CriticalVfxRejected} performance={performanceReport.Passed} passed={passed}");
            yield return null;
            // Exit code 21 serves both the arrival timeout and a failed check.
            Application.Quit(passed ? 0 : 21);
        }

        /// <summary>
        /// Runs the trinity break probe: it opens the boss weak point, triggers the break, and
        /// checks that the core closes, the boss heals, the follow-up stays fair, the announcement
        /// shows and is released, and performance passes, quitting with 0 or 22.
        /// </summary>
        private IEnumerator DevelopmentRunTrinityBreakVisualCapture()
        {
            float readyDeadline = Time.realtimeSinceStartup + 20f;
            while ((IsHeroIntroPlaying || IsBossPresentationPlaying || IsRoomTransitioning ||
                    bossArrivalPresentationPending || BossArrivalRemaining > 0f) &&
                   Time.realtimeSinceStartup < readyDeadline)
                yield return null;
            if (IsHeroIntroPlaying || IsBossPresentationPlaying || IsRoomTransitioning ||
                bossArrivalPresentationPending || BossArrivalRemaining > 0f)
            {
                Debug.LogError("[OutcomeCapture] arrival timeout");
                Application.Quit(22);
                yield break;
            }
            EnemyAgent boss = null;
            foreach (var enemy in Enemies)
            {
                if (enemy == null) continue;
                enemy.DevelopmentSetInvulnerable();
                enemy.DevelopmentHoldTimingProbe();
                enemy.enabled = false;
                if (enemy.IsBoss) boss = enemy;
            }
            if (boss != null)
            {
                boss.transform.position = new Vector3(0f, 0f, 1.6f);
                // Preparing the break probe before the baseline read is what makes coreWasOpen
                // true; without it the pass check fails.
                boss.DevelopmentPrepareTrinityBreakProbe();
            }
            if (Player != null)
                Player.transform.position = new Vector3(0f, 1f, -4.15f);
            int companionIndex = 0;
            foreach (var companion in Companions)
            {
                if (companion == null) continue;
                companion.enabled = false;
                companion.transform.position = new Vector3(companionIndex++ == 0 ? -3.05f : 3.05f, 1f, -3.2f);
            }
            var worldUi = FindFirstObjectByType<AscentWorldUi>();
            float phaseBannerDeadline = Time.realtimeSinceStartup + 4f;
            while (worldUi != null && worldUi.BossPhaseBannerActive &&
                   Time.realtimeSinceStartup < phaseBannerDeadline)
                yield return null;
            yield return null;
            int cueBefore = CombatFeedback.TrinityBreakCuesPlayed;
            // Recorded before triggering so the pass check can require an open core that then
            // closes.
            bool coreWasOpen = boss != null && boss.IsWeakPointExposed;
            if (Player?.Role != null)
            {
                // The red ring and burst under the player are visual only; the burst lasts
                // HeroIntroDuration.
                CombatVfx.Ring(Player.transform.position + Vector3.up * 0.08f,
                    new Color(1f, 0.2f, 0.18f), 1.6f, 1.25f);
                CombatVfx.Burst(Player.transform.position + Vector3.up,
                    new Color(1f, 0.22f, 0.12f), 7, HeroIntroDuration, 0.22f, 0f, false);
            }
            foreach (var companion in Companions)
                if (companion?.Role != null)
                    CombatVfx.Ring(companion.transform.position + Vector3.up * 0.08f, companion.Role.AccentColor,
                        1.45f, 1.25f);
            // The returned gain must be at least 0.029, just under a 3% heal, to allow for float
            // rounding.
            float healthGain = NetworkEnemyAgent.DevelopmentPresentTrinityBreak(boss);
            // The fairness probe reports the next pattern delay, shortest windup and reaction
            // window through out values; only its boolean enters the pass check, and the three
            // values are logged.
            bool fairFollowup = EnemyAgent.DevelopmentProbeTrinityBreakFollowupFairness(
                out float nextPatternDelay, out float shortestWindup, out float reactionWindow);
            yield return null;
            yield return new WaitForEndOfFrame();
            bool announcementReady = worldUi != null && worldUi.TrinityBreakAnnouncementActive &&
                                     worldUi.TrinityBreakAnnouncementFramed &&
                                     worldUi.TrinityBreakAnnouncementFits &&
                                     worldUi.TrinityBreakAnnouncementHeightFraction >= 0.025f &&
                                     worldUi.TrinityBreakAnnouncementHeightFraction <= 0.12f;
            bool cueUnique = CombatFeedback.TrinityBreakCuesPlayed - cueBefore == 1;
            // Read after a frame plus end of frame, so the break has been applied before checking
            // that the core closed.
            bool coreClosed = boss != null && !boss.IsWeakPointExposed;
            int roleMask = Player?.Role != null ? 1 << (int)Player.Role.Id : 0;
            foreach (var companion in Companions)
                if (companion?.Role != null)
                    roleMask |= 1 << (int)companion.Role.Id;
            bool nullGraphics = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
            string screenshotPath = "not-captured-null-graphics";
            if (!nullGraphics)
            {
                string captureDirectory = Path.Combine(Application.persistentDataPath, "CombatCaptures");
                Directory.CreateDirectory(captureDirectory);
                screenshotPath = Path.Combine(captureDirectory, "TrinityBreak.png");
                var screenshot = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
                screenshot.ReadPixels(new Rect(0f, 0f, Screen.width, Screen.height), 0, 0, false);
                screenshot.Apply(false, false);
                File.WriteAllBytes(screenshotPath, screenshot.EncodeToPNG());
                UnityEngine.Object.Destroy(screenshot);
            }
            bool performanceComplete = false;
            FramePerformanceSampler.Report performanceReport = default;
            // Unlike the clear probe, the string check runs after the screenshot, just before the
            // warning probe.
            announcementReady &= worldUi != null && worldUi.DevelopmentOutcomeAnnouncementReady(
                "삼중 룬 실패 · 약점 봉쇄 · 보스 체력 3% 회복");
            yield return DevelopmentProbeOutcomeWarningPriority(boss,
                value => announcementReady &= value);
            yield return FramePerformanceSampler.Measure(
                "trinity-break-visual",
                4f,
                report =>
                {
                    performanceReport = report;
                    performanceComplete = true;
                });
            while (!performanceComplete)
                yield return null;
            // The break announcement must be gone after the warning probe and the four-second
            // sample.
            bool announcementReleased = worldUi != null && !worldUi.TrinityBreakAnnouncementActive;
            bool screenshotSaved = nullGraphics || File.Exists(screenshotPath);
            bool passed = boss != null && companionIndex == 2 && roleMask == 7 &&
                          coreWasOpen && coreClosed &&
                          healthGain >= 0.029f &&
                          announcementReady && announcementReleased && cueUnique &&
                          fairFollowup && screenshotSaved && performanceReport.Passed;
            Debug.Log($"[TrinityBreakVisualCapture] roles={roleMask} companions={companionIndex} coreWasOpen={coreWasOpen} coreClosed={coreClosed} healthGain={healthGain:0.000} announcement={announcementReady} released={announcementReleased} height={worldUi?.TrinityBreakAnnouncementHeightFraction ?? 0f:0.000} cues={CombatFeedback.TrinityBreakCuesPlayed - cueBefore} nextDelay={nextPatternDelay:0.00}s shortestWindup={shortestWindup:0.00}s reaction={reactionWindow:0.00}s fair={fairFollowup} resolution={Screen.width}x{Screen.height} path={screenshotPath} averageFrame={performanceReport.AverageMs:0.00}ms p95={performanceReport.P95Ms:0.00}ms vfxRejected={performanceReport.VfxRejected} criticalRejected={performanceReport.CriticalVfxRejected} performance={performanceReport.Passed} passed={passed}");
            yield return null;
            // Exit code 22 serves both the arrival timeout and a failed check.
            Application.Quit(passed ? 0 : 22);
        }

        /// <summary>
        /// Forces a boss pulse while an outcome announcement timer is live, checks that the attack
        /// warning shows and all three outcome announcements hide, then restores the timing hold;
        /// iterators cannot return values, so the result goes to completed.
        /// </summary>
        private IEnumerator DevelopmentProbeOutcomeWarningPriority(EnemyAgent boss,
                                                                   Action<bool> completed)
        {
            var ui = FindFirstObjectByType<AscentWorldUi>();
            // Require a live outcome announcement timer, not merely a matching string.
            bool pending = NetworkEnemyAgent.TrinityClearAnnouncementRemaining > 0f ||
                           NetworkEnemyAgent.TrinityBreakAnnouncementRemaining > 0f ||
                           NetworkEnemyAgent.FinalExecutionTimeoutAnnouncementRemaining > 0f;
            // The timer state is captured before the attack is forced, so pending reflects the
            // outcome that was just triggered.
            boss?.DevelopmentPrimeBossActionTimingProbe(NetworkEnemyAction.BossPulse);
            yield return null;
            yield return new WaitForEndOfFrame();
            // Passes only when a timer was live, the boss is telegraphing, and the warning is
            // active, fitting and framed while every outcome announcement is hidden.
            bool passed = pending && boss != null && boss.IsTelegraphingAttack &&
                          ui != null && ui.BossAttackWarningActive &&
                          ui.BossAttackWarningFits && ui.BossAttackWarningFramed &&
                          !ui.TrinityClearAnnouncementActive && !ui.TrinityBreakAnnouncementActive &&
                          !ui.FinalExecutionTimeoutAnnouncementActive;
            Debug.Log($"[OutcomeWarningPriority] liveOutcomeTimer={pending} forcedAttack=True passed={passed}");
            // Restores the hold so the boss does not keep acting during the performance sample
            // that follows.
            boss?.DevelopmentHoldTimingProbe();
            completed(passed);
        }

        /// <summary>
        /// Saves the current frame as a PNG in directory and returns its path, or the placeholder
        /// when graphics are null, in which case nothing is written and no directory is created.
        /// </summary>
        private string DevelopmentCaptureWardenImpactFrame(bool nullGraphics,
                                                            string directory,
                                                            string fileName)
        {
            if (nullGraphics) return "not-captured-null-graphics";
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, fileName);
            // The next four frames are excluded before the read-back, so a FramePerformanceSampler
            // run started right after this capture leaves them out of its sample.
            FramePerformanceSampler.ExcludeNextCaptureFrames(4);
            var screenshot = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
            screenshot.ReadPixels(new Rect(0f, 0f, Screen.width, Screen.height), 0, 0, false);
            screenshot.Apply(false, false);
            File.WriteAllBytes(path, screenshot.EncodeToPNG());
            UnityEngine.Object.Destroy(screenshot);
            return path;
        }
    }
}
