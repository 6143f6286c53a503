/*
 * Runs scripted combat scenarios as coroutines that drive the player with simulated input frame by
 * frame and assert the results against real enemy and companion AI. Each scenario loops over three
 * hero roles and three input modes. For every case it resets the run, spawns enemies or a rescue
 * companion through the game's development hooks, waits a bounded number of frames for each
 * expected event, and reads counters from the player, enemies and HUD. All scenarios share the
 * game, player and report fields, and record results through Check, which throws on the first
 * failed condition so that no later step in that sequence runs. Each case removes and destroys
 * what it spawned before the next case starts, so counters and enemy lists begin clean.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace Bririno.Ascent
{
    public sealed partial class MainCombatPlayerProbe : MonoBehaviour
    {
        /// <summary>
        /// Downs the player while a living ally stands far away, so the run continues, then revives
        /// the player directly and lets two real melee enemies swing during revive protection. Both
        /// hits must be blocked, and an escape dash must carry the player out of reach. Protection
        /// must then end on its own and show the expiry line on the HUD. Pursuit damage must resume
        /// afterwards and add up exactly to the health lost. Here the case label shows the input
        /// mode as a number, and mode 2 also saves screenshots.
        /// </summary>
        IEnumerator RevivePressureSteps()
        {
            // Spawn protection is ended once before any case runs, so the only blocks counted
            // below come from revive protection or the dash.
            game.DevelopmentEndSpawnProtection();
            // Sets a fixed windowed size so that the HUD fit checks and screenshots work from the
            // same resolution in every case. The wait uses real time, so it does not depend on the
            // game's time scale.
            Screen.SetResolution(1280, 720, FullScreenMode.Windowed);
            yield return new WaitForSecondsRealtime(0.5f);
            // A missing HUD fails right here, before any later step reads CombatEventLabel.
            var ui = FindFirstObjectByType<AscentRuntimeUi>();
            Check(ui != null, "pressure HUD available");
            // CreateDirectory does nothing if the folder already exists, so repeated runs write
            // their screenshots into the same place.
            var captures = Path.Combine(DevelopmentStorageScope.PersistentPath, "RevivePressure");
            Directory.CreateDirectory(captures);
            // Stays true only if every case shows the expiry wording. A miss here does not stop
            // the case; it fails the single check after the loop, once every case has logged its
            // result.
            bool expiredLabels = true;
            // Three roles times three input modes gives nine cases.
            foreach (var role in new[] { HeroRoleId.Lumi, HeroRoleId.Bram, HeroRoleId.Nox })
            foreach (int mode in new[] { 0, 1, 2 })
            {
                var label = role + "/" + mode;
                // Each case starts from a fresh combat result and run, because the checks below
                // expect counters such as DashesUsed and LastSurvivalSequence to start from this
                // reset.
                game.DevelopmentResetCombatResult();
                player.ResetRun(HeroRoleCatalog.Get(role));
                // The ally is always the same role, whatever the player's role, and is placed away
                // from the fight. Its only job is to be alive, so that downing the player does not
                // end the run.
                var ally = game.DevelopmentSpawnRescueCompanion(HeroRoleId.Bram,
                    new Vector3(-7f, 1f, -7f));
                // Deals twice the maximum health in one call, so the player goes down at once
                // whatever the role's health is (for example, 200 damage against 100 maximum
                // health).
                player.TakeDamage(player.MaxHealth * 2f);
                Check(player.IsDowned && !game.IsRunOver, label + ": downing with living ally");
                // Two enemies stand 3.4 units apart on the x axis, so that both can reach the
                // player.
                var enemies = new[]
                {
                    game.DevelopmentSpawnDamageTarget(new Vector3(-1.7f, 1f, 0f)),
                    game.DevelopmentSpawnDamageTarget(new Vector3(1.7f, 1f, 0f)),
                };
                // One frame passes so that the newly spawned enemies initialize before they are
                // prepared and given a target.
                yield return null;
                // The revive is called directly rather than through a rescue. The health and
                // DamageTaken snapshots taken next are the baseline that the protected hits must
                // leave unchanged.
                player.Revive();
                float health = player.Health;
                float damage = player.DamageTaken;
                foreach (var enemy in enemies)
                {
                    enemy.DevelopmentPrepareDamageTarget(false);
                    enemy.ForceTarget(player, 30f);
                }
                // Waits up to 60 frames, until every enemy has made at least one damage attempt.
                // If the limit runs out, the check below fails and its message carries the attempt
                // and block counts.
                for (int i = 0; i < 60 && enemies.Any(e => e.DevelopmentPlayerDamageAttempts == 0); ++i)
                    yield return null;
                // Passes only if each enemy's swing was counted as exactly one revive block while
                // protection is still active, with health and damage taken unchanged.
                Check(enemies.All(e => e.DevelopmentPlayerReviveBlocks == 1)
                    && player.IsReviveProtected && player.Health == health
                    && player.DamageTaken == damage,
                    label + string.Format(
                        ": both real melee impacts blocked during revive protection (attempts={0}, blocks={1}, protection={2:F3}, health={3:F2}/{4:F2})",
                        string.Join(",", enemies.Select(e => e.DevelopmentPlayerDamageAttempts)),
                        string.Join(",", enemies.Select(e => e.DevelopmentPlayerReviveBlocks)),
                        player.ReviveProtectionRemaining, player.Health, health));
                // Waiting one frame and then to the end of that frame lets the HUD rebuild its
                // combat event line before it is read.
                yield return null; yield return new WaitForEndOfFrame();
                Check(ui.CombatEventLabel.Contains("[소생 보호]") && ui.CombatEventFits,
                    label + ": protected-hit HUD visible and fits: " + ui.CombatEventLabel);
                var origin = player.transform.position;
                // Action 1 is pressed for one frame and then released. The check that follows
                // treats it as the dash.
                Button(mode, 1, true); yield return null; Button(mode, 1, false);
                Check(player.DashesUsed == 1 && player.IsDashing,
                    label + ": escape dash accepted after two protected hits");
                // Waits up to 90 frames for both protection and the dash to finish, so the next
                // checks see the state after protection.
                for (int i = 0; i < 90 && (player.IsReviveProtected || player.IsDashing); ++i)
                    yield return null;
                yield return null; yield return new WaitForEndOfFrame();
                // Moving more than 2 units from the point where the dash began counts as leaving
                // the melee area. An unchanged health shows that nothing landed during the escape.
                Check(Vector3.Distance(origin, player.transform.position) > 2f
                    && player.Health == health,
                    label + ": dash actually leaves the melee area without health loss");
                Check(!player.IsReviveProtected && !player.ReviveProtectionAuraActive,
                    label + ": protection and aura expire naturally");
                // Snapshot of the survival sequence; a later hit must raise it above this value.
                int sequence = player.LastSurvivalSequence;
                // The expiry line must hold both the protection-ended tag and the no-prior-damage
                // marker. The result is logged for each case and folded into expiredLabels instead
                // of failing here.
                bool expired = ui.CombatEventLabel.Contains("[소생 보호 종료]")
                    && ui.CombatEventLabel.Contains("직전 피해 없음");
                expiredLabels &= expired;
                Debug.Log("[RevivePressureExpiry] role=" + role + " input=" + mode + " label=" + ui.CombatEventLabel + " passed=" + expired);
                // One screenshot per role, taken only in mode 2. The frame that follows lets the
                // capture happen before the HUD changes.
                if (mode == 2)
                {
                    ScreenCapture.CaptureScreenshot(Path.Combine(captures, role + "-expired.png"));
                    yield return null;
                }

                // Enemy positions are saved here to prove later that the enemies moved while
                // chasing the player.
                var positions = enemies.Select(e => e.transform.position).ToArray();
                // Allows up to 600 frames for both enemies to apply damage once protection has
                // ended.
                for (int i = 0; i < 600 && enemies.Any(e =>
                        e.DevelopmentPlayerDamageApplied <= 0f); ++i)
                    yield return null;
                Check(enemies.All(e => e.DevelopmentPlayerDamageApplied > 0f)
                    && !player.IsDowned,
                    label + ": both live enemies pursue and damage after protection");
                // Each enemy must end more than half a unit away from where it was saved, which
                // shows it chased the player rather than standing still.
                for (int i = 0; i < enemies.Length; ++i)
                    Check(Vector3.Distance(positions[i], enemies[i].transform.position) > .5f,
                        label + ": live pursuit movement " + i);
                // The damage applied by both enemies must match both the drop in health and the
                // rise in DamageTaken, within 0.01. For example, with 80 health before, hits of 6
                // and 9 must leave 65 health and add 15 to DamageTaken.
                float applied = enemies.Sum(e => e.DevelopmentPlayerDamageApplied);
                Check(Mathf.Abs(health - player.Health - applied) < .01f
                    && Mathf.Abs(player.DamageTaken - damage - applied) < .01f,
                    label + ": enemy damage totals match health loss");
                // A real hit after protection must advance the survival sequence past the snapshot
                // and record Hit as the outcome.
                Check(player.LastSurvivalSequence > sequence
                    && player.LastSurvivalOutcome == NetworkSurvivalOutcome.Hit,
                    label + ": fresh post-protection hit replaces survival outcome");
                yield return null; yield return new WaitForEndOfFrame();
                // The HUD must switch to the hit tag, drop all protection wording and still fit on
                // screen.
                Check(ui.CombatEventLabel.Contains("[피격]")
                    && !ui.CombatEventLabel.Contains("소생 보호") && ui.CombatEventFits,
                    label + ": fresh Korean hit HUD replaces expired protection");
                if (mode == 2)
                {
                    ScreenCapture.CaptureScreenshot(
                        Path.Combine(captures, role + "-hit.png"));
                    yield return null;
                }
                // Steers right for 12 frames and then releases. Moving more than 0.2 units shows
                // that control works after the new hit.
                var beforeMove = player.transform.position;
                Direction(mode, Vector2.right);
                for (int i = 0; i < 12; ++i) yield return null;
                Direction(mode, Vector2.zero);
                Check(Vector3.Distance(beforeMove, player.transform.position) > .2f
                    && !player.IsDowned, label + ": movement available after re-hit");
                // The protectedHits=2 in this log line is fixed text. It matches the earlier check
                // that each of the two enemies was blocked once.
                Debug.Log("[RevivePressureCase] role=" + role + " input=" + mode
                    + " protectedHits=2 damage=" + applied.ToString("F2")
                    + " dashDistance=" + Vector3.Distance(origin, beforeMove).ToString("F2")
                    + " passed=True");
                // Removing spawned actors from the game's lists and destroying them keeps them out
                // of the next case. Destroy takes effect at the end of the frame, hence the yield
                // after it.
                foreach (var enemy in enemies)
                {
                    game.Enemies.Remove(enemy); Destroy(enemy.gameObject);
                }
                game.Companions.Remove(ally); Destroy(ally.gameObject);
                yield return null;
            }
            // The single check that fails if any case lacked the expiry wording.
            Check(expiredLabels,
                "all live pursuit HUD lines distinguish expired revive protection");
        }

        /// <summary>
        /// A real enemy downs the player while an ally is alive. The ally's AI must then approach
        /// and channel the rescue while the downed player's inputs do nothing. The rescue must
        /// restore 55 percent health and start a short revive protection. Next, a fresh enemy's hit
        /// must be blocked, and damage must resume once protection ends. Finally, movement, attack,
        /// dash and skill must all work again. Input modes run in the order 2, 0, 1.
        /// </summary>
        IEnumerator RescueSteps()
        {
            game.DevelopmentEndSpawnProtection();
            foreach (var role in new[] { HeroRoleId.Bram, HeroRoleId.Lumi, HeroRoleId.Nox })
            foreach (int mode in new[] { 2, 0, 1 })
            {
                // The mode number indexes the names keyboard, gamepad and virtual for the label.
                var label = role + "/" + new[] { "keyboard", "gamepad", "virtual" }[mode];
                game.DevelopmentResetCombatResult();
                player.ResetRun(HeroRoleCatalog.Get(role));
                // The ally's role always differs from the player's: a Bram player gets a Lumi
                // ally, and every other role gets a Bram ally. The ally stands 1.7 units behind
                // and the enemy 1.7 units ahead on z.
                var ally = game.DevelopmentSpawnRescueCompanion(
                    role == HeroRoleId.Bram ? HeroRoleId.Lumi : HeroRoleId.Bram,
                    new Vector3(0f, 1f, -1.7f));
                var enemy = game.DevelopmentSpawnDamageTarget(new Vector3(0f, 1f, 1.7f));
                yield return null;
                enemy.DevelopmentPrepareDamageTarget(false);
                enemy.ForceTarget(player, 60f);
                // Allows up to 1800 frames for the enemy's real attacks to down the player.
                for (int i = 0; i < 1800 && !player.IsDowned; ++i)
                    yield return null;
                // Because the ally is alive, downing the player must leave the run going rather
                // than wiping the party.
                Check(player.IsDowned && !game.IsRunOver && ally.Health > 0f,
                    label + ": real enemy downing does not wipe living party");
                Check(game.PlayerRescueAssignee == ally,
                    label + ": living ally assigned to rescue");
                // Use a real damaged foe for the inspectable down pose, then
                // remove its AI. Companion AI remains bounded and real: the
                // rescuer must approach and channel with its normal policy.
                enemy.enabled = false;
                // The ally's component is switched on so that its AI updates while it carries out
                // the rescue.
                ally.enabled = true;
                // Reaching 0.2 revive progress within 180 frames shows that the ally arrived and
                // began channeling.
                for (int i = 0; i < 180 && player.DownedReviveProgress < .2f; ++i)
                    yield return null;
                Check(player.IsDowned && player.IsBeingRevived
                    && ally.IsRescuingPlayer && player.DownedReviveProgress >= .2f,
                    label + ": ally AI approaches and channels rescue");
                // While downed, each action 0 to 2 is pressed and released, then movement is held
                // for 8 frames. Nothing may register, and the player may drift less than 0.01
                // units.
                var downPosition = player.transform.position;
                for (int action = 0; action < 3; ++action)
                {
                    Button(mode, action, true); yield return null;
                    Button(mode, action, false); yield return null;
                }
                Move(mode, true);
                for (int i = 0; i < 8; ++i) yield return null;
                Move(mode, false);
                Check(player.AttacksUsed == 0 && player.DashesUsed == 0
                    && player.SkillsUsed == 0
                    && Vector3.Distance(downPosition, player.transform.position) < .01f,
                    label + ": downed inputs remain inactive during rescue");
                // Gives the rescue up to 300 frames to finish.
                for (int i = 0; i < 300 && player.IsDowned; ++i) yield return null;
                var sample = new RescueSample { scenario = label,
                    revivedHealth = player.Health,
                    protectionSeconds = player.ReviveProtectionRemaining,
                    rescueStarts = ally.PlayerRescuesStarted,
                    rescueCompletions = ally.PlayerRescuesCompleted };
                report.rescueSamples.Add(sample);
                // For example, a maximum health of 120 must revive to 66.
                Check(!player.IsDowned && !game.IsRunOver
                    && Mathf.Abs(player.Health - player.MaxHealth * .55f) < .01f,
                    label + ": AI rescue restores 55 percent health without wipe");
                // Each rescue counter must be exactly one, and both the rescuing and revived flags
                // must clear, so the rescue did not restart or run twice.
                Check(ally.PlayerRescuesStarted == 1 && ally.PlayerRescuesCompleted == 1
                    && !ally.IsRescuingPlayer && !player.IsBeingRevived
                    && player.DownedTimeRemaining == 0f,
                    label + ": rescue lifecycle completes once");
                ally.enabled = false; // isolate the stale-input assertion window
                // Three frames give any presses buffered while downed time to show up in the
                // counters, which must stay at zero.
                for (int i = 0; i < 3; ++i) yield return null;
                sample.staleAttacks = player.AttacksUsed;
                sample.staleDashes = player.DashesUsed;
                sample.staleSkills = player.SkillsUsed;
                Check(sample.staleAttacks == 0 && sample.staleDashes == 0
                    && sample.staleSkills == 0,
                    label + ": downed presses are not replayed after revive");
                // The protection time recorded at revive must exceed 0.6 seconds, and the aura
                // must already be on without any input.
                Check(player.IsReviveProtected && sample.protectionSeconds > .6f
                    && player.ReviveProtectionAuraActive,
                    label + ": short revive protection and aura start automatically");

                // Independent real-hit protection proof on the revived character.
                game.Enemies.Remove(enemy); Destroy(enemy.gameObject);
                // A new enemy is placed 1.7 units in front of wherever the revived player now
                // stands, after the old enemy has been removed.
                enemy = game.DevelopmentSpawnDamageTarget(
                    player.transform.position + Vector3.forward * 1.7f);
                yield return null;
                enemy.DevelopmentPrepareDamageTarget(false);
                enemy.ForceTarget(player, 10f);
                float damage = player.DamageTaken;
                // Up to 60 frames for the first attempt. That attempt must count as one revive
                // block and leave health equal to the value recorded at revive.
                for (int i = 0; i < 60 && enemy.DevelopmentPlayerDamageAttempts == 0; ++i)
                    yield return null;
                sample.protectedHits = enemy.DevelopmentPlayerReviveBlocks;
                Check(sample.protectedHits == 1 && player.DamageTaken == damage
                    && Mathf.Abs(player.Health - sample.revivedHealth) < .01f,
                    label + ": actual enemy hit blocked by revive protection");
                Check(player.LastSurvivalOutcome ==
                    NetworkSurvivalOutcome.ReviveProtected,
                    label + ": protection feedback recorded");
                // Up to 180 frames for DamageTaken to change, which marks the first hit that lands
                // after protection. Its amount is stored in the sample.
                for (int i = 0; i < 180 && player.DamageTaken == damage; ++i)
                    yield return null;
                sample.postProtectionDamage = player.DamageTaken - damage;
                Check(!player.IsReviveProtected && sample.postProtectionDamage > 0f
                    && !player.IsDowned,
                    label + ": enemy damage resumes after protection expires");

                // Movement is held for 12 frames, and one more frame passes before measuring so
                // that the final step is counted.
                Vector3 position = player.transform.position;
                Move(mode, true);
                for (int i = 0; i < 12; ++i) yield return null;
                Move(mode, false);
                yield return null;
                sample.movement = Vector3.Distance(position, player.transform.position);
                Check(sample.movement > .2f, label + ": routed movement resumes after revive and hit");
                Button(mode, 0, true); yield return null; Button(mode, 0, false);
                Check(player.AttacksUsed == 1, label + ": fresh attack accepted after revive");
                // The dash is pressed only once the attack can be cancelled into a dash, so it is
                // not rejected for happening mid-attack.
                for (int i = 0; i < 90 && !player.CanDashCancelAttack; ++i)
                    yield return null;
                Button(mode, 1, true); yield return null; Button(mode, 1, false);
                Check(player.DashesUsed == 1 && player.IsDashing,
                    label + ": fresh dash accepted after revive");
                // Waits until the dash has no more than 0.07 of its travel left, so that the skill
                // press lands late in the dash.
                for (int i = 0; i < 30 && player.DevelopmentDashTravelRemaining > .07f; ++i)
                    yield return null;
                Button(mode, 2, true); yield return null; Button(mode, 2, false);
                for (int i = 0; i < 90 && player.SkillsUsed == 0; ++i)
                    yield return null;
                Check(player.SkillsUsed == 1 && !player.IsDowned,
                    label + ": fresh late dash skill accepted after revive");
                // Removes this case's enemy and ally before the next role or mode.
                game.Enemies.Remove(enemy); Destroy(enemy.gameObject);
                game.Companions.Remove(ally); Destroy(ally.gameObject);
                yield return null;
            }
        }

        /// <summary>
        /// Three real enemies attack together at close range, and a dash pressed just before impact
        /// must block all three in the same frame without losing health and award one perfect
        /// dodge. Their later hits must then add up to the health lost and reach the downed state,
        /// playing the downed animation once. With no companion present, the run must end as a
        /// party wipe, and after that no input may act, move or cause more damage.
        /// </summary>
        IEnumerator SurvivalSteps()
        {
            game.DevelopmentEndSpawnProtection();
            foreach (var role in new[] { HeroRoleId.Bram, HeroRoleId.Lumi, HeroRoleId.Nox })
            for (int mode = 0; mode < 3; ++mode)
            {
                var label = role + "/" + new[] { "keyboard", "gamepad", "virtual" }[mode];
                game.DevelopmentResetCombatResult();
                player.ResetRun(HeroRoleCatalog.Get(role));
                var position = new Vector3(0f, 1f, 1000f);
                // The player is placed at whatever point ClampToArena returns for a far z value.
                player.transform.position = game.ClampToArena(position);
                // Use the real enemy controller, melee windup, target detection,
                // and hit application.
                var enemies = new EnemyAgent[3];
                // The enemies stand at x offsets of -0.8, 0 and 0.8, 1.6 units behind the player
                // (i=0 gives -0.8).
                for (int i = 0; i < enemies.Length; ++i)
                    enemies[i] = game.DevelopmentSpawnDamageTarget(
                        player.transform.position + new Vector3((i - 1) * .8f, 0f, -1.6f));
                yield return null;
                foreach (var enemy in enemies) enemy.DevelopmentPrepareDamageTarget(false);
                // Waits up to 90 frames until the first enemy's windup is above 0 and no more than
                // 0.065, which is just before impact.
                for (int i = 0; i < 90 && (!(enemies[0].DevelopmentMeleeWindup > 0f)
                        || !(enemies[0].DevelopmentMeleeWindup <= .065f)); ++i)
                    yield return null;
                Check(enemies[0].DevelopmentMeleeWindup > 0f
                    && enemies[0].DevelopmentMeleeWindup <= .065f,
                    label + ": real melee windup near impact");
                Check(player.DamageTaken == 0f && !game.IsSpawnProtected,
                    label + ": full health without spawn protection");
                // The dash is pressed inside that late windup, so the impacts that follow fall in
                // its invulnerable window.
                Button(mode, 1, true); yield return null; Button(mode, 1, false);
                Check(player.DashesUsed == 1 && player.IsDashing,
                    label + ": routed dash starts");
                // Waits up to 30 frames for the third enemy to swing.
                for (int i = 0; i < 30 && enemies[2].DevelopmentPlayerDamageAttempts == 0; ++i)
                    yield return null;
                // Each enemy must show exactly one attempt and one dash block. The running total
                // is kept for the sample and shown in the label.
                int blocked = 0;
                foreach (var enemy in enemies)
                {
                    Check(enemy.DevelopmentPlayerDamageAttempts == 1
                        && enemy.DevelopmentPlayerDashBlocks == 1,
                        label + ": each in-range enemy attack blocked by dash " + blocked);
                    blocked += enemy.DevelopmentPlayerDashBlocks;
                }
                // All three first block frames must match, which proves the impacts happened
                // together.
                Check(enemies[0].DevelopmentFirstDashBlockFrame
                    == enemies[1].DevelopmentFirstDashBlockFrame
                    && enemies[1].DevelopmentFirstDashBlockFrame
                    == enemies[2].DevelopmentFirstDashBlockFrame,
                    label + ": three impacts in same frame");
                Check(player.DamageTaken == 0f && Mathf.Approximately(player.Health, player.MaxHealth),
                    label + ": zero dash health loss");
                // Three blocked hits in one frame must still count as a single perfect dodge.
                Check(player.PerfectDodges == 1,
                    label + ": concurrent attacks award one perfect dodge");
                // Waits up to 180 frames for the first damage after the dash, which shows
                // invulnerability ended.
                for (int i = 0; i < 180 && player.DamageTaken == 0f; ++i)
                    yield return null;
                float afterDash = player.DamageTaken;
                Check(!player.DevelopmentDashInvulnerable && afterDash > 0f
                    && !player.IsDefeated,
                    label + ": damage resumes after invulnerability");
                // Each enemy must have contributed damage, and the total must match both
                // DamageTaken and the health lost within 0.01.
                float sum = 0f;
                foreach (var enemy in enemies)
                {
                    Check(enemy.DevelopmentPlayerDamageApplied > 0f,
                        label + ": each enemy contributes damage " + sum);
                    sum += enemy.DevelopmentPlayerDamageApplied;
                }
                Check(Mathf.Abs(sum - player.DamageTaken) < .01f
                    && Mathf.Abs(player.MaxHealth - player.Health - sum) < .01f,
                    label + ": cumulative damage matches health loss");

                // Exact animation endpoint. Multiple real controller hits must
                // remain dead, but Downed triggers exactly once.
                int transitions = player.AnimationDownedTransitionsPlayed;
                // Allows up to 1800 frames of repeated real hits until the player is defeated.
                for (int i = 0; i < 1800 && !player.IsDefeated; ++i)
                    yield return null;
                Check(player.Health == 0f && player.IsDowned,
                    label + ": real repeated enemy hits reach downed state");
                // Six frames let the animator run, so a second downed transition would be caught.
                for (int i = 0; i < 6; ++i) yield return null;
                Check(player.AnimationDownedTransitionsPlayed == transitions + 1,
                    label + ": one downed animation transition");
                // With no companion spawned, going down ends the run with the party-defeated
                // reason.
                Check(game.IsRunOver && game.RunEndReason == "IXDETRA PARTY DEFEATED",
                    label + ": solo party wipe recorded");
                Vector3 defeated = player.transform.position;
                float takenAtDeath = player.DamageTaken;
                // Each action is pressed and released, then movement is held. DashesUsed must stay
                // at the 1 from the earlier dash.
                for (int action = 0; action < 3; ++action)
                {
                    Button(mode, action, true);
                    yield return null;
                    Button(mode, action, false);
                    yield return null;
                }
                Move(mode, true);
                for (int i = 0; i < 12; ++i) yield return null;
                Move(mode, false);
                // A further 90 frames give any buffered action time to appear before the counters
                // are read.
                for (int i = 0; i < 90; ++i) yield return null;
                Check(player.AttacksUsed == 0 && player.SkillsUsed == 0
                    && player.DashesUsed == 1,
                    label + ": downed input cannot attack dash or cast");
                Check(Vector3.Distance(defeated, player.transform.position) < .01f
                    && !player.IsDashing && !player.DevelopmentSkillAfterDashQueued,
                    label + ": downed movement and buffered skill remain inactive");
                Check(player.Health == 0f && player.DamageTaken == takenAtDeath
                    && player.AnimationDownedTransitionsPlayed == transitions + 1,
                    label + ": no repeated death or post-wipe damage");
                var sample = new SurvivalSample { scenario = label,
                    maxHealth = player.MaxHealth, damageTaken = takenAtDeath,
                    damageAfterDash = afterDash, blockedAttempts = blocked,
                    perfectDodges = player.PerfectDodges,
                    downedTransitions = player.AnimationDownedTransitionsPlayed
                        - transitions,
                    attempts = new int[3], blockedFrames = new int[3],
                    appliedDamage = new float[3] };
                // The sum is reset and rebuilt from the final per-enemy damage, so that it
                // includes the lethal hit. Each enemy is read before it is removed and destroyed
                // in the same loop.
                sum = 0f;
                for (int i = 0; i < enemies.Length; ++i)
                {
                    sample.attempts[i] = enemies[i].DevelopmentPlayerDamageAttempts;
                    sample.blockedFrames[i] = enemies[i].DevelopmentFirstDashBlockFrame;
                    sample.appliedDamage[i] = enemies[i].DevelopmentPlayerDamageApplied;
                    sum += sample.appliedDamage[i];
                    game.Enemies.Remove(enemies[i]);
                    Destroy(enemies[i].gameObject);
                }
                Check(Mathf.Abs(sum - takenAtDeath) < .01f,
                    label + ": final damage accounting includes lethal hit");
                report.survivalSamples.Add(sample);
                yield return null;
            }
        }

        /// <summary>
        /// An enemy spawned 6 units away must approach and hurt the player on its own, and the hit
        /// animation must play. Then one attack, a dash, a late-dash skill and a second attack must
        /// each land exactly once on the live enemy, with its counterattacks and the player's
        /// movement in between. The final count of 3 hits (two basic, one skill) rules out
        /// duplicate or ghost actions.
        /// </summary>
        IEnumerator LiveSteps()
        {
            game.DevelopmentEndSpawnProtection();
            foreach (var role in new[] { HeroRoleId.Bram, HeroRoleId.Lumi, HeroRoleId.Nox })
            for (int mode = 0; mode < 3; ++mode)
            {
                var label = role + "/" + new[] { "keyboard", "gamepad", "virtual" }[mode];
                player.ResetRun(HeroRoleCatalog.Get(role));
                var enemy = game.DevelopmentSpawnDamageTarget(new Vector3(0f, 0f, 6f));
                yield return null;
                enemy.DevelopmentPrepareDamageTarget(false);
                var origin = enemy.transform.position;
                float health = player.Health;
                // Allows up to 480 frames for the enemy's AI to close the distance and land a hit.
                // The travel and first health loss are measured right after.
                for (int i = 0; i < 480 && player.DamageTaken == 0f; ++i) yield return null;
                float travel = Vector3.Distance(origin, enemy.transform.position);
                float firstHealthLoss = health - player.Health;
                Check(enemy.enabled && travel > 1f,
                    label + ": AI approached without scripted movement");
                Check(!game.IsSpawnProtected && firstHealthLoss > 0f
                    && player.DamageTaken > 0f && !player.IsDefeated,
                    label + ": real enemy attack damaged living player");
                // The hit animation may already be active, and otherwise it is polled for up to 6
                // frames. The OR keeps it true once it has been seen.
                bool hitAnimation = player.DevelopmentHitAnimationActive;
                for (int i = 0; i < 6 && !hitAnimation; ++i)
                {
                    yield return null;
                    hitAnimation |= player.DevelopmentHitAnimationActive;
                }
                Check(hitAnimation && player.BaseHitTriggersPlayed > 0,
                    label + ": hit reaction animation observed");

                // Live landed attack after the hit reaction settles.
                Button(mode, 0, true); yield return null; Button(mode, 0, false);
                // Allows up to 120 frames for the attack to register exactly one basic hit.
                for (int i = 0; i < 120 && enemy.DevelopmentBasicDamageHits == 0; ++i)
                    yield return null;
                Check(player.AttacksUsed == 1 && enemy.DevelopmentBasicDamageHits == 1,
                    label + ": attack input after hit lands once on live AI");
                for (int i = 0; i < 90 && !player.CanDashCancelAttack; ++i)
                    yield return null;
                Button(mode, 1, true); yield return null; Button(mode, 1, false);
                Check(player.IsDashing && player.DashesUsed == 1,
                    label + ": dash accepts input after hit and attack");
                // Waits until the dash has no more than 0.07 of its travel left, and the dash must
                // still be active, so the skill press falls late in the dash.
                for (int i = 0; i < 30 && player.DevelopmentDashTravelRemaining > .07f; ++i)
                    yield return null;
                Check(player.IsDashing,
                    label + ": late dash window reached against live AI");
                Button(mode, 2, true); yield return null; Button(mode, 2, false);
                // Allows up to 180 frames for the buffered skill to hit once.
                for (int i = 0; i < 180 && enemy.DevelopmentSkillDamageHits == 0; ++i)
                    yield return null;
                Check(player.SkillsUsed == 1 && enemy.DevelopmentSkillDamageHits == 1,
                    label + ": buffered skill lands once on live AI");
                // Sixty frames let the dash and any queued skill finish before checking that both
                // flags have cleared.
                for (int i = 0; i < 60; ++i) yield return null;
                Check(!player.IsDashing && !player.DevelopmentSkillAfterDashQueued
                    && !player.IsDefeated,
                    label + ": action chain releases transient state");
                float damageBeforeCounter = player.DamageTaken;
                // Allows up to 480 frames for the enemy to deal more damage than before, which
                // shows its AI resumed after the player's chain.
                for (int i = 0; i < 480 && player.DamageTaken <= damageBeforeCounter; ++i)
                    yield return null;
                Check(enemy.enabled && player.DamageTaken > damageBeforeCounter
                    && !player.IsDefeated,
                    label + ": AI resumes counterattack after player chain");
                Vector3 before = player.transform.position;
                Move(mode, true);
                for (int i = 0; i < 12; ++i) yield return null;
                Move(mode, false);
                yield return null;
                float moved = Vector3.Distance(before, player.transform.position);
                Check(moved > .2f, label + ": routed movement responds after counterattack");
                Button(mode, 0, true); yield return null; Button(mode, 0, false);
                // Waits for a second basic hit. Together with the skill, this must bring the
                // enemy's total to exactly three.
                for (int i = 0; i < 120 && enemy.DevelopmentBasicDamageHits < 2; ++i)
                    yield return null;
                Check(player.AttacksUsed == 2 && enemy.DevelopmentBasicDamageHits == 2,
                    label + ": second attack lands after counterattack and movement");
                Check(enemy.DevelopmentTotalDamageHits == 3 && player.SkillsUsed == 1
                    && player.DashesUsed == 1,
                    label + ": no ghost action or duplicate damage");
                report.liveSamples.Add(new LiveSample { scenario = label,
                    enemyTravel = travel, firstHealthLoss = firstHealthLoss,
                    damageTaken = player.DamageTaken, movementAfterHit = moved,
                    attacks = player.AttacksUsed, dashes = player.DashesUsed,
                    skills = player.SkillsUsed,
                    enemyBasicHits = enemy.DevelopmentBasicDamageHits,
                    enemySkillHits = enemy.DevelopmentSkillDamageHits });
                // Removes the enemy so the next case spawns a fresh one with zeroed counters.
                game.Enemies.Remove(enemy); Destroy(enemy.gameObject);
                yield return null;
            }
        }

        /// <summary>
        /// Adds the target's damage figures to the report, then asserts that each category was hit
        /// exactly once when its expected damage is positive and not at all otherwise. Health lost
        /// is measured from 1000. For example, basic 12, secondary 0 and skill 30 require hit
        /// counts of 1, 0 and 1, a total of 2, and 958 health left within 0.02.
        /// </summary>
        void CheckDamage(EnemyAgent enemy, string label, float basic, float secondary, float skill)
        {
            report.damageSamples.Add(new DamageSample { scenario = label,
                basic = enemy.DevelopmentBasicDamage, secondary = enemy.DevelopmentSecondaryDamage,
                skill = enemy.DevelopmentSkillDamage, basicHits = enemy.DevelopmentBasicDamageHits,
                secondaryHits = enemy.DevelopmentSecondaryDamageHits,
                skillHits = enemy.DevelopmentSkillDamageHits,
                totalHits = enemy.DevelopmentTotalDamageHits,
                healthLost = 1000f - enemy.DevelopmentDamageHealth });
            int b = basic > 0 ? 1 : 0, s = secondary > 0 ? 1 : 0, k = skill > 0 ? 1 : 0;
            Check(enemy.DevelopmentBasicDamageHits == b
                && enemy.DevelopmentSecondaryDamageHits == s
                && enemy.DevelopmentSkillDamageHits == k
                && enemy.DevelopmentTotalDamageHits == b + s + k,
                label + ": exact hit categories and counts");
            Check(Mathf.Abs(enemy.DevelopmentBasicDamage - basic) < .01f
                && Mathf.Abs(enemy.DevelopmentSecondaryDamage - secondary) < .01f
                && Mathf.Abs(enemy.DevelopmentSkillDamage - skill) < .01f
                && Mathf.Abs(1000f - enemy.DevelopmentDamageHealth - basic - secondary - skill) < .02f,
                label + ": exact per-target damage and health");
        }

        /// <summary>
        /// A failed condition throws with the label, so the iterator running this step stops.
        /// Passing labels are added to report.checks in the order they ran.
        /// </summary>
        void Check(bool condition, string label)
        {
            if (!condition) throw new InvalidOperationException(label);
            report.checks.Add(label);
        }
    }
}
