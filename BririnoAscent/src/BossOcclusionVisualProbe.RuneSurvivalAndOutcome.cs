/*
 * Runs two coroutine smoke probes that push the live player through staged rune projectile impacts
 * at fixed window sizes. Each probe compares the player's survival state, the static projectile
 * resolution counters and the HUD readouts against values computed inside the probe, then saves a
 * screenshot and a log line for every case. Both probes set Time.captureDeltaTime to 1/60 and
 * count Error and Exception log messages through a local handler. A finally block restores the
 * delta and unhooks that handler. Each probe quits with code 0 only if every check passed, the
 * case count is exact and no errors were logged; otherwise it quits with 71.
 */
namespace Bririno.Ascent {
  using System.Collections;
  using UnityEngine;

  public sealed partial class BossOcclusionVisualProbe: MonoBehaviour {
    /// <summary>Rune projectile survival readouts for downed, shielded and guarded heroes at two window sizes.</summary>
    static IEnumerator RuneDownedSurvivalSmoke(AscentGame game) {
      var heroes = new[] { HeroRoleId.Lumi, HeroRoleId.Bram, HeroRoleId.Nox };
      var resolutions = new[] { new Vector2Int(1920, 1080), new Vector2Int(960, 540) };
      var player = game.Player;
      var ui = FindFirstObjectByType<AscentRuntimeUi>();
      var objective = FindFirstObjectByType<EncounterObjectiveController>();
      if (objective != null) objective.enabled = false;
      // Aborts with exit code 71 when the UI is missing or when TryGetBossFloorHazard returns
      // true; only its boolean result is used.
      if (ui == null || game.TryGetBossFloorHazard(out _, out _, out _)) {
        Debug.LogError($"[RuneDownedSurvivalSmoke] missing UI or active floor passed=False");
        Application.Quit(71);
        yield break;
      }
      // Saved here so the finally block can put back whatever capture delta the caller had.
      var previousCaptureDelta = Time.captureDeltaTime;
      var cases = 0;
      var passed = true;
      var errors = 0;
      // Counts every Error or Exception logged by any code while it is subscribed, not only
      // messages from this probe.
      void CountErrors(string condition, string stackTrace, LogType type) {
        if (type == LogType.Error || type == LogType.Exception) errors++;
      }
      Application.logMessageReceived += CountErrors;
      try {
        // A fixed capture delta makes each frame advance game time by exactly 1/60, however long
        // the frame really takes, so frame-counted waits give repeatable timing.
        Time.captureDeltaTime = 1f / 60f;
        game.DevelopmentEndSpawnProtection();
        foreach (var resolution in resolutions) {
          Screen.SetResolution(resolution.x, resolution.y, FullScreenMode.Windowed);
          // Waits in unscaled real time so the resize can apply before Screen.width and
          // Screen.height are compared with the request.
          yield return new WaitForSecondsRealtime(0.7f);
          passed &= Screen.width == resolution.x && Screen.height == resolution.y;
          // Bram runs all four defenses with both downed states, giving 8 cases; Lumi and Nox skip
          // the two Guarded variants, giving 4 each. That is 16 per resolution and 32 over both,
          // and each case is observed twice, so 64 in total.
          foreach (var hero in heroes) foreach (var defense in new[] { "Hit", "Shielded", "Guarded", "GuardedShielded" })
          foreach (var downed in new[] { false, true }) {
            var guard = defense.StartsWith("Guarded");
            var shield = defense.Contains("Shielded");
            if (guard && hero != HeroRoleId.Bram) continue;
            player.ResetRun(HeroRoleCatalog.Get(hero));
            player.enabled = true;
            player.SetVirtualMove(Vector2.zero);
            // Applies MaxHealth minus 3 damage before the rune arrives; the check below then
            // expects IsDowned to match this flag.
            if (downed) player.TakeDamage(player.MaxHealth - 3f);
            if (guard) {
              // Queues the guard skill and gives it 24 frames to take effect, then requires that
              // guarding is active and that exactly one skill was used.
              player.QueueVirtualSkill();
              for (var wait = 0; wait < 24; wait++) {
                yield return null;
                yield return new WaitForEndOfFrame();
              }
              passed &= player.IsGuarding && player.SkillsUsed == 1;
            }
            if (shield) player.GrantPartyShield(1.5f);
            // The projectile spawns at this position, raised by 0.45, and travels along +Z.
            player.transform.position = new Vector3(0f, 0f, 1.8f);
            yield return null;
            yield return new WaitForEndOfFrame();
            // Takes baselines before the spawn, so the checks below compare deltas rather than
            // absolute counter values.
            var before = player.Health;
            var beforeDamage = player.DamageTaken;
            var beforeSequence = player.LastSurvivalSequence;
            var beforePerfect = player.PerfectDodges;
            var beforePresentations = ui.SurvivalCombatEventPresentations;
            var beforeHits = EnemyProjectile.DevelopmentLocalPlayerHitResolutions;
            var beforeDodges = EnemyProjectile.DevelopmentLocalPlayerDodgeResolutions;
            // Guard takes precedence over shield. For example, a guarded and shielded case expects
            // 12 × 0.35 = 4.2 damage, and a shield-only case expects 7.8.
            var increment = 12f * (guard ? 0.35f : shield ? 0.65f : 1f);
            // Health loss is capped by the health left. For a downed guarded case with 3 health,
            // DamageTaken grows by 4.2, while health and LastSurvivalHealthLoss drop by only 3.
            var appliedLoss = Mathf.Min(before, increment);
            var outcome = guard ? NetworkSurvivalOutcome.Guarded
              : shield ? NetworkSurvivalOutcome.Shielded : NetworkSurvivalOutcome.Hit;
            EnemyProjectile.SpawnTuned(game, player.transform.position + Vector3.up * 0.45f,
              Vector3.forward, 12f, 10f, 0.5f);
            // Stops as soon as a new survival sequence appears, or after 40 frames if none does;
            // in that case the sequence check below fails.
            for (var wait = 0; wait < 40 && player.LastSurvivalSequence == beforeSequence; wait++) {
              yield return null;
              yield return new WaitForEndOfFrame();
            }
            var impactFrame = Time.frameCount;
            // Observation 1 runs one frame after observation 0 and confirms that the readout and
            // the counters still hold on a later frame.
            for (var observation = 0; observation < 2; observation++) {
              // An expected narration is built only for downed cases; other cases pass null.
              var narration = downed
                ? CombatHudText.SurvivalTitle(outcome) + " · " + CombatHudText.AttackName(NetworkEnemyAction.Rune) + "\n"
                  + CombatHudText.SurvivalDamage(player) + " · 소생 대기" : null;
              var ready = ui.DevelopmentAttackSurvivalReadoutReady(NetworkEnemyAction.Rune,
                out var readout, narration);
              // Requires exactly one new Rune sequence with the expected outcome, one hit
              // resolution, no dodge resolution and no new perfect dodge. It also requires that no
              // projectile is left in the scene and that the boss rune banner is hidden.
              var authorityMatches = player.IsDowned == downed
                && player.LastSurvivalSequence == beforeSequence + 1
                && player.LastSurvivalOutcome == outcome
                && player.LastSurvivalAction == NetworkEnemyAction.Rune
                && Mathf.Abs(before - player.Health - appliedLoss) < 0.01f
                && Mathf.Abs(player.DamageTaken - beforeDamage - increment) < 0.01f
                && player.LastSurvivalHealthLossKnown
                && Mathf.Abs(player.LastSurvivalHealthLoss - appliedLoss) < 0.01f
                && player.PerfectDodges == beforePerfect
                && EnemyProjectile.DevelopmentLocalPlayerHitResolutions == beforeHits + 1
                && EnemyProjectile.DevelopmentLocalPlayerDodgeResolutions == beforeDodges
                && FindObjectsByType<EnemyProjectile>(FindObjectsSortMode.None).Length == 0
                && !ui.BossRuneResultBannerVisible;
              // The presentation count must still be exactly one above the baseline on the second
              // observation, so the HUD must not present the same event twice.
              var freshPresentation = ui.SurvivalCombatEventPresentations == beforePresentations + 1;
              var statePassed = authorityMatches && freshPresentation;
              var casePassed = statePassed && ready;
              passed &= casePassed;
              // The file name encodes every loop variable, so each of the 64 screenshots gets its
              // own file.
              var file = $"RuneDowned-{resolution.x}x{resolution.y}-{hero}-{defense}-{downed}-{observation}.png";
              var path = Capture(file);
              Debug.Log($"[RuneDownedSurvivalCase] role={hero} defense={defense} downed={downed} observation={observation} frame={Time.frameCount} impactFrame={impactFrame} size={Screen.width}x{Screen.height} before={before:R} after={player.Health:R} expectedDamage={increment:R} expectedLoss={appliedLoss:R} damageDelta={player.DamageTaken - beforeDamage:R} guardActive={player.IsGuarding} shieldActive={player.IsPartyShielded} expectedSequence={beforeSequence + 1} actualOutcome={player.LastSurvivalOutcome} expectedOutcome={outcome} expectedPresentations={beforePresentations + 1} combatState={authorityMatches} presentationsReady={freshPresentation} state={statePassed} readable={ready} casePassed={casePassed} productionCollision=True stagedArrival=True stagedLowHealth={downed} originalGuardSkill={guard} fixedDeltaFixture=True naturalCombat=False network=False {readout} path={path}");
              yield return null;
              yield return new WaitForEndOfFrame();
              cases++;
            }
          }
        }
      } finally {
        // Runs even if the coroutine is stopped early, so the virtual move, the capture delta and
        // the log subscription are always put back.
        player.SetVirtualMove(Vector2.zero);
        Time.captureDeltaTime = previousCaptureDelta;
        Application.logMessageReceived -= CountErrors;
      }
      // The pass flag accumulated through the cases is only part of the verdict; the exact case
      // count and a zero error count are also required.
      Debug.Log($"[RuneDownedSurvivalSmoke] cases={cases}/64 errors={errors} passed={passed && cases == 64 && errors == 0} restoredDelta={Time.captureDeltaTime == previousCaptureDelta} productionCollision=True stagedArrival=True naturalCombat=False network=False");
      Application.Quit(passed && cases == 64 && errors == 0 ? 0 : 71);
    }

