/*
 * Runs development checks on the HUD's offscreen threat warnings, boss panel and companion labels;
 * each check returns pass or fail, and several also write tagged Debug.Log lines. Most checks walk
 * the visible indicator slots, pairing offscreenThreats with dangerIndicators by index up to
 * OffscreenThreatIndicatorsVisible. For each slot they rebuild the label the threat should show
 * from its direction, attack name, counter, distance and telegraph progress, then test fit,
 * safe-area framing, HUD overlap, glyph coverage and nominal font size.
 * DevelopmentWarningTransitionReady hands its per-slot text checks to
 * DevelopmentLogLongWarningMotion, and DevelopmentWarningResizeReady wraps it with a check that
 * the recorded warning layout matches the current frame and canvas. A test obstacle can be
 * registered in edgeGuidanceHud and later removed, so overlap counting sees it in between.
 */
namespace Bririno.Ascent
{
    using System.Collections.Generic;
    using UnityEngine;
    using UnityEngine.EventSystems;
    using UnityEngine.UI;

    public sealed partial class AscentWorldUi : MonoBehaviour
    {
        /// <summary>
        /// Checks each visible offscreen warning against an expected set of actions and measures
        /// how far each indicator moved since the last sample. The caller owns previousCenters and
        /// previousDesired, keyed by action. Each value is read and then overwritten, so reusing
        /// the same dictionaries across frames gives per-frame motion, and an action seen for the
        /// first time adds a delta of 0. Returns true only when the slot count equals
        /// expected.Length, every slot passes, and each expected action was found.
        /// </summary>
        public bool DevelopmentLogLongWarningMotion(
            string stage,
            int frame,
            NetworkEnemyAction[] expected,
            Dictionary<NetworkEnemyAction, Vector2> previousCenters,
            Dictionary<NetworkEnemyAction, Vector2> previousDesired,
            out float maxDelta,
            out float maxDesiredDelta,
            bool[] expectedPhases = null)
        {
            maxDelta = 0f;
            maxDesiredDelta = 0f;
            // Phases are indexed in parallel with expected, so a length mismatch fails at once
            // with both deltas left at zero.
            if (expectedPhases != null && expectedPhases.Length != expected.Length) return false;
            // Starts false when the visible count differs, but the loop still runs so deltas and
            // log lines cover whatever is shown.
            bool ready = OffscreenThreatIndicatorsVisible == expected.Length;
            HashSet<NetworkEnemyAction> seen = new HashSet<NetworkEnemyAction>();
            Camera camera = Camera.main;
            for (int slot = 0; slot < OffscreenThreatIndicatorsVisible; slot++)
            {
                EnemyAgent threat = offscreenThreats[slot];
                NetworkEnemyAction action = threat.CurrentWarningAction;
                int expectedIndex = System.Array.IndexOf(expected, action);
                // With no phase array, the expected text uses the phase-two wording. With a phase
                // array, an action missing from expected gets false here, and it fails canonical
                // anyway through expectedIndex.
                bool expectedPhaseTwo = expectedPhases == null || expectedIndex >= 0 && expectedPhases[expectedIndex];
                DangerIndicator indicator = dangerIndicators[slot];
                RectTransform indicatorRoot = indicator.Root;
                Text warning = indicator.Label;
                // Projects a point one unit above the threat. The screen centre is viewport (0.5,
                // 0.5), so direction points from the centre toward the threat; for example,
                // viewport x 1.3 and y 0.5 gives (0.8, 0), which normalises to straight right.
                Vector3 viewport = camera.WorldToViewportPoint(threat.transform.position + Vector3.up);
                Vector2 direction = new Vector2(viewport.x - 0.5f, viewport.y - 0.5f);
                // A point behind the camera (z below zero) projects mirrored, so the vector is
                // flipped to point toward the real side.
                if (viewport.z < 0f) direction = -direction;
                // A threat within about 0.032 of the centre (squared length under 0.001) gets a
                // fixed downward direction, so Normalize never works on a near-zero vector.
                if (direction.sqrMagnitude < 0.001f) direction = Vector2.down;
                direction.Normalize();
                // Rebuilds the exact label the HUD should show: the bracketed direction and attack
                // name, the counter line, then the distance rounded to whole metres and the
                // telegraph progress as a whole percentage. For example, 19.6 units and progress
                // 0.42 print as 20m and 42.
                string expectedText =
                    $"[{ScreenDirectionKorean(direction)}] {CombatHudText.AttackName(action, expectedPhaseTwo)}\n{CombatHudText.AttackCounter(action, expectedPhaseTwo)}\n" +
                    $"{Vector3.Distance(game.Player.transform.position, threat.transform.position):0}m · 예고 {threat.AttackTelegraphProgress * 100f:0}%";
                // The canonical comparison uses the source text in warning.text, while the glyph,
                // Hangul and layout checks use RenderedText, the localised output. The cast
                // requires the label to be a LocalizedUiText.
                string rendered = ((LocalizedUiText)warning).RenderedText;
                // In any language other than Korean, Hangul left in the rendered output counts as
                // untranslated.
                bool untranslated = GameLocalization.Current != GameLanguage.Korean && GameLocalization.HasHangul(rendered);
                // The preferred size may exceed the rect by up to one unit and still count as
                // fitting, which absorbs layout rounding.
                bool fits = warning.preferredWidth <= warning.rectTransform.rect.width + 1f &&
                            warning.preferredHeight <= warning.rectTransform.rect.height + 1f;
                // TryHudRect gives the indicator rect padded by 8, and both its corners must lie
                // inside safeRoot's rect.
                bool framed = TryHudRect(indicatorRoot, out Rect rootRect, 8f) && safeRoot.rect.Contains(rootRect.min) && safeRoot.rect.Contains(rootRect.max);
                // Counts overlaps with other registered HUD elements, including any obstacle added
                // by DevelopmentBlockWarningPlacement.
                int ownOverlaps = CountHudOverlaps(indicatorRoot);
                int pairOverlaps = 0;
                // Each slot is compared only with lower slots, so every pair of indicators is
                // tested once.
                for (int prior = 0; prior < slot; prior++)
                    if (TryHudRect(dangerIndicators[prior].Root, out Rect priorRect, 8f) && rootRect.Overlaps(priorRect)) pairOverlaps++;
                // Asks the font to load these characters into its texture before HasCharacter is
                // queried, so a dynamic font reports the glyphs it can supply.
                warning.font.RequestCharactersInTexture(rendered, warning.fontSize, warning.fontStyle);
                int missingGlyphs = 0;
                // Skips whitespace and control characters, such as the label's newlines, and
                // counts every other character the font lacks.
                foreach (char character in rendered)
                    if (!char.IsWhiteSpace(character) && !char.IsControl(character) && !warning.font.HasCharacter(character)) missingGlyphs++;
                // A separate TextGenerator lays out the rendered text in the label's current rect;
                // the finally block disposes it even if a check throws.
                TextGenerator generator = new TextGenerator();
                try
                {
                    // complete needs Populate to succeed and the visible character count to equal
                    // the string length, so text cut off by the rect fails it.
                    bool complete = generator.Populate(rendered, warning.GetGenerationSettings(warning.rectTransform.rect.size)) &&
                                    generator.characterCountVisible == rendered.Length;
                    // Japanese must use its dedicated font, and every other language must use this
                    // component's font field.
                    bool correctFont = warning.font == (GameLocalization.Current == GameLanguage.Japanese ? AscentUiFonts.Japanese : font);
                    // seen.Add runs only for expected actions and returns false on a repeat, so
                    // when two slots show the same action the second one fails. The phase test
                    // compares the threat's live state with the expected phase.
                    bool canonical = expectedIndex >= 0 &&
                                     seen.Add(action) &&
                                     threat.SpecialistPhaseTwo == expectedPhaseTwo &&
                                     warning.text == expectedText;
                    // Font size times the canvas scale must reach 13.9. For example, size 14 at
                    // scale 1 gives 14 and passes, while size 12 at scale 1.1 gives 13.2 and
                    // fails.
                    bool passed = canonical && fits && framed && ownOverlaps == 0 && pairOverlaps == 0 &&
                                  !untranslated && missingGlyphs == 0 && complete && correctFont && warning.fontSize * EncounterCanvasScale >= 13.9f;
                    ready &= passed;
                    Vector2 center = indicatorRoot.anchoredPosition;
                    // desired is the safe-edge position for this direction. Tracking it beside the
                    // actual centre lets a caller compare the indicator's movement with the
                    // movement of its target position.
                    Vector2 desired = ProjectToSafeEdge(direction);
                    float delta = previousCenters.TryGetValue(action, out Vector2 previousCenter) ? Vector2.Distance(center, previousCenter) : 0f;
                    float desiredDelta = previousDesired.TryGetValue(action, out Vector2 previousDesiredCenter) ? Vector2.Distance(desired, previousDesiredCenter) : 0f;
                    // The new values are stored only after both deltas are computed, so the next
                    // call measures against this sample.
                    previousCenters[action] = center;
                    previousDesired[action] = desired;
                    maxDelta = Mathf.Max(maxDelta, delta);
                    maxDesiredDelta = Mathf.Max(maxDesiredDelta, desiredDelta);
                    Debug.Log($"[LongWarningMotionText] stage={stage} frame={frame} slot={slot} action={action} fits={fits} framed={framed} overlaps={ownOverlaps} pairOverlaps={pairOverlaps} untranslated={untranslated} missingGlyphs={missingGlyphs} complete={complete} correctFont={correctFont} canonical={canonical} passed={passed} center={center:F3} desired={desired:F3} delta={delta:F3} desiredDelta={desiredDelta:F3} height={indicatorRoot.rect.height:F1} actualRendering=True injectedMotion=True");
                }
                finally
                {
                    if (generator != null) ((System.IDisposable)generator).Dispose();
                }
            }
            // seen holds only expected actions, so its count equals expected.Length only when
            // every expected action appeared on some slot.
            return ready && seen.Count == expected.Length;
        }

