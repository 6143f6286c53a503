/*
 * Runs the encounter HUD pieces of the world UI each frame: the audio warning subtitle, the boss
 * health bar and phase banner, the objective panel and the target caption, plus two checks on the
 * downed-player rescue label. Enemy warning audio events write shared subtitle fields (action,
 * source, revision, direction, label). UpdateAudioSubtitle and UpdateAudioSubtitleInstruction then
 * redraw the subtitle only when the composed text changes, and fade it on unscaled time.
 * UpdateBossHud follows the first boss in the enemy list, keeps a lagging chip bar behind the real
 * health fill and raises the phase banner when the phase goes up. The target caption is hidden at
 * the start of every update and is shown again only if projection and obstacle-avoiding placement
 * succeed.
 */
namespace Bririno.Ascent
{
    public sealed partial class AscentWorldUi : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Checks that the rescue label shows the expected copy. It runs only in manual play
        /// review, and only on the frame stored in developmentRescueActorsFrame; on any other frame
        /// it returns false. While the player is not downed it passes only when there is no label
        /// and no downed label is visible. Otherwise it rebuilds the expected text from the role
        /// names, the percent helper and the timer. The timer uses one decimal, so 4.56 s becomes
        /// "4.6". It is joined by a newline while the player is being revived and by " · "
        /// otherwise. It then logs every input on a single line, with '|' in place of newlines.
        /// </summary>
        public bool DevelopmentPlayerAiRescueCopyReady() { PlayerHero player = game?.Player; LocalizedUiText label = developmentPlayerRescueLabel; if (!(DevelopmentStorageScope.ManualPlayReview && player != null && developmentRescueActorsFrame == UnityEngine.Time.frameCount)) return false; if (!player.IsDowned) return label == null && !PlayerDownedLabelVisible; CoopCompanion rescuer = game.PlayerRescueAssignee; string rescuerName = rescuer?.Role != null ? CombatHudText.RoleName(rescuer.Role.Id) : "동료"; string timer = player.HasDownedTimer ? (player.IsBeingRevived ? "\n" : " · ") + string.Format("남은 시간 {0:0.0}초", player.DownedTimeRemaining) : string.Empty; string text = player.IsBeingRevived ? "소생 중 · " + CombatHudText.RoleName(player.Role.Id) + "\n" + rescuerName + " 구조 중 · " + RescueHudText.ProgressPercent(player.DownedReviveProgress) + "%" + timer : "쓰러짐 · " + CombatHudText.RoleName(player.Role.Id) + "\n" + rescuerName + " 소생 대기" + timer; string rendered = label?.RenderedText ?? string.Empty; UnityEngine.Mesh rescueMesh = ((UnityEngine.UI.Graphic)label)?.canvasRenderer.GetMesh(); bool rescueInside = rescueMesh != null && rescueMesh.vertexCount > 0; if (rescueMesh != null) foreach (var rescueVertex in rescueMesh.vertices) { rescueInside &= rescueVertex.x >= label.rectTransform.rect.xMin - .5f && rescueVertex.x <= label.rectTransform.rect.xMax + .5f && rescueVertex.y >= label.rectTransform.rect.yMin - .5f && rescueVertex.y <= label.rectTransform.rect.yMax + .5f; } bool rescuePercentSafe = player.DownedReviveProgress >= 1f || (!text.Contains("100%") && !rendered.Contains("100%") && !(label?.DevelopmentMeshRendered ?? string.Empty).Contains("100%")); bool rescuePassed = label != null && label.gameObject.activeInHierarchy && label.text == text && label.DevelopmentMeshCanonical == text && label.DevelopmentMeshRendered == rendered && label.cachedTextGenerator.characterCountVisible == rendered.Length && rescueInside && rescuePercentSafe; UnityEngine.Debug.Log($"[PlayerAiRescueCopy] frame={UnityEngine.Time.frameCount} actor={player.GetInstanceID()} slot={label?.GetInstanceID()} " + $"rescuer={rescuer?.GetInstanceID()} role={rescuer?.Role?.Id} channel={rescuer?.IsRescuingPlayer} " + $"beingRevived={player.IsBeingRevived} progress={player.DownedReviveProgress:R} remaining={player.DownedTimeRemaining:R} " + $"language={GameLocalization.Code(GameLocalization.Current)} display={UnityEngine.Screen.width}x{UnityEngine.Screen.height} " + $"canonical={label?.text.Replace('\n', '|')} rendered={rendered.Replace('\n', '|')} meshFits={rescueInside} " + $"percentSafe={rescuePercentSafe} passed={rescuePassed} readOnly=True liveClock=True stagedDamage=True"); return rescuePassed; }

