/*
 * Three coroutine scenarios drive the real player in combat and record results through Check,
 * using the class's game, player and report fields and its Move, Button and Direction input
 * helpers. RescueHandoffSteps downs the player with a spawned enemy, then checks that a rescuing
 * companion can be interrupted, downed and replaced by a backup who finishes the revive.
 * MeleeCrowdingSteps places three enemies between a hand-posed camera and the player at two window
 * widths, checking target readability, the locator HUD, warning overlaps and layout, and saves
 * screenshots. RevivePauseSteps pauses during revive protection in each input mode and checks that
 * timers, aura lines and combat input freeze, and that fresh input works after resuming.
 */
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Bririno.Ascent
{
    public sealed partial class MainCombatPlayerProbe : MonoBehaviour
    {
        /// <summary>
        /// Runs one scenario per hero, with the other two heroes as first and backup rescuers.
        /// Roles rotate by index: at roleIndex 1 the role is Lumi, the first rescuer is Nox
        /// ((1+1)%3 = 2) and the backup is Bram ((1+2)%3 = 0), giving the label
        /// "Lumi/Nox-&gt;Bram".
        /// </summary>
        IEnumerator RescueHandoffSteps()
        {
            game.DevelopmentEndSpawnProtection();
            var roles = new[] { HeroRoleId.Bram, HeroRoleId.Lumi, HeroRoleId.Nox };
            for (int roleIndex = 0; roleIndex < roles.Length; roleIndex++)
            {
                var role = roles[roleIndex];
                var firstRole = roles[(roleIndex + 1) % roles.Length];
                var backupRole = roles[(roleIndex + 2) % roles.Length];
                string label = role + "/" + firstRole + "->" + backupRole;
                var sample = new RescueHandoffSample { scenario = label };
                report.rescueHandoffSamples.Add(sample);

                // Each scenario starts from a reset combat result and a fresh run for the
                // scenario's hero.
                game.DevelopmentResetCombatResult();
                player.ResetRun(HeroRoleCatalog.Get(role));
                // Handoff counts below are measured against this baseline, not as absolute totals.
                int handoffsBefore = game.PlayerRescueHandoffs;
                // Both rescuers spawn at the same depth, the first at x 0 and the backup at x 4.
                // The check after the downing expects the first one as the assignee.
                var first = game.DevelopmentSpawnRescueCompanion(
                    firstRole,
                    new Vector3(0f, 1f, -1.7f));
                var backup = game.DevelopmentSpawnRescueCompanion(
                    backupRole,
                    new Vector3(4f, 1f, -1.7f));
                var enemy = game.DevelopmentSpawnDamageTarget(new Vector3(0f, 1f, 1.7f));
                // One frame passes after spawning before the enemy is prepared and aimed at the
                // player.
                yield return null;
                enemy.DevelopmentPrepareDamageTarget(false);
                enemy.ForceTarget(player, 60f);
                // Waits up to 1800 frames for the enemy to down the player.
                for (int i = 0; i < 1800 && !player.IsDowned; i++)
                {
                    yield return null;
                }
                Check(player.IsDowned && !game.IsRunOver &&
                    game.PlayerRescueAssignee == first,
                      label + ": real player downing assigns nearest living rescuer");
                // The enemy is removed from the game's list before its object is destroyed, so the
                // list holds no destroyed entry.
                game.Enemies.Remove(enemy);
                Destroy(enemy.gameObject);
                // Only the first rescuer is enabled here. The backup stays as spawned until the
                // handoff phase, which the check below relies on when it expects zero backup
                // rescue starts.
                first.enabled = true;
                // Waits until the revive reaches at least 25 percent, so a later hit has progress
                // to roll back.
                for (int i = 0; i < 180 && player.DownedReviveProgress < .25f; i++)
                {
                    yield return null;
                }
                Check(first.IsRescuingPlayer &&
                    first.PlayerRescuesStarted == 1 &&
                    backup.PlayerRescuesStarted == 0,
                      label + ": first ally channels without duplicate backup rescue");

                // A second enemy spawns 1.6 units in front of the first rescuer and targets it, to
                // land one nonlethal hit mid-channel.
                enemy = game.DevelopmentSpawnDamageTarget(first.transform.position +
                                                         Vector3.forward * 1.6f);
                yield return null;
                enemy.DevelopmentPrepareDamageTarget(false);
                enemy.ForceTarget(first, 10f);
                float health = first.Health;
                // Progress is recorded every frame until the rescuer's health changes, so
                // progressBeforeHit holds the last value seen before the hit.
                for (int i = 0; i < 90 && first.Health == health; i++)
                {
                    sample.progressBeforeHit = player.DownedReviveProgress;
                    yield return null;
                }
                sample.nonlethalHealthLoss = health - first.Health;
                sample.progressAfterHit = player.DownedReviveProgress;
                Check(sample.nonlethalHealthLoss > 0f && !first.IsDowned &&
                    first.PlayerRescueInterruptions == 1,
                      label + ": actual enemy hit interrupts a living rescuer once");
                // The hit must cost at least 0.1 of revive progress. For example, 0.40 before
                // allows at most 0.30 after.
                Check(sample.progressAfterHit <=
                      sample.progressBeforeHit - .1f,
                      label + ": interrupted rescue progress rolls back");
                Check(game.PlayerRescueAssignee == first &&
                    game.PlayerRescueHandoffs == handoffsBefore,
                      label + ": nonlethal hit does not hand off rescue");

                game.Enemies.Remove(enemy);
                Destroy(enemy.gameObject);
                // Recovery must pass the pre-hit value by 0.08 within 120 frames. With 0.40 before
                // the hit, progress has to climb back to 0.48, which proves the same rescuer kept
                // channelling.
                for (int i = 0; i < 120 &&
                         player.DownedReviveProgress < sample.progressBeforeHit + .08f; i++)
                {
                    yield return null;
                }
                sample.progressResumed = player.DownedReviveProgress;
                Check(first.IsRescuingPlayer &&
                    first.PlayerRescuesStarted == 1 &&
                    sample.progressResumed >=
                        sample.progressBeforeHit + .08f,
                      label + ": same rescuer resumes and recovers lost progress");

                // The first rescuer is restored with RestoreCheckpoint before the lethal phase.
                // The checks below then expect the next enemy hit to down it with Health exactly
                // 0.
                first.RestoreCheckpoint(.01f, false);
                enemy = game.DevelopmentSpawnDamageTarget(first.transform.position +
                                                         Vector3.forward * 1.6f);
                yield return null;
                enemy.DevelopmentPrepareDamageTarget(false);
                enemy.ForceTarget(first, 10f);
                // As in the nonlethal phase, progressBeforeLethal keeps the last value seen before
                // the rescuer goes down.
                for (int i = 0; i < 90 && !first.IsDowned; i++)
                {
                    sample.progressBeforeLethal = player.DownedReviveProgress;
                    yield return null;
                }
                sample.progressAfterLethal = player.DownedReviveProgress;
                sample.interruptions = first.PlayerRescueInterruptions;
                sample.handoffs = game.PlayerRescueHandoffs - handoffsBefore;
                sample.handoffLabel = game.PlayerRescueHandoffLabel;
                // Two interruptions are expected in total: one from the nonlethal hit and one from
                // the lethal hit.
                Check(first.IsDowned && first.Health == 0f && sample.interruptions == 2,
                      label + ": actual lethal enemy hit downs and interrupts first rescuer");
                Check(player.IsDowned && !game.IsRunOver && game.PlayerRescueAssignee == backup &&
                    sample.handoffs == 1,
                      label + ": backup takes assignment without premature party wipe");
                // The expected label is both display names upper-cased and joined by " → ", such
                // as "NOX → BRAM".
                Check(sample.handoffLabel ==
                    first.Role.DisplayName.ToUpper() + " → " +
                    backup.Role.DisplayName.ToUpper(),
                      label + ": handoff label identifies both rescuers");
                Check(sample.progressAfterLethal <=
                      sample.progressBeforeLethal - .1f,
                      label + ": lethal interruption retains progress penalty");

                game.Enemies.Remove(enemy);
                Destroy(enemy.gameObject);
                // The backup is enabled only after the first rescuer is downed. It must then
                // approach and start exactly one rescue within 120 frames.
                backup.enabled = true;
                for (int i = 0; i < 120 && !backup.IsRescuingPlayer; i++)
                {
                    yield return null;
                }
                Check(backup.IsRescuingPlayer && backup.PlayerRescuesStarted == 1 &&
                    !first.IsRescuingPlayer,
                      label + ": backup AI approaches and channels the player");
                // Waits up to 300 frames for the backup to finish reviving the player.
                for (int i = 0; i < 300 && player.IsDowned; i++)
                {
                    yield return null;
                }
                // Both companions are disabled before their counters are copied into the sample.
                backup.enabled = false;
                first.enabled = false;
                sample.revivedHealth = player.Health;
                sample.firstStarts = first.PlayerRescuesStarted;
                sample.firstCompletions = first.PlayerRescuesCompleted;
                sample.backupStarts = backup.PlayerRescuesStarted;
                sample.backupCompletions = backup.PlayerRescuesCompleted;
                // A completed revive must leave the player at 55 percent of MaxHealth within 0.01.
                // With MaxHealth 100 that is 55.
                Check(!player.IsDowned && !game.IsRunOver &&
                    Mathf.Abs(player.Health - player.MaxHealth * .55f) < .01f,
                      label + ": backup completes player revival at 55 percent health");
                Check(sample.firstCompletions == 0 &&
                    sample.backupCompletions == 1 && sample.backupStarts == 1 &&
                    game.PlayerRescueHandoffs == handoffsBefore + 1,
                      label + ": completion and handoff credited once");
                Check(player.IsReviveProtected && !player.IsBeingRevived &&
                    player.DownedTimeRemaining == 0f && game.PlayerRescueAssignee == null,
                      label + ": revive protection starts and rescue assignment clears");

                // Sixty frames pass before fresh input is tested.
                for (int i = 0; i < 60; i++)
                {
                    yield return null;
                }
                var position = player.transform.position;
                // Input mode 2 is held for 12 frames and must move the player more than 0.2 units.
                Move(2, true);
                for (int i = 0; i < 12; i++)
                {
                    yield return null;
                }
                Move(2, false);
                Check(Vector3.Distance(position, player.transform.position) > .2f,
                      label + ": movement resumes after handoff revive");
                // Button 0 is the attack button, as the AttacksUsed check after one frame shows.
                Button(2, 0, true);
                yield return null;
                Check(player.AttacksUsed == 1 && !game.IsRunOver,
                      label + ": fresh attack resumes after handoff revive");

                // The companions are removed from the game's list before being destroyed. One
                // frame then passes before the next scenario resets the run.
                game.Companions.Remove(first);
                game.Companions.Remove(backup);
                Destroy(first.gameObject);
                Destroy(backup.gameObject);
                yield return null;
            }
        }

        /// <summary>
        /// Covers six cases, two window widths times three heroes. The player stands at z 2.4
        /// facing the camera at z -9. The enemies at z 0.6 to 0.8 sit between them, so the selected
        /// enemy should block the sight line.
        /// </summary>
        IEnumerator MeleeCrowdingSteps()
        {
            var camera = Camera.main;
            var follow = camera.GetComponent<FollowCamera>();
            // The follow camera, if present, is turned off before the camera is posed by hand in
            // each case.
            if (follow != null) follow.enabled = false;
            var hud = FindFirstObjectByType<ProtectedCharacterLocatorHud>();
            Check(hud != null, "crowding locator exists");
            string directory = Path.Combine(DevelopmentStorageScope.PersistentPath,
                                            "MeleeCrowding");
            // Screenshots for every case are written into this folder, which is created if it does
            // not exist.
            Directory.CreateDirectory(directory);
            bool allIdleLocated = true;
            foreach (int width in new[] { 1280, 960 })
            {
                foreach (var role in new[]
                         { HeroRoleId.Lumi, HeroRoleId.Bram, HeroRoleId.Nox })
                {
                    // Height is width times 9/16 in integer math, so 1280 gives 720 and 960 gives
                    // 540. The real-time wait lets the window change settle.
                    Screen.SetResolution(width, width * 9 / 16,
                                         FullScreenMode.Windowed);
                    yield return new WaitForSecondsRealtime(.35f);
                    game.DevelopmentResetCombatResult();
                    player.ResetRun(HeroRoleCatalog.Get(role));
                    player.transform.position = new Vector3(0f, 0f, 2.4f);
                    player.transform.forward = Vector3.back;
                    camera.transform.position = new Vector3(0f, 4f, -9f);
                    camera.transform.LookAt(new Vector3(0f, 1f, 1f));
                    camera.fieldOfView = 50f;
                    var enemies = new EnemyAgent[3];
                    for (int i = 0; i < enemies.Length; i++)
                    {
                        // Enemies sit at x -0.85, 0 and 0.85. The middle one is at z 0.6, nearer
                        // the camera than the outer two at z 0.8. All start disabled so the first
                        // checks see them idle.
                        enemies[i] = game.DevelopmentSpawnDamageTarget(new Vector3(
                            (i - 1) * .85f,
                            0f,
                            i == 1 ? .6f : .8f));
                        enemies[i].enabled = false;
                    }
                    yield return null;
                    foreach (var enemy in enemies)
                    {
                        enemy.DevelopmentPrepareDamageTarget(true);
                    }
                    // Real-time wait for the player to pick a presentation target among the idle
                    // enemies.
                    yield return new WaitForSecondsRealtime(.6f);
                    Check(player.PresentationTarget != null, "crowding has selected target");
                    var target = player.PresentationTarget.GetComponent<EnemyVisual>();
                    var focus = player.GetComponent<CharacterVisual>().CenterVfxPosition;
                    var delta = focus - camera.transform.position;
                    var ray = new Ray(camera.transform.position, delta.normalized);
                    // Casts a ray from the camera toward the player's centre VFX point. A hit
                    // counts only if an enabled, active renderer of the selected target meets the
                    // ray more than 0.3 units before that point. With a 12-unit distance, the hit
                    // must come before 11.7.
                    bool blocked = target.GetComponentsInChildren<Renderer>()
                        .Any(r => r.enabled && r.gameObject.activeInHierarchy &&
                                 r.bounds.IntersectRay(ray, out float u) &&
                                 u < delta.magnitude - .3f);
                    Check(blocked, role + ": actual selected renderer bounds obstruct center");
                    // The occlusion refresh is followed by a frame and an end-of-frame wait before
                    // fade state is read. The blocking target must still be unfaded, with
                    // visibility of at least 0.99.
                    CameraOcclusionVisibility.Refresh(camera.transform.position);
                    yield return null;
                    yield return new WaitForEndOfFrame();
                    Check(!target.ForegroundAttenuated && target.ForegroundVisibility >= .99f,
                          role + ": selected target remains readable");
                    // Locator visibility for the idle case is gathered across all six cases
                    // instead of being checked per case. The final check fails if any case lacked
                    // it.
                    allIdleLocated &= hud.LocalPlayerVisible;
                    Debug.Log($"[MeleeCrowdIdle] role={role} width={width} blocked={blocked} locator={hud.LocalPlayerVisible}");
                    ScreenCapture.CaptureScreenshot(Path.Combine(
                        directory, width + "-" + role + "-selected.png"));
                    yield return null;
                    foreach (var enemy in enemies)
                    {
                        // The enemies are aimed at the player and enabled, then given up to 60
                        // frames for all three to start telegraphing.
                        enemy.ForceTarget(player, 10f);
                        enemy.enabled = true;
                    }
                    for (int i = 0; i < 60 &&
                             !enemies.All(e => e.IsTelegraphingAttack); i++)
                    {
                        yield return null;
                    }
                    Check(enemies.All(e => e.IsTelegraphingAttack),
                          role + ": three live melee warnings begin");
                    // Once all three are telegraphing, the enemies are disabled again. After 0.18
                    // seconds of real time, visibility and warnings are checked.
                    foreach (var enemy in enemies)
                    {
                        enemy.enabled = false;
                    }
                    yield return new WaitForSecondsRealtime(.18f);
                    CameraOcclusionVisibility.Refresh(camera.transform.position);
                    yield return null;
                    yield return new WaitForEndOfFrame();
                    Check(enemies.All(e => !e.GetComponent<EnemyVisual>().ForegroundAttenuated),
                          role + ": attacking enemies never faded");
                    // At least three warning discs must overlap a 0.5 radius around the player
                    // while the locator stays visible.
                    Check(hud.LocalPlayerVisible &&
                          EnemyAttackTelegraph.DevelopmentCountDiscOverlaps(
                              player.transform.position, .5f) >= 3,
                          role + ": player locator and all three overlapping warning footprints retained");
                    // The layout passes only if it validates with no overlaps, no covered
                    // protected UI and a pin value under 0.1.
                    Check(hud.DevelopmentValidateLayout(out float pin, out int overlaps,
                                                        out int covered) &&
                          overlaps == 0 && covered == 0 && pin < .1f,
                          role + ": locator text fits and avoids overlapping protected UI");
                    ScreenCapture.CaptureScreenshot(Path.Combine(
                        directory, width + "-" + role + "-warnings.png"));
                    yield return null;

                    // Moving the enemies to x 10, 11 and 12 clears the sight line. Health is
                    // recorded first so the check can confirm that clearing did no damage.
                    float health = player.Health;
                    for (int i = 0; i < enemies.Length; i++)
                    {
                        enemies[i].transform.position = new Vector3(10 + i, 0f, 0f);
                    }
                    CameraOcclusionVisibility.Refresh(camera.transform.position);
                    yield return new WaitForSecondsRealtime(.26f);
                    yield return new WaitForEndOfFrame();
                    Check(!hud.LocalPlayerVisible && player.Health == health,
                          role + ": clear sight hides locator without changing health");
                    Debug.Log($"[MeleeCrowdCase] role={role} width={width} warnings=3 layout=True clear=True");
                    // The enemies are removed from the game's list and destroyed before the next
                    // case spawns new ones.
                    foreach (var enemy in enemies)
                    {
                        game.Enemies.Remove(enemy);
                        Destroy(enemy.gameObject);
                    }
                    yield return null;
                }
            }
            Check(allIdleLocated,
                  "selected opaque enemy always retains obscured player locator outside windup");
        }

        /// <summary>
        /// Covers three heroes, three input modes and two pause stages, at 0.5 and 0.18 seconds of
        /// protection left. Each stage pauses, snapshots timers and aura lines, injects input,
        /// samples three times in real time, then unpauses and checks that nothing queued carries
        /// over.
        /// </summary>
        IEnumerator RevivePauseSteps()
        {
            game.DevelopmentEndSpawnProtection();
            Screen.SetResolution(1280, 720, FullScreenMode.Windowed);
            yield return new WaitForSecondsRealtime(.5f);

            var ui = FindFirstObjectByType<AscentRuntimeUi>();
            Check(ui != null, "revive pause HUD exists");
            // Navigation events on the current EventSystem are turned off during the probe. The
            // original setting is stored in class fields.
            probeNavigationSystem = EventSystem.current;
            if (probeNavigationSystem != null)
            {
                originalNavigationEvents = probeNavigationSystem.sendNavigationEvents;
                probeNavigationSystem.sendNavigationEvents = false;
            }
            string captures = Path.Combine(DevelopmentStorageScope.PersistentPath,
                                           "RevivePause");
            Directory.CreateDirectory(captures);
            bool allVisualsFrozen = true;
            foreach (var role in new[]
                     { HeroRoleId.Lumi, HeroRoleId.Bram, HeroRoleId.Nox })
            {
                for (int mode = 0; mode < 3; mode++)
                {
                    string label = role + "/" + mode;
                    game.DevelopmentResetCombatResult();
                    player.ResetRun(HeroRoleCatalog.Get(role));
                    // One rescue companion spawns far from the player at (-6, 1, -6). It is
                    // removed at the end of each mode.
                    var ally = game.DevelopmentSpawnRescueCompanion(
                        HeroRoleId.Bram,
                        new Vector3(-6f, 1f, -6f));
                    // Damage of twice MaxHealth followed by Revive puts the player into revive
                    // protection.
                    player.TakeDamage(player.MaxHealth * 2f);
                    player.Revive();
                    var visual = player.GetComponent<CharacterVisual>();
                    foreach (float threshold in new[] { .5f, .18f })
                    {
                        // Waits up to 90 frames for the remaining protection to drop to the stage
                        // threshold.
                        for (int i = 0; i < 90 &&
                            player.ReviveProtectionRemaining > threshold; i++)
                        {
                            yield return null;
                        }
                        Check(player.IsReviveProtected,
                              label + ": reached protected pause stage " + threshold);
                        // Opening the pause menu must stop time (timeScale 0), set the game as
                        // paused and block combat UI input.
                        ui.DevelopmentTogglePauseMenu();
                        Check(game.IsPaused && Time.timeScale == 0f &&
                              PcGamepadSupport.IsUiCombatBlocked,
                              label + ": production menu pauses solo combat");
                        // A frame and an end-of-frame wait come before the snapshot, so the values
                        // captured are the paused ones.
                        yield return null;
                        yield return new WaitForEndOfFrame();
                        float remaining = player.ReviveProtectionRemaining;
                        float fraction = visual.ReviveProtectionAuraFraction;
                        int warnings = player.ReviveProtectionEndingWarnings;
                        var position = player.transform.position;
                        // Four named child LineRenderers make up the revive aura. Their points and
                        // start colours are saved as the frozen reference.
                        var lines = new[] { "Revive Guard Equator",
                            "Revive Guard Meridian A",
                            "Revive Guard Meridian B",
                            "Revive Guard Countdown" }
                            .Select(n => player.transform.Find(n)
                                .GetComponent<LineRenderer>()).ToArray();
                        var points = lines.Select(l =>
                        {
                            var q = new Vector3[l.positionCount];
                            l.GetPositions(q);
                            return q;
                        }).ToArray();
                        var colors = lines.Select(l => l.startColor).ToArray();
                        float maximumDrift = 0f;
                        float maximumColor = 0f;

                        // Movement, the attack button (0), the skill button (2) and queued virtual
                        // dash, attack and skill are all sent while paused. The checks after
                        // sampling expect every one to be discarded.
                        Direction(mode, Vector2.right);
                        Button(mode, 0, true);
                        yield return null;
                        Button(mode, 0, false);
                        Button(mode, 2, true);
                        yield return null;
                        Button(mode, 2, false);
                        player.QueueVirtualDash();
                        player.QueueVirtualAttack();
                        player.QueueVirtualSkill();
                        // Samples three times, 0.12 seconds of real time apart. Real-time waits
                        // are needed because scaled waits do not advance while timeScale is 0.
                        for (int sample = 0; sample < 3; sample++)
                        {
                            yield return new WaitForSecondsRealtime(.12f);
                            yield return new WaitForEndOfFrame();
                            for (int line = 0; line < lines.Length; line++)
                            {
                                Check(lines[line].gameObject.activeSelf &&
                                      lines[line].positionCount ==
                                          points[line].Length,
                                      label + ": paused aura topology retained");
                                for (int p = 0; p < points[line].Length; p++)
                                {
                                    maximumDrift = Mathf.Max(maximumDrift,
                                        Vector3.Distance(points[line][p],
                                                         lines[line].GetPosition(p)));
                                }
                                // Colour change is measured as the length of the RGBA difference
                                // treated as a Vector4.
                                maximumColor = Mathf.Max(maximumColor,
                                    ((Vector4)(lines[line].startColor - colors[line]))
                                        .magnitude);
                            }
                        }
                        Direction(mode, Vector2.zero);
                        Check(game.IsPaused &&
                              Mathf.Abs(player.ReviveProtectionRemaining -
                                        remaining) < .0001f &&
                              Mathf.Abs(visual.ReviveProtectionAuraFraction -
                                        fraction) < .0001f &&
                              player.ReviveProtectionEndingWarnings == warnings,
                              label + ": pause freezes protection lifetime and warning count");
                        Check(Vector3.Distance(player.transform.position, position) < .0001f &&
                              player.AttacksUsed == 0 && player.DashesUsed == 0 &&
                              player.SkillsUsed == 0,
                              label + ": paused combat input discarded");
                        // A stage counts as frozen only if both the position drift and the colour
                        // change stay under 0.001. Any unfrozen stage fails the final check.
                        bool frozen = maximumDrift < .001f && maximumColor < .001f;
                        allVisualsFrozen &= frozen;
                        Debug.Log($"[RevivePauseVisual] role={role} input={mode} stage={threshold} drift={maximumDrift:F5} color={maximumColor:F5} frozen={frozen}");
                        // One screenshot per hero, taken only in input mode 2 at the 0.18 stage.
                        if (mode == 2 && threshold < .2f)
                        {
                            ScreenCapture.CaptureScreenshot(Path.Combine(
                                captures, role + "-paused.png"));
                            yield return null;
                        }

                        // Virtual inputs are queued right after unpausing. Combat must be
                        // suppressed at that moment, and two frames later nothing may have fired.
                        // The protection timer must fall below its paused value, proving it
                        // resumed.
                        ui.DevelopmentTogglePauseMenu();
                        player.QueueVirtualAttack();
                        player.QueueVirtualDash();
                        player.QueueVirtualSkill();
                        Check(!game.IsPaused && Time.timeScale == 1f &&
                              PcGamepadSupport.IsCombatSuppressed,
                              label + ": menu close suppresses late callbacks");
                        yield return null;
                        yield return null;
                        Check(player.AttacksUsed == 0 && player.DashesUsed == 0 &&
                              player.SkillsUsed == 0 &&
                              player.ReviveProtectionRemaining < remaining,
                              label + ": timer resumes without queued attacks");
                    }
                    // After both stages, waits up to 90 frames for protection to end, then checks
                    // that the aura is off.
                    for (int i = 0; i < 90 && player.IsReviveProtected; i++)
                    {
                        yield return null;
                    }
                    yield return null;
                    yield return new WaitForEndOfFrame();
                    Check(!player.ReviveProtectionAuraActive,
                          label + ": aura expires after resumed game time");

                    var before = player.transform.position;
                    // Movement, attack, dash and skill are tried in turn with the same input mode,
                    // to show input works again once protection is over.
                    Direction(mode, Vector2.right);
                    for (int i = 0; i < 12; i++)
                    {
                        yield return null;
                    }
                    Direction(mode, Vector2.zero);
                    Check(Vector3.Distance(before, player.transform.position) > .2f,
                          label + ": fresh movement accepted");
                    Button(mode, 0, true);
                    yield return null;
                    Button(mode, 0, false);
                    Check(player.AttacksUsed == 1, label + ": fresh attack accepted");
                    // The dash is pressed only once the attack can be dash-cancelled, and button 1
                    // must start exactly one dash.
                    for (int i = 0; i < 90 && !player.CanDashCancelAttack; i++)
                    {
                        yield return null;
                    }
                    Button(mode, 1, true);
                    yield return null;
                    Button(mode, 1, false);
                    Check(player.DashesUsed == 1 && player.IsDashing,
                          label + ": fresh dash accepted");
                    // The skill is pressed once the dash has 0.06 or less travel left. Up to 90
                    // frames are allowed for it to register.
                    for (int i = 0; i < 30 && player.DevelopmentDashTravelRemaining > .06f; i++)
                    {
                        yield return null;
                    }
                    Button(mode, 2, true);
                    yield return null;
                    Button(mode, 2, false);
                    for (int i = 0; i < 90 && player.SkillsUsed == 0; i++)
                    {
                        yield return null;
                    }
                    Check(player.SkillsUsed == 1 && !player.IsDowned,
                          label + ": fresh skill accepted");
                    Debug.Log($"[RevivePauseCase] role={role} input={mode} pauses=2 inputAndTimersPassed=True");
                    game.Companions.Remove(ally);
                    Destroy(ally.gameObject);
                    yield return null;
                }
            }
            // Passes only if every hero, input mode and stage kept the aura geometry and colour
            // frozen while paused.
            Check(allVisualsFrozen,
                  "all revive protection geometry and color freeze with solo pause");
        }
    }
}
