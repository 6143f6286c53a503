/*
 * Runs a staged rune-projectile scenario on the local hero and ends the application with an exit
 * code that reports pass or fail. For each of two window sizes and three hero roles, it downs and
 * revives the hero, grants a party shield, then fires tuned enemy projectiles across five stages:
 * revive-protected, protection expired, shielded, shield expired and unprotected hit. The nested
 * probe object carries the shared state: it counts log errors through Unity's log callback, and
 * its Check method folds each stage verdict into one pass flag and counts cases. The run passes
 * only with 30 cases, no logged errors and every check true. A separate static class maps a boss
 * phase number to a pair of colors.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public sealed partial class BossOcclusionVisualProbe : MonoBehaviour
    {
        private sealed partial class RuneProtectionProbe
        {
            /// <summary>
            /// Hero that every case resets and reuses, so each role's cases run on this one object.
            /// </summary>
            public PlayerHero player;
            public AscentRuntimeUi ui;
            /// <summary>
            /// Starts as whether the UI was found; later steps only AND into it, so one false makes
            /// the whole run fail.
            /// </summary>
            public bool passed;
            public int cases, errors;
            /// <summary>
            /// Hooked to Application.logMessageReceived for the whole run; errors, exceptions and
            /// failed asserts each add one, and any nonzero count fails the run.
            /// </summary>
            public void OnLog(string message, string stackTrace, LogType type)
            {
                if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert) errors++;
            }

            /// <summary>
            /// Records one staged case for the current hero and size, with a capture of the frame.
            /// A failed case keeps the run failed, and cases still grows.
            /// </summary>
            public void Check(string stage, bool state)
            {
                passed &= state;
                cases++;
                // The capture name includes size, role and stage, so each of the 30 cases gets its
                // own file name.
                string artifact = Capture($"RuneProtection-{Screen.width}x{Screen.height}-{player.Role.Id}-{stage}.png");
                Debug.Log(
                    $"[RuneProtectionCase] stage={stage} role={player.Role.Id} frame={Time.frameCount} " +
                    $"size={Screen.width}x{Screen.height} health={player.Health:R} outcome={player.LastSurvivalOutcome} " +
                    $"sequence={player.LastSurvivalSequence} banner={ui.SurvivalResultBannerLabel.Replace('\n', '|')} " +
                    $"eventCopy={ui.CombatEventLabel} passed={state} path={artifact}");
            }
        }

        private static IEnumerator RunRuneProtectionProbe(AscentGame game, FollowCamera rig)
        {
            // State lives on a probe object rather than in locals so the log callback and Check
            // can update it while the coroutine is suspended between frames.
            var probe = new RuneProtectionProbe();
            probe.player = game.Player;
            probe.ui = FindFirstObjectByType<AscentRuntimeUi>();
            // Saved so the finally block can restore the fixed capture step that is set for the
            // run.
            float previousCaptureDelta = Time.captureDeltaTime;
            probe.passed = probe.ui != null;
            probe.cases = 0;
            probe.errors = 0;
            // Subscribed before the try so the finally block can always unsubscribe it.
            Application.logMessageReceived += probe.OnLog;
            try
            {
                // A fixed step of 1/60 s per frame makes the frame-count waits below cover a set
                // span of game time, so 90 frames is 1.5 s.
                Time.captureDeltaTime = 1f / 60f;
                game.DevelopmentEndSpawnProtection();
                if (rig != null) rig.enabled = true;

                Vector2Int[] resolutions = { new Vector2Int(1280, 720), new Vector2Int(960, 540) };
                foreach (Vector2Int resolution in resolutions)
                {
                    Screen.SetResolution(resolution.x, resolution.y, FullScreenMode.Windowed);
                    // Real-time wait gives the window time to take the new size; the next line
                    // fails the run if it did not.
                    yield return new WaitForSecondsRealtime(0.7f);
                    probe.passed &= Screen.width == resolution.x && Screen.height == resolution.y;

                    HeroRoleId[] roles = { HeroRoleId.Lumi, HeroRoleId.Bram, HeroRoleId.Nox };
                    foreach (HeroRoleId role in roles)
                    {
                        PlayerHero player = probe.player;
                        player.ResetRun(HeroRoleCatalog.Get(role));
                        player.enabled = true;
                        player.transform.position = new Vector3(0f, 0f, -6f);
                        player.SetVirtualMove(Vector2.zero);
                        // Twice max health is enough damage to down the hero from any health, so
                        // Revive always starts from the downed state.
                        player.TakeDamage(player.MaxHealth * 2f);
                        player.Revive();
                        player.GrantPartyShield(1.5f);

                        // After revive the hero is expected to be up, protected and at 55% of max
                        // health, for example 55 when max health is 100.
                        bool revivedProtected = !player.IsDowned && player.IsReviveProtected
                            && Mathf.Abs(player.Health - player.MaxHealth * 0.55f) < 0.01f;
                        float healthBefore = player.Health;
                        int perfectDodges = player.PerfectDodges;
                        int hitResolutions = EnemyProjectile.DevelopmentLocalPlayerHitResolutions;
                        int dodgeResolutions = EnemyProjectile.DevelopmentLocalPlayerDodgeResolutions;

                        // Two frames per shot lets each projectile travel and resolve before the
                        // next spawns and before the counters are read.
                        for (int shot = 0; shot < 2; shot++)
                        {
                            EnemyProjectile.SpawnTuned(game, player.transform.position + Vector3.up * 0.45f, Vector3.forward, 12f, 10f, 0.5f);
                            yield return null;
                            yield return null;
                        }
                        yield return new WaitForEndOfFrame();
                        // While revive protection is active, both shots are expected to count as
                        // dodge resolutions (+2), with no health loss, no perfect dodge and no hit
                        // resolution.
                        probe.Check("Protected",
                            revivedProtected
                            && Mathf.Approximately(healthBefore, player.Health)
                            && player.PerfectDodges == perfectDodges
                            && player.LastSurvivalOutcome == NetworkSurvivalOutcome.ReviveProtected
                            && player.LastSurvivalAction == NetworkEnemyAction.Rune
                            && EnemyProjectile.DevelopmentLocalPlayerDodgeResolutions == dodgeResolutions + 2
                            && EnemyProjectile.DevelopmentLocalPlayerHitResolutions == hitResolutions
                            && probe.ui.CombatEventLabel.Contains("소생 보호")
                            && probe.ui.SurvivalResultBannerLabel.Contains("소생 보호 · 룬 투사체")
                            && !probe.ui.SurvivalResultBannerLabel.Contains("완벽 회피"));

                        // Recorded so the expiry stage can prove that the end of protection did
                        // not record a new survival event.
                        int survivalSequence = player.LastSurvivalSequence;
                        // Waits for both revive protection and guarding to end, capped at 90
                        // frames; if they outlast the cap, the check below fails instead of
                        // hanging.
                        for (int frame = 0; frame < 90 && (player.IsReviveProtected || player.IsGuarding); frame++)
                            yield return null;
                        // One extra frame plus end of frame lets the UI show the expiry text
                        // before it is checked.
                        yield return null;
                        yield return new WaitForEndOfFrame();
                        probe.Check("ProtectionExpired",
                            !player.IsReviveProtected
                            && !player.IsGuarding
                            && player.IsPartyShielded
                            && player.LastSurvivalSequence == survivalSequence
                            && player.PerfectDodges == perfectDodges
                            && probe.ui.SurvivalResultBannerLabel.Contains("소생 보호 종료")
                            && probe.ui.SurvivalResultBannerLabel.Contains("직전 피해 없음"));

                        // Health is re-baselined here because the protected stage compares against
                        // the post-revive value.
                        healthBefore = player.Health;
                        for (int shot = 0; shot < 2; shot++)
                        {
                            EnemyProjectile.SpawnTuned(game, player.transform.position + Vector3.up * 0.45f, Vector3.forward, 12f, 10f, 0.5f);
                            yield return null;
                            yield return null;
                        }
                        yield return new WaitForEndOfFrame();
                        // With the shield still up, two hits are expected to remove 15.6 in total,
                        // 7.8 each, against 12 for the unshielded hit later. Hit resolutions rise
                        // by 2 from the start baseline, while dodge resolutions stay at +2.
                        probe.Check("Shielded",
                            Mathf.Abs(healthBefore - player.Health - 15.6f) < 0.01f
                            && player.PerfectDodges == perfectDodges
                            && player.LastSurvivalOutcome == NetworkSurvivalOutcome.Shielded
                            && player.LastSurvivalAction == NetworkEnemyAction.Rune
                            && EnemyProjectile.DevelopmentLocalPlayerHitResolutions == hitResolutions + 2
                            && EnemyProjectile.DevelopmentLocalPlayerDodgeResolutions == dodgeResolutions + 2
                            && probe.ui.SurvivalResultBannerLabel.Contains("방어막 유지")
                            && probe.ui.CombatEventLabel.Contains("체력 -7.8")
                            && !probe.ui.SurvivalResultBannerLabel.Contains("소생 보호"));

                        survivalSequence = player.LastSurvivalSequence;
                        // Waits for the party shield to lapse, again capped at 90 frames so a
                        // shield that never ends fails the check instead of stalling.
                        for (int frame = 0; frame < 90 && player.IsPartyShielded; frame++)
                            yield return null;
                        yield return null;
                        yield return new WaitForEndOfFrame();
                        probe.Check("ShieldExpired",
                            !player.IsPartyShielded
                            && player.LastSurvivalSequence == survivalSequence
                            && player.PerfectDodges == perfectDodges
                            && probe.ui.SurvivalResultBannerLabel.Contains("방어막 종료")
                            && !probe.ui.SurvivalResultBannerLabel.Contains("방어막 유지"));

                        healthBefore = player.Health;
                        // A single shot with no protection or shield left: the check expects a
                        // loss of exactly 12, the hero still up, hit resolutions at +3 in total,
                        // and no projectile left in the scene.
                        EnemyProjectile.SpawnTuned(game, player.transform.position + Vector3.up * 0.45f, Vector3.forward, 12f, 10f, 0.5f);
                        yield return null;
                        yield return null;
                        yield return new WaitForEndOfFrame();
                        probe.Check("UnprotectedHit",
                            Mathf.Abs(healthBefore - player.Health - 12f) < 0.01f
                            && !player.IsDowned
                            && player.PerfectDodges == perfectDodges
                            && player.LastSurvivalOutcome == NetworkSurvivalOutcome.Hit
                            && player.LastSurvivalAction == NetworkEnemyAction.Rune
                            && EnemyProjectile.DevelopmentLocalPlayerHitResolutions == hitResolutions + 3
                            && EnemyProjectile.DevelopmentLocalPlayerDodgeResolutions == dodgeResolutions + 2
                            && probe.ui.SurvivalResultBannerLabel.Contains("피격 · 룬 투사체")
                            && probe.ui.CombatEventLabel.Contains("체력 -12")
                            && !probe.ui.SurvivalResultBannerLabel.Contains("방어막")
                            && FindObjectsByType<EnemyProjectile>(FindObjectsSortMode.None).Length == 0);
                    }
                }
            }
            finally
            {
                // Runs whether the iteration ends normally or by an exception, so the capture step
                // and log hook are put back.
                Time.captureDeltaTime = previousCaptureDelta;
                Application.logMessageReceived -= probe.OnLog;
            }

            // The expected count is 2 sizes × 3 roles × 5 stages = 30; a missing or extra case
            // fails the run even when every check held.
            bool succeeded = probe.passed && probe.cases == 30 && probe.errors == 0;
            // The values after passed are literal text, not computed.
            Debug.Log(string.Format("[RuneProtectionProbe] cases={0}/30 errors={1} passed={2} productionCollision=True stagedReviveAndShield=True network=False", probe.cases, probe.errors, succeeded));
            // Exit code 0 on success and 71 on any failure, so an external runner can tell the
            // outcomes apart.
            Application.Quit(succeeded ? 0 : 71);
        }
    }

    /// <summary>Boss action colors per phase.</summary>
    public static class BossPhasePresentation
    {
        /// <summary>
        /// Phase 3 and above share one color and phase 2 has its own; every other value, including
        /// 0 and negatives, falls to the phase-1 color.
        /// </summary>
        public static Color Primary(int phase)
        {
            return phase >= 3
                ? new Color(1f, 0.18f, 0.1f)
                : phase == 2 ? new Color(0.72f, 0.24f, 1f) : new Color(1f, 0.2f, 0.5f);
        }

        /// <summary>
        /// Uses the same phase bands as Primary, so the two colors for a phase always change
        /// together.
        /// </summary>
        public static Color Secondary(int phase)
        {
            return phase >= 3
                ? new Color(1f, 0.68f, 0.16f)
                : phase == 2 ? new Color(0.26f, 0.72f, 1f) : new Color(1f, 0.62f, 0.82f);
        }
    }
}
