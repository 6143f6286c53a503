/*
 * Two coroutine self-tests stage a phase-3 boss fight: they make every enemy invulnerable, pick
 * out the boss and the Bram and Nox companions, pin everyone to fixed positions, down Bram, and
 * force a boss prism action through the timing probe. Each then polls real-time deadlines while
 * Nox channels the revive, screenshots the screen to a PNG unless graphics are null, and waits for
 * a concurrent FramePerformanceSampler report. All checks are folded into one pass flag, logged on
 * one line, and the application quits with 0 on pass or 35 or 36 on failure, which tells the two
 * tests apart.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace Bririno.Ascent
{
    public partial class AscentGame : MonoBehaviour
    {
        /// <summary>Runs a boss prism sweep while the downed companion is being revived, captures the screen, then exits with the result.</summary>
        private System.Collections.IEnumerator CaptureCompanionBossRevive()
        {
            // Unscaled real time is used here and in every deadline below, so the waits do not
            // depend on Time.timeScale.
            yield return new WaitForSecondsRealtime(4.7f);
            EnemyAgent bossEnemy = null; CoopCompanion bram = null; CoopCompanion nox = null;
            // If several enemies report IsBoss, the last one in the list becomes bossEnemy.
            foreach (var enemy in Enemies)
                if (enemy != null) { enemy.DevelopmentSetInvulnerable(); if (enemy.IsBoss) bossEnemy = enemy; }
            // A null companion or role gives a null Id, which matches neither hero; a later
            // duplicate role overwrites an earlier one.
            foreach (var companion in Companions)
            { if (companion?.Role?.Id == HeroRoleId.Bram) bram = companion; else if (companion?.Role?.Id == HeroRoleId.Nox) nox = companion; }
            if (Player != null) Player.transform.position = new Vector3(0f, 0f, -7.2f);
            // The boss stands at z 1.5 and faces Vector3.back, toward the player placed at z -7.2.
            if (bossEnemy != null) { bossEnemy.transform.position = new Vector3(0f, 0f, 1.5f); bossEnemy.transform.forward = Vector3.back; bossEnemy.DevelopmentSetBossPhase(3); }
            DevelopmentEndSpawnProtection();
            // The later checks expect Bram to be downed after this call with a zero health
            // argument.
            bram?.RestoreCheckpoint(0f, true);
            bossEnemy?.DevelopmentPrimeBossActionTimingProbe(NetworkEnemyAction.BossPrismSweep);
            if (bossEnemy != null)
            {
                // The companions sit on opposite sides of the prism centre along its direction;
                // with centre (0,0,1.5) and axis (1,0,0), Bram lands at (4.35,0,1.5) and Nox at
                // (-4.35,0,1.5).
                var axis = bossEnemy.CurrentPrismDirection;
                if (bram != null) bram.transform.position = bossEnemy.CurrentPrismCenter + axis * 4.35f;
                if (nox != null) nox.transform.position = bossEnemy.CurrentPrismCenter - axis * 4.35f;
            }
            // This is the baseline health for the evasion check, or 0 when Nox is missing.
            float noxHealthBefore = nox?.Health ?? 0f;
            const float assertionDeadline = 2.5f; float deadline = Time.realtimeSinceStartup + assertionDeadline;
            // The loop polls once per frame until the boss leaves the sweep or 2.5 s pass, and it
            // is skipped entirely without a boss.
            while (bossEnemy != null && bossEnemy.DevelopmentBossAction == NetworkEnemyAction.BossPrismSweep
                && Time.realtimeSinceStartup < deadline) yield return null;
            // Evasion needs unchanged health (Mathf.Approximately), at least one recorded evasion,
            // and the sweep as the last evaded hazard.
            bool avoided = nox != null
                && Mathf.Approximately(nox.Health, noxHealthBefore) && nox.BossHazardEvasions >= 1
                && nox.LastBossHazardEvaded == NetworkEnemyAction.BossPrismSweep;
            bossEnemy?.DevelopmentHoldTimingProbe();
            bool performanceComplete = false;
            var performanceReport = default(FramePerformanceSampler.Report);
            // The sampler runs alongside for 4 s, and its callback stores the report and raises
            // the flag awaited further down.
            StartCoroutine(FramePerformanceSampler.Measure("companion-boss-revive", 4f, report => { performanceReport = report; performanceComplete = true; }));
            deadline = Time.realtimeSinceStartup + 6f;
            while (bram != null && bram.IsDowned && bram.ReviveProgress < 0.3f && Time.realtimeSinceStartup < deadline) yield return null;
            // Waiting for end of frame lets ReadPixels read the fully rendered frame.
            yield return new WaitForEndOfFrame();
            // Bram must still be downed here, so a revive that already finished before this check
            // makes revived false.
            bool revived = bram != null && bram.IsDowned && bram.ReviveProgress >= 0.3f
                && nox != null && nox.IsRescuingCompanion;
            // With a null graphics device, the capture is skipped and the pass check accepts the
            // placeholder path.
            bool headless = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
            string capturePath = "not-captured-null-graphics";
            if (!headless)
            {
                string directory = Path.Combine(Application.persistentDataPath, "CombatCaptures");
                Directory.CreateDirectory(directory);
                capturePath = Path.Combine(directory, "CompanionBossRevive.png");
                // The screen is read into an RGB24 texture without mipmaps and encoded as PNG,
                // then the texture is destroyed so it does not leak.
                var shot = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
                shot.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0, false);
                shot.Apply(false, false); File.WriteAllBytes(capturePath, shot.EncodeToPNG()); Destroy(shot);
            }
            // This second 6 s window waits for the revive to finish.
            deadline = Time.realtimeSinceStartup + 6f;
            while (bram != null && bram.IsDowned && Time.realtimeSinceStartup < deadline) yield return null;
            while (!performanceComplete) yield return null;
            // Bram must come back with at least 54% of max health; for example, with a max of 200
            // he needs 108.
            bool bramRestored = bram != null && !bram.IsDowned && bram.Health >= bram.MaxHealth * 0.54f;
            // Exactly one started and one completed rescue is required, so a retried rescue fails
            // the test.
            bool counted = nox != null && nox.CompanionRescuesStarted == 1 && nox.CompanionRescuesCompleted == 1
                && !nox.IsRescuingCompanion;
            // The sweep must resolve exactly four rays, and the sampler's own verdict must pass.
            bool passed = (headless || File.Exists(capturePath)) && bossEnemy != null && bram != null && nox != null
                && avoided && revived && bramRestored && counted && bossEnemy.DevelopmentPrismSweepRaysResolved == 4 && performanceReport.Passed;
            // noxHealth prints the value before and after the sweep, and vfxPeak is compared
            // against the active quality's effect cap.
            Debug.Log(string.Format("[CompanionBossReviveCapture] spawnProtected={0} avoided={1} noxHealth={2:F1}/{3:F1} channelVisible={4} revived={5} bramHealth={6:F1}/{7:F1} rescues={8}/{9} sweepResolved={10} resolution={11}x{12} path={13} avg={14:F2}ms p95={15:F2}ms vfxPeak={16}/{17} criticalRejected={18} passed={19}",
                IsSpawnProtected, avoided, noxHealthBefore, nox?.Health ?? 0f, revived, bramRestored, bram?.Health ?? 0f, bram?.MaxHealth ?? 0f,
                nox?.CompanionRescuesStarted ?? 0, nox?.CompanionRescuesCompleted ?? 0, bossEnemy?.DevelopmentPrismSweepRaysResolved ?? 0,
                Screen.width, Screen.height, capturePath, performanceReport.AverageMs, performanceReport.P95Ms,
                performanceReport.VfxPeak, CombatVfxQuality.Active.MaxActiveEffects, performanceReport.CriticalVfxRejected, passed));
            yield return null;
            // Exit code 35 marks this revive test's failure.
            Application.Quit(passed ? 0 : 35);
        }

        /// <summary>Interrupts a companion's rescue channel with a boss prism cage and verifies the revive progress resumes.</summary>
        private System.Collections.IEnumerator CaptureCompanionRescueInterrupt()
        {
            yield return new WaitForSecondsRealtime(4.7f);
            EnemyAgent bossEnemy = null; CoopCompanion bram = null; CoopCompanion nox = null;
            foreach (var enemy in Enemies)
                if (enemy != null) { enemy.DevelopmentSetInvulnerable(); if (enemy.IsBoss) bossEnemy = enemy; }
            foreach (var companion in Companions)
            { if (companion?.Role?.Id == HeroRoleId.Bram) bram = companion; else if (companion?.Role?.Id == HeroRoleId.Nox) nox = companion; }
            if (Player != null) Player.transform.position = new Vector3(0f, 0f, -7.2f);
            // The timing-probe hold is applied straight away here, and no sweep is primed before
            // the rescue.
            if (bossEnemy != null) { bossEnemy.transform.position = new Vector3(0f, 0f, 1.5f); bossEnemy.transform.forward = Vector3.back; bossEnemy.DevelopmentSetBossPhase(3); bossEnemy.DevelopmentHoldTimingProbe(); }
            DevelopmentEndSpawnProtection();
            // Bram is downed at (-3.25,0,-1.1), with Nox 2.6 units behind him so the channel can
            // start.
            if (bram != null) { bram.transform.position = new Vector3(-3.25f, 0f, -1.1f); bram.RestoreCheckpoint(0f, true); }
            if (nox != null) nox.transform.position = new Vector3(-3.25f, 0f, -3.7f);
            float deadline = Time.realtimeSinceStartup + 6f;
            while (bram != null && bram.IsDowned && bram.ReviveProgress < 0.35f && Time.realtimeSinceStartup < deadline) yield return null;
            float progressAtInterruption = bram?.ReviveProgress ?? 0f;
            // If the deadline hit before 0.35, channelStarted is false even when Nox is
            // channeling.
            bool channelStarted = nox != null && nox.IsRescuingCompanion && progressAtInterruption >= 0.35f;
            float healthAtInterruption = nox?.Health ?? 0f;
            // The cage is primed mid-channel, and two frames pass before the progress is sampled.
            bossEnemy?.DevelopmentPrimeBossActionTimingProbe(NetworkEnemyAction.BossPrismCage);
            yield return null;
            yield return null;
            float progressAfterInterruption = bram?.ReviveProgress ?? 0f;
            // The interruption must be the first and only one, stop the channel, and cost at least
            // 0.1 progress; for example, 0.35 must drop to 0.25 or below.
            bool interrupted = nox != null && nox.CompanionRescueInterruptions == 1 && !nox.IsRescuingCompanion
                && progressAfterInterruption <= progressAtInterruption - 0.1f;
            bool performanceComplete = false;
            var performanceReport = default(FramePerformanceSampler.Report);
            StartCoroutine(FramePerformanceSampler.Measure("companion-rescue-interrupt", 4f, report => { performanceReport = report; performanceComplete = true; }));
            // 0.38 s pass before capturing, followed by an end-of-frame wait.
            yield return new WaitForSecondsRealtime(0.38f);
            yield return new WaitForEndOfFrame();
            bool headless = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
            string capturePath = "not-captured-null-graphics";
            if (!headless)
            {
                string directory = Path.Combine(Application.persistentDataPath, "CombatCaptures");
                Directory.CreateDirectory(directory);
                capturePath = Path.Combine(directory, "CompanionRescueInterrupt.png");
                var shot = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
                shot.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0, false);
                shot.Apply(false, false); File.WriteAllBytes(capturePath, shot.EncodeToPNG()); Destroy(shot);
            }
            // The Prism Cage wall must actually resolve, with its resolution damage discarded.
            deadline = Time.realtimeSinceStartup + 2.5f;
            // The loop polls until the boss leaves the cage action or 2.5 s pass.
            while (bossEnemy != null && bossEnemy.DevelopmentBossAction == NetworkEnemyAction.BossPrismCage
                && Time.realtimeSinceStartup < deadline) yield return null;
            // Evasion requires unchanged health, the cage as the last evaded hazard, and exactly
            // four resolved walls.
            bool cageEvaded = nox != null && Mathf.Approximately(nox.Health, healthAtInterruption)
                && nox.BossHazardEvasions >= 1 && nox.LastBossHazardEvaded == NetworkEnemyAction.BossPrismCage
                && bossEnemy != null && bossEnemy.DevelopmentPrismCageWallsResolved == 4;
            bossEnemy?.DevelopmentHoldTimingProbe();
            bool resumed = false;
            deadline = Time.realtimeSinceStartup + 8f;
            // For up to 8 s while Bram stays downed, any frame in which Nox channels with progress
            // above the post-interruption value marks the rescue as resumed.
            while (bram != null && bram.IsDowned && Time.realtimeSinceStartup < deadline)
            {
                if (nox != null && nox.IsRescuingCompanion && bram.ReviveProgress > progressAfterInterruption) resumed = true;
                yield return null;
            }
            while (!performanceComplete) yield return null;
            bool bramRestored = bram != null && !bram.IsDowned && bram.Health >= bram.MaxHealth * 0.54f;
            // Requiring one start alongside one interruption means the resumed channel must not
            // count as a new rescue start.
            bool counted = nox != null && nox.CompanionRescuesStarted == 1 && nox.CompanionRescueInterruptions == 1
                && nox.CompanionRescuesCompleted == 1 && !nox.IsRescuingCompanion;
            bool passed = (headless || File.Exists(capturePath)) && bossEnemy != null && bram != null && nox != null
                && channelStarted && interrupted && cageEvaded && resumed && bramRestored && counted
                && performanceReport.Passed;
            // The lifecycle field logs rescues started, interrupted and completed, in that order.
            Debug.Log(string.Format("[CompanionRescueInterruptCapture] spawnProtected={0} channel={1} progress={2:F2}/{3:F2} interrupted={4} cageEvaded={5} noxHealth={6:F1}/{7:F1} resumed={8} revived={9} bramHealth={10:F1}/{11:F1} lifecycle={12}/{13}/{14} cageResolved={15} resolution={16}x{17} path={18} avg={19:F2}ms p95={20:F2}ms vfxPeak={21}/{22} criticalRejected={23} passed={24}",
                IsSpawnProtected, channelStarted, progressAtInterruption, progressAfterInterruption, interrupted, cageEvaded, healthAtInterruption, nox?.Health ?? 0f,
                resumed, bramRestored, bram?.Health ?? 0f, bram?.MaxHealth ?? 0f, nox?.CompanionRescuesStarted ?? 0, nox?.CompanionRescueInterruptions ?? 0, nox?.CompanionRescuesCompleted ?? 0,
                bossEnemy?.DevelopmentPrismCageWallsResolved ?? 0, Screen.width, Screen.height, capturePath, performanceReport.AverageMs, performanceReport.P95Ms,
                performanceReport.VfxPeak, CombatVfxQuality.Active.MaxActiveEffects, performanceReport.CriticalVfxRejected, passed));
            yield return null;
            // Exit code 36 marks this interrupt test's failure.
            Application.Quit(passed ? 0 : 36);
        }
    }
}
