/*
 * Read-only diagnostic checks over the runtime HUD that confirm the rescue, health, party,
 * survival, boss-rune banner and settings readouts match the game state. Most checks rebuild the
 * expected copy from the local player through CombatHudText. They compare it with a
 * LocalizedUiText label's canonical text, its localized RenderedText and the strings it last
 * submitted to its mesh. Layout is measured against rect sizes or the safeRoot safe area. Checks
 * log tagged Debug.Log lines or fill an out details string so a failing frame can be traced.
 * DevelopmentOpenAccessibilitySettings is the one member that changes visible UI.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public sealed partial class AscentRuntimeUi : MonoBehaviour
    {
        /// <summary>
        /// Passes only when three things agree: the health label is consistent and
        /// healthFill.fillAmount equals the expected bar within 0.00001; the drawn fill mesh width,
        /// as a share of its rect, is within 0.005 of that bar; and the abilities label is fresh.
        /// The bar is 0 with no player, the revive progress while downed, and otherwise
        /// Health/MaxHealth clamped to 0..1. For example, Health 45 of 60 gives 0.75, and a
        /// 150-unit mesh inside a 200-unit rect reads 0.75 and passes.
        /// </summary>
        public bool DevelopmentPlayerAiRescueHealthReady()
        {
            var healthGraph = healthText as LocalizedUiText;
            var player = game?.Player;
            var bar = player == null ? 0f
                : player.IsDowned ? player.DownedReviveProgress
                : player.MaxHealth <= 0f ? 0f : Mathf.Clamp01(player.Health / player.MaxHealth);
            // With no mesh, rendered becomes -1, which can never be within 0.005 of a bar in 0..1,
            // so the check fails. An empty mesh reads 0 and matches only an empty bar. The divisor
            // is floored at 1 so a collapsed rect cannot divide by zero.
            var barMesh = healthFill?.canvasRenderer.GetMesh();
            var rendered = barMesh == null ? -1f : barMesh.vertexCount == 0 ? 0f : barMesh.bounds.size.x /
                Mathf.Max(1f, healthFill.rectTransform.rect.width);
            var abilityGraph = abilityText as LocalizedUiText;
            var expectedAbilities = player == null ? string.Empty
                : CombatHudText.Abilities(
                    player.Role.KoreanSkillName, player.DashCooldownRemaining,
                    player.SkillCooldownRemaining, player.IsDowned, player.IsReviveProtected,
                    player.ReviveProtectionRemaining, player.IsPartyShielded,
                    player.PartyShieldRemaining, player.IsPerfectDodgeBonusReady,
                    player.Role.Id, player.IsDashing, player.IsDashQueued);
            // Requires the ability label to be active and its text to equal the freshly computed
            // copy. The submitted mesh strings must match both the canonical and the rendered
            // text, and every rendered character must be visible, so truncated text fails. With no
            // player the expected copy is empty.
            var modeFresh = abilityGraph != null && abilityGraph.gameObject.activeInHierarchy &&
                abilityGraph.text == expectedAbilities &&
                abilityGraph.DevelopmentMeshCanonical == expectedAbilities &&
                abilityGraph.DevelopmentMeshRendered == abilityGraph.RenderedText &&
                abilityGraph.cachedTextGenerator.characterCountVisible == abilityGraph.RenderedText.Length;
            var health = healthGraph != null && healthGraph.gameObject.activeInHierarchy;
            // Only counts during manual play review. While the player is downed with progress
            // below 1, neither canonical nor rendered health text may show "100%", so a percentage
            // that rounds up to full before the revive completes fails.
            var healthMode = DevelopmentStorageScope.ManualPlayReview && game?.Player != null &&
                health && DevelopmentVitalReadoutUnambiguous &&
                healthGraph.DevelopmentMeshCanonical == healthGraph.text &&
                healthGraph.DevelopmentMeshRendered == healthGraph.RenderedText &&
                healthGraph.cachedTextGenerator.characterCountVisible == healthGraph.RenderedText.Length &&
                (!game.Player.IsDowned || game.Player.DownedReviveProgress >= 1f ||
                 (!healthGraph.text.Contains("100%") && !healthGraph.RenderedText.Contains("100%"))) &&
                healthFill != null && Mathf.Abs(healthFill.fillAmount - bar) <= 0.00001f;
            var pass = healthMode && Mathf.Abs(rendered - bar) < 0.005f && modeFresh;
            // The mesh line is logged on every failure, and also on a pass whenever the player is
            // standing or at 0.99 progress or above. The final revive frames and the recovered
            // state are therefore always traced.
            if (!pass || (player != null && (!player.IsDowned || player.DownedReviveProgress >= 0.99f)))
                Debug.Log($"[PlayerAiRescueHealthMesh] frame={Time.frameCount} downed={player?.IsDowned} " +
                    $"expected={bar:R} fillAmount={healthFill?.fillAmount:R} rendered={rendered:R} " +
                    $"vertices={barMesh?.vertexCount} rectWidth={healthFill?.rectTransform.rect.width:R} " +
                    $"meshWidth={barMesh?.bounds.size.x:R} abilitiesReady={modeFresh} passed={pass} readOnly=True forcedRebuild=False");
            if (!modeFresh)
                Debug.Log($"[PlayerAiRescueAbilities] frame={Time.frameCount} downed={player?.IsDowned} " +
                    $"expected={expectedAbilities.Replace('\n', '|')} " +
                    $"canonical={abilityGraph?.text.Replace('\n', '|')} submitted={abilityGraph?.DevelopmentMeshCanonical.Replace('\n', '|')} " +
                    "passed=False readOnly=True");
            // Newlines are replaced by '|' so a multi-line label stays on one log line. The
            // expected health copy is recomputed here only for the log.
            if (!pass)
            {
                Debug.Log($"[PlayerAiRescueHealth] frame={Time.frameCount} progress={player?.DownedReviveProgress:R} " +
                    $"expected={(player == null ? "missing-player" : CombatHudText.Health(player.Health, player.MaxHealth, player.IsDowned, player.DownedReviveProgress, player.HasDownedTimer, player.DownedTimeRemaining)).Replace('\n', '|')} " +
                    $"canonical={healthGraph?.text.Replace('\n', '|')} rendered={healthGraph?.RenderedText.Replace('\n', '|')} " +
                    $"submitted={healthGraph?.DevelopmentMeshCanonical.Replace('\n', '|')} bar={healthFill?.fillAmount:R}/{bar:R} passed={pass} readOnly=True");
            }
            return pass;
        }

        /// <summary>
        /// Passes only in a narrow window: downed, with revive progress at least 0.99 but still
        /// below 1. Both canonical and rendered text must show "99%" and not "100%", with matching
        /// mesh submissions and no hidden characters. The result is logged on every call, pass or
        /// fail.
        /// </summary>
        public bool DevelopmentPlayerHealthRescuePercentReady()
        {
            var healthGraph = healthText as LocalizedUiText;
            var rendered = healthGraph?.RenderedText ?? string.Empty;
            var finalPercentMature =
                DevelopmentStorageScope.ManualPlayReview && game?.Player != null &&
                game.Player.IsDowned && game.Player.DownedReviveProgress >= 0.99f &&
                game.Player.DownedReviveProgress < 1f && healthGraph != null &&
                healthGraph.gameObject.activeInHierarchy && DevelopmentVitalReadoutUnambiguous &&
                healthGraph.text.Contains("99%") && !healthGraph.text.Contains("100%") &&
                rendered.Contains("99%") && !rendered.Contains("100%") &&
                healthGraph.DevelopmentMeshCanonical == healthGraph.text &&
                healthGraph.DevelopmentMeshRendered == rendered &&
                healthGraph.cachedTextGenerator.characterCountVisible == rendered.Length;
            var pass = finalPercentMature;
            Debug.Log($"[PlayerHealthRescuePercentFrame] frame={Time.frameCount} actor={game?.Player?.GetInstanceID()} " +
                $"progress={game?.Player?.DownedReviveProgress:R} canonical={healthGraph?.text.Replace('\n', '|')} rendered={rendered.Replace('\n', '|')} " +
                $"passed={pass} readOnly=True syntheticDowned=True liveClock=False");
            return pass;
        }

        /// <summary>
        /// Rows are matched by identity text starting with the name plus a newline, so "Ann" does
        /// not match a row for "Anna". The first active matching row decides the result, and later
        /// rows with the same name are not checked. Unlike the sibling checks, this one does not
        /// require the party panel to be active. With no match it returns false.
        /// </summary>
        public bool DevelopmentPartyHudShowsRevivedMember(string name)
        {
            foreach (var row in partyHudRows)
            {
                if (row == null || !row.Root.gameObject.activeInHierarchy ||
                    !row.Identity.text.StartsWith(name + "\n")) continue;
                return row.HealthFill.fillAmount > 0f &&
                    !row.Identity.text.Contains("쓰러짐") &&
                    !row.Identity.text.Contains("소생 중");
            }
            return false;
        }

        /// <summary>
        /// Scans every active row for the name and returns true on any row that holds both Korean
        /// status markers and the rescuer's name anywhere in its identity text. The row's fill must
        /// also be at or below 0.001, which counts as empty.
        /// </summary>
        public bool DevelopmentPartyHudShowsDownedMember(string name, string rescuerName)
        {
            if (!partyPanel.gameObject.activeInHierarchy) return false;
            foreach (var row in partyHudRows)
            {
                if (row == null || !row.Root.gameObject.activeInHierarchy ||
                    !row.Identity.text.StartsWith(name + "\n")) continue;
                if (row.Identity.text.Contains("쓰러짐") &&
                    row.Identity.text.Contains("소생 중") &&
                    row.Identity.text.Contains(rescuerName) &&
                    row.HealthFill.fillAmount <= 0.001f) return true;
            }
            return false;
        }

        /// <summary>
        /// A downed member nobody is reviving must show the exact 0% marker string and lack the
        /// in-progress marker. Its fill must be empty and its skill text must carry the Korean
        /// unavailable marker.
        /// </summary>
        public bool DevelopmentPartyHudShowsUnclaimedDownedMember(string name)
        {
            if (!partyPanel.gameObject.activeInHierarchy) return false;
            foreach (var row in partyHudRows)
            {
                if (row == null || !row.Root.gameObject.activeInHierarchy ||
                    !row.Identity.text.StartsWith(name + "\n")) continue;
                if (row.Identity.text.Contains("쓰러짐 · 소생 0%") &&
                    !row.Identity.text.Contains("소생 중") &&
                    row.HealthFill.fillAmount <= 0.001f && row.Skill.text.Contains("사용 불가")) return true;
            }
            return false;
        }

        /// <summary>
        /// Uses Contains rather than StartsWith, so the name plus a newline may appear anywhere in
        /// the identity text, not only at its start.
        /// </summary>
        public bool DevelopmentPartyHudShowsMember(string name)
        {
            if (!partyPanel.gameObject.activeInHierarchy) return false;
            foreach (var row in partyHudRows)
                if (row != null && row.Root.gameObject.activeInHierarchy && row.Identity.text.Contains(name + "\n")) return true;
            return false;
        }

        /// <summary>
        /// The revive label must fit its rect in both directions, with one unit of slack, and rich
        /// text must be off.
        /// </summary>
        public bool DevelopmentMobileReviveFits => reviveText != null &&
            reviveText.preferredHeight <= reviveText.rectTransform.rect.height + 1f &&
            reviveText.preferredWidth <= reviveText.rectTransform.rect.width + 1f && !reviveText.supportRichText;

        /// <summary>
        /// Requires the indicator to be showing. Its full bounds, measured in safeRoot space, must
        /// have both corners inside the safe rect. On non-mobile platforms the font must also reach
        /// 13.9 scaled pixels: size 14 at scale 1 gives 14 and passes, while size 12 at scale 1.1
        /// gives 13.2 and fails. The label must fit with one unit of slack and have rich text off.
        /// </summary>
        public bool DevelopmentReviveDirectionFits
        {
            get
            {
                if (!ReviveDirectionIndicatorVisible) return false;
                var bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(
                    safeRoot, reviveDirectionRoot);
                return safeRoot.rect.Contains(bounds.min) && safeRoot.rect.Contains(bounds.max) &&
                    (Application.isMobilePlatform ||
                     reviveDirectionText.fontSize *
                        reviveDirectionText.canvas.scaleFactor >= 13.9f) &&
                    reviveDirectionText.preferredHeight <=
                        reviveDirectionText.rectTransform.rect.height + 1f &&
                    reviveDirectionText.preferredWidth <=
                        reviveDirectionText.rectTransform.rect.width + 1f &&
                    !reviveDirectionText.supportRichText;
            }
        }

        /// <summary>
        /// True only while the local player is revive-protected and both the ability and status
        /// labels carry one of their English guard markers. "GUARD ENDING" is accepted in either
        /// label.
        /// </summary>
        public bool LocalReviveProtectionHudVisible => game is { Player: { IsReviveProtected: true } } && abilityText != null &&
            (abilityText.text.Contains("REVIVE GUARD") || abilityText.text.Contains("GUARD ENDING")) && statusText != null &&
            (statusText.text.Contains("PROTECTED") || statusText.text.Contains("GUARD ENDING"));

        /// <summary>
        /// Visible means the banner root is active in the hierarchy. The alpha reads 0 when no
        /// canvas group is assigned.
        /// </summary>
        public bool BossRuneResultBannerVisible =>
            bossRuneResultRoot != null && bossRuneResultRoot.gameObject.activeInHierarchy;
        public float BossRuneResultBannerAlpha => bossRuneResultCanvas?.alpha ?? 0f;
        public float MaximumBossRuneResultBannerAlpha { get; private set; }
        public int BossRuneResultBannerPresentations { get; private set; }
        public string BossRuneResultBannerLabel => bossRuneResultText?.text ?? string.Empty;
        // Test observes the style that the restoring tween settled to, not a
        // transient exaggerated frame.
        public float BossRuneResultRestingFontPixels => bossRuneResultText != null &&
            bossRuneResultText.canvas != null
                ? bossRuneResultText.fontSize * bossRuneResultText.canvas.scaleFactor
                : 0f;
        /// <summary>
        /// Compares the label's preferred size with its rect, allowing one unit of slack in each
        /// direction, and requires the banner to be visible.
        /// </summary>
        public bool BossRuneResultBannerFits => BossRuneResultBannerVisible &&
            bossRuneResultText != null &&
            bossRuneResultText.preferredWidth <=
                bossRuneResultText.rectTransform.rect.width + 1f &&
            bossRuneResultText.preferredHeight <=
                bossRuneResultText.rectTransform.rect.height + 1f;
        // Layout can be arithmetically complete while the transient tween has
        // scaled the banner beyond its authored panel. Measure the actual rendered
        // bounds, not merely the settled rectangle, so the review verifies the
        // presentation that the operator saw.
        public bool BossRuneResultBannerFramed
        {
            get
            {
                if (!BossRuneResultBannerVisible || safeRoot == null) return false;
                // Bounds come back in safeRoot's local space, so they can be compared directly
                // with safeRoot.rect. For an axis-aligned box, testing the min and max corners
                // covers the whole box.
                var bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(
                    safeRoot, bossRuneResultRoot);
                return safeRoot.rect.Contains(bounds.min) &&
                    safeRoot.rect.Contains(bounds.max);
            }
        }
        public int BossTargetHandoffHudPresentations { get; private set; }

        /// <summary>
        /// The survival banner reuses the dodge reward root, canvas, accent and text. The accent
        /// reads as Color.clear when no accent image is assigned.
        /// </summary>
        public bool SurvivalResultBannerVisible => dodgeRewardRoot != null && dodgeRewardRoot.gameObject.activeInHierarchy;
        public float SurvivalResultBannerAlpha => dodgeRewardCanvas?.alpha ?? 0f;
        public Color SurvivalResultBannerAccent => dodgeRewardAccent != null ? dodgeRewardAccent.color : Color.clear;
        public string SurvivalResultBannerLabel => dodgeRewardText?.text ?? string.Empty;
        /// <summary>
        /// Both deadlines are Time.unscaledTime values; the checks below subtract the current
        /// unscaled time to get the time remaining.
        /// </summary>
        public float DevelopmentSurvivalEventDeadline => combatEventVisibleUntil;
        public bool DevelopmentCombatEventCopyVisible =>
            combatEventText != null && combatEventText.gameObject.activeInHierarchy &&
            !string.IsNullOrEmpty(combatEventText.text);
        public float DevelopmentSurvivalBannerDeadline => dodgeRewardVisibleUntil;
        /// <summary>
        /// details stays "lifecycle=missing" and the result is false when there is no player or
        /// either label is not a LocalizedUiText. The event copy is expected only while its
        /// deadline lies ahead. For example, a deadline of 12.5 at unscaled time 12.0 leaves 0.5,
        /// so the expected copy is SurvivalEvent plus " · " and the melee label. After the deadline
        /// the label must be empty.
        /// </summary>
        public bool DevelopmentMeleeLifecycleReadoutReady(
            int sequence, int presentations, out string details)
        {
            details = "lifecycle=missing";
            var player = game?.Player;
            if (player == null || !(combatEventText is LocalizedUiText eventGraph) ||
                !(dodgeRewardText is LocalizedUiText resultGraph)) return false;
            var action = CombatHudText.AttackName(NetworkEnemyAction.Melee, false);
            var eventRemaining = combatEventVisibleUntil - Time.unscaledTime;
            var bannerRemaining = dodgeRewardVisibleUntil - Time.unscaledTime;
            var expectedEvent = eventRemaining > 0f
                ? CombatHudText.SurvivalEvent(player) + " · " + action
                : string.Empty;
            var expectedBanner = CombatHudText.SurvivalBanner(player, action);
            // Locale checks are skipped once the event has expired or while the banner is hidden,
            // so an idle HUD can still pass.
            var locale = eventRemaining <= 0f || DevelopmentSurvivalEventLocale(out var localeDetails);
            var bannerLocale = !SurvivalResultBannerVisible ||
                DevelopmentSurvivalBannerLocale(out localeDetails);
            var eventCopy = eventGraph.text == expectedEvent;
            // When the banner is visible, its text and submitted mesh must equal the expected copy
            // and must not carry the Korean waiting marker.
            var bannerContract = !SurvivalResultBannerVisible ||
                (resultGraph.text == expectedBanner &&
                 resultGraph.DevelopmentMeshCanonical == expectedBanner &&
                 !resultGraph.text.Contains("소생 대기"));
            // Beyond matching copy, the player must be standing. The player's survival sequence,
            // the HUD's rendered sequence and the caller's sequence must all be equal, and the
            // presentation count must match the caller's. A visible banner must also still be
            // within its deadline.
            var pass = !player.IsDowned && player.LastSurvivalSequence == sequence &&
                lastSurvivalSequence == sequence && SurvivalCombatEventPresentations == presentations &&
                eventCopy && bannerContract && locale && bannerLocale &&
                (bannerRemaining > 0f || !SurvivalResultBannerVisible);
            details = $"actor={player.GetInstanceID()} survivalSequence={player.LastSurvivalSequence} " +
                $"renderedSequence={lastSurvivalSequence} presentations={SurvivalCombatEventPresentations} " +
                $"eventRemaining={eventRemaining:R} bannerRemaining={bannerRemaining:R} " +
                $"bannerVisible={SurvivalResultBannerVisible} eventCopy={eventCopy} bannerCopy={bannerContract} " +
                $"eventReady={locale} bannerReady={bannerLocale} " +
                $"eventLabel=[{eventGraph.text.Replace('\n', '|')}] bannerLabel=[{resultGraph.text.Replace('\n', '|')}] " +
                "readOnly=True forcedRebuild=False";
            return pass;
        }
        /// <summary>
        /// Shorthand for the attack check with the action fixed to Melee. A null bannerExpectation
        /// uses the computed banner copy.
        /// </summary>
        public bool DevelopmentMeleeSurvivalReadoutReady(
            out string details, string bannerExpectation = null) =>
            DevelopmentAttackSurvivalReadoutReady(
                NetworkEnemyAction.Melee, out details, bannerExpectation);

        /// <summary>
        /// Unlike the lifecycle check, this always expects non-empty event copy and requires the
        /// event deadline to lie ahead. The caller may supply the banner copy, which replaces the
        /// computed banner.
        /// </summary>
        public bool DevelopmentAttackSurvivalReadoutReady(
            NetworkEnemyAction action, out string details, string bannerExpectation = null)
        {
            details = "attackReadout=missing";
            var player = game?.Player;
            if (player == null || !(combatEventText is LocalizedUiText eventGraph) ||
                !(dodgeRewardText is LocalizedUiText resultGraph)) return false;
            var actionLabel = CombatHudText.AttackName(action, false);
            var expectedEvent = CombatHudText.SurvivalEvent(player) + " · " + actionLabel;
            var expectedBanner = bannerExpectation ??
                CombatHudText.SurvivalBanner(player, actionLabel);
            var sequenceMatches = player.LastSurvivalSequence == lastSurvivalSequence;
            // The event copy must agree in three places: the label, the last string the HUD
            // rendered, and the expected copy. The banner text must also match its expectation.
            var copyMatches = eventGraph.text == expectedEvent &&
                lastRenderedSurvivalEvent == expectedEvent && resultGraph.text == expectedBanner;
            var meshMatches = eventGraph.DevelopmentMeshCanonical == expectedEvent &&
                eventGraph.DevelopmentMeshRendered == eventGraph.RenderedText &&
                resultGraph.DevelopmentMeshCanonical == expectedBanner &&
                resultGraph.DevelopmentMeshRendered == resultGraph.RenderedText;
            // Both locale checks always run here. The banner check returns false while the banner
            // is hidden, so a hidden banner fails this readout.
            var localeReady = DevelopmentSurvivalEventLocale(out var eventLocale);
            var bannerLocale = DevelopmentSurvivalBannerLocale(out var resultLocale);
            var remaining = combatEventVisibleUntil - Time.unscaledTime;
            var pass = player.LastSurvivalAction == action && sequenceMatches &&
                copyMatches && meshMatches && localeReady && bannerLocale && remaining > 0f;
            details = $"actor={player.GetInstanceID()} survivalSequence={player.LastSurvivalSequence} " +
                $"renderedSequence={lastSurvivalSequence} regularFrame={DevelopmentRegularCombatEventFrame} " +
                $"regularSurvivalSequence={DevelopmentRegularSurvivalSequence} lateFrame={DevelopmentLateCombatEventFrame} " +
                $"lateRefreshes={DevelopmentLateCombatEventRefreshes} action={player.LastSurvivalAction} " +
                $"sequenceMatches={sequenceMatches} copy={copyMatches} mesh={meshMatches} eventRemaining={remaining:R} " +
                $"presentations={SurvivalCombatEventPresentations} " +
                $"eventCopy=[{eventGraph.text.Replace('\n', '|')}] bannerCopy=[{resultGraph.text.Replace('\n', '|')}] " +
                $"{eventLocale} {resultLocale} readOnly=True forcedRebuild=False";
            return pass;
        }

        /// <summary>
        /// The expected event adds " · " and the action label only when both parts are non-empty,
        /// so an empty event string stays empty.
        /// </summary>
        public bool DevelopmentDodgeEventReadoutReady(out string details)
        {
            var player = game?.Player;
            details = "eventActor=missing";
            if (player == null || !(combatEventText is LocalizedUiText eventGraph)) return false;
            var expectedEvent = CombatHudText.SurvivalEvent(player);
            var actionLabel = SurvivalActionLabel(player.LastSurvivalAction);
            if (!string.IsNullOrEmpty(actionLabel) && !string.IsNullOrEmpty(expectedEvent))
                expectedEvent += " · " + actionLabel;
            // The readout only matters after a dodge whose perfect-dodge bonus is ready. In every
            // other case pass is true, but details are still filled for the log.
            var relevant = player.LastSurvivalOutcome == NetworkSurvivalOutcome.Dodged &&
                player.IsPerfectDodgeBonusReady;
            var sequenceMatches = player.LastSurvivalSequence == lastSurvivalSequence;
            var copyMatches = eventGraph.text == expectedEvent && lastRenderedSurvivalEvent == expectedEvent;
            var meshMatches = eventGraph.DevelopmentMeshCanonical == expectedEvent &&
                eventGraph.DevelopmentMeshRendered == eventGraph.RenderedText;
            var localeReady = DevelopmentSurvivalEventLocale(out var eventLocale);
            var remaining = combatEventVisibleUntil - Time.unscaledTime;
            var pass = !relevant || (sequenceMatches && copyMatches && meshMatches &&
                localeReady && remaining > 0f);
            details = $"eventActor={player.GetInstanceID()} eventSequence={player.LastSurvivalSequence} " +
                $"eventRenderedSequence={lastSurvivalSequence} eventOutcome={player.LastSurvivalOutcome} " +
                $"eventRelevant={relevant} eventSequenceMatches={sequenceMatches} " +
                $"eventCopyMatches={copyMatches} eventMeshMatches={meshMatches} eventRemaining={remaining:R} " +
                $"eventPresentations={SurvivalCombatEventPresentations} eventReady={pass} " +
                $"eventExpected=[{expectedEvent.Replace('\n', '|')}] eventCopy=[{eventGraph.text.Replace('\n', '|')}] " +
                eventLocale;
            return pass;
        }

        /// <summary>
        /// Fails with details "missing" when the label is not a LocalizedUiText, has no text or has
        /// no canvas. Text counts as untranslated when the language is not Korean but the rendered
        /// text still contains Hangul.
        /// </summary>
        public bool DevelopmentSurvivalEventLocale(out string details)
        {
            details = "missing";
            if (!(combatEventText is LocalizedUiText graph) || string.IsNullOrEmpty(graph.text) ||
                graph.canvas == null) return false;
            var canonical = graph.text;
            var rendered = graph.RenderedText;
            var untranslated = GameLocalization.Current != GameLanguage.Korean &&
                GameLocalization.HasHangul(rendered);
            // Numbers, integers or decimals, must appear in the same order in the canonical and
            // rendered text. Canonical numbers 35 and 2.5 rendered as "35% · 2.5s" pass. Rendering
            // "2,5" yields the matches 2 and 5, so the counts differ and the check fails.
            var canonicalNumbers = System.Text.RegularExpressions.Regex
                .Matches(canonical, @"\d+(?:\.\d+)?");
            var renderedNumbers = System.Text.RegularExpressions.Regex
                .Matches(rendered, @"\d+(?:\.\d+)?");
            var numbers = canonicalNumbers.Count == renderedNumbers.Count;
            for (var index = 0; numbers && index < canonicalNumbers.Count; index++)
                numbers &= canonicalNumbers[index].Value == renderedNumbers[index].Value;
            var complete = graph.cachedTextGenerator.characterCountVisible == rendered.Length;
            var missingGlyphs = 0;
            // Requests the rendered characters at the label's size and style before asking the
            // font about each one. Whitespace and control characters are skipped, and every other
            // character the font reports lacking counts as missing.
            graph.font.RequestCharactersInTexture(rendered, graph.fontSize, graph.fontStyle);
            foreach (var character in rendered)
            {
                if (!char.IsWhiteSpace(character) && !char.IsControl(character) &&
                    !graph.font.HasCharacter(character))
                    missingGlyphs++;
            }
            var fontPixels = graph.fontSize * graph.canvas.scaleFactor;
            var fits = graph.preferredHeight <= graph.rectTransform.rect.height + 1f;
            // A wrapping label always counts as single-line; otherwise CombatEventFits must hold.
            // The scaled font must also reach 13.9 pixels.
            var singleLine = graph.horizontalOverflow == HorizontalWrapMode.Wrap ||
                CombatEventFits;
            var submitted = !untranslated && numbers && complete && missingGlyphs == 0 && fits &&
                singleLine && fontPixels >= 13.9f;
            details = $"eventComplete={complete} eventNumbers={numbers} eventMissingGlyphs={missingGlyphs} " +
                $"eventUntranslated={untranslated} eventHeight={graph.preferredHeight:F2}/{graph.rectTransform.rect.height:F2} " +
                $"eventPixels={fontPixels:F2} eventLines={graph.cachedTextGenerator.lineCount} eventSingleLine={CombatEventFits} " +
                $"eventSubmitted={submitted}";
            return submitted;
        }

        /// <summary>
        /// Runs the same translation, number, completeness and glyph checks on the survival banner,
        /// but only while the banner is visible. Layout is judged by SurvivalResultBannerFits and
        /// SurvivalResultBannerFramed rather than a height and pixel floor. Font pixels are
        /// reported in details but not required, and details stay empty on the early exit.
        /// </summary>
        public bool DevelopmentSurvivalBannerLocale(out string details)
        {
            details = string.Empty;
            if (!SurvivalResultBannerVisible ||
                !(dodgeRewardText is LocalizedUiText graph)) return false;
            var canonical = graph.text;
            var rendered = graph.RenderedText;
            var untranslated = GameLocalization.Current != GameLanguage.Korean &&
                GameLocalization.HasHangul(rendered);
            var canonicalNumbers = System.Text.RegularExpressions.Regex
                .Matches(canonical, @"\d+(?:\.\d+)?");
            var renderedNumbers = System.Text.RegularExpressions.Regex
                .Matches(rendered, @"\d+(?:\.\d+)?");
            var numbersPreserved = canonicalNumbers.Count == renderedNumbers.Count;
            for (var index = 0; numbersPreserved && index < canonicalNumbers.Count; index++)
                numbersPreserved &= canonicalNumbers[index].Value == renderedNumbers[index].Value;
            var complete = graph.cachedTextGenerator.characterCountVisible == rendered.Length;
            var missingGlyphs = 0;
            graph.font.RequestCharactersInTexture(rendered, graph.fontSize, graph.fontStyle);
            foreach (var character in rendered)
            {
                if (!char.IsWhiteSpace(character) && !char.IsControl(character) &&
                    !graph.font.HasCharacter(character))
                    missingGlyphs++;
            }
            var pass = !untranslated && numbersPreserved && complete && missingGlyphs == 0 &&
                SurvivalResultBannerFits && SurvivalResultBannerFramed;
            details = $"language={GameLocalization.Code(GameLocalization.Current)} " +
                $"untranslated={untranslated} numbersPreserved={numbersPreserved} " +
                $"complete={complete} missingGlyphs={missingGlyphs} fits={SurvivalResultBannerFits} " +
                $"framed={SurvivalResultBannerFramed} fontPixels={SurvivalResultRestingFontPixels:F2} " +
                $"rendered=[{rendered.Replace('\n', '|')}] passed={pass}";
            return pass;
        }
        /// <summary>
        /// Reads 0 when the label or its canvas is missing; otherwise it is the font size times the
        /// canvas scale factor.
        /// </summary>
        public float SurvivalResultRestingFontPixels => dodgeRewardText != null &&
            dodgeRewardText.canvas != null
                ? dodgeRewardText.fontSize * dodgeRewardText.canvas.scaleFactor
                : 0f;
        /// <summary>
        /// Preferred width and height must each stay within the rect plus one unit, and the banner
        /// must be visible.
        /// </summary>
        public bool SurvivalResultBannerFits => SurvivalResultBannerVisible &&
            dodgeRewardText != null &&
            dodgeRewardText.preferredWidth <= dodgeRewardText.rectTransform.rect.width + 1f &&
            dodgeRewardText.preferredHeight <= dodgeRewardText.rectTransform.rect.height + 1f;
        public bool SurvivalResultBannerFramed
        {
            get
            {
                // Same corner test as the boss rune banner, measured in safeRoot space on the
                // dodge reward root.
                if (!SurvivalResultBannerVisible || safeRoot == null) return false;
                var bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(
                    safeRoot, dodgeRewardRoot);
                return safeRoot.rect.Contains(bounds.min) &&
                    safeRoot.rect.Contains(bounds.max);
            }
        }
        public float LastBossRuneResultBannerPresentationAge { get; private set; }

        /// <summary>
        /// False unless the player is downed. Attack, dash and skill buttons must all be
        /// non-interactable, and the revive button must be inactive by its own active flag,
        /// regardless of its parents.
        /// </summary>
        public bool DownedCombatInputsDisabled => game?.Player != null && game.Player.IsDowned &&
            attackButton != null && !attackButton.interactable &&
            dashButton != null && !dashButton.interactable &&
            skillButton != null && !skillButton.interactable &&
            reviveButton != null && !reviveButton.gameObject.activeSelf;

        public int ColorVisionPreviewCount
        {
            get
            {
                // Counts preview images that are nearly opaque, with alpha above 0.9. Null entries
                // are skipped.
                int count = 0;
                foreach (var image in colorVisionPreviewImages)
                    if (image != null && image.color.a > 0.9f) count++;
                return count;
            }
        }

        // Require only the two readable Korean option prefixes here.
        public bool SettingsAccessibilityLabelsReadable => motionFeedbackText != null &&
            colorVisionText != null &&
            motionFeedbackText.text == "움직임 · " + AccessibilitySettings.MotionKoreanLabel(AccessibilitySettings.MotionLevel) &&
            colorVisionText.text == "색각 · " + AccessibilitySettings.ColorVisionKoreanLabel(AccessibilitySettings.ColorVision) &&
            MobileTextFits(motionFeedbackText) &&
            MobileTextFits(colorVisionText);

        public void DevelopmentOpenAccessibilitySettings()
        {
            // Opens the panel only when it is closed, since toggling an open panel would close it.
            if (!settingsVisible) ToggleSettings();
        }

        public bool SettingsTwoColumnLayout { get; private set; }

        // The settings panel's render bounds must remain inside the safe area.
        public bool SettingsPanelFramed
        {
            get
            {
                // Allows the panel to overhang each safe-area edge by up to one unit. The
                // Contains-based checks above allow no overhang.
                if (settingsPanel == null || safeRoot == null) return false;
                var bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(safeRoot, settingsPanel);
                return bounds.min.x >= safeRoot.rect.xMin - 1f && bounds.max.x <= safeRoot.rect.xMax + 1f &&
                    bounds.min.y >= safeRoot.rect.yMin - 1f && bounds.max.y <= safeRoot.rect.yMax + 1f;
            }
        }

        public bool SettingsFooterOverlapFree
        {
            get
            {
                // Any missing footer element makes the check fail. All four bounds are measured in
                // settingsControllerRoot space so they can be compared directly.
                if (settingsControllerRoot == null || resetProfileBindingsButton == null ||
                    resetBindingsButton == null || rebindHintText == null || settingsNoteRoot == null) return false;
                var profile = RectTransformUtility.CalculateRelativeRectTransformBounds(
                    settingsControllerRoot, resetProfileBindingsButton.transform);
                var reset = RectTransformUtility.CalculateRelativeRectTransformBounds(
                    settingsControllerRoot, resetBindingsButton.transform);
                var hint = RectTransformUtility.CalculateRelativeRectTransformBounds(
                    settingsControllerRoot, rebindHintText.rectTransform);
                var note = RectTransformUtility.CalculateRelativeRectTransformBounds(
                    settingsControllerRoot, settingsNoteRoot);
                // All six pairs of the four elements are tested. The two reset buttons use a
                // 2-unit margin, and every pair involving the hint or the note uses 4.
                const float margin = 2f;
                return !BoundsOverlap(profile, reset, margin) && !BoundsOverlap(profile, hint, 4f) &&
                    !BoundsOverlap(reset, hint, 4f) && !BoundsOverlap(hint, note, 4f) &&
                    !BoundsOverlap(profile, note, 4f) && !BoundsOverlap(reset, note, 4f);
            }
        }
    }
}
