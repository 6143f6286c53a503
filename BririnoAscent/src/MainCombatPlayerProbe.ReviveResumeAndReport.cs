/*
 * Runs scripted combat checks on the main player, records them in a report, and writes that report
 * as JSON to disk before quitting the application with an exit code. ReviveResumeCase is a
 * coroutine that loops over three heroes and three input modes. Each pass downs the player next to
 * a living ally, feeds presses and directions through Button and Direction, revives the player,
 * and then records results with Check. Finish ends a run only once, guarded by the shared complete
 * flag. It restores the input, navigation and time settings the probe changed, turns the report
 * into PASS or FAIL, and writes it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;
using UnityEngine.SceneManagement;

namespace Bririno.Ascent
{
    public sealed partial class MainCombatPlayerProbe : MonoBehaviour
    {
        /// <summary>
        /// Holds the check list, error count and scenario samples for the whole run; Finish turns
        /// it into JSON only once, at the end.
        /// </summary>
        private readonly Report report = new Report();

        /// <summary>
        /// A null failure means the result depends only on the error count; any non-null string,
        /// even an empty one, is taken as given.
        /// </summary>
        private void Finish(string failure)
        {
            // The guard makes later calls do nothing, so devices are not removed twice and a
            // second report is not written.
            if (complete) return;
            complete = true;
            if (probeNavigationSystem != null) probeNavigationSystem.sendNavigationEvents = originalNavigationEvents;
            if (probeUiActions != null) probeUiActions.devices = originalUiDevices;
            // Setting captureDeltaTime to zero turns off the fixed per-frame time step, so time
            // advances in real time again.
            Time.captureDeltaTime = 0;
            Application.logMessageReceived -= Logged;
            if (keyboard != null) InputSystem.RemoveDevice(keyboard);
            if (gamepad != null) InputSystem.RemoveDevice(gamepad);
            // The original settings are assigned back first, so the probe's settings object is no
            // longer the active one when it is destroyed on the next line.
            if (originalSettings != null) InputSystem.settings = originalSettings;
            if (probeSettings != null) Destroy(probeSettings);
            // The "O" format gives a round-trip ISO 8601 timestamp.
            report.finishedUtc = DateTime.UtcNow.ToString("O");
            // For example, a null failure with errors at 3 gives "Runtime errors observed" and
            // FAIL, while a null failure with errors at 0 gives "" and PASS.
            report.failure = failure ?? (report.errors > 0 ? "Runtime errors observed" : "");
            report.result = report.failure.Length == 0 ? "PASS" : "FAIL";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(output));
                // FileMode.CreateNew throws if the file already exists, so an existing report is
                // never overwritten; that case falls into the catch and quits with code 2.
                using (var stream = new FileStream(output, FileMode.CreateNew, FileAccess.Write))
                using (var writer = new StreamWriter(stream)) writer.Write(JsonUtility.ToJson(report, true));
            }
            catch (Exception) { Debug.LogError("Main combat report write failed"); Application.Quit(2); return; }
            Debug.Log("[MainCombatPlayerProbe] " + report.result + " checks=" + report.checks.Count + " errors=" + report.errors + " report=" + output + " " + report.failure);
            // Exit code 0 means PASS and 1 means FAIL, while a failed write exits earlier with 2.
            Application.Quit(report.result == "PASS" ? 0 : 1);
        }

        /// <summary>
        /// Runs nine cases, one for each hero (3) and input mode (3). Each case creates its own
        /// ally and damage target, then removes them at the end, so the cases do not share spawned
        /// objects.
        /// </summary>
        private IEnumerator ReviveResumeCase()
        {
            // Spawn protection is ended first so the lethal damage below actually downs the
            // player.
            game.DevelopmentEndSpawnProtection();
            Screen.SetResolution(1280, 720, FullScreenMode.Windowed);
            // A real-time wait is unaffected by timeScale, which gives the windowed resolution
            // time to apply before any screenshot.
            yield return new WaitForSecondsRealtime(0.5f);
            // This local output hides the report path field; only the screenshots go into this
            // folder.
            var output = Path.Combine(DevelopmentStorageScope.PersistentPath,
                "ReviveResume");
            Directory.CreateDirectory(output);
            var heroes = new[] { HeroRoleId.Lumi, HeroRoleId.Bram, HeroRoleId.Nox };
            foreach (var role in heroes)
            foreach (var mode in new[] { 0, 1, 2 })
            {
                // Gives labels such as "Bram/gamepad" or "Nox/virtual", which prefix every check
                // name in this case.
                var label = role + "/" + (mode == 0 ? "keyboard"
                    : mode == 1 ? "gamepad" : "virtual");
                game.DevelopmentResetCombatResult();
                player.ResetRun(HeroRoleCatalog.Get(role));
                player.transform.position = Vector3.zero;
                // The ally is always a different hero from the player: a Lumi player gets Bram,
                // and the others get Lumi. A living ally is what keeps the run from ending once
                // the player is downed.
                var ally = game.DevelopmentSpawnRescueCompanion(
                    role == HeroRoleId.Lumi ? HeroRoleId.Bram : HeroRoleId.Lumi,
                    new Vector3(-6, 0, -6));
                var target = game.DevelopmentSpawnDamageTarget(new Vector3(10f, 0f, 0f));
                // Waits one frame after spawning before the target is prepared.
                yield return null;
                target.DevelopmentPrepareDamageTarget(true);
                var visual = player.GetComponent<CharacterVisual>();
                // Damage of twice the maximum health makes sure the hit is lethal, whatever health
                // the reset left.
                player.TakeDamage(player.MaxHealth * 2);
                Check(player.IsDowned && !game.IsRunOver,
                    label + ": production downing with living ally");
                // Presses and releases button indexes 0 to 2, with one frame on each edge. Later
                // steps use index 1 as dash and 2 as skill.
                for (int i = 0; i < 3; i++) { Button(mode, i, true); yield return null; Button(mode, i, false); yield return null; }
                Direction(mode, Vector2.right);
                for (int i = 0; i < 3; i++) { yield return null; }
                Direction(mode, Vector2.zero);
                // A sqrMagnitude below .001 allows only about 0.03 units of drift from the origin
                // while downed.
                Check(player.transform.position.sqrMagnitude < .001f && player.AttacksUsed == 0
                      && player.DashesUsed == 0 && player.SkillsUsed == 0,
                    label + ": downed actions and movement ignored");
                // The end-of-frame wait lets the revive visuals update before the protection and
                // aura are checked.
                player.Revive(); yield return null; yield return new WaitForEndOfFrame();
                Check(!player.IsDowned && player.IsReviveProtected
                      && player.ReviveProtectionAuraActive
                      && player.AttacksUsed == 0 && player.DashesUsed == 0
                      && player.SkillsUsed == 0,
                    label + ": revive starts protection without replaying stale input");
                var protectedStart = player.transform.position;
                // Both values are captured by SampleAura and add up across every sampled frame of
                // this case.
                float maxAuraError = 0f; int auraSamples = 0;

                void SampleAura()
                {
                    // Skips frames with no more than 1/30 s of protection left, which is two
                    // frames at 60 Hz, so the aura's final fade is never measured.
                    if (player.ReviveProtectionRemaining <= 1f / 30) return;
                    var ring = player.transform.Find("Revive Guard Equator")?.GetComponent<LineRenderer>();
                    Check(player.ReviveProtectionAuraActive && ring != null && ring.positionCount > 0,
                        label + ": aura remains visible during protected action");
                    Vector3 ring_c = Vector3.zero;
                    // Averages all line points to find the ring centre. For example, points
                    // averaging (0, 1, 0) against an anchor at (0, 1.2, 0) give an error of 0.2,
                    // which is above 0.15 and so logged as drift.
                    for (int i = 0; i < ring.positionCount; i++) ring_c += ring.GetPosition(i);
                    var err = Vector3.Distance(ring_c / ring.positionCount,
                        visual.CenterVfxPosition);
                    if (err > 0.15f) Debug.Log(string.Format(
                        "[ReviveAuraDrift] {0} frame={1} protection={2:F3} dash={3} ring={4:F3} anchor={5:F3} error={6:F4}",
                        label, Time.frameCount, player.ReviveProtectionRemaining,
                        player.IsDashing, ring_c / ring.positionCount,
                        visual.CenterVfxPosition, err));
                    // Keeps the worst error seen; the check after the skill requires it to stay
                    // below .15.
                    maxAuraError = Mathf.Max(maxAuraError, err);
                    auraSamples++;
                }

                Direction(mode, Vector2.right);
                // Samples after the end of each frame so the ring positions match what was
                // rendered.
                for (int i = 0; i < 4; i++) { yield return null; yield return new WaitForEndOfFrame();
                    SampleAura(); }
                Direction(mode, Vector2.zero);
                var moveDistance = Vector3.Distance(protectedStart, player.transform.position);
                // The player must move more than 0.1 units within four frames while still
                // protected.
                Check(moveDistance > .1f && player.IsReviveProtected,
                    label + ": immediate movement accepted inside protection");
                var beforeDash = player.transform.position;
                Button(mode, 1, true); yield return null; Button(mode, 1, false);
                yield return null;
                yield return new WaitForEndOfFrame();
                // The dash animation flag is ORed in over the following frames, so an animation
                // that shows for only one frame still counts.
                var dashAnimation = visual.DevelopmentDashAnimationActive;
                SampleAura();
                // The per-frame trace is added to the dash check message, so a failure shows the
                // whole action sequence.
                var actionTrace = visual.DevelopmentActionStateDescription;
                Check(player.DashesUsed == 1 && player.IsDashing
                      && player.IsReviveProtected,
                    label + ": immediate dash accepted inside protection");
                // Waits until less than .06 of the dash travel remains, capped at 30 frames.
                for (int i = 0; i < 30 && player.DevelopmentDashTravelRemaining > .06f; i++)
                { yield return null; yield return new WaitForEndOfFrame();
                  dashAnimation |= visual.DevelopmentDashAnimationActive;
                  SampleAura();
                  actionTrace += " | " + visual.DevelopmentActionStateDescription; }
                // Moves the target 2 units to the right of the player so the skill can reach it.
                target.transform.position = player.transform.position + Vector3.right * 2;
                Button(mode, 2, true); yield return null; Button(mode, 2, false);
                var skillAnimation = false;
                // Waits up to 30 frames for the skill to start. The check after it also requires
                // that no skill is still queued behind the dash.
                for (int i = 0; i < 30 && player.SkillsUsed == 0; i++)
                { yield return null; yield return new WaitForEndOfFrame();
                  dashAnimation |= visual.DevelopmentDashAnimationActive;
                  SampleAura(); }
                Check(player.SkillsUsed == 1 && player.IsReviveProtected
                      && !player.IsDashing && !player.DevelopmentSkillAfterDashQueued,
                    label + ": late dash skill starts once before protection expires");
                // The distance is measured from before the dash, so it includes the dash itself
                // and any drift during the skill wait.
                Check(dashAnimation && Vector3.Distance(beforeDash, player.transform.position) > 1f,
                    label + string.Format(": dash moves and renders authored dash state (animation={0}, distance={1:F3}, trace={2})", dashAnimation,
                        Vector3.Distance(beforeDash, player.transform.position),
                        actionTrace));
                // 90 frames is 1.5 s at 60 Hz, long enough to see the skill animation and the end
                // of protection. A screenshot is taken only in virtual mode, on frame 8.
                for (int i = 0; i < 90; i++) { yield return null; yield return new WaitForEndOfFrame();
                    skillAnimation |= visual.DevelopmentSkillAnimationActive;
                    SampleAura();
                    if (i == 8 && mode == 2) ScreenCapture.CaptureScreenshot(Path.Combine(output,
                        role + "-skill.png")); }
                Check(skillAnimation && target.DevelopmentSkillDamageHits == 1
                      && target.DevelopmentSkillDamage > 0,
                    label + ": authored skill plays and damages real target once");
                // More than five samples are needed, so an aura that was barely measured cannot
                // pass.
                Check(auraSamples > 5 && maxAuraError < .15f,
                    label + string.Format(": protection aura follows moving actor without left-behind sphere (samples={0}, error={1:F4})",
                        auraSamples, maxAuraError));
                Check(!player.IsReviveProtected && !player.ReviveProtectionAuraActive
                      && !visual.ReviveProtectionEndingWarningActive,
                    label + ": revive protection and aura naturally expire during skill recovery");
                // The four aura child objects, looked up by name; each one must be inactive once
                // protection has ended.
                var names = new[]
                {
                    "Revive Guard Equator", "Revive Guard Meridian A",
                    "Revive Guard Meridian B", "Revive Guard Countdown"
                };
                for (int i = 0; i < names.Length; i++)
                {
                    var warning = player.transform.Find(names[i]);
                    Check(!warning.gameObject.activeSelf,
                        label + ": expired aura line hidden: " + names[i]);
                }
                // After protection ends, the player must still move more than 0.5 units when held
                // left for 24 frames.
                var resumed = player.transform.position;
                Direction(mode, Vector2.left);
                for (int i = 0; i < 24; i++) { yield return null; }
                Direction(mode, Vector2.zero);
                yield return null; yield return new WaitForEndOfFrame();
                Check(Vector3.Distance(resumed, player.transform.position) > .5f
                      && !player.DevelopmentDownedAnimationActive
                      && !player.DevelopmentReviveAnimationActive,
                    label + ": movement resumes after skill with no stuck revive pose");
                // Over the whole case the totals must be exactly one dash, one skill and no
                // attacks, so presses made while downed were never replayed.
                Check(player.AttacksUsed == 0 && player.DashesUsed == 1 && player.SkillsUsed == 1
                      && !player.IsDowned,
                    label + ": no delayed duplicate actions");
                // The extra frames give the screenshot time to be written before the next case
                // begins.
                if (mode == 2) { ScreenCapture.CaptureScreenshot(Path.Combine(output, role + "-resumed.png")); yield return null; yield return null; }
                Debug.Log(string.Format("[ReviveResumeCase] role={0} input={1} " +
                    "move={2:F3} auraSamples={3} maxAuraError={4:F4} skillHits={5} " +
                    "passed=True", role, mode, moveDistance, auraSamples,
                    maxAuraError, target.DevelopmentSkillDamageHits));
                // The target and ally are taken out of the game's lists before being destroyed, so
                // the next case starts with only its own spawns.
                game.Enemies.Remove(target); game.Companions.Remove(ally);
                Destroy(target.gameObject); Destroy(ally.gameObject);
                // Destroy takes effect at the end of the frame, so one frame is yielded before the
                // next iteration.
                yield return null;
            }
        }

        /// <summary>
        /// Turned into JSON by JsonUtility, which writes only public serializable fields; lists and
        /// arrays of the sample classes are written as nested arrays.
        /// </summary>
        [Serializable] private sealed class Report
        {
            public string platform, buildGuid, startedUtc, finishedUtc, result, failure;
            public bool inMemory;
            public int errors;
            /// <summary>
            /// A fixed description of the run's conditions, copied into every report.
            /// </summary>
            public string scope = "Main player routed keyboard/gamepad and virtual input; fixed 60 Hz; no enemies";
            public List<string> checks = new List<string>();
            /// <summary>
            /// Each sample list holds one entry per scenario run by a case that records that kind
            /// of sample.
            /// </summary>
            public List<DamageSample> damageSamples = new List<DamageSample>();
            public List<LiveSample> liveSamples = new List<LiveSample>();
            public List<SurvivalSample> survivalSamples = new List<SurvivalSample>();
            public List<RescueSample> rescueSamples = new List<RescueSample>();
            public List<RescueHandoffSample> rescueHandoffSamples = new List<RescueHandoffSample>();
            public List<RescueTerminalSample> rescueTerminalSamples = new List<RescueTerminalSample>();
            public List<RestartSample> restartSamples = new List<RestartSample>();
            public List<RoomInputSample> roomInputSamples = new List<RoomInputSample>();
            public List<BlessingUiSample> blessingUiSamples = new List<BlessingUiSample>();
            public List<RoleSwitchSample> roleSwitchSamples = new List<RoleSwitchSample>();
            public List<RoleResumeSample> roleResumeSamples = new List<RoleResumeSample>();
        }

        /// <summary>
        /// A sample of state restored after a role resume. Like the other sample classes it is made
        /// of plain public fields, so JsonUtility writes it as an object.
        /// </summary>
        [Serializable] private sealed class RoleResumeSample
        {
            public string scenario; public string restoredRole, rescuedRole;
            public float restoredHealth, restoredMaxHealth, reviveProgressObserved;
            public float revivedHealthFraction; public int restoredWave;
            public int restoredCompanions, skillHits;
        }
        /// <summary>
        /// Records health fractions before and after a role switch, the companion's state, and the
        /// party's role names.
        /// </summary>
        [Serializable] private sealed class RoleSwitchSample
        {
            public string scenario; public string fromRole, toRole;
            public float beforeHealthFraction, afterHealthFraction, companionHealthFraction;
            public bool companionDowned;
            public List<string> party = new List<string>();
        }
        /// <summary>
        /// Records blessing menu navigation and drift, stacks, any stale actions, and hits from a
        /// new attack after the menu.
        /// </summary>
        [Serializable] private sealed class BlessingUiSample
        {
            public string scenario; public string blessing;
            public int selectedIndex, totalStacks, spawnedEnemies;
            public int staleAttacks, staleDashes, staleSkills, freshAttackHits;
            public float menuDrift; public List<int> navigation = new List<int>();
        }
        /// <summary>
        /// Records drift during the route, blessing and transition stages, any stale actions, and
        /// movement after the room change.
        /// </summary>
        [Serializable] private sealed class RoomInputSample
        {
            public string scenario;
            public float routeDrift, blessingDrift, transitionDrift, resumedMovement;
            public int staleAttacks, staleDashes, staleSkills, spawnedEnemies, basicHits;
        }
        /// <summary>
        /// Records spawn counts, stale actions, and health and wave values after a run restart.
        /// </summary>
        [Serializable] private sealed class RestartSample
        {
            public string scenario;
            public int spawnedEnemies, spawnedCompanions;
            public int staleAttacks, staleDashes, staleSkills, newAttackHits, rescueCompletions;
            public float movement, newDamageTaken, revivedHealth, startHealth, startMaxHealth;
            public int startWave, startRoleRuns;
        }
        /// <summary>
        /// Records damage dealt by the basic, skill and secondary attacks, with hit counts and the
        /// health lost.
        /// </summary>
        [Serializable] private sealed class DamageSample
        {
            public string scenario;
            public float basic, skill, secondary, healthLost;
            public int basicHits, skillHits, secondaryHits, totalHits;
        }
        /// <summary>
        /// Records the state of the rescue channel at the moment a run ends, plus any damage taken
        /// late.
        /// </summary>
        [Serializable] private sealed class RescueTerminalSample
        {
            public string scenario, reason;
            public bool channelAtResult, playerChannelAtResult, lateCompanionDowned;
            public float latePlayerHealth, progressAtResult;
            public int recordedRuns, rescueCompletions;
        }
        /// <summary>
        /// Records rescue progress before and after interruptions and handoffs to a backup rescuer.
        /// </summary>
        [Serializable] private sealed class RescueHandoffSample
        {
            public string scenario, handoffLabel;
            public float nonlethalHealthLoss;
            public float progressBeforeHit, progressAfterHit, progressResumed;
            public float progressBeforeLethal, progressAfterLethal, revivedHealth;
            public int interruptions, handoffs, firstStarts, firstCompletions, backupStarts, backupCompletions;
        }
        /// <summary>
        /// Records a rescue: revived health, how long protection lasted, damage after protection,
        /// and any stale actions.
        /// </summary>
        [Serializable] private sealed class RescueSample
        {
            public string scenario;
            public float revivedHealth, protectionSeconds, postProtectionDamage, movement;
            public int staleAttacks, staleDashes, staleSkills;
            public int rescueStarts, rescueCompletions, protectedHits;
        }
        /// <summary>
        /// Records survival results with per-attempt arrays of attempts, blocked frames and applied
        /// damage.
        /// </summary>
        [Serializable] private sealed class SurvivalSample
        {
            public string scenario;
            public float maxHealth, damageTaken, damageAfterDash;
            public int blockedAttempts, perfectDodges, downedTransitions;
            public int[] attempts, blockedFrames; public float[] appliedDamage;
        }
        /// <summary>
        /// Records a live encounter: how far the enemy travelled, the first health loss, and counts
        /// of the player's actions and the enemy's hits.
        /// </summary>
        [Serializable] private sealed class LiveSample
        {
            public string scenario;
            public float enemyTravel, firstHealthLoss, damageTaken, movementAfterHit;
            public int attacks, dashes, skills, enemyBasicHits, enemySkillHits;
        }
    }
}
