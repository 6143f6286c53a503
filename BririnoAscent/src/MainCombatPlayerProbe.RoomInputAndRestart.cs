/*
 * Coroutine steps that drive the real game through injected input and assert on what it does,
 * recording the measurements in report samples. Input goes through three modes: the label arrays
 * map 0 to keyboard, 1 to gamepad and 2 to virtual. Keyboard and gamepad presses are queued as
 * Input System state events, and the Move and Button helpers cover the rest. RoomInputSteps walks
 * roles and modes through room clear, route choice, blessing choice and portal transition.
 * RestartSteps loses a run and checks what RestartRun clears and what a fresh run allows.
 * RescueTerminalSteps checks that a run-ending result locks out late revives, duplicate callbacks
 * and further input, and ResumedCompanionRescueSteps checks a restored party's rescue and skill.
 * Each yield return null waits one frame when the enumerator runs as a Unity coroutine, so the
 * frame counts below are upper bounds on waits.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace Bririno.Ascent
{
    public sealed partial class MainCombatPlayerProbe : MonoBehaviour
    {
        /// <summary>
        /// Turns a direction into one injected press: mode 0 uses the arrow keys and any other mode
        /// uses the gamepad d-pad. A nonzero y wins over x, so (1, 0) gives Right, (0, -1) gives
        /// Down and (1, 1) gives Up. With x and y both zero, x &gt; 0 is false, so the result is
        /// Left.
        /// </summary>
        private void MenuDirection(int mode, int x, int y = 0)
        {
            if (mode == 0)
            {
                // KeyboardState(key) describes a full keyboard state with only this key down.
                // Queuing it therefore also reports every other key as up.
                Key key = y != 0 ? y > 0 ? Key.UpArrow : Key.DownArrow : x > 0 ? Key.RightArrow : Key.LeftArrow;
                InputSystem.QueueStateEvent(keyboard, new KeyboardState(key));
            }
            else
            {
                GamepadButton button = y != 0
                    ? y > 0 ? GamepadButton.DpadUp : GamepadButton.DpadDown
                    : x > 0 ? GamepadButton.DpadRight : GamepadButton.DpadLeft;
                // A fresh GamepadState has all buttons released and the sticks centred, so this
                // event presses only the chosen d-pad button.
                InputSystem.QueueStateEvent(gamepad, new GamepadState().WithButton(button, true));
            }
        }
        /// <summary>
        /// Keyboard mode presses Enter. Every other mode presses action 0 through Button, and no
        /// release is queued here.
        /// </summary>
        private void MenuSubmit(int mode)
        {
            if (mode == 0) InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.Enter));
            else Button(mode, 0, true);
        }

        /// <summary>
        /// Expects a downed companion restored by a resume. It revives that companion with the
        /// interact input and then uses the role skill on the given enemy. Results are written to
        /// activeResumeSample.
        /// </summary>
        private System.Collections.IEnumerator ResumedCompanionRescueSteps(
            EnemyAgent enemy, int mode, string label)
        {
            // List.Find returns the first companion that is downed, or null if none is.
            CoopCompanion ally = game.Companions.Find(
                candidate => candidate.IsDowned);
            Check(ally != null, label + ": restored downed companion reaches next room");
            activeResumeSample.rescuedRole = ally.Role.Id.ToString();
            // Places the ally 1.7 units behind the player. The waits below give the game 50 frames
            // to see it in range before the interact press.
            ally.transform.position = player.transform.position + Vector3.back * 1.7f;
            for (int i = 0; i < 50; i++) yield return null;
            // Keyboard mode presses F. Every other mode, including virtual mode 2, goes through
            // the gamepad's North button here.
            if (mode == 0) InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.F));
            else InputSystem.QueueStateEvent(gamepad, new GamepadState().WithButton(GamepadButton.North, true));
            // Waits at most 120 frames for revive progress to reach 0.2. The same 0.2 threshold is
            // then checked together with IsReviving, so a rescue that never starts fails the
            // check.
            for (int i = 0; i < 120 && ally.ReviveProgress < 0.2f; i++) yield return null;
            activeResumeSample.reviveProgressObserved = ally.ReviveProgress;
            Check(player.IsReviving && ally.IsDowned && ally.ReviveProgress >= 0.2f,
                label + ": routed F or North starts real restored-companion rescue");
            // Keeps waiting, for at most 240 frames, while the ally is still downed. Button action
            // 0 is then released, and two frames let the revive settle before health is sampled.
            for (int i = 0; i < 240 && ally.IsDowned; i++) yield return null;
            Button(mode, 0, false);
            yield return null;
            yield return null;
            activeResumeSample.revivedHealthFraction = ally.HealthFraction;
            // A completed revive should leave the ally at 0.55 of full health within 0.001, with
            // progress reset to exactly zero.
            Check(!ally.IsDowned && Mathf.Abs(ally.HealthFraction - 0.55f) < 0.001f &&
                ally.ReviveProgress == 0f,
                label + ": restored companion revived to 55 percent health");
            Check(!player.IsReviving && player.CurrentReviveTarget == null,
                label + ": rescue release clears interaction");
            // Puts the enemy 1.7 units in front of the player and presses action 2. The check
            // below ties action 2 to SkillsUsed. Then it waits up to 180 frames for a skill damage
            // hit to register.
            enemy.transform.position = player.transform.position + Vector3.forward * 1.7f;
            for (int i = 0; i < 3; i++) yield return null;
            Button(mode, 2, true);
            yield return null;
            Button(mode, 2, false);
            for (int i = 0; i < 180 && enemy.DevelopmentSkillDamageHits == 0; i++) yield return null;
            activeResumeSample.skillHits = enemy.DevelopmentSkillDamageHits;
            Check(player.SkillsUsed == 1 && activeResumeSample.skillHits > 0,
                label + ": restored role skill causes actual enemy damage after rescue");
            // Two companions and a live run confirm that the rescue and the skill left the party
            // intact.
            Check(!game.IsRunOver && !player.IsDowned && game.Companions.Count == 2,
                label + ": resumed party remains playable after rescue and skill");
        }

        /// <summary>
        /// Runs nine scenarios: each of three roles with each of the modes in the order virtual,
        /// keyboard, gamepad. Each scenario adds a RoomInputSample to the report before any checks,
        /// so a failing scenario still leaves its entry.
        /// </summary>
        private System.Collections.IEnumerator RoomInputSteps()
        {
            // Turning off sendNavigationEvents stops the current EventSystem from turning the
            // injected arrows or d-pad into UI navigation. The previous value is saved in
            // originalNavigationEvents. When there is no EventSystem, both fields are left as they
            // are.
            probeNavigationSystem = EventSystem.current;
            if (probeNavigationSystem != null)
            {
                originalNavigationEvents = probeNavigationSystem.sendNavigationEvents;
                probeNavigationSystem.sendNavigationEvents = false;
            }
            HeroRoleId[] roles = { HeroRoleId.Bram, HeroRoleId.Lumi, HeroRoleId.Nox };
            int[] modes = { 2, 0, 1 };
            for (int index = 0; index < roles.Length; index++)
            for (int modeIndex = 0; modeIndex < modes.Length; modeIndex++)
            {
                HeroRoleId role = roles[index];
                int mode = modes[modeIndex];
                // The mode indexes the label array, so mode 2 with Bram gives "Bram/virtual".
                string label = role + "/" + new[] { "keyboard", "gamepad", "virtual" }[mode];
                RoomInputSample sample = new RoomInputSample { scenario = label };
                report.roomInputSamples.Add(sample);

                // RestartRun needs one frame before the game is re-enabled and a hero is chosen.
                // Enemy and companion behaviours are then disabled so they cannot move the player
                // or use actions during the measurements.
                game.RestartRun();
                yield return null;
                game.enabled = true;
                game.SelectHero(role, 0, 0.5f);
                foreach (EnemyAgent enemy in game.Enemies) enemy.enabled = false;
                foreach (CoopCompanion ally in game.Companions) ally.enabled = false;
                // The intro wait uses real time, with an 8 second deadline, so it still ends if
                // the intro never finishes. The check that follows reports such a timeout.
                float introDeadline = Time.realtimeSinceStartup + 8f;
                while (game.IsHeroIntroPlaying && Time.realtimeSinceStartup < introDeadline) yield return null;
                Check(!game.IsHeroIntroPlaying && game.Wave == 1 && game.Enemies.Count > 0,
                    label + ": real first-room setup ready");

                // Deals 100000 basic damage to every enemy, iterating over a copy of the list so
                // changes to game.Enemies during the loop cannot break the enumeration.
                foreach (EnemyAgent enemy in game.Enemies.ToArray())
                    enemy.TakeDamage(100000, NetworkDamageKind.Basic, default, Vector3.zero);
                // The null-conditional call skips the objective completion when the scene has no
                // EncounterObjectiveController. The room clear then rests on the kills alone.
                Object.FindFirstObjectByType<EncounterObjectiveController>()?.DevelopmentCompleteRoomInputObjective();
                for (int i = 0; i < 180 && !game.ChoosingRoute; i++) yield return null;
                Check(game.ChoosingRoute && game.Enemies.Count == 0 &&
                    game.RouteOptions.Length != 0, label + ": room clear opens real route selection");
                // FindIndex yields -1 when no offered route is a combat room, and the next check
                // reports that case.
                int route = System.Array.FindIndex(game.RouteOptions,
                    option => option.Type == ExpeditionRoomType.Combat);
                Check(route >= 0, label + ": second combat room offered");

                // Holds movement for 8 frames, then presses and releases actions 0, 1 and 2 one
                // frame apart, all while the route choice is open. Drift under 0.01 and all action
                // counters still zero show that route selection swallows this input.
                Vector3 origin = player.transform.position;
                Move(mode, true);
                for (int i = 0; i < 8; i++) yield return null;
                Move(mode, false);
                yield return null;
                for (int action = 0; action < 3; action++)
                {
                    Button(mode, action, true);
                    yield return null;
                    Button(mode, action, false);
                    yield return null;
                }
                sample.routeDrift = Vector3.Distance(origin, player.transform.position);
                Check(sample.routeDrift < 0.01f && player.AttacksUsed == 0 &&
                    player.DashesUsed == 0 && player.SkillsUsed == 0,
                    label + ": route selection discards movement and combat presses");

                // Choosing the route should open the blessing screen directly, with wave 2 and
                // exactly three blessing offers.
                game.ChooseRoute(route);
                Check(player.ShowUpgradeChoices && !game.ChoosingRoute &&
                    game.Wave == 2 && game.BlessingOffers.Length == 3,
                    label + ": real route choice opens blessings");
                // Repeats the same movement and action burst on the blessing screen. The failure
                // message carries the measured drift and the attack/dash/skill counts.
                origin = player.transform.position;
                Move(mode, true);
                for (int i = 0; i < 8; i++) yield return null;
                Move(mode, false);
                yield return null;
                for (int action = 0; action < 3; action++)
                {
                    Button(mode, action, true);
                    yield return null;
                    Button(mode, action, false);
                    yield return null;
                }
                sample.blessingDrift = Vector3.Distance(origin, player.transform.position);
                Check(sample.blessingDrift < 0.01f && player.AttacksUsed == 0 &&
                    player.DashesUsed == 0 && player.SkillsUsed == 0,
                    label + ": blessing selection discards movement and combat presses" +
                    $" drift={sample.blessingDrift:F3} actions={player.AttacksUsed}/{player.DashesUsed}/{player.SkillsUsed}");
                // Before the blessing is taken, an attack, dash, skill and rightward move are
                // queued straight on the player. The stale counters checked after the transition
                // show whether any of them replayed in the next room.
                BlessingDefinition blessing = game.BlessingOffers[0];
                int oldStacks = player.GetBlessingStacks(blessing.Id);
                player.QueueVirtualAttack();
                player.QueueVirtualDash();
                player.QueueVirtualSkill();
                player.SetVirtualMove(Vector2.right);
                game.ChooseBlessing(0);
                // The stack count must rise by exactly one, so a blessing applied twice or not at
                // all fails.
                Check(game.IsRoomTransitioning && !player.ShowUpgradeChoices &&
                    player.GetBlessingStacks(blessing.Id) == oldStacks + 1,
                    label + ": blessing applied once and real portal transition starts");
                // During the portal transition the order is reversed: action presses first, then 8
                // frames of movement. Movement must still leave drift under 0.01.
                origin = player.transform.position;
                for (int action = 0; action < 3; action++)
                {
                    Button(mode, action, true);
                    yield return null;
                    Button(mode, action, false);
                    yield return null;
                }
                Move(mode, true);
                for (int i = 0; i < 8; i++) yield return null;
                Move(mode, false);
                yield return null;
                sample.transitionDrift = Vector3.Distance(origin, player.transform.position);
                Check(game.IsRoomTransitioning && sample.transitionDrift < 0.01f,
                    label + ": portal transition blocks movement");

                // Waits up to 180 frames for the transition to end and for the next room to have
                // enemies. Then the game and the new enemies are disabled, and three frames pass
                // before the counters are read.
                for (int i = 0; i < 180 && (game.IsRoomTransitioning || game.Enemies.Count == 0); i++)
                    yield return null;
                game.enabled = false;
                foreach (EnemyAgent enemy in game.Enemies) enemy.enabled = false;
                for (int i = 0; i < 3; i++) yield return null;
                sample.spawnedEnemies = game.Enemies.Count;
                sample.staleAttacks = player.AttacksUsed;
                sample.staleDashes = player.DashesUsed;
                sample.staleSkills = player.SkillsUsed;
                // RouteHistory is expected to hold two entries at this point, with both companions
                // present and the chosen role unchanged.
                Check(!game.IsRoomTransitioning && sample.spawnedEnemies > 0 &&
                    game.Companions.Count == 2 && game.RouteHistory.Count == 2 &&
                    player.Role.Id == role, label + ": next room actors and role preserved");
                Check(sample.staleAttacks == 0 && sample.staleDashes == 0 &&
                    sample.staleSkills == 0, label + ": selection and portal presses do not replay");
                // The 12-frame move must now cover more than 0.2 units, which shows that input is
                // live again after the blocks above.
                origin = player.transform.position;
                Move(mode, true);
                for (int i = 0; i < 12; i++) yield return null;
                Move(mode, false);
                yield return null;
                sample.resumedMovement = Vector3.Distance(origin, player.transform.position);
                Check(sample.resumedMovement > 0.2f, label + ": fresh next-room movement works");

                // Keeps the first plain Chaser (not a boss, no elite modifier) and destroys every
                // other enemy, so hits and damage can only come from this one target. If no such
                // enemy exists, target stays null.
                EnemyAgent target = null;
                foreach (EnemyAgent enemy in game.Enemies.ToArray())
                {
                    if (target == null && enemy.Archetype == EnemyArchetype.Chaser &&
                        !enemy.IsBoss && enemy.Elite == EliteModifier.None) target = enemy;
                    else
                    {
                        game.Enemies.Remove(enemy);
                        Destroy(enemy.gameObject);
                    }
                }
                Check(target != null, label + ": normal generated next-room Chaser retained");
                // The target is prepared for damage and placed 1.7 units ahead. One attack press
                // must yield exactly one attack and exactly one basic hit within 120 frames.
                target.DevelopmentPrepareDamageTarget(true);
                target.transform.position = player.transform.position + Vector3.forward * 1.7f;
                Button(mode, 0, true);
                yield return null;
                Button(mode, 0, false);
                for (int i = 0; i < 120 && target.DevelopmentBasicDamageHits == 0; i++) yield return null;
                sample.basicHits = target.DevelopmentBasicDamageHits;
                Check(player.AttacksUsed == 1 && sample.basicHits == 1,
                    label + ": fresh next-room attack damages enemy");
                // Waits up to 90 frames for the attack to become dash-cancelable before pressing
                // action 1. The dash is checked one frame after the press.
                for (int i = 0; i < 90 && !player.CanDashCancelAttack; i++) yield return null;
                Button(mode, 1, true);
                yield return null;
                Button(mode, 1, false);
                Check(player.DashesUsed == 1 && player.IsDashing, label + ": fresh next-room dash works");
                // Waits until the remaining dash travel is at most 0.07, giving up after 30
                // frames, so the skill press lands at the end of the dash.
                for (int i = 0; i < 30 && player.DevelopmentDashTravelRemaining > 0.07f; i++) yield return null;
                Button(mode, 2, true);
                yield return null;
                Button(mode, 2, false);
                for (int i = 0; i < 90 && player.SkillsUsed == 0; i++) yield return null;
                Check(player.SkillsUsed == 1 && !player.IsDowned,
                    label + ": fresh next-room late-dash skill works");
                target = null;
            }
        }

        /// <summary>
        /// Runs three scenarios, pairing Bram with virtual, Lumi with keyboard and Nox with gamepad
        /// through modes[index]. Each scenario loses an old run, restarts, and plays a fresh run
        /// with the same role and mode.
        /// </summary>
        private System.Collections.IEnumerator RestartSteps()
        {
            // Saves and turns off UI navigation events in the same way as RoomInputSteps,
            // overwriting originalNavigationEvents with the value read now.
            probeNavigationSystem = EventSystem.current;
            if (probeNavigationSystem != null)
            {
                originalNavigationEvents = probeNavigationSystem.sendNavigationEvents;
                probeNavigationSystem.sendNavigationEvents = false;
            }
            HeroRoleId[] roles =
            {
                HeroRoleId.Bram,
                HeroRoleId.Lumi,
                HeroRoleId.Nox
            };
            int[] modes = { 2, 0, 1 };
            for (int index = 0; index < roles.Length; index++)
            {
                HeroRoleId role = roles[index];
                int mode = modes[index];
                string label = role + "/" + new[] { "keyboard", "gamepad", "virtual" }[mode];
                RestartSample sample = new RestartSample { scenario = label };
                report.restartSamples.Add(sample);
                // Resets the combat result and the player for this role and ends spawn protection
                // so the old run can be lost at once. oldRuns is the baseline for counting
                // recorded results.
                game.DevelopmentResetCombatResult();
                player.ResetRun(HeroRoleCatalog.Get(role));
                game.DevelopmentEndSpawnProtection();
                int oldRuns = MetaProgression.GetRoleRuns(role);
                // The rescuer takes the next role in the list, wrapping around: Bram gets Lumi,
                // Lumi gets Nox and Nox gets Bram. It starts 1.7 units behind and the enemy 1.7
                // units ahead.
                CoopCompanion oldAlly = game.DevelopmentSpawnRescueCompanion(
                    roles[(index + 1) % 3], new Vector3(0, 1, -1.7f));
                EnemyAgent oldEnemy = game.DevelopmentSpawnDamageTarget(new Vector3(0, 1, 1.7f));
                yield return null;
                oldEnemy.DevelopmentPrepareDamageTarget(false);
                // After one frame for the spawns, the enemy is forced onto the player. The loop
                // allows up to 1800 frames for the player to be downed.
                oldEnemy.ForceTarget(player, 60f);
                for (int i = 0; i < 1800 && !player.IsDowned; i++) yield return null;
                Check(player.IsDowned && !game.IsRunOver,
                    label + ": old run downed by real AI");
                // Stops the enemy and lets the ally act, waiting up to 180 frames for the player's
                // revive progress to reach 0.25 so a rescue is under way when the run is lost.
                oldEnemy.enabled = false;
                oldAlly.enabled = true;
                for (int i = 0; i < 180 && player.DownedReviveProgress < 0.25f; i++) yield return null;
                Check(oldAlly.IsRescuingPlayer,
                    label + ": old rescue active before loss");
                // Setting the downed time to 0.12 lets the bleedout end the run within a few
                // frames. The role's run count must then rise by exactly one.
                player.DevelopmentSetDownedTimeRemaining(0.12f);
                for (int i = 0; i < 30 && !game.IsRunOver; i++) yield return null;
                Check(game.IsRunOver && MetaProgression.GetRoleRuns(role) == oldRuns + 1,
                    label + ": old result recorded once");
                // Spawns a projectile far from the arena, at z = 40, so there is something stale
                // for the restart to remove.
                EnemyProjectile.SpawnTuned(game, new Vector3(0, 3, 40), Vector3.forward, 8, 0, 20);
                Check(Object.FindObjectsByType<EnemyProjectile>(FindObjectsSortMode.None).Length != 0,
                    label + ": stale projectile cleanup fixture exists");

                // One frame after RestartRun, the game should be back at hero selection with an
                // empty end reason. The old enemy and ally references should compare equal to
                // null, since Unity's overloaded equality treats destroyed objects as null.
                game.RestartRun();
                yield return null;
                Check(game.ChoosingHero && !game.IsRunOver && !game.IsRunComplete &&
                    game.RunEndReason == string.Empty,
                    label + ": real RestartRun returns to hero selection");
                Check(oldEnemy == null && oldAlly == null && game.Enemies.Count == 0 &&
                    game.Companions.Count == 0 &&
                    Object.FindObjectsByType<EnemyProjectile>(FindObjectsSortMode.None).Length == 0,
                    label + ": old actors and projectiles destroyed");
                Check(!player.IsDowned && player.Health == player.MaxHealth &&
                    !player.IsBeingRevived && !player.IsReviveProtected &&
                    game.PlayerRescueAssignee == null && game.PlayerRescueHandoffs == 0,
                    label + ": old survival and assignment state cleared");
                // Presses every action while on the hero selection screen. These presses must not
                // count as used actions once the new run begins.
                for (int action = 0; action < 3; action++)
                {
                    Button(mode, action, true);
                    yield return null;
                    Button(mode, action, false);
                    yield return null;
                }
                // SelectHero is expected to spawn the wave and both companions right away, so the
                // counts are taken before the behaviours are disabled.
                game.enabled = true;
                game.SelectHero(role, 0, 0.5f);
                sample.spawnedEnemies = game.Enemies.Count;
                sample.spawnedCompanions = game.Companions.Count;
                foreach (EnemyAgent e in game.Enemies) e.enabled = false;
                foreach (CoopCompanion c in game.Companions) c.enabled = false;
                Check(!game.ChoosingHero && game.IsHeroIntroPlaying &&
                    sample.spawnedEnemies > 0 && sample.spawnedCompanions == 2,
                    label + ": normal hero selection spawns new wave and companions");
                // After the real-time-bounded intro, the game is disabled and spawn protection
                // ended so the new enemy can hurt the player. Three frames pass before the
                // counters are read.
                float introDeadline = Time.realtimeSinceStartup + 8f;
                while (game.IsHeroIntroPlaying && Time.realtimeSinceStartup < introDeadline) yield return null;
                game.enabled = false;
                game.DevelopmentEndSpawnProtection();
                for (int i = 0; i < 3; i++) yield return null;
                sample.staleAttacks = player.AttacksUsed;
                sample.staleDashes = player.DashesUsed;
                sample.staleSkills = player.SkillsUsed;
                Check(!game.IsHeroIntroPlaying &&
                    sample.staleAttacks == 0 && sample.staleDashes == 0 &&
                    sample.staleSkills == 0,
                    label + ": lobby button presses do not replay after actual intro");
                sample.startHealth = player.Health;
                sample.startMaxHealth = player.MaxHealth;
                sample.startWave = game.Wave;
                sample.startRoleRuns = MetaProgression.GetRoleRuns(role);
                // The run count still being oldRuns + 1 shows that starting the new run recorded
                // no second result for the old one. On failure the message lists role, health,
                // wave and run counts.
                Check(player.Role.Id == role && player.Health == player.MaxHealth &&
                    game.Wave == 1 && sample.startRoleRuns == oldRuns + 1,
                    label + ": new run starts healthy without a second old result" +
                    $" role={player.Role.Id} hp={player.Health}/{player.MaxHealth}" +
                    $" wave={game.Wave} runs={sample.startRoleRuns}/{oldRuns + 1}");
                // Keeps one plain Chaser and destroys the other enemies, as in RoomInputSteps.
                // Here the Chaser is also forced onto the player so it can down them later.
                EnemyAgent enemy = null;
                foreach (EnemyAgent e in game.Enemies.ToArray())
                {
                    if (enemy == null && e.Archetype == EnemyArchetype.Chaser &&
                        !e.IsBoss && e.Elite == EliteModifier.None) enemy = e;
                    else
                    {
                        game.Enemies.Remove(e);
                        Destroy(e.gameObject);
                    }
                }
                Check(enemy != null, label + ": generated wave contains a real Chaser");
                enemy.transform.position = player.transform.position + Vector3.forward * 1.7f;
                enemy.DevelopmentPrepareDamageTarget(false);
                enemy.ForceTarget(player, 60f);
                Vector3 origin = player.transform.position;
                Move(mode, true);
                for (int i = 0; i < 12; i++) yield return null;
                Move(mode, false);
                yield return null;
                sample.movement = Vector3.Distance(origin, player.transform.position);
                Check(sample.movement > 0.2f,
                    label + ": fresh routed movement works in new run");
                Button(mode, 0, true);
                yield return null;
                Button(mode, 0, false);
                for (int i = 0; i < 120 && enemy.DevelopmentBasicDamageHits == 0; i++)
                    yield return null;
                sample.newAttackHits = enemy.DevelopmentBasicDamageHits;
                Check(player.AttacksUsed == 1 && sample.newAttackHits == 1,
                    label + ": fresh attack damages generated enemy");

                // The first companion is placed 1.7 units behind the player and the second 7 units
                // to the right. The check expects the nearer first companion to be assigned as
                // rescuer once the player is downed.
                CoopCompanion rescuer = game.Companions[0];
                CoopCompanion cover = game.Companions[1];
                rescuer.transform.position = player.transform.position + Vector3.back * 1.7f;
                cover.transform.position = player.transform.position + Vector3.right * 7f;
                for (int i = 0; i < 1800 && !player.IsDowned; i++) yield return null;
                sample.newDamageTaken = player.DamageTaken;
                Check(player.IsDowned && !game.IsRunOver && sample.newDamageTaken > 0 &&
                    game.PlayerRescueAssignee == rescuer,
                    label + ": new enemy can down player and assign new rescuer");
                // Stops the enemy and lets only the rescuer act for up to 360 frames. The revive
                // must complete once, leave revive protection on, and restore 0.55 of max health
                // within 0.01.
                enemy.enabled = false;
                rescuer.enabled = true;
                for (int i = 0; i < 360 && player.IsDowned; i++) yield return null;
                rescuer.enabled = false;
                sample.revivedHealth = player.Health;
                sample.rescueCompletions = rescuer.PlayerRescuesCompleted;
                Check(!player.IsDowned && !game.IsRunOver &&
                    sample.rescueCompletions == 1 && player.IsReviveProtected &&
                    Mathf.Abs(player.Health - player.MaxHealth * 0.55f) < 0.01f,
                    label + ": newly spawned companion completes protected revival");
                Check(MetaProgression.GetRoleRuns(role) == oldRuns + 1 &&
                    game.PlayerRescueAssignee == null,
                    label + ": old result stays single after new rescue");
                // Destroys all enemies and companions through copies of their lists, then yields
                // one frame so the next scenario starts empty.
                foreach (EnemyAgent e in game.Enemies.ToArray())
                {
                    game.Enemies.Remove(e);
                    Destroy(e.gameObject);
                }
                foreach (CoopCompanion c in game.Companions.ToArray())
                {
                    game.Companions.Remove(c);
                    Destroy(c.gameObject);
                }
                yield return null;
                enemy = null;
            }
        }

        /// <summary>
        /// Runs six scenarios, two for each role. Variant 0 ends the run by bleedout while a rescue
        /// is active, and variant 1 ends it by killing the last rescuer. Each scenario records a
        /// RescueTerminalSample.
        /// </summary>
        private System.Collections.IEnumerator RescueTerminalSteps()
        {
            game.DevelopmentEndSpawnProtection();
            HeroRoleId[] roles =
            {
                HeroRoleId.Bram,
                HeroRoleId.Lumi,
                HeroRoleId.Nox
            };
            for (int index = 0; index < roles.Length; index++)
            for (int variant = 0; variant < 2; variant++)
            {
                HeroRoleId role = roles[index];
                bool bleedout = variant == 0;
                string label = role + (bleedout ? "/bleedout" : "/last-rescuer-down");
                game.DevelopmentResetCombatResult();
                player.ResetRun(HeroRoleCatalog.Get(role));
                int runsBefore = MetaProgression.GetRoleRuns(role);
                // The rescuer is Lumi for Bram and Bram for the other two roles, so its role
                // always differs from the player's.
                CoopCompanion ally = game.DevelopmentSpawnRescueCompanion(
                    role == HeroRoleId.Bram ? HeroRoleId.Lumi : HeroRoleId.Bram,
                    new Vector3(0, 1, -1.7f));
                EnemyAgent enemy = game.DevelopmentSpawnDamageTarget(new Vector3(0, 1, 1.7f));
                yield return null;
                enemy.DevelopmentPrepareDamageTarget(false);
                enemy.ForceTarget(player, 60f);
                for (int i = 0; i < 1800 && !player.IsDowned; i++) yield return null;
                Check(player.IsDowned && !game.IsRunOver && game.PlayerRescueAssignee == ally,
                    label + ": living last ally prevents premature defeat");
                // Once the player is downed, the enemy is destroyed so the rescue cannot be
                // interrupted. Then the ally is enabled and the loop waits for progress of at
                // least 0.25.
                game.Enemies.Remove(enemy);
                Destroy(enemy.gameObject);
                enemy = null;
                ally.enabled = true;
                for (int i = 0; i < 180 && player.DownedReviveProgress < 0.25f; i++) yield return null;
                Check(ally.IsRescuingPlayer && player.IsBeingRevived && player.DownedReviveProgress >= 0.25f,
                    label + ": real ally AI rescue active before terminal boundary");
                // Bleedout shortens the downed timer to 0.12. The other variant calls
                // RestoreCheckpoint(0.01f, false) on the ally and spawns a new damage target 1.6
                // units ahead of it, forced onto the ally. The check below expects that ally to
                // end up downed with zero health.
                if (bleedout) player.DevelopmentSetDownedTimeRemaining(0.12f);
                else
                {
                    ally.RestoreCheckpoint(0.01f, false);
                    enemy = game.DevelopmentSpawnDamageTarget(ally.transform.position + Vector3.forward * 1.6f);
                    yield return null;
                    enemy.DevelopmentPrepareDamageTarget(false);
                    enemy.ForceTarget(ally, 10f);
                }
                // Allows up to 90 frames for the run to end. The sample then captures the reason,
                // both rescue channel flags, the revive progress and how many runs were recorded
                // since the start.
                for (int i = 0; i < 90 && !game.IsRunOver; i++) yield return null;
                RescueTerminalSample sample = new RescueTerminalSample
                {
                    scenario = label,
                    reason = game.RunEndReason,
                    channelAtResult = ally.IsRescuingPlayer,
                    playerChannelAtResult = player.IsBeingRevived,
                    progressAtResult = player.DownedReviveProgress,
                    recordedRuns = MetaProgression.GetRoleRuns(role) - runsBefore
                };
                report.rescueTerminalSamples.Add(sample);
                // Each variant expects its own exact end reason, and the reason must survive the
                // late callbacks below unchanged.
                string reason = bleedout ? "IXDETRA LOST TO THE RIFT" : "IXDETRA PARTY DEFEATED";
                Check(game.IsRunOver && !game.IsRunComplete && sample.reason == reason && player.IsDowned,
                    label + ": correct terminal reason and downed state");
                Check(bleedout ? !ally.IsDowned && player.DownedTimeRemaining == 0
                                : ally.IsDowned && ally.Health == 0,
                    label + ": timer expiry or actual last ally lethal hit confirmed");
                // Calls the revive paths directly after the result. The player must stay downed at
                // zero health, and in the last-rescuer variant the ally must stay downed too.
                player.ChannelDownedRevive(3f);
                player.Revive();
                ally.ChannelRevive(3f);
                sample.latePlayerHealth = player.Health;
                sample.lateCompanionDowned = ally.IsDowned;
                Check(!sample.channelAtResult && !sample.playerChannelAtResult &&
                    game.PlayerRescueAssignee == null &&
                    !ally.GetComponent<CharacterVisual>().ReviveChannelActive,
                    label + ": terminal result stops rescue presentation and assignment");
                Check(player.IsDowned && player.Health == 0 &&
                    (bleedout || ally.IsDowned),
                    label + ": late revive callbacks cannot resurrect after result");
                // Fires every loss callback again, plus a late objective failure. Rewards must
                // still be recorded once and the first reason kept.
                game.PlayerDowned();
                game.PlayerBleedoutExpired();
                game.PlayerDefeated();
                game.ObjectiveFailed("LATE DUPLICATE");
                // Presses actions 0 to 2 in virtual mode, then holds movement for 120 frames. Only
                // the movement is released afterwards. No attack, dash, skill or drift of 0.01 or
                // more may result.
                for (int action = 0; action < 3; action++)
                {
                    Button(mode: 2, action, true);
                    yield return null;
                }
                Move(mode: 2, true);
                Vector3 position = player.transform.position;
                for (int i = 0; i < 120; i++) yield return null;
                Move(mode: 2, false);
                sample.rescueCompletions = ally.PlayerRescuesCompleted;
                Check(sample.recordedRuns == 1 && MetaProgression.GetRoleRuns(role) == runsBefore + 1 &&
                    game.RunEndReason == reason,
                    label + ": duplicate result callbacks do not repeat rewards or replace reason");
                Check(!ally.IsRescuingPlayer && !player.IsBeingRevived &&
                    sample.rescueCompletions == 0 && game.PlayerRescueAssignee == null,
                    label + ": rescue stays stopped after late result callbacks");
                Check(player.AttacksUsed == 0 && player.DashesUsed == 0 &&
                    player.SkillsUsed == 0 &&
                    Vector3.Distance(position, player.transform.position) < 0.01f,
                    label + ": terminal combat input remains locked");
                // In the bleedout variant, enemy was already destroyed and set to null, so only
                // the enemy from the last-rescuer variant is removed here. The ally is always
                // destroyed.
                if (enemy != null)
                {
                    game.Enemies.Remove(enemy);
                    Destroy(enemy.gameObject);
                }
                game.Companions.Remove(ally);
                Destroy(ally.gameObject);
                yield return null;
            }
        }
    }
}
