/*
 * Drives the game's pause menu, settings persistence, key and pad rebinding, controller
 * hot-plugging, rumble and touch input. Most tests start the player entry point in-process and
 * step EngineLoop frames, feeding input by queueing device state events that the game sees on the
 * next frames. The language test instead runs two separate player processes against one data
 * folder, so one start can read what the previous start saved. StartGame brings the game to hero
 * selection, and EnterCombat then waits on the real clock until the room is playable. Tests that
 * add devices or rebind restore them in finally, because PlayerPrefs, bindings and input devices
 * outlive a single test in this process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace Bririno.Ascent.Tests
{
    /// <summary>
    /// Pause, settings and accessibility (saved and read back), controllers, rumble and touch input,
    /// run through the game as the player starts it.
    /// </summary>
    public sealed class PauseSettingsControllerTests : EngineTest
    {
        /// <summary>Starts the game in-process the way the player does: every load method in order.</summary>
        private static (AscentGame game, AscentRuntimeUi ui) StartGame()
        {
            // Clearing STEAM_APPID in this process means each in-process start sees the same
            // environment whatever the shell exported; StartPlayer does the same for its child.
            Environment.SetEnvironmentVariable("STEAM_APPID", null);
            // The player starts with the test output folder as its base directory, which is where
            // the game's assemblies and resources sit beside the tests.
            UnityPlayer.Player.Start(AppContext.BaseDirectory);
            var game = Object.FindFirstObjectByType<AscentGame>();
            var ui = Object.FindFirstObjectByType<AscentRuntimeUi>();
            Assert.NotNull(game);
            Assert.NotNull(ui);
            // Both conditions are needed: hero selection means the game has loaded, and tests that
            // select UI buttons dereference EventSystem.current, which must exist by then. 120
            // frames is the ceiling before the test fails.
            RunUntil(() => game.ChoosingHero && EventSystem.current != null, 120);
            return (game, ui);
        }

        /// <summary>Starts the player process with the flags and the data folder; returns its exit code and output.</summary>
        private static (int code, string output) StartPlayer(string dataFolder, params string[] flags)
        {
            // UseShellExecute is left at its .NET default of false, which redirecting standard
            // output and error requires.
            var info = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // The player assembly is taken from this test's own output folder, unlike RunPlayer in
            // the probe tests, which walks up to the solution root.
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "UnityPlayer.dll"));
            info.ArgumentList.Add("-batchmode");
            foreach (var flag in flags)
            {
                info.ArgumentList.Add(flag);
            }
            // The caller's folder becomes the child's persistent data path, so two runs given the
            // same folder share saved preferences; the language test depends on this.
            info.Environment["UNITY_PERSISTENT_DATA_PATH"] = dataFolder;
            // The environment collection is a copy for the child, so removing the key here leaves
            // the test process's own environment unchanged.
            info.Environment.Remove("STEAM_APPID");
            using var process = Process.Start(info);
            // Both streams are drained asynchronously before waiting; reading them only after exit
            // could stall a child that fills a pipe buffer.
            var output = process.StandardOutput.ReadToEndAsync();
            var errors = process.StandardError.ReadToEndAsync();
            // The timeout is given in milliseconds, so 90000 is 90 s. On timeout the whole process
            // tree is killed before the test fails.
            if (!process.WaitForExit(90000))
            {
                process.Kill(true);
                Assert.Fail("the player did not quit within 90 s: " + string.Join(" ", flags));
            }
            // Output and errors are joined, so the callers' Contains checks match a line on either
            // stream.
            return (process.ExitCode, output.Result + errors.Result);
        }

        /// <summary>The int the preferences file on disk holds for the key.</summary>
        private static int SavedInt(string key)
        {
            // Reading the file rather than PlayerPrefs proves the value reached disk. Each key
            // maps to an object with an int property, and a missing key makes GetProperty throw
            // instead of returning a default.
            using var saved = System.Text.Json.JsonDocument.Parse(
                File.ReadAllText(Path.Combine(Application.persistentDataPath, "PlayerPrefs.json")));
            return saved.RootElement.GetProperty(key).GetProperty("int").GetInt32();
        }

        /// <summary>
        /// Inactive buttons are included so hidden pages can be searched; First throws if no button
        /// has the name.
        /// </summary>
        private static Button FindButton(AscentRuntimeUi ui, string name) =>
            ui.GetComponentsInChildren<Button>(true).First(button => button.name == name);

        /// <summary>
        /// The pressed state is held for heldFrames frames and then released with one more frame,
        /// so a default press spans three frames. The game can therefore see a press edge and then
        /// a release edge.
        /// </summary>
        private static void Press<TState>(InputDevice device, TState pressed, TState released, int heldFrames = 2)
            where TState : struct, IInputStateTypeInfo
        {
            InputSystem.QueueStateEvent(device, pressed);
            for (int frame = 0; frame < heldFrames; frame++)
            {
                EngineLoop.RunFrame();
            }
            InputSystem.QueueStateEvent(device, released);
            EngineLoop.RunFrame();
        }

        /// <summary>
        /// The default GamepadState has every button up and both sticks centred; WithButton sets
        /// only the one button.
        /// </summary>
        private static void PressButton(Gamepad pad, GamepadButton button) =>
            Press(pad, default(GamepadState).WithButton(button, true), default(GamepadState));

        /// <summary>
        /// KeyboardState(key) marks only that key down, and the default state releases it.
        /// </summary>
        private static void PressKey(Keyboard keyboard, Key key) =>
            Press(keyboard, new KeyboardState(key), default(KeyboardState));

        private static void EnterCombat(AscentGame game)
        {
            // Lumi is the fixed hero, so every combat test runs with the same role's attacks and
            // movement.
            game.SelectHero(HeroRoleId.Lumi);
            // The hero intro and the room transition run on the real clock.
            RunPaced(() => !game.ChoosingHero && !game.IsHeroIntroPlaying && !game.IsRoomTransitioning, 20);
        }

        // ---- (3) pause, settings and accessibility ----

        [Fact]
        public void LanguageChoiceIsSavedAndReadBackOnTheNextStart()
        {
            // A fresh GUID folder and a fresh profile name keep this run's saved language apart
            // from earlier runs and from the in-process tests' data.
            var data = Path.Combine(Path.GetTempPath(), "ascent-language-" + Guid.NewGuid().ToString("N"));
            var profile = "-ascentLanguageProfile=" + Guid.NewGuid().ToString("N");
            try
            {
                // The seed run stores a language choice. The read run, given the same folder and
                // profile, must then report es as a saved choice with sessionOnly=False.
                var seed = StartPlayer(data, "-ascentLanguagePersistence=seed", "-ascentManualPlayReview", profile);
                // The player's output is the failure message, so a non-zero exit shows its log.
                Assert.True(seed.code == 0, seed.output);
                var read = StartPlayer(data, "-ascentLanguagePersistence=read", "-ascentManualPlayReview", profile);
                Assert.True(read.code == 0, read.output);
                Assert.Contains("[LanguagePersistenceCaption] mode=read language=es sessionOnly=False", read.output);
            }
            finally
            {
                // The folder is removed recursively whether the assertions passed or not.
                Directory.Delete(data, true);
            }
        }

        [Fact]
        public void AnInvalidSavedLanguageFallsBackToTheDeviceLanguageAndIsLeftAsStored()
        {
            // The expected fallback is computed from the device language the same way the game
            // computes it.
            var fallback = GameLocalization.FromSystemLanguage(Application.systemLanguage);
            // A language other than the fallback is selected first; if the device reads Korean,
            // English is chosen. The assertion below can then pass only if startup itself switched
            // the language.
            GameLocalization.Select(fallback == GameLanguage.Korean ? GameLanguage.English : GameLanguage.Korean, false);
            // The stored value names no language, so startup cannot apply it.
            PlayerPrefs.SetString(GameLocalization.PreferenceKey, "invalid-language");
            PlayerPrefs.Save();
            try
            {
                StartGame();
                // Startup falls back to the device language but leaves the bad stored string in
                // place rather than overwriting it.
                Assert.Equal(fallback, GameLocalization.Current);
                Assert.Equal("invalid-language", PlayerPrefs.GetString(GameLocalization.PreferenceKey));
            }
            finally
            {
                // The key is deleted and Korean reselected so later tests start from the same
                // language.
                PlayerPrefs.DeleteKey(GameLocalization.PreferenceKey);
                PlayerPrefs.Save();
                GameLocalization.Select(GameLanguage.Korean, false);
            }
        }

        [Fact]
        public void PauseMenuButtonsPressedThroughTheEventSystemSaveUiSizeAndColourVision()
        {
            var (game, ui) = StartGame();
            var keyboard = InputSystem.AddDevice<Keyboard>();
            try
            {
                // On hero selection the menu opens over the screen without pausing a run.
                var pauseMenu = ui.transform.Find("Safe Area/Pause Modal Backdrop/Paused").gameObject;
                // Escape on hero selection opens the menu with no run in progress; up to 30 frames
                // are allowed for it to appear.
                PressKey(keyboard, Key.Escape);
                RunUntil(() => pauseMenu.activeInHierarchy, 30);

                // A development build's F8 controller strip names the screen it is on.
                var strip = ui.transform.Find("Safe Area/Controller Diagnostic Strip");
                // The strip starts hidden, and F8 toggles it both ways. While the pause menu is
                // up, its text carries the MENU screen tag.
                Assert.False(strip.gameObject.activeSelf);
                PressKey(keyboard, Key.F8);
                Assert.True(strip.gameObject.activeSelf);
                Assert.Contains("| MENU |", strip.GetComponentInChildren<Text>().text);
                PressKey(keyboard, Key.F8);
                Assert.False(strip.gameObject.activeSelf);

                // The UI size button cycles through three levels. From level 2 one press gives (2
                // + 1) % 3 = 0; from level 0 it gives 1.
                int level = UiScaleSettings.Level;
                EventSystem.current.SetSelectedGameObject(FindButton(ui, "UI Size").gameObject);
                PressKey(keyboard, Key.Enter);
                Assert.Equal((level + 1) % 3, UiScaleSettings.Level);
                // Saving is checked on disk under the scale key, not only in memory.
                Assert.Equal(UiScaleSettings.Level, SavedInt("ascent.ui.scale"));
                // The reference-resolution check comes after one frame has run since the size
                // change.
                EngineLoop.RunFrame();
                Assert.Equal(UiScaleSettings.ReferenceResolution, ui.GetComponent<CanvasScaler>().referenceResolution);

                // Confirming Pause Settings opens the page on which the Color Vision button
                // becomes active.
                EventSystem.current.SetSelectedGameObject(FindButton(ui, "Pause Settings").gameObject);
                PressKey(keyboard, Key.Enter);
                var colourVision = FindButton(ui, "Color Vision");
                Assert.True(colourVision.gameObject.activeInHierarchy);

                var mode = AccessibilitySettings.ColorVision;
                EventSystem.current.SetSelectedGameObject(colourVision.gameObject);
                PressKey(keyboard, Key.Enter);
                // Colour vision cycles through three modes in the same way as the UI size, and the
                // new mode is saved under its own key.
                var next = (ColorVisionMode)(((int)mode + 1) % 3);
                Assert.Equal(next, AccessibilitySettings.ColorVision);
                Assert.Equal((int)next, SavedInt("ascent.accessibility.colorVision"));
                // The preview images under the button must show at least one swatch in the Danger
                // colour of the newly chosen mode.
                var previews = colourVision.GetComponentsInChildren<Image>(true).Where(image => image.name.StartsWith("Meaning Preview")).ToArray();
                Assert.NotEmpty(previews);
                Assert.Contains(previews, image => image.color == AccessibilitySettings.SemanticColor(SemanticColorPurpose.Danger));

                // Settings open the shipped font notices as they are, not the load-failure line.
                FindButton(ui, "Font Notices").onClick.Invoke();
                // The panel must show the resource text exactly, so any substituted line fails the
                // equality.
                var body = ui.transform.Find("Safe Area/Font Notices Backdrop/Font Notices Panel")
                    .GetComponentsInChildren<Text>().First(text => text.name == "Original Font Notices");
                Assert.Equal(Resources.Load<TextAsset>("Fonts/FontNotices").text, body.text);
                Assert.Contains("SIL Open Font License", body.text);
            }
            finally
            {
                // The engine is reset before the keyboard is removed, so no game object is still
                // reading the device when it goes.
                EngineLoop.Reset();
                InputSystem.RemoveDevice(keyboard);
            }
        }

        [Fact]
        public void AKeyRebindIsSavedAndRestoredOnTheNextStartAndACorruptSaveFallsBackToDefaults()
        {
            StartGame();
            var keyboard = InputSystem.AddDevice<Keyboard>();
            try
            {
                string message = null;
                // The second argument false asks for a keyboard rebind, unlike the pad rebinds
                // below; the callback receives the outcome message.
                AscentInputRouter.BeginRebind(RebindableAction.Attack, false, result => message = result);
                Assert.True(AscentInputRouter.IsRebinding);
                PressKey(keyboard, Key.P);
                RunPaced(() => message != null, 5);
                // The prompt label reflects the new binding as soon as the rebind reports.
                Assert.Equal("P", AscentInputRouter.PromptLabel(RebindableAction.Attack, InputPromptScheme.KeyboardMouse));

                // The next start reads the saved override back.
                EngineLoop.Reset();
                StartGame();
                // False here means the saved override loaded as stored, without falling back to
                // defaults.
                Assert.False(AscentInputRouter.BindingsRecoveredOnLoad);
                Assert.Equal("P", AscentInputRouter.PromptLabel(RebindableAction.Attack, InputPromptScheme.KeyboardMouse));

                // Two actions on one key can't be restored: defaults apply, the stored text stays.
                var saved = PlayerPrefs.GetString("Ascent.InputBindingOverrides.v1");
                // Rewriting the stored P binding to left Shift puts Attack on the same key as
                // another action, so the stored set can no longer be restored.
                var duplicate = saved.Replace("<Keyboard>/p", "<Keyboard>/leftShift");
                PlayerPrefs.SetString("Ascent.InputBindingOverrides.v1", duplicate);
                EngineLoop.Reset();
                StartGame();
                // The duplicate forces a fallback: Attack gets neither P nor left Shift, and the
                // stored text is left byte for byte as written.
                Assert.True(AscentInputRouter.BindingsRecoveredOnLoad);
                Assert.NotEqual("P", AscentInputRouter.PromptLabel(RebindableAction.Attack, InputPromptScheme.KeyboardMouse));
                Assert.NotEqual("LEFT SHIFT", AscentInputRouter.PromptLabel(RebindableAction.Attack, InputPromptScheme.KeyboardMouse));
                Assert.Equal(duplicate, PlayerPrefs.GetString("Ascent.InputBindingOverrides.v1"));
            }
            finally
            {
                // Resetting bindings returns the defaults, so later tests see the default Attack
                // prompts.
                AscentInputRouter.ResetBindings();
                EngineLoop.Reset();
                InputSystem.RemoveDevice(keyboard);
            }
        }

        [Fact]
        public void AFailedSettingsSaveStaysPendingAndTheLatestValueIsReplayed()
        {
            int flushes = 0;
            bool failing = true;
            var written = new System.Collections.Generic.List<int>();
            // The flush delegate counts calls and throws while failing is true, which simulates a
            // full disk.
            var queue = new SettingsWriteQueue(() =>
            {
                flushes++;
                if (failing) throw new IOException("disk full");
            });

            // Each Write applies its value and then flushes. Write 1 adds 1 and flush 1 throws;
            // write 2 to the same key adds 2 and flush 2 throws. The key is held pending once,
            // with the exception's type name kept.
            Assert.False(queue.Write("ascent.ui.scale", () => written.Add(1)));
            Assert.True(queue.HasPending);
            Assert.Equal("IOException", queue.LastErrorType);
            Assert.False(queue.Write("ascent.ui.scale", () => written.Add(2)));
            Assert.Equal(1, queue.PendingCount);

            failing = false;
            // Retry replays only the latest value, adding 2 again, and flush 3 succeeds, giving 1,
            // 2, 2. With nothing pending, the second Retry returns true without flushing, so the
            // count stays at 3.
            Assert.True(queue.Retry());
            Assert.False(queue.HasPending);
            Assert.Equal(new[] { 1, 2, 2 }, written);
            Assert.Equal(string.Empty, queue.LastErrorType);
            Assert.True(queue.Retry());
            Assert.Equal(3, flushes);
        }

        [Fact]
        public void StoredValuesReadBackAreGuarded()
        {
            // NaN and infinity return the fallback of .18, while a finite 3 outside .05 to .4 is
            // clamped to .4.
            Assert.Equal(.18f, SettingsValueSafety.FiniteRange(float.NaN, .18f, .05f, .4f));
            Assert.Equal(.18f, SettingsValueSafety.FiniteRange(float.PositiveInfinity, .18f, .05f, .4f));
            Assert.Equal(.4f, SettingsValueSafety.FiniteRange(3f, .18f, .05f, .4f));

            // ClosestResolution returns an index into sizes.
            var sizes = new[] { new Vector2Int(1280, 720), new Vector2Int(1920, 1080), new Vector2Int(2560, 1440) };
            // A missing stored size is measured against the fallback (the desktop's size).
            Assert.Equal(1, SettingsValueSafety.ClosestResolution(sizes, 0, 0, new Vector2Int(1920, 1200)));
            // A stored size of int.MaxValue on both axes still resolves, to the largest entry,
            // index 2.
            Assert.Equal(2, SettingsValueSafety.ClosestResolution(sizes, int.MaxValue, int.MaxValue, Vector2Int.zero));

            // Interface size: phones get a physical boost, the largest level is capped, desktops get none.
            Assert.Equal(1.25f, UiScaleSettings.PhysicalBoost(1080f, 450f, true), 3);
            // With 600 and 600 and the phone flag set, the boost rises from the 1.25 above to
            // 1.45.
            Assert.Equal(1.45f, UiScaleSettings.PhysicalBoost(600f, 600f, true), 3);
            // At the ExtraLarge level on that phone, the factor equals MaximumCanvasFactor, the
            // cap.
            Assert.Equal(UiScaleSettings.MaximumCanvasFactor, UiScaleSettings.CanvasFactor(600f, 600f, true, UiScaleSettings.ExtraLarge), 3);
            // With the phone flag false, ExtraLarge gives 1.2 and no physical boost is added.
            Assert.Equal(1.2f, UiScaleSettings.CanvasFactor(1080f, 96f, false, UiScaleSettings.ExtraLarge), 3);
            // A second argument of 0 with the out-of-range level 9 still yields 1.2.
            Assert.Equal(1.2f, UiScaleSettings.CanvasFactor(1080f, 0f, true, 9), 3);
        }

        // ---- (9) controllers and touch ----

        [Fact]
        public void AGamepadAddedAtRunTimeMovesAndAttacksWithTheHeroAndOpensThePauseMenu()
        {
            var (game, ui) = StartGame();
            EnterCombat(game);
            var pad = InputSystem.AddDevice<Gamepad>();
            try
            {
                var start = game.Player.transform.position;
                // The stick is held fully right for 30 frames and then centred. The hero must
                // cover more than 0.5 units on the ground plane, and pad input switches prompts to
                // the Xbox scheme.
                InputSystem.QueueStateEvent(pad, new GamepadState { leftStick = new Vector2(1f, 0f) });
                for (int frame = 0; frame < 30; frame++)
                {
                    EngineLoop.RunFrame();
                }
                InputSystem.QueueStateEvent(pad, default(GamepadState));
                EngineLoop.RunFrame();
                var moved = game.Player.transform.position - start;
                Assert.True(new Vector2(moved.x, moved.z).magnitude > 0.5f, "hero moved " + moved);
                Assert.Equal(InputPromptScheme.Xbox, PcGamepadSupport.ActiveScheme);

                int attacks = game.Player.AttacksUsed;
                // The South button must register an attack within 30 frames.
                PressButton(pad, GamepadButton.South);
                RunUntil(() => game.Player.AttacksUsed > attacks, 30);

                // Start toggles pause both ways, and the pause menu is shown while the game is
                // paused.
                PressButton(pad, GamepadButton.Start);
                RunUntil(() => game.IsPaused, 30);
                Assert.True(ui.transform.Find("Safe Area/Pause Modal Backdrop/Paused").gameObject.activeInHierarchy);
                PressButton(pad, GamepadButton.Start);
                RunUntil(() => !game.IsPaused, 30);
            }
            finally
            {
                // The engine is reset before the pad is removed, as in the keyboard tests.
                EngineLoop.Reset();
                InputSystem.RemoveDevice(pad);
            }
        }

        [Fact]
        public void UnpluggingTheActivePadMidCombatPausesWithANoticeButASparePadLeavingDoesNot()
        {
            var (game, ui) = StartGame();
            EnterCombat(game);
            var pad = InputSystem.AddDevice<Gamepad>();
            var spare = InputSystem.AddDevice<Gamepad>();
            var notice = ui.transform.Find("Safe Area/Controller Connection Notice");
            try
            {
                // Pressing North makes this pad the active one; the spare pad is never pressed.
                PressButton(pad, GamepadButton.North);
                Assert.True(PcGamepadSupport.IsGamepadActive);
                int disconnects = PcGamepadSupport.GamepadDisconnects;

                // Removing a pad that was never used changes neither the disconnect count nor the
                // pause state.
                InputSystem.RemoveDevice(spare);
                EngineLoop.RunFrame();
                Assert.Equal(disconnects, PcGamepadSupport.GamepadDisconnects);
                Assert.False(game.IsPaused);

                // Losing the active pad mid-combat counts one disconnect, waits for a reconnect,
                // returns prompts to keyboard and mouse, pauses, and shows the notice.
                InputSystem.RemoveDevice(pad);
                EngineLoop.RunFrame();
                Assert.Equal(disconnects + 1, PcGamepadSupport.GamepadDisconnects);
                Assert.True(PcGamepadSupport.IsGamepadReconnectPending);
                Assert.Equal(InputPromptScheme.KeyboardMouse, PcGamepadSupport.ActiveScheme);
                Assert.True(game.IsPaused);
                Assert.True(notice.gameObject.activeInHierarchy);

                // Re-adding the same device ends the wait and restores the Xbox scheme, and the
                // notice title changes to its reconnect text.
                InputSystem.AddDevice(pad);
                EngineLoop.RunFrame();
                Assert.False(PcGamepadSupport.IsGamepadReconnectPending);
                Assert.Equal(InputPromptScheme.Xbox, PcGamepadSupport.ActiveScheme);
                Assert.Equal("컨트롤러 재연결", notice.Find("Connection Title").GetComponent<Text>().text);
            }
            finally
            {
                EngineLoop.Reset();
                // The pad is removed again here because it was re-added during the test.
                InputSystem.RemoveDevice(pad);
                InputSystem.RemoveDevice(spare);
            }
        }

        [Fact]
        public void PromptGlyphsFollowThePadFamilyAndAPadRebindThatIgnoresTheKeyboard()
        {
            StartGame();
            var keyboard = InputSystem.AddDevice<Keyboard>();
            var pad = InputSystem.AddDevice<Gamepad>();
            try
            {
                // The default Attack and Dash glyphs differ per pad family; PlayStation uses
                // symbols where Xbox uses letters.
                Assert.Equal("A", AscentInputRouter.PromptLabel(RebindableAction.Attack, InputPromptScheme.Xbox));
                Assert.Equal("×", AscentInputRouter.PromptLabel(RebindableAction.Attack, InputPromptScheme.PlayStation));
                Assert.Equal("○", AscentInputRouter.PromptLabel(RebindableAction.Dash, InputPromptScheme.PlayStation));

                string message = null;
                // True asks for a pad rebind, so the K press that follows is ignored and the
                // rebind stays open until a pad button arrives.
                AscentInputRouter.BeginRebind(RebindableAction.Attack, true, result => message = result);
                PressKey(keyboard, Key.K);
                Assert.True(AscentInputRouter.IsRebinding);
                PressButton(pad, GamepadButton.RightShoulder);
                RunPaced(() => message != null, 5);

                Assert.Equal("RB", AscentInputRouter.PromptLabel(RebindableAction.Attack, InputPromptScheme.Xbox));
                Assert.Equal("R1", AscentInputRouter.PromptLabel(RebindableAction.Attack, InputPromptScheme.PlayStation));
                // Steam Deck prompts show the same shoulder label as PlayStation.
                Assert.Equal("R1", AscentInputRouter.PromptLabel(RebindableAction.Attack, InputPromptScheme.SteamDeck));
                Assert.NotEqual("K", AscentInputRouter.PromptLabel(RebindableAction.Attack, InputPromptScheme.KeyboardMouse));
                // Pressing North makes the pad active, so the combat guide is written with pad
                // labels and shows the rebound Attack.
                PressButton(pad, GamepadButton.North);
                Assert.Contains("공격: RB", PcGamepadSupport.CombatGuide);
            }
            finally
            {
                AscentInputRouter.ResetBindings();
                EngineLoop.Reset();
                InputSystem.RemoveDevice(keyboard);
                InputSystem.RemoveDevice(pad);
            }
        }

        [Fact]
        public void APadRebindToAButtonAnotherActionUsesIsRefusedWhateverThePadIsCalled()
        {
            StartGame();
            // A real controller's device path names its own layout, not "Gamepad".
            var pad = InputSystem.AddDevice<Gamepad>("XInputControllerWindows");
            try
            {
                string message = null;
                AscentInputRouter.BeginRebind(RebindableAction.Attack, true, result => message = result);
                // East is Dash's default button (the PlayStation circle above), so assigning it to
                // Attack is refused, the message names the conflict, and Attack keeps A.
                PressButton(pad, GamepadButton.East);
                RunPaced(() => message != null, 5);

                Assert.StartsWith("대시에 사용 중", message);
                Assert.Equal("A", AscentInputRouter.PromptLabel(RebindableAction.Attack, InputPromptScheme.Xbox));
            }
            finally
            {
                AscentInputRouter.ResetBindings();
                EngineLoop.Reset();
                InputSystem.RemoveDevice(pad);
            }
        }

        [Fact]
        public void RumbleGoesToTheActivePadOnlyAndStopsWithinHalfASecond()
        {
            var (game, _) = StartGame();
            EnterCombat(game);
            // The probe pads count the commands they receive and report whether their motors are
            // stopped.
            var pad = InputSystem.AddDevice<AscentRumbleProbeGamepad>();
            var spare = InputSystem.AddDevice<AscentRumbleProbeGamepad>();
            try
            {
                PressButton(pad, GamepadButton.North);
                int spareCommands = spare.Commands;
                // A pulse asked for 5 s must still stop within the 0.3 to 0.8 s window checked
                // below, and the spare pad receives no command.
                PcGamepadSupport.Pulse(1f, 1f, 5f);
                Assert.False(pad.IsStopped);
                Assert.Equal(spareCommands, spare.Commands);

                var clock = Stopwatch.StartNew();
                // Frames run with 5 ms sleeps so the stop is measured on the real clock, with a 2
                // s ceiling before failing.
                while (!pad.IsStopped && clock.Elapsed < TimeSpan.FromSeconds(2))
                {
                    EngineLoop.RunFrame();
                    Thread.Sleep(5);
                }
                Assert.True(pad.IsStopped);
                Assert.InRange(clock.Elapsed.TotalSeconds, 0.3, 0.8);

                // Unplugging a rumbling pad stops its motors at once.
                PcGamepadSupport.Pulse(1f, 1f, .4f);
                Assert.False(pad.IsStopped);
                // Stopping on removal is checked before any frame runs, so the unplug itself must
                // send the stop.
                InputSystem.RemoveDevice(pad);
                Assert.True(pad.IsStopped);
                Assert.Equal(spareCommands, spare.Commands);
            }
            finally
            {
                EngineLoop.Reset();
                InputSystem.RemoveDevice(pad);
                InputSystem.RemoveDevice(spare);
            }
        }

        [Fact]
        public void TouchControlsMoveTheHeroAtNoMoreThanFullTiltAndAreDroppedWhilePaused()
        {
            var (game, _) = StartGame();
            EnterCombat(game);
            // The touch controls are bound to the same hero object the game drives.
            var touch = Object.FindFirstObjectByType<MobileCombatInput>();
            Assert.Same(game.Player, touch.Player);

            // The stick is held for 20 frames and then released for 20 more so the hero comes to
            // rest. The distance is measured on the ground plane only.
            float Walk(Vector2 stick)
            {
                var start = game.Player.transform.position;
                touch.SetMove(stick);
                for (int frame = 0; frame < 20; frame++)
                {
                    EngineLoop.RunFrame();
                }
                touch.SetMove(Vector2.zero);
                for (int frame = 0; frame < 20; frame++)
                {
                    EngineLoop.RunFrame();
                }
                var moved = game.Player.transform.position - start;
                return new Vector2(moved.x, moved.z).magnitude;
            }

            float fullTilt = Walk(new Vector2(1f, 0f));
            Assert.True(fullTilt > 0.5f, "hero moved " + fullTilt);
            // A stick of (3, 4) has length 5 but is stored at length 1, so touch input never
            // exceeds full tilt.
            touch.SetMove(new Vector2(3f, 4f));
            Assert.Equal(1f, touch.Move.magnitude, 3);
            // A stick of (-4, 0) is clamped the same way, so it covers the full-tilt distance to
            // one decimal.
            Assert.Equal(fullTilt, Walk(new Vector2(-4f, 0f)), 1);

            int attacks = game.Player.AttacksUsed;
            touch.Attack();
            RunUntil(() => game.Player.AttacksUsed > attacks, 30);

            // An attack and a move given while paused must be dropped: after unpausing and ten
            // frames, no attack has been counted.
            game.TogglePause();
            attacks = game.Player.AttacksUsed;
            touch.Attack();
            touch.SetMove(new Vector2(0f, 1f));
            game.TogglePause();
            for (int frame = 0; frame < 10; frame++)
            {
                EngineLoop.RunFrame();
            }
            Assert.Equal(attacks, game.Player.AttacksUsed);
        }
    }
}
