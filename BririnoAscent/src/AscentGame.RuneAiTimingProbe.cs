/*
 * Runs a development-only timing check for the RuneCaster enemy's natural AI attack and then quits
 * the application with a pass or fail exit code. For each of six cases it spawns one caster, lets
 * its ordinary AI start a Rune attack, stops partway into the windup and blocks the main thread
 * for a set stall, and then checks where and how the single real projectile spawned. Other enemies
 * and the player are frozen for the run, and a log observer counts runtime errors. Frame-rate
 * settings, observers and frozen agents are restored in a finally block before the summary line is
 * logged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public partial class AscentGame : MonoBehaviour
    {
        private IEnumerator DevelopmentRunRuneAiTimingProbe()
        {
            yield return new WaitForSecondsRealtime(2.55f);
            // The probe refuses to run unless a player exists, no hero intro is playing, the run
            // uses the expected seed and no network session is running, because the cases assume
            // an offline, deterministic starting state.
            if (Player == null || IsHeroIntroPlaying || RunSeed != 740002 || NetworkSessionLauncher.Active?.IsRunning == true)
            {
                Debug.LogError("[RuneAiTiming] invalid start.");
                Application.Quit(99);
                yield break;
            }
            // Every active enemy is held and disabled so the spawned caster is the only source of
            // attacks. The list lets the finally block re-enable exactly these enemies.
            List<EnemyAgent> held = new List<EnemyAgent>();
            foreach (EnemyAgent enemy in Enemies)
            {
                if (enemy != null && enemy.enabled)
                {
                    enemy.DevelopmentHoldTimingProbe();
                    enemy.enabled = false;
                    held.Add(enemy);
                }
            }
            // The player's enabled state and position are saved so each case can reset the
            // position and the finally block can restore the state.
            bool playerWasEnabled = Player.enabled;
            Vector3 playerPosition = Player.transform.position;
            Player.enabled = false;
            int oldFrameRate = Application.targetFrameRate, oldVSync = QualitySettings.vSyncCount;
            Action<EnemyProjectile> oldProjectileObserver = EnemyProjectile.DevelopmentSpawnObserver;
            var shots = new List<EnemyProjectile>();
            // Each run gets its own UTC-timestamped folder, and each case writes one screenshot
            // into it.
            string output = Path.Combine(DevelopmentStorageScope.PersistentPath, "RuneAiTiming", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss"));
            EnemyAgent actor = null;
            int completed = 0, violations = 0, runtimeErrors = 0, shotCount = 0;
            Vector3 shotPosition = Vector3.zero, shotDirection = Vector3.zero;
            float shotLocalHeight = 0f, shotOriginDelta = float.PositiveInfinity;
            bool shotAuthoritative = false;
            // The log observer increments the captured runtimeErrors counter. Exceptions always
            // count; errors and asserts count only when the AI log matcher accepts them and the
            // text differs from the summary format string.
            Application.LogCallback logObserver = delegate(string r, string s, LogType t)
            {
                if (t == LogType.Exception ||
                    (((t == LogType.Error || t == LogType.Assert) && !string.Equals(r, "[RuneAiTiming] completed={0}/6 violations={1}/6 runtimeErrors={2} diagnosticOnly=True syntheticStalls=True ordinaryAiUpdate=True syntheticAttackRequest=False actualProjectileSpawns=True actualRendering={3} platform={4} seed={5} output={6}", StringComparison.Ordinal))
                        && EnemyAgent.DevelopmentAiLogMatcher(r, s, t))) runtimeErrors++;
            };
            Application.logMessageReceived += logObserver;
            try
            {
                // With vSync off, Unity honours targetFrameRate, so frame pacing comes from the
                // fixed 120 fps target rather than the display refresh.
                QualitySettings.vSyncCount = 0;
                Application.targetFrameRate = 120;
                // The spawn observer records the most recent projectile's data into shared locals
                // that the case loop reads after the attack completes. It also keeps each
                // projectile in shots so it can be released later.
                EnemyProjectile.DevelopmentSpawnObserver = delegate(EnemyProjectile p)
                {
                    p.DevelopmentHoldTimingProbe();
                    shots.Add(p);
                    if (p == null) return;
                    shotCount++;
                    shotPosition = p.transform.position;
                    shotDirection = p.Direction;
                    // Height is measured in the actor's local space, and the origin delta against
                    // the actor's last authoritative attack origin.
                    shotLocalHeight = actor.transform.InverseTransformPoint(shotPosition).y;
                    shotOriginDelta = Vector3.Distance(shotPosition, actor.DevelopmentLastAttackOrigin);
                    shotAuthoritative = p.DevelopmentAuthoritative;
                };
                yield return new WaitForSecondsRealtime(0.25f);
                // There are three stalls and two windup offsets, giving the six cases that the
                // summary and exit code expect.
                int[] stallMilliseconds = new int[] { 0, 100, 300 };
                for (int stallIndex = 0; stallIndex < stallMilliseconds.Length; stallIndex++)
                {
                    int stallMs = stallMilliseconds[stallIndex];
                    float[] deltas = new float[] { 0.14f, 0.34f };
                    for (int deltaIndex = 0; deltaIndex < deltas.Length; deltaIndex++)
                    {
                        float syntheticDelta = deltas[deltaIndex];
                        Player.transform.position = playerPosition;
                        // The per-case shot fields are reset here. shotOriginDelta starts at
                        // infinity, so a case with no spawned projectile cannot meet the 0.001
                        // origin bound.
                        shotCount = 0;
                        shotAuthoritative = false;
                        shotOriginDelta = float.PositiveInfinity;
                        actor = SpawnEnemy(playerPosition + new Vector3(3.5f, 0f, 1.5f), EnemyArchetype.RuneCaster, false);
                        actor.DevelopmentSetInvulnerable();
                        actor.DevelopmentHoldTimingProbe();
                        yield return null;
                        EnemyVisual actorVisual = actor.GetComponent<EnemyVisual>();
                        float arrivalDeadline = Time.realtimeSinceStartup + 2f;
                        // Waits up to 2 real seconds for the caster's arrival to settle. A missing
                        // visual skips the wait, but the case then fails through
                        // beforeAuthoredImpact.
                        while (actorVisual != null && !actorVisual.DevelopmentArrivalSettled && Time.realtimeSinceStartup < arrivalDeadline)
                            yield return null;
                        yield return new WaitForEndOfFrame();
                        // This is the contact-event count before firing, so attackEvents later
                        // counts only this case's events.
                        int attackEventsBeforeFire = actorVisual == null ? 0 : actorVisual.AuthoredAttackContactEvents;
                        if (!actor.DevelopmentArmNaturalAiTimingProbe())
                        {
                            Debug.LogError("[RuneAiTiming] arm failed.");
                            Application.Quit(99);
                            yield break;
                        }
                        float startDeadline = Time.realtimeSinceStartup + 1f;
                        // Both wait loops share one 1-second deadline: first for the natural AI to
                        // start the attack, then until the probe's elapsed time reaches the
                        // synthetic delta.
                        while (!actor.DevelopmentNaturalAiTimingStarted && Time.realtimeSinceStartup < startDeadline)
                            yield return null;
                        while (actor.DevelopmentNaturalAiTimingStarted && actor.DevelopmentTimingProbeElapsed < syntheticDelta && Time.realtimeSinceStartup < startDeadline)
                            yield return null;
                        yield return new WaitForEndOfFrame();
                        float preStallElapsed = actor.DevelopmentTimingProbeElapsed;
                        // The stall must fall inside the windup. Elapsed time must be at least the
                        // delta, no impact may have been seen yet, and elapsed must stay more than
                        // 0.01 s short of the Rune windup length.
                        bool beforeAuthoredImpact = actorVisual != null && actorVisual.DevelopmentArrivalSettled
                            && actor.DevelopmentNaturalAiTimingStarted
                            && !actor.DevelopmentTimingImpactObserved && preStallElapsed >= syntheticDelta
                            && preStallElapsed < EnemyAttackTiming.Windup(NetworkEnemyAction.Rune, false) - 0.01f;
                        // For example, stallMs 100 with delta 0.34 gives the case name
                        // "100-mid-034".
                        string caseName = stallMs + "-mid-" + (syntheticDelta < 0.2f ? "014" : "034");
                        Debug.Log(string.Format("[RuneAiStall] case={0} preStallElapsed={1:F4} beforeImpact={2} syntheticStallMs={3} {4}", caseName, preStallElapsed, beforeAuthoredImpact, stallMs, actorVisual?.DevelopmentTimingSnapshot()));
                        if (stallMs > 0)
                            System.Threading.Thread.Sleep(stallMs);
                        yield return null;
                        float resumedDelta = Time.deltaTime;
                        float completionDeadline = Time.realtimeSinceStartup + 1.5f;
                        while (!actor.DevelopmentTimingProbeComplete && Time.realtimeSinceStartup < completionDeadline)
                            yield return null;
                        // The actor is held again before a 0.25 s real-time wait, and only then
                        // are contact events and the shot angle read.
                        actor.DevelopmentHoldTimingProbe();
                        yield return new WaitForSecondsRealtime(0.25f);
                        // A missing visual gives -1 events and a 180-degree angle, and both values
                        // fail the checks below.
                        int attackEvents = actorVisual == null ? -1 : actorVisual.AuthoredAttackContactEvents - attackEventsBeforeFire;
                        float shotAngle = actorVisual == null ? 180f : Vector3.Angle(shotDirection, actorVisual.LastAttackReleaseDirection);
                        // A case passes only if all of these hold: the stall landed before impact,
                        // and the attack completed with one origin sample. The origin must be
                        // above 0.45 local height, within 0.181 of the socket and 0.45 to 2.5 from
                        // the root. Exactly one authoritative shot must spawn within 0.001 of that
                        // origin, with one contact event and a direction within 3 degrees of the
                        // release direction.
                        bool passed = beforeAuthoredImpact && actor.DevelopmentTimingProbeComplete
                            && actor.DevelopmentAnimationAuthorityDelta <= 0.075f
                            && actor.DevelopmentAttackOriginSamples == 1
                            && actor.DevelopmentLastAttackOriginLocal.y > 0.45f
                            && actor.DevelopmentLastAttackSocketDistance <= 0.181f
                            && actor.DevelopmentLastAttackRootDistance >= 0.45f && actor.DevelopmentLastAttackRootDistance <= 2.5f
                            && shotCount == 1 && shotAuthoritative && shotLocalHeight > 0.45f
                            && shotOriginDelta <= 0.001f && attackEvents == 1 && shotAngle <= 3f;
                        // Completion and pass are counted separately, so a case can complete and
                        // still be a violation.
                        if (actor.DevelopmentTimingProbeComplete) completed++;
                        if (!passed) violations++;
                        Debug.Log(string.Format("[RuneAiResult] case={0} beforeImpact={1} startedFromUpdate={2} startDelta={3:F4} resumedDelta={4:F4} complete={5} delta={6:F4} authorityHeight={7:F3} socketDistance={8:F3} rootDistance={9:F3} originSamples={10} actualShots={11} authoritative={12} actualSpawn={13:F3} actualHeight={14:F3} sourceDelta={15:F5} axisError={16:F3} attackEvents={17} withinExistingBounds={18}",
                            caseName, beforeAuthoredImpact,
                            actor.DevelopmentNaturalAiTimingStarted,
                            actor.DevelopmentNaturalAiTimingStartDelta, resumedDelta,
                            actor.DevelopmentTimingProbeComplete,
                            actor.DevelopmentAnimationAuthorityDelta,
                            actor.DevelopmentLastAttackOriginLocal.y,
                            actor.DevelopmentLastAttackSocketDistance,
                            actor.DevelopmentLastAttackRootDistance,
                            actor.DevelopmentAttackOriginSamples,
                            shotCount, shotAuthoritative, shotPosition, shotLocalHeight,
                            shotOriginDelta, shotAngle, attackEvents, passed));
                        // The frame is captured after end of frame so the screenshot shows this
                        // case fully rendered.
                        yield return new WaitForEndOfFrame();
                        DevelopmentCaptureManualRouteFrame(output, caseName + ".png");
                        foreach (EnemyProjectile shot in shots)
                            if (shot != null) shot.DevelopmentReleaseTimingProbe();
                        shots.Clear();
                        // The actor is removed from Enemies and deactivated at once because
                        // Destroy takes effect only later in the frame. The following yield lets
                        // that happen before the next spawn.
                        Enemies.Remove(actor);
                        actor.gameObject.SetActive(false);
                        UnityEngine.Object.Destroy(actor.gameObject);
                        actor = null;
                        yield return null;
                    }
                }
            }
            finally
            {
                // This cleanup also runs when the arm-failure path breaks out of the coroutine. In
                // that case actor is still set and is held, removed and destroyed below.
                EnemyProjectile.DevelopmentSpawnObserver = oldProjectileObserver;
                Application.logMessageReceived -= logObserver;
                foreach (EnemyProjectile shot in shots)
                    if (shot != null) shot.DevelopmentReleaseTimingProbe();
                if (actor != null)
                {
                    actor.DevelopmentHoldTimingProbe();
                    Enemies.Remove(actor);
                    actor.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(actor.gameObject);
                }
                Player.enabled = playerWasEnabled;
                Application.targetFrameRate = oldFrameRate;
                QualitySettings.vSyncCount = oldVSync;
                foreach (EnemyAgent enemy in held)
                    if (enemy != null) enemy.enabled = true;
            }
            // actualRendering is true whenever a real graphics device exists, which separates a
            // rendered run from a headless one.
            Debug.Log(string.Format("[RuneAiTiming] completed={0}/6 violations={1}/6 runtimeErrors={2} diagnosticOnly=True syntheticStalls=True ordinaryAiUpdate=True syntheticAttackRequest=False actualProjectileSpawns=True actualRendering={3} platform={4} seed={5} output={6}",
                completed, violations, runtimeErrors, SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null, Application.platform, RunSeed, output));
            // The exit code is 0 only when all six cases completed with no violations and no
            // counted runtime errors; otherwise it is 99.
            Application.Quit(completed == 6 && violations == 0 && runtimeErrors == 0 ? 0 : 99);
        }
    }
}