    /// <summary>RuneOutcomeFeedback: deterministic production catch/hit resolution at supported sizes.</summary>
    IEnumerator RuneOutcomeSmoke(AscentGame game, FollowCamera rig) {
      var resolutions = new[] { new Vector2Int(1280, 720), new Vector2Int(960, 540) };
      var heroes = new[] { HeroRoleId.Lumi, HeroRoleId.Bram, HeroRoleId.Nox };
      var player = game.Player;
      var ui = FindFirstObjectByType<AscentRuntimeUi>();
      var previousCaptureDelta = Time.captureDeltaTime;
      // A missing UI fails the run up front, but the cases still run; the null checks on ui inside
      // the loop guard the later reads.
      var passed = ui != null;
      var cases = 0;
      var errors = 0;
      void CountErrors(string condition, string stackTrace, LogType type) {
        if (type == LogType.Error || type == LogType.Exception) errors++;
      }
      Application.logMessageReceived += CountErrors;
      try {
        Time.captureDeltaTime = 1f / 60f;
        game.DevelopmentEndSpawnProtection();
        if (rig != null) rig.enabled = true;
        foreach (var resolution in resolutions) {
          Screen.SetResolution(resolution.x, resolution.y, FullScreenMode.Windowed);
          yield return new WaitForSecondsRealtime(0.7f);
          passed &= Screen.width == resolution.x && Screen.height == resolution.y;
          foreach (var hero in heroes) {
            player.ResetRun(HeroRoleCatalog.Get(hero));
            player.enabled = true;
            // Puts the player 6 units behind the origin and facing +Z, so the spawned projectiles
            // travel along the facing.
            player.transform.position = new Vector3(0f, 0f, -6f);
            player.transform.forward = Vector3.forward;
            player.SetVirtualMove(Vector2.zero);
            yield return null;
            var startingHealth = player.Health;
            var startingPerfect = player.PerfectDodges;
            var startingHits = EnemyProjectile.DevelopmentLocalPlayerHitResolutions;
            var startingDodges = EnemyProjectile.DevelopmentLocalPlayerDodgeResolutions;
            // Starts a dash, then spawns three projectiles two frames apart. All three must
            // resolve as dodges, but PerfectDodges must rise by exactly one.
            player.DevelopmentBeginCombatDash();
            for (var burst = 0; burst < 3; burst++) {
              EnemyProjectile.SpawnTuned(game, player.transform.position + Vector3.up * .45f,
                Vector3.forward, 12f, 120f, .5f);
              yield return null;
              yield return null;
            }
            yield return new WaitForEndOfFrame();
            var perfectPassed = Mathf.Approximately(startingHealth, player.Health)
              && player.PerfectDodges == startingPerfect + 1
              && EnemyProjectile.DevelopmentLocalPlayerDodgeResolutions == startingDodges + 3
              && EnemyProjectile.DevelopmentLocalPlayerHitResolutions == startingHits
              && player.LastSurvivalAction == NetworkEnemyAction.Rune
              && player.LastSurvivalOutcome == NetworkSurvivalOutcome.Dodged
              && ui != null && ui.SurvivalResultBannerVisible
              && ui.SurvivalResultBannerLabel.Contains("완벽 회피 · 룬 투사체")
              && ui.SurvivalResultBannerFits && ui.SurvivalResultBannerFramed
              && ui.SurvivalResultRestingFontPixels >= 16f && !ui.BossRuneResultBannerVisible;
            passed &= perfectPassed;
            cases++;
            Capture($"RuneOutcome-{resolution.x}x{resolution.y}-{hero}-Dodge.png");
            Debug.Log($"[RuneOutcomeCase] size={Screen.width}x{Screen.height} role={hero} outcome=Dodge " +
              $"projectiles={EnemyProjectile.DevelopmentLocalPlayerDodgeResolutions - startingDodges} " +
              $"rewards={player.PerfectDodges - startingPerfect} healthLoss={startingHealth - player.Health:F2} passed={perfectPassed}");
            // At the fixed 1/60 delta, these 100 frames add about 1.67 seconds of game time before
            // the second spawn.
            for (var wait = 0; wait < 100; wait++) yield return null;
            // Only the health baseline is reset. The hit and dodge counters keep their pre-dash
            // baselines, so the hit check expects hits +1 and dodges still +3.
            startingHealth = player.Health;
            EnemyProjectile.SpawnTuned(game, player.transform.position + Vector3.up * .45f,
              Vector3.forward, 12f, 10f, .5f);
            yield return null;
            yield return null;
            yield return new WaitForEndOfFrame();
            // An unshielded, unguarded hit must cost exactly 12 health and must replace the
            // perfect-dodge banner with a hit banner.
            var hitPassed = Mathf.Abs(startingHealth - player.Health - 12f) < .01f
              && EnemyProjectile.DevelopmentLocalPlayerHitResolutions == startingHits + 1
              && EnemyProjectile.DevelopmentLocalPlayerDodgeResolutions == startingDodges + 3
              && player.LastSurvivalAction == NetworkEnemyAction.Rune
              && player.LastSurvivalOutcome == NetworkSurvivalOutcome.Hit
              && ui != null && ui.SurvivalResultBannerVisible
              && ui.SurvivalResultBannerLabel.Contains("피격 · 룬 투사체")
              && !ui.SurvivalResultBannerLabel.Contains("완벽 회피")
              && ui.CombatEventLabel.Contains("체력 -12")
              && ui.SurvivalResultBannerFits && ui.SurvivalResultBannerFramed
              && ui.SurvivalResultRestingFontPixels >= 16f && !ui.BossRuneResultBannerVisible
              && FindObjectsByType<EnemyProjectile>(FindObjectsSortMode.None).Length == 0;
            passed &= hitPassed;
            cases++;
            Capture($"RuneOutcome-{resolution.x}x{resolution.y}-{hero}-Hit.png");
            Debug.Log($"[RuneOutcomeCase] size={Screen.width}x{Screen.height} role={hero} outcome=Hit " +
              $"healthLoss={startingHealth - player.Health:F2} banner={ui?.SurvivalResultBannerLabel.Replace('\n', '|')} passed={hitPassed}");
          }
        }
      } finally {
        // Unlike the downed probe, this cleanup does not reset the virtual move; it only restores
        // the delta and the log subscription.
        Time.captureDeltaTime = previousCaptureDelta;
        Application.logMessageReceived -= CountErrors;
      }
      // Three heroes at two resolutions, each with a dodge case and a hit case, make 12 cases.
      Debug.Log($"[RuneOutcomeProbe] cases={cases}/12 errors={errors} passed={passed && cases == 12 && errors == 0} productionCollision=True stagedArrivals=True network=False");
      Application.Quit(passed && cases == 12 && errors == 0 ? 0 : 71);
    }
  }
}
