/*
 * Two coroutine fixtures drive real game objects through scripted boss and floor situations and
 * check what the UI shows, calling Fail and stopping at the first mismatch. The boss fixture
 * freezes the clock. It then walks every resolution, language, rune hero and seven result or
 * handoff steps, and compares each HUD label with the CombatHudText string for that case and with
 * its rect. The floor fixture checks command-line options and seeds the run. It prepares the boss
 * room, freezes the other actors, overrides input, background and colour settings, and hands
 * frame-by-frame work to PhaseTwoFloorScenario. A finally block undoes these changes before
 * bindings and colour are checked as restored. Both add to the shared checks counter, need
 * runtimeErrors to be zero, and quit with exit code 0 on success.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public sealed partial class LocalizationSmokeProbe : MonoBehaviour
    {
        /// <summary>
        /// Needs a game whose hero intro can finish and a UI holding the boss result popup and
        /// combat status labels; every failure path returns without quitting.
        /// </summary>
        private IEnumerator RunBossLocalizationFixture(AscentGame game, AscentRuntimeUi ui)
        {
            if (!DevelopmentStorageScope.ManualPlayReview)
            {
                Fail("Boss fixture requires isolated manual review.");
                yield break;
            }
            game.SelectHero(HeroRoleId.Lumi);
            // The deadline uses real time, so the 25-second limit still holds if the game changes
            // Time.timeScale.
            var deadline = Time.realtimeSinceStartup + 25f;
            while (game.IsHeroIntroPlaying && Time.realtimeSinceStartup < deadline)
            {
                yield return null;
            }
            // Player is checked as well because every step below reads its position.
            if (game.IsHeroIntroPlaying || game.Player == null)
            {
                Fail("Boss fixture intro timed out.");
                yield break;
            }
            // Freezing scaled time keeps live gameplay from moving between steps;
            // WaitForSecondsRealtime and frame yields still advance.
            Time.timeScale = 0f;
            foreach (var resolution in new[] { new Vector2Int(1280, 720), new Vector2Int(960, 540) })
            {
                Screen.SetResolution(resolution.x, resolution.y, FullScreenMode.Windowed);
                // Half a real second lets the window resize settle before labels are measured.
                yield return new WaitForSecondsRealtime(0.5f);
                foreach (GameLanguage language in Enum.GetValues(typeof(GameLanguage)))
                {
                    GameLocalization.Select(language, false);
                    foreach (var rune in new[] { HeroRoleId.Lumi, HeroRoleId.Bram, HeroRoleId.Nox })
                    {
                        // Steps 0 to 4 are rune results: 0 plain, 1 process, 2 pierce, 3 process
                        // and complete, 4 pierce and complete. Steps 5 and 6 are target handoffs,
                        // with the flag true at 5 and false at 6. Each resolution and language
                        // therefore yields 3 runes × 7 = 21 checks.
                        for (var step = 0; step < 7; step += 1)
                        {
                            string rendered;
                            if (step < 5)
                            {
                                var process = step == 1 || step == 3;
                                var pierce = step == 2 || step == 4;
                                var complete = step >= 3;
                                // The second hero is always Nox, and the same arguments go to the
                                // text builder so the expected string matches what the feedback
                                // shows.
                                CombatFeedback.PlayLocalBossRuneResult(rune, HeroRoleId.Nox, process, pierce, complete, game.Player.transform.position);
                                rendered = CombatHudText.RuneResultTitle(process, pierce, complete) + "\n" +
                                           CombatHudText.RuneResult(rune, HeroRoleId.Nox, process, pierce, complete);
                            }
                            else
                            {
                                CombatFeedback.PlayLocalBossTargetHandoff(step == 5, rune, game.Player.transform.position, step);
                                rendered = CombatHudText.RuneTargetHandoff(rune, step == 5);
                            }
                            // One frame plus end of frame lets the label update its text and
                            // layout before its generator and preferred height are read.
                            yield return null;
                            yield return new WaitForEndOfFrame();
                            var path = step < 5
                                ? "Safe Area/Boss Rune Result Popup/Result Label"
                                : "Safe Area/Combat Status/Accessible Combat Event";
                            // A missing path gives a null label through the null-conditional,
                            // which the check below reports as a failure.
                            var label = ui.transform.Find(path)?.GetComponent<LocalizedUiText>();
                            // For handoff steps, any child named "Result Label" is used instead,
                            // inactive ones included; First throws if none exists.
                            if (label == null && step >= 5)
                            {
                                label = ui.GetComponentsInChildren<LocalizedUiText>(true)
                                    .First(candidate => candidate.name == "Result Label");
                            }
                            // A label fails if it is hidden, differs from the expected string,
                            // still shows Hangul outside Korean, drops characters, or needs more
                            // than 1 unit of extra height than its rect.
                            if (label == null || !label.gameObject.activeInHierarchy || label.text != rendered ||
                                (language != GameLanguage.Korean && GameLocalization.HasHangul(label.RenderedText)) ||
                                label.cachedTextGenerator.characterCountVisible != label.RenderedText.Length ||
                                label.preferredHeight > label.rectTransform.rect.height + 1f)
                            {
                                Capture("boss-failed");
                                Fail("Boss label clipped or untranslated: " + language + " " + rune + " " + step + " " + label?.RenderedText + " chars=" + label?.cachedTextGenerator.characterCountVisible + "/" + label?.RenderedText.Length +
                                     " height=" + label?.preferredHeight + "/" + label?.rectTransform.rect.height);
                                yield break;
                            }
                            // Only result steps use the banner, so only they are checked for
                            // safe-area fit and framing.
                            if (step < 5 && (!ui.BossRuneResultBannerFits || !ui.BossRuneResultBannerFramed))
                            {
                                Fail("Boss result banner outside safe area.");
                                yield break;
                            }
                            checks += 1;
                            // Screenshots are taken once per resolution and language for Bram's
                            // pierce-and-complete result and for both Nox handoffs.
                            if ((rune == HeroRoleId.Bram && step == 4) || (rune == HeroRoleId.Nox && step >= 5))
                            {
                                Capture("boss-" + resolution.x + "-" + GameLocalization.Code(language) + "-" + step);
                            }
                        }
                    }
                }
            }
            // Any runtime error counted during the sweep fails the run, even if every label
            // passed.
            if (runtimeErrors != 0)
            {
                Fail("Boss localization runtime errors.");
                yield break;
            }
            Debug.Log("[BossLocalizationSmoke] passed=True checks=" + checks + " runtimeErrors=0 syntheticPresentation=True actualBossCombat=False actualPlayerPrefsModified=False");
            Application.Quit(0);
        }

        /// <summary>
        /// Needs explicit case and optional colour arguments. It changes shared settings only
        /// inside the try block, so the finally restores them on every exit from it.
        /// </summary>
        private IEnumerator RunPhaseTwoFloorFixture(AscentGame game)
        {
            var args = Environment.GetCommandLineArgs();
            // With no colour argument the name is null, and the current colour-vision mode is
            // kept.
            var mode = args.FirstOrDefault(value => value.StartsWith("-ascentPhaseTwoFloorColorVision=", StringComparison.Ordinal));
            var floorColorModeName = mode?.Substring("-ascentPhaseTwoFloorColorVision=".Length);
            if (floorColorModeName != null && floorColorModeName != "standard" &&
                floorColorModeName != "red-green" && floorColorModeName != "blue-yellow")
            {
                Fail("Phase-two floor color mode must be standard, red-green or blue-yellow.");
                yield break;
            }
            var floorCaseArg = args.FirstOrDefault(value => value.StartsWith(
                "-ascentPhaseTwoFloorCase=", StringComparison.Ordinal));
            // A missing case argument leaves scenario null, which fails the gate below.
            var scenario = floorCaseArg?.Substring("-ascentPhaseTwoFloorCase=".Length);
            // The case runs only under manual review, with no running network session, normal time
            // scale, no fixed capture step, and scenario "safe", "inside" or "escape".
            if (DevelopmentStorageScope.ManualPlayReview &&
                NetworkSessionLauncher.Active is not { IsRunning: true } &&
                Time.timeScale == 1f && Time.captureDeltaTime == 0f &&
                scenario is "safe" or "inside" or "escape")
            {
                // A fixed seed makes the start angle computed later the same on every run.
                game.SetRunSeed("740003");
            }
            else
            {
                Fail("Phase-two floor requires an explicit isolated live-clock case.");
                yield break;
            }
            game.SelectHero(HeroRoleId.Lumi);
            var deadline = Time.realtimeSinceStartup + 25f;
            while (game.IsHeroIntroPlaying && Time.realtimeSinceStartup < deadline)
            {
                yield return null;
            }
            if (game.IsHeroIntroPlaying || !game.DevelopmentPrepareBossHostMigration())
            {
                Fail("Phase-two floor room preparation failed.");
                yield break;
            }
            var world = FindFirstObjectByType<AscentWorldUi>();
            // The first RiftWarden among the enemies is taken as the boss.
            var boss = game.Enemies.FirstOrDefault(enemy => enemy.Archetype == EnemyArchetype.RiftWarden);
            var floor = game.GetComponent<EncounterObjectiveController>();
            var player = game.Player;
            if (world == null || boss == null || floor == null || player == null)
            {
                Fail("Phase-two floor actors missing.");
                yield break;
            }

            // Null entries are dropped first, so each saved enabled flag shares its index with its
            // actor for the restore in finally.
            var enemies = game.Enemies.Where(enemy => enemy != null).ToArray();
            var enemyStates = enemies.Select(enemy => enemy.enabled).ToArray();
            var companions = game.Companions.Where(companion => companion != null).ToArray();
            var companionStates = companions.Select(companion => companion.enabled).ToArray();
            var gameState = game.enabled;
            var inputSettings = InputSystem.settings;
            // Changes go to a copy of the input settings, so the original object is only swapped
            // back in, never modified.
            var ownedInputSettings = Instantiate(inputSettings);
            var background = Application.runInBackground;
            var bindingsBefore = AscentInputRouter.DevelopmentBindingOverridesSnapshot();
            var oldColor = AccessibilitySettings.ColorVision;
            // Validation above leaves "standard" as the only value reaching the default arm.
            var floorColor = floorColorModeName switch
            {
                null => oldColor,
                "red-green" => ColorVisionMode.RedGreenAssist,
                "blue-yellow" => ColorVisionMode.BlueYellowAssist,
                _ => ColorVisionMode.Standard
            };
            var frames = 0;
            var floorSamples = 0;
            var firstFrames = 0;
            var failures = 0;
            var movingSamples = 0;
            var previousSequence = 0;
            var healthBefore = 0f;
            var start = Vector3.zero;
            var complete = false;
            try
            {
                // If this fails, the finally still writes back the old colour mode.
                var safe = AccessibilitySettings.DevelopmentSetColorVisionForProbe(floorColor);
                if (!safe)
                {
                    Fail("Phase-two floor color preparation failed.");
                    yield break;
                }
                // Ignoring focus and running in the background keep routed input and frame updates
                // going when the window loses focus.
                ownedInputSettings.backgroundBehavior = InputSettings.BackgroundBehavior.IgnoreFocus;
                InputSystem.settings = ownedInputSettings;
                Application.runInBackground = true;
                // The boss stays enabled; all other enemies and companions are paused so only the
                // boss acts on the floor.
                foreach (var enemy in enemies)
                {
                    if (enemy != boss)
                    {
                        enemy.enabled = false;
                    }
                }
                foreach (var companion in companions)
                {
                    companion.enabled = false;
                }
                safe = floor.DevelopmentPreparePlayerSweepFloor(false);
                if (!safe)
                {
                    Fail("Phase-two floor hold failed.");
                    yield break;
                }
                boss.DevelopmentSetInvulnerable();
                boss.DevelopmentSetBossPhase(2);
                boss.DevelopmentHoldTimingProbe();
                deadline = Time.realtimeSinceStartup + 25f;
                // The probe waits for the boss presentation, arrival time and phase banner to
                // clear, with the same 25-second real-time limit.
                while ((game.IsBossPresentationPlaying || game.BossArrivalRemaining > 0f ||
                        world.BossPhaseBannerActive) && Time.realtimeSinceStartup < deadline)
                {
                    yield return null;
                }
                if (game.IsBossPresentationPlaying || game.BossArrivalRemaining > 0f ||
                    world.BossPhaseBannerActive)
                {
                    Fail("Phase-two floor arrival timeout.");
                    yield break;
                }
                // Disabling the game component stops its own per-frame updates while the scenario
                // drives the player directly.
                game.enabled = false;
                player.ClearTransientInput();
                // If RunSeed were 740003, 740003 % 360 = 203 degrees, giving a start near (-3.50,
                // 0, -1.48) at radius 3.8.
                var angle = game.RunSeed % 360 * Mathf.Deg2Rad;
                // The safe case starts at the origin; inside and escape start 3.8 units out along
                // the seeded angle.
                start = scenario == "safe"
                    ? Vector3.zero
                    : new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 3.8f;
                player.transform.position = start;
                // Health is recorded after positioning and before spawn protection ends, so the
                // scenario can compare damage against it.
                healthBefore = player.Health;
                game.DevelopmentEndSpawnProtection();
                var phaseTwo = new PhaseTwoFloorScenario { probe = this, game = game, world = world, boss = boss, floor = floor,
                    player = player, scenario = scenario, start = start, healthBefore = healthBefore, previousSequence = previousSequence };
                // The scenario runs while the input router has its routed player devices set up,
                // and it keeps its own counters.
                yield return AscentInputRouter.DevelopmentWithRoutedPlayerSweepDevices(phaseTwo.RunFloorProbe);
                // Counters are copied back only when the scenario returns normally; otherwise
                // complete stays false.
                frames = phaseTwo.frames; floorSamples = phaseTwo.floorSamples; firstFrames = phaseTwo.firstFrames; failures = phaseTwo.failures;
                movingSamples = phaseTwo.movingSamples; previousSequence = phaseTwo.previousSequence; complete = phaseTwo.complete;
            }
            finally
            {
                // The arrays are never changed after the snapshot, so IndexOf finds each actor's
                // saved flag; the boss was never disabled and is skipped.
                foreach (var enemy in enemies)
                {
                    if (enemy != boss)
                    {
                        enemy.enabled = enemyStates[Array.IndexOf(enemies, enemy)];
                    }
                }
                foreach (var companion in companions)
                {
                    companion.enabled = companionStates[Array.IndexOf(companions, companion)];
                }
                game.enabled = gameState;
                InputSystem.settings = inputSettings;
                Application.runInBackground = background;
                // The copy is destroyed only after the original settings are back in place.
                Destroy(ownedInputSettings);
                AccessibilitySettings.DevelopmentSetColorVisionForProbe(oldColor);
            }
            // Passing needs a completed scenario, no runtime errors, bindings equal to the earlier
            // snapshot, and the colour mode back to its value before the run.
            if (!complete || runtimeErrors != 0 ||
                AscentInputRouter.DevelopmentBindingOverridesSnapshot() != bindingsBefore ||
                AccessibilitySettings.ColorVision != oldColor)
            {
                Fail("Phase-two floor live guidance or damage control failed.");
                yield break;
            }
            // stationaryControl is reported true for the safe and inside cases and false only for
            // escape.
            Debug.Log(string.Format(
                          "[PhaseTwoFloorSmoke] passed=True case={0} language={1} frames={2} checks={3} ",
                          scenario, GameLocalization.Current, frames, checks) +
                      $"display={Screen.width}x{Screen.height} runtimeErrors=0 bindingsRestored=True colorRestored=True persistedColorWritten=False stationaryControl={scenario != "escape"} wholeExpeditionCertified=False");
            Application.Quit(0);
        }
    }
}
