/*
 * Runs two scripted boss-melee smoke tests as coroutines, each stepping through screen sizes, hero
 * roles and defensive setups, then letting the boss swing once at the player and checking what
 * happens. Each scenario is staged the same way: the boss is frozen, the player is reset and
 * placed, a fixture is applied, baselines are recorded, and the boss is re-enabled until the
 * player's survival sequence counter advances. Player counters, health and the runtime UI's
 * survival readout are then compared with expected values over two observed frames, with a
 * screenshot and a log line for each. Both tests pin the frame time, hook the log stream while
 * running, restore both in a finally block, and quit with exit code 0 on success or 71 on failure.
 */
using System;
using System.Collections;
using UnityEngine;

namespace Bririno.Ascent
{
    public sealed partial class BossOcclusionVisualProbe : MonoBehaviour
    {
        /// <summary>
        /// Covers 2 sizes × 3 roles × 4 outcomes × 2 observations, which is the 48 cases the
        /// summary expects; any other count fails the run.
        /// </summary>
        private IEnumerator MeleeSurvivalCase(AscentGame game, EnemyAgent boss)
        {
            PlayerHero player = game.Player;
            AscentRuntimeUi ui = FindFirstObjectByType<AscentRuntimeUi>();
            EncounterObjectiveController objective = FindFirstObjectByType<EncounterObjectiveController>();
            // The objective controller stays disabled after this method returns; nothing here
            // turns it back on.
            if (objective != null) objective.enabled = false;
            // The UI is needed for every readout check, and a boss floor hazard that is already
            // active aborts the run before any state is changed.
            if (ui == null || game.TryGetBossFloorHazard(out _, out _, out _))
            {
                Debug.LogError("[MeleeSurvivalSmoke] missing UI or active floor passed=False");
                Application.Quit(71);
                yield break;
            }
            // Saved so the finally block can put it back; the summary reports whether that restore
            // took effect.
            float previousDelta = Time.captureDeltaTime;
            bool passed = true;
            int cases = 0;
            // The shared error counter is zeroed before Recorder is attached to the log stream,
            // and the final verdict requires it to still be zero.
            errors = 0;
            Application.logMessageReceived += Recorder;
            try
            {
                // A fixed 1/60 s step per frame makes game time advance by frame count rather than
                // wall-clock time, so melee timing stays repeatable.
                Time.captureDeltaTime = 1f / 60f;
                game.DevelopmentEndSpawnProtection();
                Vector2Int[] sizes = { new Vector2Int(1920, 1080), new Vector2Int(960, 540) };
                foreach (Vector2Int size in sizes)
                {
                    Screen.SetResolution(size.x, size.y, FullScreenMode.Windowed);
                    // Waits in real seconds so the window can resize, then folds a check that the
                    // requested size took effect into the overall result.
                    yield return new WaitForSecondsRealtime(0.7f);
                    passed &= Screen.width == size.x && Screen.height == size.y;
                    HeroRoleId[] roles = { HeroRoleId.Lumi, HeroRoleId.Bram, HeroRoleId.Nox };
                    foreach (HeroRoleId role in roles)
                    {
                        NetworkSurvivalOutcome[] outcomes =
                        {
                            NetworkSurvivalOutcome.Hit, NetworkSurvivalOutcome.Shielded,
                            NetworkSurvivalOutcome.Dodged, NetworkSurvivalOutcome.ReviveProtected
                        };
                        foreach (NetworkSurvivalOutcome outcome in outcomes)
                        {
                            // The boss is disabled and held before the player is reset, so it
                            // cannot act while the scene is being staged.
                            boss.enabled = false;
                            boss.DevelopmentHoldTimingProbe();
                            player.ResetRun(HeroRoleCatalog.Get(role));
                            player.enabled = true;
                            player.SetVirtualMove(Vector2.zero);
                            // Boss and player sit 2.6 units apart along z, the fixed spacing used
                            // by every case.
                            boss.transform.position = new Vector3(0f, 0f, -0.8f);
                            player.transform.position = new Vector3(0f, 0f, 1.8f);
                            // Shielded gets a party shield; ReviveProtected downs the hero with
                            // twice max health and then revives them; Dodged starts a dash and
                            // disables the player component so the dash is held through the swing.
                            if (outcome == NetworkSurvivalOutcome.Shielded) player.GrantPartyShield(1.5f);
                            if (outcome == NetworkSurvivalOutcome.ReviveProtected)
                            {
                                player.TakeDamage(player.MaxHealth * 2f);
                                player.Revive();
                            }
                            bool held = outcome == NetworkSurvivalOutcome.Dodged;
                            if (held)
                            {
                                player.DevelopmentBeginCombatDash();
                                player.enabled = false;
                            }
                            // One frame plus end-of-frame lets the staged state settle before the
                            // baselines below are read.
                            yield return null;
                            yield return new WaitForEndOfFrame();
                            float before = player.Health;
                            float beforeLoss = player.DamageTaken;
                            int beforeSequence = player.LastSurvivalSequence;
                            int beforeDodges = player.PerfectDodges;
                            int beforePresentations = ui.SurvivalCombatEventPresentations;
                            // Hit expects 20 × DifficultyMultiplier and Shielded expects 65% of
                            // that; for example, a multiplier of 1.5 gives 30 and 19.5. Dodged and
                            // ReviveProtected expect no damage.
                            float expected = outcome == NetworkSurvivalOutcome.Hit
                                ? 20f * boss.DifficultyMultiplier : outcome == NetworkSurvivalOutcome.Shielded
                                ? 20f * boss.DifficultyMultiplier * 0.65f : 0f;
                            // The target is forced and the melee timing primed before the boss is
                            // enabled, so its first active frames run the swing against this
                            // player.
                            boss.ForceTarget(player, 2f);
                            boss.DevelopmentPrimeMeleeTimingProbe();
                            boss.enabled = true;
                            // Because of short-circuiting, step only advances while the sequence
                            // is unchanged, so the loop ends on the impact frame or after 80
                            // frames; a timeout leaves the sequence unchanged and the checks below
                            // fail.
                            for (int step = 0;
                                 player.LastSurvivalSequence == beforeSequence && step++ < 80;)
                            {
                                yield return null;
                                yield return new WaitForEndOfFrame();
                            }
                            int impactFrame = Time.frameCount;
                            // The boss is disabled right after impact so no second swing can land,
                            // and one more frame is given for the UI to present the event.
                            boss.enabled = false;
                            yield return null;
                            yield return new WaitForEndOfFrame();
                            // Checking twice, one frame apart, confirms that the readout persists
                            // and that the event was presented only once.
                            for (int observation = 0; observation < 2; ++observation)
                            {
                                // No expected text is supplied here; the text returned is only
                                // logged.
                                bool ready = ui.DevelopmentMeleeSurvivalReadoutReady(out string text, null);
                                // Passes only if exactly one survival event was recorded, with the
                                // right outcome and melee action, health and DamageTaken both
                                // changed by the expected amount within 0.01, a dodge was counted
                                // only for the held dash, and exactly one UI presentation
                                // occurred.
                                bool stateMatches = player.LastSurvivalSequence == beforeSequence + 1 &&
                                                    player.LastSurvivalOutcome == outcome &&
                                                    player.LastSurvivalAction == NetworkEnemyAction.Melee &&
                                                    Mathf.Abs(before - player.Health - expected) < 0.01f &&
                                                    Mathf.Abs(player.DamageTaken - beforeLoss - expected) < 0.01f &&
                                                    player.PerfectDodges == beforeDodges + (held ? 1 : 0) &&
                                                    player.TrinityRetaliationDodges == 0 &&
                                                    ui.SurvivalCombatEventPresentations == beforePresentations + 1;
                                passed &= stateMatches && ready;
                                ++cases;
                                // The file name holds size, role, outcome and observation index,
                                // so each of the 48 captures is distinct.
                                string path = Capture(string.Format("MeleeSurvival-{0}x{1}-{2}-{3}-{4}.png",
                                    size.x, size.y, role, outcome, observation));
                                // The constant flags in this line describe how the fixture was
                                // staged and do not come from measured state.
                                Debug.Log(string.Format(
                                    "[MeleeSurvivalCase] role={0} outcome={1} observation={2} frame={3} impactFrame={4} size={5}x{6} before={7:R} after={8:R} expectedDamage={9:R} damageDelta={10:R} state={11} readable={12} passed={13} heldDashFixture={14} originalMeleeCountdown=True stagedTarget=True fixedDeltaFixture=True naturalCombat=False {15} path={16}",
                                    role, outcome, observation, Time.frameCount, impactFrame, Screen.width,
                                    Screen.height, before, player.Health, expected,
                                    player.DamageTaken - beforeLoss, stateMatches, ready, stateMatches && ready,
                                    held, text, path));
                                yield return null;
                                yield return new WaitForEndOfFrame();
                            }
                        }
                    }
                }
            }
            finally
            {
                // In an iterator this finally block runs when the coroutine completes or its
                // enumerator is disposed, so the frame step and log hook are restored either way.
                boss.enabled = false;
                player.enabled = true;
                player.SetVirtualMove(Vector2.zero);
                Time.captureDeltaTime = previousDelta;
                Application.logMessageReceived -= Recorder;
            }
            // The pass value printed here uses the same condition as the exit code below.
            Debug.Log(string.Format(
                "[MeleeSurvivalSmoke] cases={0}/48 errors={1} passed={2} restoredDelta={3} originalMeleeCountdown=True stagedTarget=True fixedDeltaFixture=True naturalCombat=False network=False",
                cases, errors,
                passed && cases == 48 && errors == 0,
                Time.captureDeltaTime == previousDelta));
            // Exit code 71 also covers a case-count mismatch and logged errors, not only failed
            // checks.
            Application.Quit(passed && cases == 48 && errors == 0 ? 0 : 71);
        }

