using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
#if ENABLE_INPUT_SYSTEM
using UnityEngine.InputSystem;
#endif
#if UNITY_NETCODE
using Unity.Netcode;
#endif

namespace Bririno.Ascent
{
    public partial class AscentGame : MonoBehaviour
    {
        private IEnumerator PlayerRescueHandoffRuntimeCapture()
        {
            FramePerformanceSampler.Report performanceReport = default(FramePerformanceSampler.Report);
            bool performanceComplete = false;
            yield return new WaitForSecondsRealtime(4.7f);
            EnemyAgent boss = null; CoopCompanion bram = null, nox = null;
            foreach (EnemyAgent enemy in Enemies) { if (enemy == null) continue; enemy.DevelopmentSetInvulnerable(); if (enemy.IsBoss) boss = enemy; }
            foreach (CoopCompanion companion in Companions) { if (companion?.Role?.Id == HeroRoleId.Bram) bram = companion; else if (companion?.Role?.Id == HeroRoleId.Nox) nox = companion; }
            if (boss != null) { boss.transform.position = new Vector3(0f, 0f, 1.5f); boss.transform.forward = Vector3.back; boss.DevelopmentSetBossPhase(3); boss.DevelopmentHoldTimingProbe(); }
            if (Player != null) Player.transform.position = new Vector3(-3.25f, 0f, -1.1f);
            if (bram != null) bram.transform.position = new Vector3(-3.25f, 0f, -3f);
            if (nox != null) nox.transform.position = new Vector3(1.1f, 0f, -3.4f);
            DifficultyId = ExpeditionDifficultyId.Standard; DevelopmentEndSpawnProtection(); Player?.TakeDamage(999f, boss != null ? boss.transform.position : Vector3.forward);
            yield return null; yield return new WaitForSeconds(0.22f);
            bool initial = Player != null && Player.IsDowned && PlayerRescueAssignee == bram && !IsRunOver; float rescueDeadline = Time.realtimeSinceStartup + 6f;
            while (Player != null && Player.IsDowned && Player.DownedReviveProgress < 0.35f && Time.realtimeSinceStartup < rescueDeadline) yield return null;
            float firstProgress = Player?.DownedReviveProgress ?? 0f; bool firstChannel = bram != null && bram.IsRescuingPlayer && bram.PlayerRescuesStarted == 1 && firstProgress >= 0.35f;
            performanceComplete = false; performanceReport = default(FramePerformanceSampler.Report);
            StartCoroutine(FramePerformanceSampler.Measure("player-rescue-handoff", 4f, report => { performanceReport = report; performanceComplete = true; }));
            bram?.TakeDamage(999f, boss != null ? boss.transform.position : Vector3.forward); yield return null; yield return new WaitForSeconds(0.22f);
            float heldProgress = Player?.DownedReviveProgress ?? 0f; bool handoffComplete = bram != null && bram.IsDowned && bram.PlayerRescueInterruptions == 1 && PlayerRescueAssignee == nox && PlayerRescueHandoffs == 1 && PlayerRescueHandoffLabel == "BRAM → NOX" && heldProgress <= firstProgress - 0.1f && !IsRunOver;
            float takeoverDeadline = Time.realtimeSinceStartup + 6f;
            while (Player != null && Player.IsDowned && (nox == null || !nox.IsRescuingPlayer || Player.DownedReviveProgress <= heldProgress + 0.08f) && Time.realtimeSinceStartup < takeoverDeadline) yield return null;
            yield return new WaitForEndOfFrame(); AscentWorldUi worldUi = FindFirstObjectByType<AscentWorldUi>();
            bool takeover = Player != null && Player.IsDowned && Player.DownedTimeRemaining > 0f && nox != null && nox.IsRescuingPlayer && nox.PlayerRescuesStarted == 1 && Player.DownedReviveProgress > heldProgress + 0.08f && worldUi != null && worldUi.PlayerDownedLabelVisible;
            bool endedOnNullGraphics = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null; string handoffPath = "not-captured-null-graphics";
            if (!endedOnNullGraphics) { string directory = System.IO.Path.Combine(UnityEngine.Application.persistentDataPath, "CombatCaptures"); System.IO.Directory.CreateDirectory(directory); handoffPath = System.IO.Path.Combine(directory, "PlayerRescueHandoff.png"); Texture2D texture = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false); texture.ReadPixels(new Rect(0f, 0f, Screen.width, Screen.height), 0, 0, false); texture.Apply(false, false); System.IO.File.WriteAllBytes(handoffPath, texture.EncodeToPNG()); Destroy(texture); }
            float recoveryDeadline = Time.realtimeSinceStartup + 8f; while (Player != null && Player.IsDowned && Time.realtimeSinceStartup < recoveryDeadline) yield return null;
            while (!performanceComplete) yield return null;
            bool recovered = Player != null && !Player.IsDowned && Player.Health >= Player.MaxHealth * 0.54f && !IsRunOver && nox != null && nox.PlayerRescuesCompleted == 1 && PlayerRescueHandoffs == 1; bool passed = (boss != null && bram != null && nox != null) && initial && firstChannel && handoffComplete && takeover && recovered && (endedOnNullGraphics || System.IO.File.Exists(handoffPath)) && performanceReport.Passed;
            Debug.Log($"[PlayerRescueHandoffCapture] initial={initial} firstChannel={firstChannel} progress={firstProgress:F2}/{heldProgress:F2} handoff={handoffComplete} label={PlayerRescueHandoffLabel} takeover={takeover} revived={recovered} playerHealth={Player?.Health ?? 0f:F1}/{Player?.MaxHealth ?? 0f:F1} bram={bram?.PlayerRescuesStarted ?? 0}/{bram?.PlayerRescueInterruptions ?? 0}/{bram?.PlayerRescuesCompleted ?? 0} nox={nox?.PlayerRescuesStarted ?? 0}/{nox?.PlayerRescueInterruptions ?? 0}/{nox?.PlayerRescuesCompleted ?? 0} resolution={Screen.width}x{Screen.height} path={handoffPath} avg={performanceReport.AverageMs:F2}ms p95={performanceReport.P95Ms:F2}ms vfxPeak={performanceReport.VfxPeak}/{CombatVfxQuality.Active.MaxActiveEffects} criticalRejected={performanceReport.CriticalVfxRejected} passed={passed}");
            yield return null; Application.Quit(passed ? 0 : 40);
        }
    }
}
