/*
 * Two coroutines each stage a fixed scene: enemies are made invulnerable, the boss is forced to
 * phase 3, and the player, Bram and Nox are placed at set positions. Each then downs the player
 * with a 999-damage hit, samples pass/fail flags at chosen moments, saves a screenshot when a
 * graphics device exists, and waits for a 4 second frame-performance sample. The first sequence
 * checks the downed timer tuning, a full revive by Bram, and then lets a second downing time out
 * until the run ends. The second checks that a Prism Cage breaks Bram's revive channel, that he
 * dodges it and resumes, and that a party wipe ends the run. Both read shared game state (Enemies,
 * Companions, Player, IsRunOver, RunEndReason, PlayerRescueAssignee), log one summary line, and
 * quit with exit code 0 only if every flag and the performance report passed.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public partial class AscentGame : MonoBehaviour
    {
        IEnumerator PlayerBleedoutCaptureSequence()
        {
            // WaitForSecondsRealtime ignores Time.timeScale, so this 4.7 second delay holds
            // whatever the game's time scale is.
            yield return new WaitForSecondsRealtime(4.7f);
            EnemyAgent boss = null;
            CoopCompanion bram = null;
            CoopCompanion nox = null;
            // Null entries are skipped; every live enemy becomes invulnerable so nothing dies
            // mid-capture, and if several report IsBoss the last one found is used.
            foreach (var enemy in Enemies)
            {
                if (enemy == null) continue;
                enemy.DevelopmentSetInvulnerable();
                if (enemy.IsBoss) boss = enemy;
            }
            // The null-conditional chain skips null companions or roles; if two companions share a
            // role, the later one wins.
            foreach (var companion in Companions)
            {
                if (companion?.Role?.Id == HeroRoleId.Bram) bram = companion;
                else if (companion?.Role?.Id == HeroRoleId.Nox) nox = companion;
            }
            if (boss != null)
            {
                // The boss stands at z 1.5 facing -z, toward the player (x -3.25, z -1.1), Bram
                // (same x, 1.9 units further back) and Nox on the opposite side at x 3.2.
                boss.transform.position = new Vector3(0f, 0f, 1.5f);
                boss.transform.forward = Vector3.back;
                boss.DevelopmentSetBossPhase(3);
                boss.DevelopmentHoldTimingProbe();
            }
            if (Player != null) Player.transform.position = new Vector3(-3.25f, 0f, -1.1f);
            if (bram != null) bram.transform.position = new Vector3(-3.25f, 0f, -3f);
            if (nox != null) nox.transform.position = new Vector3(3.2f, 0f, -3.8f);

            // Standard is chosen so the live downed duration checked below is 13 seconds.
            DifficultyId = ExpeditionDifficultyId.Standard;
            DevelopmentEndSpawnProtection();
            // Checks the static tuning table alone: Story 16 s, Standard 13 s, Ascendant 10 s.
            bool durationsMatch = Mathf.Approximately(PlayerHero.DownedDurationFor(ExpeditionDifficultyId.Story), 16f)
                && Mathf.Approximately(PlayerHero.DownedDurationFor(ExpeditionDifficultyId.Standard), 13f)
                && Mathf.Approximately(PlayerHero.DownedDurationFor(ExpeditionDifficultyId.Ascendant), 10f);
            // 999 damage is meant to be lethal; the hit comes from the boss position, or from
            // Vector3.forward when no boss was found.
            Player?.TakeDamage(999f, boss != null ? boss.transform.position : Vector3.forward);
            // Two frames pass before the downed state is read.
            yield return null;
            yield return null;
            var world = FindFirstObjectByType<AscentWorldUi>();
            // A 13 s timer with more than 12 s left means under one second has passed since the
            // hit, and Bram, not Nox, must be the assigned rescuer.
            bool downedStateReplicated = Player != null && Player.IsDowned && Player.HasDownedTimer
                && Mathf.Approximately(Player.DownedDuration, 13f)
                && Player.DownedTimeRemaining > 12f && !IsRunOver
                && PlayerRescueAssignee == bram;
            bool performanceComplete = false;
            var performanceReport = default(FramePerformanceSampler.Report);
            // The sampler runs alongside this coroutine for 4 seconds; its callback fills
            // performanceReport and raises the flag polled later.
            StartCoroutine(FramePerformanceSampler.Measure("player-bleedout", 4f, report =>
            {
                performanceReport = report;
                performanceComplete = true;
            }));
            // The loop ends at the first of: revive progress reaching 0.30, the player leaving the
            // downed state, or 6 real seconds.
            float captureMinimumUntil = Time.realtimeSinceStartup + 6f;
            while (Player != null && Player.IsDowned && Player.DownedReviveProgress < 0.30f
                && Time.realtimeSinceStartup < captureMinimumUntil)
            {
                yield return null;
            }
            // Waiting for end of frame lets ReadPixels copy the finished frame instead of a
            // partial one.
            yield return new WaitForEndOfFrame();
            // The player must still be downed and mid-channel (progress at least 0.30) with time
            // left, and the downed label must be on screen.
            bool playerChannel = Player != null && Player.IsDowned && Player.IsBeingRevived
                && Player.DownedReviveProgress >= 0.30f && Player.DownedTimeFraction < 1f
                && Player.DownedTimeRemaining > 0f && world != null && world.PlayerDownedLabelVisible;
            // With a Null graphics device nothing can be read back, so the capture is skipped,
            // visualPath keeps its placeholder and visualEvidence later counts as true.
            bool graphicsAvailable = SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null;
            string visualPath = "not-captured-null-graphics";
            if (graphicsAvailable)
            {
                string evidenceDirectory = Path.Combine(Application.persistentDataPath, "CombatCaptures");
                Directory.CreateDirectory(evidenceDirectory);
                visualPath = Path.Combine(evidenceDirectory, "PlayerBleedout.png");
                // The texture matches the screen size, and is destroyed once its PNG is written.
                var texture = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
                texture.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0, false);
                texture.Apply(false);
                File.WriteAllBytes(visualPath, texture.EncodeToPNG());
                Destroy(texture);
            }
            // Allows up to 8 real seconds for Bram to finish the revive.
            float expiryUntil = Time.realtimeSinceStartup + 8f;
            while (Player != null && Player.IsDowned && Time.realtimeSinceStartup < expiryUntil)
            {
                yield return null;
            }
            // Passing needs at least 54% of max health after the revive (for example 54 of 100), a
            // live run, and exactly one completed rescue by Bram.
            bool playerRevived = Player != null && !Player.IsDowned && Player.Health >= Player.MaxHealth * 0.54f
                && !IsRunOver && bram != null && bram.PlayerRescuesCompleted == 1;
            float revivedHealth = Player?.Health ?? 0f;
            // Disabling both companions means nobody answers the next downing, so the bleedout
            // timer can run out.
            if (bram != null) bram.enabled = false;
            if (nox != null) nox.enabled = false;
            // WaitForSeconds uses scaled time, unlike the realtime waits elsewhere.
            yield return new WaitForSeconds(0.75f);
            Player?.TakeDamage(999f, boss != null ? boss.transform.position : Vector3.forward);
            yield return null;
            // Cutting the timer to 0.25 s makes expiry fall well inside the 1 second window below.
            Player?.DevelopmentSetDownedTimeRemaining(0.25f);
            float expiredUntil = Time.realtimeSinceStartup + 1f;
            while (!IsRunOver && Time.realtimeSinceStartup < expiredUntil)
            {
                yield return null;
            }
            // Expiry must end the run with exactly this reason string.
            bool expired = IsRunOver && RunEndReason == "IXDETRA LOST TO THE RIFT";
            while (!performanceComplete) yield return null;
            bool visualEvidence = !graphicsAvailable || File.Exists(visualPath);
            var performance = performanceReport;
            // All three actors must have been found, so a missing boss or companion fails the
            // sequence even when the other checks pass.
            bool passed = boss != null && bram != null && nox != null
                && durationsMatch && downedStateReplicated && playerChannel && playerRevived
                && expired && visualEvidence && performance.Passed;
            Debug.Log("[PlayerBleedoutCapture] tuning=" + durationsMatch + " downed=" + downedStateReplicated
                + " visual=" + playerChannel + " revived=" + playerRevived
                + " playerHealth=" + revivedHealth.ToString("F1") + "/" + (Player?.MaxHealth ?? 0f).ToString("F1")
                + " expired=" + expired + " reason=" + RunEndReason
                + " resolution=" + Screen.width + "x" + Screen.height + " path=" + visualPath
                + " avg=" + performance.AverageMs.ToString("F2") + "ms p95=" + performance.P95Ms.ToString("F2") + "ms"
                + " vfxPeak=" + performance.VfxPeak + "/" + CombatVfxQuality.Active.MaxActiveEffects
                + " criticalRejected=" + performance.CriticalVfxRejected + " passed=" + passed);
            yield return null;
            // Exit code 0 means pass; 39 marks a failure of this sequence.
            Application.Quit(passed ? 0 : 39);
        }

        IEnumerator PlayerCompanionReviveCaptureSequence()
        {
            yield return new WaitForSecondsRealtime(4.7f);
            EnemyAgent boss = null;
            CoopCompanion bram = null;
            CoopCompanion nox = null;
            foreach (var enemy in Enemies)
            {
                if (enemy == null) continue;
                enemy.DevelopmentSetInvulnerable();
                if (enemy.IsBoss) boss = enemy;
            }
            foreach (var companion in Companions)
            {
                if (companion?.Role?.Id == HeroRoleId.Bram) bram = companion;
                else if (companion?.Role?.Id == HeroRoleId.Nox) nox = companion;
            }
            if (boss != null)
            {
                boss.transform.position = new Vector3(0f, 0f, 1.5f);
                boss.transform.forward = Vector3.back;
                boss.DevelopmentSetBossPhase(3);
                boss.DevelopmentHoldTimingProbe();
            }
            if (Player != null) Player.transform.position = new Vector3(-3.25f, 0f, -1.1f);
            if (bram != null) bram.transform.position = new Vector3(-3.25f, 0f, -3f);
            if (nox != null) nox.transform.position = new Vector3(3.2f, 0f, -3.8f);
            DevelopmentEndSpawnProtection();
            // Recording the count first lets the check require that the lethal hit played at least
            // one new downed transition.
            int downedTransitionsBeforeLethalHit = Player?.AnimationDownedTransitionsPlayed ?? 0;
            Player?.TakeDamage(999f, boss != null ? boss.transform.position : Vector3.forward);
            yield return null;
            yield return null;
            var world = FindFirstObjectByType<AscentWorldUi>();
            // Unlike the first sequence, the downed label and animation are checked right away,
            // two frames after the hit.
            bool playerDowned = Player != null && Player.IsDowned && !IsRunOver
                && PlayerRescueAssignee == bram && world != null && world.PlayerDownedLabelVisible
                && Player.AnimationDownedTransitionsPlayed > downedTransitionsBeforeLethalHit;
            // Waits for 0.35 progress, the player leaving the downed state, or 6 real seconds,
            // whichever comes first.
            float channelUntil = Time.realtimeSinceStartup + 6f;
            while (Player != null && Player.IsDowned && Player.DownedReviveProgress < 0.35f
                && Time.realtimeSinceStartup < channelUntil)
            {
                yield return null;
            }
            float beforeProgress = Player?.DownedReviveProgress ?? 0f;
            // Only Bram may respond; any rescue started by Nox fails this check.
            bool channeling = bram != null && bram.IsRescuingPlayer && beforeProgress >= 0.35f
                && nox != null && nox.PlayerRescuesStarted == 0;
            // Bram's health is saved to prove later that the cage did not damage him.
            float bramHealthBeforeCage = bram?.Health ?? 0f;
            // Primes the boss's Prism Cage action; its effect on the channel is read two frames
            // later.
            boss?.DevelopmentPrimeBossActionTimingProbe(NetworkEnemyAction.BossPrismCage);
            yield return null;
            yield return null;
            float hazardProgress = Player?.DownedReviveProgress ?? 0f;
            // The cage must cause exactly one interruption, stop the channel, and drop progress by
            // at least 0.1 (from 0.36, to 0.26 or less).
            bool hazardPaused = bram != null && bram.PlayerRescueInterruptions == 1
                && !bram.IsRescuingPlayer && hazardProgress <= beforeProgress - 0.1f;
            bool performanceComplete = false;
            var performanceReport = default(FramePerformanceSampler.Report);
            StartCoroutine(FramePerformanceSampler.Measure("player-companion-revive", 4f, report =>
            {
                performanceReport = report;
                performanceComplete = true;
            }));
            // The extra 0.38 s plus end of frame puts the screenshot during the cage while the
            // player is still downed.
            yield return new WaitForSecondsRealtime(0.38f);
            yield return new WaitForEndOfFrame();
            bool graphicsAvailable = SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null;
            bool hazardLabelVisible = world != null && world.PlayerDownedLabelVisible;
            string visualPath = "not-captured-null-graphics";
            if (graphicsAvailable)
            {
                string evidenceDirectory = Path.Combine(Application.persistentDataPath, "CombatCaptures");
                Directory.CreateDirectory(evidenceDirectory);
                visualPath = Path.Combine(evidenceDirectory, "PlayerCompanionRevive.png");
                var texture = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
                texture.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0, false);
                texture.Apply(false);
                File.WriteAllBytes(visualPath, texture.EncodeToPNG());
                Destroy(texture);
            }
            // Waits up to 2.5 real seconds for the boss to leave the cage action.
            float cageUntil = Time.realtimeSinceStartup + 2.5f;
            while (boss != null && boss.DevelopmentBossAction == NetworkEnemyAction.BossPrismCage
                && Time.realtimeSinceStartup < cageUntil)
            {
                yield return null;
            }
            // Evasion needs Bram's health unchanged, a recorded evasion of this cage, and all 4
            // cage walls resolved.
            bool cageEvaded = bram != null
                && Mathf.Approximately(bram.Health, bramHealthBeforeCage)
                && bram.BossHazardEvasions >= 1
                && bram.LastBossHazardEvaded == NetworkEnemyAction.BossPrismCage
                && boss != null && boss.DevelopmentPrismCageWallsResolved == 4;
            // Puts the boss back into the held timing probe used at setup once the cage is over.
            boss?.DevelopmentHoldTimingProbe();
            bool resumed = false;
            float resumeUntil = Time.realtimeSinceStartup + 9f;
            // resumed latches true on any frame where Bram is channeling again with progress above
            // the post-cage value; the loop lasts until the revive ends or 9 seconds pass.
            while (Player != null && Player.IsDowned && Time.realtimeSinceStartup < resumeUntil)
            {
                if (bram != null && bram.IsRescuingPlayer && Player.DownedReviveProgress > hazardProgress)
                    resumed = true;
                yield return null;
            }
            while (!performanceComplete) yield return null;
            bool playerRevived = Player != null && !Player.IsDowned && Player.Health >= Player.MaxHealth * 0.54f
                && !IsRunOver;
            float playerHealthBeforeWipe = Player?.Health ?? 0f;
            float bramHealthBeforeWipe = bram?.Health ?? 0f;
            // Counts must be exactly 1/1/1, so resuming after the cage must not count as a second
            // rescue start.
            bool rescueLifecycle = bram != null && bram.PlayerRescuesStarted == 1
                && bram.PlayerRescueInterruptions == 1 && bram.PlayerRescuesCompleted == 1
                && nox != null && nox.PlayerRescuesStarted == 0;
            yield return new WaitForSeconds(0.75f);
            // Both companions go through RestoreCheckpoint(0f, true) before the hit, and one frame
            // later the run must already have ended as a party defeat, not a bleedout.
            bram?.RestoreCheckpoint(0f, true);
            nox?.RestoreCheckpoint(0f, true);
            Player?.TakeDamage(999f, boss != null ? boss.transform.position : Vector3.forward);
            yield return null;
            bool wiped = IsRunOver && RunEndReason == "IXDETRA PARTY DEFEATED";
            bool visualEvidence = !graphicsAvailable || File.Exists(visualPath);
            var performance = performanceReport;
            bool passed = boss != null && bram != null && nox != null
                && playerDowned && channeling && hazardPaused && hazardLabelVisible && cageEvaded && resumed
                && playerRevived && rescueLifecycle && wiped
                && visualEvidence && performance.Passed;
            // IsSpawnProtected is logged for diagnosis but does not count toward passed.
            Debug.Log("[PlayerCompanionReviveCapture] spawnProtected=" + IsSpawnProtected
                + " downed=" + playerDowned
                + " channel=" + channeling + " progress=" + beforeProgress.ToString("F2")
                + "/" + hazardProgress.ToString("F2") + " interrupted=" + hazardPaused
                + " label=" + hazardLabelVisible + " cageEvaded=" + cageEvaded
                + " bramHealth=" + bramHealthBeforeCage.ToString("F1") + "/" + bramHealthBeforeWipe.ToString("F1")
                + " resumed=" + resumed + " revived=" + playerRevived
                + " playerHealth=" + playerHealthBeforeWipe.ToString("F1") + "/"
                + (Player?.MaxHealth ?? 0f).ToString("F1")
                + " lifecycle=" + (bram?.PlayerRescuesStarted ?? 0) + "/"
                + (bram?.PlayerRescueInterruptions ?? 0) + "/" + (bram?.PlayerRescuesCompleted ?? 0)
                + " coverStarts=" + (nox?.PlayerRescuesStarted ?? 0) + " wipe=" + wiped
                + " cageResolved=" + (boss?.DevelopmentPrismCageWallsResolved ?? 0)
                + " resolution=" + Screen.width + "x" + Screen.height + " path=" + visualPath
                + " avg=" + performance.AverageMs.ToString("F2") + "ms p95=" + performance.P95Ms.ToString("F2") + "ms"
                + " vfxPeak=" + performance.VfxPeak + "/" + CombatVfxQuality.Active.MaxActiveEffects
                + " criticalRejected=" + performance.CriticalVfxRejected + " passed=" + passed);
            yield return null;
            // Failure here exits with 38, apart from the first sequence's 39.
            Application.Quit(passed ? 0 : 38);
        }
    }
}
