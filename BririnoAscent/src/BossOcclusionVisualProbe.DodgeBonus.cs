/*
 * Drives the player through perfect-dodge bonus scenarios at two window sizes and for the Lumi,
 * Bram and Nox roles, then reports the result through the log and the process exit code. Run
 * spawns enemy projectiles during a combat dash and checks how the bonus holds or ends, and for
 * Nox how it boosts one rune. RunDodgeBonusLayout checks that the combat status and HUD fit at
 * each bonus stage and captures a screenshot of each. Both coroutines pin Time.captureDeltaTime to
 * 1/60 s so that frame counts equal game time, and restore it in a finally block. Both also count
 * logged errors through Recorder in the shared errors field and quit with code 0 only when every
 * case passed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Bririno.Ascent
{
public sealed partial class BossOcclusionVisualProbe : MonoBehaviour
{
    /// <summary>
    /// Checks the bonus through its life in this order: active after a dodge, expired or held after
    /// 100 frames, optionally spent on a rune for Nox, then replaced by a real hit. Each check is
    /// recorded through dodgeCases, and the exit code depends on the count of recorded cases
    /// matching expected.
    /// </summary>
    private IEnumerator Run(AscentGame game, FollowCamera rig)
    {
        PlayerHero player = game.Player;
        AscentRuntimeUi ui = UnityEngine.Object.FindFirstObjectByType<AscentRuntimeUi>();
        EncounterObjectiveController objective = UnityEngine.Object.FindFirstObjectByType<EncounterObjectiveController>();
        if (objective != null) objective.enabled = false;
        // An active boss floor hazard aborts the run, as does a missing UI.
        if (ui == null || game.TryGetBossFloorHazard(out _, out _, out _))
        {
            UnityEngine.Debug.LogError("[DodgeBonusExpirySmoke] missing UI or active floor passed=False");
            Application.Quit(71);
            yield break;
        }

        bool consumeRune = System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-ascentDodgeBonusConsumeRune") >= 0;
        DodgeBonusExpiryCases dodgeCases = new DodgeBonusExpiryCases { game = game, player = player, ui = ui, consumeRune = consumeRune };
        // Each role records Active, Expired or PendingRune, and HitReplaced, so 2 sizes × 3 roles
        // × 3 = 18 cases. With the flag, Nox adds AttackQueued, ConsumedRune and OrdinaryRune at
        // each size: 18 + 2 × 3 = 24.
        int expected = consumeRune ? 24 : 18;
        // Saved so the finally block and the summary's restoredDelta check can compare against it.
        float fixedDelta = UnityEngine.Time.captureDeltaTime;
        dodgeCases.passed = true;
        dodgeCases.cases = 0;
        errors = 0;
        // Recorder runs for every log message while the cases execute and is detached in the finally
        // block, so a failed or early exit leaves no handler attached.
        Application.logMessageReceived += Recorder;
        try
        {
            // With a 1/60 s step, 100 frames advance game time by about 1.67 s whatever the real
            // frame rate.
            UnityEngine.Time.captureDeltaTime = 1f / 60f;
            game.DevelopmentEndSpawnProtection();
            if (rig != null)
                rig.enabled = true;
            Vector2Int[] resolutions =
            {
                new Vector2Int(960, 540),
                new Vector2Int(1920, 1080)
            };
            for (int layout = 0; layout < resolutions.Length; layout++)
            {
                Vector2Int resolution = resolutions[layout];
                // A resolution change only applies after some time, so the wait uses real time,
                // which the fixed capture step does not affect. A size mismatch clears passed, but
                // the loop still runs every case.
                Screen.SetResolution(resolution.x, resolution.y, FullScreenMode.Windowed);
                yield return new WaitForSecondsRealtime(0.7f);
                dodgeCases.passed &=
                    Screen.width == resolution.x && Screen.height == resolution.y;
                HeroRoleId[] roles =
                {
                    HeroRoleId.Lumi,
                    HeroRoleId.Bram,
                    HeroRoleId.Nox
                };
                for (int role = 0; role < roles.Length; role++)
                {
                    HeroRoleId roleId = roles[role];
                    // Each role starts from a fresh run at z = -6 facing +z with no movement
                    // input, so every baseline below is taken from the same start.
                    player.ResetRun(HeroRoleCatalog.Get(roleId));
                    player.enabled = true;
                    player.transform.position = new Vector3(0f, 0f, -6f);
                    player.transform.forward = Vector3.forward;
                    player.SetVirtualMove(Vector2.zero);
                    yield return null;

                    // Baselines taken before the dash. Each later check compares health and the
                    // dodge count against them.
                    float initialHealth = player.Health;
                    int initialDodges = player.PerfectDodges;
                    player.DevelopmentBeginCombatDash();

                    // Three projectiles arrive two frames apart during the dash. The Active check
                    // expects exactly one more perfect dodge and unchanged health, so the extra
                    // hits must neither add dodges nor deal damage.
                    for (int hit = 0; hit < 3; hit++)
                    {
                        EnemyProjectile.SpawnTuned(game,
                            player.transform.position + Vector3.up * 0.45f,
                            Vector3.forward, 12f, 120f, 0.5f);
                        yield return null;
                        yield return null;
                    }
                    yield return new WaitForEndOfFrame();

                    // These strings are only labels passed to RecordDodgeBonusCase for the role being tested;
                    // they are compared with nothing.
                    string activeRole =
                        roleId == HeroRoleId.Lumi ? "연속 공격 유지"
                        : roleId == HeroRoleId.Bram ? "강철 방어"
                        : "다음 룬 강화";
                    // Kept so that the expiry and rune checks can prove no new survival event
                    // happened in between.
                    int activeSequence = player.LastSurvivalSequence;
                    dodgeCases.RecordDodgeBonusCase("Active",
                        player.IsPerfectDodgeBonusReady &&
                        player.PerfectDodges == initialDodges + 1 &&
                        Mathf.Approximately(initialHealth, player.Health) &&
                        player.LastSurvivalOutcome == NetworkSurvivalOutcome.Dodged,
                        activeRole, "");

                    for (int frame = 0; frame < 100; frame++)
                        yield return null;
                    yield return new WaitForEndOfFrame();
                    // Nox is the only role expected to still hold the bonus after the 100-frame
                    // wait. Lumi and Bram must have lost it, and no role may be left guarding.
                    bool hudUsesFixedOrdinaryRole = roleId == HeroRoleId.Nox;
                    dodgeCases.RecordDodgeBonusCase(hudUsesFixedOrdinaryRole ? "PendingRune" : "Expired",
                        player.IsPerfectDodgeBonusReady ==
                            hudUsesFixedOrdinaryRole &&
                        player.LastSurvivalSequence == activeSequence &&
                        player.PerfectDodges == initialDodges + 1 &&
                        Mathf.Approximately(initialHealth, player.Health) &&
                        !player.IsGuarding,
                        hudUsesFixedOrdinaryRole ? activeRole : "회피 보너스 종료", "");

                    // Rune consumption is only checked for Nox, and only when the command-line
                    // flag is present.
                    if (consumeRune && hudUsesFixedOrdinaryRole)
                    {
                        int attacks = player.AttacksUsed;
                        int spawned = RuneProjectile.Spawned;
                        player.QueueVirtualAttack();
                        yield return null;
                        yield return new WaitForEndOfFrame();

                        // One frame after the attack is queued, the attack count has risen but no
                        // rune has spawned yet, and the bonus is still ready.
                        dodgeCases.RecordDodgeBonusCase("AttackQueued",
                            player.AttacksUsed == attacks + 1 &&
                            RuneProjectile.Spawned == spawned &&
                            player.IsPerfectDodgeBonusReady &&
                            player.LastSurvivalSequence == activeSequence &&
                            Mathf.Approximately(initialHealth, player.Health),
                            activeRole,
                            $"attacks={player.AttacksUsed - attacks} spawned={RuneProjectile.Spawned - spawned} " +
                            "queuedVirtualAttack=True ");

                        int attackDiagnostic = 0;
                        // The post-increment allows at most 30 iterations. The loop ends early
                        // once the bonus is no longer ready, and it logs its state every frame
                        // without changing anything.
                        while (player.IsPerfectDodgeBonusReady &&
                            attackDiagnostic++ < 30)
                        {
                            yield return null;
                            yield return new WaitForEndOfFrame();
                            UnityEngine.Debug.Log(
                                "[DodgeRuneConsumeFrame] " +
                                $"frame={Time.frameCount} " +
                                $"size={Screen.width}x{Screen.height} " +
                                $"sequence={player.LastSurvivalSequence} " +
                                $"ready={player.IsPerfectDodgeBonusReady} " +
                                $"spawned={RuneProjectile.Spawned - spawned} " +
                                $"attacks={player.AttacksUsed - attacks} " +
                                $"health={player.Health:R} " +
                                "readOnly=True endOfFrame=True");
                        }
                        RuneProjectile[] ambient = UnityEngine.Object
                            .FindObjectsByType<RuneProjectile>(FindObjectsSortMode.None);
                        // Only runes of this game are taken. When none match, the
                        // damage becomes -1, which can never equal a real damage value, so the
                        // check fails.
                        RuneProjectile firstAttack = System.Array.Find(ambient,
                            dodgeCases.IsGameRune);
                        float actualDamage = firstAttack != null
                            ? firstAttack.Damage
                            : -1f;
                        // The boosted rune must carry 1.4 times the base damage, for example 14
                        // for a base of 10. The bonus must also be fully spent, with remaining
                        // time exactly 0 and one spawn counted for one attack.
                        dodgeCases.RecordDodgeBonusCase("ConsumedRune",
                            !player.IsPerfectDodgeBonusReady &&
                            player.PerfectDodgeBonusRemaining == 0f &&
                            RuneProjectile.Spawned == spawned + 1 &&
                            player.AttacksUsed == attacks + 1 &&
                            player.LastSurvivalSequence == activeSequence &&
                            player.PerfectDodges == initialDodges + 1 &&
                            Mathf.Approximately(initialHealth, player.Health) &&
                            Mathf.Approximately(actualDamage,
                                player.Damage * 1.4f),
                            "회피 보너스 종료",
                            $"attacks={player.AttacksUsed - attacks} " +
                            $"spawned={RuneProjectile.Spawned - spawned} " +
                            $"projectileDamage={actualDamage:R} " +
                            $"baseDamage={player.Damage:R} " +
                            "rewardWritten=False ");
                    }

                    // A fourth projectile arrives after the bonus has expired or been spent, so it
                    // should land as an ordinary hit.
                    EnemyProjectile.SpawnTuned(game,
                        player.transform.position + Vector3.up * 0.45f,
                        Vector3.forward, 12f, 10f, 0.5f);
                    yield return null;
                    yield return null;
                    yield return new WaitForEndOfFrame();
                    // Health must fall by 12 within 0.01, for example from 100 to 88. The survival
                    // sequence must advance and the outcome must be Hit, while the dodge count
                    // stays at its baseline plus one.
                    dodgeCases.RecordDodgeBonusCase("HitReplaced",
                        Mathf.Abs(initialHealth - player.Health - 12f) < .01f &&
                        player.LastSurvivalSequence > activeSequence &&
                        player.LastSurvivalOutcome ==
                            NetworkSurvivalOutcome.Hit &&
                        player.PerfectDodges == initialDodges + 1,
                        "체력 -12", "");
                    if (consumeRune && hudUsesFixedOrdinaryRole)
                    {
                        // Marks the hit's sequence. The 36-frame wait (0.6 s at the fixed step)
                        // comes before the next attack, and the later check requires that no new
                        // survival event occurs after it.
                        int ordinaryHit = player.LastSurvivalSequence;
                        for (int safe = 0; safe < 36; safe++)
                            yield return null;
                        int attacks = player.AttacksUsed;
                        int spawned = RuneProjectile.Spawned;
                        player.QueueVirtualAttack();
                        // Stops as soon as the spawn counter moves, or after 30 frames. If no rune
                        // spawned, the check below fails on the spawn count.
                        for (int frame = 0;
                            frame < 30 && RuneProjectile.Spawned == spawned;
                            frame++)
                        {
                            yield return null;
                            yield return new WaitForEndOfFrame();
                        }
                        RuneProjectile[] ambient = UnityEngine.Object
                            .FindObjectsByType<RuneProjectile>(FindObjectsSortMode.None);
                        RuneProjectile ordinary = System.Array.Find(ambient,
                            dodgeCases.IsMatchingGameRune);
                        float actualDamage = ordinary != null ? ordinary.Damage : -1f;
                        // With the bonus gone, this rune must carry exactly the base damage and
                        // not the 1.4 multiple.
                        dodgeCases.RecordDodgeBonusCase("OrdinaryRune",
                            !player.IsPerfectDodgeBonusReady &&
                            RuneProjectile.Spawned == spawned + 1 &&
                            player.AttacksUsed == attacks + 1 &&
                            player.LastSurvivalSequence == ordinaryHit &&
                            Mathf.Abs(initialHealth - player.Health - 12f) < .01f &&
                            Mathf.Approximately(actualDamage,
                                player.Damage),
                            "체력 -12",
                            $"attacks={player.AttacksUsed - attacks} " +
                            $"spawned={RuneProjectile.Spawned - spawned} " +
                            $"projectileDamage={actualDamage:R} " +
                            $"baseDamage={player.Damage:R} " +
                            "rewardWritten=False ");
                    }
                }
            }
        }
        finally
        {
            // Runs even when the coroutine is stopped early, so the game's capture step and log
            // handlers are always put back.
            UnityEngine.Time.captureDeltaTime = fixedDelta;
            Application.logMessageReceived -= Recorder;
        }
        // passed in the summary requires all three conditions: no failed case, the exact expected
        // count, and zero logged errors.
        UnityEngine.Debug.Log(
            $"[DodgeBonusExpirySmoke] cases={dodgeCases.cases}/{expected} errors={errors} passed={dodgeCases.passed && dodgeCases.cases == expected && errors == 0} restoredDelta={UnityEngine.Time.captureDeltaTime == fixedDelta} consumeRune={consumeRune} fixedDeltaFixture=True network=False");
        // Exit code 71 marks any failure, the same code the early abort uses.
        Application.Quit(dodgeCases.passed && dodgeCases.cases == expected && errors == 0 ? 0 : 71);
        yield break;
    }

    /// <summary>
    /// Lays the combat status out around a perfect-dodge bonus at two sizes and every role: once
    /// while the bonus is up and once after it expires (or, for Nox, while it waits for the next
    /// rune). Each stage must fit, stay clear of the encounter HUD and keep the dash readout.
    /// </summary>
    private IEnumerator RunDodgeBonusLayout(AscentGame game)
    {
        PlayerHero player = game.Player;
        AscentRuntimeUi ui = UnityEngine.Object.FindFirstObjectByType<AscentRuntimeUi>();
        AscentWorldUi world = UnityEngine.Object.FindFirstObjectByType<AscentWorldUi>();
        EncounterObjectiveController objective = UnityEngine.Object.FindFirstObjectByType<EncounterObjectiveController>();
        if (objective != null) objective.enabled = false;
        // The layout checks also need the world UI, because HUD separation is measured there.
        if (ui == null || world == null || game.TryGetBossFloorHazard(out _, out _, out _))
        {
            UnityEngine.Debug.LogError("[DodgeBonusLayoutSmoke] missing UI or active floor passed=False");
            Application.Quit(71);
            yield break;
        }

        float fixedDelta = UnityEngine.Time.captureDeltaTime;
        bool passed = true;
        int cases = 0;
        errors = 0;
        Application.logMessageReceived += Recorder;
        try
        {
            UnityEngine.Time.captureDeltaTime = 1f / 60f;
            game.DevelopmentEndSpawnProtection();
            Vector2Int[] resolutions =
            {
                new Vector2Int(960, 540),
                new Vector2Int(1920, 1080)
            };
            foreach (Vector2Int resolution in resolutions)
            {
                Screen.SetResolution(resolution.x, resolution.y, FullScreenMode.Windowed);
                yield return new WaitForSecondsRealtime(0.7f);
                passed &= Screen.width == resolution.x && Screen.height == resolution.y;
                foreach (HeroRoleId roleId in new[] { HeroRoleId.Lumi, HeroRoleId.Bram, HeroRoleId.Nox })
                {
                    player.ResetRun(HeroRoleCatalog.Get(roleId));
                    player.enabled = true;
                    player.transform.position = new Vector3(0f, 0f, -6f);
                    player.transform.forward = Vector3.forward;
                    player.SetVirtualMove(Vector2.zero);
                    yield return null;
                    // One projectile during the dash is enough here, because only the bonus state
                    // and the layout are measured.
                    player.DevelopmentBeginCombatDash();
                    EnemyProjectile.SpawnTuned(game,
                        player.transform.position + Vector3.up * 0.45f,
                        Vector3.forward, 12f, 120f, 0.5f);
                    yield return null;
                    yield return null;
                    yield return new WaitForEndOfFrame();
                    // Stage 0 measures right after the dodge. Stage 1 first waits out the bonus
                    // window, so each role yields two cases at each size.
                    for (int stage = 0; stage < 2; stage++)
                    {
                        if (stage == 1)
                        {
                            // About 1.67 s at the fixed step: Lumi and Bram lose the bonus, Nox
                            // keeps it for the next rune.
                            for (int frame = 0; frame < 100; frame++)
                                yield return null;
                            yield return new WaitForEndOfFrame();
                        }
                        // The bonus must be up in stage 0 for every role, and in stage 1 only for
                        // Nox.
                        bool expectedBonus = stage == 0 || roleId == HeroRoleId.Nox;
                        bool state = player.IsPerfectDodgeBonusReady == expectedBonus;
                        // All three probes run every time, even when an earlier one fails, so
                        // clipped, overlaps and readoutDetail are always present in the log line.
                        bool fits = ui.DevelopmentCombatStatusTextFits(out int clipped);
                        bool separated = world.DevelopmentEncounterHudSeparated(out int overlaps);
                        bool readout = ui.DevelopmentDashAbilityReadoutReady(out string readoutDetail);
                        bool ready = state && fits && separated && readout;
                        passed &= ready;
                        cases++;
                        string stageName = stage == 0 ? "Active" : roleId == HeroRoleId.Nox ? "PendingRune" : "Expired";
                        // The file name carries the size, role and stage, so each of the 12
                        // captures gets its own name.
                        string artifact = Capture($"DodgeBonusLayout-{Screen.width}x{Screen.height}-{roleId}-{stageName}.png");
                        UnityEngine.Debug.Log(
                            $"[DodgeBonusLayoutCase] stage={stageName} role={roleId} frame={Time.frameCount} " +
                            $"size={Screen.width}x{Screen.height} bonus={player.IsPerfectDodgeBonusReady} state={state} " +
                            $"clipped={clipped} overlaps={overlaps} readout={readout} {readoutDetail.Replace('\n', '|')} " +
                            $"passed={ready} fixedDeltaFixture=True path={artifact}");
                    }
                }
            }
        }
        finally
        {
            UnityEngine.Time.captureDeltaTime = fixedDelta;
            // Clears any virtual movement input left on the player even when the coroutine exits
            // early.
            player.SetVirtualMove(Vector2.zero);
            Application.logMessageReceived -= Recorder;
        }
        // 2 sizes × 3 roles × 2 stages = 12 cases.
        UnityEngine.Debug.Log(
            $"[DodgeBonusLayoutSmoke] cases={cases}/12 errors={errors} passed={passed && cases == 12 && errors == 0} restoredDelta={UnityEngine.Time.captureDeltaTime == fixedDelta} fixedDeltaFixture=True network=False");
        // Quits with 0 only when every layout case passed, all 12 ran, and no error was logged;
        // otherwise 71.
        Application.Quit(passed && cases == 12 && errors == 0 ? 0 : 71);
    }
}
}
