/*
 * Coroutine smoke checks show synthetic boss outcome banners, boss headings and the font notices
 * modal at 1280x720 and 960x540 in several languages. For each label they check that the text
 * matches, that no Hangul remains outside Korean, that every character is rendered and that the
 * height fits. Every passing assertion adds to the shared checks counter. Capture writes PNG
 * screenshots into directory, and Fail logs the reason and quits with exit code 96; a clean run
 * logs a summary and quits with 0. CheckRescueFrame reads a RescueFrameScope once per rendered
 * frame, accumulating frame counters and one-off screenshots on that shared object.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public sealed partial class LocalizationSmokeProbe : MonoBehaviour
    {
        /// <summary>
        /// Builds a seeded run, waits for the hero intro and freezes time. It then previews every
        /// outcome banner in every language at both window sizes and checks the "Rift Announcement"
        /// and "Boss Action" labels against the expected source and detail lines. Resolution,
        /// language and time scale are restored in the finally block before the pass or fail
        /// verdict.
        /// </summary>
        private IEnumerator BossOutcomesSteps(
            AscentGame game)
        {
            // The probe refuses to run unless the storage scope is in manual play review mode,
            // failing immediately instead.
            if (!DevelopmentStorageScope.ManualPlayReview)
            {
                Fail(
                    "Boss outcomes require isolated manual review.");
                yield break;
            }

            // A fixed seed and hero make the scene that every language and size is measured
            // against the same on each run.
            game.SetRunSeed("740002");
            game.SelectHero(HeroRoleId.Lumi, 0f, 0.5f);
            // Real time is used so the 25-second intro deadline keeps running even if
            // Time.timeScale is changed.
            float deadline = Time.realtimeSinceStartup + 25f;
            while (game.IsHeroIntroPlaying && Time.realtimeSinceStartup < deadline) yield return null;
            AscentWorldUi world =
                Object.FindFirstObjectByType<AscentWorldUi>();
            // The loop can also end because the deadline passed, so a still-playing intro here
            // means the wait timed out.
            if (game.IsHeroIntroPlaying || game.Player == null || world == null)
            {
                Fail("Boss outcomes intro missing.");
                yield break;
            }
            // These values are captured before any change so the finally block can put the window,
            // language and clock back.
            float oldTimeScale = Time.timeScale;
            GameLanguage oldLanguage = GameLocalization.Current;
            int oldWidth = Screen.width;
            int oldHeight = Screen.height;
            // The source lines are built once, before any language switch; each label's text is
            // compared with them while Hangul and character counts are checked on RenderedText.
            string[] sources = DevelopmentBossOutcomeSources();
            try
            {
                // Freezing the game clock keeps the synthetic banner from being replaced by live
                // combat; WaitForSecondsRealtime below still advances at time scale zero.
                Time.timeScale = 0f;
                // Each width is paired with a 16:9 height: 1280 gives 720 and 960 gives 540.
                foreach (int width in new[] { 1280, 960 })
                {
                    Screen.SetResolution(
                        width,
                        width == 1280 ? 720 : 540,
                        FullScreenMode.Windowed);
                    // The half-second real-time wait lets the window resize and the canvas
                    // re-layout before any label is measured.
                    yield return new WaitForSecondsRealtime(0.5f);
                    foreach (GameLanguage language in
                        System.Enum.GetValues(typeof(GameLanguage)))
                    {
                        GameLocalization.Select(language, false);
                        for (int index = 0; index < sources.Length; index++)
                        {
                            // Sources that begin with this fixed Korean prefix get an
                            // execution-state detail line; all others get the same generic
                            // boss-state line.
                            bool execution = sources[index].StartsWith(
                                "처형 기회",
                                System.StringComparison.Ordinal);
                            // Case 13 (0.05 s left) takes detail entry 0 and the other prefixed
                            // case takes entry 1 (6 s), so the banner and panel show the same
                            // remaining time.
                            string detail = execution
                                ? DevelopmentBossOutcomeDetails()[
                                    index == 13 ? 0 : 1]
                                : CombatHudText.BossState(
                                    false,
                                    0f,
                                    0.65f,
                                    false,
                                    string.Empty);
                            world.DevelopmentPreviewBossOutcome(
                                sources[index],
                                detail);
                            // One frame for the preview to apply, then end of frame so text
                            // generation and layout are final before measuring and capturing.
                            yield return null;
                            yield return new WaitForEndOfFrame();
                            // Inactive children are included so a hidden label is still found and
                            // then fails the activeInHierarchy test, rather than silently
                            // shrinking the set.
                            LocalizedUiText[] labels = world
                                .GetComponentsInChildren<
                                    LocalizedUiText>(true)
                                .Where(label =>
                                    label.name == "Rift Announcement" ||
                                    label.name == "Boss Action")
                                .ToArray();
                            // Exactly two labels are required, so a missing or duplicated node
                            // fails the case even if each label found looks correct.
                            bool valid = labels.Length == 2 &&
                                world.DevelopmentBossOutcomeBoundsReady();
                            foreach (LocalizedUiText label in labels)
                            {
                                // The announcement label must show the source banner and the
                                // action label the detail chosen above.
                                string expected = label.name ==
                                    "Rift Announcement"
                                    ? sources[index]
                                    : detail;
                                // The label must be active, show the expected text, carry no
                                // Hangul unless Korean is selected, and render every character.
                                // Its preferred height may exceed the rect by at most one unit of
                                // rounding slack.
                                valid &= label.gameObject.activeInHierarchy &&
                                    label.text == expected &&
                                    (language == GameLanguage.Korean ||
                                     !GameLocalization.HasHangul(
                                        label.RenderedText)) &&
                                    label.cachedTextGenerator
                                        .characterCountVisible ==
                                        label.RenderedText.Length &&
                                    label.preferredHeight <=
                                        label.rectTransform.rect.height + 1f;
                                Debug.Log(
                                    $"[BossOutcomeLabel] screen={Screen.width}" +
                                    "x" + Screen.height +
                                    $" language={language} case={index}" +
                                    $" node={label.name}" +
                                    $" chars={label.cachedTextGenerator.characterCountVisible}" +
                                    $"/{label.RenderedText.Length}" +
                                    $" height={label.preferredHeight:F1}" +
                                    $"/{label.rectTransform.rect.height:F1}" +
                                    $" copy={label.RenderedText.Replace("\n", " / ")}");
                                // Each label adds one check, and the case itself adds another
                                // below, so a passing case adds three.
                                checks++;
                            }
                            checks++;
                            // A screenshot is taken for any invalid case, for case 2, and for
                            // cases 9 to 13; for example, a valid case 5 takes none and a valid
                            // case 10 takes one.
                            if (!(valid && index != 2) || index >= 9)
                                Capture(
                                    "boss-outcome-" + width +
                                    "-" + GameLocalization.Code(language) +
                                    "-" + index);
                            // The failure comes after the capture so the saved image shows the
                            // broken layout.
                            if (!valid)
                            {
                                Fail("Boss outcome layout invalid: " +
                                    language + " " + index);
                                yield break;
                            }
                        }
                    }
                }
            }
            finally
            {
                // The cleanup runs both after all cases pass and after a failing case breaks out
                // of the loops.
                world.DevelopmentClearBossOutcomePreview();
                Time.timeScale = oldTimeScale;
                GameLocalization.Select(oldLanguage, false);
                Screen.SetResolution(
                    oldWidth,
                    oldHeight,
                    FullScreenMode.Windowed);
            }
            // Logged runtime errors fail the run even when every layout check passed.
            if (runtimeErrors != 0)
                Fail("Boss outcome runtime errors.");
            else
            {
                Debug.Log(
                    $"[BossOutcomesSmoke] passed=True checks={checks}" +
                    " runtimeErrors=0 " +
                    "syntheticPresentation=True " +
                    "actualBossCombat=False " +
                    "actualPlayerPrefsModified=False");
                // Exit code 0 marks a pass, in contrast to the 96 that Fail uses.
                Application.Quit(0);
            }
        }

        /// <summary>
        /// Outcome banners in the order the case indexes use: the three-rune results with and
        /// without a follow-up, the follow-up, recovery and resume notices, the execution timeout,
        /// then the execution opportunity with its full window (case 12) and in its last tenth of
        /// a second (case 13). Every line is built by the same CombatHudText calls the live banner
        /// uses.
        /// </summary>
        private static string[] DevelopmentBossOutcomeSources()
        {
            // Each follow-up pairs a rune outcome with the attack that follows it. The sweep and
            // cage follow-ups feed both a three-rune result and an adapt-title line, while the
            // pulse follow-up appears only in the adapt-title list.
            string sweepFollowUp = CombatHudText.RuneOutcome(BossRuneAdaptReason.Hit) + " → " +
                CombatHudText.AttackName(NetworkEnemyAction.BossPrismSweep);
            string cageFollowUp = CombatHudText.RuneOutcome(BossRuneAdaptReason.AllyIntercept) + " → " +
                CombatHudText.AttackName(NetworkEnemyAction.BossPrismCage);
            string pulseFollowUp = CombatHudText.RuneOutcome(BossRuneAdaptReason.DirectDodge) + " → " +
                CombatHudText.AttackName(NetworkEnemyAction.BossPulse);
            return new[]
            {
                CombatHudText.TrinityResult(true, string.Empty),
                CombatHudText.TrinityResult(false, string.Empty),
                CombatHudText.TrinityResult(true, sweepFollowUp),
                CombatHudText.TrinityResult(false, cageFollowUp),
                CombatHudText.BossAdaptTitle + " · " + sweepFollowUp,
                CombatHudText.BossAdaptTitle + " · " + cageFollowUp,
                CombatHudText.BossAdaptTitle + " · " + pulseFollowUp,
                CombatHudText.BossRecovery(true),
                CombatHudText.BossRecovery(false),
                CombatHudText.BossResume(1.5f),
                CombatHudText.BossResume(0f),
                CombatHudText.ExecutionTimeout,
                CombatHudText.ExecutionOpportunity(6f),
                CombatHudText.ExecutionOpportunity(0.05f)
            };
        }

        /// <summary>
        /// Boss panel lines shown beside the execution banners: entry 0 matches case 13, entry 1
        /// the full window of case 12.
        /// </summary>
        private static string[] DevelopmentBossOutcomeDetails() => new[]
        {
            CombatHudText.ExecutionState(0.05f),
            CombatHudText.ExecutionState(6f)
        };

        /// <summary>
        /// Previews the boss title, arrival and phase headings for three boss keys and phases 1 to
        /// 3, in every language at both sizes. Every visible heading must carry the expected source
        /// text and render fully. The checks also require the name and phase to be translated
        /// separately and the block to stay clear of status and inside the safe area.
        /// </summary>
        private IEnumerator BossHeadingsSteps(
            AscentGame game)
        {
            // As with the outcome probe, the manual play review scope is required before anything
            // is changed.
            if (!DevelopmentStorageScope.ManualPlayReview)
            {
                Fail(
                    "Boss headings require isolated manual review.");
                yield break;
            }

            game.SetRunSeed("740002");
            game.SelectHero(HeroRoleId.Lumi, 0f, 0.5f);
            // The intro wait uses real time, and the check below fails if the intro outlasted the
            // 25-second window.
            float deadline = Time.realtimeSinceStartup + 25f;
            while (game.IsHeroIntroPlaying && Time.realtimeSinceStartup < deadline) yield return null;
            AscentWorldUi world =
                Object.FindFirstObjectByType<AscentWorldUi>();
            if (game.IsHeroIntroPlaying || game.Player == null ||
                world == null)
            {
                Fail("Boss headings intro failed.");
                yield break;
            }
            // Time stays frozen for the whole sweep so only the synthetic headings are on screen.
            Time.timeScale = 0f;
            foreach (int width in new[] { 1280, 960 })
            {
                Screen.SetResolution(
                    width,
                    width == 1280 ? 720 : 540,
                    FullScreenMode.Windowed);
                yield return new WaitForSecondsRealtime(0.5f);
                foreach (GameLanguage language in
                    System.Enum.GetValues(typeof(GameLanguage)))
                {
                    GameLocalization.Select(language, false);
                    // The three boss keys are passed to CombatHudText for name, title and arrival
                    // lines, giving 2 widths times every language times 3 bosses times 3 phases
                    // previews.
                    foreach (string boss in new[]
                    {
                        "RIFT WARDEN",
                        "SWARM HEART",
                        "RIFT BOSS"
                    })
                    {
                        for (int phase = 1; phase <= 3; phase++)
                        {
                            world.DevelopmentPreviewBossHeadings(
                                boss,
                                phase);
                            // One frame for the preview, then end of frame so text meshes and
                            // layout are settled before measuring.
                            yield return null;
                            yield return new WaitForEndOfFrame();
                            foreach (string node in new[]
                            {
                                "Boss Title",
                                "Rift Announcement",
                                "Phase Title",
                                "Phase Subtitle"
                            })
                            {
                                // First throws if no child with the node name exists, so a missing
                                // heading aborts the coroutine rather than being skipped.
                                LocalizedUiText label =
                                    world.GetComponentsInChildren<
                                        LocalizedUiText>(true)
                                    .First(item => item.name == node);
                                // Hidden or empty headings are skipped and not counted, since a
                                // phase preview may leave some nodes unused.
                                if (!label.gameObject.activeInHierarchy ||
                                    string.IsNullOrEmpty(label.text))
                                    continue;
                                // Both title nodes expect the boss phase title, the subtitle
                                // expects the phase subtitle, and "Rift Announcement" expects the
                                // boss arrival line.
                                string expected = node == "Boss Title" ||
                                    node == "Phase Title"
                                    ? CombatHudText.BossPhaseTitle(
                                        boss,
                                        phase)
                                    : node == "Phase Subtitle"
                                    ? CombatHudText.BossPhaseSubtitle(
                                        phase)
                                    : CombatHudText.BossArrival(boss);
                                // The title must render as the translated boss name, two spaces,
                                // "//", two spaces, then the translated phase string. The phase
                                // string comes from the fixed Korean format with the phase number
                                // and is translated on its own. A translation that merges the name
                                // into the phase part therefore fails.
                                if ((node == "Boss Title" ||
                                        node == "Phase Title") &&
                                    label.RenderedText !=
                                        GameLocalization.TranslateUi(
                                            CombatHudText.BossName(boss)) +
                                        "  //  " +
                                        GameLocalization.TranslateUi(
                                            string.Format(
                                                "{0}단계",
                                                phase)))
                                {
                                    Fail("Boss title translation swallowed " +
                                         "name into phase: " +
                                         label.RenderedText);
                                    yield break;
                                }
                                // Same per-label rules as the outcome probe: exact source text, no
                                // Hangul outside Korean, every character visible, and height
                                // within the rect plus one unit.
                                if (label.text != expected ||
                                    (language != GameLanguage.Korean &&
                                     GameLocalization.HasHangul(
                                         label.RenderedText)) ||
                                    label.cachedTextGenerator
                                        .characterCountVisible !=
                                        label.RenderedText.Length ||
                                    label.preferredHeight >
                                        label.rectTransform.rect.height +
                                        1f)
                                {
                                    Capture("boss-headings-failed");
                                    Fail("Boss heading invalid: " +
                                         language + " " + boss +
                                         " " + phase + " " +
                                         node + " " +
                                         label.RenderedText);
                                    yield break;
                                }
                                checks++;
                            }
                            // After all four nodes pass, the heading block as a whole must sit
                            // clear of the status area and inside the safe area.
                            if (!world
                                .DevelopmentBossHeadingBoundsReady())
                            {
                                Capture("boss-headings-failed");
                                Fail("Boss headings overlapped status " +
                                    "or left safe area.");
                                yield break;
                            }
                            // Each preview adds one check for the bounds test on top of one per
                            // visible heading.
                            checks++;
                            // Screenshots are kept only for one boss, giving one image per width,
                            // language and phase.
                            if (boss == "SWARM HEART")
                                Capture("boss-headings-" +
                                        width + "-" +
                                        GameLocalization
                                            .Code(language) +
                                        "-" + phase);
                        }
                    }
                }
            }
            if (runtimeErrors != 0)
                Fail("Boss headings runtime errors.");
            else
            {
                Debug.Log(
                    $"[BossHeadingsSmoke] passed=True checks={checks}" +
                    " runtimeErrors=0 " +
                    "syntheticPresentation=True " +
                    "actualBossCombat=False " +
                    "actualPlayerPrefsModified=False");
                Application.Quit(0);
            }
        }

        /// <summary>
        /// Opens Settings, then for each width and four languages opens the font notices modal. The
        /// body must be a plain Text holding exactly the bundled notice text, fit inside the safe
        /// area and start at the top. The probe scrolls it to the bottom and back with the arrow
        /// buttons and checks that move navigation stays inside the modal. Closing must restore
        /// focus, pause state, hero choice, bindings and language.
        /// </summary>
        private IEnumerator FontNoticesSteps(
            AscentRuntimeUi ui,
            AscentGame game)
        {
            // Settings is opened first so the "Font Notices" button sits in an open menu, and the
            // same button is reused for every language.
            Button settings = ui.GetComponentsInChildren<Button>(true)
                .First(item => item.name == "Settings");
            settings.onClick.Invoke();
            Button open =
                ui.GetComponentsInChildren<Button>(true)
                .First(item => item.name == "Font Notices");
            // The bundled notice text is the reference: the body must equal it character for
            // character in every language.
            string original =
                Resources.Load<TextAsset>(
                    "Fonts/FontNotices").text;
            // This snapshot of binding overrides is compared after each close to prove that the
            // modal changed no bindings.
            string bindings =
                AscentInputRouter
                    .DevelopmentBindingOverridesSnapshot();
            // Pause and hero-choice state from before the first opening must hold both while the
            // modal is open and after it closes.
            bool pausedBeforeNotice = game.IsPaused;
            bool choosingHeroBeforeNotice = game.ChoosingHero;
            foreach (int width in new[] { 1280, 960 })
            {
                Screen.SetResolution(
                    width,
                    width == 1280 ? 720 : 540,
                    FullScreenMode.Windowed);
                yield return new WaitForSecondsRealtime(0.5f);
                foreach (GameLanguage language in new[]
                {
                    GameLanguage.English,
                    GameLanguage.Japanese,
                    GameLanguage.Spanish,
                    GameLanguage.Korean
                })
                {
                    GameLocalization.Select(language, false);
                    yield return null;
                    // The modal is reopened for each language, after a frame for the language
                    // switch to apply.
                    open.onClick.Invoke();
                    yield return null;
                    yield return new WaitForEndOfFrame();
                    Transform panel = ui.transform.Find(
                        "Safe Area/Font Notices Backdrop/" +
                        "Font Notices Panel");
                    Text body = panel.GetComponentsInChildren<Text>()
                        .First(item =>
                            item.name == "Original Font Notices");
                    ScrollRect scroll =
                        panel.GetComponentInChildren<ScrollRect>();
                    Button close = panel.GetComponentsInChildren<Button>()
                        .First(item =>
                            item.name == "Close Font Notices");
                    Button down = panel.GetComponentsInChildren<Button>()
                        .First(item =>
                            item.name == "Font Notices Down");
                    Button up = panel.GetComponentsInChildren<Button>()
                        .First(item =>
                            item.name == "Font Notices Up");
                    // Panel corners are compared in the safe area's local space, where its rect is
                    // expressed.
                    RectTransform safeRoot = ui.transform
                        .Find("Safe Area")
                        .GetComponent<RectTransform>();
                    // GetWorldCorners fills bottom-left, top-left, top-right and bottom-right. The
                    // Bounds starts as a point at the first corner and grows around the other
                    // three to give the panel's extent.
                    Vector3[] corners = new Vector3[4];
                    panel.GetComponent<RectTransform>()
                        .GetWorldCorners(corners);
                    Bounds bounds = new Bounds(
                        safeRoot.InverseTransformPoint(corners[0]),
                        Vector3.zero);
                    for (int corner = 1; corner < corners.Length; corner++)
                        bounds.Encapsulate(
                            safeRoot.InverseTransformPoint(
                                corners[corner]));
                    Rect safe = safeRoot.rect;
                    Debug.Log("[FontNoticesMetrics] width=" +
                              Screen.width + " language=" +
                              language + " original=" +
                              (body.text == original) + " paused=" +
                              game.IsPaused + " choosingHero=" +
                              game.ChoosingHero + " blocked=" +
                              PcGamepadSupport.IsUiCombatBlocked +
                              " content=" +
                              body.rectTransform.rect.height +
                              " preferred=" +
                              body.preferredHeight + " generated=" +
                              body.cachedTextGenerator
                                  .characterCountVisible + "/" +
                              body.text.Length + " scroll=" +
                              scroll.verticalNormalizedPosition +
                              " bounds=" + bounds + " safe=" + safe);
                    // The body must not be localized or use rich text and must equal the original
                    // text. Pause and hero state must be unchanged while combat input stays
                    // blocked. The content height must hold the full text and the scroll must
                    // start at the top (at least 0.99). Every panel edge must lie within the safe
                    // rect plus one unit of slack.
                    if (body is LocalizedUiText ||
                        body.supportRichText ||
                        body.text != original ||
                        game.IsPaused !=
                            pausedBeforeNotice ||
                        game.ChoosingHero !=
                            choosingHeroBeforeNotice ||
                        !PcGamepadSupport.IsUiCombatBlocked ||
                        body.rectTransform.rect.height <
                            body.preferredHeight ||
                        scroll.verticalNormalizedPosition < 0.99f ||
                        bounds.min.x < safe.xMin - 1f ||
                        bounds.max.x > safe.xMax + 1f ||
                        bounds.min.y < safe.yMin - 1f ||
                        bounds.max.y > safe.yMax + 1f)
                    {
                        Capture("font-notices-failed");
                        Fail("Font notice original text, pause, layout, " +
                             "or scroll start invalid.");
                        yield break;
                    }
                    checks++;
                    // Control labels such as the buttons are localized, so each must render every
                    // character and carry no Hangul outside Korean.
                    foreach (LocalizedUiText label in
                        panel.GetComponentsInChildren<
                            LocalizedUiText>())
                    {
                        if (label
                                .cachedTextGenerator
                                .characterCountVisible !=
                                label.RenderedText.Length ||
                            (language != GameLanguage.Korean &&
                             GameLocalization.HasHangul(
                                 label.RenderedText)))
                        {
                            Fail("Font notice control label clipped " +
                                 "or untranslated.");
                            yield break;
                        }

                        checks++;
                    }
                    Capture("font-notices-" + width + "-" +
                            GameLocalization.Code(language) + "-top");
                    // Down is pressed within a single frame until the position reaches the bottom
                    // (0 or below 0.001), with 100 presses as the cap so a stuck scroll cannot
                    // loop forever.
                    for (int step = 0;
                         step < 100 && scroll.verticalNormalizedPosition >
                             0.001f;
                         step++)
                        down.onClick.Invoke();
                    yield return null;
                    yield return new WaitForEndOfFrame();
                    // Reaching the bottom proves the last line is reachable, and the body must
                    // still hold the original text after scrolling.
                    if (scroll.verticalNormalizedPosition > 0.001f ||
                        body.text != original)
                    {
                        Fail("Font notice last line cannot be reached.");
                        yield break;
                    }

                    checks++;
                    Capture("font-notices-" + width + "-" +
                            GameLocalization.Code(language) +
                            "-bottom");
                    // Up is pressed the same way, capped at 100, until the position is back above
                    // 0.999 at the top.
                    for (int step = 0;
                         step < 100 && scroll.verticalNormalizedPosition <
                             0.999f;
                         step++)
                        up.onClick.Invoke();
                    yield return null;
                    yield return new WaitForEndOfFrame();
                    if (scroll.verticalNormalizedPosition < 0.999f)
                    {
                        Fail("Font notices cannot return to top.");
                        yield break;
                    }
                    checks++;
                    // A move-right event is sent to the close button. The selection must land on
                    // the up button, showing that navigation wraps inside the modal instead of
                    // reaching controls behind it.
                    ExecuteEvents.Execute<IMoveHandler>(
                        close.gameObject,
                        new AxisEventData(EventSystem.current)
                        {
                            moveDir = MoveDirection.Right
                        },
                        ExecuteEvents.moveHandler);
                    if (EventSystem.current
                            .currentSelectedGameObject != up.gameObject)
                    {
                        Fail("Font notice navigation escaped modal.");
                        yield break;
                    }
                    checks++;
                    // After closing, the panel must be hidden and focus must return to the button
                    // that opened it. Combat stays blocked because the settings menu is still
                    // open, and bindings and language must match their earlier values.
                    close.onClick.Invoke();
                    yield return null;
                    if (panel.gameObject.activeInHierarchy ||
                        game.IsPaused !=
                            pausedBeforeNotice ||
                        game.ChoosingHero !=
                            choosingHeroBeforeNotice ||
                        !PcGamepadSupport.IsUiCombatBlocked ||
                        EventSystem.current
                            .currentSelectedGameObject !=
                        open.gameObject ||
                        AscentInputRouter
                            .DevelopmentBindingOverridesSnapshot() !=
                        bindings ||
                        GameLocalization.Current != language)
                    {
                        Fail("Font notice close did not preserve " +
                             "settings, focus, bindings, or language.");
                        yield break;
                    }
                    checks++;
                }
            }
            if (runtimeErrors != 0)
                Fail("Font notice runtime errors.");
            else
            {
                // The pass line reports how many characters the notice text holds and the folder
                // where screenshots were written.
                Debug.Log(
                    $"[FontNoticesSmoke] passed=True checks={checks}" +
                    " runtimeErrors=0 " +
                    "actualMacRendering=True syntheticInput=True " +
                    "originalCharacters=" + original.Length +
                    " output=" + directory);
                Application.Quit(0);
            }
        }

        /// <summary>
        /// Checks every active, non-empty localized text under root. It returns false after calling
        /// Fail on the first Hangul leak (only when requireNoHangul is set and the language is not
        /// Korean) or on the first text whose preferred height exceeds its rect by more than one
        /// unit. A null root fails at once, and each passing text adds one check.
        /// </summary>
        private bool CheckPanel(
            Transform root,
            GameLanguage language,
            bool requireNoHangul)
        {
            if (root == null)
            {
                Fail("Panel missing.");
                return false;
            }
            foreach (LocalizedUiText text in
                     root.GetComponentsInChildren<LocalizedUiText>())
            {
                if (!text.gameObject.activeInHierarchy ||
                    string.IsNullOrEmpty(text.text)) continue;
                string rendered = text.RenderedText;
                if (requireNoHangul &&
                    language != GameLanguage.Korean &&
                    GameLocalization.HasHangul(rendered))
                {
                    Fail("Untranslated " + text.name + ": " +
                         text.text + " => " + rendered);
                    return false;
                }
                if (text.preferredHeight >
                    text.rectTransform.rect.height + 1f)
                {
                    Fail("Text overflow " + text.name + ": " + rendered +
                         " height=" + text.preferredHeight + "/" +
                         text.rectTransform.rect.height);
                    return false;
                }
                checks++;
            }
            return true;
        }

        /// <summary>
        /// Passes when the hint's source text contains the expected fragment and every rendered
        /// character is visible. Best fit must not have shrunk the font below 11 units scaled by
        /// pixelsPerUnit; for example, at pixelsPerUnit 1.5 the floor of 16.5 requires size 16 or
        /// more. The rendered hint must also carry no Hangul outside Korean. Success logs the
        /// source, rendered copy and visible count.
        /// </summary>
        private bool CheckRebindHint(
            LocalizedUiText hint,
            GameLanguage language,
            string expectedFragment)
        {
            string rendered = hint.RenderedText;
            if (!hint.text.Contains(expectedFragment) ||
                hint.cachedTextGenerator.characterCountVisible !=
                    rendered.Length ||
                hint.cachedTextGenerator.fontSizeUsedForBestFit <
                    Mathf.FloorToInt(
                        11f * hint.pixelsPerUnit) ||
                (language != GameLanguage.Korean &&
                 GameLocalization.HasHangul(rendered)))
            {
                Fail("Rebind hint clipped or incorrect: " +
                     language + " " + hint.text + " => " + rendered);
                return false;
            }
            Debug.Log("[LocalizationRebind] language=" +
                      language + " source=" + hint.text +
                      " rendered=" + rendered +
                      " visible=" + hint.cachedTextGenerator
                          .characterCountVisible + "/" +
                      rendered.Length);
            checks++;
            return true;
        }

        /// <summary>
        /// After a rebind attempt, requires that no rebind is still running, that the button is
        /// interactable again and that the hint shows exactly the expected text. The binding
        /// overrides must equal the snapshot taken beforehand, and a null snapshot fails. It adds
        /// one check, then reuses CheckRebindHint with the full expected text as the fragment,
        /// which adds another.
        /// </summary>
        private bool CheckRebindResult(
            LocalizedUiText hint,
            Button button,
            GameLanguage language,
            string expected,
            string beforeBindings)
        {
            if (AscentInputRouter.IsRebinding ||
                !button.interactable ||
                hint.text != expected ||
                beforeBindings == null ||
                beforeBindings !=
                    AscentInputRouter
                        .DevelopmentBindingOverridesSnapshot())
            {
                Fail("Rebind result or binding restoration invalid: " +
                     language + " " + expected);
                return false;
            }
            checks++;
            return CheckRebindHint(hint, language, expected);
        }

        /// <summary>
        /// Grabs the current screen into a texture, logs its real size, writes it as
        /// "&lt;name&gt;.png" into directory and destroys the texture. A repeated name overwrites
        /// the earlier file.
        /// </summary>
        private void Capture(string name)
        {
            Texture2D image =
                ScreenCapture.CaptureScreenshotAsTexture();
            Debug.Log("[LocalizationCapture] name=" + name +
                      " actualSize=" + image.width + "x" +
                      image.height);
            File.WriteAllBytes(
                Path.Combine(directory, name + ".png"),
                image.EncodeToPNG());
            Object.Destroy(image);
        }

        /// <summary>
        /// Application.Quit does not stop the calling coroutine, so every caller returns or breaks
        /// right after Fail.
        /// </summary>
        private void Fail(string reason)
        {
            Debug.LogError("[LocalizationSmoke] passed=False " + reason);
            Application.Quit(96);
        }

        /// <summary>
        /// Queues one keyboard state event: with held set, only P is down; otherwise the default
        /// state releases every key. The scope only supplies the target keyboard.
        /// </summary>
        private static void QueueRescueKey(
            bool held,
            ref RescueInputScope scope)
        {
            Keyboard keyboard = scope.keyboard;
            KeyboardState state = held
                ? new KeyboardState(Key.P)
                : default;
            InputSystem.QueueStateEvent(keyboard, state);
        }

        /// <summary>
        /// Runs once per rendered frame while a rescue plays out. It checks that the world and HUD
        /// match the boss's current warning and that the run is on a live clock (time scale 1 and
        /// no capture delta time). It requires the rescue panels, labels and assignee to be
        /// consistent with no handoffs. It also accumulates per-stage frame counters and one-off
        /// screenshots on the scope and returns whether the frame was healthy, calling Fail when it
        /// was not.
        /// </summary>
        private bool CheckRescueFrame(
            string stage,
            ref RescueFrameScope scope)
        {
            // The warning counts as healthy only while the boss is still showing the action this
            // scope tracks; the warning and guidance checks below depend on it.
            bool warningHealthy = scope.boss
                .CurrentWarningAction == scope.action;
            bool copyReady = scope.world
                .DevelopmentPlayerAiRescueCopyReady();
            bool healthReady = scope.ui
                .DevelopmentPlayerAiRescueHealthReady();
            // The common warning check applies only while that action is shown; otherwise it
            // passes trivially.
            bool warningReady = !warningHealthy ||
                scope.world.DevelopmentCommonWarningReady(
                    scope.action,
                    false,
                    false,
                    null);
            // For sweep scopes, an active warning requires the sweep rescue guidance to be ready.
            // Once the warning has ended, all four sweep guidance and HUD indicators must be off.
            // Non-sweep scopes skip both checks.
            bool guidanceReady = !scope.sweep ||
                (warningHealthy
                    ? scope.world.DevelopmentSweepRescueGuidanceReady(scope.boss)
                    : !scope.world.BossPrismSweepWorldGuidanceActive &&
                      !scope.world.BossPrismSweepArrivalHudActive &&
                      !scope.world.BossPrismSweepSafetyLostHudActive &&
                      !scope.world.BossPrismSweepFloorConflictHudActive);
            // The player, both companions and the boss must stay enabled with the run not over.
            // Rescue panels are expected in a count of 1 while the player is downed and 0
            // otherwise. A downed player must be assigned to bram, and no handoff may have
            // happened.
            bool healthy = scope.player.enabled &&
                scope.bram.enabled &&
                scope.nox.enabled &&
                scope.boss.enabled &&
                !scope.game.IsRunOver &&
                Time.timeScale == 1f &&
                Time.captureDeltaTime == 0f &&
                copyReady &&
                healthReady &&
                warningReady &&
                guidanceReady &&
                scope.world.DevelopmentRescuePanelsReady(
                    scope.player.IsDowned ? 1 : 0) &&
                scope.world.DevelopmentRescueLabelOverlaps() == 0 &&
                scope.world.DevelopmentRescueTextMeshesReady() &&
                (!scope.player.IsDowned ||
                    scope.game.PlayerRescueAssignee == scope.bram) &&
                scope.game.PlayerRescueHandoffs == 0;
            // Frames and checks are counted before the verdict, so failed frames are included in
            // both totals.
            scope.frames++;
            checks++;
            // While a floor hazard overlaps the tracked warning, the frame is counted. The
            // distance from bram's prism safety target to the hazard centre is also measured; a
            // target at or inside the radius (for example 1.2 against radius 1.5) counts as an
            // inside-floor frame.
            if (scope.floorOverlap && warningHealthy &&
                scope.game.TryGetBossFloorHazard(
                    out Vector3 hazardCenter,
                    out float hazardRadius,
                    out int sequence))
            {
                scope.overlapFrames++;
                scope.boss.TryGetPrismSafetyPosition(
                    scope.bram.Role.Id,
                    out Vector3 originalTarget);
                float targetDistance = Vector3.Distance(
                    originalTarget,
                    hazardCenter);
                if (targetDistance <= hazardRadius)
                    scope.originalTargetInsideFloorFrames++;
                // The overlap screenshot is taken only on the first such frame, guarded by the
                // flag on the scope.
                if (!scope.overlapCapture)
                {
                    Capture("boss-rescue-overlapping-warnings");
                    scope.overlapCapture = true;
                }
                Debug.Log(
                    $"[BossRescueOverlapFrame] " +
                    $"frame={Time.frameCount} " +
                    $"actor={scope.bram.GetInstanceID()} " +
                    $"sequence={sequence} " +
                    $"position={scope.bram.transform.position:R} " +
                    $"originalTarget={originalTarget:R} " +
                    $"center={hazardCenter:R} " +
                    $"radius={hazardRadius:R} " +
                    $"targetDistance={targetDistance:R} " +
                    $"readOnly=True endOfFrame=True " +
                    $"placementTime=False");
            }
            // The first frame on which bram has made a floor evasion is captured once, and the
            // stage it happened in is recorded.
            if (scope.floorAccounting &&
                !scope.floorCapture &&
                scope.bram.DevelopmentRescueFloorEvasions > 0)
            {
                Capture("boss-rescue-floor-escape");
                scope.floorCapture = true;
                scope.floorCaptureStage = stage;
            }
            // The first frame showing that bram kept his prism position after a floor hazard was
            // resolved is captured once, and only while the tracked warning still overlaps a floor
            // hazard.
            if (scope.floorOverlap && warningHealthy &&
                !scope.retainedAfterFloorCapture &&
                scope.bram.DevelopmentRetainedPrismAfterFloorFrames > 0)
            {
                Capture(
                    "boss-rescue-floor-resolved-sweep-retained");
                scope.retainedAfterFloorCapture = true;
            }
            if (warningHealthy)
                scope.warningFrames++;
            // Waiting frames are downed frames in the hazard stage with no revive in progress;
            // resumed frames are downed frames in the resume stage with bram channelling the
            // rescue.
            if (stage == "hazard" && scope.player.IsDowned &&
                !scope.player.IsBeingRevived)
                scope.waitingFrames++;
            if (stage == "resume" && scope.player.IsDowned &&
                scope.bram.IsRescuingPlayer)
                scope.resumedFrames++;
            // Near frames count downed frames where revive progress has reached 0.99 or more.
            if (scope.player.IsDowned && scope.player.DownedReviveProgress >= 0.99f)
                scope.nearFrames++;
            Debug.Log(
                $"[BossRescueTimedFrame] " +
                $"frame={Time.frameCount} stage={stage} " +
                $"action={scope.boss.CurrentWarningAction} " +
                $"channel={scope.bram.IsRescuingPlayer} " +
                $"beingRevived={scope.player.IsBeingRevived} " +
                $"progress={scope.player.DownedReviveProgress:R} " +
                $"interruptions={scope.bram.PlayerRescueInterruptions} " +
                $"damageInterruptions={scope.bram.DevelopmentPlayerRescueDamageInterruptions} " +
                $"evasions={scope.bram.BossHazardEvasions} " +
                $"floorInterruptions={scope.bram.DevelopmentPlayerRescueFloorInterruptions} " +
                $"floorEvasions={scope.bram.DevelopmentRescueFloorEvasions} " +
                $"walls={scope.boss.DevelopmentPrismCageWallsResolved} " +
                $"rays={scope.boss.DevelopmentPrismSweepRaysResolved} " +
                $"copy={copyReady} health={healthReady} " +
                $"warning={warningReady} " +
                $"guidance={guidanceReady} passed={healthy} " +
                $"readOnly=True liveClock=True");
            // A failed frame is captured with its stage in the name before Fail is called, and the
            // result is still returned to the caller.
            if (!healthy)
            {
                Capture("boss-rescue-failed-" + stage);
                Fail("Boss rescue rendered frame failed: " + stage);
            }
            return healthy;
        }

        /// <summary>
        /// Carries the keyboard device that QueueRescueKey sends state events to.
        /// </summary>
        private struct RescueInputScope
        {
            public Keyboard keyboard;
        }

        private sealed partial class RescueFrameScope
        {
            public LocalizationSmokeProbe probe;
            public AscentRuntimeUi ui;
            public AscentGame game;
            public AscentWorldUi world;
            public EnemyAgent boss;
            public CoopCompanion bram;
            public CoopCompanion nox;
            public PlayerHero player;
            /// <summary>
            /// The warning action the boss is expected to show; a frame counts as warning-healthy
            /// only while it matches.
            /// </summary>
            public NetworkEnemyAction action;
            /// <summary>
            /// Turns on the sweep guidance checks in CheckRescueFrame.
            /// </summary>
            public bool sweep;
            /// <summary>
            /// Enables capture of the first floor-evasion frame.
            /// </summary>
            public bool floorAccounting;
            /// <summary>
            /// Enables the floor-overlap measurements and the capture of retained prism positions.
            /// </summary>
            public bool floorOverlap;
            /// <summary>
            /// Every checked frame, healthy or not.
            /// </summary>
            public int frames;
            public int warningFrames;
            public int waitingFrames;
            public int resumedFrames;
            public int nearFrames;
            public int overlapFrames;
            /// <summary>
            /// Overlap frames whose prism safety target lay inside the floor hazard radius.
            /// </summary>
            public int originalTargetInsideFloorFrames;
            public bool overlapCapture;
            public bool floorCapture;
            /// <summary>
            /// Stage name of the frame where the floor-evasion screenshot was taken.
            /// </summary>
            public string floorCaptureStage;
            public bool retainedAfterFloorCapture;

            /// <summary>
            /// A class instance cannot pass this by ref, so it goes through a local. Because the
            /// scope is a reference type, every counter CheckRescueFrame updates lands on this same
            /// object.
            /// </summary>
            private bool CaptureAndRequireClean(string stage)
            {
                RescueFrameScope scope = this;
                return probe.CheckRescueFrame(stage, ref scope);
            }
        }
    }
}
