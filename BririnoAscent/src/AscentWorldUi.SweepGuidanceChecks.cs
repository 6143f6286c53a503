/*
 * Development probes compare the live boss prism-sweep HUD and world guidance against values
 * recomputed from game state, then log a tagged line and return a pass flag.
 * DevelopmentSweepPlayerFloorGuidanceReady recomputes floor, arena, arrival and blade-threat state
 * and chains into DevelopmentSweepAttackInstructionReady and other readiness checks. Two static
 * oracle methods test the warning-text matchers with one matching case and several near-miss cases
 * for each combination of inputs. The file also holds two per-frame updaters, one for the party
 * command marker and one for boss rune lane edge indicators, which size and place their UI inside
 * the shared safeRoot rect.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public sealed partial class AscentWorldUi : MonoBehaviour
    {
        /// <summary>
        /// Readability is judged by effective pixel size, fontSize times EncounterCanvasScale: font
        /// size 18 at scale 0.75 gives 13.5 and fails, while at scale 0.8 it gives 14.4 and passes.
        /// </summary>
        public bool DevelopmentSweepGuidanceReadable => bossPrismSweepSafetyLostText.fontSize * EncounterCanvasScale >= 13.9f;
        /// <summary>
        /// Builds a diagnostic summary of the safety-lost panel: whether its text fits, how many
        /// other HUD panels it collides with, whether it sits inside safeRoot, and its text's
        /// preferred size against its actual rect size.
        /// </summary>
        public string DevelopmentSweepGuidanceDetails
        {
            get
            {
                TryHudRect(bossPrismSweepSafetyLostPanel, out Rect panelRect, 8f);
                int overlaps = 0;
                // The panel rect is tested against each of the three other HUD panels; an overlap
                // is counted only when that panel's rect was obtained.
                foreach (RectTransform candidate in new[] { bossPanel, objectivePanel, combatStatusHud })
                {
                    if (TryHudRect(candidate, out Rect otherRect, 8f) && panelRect.Overlaps(otherRect)) overlaps++;
                }
                // For axis-aligned rects, having both min and max corners inside safeRoot's rect
                // means the whole panel is inside, so framed checks only those two corners.
                return string.Format(
                    "fits={0} overlaps={1} framed={2} preferred={3:F1}x{4:F1} actual={5}",
                    SweepGuidanceTextFits,
                    overlaps,
                    safeRoot.rect.Contains(panelRect.min) && safeRoot.rect.Contains(panelRect.max),
                    bossPrismSweepSafetyLostText.preferredWidth,
                    bossPrismSweepSafetyLostText.preferredHeight,
                    bossPrismSweepSafetyLostText.rectTransform.rect.size);
            }
        }

        /// <summary>
        /// Static layout probe that simulates a 360-unit-wide screen. It passes only when the panel
        /// width is at most 328, each side margin is at least 16, and the compact format breaks
        /// onto two lines.
        /// </summary>
        public static bool DevelopmentProbeSafetyLostHudResponsiveLayout(out float narrowWidth, out float narrowMargin, out bool compactTwoLine)
        {
            narrowWidth = SafetyLostHudPanelWidth(360f);
            // The margin is half the leftover width, so a width of 328 gives exactly 16 on each
            // side.
            narrowMargin = (360f - narrowWidth) * 0.5f;
            // Compact mode is requested whenever the computed width is under 420; the check only
            // looks for a line break in the formatted text.
            compactTwoLine = FormatSafetyLostHud("SW", 2f, 0.8f, narrowWidth < 420f).Contains("\n");
            return narrowWidth <= 328f && narrowMargin >= 16f && compactTwoLine;
        }

        public bool DevelopmentSweepPlayerFloorGuidanceReady(
            EnemyAgent boss,
            bool previousArrival,
            string stage,
            out int straightClearMask,
            out bool selectedStraightBlocked)
        {
            // The out values are cleared first so the early false return leaves them at zero and
            // false.
            straightClearMask = 0;
            selectedStraightBlocked = false;
            // The probe only runs while the world marker is active, belongs to this boss, and the
            // boss is currently warning a prism sweep.
            if (game?.Player == null
                || boss == null
                || bossPrismSweepWorldMarker == null
                || !bossPrismSweepWorldMarker.Active
                || bossPrismSweepWorldMarkerSource != boss
                || boss.CurrentWarningAction != NetworkEnemyAction.BossPrismSweep) return false;
            var player = game.Player;
            Vector3 target = BossPrismSweepSafeMarker.LastSafePosition;
            // Distances below are still computed when no hazard is known, but every floor conflict
            // term is gated by hazardKnown, so those values have no effect in that case.
            bool hazardKnown = game.TryGetBossFloorHazard(out Vector3 hazardCenter, out float hazardRadius, out int hazardSequence);
            // All distances are horizontal, measured on the XZ plane with height ignored.
            float playerDistance = Vector2.Distance(
                new Vector2(player.transform.position.x, player.transform.position.z),
                new Vector2(hazardCenter.x, hazardCenter.z));
            float targetDistance = Vector2.Distance(new Vector2(target.x, target.z),
                new Vector2(hazardCenter.x, hazardCenter.z));
            Vector2 playerPosition = new Vector2(player.transform.position.x, player.transform.position.z);
            Vector2 safe = new Vector2(target.x, target.z);
            Vector2 route = safe - playerPosition;
            // Projects the hazard centre onto the segment from the player to the safe point,
            // clamped to 0..1 so the closest point stays on the segment. Example: player (0,0),
            // safe (4,0), hazard (2,3) gives dot 8 over 16 = 0.5, closest point (2,0), route
            // distance 3. When the route is almost zero length, the player's position is used.
            float projection = route.sqrMagnitude <= 0.0001f ? 0f : Mathf.Clamp01(
                Vector2.Dot(new Vector2(hazardCenter.x, hazardCenter.z) - playerPosition, route) / route.sqrMagnitude);
            float routeDistance = Vector2.Distance(
                playerPosition + route * projection,
                new Vector2(hazardCenter.x, hazardCenter.z));
            // Any of the three distances inside radius + 0.9 is a conflict; with radius 2.5, a
            // route distance of 3 is within 3.4 and conflicts.
            bool floorConflict = hazardKnown && (playerDistance <= hazardRadius + 0.9f
                                                 || targetDistance <= hazardRadius + 0.9f
                                                 || routeDistance <= hazardRadius + 0.9f);
            float safetyDistance = Vector2.Distance(new Vector2(target.x, target.z),
                new Vector2(player.transform.position.x, player.transform.position.z));
            // 90.25 is 9.5 squared, so the safe point conflicts when it lies more than 9.5 units
            // from the world origin on the XZ plane.
            bool arenaConflict = safe.sqrMagnitude > 90.25f;
            // Arrival has hysteresis. A player who has not arrived must come within 1.05, while an
            // already arrived player stays arrived until the distance reaches 1.35.
            bool expectedArrival = !floorConflict && !arenaConflict
                                                  && (previousArrival ? safetyDistance < 1.35f : safetyDistance <= 1.05f);
            int expectedThreats = 0;
            // Four blades sit at 90-degree turns of CurrentPrismDirection. Each is tested as a
            // line starting 1.35 units out from the prism centre, and any blade containing the
            // player counts as a threat.
            for (int index = 0; index < 4; index++)
            {
                Vector3 bladeDirection = Quaternion.Euler(0f, index * 90f, 0f) * boss.CurrentPrismDirection;
                bool inside = HostileAttackGeometry.InsideLine(player.transform.position,
                    boss.CurrentPrismCenter + bladeDirection * 1.35f, bladeDirection,
                    7.4500003f, 0.58f);
                if (inside) expectedThreats++;
            }
            // Each marker flag and HUD flag must equal its recomputed counterpart in the same
            // frame.
            bool stateReady = bossPrismSweepWorldMarker.FloorConflict == floorConflict
                              && bossPrismSweepWorldMarker.ArenaConflict == arenaConflict
                              && bossPrismSweepWorldMarker.ArrivalConfirmed == expectedArrival
                              && bossPrismSweepWorldMarker.PlayerInsideSweep == expectedThreats > 0
                              && BossPrismSweepFloorConflictHudActive == floorConflict
                              && BossPrismSweepArrivalHudActive == expectedArrival;
            // Precedence is floor conflict, then arena conflict, then arrival or safety loss.
            // Under floor conflict, the safety-lost text must hold the floor-conflict title split
            // onto two lines while the safety-lost HUD itself is hidden, and the safe-direction
            // hint must be absent.
            if (floorConflict)
                stateReady &= bossPrismSweepWorldMarker.DevelopmentFloorConflictMarkerSuppressed
                              && !BossPrismSweepSafetyLostHudActive
                              && bossPrismSweepSafetyLostText.text
                              == "바닥 위험 중첩 · 회전 공격도 회피".Replace(" · ", "\n")
                              && DevelopmentSweepConflictGuidanceReady()
                              && !BossAttackWarningText.Contains("안전 지점 방향:");
            else if (arenaConflict)
                stateReady &= bossPrismSweepWorldMarker.DevelopmentGuidanceGeometrySuppressed
                              && !bossPrismSweepWorldMarker.SafetyLost
                              && !BossPrismSweepSafetyLostHudActive
                              && !BossAttackWarningText.Contains("안전 지점 방향:");
            else if (expectedArrival || bossPrismSweepWorldMarker.SafetyLost)
                stateReady &= DevelopmentSweepGuidanceReady(expectedArrival);
            else stateReady &= !BossPrismSweepSafetyLostHudActive;
            // The safety-lost text joins the labels whose meshes are checked only while its panel
            // is visible.
            var instructions = new List<Text> { bossAction, announcement, audioSubtitle };
            if (LocalHeroOcclusionLocatorActive)
                stateReady &= DevelopmentLocalHeroLocatorLocaleReady();
            if (bossPrismSweepSafetyLostPanel.gameObject.activeInHierarchy)
                instructions.Add(bossPrismSweepSafetyLostText);
            bool textMeshesReady = true;
            foreach (Text label in instructions)
            {
                LocalizedUiText localized = label as LocalizedUiText;
                // Labels that are not LocalizedUiText fail the check below because localized must
                // be non-null; the empty fallback only keeps the length comparison from throwing.
                string rendered = localized?.RenderedText ?? string.Empty;
                var mesh = label.canvasRenderer.GetMesh();
                bool fits = mesh != null && mesh.vertexCount > 0;
                // Every vertex must lie inside the label rect or within 0.5 units of it. A null
                // mesh or one with no vertices counts as not fitting.
                if (mesh != null) foreach (Vector3 vertex in mesh.vertices)
                        fits &= label.rectTransform.rect.Contains(new Vector2(vertex.x, vertex.y)) ||
                                (vertex.x >= label.rectTransform.rect.xMin - 0.5f &&
                                 vertex.x <= label.rectTransform.rect.xMax + 0.5f &&
                                 vertex.y >= label.rectTransform.rect.yMin - 0.5f &&
                                 vertex.y <= label.rectTransform.rect.yMax + 0.5f);
                // The visible character count must equal the rendered string length, so truncated
                // or clipped text fails even when its vertices fit.
                textMeshesReady &= fits && localized != null
                                   && localized.DevelopmentMeshCanonical == label.text
                                   && localized.DevelopmentMeshRendered == rendered
                                   && label.cachedTextGenerator.characterCountVisible == rendered.Length;
                // A log line is written only for labels that do not fit.
                if (!fits) Debug.Log(string.Format(
                    "[PlayerSweepWarningMesh] frame={0} stage={1} label={2} rect={3} bounds={4} fits=False readOnly=True",
                    Time.frameCount, stage, label.name, label.rectTransform.rect, mesh?.bounds));
            }
            // This call comes before the pass expression and does not depend on stateReady, so the
            // straight-candidate out values are filled whenever the guard passes.
            bool observedStraight = bossPrismSweepWorldMarker.DevelopmentObserveStraightCandidates(
                hazardKnown, hazardCenter, hazardRadius, hazardSequence, player.transform.position,
                target, out straightClearMask, out selectedStraightBlocked);
            // The marker's floor sample must come from this frame and, when a hazard is known,
            // from the same hazard sequence, which rejects stale samples.
            // DevelopmentLogSweepLocale is last, so it runs only if every earlier term passed.
            bool ready = observedStraight && stateReady && textMeshesReady
                         && bossPrismSweepWorldMarker.DevelopmentFloorSampleFrame == Time.frameCount
                         && (!hazardKnown || bossPrismSweepWorldMarker.DevelopmentFloorSequence == hazardSequence)
                         && DevelopmentSweepAttackInstructionReady(
                             expectedArrival, floorConflict, expectedThreats > 0)
                         && DevelopmentLogSweepLocale("Living-" + stage);
            // This summary is logged on every call that gets past the guard, whether the check
            // passed or not.
            Debug.Log(string.Format(
                "[PlayerSweepGuidance] frame={0} stage={1} player={2} boss={3} marker={4} " +
                "position={5:R} target={6:R} quadrant={7} floor={8} sequence={9} " +
                "floorCenter={10:R} floorRadius={11:R} playerDistance={12:R} targetDistance={13:R} routeDistance={14:R} " +
                "conflict={15} outsideArena={16} arenaConflict={17} arrived={18} expectedArrival={19} previousArrival={20} " +
                "playerThreats={21} markerThreat={22} insideCopyExpected={23} " +
                "sampleFrame={24} state={25} meshes={26} passed={27} readOnly=True endOfFrame=True",
                Time.frameCount, stage, player.GetInstanceID(), boss.GetInstanceID(),
                bossPrismSweepWorldMarker.GetInstanceID(), player.transform.position, target,
                BossPrismSweepSafeMarker.LastQuadrant, hazardKnown, hazardSequence,
                hazardCenter, hazardRadius, playerDistance, targetDistance, routeDistance,
                bossPrismSweepWorldMarker.FloorConflict, arenaConflict,
                bossPrismSweepWorldMarker.ArenaConflict, bossPrismSweepWorldMarker.ArrivalConfirmed, expectedArrival,
                previousArrival, expectedThreats, bossPrismSweepWorldMarker.PlayerInsideSweep,
                !floorConflict && !expectedArrival && expectedThreats > 0, bossPrismSweepWorldMarker.DevelopmentFloorSampleFrame,
                stateReady, textMeshesReady, ready));
            return ready;
        }

        /// <summary>
        /// The expected title follows floor conflict first, then arrival, then inside-sweep, then
        /// the default sweep warning. Because == binds tighter than ??, a null insideSweep falls
        /// back to the marker's PlayerInsideSweep, and a missing marker counts as false.
        /// </summary>
        public bool DevelopmentSweepAttackInstructionReady(bool arrived, bool floorConflict = false,
            bool? insideSweep = null)
        {
            string expected = floorConflict ? "바닥 위험 중첩 · 회전 공격도 회피"
                : arrived ? "프리즘 회전 · 안전 구역 유지"
                : insideSweep ?? bossPrismSweepWorldMarker?.PlayerInsideSweep == true
                    ? "프리즘 회전 · 공격 범위 안 · 즉시 회피" : CombatHudText.AttackWarning(NetworkEnemyAction.BossPrismSweep, false);
            // The warning must start with "! " plus the title plus " //", contain a line with the
            // remaining telegraph time, and the boss action's first line must equal the title. The
            // audio subtitle must contain the title only while it is visible and showing a sweep
            // cue. The warning must also lack the competing title: the default warning when
            // arrived, or the arrival title otherwise.
            return BossAttackWarningText.StartsWith("! " + expected + " //")
                   && bossPrismSweepWorldMarkerSource != null
                   && BossAttackWarningText.Contains("\n" + CombatHudText.SweepWarningRemaining(bossPrismSweepWorldMarkerSource.AttackTelegraphRemaining))
                   && bossAction.text.StartsWith(expected + "\n")
                   && (audioSubtitleAction != NetworkEnemyAction.BossPrismSweep
                       || !audioSubtitle.gameObject.activeInHierarchy
                       || audioSubtitle.text.Contains(expected))
                   && !BossAttackWarningText.Contains(arrived ? CombatHudText.AttackWarning(NetworkEnemyAction.BossPrismSweep, false)
                       : "프리즘 회전 · 안전 구역 유지");
        }

        public bool DevelopmentDashContinuationGuidanceReady(EnemyAgent boss, out string detail)
        {
            bool floorHazard = game.TryGetBossFloorHazard(out Vector3 hazardCenter, out float hazardRadius, out int hazardSequence);
            bool attack = boss.IsTelegraphingAttack;
            string attackCopy = PresentedBossAttackWarning(boss);
            // When the boss is not telegraphing but its final execution has time left, the boss
            // line expects the execution countdown copy; otherwise it expects the regular boss
            // state built from weak point, poise and the presented attack.
            string expectedBossCopy = !attack && boss.IsFinalExecutionActive && boss.FinalExecutionRemaining > 0f
                ? CombatHudText.ExecutionState(boss.FinalExecutionRemaining)
                : CombatHudText.BossState(boss.IsWeakPointExposed, boss.WeakPointRemaining,
                    boss.PoiseFraction, attack, attackCopy);
            bool bossCopy = bossBarTarget == boss && bossAction.text == expectedBossCopy;
            bool attackAnnouncement = !attack || announcement.text == PresentedBossAttackHeader(boss);
            // The floor objective must be visible, sourced from a status starting with "FLOOR
            // RUPTURE", and shown through EncounterObjectiveText. With no hazard, the status must
            // not carry that prefix.
            bool floorVisible = floorHazard && game.ObjectiveStatus.StartsWith("FLOOR RUPTURE")
                                && objectivePanel.gameObject.activeInHierarchy;
            bool floorCopy = floorHazard ? floorVisible
                && objectiveStatus.text == EncounterObjectiveText.Status(game.ObjectiveStatus)
                : !game.ObjectiveStatus.StartsWith("FLOOR RUPTURE");
            // The objective tint is the accessibility danger colour during a floor hazard and a
            // fixed pale blue otherwise.
            Color expectedTint = floorHazard ? AccessibilitySettings.SemanticColor(SemanticColorPurpose.Danger)
                : new Color(.82f, .88f, 1f);
            Color tint = objectiveStatus.color;
            bool tintReady = tint == expectedTint;
            Mesh mesh = floorHazard ? objectiveStatus.canvasRenderer.GetMesh() : null;
            // The submitted mesh is checked for the tint as well as the component colour. Colours
            // are compared as Color32 RGB with alpha ignored, and one matching vertex is enough.
            bool submittedTint = !floorHazard || (mesh != null
                && Array.Exists(mesh.colors32, color => color.r == ((Color32)expectedTint).r
                                      && color.g == ((Color32)expectedTint).g
                                      && color.b == ((Color32)expectedTint).b));
            // While the boss is still warning a sweep this check passes outright; otherwise all
            // four sweep guidance HUD flags must be off.
            bool sweepClear = boss.CurrentWarningAction == NetworkEnemyAction.BossPrismSweep
                              || (!BossPrismSweepWorldGuidanceActive
                                  && !BossPrismSweepArrivalHudActive
                                  && !BossPrismSweepSafetyLostHudActive
                                  && !BossPrismSweepFloorConflictHudActive);
            bool meshes = HasCurrentMesh(bossAction) && (!attack || HasCurrentMesh(announcement))
                          && (!floorHazard || HasCurrentMesh(objectiveStatus));
            bool audioVisible = audioSubtitle.gameObject.activeInHierarchy;
            // A visible sweep subtitle that no longer matches the current marker counts as a
            // recent sound and must use the recent-sound prefix; any other visible subtitle must
            // use the plain sound prefix.
            bool recentSweepAudio = audioVisible
                                    && audioSubtitleAction == NetworkEnemyAction.BossPrismSweep
                                    && !AudioSweepMatchesCurrentMarker();
            bool audioCopy = !audioVisible || audioSubtitle.text.StartsWith(
                recentSweepAudio ? "[최근 소리 " : "[소리 ");
            bool audioMesh = !audioVisible || (HasCurrentMesh(audioSubtitle)
                                               && DevelopmentAudioSubtitleReadable);
            // The overflowing count from the text-fit check is reported as clipped in the detail
            // string.
            bool fits = DevelopmentEncounterTextFits(out int overflowing)
                        && DevelopmentEncounterHudSeparated(out _);
            // The detail string is built on every call, so failures can be diagnosed from it even
            // when the method returns false.
            detail = string.Format(
                "bossCopy={0} attackCopy={1} floorCopy={2} cleared={3} meshes={4} fits={5} clipped={6} ",
                bossCopy, attackAnnouncement, floorCopy, sweepClear, meshes, fits, overflowing)
                + string.Format(
                "floorTint={0} submittedTint={1} colorVision={2} objectiveColor={3:R} ",
                tintReady, submittedTint, AccessibilitySettings.ColorVision, new Vector4(tint.r, tint.g, tint.b, tint.a))
                + string.Format(
                "objectiveVisible={0} objectiveSource={1} bossCanonical={2} ",
                objectivePanel.gameObject.activeInHierarchy, game.ObjectiveStatus,
                bossAction.text.Replace('\n', '|'))
                + "announcementCanonical=" + announcement.text.Replace('\n', '|')
                + " readOnly=True forcedRebuild=False"
                + string.Format(" audioVisible={0} recentSweepAudio={1} audioCopy={2} audioMesh={3} ",
                    audioVisible, recentSweepAudio, audioCopy, audioMesh)
                + "audioCanonical=" + audioSubtitle.text.Replace('\n', '|')
                + " audioRendered=" + (audioSubtitle as LocalizedUiText)?.RenderedText.Replace('\n', '|');
            return bossCopy && attackAnnouncement && floorCopy && tintReady
                   && submittedTint && sweepClear && meshes && fits && audioCopy && audioMesh;
        }

        /// <summary>
        /// Only an exact string match passes. Progress is formatted with {1:0} as a whole percent,
        /// so 0.5 gives "50" and any extra suffix or different title fails.
        /// </summary>
        public static bool DevelopmentLiveSweepWarningMatches(string canonicalText, float progress, bool arrived, bool insideSweep = false)
        {
            string title = arrived ? "프리즘 회전 · 안전 구역 유지"
                : insideSweep ? "프리즘 회전 · 공격 범위 안 · 즉시 회피"
                : CombatHudText.AttackWarning(NetworkEnemyAction.BossPrismSweep, false);
            return canonicalText == string.Format("! {0} // {1:0}%", title, progress * 100f);
        }

        /// <summary>
        /// Runs 4 percents × 2 arrival states × 2 inside states = 16 combinations, each with 5
        /// cases plus one extra for each of the 8 non-arrived combinations: 88 checks in all. The
        /// literal default title must equal CombatHudText's sweep warning, or the positive cases
        /// throw.
        /// </summary>
        public static int DevelopmentLiveSweepWarningOracleChecks()
        {
            int checks = 0;
            foreach (int percent in new[] { 0, 2, 50, 100 })
            {
                foreach (bool arrived in new[] { false, true })
                {
                    foreach (bool inside in new[] { false, true })
                    {
                        string title = arrived ? "프리즘 회전 · 안전 구역 유지"
                            : inside ? "프리즘 회전 · 공격 범위 안 · 즉시 회피"
                            : "프리즘 회전 · 안전한 구역으로 이동";
                        string warning = string.Format("! {0} // {1}%", title, percent);
                        // The first case must match. The others are negative controls: flipped
                        // arrival, progress one percent higher, a substituted word in the title,
                        // and a trailing suffix.
                        var cases = new (string Text, float Progress, bool Arrived, bool Expected)[]
                        {
                            (warning, percent / 100f, arrived, true),
                            (warning, percent / 100f, !arrived, false),
                            (warning, (percent + 1) / 100f, arrived, false),
                            (warning.Replace("프리즘 회전", "프리즘 감옥"), percent / 100f, arrived, false),
                            (warning + " 추가", percent / 100f, arrived, false)
                        };
                        foreach (var check in cases)
                        {
                            if (DevelopmentLiveSweepWarningMatches(check.Text, check.Progress, check.Arrived, inside) != check.Expected)
                                throw new InvalidOperationException("Live sweep warning oracle accepted incorrect state, progress or text.");
                            checks++;
                        }
                        // The opposite inside state is tested only when not arrived, because the
                        // arrival title ignores inside.
                        if (!arrived)
                        {
                            if (DevelopmentLiveSweepWarningMatches(warning, percent / 100f, arrived, !inside))
                                throw new InvalidOperationException("Live sweep warning oracle accepted the opposite footprint state.");
                            checks++;
                        }
                    }
                }
            }
            Debug.Log(string.Format(
                "[LiveSweepWarningOracle] checks={0} passed=True exactText=True negativeControls=True actualCombat=False", checks));
            return checks;
        }

        /// <summary>
        /// Floor conflict overrides arrival and inside state and uses its own fixed title with the
        /// same whole-percent format.
        /// </summary>
        public static bool DevelopmentSweepContextWarningMatches(string canonicalText, float progress, bool arrived, bool insideSweep, bool floorConflict) =>
            floorConflict
                ? canonicalText == string.Format("! {0} // {1:0}%", "바닥 위험 중첩 · 회전 공격도 회피", progress * 100f)
                : DevelopmentLiveSweepWarningMatches(canonicalText, progress, arrived, insideSweep);

        /// <summary>
        /// The text's submitted mesh must exist, hold vertices and, for localized text, belong to
        /// the current copy.
        /// </summary>
        private static bool HasCurrentMesh(Text text)
        {
            // An inactive or missing label counts as having no current mesh.
            if (text == null || !text.gameObject.activeInHierarchy) return false;
            Mesh mesh = text.canvasRenderer.GetMesh();
            return mesh != null && mesh.vertexCount > 0
                && (!(text is LocalizedUiText localized) || localized.DevelopmentMeshCanonical == text.text);
        }

        /// <summary>
        /// Runs 4 × 2 × 2 × 2 = 32 combinations with five unconditional Invariant calls each, one
        /// more for the 16 non-floor combinations, and one more for the 8 non-floor, non-arrived
        /// ones: 184 calls. The logged and returned count is read from checks.checks.
        /// </summary>
        public static int DevelopmentSweepContextWarningOracleChecks()
        {
            var checks = new SweepContext();
            foreach (int percent in new[] { 0, 2, 50, 100 })
            {
                foreach (bool arrived in new[] { false, true })
                {
                    foreach (bool inside in new[] { false, true })
                    {
                        foreach (bool floorConflict in new[] { false, true })
                        {
                            string title = floorConflict ? "바닥 위험 중첩 · 회전 공격도 회피"
                                : arrived ? "프리즘 회전 · 안전 구역 유지"
                                : inside ? "프리즘 회전 · 공격 범위 안 · 즉시 회피"
                                : "프리즘 회전 · 안전한 구역으로 이동";
                            string warning = string.Format("! {0} // {1}%", title, percent);
                            float progress = percent / 100f;
                            Invariant(DevelopmentSweepContextWarningMatches(warning, progress, arrived, inside, floorConflict), ref checks);
                            Invariant(!DevelopmentSweepContextWarningMatches(warning, (percent + 1) / 100f, arrived, inside, floorConflict), ref checks);
                            Invariant(!DevelopmentSweepContextWarningMatches(warning.Replace("회전", "감옥"), progress, arrived, inside, floorConflict), ref checks);
                            Invariant(!DevelopmentSweepContextWarningMatches(warning + " 추가", progress, arrived, inside, floorConflict), ref checks);
                            // Flipping floorConflict must fail both ways: a normal title checked
                            // as a floor conflict, and the floor title checked as a normal one.
                            Invariant(!DevelopmentSweepContextWarningMatches(warning, progress, arrived, inside, !floorConflict), ref checks);
                            // Arrival and inside flips are skipped where the chosen title ignores
                            // them, since the floor title ignores both and the arrival title
                            // ignores inside.
                            if (!floorConflict)
                                Invariant(!DevelopmentSweepContextWarningMatches(warning, progress, !arrived, inside, floorConflict), ref checks);
                            if (!floorConflict && !arrived)
                                Invariant(!DevelopmentSweepContextWarningMatches(warning, progress, arrived, !inside, floorConflict), ref checks);
                        }
                    }
                }
            }
            Debug.Log(string.Format(
                "[SweepContextWarningOracle] checks={0} passed=True exactText=True negativeControls=True legacyCriteriaUnchanged=True actualCombat=False", checks.checks));
            return checks.checks;
        }

        /// <summary>
        /// Only the boss whose current warning equals the stored handoff action counts, and only
        /// while the recovery-resume handoff is active.
        /// </summary>
        private bool IsBossRecoveryResumeHandoffThreat(EnemyAgent enemy) => BossRecoveryResumeHandoffActive &&
                                                                            enemy != null && enemy.IsBoss && enemy.CurrentWarningAction == bossRecoveryResumeHandoffAction;

        private void UpdatePartyCommandIndicator()
        {
            // The indicator is created lazily on first update and reused afterwards.
            if (partyCommandIndicator == null) partyCommandIndicator = CreatePartyCommandIndicator();
            if (game.PartyCommandRemaining <= 0f || game.PartyCommandKind == NetworkPartyCommandKind.None)
            {
                partyCommandIndicator.Root.gameObject.SetActive(false);
                return;
            }
            // Falls back to the first Camera found when there is no main camera; with no camera at
            // all, the indicator is hidden.
            var camera = Camera.main != null ? Camera.main : FindFirstObjectByType<Camera>();
            if (camera == null)
            {
                partyCommandIndicator.Root.gameObject.SetActive(false);
                return;
            }
            Vector3 world = game.PartyCommandPosition;
            // Projects a point 0.7 units above the command position so the marker sits over the
            // spot rather than on it.
            Vector3 viewport = camera.WorldToViewportPoint(world + Vector3.up * .7f);
            PresentPartyCommandIndicator(viewport, world);
        }

        private void UpdateBossRuneLaneGuidance()
        {
            // Fills the reused bossRuneLanes buffer and returns how many lanes are active; the
            // role counters are rebuilt from zero each frame.
            BossRuneLaneGuidanceActiveCount = EnemyAttackTelegraph.CopyActiveBossRuneLanes(bossRuneLanes);
            BossRuneTargetGuidanceActiveCount = 0;
            BossRunePressureGuidanceActiveCount = 0;
            Camera camera = Camera.main != null ? Camera.main : FindFirstObjectByType<Camera>();
            // Zeroing the count with no camera skips the placement loop, and the final loop then
            // hides every indicator.
            if (camera == null) BossRuneLaneGuidanceActiveCount = 0;
            for (int index = 0; index < BossRuneLaneGuidanceActiveCount; index++)
            {
                BossRuneLaneSnapshot snapshot = bossRuneLanes[index];
                DangerIndicator indicator = GetBossRuneLaneIndicator(index);
                // The lane is sampled 8.6 units along its direction and slightly above the floor
                // to get its on-screen bearing from the screen centre.
                Vector3 traveled = snapshot.Origin + snapshot.Direction * 8.6f + Vector3.up * .12f;
                Vector3 viewport = camera.WorldToViewportPoint(traveled);
                Vector2 screenDirection = new Vector2(viewport.x - .5f, viewport.y - .5f);
                // Points behind the camera project mirrored, so the bearing is negated.
                // Near-centre bearings fall back to the lane's world XZ direction, then to
                // straight down.
                if (viewport.z < 0f) screenDirection = -screenDirection;
                if (screenDirection.sqrMagnitude < .001f)
                    screenDirection = new Vector2(snapshot.Direction.x, snapshot.Direction.z);
                if (screenDirection.sqrMagnitude < .001f) screenDirection = Vector2.down;
                screenDirection.Normalize();
                Vector2 start = ProjectToSafeEdge(screenDirection);
                Vector2 normal = new Vector2(-screenDirection.y, screenDirection.x);
                // Even and odd lanes are shifted 30 units to opposite sides of the bearing so
                // neighbouring indicators do not stack.
                float sideOffset = (index % 2 == 0 ? -1f : 1f) * 30f;
                start += normal * sideOffset;
                Vector2 half = safeRoot.rect.size * .5f;
                float topGuard = Application.isMobilePlatform ? 286f : 110f;
                float bottomGuard = Application.isMobilePlatform ? 260f : 150f;
                // The start point stays at least 112 units from the left and right edges, and
                // within platform-specific vertical guards of 286/260 on mobile and 110/150
                // elsewhere.
                start.x = Mathf.Clamp(start.x, -half.x + 112f, half.x - 112f);
                start.y = Mathf.Clamp(start.y, -half.y + topGuard, half.y - bottomGuard);
                // On mobile, a lane pinned at the upper limit is moved aside. The first target
                // lane goes to x = −118 and later ones to +118, because the target count rises
                // only after placement. Pressure lanes go to the side matching their bearing and
                // drop to 350 below the top.
                if (Application.isMobilePlatform && start.y >= half.y - bottomGuard - 1f)
                {
                    if (snapshot.Kind == BossRuneLaneKind.Target)
                        start.x = BossRuneTargetGuidanceActiveCount == 0 ? -118f : 118f;
                    else
                    {
                        start.x = screenDirection.x < 0f || (Mathf.Abs(screenDirection.x) < .01f && index % 2 == 0)
                            ? -half.x + 112f : half.x - 112f;
                        start.y = half.y - 350f;
                    }
                }
                indicator.Root.gameObject.SetActive(true);
                string direction = ScreenDirectionKorean(screenDirection);
                if (snapshot.Kind == BossRuneLaneKind.Target)
                {
                    HeroRoleDefinition definition = HeroRoleCatalog.Get(snapshot.Role);
                    indicator.Accent.color = definition.AccentColor;
                    BossRuneTargetGuidanceActiveCount++;
                }
                else
                {
                    indicator.Accent.color = new Color(1f, .38f, .08f);
                    BossRunePressureGuidanceActiveCount++;
                }
                Text label = indicator.Label;
                label.text = CombatHudText.RuneLane(snapshot.Kind, snapshot.Role, direction);
                label.font = AscentUiFonts.Emphasis;
                label.lineSpacing = 1.05f;
                // Desktop size is ceil(14 / scale) clamped to 18..28: scale 1 gives 14, raised to
                // 18, and scale 0.5 gives 28. Mobile always uses 18.
                label.fontSize = Application.isMobilePlatform ? 18
                    : Mathf.Clamp(Mathf.CeilToInt(14f / EncounterCanvasScale), 18, 28);
                // Width is the preferred text width + 24, kept between 260 and the smaller of 500
                // and the safe width − 32. Height is at least 60.
                indicator.Root.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,
                    Mathf.Clamp(Mathf.Ceil(label.preferredWidth) + 24f, 260f,
                        Mathf.Min(500f, safeRoot.rect.width - 32f)));
                indicator.Root.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical,
                    Mathf.Max(60f, Mathf.Ceil(label.preferredHeight) + 24f));
                // Pulse amplitude follows the motion setting: 3.2% at full, 1% at reduced, none
                // otherwise. The index offsets the phase so lanes do not pulse in sync.
                float motionRate = AccessibilitySettings.MotionLevel == MotionFeedbackLevel.Full ? .032f
                    : AccessibilitySettings.MotionLevel == MotionFeedbackLevel.Reduced ? .010f : 0f;
                indicator.Root.localScale = Vector3.one * (1f + Mathf.Sin(Time.unscaledTime * 7.5f + index) * motionRate);
                indicator.Root.anchoredPosition = PlaceEdgeGuidance(indicator.Root, start, screenDirection,
                    out _, Application.isMobilePlatform ? 0f : 28f / EncounterCanvasScale);
            }
            // Indicators beyond the active count, left over from earlier frames, are hidden.
            for (int index = BossRuneLaneGuidanceActiveCount; index < bossRuneLaneIndicators.Count; index++)
                bossRuneLaneIndicators[index].Root.gameObject.SetActive(false);
        }
    }
}
