/*
 * Three coroutine probes stage the live boss, player and companions through scripted cases at two
 * window sizes, then quit the application with exit code 0 on a full pass or 71 otherwise. Each
 * probe attaches an error counter to Application.logMessageReceived inside a try whose finally
 * detaches it and restores some of the state the probe changed, such as the capture step or the
 * player's virtual move. Cases are judged by reading counters and sequence numbers as baselines,
 * letting one or more frames run, and comparing the new values with the expected deltas. Every UI
 * readout and screenshot waits for WaitForEndOfFrame, so it sees a rendered frame. Each
 * observation writes a tagged Debug.Log line, and a closing summary line reports the observation
 * count against the fixed total the probe expects.
 */
using System;
using System.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Bririno.Ascent
{
    public sealed partial class BossOcclusionVisualProbe : MonoBehaviour
    {
        // Compiled playmode probe for the boss rune target handoff.
        // Every role, phase and acquire/release case is staged against
        // the original boss update at two window sizes; the HUD readout,
        // survival bookkeeping and projectile resolution must all agree.
        private static System.Collections.Generic.IEnumerator<object>
            RunBossHandoffEventProbe(AscentGame game, EnemyAgent boss)
        {
            var v = new SecondErrorCounter();
            var g = game.Player;
            // The HUD component is required; if it is missing, the precondition check below quits
            // with 71 before any case runs.
            var ui = UnityEngine.Object
                .FindFirstObjectByType<AscentRuntimeUi>();
            // Optional command-line switch that adds a revive and expiry follow-up to each
            // non-acquired case, so the end check then also expects 12 recovery and 12 expiry
            // cases.
            bool copyLifecycle = System.Array.IndexOf(
                System.Environment.GetCommandLineArgs(),
                "-ascentBossHandoffCopyLifecycleSmoke") >= 0;
            // The badge-history and rune-lane checks need both ManualPlayReview and their own
            // switch; when either is missing, their per-observation flags are true and cannot fail
            // a case.
            bool badgeHistory = DevelopmentStorageScope.ManualPlayReview
                && System.Array.IndexOf(
                    System.Environment.GetCommandLineArgs(),
                    "-ascentTargetBadgeHandoffHistorySmoke") >= 0;
            bool runeLaneActor = DevelopmentStorageScope.ManualPlayReview
                && System.Array.IndexOf(
                    System.Environment.GetCommandLineArgs(),
                    "-ascentRuneLaneActorHandoffSmoke") >= 0;
            // May be null. It only matters when the rune-lane check is on, and then a missing
            // world UI fails that check.
            var worldUi = UnityEngine.Object
                .FindFirstObjectByType<AscentWorldUi>();
            // Counted only in the lifecycle follow-up, which runs for non-acquired cases: 2 sizes
            // × 3 roles × 2 phases = 12 of each.
            int recoveryCases = 0;
            int expiryCases = 0;
            // The objective controller, if one is found, is disabled for the whole run and is not
            // re-enabled by this probe.
            var objective = UnityEngine.Object
                .FindFirstObjectByType<EncounterObjectiveController>();
            if (objective != null)
                objective.enabled = false;
            // Precondition: the HUD exists, there are at least two companions (index 0 is the
            // ally, the others are parked aside), and TryGetBossFloorHazard reports no hazard. Any
            // failure quits with 71 before the error counter is attached.
            if (ui == null || game.Companions.Count < 2
                || game.TryGetBossFloorHazard(
                    out Vector3 _,
                    out float _,
                    out int _))
            {
                Application.Quit(71);
                yield break;
            }
            // Holds the caller's capture step, so finally can put it back and the summary can
            // report whether it matches.
            float a = Time.captureDeltaTime;
            bool pass = true;
            int n = 0;
            // Zeroed just before the handler is attached, so the summary counts only errors logged
            // during this run.
            v.errors = 0;
            Application.logMessageReceived += v.CountError;
            try
            {
                // A fixed 1/60 capture step makes every frame advance time by the same amount, so
                // the frame-based limits below, such as the 180-frame revive minimum, stand for a
                // fixed stretch of game time.
                Time.captureDeltaTime = 1f / 60f;
                game.DevelopmentEndSpawnProtection();
                var sizes = new Vector2Int[]{
                    new Vector2Int(1920, 1080),
                    new Vector2Int(960, 540)};
                for (int s = 0; s < sizes.Length; s++)
                {
                    var z = sizes[s];
                    // The resize takes effect over later frames, so the probe waits 0.7 s of real
                    // time and then fails the run if the window did not reach the requested size.
                    // The cases still run at whatever size the window has.
                    Screen.SetResolution(z.x, z.y, FullScreenMode.Windowed);
                    yield return new WaitForSecondsRealtime(0.7f);
                    pass &= Screen.width == z.x
                        && Screen.height == z.y;
                    var roles = new HeroRoleId[]{
                        HeroRoleId.Lumi,
                        HeroRoleId.Bram,
                        HeroRoleId.Nox};
                    // Per size, 3 roles × 2 phases × 2 modes × 2 observations gives 24
                    // observations, and 48 across both sizes.
                    for (int r = 0; r < roles.Length; r++)
                    {
                        var role = roles[r];
                        var phases = new int[] { 1, 3 };
                        for (int p = 0; p < phases.Length; p++)
                        {
                            int phase = phases[p];
                            var modes = new bool[] { false, true };
                            for (int m = 0; m < modes.Length; m++)
                            {
                                // acquired = false means the boss starts on the player and the
                                // player should take the rune. acquired = true means the boss
                                // starts on the ally, and the fissure should end up on the dashing
                                // player once the ally falls.
                                bool acquired = modes[m];
                                // The boss stays disabled while a case is staged. It is enabled
                                // only for the short handoff wait.
                                boss.enabled = false;
                                boss.DevelopmentHoldTimingProbe();
                                boss.DevelopmentSetBossPhase(phase);
                                // The role's run is reset and the player is held still at (0, 0,
                                // 4), four units from the boss at the origin.
                                g.ResetRun(HeroRoleCatalog.Get(role));
                                g.enabled = true;
                                g.SetVirtualMove(Vector2.zero);
                                g.transform.position = new Vector3(
                                    0f, 0f, 4f);
                                boss.transform.position = Vector3.zero;
                                // Companions are restored and disabled so they stay where they are
                                // placed: index 0 at x = -2 beside the player, every other one at
                                // x = 8.
                                for (int i = 0;
                                     i < game.Companions.Count;
                                     i++)
                                {
                                    var c = game.Companions[i];
                                    c.RestoreCheckpoint(1f, false);
                                    c.enabled = false;
                                    c.transform.position = new Vector3(
                                        i == 0 ? -2f : 8f,
                                        0f,
                                        4f);
                                }
                                var ally = game.Companions[0];
                                // In phase 3 the acquired case first downs the player with ten
                                // times max health in damage, so the handoff later lands on a
                                // player who has just been revived.
                                if (acquired && phase == 3)
                                    g.TakeDamage(g.MaxHealth * 10f);
                                // ForceTarget picks who the fissure starts on. initiallyTargeted
                                // must then be the opposite of acquired, and the boss must already
                                // be telegraphing, or staged is false and every observation of
                                // this case fails.
                                if (acquired)
                                    boss.ForceTarget(ally, 2f);
                                else
                                    boss.ForceTarget(g, 2f);
                                boss.DevelopmentPrimeBossActionTimingProbe(
                                    NetworkEnemyAction.BossFissure);
                                bool initiallyTargeted =
                                    boss.DevelopmentBossFissureContainsTarget(
                                        g.transform);
                                bool staged = initiallyTargeted == !acquired
                                    && boss.IsTelegraphingAttack;
                                if (acquired && phase == 3)
                                {
                                    // Channels the downed revive one frame at a time, capped at
                                    // 200 frames. Because IsDowned is tested before the increment,
                                    // channel ends equal to the number of frames channeled when
                                    // the revive finishes, or at 201 if it never does.
                                    int channel = 0;
                                    while (g.IsDowned && channel++ < 200)
                                    {
                                        g.ChannelDownedRevive(Time.deltaTime);
                                        yield return null;
                                    }
                                    // The revive must finish after at least 180 channel frames and
                                    // leave revive protection active.
                                    staged &= !g.IsDowned
                                        && g.IsReviveProtected
                                        && channel >= 180;
                                    // Waits out revive protection, with no frame cap, before the
                                    // handoff is triggered.
                                    while (g.IsReviveProtected)
                                        yield return null;
                                }
                                // Acquired: a combat dash is started and the player component is
                                // disabled, which holds the dash while the rune resolves. The
                                // expected result is a perfect dodge with no health or damage
                                // change.
                                if (acquired)
                                {
                                    g.DevelopmentBeginCombatDash();
                                    g.enabled = false;
                                }
                                else
                                    g.TakeDamage(g.Health - 3f);
                                // The position is reset after the revive and dash steps, so the
                                // projectile spawn and the fissure containment check use the same
                                // spot in every case.
                                g.transform.position = new Vector3(
                                    0f, 0f, 4f);
                                // One frame plus end of frame lets the staged state settle before
                                // the baselines are read.
                                yield return null;
                                yield return new WaitForEndOfFrame();
                                // Baselines: every later check is a delta against these values, so
                                // counts left over from earlier cases or sizes do not affect this
                                // case.
                                float life = g.Health;
                                float damageTaken = g.DamageTaken;
                                int survival = g.LastSurvivalSequence;
                                int dodges = g.PerfectDodges;
                                int handoff =
CombatFeedback.LocalBossTargetHandoffSequence;
                                int presentations =
ui.BossTargetHandoffHudPresentations;
                                int bossHandoffs =
boss.DevelopmentBossFissureTargetHandoffs;
                                int actionSequence =
boss.DevelopmentBossActionSequence;
                                float windup =
boss.DevelopmentBossActionWindup;
                                int resolved =
EnemyProjectile.DevelopmentLocalPlayerHitResolutions;
                                int dodged =
EnemyProjectile.DevelopmentLocalPlayerDodgeResolutions;
                                // Only in acquired cases the ally is taken down, and only after
                                // the baselines are read, so the resulting handoff shows up as
                                // exactly +1 on the handoff counters.
                                if (acquired)
                                    ally.TakeDamage(ally.MaxHealth * 10f);
                                // A projectile is spawned 0.45 above the player, moving forward.
                                // Its resolution must count as a hit when not acquired and as a
                                // dodge when acquired.
                                EnemyProjectile.SpawnTuned(
                                    game,
                                    g.transform.position
                                        + Vector3.up * 0.45f,
                                    Vector3.forward,
                                    12f,
                                    10f,
                                    0.5f);
                                // The boss runs its normal update only until the handoff sequence
                                // changes, for at most 8 frame-and-end-of-frame rounds. It is then
                                // disabled, so both observations read frozen boss state.
                                boss.enabled = true;
                                int wait = 0;
                                while (CombatFeedback
                                        .LocalBossTargetHandoffSequence
                                        == handoff
                                    && wait++ < 8)
                                {
                                    yield return null;
                                    yield return new WaitForEndOfFrame();
                                }
                                boss.enabled = false;
                                // Logged with the boss's handoff frame, so each observation frame
                                // can be compared with the frame the handoff fired.
                                int firstFrame = Time.frameCount;
                                // Starts at infinity, so the first observation always passes
                                // deadlineReady. After a presented observation it holds that
                                // deadline, and the second observation fails if the deadline has
                                // moved later.
                                float deadline = float.PositiveInfinity;
                                for (int o = 0; o < 2; o++)
                                {
                                    // Expected HUD copy: the acquired handoff label for acquired
                                    // cases, or a fixed literal built around the role name for
                                    // non-acquired cases.
                                    string copy = acquired
                                        ? CombatHudText.RuneTargetHandoff(
                                            role, true)
                                        : "[" + CombatHudText.RoleName(role)
                                            + " 대상 룬] 표적 해제 · 소생 대기";
                                    string readout;
                                    bool readable =
ui.DevelopmentEventPriorityReadoutReady(copy, out readout);
                                    // Exactly one HUD presentation must have happened since the
                                    // baseline. A second presentation would fail the observation.
                                    bool presented =
ui.BossTargetHandoffHudPresentations == presentations + 1;
                                    bool deadlineReady =
ui.DevelopmentSurvivalEventDeadline <= deadline + 1e-05f;
                                    if (presented)
                                        deadline =
ui.DevelopmentSurvivalEventDeadline;
                                    // Both modes need one new handoff with a matching label, flag
                                    // and role, an unchanged action sequence, a windup still
                                    // positive but no longer than before, and one new Rune
                                    // survival event. Not acquired also needs health down by 3,
                                    // DamageTaken up by 12, the player downed, one hit resolution
                                    // and outcome code 1. Acquired needs no health or damage
                                    // change, the fissure now containing the player, one perfect
                                    // dodge, one dodge resolution and outcome code 4.
                                    bool state = staged
                                        && CombatFeedback
                                            .LocalBossTargetHandoffSequence
                                            == handoff + 1
                                        && CombatFeedback
                                            .LastLocalBossTargetHandoffLabel
                                            == CombatHudText
                                                .RuneTargetHandoff(
                                                    role, acquired)
                                        && CombatFeedback
                                            .LastLocalBossTargetHandoffAcquired
                                            == acquired
                                        && CombatFeedback
                                            .LastLocalBossTargetHandoffRole
                                            == role
                                        && boss
.DevelopmentBossFissureTargetHandoffs > bossHandoffs
                                        && boss
.DevelopmentBossFissureContainsTarget(g.transform) == acquired
                                        && boss.DevelopmentBossActionSequence
                                            == actionSequence
                                        && boss.DevelopmentBossActionWindup > 0f
                                        && boss.DevelopmentBossActionWindup
                                            <= windup
                                        && g.LastSurvivalSequence
                                            == survival + 1
                                        && g.LastSurvivalAction
                                            == NetworkEnemyAction.Rune
                                        && (int)g.LastSurvivalOutcome
                                            == (acquired ? 4 : 1)
                                        && g.IsDowned == !acquired
                                        && g.PerfectDodges
                                            == dodges + (acquired ? 1 : 0)
                                        && Mathf.Abs(life - g.Health
                                            - (acquired ? 0f : 3f)) < 0.01f
                                        && Mathf.Abs(g.DamageTaken
                                            - damageTaken
                                            - (acquired ? 0f : 12f)) < 0.01f
                                        && EnemyProjectile
.DevelopmentLocalPlayerHitResolutions == resolved + (acquired ? 0 : 1)
                                        && EnemyProjectile
.DevelopmentLocalPlayerDodgeResolutions == dodged + (acquired ? 1 : 0);
                                    // Tagged with the observation index, so the two logged
                                    // histories of a case can be told apart.
                                    bool badgeReady = !badgeHistory
                                        || BossFissureTargetIndicator
                                            .DevelopmentLogOverheadHistory(
                                                "original-handoff-" + o);
                                    // && binds tighter than ||, so when the switch is on, a null
                                    // worldUi makes the check false instead of calling into it.
                                    bool laneReady = !runeLaneActor
                                        || worldUi != null
                                        && worldUi
                                            .DevelopmentRuneLaneActorReadoutReady(
                                                boss,
                                                "original-handoff-" + o);
                                    // All six flags must hold. pass stays false once any
                                    // observation fails, and n counts observations toward 48.
                                    bool casePassed = state & readable
                                        & presented & deadlineReady
                                        & badgeReady & laneReady;
                                    pass &= casePassed;
                                    n++;
                                    // The file name encodes size, role, phase, mode and
                                    // observation, so each of the 48 screenshots gets a distinct
                                    // name. The returned path is written to the log line.
                                    string path = Capture(string.Format(
                                        "BossHandoffEvent-{0}x{1}-{2}-Phase{3}-{4}-{5}.png",
                                        z.x,
                                        z.y,
                                        role,
                                        phase,
                                        acquired,
                                        o));
                                    // The True/False literals in the format describe how the case
                                    // was staged and are not measured. The remaining fields come
                                    // from the baselines and the live values.
                                    Debug.Log(string.Format(
                                        "[BossHandoffEventCase] role={0} phase={1} acquired={2}" +
                                        " observation={3} frame={4} firstObservationFrame={5}" +
                                        " emittedFrame={6} initiallyTargeted={7} targetNow={8}" +
                                        " bossActionSequence={9} handoffSequence={10}" +
                                        " publishedActionSequence={11} windupBefore={12:R}" +
                                        " windupAfter={13:R} before={14:R} after={15:R}" +
                                        " survivalSequence={16} state={17} presentationsReady={18}" +
                                        " readable={19} deadlineReady={20} badgeHistoryReady={21}" +
                                        " casePassed={22} originalBossUpdate=True" +
                                        " productionCollision=True stagedAvailability=True" +
                                        " stagedArrival=True heldDash={23} naturalCombat=False" +
                                        " {24} path={25}",
                                        role,
                                        phase,
                                        acquired,
                                        o,
                                        Time.frameCount,
                                        firstFrame,
                                        boss.DevelopmentBossFissureHandoffFrame,
                                        initiallyTargeted,
                                        boss.DevelopmentBossFissureContainsTarget(
                                            g.transform),
                                        actionSequence,
                                        CombatFeedback
                                            .LocalBossTargetHandoffSequence,
                                        CombatFeedback
                                            .LastLocalBossTargetHandoffActionSequence,
                                        windup,
                                        boss.DevelopmentBossActionWindup,
                                        life,
                                        g.Health,
                                        g.LastSurvivalSequence,
                                        state,
                                        presented,
                                        readable,
                                        deadlineReady,
                                        badgeReady,
                                        casePassed,
                                        acquired,
                                        readout,
                                        path));
                                    // A rendered frame passes between the two observations, so the
                                    // second one checks that the readout and state have held.
                                    yield return null;
                                    yield return new WaitForEndOfFrame();
                                }
                                // Lifecycle follow-up, only for non-acquired cases where the
                                // player ended downed. An early Revive must not create a new
                                // survival event, handoff, signal or HUD presentation, and must
                                // not move the event deadline later.
                                if (copyLifecycle && !acquired)
                                {
                                    // These values are read before Revive, so the checks after the
                                    // revive and after expiry can require that none of them
                                    // changed.
                                    float originalDeadline =
ui.DevelopmentSurvivalEventDeadline;
                                    int survivalBefore =
g.LastSurvivalSequence;
                                    int signals =
CombatFeedback.LocalBossTargetHandoffSignalsPlayed;
                                    int hud =
ui.BossTargetHandoffHudPresentations;
                                    // Revive is called directly instead of channeled. The expected
                                    // result is 55% of max health, for example 55 of 100, with
                                    // revive protection on.
                                    g.Revive();
                                    yield return null;
                                    yield return new WaitForEndOfFrame();
                                    // After the revive, the HUD must still read the release copy
                                    // for this role.
                                    string reviveCopy =
CombatHudText.RuneTargetHandoff(role, false);
                                    string reviveReadout;
                                    bool reviveReadable =
ui.DevelopmentEventPriorityReadoutReady(reviveCopy, out reviveReadout);
                                    bool reviveState = !g.IsDowned
                                        && g.IsReviveProtected
                                        && Mathf.Abs(g.Health
                                            - g.MaxHealth * 0.55f) < 0.01f
                                        && g.LastSurvivalSequence
                                            == survivalBefore
                                        && CombatFeedback
                                            .LocalBossTargetHandoffSequence
                                            == handoff + 1
                                        && CombatFeedback
                                            .LocalBossTargetHandoffSignalsPlayed
                                            == signals
                                        && ui.BossTargetHandoffHudPresentations
                                            == hud
                                        && ui.DevelopmentSurvivalEventDeadline
                                            <= originalDeadline + 1e-05f;
                                    // Both flags feed pass, and recoveryCases counts toward the 12
                                    // required when the switch is set.
                                    pass &= reviveState & reviveReadable;
                                    recoveryCases++;
                                    string revivePath = Capture(string.Format(
                                        "BossHandoffRevive-{0}x{1}-{2}-Phase{3}.png",
                                        z.x,
                                        z.y,
                                        role,
                                        phase));
                                    Debug.Log(string.Format(
                                        "[BossHandoffReviveCase] role={0} phase={1} frame={2}" +
                                        " state={3} readable={4} casePassed={5}" +
                                        " stagedEarlyRevive=True naturalChannel=False" +
                                        " originalDeadline={6:R} {7} path={8}",
                                        role,
                                        phase,
                                        Time.frameCount,
                                        reviveState,
                                        reviveReadable,
                                        reviveState & reviveReadable,
                                        originalDeadline,
                                        reviveReadout,
                                        revivePath));
                                    // Waits in unscaled time until 0.05 s past the deadline read
                                    // before the revive. This wait has no frame cap.
                                    while (Time.unscaledTime
                                        <= originalDeadline + 0.05f)
                                        yield return null;
                                    yield return new WaitForEndOfFrame();
                                    // Once the deadline has passed, the combat event copy must be
                                    // hidden, and none of the counters may have moved during the
                                    // wait.
                                    bool expired =
                                        !ui.DevelopmentCombatEventCopyVisible
                                        && g.LastSurvivalSequence
                                            == survivalBefore
                                        && CombatFeedback
                                            .LocalBossTargetHandoffSequence
                                            == handoff + 1
                                        && CombatFeedback
                                            .LocalBossTargetHandoffSignalsPlayed
                                            == signals
                                        && ui.BossTargetHandoffHudPresentations
                                            == hud
                                        && ui.DevelopmentSurvivalEventDeadline
                                            <= originalDeadline + 1e-05f;
                                    pass &= expired;
                                    expiryCases++;
                                    Debug.Log(string.Format(
                                        "[BossHandoffExpiryCase] role={0} phase={1} frame={2}" +
                                        " casePassed={3} stagedEarlyRevive=True" +
                                        " originalDeadline={4:R} currentDeadline={5:R}",
                                        role,
                                        phase,
                                        Time.frameCount,
                                        expired,
                                        originalDeadline,
                                        ui.DevelopmentSurvivalEventDeadline));
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                // Runs when the loops end or the enumerator is disposed: it disables the boss,
                // zeroes the player's move, restores the capture step and detaches the error
                // counter.
                boss.enabled = false;
                g.SetVirtualMove(Vector2.zero);
                Time.captureDeltaTime = a;
                Application.logMessageReceived -= v.CountError;
            }
            // The lifecycle counts matter only when the switch is on. Then all 12 revive cases and
            // all 12 expiry cases must have run.
            pass &= !copyLifecycle
                || recoveryCases == 12 && expiryCases == 12;
            // A full pass needs every one of the 48 observations and zero logged errors.
            // restoredDelta reports whether finally put the capture step back.
            Debug.Log(string.Format(
      "[BossHandoffEventSmoke] cases={0}/48" +
      " errors={1} passed={2} restoredDelta={3}" +
      " originalBossUpdate=True productionCollision=True" +
      " stagedAvailability=True stagedArrival=True" +
      " naturalCombat=False network=False",
                n,
                v.errors,
                pass && n == 48 && v.errors == 0,
                Time.captureDeltaTime == a));
            if (copyLifecycle)
                Debug.Log(string.Format(
      "[BossHandoffCopyLifecycleSmoke] recoveryCases={0}/12" +
      " expiryCases={1}/12 passed={2}" +
      " stagedEarlyRevive=True naturalChannel=False",
                    recoveryCases,
                    expiryCases,
                    pass && recoveryCases == 12 && expiryCases == 12
                        && v.errors == 0));
            // Exit code 0 only on a full pass, 71 otherwise. The lifecycle result is already
            // folded into pass by the check above.
            Application.Quit(pass && n == 48 && v.errors == 0
                ? 0
                : 71);
        }

        // Compiled playmode probe: the real boss fissure fires at two
        // window sizes and two phases; rune contrast, projectile hits
        // and real health loss must all be observed before the hazards
        // clear naturally.
        private System.Collections.Generic.IEnumerator<object>
            RunBossRuneContrastProbe(
                AscentGame game,
                EnemyAgent boss,
                FollowCamera rig)
        {
            // This probe uses its own counter instance, which is zeroed before it is attached.
            var v = new ThirdErrorCounter();
            var g = game.Player;
            float a = Time.captureDeltaTime;
            bool pass = true;
            int n = 0;
            v.errors = 0;
            Application.logMessageReceived += v.CountError;
            try
            {
                Time.captureDeltaTime = 1f / 60f;
                // When a rig is passed in, it is enabled for the run, so the screenshots come from
                // the follow camera.
                if (rig != null)
                    rig.enabled = true;
                game.DevelopmentEndSpawnProtection();
                // 2 sizes × 2 phases give the 4 cases the summary expects.
                var sizes = new Vector2Int[]{
                    new Vector2Int(1280, 720),
                    new Vector2Int(960, 540)};
                for (int s = 0; s < sizes.Length; s++)
                {
                    var z = sizes[s];
                    Screen.SetResolution(z.x, z.y, FullScreenMode.Windowed);
                    yield return
new WaitForSecondsRealtime(0.7f);
                    pass &= Screen.width == z.x
                        && Screen.height == z.y;
                    var phases = new int[] { 1, 3 };
                    for (int p = 0; p < phases.Length; p++)
                    {
                        int phase = phases[p];
                        // Every case uses Lumi. The player is reset, disabled and parked at z =
                        // -6, with the companions at x = ±5 on the same line.
                        g.ResetRun(HeroRoleCatalog.Get(
                            HeroRoleId.Lumi));
                        g.enabled = false;
                        g.transform.position = new Vector3(
                            0f, 0f, -6f);
                        boss.transform.position = Vector3.zero;
                        for (int i = 0;
                             i < game.Companions.Count;
                             i++)
                        {
                            var c = game.Companions[i];
                            c.RestoreCheckpoint(1f, false);
                            c.enabled = false;
                            c.transform.position = new Vector3(
                                i == 0 ? -5f : 5f,
                                0f,
                                -6f);
                        }
                        // The boss is set to the phase and primed for BossFissure, then enabled so
                        // its real update resolves the attack.
                        boss.DevelopmentSetBossPhase(phase);
                        boss.DevelopmentPrimeBossActionTimingProbe(
                            NetworkEnemyAction.BossFissure);
                        boss.enabled = true;
                        // Health and hit-resolution baselines are read before the fissure
                        // resolves, so loss and hits are deltas for this case only.
                        float life = g.Health;
                        int resolved =
EnemyProjectile.DevelopmentLocalPlayerHitResolutions;
                        // Lets the boss run for up to 180 frames while it telegraphs. The loop
                        // stops as soon as telegraphing ends, and the boss is then disabled for
                        // the flight check.
                        for (int i = 0;
                             i < 180 && boss.IsTelegraphingAttack;
                             i++)
                        {
                            yield return null;
                        }
                        boss.enabled = false;
                        // fired needs the last resolved action to be BossFissure and at least one
                        // ray resolved.
                        bool fired =
boss.AuthoritativeLastResolvedBossAction ==
  NetworkEnemyAction.BossFissure
                            && boss
.DevelopmentBossFissureRaysResolved > 0;
                        // peak records the most projectiles seen in any one frame. remaining
                        // records the count in the last frame checked.
                        int peak = 0,
                            remaining = 0;
                        bool contrast = true;
                        // Over up to 180 rendered frames, each frame counts the live
                        // EnemyProjectile objects and ANDs their contrast flag, so a single
                        // unready projectile in any frame fails contrast.
                        for (int i = 0;
                             i < 180;
                             i++)
                        {
                            yield return null;
                            yield return new WaitForEndOfFrame();
                            var shots = UnityEngine.Object
.FindObjectsByType<EnemyProjectile>(
  FindObjectsSortMode.None);
                            remaining = shots.Length;
                            peak = Mathf.Max(peak, remaining);
                            foreach (var shot in shots)
                                contrast &= shot
        .DevelopmentDirectionContrastReady;
                            // The flight screenshot is taken on the fifth frame. The exit test
                            // requires i > 4, so this capture happens even when the projectiles
                            // are already gone.
                            if (i == 4)
                                Capture(
string.Format(
  "BossRuneFlight-{0}x{1}-Phase{2}.png",
  z.x,
  z.y,
  phase));
                            if (remaining == 0 && i > 4)
                                break;
                        }
                        // Real damage: health must fall, and the hit-resolution counter must rise.
                        // For example, 3 new resolutions give hits = 3.
                        float loss = life - g.Health;
                        int hits =
(EnemyProjectile.DevelopmentLocalPlayerHitResolutions - resolved);
                        // remaining == 0 fails the case if projectiles are still alive after the
                        // 180-frame window.
                        bool casePassed = fired && peak > 0
                            && contrast && loss > 0f && hits > 0
                            && remaining == 0;
                        pass &= casePassed;
                        n++;
                        Capture(string.Format(
                            "BossRuneResolved-{0}x{1}-Phase{2}.png",
                            z.x,
                            z.y,
                            phase));
                        Debug.Log(string.Format(
                            "[BossRuneContrastCase] size={0}x{1}" +
                            " phase={2} fired={3} peak={4}" +
                            " contrast={5} projectileHits={6}" +
                            " healthLoss={7:F2} remaining={8}" +
                            " passed={9}",
                            Screen.width,
                            Screen.height,
                            phase,
                            fired,
                            peak,
                            contrast,
                            hits,
                            loss,
                            remaining,
                            casePassed));
                    }
                }
            }
            finally
            {
                // Restores the capture step saved in a and detaches this probe's counter.
                Time.captureDeltaTime = a;
                Application.logMessageReceived -= v.CountError;
            }
            // A full pass needs all 4 cases and zero logged errors. The process exits 0 then, and
            // 71 otherwise.
            Debug.Log(string.Format(
      "[BossRuneContrastProbe] cases={0}/4" +
      " errors={1} passed={2}" +
      " realDamage=True stagedTargets=True network=False",
                n,
                v.errors,
                pass && n == 4 && v.errors == 0));
            Application.Quit(pass && n == 4 && v.errors == 0
                ? 0
                : 71);
        }

        // A boss event and an ordinary hit land in the same frame:
        // the rune result, or the target handoff, must keep the
        // combat event line at every role and both window sizes.
        private IEnumerator RunEventPriority(AscentGame game, EnemyAgent boss)
        {
            var player = game.Player;
            var ui = UnityEngine.Object
                .FindFirstObjectByType<AscentRuntimeUi>();
            var objective = UnityEngine.Object
                .FindFirstObjectByType<EncounterObjectiveController>();
            if (objective != null)
                objective.enabled = false;
            // Without the HUD nothing can be read, so the probe logs an error and quits with 71
            // before the recorder is attached.
            if (ui == null)
            {
                Debug.LogError("[EventPrioritySmoke] missing UI passed=False");
                Application.Quit(71);
                yield break;
            }
            bool pass = true;
            int n = 0;
            // Uses the class field errors and the Recorder handler instead of a local counter.
            // errors is reset before Recorder is attached.
            errors = 0;
            Application.logMessageReceived += Recorder;
            try
            {
                game.DevelopmentEndSpawnProtection();
                var sizes = new Vector2Int[]{
                    new Vector2Int(1920, 1080),
                    new Vector2Int(960, 540)};
                foreach (var z in sizes)
                {
                    Screen.SetResolution(z.x, z.y, FullScreenMode.Windowed);
                    // The same 0.7 s real-time wait and size check as the other probes. A size
                    // that does not apply fails the run, but the cases still run.
                    yield return new WaitForSecondsRealtime(0.7f);
                    pass &= Screen.width == z.x
                        && Screen.height == z.y;
                    foreach (var role in new[] { HeroRoleId.Lumi, HeroRoleId.Bram, HeroRoleId.Nox })
                    {
                        // Each role is reset with zero movement and given one frame before its
                        // pairs are injected.
                        player.ResetRun(HeroRoleCatalog.Get(role));
                        player.SetVirtualMove(Vector2.zero);
                        yield return null;
                        // Pair 0 joins the hit with a rune result, pair 1
                        // with a target handoff.
                        for (int pair = 0; pair < 2; pair++)
                        {
                            // An ordinary hit of 4 from one unit in front of the player is played
                            // first, and the boss event follows in the same frame. The readout
                            // check then shows which copy the combat event line keeps.
                            Vector3 source = player.transform.position
                                + Vector3.forward;
                            player.PlayAuthoritativeSurvivalFeedback(
                                NetworkSurvivalOutcome.Hit, 4f, source);
                            if (pair == 0)
                                CombatFeedback.PlayLocalBossRuneResult(
                                    role, role, true, false, false, source);
                            else
                                CombatFeedback.PlayLocalBossTargetHandoff(
                                    true, role, player.transform.position,
                                    boss.DevelopmentBossActionSequence);
                            // The expected copy is the label the boss event just recorded, read
                            // before any frame passes.
                            string copy = pair == 0
                                ? CombatFeedback.LastLocalBossRuneResultLabel
                                : CombatFeedback.LastLocalBossTargetHandoffLabel;
                            // Two observations per pair, each after a rendered frame, check that
                            // the boss copy is still the readable event line a frame later.
                            for (int o = 0; o < 2; o++)
                            {
                                yield return null;
                                yield return new WaitForEndOfFrame();
                                bool readable =
ui.DevelopmentEventPriorityReadoutReady(copy, out string readout);
                                // Only readability decides each observation, and n counts
                                // observations toward 24.
                                pass &= readable;
                                n++;
                                string path = Capture(string.Format(
                                    "EventPriority-{0}x{1}-{2}-{3}-{4}.png",
                                    z.x, z.y, role,
                                    pair == 0 ? "Rune" : "Handoff", o));
                                Debug.Log(string.Format(
                                    "[EventPriorityCase] role={0} pair={1}" +
                                    " observation={2} frame={3} size={4}x{5}" +
                                    " readable={6} sameFrameHit=True {7} path={8}",
                                    role,
                                    pair == 0 ? "Rune" : "Handoff",
                                    o,
                                    Time.frameCount,
                                    Screen.width,
                                    Screen.height,
                                    readable,
                                    readout,
                                    path));
                            }
                        }
                    }
                }
            }
            finally
            {
                // Undoes the zeroed virtual move and detaches the recorder. This probe never
                // changes the capture step.
                player.SetVirtualMove(Vector2.zero);
                Application.logMessageReceived -= Recorder;
            }
            // 24 observations = 2 sizes × 3 roles × 2 pairs × 2 observations.
            Debug.Log(string.Format(
      "[EventPrioritySmoke] cases={0}/24 errors={1} passed={2}" +
      " injectedSameFrameEvents=True naturalCombat=False network=False",
                n,
                errors,
                pass && n == 24 && errors == 0));
            // Exit code 0 only when all 24 observations are readable and no errors were recorded,
            // 71 otherwise.
            Application.Quit(pass && n == 24 && errors == 0
                ? 0
                : 71);
        }
    }
}