        /// <summary>
        /// Builds 32 case combinations, two observations each, for the 64 expected cases, including
        /// downed outcomes; an optional revive lifecycle pass adds 32 lifecycle checks and 16
        /// expiry checks.
        /// </summary>
        private IEnumerator MeleeDownedSurvivalCase(AscentGame game, EnemyAgent boss)
        {
            PlayerHero player = game.Player;
            AscentRuntimeUi ui = FindFirstObjectByType<AscentRuntimeUi>();
            EncounterObjectiveController objective =
                FindFirstObjectByType<EncounterObjectiveController>();
            if (objective != null) objective.enabled = false;
            if (ui == null || game.TryGetBossFloorHazard(out _, out _, out _))
            {
                Debug.LogError("[MeleeDownedSurvivalSmoke] missing UI or active floor passed=False");
                Application.Quit(71);
                yield break;
            }
            float previousDelta = Time.captureDeltaTime;
            bool passed = true;
            int cases = 0;
            errors = 0;
            // The lifecycle and expiry phases run only when this command-line switch is present.
            bool requestedLifecycle = Array.IndexOf(Environment.GetCommandLineArgs(),
                "-ascentMeleeReviveLifecycleSmoke") >= 0;
            int lifecycleCases = 0;
            int expiryCases = 0;
            Application.logMessageReceived += Recorder;
            try
            {
                Time.captureDeltaTime = 1f / 60f;
                game.DevelopmentEndSpawnProtection();
                Vector2Int[] sizes = { new Vector2Int(1920, 1080), new Vector2Int(960, 540) };
                foreach (Vector2Int size in sizes)
                {
                    Screen.SetResolution(size.x, size.y, FullScreenMode.Windowed);
                    yield return new WaitForSecondsRealtime(0.7f);
                    passed &= Screen.width == size.x && Screen.height == size.y;
                    HeroRoleId[] roles = { HeroRoleId.Lumi, HeroRoleId.Bram, HeroRoleId.Nox };
                    foreach (HeroRoleId role in roles)
                    {
                        // Each defense name is split below into a guard flag (prefix "Guarded")
                        // and a shield flag (contains "Shielded"), so GuardedShielded sets both.
                        string[] defenses = { "Hit", "Shielded", "Guarded", "GuardedShielded" };
                        foreach (string defense in defenses)
                        {
                            bool[] lows = { false, true };
                            foreach (bool low in lows)
                            {
                                bool guard = defense.StartsWith("Guarded");
                                bool barrier = defense.Contains("Shielded");
                                // Guard cases run only for Bram, giving 4 combinations each for
                                // Lumi and Nox and 8 for Bram: 16 per size, 32 in all, of which 16
                                // are low.
                                if (guard && role != HeroRoleId.Bram) continue;
                                boss.enabled = false;
                                boss.DevelopmentHoldTimingProbe();
                                player.ResetRun(HeroRoleCatalog.Get(role));
                                player.enabled = true;
                                player.SetVirtualMove(Vector2.zero);
                                // Low cases take MaxHealth − 3 from a freshly reset hero so that
                                // the melee hit can down them.
                                if (low) player.TakeDamage(player.MaxHealth - 3f);
                                if (guard)
                                {
                                    // The real guard skill is triggered and given 24 frames to
                                    // activate; the run fails unless the player is guarding after
                                    // exactly one skill use.
                                    player.QueueVirtualSkill();
                                    for (int wait = 0; wait < 24; ++wait)
                                    {
                                        yield return null;
                                        yield return new WaitForEndOfFrame();
                                    }
                                    passed &= player.IsGuarding && player.SkillsUsed == 1;
                                }
                                if (barrier) player.GrantPartyShield(1.5f);
                                boss.transform.position = new Vector3(0f, 0f, -0.8f);
                                player.transform.position = new Vector3(0f, 0f, 1.8f);
                                yield return null;
                                yield return new WaitForEndOfFrame();
                                float before = player.Health;
                                float beforeLoss = player.DamageTaken;
                                int beforeSequence = player.LastSurvivalSequence;
                                int beforeDodges = player.PerfectDodges;
                                int beforePresentations = ui.SurvivalCombatEventPresentations;
                                // The guard factor of 0.35 takes priority over the shield factor
                                // of 0.65, so GuardedShielded expects 35% of the base 20 ×
                                // DifficultyMultiplier.
                                float expected = 20f * boss.DifficultyMultiplier *
                                                 (guard ? 0.35f : barrier ? 0.65f : 1f);
                                // Health loss is capped by the health available. With before = 3
                                // and a multiplier of 1, a Hit expects 20 damage but only 3 health
                                // lost, while DamageTaken is still expected to grow by the full
                                // 20.
                                float expectedLoss = Mathf.Min(before, expected);
                                // Outcome follows the same priority as the multiplier: guard, then
                                // shield, then a plain hit.
                                NetworkSurvivalOutcome outcome = guard
                                    ? NetworkSurvivalOutcome.Guarded
                                    : barrier ? NetworkSurvivalOutcome.Shielded : NetworkSurvivalOutcome.Hit;
                                boss.ForceTarget(player, 2f);
                                boss.DevelopmentPrimeMeleeTimingProbe();
                                boss.enabled = true;
                                for (int step = 0;
                                     player.LastSurvivalSequence == beforeSequence && step++ < 80;)
                                {
                                    yield return null;
                                    yield return new WaitForEndOfFrame();
                                }
                                int impactFrame = Time.frameCount;
                                boss.enabled = false;
                                yield return null;
                                yield return new WaitForEndOfFrame();
                                for (int observation = 0; observation < 2; ++observation)
                                {
                                    // Low cases pass the full expected readout (title, melee
                                    // attack name, damage line and a fixed suffix) for exact
                                    // comparison; standing cases pass null.
                                    string text = low ? CombatHudText.SurvivalTitle(outcome, false) + " · " +
                                                        CombatHudText.AttackName(NetworkEnemyAction.Melee, false) +
                                                        "\n" + CombatHudText.SurvivalDamage(player) + " · 소생 대기" : null;
                                    bool ready = ui.DevelopmentMeleeSurvivalReadoutReady(out string checkedText, text);
                                    // Adds a downed-state check against the low flag and checks
                                    // the recorded health loss against the capped value, while
                                    // DamageTaken is still compared against the uncapped amount;
                                    // no dodge may be counted.
                                    bool stateMatches = player.IsDowned == low &&
                                                        player.LastSurvivalSequence == beforeSequence + 1 &&
                                                        player.LastSurvivalOutcome == outcome &&
                                                        player.LastSurvivalAction == NetworkEnemyAction.Melee &&
                                                        Mathf.Abs(before - player.Health - expectedLoss) < 0.01f &&
                                                        Mathf.Abs(player.DamageTaken - beforeLoss - expected) < 0.01f &&
                                                        player.LastSurvivalHealthLossKnown &&
                                                        Mathf.Abs(player.LastSurvivalHealthLoss - expectedLoss) < 0.01f &&
                                                        player.PerfectDodges == beforeDodges &&
                                                        ui.SurvivalCombatEventPresentations == beforePresentations + 1;
                                    bool caseReady = stateMatches && ready;
                                    passed &= caseReady;
                                    ++cases;
                                    string path = Capture(string.Format("MeleeDowned-{0}x{1}-{2}-{3}-{4}-{5}.png",
                                        size.x, size.y, role, defense, low, observation));
                                    Debug.Log(string.Format(
                                        "[MeleeDownedSurvivalCase] role={0} defense={1} downed={2} observation={3} frame={4} impactFrame={5} size={6}x{7} before={8:R} after={9:R} expectedDamage={10:R} expectedLoss={11:R} damageDelta={12:R} guardActive={13} shieldActive={14} state={15} readable={16} casePassed={17} originalMeleeCountdown=True originalGuardSkill={18} stagedLowHealth={19} fixedDeltaFixture=True naturalCombat=False {20} path={21}",
                                        role, defense, low, observation, Time.frameCount, impactFrame, Screen.width,
                                        Screen.height, before, player.Health, expected, expectedLoss,
                                        player.DamageTaken - beforeLoss, player.IsGuarding, player.IsPartyShielded,
                                        stateMatches, ready, caseReady, guard, low, checkedText, path));
                                    yield return null;
                                    yield return new WaitForEndOfFrame();
                                }
                                // Only downed cases have a revive to channel, so with the switch
                                // on this runs 16 times.
                                if (requestedLifecycle && low)
                                {
                                    // Deadlines are recorded before the revive so the checks below
                                    // can confirm that reviving does not push them later.
                                    float originalDeadline = ui.DevelopmentSurvivalEventDeadline;
                                    float originalBannerDeadline = ui.DevelopmentSurvivalBannerDeadline;
                                    // Holds DamageTaken despite the name; the revive check
                                    // requires it to be unchanged after channeling.
                                    float healthDuringChannel = player.DamageTaken;
                                    double channelTime = 0d;
                                    int channelFrames = 0;
                                    // The revive is channeled one frame at a time using that
                                    // frame's deltaTime. At the fixed 1/60 s step, 200 frames caps
                                    // the loop at about 3.33 s.
                                    while (player.IsDowned && channelFrames < 200)
                                    {
                                        channelTime += Time.deltaTime;
                                        ++channelFrames;
                                        player.ChannelDownedRevive(Time.deltaTime);
                                        yield return null;
                                        yield return new WaitForEndOfFrame();
                                    }
                                    int revivedFrame = Time.frameCount;
                                    for (int observation = 0; observation < 2; ++observation)
                                    {
                                        // The lifecycle readout must still refer to the original
                                        // event: the sequence and presentation count from the hit,
                                        // not a new event.
                                        bool revive = ui.DevelopmentMeleeLifecycleReadoutReady(
                                            beforeSequence + 1, beforePresentations + 1, out string lifecycleText);
                                        // The small epsilon allows for float noise while still
                                        // failing if either deadline was moved later.
                                        bool deadlines =
                                            ui.DevelopmentSurvivalEventDeadline <= originalDeadline + 0.00001f &&
                                            ui.DevelopmentSurvivalBannerDeadline <= originalBannerDeadline + 0.00001f;
                                        // A 3 s channel at 1/60 s per frame takes 180 frames. The
                                        // upper bound of 3.04 allows up to 182, and the revived
                                        // hero must be at 55% of max health with revive
                                        // protection.
                                        bool revived = !player.IsDowned && player.IsReviveProtected &&
                                                       channelTime >= 3d && channelTime < 3.04f &&
                                                       Mathf.Abs(player.Health - player.MaxHealth * .55f) < .01f &&
                                                       player.DamageTaken == healthDuringChannel &&
                                                       player.LastSurvivalOutcome == outcome;
                                        bool lifecyclePass = revived && deadlines && revive;
                                        passed &= lifecyclePass;
                                        ++lifecycleCases;
                                        string lifecyclePath = Capture(string.Format("MeleeRevived-{0}x{1}-{2}-{3}-{4}.png",
                                            size.x, size.y, role, defense, observation));
                                        Debug.Log(string.Format(
                                            "[MeleeReviveLifecycleCase] role={0} defense={1} observation={2} frame={3} firstLivingFrame={4} impactFrame={5} channelFrames={6} channelTime={7:R} health={8:R} reviveProtected={9} shieldActive={10} state={11} deadlines={12} readable={13} casePassed={14} originalReviveChannel=True stagedChannelCaller=True companionRangeVerified=False naturalCombat=False {15} path={16}",
                                            role, defense, observation, Time.frameCount, revivedFrame, impactFrame,
                                            channelFrames, channelTime, player.Health, player.IsReviveProtected,
                                            player.IsPartyShielded, revived, deadlines, revive, lifecyclePass,
                                            lifecycleText, lifecyclePath));
                                        yield return null;
                                        yield return new WaitForEndOfFrame();
                                    }
                                    // Waits on unscaled time until the later of the two recorded
                                    // deadlines plus 0.05 s has passed.
                                    while (Time.unscaledTime <= Mathf.Max(originalDeadline, originalBannerDeadline) + .05f)
                                    {
                                        yield return null;
                                        yield return new WaitForEndOfFrame();
                                    }
                                    bool expiry = ui.DevelopmentMeleeLifecycleReadoutReady(
                                        beforeSequence + 1, beforePresentations + 1, out string expiryText);
                                    // After expiry, the readout must still match the original
                                    // event, the result banner must be hidden, and neither
                                    // deadline may have been extended.
                                    bool expiryPassed = expiry && !ui.SurvivalResultBannerVisible &&
                                                        ui.DevelopmentSurvivalEventDeadline <=
                                                            originalDeadline + .00001f &&
                                                        ui.DevelopmentSurvivalBannerDeadline <=
                                                            originalBannerDeadline + .00001f;
                                    passed &= expiryPassed;
                                    ++expiryCases;
                                    Debug.Log(string.Format(
                                        "[MeleeReviveExpiryCase] role={0} defense={1} frame={2} casePassed={3} originalUnscaledDeadlines=True noNewDamage=True {4}",
                                        role, defense, Time.frameCount, expiryPassed, expiryText));
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                boss.enabled = false;
                // This block does not re-enable the player or the objective controller.
                player.SetVirtualMove(Vector2.zero);
                Time.captureDeltaTime = previousDelta;
                Application.logMessageReceived -= Recorder;
            }
            // The printed pass value does not include the lifecycle counts; those are reported on
            // their own line and in the exit code.
            Debug.Log(string.Format(
                "[MeleeDownedSurvivalSmoke] cases={0}/64 errors={1} passed={2} restoredDelta={3} stagedLowHealth=True fixedDeltaFixture=True naturalCombat=False network=False",
                cases, errors,
                passed && cases == 64 && errors == 0,
                Time.captureDeltaTime == previousDelta));
            // The expected counts of 32 and 16 follow from the 16 low combinations, with two
            // observations and one expiry check each.
            if (requestedLifecycle)
                Debug.Log(string.Format(
                    "[MeleeReviveLifecycleSmoke] cases={0}/32 expiryCases={1}/16 errors={2} passed={3} stagedChannelCaller=True companionRangeVerified=False naturalCombat=False",
                    lifecycleCases, expiryCases,
                    errors, passed && cases == 64 &&
                               lifecycleCases == 32 &&
                               expiryCases == 16 && errors == 0));
            // Lifecycle and expiry counts only matter when the switch was given, so a plain run
            // can pass on its 64 cases alone.
            bool complete = passed && cases == 64 && errors == 0 &&
                            (!requestedLifecycle ||
                             (lifecycleCases == 32 &&
                              expiryCases == 16));
            Application.Quit(complete ? 0 : 71);
        }
    }
}
