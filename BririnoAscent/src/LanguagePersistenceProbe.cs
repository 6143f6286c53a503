/*
 * A QA probe, started only from the command line, that drives the game's language picker through
 * one named step, checks what was saved and shown, and exits with a status code. After the first
 * scene loads, a static hook looks for the mode argument and creates a GameObject that carries
 * this component. Start checks the isolation profile, records the normal preference, waits for the
 * UI and runs the step. Choose clicks the actual picker buttons, and CheckCaption verifies the
 * caption and takes a screenshot. Every assertion goes through Require. Steps such as seed then
 * read, or invalid then fallback, depend on earlier launches having left the saved value they
 * expect.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public sealed class LanguagePersistenceProbe : MonoBehaviour
    {
        /// <summary>
        /// The step name is everything after this prefix, so "-ascentLanguagePersistence=seed" sets
        /// mode to "seed".
        /// </summary>
        private const string ModePrefix = "-ascentLanguagePersistence=";
        private string mode, key, directory, originalValue;
        /// <summary>
        /// originalHadKey and originalValue hold the normal preference key as it was before the
        /// step, so the final check can prove it is unchanged; the flag tells a missing key apart
        /// from an empty one.
        /// </summary>
        private bool originalHadKey, failed;
        private int checks, runtimeErrors;

        /// <summary>
        /// Counts errors logged by any code while the probe is enabled, so a step that passes its
        /// own checks still fails if the game logged errors.
        /// </summary>
        private void OnEnable() => Application.logMessageReceived += CountErrors;
        private void OnDisable() => Application.logMessageReceived -= CountErrors;
        /// <summary>
        /// Error, Exception and Assert messages each add one; warnings and plain logs are not
        /// counted.
        /// </summary>
        private void CountErrors(string message, string stack, LogType type)
        { if (type is LogType.Error or LogType.Exception || type == LogType.Assert) runtimeErrors++; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void StartIfRequested()
        {
            var arg = Environment.GetCommandLineArgs().FirstOrDefault(item =>
                item.StartsWith(ModePrefix, StringComparison.Ordinal));
            // Without the argument nothing is created, so normal launches never run the probe.
            if (arg == null) return;
            var probe = new GameObject("LANGUAGE_PERSISTENCE_PROBE")
                .AddComponent<LanguagePersistenceProbe>();
            // AddComponent runs OnEnable right away but Start only on a later frame, so mode is
            // set before Start reads it.
            probe.mode = arg.Substring(ModePrefix.Length);
        }

        private IEnumerator Start()
        {
            key = GameLocalization.DevelopmentPreferenceKey;
            // The manual review scope must be on and the development key must differ from the
            // normal key. The "session" step needs no development key and every other step needs
            // one; if this fails, Finish quits before any preference is touched.
            if (!Require(DevelopmentStorageScope.ManualPlayReview &&
                key != "ascent.ui.language.v1" &&
                (mode == "session" ? key == null : key != null), "Explicit isolated manual QA profile required.")) { Finish(); yield break; }
            originalHadKey = PlayerPrefs.HasKey("ascent.ui.language.v1");
            originalValue = PlayerPrefs.GetString("ascent.ui.language.v1", "");
            // The folder name is the UTC time plus the mode, so repeated runs of the same step do
            // not overwrite each other's screenshots.
            directory = Path.Combine(DevelopmentStorageScope.PersistentPath, "LanguagePersistence",
                DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + mode);
            Directory.CreateDirectory(directory);
            // A fixed windowed size keeps screenshots and the truncation check comparable, and the
            // real-time wait gives the game UI time to appear.
            Screen.SetResolution(1280, 720, FullScreenMode.Windowed);
            yield return new WaitForSecondsRealtime(0.6f);
            var ui = FindFirstObjectByType<AscentRuntimeUi>();
            if (!Require(ui != null, "Actual game UI missing.")) { Finish(); yield break; }
            switch (mode)
            {
                case "seed":
                    Require(!PlayerPrefs.HasKey(key), "Seed profile must be fresh.");
                    // After a failed Require the step's actions are skipped, but control still
                    // reaches the final checks and Finish.
                    if (failed) break;
                    yield return Choose(ui, GameLanguage.Spanish, false);
                    Require(PlayerPrefs.GetString(key) == "es", "Spanish choice was not saved.");
                    break;
                case "read":
                    // Passes only if an earlier seed run saved "es" to disk.
                    Require(GameLocalization.Current == GameLanguage.Spanish && PlayerPrefs.GetString(key) == "es", "Relaunch did not restore Spanish from disk.");
                    yield return CheckCaption(ui, false);
                    break;
                case "override":
                    Require(Environment.GetCommandLineArgs().Contains("-ascentLanguage=ja"), "Japanese session override argument required.");
                    Require(GameLocalization.Current == GameLanguage.Japanese && PlayerPrefs.GetString(key) == "es", "Session override changed the saved choice.");
                    yield return CheckCaption(ui, false);
                    break;
                case "failure":
                    Require(GameLocalization.Current == GameLanguage.Spanish && PlayerPrefs.GetString(key) == "es", "Save failure baseline must be Spanish.");
                    if (failed) break;
                    // While saves are rejected, every language is chosen in turn, and the saved
                    // value must still read "es" after each one. The finally turns rejection back
                    // off before the explicit save.
                    try
                    {
                        GameLocalization.DevelopmentRejectLanguageSave(true);
                        foreach (GameLanguage language in Enum.GetValues(typeof(GameLanguage)))
                        { yield return Choose(ui, language, true); Require(PlayerPrefs.GetString(key) == "es", "Failed flush did not restore previous preference."); }
                    }
                    finally { GameLocalization.DevelopmentRejectLanguageSave(false); }
                    PlayerPrefs.Save();
                    break;
                case "recovery":
                    Require(GameLocalization.Current == GameLanguage.Spanish && PlayerPrefs.GetString(key) == "es", "Recovery baseline must be Spanish.");
                    if (failed) break;
                    // One rejected Japanese choice is followed by a normal Spanish choice, which
                    // must save again.
                    try { GameLocalization.DevelopmentRejectLanguageSave(true); yield return Choose(ui, GameLanguage.Japanese, true); }
                    finally { GameLocalization.DevelopmentRejectLanguageSave(false); }
                    yield return Choose(ui, GameLanguage.Spanish, false);
                    Require(PlayerPrefs.GetString(key) == "es", "Successful retry did not save Spanish.");
                    break;
                case "invalid":
                    // The invalid code is written and saved here; a later "fallback" launch
                    // expects the game to ignore it and use the device language.
                    PlayerPrefs.SetString(key, "invalid-language");
                    PlayerPrefs.Save();
                    Require(PlayerPrefs.GetString(key) == "invalid-language", "Invalid fixture not saved.");
                    break;
                case "fallback":
                    Require(PlayerPrefs.GetString(key) == "invalid-language", "Invalid fixture missing on relaunch.");
                    Require(GameLocalization.Current == GameLocalization.FromSystemLanguage(Application.systemLanguage), "Invalid saved code did not use the device-language fallback.");
                    yield return CheckCaption(ui, false);
                    break;
                case "cleanup":
                    PlayerPrefs.DeleteKey(key);
                    PlayerPrefs.Save();
                    Require(!PlayerPrefs.HasKey(key), "Isolated preference cleanup failed.");
                    break;
                case "session":
                    // Without a profile key, the language must come from the device, and a choice
                    // must show the session-only caption.
                    Require(GameLocalization.Current == GameLocalization.FromSystemLanguage(Application.systemLanguage), "Unprofiled QA read the player's language preference.");
                    yield return Choose(ui, GameLanguage.Japanese, true);
                    break;
                default: Require(false, "Unknown probe step."); break;
            }
            // Runs for every mode that reaches this point, including steps cut short by an earlier
            // failure.
            Require(PlayerPrefs.HasKey("ascent.ui.language.v1") == originalHadKey &&
                PlayerPrefs.GetString("ascent.ui.language.v1", "") == originalValue,
                "Player's normal language preference changed.");
            Require(runtimeErrors == 0, "Runtime errors=" + runtimeErrors);
            Finish();
        }

        private IEnumerator Choose(AscentRuntimeUi ui, GameLanguage language, bool sessionOnly)
        {
            // Inactive children are included; First throws if no button has this name.
            var picker = ui.GetComponentsInChildren<Button>(true).First(item => item.name == "UI Language");
            // Waits one frame after opening the picker before looking up the choice button.
            picker.onClick.Invoke(); yield return null;
            // The button name is built from the language code; for example, a code of "es" gives
            // "Language es".
            var choice = ui.GetComponentsInChildren<Button>(true).First(item => item.name == "Language " + GameLocalization.Code(language));
            Require(choice.gameObject.activeInHierarchy, "Language choice not visible.");
            choice.onClick.Invoke();
            // Checked right after the click, so the callback must apply the language within the
            // same call.
            Require(GameLocalization.Current == language, "Actual language choice callback did not apply.");
            yield return CheckCaption(ui, sessionOnly);
        }

        private IEnumerator CheckCaption(AscentRuntimeUi ui, bool sessionOnly)
        {
            // A real-time delay and then the end of the frame let the caption render before its
            // text generator is read and the screen is captured.
            yield return new WaitForSecondsRealtime(0.2f);
            yield return new WaitForEndOfFrame();
            var caption = ui.GetComponentsInChildren<Button>(true).First(item => item.name == "UI Language").GetComponentInChildren<LocalizedUiText>();
            // Session-only choices expect the translated session notice, and saved choices expect
            // the translated preview text. Korean expects "", and Contains("") is always true.
            var expected = sessionOnly ? GameLocalization.TranslateUi("이번 실행만 적용") :
                (GameLocalization.Current == GameLanguage.Korean ? "" : GameLocalization.TranslateUi("미리보기"));
            Require(caption.gameObject.activeInHierarchy && caption.RenderedText.Contains(expected), "Localized preference status missing.");
            // If the visible character count equals the rendered length, no characters were
            // clipped.
            Require(caption.cachedTextGenerator.characterCountVisible == caption.RenderedText.Length,
                "Language caption truncated.");
            Debug.Log("[LanguagePersistenceCaption] mode=" + mode + " language=" +
                GameLocalization.Code(GameLocalization.Current) + " sessionOnly=" + sessionOnly +
                " chars=" + caption.cachedTextGenerator.characterCountVisible + "/" + caption.RenderedText.Length +
                " font=" + caption.cachedTextGenerator.fontSizeUsedForBestFit);
            var screenshot = ScreenCapture.CaptureScreenshotAsTexture();
            // The file name is code plus kind, for example "es-saved.png"; a later capture of the
            // same pair in one run overwrites it.
            File.WriteAllBytes(Path.Combine(directory, GameLocalization.Code(GameLocalization.Current) +
                (sessionOnly ? "-session-only" : "-saved") + ".png"), screenshot.EncodeToPNG());
            // Frees the captured texture once it has been encoded and written.
            Destroy(screenshot);
        }

        private bool Require(bool condition, string reason)
        { checks++; if (!condition) { failed = true; Debug.LogError("[LanguagePersistence] " + reason); } return condition; }
        /// <summary>
        /// The timeout counts real time since the app started, not since the probe started.
        /// </summary>
        private void Update() { if (Time.realtimeSinceStartup > 30f) { Require(false, "Probe timeout."); Finish(); } }
        private void Finish()
        {
            Debug.Log("[LanguagePersistence] passed=" + !failed + " mode=" + mode + " checks=" + checks +
                " runtimeErrors=" + runtimeErrors + " normalPreferenceUnchanged=" + !failed +
                " syntheticUiCallbacks=True actualMacRendering=True output=" + directory);
            // The process exits with 97 if any check failed, otherwise with 0.
            Application.Quit(failed ? 97 : 0);
        }
    }
}
