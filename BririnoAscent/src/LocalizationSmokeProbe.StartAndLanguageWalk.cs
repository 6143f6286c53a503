/*
 * Runs an in-game smoke probe. Start waits a frame, can resize the window from a command-line
 * size, creates a timestamped output folder and finds the runtime UI and game. It then hands off
 * to the one scenario named by a command-line flag, or walks the default localization pass. That
 * pass drives the language picker, hero selection, combat HUD, pause, settings with rebinding, and
 * consent screens. The two scenario coroutines defined here hold live play, preview UI in every
 * language at two window sizes, and restore what they changed in finally blocks. Every path
 * implemented here ends either by calling Fail or by logging a pass line and quitting with exit
 * code 0, and these paths share the checks, runtimeErrors and directory members.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public sealed partial class LocalizationSmokeProbe : MonoBehaviour
    {
        /// <summary>
        /// Returning IEnumerator makes Unity run Start as a coroutine, so the probe can wait frames
        /// and real seconds between steps without blocking the game.
        /// </summary>
        private IEnumerator Start()
        {
            // The first yield waits one frame, so the scene's other components have started before
            // the probe reads the screen or looks them up.
            yield return null;
            // Only the first argument with this prefix is used; later ones are ignored.
            var overrideSize = Environment.GetCommandLineArgs().FirstOrDefault(arg =>
                arg.StartsWith("-ascentLocalizationSize="));
            if (overrideSize != null)
            {
                // The text after the prefix is split on 'x'; for example "1280x720" gives the
                // parts "1280" and "720".
                var parts = overrideSize["-ascentLocalizationSize=".Length..].Split('x');
                // The size is rejected unless it is exactly two integers of at least 640 by 360;
                // "800x300" fails on height and "1280x720x2" fails on the part count.
                if (parts.Length != 2 || !int.TryParse(parts[0], out var width) ||
                    !int.TryParse(parts[1], out var height) || width < 640 || height < 360)
                {
                    Fail("Invalid localization probe size.");
                    yield break;
                }
                // The probe always requests a windowed mode, whatever mode the game started in.
                Screen.SetResolution(width, height,
                    FullScreenMode.Windowed);
                // Half a real second lets the resize take effect, and real time keeps the wait
                // independent of Time.timeScale.
                yield return new WaitForSecondsRealtime(0.5f);
            }
            // The size is logged as the screen reports it, because the requested size may not be
            // the one granted.
            Debug.Log($"[LocalizationSmoke] actualSize={Screen.width}x{Screen.height}");
            // The folder name is the UTC time to the second, so separate runs get separate folders
            // unless two start within the same second.
            directory = Path.Combine(DevelopmentStorageScope.PersistentPath,
                "LocalizationSmoke", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss"));
            // CreateDirectory also creates any missing parent folders, and an existing folder is
            // not treated as an error.
            Directory.CreateDirectory(directory);
            var ui = FindFirstObjectByType<AscentRuntimeUi>();
            var game = FindFirstObjectByType<AscentGame>();
            // Every branch below needs both objects, so the probe stops here rather than fail
            // later on a null.
            if (ui == null || game == null)
            {
                Fail("Missing actual game UI.");
                yield break;
            }
            // The scenario flags are tested in this order and the first match wins; for example,
            // with both the revive-guide and mobile-combat flags only ReviveGuideHoldSteps runs,
            // and the default walk is skipped.
            if (Array.IndexOf(Environment.GetCommandLineArgs(),
                "-ascentReviveGuideHoldSmoke") >= 0)
            {
                yield return ReviveGuideHoldSteps(ui, game);
                yield break;
            }
            if (Array.IndexOf(Environment.GetCommandLineArgs(),
                "-ascentMobileCombatTextSmoke") >= 0)
            {
                yield return MobileCombatTextSteps(ui, game);
                yield break;
            }
            if (Array.IndexOf(Environment.GetCommandLineArgs(),
                "-ascentEntryProtectionSmoke") >= 0)
            {
                yield return EntryProtectionSteps(ui, game);
                yield break;
            }
            // Either of these two flags selects the same lifecycle routine.
            if (Array.IndexOf(Environment.GetCommandLineArgs(),
                "-ascentPartyCommandLifecycleSmoke") >= 0 ||
                Array.IndexOf(Environment.GetCommandLineArgs(),
                "-ascentPartyCommandMarkerSmoke") >= 0)
            {
                yield return PartyCommandLifecycleSmoke(ui, game);
                yield break;
            }
            if (Array.IndexOf(Environment.GetCommandLineArgs(),
                "-ascentPartyCommandNoticesSmoke") >= 0)
            {
                yield return PartyCommandNoticesSteps(ui, game);
                yield break;
            }
            if (Array.IndexOf(Environment.GetCommandLineArgs(),
                "-ascentObjectiveLocalizationSmoke") >= 0)
            {
                yield return ObjectiveLocalizationSteps(game);
                yield break;
            }
            if (Array.IndexOf(Environment.GetCommandLineArgs(),
                "-ascentRescueLocalizationSmoke") >= 0)
            {
                yield return RescueLocalizationSteps(ui, game);
                yield break;
            }
            if (Array.IndexOf(Environment.GetCommandLineArgs(),
                "-ascentRescueTimedSmoke") >= 0)
            {
                yield return TimedRescueSmoke(ui, game);
                yield break;
            }
            if (Array.IndexOf(Environment.GetCommandLineArgs(),
                "-ascentCompanionRescueTimedSmoke") >= 0)
            {
                yield return CompanionRescueTimedSteps(ui, game);
                yield break;
            }
            if (Array.IndexOf(Environment.GetCommandLineArgs(),
                "-ascentCompanionHandoffTimedSmoke") >= 0)
            {
                yield return CompanionHandoffTimedSteps(ui, game);
                yield break;
            }
            if (Array.IndexOf(Environment.GetCommandLineArgs(),
                "-ascentBossRescueTimedSmoke") >= 0 ||
                Array.IndexOf(Environment.GetCommandLineArgs(),
                "-ascentBossSweepRescueTimedSmoke") >= 0)
            {
                yield return BossRescueTimedSteps(ui, game); yield break;
            }
            if (Array.IndexOf(Environment.GetCommandLineArgs(),
                "-ascentBossSweepPlayerFloorSmoke") >= 0)
            {
                // The phase-two flag only matters when the sweep player-floor flag is also
                // present; on its own it falls through to later checks.
                if (Array.IndexOf(Environment.GetCommandLineArgs(),
                    "-ascentBossPhaseTwoFloorSmoke") >= 0)
                    yield return RunPhaseTwoFloorFixture(game);
                else yield return BossSweepPlayerFloorSteps(game);
                yield break;
            }
            if (Array.IndexOf(Environment.GetCommandLineArgs(),
                "-ascentBossHeadingsSmoke") >= 0)
            {
                yield return BossHeadingsSteps(game); yield break;
            }
            if (Array.IndexOf(Environment.GetCommandLineArgs(),
                "-ascentBossOutcomesSmoke") >= 0)
            {
                yield return BossOutcomesSteps(game); yield break;
            }
            if (Array.IndexOf(Environment.GetCommandLineArgs(),
                "-ascentSpecialistLocalizationSmoke") >= 0)
            {
                yield return DevelopmentSpecialistRoutine(game); yield break;
            }
            if (Array.IndexOf(Environment.GetCommandLineArgs(),
                "-ascentBossLocalizationSmoke") >= 0)
            {
                yield return RunBossLocalizationFixture(game, ui); yield break;
            }
            if (Array.IndexOf(Environment.GetCommandLineArgs(),
                "-ascentFontNoticesSmoke") >= 0)
            {
                yield return FontNoticesSteps(ui, game); yield break;
            }
            if (Array.IndexOf(Environment.GetCommandLineArgs(),
                "-ascentMobileRebindSmoke") >= 0)
            {
                // This check runs without yielding; it passes only when the router's probe returns
                // true and no runtime error has been counted so far.
                if (AscentInputRouter.DevelopmentProbeMobileRebindFiltering() &&
                    runtimeErrors == 0)
                {
                    Debug.Log("[MobileRebindSmoke] passed=True " +
                        "runtimeErrors=0 syntheticDevices=True " +
                        "actualPlayerPrefsModified=False");
                    Application.Quit(0);
                    yield break;
                }
                Fail("Mobile rebind isolated regression failed.");
                yield break;
            }
            // The picker loop below casts int values back to GameLanguage, so these four values
            // and their enum order both matter to the navigation check.
            var languages = new[]
            {
                GameLanguage.English, GameLanguage.Japanese,
                GameLanguage.Spanish, GameLanguage.Korean
            };
            // First throws if no button named "UI Language" exists, even among inactive children.
            var languageButton = ui.GetComponentsInChildren<Button>(true).First(item =>
                item.name == "UI Language");
            // An empty attack binding label fails at once, before any screen is walked.
            if (string.IsNullOrWhiteSpace(AscentInputRouter.BindingLabel(
                RebindableAction.Attack, false)))
            {
                Fail("Attack binding label empty.");
                yield break;
            }
            checks++;
            // Clicking the language button opens the picker; a frame plus end of frame lets layout
            // and text meshes update before they are read.
            languageButton.onClick.Invoke();
            yield return null;
            yield return new WaitForEndOfFrame();
            var choices = ui.transform.Find("Safe Area/Language Choices");
            // The picker must be active and hold exactly four buttons, and CheckPanel must accept
            // it in the current language before any row is used.
            if (choices == null || !choices.gameObject.activeInHierarchy ||
                choices.GetComponentsInChildren<Button>().Length != 4 ||
                !CheckPanel(choices, GameLocalization.Current, false))
            {
                Fail("Language picker invalid."); yield break;
            }
            // Every picker label must use the Japanese UI font; the failure message ties this to
            // the native language names.
            foreach (var item in choices.GetComponentsInChildren<LocalizedUiText>())
                if (item.font != AscentUiFonts.Japanese)
                {
                    Fail("Native language names lost CJK font.");
                    yield break;
                }
            Capture("language-picker");
            // The second click closes the picker, so each pass of the nested loop can reopen it
            // from a closed state.
            languageButton.onClick.Invoke();
            // The loop covers every pair of starting and target language, so four languages give
            // sixteen runs of the footer, navigation and callback checks.
            foreach (var original in languages)
            {
                GameLocalization.Select(original, false);
                foreach (var target in languages)
                {
                    // The picker is reopened on every pass because a row click is expected to
                    // close it, as the check after row.onClick confirms.
                    languageButton.onClick.Invoke();
                    var row = choices.GetComponentsInChildren<Button>()
                        .First(item => item.name == "Language " +
                            GameLocalization.Code(target));
                    // Selecting the row through the EventSystem drives the footer prompt the way
                    // keyboard or pad focus would.
                    EventSystem.current.SetSelectedGameObject(row.gameObject);
                    yield return null;
                    yield return new WaitForEndOfFrame();
                    var footer = ui.transform.Find(
                        "Safe Area/Menu Selection Prompt/Selected Action")
                        .GetComponent<LocalizedUiText>();
                    // The expected prompt depends on the target language, the active input scheme
                    // and whether the platform is mobile, so the same row can give different text
                    // on different machines.
                    var expectedSelection =
                        AscentRuntimeUi.LanguageChoiceSelectionPrompt(target,
                        PcGamepadSupport.ActiveScheme,
                        Application.isMobilePlatform);
                    // The footer fails if its text differs from the expected prompt, if it is
                    // hidden, if it still shows a raw "Language " object name, if it shows Hangul
                    // while the starting language is not English or Korean, if any character is
                    // not drawn, or if it needs more than 1 unit beyond its rect height.
                    if (footer.text != expectedSelection ||
                        !footer.gameObject.activeInHierarchy ||
                        footer.RenderedText.Contains("Language ") ||
                        (original != GameLanguage.English &&
                        original != GameLanguage.Korean &&
                        GameLocalization.HasHangul(footer.RenderedText)) ||
                        footer.cachedTextGenerator.characterCountVisible !=
                        footer.RenderedText.Length ||
                        footer.preferredHeight >
                        footer.rectTransform.rect.height + 1f)
                    {
                        Fail("Language choice footer invalid: " +
                            $"{original} {target}");
                        yield break;
                    }
                    checks++;
                    // A synthetic Down move is sent straight to the row, so the test does not
                    // depend on physical input.
                    ExecuteEvents.Execute(row.gameObject,
                        new AxisEventData(EventSystem.current)
                        { moveDir = MoveDirection.Down },
                        ExecuteEvents.moveHandler);
                    // The expected target is the next enum value, wrapping after 3 back to 0; a
                    // target whose int value is 3 expects the row for value 0.
                    var nextCode = "Language " +
                        GameLocalization.Code((GameLanguage)(((int)target + 1) % 4));
                    if (EventSystem.current.currentSelectedGameObject?.name != nextCode)
                    {
                        Fail("Language choice navigation escaped its row.");
                        yield break;
                    }
                    checks++;
                    // Selection is put back on the target row and a frame is rendered, so the
                    // capture shows that row focused rather than the one reached by the Down move.
                    EventSystem.current.SetSelectedGameObject(row.gameObject);
                    yield return null;
                    yield return new WaitForEndOfFrame();
                    Capture("language-choice-" + GameLocalization.Code(original) +
                        "-" + GameLocalization.Code(target));
                    // A row click must switch to the target language, close the picker and return
                    // focus to the language button.
                    row.onClick.Invoke();
                    if (GameLocalization.Current != target ||
                        choices.gameObject.activeInHierarchy ||
                        EventSystem.current.currentSelectedGameObject !=
                        languageButton.gameObject)
                    {
                        Fail("Language choice callback did not close and restore picker focus.");
                        yield break;
                    }
                    checks++;
                    // The starting language is restored so that each target in the inner loop
                    // starts from the same state.
                    GameLocalization.Select(original, false);
                }
                var preserved = GameLocalization.Current;
                // Opening and closing without picking a row must leave the language unchanged.
                languageButton.onClick.Invoke();
                languageButton.onClick.Invoke();
                if (choices.gameObject.activeInHierarchy ||
                    GameLocalization.Current != preserved)
                {
                    Fail("Closing language choices changed the language.");
                    yield break;
                }
                checks++;
            }
            foreach (var language in languages)
            {
                // After a language change, 0.3 real seconds and an end of frame let the labels
                // re-render before the hero selection panel is checked.
                GameLocalization.Select(language, false);
                yield return new WaitForSecondsRealtime(0.3f);
                yield return new WaitForEndOfFrame();
                if (!CheckPanel(ui.transform.Find("Safe Area/Hero Selection"),
                    language, true)) yield break;
                Capture("selection-" + GameLocalization.Code(language));
            }
            // After picking Lumi the probe waits up to 25 real seconds for the intro, but it
            // carries on even if the intro is still playing at the deadline.
            game.SelectHero(HeroRoleId.Lumi, 0, 0.5f);
            var deadline = Time.realtimeSinceStartup + 25f;
            while (game.IsHeroIntroPlaying && Time.realtimeSinceStartup < deadline)
                yield return null;
            yield return new WaitForSecondsRealtime(1f);
            foreach (var language in languages)
            {
                GameLocalization.Select(language, false);
                yield return new WaitForSecondsRealtime(0.25f);
                yield return new WaitForEndOfFrame();
                // In combat the whole Safe Area is checked, not a single panel.
                if (!CheckPanel(ui.transform.Find("Safe Area"), language, true))
                    yield break;
                Capture("combat-" + GameLocalization.Code(language));
            }
            ui.DevelopmentOpenLocalizationPause();
            foreach (var language in languages)
            {
                GameLocalization.Select(language, false);
                yield return new WaitForSecondsRealtime(0.2f);
                yield return new WaitForEndOfFrame();
                // The pause panel is found by its title's text property, which is matched against
                // the Korean string in every language, while Hangul checks elsewhere read
                // RenderedText. If no title matches, CheckPanel receives null.
                var pause = ui.GetComponentsInChildren<LocalizedUiText>().FirstOrDefault(item =>
                    item.name == "Title" && item.text == "일시 정지")?.transform.parent;
                if (!CheckPanel(pause, language, true)) yield break;
                Capture("pause-" + GameLocalization.Code(language));
            }
            // The same Settings button opens the panel here, closes and reopens it during the pad
            // rebind test, and closes it before the consent screen.
            var settings = ui.GetComponentsInChildren<Button>(true).First(item =>
                item.name == "Settings");
            settings.onClick.Invoke();
            foreach (var language in languages)
            {
                GameLocalization.Select(language, false);
                yield return new WaitForSecondsRealtime(0.2f);
                yield return new WaitForEndOfFrame();
                // Visible settings labels that still render Hangul are only counted and logged;
                // they do not fail the run, and the log marks coverage as incomplete.
                var localized = ui.transform.Find("Safe Area/Settings Panel")
                    .GetComponentsInChildren<LocalizedUiText>().Count(item =>
                        item.gameObject.activeInHierarchy &&
                        GameLocalization.HasHangul(item.RenderedText));
                Debug.Log($"[LocalizationSettingsPreview] language={language} " +
                    $"remainingKoreanLabels={localized} fullCoverage=False");
                // Each long label must show every character, and its best-fit size must be at
                // least floor(11 × pixelsPerUnit); with pixelsPerUnit 1.5 the minimum is 16.
                var longLabels = new[] { "Motion Feedback", "Color Vision",
                    "Reset Selected Profile", "Reset All Bindings" };
                for (var index = 0; index < longLabels.Length; index++)
                {
                    var name = longLabels[index];
                    // First throws if the button is missing; the null test below covers a button
                    // that has no LocalizedUiText child.
                    var label = ui.GetComponentsInChildren<Button>(true).First(item =>
                        item.name == name).GetComponentInChildren<LocalizedUiText>();
                    if (label != null)
                        Debug.Log("[LocalizationCompactMetrics] " +
                            $"language={language} button={name} visible=" +
                            $"{label.cachedTextGenerator.characterCountVisible}/" +
                            $"{label.RenderedText.Length} fontPixels=" +
                            $"{label.cachedTextGenerator.fontSizeUsedForBestFit} " +
                            $"pixelsPerUnit={label.pixelsPerUnit}");
                    if (label == null || label.cachedTextGenerator
                        .characterCountVisible != label.RenderedText.Length ||
                        label.cachedTextGenerator.fontSizeUsedForBestFit <
                        Mathf.FloorToInt(11f * label.pixelsPerUnit))
                    {
                        // The failing layout is captured before Fail, so the screenshot keeps the
                        // clipped state.
                        Capture("settings-failed-" + GameLocalization.Code(language));
                        Fail($"Compact settings label clipped: {language} {name}");
                        yield break;
                    }
                    Debug.Log("[LocalizationCompactSettings] " +
                        $"language={language} button={name} visible=" +
                        $"{label.cachedTextGenerator.characterCountVisible}/" +
                        $"{label.RenderedText.Length} font=" +
                        $"{label.cachedTextGenerator.fontSizeUsedForBestFit}");
                    checks++;
                }
                Capture("settings-" + GameLocalization.Code(language));
                var hint = ui.GetComponentsInChildren<LocalizedUiText>(true).First(item =>
                    item.name == "Rebind Hint");
                var attack = ui.GetComponentsInChildren<Button>(true).First(item =>
                    item.name == "Rebind Attack");
                var profile = ui.GetComponentsInChildren<Button>(true).First(item =>
                    item.name == "Gamepad Binding Profile");
                // The binding overrides are saved before any rebind, so each CheckRebindResult can
                // confirm that the cancel or timeout left them as they were.
                var overrides = AscentInputRouter.DevelopmentBindingOverridesSnapshot();
                // A keyboard rebind must start and lock the attack button, and the hint must name
                // ESC as the way out.
                attack.onClick.Invoke();
                yield return null;
                yield return new WaitForEndOfFrame();
                if (!AscentInputRouter.IsRebinding || attack.interactable)
                    { Fail("Keyboard rebind did not start or lock controls."); yield break; }
                if (!CheckRebindHint(hint, language, "ESC")) yield break;
                Capture("rebind-wait-" + GameLocalization.Code(language));
                // The first rebind is cancelled directly; the 0.4 second wait lets the hint show
                // its cancel result.
                AscentInputRouter.CancelRebind();
                yield return new WaitForSecondsRealtime(0.4f);
                yield return new WaitForEndOfFrame();
                if (!CheckRebindResult(hint, attack, language,
                    "입력 변경 취소 · 기존 조작 복구", overrides)) yield break;
                Capture("rebind-cancel-" + GameLocalization.Code(language));
                // The second rebind is left alone and the router is polled for up to 12 real
                // seconds; the loop also exits at the deadline, and CheckRebindResult then decides
                // whether a timeout happened.
                attack.onClick.Invoke();
                var timeout = Time.realtimeSinceStartup + 12f;
                while (AscentInputRouter.IsRebinding &&
                    Time.realtimeSinceStartup < timeout) yield return null;
                yield return new WaitForSecondsRealtime(0.4f);
                yield return new WaitForEndOfFrame();
                if (!CheckRebindResult(hint, attack, language,
                    "시간 초과 · 기존 조작 복구", overrides)) yield break;
                Capture("rebind-timeout-" + GameLocalization.Code(language));
                // The profile button is clicked before the next rebind, and the hint must then
                // name START rather than ESC.
                profile.onClick.Invoke();
                attack.onClick.Invoke();
                yield return null;
                yield return new WaitForEndOfFrame();
                if (!AscentInputRouter.IsRebinding)
                    { Fail("Pad rebind did not start."); yield break; }
                if (!CheckRebindHint(hint, language, "START")) yield break;
                Capture("rebind-pad-wait-" + GameLocalization.Code(language));
                // Closing settings while a rebind is waiting must end the rebind at once, checked
                // before any yield.
                settings.onClick.Invoke();
                if (AscentInputRouter.IsRebinding)
                    { Fail("Closing settings left active rebind."); yield break; }
                // Settings is reopened so that the cancel result can be read from the visible
                // hint.
                settings.onClick.Invoke();
                yield return new WaitForSecondsRealtime(0.4f);
                yield return new WaitForEndOfFrame();
                if (!CheckRebindResult(hint, attack, language,
                    "입력 변경 취소 · 기존 조작 복구", overrides)) yield break;
                Capture("rebind-close-cancel-" + GameLocalization.Code(language));
                // After three more seconds the hint must show its idle text again, which proves
                // the result message expires.
                yield return new WaitForSecondsRealtime(3f);
                yield return new WaitForEndOfFrame();
                if (hint.text != "키보드 조작")
                    { Fail("Rebind result did not return to idle."); yield break; }
                checks++;
            }
            // The click closes the settings panel before the consent screen is opened through the
            // development hook.
            settings.onClick.Invoke();
            ui.DevelopmentOpenLocalizationConsent();
            foreach (var language in languages)
            {
                GameLocalization.Select(language, false);
                yield return new WaitForSecondsRealtime(0.2f);
                yield return new WaitForEndOfFrame();
                var details = ui.GetComponentsInChildren<LocalizedUiText>()
                    .FirstOrDefault(item => item.name == "Consent Details");
                // English and Korean are exempt from the Hangul check. Every other language must
                // show none in the disclosure.
                if (details == null ||
                    (language != GameLanguage.English &&
                    language != GameLanguage.Korean &&
                    GameLocalization.HasHangul(details.RenderedText)))
                    { Fail("Consent localization incomplete."); yield break; }
                // Every source character must be drawn, so a disclosure cut short by best fit
                // fails even when its language is correct.
                if (details.cachedTextGenerator.characterCountVisible !=
                    details.RenderedText.Length)
                    { Fail("Consent disclosure was truncated."); yield break; }
                Debug.Log("[LocalizationConsent] " +
                    $"language={language} generatedFont=" +
                    $"{details.cachedTextGenerator.fontSizeUsedForBestFit} " +
                    $"vertices={details.cachedTextGenerator.vertexCount} " +
                    $"visibleChars={details.cachedTextGenerator.characterCountVisible} " +
                    $"sourceChars={details.RenderedText.Length}");
                Capture("consent-" + GameLocalization.Code(language));
                checks++;
            }
            // Any runtime error counted during the walk fails the run, even if every visible check
            // passed.
            if (runtimeErrors != 0)
                { Fail("Runtime errors=" + runtimeErrors); yield break; }
            Debug.Log($"[LocalizationSmoke] passed=True checks={checks} " +
                $"runtimeErrors=0 syntheticInput=True actualMacRendering=True output={directory}");
            Application.Quit(0);
        }

        /// <summary>
        /// Previews every party command notice, with and without the boss panel beside it, at two
        /// window sizes and in every language. It passes only if the world UI reports each notice
        /// fully rendered, translated and clear of the HUD panels.
        /// </summary>
        private IEnumerator PartyCommandNoticesSteps(AscentRuntimeUi ui, AscentGame game)
        {
            // This scenario only runs when the storage scope is in manual play review mode.
            if (!DevelopmentStorageScope.ManualPlayReview)
            {
                Fail("Party command notices require isolated manual review.");
                yield break;
            }
            // A fixed seed makes the run start the same way each time.
            game.SetRunSeed("740002");
            game.SelectHero(HeroRoleId.Lumi, 0f, 0.5f);
            // The intro gets up to 25 real seconds; if it is still playing afterwards, the check
            // below fails.
            float deadline = Time.realtimeSinceStartup + 25f;
            while (game.IsHeroIntroPlaying && Time.realtimeSinceStartup < deadline) yield return null;
            var world = FindFirstObjectByType<AscentWorldUi>();
            if (game.IsHeroIntroPlaying || game.Player == null || world == null)
            {
                Fail("Party command notices intro missing.");
                yield break;
            }
            // The time scale, language and window size are saved first so the finally block can
            // put them back.
            float oldTimeScale = Time.timeScale;
            var oldLanguage = GameLocalization.Current;
            int oldWidth = Screen.width;
            int oldHeight = Screen.height;
            // Each command kind with a fresh and a nearly spent countdown, then the revive cover
            // that is sent as a rally.
            var copies = new[]
            {
                NetworkPartyCommandKind.Focus, NetworkPartyCommandKind.Rally, NetworkPartyCommandKind.Evade
            }.SelectMany(kind => new[] { 6f, 0.4f }.Select(remaining =>
                CombatHudText.PartyCommandNotice(kind, false, remaining)))
                .Append(CombatHudText.PartyCommandNotice(NetworkPartyCommandKind.Rally, true, 5f)).ToArray();
            // copies holds seven notices: indices 0 to 5 are Focus, Rally and Evade, each at 6 and
            // then 0.4 seconds left, and index 6 is the revive cover. With two panel states this
            // gives 14 previews per language per size.
            try
            {
                // The clock is frozen so no live command or warning replaces the preview; the waits
                // use real time.
                Time.timeScale = 0f;
                // Two windowed sizes are tried: 1280x720 and 960x540.
                foreach (int width in new[] { 1280, 960 })
                {
                    Screen.SetResolution(width, width == 1280 ? 720 : 540, FullScreenMode.Windowed);
                    yield return new WaitForSecondsRealtime(0.5f);
                    // This walk uses every GameLanguage value, not only the four in the default
                    // walk.
                    foreach (GameLanguage language in Enum.GetValues(typeof(GameLanguage)))
                    {
                        GameLocalization.Select(language, false);
                        for (int index = 0; index < copies.Length; index++)
                            foreach (bool boss in new[] { false, true })
                            {
                                // The preview goes through a development hook, so no real party
                                // command is sent.
                                world.DevelopmentPreviewPartyCommandNotice(copies[index], boss);
                                yield return null;
                                yield return new WaitForEndOfFrame();
                                // The world UI reports readiness and a detail string; the detail
                                // is logged for every case, pass or fail.
                                bool valid = world.DevelopmentPartyCommandNoticeReady(out string detail);
                                Debug.Log($"[PartyCommandNotice] case={index} boss={boss} {detail}");
                                checks++;
                                // The revive cover beside the boss panel is the longest copy, so it is
                                // kept for every size and language; failures are always kept.
                                if (!valid || (boss && index == copies.Length - 1))
                                    Capture("party-command-notice-" + width + "-" +
                                        GameLocalization.Code(language) + "-" + index + (boss ? "-boss" : string.Empty));
                                // The first invalid notice stops the run, and the finally block
                                // below still restores state.
                                if (!valid)
                                {
                                    Fail("Party command notice invalid: " + language + " " + index + " boss=" + boss);
                                    yield break;
                                }
                            }
                    }
                }
            }
            finally
            {
                // The finally block runs on normal exit and on yield break after a failure. It
                // clears the preview first, then restores time scale, language and size, always in
                // windowed mode.
                world.DevelopmentClearPartyCommandNoticePreview();
                Time.timeScale = oldTimeScale;
                GameLocalization.Select(oldLanguage, false);
                Screen.SetResolution(oldWidth, oldHeight, FullScreenMode.Windowed);
            }
            // Runtime errors are checked only after the state has been restored.
            if (runtimeErrors != 0)
            {
                Fail("Party command notice runtime errors.");
                yield break;
            }
            Debug.Log($"[PartyCommandNoticesSmoke] passed=True checks={checks} runtimeErrors=0 " +
                "syntheticPresentation=True actualCommandIssued=False actualPlayerPrefsModified=False");
            Application.Quit(0);
        }

        /// <summary>
        /// Stages both companions downed beside the player while the run and the enemies are held,
        /// then checks the on-screen rescue labels, the direction indicator and the mobile revive
        /// button in every language at two window sizes. Nothing is revived; only copy and layout
        /// are judged.
        /// </summary>
        private IEnumerator RescueLocalizationSteps(AscentRuntimeUi ui, AscentGame game)
        {
            // The fixture also refuses to run while a network session is running, since it moves
            // and downs party members directly.
            if (!DevelopmentStorageScope.ManualPlayReview || NetworkSessionLauncher.Active?.IsRunning == true)
            {
                Fail("Rescue localization requires isolated offline manual review.");
                yield break;
            }
            game.SetRunSeed("740002");
            game.SelectHero(HeroRoleId.Lumi, 0f, 0.5f);
            float deadline = Time.realtimeSinceStartup + 25f;
            while (game.IsHeroIntroPlaying && Time.realtimeSinceStartup < deadline) yield return null;
            var world = FindFirstObjectByType<AscentWorldUi>();
            // Exactly two companions are required, because the positions and the pass check below
            // assume two labels.
            if (game.IsHeroIntroPlaying || game.Player == null || world == null || game.Companions.Count != 2)
            {
                Fail("Rescue localization fixture missing.");
                yield break;
            }
            var player = game.Player;
            var companions = game.Companions.ToArray();
            // Everything changed below is captured first so the finally block can put it back.
            bool gameEnabled = game.enabled;
            // Destroyed enemies are dropped, and the enabled, health and downed values are kept in
            // arrays that line up with enemies and companions by index.
            var enemies = game.Enemies.Where(enemy => enemy != null).ToArray();
            var enemyStates = enemies.Select(enemy => enemy.enabled).ToArray();
            var companionHealth = companions.Select(companion => companion.HealthFraction).ToArray();
            var companionDowned = companions.Select(companion => companion.IsDowned).ToArray();
            var oldLanguage = GameLocalization.Current;
            int oldWidth = Screen.width;
            int oldHeight = Screen.height;
            FullScreenMode oldMode = Screen.fullScreenMode;
            int frames = 0;
            try
            {
                // Disabling the game component and each enemy holds the run, so nothing moves,
                // attacks or revives while labels are measured.
                game.enabled = false;
                foreach (var enemy in enemies) enemy.enabled = false;
                // Transient input is cleared before the player is placed at the origin, between
                // the two companions.
                player.ClearTransientInput();
                player.transform.position = Vector3.zero;
                // One ally lies ahead of the player and one behind, far enough apart that their
                // labels never share a spot.
                companions[0].transform.position = new Vector3(0f, companions[0].transform.position.y, 3f);
                companions[1].transform.position = new Vector3(0f, companions[1].transform.position.y, -3f);
                // Each companion is restored with zero and true, and the pass check then expects
                // every companion to be downed.
                foreach (var companion in companions) companion.RestoreCheckpoint(0f, true);
                foreach (int width in new[] { 1280, 960 })
                {
                    Screen.SetResolution(width, width == 1280 ? 720 : 540, FullScreenMode.Windowed);
                    yield return new WaitForSecondsRealtime(0.5f);
                    foreach (GameLanguage language in Enum.GetValues(typeof(GameLanguage)))
                    {
                        GameLocalization.Select(language, false);
                        // Two frames let the labels pick up the language; end of frame makes the
                        // meshes the ones that were drawn.
                        yield return null;
                        yield return null;
                        yield return new WaitForEndOfFrame();
                        // The number of ready panels must match the companion count, and any label
                        // overlap fails the frame.
                        bool panels = world.DevelopmentRescuePanelsReady(companions.Length);
                        int overlaps = world.DevelopmentRescueLabelOverlaps();
                        bool meshes = world.DevelopmentRescueTextMeshesReady();
                        // samples reports how many rescue copies were found on screen, and it must
                        // equal the companion count.
                        bool copy = world.DevelopmentOnscreenRescueCopyReady(out int samples);
                        string directionDetail = "direction=hidden";
                        // The direction indicator is only judged when it is visible; otherwise the
                        // detail stays "direction=hidden".
                        bool direction = !ui.ReviveDirectionIndicatorVisible ||
                            ui.DevelopmentReviveDirectionCopyReady(out directionDetail);
                        // The mobile revive button is only judged when visible: it must fit, its
                        // submitted copy must be ready, and it may show Hangul only in Korean.
                        bool mobile = !ui.DevelopmentMobileReviveVisible ||
                            (ui.DevelopmentMobileReviveFits && ui.DevelopmentMobileReviveSubmittedCopyReady &&
                             (language == GameLanguage.Korean || !GameLocalization.HasHangul(ui.DevelopmentMobileReviveRenderedLabel)));
                        // The frame also fails if the staging drifted, meaning the player went
                        // down or a companion is no longer downed.
                        bool passed = panels && overlaps == 0 && meshes && copy && samples == companions.Length &&
                            direction && mobile && !player.IsDowned && companions.All(companion => companion.IsDowned);
                        frames++;
                        checks++;
                        Debug.Log($"[RescueLocalizationFrame] frame={Time.frameCount} language={GameLocalization.Code(language)} " +
                            $"display={Screen.width}x{Screen.height} panels={panels} overlaps={overlaps} meshes={meshes} copy={copy} " +
                            $"samples={samples} direction={direction} mobile={mobile} mobileVisible={ui.DevelopmentMobileReviveVisible} " +
                            $"{directionDetail} passed={passed} readOnly=True physicalInput=False");
                        // A capture is taken for every frame before the pass check, so each
                        // language and size keeps a screenshot.
                        Capture("rescue-" + width + "-" + GameLocalization.Code(language));
                        if (!passed)
                        {
                            Fail("Rescue localization frame invalid: " + language + " " + width);
                            yield break;
                        }
                    }
                }
            }
            finally
            {
                // Companions are restored from the saved health and downed values, skipping any
                // that were destroyed.
                for (int index = 0; index < companions.Length; index++)
                    if (companions[index] != null) companions[index].RestoreCheckpoint(companionHealth[index], companionDowned[index]);
                game.enabled = gameEnabled;
                for (int index = 0; index < enemies.Length; index++)
                    if (enemies[index] != null) enemies[index].enabled = enemyStates[index];
                GameLocalization.Select(oldLanguage, false);
                // Unlike the party notice scenario, this one restores the saved full-screen mode
                // as well as the size.
                Screen.SetResolution(oldWidth, oldHeight, oldMode);
            }
            // The failure is reported only after the finally block has restored the run, enemies,
            // language and window.
            if (runtimeErrors != 0)
            {
                Fail("Rescue localization runtime errors.");
                yield break;
            }
            Debug.Log($"[RescueLocalizationSmoke] passed=True checks={checks} frames={frames} runtimeErrors=0 " +
                "stagedDowned=True enemyAi=False physicalInput=False actualPlayerPrefsModified=False output=" + directory);
            Application.Quit(0);
        }
    }
}