        /// <summary>
        /// A narrower check for the 99% frame. It needs revive progress in [0.99, 1), and both the
        /// label text and the rendered text must contain "99%" and not "100%". It uses the same
        /// frame gate, mesh-fit test and visible character count as the copy check above, but it
        /// does not rebuild the full expected string.
        /// </summary>
        public bool DevelopmentPlayerRescuePercentReady() { PlayerHero player = game?.Player; LocalizedUiText label = developmentPlayerRescueLabel; string rendered = label?.RenderedText ?? string.Empty; UnityEngine.Mesh rescueMesh = ((UnityEngine.UI.Graphic)label)?.canvasRenderer.GetMesh(); bool rescueInside = rescueMesh != null && rescueMesh.vertexCount > 0; if (rescueMesh != null) foreach (var rescueVertex in rescueMesh.vertices) { rescueInside &= rescueVertex.x >= label.rectTransform.rect.xMin - .5f && rescueVertex.x <= label.rectTransform.rect.xMax + .5f && rescueVertex.y >= label.rectTransform.rect.yMin - .5f && rescueVertex.y <= label.rectTransform.rect.yMax + .5f; } bool rescuePassed = DevelopmentStorageScope.ManualPlayReview && developmentRescueActorsFrame == UnityEngine.Time.frameCount && player != null && player.IsDowned && player.IsBeingRevived && player.DownedReviveProgress >= .99f && player.DownedReviveProgress < 1f && label != null && label.gameObject.activeInHierarchy && label.text.Contains("99%") && !label.text.Contains("100%") && rendered.Contains("99%") && !rendered.Contains("100%") && label.DevelopmentMeshCanonical == label.text && label.DevelopmentMeshRendered == rendered && label.cachedTextGenerator.characterCountVisible == rendered.Length && rescueInside; UnityEngine.Debug.Log($"[PlayerRescuePercentFrame] frame={UnityEngine.Time.frameCount} actor={player?.GetInstanceID()} slot={label?.GetInstanceID()} " + $"progress={player?.DownedReviveProgress:R} canonical={label?.text.Replace('\n', '|')} rendered={rendered.Replace('\n', '|')} " + $"meshFits={rescueInside} passed={rescuePassed} readOnly=True syntheticDowned=True liveClock=False"); return rescuePassed; }

        /// <summary>
        /// Sets developmentCleanCapture and hides the objective panel, the kill confirmation and
        /// the announcement. Each is null-checked, and nothing here turns them back on.
        /// </summary>
        public void DevelopmentHideTransientCombatChrome() {
            developmentCleanCapture = true;
            if (objectivePanel != null) objectivePanel.gameObject.SetActive(false);
            if (killConfirmation != null) killConfirmation.gameObject.SetActive(false);
            if (announcement != null) announcement.gameObject.SetActive(false);
        }

        /// <summary>
        /// Ignored when there is no game or player, or when the overlay is inactive. A new warning
        /// replaces the current subtitle once the current one has expired, or when its priority is
        /// equal or higher. Equal priority replaces, so a fresh event of the same weight restarts
        /// the timer.
        /// </summary>
        private void OnEnemyWarningAudio(EnemyWarningAudioEvent warning)
        {
            if (game == null || game.Player == null || overlayRoot == null || !overlayRoot.gameObject.activeInHierarchy) return;
            if (UnityEngine.Time.unscaledTime < audioSubtitleVisibleUntil && warning.Priority < audioSubtitlePriority)
                return;
            // Falls back to the first camera found when no main camera is tagged.
            UnityEngine.Camera camera = UnityEngine.Camera.main != null ? UnityEngine.Camera.main : UnityEngine.Object.FindFirstObjectByType<UnityEngine.Camera>();
            UnityEngine.Vector3 offset = warning.Position - game.Player.transform.position;
            // Flattening the offset keeps height differences from affecting the direction.
            offset.y = 0f;
            string direction = "중앙";
            // With no camera, or a source within 0.1 units (squared magnitude 0.01), the label
            // stays at the centre wording.
            if (camera != null && offset.sqrMagnitude > .01f)
            {
                offset.Normalize();
                UnityEngine.Vector3 forward = UnityEngine.Vector3.ProjectOnPlane(camera.transform.forward, UnityEngine.Vector3.up).normalized;
                float side = UnityEngine.Vector3.Dot(offset, camera.transform.right);
                float ahead = UnityEngine.Vector3.Dot(offset, forward);
                // Sideways wins when |side| is more than 0.72 × |ahead|. Example: a source 45° to
                // the front-right gives side ≈ 0.707 and ahead ≈ 0.707. Since 0.707 > 0.509, the
                // label is the right-hand one. A source exactly behind gives side 0 and ahead −1,
                // so the label is the behind one.
                direction = UnityEngine.Mathf.Abs(side) > UnityEngine.Mathf.Abs(ahead) * .72f ? (side > 0f ? "오른쪽" : "왼쪽") : ahead >= 0f ? "앞" : "뒤";
            }
            audioSubtitleAction = warning.Action;
            audioSubtitleSource = warning.Source;
            audioSubtitleSourceRevision = warning.SourceActionRevision;
            audioSubtitleDirectionLabel = direction;
            audioSubtitleBaseLabel = warning.Label;
            // The text is composed and laid out before the colour and timer are applied.
            UpdateAudioSubtitleInstruction();
            // Priority 5 and above is pink-red, 3–4 is amber, and anything lower is white.
            audioSubtitle.color = warning.Priority >= 5 ? new UnityEngine.Color(1f, .66f, .72f) : warning.Priority >= 3 ? new UnityEngine.Color(1f, .82f, .42f) : UnityEngine.Color.white;
            audioSubtitlePriority = warning.Priority;
            // Priority 5 and above stays 2.1 s, others 1.55 s. The timer uses unscaled time, so
            // time-scale changes do not stretch it.
            audioSubtitleVisibleUntil = UnityEngine.Time.unscaledTime + (warning.Priority >= 5 ? 2.1f : 1.55f);
            audioSubtitle.gameObject.SetActive(true);
            SyncAudioSubtitleContrast();
        }