        /// <summary>
        /// Checks warnings during ordinary play, with no preset expectation. It recomputes which
        /// enemies deserve a warning: those telegraphing an attack, not a boss recovery handoff,
        /// and outside the combat viewport. These are sorted and the first three kept. identity
        /// reports whether the visible slots hold exactly those enemies, readable whether every
        /// slot passes the text and layout checks, and details collects per-slot diagnostics.
        /// </summary>
        public bool DevelopmentNaturalWarningSample(
            out int visible,
            out int eligible,
            out bool identity,
            out bool readable,
            out bool cameraMatched,
            out string details)
        {
            visible = 0;
            eligible = 0;
            identity = true;
            readable = true;
            cameraMatched = false;
            details = string.Empty;
            Camera camera = Camera.main;
            // Without a main camera or an active overlay there is nothing to inspect, so the
            // method reports success with zero counts.
            if (camera == null || !overlayRoot.gameObject.activeInHierarchy) return true;
            // cameraMatched holds only when the recorded projection camera state is from this
            // frame, with the same position and rotation and approximately the same field of view.
            // That means the layout projected through the camera used here.
            cameraMatched = DevelopmentProjectionCameraFrame == Time.frameCount &&
                            DevelopmentProjectionCameraPosition == camera.transform.position &&
                            DevelopmentProjectionCameraRotation == camera.transform.rotation &&
                            Mathf.Approximately(DevelopmentProjectionCameraFov, camera.fieldOfView);
            List<EnemyAgent> expected = new List<EnemyAgent>();
            foreach (EnemyAgent enemy in game.Enemies)
                if (enemy != null && enemy.IsTelegraphingAttack && !IsBossRecoveryResumeHandoffThreat(enemy) && !IsInsideCombatViewport(camera.WorldToViewportPoint(enemy.transform.position + Vector3.up))) expected.Add(enemy);
            // Sorts in descending order: higher AttackWarningPriority first, and at equal priority
            // the enemy further into its telegraph first.
            expected.Sort((left, right) =>
            {
                int byPriority = right.AttackWarningPriority.CompareTo(left.AttackWarningPriority);
                return byPriority != 0 ? byPriority : right.AttackTelegraphProgress.CompareTo(left.AttackTelegraphProgress);
            });
            eligible = expected.Count;
            visible = OffscreenThreatIndicatorsVisible;
            HashSet<EnemyAgent> remaining = new HashSet<EnemyAgent>();
            // At most three enemies are expected on screen; with five eligible, only the first
            // three after sorting go into remaining.
            for (int index = 0; index < Mathf.Min(3, eligible); index++) remaining.Add(expected[index]);
            // The visible count must equal that expected count. Each slot then removes its threat,
            // so a slot showing an enemy outside the set, or showing one twice, fails identity.
            identity = visible == remaining.Count;
            for (int slot = 0; slot < visible; slot++)
            {
                EnemyAgent threat = offscreenThreats[slot];
                DangerIndicator indicator = dangerIndicators[slot];
                Text warning = indicator.Label;
                identity &= remaining.Remove(threat);
                // Unity's equality treats a destroyed object as null, so a destroyed source marks
                // the sample unreadable and skips that slot's text checks.
                if (threat == null)
                {
                    readable = false;
                    details += $" slot{slot}=destroyed-source";
                    continue;
                }
                Vector3 viewport = camera.WorldToViewportPoint(threat.transform.position + Vector3.up);
                Vector2 direction = new Vector2(viewport.x - 0.5f, viewport.y - 0.5f);
                if (viewport.z < 0f) direction = -direction;
                if (direction.sqrMagnitude < 0.001f) direction = Vector2.down;
                direction.Normalize();
                string attack = CombatHudText.AttackName(threat.CurrentWarningAction, threat.SpecialistPhaseTwo);
                string meta = $"{Vector3.Distance(game.Player.transform.position, threat.transform.position):0}m · 예고 {threat.AttackTelegraphProgress * 100f:0}%";
                // An attack with no display name falls back to a two-line form: the direction, two
                // spaces and the shape code, then the distance and progress line.
                string expectedText = attack.Length > 0
                    ? $"[{ScreenDirectionKorean(direction)}] {attack}\n{CombatHudText.AttackCounter(threat.CurrentWarningAction, threat.SpecialistPhaseTwo)}\n{meta}"
                    : $"[{ScreenDirectionKorean(direction)}]  {threat.AttackShapeCode}\n{meta}";
                string rendered = ((LocalizedUiText)warning).RenderedText;
                bool fits = warning.preferredWidth <= warning.rectTransform.rect.width + 1f && warning.preferredHeight <= warning.rectTransform.rect.height + 1f;
                bool framed = TryHudRect(indicator.Root, out Rect rect, 8f) && safeRoot.rect.Contains(rect.min) && safeRoot.rect.Contains(rect.max);
                int own = CountHudOverlaps(indicator.Root);
                int pairs = 0;
                for (int prior = 0; prior < slot; prior++)
                    if (TryHudRect(dangerIndicators[prior].Root, out Rect priorRect, 8f) && rect.Overlaps(priorRect)) pairs++;
                int missing = 0;
                foreach (char ch in rendered)
                    if (!char.IsWhiteSpace(ch) && !char.IsControl(ch) && !warning.font.HasCharacter(ch)) missing++;
                TextGenerator generator = new TextGenerator();
                try
                {
                    bool complete = generator.Populate(rendered, warning.GetGenerationSettings(warning.rectTransform.rect.size)) && generator.characterCountVisible == rendered.Length;
                    // Folds the same criteria as DevelopmentLogLongWarningMotion into one flag,
                    // minus the expected-action and phase checks. The Hangul rule is written
                    // inline.
                    bool canonical = warning.text == expectedText && fits && framed && own == 0 && pairs == 0 && missing == 0 && complete &&
                                     (GameLocalization.Current == GameLanguage.Korean || !GameLocalization.HasHangul(rendered)) &&
                                     warning.font == (GameLocalization.Current == GameLanguage.Japanese ? AscentUiFonts.Japanese : font) &&
                                     warning.fontSize * EncounterCanvasScale >= 13.9f;
                    readable &= canonical;
                    // Each slot appends its instance id, action, phase and every check result, so
                    // a failure can be traced to its slot.
                    details += $" slot{slot}={threat.GetInstanceID()}/{threat.CurrentWarningAction}/phase2:{threat.SpecialistPhaseTwo}/canonical:{warning.text == expectedText}/fits:{fits}/framed:{framed}/hud:{own}/pairs:{pairs}/glyphs:{missing}/complete:{complete}";
                }
                finally { if (generator != null) ((System.IDisposable)generator).Dispose(); }
            }
            // Any expected enemy not found on a slot stays in remaining and fails identity.
            identity &= remaining.Count == 0;
            return identity && readable;
        }

