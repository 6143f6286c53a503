/*
 * Runs scripted development probes for off-screen threat indicators, retaliation healing and the
 * revive prompt, each as a coroutine. Each probe stages enemies, the boss or the hero through
 * development hooks, waits whole frames plus end of frame so the UI reflects that state, then
 * reads UI readiness checks, captures screenshots through Capture and logs one tagged result line.
 * The off-screen and retaliation probes quit the application with 0 on pass and 71 otherwise,
 * while the revive probe stores its result in revivePromptPassed. The retaliation audit keeps its
 * pass flag, case count and error count in one RetaliationHealingProbeValues instance, whose Log
 * handler listens to Unity's log stream only while the audit runs.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Bririno.Ascent
{
    [DefaultExecutionOrder(-1000)]
    public sealed partial class BossOcclusionVisualProbe : MonoBehaviour
    {
        /// <summary>
        /// Holds the state of one retaliation-healing run: GateAudit folds each case into passed
        /// and cases, and Log counts error-level messages into errors. The run passes only with
        /// passed still true, exactly 30 cases and zero errors.
        /// </summary>
        private sealed class RetaliationHealingProbeValues
        {
            public PlayerHero player;
            public AscentRuntimeUi ui;
            public bool passed;
            public int cases, errors;

            /// <summary>
            /// Subscribed to Application.logMessageReceived for the duration of the audit. Warnings
            /// and plain logs are ignored, so only Error, Exception and Assert messages fail the
            /// run.
            /// </summary>
            public void Log(string message, string stackTrace, LogType type)
            {
                if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert) errors++;
            }

            /// <summary>
            /// One audited case: the caller's state must hold, and the expected copy must stand in
            /// both the result banner and the combat event, in the checked locale and at a resting
            /// size of at least 16 pixels. A failed case keeps the run failed.
            /// </summary>
            public void GateAudit(string stage, bool state, string expected, float before, float amount, int survivalBase)
            {
                // localeDetail is not judged here; it is only appended to the case log line so a
                // locale failure can be diagnosed.
                bool localeState = ui.DevelopmentSurvivalBannerLocale(out string localeDetail);
                bool copyState = ui.SurvivalResultBannerLabel.Contains(expected) && ui.CombatEventLabel.Contains(expected);
                bool ready = state && copyState && localeState && ui.SurvivalResultRestingFontPixels >= 16;
                passed &= ready;
                cases++;
                // The file name combines resolution, role id and stage, so captures from the two
                // resolutions and three roles do not share a name for the same stage.
                string artifact = Capture($"RetaliationHealing-{Screen.width}x{Screen.height}-{player.Role.Id}-{stage}.png");
                // The R format keeps floats round-trippable in the log, and newlines in the banner
                // become '|' so each case stays on a single log line.
                Debug.Log(
                    $"[RetaliationHealingCase] stage={stage} role={player.Role.Id} frame={Time.frameCount} " +
                    $"size={Screen.width}x{Screen.height} before={before:R} after={player.Health:R} amount={amount:R} " +
                    $"sequenceBefore={survivalBase} sequence={player.LastSurvivalSequence} outcome={player.LastSurvivalOutcome} " +
                    $"ready={player.IsPerfectDodgeBonusReady} state={state} copy={copyState} {localeDetail} " +
                    $"canonical={ui.SurvivalResultBannerLabel.Replace('\n', '|')} eventCopy={ui.CombatEventLabel} " +
                    $"passed={ready} path={artifact}");
            }
        }

        /// <summary>
        /// Spawns three warning enemies off screen, checks the indicators with three, then two,
        /// then zero threats, and quits with the result; mixed and lower select alternative
        /// placements, expected directions and capture names.
        /// </summary>
        static IEnumerator OffscreenThreatProbe(AscentGame game, bool mixed = false, bool lower = false)
        {
            var ui = FindFirstObjectByType<AscentWorldUi>();
            foreach (var enemy in game.Enemies)
                if (enemy != null) enemy.DevelopmentHoldTimingProbe();
            // Real-time wait, so the pause does not depend on the game's time scale.
            yield return new WaitForSecondsRealtime(2.2f);
            // Index order matters: positions, expected label arrays and expected direction arrays
            // all pair entries by this index, and index 1 (Charge) is the enemy removed for the
            // two-threat stage.
            var actions = new[] { NetworkEnemyAction.ChampionCross, NetworkEnemyAction.Charge, NetworkEnemyAction.Rune };
            var warnings = new List<EnemyAgent>();
            var primed = true;
            for (var index = 0; index < actions.Length; ++index)
            {
                var enemy = game.DevelopmentSpawnWarningEnemy(actions[index]);
                // A failed spawn clears primed but the loop continues; warnings then holds fewer
                // than three enemies, which also skips the removal step below.
                if (enemy == null)
                {
                    primed = false;
                    continue;
                }

                warnings.Add(enemy);
                // The enemy's own Update is disabled, and one frame passes before the development
                // priming calls are made.
                enemy.enabled = false;
                yield return null;
                // ChampionCross also needs the phase-two switch and the skill priming to both
                // return true.
                if (actions[index] == NetworkEnemyAction.ChampionCross) primed &= enemy.DevelopmentSetSpecialistPhaseTwo() && enemy.DevelopmentPrimeSpecialistSkillProbe();
                else if (actions[index] == NetworkEnemyAction.Charge) enemy.DevelopmentPrimeChargeWarningProbe();
                else enemy.DevelopmentPrimeRuneTimingProbe();
                // Priming counts only if the enemy actually reports the intended warning action.
                primed &= enemy.CurrentWarningAction == actions[index];
                // Lower puts all three at z = -8 with x 0, -4 and 4; mixed puts two at x = ±20 and
                // the rune enemy at z = 45; the default stacks them at x 20, 21 and 22.
                enemy.transform.position = lower
                    ? new Vector3(index == 0 ? 0f : index == 1 ? -4f : 4f, 1f, -8f)
                    : mixed
                    ? new Vector3(index == 0 ? 20f : index == 1 ? -20f : 0f, 1f, index == 2 ? 45f : 1.8f)
                    : new Vector3(20f + index, 1f, 1.8f);
            }

            yield return null;
            // One frame plus end of frame lets the world UI rebuild its indicators before they are
            // read and captured.
            yield return new WaitForEndOfFrame();
            // Mixed and lower layouts check each label against a direction at the same index,
            // while the default layout only checks that all three labels stack.
            var stackedReady = primed && (mixed || lower
                ? ui.DevelopmentOffscreenThreatDirectionsReady(new[] { "강화 십자 공격", "돌진", "룬 투사체" }, lower ? new[] { "아래", "왼쪽 아래", "오른쪽 아래" } : new[] { "오른쪽", "왼쪽", "위" })
                : ui.DevelopmentOffscreenThreatStackReady(new[] { "강화 십자 공격", "돌진", "룬 투사체" }));
            var stackedPath = BossOcclusionVisualProbe.Capture(lower ? "33-OffscreenWarning-Lower3.png" : mixed ? "31-OffscreenWarning-Mixed3.png" : "29-OffscreenWarning-Stack3.png");
            // Removing the middle enemy from both the game list and the scene leaves the first and
            // third, matching the two-entry expectations below.
            if (warnings.Count == 3)
            {
                warnings[1].DevelopmentHoldTimingProbe();
                game.Enemies.Remove(warnings[1]);
                Destroy(warnings[1].gameObject);
            }

            yield return null;
            yield return new WaitForEndOfFrame();
            var twoReady = mixed || lower
                ? ui.DevelopmentOffscreenThreatDirectionsReady(new[] { "강화 십자 공격", "룬 투사체" }, lower ? new[] { "아래", "오른쪽 아래" } : new[] { "오른쪽", "위" })
                : ui.DevelopmentOffscreenThreatStackReady(new[] { "강화 십자 공격", "룬 투사체" });
            var twoPath = BossOcclusionVisualProbe.Capture(lower ? "34-OffscreenWarning-Lower2.png" : mixed ? "32-OffscreenWarning-Mixed2.png" : "30-OffscreenWarning-Stack2.png");
            // Only enemies still in game.Enemies are removed, so the Charge enemy destroyed
            // earlier is skipped.
            foreach (var enemy in warnings)
                if (enemy != null && game.Enemies.Contains(enemy))
                {
                    enemy.DevelopmentHoldTimingProbe();
                    game.Enemies.Remove(enemy);
                    Destroy(enemy.gameObject);
                }

            yield return null;
            yield return new WaitForEndOfFrame();
            // The clear stage passes only when no indicator remains visible after every staged
            // enemy is gone.
            var cleared = ui.OffscreenThreatIndicatorsVisible == 0;
            var passed = stackedReady && twoReady && cleared;
            Debug.Log($"[{(lower ? "OffscreenWarningLowerSmoke" : mixed ? "OffscreenWarningMixedSmoke" : "OffscreenWarningStackSmoke")}] size={Screen.width}x{Screen.height} primed={primed} three={stackedReady} two={twoReady} cleared={cleared} paths={stackedPath}|{twoPath} passed={passed}");
            Application.Quit(passed ? 0 : 71);
        }

        /// <summary>
        /// Audits the boss retaliation against the hero for 2 resolutions × 3 roles × 3 pre-damage
        /// amounts: 0 checks an unprotected hit, while 1 and 12 check a dash that dodges the
        /// retaliation and heals up to 3% of max health.
        /// </summary>
        IEnumerator RetaliationHealingProbe(AscentGame game, EnemyAgent boss, FollowCamera rig)
        {
            var values = new RetaliationHealingProbeValues { player = game.Player };
            values.ui = FindFirstObjectByType<AscentRuntimeUi>();
            // Isolate the audit from unrelated Trio reward overlays.
            var objectiveController = FindFirstObjectByType<EncounterObjectiveController>();
            if (objectiveController != null) objectiveController.enabled = false;
            // The audit refuses to run without the runtime UI or while a boss floor hazard is
            // active, quitting with 71.
            if (values.ui == null || game.TryGetBossFloorHazard(out _, out _, out _))
            {
                Debug.LogError("[RetaliationHealingSmoke] missing UI or active floor passed=False");
                Application.Quit(71);
                yield break;
            }

            // Saved so the finally block can restore the capture delta that was set before the
            // audit.
            var previousFixedDelta = Time.captureDeltaTime;
            values.passed = true;
            values.cases = 0;
            values.errors = 0;
            // Subscribed before the try so the finally block always has a matching unsubscribe.
            Application.logMessageReceived += values.Log;
            try
            {
                // A fixed capture delta gives every frame the same deltaTime regardless of real
                // time, so the frame-counted waits and the 120-frame limit behave the same on each
                // run.
                Time.captureDeltaTime = 1f / 60f;
                // This deterministic audit owns hero movement.
                game.DevelopmentEndSpawnProtection();
                if (rig != null) rig.enabled = true;
                var resolutions = new[] { new Vector2Int(960, 540), new Vector2Int(1920, 1080) };
                for (var resolution = 0; resolution < resolutions.Length; ++resolution)
                {
                    var size = resolutions[resolution];
                    Screen.SetResolution(size.x, size.y, FullScreenMode.Windowed);
                    yield return new WaitForSecondsRealtime(0.7f);
                    // A resolution that did not apply fails the run but does not stop the
                    // remaining cases.
                    values.passed &= Screen.width == size.x && Screen.height == size.y;
                    var roles = new[] { HeroRoleId.Lumi, HeroRoleId.Bram, HeroRoleId.Nox };
                    for (var roleIndex = 0; roleIndex < roles.Length; ++roleIndex)
                    {
                        var role = roles[roleIndex];
                        var incomings = new[] { 1f, 12f, 0f };
                        for (var incomingIndex = 0; incomingIndex < incomings.Length; ++incomingIndex)
                        {
                            var incoming = incomings[incomingIndex];
                            // Keep this audit limited to the live boss-action,
                            // player-damage, and healing policy path.
                            boss.enabled = false;
                            boss.DevelopmentHoldTimingProbe();
                            // Each case restarts the run with the role's catalog entry, so
                            // counters such as DashesUsed and PerfectDodges start from the reset
                            // state.
                            values.player.ResetRun(HeroRoleCatalog.Get(role));
                            values.player.enabled = true;
                            values.player.transform.position = new Vector3(0f, 0f, -3f);
                            values.player.transform.forward = Vector3.forward;
                            values.player.SetVirtualMove(Vector2.zero);
                            yield return null;
                            if (incoming > 0f)
                            {
                                // The projectile spawns at the hero's chest height, and two frames
                                // let it land; the check below then expects the hero to be exactly
                                // incoming below max health.
                                EnemyProjectile.SpawnTuned(game, values.player.transform.position + Vector3.up * 0.45f, Vector3.forward, incoming, 10f, 0.5f);
                                yield return null;
                                yield return null;
                            }

                            var base_ = values.player.Health;
                            var damageBase = values.player.DamageTaken;
                            var survivalBase = values.player.LastSurvivalSequence;
                            // With MaxHealth 100 the cap is 3: incoming 1 gives requested 1 (the
                            // missing health), incoming 12 gives requested 3.
                            var cap = values.player.MaxHealth * 0.03f;
                            var requested = Mathf.Min(cap, values.player.MaxHealth - base_);
                            values.passed &= Mathf.Abs(values.player.MaxHealth - base_ - incoming) < 0.01f;
                            boss.DevelopmentPrimeBossActionTimingProbe(NetworkEnemyAction.BossRetaliation);
                            boss.enabled = true;
                            var actionSequence = boss.DevelopmentBossActionSequence;
                            var queuedDash = false;
                            // The loop ends as soon as the boss leaves BossRetaliation, or after
                            // 120 frames if it never does.
                            for (var frame = 0; frame < 120 && boss.DevelopmentBossAction == NetworkEnemyAction.BossRetaliation; ++frame)
                            {
                                // Queue after attackSequence exists but before
                                // ApplyBossAction.  The same Update consumes this
                                // dash and applies the action, exercising the real
                                // evasion-before-healing precedence without waiting
                                // on the exact boss cast boundary.
                                if (incoming > 0f && !queuedDash && boss.AttackTelegraphRemaining <= 0.1f)
                                {
                                    values.player.SetVirtualMove(Vector2.right);
                                    values.player.QueueVirtualDash();
                                    queuedDash = true;
                                    Debug.Log($"[RetaliationHealingInput] frame={Time.frameCount} attackSequence={actionSequence} remaining={boss.AttackTelegraphRemaining:R} queuedVirtualDash=True health={values.player.Health:R}");
                                }
                                yield return null;
                                yield return new WaitForEndOfFrame();
                                // Clearing the move after each frame means the rightward input
                                // lasts only for the frame in which the dash was queued.
                                values.player.SetVirtualMove(Vector2.zero);
                                Debug.Log($"[RetaliationHealingFrame] frame={Time.frameCount} attackSequence={actionSequence} remaining={boss.AttackTelegraphRemaining:R} action={boss.DevelopmentBossAction} playerHealth={values.player.Health:R} playerSequence={values.player.LastSurvivalSequence} protected={values.player.DevelopmentDashInvulnerable} travelling={values.player.IsDashing} position={values.player.transform.position.ToString("F4")} endOfFrame=True readOnly=True");
                            }

                            // Disabling the boss keeps it from starting another action while the
                            // outcome settles.
                            boss.enabled = false;
                            // DamageDealt/death checks for the game-owned projectile
                            // happen after the host Update that spawned it, so the
                            // ordinary fixed step is the earliest observed outcome.
                            yield return null;
                            yield return null;
                            yield return new WaitForEndOfFrame();
                            // A hit requires the boss to have left the retaliation, the game to
                            // record it as the latest hostile attack, and the hero's survival
                            // sequence to have advanced by exactly one for that action.
                            var hit = boss.DevelopmentBossAction != NetworkEnemyAction.BossRetaliation
                                && game.LatestHostileAttack.Action == NetworkEnemyAction.BossRetaliation
                                && values.player.LastSurvivalAction == NetworkEnemyAction.BossRetaliation
                                && values.player.LastSurvivalSequence == survivalBase + 1;
                            if (incoming == 0f)
                            {
                                // With a difficulty multiplier of 1.5 the expected loss is 30, and
                                // the expected copy formats it with "0.#".
                                var damage = 20f * boss.DifficultyMultiplier;
                                values.GateAudit("Unprotected", hit
                                    && values.player.LastSurvivalOutcome == NetworkSurvivalOutcome.Hit
                                    && Mathf.Abs(base_ - values.player.Health - damage) < 0.01f
                                    && values.player.TrinityRetaliationDodges == 0, $"체력 -{damage:0.#}", base_, damage, survivalBase);
                                // The unprotected case skips both reward stages, so it contributes
                                // one case instead of two.
                                continue;
                            }

                            var capped = incoming < cap;
                            string label = capped ? "Capped" : "FullReward";
                            // A rewarded dodge means one dash, one perfect dodge and one
                            // retaliation dodge, health up by exactly requested and no new damage
                            // taken.
                            var gate = hit
                                && queuedDash
                                && values.player.DashesUsed == 1
                                && values.player.PerfectDodges == 1
                                && values.player.TrinityRetaliationDodges == 1
                                && Mathf.Abs(values.player.Health - base_ - requested) < 0.01f
                                && Mathf.Approximately(values.player.DamageTaken, damageBase);
                            // The logged amount is the cap, not the requested heal, so for a
                            // capped case the two differ.
                            values.GateAudit(label, gate && values.player.IsPerfectDodgeBonusReady, "체력 최대 3% 회복", base_, cap, survivalBase);

                            // Sequence and health are recorded so the settle stage can prove that
                            // 100 later frames add no survival event and no extra healing.
                            var rewardSequence = values.player.LastSurvivalSequence;
                            var afterReward = values.player.Health;
                            for (var settle = 0; settle < 100; ++settle)
                            {
                                yield return null;
                            }

                            yield return new WaitForEndOfFrame();

                            // Only Nox is expected to still have the perfect-dodge bonus ready
                            // after settling, and the expected copy changes to match.
                            var expectedState = role == HeroRoleId.Nox;
                            values.GateAudit(label + "AfterBonus", gate
                                && values.player.LastSurvivalSequence == rewardSequence
                                && Mathf.Approximately(values.player.Health, afterReward)
                                && values.player.TrinityRetaliationDodges == 1
                                && values.player.IsPerfectDodgeBonusReady == expectedState, expectedState ? "체력 최대 3% 회복" : "회피 보너스 종료", base_, cap, survivalBase);
                        }
                    }
                }
            }
            finally
            {
                // Runs when the try block exits, leaving the boss idle, the hero without virtual
                // input, the capture delta restored and the log handler removed.
                boss.enabled = false;
                values.player.SetVirtualMove(Vector2.zero);
                Time.captureDeltaTime = previousFixedDelta;
                Application.logMessageReceived -= values.Log;
            }

            // Thirty cases are 2 resolutions × 3 roles × (2 stages for each of incoming 1 and 12
            // plus 1 unprotected) = 2 × 3 × 5.
            Debug.Log($"[RetaliationHealingSmoke] cases={values.cases}/30 errors={values.errors} passed={values.passed && values.cases == 30 && values.errors == 0} restoredDelta={Time.captureDeltaTime == previousFixedDelta} stagedActions=True fixedDeltaFixture=True naturalCombat=False network=False");
            Application.Quit((values.passed && values.cases == 30 && values.errors == 0) ? 0 : 71);
        }

        /// <summary>
        /// Checks revive prompts under default and rebound bindings, then checks that the companion
        /// label shows the active scheme's prompt, storing the result in revivePromptPassed.
        /// </summary>
        IEnumerator RevivePromptProbe(AscentGame game)
        {
            // The companion at index 1 is the probe target, so the list must hold at least two
            // companions.
            var companion = game.Companions[1];
            var values = new RevivePromptCase();
            values.ui = FindFirstObjectByType<AscentWorldUi>();
            if (values.ui == null)
            {
                Debug.LogError("[RevivePromptProbe] UI missing");
                yield break;
            }

            // Restore the dedicated probe target before reading stable UI copy.
            companion.RestoreCheckpoint(0f, downed: true);
            values.checks = 0;
            // Each call runs its check callback while the given keyboard and gamepad revive
            // bindings are in place and returns whether that check passed.
            var defaultRevive = AscentInputRouter.DevelopmentWithReviveBindings("<Keyboard>/f", "<Gamepad>/buttonNorth", values.CheckRevivePrompts);
            var reboundRevive = AscentInputRouter.DevelopmentWithReviveBindings("<Keyboard>/p", "<Gamepad>/rightShoulder", values.CheckAlternateRevivePrompts);
            values.ui.DevelopmentRefreshCompanionLabels();
            yield return null;
            yield return new WaitForEndOfFrame();
            // The label is checked after both binding scopes, against the prompt for whichever
            // control scheme is active.
            var promptPresented = values.ui.DevelopmentCompanionLabelContains(AscentInputRouter.RescuePromptLabel(PcGamepadSupport.ActiveScheme) + " 길게 누르기 ·");
            var path = Capture("11-ReboundAwareRevive.png");
            // Passing also requires exactly eight checks counted through the two callbacks.
            revivePromptPassed = defaultRevive && reboundRevive && promptPresented && values.checks == 8;
            Debug.Log($"[RevivePromptProbe] cases={values.checks}/8 defaults={defaultRevive} rebound={reboundRevive} restored={promptPresented} path={path} passed={revivePromptPassed}");
            // Leave the companion restored to full health, standing, once the probe ends.
            companion.RestoreCheckpoint(1f, downed: false);
        }
    }
}
