/*
 * Runs a live-clock, offline check that a downed player's rescue passes from one companion to
 * another when the first is killed mid-revive, and then finishes naturally. Run stages the scene,
 * downs the player with one large hit, and waits until Bram's revive progress reaches 0.35. It
 * then downs Bram, checks the rescue was reassigned to Nox at once, and waits for Nox to complete
 * it. The nested run object holds the actors, frame counters and handedOff flag, and the last
 * check requires every counter to be nonzero. A finally block restores game, enemy, input and
 * background settings before the pass decision.
 */
using System;
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Bririno.Ascent
{
    // Checks a real companion rescue handoff: the player is downed by staged damage, Bram starts
    // the rescue, and a real lethal hit on Bram passes it to Nox. No balance value is changed.
    public sealed partial class LocalizationSmokeProbe : MonoBehaviour
    {
        /// <summary>
        /// A new run object is built on each call, so its fields and counters start empty for every
        /// probe.
        /// </summary>
        private IEnumerator CompanionHandoffTimedSteps(AscentRuntimeUi ui, AscentGame game)
        {
            return new CompanionHandoffRun { probe = this, ui = ui, game = game }.Run();
        }

        private sealed partial class CompanionHandoffRun
        {
        internal IEnumerator Run()
        {
            // The check refuses to run when review mode is off, a network session is running, time
            // is scaled, or frames advance by a fixed capture step, because the timed waits below
            // need real, unscaled time.
            if (!DevelopmentStorageScope.ManualPlayReview || NetworkSessionLauncher.Active?.IsRunning == true || Time.timeScale != 1f || Time.captureDeltaTime != 0f)
            {
                probe.Fail("AI handoff requires isolated offline review and a live clock.");
                yield break;
            }
            // A fixed seed string and a fixed hero make the staged layout repeatable between runs.
            game.SetRunSeed("740002");
            game.SelectHero(HeroRoleId.Lumi, 0f, 0.5f);
            // The intro wait is capped at 25 real seconds; if the intro is still playing
            // afterwards, the fixture check below fails.
            float introDeadline = Time.realtimeSinceStartup + 25f;
            while (game.IsHeroIntroPlaying && Time.realtimeSinceStartup < introDeadline) yield return null;
            world = FindFirstObjectByType<AscentWorldUi>();
            bram = game.Companions.FirstOrDefault(c => c.Role.Id == HeroRoleId.Bram);
            nox = game.Companions.FirstOrDefault(c => c.Role.Id == HeroRoleId.Nox);
            if (game.IsHeroIntroPlaying || game.Player == null || world == null || bram == null || nox == null)
            {
                probe.Fail("AI handoff fixture missing."); yield break;
            }
            player = game.Player;
            var gameEnabled = game.enabled;
            var enemies = game.Enemies.Where(e => e != null).ToArray();
            var enemyEnabled = enemies.Select(e => e.enabled).ToArray();
            // The input settings are cloned, so the focus change below alters only the copy, which
            // is destroyed in finally.
            var inputSettings = InputSystem.settings; var context = UnityEngine.Object.Instantiate(inputSettings);
            bool previousBackground = Application.runInBackground; var startOverrides = AscentInputRouter.DevelopmentBindingOverridesSnapshot();
            frames = firstFrames = takeoverFrames = waitingFrames = nearFrames = 0; bool passed = false; handedOff = false; float start = Time.time;
            try
            {
                // With focus ignored and background running on, input and frame updates continue
                // when the window loses focus.
                context.backgroundBehavior = InputSettings.BackgroundBehavior.IgnoreFocus; InputSystem.settings = context; Application.runInBackground = true;
                // The game component and each non-null enemy are switched off, leaving companions
                // as the only actors.
                game.enabled = false; foreach (var enemy in enemies) enemy.enabled = false; player.ClearTransientInput();
                // Bram starts 3.5 units from the player and Nox 5 units away (4 and 3 on the
                // axes).
                player.transform.position = Vector3.zero; bram.transform.position = new Vector3(0f, 0f, -3.5f); nox.transform.position = new Vector3(-4f, 0f, -3f); game.DevelopmentEndSpawnProtection();
                // The 999 hit is meant to down the player; fullDowned keeps the starting downed
                // timer, and the final check needs the last reading above zero and below it.
                player.TakeDamage(999f, Vector3.forward); float fullDowned = player.DownedTimeRemaining;
                // Waiting one frame and then end of frame lets the UI draw before it is checked
                // and captured.
                yield return null;
                yield return new WaitForEndOfFrame();
                if (!player.IsDowned || !Check("initial"))
                {
                    yield break;
                }
                probe.Capture("handoff-initial"); float deadline = Time.realtimeSinceStartup + 6f;
                // The loop ends on reaching 0.35 progress, on the player leaving the downed state,
                // or after 6 real seconds; the line after it rejects every outcome except 0.35
                // reached while still downed.
                while (player.IsDowned && player.DownedReviveProgress < 0.35f && Time.realtimeSinceStartup < deadline)
                {
                    yield return null;
                    yield return new WaitForEndOfFrame();
                    if (!Check("bram-channel")) yield break;
                }
                if (!player.IsDowned || !bram.IsRescuingPlayer || bram.PlayerRescuesStarted != 1 || player.DownedReviveProgress < 0.35f) { probe.Fail("Bram did not start actual player rescue."); yield break; }
                probe.Capture("handoff-bram-partial");
                // Nox is put back at its staged spot before Bram is hit, so its distance is the
                // same as at the start.
                float partial = player.DownedReviveProgress; nox.transform.position = new Vector3(-4f, 0f, -3f); bram.TakeDamage(999f, Vector3.forward); handedOff = true;
                float interrupted = player.DownedReviveProgress;
                // Progress must drop by more than 0.1 and stay above zero: a partial of 0.40 needs
                // an interrupted value in (0, 0.30].
                if (!bram.IsDowned || bram.IsRescuingPlayer || bram.PlayerRescueInterruptions != 1 || game.PlayerRescueAssignee != nox || game.PlayerRescueHandoffs != 1 || interrupted > partial - .1f || interrupted <= 0f || game.IsRunOver) { probe.Fail("Actual lethal hit did not hand off player rescue to Nox."); yield break; }
                Debug.Log("[CompanionHandoffImmediate] frame=" + Time.frameCount + " partial=" + partial.ToString("R") + " interrupted=" + interrupted.ToString("R") + " assigned=" + game.PlayerRescueAssignee.Role.Id + " handoffs=" + game.PlayerRescueHandoffs + " synchronousApiState=True submittedFrame=False");
                yield return null;
                yield return new WaitForEndOfFrame();
                if (!Check("handoff")) yield break;
                // After the handoff frame the player must not yet show as being revived, since Nox
                // still has to arrive.
                if (player.IsBeingRevived) { probe.Fail("Handoff did not show waiting guidance before Nox arrives."); yield break; }
                probe.Capture("handoff-waiting");
                deadline = Time.realtimeSinceStartup + 9f;
                bool channelSeen = false, nearSeen = false;
                float last = player.DownedTimeRemaining;
                // Nox gets at most 9 real seconds; last is updated only on frames where the player
                // is still downed.
                while (player.IsDowned && Time.realtimeSinceStartup < deadline)
                {
                    yield return null;
                    yield return new WaitForEndOfFrame();
                    if (!player.IsDowned) break;
                    if (!Check("nox-takeover")) yield break;
                    last = player.DownedTimeRemaining;
                    if (nox.IsRescuingPlayer && player.DownedReviveProgress > interrupted && !channelSeen) { probe.Capture("handoff-nox-channel"); channelSeen = true; }
                    if (player.DownedReviveProgress >= 0.99f && !nearSeen) { probe.Capture("handoff-near-completion"); nearSeen = true; }
                }
                // Health must land at 55% of max within 0.001, e.g. 54.9 to 55.1 for a max of 100.
                if (!Check("completed") || player.IsDowned || Mathf.Abs(player.Health / player.MaxHealth - 0.55f) > .001f || game.PlayerRescueAssignee != null || nox.IsRescuingPlayer || bram.PlayerRescuesCompleted != 0 || nox.PlayerRescuesStarted != 1 || nox.PlayerRescueInterruptions != 0 || nox.PlayerRescuesCompleted != 1 || firstFrames == 0 || waitingFrames == 0 || takeoverFrames == 0 || nearFrames == 0 || !channelSeen || last <= 0f || last >= fullDowned || Time.time <= start)
                {
                    probe.Fail("Actual Nox completion, handoff coverage or cleanup failed.");
                    yield break;
                }
                else
                {
                    probe.Capture("handoff-completed"); passed = true;
                    Debug.Log("[CompanionHandoffLifecycle] bram=" + bram.PlayerRescuesStarted + "/" + bram.PlayerRescueInterruptions + "/" + bram.PlayerRescuesCompleted + " nox=" + nox.PlayerRescuesStarted + "/" + nox.PlayerRescueInterruptions + "/" + nox.PlayerRescuesCompleted + " handoffs=" + game.PlayerRescueHandoffs + " timer=" + fullDowned.ToString("R") + "/" + last.ToString("R") + " playerHealth=" + player.Health.ToString("R") + "/" + player.MaxHealth.ToString("R"));
                }
            }
            finally
            {
                // Enemies are null-checked again, as one may be destroyed while the run is going.
                player.ClearTransientInput(); game.enabled = gameEnabled; for (int e = 0; e < enemies.Length; e++) if (enemies[e] != null) enemies[e].enabled = enemyEnabled[e];
                InputSystem.settings = inputSettings; Application.runInBackground = previousBackground; UnityEngine.Object.Destroy(context);
            }
            // This runs after the restore; the binding overrides must match the snapshot taken
            // before the run.
            if (!passed || probe.runtimeErrors != 0 || startOverrides != AscentInputRouter.DevelopmentBindingOverridesSnapshot()) { probe.Fail("AI handoff completion or binding restoration failed."); yield break; }
            // Application.Quit(0) is reached only on a pass; every failure path above ends with
            // Fail and yield break.
            Debug.Log("[CompanionHandoffTimedSmoke] passed=True language=" + GameLocalization.Current + " frames=" + frames + " checks=" + probe.checks + " firstFrames=" + firstFrames + " waitingFrames=" + waitingFrames + " takeoverFrames=" + takeoverFrames + " nearFrames=" + nearFrames + " display=" + Screen.width + "x" + Screen.height + " focused=" + Application.isFocused + " gameSeconds=" + (Time.time - start).ToString("R") + " runtimeErrors=0 actualCompanionAiRescue=True liveClock=True naturalPlayerCompletions=1 stagedDamage=True stagedNoxPosition=True enemyAi=False companionCombat=True bossHazard=False physicalInput=False bindingsRestored=True"); Application.Quit(0);
        }
        }
    }
}