        /// <summary>
        /// Checks a frame after a resize request. The recorded warning layout must be from this
        /// frame and match the current screen size, safe rect, canvas scale factor, pixel rect and
        /// rendering display size, so the indicators were laid out for the geometry now being
        /// drawn. Readability is checked by DevelopmentWarningTransitionReady, with stage and
        /// sample joined as its stage label.
        /// </summary>
        public bool DevelopmentWarningResizeReady(string stage, int sample, EnemyAgent[] expected, Vector2Int requested)
        {
            // The canvas above safeRoot supplies the scale factor, pixel rect and display size
            // compared against the recorded layout values.
            Canvas canvas = safeRoot.GetComponentInParent<Canvas>();
            bool layout = warningLayoutFrame == Time.frameCount &&
                          warningLayoutScreen == new Vector2Int(Screen.width, Screen.height) &&
                          warningLayoutSafe == safeRoot.rect &&
                          Mathf.Approximately(warningLayoutScale, canvas.scaleFactor) &&
                          warningLayoutPixelRect == canvas.pixelRect &&
                          warningLayoutDisplay == canvas.renderingDisplaySize;
            // Readability is evaluated before logging so the log line carries both results; the
            // method passes only if both hold.
            bool readable = DevelopmentWarningTransitionReady(stage + "-" + sample, expected);
            Debug.Log($"[WarningResizeFrame] stage={stage} sample={sample} frame={Time.frameCount} requested={requested} screen={Screen.width}x{Screen.height} layoutScreen={warningLayoutScreen} layoutFrame={warningLayoutFrame} layoutScale={warningLayoutScale:F3} renderScale={canvas.scaleFactor:F3} layoutSafe={warningLayoutSafe} renderSafe={safeRoot.rect} layoutPixels={warningLayoutPixelRect} renderPixels={canvas.pixelRect} layoutDisplay={warningLayoutDisplay} renderDisplay={canvas.renderingDisplaySize} geometry={layout} readable={readable} residualOverlaps={EdgeGuidanceResidualOverlaps} syncs={GetComponent<AscentRuntimeUi>().DevelopmentResizeCanvasSyncs} passed={layout && readable} actualRendering=True heldTimingFixture=True performanceBenchmark=False");
            return layout && readable;
        }

