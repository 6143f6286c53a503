/*
 * Holds the nested case helpers the visual probe uses to check UI readouts during scripted
 * scenarios. Each helper gets its references from the caller and runs checks against game or UI
 * state. It folds each result into a passed flag with &=, so one failure sticks, then counts cases
 * and logs a tagged line. The warning helpers are coroutines that wait until a frame has rendered,
 * check and capture, then check again a frame later. The error counters tally error-level log
 * messages.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public sealed partial class BossOcclusionVisualProbe : MonoBehaviour
    {
        private sealed partial class DodgeBonusExpiryCases
        {
            public AscentGame game;
            public PlayerHero player;
            public AscentRuntimeUi ui;
            public bool consumeRune;
            public bool passed;
            public int cases;

            internal void RecordDodgeBonusCase (string stage, bool state, string expected, string launch = "")
            {
                bool localeState = ui.DevelopmentSurvivalBannerLocale (out string localeDetail);
                bool copyState = ui.SurvivalResultBannerLabel.Contains (expected) && ui.CombatEventLabel.Contains (expected);
                bool fixedDeltaInput = true;
                // The dash readout check runs only for the Nox role in a rune-consuming run, and
                // only in these three stages. In every other case fixedDeltaInput stays true and
                // cannot fail the case.
                if (consumeRune && player.Role.Id == HeroRoleId.Nox
                    && (stage == "AttackQueued" || stage == "ConsumedRune" || stage == "OrdinaryRune")) {
                    fixedDeltaInput = ui.DevelopmentDashAbilityReadoutReady (out string dashRouteProof);
                    Debug.Log (
                        $"[DodgeRuneAbilityCase] frame={Time.frameCount} stage={stage} " +
                        $"size={Screen.width}x{Screen.height} {dashRouteProof} passed={fixedDeltaInput} forcedRebuild=False");
                }
                // Ready needs all five conditions at once. For example, a correct state and copy
                // with a 15-pixel resting font still fails.
                bool ready = state && copyState && localeState && fixedDeltaInput && ui.SurvivalResultRestingFontPixels >= 16;
                // The &= keeps passed false once any case fails, while cases still counts every
                // call.
                passed &= ready;
                cases++;
                // The file name carries screen size, role and stage, so each resolution, role and
                // stage combination gets its own name.
                string artifact = Capture ($"DodgeBonus-{Screen.width}x{Screen.height}-{player.Role.Id}-{stage}.png");
                // Newlines in the banner label are replaced with '|' so this entry stays on one
                // log line.
                Debug.Log (
                    $"[DodgeBonusExpiryCase] stage={stage} role={player.Role.Id} frame={Time.frameCount} " +
                    $"size={Screen.width}x{Screen.height} sequence={player.LastSurvivalSequence} " +
                    $"ready={player.IsPerfectDodgeBonusReady} remaining={player.PerfectDodgeBonusRemaining:R} " +
                    $"health={player.Health:R} dodges={player.PerfectDodges} state={state} copy={copyState} {localeDetail} " +
                    $"canonical={ui.SurvivalResultBannerLabel.Replace ('\n', '|')} eventCopy={ui.CombatEventLabel} {launch}" +
                    $"passed={ready} productionCollision=True stagedArrivals=True fixedDeltaFixture=True path={artifact}");
            }
            /// <summary>
            /// True only for a non-null projectile whose Game is the game this case holds.
            /// </summary>
            internal bool IsGameRune (RuneProjectile value) => value != null && value.Game == game;
            internal bool IsMatchingGameRune (RuneProjectile value) => value != null && value.Game == game;
        }
        /// <summary>
        /// The four counters below each keep a separate errors tally. Their CountError signature
        /// fits Unity's Application.LogCallback delegate.
        /// </summary>
        private sealed class FirstErrorCounter
        {
            public int errors;
            internal void CountError (string message, string trace, LogType type)
            {
                // Counts only Error, Exception and Assert entries; Log and Warning entries leave
                // the tally unchanged.
                if (type is LogType.Error or LogType.Exception or LogType.Assert) errors++;
            }
        }
        private sealed class SecondErrorCounter
        {
            public int errors;
            internal void CountError (string message, string trace, LogType type)
            {
                if (type is LogType.Error or LogType.Exception or LogType.Assert) errors++;
            }
        }
        private sealed class ThirdErrorCounter
        {
            public int errors;
            internal void CountError (string message, string trace, LogType type)
            {
                if (type is LogType.Error or LogType.Exception or LogType.Assert) errors++;
            }
        }
        private sealed class FourthErrorCounter
        {
            public int errors;
            internal void CountError (string message, string trace, LogType type)
            {
                if (type is LogType.Error or LogType.Exception or LogType.Assert) errors++;
            }
        }
        private sealed class WarningStateCase
        {
            public bool passed;
            public AscentWorldUi ui;
            public EnemyAgent[] sources;
            public NetworkEnemyAction[] actions;
            public bool[] phases;
            public int cases;
            internal IEnumerator CaptureWarningState (string stage, EnemyAgent freshSource = null, bool anyFresh = false)
            {
                // Waiting a frame and then for end of frame lets the warning UI update and render
                // before it is checked and captured.
                yield return null;
                yield return new WaitForEndOfFrame ();
                passed &= ui.DevelopmentWarningTransitionReady (stage, sources, freshSource, anyFresh, actions, phases);
                cases++;
                Capture ($"WarningState-{stage}.png");
                yield return null;
                yield return new WaitForEndOfFrame ();
                // The second check runs one frame later with no fresh source and anyFresh false.
                // So each call adds two cases and can fail passed twice.
                passed &= ui.DevelopmentWarningTransitionReady (
                    stage + "-NextFrame", sources, null, false, actions, phases);
                cases++;
            }
        }
        private sealed class WarningTransitionCase
        {
            public Camera camera;
            public AscentGame game;
            public EnemyAgent[] sources;
            public bool passed;
            public AscentWorldUi ui;
            public int cases;
            internal void PlaceSourcesAroundPlayer ()
            {
                // Depth comes from a point one unit above the player, so the sources sit at the
                // same camera distance as that point.
                float depth = camera.WorldToViewportPoint (game.Player.transform.position + Vector3.up).z;
                for (int i = 0; i < sources.Length; i++) {
                    // Angles step by 120 degrees on a viewport circle of radius 1.2. For i = 0 the
                    // point is (1.7, 0.5), and for i = 1 it is about (-0.1, 1.54). Both lie
                    // outside the 0 to 1 viewport range. From i = 3 on, the angles repeat.
                    float angle = i * Mathf.PI * 2f / 3f;
                    // Subtracting Vector3.up undoes the one-unit lift used for the depth.
                    sources[i].transform.position =
                        camera.ViewportToWorldPoint (new Vector3 (0.5f + Mathf.Cos (angle) * 1.2f, 0.5f + Mathf.Sin (angle) * 1.2f, depth))
                        - Vector3.up;
                }
            }
            internal IEnumerator CaptureWarningTransition (string stage, EnemyAgent[] expected, EnemyAgent freshSource = null, bool anyFresh = false)
            {
                yield return null;
                yield return new WaitForEndOfFrame ();
                // Passing null actions and phases checks the transition against the expected
                // sources alone.
                passed &= ui.DevelopmentWarningTransitionReady (stage, expected, freshSource, anyFresh, null, null);
                cases++;
                Capture ($"WarningTransition-{stage}.png");
                yield return null;
                yield return new WaitForEndOfFrame ();
                passed &= ui.DevelopmentWarningTransitionReady (stage + "-NextFrame", expected, null, false, null, null);
                cases++;
            }
        }
        private sealed class RevivePromptCase
        {
            public AscentWorldUi ui;
            public int checks;
            internal bool CheckRevivePrompt (InputPromptScheme scheme, string expected)
            {
                // The check runs inside the scheme override, and its bool result is returned as
                // this method's result.
                return PcGamepadSupport.DevelopmentWithPromptScheme (scheme, () => {
                    ui.DevelopmentRefreshCompanionLabels ();
                    string prompt = AscentInputRouter.RescuePromptLabel (scheme);
                    // Passes only if the companion label carries the downed-Nox line with the
                    // rescue prompt for this scheme and the combat guide names the expected revive
                    // binding.
                    bool guideCarriesExpected =
                        ui.DevelopmentCompanionLabelContains (
                            $"쓰러짐 · 녹스\n{prompt} 길게 누르기 ·") &&
                        PcGamepadSupport.CombatGuide.Contains ($"소생: {expected}");
                    Debug.Log (
                        $"[RevivePromptCase] scheme={scheme} guideExpected={expected} " +
                        $"rescueExpected={prompt} " +
                        $"actual={AscentInputRouter.PromptLabel (RebindableAction.Revive, scheme)} " +
                        $"passed={guideCarriesExpected} syntheticBindingOverride=True physicalInput=False");
                    // checks counts only passing schemes; a failure is visible only through the
                    // return value and the log.
                    if (guideCarriesExpected) checks++;
                    return guideCarriesExpected;
                });
            }
            /// <summary>
            /// The non-short-circuit &amp; runs and logs all four schemes even after one fails. If
            /// no keyboard is present, the expected label falls back to "F".
            /// </summary>
            internal bool CheckRevivePrompts () =>
                CheckRevivePrompt (InputPromptScheme.KeyboardMouse, Keyboard.current?.fKey.displayName.ToUpperInvariant () ?? "F")
                & CheckRevivePrompt (InputPromptScheme.Xbox, "Y")
                & CheckRevivePrompt (InputPromptScheme.PlayStation, "△")
                & CheckRevivePrompt (InputPromptScheme.SteamDeck, "Y");
            /// <summary>
            /// Expects a remapped revive binding: P on keyboard, RB on Xbox, and R1 on PlayStation
            /// and Steam Deck.
            /// </summary>
            internal bool CheckAlternateRevivePrompts () =>
                CheckRevivePrompt (InputPromptScheme.KeyboardMouse, Keyboard.current?.pKey.displayName.ToUpperInvariant () ?? "P")
                & CheckRevivePrompt (InputPromptScheme.Xbox, "RB")
                & CheckRevivePrompt (InputPromptScheme.PlayStation, "R1")
                & CheckRevivePrompt (InputPromptScheme.SteamDeck, "R1");
        }
    }
}
