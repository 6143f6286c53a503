/*
 * Builds the overlay HUD widgets that point at offscreen threats, boss targets, rune lanes, party
 * commands and companions, and runs development checks that read those widgets back. Pooled
 * getters grow their lists on demand up to the requested index. Single Create methods build one
 * hidden indicator each: a solid-colour root panel, a narrow left strip and a label. The
 * development checks inspect label text, font, glyph coverage and on-screen rectangles against
 * safeRoot and return a pass/fail bool. The two layout checks drive PlaceEdgeGuidance with forced
 * collisions or a blocked half of the screen, and each puts back the state it changed.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    /// <summary>
    /// Secondary spatial UI. It owns no combat state and only renders snapshots.
    /// </summary>
    public sealed partial class AscentWorldUi : MonoBehaviour
    {
        /// <summary>
        /// Returns true only when the active target, pressure and total rune lane counts equal the
        /// expected values, and every active lane indicator passes its content, font, glyph and
        /// layout checks. Pooled indicators past the active count must also be switched off. For
        /// example, expectedTargets 2 and expectedPressure 1 require
        /// BossRuneLaneGuidanceActiveCount to be 3. When locale is true, translation checks apply
        /// and one log line is written per slot, tagged with stage.
        /// </summary>
        private bool DevelopmentRuneLaneReadoutReady(
            int expectedTargets,
            int expectedPressure,
            bool locale,
            string stage)
        {
            // The counts are checked before the loop, so a mismatch returns early without indexing
            // bossRuneLanes or the indicator pool.
            if (BossRuneTargetGuidanceActiveCount != expectedTargets
                || BossRunePressureGuidanceActiveCount != expectedPressure
                || BossRuneLaneGuidanceActiveCount != expectedTargets + expectedPressure)
            {
                return false;
            }

            bool ready = true;
            // Slot i pairs bossRuneLanes[i] with bossRuneLaneIndicators[i], so both lists must
            // hold at least BossRuneLaneGuidanceActiveCount entries.
            for (int i = 0; i < BossRuneLaneGuidanceActiveCount; i++)
            {
                BossRuneLaneSnapshot lane = bossRuneLanes[i];
                DangerIndicator indicator = bossRuneLaneIndicators[i];
                Text label = indicator.Label;
                bool target = lane.Kind == BossRuneLaneKind.Target;
                // The indicator must be visible in the hierarchy. It must use the Japanese font
                // when Japanese is the current language, and the Emphasis font for every other
                // language.
                bool hierarchy = indicator.Root.gameObject.activeInHierarchy
                                 && (label.font == (GameLocalization.Current == GameLanguage.Japanese
                                     ? AscentUiFonts.Japanese
                                     : AscentUiFonts.Emphasis));
                // These checks read the canonical label.text, not the rendered copy, so they hold
                // in every language. The text must use the target or pressure wording and start
                // with the "◇ [" or "━━ [" prefix. Its scaled font size must be at least 13.9:
                // fontSize 14 at scale 1.0 gives 14 and passes, but at scale 0.9 it gives 12.6 and
                // fails. The preferred text size may exceed the rect by at most 1 unit.
                bool semantic = label.text.Contains(target ? CombatHudText.RoleName(lane.Role) + " 표적" : "압박 경로")
                                && label.text.Contains(target ? "선 밖으로 회피" : "진입 금지")
                                && label.text.StartsWith(target ? "◇ [" : "━━ [")
                                && label.fontSize * EncounterCanvasScale >= 13.9f
                                && label.preferredWidth <= label.rectTransform.rect.width + 1f
                                && label.preferredHeight <= label.rectTransform.rect.height + 1f;
                // When the label is a LocalizedUiText, its RenderedText is the string actually
                // shown. A plain Text falls back to its own text.
                LocalizedUiText localized = label as LocalizedUiText;
                string rendered = localized != null ? localized.RenderedText : label.text;
                int missingGlyphs = 0;
                // RequestCharactersInTexture is called first so a dynamic font has had the chance
                // to add these glyphs before HasCharacter is queried. Whitespace is not counted as
                // missing.
                label.font.RequestCharactersInTexture(rendered, label.fontSize, label.fontStyle);
                foreach (char glyph in rendered)
                {
                    if (!char.IsWhiteSpace(glyph) && !label.font.HasCharacter(glyph)) missingGlyphs++;
                }

                // Korean always passes this check. Any other language passes only if the rendered
                // string contains no Hangul.
                bool translated = GameLocalization.Current == GameLanguage.Korean
                    || !GameLocalization.HasHangul(rendered);
                // The scope is the text between the fixed-length prefix and the first ']': 3
                // characters for "◇ [" and 4 for "━━ [". For "◇ [AB] …", markerEnd is 5 and
                // Substring(3, 2) gives "AB". A missing ']', or one before markerStart, gives an
                // empty scope.
                int markerEnd = label.text.IndexOf(']');
                int markerStart = target ? 3 : 4;
                string canonicalScope = markerEnd >= markerStart
                    ? GameLocalization.TranslateUi(label.text.Substring(markerStart, markerEnd - markerStart))
                    : string.Empty;
                string canonicalRole = GameLocalization.TranslateUi(CombatHudText.RoleName(lane.Role));
                // Rebuilds the expected copy for each supported language from the translated scope
                // and role. For any other language the expected copy is label.text itself, so
                // copyMatch then compares the rendered text with the canonical text.
                string copy = GameLocalization.Current switch
                {
                    GameLanguage.English => target
                        ? "◇ [" + canonicalScope + "] " + canonicalRole + " targeted\nDodge outside the line"
                        : "━━ [" + canonicalScope + "] Pressure lane\nDo not enter",
                    GameLanguage.Japanese => target
                        ? "◇ [" + canonicalScope + "] " + canonicalRole + "が標的\n線の外へ回避"
                        : "━━ [" + canonicalScope + "] 危険な経路\n進入禁止",
                    GameLanguage.Spanish => target
                        ? "◇ [" + canonicalScope + "] Objetivo: " + canonicalRole + "\nEsquiva fuera de la línea"
                        : "━━ [" + canonicalScope + "] Ruta de presión\nNo entres",
                    _ => label.text
                };
                bool copyMatch = rendered == copy;
                // A plain Text can never satisfy this check. That only matters when locale is
                // true, because the locale flag gates this result below.
                bool meshCopyMatch = localized != null
                                     && localized.DevelopmentMeshCanonical == label.text
                                     && localized.DevelopmentMeshRendered == rendered
                                     && label.cachedTextGenerator.characterCountVisible == rendered.Length;
                // Content failures are folded into ready but do not skip the layout checks, so
                // every slot is still measured and logged.
                ready &= hierarchy && semantic && missingGlyphs == 0
                         && (!locale || (translated && copyMatch && meshCopyMatch));

                // If the rect for this indicator cannot be resolved, the slot fails and its
                // framing, overlap and log steps are skipped.
                if (!TryHudRect(indicator.Root, out Rect rect, 8f))
                {
                    ready = false;
                    continue;
                }

                // Both corners must lie inside safeRoot.rect, which makes the whole rectangle lie
                // inside it.
                bool framed = safeRoot.rect.Contains(rect.min) && safeRoot.rect.Contains(rect.max);
                int overlaps = CountHudOverlaps(indicator.Root);
                int pairOverlaps = 0;
                // Mobile platforms skip this check. Elsewhere the bottom edge must sit at least 24
                // / EncounterCanvasScale above the safe area's bottom; for example, scale 1.5
                // needs 16 units.
                bool bottomClear = Application.isMobilePlatform
                                   || rect.yMin >= safeRoot.rect.yMin + 24f / EncounterCanvasScale;
                // Each slot is compared only with the earlier slots, so every overlapping pair is
                // counted once.
                for (int pair = 0; pair < i; pair++)
                {
                    if (TryHudRect(bossRuneLaneIndicators[pair].Root, out Rect other, 8f)
                        && rect.Overlaps(other))
                    {
                        pairOverlaps++;
                    }
                }

                ready &= framed && overlaps == 0 && pairOverlaps == 0 && bottomClear;
                // The log line is written only for locale runs, and the rendered text in it is
                // flattened onto one line with " / ".
                if (locale)
                {
                    Debug.Log(string.Format(
                        "[RuneLaneLocaleLabel] stage={0} frame={1} meshFrame={2} language={3} slot={4} kind={5} role={6} " +
                        "canonical={7} translated={8} copy={9} mesh={10} missingGlyphs={11} framed={12} overlaps={13} pairOverlaps={14} " +
                        "bottomClear={15} nominalPx={16:F2} preferred={17:F1}x{18:F1} actual={19:F1}x{20:F1} rendered=[{21}] readOnly=True",
                        stage,
                        Time.frameCount,
                        localized?.DevelopmentMeshFrame,
                        GameLocalization.Code(GameLocalization.Current),
                        i,
                        lane.Kind,
                        lane.Role,
                        hierarchy && semantic,
                        translated,
                        copyMatch,
                        meshCopyMatch,
                        missingGlyphs,
                        framed,
                        overlaps,
                        pairOverlaps,
                        bottomClear,
                        label.fontSize * EncounterCanvasScale,
                        label.preferredWidth,
                        label.preferredHeight,
                        label.rectTransform.rect.width,
                        label.rectTransform.rect.height,
                        rendered.Replace("\n", " / ")));
                }
            }

            // Uses activeSelf, not activeInHierarchy, so trailing pool entries must themselves be
            // switched off rather than merely hidden by a parent.
            for (int i = BossRuneLaneGuidanceActiveCount; i < bossRuneLaneIndicators.Count; i++)
            {
                ready &= !bossRuneLaneIndicators[i].Root.gameObject.activeSelf;
            }

            return ready;
        }

        /// <summary>
        /// Checks the boss target indicator for the given role. The label must contain the role
        /// name and the fixed Korean evade phrase, plus one of two phrases chosen by localTarget,
        /// and no English TARGET or EVADE tokens. It must use the Emphasis font, meet the same 13.9
        /// scaled-size and fit limits, lie fully inside safeRoot, and overlap no other HUD element.
        /// It returns false straight away if the indicator is inactive.
        /// </summary>
        public bool DevelopmentBossTargetKoreanReady(HeroRoleId role, bool localTarget)
        {
            if (!BossTargetIndicatorActive) return false;
            Text label = bossTargetIndicator.Label;
            // The && chain short-circuits, so TryHudRect runs only after the text and font checks
            // pass, and rect is read only when it succeeded.
            bool ready = label.text.Contains(CombatHudText.RoleName(role))
                         && label.text.Contains("범위 밖으로 회피")
                         && label.text.Contains(localTarget ? "나를 노림" : "동료 위치 확인")
                         && !label.text.Contains("TARGET")
                         && !label.text.Contains("EVADE")
                         && label.font == AscentUiFonts.Emphasis
                         && label.fontSize * EncounterCanvasScale >= 13.9f
                         && label.preferredWidth <= label.rectTransform.rect.width + 1f
                         && label.preferredHeight <= label.rectTransform.rect.height + 1f
                         && TryHudRect(bossTargetIndicator.Root, out Rect rect, 8f)
                         && safeRoot.rect.Contains(rect.min)
                         && safeRoot.rect.Contains(rect.max)
                         && CountHudOverlaps(bossTargetIndicator.Root) == 0;
            // Only characters in the Hangul syllable range U+AC00 to U+D7A3 are checked for
            // glyphs. Other characters are not counted, unlike the rune lane check.
            label.font.RequestCharactersInTexture(label.text, label.fontSize, label.fontStyle);
            foreach (char glyph in label.text)
            {
                if (glyph >= 0xAC00 && glyph <= 0xD7A3 && !label.font.HasCharacter(glyph)) ready = false;
            }
            return ready;
        }

        /// <summary>
        /// Tests where PlaceEdgeGuidance puts a 230×60 probe when the area it is aimed at is
        /// blocked. The check blocks a synthetic top region and aims the probe near the top edge,
        /// pointing up. It passes only if placement reports containment and the probe lands fully
        /// below y 0 and inside safeRoot.
        /// </summary>
        public bool DevelopmentProbeBlockedEdgeFallback()
        {
            // Copies the current occupied rectangles so the finally block can put them back.
            Rect[] originalOccupied = edgeGuidanceOccupied.ToArray();
            RectTransform probe = new GameObject(
                "Blocked Edge Fallback Probe",
                typeof(RectTransform)).GetComponent<RectTransform>();
            try
            {
                probe.SetParent(overlayRoot, false);
                probe.sizeDelta = new Vector2(230f, 60f);
                // The rectangle runs from y 0 up by half the safe height across the full width.
                // The bounds.max.y < 0 check then requires the probe to be placed entirely below
                // it.
                Rect fullTopHalf = new Rect(
                    safeRoot.rect.xMin,
                    0f,
                    safeRoot.rect.width,
                    safeRoot.rect.height * 0.5f);
                edgeGuidanceOccupied.Clear();
                edgeGuidanceOccupied.Add(fullTopHalf);
                // The aim point is 120 units below the safe area's top edge, which puts it inside
                // the blocked region.
                probe.anchoredPosition = PlaceEdgeGuidance(
                    probe,
                    new Vector2(0f, safeRoot.rect.yMax - 120f),
                    Vector2.up,
                    out bool edgeContained);
                Bounds bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(safeRoot, probe);
                bool passed = edgeContained
                              && bounds.max.y < 0f
                              && safeRoot.rect.Contains(bounds.min)
                              && safeRoot.rect.Contains(bounds.max);
                Debug.Log($"[BlockedEdgeFallback] passed={passed} syntheticTopHalfBlocked=True");
                return passed;
            }
            finally
            {
                // Runs even if placement throws, so the real occupied list is restored and the
                // probe is destroyed. Destroy takes effect at the end of the frame.
                edgeGuidanceOccupied.Clear();
                edgeGuidanceOccupied.AddRange(originalOccupied);
                Object.Destroy(probe.gameObject);
            }
        }

        /// <summary>
        /// Forces six different indicators onto one edge point and checks that the edge guidance
        /// layout separates them. It lazily creates any missing single indicators and the first
        /// pooled lane and danger entries. It passes when no placement fell back, all six lie
        /// inside safeRoot, the layout counted all six, at least one overlap was resolved per
        /// indicator after the first, and no overlap remains.
        /// </summary>
        public bool DevelopmentProbeEdgeGuidanceCollisionLayout()
        {
            // Without a safe root there is nothing to measure against, so the check fails.
            if (safeRoot == null) return false;
            // The layout pass is begun before any placement, and the counters in the return
            // expression are read only after these six placements.
            BeginEdgeGuidanceLayout();
            if (bossTargetIndicator == null) bossTargetIndicator = CreateBossTargetIndicator();
            if (bossRuneAdaptIndicator == null) bossRuneAdaptIndicator = CreateBossRuneAdaptIndicator();
            if (bossRecoveryResumeIndicator == null) bossRecoveryResumeIndicator = CreateBossRecoveryResumeIndicator();
            if (partyCommandIndicator == null) partyCommandIndicator = CreatePartyCommandIndicator();
            // Index 0 makes each pool create its first entry if the pool is empty.
            DangerIndicator firstLane = GetBossRuneLaneIndicator(0);
            DangerIndicator firstThreat = GetDangerIndicator(0);
            RectTransform[] roots =
            {
                bossTargetIndicator.Root,
                bossRuneAdaptIndicator.Root,
                bossRecoveryResumeIndicator.Root,
                firstLane.Root,
                partyCommandIndicator.Root,
                firstThreat.Root
            };
            // Every root is given the same target point on the right safe edge, so each placement
            // after the first starts out colliding.
            Vector2 fullGuidancePoint = ProjectToSafeEdge(Vector2.right);
            bool noFallback = true;
            foreach (RectTransform root in roots)
            {
                // Scale is reset and the root is activated before placement, so the layout
                // measures it at its normal size.
                root.localScale = Vector3.one;
                root.gameObject.SetActive(true);
                root.anchoredPosition = PlaceEdgeGuidance(
                    root,
                    fullGuidancePoint,
                    Vector2.right,
                    out bool contained);
                noFallback &= contained;
            }

            bool fullyContained = true;
            foreach (RectTransform root in roots)
            {
                Bounds bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(safeRoot, root);
                fullyContained &= safeRoot.rect.Contains(bounds.min) && safeRoot.rect.Contains(bounds.max);
                // Each root is switched off after measuring, so the probe leaves none of these
                // indicators visible.
                root.gameObject.SetActive(false);
            }
            // With six roots this expects at least 5 resolved overlaps.
            int expectedResolvedPairs = roots.Length - 1;
            return noFallback && fullyContained
                   && EdgeGuidanceLayoutActiveCount == roots.Length
                   && EdgeGuidanceOverlapResolutions >= expectedResolvedPairs
                   && EdgeGuidanceResidualOverlaps == 0;
        }

        /// <summary>
        /// Turns a direction into one of eight compass codes. A y beyond ±0.55 selects the north or
        /// south band, and within that band an x beyond ±0.38 makes it diagonal. Anything else is
        /// east or west by the sign of x, with x = 0 counted as east. For example, (0.3, 0.8) gives
        /// N, (0.5, 0.6) gives NE, and (0, 0.2) gives E.
        /// </summary>
        private static string Compass(Vector2 direction)
        {
            if (direction.y > 0.55f) return direction.x > 0.38f ? "NE" : direction.x < -0.38f ? "NW" : "N";
            if (direction.y < -0.55f) return direction.x > 0.38f ? "SE" : direction.x < -0.38f ? "SW" : "S";
            return direction.x >= 0f ? "E" : "W";
        }

        /// <summary>
        /// Maps each compass code to a Korean direction phrase. Compass can only return these eight
        /// codes, so the default arm is reached only by SW.
        /// </summary>
        private static string ScreenDirectionKorean(Vector2 direction)
        {
            return Compass(direction) switch
            {
                "N" => "위", "S" => "아래", "E" => "오른쪽", "W" => "왼쪽",
                "NE" => "오른쪽 위", "NW" => "왼쪽 위", "SE" => "오른쪽 아래", _ => "왼쪽 아래"
            };
        }
        /// <summary>
        /// A null camera is what Unity expects for a Screen Space Overlay canvas. The call returns
        /// false when the point cannot be mapped into safeRoot's local space.
        /// </summary>
        private bool TryProject(Vector2 screenPoint, out Vector2 local)
        {
            return RectTransformUtility.ScreenPointToLocalPointInRectangle(
                safeRoot, screenPoint, null, out local);
        }

        /// <summary>
        /// Grows the enemy bar pool until the requested index exists, then returns that entry. Each
        /// bar is a dark 66×8 root holding a delayed-damage fill, a main fill, a left target accent
        /// and a lock label. The accent and lock start hidden.
        /// </summary>
        private WorldBar GetEnemyBar(int index)
        {
            while (enemyBars.Count <= index)
            {
                RectTransform root = CreatePanel("Enemy Health", overlayRoot, new Color(0.015f, 0.02f, 0.04f, 0.94f));
                SetAnchored(root, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(66f, 8f), new Vector2(0.5f, 0.5f));
                // The delayed-damage fill is created before the main fill, so it sits earlier
                // among the siblings and draws underneath. Both fill left to right.
                Transform delayedGlow = CreatePanel("Delayed Damage", root, new Color(1f, 0.74f, 0.28f, 1f));
                Image delayedFill = delayedGlow.GetComponent<Image>();
                delayedFill.type = Image.Type.Filled;
                delayedFill.fillMethod = Image.FillMethod.Horizontal;
                delayedFill.fillOrigin = (int)Image.OriginHorizontal.Left;
                delayedFill.raycastTarget = false;
                Stretch(delayedFill.rectTransform, 1f);
                Transform fillT = CreatePanel("Fill", root, Color.cyan);
                Image fill = fillT.GetComponent<Image>();
                fill.type = Image.Type.Filled;
                fill.fillMethod = Image.FillMethod.Horizontal;
                fill.fillOrigin = (int)Image.OriginHorizontal.Left;
                fill.raycastTarget = false;
                Stretch(fill.rectTransform, 1f);
                Transform accentT = CreatePanel("Target Accent", root, new Color(1f, 0.68f, 0.12f, 1f));
                Image accent = accentT.GetComponent<Image>();
                accent.raycastTarget = false;
                accent.rectTransform.anchorMin = new Vector2(0f, 0f);
                accent.rectTransform.anchorMax = new Vector2(0f, 1f);
                accent.rectTransform.pivot = new Vector2(1f, 0.5f);
                // Anchored to the left edge with a right pivot at x −3, the 3-wide accent spans x
                // −6 to −3, just outside the bar.
                accent.rectTransform.anchoredPosition = new Vector2(-3f, 0f);
                accent.rectTransform.sizeDelta = new Vector2(3f, 0f);
                Text targetLock = CreateText("Target Lock", root, 11, TextAnchor.MiddleCenter,
                    new Color(1f, 0.78f, 0.32f, 1f));
                targetLock.fontStyle = FontStyle.Bold;
                // The lock label is anchored to the top centre with a bottom pivot and a 9-unit
                // lift, so it sits above the bar.
                SetAnchored(targetLock.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, 9f),
                    new Vector2(96f, 16f), new Vector2(0.5f, 0f));
                accentT.gameObject.SetActive(false);
                targetLock.gameObject.SetActive(false);
                root.GetComponent<Image>().raycastTarget = false;
                enemyBars.Add(new WorldBar(root, delayedFill, fill, accent, targetLock));
            }
            return enemyBars[index];
        }

        /// <summary>
        /// Grows the companion label pool one index at a time. Each step appends to labels,
        /// backgrounds, accents, origins and status leaders together, so the same index addresses
        /// one companion in every list. The label is a sibling of its background under overlayRoot,
        /// not its child, so the two must be positioned separately.
        /// </summary>
        private Text GetCompanionLabel(int index)
        {
            while (companionLabels.Count <= index)
            {
                RectTransform background = CreatePanel(
                    "Rescue Contrast",
                    overlayRoot,
                    new Color(0.035f, 0.012f, 0.025f, 0.96f));
                background.GetComponent<Image>().raycastTarget = false;
                SetAnchored(background, new Vector2(0.5f, 0.5f), Vector2.zero,
                    new Vector2(300f, 56f), new Vector2(0.5f, 0.5f));
                RectTransform accent = CreatePanel("Companion Accent", background, Color.white);
                Image accentImage = accent.GetComponent<Image>();
                accentImage.raycastTarget = false;
                SetAnchored(accent, new Vector2(0f, 0f), new Vector2(4f, 0f),
                    new Vector2(4f, -8f), new Vector2(0f, 0.5f));
                // Overriding anchorMax after SetAnchored makes the accent stretch along the
                // background's full left edge instead of sitting at one anchor point.
                accent.anchorMax = new Vector2(0f, 1f);
                companionLabelAccents.Add(accentImage);
                background.gameObject.SetActive(false);
                companionLabelBackgrounds.Add(background);
                Text label = CreateText("Companion Label", overlayRoot, 16, TextAnchor.MiddleCenter, Color.white);
                SetAnchored(label.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero,
                    new Vector2(250f, 24f), new Vector2(0.5f, 0.5f));
                companionLabels.Add(label);
                // A zero origin is stored as a placeholder so companionLabelOrigins stays the same
                // length as the other lists.
                companionLabelOrigins.Add(Vector2.zero);
                // The leader goes under companionLeaderLayer, not overlayRoot, and starts hidden.
                // Its line image is a child, so hiding the leader also hides the line.
                RectTransform leader = CreatePanel("Companion Status Leader", companionLeaderLayer,
                    CompanionLeaderOutlineColor());
                SetAnchored(leader, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero,
                    new Vector2(0.5f, 0.5f));
                leader.GetComponent<Image>().raycastTarget = false;
                RectTransform line = CreatePanel("Companion Role Line", leader, Color.white);
                Image lineImage = line.GetComponent<Image>();
                SetAnchored(lineImage.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero,
                    Vector2.zero, new Vector2(0.5f, 0.5f));
                lineImage.raycastTarget = false;
                leader.gameObject.SetActive(false);
                companionStatusLeaders.Add(new CompanionStatusLeader { Root = leader, Line = lineImage });
            }
            return companionLabels[index];
        }

        /// <summary>
        /// Grows the offscreen danger pool of 248×58 panels. Each has a 7-wide severity strip on
        /// the left, and its label uses a Stretch value of 7, equal to the strip width. Unlike the
        /// other factories, these indicators are not switched off when created.
        /// </summary>
        private DangerIndicator GetDangerIndicator(int index)
        {
            while (dangerIndicators.Count <= index)
            {
                RectTransform root = CreatePanel("Offscreen Danger", overlayRoot, new Color(0.025f, 0.03f, 0.07f, 0.94f));
                SetAnchored(root, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(248f, 58f), new Vector2(0.5f, 0.5f));
                root.GetComponent<Image>().raycastTarget = false;
                Transform severityT = CreatePanel("Threat Level", root, new Color(1f, 0.56f, 0.18f, 1f));
                Image severity = severityT.GetComponent<Image>();
                severity.raycastTarget = false;
                severity.rectTransform.anchorMin = new Vector2(0f, 0f);
                severity.rectTransform.anchorMax = new Vector2(0f, 1f);
                severity.rectTransform.offsetMin = Vector2.zero;
                severity.rectTransform.offsetMax = new Vector2(7f, 0f);
                Text label = CreateText("Direction and Attack", root, 15,
                    TextAnchor.MiddleCenter, Color.white);
                Stretch(label.rectTransform, 7f);
                label.lineSpacing = 0.88f;
                dangerIndicators.Add(new DangerIndicator(root, severity, label));
            }
            return dangerIndicators[index];
        }

        /// <summary>
        /// Builds the single hidden 268×60 party command indicator with an 8-wide issuer strip, the
        /// same value passed to Stretch for its label.
        /// </summary>
        private DangerIndicator CreatePartyCommandIndicator()
        {
            RectTransform root = CreatePanel("Offscreen Party Command", overlayRoot,
                new Color(0.02f, 0.045f, 0.09f, 0.96f));
            SetAnchored(root, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(268f, 60f),
                new Vector2(0.5f, 0.5f));
            root.GetComponent<Image>().raycastTarget = false;
            Transform roleT = CreatePanel("Issuer Role", root, new Color(0.28f, 0.82f, 1f));
            Image role = roleT.GetComponent<Image>();
            role.raycastTarget = false;
            role.rectTransform.anchorMin = new Vector2(0f, 0f);
            role.rectTransform.anchorMax = new Vector2(0f, 1f);
            role.rectTransform.offsetMin = Vector2.zero;
            role.rectTransform.offsetMax = new Vector2(8f, 0f);
            Text label = CreateText("Command Direction and Distance", root,
                15, TextAnchor.MiddleCenter, Color.white);
            Stretch(label.rectTransform, 8f);
            label.lineSpacing = 0.88f;
            root.gameObject.SetActive(false);
            return new DangerIndicator(root, role, label);
        }

        /// <summary>
        /// Grows the rune lane pool of 216×52 panels with a 7-wide kind strip. New entries start
        /// switched off, so trailing pool slots pass the inactive check in the readout until they
        /// are used.
        /// </summary>
        private DangerIndicator GetBossRuneLaneIndicator(int index)
        {
            while (bossRuneLaneIndicators.Count <= index)
            {
                RectTransform root = CreatePanel("Boss Rune Edge Guidance", overlayRoot,
                    new Color(0.035f, 0.022f, 0.06f, 0.96f));
                SetAnchored(root, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(216f, 52f),
                    new Vector2(0.5f, 0.5f));
                root.GetComponent<Image>().raycastTarget = false;
                Transform kindT = CreatePanel("Rune Lane Kind", root, new Color(1f, 0.38f, 0.08f));
                Image kind = kindT.GetComponent<Image>();
                kind.raycastTarget = false;
                kind.rectTransform.anchorMin = new Vector2(0f, 0f);
                kind.rectTransform.anchorMax = new Vector2(0f, 1f);
                kind.rectTransform.offsetMin = Vector2.zero;
                kind.rectTransform.offsetMax = new Vector2(7f, 0f);
                Text label = CreateText("Rune Lane Direction", root, 14, TextAnchor.MiddleCenter,
                    Color.white);
                Stretch(label.rectTransform, 7f);
                label.lineSpacing = 0.86f;
                root.gameObject.SetActive(false);
                bossRuneLaneIndicators.Add(new DangerIndicator(root, kind, label));
            }
            return bossRuneLaneIndicators[index];
        }

        /// <summary>
        /// Builds the single hidden 292×64 boss target indicator with a 9-wide role strip, the same
        /// value passed to Stretch for its label.
        /// </summary>
        private DangerIndicator CreateBossTargetIndicator()
        {
            RectTransform root = CreatePanel("Offscreen Boss Target", overlayRoot,
                new Color(0.055f, 0.018f, 0.035f, 0.97f));
            SetAnchored(root, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(292f, 64f),
                new Vector2(0.5f, 0.5f));
            root.GetComponent<Image>().raycastTarget = false;
            Transform roleT = CreatePanel("Target Role", root, new Color(1f, 0.72f, 0.18f));
            Image role = roleT.GetComponent<Image>();
            role.raycastTarget = false;
            role.rectTransform.anchorMin = new Vector2(0f, 0f);
            role.rectTransform.anchorMax = new Vector2(0f, 1f);
            role.rectTransform.offsetMin = Vector2.zero;
            role.rectTransform.offsetMax = new Vector2(9f, 0f);
            Text label = CreateText("Target Direction and Role", root,
                15, TextAnchor.MiddleCenter, Color.white);
            Stretch(label.rectTransform, 9f);
            label.lineSpacing = 0.88f;
            root.gameObject.SetActive(false);
            return new DangerIndicator(root, role, label);
        }

        /// <summary>
        /// Builds the single hidden 304×64 rune adapt indicator. Its layout matches the boss target
        /// indicator apart from width and colours.
        /// </summary>
        private DangerIndicator CreateBossRuneAdaptIndicator()
        {
            RectTransform root = CreatePanel("Offscreen Boss Rune Adapt", overlayRoot,
                new Color(0.045f, 0.018f, 0.065f, 0.97f));
            SetAnchored(root, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(304f, 64f),
                new Vector2(0.5f, 0.5f));
            root.GetComponent<Image>().raycastTarget = false;

            Transform roleT = CreatePanel("Follow-up Danger", root, new Color(0.82f, 0.42f, 1f));
            Image role = roleT.GetComponent<Image>();
            role.raycastTarget = false;
            role.rectTransform.anchorMin = new Vector2(0f, 0f);
            role.rectTransform.anchorMax = new Vector2(0f, 1f);
            role.rectTransform.offsetMin = Vector2.zero;
            role.rectTransform.offsetMax = new Vector2(9f, 0f);

            Text label = CreateText("Adapt Direction Role and Action", root,
                15, TextAnchor.MiddleCenter, Color.white);
            Stretch(label.rectTransform, 9f);
            label.lineSpacing = 0.88f;
            root.gameObject.SetActive(false);
            return new DangerIndicator(root, role, label);
        }

        /// <summary>
        /// Builds the single hidden 304×64 recovery resume indicator, using the same
        /// strip-and-label layout as the adapt indicator.
        /// </summary>
        private DangerIndicator CreateBossRecoveryResumeIndicator()
        {
            RectTransform root = CreatePanel("Offscreen Warden Resume", overlayRoot,
                new Color(0.018f, 0.052f, 0.065f, 0.97f));
            SetAnchored(root, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(304f, 64f),
                new Vector2(0.5f, 0.5f));
            root.GetComponent<Image>().raycastTarget = false;

            Transform accentT = CreatePanel("Resume Countdown", root, new Color(0.42f, 1f, 0.86f));
            Image accent = accentT.GetComponent<Image>();
            accent.raycastTarget = false;
            accent.rectTransform.anchorMin = new Vector2(0f, 0f);
            accent.rectTransform.anchorMax = new Vector2(0f, 1f);
            accent.rectTransform.offsetMin = Vector2.zero;
            accent.rectTransform.offsetMax = new Vector2(9f, 0f);

            Text label = CreateText("Resume Direction and Time", root,
                15, TextAnchor.MiddleCenter, Color.white);
            Stretch(label.rectTransform, 9f);
            label.lineSpacing = 0.88f;
            root.gameObject.SetActive(false);
            return new DangerIndicator(root, accent, label);
        }

        /// <summary>
        /// Passing false to SetParent keeps the new rect's local values as they are, instead of
        /// adjusting them to preserve a world position.
        /// </summary>
        private RectTransform CreateRect(string name, Transform parent)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            RectTransform rect = go.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            return rect;
        }

        /// <summary>
        /// Adds a solid-sprite Image tinted with the given colour. Callers read that Image back
        /// with GetComponent to change its raycast, fill or layout settings.
        /// </summary>
        private RectTransform CreatePanel(string name, Transform parent, Color color)
        {
            RectTransform rect = CreateRect(name, parent);
            Image image = rect.gameObject.AddComponent<Image>();
            image.sprite = RuntimeUiSprites.Solid;
            image.color = color;
            return rect;
        }
    }
}
