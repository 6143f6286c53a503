/*
 * Development self-checks for AscentWorldUi that build a throwaway canvas host, wire synthetic HUD
 * texts into the component's fields, call its layout methods directly, and return how many checks
 * were tallied. The first routine sweeps languages, canvas scales and target captions through
 * MeasureAnchoredTargetCaption and ApplyAnchoredTargetCaption. It checks the measured baseline,
 * measurement caching, font-size bounds, lower-edge anchoring, and the exact 17-point fallback
 * when obstacles, screen edges or companion status rectangles block enlargement. The second
 * routine checks that an expired audio subtitle drops out of the target-label obstacles, and that
 * a live one is relabelled, narrowed and moved before it is collected. Each routine destroys its
 * host in a finally block; the first also restores the previously selected language there.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public sealed partial class AscentWorldUi : MonoBehaviour
    {
        /// <summary>Development audcheck-only: every medium/long translated key fits the canonical action-HUD rectangle without a script widening step.</summary>
        public static int DevelopmentAnchoredTargetCaptionChecks()
        {
            // The Canvas component lets each pass change scaleFactor, and the RectTransform
            // becomes the safe root that the caption is laid out in.
            GameObject host = new GameObject("Anchored target caption fixture",
                typeof(RectTransform), typeof(Canvas));
            // The loop below calls GameLocalization.Select for each language, so the current
            // language is saved here and reselected in the finally block.
            GameLanguage current = GameLocalization.Current;
            var checkCount = new AnchoredCaptionChecks();
            // Counts passes where the enlarged caption was applied versus kept at baseline; the
            // check after the sweep needs both counts above zero.
            int enlarged = 0;
            int fallback = 0;
            try
            {
                AscentWorldUi ui = host.AddComponent<AscentWorldUi>();
                // Disabling the component stops Unity from calling its per-frame callbacks, so
                // only the direct calls below change the layout.
                ui.enabled = false;
                ui.developmentTargetSingleLineFixture = true;
                ui.safeRoot = host.GetComponent<RectTransform>();
                ui.safeRoot.sizeDelta = new Vector2(1920f, 1080f);
                LocalizedUiText text = new GameObject("Target",
                    typeof(RectTransform), typeof(LocalizedUiText))
                    .GetComponent<LocalizedUiText>();
                text.transform.SetParent(ui.safeRoot, false);
                text.font = AscentUiFonts.Body;
                text.fontStyle = FontStyle.Bold;
                text.alignment = TextAnchor.MiddleCenter;
                text.horizontalOverflow = HorizontalWrapMode.Wrap;
                // One text object fills both fields, so any code reading either field sees the
                // caption under test.
                ui.targetLabel = ui.bossTitle = text;
                // The safe rectangle is 1904 by 1064, inset 8 units from each edge of the 1920 by
                // 1080 root.
                Rect safe = Rect.MinMaxRect(-952f, -532f, 952f, 532f);
                // Four languages, three scales and six captions give 72 passes, and each pass
                // makes ten checks.
                foreach (GameLanguage language in new[] {
                    GameLanguage.Korean, GameLanguage.English,
                    GameLanguage.Japanese, GameLanguage.Spanish })
                    foreach (float scale in new[] { 0.5f, 0.75f, 1f })
                        foreach (string value in DevelopmentTargetDetailCopy())
                        {
                            GameLocalization.Select(language, false);
                            host.GetComponent<Canvas>().scaleFactor = scale;
                            text.text = value;
                            // The font size is reset every pass because the previous pass's apply
                            // call may have enlarged it.
                            text.fontSize = 17;
                            // The rendered copy is captured before layout so later checks can
                            // prove the apply call did not rewrite or retranslate it.
                            string rendered = text.RenderedText;
                            float width = TargetLabelWidth(text.preferredWidth, 1920f, true);
                            text.rectTransform.sizeDelta = new Vector2(width, 24f);
                            Vector2 expected;
                            // The expected baseline height is never below 24; for example, a
                            // preferredHeight of 19.3 gives 24 and 31.2 gives 32.
                            expected = new Vector2(width, Mathf.Max(
                                24f, Mathf.Ceil(text.preferredHeight)));
                            ui.MeasureAnchoredTargetCaption();
                            CheckAnchoredCaption(ui.targetCaptionBaselineSize == expected,
                                "original font/width/height differs", ref checkCount);
                            // Measuring identical copy a second time must leave this measurement
                            // counter unchanged, which shows the result came from the cache.
                            int beforeCacheHits = ui.DevelopmentTargetCaptionMeasurements;
                            ui.MeasureAnchoredTargetCaption();
                            CheckAnchoredCaption(beforeCacheHits == ui.DevelopmentTargetCaptionMeasurements,
                                "cache miss on identical copy", ref checkCount);
                            // With no obstacles, enlargement is only limited by scale and the safe
                            // rectangle.
                            ui.targetLabelObstacles.Clear();
                            ui.ApplyAnchoredTargetCaption(Vector2.zero, safe);
                            CheckAnchoredCaption(text.text == value && text.RenderedText == rendered,
                                "canonical/translated copy changed", ref checkCount);
                            // The font must stay between 17 and 28, and at scale 1 it must remain
                            // exactly 17; only the 0.5 and 0.75 passes may grow it.
                            CheckAnchoredCaption(text.fontSize >= 17 && text.fontSize <= 28 &&
                                (scale < 0.8235294f || text.fontSize == 17),
                                "size bounds", ref checkCount);
                            // The vertical offset must equal half the height growth; for example,
                            // growing from 24 to 36 tall needs y = 6, which keeps the lower edge
                            // where the baseline had it.
                            CheckAnchoredCaption(text.rectTransform.anchoredPosition.x == 0f &&
                                Mathf.Abs(text.rectTransform.anchoredPosition.y -
                                    text.rectTransform.sizeDelta.y * 0.5f +
                                    expected.y * 0.5f) < 0.001f,
                                "original lower edge or horizontal anchor changed",
                                ref checkCount);
                            using (TextGenerator generator = new TextGenerator())
                            {
                                // Native layout at the applied size must place every character,
                                // and an enlarged caption must fit on one line.
                                CheckAnchoredCaption(generator.Populate(rendered,
                                    text.GetGenerationSettings(text.rectTransform.sizeDelta))
                                    && generator.characterCountVisible == rendered.Length,
                                    "incomplete native glyph layout", ref checkCount);
                                CheckAnchoredCaption(text.fontSize == 17 || generator.lineCount == 1,
                                    "enlarged copy wraps", ref checkCount);
                            }
                            // Counts which outcome the unobstructed apply produced, for the
                            // both-outcomes check after the sweep.
                            if (ui.DevelopmentTargetAnchoredApplied) enlarged++; else fallback++;
                            // A 4-by-4 obstacle centred on the origin sits under the caption, so
                            // the apply call must fall back to exactly the baseline font, size and
                            // position.
                            ui.targetLabelObstacles.Add(new Rect(-2f, -2f, 4f, 4f));
                            ui.ApplyAnchoredTargetCaption(Vector2.zero, safe);
                            CheckAnchoredCaption(text.fontSize == 17 &&
                                text.rectTransform.sizeDelta == expected &&
                                text.rectTransform.anchoredPosition == Vector2.zero &&
                                !ui.DevelopmentTargetAnchoredApplied,
                                "warning fallback is not exact baseline", ref checkCount);
                            ui.targetLabelObstacles.Clear();
                            // An anchor 2 units inside the top-right corner of the safe rectangle
                            // must leave the caption at 17 and at that anchor, not moved to
                            // another slot.
                            ui.ApplyAnchoredTargetCaption(new Vector2(950f, 530f), safe);
                            CheckAnchoredCaption(text.fontSize == 17 &&
                                text.rectTransform.anchoredPosition == new Vector2(950f, 530f),
                                "edge fallback searched a new slot", ref checkCount);
                        }
                CheckAnchoredCaption(enlarged > 0 && fallback > 0,
                    "positive enlargement and baseline controls missing", ref checkCount);
                // At scale 0.5 this caption must produce a candidate above 17 points and more than
                // 8 units wider than the baseline, so the reservation checks below have a band to
                // block.
                host.GetComponent<Canvas>().scaleFactor = 0.5f;
                GameLocalization.Select(GameLanguage.English, false);
                text.text = "공격 표적"; ui.MeasureAnchoredTargetCaption();
                Vector2 baseline = ui.targetCaptionBaselineSize;
                Vector2 candidate = ui.targetCaptionCandidateSize;
                CheckAnchoredCaption(ui.targetCaptionCandidateFont > 17 &&
                    candidate.x > baseline.x + 8f,
                    "status negative control has no new band", ref checkCount);
                RectTransform status = new GameObject("Current companion status",
                    typeof(RectTransform)).GetComponent<RectTransform>();
                status.SetParent(ui.safeRoot, false);
                status.sizeDelta = new Vector2(1f, 1f);
                // Placing the 1-unit status at candidate.x/2 - 1 puts it inside the enlarged band
                // but outside the baseline; for example, with a candidate width of 120 and a
                // baseline of 100, x = 59 against half-widths of 60 and 50.
                status.anchoredPosition = new Vector2(
                    candidate.x * 0.5f - 1f, 0f);
                // Registering the rectangle as a companion label background makes the apply call
                // treat it as a reservation.
                ui.companionLabelBackgrounds.Add(status);
                ui.ApplyAnchoredTargetCaption(Vector2.zero, safe);
                CheckAnchoredCaption(text.fontSize == 17 &&
                    !ui.DevelopmentTargetAnchoredApplied,
                    "current status reservation ignored", ref checkCount);
                // Centred at the origin, the status also overlaps the baseline, and enlargement
                // must still be refused.
                status.anchoredPosition = Vector2.zero;
                ui.ApplyAnchoredTargetCaption(Vector2.zero, safe);
                CheckAnchoredCaption(text.fontSize == 17 &&
                    !ui.DevelopmentTargetAnchoredApplied,
                    "pre-existing status overlap allowed enlargement", ref checkCount);
                // Once the status is inactive it must stop reserving space, so enlargement is
                // applied again.
                status.gameObject.SetActive(false);
                ui.ApplyAnchoredTargetCaption(Vector2.zero, safe);
                CheckAnchoredCaption(ui.DevelopmentTargetAnchoredApplied,
                    "hidden status remained reserved", ref checkCount);
                Debug.Log("[AnchoredTargetCaptionControls] checks=" + checkCount.checks +
                    " enlarged=" + enlarged + " retained=" + fallback +
                    " passed=True originalBaseline=True bottomAnchor=True currentReservations=True exactFallback=True cachedMeasurement=True nativeFontLayout=True syntheticUi=True actualCombat=False glyphPixels=False");
                return checkCount.checks;
            }
            finally
            {
                // Runs even if a check throws, so the user's language and the scene are restored.
                GameLocalization.Select(current, false);
                Object.DestroyImmediate(host);
            }
        }

        /// <summary>
        /// The medium and long captions the target label shows in play, built from the same copy
        /// helpers the target label uses.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<string> DevelopmentTargetDetailCopy()
        {
            // Six captions cover the range-warning, rift-mark, exposure, boss, mid-boss and elite
            // cases at fixed sample values.
            yield return CombatHudText.TargetOutsideRange;
            yield return CombatHudText.TargetRiftMark(3.5f);
            yield return TargetExposureCopy(2.5f);
            yield return "보스 표적 · " + CombatHudText.BossName("RIFT WARDEN");
            yield return "중간 보스 · " + CombatHudText.BossName("MOONWELL CORRUPTOR");
            yield return CombatHudText.TargetElite(EliteModifier.Bulwark, 0.5f);
        }

        /// <summary>
        /// Fixture texts hang directly under the safe root, like the HUD texts they stand in for.
        /// </summary>
        private static Text ParentedHudElement(string name, AscentWorldUi ui)
        {
            // The fixture struct is passed by reference to CreateSafeRootText, which creates the
            // text under the safe root.
            var fixture = new SafeRootTextFixture { ui = ui };
            return CreateSafeRootText(name, ref fixture);
        }

        public static int DevelopmentTargetSubtitleOrderChecks()
        {
            GameObject host = new GameObject("Current subtitle reservation fixture",
                typeof(RectTransform), typeof(Canvas));
            var checks = new SubtitleReservationChecks();
            try
            {
                AscentWorldUi ui = host.AddComponent<AscentWorldUi>();
                ui.enabled = false;
                ui.safeRoot = ui.overlayRoot = host.GetComponent<RectTransform>();
                ui.safeRoot.sizeDelta = new Vector2(1920f, 1080f);
                // The boss title and kill confirmation are inactive and the announcement is empty,
                // leaving the subtitle as the one element the checks below expect to collect.
                ui.bossTitle = ParentedHudElement("Scale reference", ui);
                ui.bossTitle.gameObject.SetActive(false);
                ui.killConfirmation = ParentedHudElement("Inactive kill", ui);
                ui.killConfirmation.gameObject.SetActive(false);
                ui.announcement = ParentedHudElement("Empty announcement", ui);
                ui.announcement.text = "";
                ui.audioSubtitle = ParentedHudElement("Subtitle", ui);
                ui.audioSubtitle.font = AscentUiFonts.Body;
                RectTransform rect = ui.audioSubtitle.rectTransform;
                // Anchor and pivot at bottom centre make anchoredPosition measure from the
                // subtitle's lower edge at the root's bottom centre.
                rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0f);
                rect.pivot = new Vector2(0.5f, 0f);
                // A wide 1800 by 80 party rectangle below centre stands for the lane the subtitle
                // must move away from.
                ui.partyHud = new GameObject("Party reservation",
                    typeof(RectTransform)).GetComponent<RectTransform>();
                ui.partyHud.SetParent(ui.safeRoot, false);
                ui.partyHud.sizeDelta = new Vector2(1800f, 80f);
                ui.partyHud.anchoredPosition = new Vector2(0f, -400f);
                foreach (float scale in new[] { 0.5f, 1f, 1.5f })
                {
                    host.GetComponent<Canvas>().scaleFactor = scale;
                    ui.audioSubtitle.gameObject.SetActive(true);
                    rect.sizeDelta = new Vector2(900f, 68f);
                    rect.anchoredPosition = new Vector2(300f, 300f);
                    // An expiry one second in the past: the still-active subtitle is collected
                    // once, then UpdateAudioSubtitle must hide it, reset its priority to 0, and
                    // leave no obstacle.
                    ui.audioSubtitleVisibleUntil = Time.unscaledTime - 1f;
                    ui.audioSubtitlePriority = 3;
                    ui.CollectTargetLabelObstacles(); CheckSubtitleReservation(ui.targetLabelObstacles.Count == 1, ref checks);
                    ui.UpdateAudioSubtitle(); ui.SeparateAudioSubtitleFromParty();
                    ui.CollectTargetLabelObstacles();
                    CheckSubtitleReservation(ui.targetLabelObstacles.Count == 0 &&
                        !ui.audioSubtitle.gameObject.activeSelf &&
                        ui.audioSubtitlePriority == 0, ref checks);

                    // The stale text and the null rendered label mean the update has to rebuild
                    // the text from the base and direction labels.
                    ui.audioSubtitle.gameObject.SetActive(true);
                    rect.sizeDelta = new Vector2(900f, 68f);
                    rect.anchoredPosition = new Vector2(300f, 300f);
                    ui.audioSubtitle.text = "Historical instruction";
                    ui.audioSubtitleBaseLabel = "Current instruction";
                    ui.audioSubtitleDirectionLabel = "Front";
                    ui.audioSubtitleRenderedLabel = null;
                    ui.audioSubtitleAction = NetworkEnemyAction.Rune;
                    // The expiry is set 10 seconds ahead, and the update must leave both it and
                    // the priority unchanged.
                    float expected = Time.unscaledTime + 10f;
                    ui.audioSubtitleVisibleUntil = expected;
                    ui.audioSubtitlePriority = 3;
                    ui.CollectTargetLabelObstacles();
                    // This obstacle snapshot is taken before the update so the checks can show the
                    // collected rectangle moved along with the subtitle.
                    Rect before = ui.targetLabelObstacles[0];
                    ui.UpdateAudioSubtitle(); ui.SeparateAudioSubtitleFromParty();
                    ui.CollectTargetLabelObstacles();
                    Rect after;
                    // After moving, the single collected obstacle must equal the rectangle
                    // TryHudRect reports for the subtitle now.
                    CheckSubtitleReservation(ui.TryHudRect(rect, out after, 8f) &&
                        ui.targetLabelObstacles.Count == 1 &&
                        ui.targetLabelObstacles[0].Equals(after), ref checks);
                    CheckSubtitleReservation(!after.Equals(before) && rect.anchoredPosition != new Vector2(300f, 300f), ref checks);
                    // The rebuilt text combines the direction and base labels, and the width must
                    // shrink from the 900 it was given.
                    CheckSubtitleReservation(ui.audioSubtitle.text == "[소리 Front]  Current instruction" &&
                        rect.sizeDelta.x < 900f, ref checks);
                    CheckSubtitleReservation(ui.audioSubtitleVisibleUntil == expected &&
                        ui.audioSubtitlePriority == 3, ref checks);
                    // At scale 0.5 only non-overlap with the party rectangle is checked; at 1 and
                    // 1.5 the subtitle must land exactly at (0, 112).
                    if (scale < 0.75f)
                    {
                        Rect party;
                        CheckSubtitleReservation(ui.TryHudRect(ui.partyHud, out party, 8f) &&
                            !after.Overlaps(party), ref checks);
                    }
                    else CheckSubtitleReservation(rect.anchoredPosition ==
                        new Vector2(0f, 112f), ref checks);
                    // A second update pass must leave the obstacle exactly where the first pass
                    // put it.
                    ui.UpdateAudioSubtitle();
                    ui.SeparateAudioSubtitleFromParty();
                    ui.CollectTargetLabelObstacles();
                    CheckSubtitleReservation(ui.targetLabelObstacles.Count == 1 &&
                        ui.targetLabelObstacles[0].Equals(after), ref checks);
                }
                Debug.Log("[TargetSubtitleOrderControls] checks=" + checks.checks +
                    " passed=True originalAudioUpdate=True originalObstacleCollector=True expiredNegativeControl=True currentWidthAndLane=True durationAndPriorityUnchanged=True syntheticUi=True actualCombat=False");
                return checks.checks;
            }
            finally { Object.DestroyImmediate(host); }
        }
    }

}
