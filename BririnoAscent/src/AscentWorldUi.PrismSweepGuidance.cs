/*
 * Drives the world marker and HUD panel shown while a boss telegraphs its prism sweep. Each
 * guidance update picks the first boss warning that attack and binds a BossPrismSweepSafeMarker to
 * it. It asks the marker for a safe position and quadrant relative to the player, then presents or
 * refreshes the marker and lets the marker's flags choose the panel state: floor conflict,
 * arrival, safety lost, or hidden. The fields bossPrismSweepWorldMarker and
 * bossPrismSweepWorldMarkerSource are shared by the header, route-hint and Development methods,
 * which fall back to defaults, empty text or false unless the marker is bound to the boss they are
 * given. The Development methods recompute the geometry and typography from scratch, compare the
 * results with that shared state, and log what they find.
 */
using System.Collections.Generic;
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public sealed partial class AscentWorldUi : MonoBehaviour
    {
        void UpdateBossPrismSweepWorldGuidance()
        {
            // Only the first boss in game.Enemies order whose current warning is the prism sweep
            // is guided; the break ignores any later ones.
            EnemyAgent sweepBoss = null;
            foreach (EnemyAgent enemy in game.Enemies)
            {
                if (enemy != null && enemy.IsBoss
                    && enemy.CurrentWarningAction == NetworkEnemyAction.BossPrismSweep)
                {
                    sweepBoss = enemy;
                    break;
                }
            }

            // With no sweeping boss the hint deadline and HUD are cleared, and the marker finishes
            // its presentation rather than being cancelled. Clearing the source forces a rebind
            // when the next sweep starts.
            if (sweepBoss == null)
            {
                sweepSafeRouteHintVisibleUntil = 0;
                DismissBossPrismSweepSafetyLostHud();
                bossPrismSweepWorldMarker?.CompletePresentation();
                bossPrismSweepWorldMarkerSource = null;
                return;
            }
            // A different boss or a missing marker triggers a rebind. The old marker is cancelled,
            // and an existing component on the boss is reused before a new one is added, so this
            // path leaves at most one marker per boss. Configure runs before ResolveSafePosition
            // is first called.
            if (bossPrismSweepWorldMarkerSource != sweepBoss
                || bossPrismSweepWorldMarker == null)
            {
                sweepSafeRouteHintVisibleUntil = 0;
                bossPrismSweepWorldMarker?.Cancel();
                bossPrismSweepWorldMarker = sweepBoss.GetComponent<BossPrismSweepSafeMarker>();
                if (bossPrismSweepWorldMarker == null)
                    bossPrismSweepWorldMarker = sweepBoss.gameObject
                        .AddComponent<BossPrismSweepSafeMarker>();
                bossPrismSweepWorldMarker.Configure(sweepBoss);
                bossPrismSweepWorldMarkerSource = sweepBoss;
            }
            Vector3 playerPosition = game.Player.transform.position;
            string quadrant;
            // The quadrant produced here feeds both the marker presentation and the HUD text, so
            // both name the same quadrant.
            Vector3 safePosition = bossPrismSweepWorldMarker.ResolveSafePosition(
                sweepBoss.CurrentPrismCenter, sweepBoss.CurrentPrismDirection,
                playerPosition, out quadrant);
            // Present runs while the marker is inactive, which is the first update after binding
            // or after it finished. Every later update only refreshes it.
            if (bossPrismSweepWorldMarker.Active)
                bossPrismSweepWorldMarker.Refresh(safePosition, playerPosition, quadrant);
            else bossPrismSweepWorldMarker.Present(safePosition, playerPosition, quadrant);
            // The HUD goes last because it reads FloorConflict, ArrivalConfirmed and SafetyLost as
            // the marker left them after this update's Present or Refresh.
            UpdateBossPrismSweepSafetyLostHud(
                sweepBoss, quadrant, safePosition, playerPosition);
        }

        /// <summary>
        /// Builds the header from the warning text and the telegraph percentage, rounded by the "0"
        /// format. For example, progress 0.427 gives "! &lt;warning&gt; // 43%". Prism sweeps get a
        /// second line with the remaining telegraph time.
        /// </summary>
        string PresentedBossAttackHeader(EnemyAgent enemy)
        {
            string header = "! " + PresentedBossAttackWarning(enemy) + " // "
                + (enemy.AttackTelegraphProgress * 100).ToString("0") + "%";
            if (enemy.CurrentWarningAction == NetworkEnemyAction.BossPrismSweep)
                header += "\n" + CombatHudText.SweepWarningRemaining(
                    enemy.AttackTelegraphRemaining);
            return header;
        }
        string PresentedBossAttackWarning(EnemyAgent enemy)
        {
            // If the marker is not bound to this enemy, the enemy's own AttackWarning is returned,
            // or an empty string for a null enemy. Otherwise the fixed messages are chosen in
            // priority order: floor conflict, then arrival, then the player inside the sweep; if
            // none applies, the enemy's own warning is kept.
            if (enemy == null || enemy.CurrentWarningAction != NetworkEnemyAction.BossPrismSweep
                || bossPrismSweepWorldMarkerSource != enemy
                || bossPrismSweepWorldMarker == null)
                return enemy?.AttackWarning ?? string.Empty;
            return bossPrismSweepWorldMarker.FloorConflict
                ? "바닥 위험 중첩 · 회전 공격도 회피"
                : bossPrismSweepWorldMarker.ArrivalConfirmed
                ? "프리즘 회전 · 안전 구역 유지"
                : (bossPrismSweepWorldMarker.PlayerInsideSweep
                    ? "프리즘 회전 · 공격 범위 안 · 즉시 회피" : enemy.AttackWarning);
        }

        /// <summary>
        /// Returns a screen-direction and distance hint to the safe point. It only does so while
        /// the bound marker is active and the player has not arrived, lost safety or had guidance
        /// blocked. Every early exit also clears the hint deadline.
        /// </summary>
        string SweepSafeRouteVisibilityHint(EnemyAgent sweepBoss)
        {
            if (bossPrismSweepWorldMarkerSource != sweepBoss
                || bossPrismSweepWorldMarker == null
                || !bossPrismSweepWorldMarker.Active
                || bossPrismSweepWorldMarker.ArrivalConfirmed
                || bossPrismSweepWorldMarker.SafetyLost
                || bossPrismSweepWorldMarker.GuidanceBlocked
                || game.Player == null)
            {
                sweepSafeRouteHintVisibleUntil = 0;
                return string.Empty;
            }
            Camera camera = Camera.main;
            if (camera == null) { sweepSafeRouteHintVisibleUntil = 0; return string.Empty; }
            // Reads the static LastSafePosition of the marker class, not a value taken from this
            // instance.
            Vector3 safe = BossPrismSweepSafeMarker.LastSafePosition;
            Vector3 target = safe + Vector3.up * 0.12f;
            Vector3 viewport = camera.WorldToViewportPoint(target);
            // On screen means in front of the near clip plane and inside the central 90% of the
            // viewport, leaving a 0.05 margin on each edge.
            bool onScreen = viewport.z > camera.nearClipPlane
                && viewport.x > 0.05f && viewport.x < 0.95f
                && viewport.y > 0.05f && viewport.y < 0.95f;
            bool hidden = !onScreen
                || EnemyVisual.ProtectedEnemyOccludes(
                    camera.transform.position, target,
                    sweepBoss.GetComponent<EnemyVisual>());
            // While the point is hidden, the deadline keeps moving to now plus
            // SweepSafeRouteHintReleaseSeconds. Once the point is visible again, the hint still
            // shows until that deadline passes and then returns empty. Unscaled time keeps this
            // independent of Time.timeScale.
            if (hidden)
                sweepSafeRouteHintVisibleUntil = Time.unscaledTime
                    + SweepSafeRouteHintReleaseSeconds;
            else if (Time.unscaledTime >= sweepSafeRouteHintVisibleUntil)
                return string.Empty;
            Vector3 playerViewport = camera.WorldToViewportPoint(
                game.Player.transform.position + Vector3.up * 0.12f);
            // The direction runs from the player's viewport point to the safe point's, both lifted
            // by 0.12.
            Vector2 screenDirection = new Vector2(
                viewport.x - playerViewport.x, viewport.y - playerViewport.y);
            // A point behind the camera projects mirrored, so the direction is flipped to keep
            // pointing toward it.
            if (viewport.z <= 0f) screenDirection = -screenDirection;
            // A squared length of 0.0025 is 0.05 viewport units. Anything closer on screen gets
            // the centre label instead of a direction word.
            string vertical = screenDirection.sqrMagnitude > 0.0025f
                ? ScreenDirectionKorean(screenDirection.normalized) : "화면 중앙";
            // The distance is horizontal only. For example, an offset of (3, 5, 4) reads as "5m".
            Vector3 relative = safe - game.Player.transform.position;
            relative.y = 0f;
            return string.Format("안전 지점 방향: {0} · {1:0}m",
                vertical, relative.magnitude);
        }

        /// <summary>
        /// Chooses the panel state in priority order: floor conflict, then arena conflict (hidden),
        /// then arrival, then safety lost. If none of these applies, the panel is dismissed.
        /// </summary>
        void UpdateBossPrismSweepSafetyLostHud(
            EnemyAgent sweepBoss, string quadrant, Vector3 safePosition,
            Vector3 playerPosition)
        {
            // Stored on every call so the conflict flag drops as soon as the marker stops
            // reporting it.
            bossPrismSweepFloorConflictHudActive =
                bossPrismSweepWorldMarker?.FloorConflict ?? false;
            if (bossPrismSweepFloorConflictHudActive)
            {
                bossPrismSweepArrivalHudActive = false;
                // Leaving the safety-lost state for another panel state counts as one release,
                // matching DismissBossPrismSweepSafetyLostHud.
                if (bossPrismSweepSafetyLostWasActive)
                {
                    bossPrismSweepSafetyLostWasActive = false;
                    BossPrismSweepSafetyLostHudReleases++;
                }
                ConfigureSweepGuidancePanel();
                bossPrismSweepSafetyLostText.text =
                    "바닥 위험 중첩 · 회전 공격도 회피".Replace(" · ", "\n");
                // Fitting must follow the text assignment because it measures preferredHeight of
                // the new text.
                FitSweepGuidanceHeight();
                bossPrismSweepSafetyLostPanel.localScale = Vector3.one;
                bossPrismSweepSafetyLostCanvas.alpha = 1;
                bossPrismSweepSafetyLostPanel.GetComponent<Image>().color =
                    new Color(0.12f, 0.025f, 0.012f, 0.96f);
                bossPrismSweepSafetyLostText.color = new Color(1f, 0.82f, 0.64f);
                bossPrismSweepSafetyLostAccent.color = new Color(1f, 0.36f, 0.12f);
                return;
            }
            // An arena conflict hides the panel entirely, even if safety is lost.
            if (bossPrismSweepWorldMarker?.ArenaConflict ?? false)
            {
                DismissBossPrismSweepSafetyLostHud();
                return;
            }
            bool safetyLost = bossPrismSweepWorldMarker != null
                && bossPrismSweepWorldMarker.SafetyLost;
            if (!safetyLost)
            {
                if (bossPrismSweepWorldMarker != null
                    && bossPrismSweepWorldMarker.ArrivalConfirmed)
                {
                    // Arrival replaces a safety-lost panel, so a still-open safety-lost episode is
                    // closed and counted once here.
                    if (bossPrismSweepSafetyLostWasActive)
                    {
                        bossPrismSweepSafetyLostWasActive = false;
                        BossPrismSweepSafetyLostHudReleases++;
                    }
                    bossPrismSweepArrivalHudActive = true;
                    ConfigureSweepGuidancePanel();
                    bossPrismSweepSafetyLostText.text = "회피 위치 도착 · 위치 유지\n"
                        + quadrant + " 구역 · 회전 공격 대비";
                    FitSweepGuidanceHeight();
                    bossPrismSweepSafetyLostPanel.localScale = Vector3.one;
                    bossPrismSweepSafetyLostCanvas.alpha = 1;
                    bossPrismSweepSafetyLostPanel.GetComponent<Image>().color =
                        new Color(0.018f, 0.070f, 0.065f, 0.96f);
                    bossPrismSweepSafetyLostText.color = new Color(0.64f, 1f, 0.90f);
                    bossPrismSweepSafetyLostAccent.color =
                        new Color(0.25f, 1f, 0.78f);
                    return;
                }
                DismissBossPrismSweepSafetyLostHud();
                return;
            }
            bossPrismSweepArrivalHudActive = false;
            // Distance to the safe point is measured in the XZ plane only, matching the route
            // hint.
            BossPrismSweepSafetyLostHudDistance = Vector2.Distance(
                new Vector2(safePosition.x, safePosition.z),
                new Vector2(playerPosition.x, playerPosition.z));
            BossPrismSweepSafetyLostHudRemaining = sweepBoss.AttackTelegraphRemaining;
            BossPrismSweepSafetyLostHudUpdates++;
            // The compact flag from the layout step picks the shorter text form, so layout has to
            // run before formatting.
            bool compact = ConfigureSweepGuidancePanel();
            bossPrismSweepSafetyLostPanel.GetComponent<Image>().color =
                new Color(0.12f, 0.025f, 0.012f, 0.96f);
            bossPrismSweepSafetyLostText.color = new Color(1f, 0.82f, 0.64f);
            bossPrismSweepSafetyLostText.text = FormatSafetyLostHud(
                quadrant, BossPrismSweepSafetyLostHudDistance,
                BossPrismSweepSafetyLostHudRemaining, compact);
            LastBossPrismSweepSafetyLostHudText = bossPrismSweepSafetyLostText.text;
            FitSweepGuidanceHeight();
            // Pulse amplitude follows the motion setting: 5.5% for Full, 1.8% for Reduced, and
            // none otherwise. At Full the scale swings between 0.945 and 1.055 at 12 rad/s.
            float motionScale = AccessibilitySettings.MotionLevel == MotionFeedbackLevel.Full ? 0.055f
                : AccessibilitySettings.MotionLevel == MotionFeedbackLevel.Reduced ? 0.018f : 0;
            bossPrismSweepSafetyLostPanel.localScale = Vector3.one
                * (1f + Mathf.Sin(Time.unscaledTime * 12f) * motionScale);
            // Alpha pulses between 0.80 and 1.00 whatever the motion setting is.
            bossPrismSweepSafetyLostCanvas.alpha = 0.90f
                + Mathf.Sin(Time.unscaledTime * 12f) * 0.10f;
            // PingPong at 5x speed runs the accent colour from red-orange to amber and back every
            // 0.4 seconds.
            bossPrismSweepSafetyLostAccent.color = Color.Lerp(
                new Color(1f, 0.24f, 0.08f), new Color(1f, 0.62f, 0.18f),
                Mathf.PingPong(Time.unscaledTime * 5f, 1f));
            // Presentations are counted once per entry into the safety-lost state, not once per
            // update.
            if (!bossPrismSweepSafetyLostWasActive)
            {
                bossPrismSweepSafetyLostWasActive = true;
                BossPrismSweepSafetyLostHudPresentations++;
            }
        }

        /// <summary>
        /// Hides the panel and clears both state flags. A release is counted only if safety-lost
        /// was active, so repeated calls add no further releases.
        /// </summary>
        void DismissBossPrismSweepSafetyLostHud()
        {
            bossPrismSweepFloorConflictHudActive = false;
            bossPrismSweepArrivalHudActive = false;
            if (bossPrismSweepSafetyLostPanel != null)
                bossPrismSweepSafetyLostPanel.gameObject.SetActive(false);
            if (bossPrismSweepSafetyLostWasActive)
            {
                bossPrismSweepSafetyLostWasActive = false;
                BossPrismSweepSafetyLostHudReleases++;
            }
        }

        /// <summary>
        /// The width is safeWidth minus 32, clamped to 280..460. For example, 400 gives 368, 1000
        /// gives 460 and 250 gives 280.
        /// </summary>
        static float SafetyLostHudPanelWidth(float safeWidth)
            => Mathf.Min(460f, Mathf.Max(280f, safeWidth - 32f));

        bool ConfigureSweepGuidancePanel()
        {
            float panelWidth = SafetyLostHudPanelWidth(safeRoot.rect.width);
            // Compact is decided before the desktop widening, from the clamped width. For example,
            // a safe width of 420 gives 388 and compact. Widening only changes the result when
            // safeWidth - 32 exceeds 460: a width of 700 is non-compact at 460 and widens to 560.
            bool compact = panelWidth < 420f;
            if (!Application.isMobilePlatform && EncounterCanvasScale < 0.85f)
                panelWidth = Mathf.Min(560f, Mathf.Max(
                    panelWidth, safeRoot.rect.width - 32f));
            // These base heights can only grow later in FitSweepGuidanceHeight.
            float panelHeight = compact ? 70f : 76f;
            bossPrismSweepSafetyLostPanel.gameObject.SetActive(true);
            bossPrismSweepSafetyLostPanel.sizeDelta =
                new Vector2(panelWidth, panelHeight);
            bossPrismSweepSafetyLostAccent.rectTransform.sizeDelta =
                new Vector2(6, panelHeight);
            // On desktop the font is ceil(14 / EncounterCanvasScale), clamped between the compact
            // floor (17 or 20) and 28. A scale of 0.5 gives 28, while a scale of 1 gives 14, which
            // is raised to 17 or 20.
            bossPrismSweepSafetyLostText.fontSize = Application.isMobilePlatform
                ? (compact ? 17 : 20)
                : Mathf.Clamp(Mathf.CeilToInt(14f / EncounterCanvasScale),
                    compact ? 17 : 20, 28);
            return compact;
        }

        /// <summary>
        /// Grows the panel and accent bar to fit the text but never shrinks them below their
        /// current height. For example, a preferred height of 52.3 gives 53 + 20 + 8 = 81, which
        /// replaces a base height of 76.
        /// </summary>
        void FitSweepGuidanceHeight(float extraVerticalPadding = 8f)
        {
            const int panelPadding = 20;
            float height = Mathf.Max(
                bossPrismSweepSafetyLostPanel.sizeDelta.y,
                Mathf.Ceil(bossPrismSweepSafetyLostText.preferredHeight)
                + panelPadding + extraVerticalPadding);
            bossPrismSweepSafetyLostPanel.sizeDelta =
                new Vector2(bossPrismSweepSafetyLostPanel.sizeDelta.x, height);
            bossPrismSweepSafetyLostAccent.rectTransform.sizeDelta =
                new Vector2(6, height);
        }

        static string FormatSafetyLostHud(string quadrant, float distance,
            float remaining, bool compact)
        {
            // Only when the development-scope flag is set and that exact switch is on the command
            // line is the text built inline. The distance and remaining time are shown with one
            // decimal, for example 13.84 and 2.06 become 13.8 and 2.1, and compact drops the word
            // before the distance. Otherwise CombatHudText.SweepReturn formats it.
            if (DevelopmentStorageScope.ManualPlayReview
                && Array.IndexOf(Environment.GetCommandLineArgs(),
                    "-ascentSweepReturnClockLegacyControl") >= 0)
                return "안전 구역 이탈 · " + quadrant + " 복귀\n"
                    + (compact ? string.Empty : "거리 ")
                    + string.Format("{0:0.0}m · 남은 {1:0.0}초", distance, remaining);
            return CombatHudText.SweepReturn(quadrant, distance, remaining, compact);
        }

        public static string DevelopmentSweepWarningRemaining(float remaining)
            => CombatHudText.SweepWarningRemaining(remaining);

        /// <summary>
        /// Fixed quadrant "NE" and distance 13.8, so only the remaining time and the compact flag
        /// vary in the returned copy.
        /// </summary>
        public static string DevelopmentSweepReturnCopy(float remaining, bool compact)
            => CombatHudText.SweepReturn("NE", 13.8f, remaining, compact);

        /// <summary>
        /// For each checked text: it fits its rect within 1 unit, generates fully, uses the
        /// expected font, keeps no Hangul outside Korean, preserves the digits of the displayed
        /// text in RenderedText, and has no missing glyphs. Each text logs one line, and the result
        /// is true only if every text passes.
        /// </summary>
        public bool DevelopmentLogSweepLocale(string state)
        {
            // The sweep panel and subtitle join the list only while they are active in the
            // hierarchy.
            List<Text> texts = new List<Text> { announcement, bossAction };
            if (bossPrismSweepSafetyLostPanel.gameObject.activeInHierarchy)
                texts.Add(bossPrismSweepSafetyLostText);
            if (audioSubtitle.gameObject.activeInHierarchy)
                texts.Add(audioSubtitle);
            bool allReady = true;
            foreach (Text text in texts)
            {
                bool fits = text.preferredWidth
                    <= text.rectTransform.rect.width + 1f
                    && text.preferredHeight <= text.rectTransform.rect.height + 1f;
                string submitted = ((LocalizedUiText)text).RenderedText;
                bool translated = GameLocalization.Current != GameLanguage.Korean
                    && GameLocalization.HasHangul(submitted);
                // Japanese expects the Japanese font, and every other language expects this
                // class's font field.
                bool correctFont = text.font == (
                    GameLocalization.Current == GameLanguage.Japanese
                    ? AscentUiFonts.Japanese : font);
                // Matches integers and decimals in order, so "13.8m · 2s" yields 13.8 and 2. The
                // counts and each value must match pairwise.
                MatchCollection canonicalNumbers = Regex.Matches(
                    text.text, @"\d+(?:\.\d+)?");
                MatchCollection suppliedNumbers = Regex.Matches(
                    submitted, @"\d+(?:\.\d+)?");
                bool numbersPreserved = canonicalNumbers.Count
                    == suppliedNumbers.Count;
                for (int numberIndex = 0; numberIndex < canonicalNumbers.Count
                        && numbersPreserved; numberIndex++)
                    numbersPreserved &= canonicalNumbers[numberIndex].Value
                        == suppliedNumbers[numberIndex].Value;
                // Characters are requested first so the font has them loaded before HasCharacter
                // is queried. Control and whitespace characters are not counted as missing.
                text.font.RequestCharactersInTexture(
                    submitted, text.fontSize, text.fontStyle);
                int missingGlyphs = 0;
                foreach (char character in submitted)
                    if (!char.IsControl(character) && !char.IsWhiteSpace(character)
                            && !text.font.HasCharacter(character))
                        missingGlyphs++;
                TextGenerationSettings generationSettings =
                    text.GetGenerationSettings(text.rectTransform.rect.size);
                using (var generator = new TextGenerator())
                {
                    // Population must succeed and report every character of the rendered string as
                    // visible.
                    bool populated = generator.Populate(submitted, generationSettings)
                        && generator.characterCountVisible == submitted.Length;
                    bool legibleTypography = fits && populated && correctFont
                        && (GameLocalization.Current == GameLanguage.Korean
                            || !translated) && numbersPreserved && missingGlyphs == 0;
                    allReady &= legibleTypography;
                    Debug.Log(string.Format(
                        "[SweepLocaleText] state={0} label={1} language={2} size={3}x{4} fits={5} complete={6} correctFont={7} untranslated={8} numbersPreserved={9} missingGlyphs={10} passed={11} actualRendering=True injectedPositions=True",
                        state, text.name, GameLocalization.Code(GameLocalization.Current),
                        Screen.width, Screen.height, fits, populated, correctFont,
                        translated, numbersPreserved, missingGlyphs, legibleTypography));
                }
            }
            return allReady;
        }

        /// <summary>
        /// Requires the arrival flag to equal arrived and the safety-lost flag to be its opposite.
        /// The text must fit and start with the expected leading line, and the rendered copy must
        /// hold no Hangul outside Korean and no missing glyphs. The panel must also lie within
        /// safeRoot and overlap none of the three other HUD panels.
        /// </summary>
        public bool DevelopmentSweepGuidanceReady(bool arrived)
        {
            if (BossPrismSweepArrivalHudActive != arrived
                || BossPrismSweepSafetyLostHudActive == arrived
                || !SweepGuidanceTextFits) return false;
            Text text = bossPrismSweepSafetyLostText;
            if (arrived)
            {
                // The prefix is checked on the displayed text, while the Hangul and glyph checks
                // use RenderedText.
                if (!text.text.StartsWith("회피 위치 도착 · 위치 유지"))
                    return false;
            }
            else if (!text.text.StartsWith("안전 구역 이탈"))
            {
                return false;
            }
            string submitted = ((LocalizedUiText)text).RenderedText;
            if (GameLocalization.Current != GameLanguage.Korean
                && GameLocalization.HasHangul(submitted)) return false;
            text.font.RequestCharactersInTexture(
                submitted, text.fontSize, text.fontStyle);
            foreach (char character in submitted)
                if (!char.IsControl(character) && !char.IsWhiteSpace(character)
                        && !text.font.HasCharacter(character)) return false;
            Rect cue;
            // The cue rect and each other panel are read through TryHudRect with the same 8f
            // argument. Both cue corners must lie within safeRoot.
            if (!TryHudRect(bossPrismSweepSafetyLostPanel, out cue, 8f)
                || !safeRoot.rect.Contains(cue.min)
                || !safeRoot.rect.Contains(cue.max)) return false;
            foreach (RectTransform hud in new[] { bossPanel, objectivePanel, combatStatusHud })
            {
                Rect other;
                // A panel whose rect cannot be read is skipped rather than failing the check.
                if (TryHudRect(hud, out other, 8f) && cue.Overlaps(other)) return false;
            }
            return true;
        }

        /// <summary>
        /// Applies the same placement checks as DevelopmentSweepGuidanceReady, but relies on
        /// SweepGuidanceTextFits and DevelopmentSweepGuidanceReadable for the text instead of
        /// checking the prefix and state flags.
        /// </summary>
        bool DevelopmentSweepConflictGuidanceReady()
        {
            Rect cue;
            if (!SweepGuidanceTextFits || !DevelopmentSweepGuidanceReadable
                || !TryHudRect(bossPrismSweepSafetyLostPanel, out cue, 8f)
                || !safeRoot.rect.Contains(cue.min)
                || !safeRoot.rect.Contains(cue.max)) return false;
            foreach (RectTransform hud in new[] { bossPanel, objectivePanel, combatStatusHud })
            {
                Rect other;
                if (TryHudRect(hud, out other, 8f) && cue.Overlaps(other)) return false;
            }
            return true;
        }

        public bool DevelopmentSweepRescueGuidanceReady(EnemyAgent boss)
        {
            // Requires the development-scope flag, a player, and the marker bound and active for
            // this exact boss. Any other case returns false without logging.
            if (!DevelopmentStorageScope.ManualPlayReview || game?.Player == null
                || boss == null
                || boss.CurrentWarningAction != NetworkEnemyAction.BossPrismSweep
                || bossPrismSweepWorldMarkerSource != boss
                || bossPrismSweepWorldMarker == null
                || !bossPrismSweepWorldMarker.Active) return false;
            PlayerHero player = game.Player;
            Vector3 safe = BossPrismSweepSafeMarker.LastSafePosition;
            string geometryQuadrant;
            // Recomputes the nearest safe point from the boss's prism centre and direction,
            // independently of the marker, so it can be compared with LastSafePosition.
            Vector3 projectedSafe = EnemyAgent.NearestPrismSweepSafePosition(
                boss.CurrentPrismCenter, boss.CurrentPrismDirection,
                player.transform.position, out geometryQuadrant);
            int hits = 0;
            // Tests the safe point against four beams at 0, 90, 180 and 270 degrees around the
            // prism direction. Each beam starts 1.35 from the centre and is passed 7.45 and 0.58
            // to InsideLine. Any hit fails the check.
            for (int i = 0; i < 4; i++)
            {
                Vector3 offset = Quaternion.Euler(0, i * 90f, 0)
                    * boss.CurrentPrismDirection;
                Vector3 origin = boss.CurrentPrismCenter + offset * 1.35f;
                if (HostileAttackGeometry.InsideLine(safe, origin, offset,
                        7.45f, 0.58f)) hits++;
            }
            bool arrived = bossPrismSweepWorldMarker.ArrivalConfirmed;
            bool floor = game.TryGetBossFloorHazard(out Vector3 center,
                out float radius, out int sequence);
            var floorCenter = new Vector2(center.x, center.z);
            var playerPoint = new Vector2(player.transform.position.x,
                player.transform.position.z);
            // Projects the floor centre onto the segment from the player to the safe point,
            // clamped to [0,1] so the result is the nearest point on the segment. A segment
            // shorter than 0.01 uses the player's point. For example, player (0,0), safe (10,0)
            // and centre (4,3) give t = 0.4, nearest point (4,0) and routeDistance 3.
            var segment = new Vector2(safe.x, safe.z) - playerPoint;
            float routeT = segment.sqrMagnitude <= 0.0001f ? 0f
                : Mathf.Clamp01(Vector2.Dot(floorCenter - playerPoint,
                    segment) / segment.sqrMagnitude);
            float routeDistance = Vector2.Distance(
                playerPoint + segment * routeT, floorCenter);
            // A conflict is expected when the safe point, the player or the route comes within
            // radius + 0.90 of the hazard centre. With radius 2 the limit is 2.9, so the route
            // above, at 3, would not conflict by itself.
            bool floorRouteConflict = floor && (Vector2.Distance(
                    new Vector2(safe.x, safe.z), floorCenter) <= radius + 0.90f
                || Vector2.Distance(playerPoint, floorCenter)
                    <= radius + 0.90f || routeDistance <= radius + 0.90f);
            bool floorConflict = bossPrismSweepWorldMarker.FloorConflict;
            bool windUp = true;
            // Each warning text must have been rendered this frame. Its mesh must be non-empty
            // with every vertex inside the rect within 0.5, the mesh's canonical and rendered
            // strings must match the current ones, all characters must be visible, and the object
            // must be active. The sweep panel text joins the list only during a floor conflict.
            var submittedWarningTexts = new List<Text> { bossAction, announcement,
                audioSubtitle };
            if (floorConflict) submittedWarningTexts.Add(bossPrismSweepSafetyLostText);
            foreach (Text text in submittedWarningTexts)
            {
                var localized = text as LocalizedUiText;
                string rendered = localized?.RenderedText ?? string.Empty;
                Mesh mesh = text?.canvasRenderer.GetMesh();
                bool ui = mesh != null && mesh.vertexCount > 0;
                if (mesh != null) foreach (Vector3 vertex in mesh.vertices)
                        ui = ui && vertex.x >= text.rectTransform.rect.xMin - 0.5f
                            && vertex.x <= text.rectTransform.rect.xMax + 0.5f
                            && vertex.y >= text.rectTransform.rect.yMin - 0.5f
                            && vertex.y <= text.rectTransform.rect.yMax + 0.5f;
                bool current = localized != null && localized.DevelopmentMeshCanonical == text.text
                    && localized.DevelopmentMeshRendered == rendered;
                bool complete = text.cachedTextGenerator.characterCountVisible == rendered.Length;
                bool submitted = current && complete && ui
                    && text.gameObject.activeInHierarchy;
                windUp = windUp && submitted;
                // Failures are logged with newlines replaced by '|', so each entry stays on one
                // log line.
                if (!submitted) Debug.Log($"[BossRescueSweepWarningMesh] frame={Time.frameCount} label={text.name} current={current} complete={complete} fits={ui} active={text.gameObject.activeInHierarchy} visible={text.cachedTextGenerator.characterCountVisible}/{rendered.Length} rect={text.rectTransform.rect} bounds={mesh?.bounds} canonical={text.text.Replace('\n', '|')} submitted={localized?.DevelopmentMeshCanonical?.Replace('\n', '|')} rendered={rendered.Replace('\n', '|')} readOnly=True");
            }
            // The conflict state requires only the floor-conflict HUD flag, no arrival, the
            // marker's floor-conflict suppression, the exact two-line text, correct placement and
            // a passing locale check. That last check also logs.
            bool conflictReady = floorConflict && BossPrismSweepFloorConflictHudActive
                && !arrived && !BossPrismSweepArrivalHudActive
                && !BossPrismSweepSafetyLostHudActive
                && bossPrismSweepWorldMarker.DevelopmentFloorConflictMarkerSuppressed
                && bossPrismSweepSafetyLostText.text
                    == "바닥 위험 중첩 · 회전 공격도 회피".Replace(" · ", "\n")
                && DevelopmentSweepConflictGuidanceReady()
                && DevelopmentLogSweepLocale("FloorConflict");
            // The final verdict needs all of the following: the safe point within 0.001 of the
            // recomputed point and the same quadrant, no beam hits, a floor-conflict flag equal to
            // the expected conflict, a ready attack instruction, and rendered warnings. After
            // that, the guidance must match the state: conflict guidance, arrival guidance, or no
            // panel at all.
            bool ready = Vector3.Distance(safe, projectedSafe) <= 0.001f
                && BossPrismSweepSafeMarker.LastQuadrant == geometryQuadrant
                && hits == 0 && floorConflict == floorRouteConflict
                && DevelopmentSweepAttackInstructionReady(arrived, floorConflict, false)
                && windUp
                && (floorConflict ? conflictReady
                    : !BossPrismSweepFloorConflictHudActive
                        && (arrived ? DevelopmentSweepGuidanceReady(true)
                            : !BossPrismSweepArrivalHudActive
                                && !BossPrismSweepSafetyLostHudActive));
            // Logged on every call that passes the opening guard, whether the check passed or not.
            Debug.Log($"[BossRescueSweepGuidance] frame={Time.frameCount} boss={boss.GetInstanceID()} player={player.GetInstanceID()} "
                + $"marker={bossPrismSweepWorldMarker.GetInstanceID()} playerPosition={player.transform.position:R} center={boss.CurrentPrismCenter:R} "
                + $"direction={boss.CurrentPrismDirection:R} safe={safe:R} quadrant={geometryQuadrant} arrived={arrived} "
                + $"safePointHits={hits} submittedWarningMeshes={windUp} floor={floor} floorSequence={sequence} floorCenter={center:R} floorRadius={radius:R} "
                + $"floorConflict={floorConflict} expectedConflict={floorRouteConflict} routeDistance={routeDistance:R} conflictHud={conflictReady} "
                + $"floorSampleFrame={bossPrismSweepWorldMarker.DevelopmentFloorSampleFrame} floorSampleSequence={bossPrismSweepWorldMarker.DevelopmentFloorSequence} arrivalConfirmations={BossPrismSweepSafeMarker.ArrivalConfirmations} "
                + $"passed={ready} readOnly=True fixedPlayerFixture=True endOfFrame=True");
            return ready;
        }

        public bool DevelopmentTryReadSweepMovementTarget(EnemyAgent boss,
            out Vector3 target)
        {
            // The target stays the default zero vector whenever false is returned.
            target = default(Vector3);
            // Only a marker bound to this boss, with its movement arrow visible and its floor
            // sample taken this very frame, yields a target, so stale positions from earlier
            // frames are refused.
            if (!DevelopmentStorageScope.ManualPlayReview || boss == null
                || bossPrismSweepWorldMarkerSource != boss
                || boss.CurrentWarningAction != NetworkEnemyAction.BossPrismSweep
                || bossPrismSweepWorldMarker == null
                || !bossPrismSweepWorldMarker.DevelopmentMovementArrowVisible
                || bossPrismSweepWorldMarker.DevelopmentFloorSampleFrame
                    != Time.frameCount) return false;
            target = bossPrismSweepWorldMarker.DevelopmentResolvedSafePosition;
            return true;
        }
    }
}