        /// <summary>
        /// Checks that the visible warnings come from exactly the given enemies, and optionally
        /// that they show the given actions and phases. It also reports whether indicators were
        /// placed fresh rather than following an earlier position: requireFresh names one enemy
        /// whose indicator must not have requested follow, and requireAnyFresh demands at least one
        /// such slot.
        /// </summary>
        public bool DevelopmentWarningTransitionReady(
            string stage,
            EnemyAgent[] expected,
            EnemyAgent requireFresh = null,
            bool requireAnyFresh = false,
            NetworkEnemyAction[] expectedActions = null,
            bool[] expectedPhases = null)
        {
            if (expectedActions != null && expectedActions.Length != expected.Length) return false;
            // Without expectedActions, the actions are read from the enemies themselves, so only
            // identity, text and layout are tested. With them, each enemy's current action must
            // also match by index.
            NetworkEnemyAction[] actions = expectedActions ?? new NetworkEnemyAction[expected.Length];
            bool ready = true;
            for (int index = 0; index < expected.Length; index++)
            {
                // A null entry in expected fails the check at once.
                if (expected[index] == null) return false;
                if (expectedActions == null) actions[index] = expected[index].CurrentWarningAction;
                else ready &= expected[index].CurrentWarningAction == expectedActions[index];
            }
            // Reuses the per-slot text checks with new empty dictionaries, so every motion delta
            // is zero and both are discarded.
            ready &= DevelopmentLogLongWarningMotion(stage, 0, actions, new Dictionary<NetworkEnemyAction, Vector2>(), new Dictionary<NetworkEnemyAction, Vector2>(), out _, out _, expectedPhases);
            HashSet<EnemyAgent> remaining = new HashSet<EnemyAgent>(expected);
            int fresh = 0;
            // With no required enemy this starts true; otherwise it stays false unless that enemy
            // is found on a slot.
            bool requiredFresh = requireFresh == null;
            for (int slot = 0; slot < OffscreenThreatIndicatorsVisible; slot++)
            {
                EnemyAgent source = offscreenThreats[slot];
                DangerIndicator indicator = dangerIndicators[slot];
                bool consumed = remaining.Remove(source);
                // A slot whose indicator did not request follow counts as freshly placed.
                if (!indicator.DevelopmentFollowRequested) fresh++;
                if (source == requireFresh) requiredFresh = !indicator.DevelopmentFollowRequested;
                ready &= consumed;
                Debug.Log($"[WarningTransitionSource] stage={stage} slot={slot} source={source.GetInstanceID()} action={source.CurrentWarningAction} identity={consumed} followRequested={indicator.DevelopmentFollowRequested} actualRendering=True heldTimingFixture=True");
            }
            // Passes only if every expected enemy was consumed by a slot, the fresh requirements
            // hold, and all earlier checks passed.
            ready &= remaining.Count == 0 && requiredFresh && (!requireAnyFresh || fresh > 0);
            Debug.Log($"[WarningTransitionCase] stage={stage} size={Screen.width}x{Screen.height} expected={expected.Length} visible={OffscreenThreatIndicatorsVisible} fresh={fresh} requireAnyFresh={requireAnyFresh} passed={ready} naturalCombat=False performanceBenchmark=False");
            return ready;
        }

