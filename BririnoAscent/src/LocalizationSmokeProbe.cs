/*
 * When the process is launched with any one of the listed smoke flags, a GameObject carrying this
 * probe is created after the first scene loads. While enabled, the probe counts every Error,
 * Exception and Assert log message in runtimeErrors, and each step routine checks that count
 * alongside its own failure flag before passing. Each step routine starts a fixed-seed Lumi run,
 * waits up to 25 real seconds for it to settle, and then walks languages, prompt schemes or screen
 * sizes. Language, time scale and enabled flags are restored in finally blocks. A passing routine
 * logs a summary line and quits with exit code 0.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Bririno.Ascent
{
    /// <summary>
    /// Script-activated manual flow check that exercises every UI language without
    /// changing the player's saved preference.
    /// </summary>
    public sealed partial class LocalizationSmokeProbe : MonoBehaviour
    {
        /// <summary>
        /// Read here only as the output= value in the revive-guide success summary.
        /// </summary>
        string directory;
        /// <summary>
        /// checks is raised by the objective and mobile steps and by four on each
        /// CheckRecoveryState call; runtimeErrors is raised by the log callback. Both accumulate
        /// for the lifetime of the component.
        /// </summary>
        int checks, runtimeErrors;
        float frictionInputsUntil;

        /// <summary>
        /// Subscribing on enable and removing on disable keeps the static Application event from
        /// calling a disabled probe.
        /// </summary>
        void OnEnable() { Application.logMessageReceived += CountRuntimeError; }
        void OnDisable() { Application.logMessageReceived -= CountRuntimeError; }
        void CountRuntimeError(string message, string stack, LogType type)
        {
            // Warnings and plain Log messages, including this probe's own Debug.Log summaries, are
            // not counted.
            if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert) runtimeErrors++;
        }

        /// <summary>
        /// Unity calls this once, after the first scene has loaded, with no instance needed.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void StartIfRequested()
        {
            var args = Environment.GetCommandLineArgs();
            // Each flag is an exact element match against the argument array. If none of the
            // listed flags is present, the probe is never created.
            if (Array.IndexOf(args, "-ascentLocalizationSmoke") < 0 && Array.IndexOf(args, "-ascentMobileRebindSmoke") < 0 && Array.IndexOf(args, "-ascentMobileCombatTextSmoke") < 0 && Array.IndexOf(args, "-ascentFontNoticesSmoke") < 0 && Array.IndexOf(args, "-ascentBossLocalizationSmoke") < 0 && Array.IndexOf(args, "-ascentBossHeadingsSmoke") < 0 && Array.IndexOf(args, "-ascentBossOutcomesSmoke") < 0 && Array.IndexOf(args, "-ascentPartyCommandNoticesSmoke") < 0 && Array.IndexOf(args, "-ascentPartyCommandLifecycleSmoke") < 0 && Array.IndexOf(args, "-ascentPartyCommandMarkerSmoke") < 0 && Array.IndexOf(args, "-ascentEntryProtectionSmoke") < 0 && Array.IndexOf(args, "-ascentSpecialistLocalizationSmoke") < 0 && Array.IndexOf(args, "-ascentRescueLocalizationSmoke") < 0 && Array.IndexOf(args, "-ascentRescueTimedSmoke") < 0 && Array.IndexOf(args, "-ascentCompanionRescueTimedSmoke") < 0 && Array.IndexOf(args, "-ascentCompanionHandoffTimedSmoke") < 0 && Array.IndexOf(args, "-ascentBossRescueTimedSmoke") < 0 && Array.IndexOf(args, "-ascentBossSweepRescueTimedSmoke") < 0 && Array.IndexOf(args, "-ascentBossSweepPlayerFloorSmoke") < 0 && Array.IndexOf(args, "-ascentObjectiveLocalizationSmoke") < 0 && Array.IndexOf(args, "-ascentReviveGuideHoldSmoke") < 0) return;
            // No reference is kept; adding the component runs its OnEnable, which hooks the log
            // counter before any step starts.
            new GameObject("LOCALIZATION_SMOKE").AddComponent<LocalizationSmokeProbe>();
        }

        /// <summary>
        /// Builds the expected hold wording for a rescue prompt. For example, English with "F"
        /// gives "Hold F" and Japanese puts the prompt first. Korean and any other enum value fall
        /// through to the Korean suffix form.
        /// </summary>
        static string ReviveHoldCopy(GameLanguage language, string prompt)
        {
            switch (language) { case GameLanguage.English: return "Hold " + prompt; case GameLanguage.Japanese: return prompt + "を長押し"; case GameLanguage.Spanish: return "Mantén " + prompt; default: return prompt + " 길게 누르기"; }
        }

        IEnumerator ReviveGuideHoldSteps(AscentRuntimeUi ui, AscentGame game)
        {
            if (!DevelopmentStorageScope.ManualPlayReview) { Fail("Revive guide fixture requires isolated manual review."); yield break; }
            game.SetRunSeed("740002");
            game.SelectHero(HeroRoleId.Lumi, 0f, 0.5f);
            // Uses realtimeSinceStartup so the 25 second limit still runs out if the time scale is
            // zero.
            float deadline = Time.realtimeSinceStartup + 25f;
            while ((ui.DevelopmentCombatGuideLabel == null || !ui.DevelopmentCombatGuideLabel.gameObject.activeInHierarchy) && Time.realtimeSinceStartup < deadline) yield return null;
            var session = NetworkSessionLauncher.Active;
            var label = ui.DevelopmentCombatGuideLabel;
            // The fixture needs the guide label shown and an offline session: the launcher must
            // exist but must not be running.
            if (label == null || !label.gameObject.activeInHierarchy || session == null || session.IsRunning)
            { Fail("Revive guide fixture requires visible offline combat guide."); yield break; }
            // Kept so the finally block can put the player's language back however the passes end.
            var oldLanguage = GameLocalization.Current;
            bool failed = false; int oldMissing = 0, oldPhysicalMissing = 0, layoutChecks = 0, liveChecks = 0, combatLayouts = 0, combatActions = 0, oldCombatPhysicalMissing = 0;
            var languages = new[] { GameLanguage.Korean, GameLanguage.English, GameLanguage.Japanese, GameLanguage.Spanish };
            try
            {
                // The first two passes have no yields, so all of their preview checks for every
                // language run inside a single frame.
                foreach (var language in languages)
                {
                    GameLocalization.Select(language, false);
                    foreach (var rebound in new[] { false, true })
                        foreach (var scheme in new[] { InputPromptScheme.KeyboardMouse, InputPromptScheme.Xbox, InputPromptScheme.PlayStation, InputPromptScheme.SteamDeck })
                        {
                            // Runs each case under temporary revive bindings. The default case is
                            // F on keyboard and the north face button on gamepad, and the rebound
                            // case is P and the right shoulder. This gives 2 × 4 = 8 cases per
                            // language.
                            bool passed = AscentInputRouter.DevelopmentWithReviveBindings(rebound ? "<Keyboard>/p" : "<Keyboard>/f", rebound ? "<Gamepad>/rightShoulder" : "<Gamepad>/buttonNorth", () => PcGamepadSupport.DevelopmentWithPromptScheme(scheme, () =>
                            {
                                string configured = AscentInputRouter.PromptLabel(RebindableAction.Revive, scheme);
                                string rescue = AscentInputRouter.RescueDirectionPromptLabel(scheme);
                                // Outside Korean, the keyboard prompt must be the bare key letter.
                                // For example, Spanish with rebound bindings expects "P". Every
                                // other case expects the configured label.
                                string expectedPrompt = scheme == InputPromptScheme.KeyboardMouse && language != GameLanguage.Korean ? (rebound ? "P" : "F") : configured;
                                // A canvas scale below 0.75 selects the compact guide text; the
                                // same threshold is used in the later passes.
                                string profileGuide = label.canvas.scaleFactor < 0.75f ? PcGamepadSupport.CompactCombatGuide : PcGamepadSupport.CombatGuide;
                                string translatedProfileGuide = GameLocalization.TranslateUi(profileGuide);
                                string expected = ReviveHoldCopy(language, rescue);
                                string oldGuide = profileGuide.Replace(" 길게 누르기", "");
                                bool profileFaceMatchesOldCodeFace = GameLocalization.TranslateUi(oldGuide).Contains(expected);
                                if (!profileFaceMatchesOldCodeFace) oldMissing++;
                                string physicalGuide = profileGuide.Replace(rescue + " 길게 누르기", configured + " 길게 누르기");
                                bool rawDiffers = configured != rescue;
                                bool oldPhysicalGuide = GameLocalization.TranslateUi(physicalGuide).Contains(expected);
                                if (!oldPhysicalGuide) oldPhysicalMissing++;
                                bool presentation = ui.DevelopmentPreviewReviveGuide(profileGuide, out string diagnostic);
                                // Outside Korean, the translated guide must also contain no
                                // Hangul, so untranslated Korean fragments fail the case.
                                bool shippingCopy = translatedProfileGuide.Contains(expected) && (language == GameLanguage.Korean || !GameLocalization.HasHangul(translatedProfileGuide));
                                layoutChecks++;
                                Debug.Log($"[ReviveGuideLayout] frame={Time.frameCount} language={GameLocalization.Code(language)} scheme={scheme} rebound={rebound} prompt={rescue} rawPrompt={configured} expectedPrompt={expectedPrompt} rescueSame={rescue == AscentInputRouter.RescuePromptLabel(scheme)} copy={shippingCopy} oldMissingHold={!profileFaceMatchesOldCodeFace} oldRawMissingPhysical={!oldPhysicalGuide} rawDiffers={rawDiffers} frozenPresentation=True {diagnostic}");
                                // The rescue label must match both the expected prompt and
                                // RescuePromptLabel for the same scheme, and every other flag must
                                // hold as well.
                                return shippingCopy && presentation && !profileFaceMatchesOldCodeFace && rescue == expectedPrompt && rescue == AscentInputRouter.RescuePromptLabel(scheme) && !oldPhysicalGuide == rawDiffers;
                            }));
                            failed |= !passed;
                        }
                    // The second pass checks three combat binding profiles across four schemes,
                    // giving 12 cases per language.
                    foreach (var profile in new[] { 0, 1, 2 })
                        foreach (var scheme in new[] { InputPromptScheme.KeyboardMouse, InputPromptScheme.Xbox, InputPromptScheme.PlayStation, InputPromptScheme.SteamDeck })
                        {
                            bool passed = AscentInputRouter.DevelopmentWithCombatGuideBindings(profile, () => PcGamepadSupport.DevelopmentWithPromptScheme(scheme, () =>
                            {
                                bool compact = label.canvas.scaleFactor < 0.75f;
                                string profileGuide = compact ? PcGamepadSupport.CompactCombatGuide : PcGamepadSupport.CombatGuide;
                                // These are the key names expected for each profile on keyboard
                                // outside Korean, in the same order as the actions below.
                                string[] oldKeys = profile == 0 ? new[] { "SPACE", "LEFT SHIFT", "E" } : profile == 1 ? new[] { "J", "K", "L" } : new[] { "1", "2", "3" };
                                var actions = new[] { RebindableAction.Attack, RebindableAction.Dash, RebindableAction.Skill };
                                bool copy = true;
                                for (int index = 0; index < actions.Length; index++)
                                {
                                    var action = actions[index];
                                    string name = AscentInputRouter.ActionLabel(action);
                                    string prompt = AscentInputRouter.CombatInstructionPromptLabel(action, scheme);
                                    string configured = AscentInputRouter.PromptLabel(action, scheme);
                                    string expected = language != GameLanguage.Korean && scheme == InputPromptScheme.KeyboardMouse ? oldKeys[index] : configured;
                                    // Rebuilds the action fragment as it appears in the guide: a
                                    // space separates the parts in compact text and ": " in full
                                    // text. For example, name N and prompt P give "N: P" in full
                                    // text.
                                    string old = name + (compact ? " " : ": ") + prompt;
                                    string s = profileGuide.Replace(old, name + (compact ? " " : ": ") + configured);
                                    // True when swapping in the configured label changes the
                                    // translated text enough that the original fragment no longer
                                    // appears.
                                    bool differs = !GameLocalization.TranslateUi(s).Contains(GameLocalization.TranslateUi(old));
                                    // The prompt must match the expectation and appear in the
                                    // guide. The text must change exactly when the configured
                                    // label differs from the prompt.
                                    bool actionPassed = prompt == expected && profileGuide.Contains(old) && differs == (configured != prompt);
                                    if (scheme == InputPromptScheme.KeyboardMouse)
                                    {
                                        // On keyboard, the raw binding label must be the profile's
                                        // key outside Korean, or the legacy label in Korean.
                                        string raw = AscentInputRouter.BindingLabel(action, false), old2 = AscentInputRouter.DevelopmentLegacyBindingLabel(action, false);
                                        actionPassed &= raw == (language != GameLanguage.Korean ? oldKeys[index] : old2);
                                        Debug.Log($"[SettingsPhysicalKey] frame={Time.frameCount} language={GameLocalization.Code(language)} profile={profile} action={action} binding={raw} legacy={old2} oldDiffers={raw != old2} actualInput=False");
                                    }
                                    if (differs) oldCombatPhysicalMissing++;
                                    combatActions++;
                                    copy &= actionPassed;
                                    Debug.Log($"[CombatGuidePhysicalKey] frame={Time.frameCount} language={GameLocalization.Code(language)} profile={profile} scheme={scheme} action={action} prompt={prompt} rawPrompt={configured} expectedPrompt={expected} passed={actionPassed} oldRawMissingPhysical={differs} actualInput=False");
                                }
                                // Reuses the revive-guide preview to check layout for each profile
                                // and scheme.
                                bool presentation = ui.DevelopmentPreviewReviveGuide(profileGuide, out string diagnostic);
                                combatLayouts++;
                                Debug.Log($"[CombatGuidePhysicalLayout] frame={Time.frameCount} language={GameLocalization.Code(language)} profile={profile} scheme={scheme} copy={copy} frozenPresentation=True {diagnostic}");
                                return copy && presentation;
                            }));
                            failed |= !passed;
                        }
                }
                // The third pass reads the live label. One frame plus end-of-frame lets the UI
                // reapply the guide in the newly selected language before it is checked.
                foreach (var language in languages)
                {
                    GameLocalization.Select(language, false);
                    yield return null; yield return new WaitForEndOfFrame();
                    string expected = ReviveHoldCopy(language, AscentInputRouter.RescueDirectionPromptLabel(PcGamepadSupport.ActiveScheme));
                    bool compact = label.canvas.scaleFactor < 0.75f;
                    string shippingGuide = compact ? PcGamepadSupport.CompactCombatGuide : PcGamepadSupport.CombatGuide;
                    // The guide must have been applied this very frame, with a non-empty mesh that
                    // is no newer than this frame. The mesh text must match both the canonical and
                    // rendered strings. The label must hold the untranslated guide and render its
                    // exact translation.
                    bool passed = label.gameObject.activeInHierarchy && ui.DevelopmentCombatGuideReadable && label.RenderedText.Contains(expected)
                        && ui.DevelopmentCombatGuideAppliedFrame == Time.frameCount && label.DevelopmentMeshFrame <= Time.frameCount && label.cachedTextGenerator.vertexCount > 0
                        && label.DevelopmentMeshCanonical == label.text && label.DevelopmentMeshRendered == label.RenderedText
                        && label.text == shippingGuide && label.RenderedText == GameLocalization.TranslateUi(shippingGuide);
                    failed |= !passed;
                    liveChecks++;
                    Debug.Log($"[ReviveGuideFrameEnd] passed={passed} frame={Time.frameCount} appliedFrame={ui.DevelopmentCombatGuideAppliedFrame} language={GameLocalization.Code(language)} size={Screen.width}x{Screen.height} scheme={PcGamepadSupport.ActiveScheme} " +
                        $"meshFrame={label.DevelopmentMeshFrame} meshRegeneratedThisFrame={label.DevelopmentMeshFrame == Time.frameCount} textPreview=False rendered={label.RenderedText.Replace('\n', '|')} {ui.DevelopmentCombatGuideDiagnostic}");
                    Capture("revive-hold-" + GameLocalization.Code(language));
                    yield return null;
                }
                // Opens the accessibility settings so the fourth pass can read their binding rows
                // in each language.
                ui.DevelopmentOpenAccessibilitySettings();
                foreach (var language in languages)
                {
                    GameLocalization.Select(language, false);
                    yield return null; yield return new WaitForEndOfFrame();
                    bool passed = ui.DevelopmentPhysicalBindingRows(out string diagnostic);
                    string rawRevive = AscentInputRouter.BindingLabel(RebindableAction.Revive, false);
                    // The raw Revive binding must read "F" outside Korean, or the legacy label in
                    // Korean.
                    passed &= rawRevive == (language != GameLanguage.Korean ? "F" : AscentInputRouter.DevelopmentLegacyBindingLabel(RebindableAction.Revive, false));
                    failed |= !passed;
                    Debug.Log($"[SettingsPhysicalFrameEnd] passed={passed} frame={Time.frameCount} language={GameLocalization.Code(language)} size={Screen.width}x{Screen.height} actualInput=False {diagnostic}");
                    Capture("settings-physical-" + GameLocalization.Code(language)); yield return null;
                }
            }
            finally { GameLocalization.Select(oldLanguage, false); }
            // Any failed case or any logged error fails the whole routine, even if every
            // individual check passed.
            if (failed || runtimeErrors != 0) Fail("Revive hold guide failed: layouts=" + layoutChecks + " oldMissing=" + oldMissing + " frameEnds=" + liveChecks + " runtimeErrors=" + runtimeErrors);
            else { Debug.Log("[ReviveGuideHoldSmoke] passed=True layoutChecks=" + layoutChecks + " oldMissingHold=" + oldMissing + " oldRawMissingPhysical=" + oldPhysicalMissing + " combatLayouts=" + combatLayouts + " combatActions=" + combatActions + " oldCombatMissingPhysical=" + oldCombatPhysicalMissing + " frameEnds=" + liveChecks + " syntheticMenu=True syntheticPresentation=True actualMacRendering=True actualReviveCompletion=False simulationClockChanged=False frozenActors=False actualPlayerPrefsModified=False output=" + directory); Application.Quit(0); }
        }
        IEnumerator ObjectiveLocalizationSteps(AscentGame game)
        {
            if (!DevelopmentStorageScope.ManualPlayReview) { Fail("Objective fixture requires isolated manual review."); yield break; }
            game.SetRunSeed("740002");
            game.SelectHero(HeroRoleId.Lumi, 0f, 0.5f);
            // The wait ends once the hero intro stops or 25 real seconds pass, whichever comes
            // first.
            float deadline = Time.realtimeSinceStartup + 25f;
            while (game.IsHeroIntroPlaying && Time.realtimeSinceStartup < deadline) yield return null;
            var session = NetworkSessionLauncher.Active;
            // The intro must have finished, a player must exist, and the session must exist but
            // not be running.
            if (game.IsHeroIntroPlaying || game.Player == null || session == null || session.IsRunning)
            { Fail("Objective fixture requires initialized offline game."); yield break; }
            var oldTimeScale = Time.timeScale;
            bool failed = false;
            try
            {
                // A zero time scale stops scaled time during the checks, while yield null and
                // end-of-frame waits still advance.
                Time.timeScale = 0f;
                // Yielding the IEnumerator runs ObjectiveKoreanProbe.Run as a nested coroutine.
                // Each result it reports raises checks and can set failed.
                yield return ObjectiveKoreanProbe.Run(game, (passed, message) =>
                {
                    checks++;
                    failed |= !passed;
                    Debug.Log("[ObjectiveLocalizationCheck] passed=" + passed + " " + message);
                });
            }
            finally { Time.timeScale = oldTimeScale; }
            // Success is logged only when no check failed and no error was logged.
            if (failed || runtimeErrors != 0) Fail("Objective localization or layout regression failed.");
            else
            {
                Debug.Log("[ObjectiveLocalizationSmoke] passed=True checks=" + checks + " runtimeErrors=0 syntheticPresentation=True actualMacRendering=True actualObjectiveSimulation=False actualPlayerPrefsModified=False output=" + DevelopmentStorageScope.PersistentPath);
                Application.Quit(0);
            }
        }

        bool CheckRecoveryState(AscentRuntimeUi ui, AscentWorldUi world, NetworkSessionLauncher session, HostRecoveryTransitionStage stage, bool stable, float started)
        {
            // Evaluates four conditions and returns true only when all of them hold.
            bool copy = ui.DevelopmentRecoveryLayoutReady(out string layout, stable);
            bool presentation = ui.DevelopmentRecoveryPresentationMatches(stage, session.RecoveryTransitionSequence, out string diagnostic);
            // While recovery input is locked, combat inputs must be disabled and the combat world
            // hidden; once unlocked, the world must be visible again.
            bool input = session.IsRecoveryInputLocked ? ui.RecoveryCombatInputsDisabled && !world.DevelopmentCombatWorldVisible : world.DevelopmentCombatWorldVisible;
            // Every stage except Complete passes this condition. Complete also needs the compact
            // layout ready and a consistent completion message.
            bool finished = stage != HostRecoveryTransitionStage.Complete || ui.DevelopmentRecoveryCompactReady && ui.RecoveryCompleteMessageConsistent;
            Debug.Log($"[RecoveryLocalizationState] screen={Screen.width}x{Screen.height} language={GameLocalization.Current} stage={stage} stable={stable} elapsed={Time.realtimeSinceStartup - started:F3} {layout} presentation={presentation} lock={input} compact={finished}");
            // The count goes up by four whether or not the conditions pass.
            checks += 4;
            return copy && presentation && input && finished;
        }
        IEnumerator RecoveryManualHoldFrame(HostRecoveryTransitionStage stage, NetworkSessionLauncher session)
        {
            // The stage is set through the session's development hook, which only answers in a
            // validation scope with no session running; then one rendered frame is held so the
            // presentation read next belongs to this stage.
            if (!session.DevelopmentSetRecoveryInputStage(stage)) { Fail("Recovery stage " + stage + " was refused."); yield break; }
            // One frame plus end-of-frame lets the UI render the new stage before any reader
            // checks it.
            yield return null;
            yield return new WaitForEndOfFrame();
        }
        IEnumerator MobileCombatTextSteps(AscentRuntimeUi ui, AscentGame game)
        {
            if (!DevelopmentStorageScope.ManualPlayReview) { Fail("Mobile text fixture requires isolated manual review."); yield break; }
            game.SetRunSeed("740002");
            game.SelectHero(HeroRoleId.Lumi, 0f, 0.5f);
            float deadline = Time.realtimeSinceStartup + 25f;
            while (game.IsHeroIntroPlaying && Time.realtimeSinceStartup < deadline) yield return null;
            if (game.IsHeroIntroPlaying || game.Player == null) { Fail("Mobile text fixture intro missing."); yield break; }
            // Two frames and an end-of-frame after the intro let the scene settle before
            // behaviours are frozen.
            yield return null; yield return null; yield return new WaitForEndOfFrame();
            float oldTime = Time.timeScale;
            bool oldUi = ui.enabled, oldGame = game.enabled;
            // Companions, enemies and the player are collected as Behaviours. A parallel array
            // records each one's enabled flag so the finally block can restore it by index.
            Behaviour[] actors = game.Companions.Cast<Behaviour>().Concat(game.Enemies).Append(game.Player).ToArray();
            bool[] enabledBefore = actors.Select(actor => actor.enabled).ToArray();
            int failures = 0, frames = 0, samples = 0;
            try
            {
                // Freezing time and disabling the game, the UI and every actor keeps the synthetic
                // text states from being overwritten while frames render.
                Time.timeScale = 0f; game.enabled = false; ui.enabled = false;
                foreach (var actor in actors) actor.enabled = false;
                foreach (int width in new[] { 1280, 960 })
                {
                    // Two windowed sizes are checked: 1280×720 and 960×540.
                    Screen.SetResolution(width, width == 1280 ? 720 : 540, FullScreenMode.Windowed);
                    // A realtime wait is needed because scaled waits would never finish with the
                    // time scale at zero.
                    yield return new WaitForSecondsRealtime(0.5f);
                    // This loop covers every GameLanguage value, not just the four listed in the
                    // revive pass.
                    foreach (GameLanguage language in Enum.GetValues(typeof(GameLanguage)))
                    {
                        GameLocalization.Select(language, false);
                        foreach (var role in HeroRoleCatalog.All)
                            for (int state = 0; state < 4; state++)
                            {
                                // An early yield break still runs the finally block, so time scale
                                // and enabled flags are restored.
                                if (!ui.DevelopmentSetMobileCombatTextFixture(role.Id, state)) { Fail("Mobile text fixture did not apply."); yield break; }
                                yield return null; yield return null; yield return new WaitForEndOfFrame();
                                // count adds to the sample total, and every frame that is not
                                // ready counts as one failure.
                                bool ready = ui.DevelopmentMobileCombatTextFrameReady(out int count);
                                checks++; frames++; samples += count;
                                if (!ready) failures++;
                                Capture($"mobile-{width}-{GameLocalization.Code(language)}-{role.Id}-{state}");
                            }
                    }
                }
            }
            finally
            {
                Time.timeScale = oldTime; game.enabled = oldGame; ui.enabled = oldUi;
                // The null check skips actors destroyed during the run, since Unity's equality
                // treats destroyed objects as null.
                for (int i = 0; i < actors.Length; i++) if (actors[i] != null) actors[i].enabled = enabledBefore[i];
            }
            Debug.Log($"[MobileCombatTextSmoke] passed={failures == 0 && runtimeErrors == 0} frames={frames} samples={samples} failures={failures} " +
                $"runtimeErrors={runtimeErrors} syntheticStates=True actualPlayerPrefsModified=False actualMobileDevice=False");
            // Quits with code 0 only when every frame was ready and no error was logged.
            if (failures != 0 || runtimeErrors != 0) Fail("Mobile combat text frame checks failed."); else Application.Quit(0);
        }
    }
}
