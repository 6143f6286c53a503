/*
 * Runs an offline visual check of specialist combat notices: it starts a seeded Lumi run, waits
 * for the hero intro, freezes time, then for two windowed resolutions and every GameLanguage
 * previews each of the nine raw notices through AscentWorldUi and measures the three resulting
 * labels. Each measured label and each fixture add to the shared checks counter, and each fixture
 * is captured as a screenshot. The first invalid fixture calls Fail and stops. Time scale,
 * language and screen mode are restored in a finally block before runtimeErrors is checked, the
 * summary line is logged and the application quits with code 0.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public sealed partial class LocalizationSmokeProbe : MonoBehaviour
    {
        /// <summary>
        /// Coroutine; each yield hands control back to Unity, so the waits below are measured in
        /// frames or real seconds, not game time.
        /// </summary>
        private IEnumerator DevelopmentSpecialistRoutine(AscentGame game)
        {
            // Refuses to run outside the manual-review storage scope or while a network session is
            // running, and fails before any game state is changed.
            if (!DevelopmentStorageScope.ManualPlayReview ||
                NetworkSessionLauncher.Active?.IsRunning == true)
            {
                Fail("Specialist fixture requires isolated offline manual review.");
                yield break;
            }
            // A fixed seed and hero give the same scene on every run, so screenshots from
            // different runs can be compared.
            game.SetRunSeed("740002");
            game.SelectHero(HeroRoleId.Lumi, 0f, 0.5f);
            // Real time is used because game time may be scaled. The loop ends as soon as the
            // intro stops, or after at most 25 seconds, and the check below then fails if the
            // intro is still playing.
            float introDeadline = Time.realtimeSinceStartup + 25f;
            while (game.IsHeroIntroPlaying &&
                Time.realtimeSinceStartup < introDeadline)
                yield return null;
            var ui = FindFirstObjectByType<AscentWorldUi>();
            if (game.IsHeroIntroPlaying || game.Player == null || ui == null ||
                !DevelopmentSpecialistAliasesReady())
            {
                Fail("Specialist fixture intro or canonical aliases invalid.");
                yield break;
            }
            // These values are snapshotted here so the finally block can put them back.
            float timeScale = Time.timeScale;
            GameLanguage language = GameLocalization.Current;
            int width = Screen.width;
            int height = Screen.height;
            FullScreenMode fullScreen = Screen.fullScreenMode;
            string[] notices = DevelopmentSpecialistRawNotices();
            string[] names = DevelopmentSpecialistNames();
            try {
                // Freezing game time keeps combat from changing the preview while it is measured.
                // Every later wait therefore uses frames or WaitForSecondsRealtime, because a
                // scaled wait would never end at time scale 0.
                Time.timeScale = 0f;
                foreach (int resolutionWidth in new[] { 1280, 960 }) {
                    // Both sizes are 16:9: 1280 gives 720 and 960 gives 540.
                    int resolutionHeight = resolutionWidth == 1280 ? 720 : 540;
                    Screen.SetResolution(resolutionWidth, resolutionHeight,
                        FullScreenMode.Windowed);
                    // Gives the windowed resize half a real second to settle before any label is
                    // measured.
                    yield return new WaitForSecondsRealtime(0.5f);
                    foreach (GameLanguage locale in (GameLanguage[])Enum
                        .GetValues(typeof(GameLanguage))) {
                        GameLocalization.Select(locale, false);
                        for (int fixtureIndex = 0;
                            fixtureIndex < notices.Length; fixtureIndex++) {
                            // The first three fixtures, the arrival notices, preview as sequence
                            // 1, and the phase and purification notices preview as sequence 2.
                            int sequence = fixtureIndex >= 3 ? 2 : 1;
                            ui.DevelopmentPreviewSpecialistNotice(
                                notices[fixtureIndex],
                                names[fixtureIndex % 3], sequence);
                            // Waiting a frame and then for its end lets layout and text generation
                            // catch up, so the measurements and the capture reflect this notice.
                            yield return null;
                            yield return new WaitForEndOfFrame();
                            // Matches the nodes by exact GameObject name, including inactive ones.
                            // The check below requires exactly three matches.
                            LocalizedUiText[] localized = ui
                                .GetComponentsInChildren<LocalizedUiText>(true)
                                .Where(candidate =>
                                    candidate.name == "Rift Announcement" ||
                                    candidate.name == "Boss Title" ||
                                    candidate.name == "Boss Action")
                                .ToArray();
                            // Group index from the fixture position. For example, fixture 4 gives
                            // case 1 (phase), name index 4 % 3 = 1 (VAULT CUSTODIAN) and sequence
                            // 2, so only the phase title flag may be active.
                            int caseIndex = fixtureIndex / 3;
                            bool active = localized.Length == 3 &&
                                ui.DevelopmentBossOutcomeBoundsReady() &&
                                ui.SpecialistArrivalTitleActive ==
                                    (caseIndex == 0) &&
                                ui.SpecialistPhaseTitleActive ==
                                    (caseIndex == 1) &&
                                ui.SpecialistPurificationTitleActive ==
                                    (caseIndex == 2);
                            foreach (LocalizedUiText node in localized) {
                                // node.text must hold the canonical Korean copy, while
                                // RenderedText is what the selected locale actually shows.
                                string expected = node.name ==
                                        "Rift Announcement"
                                    ? CombatHudText.SpecialistNotice(
                                        notices[fixtureIndex])
                                    : node.name == "Boss Title"
                                        ? CombatHudText.BossPhaseTitle(
                                            names[fixtureIndex % 3], sequence)
                                        : "체력 100%";
                                // A label passes only if it is shown and holds the expected
                                // canonical text. Outside Korean, its rendered text must contain
                                // no Hangul and must differ from that canonical text. Every
                                // rendered character must be visible, and the preferred height
                                // must fit the rect height within a 1-unit tolerance.
                                bool textReady =
                                    node.gameObject.activeInHierarchy &&
                                    node.text == expected &&
                                    (locale == GameLanguage.Korean ||
                                     !GameLocalization.HasHangul(
                                         node.RenderedText)) &&
                                    node.cachedTextGenerator
                                        .characterCountVisible ==
                                    node.RenderedText.Length &&
                                    node.preferredHeight <=
                                        node.rectTransform.rect.height + 1f &&
                                    (locale == GameLanguage.Korean ||
                                     node.RenderedText != expected);
                                // Any failing node makes the whole fixture fail, but each node is
                                // still logged first.
                                active &= textReady;
                                Debug.Log(string.Format(
                                    "[SpecialistLocaleLabel] screen={0}x{1} "
                                        + "language={2} case={3} node={4} "
                                        + "chars={5}/{6} height={7:F1}/{8:F1} "
                                        + "copy={9}",
                                    Screen.width, Screen.height, locale,
                                    fixtureIndex, node.name,
                                    node.cachedTextGenerator
                                        .characterCountVisible,
                                    node.RenderedText.Length,
                                    node.preferredHeight,
                                    node.rectTransform.rect.height,
                                    node.RenderedText));
                                // One check is counted per measured node and one more per fixture
                                // below, so a fixture with all three nodes adds 4.
                                checks++;
                            }
                            checks++;
                            Capture("specialist-" + resolutionWidth + "-"
                                + GameLocalization.Code(locale) + "-"
                                + fixtureIndex);
                            // Stops at the first bad fixture. Because yield break sits inside try,
                            // the finally block still restores the settings.
                            if (!active) {
                                Fail("Specialist notice invalid: " +
                                    locale + " " + fixtureIndex);
                                yield break;
                            }
                        }
                    }
                }
            } finally {
                // Clears the preview and restores the time scale, language and original screen
                // mode whether the loop passed or failed.
                ui.DevelopmentClearSpecialistPreview();
                Time.timeScale = timeScale;
                GameLocalization.Select(language, false);
                Screen.SetResolution(width, height, fullScreen);
            }
            // Runtime errors logged during the sweep fail the run even when every label check
            // passed.
            if (runtimeErrors != 0)
            {
                Fail("Specialist localization runtime errors.");
                yield break;
            }
            Debug.Log("[SpecialistLocalizationSmoke] passed=True checks=" +
                checks + " runtimeErrors=0 syntheticPresentation=True " +
                "actualMacRendering=True actualSpecialistCombat=False " +
                "actualPlayerPrefsModified=False");
            // Exit code 0 marks a passing run; failures leave through Fail instead.
            Application.Quit(0);
        }

        /// <summary>
        /// Raw notices as the game raises them, three per group in the order of
        /// DevelopmentSpecialistNames: arrival, then phase, then purification.
        /// </summary>
        private static string[] DevelopmentSpecialistRawNotices() => new[]
        {
            "MOONWELL CORRUPTOR // THE WELL TURNS",
            "VAULT CUSTODIAN // TREASURE SEALED",
            "ASCENDANT CHAMPION // TRIAL ACCEPTED",
            "MOONWELL OVERFLOW // CORRUPTION EXPANDS",
            "FORTRESS RAGE // IMPACT WIDENS",
            "ASCENDANT TEMPO // BLADES ACCELERATE",
            "MOONWELL CLEANSED // VERDANT SIGIL",
            "VAULT UNSEALED // VAULTHEART PRISM",
            "CHAMPION DEFEATED // ASCENDANT CREST"
        };

        /// <summary>
        /// A notice's name is picked by its index modulo 3, so this order must match the order of
        /// the notices within each group.
        /// </summary>
        private static string[] DevelopmentSpecialistNames() => new[]
        {
            "MOONWELL CORRUPTOR",
            "VAULT CUSTODIAN",
            "ASCENDANT CHAMPION"
        };

        /// <summary>
        /// Every raw notice must have its own Korean copy that sorts into the same group as its
        /// source, and every specialist name a Korean alias, so the preview never measures an
        /// English fallback.
        /// </summary>
        private static bool DevelopmentSpecialistAliasesReady()
        {
            string[] notices = DevelopmentSpecialistRawNotices();
            string[] names = DevelopmentSpecialistNames();
            // Three names require exactly nine notices, one arrival, phase and purification notice
            // per name.
            if (notices.Length != names.Length * 3) return false;
            for (int index = 0; index < notices.Length; index++)
            {
                string canonical = CombatHudText.SpecialistNotice(notices[index]);
                // The copy must be a different string that contains Hangul, and both the raw
                // notice and its copy must map to the group index / 3. For example, index 5 must
                // give kind 1 both ways.
                if (canonical == notices[index] || !GameLocalization.HasHangul(canonical) ||
                    CombatHudText.SpecialistNoticeKind(notices[index]) != index / 3 ||
                    CombatHudText.SpecialistNoticeKind(canonical) != index / 3)
                    return false;
            }
            foreach (string name in names)
            {
                // Each name likewise needs a distinct alias that contains Hangul.
                string alias = CombatHudText.BossName(name);
                if (alias == name || !GameLocalization.HasHangul(alias)) return false;
            }
            return true;
        }
    }
}