        /// <summary>
        /// Places an 80 by 80 panel directly over a visible warning's indicator and registers it as
        /// edge-guidance HUD, so later overlap checks count it. Returns null when the enemy is not
        /// on a visible slot.
        /// </summary>
        public RectTransform DevelopmentBlockWarningPlacement(EnemyAgent source)
        {
            int slot = offscreenThreats.IndexOf(source);
            if (slot < 0 || slot >= OffscreenThreatIndicatorsVisible) return null;
            RectTransform obstacle = CreatePanel("Diagnostic Warning Obstacle", overlayRoot, new Color(0.75f, 0.1f, 0.7f, 0.95f));
            obstacle.sizeDelta = new Vector2(80f, 80f);
            obstacle.anchoredPosition = dangerIndicators[slot].Root.anchoredPosition;
            // The panel does not take pointer input, because it is not a raycast target.
            obstacle.GetComponent<Image>().raycastTarget = false;
            RegisterEdgeGuidanceHud(obstacle);
            return obstacle;
        }

        public void DevelopmentRemoveWarningObstacle(RectTransform obstacle)
        {
            // Undoes DevelopmentBlockWarningPlacement by unregistering the panel first and
            // deactivating it at once. Unity's Destroy only takes effect later in the frame, and
            // deactivating removes the panel from activeInHierarchy checks right away.
            if (obstacle == null) return;
            edgeGuidanceHud.Remove(obstacle);
            obstacle.gameObject.SetActive(false);
            Destroy(obstacle.gameObject);
        }

        /// <summary>
        /// Runs the same checks with the default direction for every label.
        /// </summary>
        public bool DevelopmentOffscreenThreatStackReady(params string[] expectedNames) =>
            DevelopmentOffscreenThreatDirectionsReady(expectedNames, null);

