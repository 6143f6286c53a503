using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public partial class AscentGame : MonoBehaviour
    {
#if ASCENT_DEV_TOOLS
        IEnumerator BossRunePartyReactionVisualCaptureRoutine()
        {
            int captureWidth = DevelopmentCaptureDimension("-ascentCaptureWidth=", Screen.width);
            int captureHeight = DevelopmentCaptureDimension("-ascentCaptureHeight=", Screen.height);
            Screen.SetResolution(captureWidth, captureHeight, FullScreenMode.Windowed);
            yield return new WaitForSecondsRealtime(3.70f);
            EnemyAgent targetedTydra = null;
            foreach (var enemy in Enemies)
            {
                if (enemy == null)
                    continue;
                enemy.DevelopmentSetInvulnerable();
                enemy.enabled = false;
                if (enemy.IsBoss)
                    targetedTydra = enemy;
                else
                    enemy.gameObject.SetActive(false);
            }

            if (targetedTydra != null)
            {
                targetedTydra.transform.position = new Vector3(0f, 0f, 3.50f);
                targetedTydra.transform.forward = Vector3.back;
            }

            if (Player != null)
            {
                if (Player.Role == null || Player.Role.Id != HeroRoleId.Lumi)
                    Player.Configure(HeroRoleCatalog.Get(HeroRoleId.Lumi));
                Player.transform.position = new Vector3(-2.35f, 0f, -3.50f);
                Player.transform.forward = Vector3.forward;
            }

            CoopCompanion bram = null;
            CoopCompanion nox = null;
            foreach (var companion in Companions)
            {
                if (companion == null || companion.Role == null)
                    continue;
                companion.enabled = false;
                if (companion.Role.Id == HeroRoleId.Bram)
                    bram = companion;
                else if (companion.Role.Id == HeroRoleId.Nox)
                    nox = companion;
            }

            if (bram != null)
            {
                bram.transform.position = new Vector3(0f, 0f, -3.15f);
                bram.transform.forward = Vector3.forward;
            }
            if (nox != null)
            {
                nox.transform.position = new Vector3(2.35f, 0f, -3.50f);
                nox.transform.forward = Vector3.forward;
            }

            FindFirstObjectByType<EncounterObjectiveController>()?.DevelopmentHidePresentation();
            FindFirstObjectByType<AscentWorldUi>()?.DevelopmentHideTransientCombatChrome();
            foreach (var vanishing in FindObjectsByType<DamageNumber>(FindObjectsSortMode.None))
            {
                if (vanishing != null) vanishing.gameObject.SetActive(false);
            }
            yield return new WaitForSecondsRealtime(0.45f);
            CharacterVisual lumi = null;
            CharacterVisual bramVisual = null;
            CharacterVisual noxVisual = null;
            float productionDeadline = Time.realtimeSinceStartup + 2.0f;
            while (Time.realtimeSinceStartup < productionDeadline)
            {
                lumi = null;
                bramVisual = null;
                noxVisual = null;
                foreach (var visual in CharacterVisual.ActiveVisuals)
                {
                    if (visual == null || Player == null ||
                        Vector3.Distance(visual.transform.position, Player.transform.position) > 10.0f)
                        continue;
                    if (visual.RoleId == HeroRoleId.Lumi) lumi = visual;
                    else if (visual.RoleId == HeroRoleId.Bram) bramVisual = visual;
                    else if (visual.RoleId == HeroRoleId.Nox) noxVisual = visual;
                }
                if (lumi?.ProductionModelContractReady == true &&
                    bramVisual?.ProductionModelContractReady == true &&
                    noxVisual?.ProductionModelContractReady == true)
                    break;
                yield return null;
            }
            int visibleProduction = 0;
            foreach (var expected in new[] { lumi, bramVisual, noxVisual })
            {
                if (expected?.ProductionModelContractReady == true)
                    visibleProduction++;
            }

            var captureCamera = Camera.main != null ? Camera.main : FindFirstObjectByType<Camera>();
            var reactionRunes = new List<UnityEngine.TextMesh>();
            if (captureCamera != null)
            {
                var roleVisuals = new[] { lumi, bramVisual, noxVisual };
                string[] reactionLabels = { "LUMI // IMPACT", "BRAM // INTERCEPT", "NOX // EVADE" };
                for (int i = 0; i < roleVisuals.Length; i++)
                {
                    var visual = roleVisuals[i];
                    if (visual == null)
                        continue;
                    var labelRoot = new GameObject($"Boss Rune Result Label {visual.RoleId}");
                    labelRoot.transform.position = visual.CenterVfxPosition + Vector3.up * 0.92f;
                    labelRoot.transform.rotation = captureCamera.transform.rotation;
                    var label = labelRoot.AddComponent<UnityEngine.TextMesh>();
                    label.text = reactionLabels[i];
                    label.anchor = TextAnchor.MiddleCenter;
                    label.alignment = TextAlignment.Center;
                    label.fontSize = 56;
                    label.characterSize = 0.040f;
                    label.fontStyle = FontStyle.Bold;
                    label.color = Color.Lerp(HeroRoleCatalog.Get(visual.RoleId).AccentColor, Color.white, 0.18f);
                    reactionRunes.Add(label);
                }
            }

            int beforeLumiSocket = lumi?.BossRuneContactSocketPresentations ?? 0;
            int beforeBramSocket = bramVisual?.BossRuneContactSocketPresentations ?? 0;
            int beforeNoxSocket = noxVisual?.BossRuneContactSocketPresentations ?? 0;
            int beforeNoxAfterimage = noxVisual?.BossRuneDodgeAfterimagePresentations ?? 0;
            int beforeBramGuard = bramVisual?.BramGuardImpactPresentations ?? 0;
            int beforeLumiHold = lumi?.BossRuneImpactHolds ?? 0;
            int beforeBramHold = bramVisual?.BossRuneImpactHolds ?? 0;
            int beforeNoxHold = noxVisual?.BossRuneImpactHolds ?? 0;
            int beforeContactAudioRequests = CombatFeedback.BossRuneContactAudioRequests;
            int beforeContactAudioPlayed = CombatFeedback.BossRuneContactAudioSignalsPlayed;
            int beforeContactAudioLateSkipped = CombatFeedback.BossRuneContactAudioLateSignalsSkipped;
            int beforeContactAudioDuplicates = CombatFeedback.BossRuneContactAudioDuplicateSignalsSuppressed;
            int beforeConvergencePresentations = EnemyProjectile.BossRuneSocketConvergencePresentations;
            int beforeConvergenceLateSkips = EnemyProjectile.BossRuneSocketConvergenceLateSkips;
            int beforeConvergenceSegments = EnemyProjectile.BossRuneSocketConvergenceSegments;
            Vector3 contactOrigin = targetedTydra != null
                ? targetedTydra.transform.position + Vector3.up
                : Vector3.forward * 4f;
            bool lumiReacted = lumi != null &&
                lumi.PlayBossRuneHitStagger(contactOrigin, 0f);
            bool bramReacted = bramVisual != null &&
                bramVisual.PlayBossRuneInterceptGuard(contactOrigin, 0f);
            Vector3 noxHazardDirection = noxVisual != null
                ? noxVisual.transform.position - contactOrigin
                : Vector3.forward;
            noxHazardDirection.y = 0f;
            bool noxReacted = noxVisual != null &&
                noxVisual.PlayBossRuneDodgeRecovery(noxHazardDirection.normalized, 0f);
            bool lumiSocket = lumi != null &&
                EnemyProjectile.PresentBossRuneSocketConvergence(contactOrigin,
                    lumi.LastBossRuneContactPosition,
                    lumi.LastBossRuneContactPosition - contactOrigin,
                    HeroRoleId.Lumi, BossRuneCharacterReaction.HitStagger, 0f);
            bool bramSocket = bramVisual != null &&
                EnemyProjectile.PresentBossRuneSocketConvergence(contactOrigin,
                    bramVisual.LastBossRuneContactPosition,
                    bramVisual.LastBossRuneContactPosition - contactOrigin,
                    HeroRoleId.Bram, BossRuneCharacterReaction.InterceptGuard, 0f);
            bool noxSocket = noxVisual != null &&
                EnemyProjectile.PresentBossRuneSocketConvergence(contactOrigin,
                    noxVisual.LastBossRuneContactPosition,
                    noxVisual.LastBossRuneContactPosition - contactOrigin,
                    HeroRoleId.Nox, BossRuneCharacterReaction.DodgeRecovery, 0f);
            bool lumiContactAudio = lumi != null && CombatFeedback.PlayBossRuneContact(
                BossRuneCharacterReaction.HitStagger, HeroRoleId.Lumi,
                lumi.LastBossRuneContactPosition, 0f);
            bool bramContactAudio = bramVisual != null && CombatFeedback.PlayBossRuneContact(
                BossRuneCharacterReaction.InterceptGuard, HeroRoleId.Bram,
                bramVisual.LastBossRuneContactPosition, 0f);
            bool noxContactAudio = noxVisual != null && CombatFeedback.PlayBossRuneContact(
                BossRuneCharacterReaction.DodgeRecovery, HeroRoleId.Nox,
                noxVisual.LastBossRuneContactPosition, 0f);
            yield return null;
            yield return new WaitForEndOfFrame();
            int roleViewportMask = 0;
            int inFramePrimaryRunes = 0;
            int readableRuneTexts = 0;
            float minimumRoleViewportSpacing = 1f;
            var roleViewportPositions = new List<Vector2>();
            foreach (var visual in new[] { lumi, bramVisual, noxVisual })
            {
                if (visual == null)
                    continue;
                roleViewportMask |= 1 << (int)visual.RoleId;
                if (captureCamera == null)
                    continue;
                var viewport = captureCamera.WorldToViewportPoint(visual.CenterVfxPosition);
                roleViewportPositions.Add(new Vector2(viewport.x, viewport.y));
                if (IsDevelopmentViewportInside(viewport))
                    inFramePrimaryRunes++;
            }
            for (int i = 0; i < roleViewportPositions.Count; i++)
            {
                for (int j = i + 1; j < roleViewportPositions.Count; j++)
                    minimumRoleViewportSpacing = Mathf.Min(minimumRoleViewportSpacing,
                        Vector2.Distance(roleViewportPositions[i], roleViewportPositions[j]));
            }
            foreach (var rune in reactionRunes)
            {
                if (rune == null || captureCamera == null)
                    continue;
                var renderer = rune.GetComponent<Renderer>();
                if (renderer == null)
                    continue;
                var center = captureCamera.WorldToViewportPoint(renderer.bounds.center);
                if (center.z > 0f && center.x >= 0.06f && center.x <= 0.94f &&
                    center.y >= 0.08f && center.y <= 0.92f)
                    readableRuneTexts++;
            }
            int observedContactSocketMask =
                (lumi?.BossRuneContactSocketMask ?? 0) |
                (bramVisual?.BossRuneContactSocketMask ?? 0) |
                (noxVisual?.BossRuneContactSocketMask ?? 0);
            bool requestedSocketContacts = lumi != null && bramVisual != null && noxVisual != null &&
                lumi.BossRuneContactSocketPresentations == beforeLumiSocket + 1 &&
                bramVisual.BossRuneContactSocketPresentations == beforeBramSocket + 1 &&
                noxVisual.BossRuneContactSocketPresentations == beforeNoxSocket + 1;
            bool distinctBattleClips = lumiReacted && bramReacted && noxReacted &&
                lumi.ActiveBossRuneReaction == BossRuneCharacterReaction.HitStagger &&
                bramVisual.ActiveBossRuneReaction == BossRuneCharacterReaction.InterceptGuard &&
                noxVisual.ActiveBossRuneReaction == BossRuneCharacterReaction.DodgeRecovery;
            bool distinctCombatPresentation =
                bramVisual != null && noxVisual != null &&
                bramVisual.BramGuardImpactPresentations == beforeBramGuard + 1 &&
                noxVisual.BossRuneDodgeAfterimagePresentations == beforeNoxAfterimage + 1;
            bool visibleImpactHolds = lumi != null && bramVisual != null && noxVisual != null &&
                lumi.BossRuneImpactHolds == beforeLumiHold + 1 &&
                bramVisual.BossRuneImpactHolds == beforeBramHold + 1 &&
                noxVisual.BossRuneImpactHolds == beforeNoxHold + 1 &&
                Mathf.Abs(lumi.LastBossRuneImpactHoldDuration - 0.052f) <= 0.001f &&
                Mathf.Abs(bramVisual.LastBossRuneImpactHoldDuration - 0.042f) <= 0.001f &&
                Mathf.Abs(noxVisual.LastBossRuneImpactHoldDuration - 0.018f) <= 0.001f;
            bool distinctBattleAudio = lumiContactAudio && bramContactAudio && noxContactAudio &&
                CombatFeedback.BossRuneContactAudioRequests == beforeContactAudioRequests + 3 &&
                CombatFeedback.BossRuneContactAudioSignalsPlayed == beforeContactAudioPlayed + 3 &&
                CombatFeedback.BossRuneContactAudioLateSignalsSkipped == beforeContactAudioLateSkipped &&
                CombatFeedback.BossRuneContactAudioDuplicateSignalsSuppressed == beforeContactAudioDuplicates &&
                (CombatFeedback.BossRuneContactAudioRoleMask & 0b111) == 0b111 &&
                CombatFeedback.LastBossRuneContactAudioSpatialBlend >= 0.919f &&
                CombatFeedback.MaximumBossRuneContactAudioSeekError <= 0.02f &&
                noxVisual != null &&
                Vector3.Distance(CombatFeedback.LastBossRuneContactAudioPosition,
                    noxVisual.LastBossRuneContactPosition) <= 0.01f;
            bool productionSocketConvergence = lumiSocket && bramSocket && noxSocket &&
                EnemyProjectile.BossRuneSocketConvergencePresentations == beforeConvergencePresentations + 3 &&
                EnemyProjectile.BossRuneSocketConvergenceLateSkips == beforeConvergenceLateSkips &&
                EnemyProjectile.BossRuneSocketConvergenceSegments == beforeConvergenceSegments + 6 &&
                (EnemyProjectile.BossRuneSocketConvergenceRoleMask & 0b111) == 0b111 &&
                EnemyProjectile.MinimumBossRuneSocketConvergenceLength >= 0.319f &&
                EnemyProjectile.MinimumNoxBossRuneSocketConvergenceMidpointClearance >= 0.28f &&
                noxVisual != null &&
                Vector3.Distance(EnemyProjectile.LastBossRuneSocketConvergenceEndpoint,
                    noxVisual.LastBossRuneContactPosition) <= 0.01f;
            bool roleReadable = captureCamera != null &&
                inFramePrimaryRunes == 3 && readableRuneTexts == 3 &&
                minimumRoleViewportSpacing >= 0.05f;

            bool graphicsDeviceNull = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;
            string runePartyReactionDirectory = Path.Combine(Application.persistentDataPath,
                "CombatCaptures", "BossRunePartyReactions");
            string runePartyReactionPath = graphicsDeviceNull
                ? "not-captured-null-graphics"
                : Path.Combine(runePartyReactionDirectory, "BossRunePartyReactions.png");
            float runePartyContrast = graphicsDeviceNull ? 1f : 0f;
            yield return new WaitForEndOfFrame();
            if (!graphicsDeviceNull)
            {
                Directory.CreateDirectory(runePartyReactionDirectory);
                FramePerformanceSampler.ExcludeNextCaptureFrames(4);
                var runePartyReactionCapture = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
                runePartyReactionCapture.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0, false);
                runePartyReactionCapture.Apply(false, false);
                var runePartyReactionPixels = runePartyReactionCapture.GetPixels32();
                byte runePartyReactionMinLuma = 255;
                byte runePartyReactionMaxLuma = 0;
                int runePartyReactionSampleStep = Mathf.Max(1, runePartyReactionPixels.Length / 4096);
                for (int pixel = 0; pixel < runePartyReactionPixels.Length; pixel += runePartyReactionSampleStep)
                {
                    var runePartyReactionColor = runePartyReactionPixels[pixel];
                    byte runePartyReactionLuma = (byte)((runePartyReactionColor.r * 54 +
                        runePartyReactionColor.g * 183 + runePartyReactionColor.b * 19) >> 8);
                    runePartyReactionMinLuma = Math.Min(runePartyReactionMinLuma, runePartyReactionLuma);
                    runePartyReactionMaxLuma = Math.Max(runePartyReactionMaxLuma, runePartyReactionLuma);
                }
                runePartyContrast = (runePartyReactionMaxLuma - runePartyReactionMinLuma) / 255f;
                File.WriteAllBytes(runePartyReactionPath, runePartyReactionCapture.EncodeToPNG());
                Destroy(runePartyReactionCapture);
            }
            bool screenshotWritten = graphicsDeviceNull ||
                (File.Exists(runePartyReactionPath) && runePartyContrast >= 0.18f);
            FramePerformanceSampler.Report runePartyReactionPerformance = default;
            bool runePartyReactionPerformanceComplete = false;
            yield return FramePerformanceSampler.Measure("boss-rune-party-reactions", 3.20f,
                report => { runePartyReactionPerformance = report; runePartyReactionPerformanceComplete = true; });
            while (!runePartyReactionPerformanceComplete) yield return null;
            bool passed = targetedTydra != null && roleViewportMask == 0b111 && visibleProduction == 3 &&
                distinctBattleClips && requestedSocketContacts && observedContactSocketMask == 0b1110 &&
                distinctCombatPresentation && visibleImpactHolds && distinctBattleAudio && productionSocketConvergence &&
                roleReadable && screenshotWritten && runePartyReactionPerformance.Passed;
            Debug.Log(
                $"[BossRunePartyReactionVisualCapture] roles=0x{roleViewportMask:X} production={visibleProduction}/3 " +
                $"modelL=[{lumi?.ProductionModelDiagnostic}] modelB=[{bramVisual?.ProductionModelDiagnostic}] " +
                $"modelN=[{noxVisual?.ProductionModelDiagnostic}] reactions={lumi?.ActiveBossRuneReaction}/" +
                $"{bramVisual?.ActiveBossRuneReaction}/{noxVisual?.ActiveBossRuneReaction} " +
                $"presented={lumiReacted}/{bramReacted}/{noxReacted} " +
                $"contacts={lumi?.BossRuneContactSocketPresentations - beforeLumiSocket}/" +
                $"{bramVisual?.BossRuneContactSocketPresentations - beforeBramSocket}/" +
                $"{noxVisual?.BossRuneContactSocketPresentations - beforeNoxSocket} sockets=0x{observedContactSocketMask:X} " +
                $"guardVfx={bramVisual?.BramGuardImpactPresentations - beforeBramGuard} " +
                $"afterimages={noxVisual?.BossRuneDodgeAfterimagePresentations - beforeNoxAfterimage} " +
                $"impactHolds={lumi?.BossRuneImpactHolds - beforeLumiHold}@{lumi?.LastBossRuneImpactHoldDuration:0.000}/" +
                $"{bramVisual?.BossRuneImpactHolds - beforeBramHold}@{bramVisual?.LastBossRuneImpactHoldDuration:0.000}/" +
                $"{noxVisual?.BossRuneImpactHolds - beforeNoxHold}@{noxVisual?.LastBossRuneImpactHoldDuration:0.000} " +
                $"contactAudio={CombatFeedback.BossRuneContactAudioSignalsPlayed - beforeContactAudioPlayed}/" +
                $"{CombatFeedback.BossRuneContactAudioLateSignalsSkipped - beforeContactAudioLateSkipped}/" +
                $"{CombatFeedback.BossRuneContactAudioDuplicateSignalsSuppressed - beforeContactAudioDuplicates}:roles:0x{CombatFeedback.BossRuneContactAudioRoleMask:X}/" +
                $"spatial:{CombatFeedback.LastBossRuneContactAudioSpatialBlend:0.00}/" +
                $"seek:{CombatFeedback.MaximumBossRuneContactAudioSeekError:0.000} " +
                $"convergence={EnemyProjectile.BossRuneSocketConvergencePresentations - beforeConvergencePresentations}/" +
                $"{EnemyProjectile.BossRuneSocketConvergenceLateSkips - beforeConvergenceLateSkips}:" +
                $"segments:{EnemyProjectile.BossRuneSocketConvergenceSegments - beforeConvergenceSegments}/" +
                $"roles:0x{EnemyProjectile.BossRuneSocketConvergenceRoleMask:X}/" +
                $"min:{EnemyProjectile.MinimumBossRuneSocketConvergenceLength:0.000}m/" +
                $"noxClear:{EnemyProjectile.MinimumNoxBossRuneSocketConvergenceMidpointClearance:0.000}m " +
                $"framed={inFramePrimaryRunes}/3 labels={readableRuneTexts}/3 spacing={minimumRoleViewportSpacing:0.000} " +
                $"contrast={runePartyContrast:0.000} resolution={Screen.width}x{Screen.height} path={runePartyReactionPath} " +
                $"averageFrame={runePartyReactionPerformance.AverageMs:0.00}ms p95={runePartyReactionPerformance.P95Ms:0.00}ms " +
                $"vfxPeak={runePartyReactionPerformance.VfxPeak}/{CombatVfxQuality.Active.MaxActiveEffects} " +
                $"criticalRejected={runePartyReactionPerformance.CriticalVfxRejected} passed={passed}");
            yield return null;
            Application.Quit(passed ? 0 : 71);
        }
#endif
    }
}