        /// <summary>
        /// Runs every frame while the subtitle object is active. It expires the subtitle, refreshes
        /// the instruction text and applies the fade.
        /// </summary>
        private void UpdateAudioSubtitle()
        {
            if (audioSubtitle == null || !audioSubtitle.gameObject.activeSelf)
                return;
            float remaining = audioSubtitleVisibleUntil - UnityEngine.Time.unscaledTime;
            if (remaining <= 0f)
            {
                audioSubtitle.gameObject.SetActive(false);
                // Priority is reset to zero so that any next warning can take the slot.
                audioSubtitlePriority = 0;
                SyncAudioSubtitleContrast();
                return;
            }
            UpdateAudioSubtitleInstruction();
            UnityEngine.Color color = audioSubtitle.color;
            // Alpha only drops in the last 0.3 s. For example, 0.15 s left gives alpha 0.5, and
            // anything above 0.3 s stays fully opaque. The RGB chosen by priority is kept.
            color.a = UnityEngine.Mathf.Clamp01(remaining / .3f);
            audioSubtitle.color = color;
        }
        /// <summary>
        /// Sets the subtitle's resting height. It is 112, or on mobile max(112, 100 ×
        /// TouchControlScale + 16); a touch scale of 1.2 gives 136. On desktop below canvas scale
        /// 0.75, it projects the label's rect to that base spot. If the rect overlaps the party HUD
        /// (both with 8 margins), the label moves to just left of the HUD, with a 16 gap plus half
        /// its width. If that would pass the safe root's left edge plus 16, it is instead centred
        /// 16 above the HUD's top. The position is written only when it changes.
        /// </summary>
        private void SeparateAudioSubtitleFromParty() { UnityEngine.RectTransform label = audioSubtitle.rectTransform; UnityEngine.Vector2 basePosition = new(0f, UnityEngine.Application.isMobilePlatform ? UnityEngine.Mathf.Max(112f, 100f * UiScaleSettings.TouchControlScale + 16f) : 112f), target = basePosition; if (!UnityEngine.Application.isMobilePlatform && EncounterCanvasScale < .75f && TryHudRect(label, out UnityEngine.Rect labelRect, 8f) && TryHudRect(partyHud, out UnityEngine.Rect hudRect, 8f)) { UnityEngine.Vector2 labelOffset = basePosition - label.anchoredPosition, projected = labelRect.position + labelOffset; UnityEngine.Rect projectedRect = new(projected, labelRect.size); if (projectedRect.Overlaps(hudRect)) { float half = label.rect.width * .5f, right = hudRect.xMin - half - 16f, left = safeRoot.rect.xMin + half + 16f; target = right >= left ? new(right, basePosition.y) : new(0f, hudRect.yMax - safeRoot.rect.yMin + 16f); } } if (label.anchoredPosition != target) label.anchoredPosition = target; SyncAudioSubtitleContrast(); ObserveAudioSubtitleContrast(); }
        /// <summary>
        /// False while the sweep marker is inactive. The unbound control flag accepts any source.
        /// Otherwise the subtitle's source must be the marker's source, and its stored revision
        /// must match the source's current warning revision, unless the actor-only control flag
        /// skips that revision test.
        /// </summary>
        private bool AudioSweepMatchesCurrentMarker() { if (bossPrismSweepWorldMarker?.Active != true) return false; if (DevelopmentSweepAudioUnboundControl) return true; if (audioSubtitleSource == null || audioSubtitleSource != bossPrismSweepWorldMarkerSource) return false; return DevelopmentSweepAudioActorOnlyControl || audioSubtitleSourceRevision == audioSubtitleSource.CurrentWarningPresentationRevision; }
        private void UpdateAudioSubtitleInstruction()
        {
            // For a matching prism sweep, the detail is chosen in this order: floor-hazard
            // conflict, then confirmed arrival in the safe zone, then the player standing inside
            // the sweep. If none applies, it falls back to the event's own label.
            string detail = audioSubtitleAction == NetworkEnemyAction.BossPrismSweep && AudioSweepMatchesCurrentMarker() ? bossPrismSweepWorldMarker.FloorConflict ? "바닥 위험 중첩 · 회전 공격도 회피" : bossPrismSweepWorldMarker.ArrivalConfirmed ? "프리즘 회전 · 안전 구역 유지" : bossPrismSweepWorldMarker.PlayerInsideSweep ? "프리즘 회전 · 공격 범위 안 · 즉시 회피" : audioSubtitleBaseLabel : audioSubtitleBaseLabel;
            // A sweep warning whose marker no longer matches is shown with the alternative bracket
            // prefix, which marks it as a recent sound rather than a live one.
            bool lateSweep = audioSubtitleAction == NetworkEnemyAction.BossPrismSweep && !AudioSweepMatchesCurrentMarker();
            // Comparing against the last rendered pieces skips the text assignment and relayout on
            // frames where nothing changed.
            if (audioSubtitleRenderedDirectionLabel == audioSubtitleDirectionLabel && audioSubtitleRenderedLabel == detail && audioSubtitleRenderedRecentSweep == lateSweep) return;
            audioSubtitleRenderedDirectionLabel = audioSubtitleDirectionLabel; audioSubtitleRenderedLabel = detail; audioSubtitleRenderedRecentSweep = lateSweep;
            audioSubtitle.text = lateSweep ? "[최근 소리 " + audioSubtitleDirectionLabel + "]  " + detail : "[소리 " + audioSubtitleDirectionLabel + "]  " + detail;
            LayoutAudioSubtitle();
        }
        /// <summary>
        /// Follows the first boss in game.Enemies order; later bosses in the list are not shown.
        /// </summary>
        private void UpdateBossHud()
        {
            EnemyAgent boss = null;
            foreach (EnemyAgent enemy in game.Enemies)
                if (enemy != null && enemy.IsBoss)
                {
                    boss = enemy;
                    break;
                }

            bossPanel.gameObject.SetActive(boss != null);
            if (boss == null)
            {
                // Clearing the target and phase means a boss that appears later starts at phase 1
                // and does not fire a banner at once.
                bossBarTarget = null;
                lastBossPhase = 1;
                return;
            }

            float actual = UnityEngine.Mathf.Clamp01(boss.HealthFraction);
            // When the tracked boss changes, both bar fractions snap to its health, so the chip
            // does not animate down from the previous boss.
            if (bossBarTarget != boss)
            {
                bossBarTarget = boss;
                bossDelayedFraction = actual;
                bossCurrentFraction = actual;
                bossDamageDelay = 0f;
                lastBossPhase = 1;
            }
            // The banner appears only when the phase rises; a lower phase just updates
            // lastBossPhase.
            if (boss.BossPhase > lastBossPhase) ShowBossPhaseBanner(boss);
            lastBossPhase = boss.BossPhase;
            // A drop of more than 0.0001 holds the chip for 0.28 s, and each new hit restarts the
            // hold. A heal lifts the chip at once, so it never stays below the fill. After the
            // hold, the chip moves 0.22 per second. Example: health 1.0 → 0.6 holds 0.28 s, then
            // takes about 1.8 s to catch up.
            if (actual < bossCurrentFraction - .0001f) bossDamageDelay = .28f;
            else if (actual > bossDelayedFraction) bossDelayedFraction = actual;
            bossCurrentFraction = actual;
            if (bossDamageDelay > 0f) bossDamageDelay -= UnityEngine.Time.unscaledDeltaTime;
            else bossDelayedFraction = UnityEngine.Mathf.MoveTowards(bossDelayedFraction, actual, UnityEngine.Time.unscaledDeltaTime * .22f);

            bossChip.fillAmount = bossDelayedFraction;
            bossFill.fillAmount = actual;
            bossFill.color = boss.BossPhaseColor;
            // The chip colour is 70% of the way from the phase colour toward a warm yellow.
            bossChip.color = UnityEngine.Color.Lerp(bossFill.color, new UnityEngine.Color(1f, .86f, .36f), .7f);
            bossTitle.text = CombatHudText.BossPhaseTitle(boss.DisplayName, boss.BossPhase);
            // During final execution, the weak-point bar shows the time left out of 6 s, so 3 s
            // gives 0.5.
            bossWeakPointFill.fillAmount = boss.IsFinalExecutionActive ? UnityEngine.Mathf.Clamp01(boss.FinalExecutionRemaining / 6f) : boss.WeakPointFraction;
            bossWeakPointFill.color = boss.IsWeakPointExposed
                ? new UnityEngine.Color(1f, .86f, .28f)
                : new UnityEngine.Color(.28f, .16f, .08f);
            // A telegraphed attack always shows the boss state. The execution countdown replaces
            // it only while execution is active with time above zero.
            bossAction.text = boss.IsTelegraphingAttack || !boss.IsFinalExecutionActive || !(boss.FinalExecutionRemaining > 0f)
                ? CombatHudText.BossState(boss.IsWeakPointExposed, boss.WeakPointRemaining, boss.PoiseFraction, boss.IsTelegraphingAttack, PresentedBossAttackWarning(boss))
                : CombatHudText.ExecutionState(boss.FinalExecutionRemaining);
            // While the weak point is exposed, the bar's height pulses ±10% at 10.5 radians per
            // second.
            float pulse = boss.IsWeakPointExposed ? 1f + UnityEngine.Mathf.Sin(UnityEngine.Time.unscaledTime * 10.5f) * .10f : 1f;
            bossWeakPointFill.rectTransform.localScale = new UnityEngine.Vector3(1f, pulse, 1f);
            // The colour is chosen in order: telegraph first, then exposure (an amber-to-white
            // blend swinging 0.2–0.8), then the default lavender.
            bossAction.color = boss.IsTelegraphingAttack
                ? new UnityEngine.Color(1f, .72f, .58f)
                : boss.IsWeakPointExposed
                    ? UnityEngine.Color.Lerp(new UnityEngine.Color(1f, .72f, .18f), UnityEngine.Color.white, .5f + UnityEngine.Mathf.Sin(UnityEngine.Time.unscaledTime * 10.5f) * .30f)
                    : new UnityEngine.Color(.82f, .72f, 1f);
        }
        /// <summary>
        /// Shows no banner below phase 2 or when the banner is missing; a null boss gives phase 1
        /// and returns before boss is used. Phase 3 and above stays 1.45 s, otherwise 1.2 s. Texts
        /// are set before LayoutBossPhaseBanner so the preferred heights measure the new copy.
        /// BossPhaseBannerPresentations counts every showing.
        /// </summary>
        private void ShowBossPhaseBanner(EnemyAgent boss) { int phase = boss != null ? boss.BossPhase : 1; if (bossPhaseBanner == null || phase < 2) return; bossPhaseBannerStartTime = UnityEngine.Time.unscaledTime; bossPhaseBannerVisibleUntil = bossPhaseBannerStartTime + (phase >= 3 ? 1.45f : 1.2f); BossPhaseBannerPresentations++; bossPhaseBannerTitle.text = CombatHudText.BossPhaseTitle(boss.DisplayName, phase); bossPhaseBannerSubtitle.text = CombatHudText.BossPhaseSubtitle(phase); LayoutBossPhaseBanner(); UnityEngine.Color secondary = boss.BossPhaseSecondaryColor; bossPhaseBannerAccent.color = secondary; bossPhaseBannerTitle.color = UnityEngine.Color.Lerp(secondary, UnityEngine.Color.white, .58f); bossPhaseBanner.gameObject.SetActive(true); }
        private void UpdateBossPhaseBanner()
        {
            if (bossPhaseBanner == null || !bossPhaseBanner.gameObject.activeSelf) return;
            // An attack warning takes precedence: hide the informational phase card at once.
            if (bossBarTarget != null && bossBarTarget.IsTelegraphingAttack) { bossPhaseBanner.gameObject.SetActive(false); return; }
            // The banner is hidden when its time runs out; later frames then return at the
            // activeSelf test.
            float remaining = bossPhaseBannerVisibleUntil - UnityEngine.Time.unscaledTime;
            if (remaining <= 0f) { bossPhaseBanner.gameObject.SetActive(false); return; }
            LayoutBossPhaseBanner();
            // Duration is floored at 0.01 s, so progress never divides by zero.
            float duration = UnityEngine.Mathf.Max(.01f, bossPhaseBannerVisibleUntil - bossPhaseBannerStartTime), progress = UnityEngine.Mathf.Clamp01((UnityEngine.Time.unscaledTime - bossPhaseBannerStartTime) / duration);
            // Fades in over the first SweepSafeRouteHintReleaseSeconds of normalized progress and
            // fades out from 74% to 100%. With a 1.2 s banner, the fade-out starts about 0.89 s
            // in.
            bossPhaseBannerGroup.alpha = UnityEngine.Mathf.SmoothStep(0f, 1f, UnityEngine.Mathf.InverseLerp(0f, SweepSafeRouteHintReleaseSeconds, progress)) * (1f - UnityEngine.Mathf.SmoothStep(.74f, 1f, progress));
            // Grows from 94% to full size over the first 30% of progress and then stays at full
            // size.
            bossPhaseBanner.localScale = UnityEngine.Vector3.one * UnityEngine.Mathf.Lerp(.94f, 1f, UnityEngine.Mathf.SmoothStep(0f, 1f, UnityEngine.Mathf.InverseLerp(0f, .30f, progress)));
        }
        /// <summary>
        /// The title font is ceil(16 / scale) clamped to 32–36: scale 0.5 gives 32, and 0.4 gives
        /// 40, clamped to 36. The subtitle is 17 on mobile, otherwise ceil(14 / scale) clamped to
        /// 17–28. Banner height is 38 plus both text heights, with a floor of 108. The minimum
        /// texts (45 + 28) give 111.
        /// </summary>
        private void LayoutBossPhaseBanner() { float scale = EncounterCanvasScale; bossPhaseBannerTitle.fontSize = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.CeilToInt(16f / scale), 32, 36); bossPhaseBannerSubtitle.fontSize = UnityEngine.Application.isMobilePlatform ? 17 : UnityEngine.Mathf.Clamp(UnityEngine.Mathf.CeilToInt(14f / scale), 17, 28); float titleHeight = UnityEngine.Mathf.Max(45f, UnityEngine.Mathf.Ceil(bossPhaseBannerTitle.preferredHeight)), subtitleHeight = UnityEngine.Mathf.Max(28f, UnityEngine.Mathf.Ceil(bossPhaseBannerSubtitle.preferredHeight)); bossPhaseBannerTitle.rectTransform.sizeDelta = new UnityEngine.Vector2(650f, titleHeight); bossPhaseBannerSubtitle.rectTransform.sizeDelta = new UnityEngine.Vector2(650f, subtitleHeight); bossPhaseBanner.sizeDelta = new UnityEngine.Vector2(680f, UnityEngine.Mathf.Max(108f, 13f + titleHeight + 8f + subtitleHeight + 17f)); }
        private void UpdateObjectiveHud()
        {
            PresentObjective(game.ObjectiveType, game.ObjectiveStatus, game.ObjectiveProgress, game.Wave, game.BossDisplayName);
        }
        // While the boss HUD is shown, the redundant hunt status line is hidden.
        internal static bool ShouldPresentObjective(EncounterObjectiveType type, string status, bool bossHudActive) => !(type == EncounterObjectiveType.HuntBoss && bossHudActive && !string.IsNullOrEmpty(status) && status.StartsWith("TRACK AND DEFEAT", System.StringComparison.Ordinal));
        // A floor rupture status is danger information and uses the danger color.
        internal static UnityEngine.Color ObjectiveStatusColor(EncounterObjectiveType type, string status) => type == EncounterObjectiveType.HuntBoss && status != null && status.StartsWith("FLOOR RUPTURE", System.StringComparison.Ordinal) ? AccessibilitySettings.SemanticColor(SemanticColorPurpose.Danger) : new UnityEngine.Color(.82f, .88f, 1f);
        /// <summary>
        /// The status string is localized only when the raw status changes, and the result is
        /// cached in localizedObjectiveStatus.
        /// </summary>
        private void PresentObjective(EncounterObjectiveType type, string status, float progress, int wave, string bossName)
        {
            if (lastObjectiveStatusSource != status) { lastObjectiveStatusSource = status; localizedObjectiveStatus = EncounterObjectiveText.Status(status); }
            objectiveTitle.text = EncounterObjectiveText.Title(type, bossName); objectiveStatus.text = localizedObjectiveStatus; objectiveStatus.color = ObjectiveStatusColor(type, status);
            objectiveFill.fillAmount = UnityEngine.Mathf.Clamp01(progress);
            // In wave 1 rift sealing, the title is replaced. The status is replaced only at zero
            // progress with the exact raw starting string, so any other status keeps its localized
            // text.
            if (wave == 1 && type == EncounterObjectiveType.SealRifts) { objectiveTitle.text = "균열 3곳 봉인 · 모든 적 처치"; if (progress <= 0f && status == "ENTER AN UNSEALED RING // 0/3 SEALED") objectiveStatus.text = "파란 고리 안에 머무르면 자동 봉인 · 0/3 봉인"; }
            // A complete objective is green, wave 2 is blue, and every other case is cyan.
            objectiveFill.color = progress >= 1f ? new UnityEngine.Color(.3f, 1f, .68f) : wave == 2 ? new UnityEngine.Color(.42f, .62f, 1f) : new UnityEngine.Color(.24f, .85f, 1f);
        }

        /// <summary>
        /// Both damage flags are cleared and the label and backdrop are hidden first, so every
        /// early return leaves the caption hidden.
        /// </summary>
        private void UpdateTargetLabel()
        {
            targetDamageEnvelopeReserved = targetDamagePlacementFallback = false;
            targetLabel.gameObject.SetActive(false);
            targetLabelBackdrop.gameObject.SetActive(false);
            var target = game.Player.PresentationTarget;
            var camera = UnityEngine.Camera.main != null ? UnityEngine.Camera.main : UnityEngine.Object.FindFirstObjectByType<UnityEngine.Camera>();
            if (target == null || camera == null)
                return;
            // Once the enemy-bar contrast is ready, a plain in-range target gets no caption. Only
            // out-of-range, rift-marked, boss, room-specialist or elite targets keep it.
            if (TargetEnemyBarContrastReady && !game.Player.IsLockedTargetOutsideRange && !target.IsRiftMarked && !target.IsBoss && !target.IsRoomSpecialist && !target.IsElite) return;

            // Anchors 3.15 units above bosses and 2.02 above other targets. A z of zero or less
            // means the point is behind the camera, so nothing is shown.
            UnityEngine.Vector3 screen = camera.WorldToScreenPoint(target.transform.position + UnityEngine.Vector3.up * (target.IsBoss ? 3.15f : 2.02f));
            if (screen.z <= 0f || !TryProject(screen, out UnityEngine.Vector2 projected))
                return;

            targetLabel.gameObject.SetActive(true);
            targetLabel.rectTransform.anchoredPosition = projected;
            targetLabel.color = TargetCaptionColor(game.Player.IsLockedTargetOutsideRange, target.IsRiftMarked, target.IsRoomSpecialist, target.IsElite, game.Player.Role.AccentColor);
            // The first matching case wins: out of range, rift mark, exposed boss weak point,
            // boss, room specialist, elite, then locked or plain target.
            targetLabel.text = game.Player.IsLockedTargetOutsideRange ? "사거리 밖 · 빗나감"
                : target.IsRiftMarked ? CombatHudText.TargetRiftMark(target.RiftMarkRemaining)
                : target.IsBoss && target.IsWeakPointExposed ? TargetExposureCopy(target.WeakPointRemaining)
                : target.IsBoss ? "보스 표적 · " + CombatHudText.BossName(target.DisplayName)
                : target.IsRoomSpecialist ? "중간 보스 · " + CombatHudText.BossName(target.DisplayName)
                : target.IsElite ? CombatHudText.TargetElite(target.Elite, target.ShieldFraction)
                : game.Player.IsAttackTargetLocked ? "공격 표적" : "표적";
            LayoutTargetLabel(projected);
        }

        private void LayoutTargetLabel(UnityEngine.Vector2 projectedPosition)
        {
            DevelopmentTargetAnchoredApplied = false; DevelopmentTargetWrappedApplied = false;
            targetAssociationRecipient = game.Player.PresentationTarget != null ? game.Player.PresentationTarget.GetInstanceID() : 0;
            targetAssociationProjected = projectedPosition;
            UnityEngine.RectTransform rect = targetLabel.rectTransform;
            int targetFontSize = TargetLabelFontSize(EncounterCanvasScale, UnityEngine.Application.isMobilePlatform, TargetTextReadableEnabled);
            // The anchored caption path is used only on desktop at font 17, with the fit-width and
            // anchored-readable flags on and the single-line option off. It also needs the scaled
            // font under 14: canvas scale 0.8 gives 13.6 and qualifies, while 0.85 gives 14.45 and
            // does not.
            bool anchoredMetrics = TargetTextAnchoredReadableEnabled && TargetLabelFitWidthEnabled && !UnityEngine.Application.isMobilePlatform && targetFontSize == 17 && !TargetTextSingleLine12Enabled && EncounterCanvasScale * 17f < 14f;
            if (anchoredMetrics) MeasureAnchoredTargetCaption(); else if (targetLabel.fontSize != targetFontSize) targetLabel.fontSize = targetFontSize;
            if (TargetTextSingleLine12Enabled) DevelopmentFitSingleLineTargetFont(targetLabel, EncounterCanvasScale, UnityEngine.Application.isMobilePlatform, safeRoot.rect.width);
            bool singleLine = TargetLabelFitWidthEnabled && !UnityEngine.Application.isMobilePlatform;
            float labelWidth = anchoredMetrics ? targetCaptionBaselineSize.x : TargetLabelWidth(singleLine ? targetLabel.preferredWidth : 0f, safeRoot.rect.width, singleLine);
            targetLabel.horizontalOverflow = UnityEngine.HorizontalWrapMode.Wrap;
            // Width is applied first with a 24 height, so preferredHeight is measured at the final
            // wrap width.
            rect.sizeDelta = new UnityEngine.Vector2(labelWidth, 24f);
            float labelHeight = anchoredMetrics ? targetCaptionBaselineSize.y : UnityEngine.Mathf.Max(24f, UnityEngine.Mathf.Ceil(targetLabel.preferredHeight));
            rect.sizeDelta = new UnityEngine.Vector2(labelWidth, labelHeight);
            UnityEngine.Vector2 preferred = projectedPosition;
            // Only the first enemy bar that is active and shows its own target label is
            // considered, because of the break.
            foreach (WorldBar enemyBar in enemyBars)
            {
                if (!enemyBar.Root.gameObject.activeInHierarchy || !enemyBar.TargetLabel.gameObject.activeSelf)
                    continue;
                UnityEngine.Bounds bounds = UnityEngine.RectTransformUtility.CalculateRelativeRectTransformBounds(safeRoot, enemyBar.Root);
                // The caption is lifted so its bottom sits 6 units above the bar's top.
                preferred.y = UnityEngine.Mathf.Max(preferred.y, bounds.max.y + 6f + labelHeight * .5f);
                // Drop below a top-edge board rather than clamping it through the HP bar.
                if (preferred.y + labelHeight * .5f > safeRoot.rect.yMax - 8f) preferred.y = bounds.min.y - 6f - labelHeight * .5f;
                break;
            }
            CollectTargetLabelObstacles();
            targetAssociationPreferred = preferred;
            int avoidableObstacleCount = targetLabelObstacles.Count;
            // Placement area is the safe root inset by 8 on every side.
            UnityEngine.Rect bounds2 = UnityEngine.Rect.MinMaxRect(safeRoot.rect.xMin + 8f, safeRoot.rect.yMin + 8f, safeRoot.rect.xMax - 8f, safeRoot.rect.yMax - 8f);
            // When enabled, the target's damage-number envelope, widened by 6 on each side and
            // projected to the HUD, is appended as the last obstacle. targetDamageEnvelopeReserved
            // records that it was added.
            if (TargetDamageAvoidanceEnabled && DamageNumber.TryRecipientPresentationEnvelope(game.Player.PresentationTarget?.transform, UnityEngine.Camera.main, out UnityEngine.Rect targetDamageEnvelope) && TryProject(targetDamageEnvelope.min - UnityEngine.Vector2.one * 6f, out UnityEngine.Vector2 reservedMin) && TryProject(targetDamageEnvelope.max + UnityEngine.Vector2.one * 6f, out UnityEngine.Vector2 reservedMax)) { targetLabelObstacles.Add(UnityEngine.Rect.MinMaxRect(reservedMin.x, reservedMin.y, reservedMax.x, reservedMax.y)); targetDamageEnvelopeReserved = true; }
            // If no spot clears the obstacles and the damage envelope was reserved, that last
            // obstacle is removed and placement runs once more with targetDamagePlacementFallback
            // set. If there is still no spot, or nothing was reserved, the caption is hidden.
            if (TryFindWorldLabelPosition(preferred, rect.sizeDelta, bounds2, targetLabelObstacles, targetLabelXs, targetLabelYs, out UnityEngine.Vector2 targetLabelPosition))
            {
                rect.anchoredPosition = targetLabelPosition;
                if (anchoredMetrics) ApplyAnchoredTargetCaption(targetLabelPosition, bounds2);
            }
            else { if (targetDamageEnvelopeReserved) { targetLabelObstacles.RemoveAt(avoidableObstacleCount); targetDamagePlacementFallback = true; if (TryFindWorldLabelPosition(preferred, rect.sizeDelta, bounds2, targetLabelObstacles, targetLabelXs, targetLabelYs, out targetLabelPosition)) { rect.anchoredPosition = targetLabelPosition; if (anchoredMetrics) ApplyAnchoredTargetCaption(targetLabelPosition, bounds2); } else targetLabel.gameObject.SetActive(false); } else targetLabel.gameObject.SetActive(false); }
            // The backdrop is synced after placement, so it follows the caption's final position
            // and visibility.
            SyncTargetLabelBackdrop();
        }
    }
}