        /// <summary>
        /// Checks the stacked indicators in slot order against the expected names and, when given,
        /// the expected bracketed directions; without them, every label must start with the default
        /// direction literal. Returns false at the first failing slot.
        /// </summary>
        public bool DevelopmentOffscreenThreatDirectionsReady(string[] expectedNames, string[] expectedDirections)
        {
            if (OffscreenThreatIndicatorsVisible != expectedNames.Length || expectedDirections != null && expectedDirections.Length != expectedNames.Length) return false;
            for (int index = 0; index < expectedNames.Length; index++)
            {
                DangerIndicator indicator = dangerIndicators[index];
                RectTransform root = indicator.Root;
                Text warning = indicator.Label;
                string direction = expectedDirections == null ? "오른쪽" : expectedDirections[index];
                // inside is true when TryHudRect cannot produce a rect, and that fails the check.
                bool inside = !TryHudRect(root, out Rect rootRect, 8f);
                // The label must be active and start with the bracketed direction plus a space. It
                // must contain the name and the progress marker, fit its rect, and meet the 13.9
                // nominal size, a rule skipped on mobile.
                if (!root.gameObject.activeInHierarchy ||
                    !warning.text.StartsWith($"[{direction}] ") ||
                    !warning.text.Contains(expectedNames[index]) || !warning.text.Contains("· 예고 ") ||
                    warning.preferredWidth > warning.rectTransform.rect.width + 1f ||
                    warning.preferredHeight > warning.rectTransform.rect.height + 1f ||
                    !Application.isMobilePlatform && warning.fontSize * EncounterCanvasScale < 13.9f ||
                    CountHudOverlaps(root) != 0 || inside || !safeRoot.rect.Contains(rootRect.min) ||
                    !safeRoot.rect.Contains(rootRect.max)) return false;
                warning.font.RequestCharactersInTexture(warning.text, warning.fontSize, warning.fontStyle);
                // Only characters in the Hangul syllables range U+AC00 to U+D7A3 are checked for
                // missing glyphs here.
                foreach (char character in warning.text)
                    if (character >= '가' && character <= '힣' && !warning.font.HasCharacter(character)) return false;
                // Each indicator is compared only with lower slots, so any overlapping pair fails
                // the check.
                for (int prior = 0; prior < index; prior++)
                    if (TryHudRect(dangerIndicators[prior].Root, out Rect priorRect, 8f) &&
                        rootRect.Overlaps(priorRect)) return false;
            }
            return true;
        }

        /// <summary>
        /// Checks that a common warning is presented on the boss action line for boss attacks, on
        /// the announcement and the audio subtitle, and, when offscreen is set, on exactly one
        /// offscreen indicator.
        /// </summary>
        public bool DevelopmentCommonWarningReady(
            NetworkEnemyAction action,
            bool offscreen,
            bool phaseTwo = false,
            string expectedDirection = null)
        {
            string commonName = CombatHudText.AttackWarning(action, phaseTwo);
            // For a prism sweep with an active world marker, the expected text follows the marker
            // state in order: floor conflict first, then confirmed arrival, then player inside the
            // sweep. Any other case uses the common warning name.
            string expected = action == NetworkEnemyAction.BossPrismSweep && bossPrismSweepWorldMarker?.Active == true
                ? bossPrismSweepWorldMarker.FloorConflict
                    ? "바닥 위험 중첩 · 회전 공격도 회피"
                    : bossPrismSweepWorldMarker.ArrivalConfirmed
                        ? "프리즘 회전 · 안전 구역 유지"
                        : bossPrismSweepWorldMarker.PlayerInsideSweep
                            ? "프리즘 회전 · 공격 범위 안 · 즉시 회피"
                            : commonName
                : commonName;
            // These six boss actions must also show the expected text on the boss action line,
            // with a visible frame.
            if ((action == NetworkEnemyAction.BossPulse ||
                 action == NetworkEnemyAction.BossFissure ||
                 action == NetworkEnemyAction.BossSummon ||
                 action == NetworkEnemyAction.BossPrismSweep ||
                 action == NetworkEnemyAction.BossPrismCage ||
                 action == NetworkEnemyAction.BossRetaliation) &&
                (!bossAction.text.Contains(expected) || !VisibleBackgroundFrame(bossAction))) return false;
            // Every action needs framed boss warning text containing the expected text, plus an
            // active, framed audio subtitle that starts with the sound prefix and contains the
            // same text.
            if (!(BossAttackWarningText.Contains(expected) && BossAttackWarningFramed &&
                  VisibleBackgroundFrame(announcement) && audioSubtitle.gameObject.activeInHierarchy &&
                  audioSubtitle.text.Contains(expected) && audioSubtitle.text.StartsWith("[소리 ") &&
                  VisibleBackgroundFrame(audioSubtitle))) return false;
            // A warning that is not offscreen passes only when no offscreen indicator is shown.
            if (!offscreen) return OffscreenThreatIndicatorsVisible == 0;
            if (OffscreenThreatIndicatorsVisible != 1) return false;
            DangerIndicator indicator = dangerIndicators[0];
            Text warning = indicator.Label;
            // Builds a rect centred on the anchored position with the root's size and tests it
            // against the safe area, with no padding.
            Rect rect = new Rect(indicator.Root.anchoredPosition - indicator.Root.rect.size * 0.5f, indicator.Root.rect.size);
            bool presented = (expectedDirection == null || warning.text.StartsWith($"[{expectedDirection}] ")) &&
                             warning.text.Contains(CombatHudText.AttackName(action, phaseTwo)) &&
                             warning.text.Contains(CombatHudText.AttackCounter(action, phaseTwo)) &&
                             warning.text.Contains("· 예고 ") &&
                             VisibleBackgroundFrame(warning) &&
                             safeRoot.rect.Contains(rect.min) && safeRoot.rect.Contains(rect.max) &&
                             (Application.isMobilePlatform || warning.fontSize * EncounterCanvasScale >= 13.9f);
            if (!presented) return false;
            // The glyph check covers the announcement, the subtitle and the indicator label.
            Text[] labels = { announcement, audioSubtitle, warning };
            foreach (Text label in labels)
            {
                label.font.RequestCharactersInTexture(label.text, label.fontSize, label.fontStyle);
                foreach (char character in label.text)
                    if (character >= '가' && character <= '힣' && !label.font.HasCharacter(character)) return false;
            }
            return true;
        }

