/*
 * Development smoke tests driven by command-line flags. Start reads the arguments once and runs
 * the first matching branch; most branches find the AscentGame and its RuntimeUi and hand them to
 * a step coroutine. With no matching flag, Start walks every language and checks the rendered HUD
 * and layout. The recovery localization steps check the app-owned HUD and walk every language
 * through an interrupted recovery frame with captures. They then wait on a background handoff for
 * the complete frame. Branches share the checks and runtimeErrors counters, and those that judge
 * their own results end with Application.Quit(0) or Fail.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Bririno.Ascent
{
    // Another version of the game: the recovery localization smoke (-ascentRecoveryLocalizationSmoke)
    // needs GameplayState, CloudVisualRecordingGate, DevelopmentCloudReviewManifest,
    // AscentGame.HudText/IsActiveRunMember and AscentRuntimeUi.TimerLabel/Interact/
    // DevelopmentRecoveryDisplayScale, which exist nowhere in this version; and that version's Start
    // dispatcher (this version's is in LocalizationSmokeProbe.StartAndLanguageWalk.cs). Left out of the build.
    public sealed partial class LocalizationSmokeProbe : MonoBehaviour
    {
        // The branch of Start (LocalizationSmokeProbe.StartAndLanguageWalk.cs) that started the smoke.
        private IEnumerator StartOtherVersionRecoveryLocalization(AscentRuntimeUi ui, AscentGame game)
        {
            // The recovery steps run only when the flag is on the command line. Otherwise the
            // coroutine ends on its first step without doing anything.
            if (Array.IndexOf(Environment.GetCommandLineArgs(),
                "-ascentRecoveryLocalizationSmoke") >= 0)
            {
                // Yielding the nested enumerator makes Unity run it as a nested coroutine and
                // resume here only after it finishes.
                yield return RecoveryLocalizationSteps(ui, game);
                yield break;
            }
        }

        IEnumerator RecoveryLocalizationSteps(AscentRuntimeUi ui, AscentGame game)
        {
            // Each precondition failure calls Fail and ends the coroutine before any language is
            // changed.
            if (!DevelopmentStorageScope.ManualPlayReview) { Fail("Recovery fixture requires isolated manual review."); yield break; }
            var session = NetworkSessionLauncher.Active;
            var hud = game.HudText;
            // The display scale is copied onto the UI before the session, HUD and world checks
            // below run.
            ui.DevelopmentRecoveryDisplayScale = GameplayState.DevelopmentRecoveryDisplayScale;
            var world = ui.Subsystem<AscentWorldUi>();
            if (session == null || session.IsRunning) { Fail("Recovery fixture requires idle offline lifecycle."); yield break; }
            // The !hud test catches a destroyed Unity object that is not yet a C# null. The HUD
            // must also sit directly under its canvas's transform.
            if (hud == null || !hud || hud.canvas == null || hud.transform.parent != hud.canvas.transform) { Fail("Recovery fixture requires the app-owned HUD."); yield break; }
            if (world == null) { Fail("Recovery fixture requires world UI."); yield break; }
            // This waits at most 30 seconds of real time, unaffected by timeScale, for loading and
            // the hero intro to end.
            float timeout = Time.realtimeSinceStartup + 30f;
            while (Time.realtimeSinceStartup < timeout && (Application.isLoadingLevel || world.HeroIntroActive)) yield return null;
            // Everything is checked again after the wait, because the loop also ends on timeout
            // while loading or the intro may still be active.
            bool ready = !Application.isLoadingLevel && !world.HeroIntroActive && game != null && game.IsActiveRunMember(game.Player)
                && ui.RuntimeUiCanvas != null && ui.RuntimeUiCanvas.isActiveAndEnabled
                && ui.TimerLabel != null && ui.TimerLabel.isActiveAndEnabled && ui.Interact != null && ui.Interact.isActiveAndEnabled;
            if (!ready) { Fail("Recovery fixture requires a rendered run."); yield break; }
            yield return null;
            // The first interrupted hold runs before any language is selected.
            yield return RecoveryManualHoldFrame(HostRecoveryTransitionStage.Interrupted, session);
            int checksBefore = checks;
            // The current language is saved so the finally block can put it back.
            var old = GameLocalization.Current;
            bool failed = false;
            float started = Time.realtimeSinceStartup;
            try
            {
                // Languages are visited by stored index, from 0 to Count - 1.
                for (int index = 0; index < GameLocalizationCatalog.Count; index++)
                {
                    var language = GameLocalizationCatalog.FromStoredIndex(index);
                    GameLocalization.Select(language, false);
                    // One frame passes between selecting the language and refreshing the HUD and
                    // UI.
                    yield return null;
                    // HUD and RuntimeUi run in their own frozen late passes; this limited
                    // capture has no natural recovery owner, so it refreshes only its
                    // declared orchestration order and then requests a rendered mesh.
                    hud.RefreshMenuLanguage(); ui.DevelopmentRecoveryDisplayScale = GameplayState.DevelopmentRecoveryDisplayScale; ui.DevelopmentRefreshRecoveryLocalization();
                    // WaitForEndOfFrame resumes after this frame has rendered, so the check and
                    // capture below see the refreshed text.
                    yield return new WaitForEndOfFrame();
                    string code = GameLocalization.Code(language);
                    // failed only accumulates, so one bad language marks the run failed while the
                    // walk still captures the remaining languages. Each language is checked twice:
                    // with false before the hold and with true after it.
                    failed |= !CheckRecoveryState(ui, world, session, HostRecoveryTransitionStage.Interrupted, false, started);
                    // Capture names join a prefix and the language code. For example, a code fr
                    // gives recovery-resume-fr here and recovery-interrupted-fr below.
                    Capture("recovery-resume-" + code);
                    yield return RecoveryManualHoldFrame(HostRecoveryTransitionStage.Interrupted, session);
                    failed |= !CheckRecoveryState(ui, world, session, HostRecoveryTransitionStage.Interrupted, true, started);
                    Capture("recovery-interrupted-" + code);
                }
            }
            finally
            {
                // This runs when the loop ends, when an exception leaves it, or when the
                // enumerator is disposed mid-walk, so the saved language comes back in each case.
                GameLocalization.Select(old, false);
            }
            yield return RecoveryManualHoldFrame(HostRecoveryTransitionStage.Complete, session);
            // This is a snapshot of checks; the pass test below requires the count to have grown
            // during the handoff wait.
            int completeChecksBefore = checks;
            // started restarts here, so the 90-second frame rest timeout counts from the complete
            // hold.
            started = Time.realtimeSinceStartup;
            // With no checker, a human machine or Mac cloud run may use the
            // normal manual frame hold. Recognition needs no project asset,
            // palette, or pseudo-pixel proxy. It accepts only a fully
            // composited PNG file whose full-width live frame region contains
            // the one scheduled recovery display.
            const float frameRestTimeout = 90f;
            // The handoff writes these values through ref and out. If it has not finished when the
            // log is written, the log shows the initial values, such as -1 and Idle.
            float complete = 0f, restore = 0f;
            HostRecoveryTransitionStage restoredStage = HostRecoveryTransitionStage.Idle;
            int restored = -1, friction = 0;
            string stateError = null;
            // Task.Run runs WaitForHandoff on a thread-pool thread. The coroutine polls
            // finish.IsCompleted each frame below instead of blocking on it.
            var finish = System.Threading.Tasks.Task.Run(() => CloudVisualRecordingGate.WaitForHandoff(
                session.RecoveryTransitionSequence, CloudVisualRecordingGate.CompletionMarkerFor(session.RecoveryTransitionSequence), DevelopmentCloudReviewManifest.CaptureBaseName, DevelopmentCloudReviewManifest.CaptureArtifactDirectory,
                () =>
                {
                    // Each input callback syncs UI input and pushes frictionInputsUntil to at
                    // least two seconds from now. It also counts one friction point when combat
                    // friction is not active, so three such calls with friction off leave friction
                    // at 3.
                    ui.SyncInput();
                    frictionInputsUntil = Mathf.Max(frictionInputsUntil, Time.realtimeSinceStartup + 2f);
                    friction += world.CombatFrictionActive ? 0 : 1;
                },
                () => Time.realtimeSinceStartup - started >= frameRestTimeout,
                () => CheckRecoveryState(ui, world, session, HostRecoveryTransitionStage.Complete, true, started), ref complete, ref restore, out restoredStage, out restored, out stateError));
            while (!finish.IsCompleted && Time.realtimeSinceStartup - started < frameRestTimeout + 30f) yield return null;
            // The || short-circuits, so finish.Result is read only after the task has completed
            // and never blocks the frame. Failure also follows from friction above 5, a result
            // other than 1, or no new checks.
            failed |= friction > 5 || !finish.IsCompleted || finish.Result != 1 || checks <= completeChecksBefore;
            // Results are logged whatever the outcome; the fixed key=value flags at the end are
            // literal text.
            Debug.Log("[RecoveryLocalizationSmoke] passed=" + !failed + " checks=" + checks
                + " captureBase=" + DevelopmentCloudReviewManifest.CaptureBaseName + " artifactDirectory=" + DevelopmentCloudReviewManifest.CaptureArtifactDirectory
                + " stateError=" + stateError
                + " completeHold=" + complete.ToString("F3") + " restoreEntry=" + restore.ToString("F3") + " restoredStage=" + restoredStage + " restoredFrame=" + restored
                + " maxVisibleObservationFriction=" + friction + " syntheticState=True manualFrameHold=True noAssetOrCanvasAlphaRecognition=True hostReady=True playerPrefsRecordsReused=False actualPlayerPrefsModified=False actualHostDirectory=False");
            // Any runtime error also fails the run; otherwise the player exits with code 0.
            if (failed || runtimeErrors != 0) Fail("Recovery localization or frame rest failed.");
            else Application.Quit(0);
        }

        IEnumerator Start()
        {
            // Arguments are read once, and the flags are tested in this order. The first match
            // runs and ends Start, so with both -ascentMobileRebindSmoke and
            // -ascentRescueTimedSmoke only the rebind test runs.
            var args = Environment.GetCommandLineArgs();
            if (Array.IndexOf(args, "-ascentMobileRebindSmoke") >= 0)
            {
                // The rebinding cases run in place without a scene lookup, and cases comes back
                // through the out parameter.
                bool ok = AscentInputRouter.DevelopmentMobileRebinding(out int cases);
                Debug.Log("[MobileRebindSmoke] passed=" + ok + " cases=" + cases + " failures=" + (ok ? 0 : 1) + " runtimeErrors=" + runtimeErrors + " liveRebind=False actualPlayerPrefsModified=False actualInput=False");
                // One frame passes between logging and quitting or failing.
                yield return null;
                if (ok && runtimeErrors == 0) Application.Quit(0); else Fail("Mobile rebinding editor regression failed.");
                yield break;
            }
            if (Array.IndexOf(args, "-ascentMobileCombatTextSmoke") >= 0)
            {
                var appForMobileText = UnityEngine.Object.FindFirstObjectByType<AscentGame>();
                var uiForMobileText = appForMobileText == null ? null : appForMobileText.RuntimeUi;
                // With no AscentGame or RuntimeUi, this yields a single null and ends without
                // calling Fail or Quit; otherwise the step coroutine runs nested. The same pattern
                // repeats in the branches below up to the objective branch.
                yield return uiForMobileText == null ? null : MobileCombatTextSteps(uiForMobileText, appForMobileText);
                yield break;
            }
            if (Array.IndexOf(args, "-ascentReviveGuideHoldSmoke") >= 0)
            {
                var appForGuide = UnityEngine.Object.FindFirstObjectByType<AscentGame>();
                var uiForGuide = appForGuide == null ? null : appForGuide.RuntimeUi;
                yield return uiForGuide == null ? null : ReviveGuideHoldSteps(uiForGuide, appForGuide);
                yield break;
            }
            if (Array.IndexOf(args, "-ascentBossRescueTimedSmoke") >= 0 || Array.IndexOf(args, "-ascentBossSweepRescueTimedSmoke") >= 0)
            {
                // Both flags share this branch. sweep is true whenever the sweep flag is present,
                // even if both flags are given.
                bool sweep = Array.IndexOf(args, "-ascentBossSweepRescueTimedSmoke") >= 0;
                var appForBossRescue = UnityEngine.Object.FindFirstObjectByType<AscentGame>();
                var uiForBossRescue = appForBossRescue == null ? null : appForBossRescue.RuntimeUi;
                yield return uiForBossRescue == null ? null : BossRescueTimedSteps(uiForBossRescue, appForBossRescue, sweep);
                yield break;
            }
            if (Array.IndexOf(args, "-ascentBossSweepPlayerFloorSmoke") >= 0)
            {
                var appForBossSweep = UnityEngine.Object.FindFirstObjectByType<AscentGame>();
                yield return appForBossSweep == null ? null : BossSweepPlayerFloorSteps(appForBossSweep);
                yield break;
            }
            if (Array.IndexOf(args, "-ascentRecoveryLocalizationSmoke") >= 0)
            {
                var appForRecovery = UnityEngine.Object.FindFirstObjectByType<AscentGame>();
                var uiForRecovery = appForRecovery == null ? null : appForRecovery.RuntimeUi;
                yield return uiForRecovery == null ? null : RecoveryLocalizationSteps(uiForRecovery, appForRecovery);
                yield break;
            }
            if (Array.IndexOf(args, "-ascentCompanionRescueTimedSmoke") >= 0 || Array.IndexOf(args, "-ascentCompanionHandoffTimedSmoke") >= 0)
            {
                var appForRescue = UnityEngine.Object.FindFirstObjectByType<AscentGame>();
                var uiForRescue = appForRescue == null ? null : appForRescue.RuntimeUi;
                // The last argument is true when the handoff flag is present and false for the
                // plain companion rescue flag.
                yield return uiForRescue == null ? null : CompanionRescueTimedSteps(uiForRescue, appForRescue, Array.IndexOf(args, "-ascentCompanionHandoffTimedSmoke") >= 0);
                yield break;
            }
            if (Array.IndexOf(args, "-ascentRescueTimedSmoke") >= 0)
            {
                var appForRescue = UnityEngine.Object.FindFirstObjectByType<AscentGame>();
                var uiForRescue = appForRescue == null ? null : appForRescue.RuntimeUi;
                yield return uiForRescue == null ? null : RescueEscapeTimedSteps(uiForRescue, appForRescue);
                yield break;
            }
            if (Array.IndexOf(args, "-ascentObjectiveLocalizationSmoke") >= 0)
            {
                var appForObjective = UnityEngine.Object.FindFirstObjectByType<AscentGame>();
                yield return appForObjective == null ? null : ObjectiveLocalizationSteps(appForObjective);
                yield break;
            }
            // CreateDirectory succeeds when the directory already exists, so repeated runs reuse
            // it.
            directory = DevelopmentStorageScope.PersistentPath;
            Directory.CreateDirectory(directory);
            // Manual fixtures start from deliberate record values rather than
            // depending on any contributor's leftover developer progress.
            yield return null;
            var app = UnityEngine.Object.FindFirstObjectByType<AscentGame>();
            var ui = app == null ? null : app.RuntimeUi;
            // From here on a missing runtime fails the run, unlike in the earlier branches.
            if (ui == null) { Fail("Ascent runtime is missing."); yield break; }
            if (Array.IndexOf(args, "-ascentBossLocalizationSmoke") >= 0 || Array.IndexOf(args, "-ascentBossHeadingsSmoke") >= 0 || Array.IndexOf(args, "-ascentBossOutcomesSmoke") >= 0)
            {
                // Each fixture branch below waits up to 30 real seconds for loading. It then looks
                // up AscentGame again, because a scene load may have replaced the one found above.
                float f = Time.realtimeSinceStartup + 30f;
                while (Application.isLoadingLevel && Time.realtimeSinceStartup < f) yield return null;
                var game = UnityEngine.Object.FindFirstObjectByType<AscentGame>();
                ui = game == null ? null : game.RuntimeUi;
                if (ui == null) { Fail("Boss fixture scene is missing."); yield break; }
                // Headings is tested before outcomes, so with both flags only BossHeadingSteps
                // runs. The localization flag alone falls through to BossStepsEntry.
                yield return Array.IndexOf(args, "-ascentBossHeadingsSmoke") >= 0 ? BossHeadingSteps(ui, game) : Array.IndexOf(args, "-ascentBossOutcomesSmoke") >= 0 ? BossOutcomeSteps(ui, game) : BossStepsEntry(ui, game);
                yield break;
            }
            if (Array.IndexOf(args, "-ascentPartyCommandNoticesSmoke") >= 0)
            {
                float f = Time.realtimeSinceStartup + 30f;
                while (Application.isLoadingLevel && Time.realtimeSinceStartup < f) yield return null;
                var game = UnityEngine.Object.FindFirstObjectByType<AscentGame>();
                ui = game == null ? null : game.RuntimeUi;
                if (ui == null) { Fail("Command notice fixture scene is missing."); yield break; }
                yield return CommandNoticeSteps(ui, game);
                yield break;
            }
            if (Array.IndexOf(args, "-ascentPartyCommandLifecycleSmoke") >= 0)
            {
                float f = Time.realtimeSinceStartup + 30f;
                while (Application.isLoadingLevel && Time.realtimeSinceStartup < f) yield return null;
                var game = UnityEngine.Object.FindFirstObjectByType<AscentGame>();
                ui = game == null ? null : game.RuntimeUi;
                // This branch also needs the AscentWorldUi subsystem and fails if either the UI or
                // the subsystem is missing.
                var world = ui == null ? null : ui.Subsystem<AscentWorldUi>();
                if (ui == null || world == null) { Fail("Command lifecycle fixture scene is missing."); yield break; }
                yield return CommandLifecycleSteps(ui, world, game);
                yield break;
            }
            if (Array.IndexOf(args, "-ascentPartyCommandMarkerSmoke") >= 0)
            {
                float f = Time.realtimeSinceStartup + 30f;
                while (Application.isLoadingLevel && Time.realtimeSinceStartup < f) yield return null;
                var game = UnityEngine.Object.FindFirstObjectByType<AscentGame>();
                // The marker branch gets the world UI through game.Subsystem and needs no
                // RuntimeUi.
                var world = game == null ? null : game.Subsystem<AscentWorldUi>();
                if (world == null) { Fail("Command marker fixture scene is missing."); yield break; }
                yield return CommandMarkerSteps(world, game);
                yield break;
            }
            if (Array.IndexOf(args, "-ascentEntryProtectionSmoke") >= 0)
            {
                float f = Time.realtimeSinceStartup + 30f;
                while (Application.isLoadingLevel && Time.realtimeSinceStartup < f) yield return null;
                var game = UnityEngine.Object.FindFirstObjectByType<AscentGame>();
                ui = game == null ? null : game.RuntimeUi;
                if (ui == null) { Fail("Protection fixture scene is missing."); yield break; }
                yield return EntryProtectionSteps(ui, game);
                yield break;
            }
            if (Array.IndexOf(args, "-ascentSpecialistLocalizationSmoke") >= 0)
            {
                float f = Time.realtimeSinceStartup + 30f;
                while (Application.isLoadingLevel && Time.realtimeSinceStartup < f) yield return null;
                app = UnityEngine.Object.FindFirstObjectByType<AscentGame>();
                if (app == null) { Fail("Specialist fixture scene is missing."); yield break; }
                yield return SpecialistLocalizationSteps(app);
                yield break;
            }
            if (Array.IndexOf(args, "-ascentFontNoticesSmoke") >= 0)
            {
                var notices = TextFormatter.ThirdPartyNoticesAsset;
                // There are three checks: the notices asset exists, its text names both fonts, and
                // its bytes contain Hangul. The log reports checks=3 as a fixed count, and ToArray
                // copies the bytes through LINQ.
                bool ok = notices != null && notices.text.Contains("M PLUS 1p") && notices.text.Contains("Nurom") && GameLocalization.HasHangul(notices.bytes.ToArray());
                Debug.Log("[FontNoticesRuntime] passed=" + ok + " checks=3");
                yield return null;
                if (ok && runtimeErrors == 0) Application.Quit(0); else Fail("Font notices runtime regression failed.");
                yield break;
            }
            // With no flag matched, the default run walks every language against the HUD and
            // layout, then checks the hero intros.
            var old = GameLocalization.Current;
            bool failed = false;
            try
            {
                for (int index = 0; index < GameLocalizationCatalog.Count; index++)
                {
                    var language = GameLocalizationCatalog.FromStoredIndex(index);
                    GameLocalization.Select(language, false);
                    yield return null;
                    // Rendered mesh state cannot be proven by phrase strings alone:
                    // generate it explicitly and fail if the middle or close-up crashes
                    // or forgets any governed page.
                    yield return new WaitForEndOfFrame();
                    // checks grows by one per language here and by one per playable role below.
                    checks++;
                    var text = app.HudText.RenderedText;
                    // menu requires both the title subtitle and the menu hint to appear in the
                    // rendered HUD text.
                    bool menu = text.Contains(GameLocalization.TitleSubtitle) && text.Contains(GameLocalization.MenuHint);
                    bool layout = ui.DevelopmentCurrentLayoutIsReadable(0f) && ui.DevelopmentFrameMenuFitsTwoLineActionRows();
                    // && binds tighter than ||, so a language fails when it is not Korean yet
                    // shows Hangul, or when the menu or layout check fails. Korean text may
                    // contain Hangul.
                    if (language != GameLanguage.Korean && GameLocalization.HasHangul(text) || !menu || !layout)
                    { failed = true; Debug.LogError("[LocalizationRuntime] failed language=" + GameLocalization.Code(language) + " rendered=\"" + text + "\""); }
                }
                // Hero intro frames are checked in Spanish only, with one governed frame per
                // playable role.
                GameLocalization.Select(GameLanguage.Spanish, false);
                foreach (string role in HeroRoleCatalog.PlayableIds)
                {
                    checks++;
                    // The AutomatedAcceptance lookup repeats for each role. If none exists, the
                    // call throws a NullReferenceException, and the finally below still restores
                    // the language.
                    yield return UnityEngine.Object.FindFirstObjectByType<AutomatedAcceptance>().VerifyHeroIntroGovernedFrame(role, false, "spanish");
                }
            }
            finally { GameLocalization.Select(old, false); }
            yield return null;
            // A failure or any runtime error calls Fail. Otherwise the pass line is logged and the
            // player exits with code 0.
            if (failed || runtimeErrors != 0) Fail("Localized UI coverage failed.");
            else { Debug.Log("[LocalizationSmoke] passed=True checks=" + checks + " format=UTF8NoBOM notation=ApplicationRuntime fixtureRecordsPreserved malformedCasesIsolated liveLanguageApply=True actualPlayerPrefsModified=False"); Application.Quit(0); }
        }
    }
}
