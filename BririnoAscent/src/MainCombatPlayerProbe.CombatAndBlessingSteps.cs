/*
 * Drives the hero controller through scripted combat and blessing-menu scenarios and records pass
 * or fail through Check. Each coroutine loops over hero roles and input routes (index 0 keyboard,
 * 1 gamepad, 2 virtual), resets the run, spawns or reuses damage targets, and injects input
 * through Direction, Button or queued Input System state events. It then waits a fixed or bounded
 * number of frames and compares the counters that the player, the enemies and the runtime UI
 * expose. Spawned enemies and companions are removed from the game's lists and destroyed at the
 * end of each case so the next case starts from a clean set. The blessing coroutine overwrites
 * EventSystem and UI action settings, keeping the originals in fields, and can step nested
 * coroutines for role-switch, resume and rescue checks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.UI;
using UnityEngine.InputSystem.Utilities;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.Audio;
using Object = UnityEngine.Object;

namespace Bririno.Ascent
{
    public sealed partial class MainCombatPlayerProbe : MonoBehaviour
    {
        /// <summary>
        /// Runs nine cases (three roles times three input routes). Each case covers a pivot, an
        /// attack, a dash cancel during attack recovery, dash immunity, a nonlethal hit, lethal
        /// downing, revive and a fresh attack. Every later check depends on the counters left by
        /// the earlier steps of the same case, so the order of steps must be kept.
        /// </summary>
        private System.Collections.IEnumerator PivotCombatSteps()
        {
            // Called once before all nine cases rather than per case.
            game.DevelopmentEndSpawnProtection();
            foreach (HeroRoleId role in new[] { HeroRoleId.Lumi, HeroRoleId.Bram, HeroRoleId.Nox })
                for (int mode = 0; mode < 3; mode++)
                {
                    // For example, role Bram with mode 1 gives the label "Bram/gamepad", which
                    // prefixes every Check message for the case.
                    string label = role + "/" + new[] { "keyboard", "gamepad", "virtual" }[mode];
                    game.DevelopmentResetCombatResult();
                    player.ResetRun(HeroRoleCatalog.Get(role));
                    // The target starts 12 units ahead, which is out of the way during the pivot,
                    // and is moved next to the player later.
                    EnemyAgent enemy = game.DevelopmentSpawnDamageTarget(new Vector3(0f, 0f, 12f));
                    yield return null;
                    enemy.DevelopmentPrepareDamageTarget(true);
                    // Holding right for 20 frames and then left for one frame produces the
                    // reversal; exactly one pivot transition is expected, so a longer reversal
                    // hold is not needed.
                    Direction(mode, Vector2.right);
                    for (int i = 0; i < 20; i++) yield return null;
                    Direction(mode, Vector2.left);
                    yield return null;
                    Check(player.PivotTransitions == 1, label + ": routed reversal starts real pivot");
                    Direction(mode, Vector2.zero);
                    // The target is placed 1.8 units on the left, the side the player just turned
                    // to, so it becomes the current target without another turn.
                    enemy.transform.position = player.transform.position + Vector3.left * 1.8f;
                    yield return null;
                    Check(player.CurrentTarget == enemy, label + ": attack has actual damage target");
                    // Each press and each release gets its own frame so the route sees a full
                    // down-up edge.
                    Button(mode, 0, true); yield return null; Button(mode, 0, false); yield return null;
                    Check(player.AttacksUsed == 1, label + ": pivot attack accepted");
                    // No frame follows this release before the check, so the queued flag is read
                    // while the first attack is still running.
                    Button(mode, 0, true); yield return null; Button(mode, 0, false);
                    Check(player.IsAttackQueued, label + ": second press actually queues attack");
                    // Waits at most 90 frames, leaving early once the cancel window opens; its
                    // timing differs per role.
                    for (int i = 0; i < 90 && !player.CanDashCancelAttack; i++) yield return null;
                    Check(player.CanDashCancelAttack, label + ": role-specific cancellation window reached");
                    // Action index 1 is the dash, as the DashesUsed check below confirms.
                    Button(mode, 1, true); yield return null; Button(mode, 1, false);
                    Check(player.IsDashing && player.DashesUsed == 1 && player.LastDashCancelledAttack && !player.IsAttackQueued, label + ": routed dash cancels attack/recovery");
                    float health = player.Health;
                    // The hit comes from one unit behind the player along world -Z.
                    player.TakeDamage(10f, player.transform.position - Vector3.forward);
                    // Exact float equality is intended here, because a dodged hit must leave
                    // health untouched.
                    Check(player.Health == health && player.LastSurvivalOutcome == NetworkSurvivalOutcome.Dodged, label + ": real damage entry respects dash immunity");
                    for (int i = 0; i < 75; i++) yield return null;
                    Check(!player.IsDashing && !player.DevelopmentDashInvulnerable && player.AttacksUsed == 1, label + ": dash finishes without replaying buffered attack");
                    // Lumi is expected to have no landed basic hit yet, because the dash cut off
                    // the windup. Bram and Nox are expected to have exactly one hit, landed before
                    // the cancel window.
                    Check(enemy.DevelopmentBasicDamageHits == (role == HeroRoleId.Lumi ? 0 : 1), label + ": cancelled windup has no ghost damage; landed attack stays single");
                    health = player.Health;
                    player.TakeDamage(10f, player.transform.position - Vector3.forward);
                    // The health loss must be 10 within 0.001; for example, 100 before gives 90
                    // after.
                    Check(Mathf.Abs(health - player.Health - 10f) < 0.001f && player.LastSurvivalOutcome == NetworkSurvivalOutcome.Hit, label + ": damage resumes after immunity and role guard expire");
                    Direction(mode, Vector2.right);
                    Vector3 before = player.transform.position;
                    // Eighteen frames of held input must move the player more than 0.2 units.
                    for (int i = 0; i < 18; i++) yield return null;
                    Direction(mode, Vector2.zero);
                    Check(Vector3.Distance(before, player.transform.position) > 0.2f, label + ": movement works after nonlethal hit");
                    // The companion is the other melee role: Bram when the player is Lumi,
                    // otherwise Lumi. It is placed behind the player before the lethal hit, and
                    // the downed check expects the run not to end.
                    CoopCompanion companion = game.DevelopmentSpawnRescueCompanion(role == HeroRoleId.Lumi ? HeroRoleId.Bram : HeroRoleId.Lumi, new Vector3(0f, 1f, -8f));
                    enemy.transform.position = player.transform.position + Vector3.right * 1.8f;
                    yield return null;
                    // Snapshot of the target's total hits, used as the baseline for every later
                    // hit check in this case.
                    int hits = enemy.DevelopmentTotalDamageHits;
                    Button(mode, 0, true); yield return null; Button(mode, 0, false);
                    Check(player.AttacksUsed == 2, label + ": fresh attack starts before lethal interruption");
                    // Ten times max health is lethal whatever the current health is.
                    player.TakeDamage(player.MaxHealth * 10f, player.transform.position - Vector3.forward);
                    Check(player.IsDowned && !game.IsRunOver, label + ": real lethal damage enters rescuable downed state");
                    before = player.transform.position;
                    Direction(mode, Vector2.right); yield return null; Direction(mode, Vector2.zero);
                    // Presses attack, dash and skill once each while downed; the counters must
                    // stay at 2, 1 and 0.
                    for (int action = 0; action < 3; action++) { Button(mode, action, true); yield return null; Button(mode, action, false); yield return null; }
                    for (int i = 0; i < 30; i++) yield return null;
                    // Neither the pending attack nor the movement input may have any effect after
                    // 30 frames.
                    Check(Vector3.Distance(before, player.transform.position) < 0.001f && enemy.DevelopmentTotalDamageHits == hits, label + ": lethal interruption cancels pending hit and downed movement");
                    Check(player.AttacksUsed == 2 && player.DashesUsed == 1 && player.SkillsUsed == 0, label + ": downed action presses discarded");
                    CapturePivotCombatFrame(role, mode, "downed");
                    yield return null;
                    // After the channel, health must equal 55 percent of max; for example, max 120
                    // gives 66.
                    player.ChannelDownedRevive(3f);
                    Check(!player.IsDowned && Mathf.Abs(player.Health - player.MaxHealth * 0.55f) < 0.001f && player.IsReviveProtected, label + ": revive restores 55 percent health with protection");
                    // Waits 65 frames so any buffered action that would replay after revive has
                    // time to do so.
                    for (int i = 0; i < 65; i++) yield return null;
                    Check(player.AttacksUsed == 2 && player.DashesUsed == 1 && player.SkillsUsed == 0, label + ": no stale actions replay after revival");
                    Direction(mode, Vector2.left);
                    before = player.transform.position;
                    for (int i = 0; i < 18; i++) yield return null;
                    Check(Vector3.Distance(before, player.transform.position) > 0.2f, label + ": fresh movement recovers");
                    // Waits up to 75 frames for the move animation; the diagnostic string is
                    // appended to the message in case it fails.
                    for (int i = 0; i < 75 && !player.DevelopmentMoveAnimationActive; i++) yield return null;
                    Check(player.DevelopmentMoveAnimationActive, label + ": Move animation recovers within one extra cycle: " + player.DevelopmentAnimationStateDiagnostic);
                    CapturePivotCombatFrame(role, mode, "recovered");
                    yield return null;
                    Direction(mode, Vector2.zero);
                    enemy.transform.position = player.transform.position + Vector3.left * 1.8f;
                    yield return null;
                    Button(mode, 0, true); yield return null; Button(mode, 0, false);
                    // Waits until the target's total hit count changes or 90 frames pass.
                    for (int i = 0; i < 90 && enemy.DevelopmentTotalDamageHits == hits; i++) yield return null;
                    Check(player.AttacksUsed == 3 && enemy.DevelopmentBasicDamageHits == hits + 1, label + ": fresh post-revive attack deals exactly one hit");
                    // An extra 45 frames catch any late second hit from the same attack.
                    for (int i = 0; i < 45; i++) yield return null;
                    Check(enemy.DevelopmentTotalDamageHits == hits + 1, label + ": no delayed duplicate damage");
                    Debug.Log("[PivotCombatCase] scenario=" + label + " attacks=" + player.AttacksUsed + " dashes=" + player.DashesUsed + " hits=" + enemy.DevelopmentBasicDamageHits + " passed=True");
                    // Each object is taken out of the game's list before it is destroyed, so the
                    // next case does not read a destroyed entry. The trailing yield lets Unity
                    // finish the destruction at the end of the frame.
                    game.Enemies.Remove(enemy); Destroy(enemy.gameObject);
                    game.Companions.Remove(companion); Destroy(companion.gameObject); yield return null;
                }
        }
        /// <summary>
        /// Saves a screenshot only for mode 0, only when the capture command-line flag is present
        /// and only when a real graphics device exists. The file name holds role and stage but no
        /// mode, so restricting to one mode keeps one image per role and stage.
        /// </summary>
        private void CapturePivotCombatFrame(HeroRoleId role, int mode, string stage)
        {
            if (mode != 0 || Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentMainPivotCombatCapture") < 0 ||
                SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
            string directory = System.IO.Path.Combine(DevelopmentStorageScope.PersistentPath, "PivotCombatCaptures");
            System.IO.Directory.CreateDirectory(directory);
            // ScreenCapture writes the file at the end of the frame, which is why callers yield a
            // frame after calling this.
            ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(directory, role + "-" + stage + ".png"));
        }
        /// <summary>
        /// The first part runs nine cases that check exact basic and skill damage and that no extra
        /// hits arrive later. The second part, keyboard only, moves the target out of reach after
        /// each press and checks that no damage lands.
        /// </summary>
        private System.Collections.IEnumerator DamageSteps()
        {
            foreach (HeroRoleId role in new[] { HeroRoleId.Bram, HeroRoleId.Lumi, HeroRoleId.Nox })
                for (int mode = 0; mode < 3; mode++)
                {
                    string label = role + "/" + new[] { "keyboard", "gamepad", "virtual" }[mode];
                    player.ResetRun(HeroRoleCatalog.Get(role));
                    // 2.8 units ahead keeps the target within basic-attack reach from the reset
                    // position.
                    EnemyAgent enemy = game.DevelopmentSpawnDamageTarget(new Vector3(0f, 0f, 2.8f));
                    yield return null;
                    enemy.DevelopmentPrepareDamageTarget(true);
                    yield return null;
                    Check(player.CurrentTarget == enemy, label + ": real enemy selected");
                    Button(mode, 0, true); yield return null; Button(mode, 0, false);
                    // Waits up to 90 frames for the first basic hit, leaving as soon as it lands.
                    for (int i = 0; i < 90 && enemy.DevelopmentBasicDamageHits == 0; i++) yield return null;
                    // Bram's basic hit is scaled by 1.18 and the others by 1; for example, Damage
                    // 20 gives 23.6 for Bram.
                    float expectedBasic = player.Damage * (role == HeroRoleId.Bram ? 1.18f : 1f);
                    Check(enemy.DevelopmentBasicDamageHits == 1 && Mathf.Abs(enemy.DevelopmentBasicDamage - expectedBasic) < 0.01f, label + ": one basic hit with exact role damage");
                    // The dash press waits for the cancel window, so the dash follows the landed
                    // attack instead of being discarded.
                    for (int i = 0; i < 90 && !player.CanDashCancelAttack; i++) yield return null;
                    Button(mode, 1, true); yield return null; Button(mode, 1, false);
                    Check(player.IsDashing && player.DashesUsed == 1, label + ": dash after landed attack");
                    // The dash should be complete before the skill is fired.
                    for (int i = 0; i < 30 && player.DevelopmentDashTravelRemaining > 0.07f; i++) yield return null;
                    // Action index 2 is the skill, confirmed by the SkillsUsed check below.
                    Button(mode, 2, true); yield return null; Button(mode, 2, false);
                    for (int i = 0; i < 90 && enemy.DevelopmentSkillDamageHits == 0; i++) yield return null;
                    // Skill multipliers are 1.2 for Bram, 1.55 for Lumi and 2.2 for Nox; for
                    // example, Damage 20 gives 44 for Nox.
                    float expectedSkill = player.Damage * (role == HeroRoleId.Bram ? 1.2f : role == HeroRoleId.Lumi ? 1.55f : 2.2f);
                    // healthLost is measured from 1000, the starting health the checks here expect
                    // of a prepared damage target.
                    report.damageSamples.Add(new DamageSample
                    {
                        scenario = label, basic = enemy.DevelopmentBasicDamage,
                        skill = enemy.DevelopmentSkillDamage,
                        healthLost = 1000f - enemy.DevelopmentDamageHealth,
                        basicHits = enemy.DevelopmentBasicDamageHits,
                        skillHits = enemy.DevelopmentSkillDamageHits,
                        totalHits = enemy.DevelopmentTotalDamageHits
                    });
                    Check(player.SkillsUsed == 1 && enemy.DevelopmentSkillDamageHits == 1, label + ": one skill cast and hit");
                    Check(Mathf.Abs(enemy.DevelopmentSkillDamage - expectedSkill) < 0.01f, label + ": exact skill damage");
                    // The 0.02 tolerance is the sum of the two 0.01 per-hit tolerances.
                    Check(enemy.DevelopmentTotalDamageHits == 2 && Mathf.Abs(1000f - enemy.DevelopmentDamageHealth - expectedBasic - expectedSkill) < 0.02f, label + ": exact total health loss without extra damage");
                    float health = enemy.DevelopmentDamageHealth;
                    // 120 more frames let any late animation event or projectile land before the
                    // counters are compared again.
                    for (int i = 0; i < 120; i++) yield return null;
                    Check(enemy.DevelopmentTotalDamageHits == 2 && Mathf.Abs(enemy.DevelopmentDamageHealth - health) < 0.001f, label + ": no delayed duplicate from animation or projectile");
                    game.Enemies.Remove(enemy); Destroy(enemy.gameObject); yield return null;
                }
            foreach (HeroRoleId role in new[] { HeroRoleId.Bram, HeroRoleId.Lumi, HeroRoleId.Nox })
            {
                player.ResetRun(HeroRoleCatalog.Get(role));
                EnemyAgent enemy = game.DevelopmentSpawnDamageTarget(new Vector3(0f, 0f, 2.8f));
                yield return null; enemy.DevelopmentPrepareDamageTarget(true); yield return null;
                Check(player.CurrentTarget == enemy, role + ": miss test target initially in range");
                // The attack is pressed while the target is still in reach, and the target is
                // moved away before the hit would land.
                Button(0, 0, true); yield return null; Button(0, 0, false);
                // Keep the target active, but move it out of physical range.
                enemy.transform.position = new Vector3(0f, 1f, 40f);
                for (int i = 0; i < 120; i++) yield return null;
                Check(player.AttacksUsed == 1 && enemy.DevelopmentTotalDamageHits == 0, role + ": escaped target receives no basic damage");
                Button(0, 2, true); yield return null; Button(0, 2, false);
                // 180 frames is enough for the skill to finish; the target's health must still
                // read exactly 1000.
                for (int i = 0; i < 180; i++) yield return null;
                Check(player.SkillsUsed == 1 && enemy.DevelopmentTotalDamageHits == 0 && enemy.DevelopmentDamageHealth == 1000f, role + ": out of range skill causes no damage");
                game.Enemies.Remove(enemy); Destroy(enemy.gameObject); yield return null;
            }
        }
        /// <summary>
        /// Covers Bram and Lumi only, across the three input routes. The four targets are spawned
        /// once and reused: first for the basic-attack cleave, then repositioned at the edge of the
        /// radial skill.
        /// </summary>
        private System.Collections.IEnumerator AreaSteps()
        {
            foreach (HeroRoleId role in new[] { HeroRoleId.Bram, HeroRoleId.Lumi })
                for (int mode = 0; mode < 3; mode++)
                {
                    string label = role + "/" + new[] { "keyboard", "gamepad", "virtual" }[mode];
                    player.ResetRun(HeroRoleCatalog.Get(role));
                    // Target 0 is straight ahead as the primary. Targets 1 and 2 sit to either
                    // side at 1.7 and -1.75, and target 3 at 1.8 on the right. Only 1 and 2 are
                    // expected to take Bram's cleave, so 1.8 is meant to fall outside it.
                    Vector3[] positions =
                    {
                        new Vector3(0f, 1f, 2.8f), new Vector3(1.7f, 1f, 2.8f),
                        new Vector3(-1.75f, 1f, 2.8f), new Vector3(1.8f, 1f, 2.8f)
                    };
                    EnemyAgent[] targets = new EnemyAgent[positions.Length];
                    for (int i = 0; i < targets.Length; i++) targets[i] = game.DevelopmentSpawnDamageTarget(positions[i]);
                    yield return null;
                    // Positions are reapplied after preparing each target, so the placement tested
                    // is exactly the one listed above.
                    for (int i = 0; i < targets.Length; i++) { targets[i].DevelopmentPrepareDamageTarget(true); targets[i].transform.position = positions[i]; }
                    yield return null;
                    Check(player.CurrentTarget == targets[0], label + ": cleave primary selected");
                    Button(mode, 0, true); yield return null; Button(mode, 0, false);
                    for (int i = 0; i < 90 && targets[0].DevelopmentBasicDamageHits == 0; i++) yield return null;
                    Check(player.AttacksUsed == 1, label + ": one basic action");
                    for (int i = 0; i < targets.Length; i++)
                    {
                        // Only target 0 takes basic damage: 1.18 times Damage for Bram, 1 times
                        // for Lumi.
                        float basic = i == 0 ? player.Damage * (role == HeroRoleId.Bram ? 1.18f : 1f) : 0f;
                        // Bram's cleave deals 0.55 times Damage to targets 1 and 2; for example,
                        // Damage 20 gives 11. Lumi has no secondary damage.
                        float secondary = role == HeroRoleId.Bram && (i == 1 || i == 2) ? player.Damage * 0.55f : 0f;
                        CheckDamage(targets[i], label + "/basic/target" + i, basic, secondary, 0f);
                    }
                    for (int i = 0; i < 90; i++) yield return null;
                    for (int i = 0; i < targets.Length; i++)
                        Check(targets[i].DevelopmentTotalDamageHits == (i == 0 || (role == HeroRoleId.Bram && i < 3) ? 1 : 0), label + ": basic no delayed extra target " + i);
                    // The run is reset but the same target objects are kept and repositioned
                    // rather than respawned.
                    player.ResetRun(HeroRoleCatalog.Get(role));
                    // Skill radius is 4.8 for Bram and 5.2 for Lumi. Target 1 sits 0.05 inside it
                    // on x, target 2 exactly on it along z, and target 3 0.05 beyond it on
                    // negative x. For Bram that gives 4.75, 4.8 and -4.85.
                    float radius = role == HeroRoleId.Bram ? 4.8f : 5.2f;
                    positions = new[]
                    {
                        new Vector3(0f, 1f, 2f), new Vector3(radius - 0.05f, 1f, 0f),
                        new Vector3(0f, 1f, -radius), new Vector3(-radius - 0.05f, 1f, 0f)
                    };
                    for (int i = 0; i < targets.Length; i++) { targets[i].DevelopmentPrepareDamageTarget(true); targets[i].transform.position = positions[i]; }
                    yield return null;
                    Button(mode, 2, true); yield return null; Button(mode, 2, false);
                    for (int i = 0; i < 90 && targets[0].DevelopmentSkillDamageHits == 0; i++) yield return null;
                    Check(player.SkillsUsed == 1, label + ": one radial skill action");
                    for (int i = 0; i < targets.Length; i++)
                    {
                        // Targets 0 to 2, including the one on the radius, take 1.2 times Damage
                        // for Bram and 1.45 times for Lumi; target 3 takes nothing.
                        float skill = i < 3 ? player.Damage * (role == HeroRoleId.Bram ? 1.2f : 1.45f) : 0f;
                        CheckDamage(targets[i], label + "/skill/target" + i, 0f, 0f, skill);
                    }
                    for (int i = 0; i < 90; i++) yield return null;
                    for (int i = 0; i < targets.Length; i++)
                    {
                        Check(targets[i].DevelopmentTotalDamageHits == (i < 3 ? 1 : 0), label + ": skill no delayed extra target " + i);
                        // Targets are removed and destroyed only after their last check, then one
                        // frame passes before the next case.
                        game.Enemies.Remove(targets[i]); Destroy(targets[i].gameObject);
                    }
                    yield return null;
                }
        }

        /// <summary>
        /// Holds or releases rightward movement on the given route: the D key for keyboard, the
        /// left stick for gamepad, or the virtual move vector. Releasing the keyboard queues an
        /// empty state, which clears every key. A negative time lets the Input System stamp the
        /// event with the current time.
        /// </summary>
        private void Move(int mode, bool held) {
            if (mode == 0) {
                InputSystem.QueueStateEvent(keyboard, held
                    ? new KeyboardState(Key.D) : default(KeyboardState), -1);
            }
            else if (mode == 1) InputSystem.QueueStateEvent(gamepad, new GamepadState { leftStick = held ? Vector2.right : Vector2.zero }, -1);
            else player.SetVirtualMove(held ? Vector2.right : Vector2.zero);
        }
        /// <summary>
        /// For each role with keyboard and gamepad, restarts a run, clears the first room and picks
        /// a combat route to open the blessing panel. It then navigates the cards through real
        /// device events and submits with a held button. Finally it checks that the blessing is
        /// applied once and that the held input does not leak into the next room's combat.
        /// </summary>
        private IEnumerator BlessingUiSteps() {
            var ui = FindFirstObjectByType<AscentRuntimeUi>();
            // Probe through the same permanent objects used by both entry
            // scenes; injected actions must traverse the actual UI module
            // instead of writing selection directly.
            probeNavigationSystem = EventSystem.current;
            var module = probeNavigationSystem?.GetComponent<InputSystemUIInputModule>();
            Check(ui != null && module?.actionsAsset != null, "Real runtime UI and InputSystem module exist");
            // The original navigation flag and device list are kept in fields before being
            // overwritten.
            originalNavigationEvents = probeNavigationSystem.sendNavigationEvents;
            probeNavigationSystem.sendNavigationEvents = true;
            probeUiActions = module.actionsAsset;
            originalUiDevices = probeUiActions.devices;
            // Limits the UI actions to the probe's own keyboard and gamepad, so only the injected
            // events drive menu navigation.
            probeUiActions.devices = new ReadOnlyArray<InputDevice>(new InputDevice[] { keyboard, gamepad });
            HeroRoleId[] roles = { HeroRoleId.Bram, HeroRoleId.Lumi, HeroRoleId.Nox };
            for (int roleIndex = 0; roleIndex < roles.Length; roleIndex++)
            for (int mode = 0; mode < 2; mode++) {
                HeroRoleId role = roles[roleIndex];
                var sample = new BlessingUiSample {
                    scenario = role + (mode == 0 ? "/keyboard-enter" : "/gamepad-south"),
                    selectedIndex = roleIndex };
                report.blessingUiSamples.Add(sample);
                string label = sample.scenario;
                // Releases action 0 and waits two frames, so no press held from the previous
                // scenario reaches the new run.
                Button(mode, 0, false); yield return null; yield return null;
                // Every scenario starts from a freshly restarted run.
                game.RestartRun(); yield return null;
                game.enabled = true;
                game.SelectHero(role, 0f, 0.5f);
                // Keep enemy AI paused while the hero intro plays.
                foreach (var enemy in game.Enemies) enemy.enabled = false;
                // Companions are paused as well.
                foreach (var ally in game.Companions) ally.enabled = false;
                // The deadline uses unscaled real time, so it still expires if the game changes
                // the time scale during the intro.
                float introDeadline = Time.realtimeSinceStartup + 8f;
                while (game.IsHeroIntroPlaying && Time.realtimeSinceStartup < introDeadline) yield return null;
                Check(!game.IsHeroIntroPlaying && game.Enemies.Count > 0, label + ": actual first room ready");
                // Iterates a copy because killing enemies can change the live list.
                foreach (var enemy in game.Enemies.ToArray()) enemy.TakeDamage(100000f);
                FindFirstObjectByType<EncounterObjectiveController>()?.DevelopmentCompleteRoomInputObjective();
                for (int i = 0; i < 180 && !game.ChoosingRoute; i++) yield return null;
                Check(game.ChoosingRoute, label + ": scripted clear opens routes");
                // Picks the first combat route; FindIndex returns -1 when none exists, which the
                // next check reports.
                int route = Array.FindIndex(game.RouteOptions, option => option.Type == ExpeditionRoomType.Combat);
                Check(route >= 0, label + ": combat route available");
                game.ChooseRoute(route);
                // Two frames let the UI open the panel and set its initial focus.
                yield return null; yield return null;
                Check(ui.DevelopmentBlessingPanelVisible && ui.DevelopmentSelectedBlessingIndex == 0, label + ": real blessing panel focuses first card");
                Check(ui.DevelopmentBlessingLabelsKorean(game.BlessingOffers), label + ": displayed blessing names and stack labels are Korean");
                // Only the first scenario (Bram, keyboard) takes the screenshot, and half a real
                // second passes so the capture finishes.
                if (roleIndex == 0 && mode == 0 && SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null) {
                    string captureDirectory = System.IO.Path.Combine(DevelopmentStorageScope.PersistentPath, "BlessingUiCaptures");
                    System.IO.Directory.CreateDirectory(captureDirectory);
                    ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(captureDirectory, "Bram-first-offers.png"));
                    yield return new WaitForSecondsRealtime(0.5f);
                }
                if (roleSwitchMode) {
                    // The next role wraps around, so Nox switches to Bram. Stepping the nested
                    // enumerator by hand passes each of its yields through this coroutine frame by
                    // frame.
                    IEnumerator switchSteps = RoleSwitchSteps(ui, role, roles[(roleIndex + 1) % roles.Length], mode, label);
                    while (switchSteps.MoveNext()) yield return switchSteps.Current;
                }
                if (roleResumeMode) {
                    IEnumerator resumeSteps = RoleResumeSteps(ui, label);
                    while (resumeSteps.MoveNext()) yield return resumeSteps.Current;
                }
                Vector3 origin = player.transform.position;
                // Starting from card 0, the sequence 1, 2, 1, 0 presses right, right, left, left.
                // Each step chooses its direction from the current index; for example, at index 2
                // with target 1 it presses left.
                foreach (int expected in new[] { 1, 2, 1, 0 }) {
                    int direction = expected > ui.DevelopmentSelectedBlessingIndex ? 1 : -1;
                    if (mode == 0) InputSystem.QueueStateEvent(keyboard, new KeyboardState(direction > 0 ? Key.RightArrow : Key.LeftArrow), -1);
                    else InputSystem.QueueStateEvent(gamepad, new GamepadState().WithButton(direction > 0 ? GamepadButton.DpadRight : GamepadButton.DpadLeft), -1);
                    // Two frames let the UI module read the navigation. Then the release and two
                    // more frames separate it from the next press, so every press is read as new.
                    yield return null; yield return null; Button(mode, 0, false); yield return null; yield return null;
                    sample.navigation.Add(ui.DevelopmentSelectedBlessingIndex);
                    Check(ui.DevelopmentSelectedBlessingIndex == expected, label + ": device navigation reaches card " + expected);
                }
                // Steps right from card 0 as many times as the role's card index.
                for (int index = 0; index < sample.selectedIndex; index++) {
                    if (mode == 0) InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.RightArrow), -1);
                    else InputSystem.QueueStateEvent(gamepad, new GamepadState().WithButton(GamepadButton.DpadRight, true), -1);
                    yield return null; yield return null; Button(mode, 0, false); yield return null; yield return null;
                }
                // The player must not move while the menu is open; drift above 0.01 fails the
                // check.
                sample.menuDrift = Vector3.Distance(origin, player.transform.position);
                Check(ui.DevelopmentSelectedBlessingIndex == sample.selectedIndex && sample.menuDrift < 0.01f && player.AttacksUsed == 0 && player.DashesUsed == 0 && player.SkillsUsed == 0,
                    label + ": selected card ready without combat leakage");
                BlessingDefinition blessing = game.BlessingOffers[sample.selectedIndex];
                sample.blessing = blessing.Id.ToString();
                int previousStacks = player.GetBlessingStacks(blessing.Id);
                // Submits with Enter on keyboard or action 0 on gamepad, and keeps it held until
                // after the next room opens to test that a held submit is harmless.
                if (mode == 0) InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.Enter), -1);
                else Button(mode, 0, true);
                // Leaves as soon as the upgrade choices close, after at most 10 frames.
                for (int i = 0; i < 10 && player.ShowUpgradeChoices; i++) yield return null;
                Check(!player.ShowUpgradeChoices && game.IsRoomTransitioning && player.GetBlessingStacks(blessing.Id) == previousStacks + 1,
                    label + ": real UI submit applies chosen blessing and begins transition");
                // Waits until the transition ends and the next room has spawned enemies, at most
                // 180 frames.
                for (int i = 0; i < 180 && (game.IsRoomTransitioning || game.Enemies.Count == 0); i++) yield return null;
                // Freezes the game and the new enemies so the following counts are not disturbed
                // by AI.
                game.enabled = false;
                foreach (EnemyAgent enemy in game.Enemies) enemy.enabled = false;
                for (int i = 0; i < 20; i++) yield return null;
                foreach (var stack in player.BlessingStacks) sample.totalStacks += stack.Value;
                sample.spawnedEnemies = game.Enemies.Count;
                sample.staleAttacks = player.AttacksUsed;
                sample.staleDashes = player.DashesUsed;
                sample.staleSkills = player.SkillsUsed;
                Check(!ui.DevelopmentBlessingPanelVisible && !game.IsRoomTransitioning && game.Wave == 2 && sample.spawnedEnemies > 0,
                    label + ": actual menu closes and next room opens");
                // One stack is expected in total, or two when role-switch mode has already applied
                // another blessing.
                Check(sample.totalStacks == (roleSwitchMode ? 2 : 1) && player.GetBlessingStacks(blessing.Id) == previousStacks + 1,
                    label + ": held submit does not duplicate blessing");
                Check(sample.staleAttacks == 0 && sample.staleDashes == 0 && sample.staleSkills == 0,
                    label + ": held submit does not become next-room combat");
                // The held submit is released only now, after the next room opened.
                Button(mode, 0, false); yield return null; yield return null;
                EnemyAgent target = null;
                // Keeps the first normal, non-boss, non-elite Chaser as the target and removes and
                // destroys every other enemy. A copy is iterated because the list is changed
                // inside the loop.
                foreach (EnemyAgent enemy in game.Enemies.ToArray()) {
                    if (target == null && enemy.Archetype == EnemyArchetype.Chaser && !enemy.IsBoss && enemy.Elite == EliteModifier.None) target = enemy;
                    else { game.Enemies.Remove(enemy); Destroy(enemy.gameObject); }
                }
                Check(target != null, label + ": generated normal Chaser available");
                target.DevelopmentPrepareDamageTarget(true);
                // 1.7 units ahead puts the target within basic-attack reach.
                target.transform.position = player.transform.position + Vector3.forward * 1.7f;
                Button(mode, 0, true);
                yield return null;
                Button(mode, 0, false);
                // Up to 120 frames for the fresh attack to land; exactly one hit is expected.
                for (int i = 0; i < 120 && target.DevelopmentBasicDamageHits == 0; i++) yield return null;
                sample.freshAttackHits = target.DevelopmentBasicDamageHits;
                Check(player.AttacksUsed == 1 && sample.freshAttackHits == 1 && sample.totalStacks == (roleSwitchMode ? 2 : 1),
                    label + ": release then fresh attack hits once without changing blessing");
                // Resume mode then runs the companion rescue steps against the same target,
                // passing their yields through.
                if (roleResumeMode) {
                    IEnumerator rescueSteps = ResumedCompanionRescueSteps(target, mode, label);
                    while (rescueSteps.MoveNext()) yield return rescueSteps.Current;
                }
                target = null;
            }
        }
    }
}