        /// <summary>
        /// A warning text reads against a frame: its own dark outline, or an active panel behind
        /// it.
        /// </summary>
        private static bool VisibleBackgroundFrame(Text text)
        {
            // Missing or inactive text has no visible frame.
            if (text == null || !text.gameObject.activeInHierarchy) return false;
            Outline outline = text.GetComponent<Outline>();
            // An enabled outline with alpha of at least 0.9 is enough on its own.
            if (outline != null && outline.enabled && outline.effectColor.a >= .9f) return true;
            // Otherwise an active Image on the direct parent with alpha of at least 0.9 counts as
            // the frame.
            Image panel = text.transform.parent != null ? text.transform.parent.GetComponent<Image>() : null;
            return panel != null && panel.isActiveAndEnabled && panel.color.a >= .9f;
        }

        public bool DevelopmentBossStateReady(EnemyAgent boss, bool exposed, string poise, bool warning)
        {
            // The panel must target this boss and be active. Exposure and telegraph state must
            // match the arguments, the action line must contain the poise text and mention the
            // weak point only when exposed, and the title must match the formatted name and phase.
            if (bossBarTarget != boss || !bossPanel.gameObject.activeInHierarchy ||
                boss.IsWeakPointExposed != exposed || boss.IsTelegraphingAttack != warning ||
                !bossAction.text.Contains(poise) || bossAction.text.Contains("약점 노출") != exposed ||
                bossTitle.text != $"{CombatHudText.BossName(boss.DisplayName)}  //  {boss.BossPhase}단계") return false;
            string warningName = PresentedBossAttackWarning(boss);
            // When a warning is expected, the action line must begin with the presented warning
            // name and a newline, the warning text must contain it, and the phase banner must be
            // hidden.
            if (warning && (!bossAction.text.StartsWith($"{warningName}\n") || !BossAttackWarningText.Contains(warningName) || BossPhaseBannerActive)) return false;
            // The weak-point fill must be above zero exactly when the weak point is exposed.
            if (exposed != bossWeakPointFill.fillAmount > 0f) return false;
            // The phase banner texts are checked for fit and glyphs even when the banner is
            // hidden.
            Text[] texts = { bossTitle, bossAction, bossPhaseBannerTitle, bossPhaseBannerSubtitle };
            foreach (Text text in texts)
            {
                if (text.preferredWidth > text.rectTransform.rect.width + 1f ||
                    text.preferredHeight > text.rectTransform.rect.height + 1f) return false;
                text.font.RequestCharactersInTexture(text.text, text.fontSize, text.fontStyle);
                foreach (char character in text.text)
                    if (character >= '가' && character <= '힣' && !text.font.HasCharacter(character)) return false;
            }
            // Finally defers to the encounter-wide fit and separation checks, discarding their
            // details.
            return DevelopmentEncounterTextFits(out _) && DevelopmentEncounterHudSeparated(out _);
        }

        /// <summary>
        /// Checks companion labels. Each label's visibility must match its background's, and each
        /// visible label must lie inside overlayRoot, fit its rect, and meet the 13.9 size rule
        /// except on mobile. Overlaps are counted between pairs of visible labels. Passes when the
        /// visible count equals expected and there are no overlaps.
        /// </summary>
        public bool DevelopmentCompanionLabelsSeparated(int expected, out int overlaps)
        {
            int visible = 0;
            bool clipped = true;
            overlaps = 0;
            for (int index = 0; index < companionLabels.Count; index++)
            {
                Text label = companionLabels[index];
                RectTransform background = companionLabelBackgrounds[index];
                // companionLabels and companionLabelBackgrounds are paired by index.
                clipped &= label.gameObject.activeInHierarchy == background.gameObject.activeInHierarchy;
                if (!label.gameObject.activeInHierarchy) continue;
                visible++;
                // Builds a rect centred on the anchored position with the label's size, the same
                // way the overlap loop below builds its rects.
                Rect rect = new Rect(label.rectTransform.anchoredPosition - label.rectTransform.rect.size * 0.5f, label.rectTransform.rect.size);
                clipped &= overlayRoot.rect.Contains(rect.min) && overlayRoot.rect.Contains(rect.max) &&
                           label.preferredWidth <= label.rectTransform.rect.width + 1f &&
                           label.preferredHeight <= label.rectTransform.rect.height + 1f;
                if (!Application.isMobilePlatform) clipped &= label.fontSize * EncounterCanvasScale >= 13.9f;
                for (int prior = 0; prior < index; prior++)
                {
                    Text other = companionLabels[prior];
                    if (!other.gameObject.activeInHierarchy) continue;
                    Rect otherRect = new Rect(other.rectTransform.anchoredPosition - other.rectTransform.rect.size * 0.5f, other.rectTransform.rect.size);
                    if (rect.Overlaps(otherRect)) overlaps++;
                }
            }
            return visible == expected && clipped && overlaps == 0;
        }

        /// <summary>
        /// Counts every overlap between an active companion label and a registered edge-guidance
        /// rect padded by 8; one label over two guidance elements counts twice.
        /// </summary>
        public bool DevelopmentCompanionLabelsAvoidEdgeGuidance(out int overlaps)
        {
            overlaps = 0;
            foreach (Text label in companionLabels)
            {
                if (!label.gameObject.activeInHierarchy) continue;
                Rect labelRect = new Rect(label.rectTransform.anchoredPosition - label.rectTransform.rect.size * 0.5f, label.rectTransform.rect.size);
                foreach (RectTransform guidance in edgeGuidanceHud)
                    if (TryHudRect(guidance, out Rect guidanceRect, 8f) && labelRect.Overlaps(guidanceRect)) overlaps++;
            }
            return overlaps == 0;
        }

        public bool DevelopmentCompanionLabelContains(string text)
        {
            // Returns true on the first active label whose text contains the substring.
            foreach (Text label in companionLabels)
                if (label.gameObject.activeInHierarchy && label.text.Contains(text)) return true;
            return false;
        }

        /// <summary>
        /// Uses a fixed distance and progress so a fixture can compare against constant text.
        /// </summary>
        public static string DevelopmentOffscreenThreatCopy(string direction, NetworkEnemyAction action, bool phaseTwo) =>
            $"[{direction}] {CombatHudText.AttackName(action, phaseTwo)}\n{CombatHudText.AttackCounter(action, phaseTwo)}\n20m · 예고 42%";

        /// <summary>
        /// Logs how one offscreen warning renders for an action and phase in the current language.
        /// It passes only when exactly one indicator is shown and that indicator passes every
        /// check.
        /// </summary>
        public bool DevelopmentLogOffscreenThreatText(NetworkEnemyAction action, int phase)
        {
            bool ready = OffscreenThreatIndicatorsVisible == 1;
            for (int index = 0; index < OffscreenThreatIndicatorsVisible; index++)
            {
                DangerIndicator indicator = dangerIndicators[index];
                Text warning = indicator.Label;
                Vector2 preferred = new Vector2(warning.preferredWidth, warning.preferredHeight);
                // Unlike the other checks, a plain Text falls back to its own text instead of
                // requiring LocalizedUiText.
                string rendered = warning is LocalizedUiText localized ? localized.RenderedText : warning.text;
                int missing = 0;
                warning.font.RequestCharactersInTexture(rendered, warning.fontSize, warning.fontStyle);
                foreach (char character in rendered)
                    if (!char.IsWhiteSpace(character) && !warning.font.HasCharacter(character)) missing++;
                bool untranslated = GameLocalization.Current != GameLanguage.Korean && GameLocalization.HasHangul(rendered);
                bool fits = preferred.x <= warning.rectTransform.rect.width + 1f && preferred.y <= warning.rectTransform.rect.height + 1f;
                // This framing check pads the rect by 0, not 8.
                bool framed = TryHudRect(indicator.Root, out Rect rootRect, 0f) && safeRoot.rect.Contains(rootRect.min) && safeRoot.rect.Contains(rootRect.max);
                int overlaps = CountHudOverlaps(indicator.Root);
                // Finds the last progress marker in the source text. The tail from there, for
                // example the marker followed by 42%, must appear in the rendered output once
                // translated.
                int remaining = warning.text.LastIndexOf("예고 ", System.StringComparison.Ordinal);
                bool progressPresent = remaining >= 0 && rendered.Contains(GameLocalization.TranslateUi(warning.text[remaining..]));
                bool passed = fits && framed && overlaps == 0 && missing == 0 && !untranslated && progressPresent;
                ready &= passed;
                // headerSeparated is only logged and does not affect passed.
                bool headerSeparated = warning is LocalizedUiText localizedWarning && localizedWarning.DevelopmentHeaderSeparated;
                Debug.Log($"[OffscreenThreatText] action={action} phase={phase} language={GameLocalization.Code(GameLocalization.Current)} size={Screen.width}x{Screen.height} preferred={preferred.x:F1}x{preferred.y:F1} actual={warning.rectTransform.rect.width:F1}x{warning.rectTransform.rect.height:F1} panelHeight={indicator.Root.rect.height:F1} nominalPx={warning.fontSize * EncounterCanvasScale:F1} fits={fits} framed={framed} overlaps={overlaps} missingGlyphs={missing} untranslated={untranslated} progressPresent={progressPresent} passed={passed} headerSeparated={headerSeparated} actualRendering=True heldTimingFixture=True");
            }
            return ready;
        }
    }
}
