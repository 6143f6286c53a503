/*
 * Coroutine steps of a combat probe that drive the running game through queued gamepad input and
 * direct calls, then assert UI, diagnostics and player state through Check. ConsentSteps first
 * tests consent resolution as a pure function, then walks the live prompt through decline,
 * local-only, automatic and withdrawal, including a failed write. RuneHudSteps and
 * SurvivalSequenceSteps feed boss rune results and authoritative survival outcomes in, then read
 * back HUD labels, banners, layout fit, colors and lifetimes. SurvivalHudSteps runs eight damage
 * scenarios per hero role and compares health, cumulative damage and rendered text. Each stimulus
 * is followed by yielded frames so UI updates land before assertions, and command-line flags add
 * screenshots.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace Bririno.Ascent
{
    public sealed partial class MainCombatPlayerProbe : MonoBehaviour
    {
        /// <summary>
        /// The blocks depend on their order: each one starts from the consent the previous one
        /// saved (NO, then LOCAL, then YES), and the withdrawal block at the end expects YES on
        /// disk.
        /// </summary>
        private IEnumerator ConsentSteps()
        {
            string[] noArgs = Array.Empty<string>();
            // By these assertions, ResolveConsentMode returns -1 to prompt, 0 for off, 1 for
            // local-only and 2 for automatic, from launch arguments, a build flag and the saved
            // consent text.
            Check(TesterDiagnostics.ResolveConsentMode(noArgs, true, "") == -1,
                "fresh packaged launch prompts");
            Check(TesterDiagnostics.ResolveConsentMode(noArgs, true, "invalid") == -1,
                "unknown saved consent does not opt in");
            Check(TesterDiagnostics.ResolveConsentMode(noArgs, true, "ASCENT_REMOTE_V1_NO") == 0, "saved refusal stays off");
            Check(TesterDiagnostics.ResolveConsentMode(noArgs, true, "ASCENT_REMOTE_V1_LOCAL") == 1, "saved local mode stays local");
            Check(TesterDiagnostics.ResolveConsentMode(noArgs, true, "ASCENT_REMOTE_V1_YES") == 2, "saved automatic mode resumes");
            // With the second argument false, even a saved YES resolves to 0.
            Check(TesterDiagnostics.ResolveConsentMode(noArgs, false, "ASCENT_REMOTE_V1_YES") == 0,
                "ordinary unstamped build never inherits consent");
            // The refusal flag wins even when both other flags are passed with it and the saved
            // value is YES.
            Check(TesterDiagnostics.ResolveConsentMode(
                new[] { "-ascentNoDiagnostics", "-ascentLocalDiagnostics",
                    "-ascentAutoReportsV1" }, true, "ASCENT_REMOTE_V1_YES") == 0,
                "explicit refusal overrides flags and saved consent");
            // The local flag caps the result at 1 even though the saved value would give 2.
            Check(TesterDiagnostics.ResolveConsentMode(
                new[] { "-ascentLocalDiagnostics" }, true, "ASCENT_REMOTE_V1_YES") == 1,
                "legacy local launcher cannot inherit automatic mode");
            // The live UI is expected to show the prompt at this point, because no consent has
            // been saved yet.
            var ui = UnityEngine.Object.FindFirstObjectByType<AscentRuntimeUi>();
            Check(ui != null && ui.TesterConsentVisible, "direct-launch consent modal visible");
            Check(!TesterDiagnostics.IsAvailable && !Directory.Exists(TesterDiagnostics.ReportDirectory),
                "no collector or diagnostic directory before consent");
            // Realtime seconds keep the wait independent of Time.timeScale, so the layout is
            // settled before the text-fit check reads it.
            yield return new WaitForSecondsRealtime(.6f);
            Check(ui.DevelopmentConsentTextFits, "consent purpose and withdrawal disclosure fit");
            // Choice 0 is Yes. Having it focused at first must not count as consent, and the next
            // check confirms no collector exists yet.
            Check(EventSystem.current.currentSelectedGameObject == ui.DevelopmentConsentChoice(0).gameObject,
                "first selection is Yes but focusing it is not consent");
            Check(ui.DevelopmentConsentChoiceCount == 2 && !TesterDiagnostics.IsAvailable,
                "exactly Yes and No; no collection before explicit submit");
            // The capture is requested after WaitForEndOfFrame so the whole frame is rendered, and
            // the two null yields give the screenshot time to be written.
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(DevelopmentStorageScope.PersistentPath, "consent-yes-no.png"));
            yield return null;
            yield return null;
            // A button press is a state event with the button down followed by an all-released
            // state, with frames in between so the input system and UI see both edges. Here B
            // declines the prompt.
            InputSystem.QueueStateEvent(gamepad, new GamepadState().WithButton(GamepadButton.B));
            yield return null;
            yield return null;
            InputSystem.QueueStateEvent(gamepad, new GamepadState());
            yield return null;
            // Declining must leave both the collector and the automatic uploader off.
            Check(!ui.TesterConsentVisible && !TesterDiagnostics.IsAvailable && !TesterDiagnostics.AutomaticDeliveryEnabled,
                "decline closes prompt without collector or uploader");
            // The decline writes only the consent value and no session report.
            Check(TesterDiagnostics.ReadConsent() == "ASCENT_REMOTE_V1_NO"
                && Directory.GetFiles(TesterDiagnostics.ReportDirectory, "session-*.json").Length == 0,
                "decline persists choice only");
            // Local mode is set directly instead of through the prompt. Two frames let the
            // collector start and write its report.
            TesterDiagnostics.SetInGameConsent(TesterDiagnostics.ConsentMode.PrivateSession);
            yield return null;
            yield return null;
            Check(TesterDiagnostics.IsAvailable && !TesterDiagnostics.AutomaticDeliveryEnabled && !ui.TesterConsentVisible,
                "legacy local mode creates no uploader");
            // The decline wrote no session file, so a count of exactly 1 attributes this report to
            // local mode.
            Check(TesterDiagnostics.ReadConsent() == "ASCENT_REMOTE_V1_LOCAL"
                && Directory.GetFiles(TesterDiagnostics.ReportDirectory, "session-*.json").Length == 1,
                "local-only choice saves structured report");
            // AutoPendingV1 is the queue directory that automatic mode fills (see the check
            // below), so local mode must not create it.
            Check(!Directory.Exists(Path.Combine(TesterDiagnostics.ReportDirectory,
                "AutoPendingV1")), "local-only never creates upload queue");

            // The prompt is reopened to test gamepad navigation from the initial Yes focus.
            ui.OpenTesterConsent();
            yield return new WaitForSecondsRealtime(.6f);
            // D-pad right moves focus from Yes (choice 0) to No (choice 1), and D-pad left moves
            // it back.
            InputSystem.QueueStateEvent(gamepad, new GamepadState().WithButton(GamepadButton.DpadRight));
            yield return null;
            yield return null;
            InputSystem.QueueStateEvent(gamepad, new GamepadState());
            yield return null;
            yield return null;
            Check(EventSystem.current.currentSelectedGameObject == ui.DevelopmentConsentChoice(1).gameObject,
                "gamepad right reaches No");
            InputSystem.QueueStateEvent(gamepad, new GamepadState().WithButton(GamepadButton.DpadLeft));
            yield return null;
            yield return null;
            InputSystem.QueueStateEvent(gamepad, new GamepadState());
            yield return null;
            yield return null;
            Check(EventSystem.current.currentSelectedGameObject == ui.DevelopmentConsentChoice(0).gameObject,
                "gamepad left returns to Yes");
            // South (the A button) submits the Yes that was reached by explicit navigation.
            InputSystem.QueueStateEvent(gamepad, new GamepadState().WithButton(GamepadButton.South));
            yield return null;
            yield return null;
            InputSystem.QueueStateEvent(gamepad, new GamepadState());
            yield return null;
            Check(!ui.TesterConsentVisible && TesterDiagnostics.AutomaticDeliveryEnabled,
                "gamepad A accepts explicitly selected automatic option");
            Check(TesterDiagnostics.ReadConsent() == "ASCENT_REMOTE_V1_YES",
                "automatic consent saved for future direct launches");
            // Exactly one queued file means automatic mode produced a single minimal entry, and
            // the missing receipt below shows nothing was sent.
            Check(Directory.GetFiles(Path.Combine(TesterDiagnostics.ReportDirectory, "AutoPendingV1"), "*.json").Length == 1,
                "automatic consent creates minimal queue (HTTP disabled in probe)");
            Check(!File.Exists(Path.Combine(TesterDiagnostics.ReportDirectory, "AutoReceiptV1.txt")),
                "probe made no server transmission");

            // This block withdraws consent while the consent write is made to fail.
            ui.OpenTesterConsent();
            yield return new WaitForSecondsRealtime(.6f);
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(TesterDiagnostics.ReportDirectory, "consent.png"));
            yield return null;
            yield return null;
            // A directory is created at the consent path plus .tmp to block the consent write, as
            // the following checks expect.
            var consentWriteBlocker = TesterDiagnostics.ConsentPath + ".tmp";
            Directory.CreateDirectory(consentWriteBlocker);
            // Clicking No through onClick bypasses input, so only the withdrawal logic is
            // exercised.
            ui.DevelopmentConsentChoice(1).onClick.Invoke();
            yield return null;
            // Collection and upload must stop in memory even though saving failed, and the prompt
            // stays open to show the warning.
            Check(ui.TesterConsentVisible && !TesterDiagnostics.IsAvailable && !TesterDiagnostics.AutomaticDeliveryEnabled,
                "failed withdrawal persistence still stops collection and shows warning");
            // The file still reads YES, so the UI must not report the withdrawal as saved, and the
            // warning text must still fit.
            Check(TesterDiagnostics.ReadConsent() == "ASCENT_REMOTE_V1_YES" && ui.DevelopmentConsentTextFits,
                "failed write is not falsely reported as persisted withdrawal");
            // A second No dismisses the warning, and this run continues without collecting.
            ui.DevelopmentConsentChoice(1).onClick.Invoke();
            yield return null;
            Check(!ui.TesterConsentVisible && !TesterDiagnostics.IsAvailable,
                "write failure allows this run to continue without collecting");
            // With the blocker removed, the next withdrawal can be written and NO replaces the
            // saved YES.
            Directory.Delete(consentWriteBlocker);
            ui.OpenTesterConsent();
            yield return new WaitForSecondsRealtime(.6f);
            ui.DevelopmentConsentChoice(1).onClick.Invoke();
            yield return null;
            Check(!TesterDiagnostics.IsAvailable && !TesterDiagnostics.AutomaticDeliveryEnabled
                && TesterDiagnostics.ReadConsent() == "ASCENT_REMOTE_V1_NO",
                "withdrawal stops collector and uploader and persists refusal");
            // IsUiCombatBlocked must be false once the prompt closes, so gameplay input works
            // again.
            Check(!ui.TesterConsentVisible && !PcGamepadSupport.IsUiCombatBlocked, "game input restored after choice");
            Debug.Log($"[ConsentProbe] transportDisabled=True directory={TesterDiagnostics.ReportDirectory}");
        }

        /// <summary>
        /// Each of three windowed resolutions runs 3 targets times 11 scenarios, which gives the 33
        /// cases in the log line.
        /// </summary>
        private IEnumerator RuneHudSteps()
        {
            var ui = UnityEngine.Object.FindFirstObjectByType<AscentRuntimeUi>();
            Check(ui != null, "rune HUD exists");
            var roles = new[] { HeroRoleId.Lumi, HeroRoleId.Bram, HeroRoleId.Nox };
            var names = new[] { "루미", "브람", "녹스", "동료" };
            var resolutions = new[] { new Vector2Int(1920, 1080), new Vector2Int(1280, 720), new Vector2Int(960, 540) };
            foreach (var size in resolutions)
            {
                // SetResolution does not take effect at once, so the probe waits a realtime second
                // and then checks the actual screen size.
                Screen.SetResolution(size.x, size.y, FullScreenMode.Windowed);
                yield return new WaitForSecondsRealtime(1f);
                Check(Screen.width == size.x && Screen.height == size.y,
                    $"rune HUD actual resolution {Screen.width}x{Screen.height} matches {size.x}x{size.y}");
                for (var target = 0; target < roles.Length; target++)
                {
                    // Scenarios 0 to 2 are direct results (hit, dodge, neither). Scenarios 3 to 10
                    // are intercepts, two per resolver, where the even one is a dodge and the odd
                    // one is a hit.
                    for (var scenario = 0; scenario < 11; scenario++)
                    {
                        var intercept = scenario >= 3;
                        var dodge = scenario == 1 || (intercept && scenario % 2 == 0);
                        var hit = scenario == 0 || (intercept && !dodge);
                        // For example, scenario 6 gives resolver (6-3)/2 = 1, so roles[1] resolves
                        // it and, being even, it dodges. Scenarios 9 and 10 give resolver 3, so no
                        // role resolves them and names[3] is used as the generic name.
                        var resolver = intercept ? (scenario - 3) / 2 : 3;
                        var resolved = resolver >= 3 ? (HeroRoleId?)null : roles[resolver];
                        // Dodge is tested first, then hit, and otherwise the rune expired.
                        // Intercept variants add the resolver's name to the detail.
                        var title = dodge ? intercept ? "동료 차단 회피" : "룬 회피"
                            : hit ? intercept ? "동료 차단" : "룬 피격" : "룬 소멸";
                        var detail = dodge ? intercept ? names[resolver] + " 차단 · 피해 없음" : "회피 · 피해 없음"
                            : hit ? intercept ? names[resolver] + " 차단 · 피격" : "피격 · 위치 이동" : "소멸 · 해당 룬 종료";
                        var expected = "[" + names[target] + " 대상 룬] " + detail;
                        var label = $"{size.x}x{size.y}/{roles[target]}/{scenario}";
                        // The sequence is read before playing, so the later check proves exactly
                        // one result was added.
                        var sequence = Bririno.Ascent.CombatFeedback.LocalBossRuneResultSequence;
                        Check(Bririno.Ascent.CombatFeedback.PlayLocalBossRuneResult(roles[target], resolved, hit, dodge, intercept, player.transform.position, 0f),
                            label + ": result accepted");
                        // Four frames, a forced canvas update and end of frame let layout settle
                        // before the fit and font-size checks.
                        for (var frame = 0; frame < 4; frame++) yield return null;
                        Canvas.ForceUpdateCanvases();
                        yield return new WaitForEndOfFrame();
                        Check(Bririno.Ascent.CombatFeedback.LocalBossRuneResultSequence == sequence + 1
                            && Bririno.Ascent.CombatFeedback.LastLocalBossRuneResultLabel == expected,
                            label + ": one result with exact target/resolver text");
                        Check(ui.CombatEventLabel == expected && ui.BossRuneResultBannerLabel == title + "\n" + expected,
                            label + ": actual HUD and banner use Korean outcome");
                        Check(ui.CombatEventFits && ui.BossRuneResultBannerFits && ui.BossRuneResultBannerFramed,
                            label + ": text and panel fit actual viewport");
                        Check(ui.BossRuneResultRestingFontPixels >= 16f, label + ": resting Korean glyph size at least 16 screen pixels");
                        Check(ui.BossRuneResultBannerAlpha >= 0.75f && !ui.SurvivalResultBannerVisible, label + ": single visible result banner");
                        // The expected haptic goes by precedence: intercept gives Heavy, then
                        // dodge gives Medium, then hit gives Damage, and otherwise Light. For
                        // example, scenario 2 (neither) expects Light.
                        var haptic = intercept ? CombatHaptic.Heavy : dodge ? CombatHaptic.Medium : hit ? CombatHaptic.Damage : CombatHaptic.Light;
                        Check(Bririno.Ascent.CombatFeedback.LastLocalBossRuneResultHaptic == haptic
                            && Bririno.Ascent.CombatFeedback.LastLocalBossRuneResultIntercepted == intercept,
                            label + ": feedback semantics unchanged");
                        // Captures are taken only for target index 1 in scenarios 2 and 4, only
                        // with the capture flag, and only when a real graphics device is present,
                        // because the Null device renders nothing.
                        if (target == 1 && (scenario == 2 || scenario == 4) && Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentMainRuneHudCapture") >= 0 &&
                            SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
                        {
                            var directory = Path.Combine(DevelopmentStorageScope.PersistentPath, "RuneHudCaptures");
                            Directory.CreateDirectory(directory);
                            ScreenCapture.CaptureScreenshot(Path.Combine(directory, $"{Screen.width}x{Screen.height}-Bram-{scenario}.png"));
                            yield return null;
                            yield return null;
                        }
                    }
                }
                Debug.Log($"[RuneHudCase] resolution={Screen.width}x{Screen.height} cases=33 passed=True");
            }
        }
        /// <summary>
        /// For each role, a fixed series of outcomes checks which banner is shown, how one replaces
        /// another and when each lifetime expires.
        /// </summary>
        private IEnumerator SurvivalSequenceSteps()
        {
            // This is called once before the loop and covers all three roles.
            game.DevelopmentEndSpawnProtection();
            var ui = UnityEngine.Object.FindFirstObjectByType<AscentRuntimeUi>();
            Check(ui != null, "sequence HUD exists");
            foreach (var role in new[] { HeroRoleId.Lumi, HeroRoleId.Bram, HeroRoleId.Nox })
            {
                // Each role starts from a fresh run so the banners and labels from the previous
                // role cannot leak into its checks.
                player.ResetRun(HeroRoleCatalog.Get(role));
                yield return null;
                var source = player.transform.position + Vector3.forward;
                // A hit that carries a boss action opens the special banner. The ordinary hit with
                // NetworkEnemyAction.None further down must clear it.
                player.PlayAuthoritativeSurvivalFeedback(NetworkSurvivalOutcome.Hit, 12f, source, NetworkEnemyAction.BossPrismCage, 0f);
                yield return null;
                yield return null;
                Check(ui.SurvivalResultBannerVisible && ui.SurvivalResultBannerLabel.Contains("피격 · 프리즘 감옥"), role + ": boss hit banner visible");
                player.PlayAuthoritativeSurvivalFeedback(NetworkSurvivalOutcome.Dodged, 0, source, NetworkEnemyAction.None, 0f);
                yield return null;
                yield return null;
                Check(ui.SurvivalResultBannerVisible && ui.SurvivalResultBannerLabel.Contains("완벽 회피")
                    && !ui.SurvivalResultBannerLabel.Contains("프리즘 감옥"), role + ": dodge replaces boss label");
                // Colors are compared as the squared length of their Vector4 difference, so tiny
                // float errors still pass. A dodge banner takes the role's accent color.
                Check(((Vector4)(ui.SurvivalResultBannerAccent - player.Role.AccentColor)).sqrMagnitude < 0.001f, role + ": replacement updates color");
                player.PlayAuthoritativeSurvivalFeedback(NetworkSurvivalOutcome.Hit, 4, source, NetworkEnemyAction.None, 0f);
                yield return null;
                yield return null;
                Check(!ui.SurvivalResultBannerVisible && ui.CombatEventLabel.Contains("판정 피해 4"),
                    role + ": ordinary hit clears prior special banner but keeps HUD event");
                player.PlayAuthoritativeSurvivalFeedback(NetworkSurvivalOutcome.ReviveProtected, 0, source, NetworkEnemyAction.None, 0f);
                yield return null;
                yield return null;
                Check(!ui.SurvivalResultBannerVisible && ui.CombatEventLabel.Contains("소생 보호"), role + ": ordinary protection does not revive old banner");
                player.PlayAuthoritativeSurvivalFeedback(NetworkSurvivalOutcome.Guarded, 3.5f, source, NetworkEnemyAction.BossPrismSweep, 0f);
                yield return null;
                yield return null;
                // A new boss-tagged outcome reopens the banner, even after the ordinary events
                // closed it.
                Check(ui.SurvivalResultBannerVisible && ui.SurvivalResultBannerLabel.Contains("방어 · 프리즘 회전"), role + ": new special banner reopens");
                player.PlayAuthoritativeSurvivalFeedback(NetworkSurvivalOutcome.Hit, 7f, source, NetworkEnemyAction.BossPrismCage, 0f);
                yield return null;
                yield return null;
                Check(ui.SurvivalResultBannerLabel.Contains("판정 피해 7") && !ui.SurvivalResultBannerLabel.Contains("방어"),
                    role + ": hit replaces guard text");
                // The hit color must replace the guard color, not blend with it.
                Check(((Vector4)(ui.SurvivalResultBannerAccent - new Color(1f, .24f, .18f))).sqrMagnitude < 0.001f, role + ": hit replaces guard color");
                // Waiting 2.95 realtime seconds plus a frame must expire both the banner and the
                // HUD event, which bounds both lifetimes.
                yield return new WaitForSecondsRealtime(2.95f);
                yield return null;
                Check(!ui.SurvivalResultBannerVisible && string.IsNullOrEmpty(ui.CombatEventLabel), role + ": both notification lifetimes expire");

                // Replayed finite ages use the remainder of the shared lifetimes; stale events do not flash.
                player.PlayAuthoritativeSurvivalFeedback(NetworkSurvivalOutcome.Hit, 9f, source, NetworkEnemyAction.BossPrismCage, 2.5f);
                // At an age of 2.5 the banner must not appear at all, and the HUD label must show
                // and then vanish within 0.4 seconds plus a frame.
                yield return null;
                yield return null;
                Check(!ui.SurvivalResultBannerVisible && ui.CombatEventLabel.Contains("판정 피해 9"), role + ": aged event only uses remaining HUD lifetime");
                yield return new WaitForSecondsRealtime(.4f);
                yield return null;
                Check(string.IsNullOrEmpty(ui.CombatEventLabel), role + ": aged event is not replayed for full lifetime");

                // The survival dodge and the rune result are played in the same frame, with no
                // yield between them, so the rune's exclusive banner priority can be checked.
                player.PlayAuthoritativeSurvivalFeedback(NetworkSurvivalOutcome.Dodged, 0f, source, NetworkEnemyAction.BossFissure, 0f);
                Check(Bririno.Ascent.CombatFeedback.PlayLocalBossRuneResult(role, role, false, true, false, source, 0f), role + ": rune result accepted");
                yield return null;
                yield return null;
                Check(ui.BossRuneResultBannerVisible && !ui.SurvivalResultBannerVisible && ui.CombatEventLabel == Bririno.Ascent.CombatFeedback.LastLocalBossRuneResultLabel,
                    role + ": same-frame rune result takes exclusive banner priority");
                // Later damage updates the HUD label, but the rune banner keeps the popup.
                player.PlayAuthoritativeSurvivalFeedback(NetworkSurvivalOutcome.Hit, 6f, source, NetworkEnemyAction.BossPrismCage, 0f);
                yield return null;
                yield return null;
                Check(ui.BossRuneResultBannerVisible && !ui.SurvivalResultBannerVisible && ui.CombatEventLabel.Contains("판정 피해 6"),
                    role + ": new damage stays in HUD while rune banner owns popup");
                if (Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentMainSurvivalSequenceCapture") >= 0 &&
                    SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
                {
                    yield return new WaitForEndOfFrame();
                    var directory = Path.Combine(DevelopmentStorageScope.PersistentPath, "SurvivalSequenceCaptures");
                    Directory.CreateDirectory(directory);
                    ScreenCapture.CaptureScreenshot(Path.Combine(directory, $"{role}-rune-priority.png"));
                    yield return null;
                    yield return null;
                }
                // Once the rune banner expires, the survival banner it suppressed must not
                // reappear.
                yield return new WaitForSecondsRealtime(2.95f);
                yield return null;
                Check(!ui.BossRuneResultBannerVisible && !ui.SurvivalResultBannerVisible && string.IsNullOrEmpty(ui.CombatEventLabel),
                    role + ": suppressed popup never resurfaces after rune expiry");
                player.PlayAuthoritativeSurvivalFeedback(NetworkSurvivalOutcome.Hit, 8f, source, NetworkEnemyAction.BossPrismCage, 0f);
                yield return null;
                yield return null;
                Check(ui.SurvivalResultBannerVisible, role + ": fresh special event works after rune expiry");
                // An age of 3 is past both lifetimes, so even 80 damage must show nothing.
                player.PlayAuthoritativeSurvivalFeedback(NetworkSurvivalOutcome.Hit, 80f, source, NetworkEnemyAction.BossPrismCage, 3f);
                yield return null;
                yield return null;
                Check(!ui.SurvivalResultBannerVisible && string.IsNullOrEmpty(ui.CombatEventLabel), role + ": fully expired event never flashes or inherits old popup");
                Debug.Log($"[SurvivalSequenceCase] role={role} resolution={Screen.width}x{Screen.height} passed=True");
            }
        }

        /// <summary>
        /// Three roles times eight stages. Each case resets the combat result and the run, then
        /// checks judged damage, health loss, cumulative damage and the rendered text.
        /// </summary>
        private IEnumerator SurvivalHudSteps()
        {
            // The vital-frame flag adds same-frame health-bar checks and appends their scope to
            // the report.
            var waitForVitalFrame = Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentMainVitalFrameSmoke") >= 0;
            if (waitForVitalFrame) report.scope += "; same-frame read-only submitted health copy/bar after scripted damage/healing; not physical display timing";
            game.DevelopmentEndSpawnProtection();
            var ui = UnityEngine.Object.FindFirstObjectByType<AscentRuntimeUi>();
            Check(ui != null, "survival HUD exists");
            foreach (var role in new[] { HeroRoleId.Lumi, HeroRoleId.Bram, HeroRoleId.Nox })
            {
                for (var scenario = 0; scenario < 8; scenario++)
                {
                    var stage = new[] { "hit", "guard", "shield", "protected", "dodge", "lethal", "authoritative", "retaliation" }[scenario];
                    var label = role + "/" + stage;
                    // The reset runs for every scenario so health, defense and sequence start from
                    // a known baseline.
                    game.DevelopmentResetCombatResult();
                    player.ResetRun(HeroRoleCatalog.Get(role));
                    yield return null;
                    // A companion is spawned for each case and removed from game.Companions before
                    // it is destroyed at the end, so the list never holds a destroyed object.
                    var companion = game.DevelopmentSpawnRescueCompanion(HeroRoleId.Lumi, new Vector3(6, 0, 6));
                    yield return null;
                    // Scenario 1 gets 2 in the first slot, scenario 2 in the second and scenario 3
                    // in the third. Against 10 damage this should give 3.5, 6.5 and 0 judged
                    // damage, as expectedRaw encodes.
                    player.ApplyAuthoritativeDefense(scenario == 1 ? 2 : 0, scenario == 2 ? 2 : 0, scenario == 3 ? 2 : 0);
                    // Health is set to 5 here, so in scenario 5 the 1000 damage is lethal while
                    // only 5 health is actually lost.
                    if (scenario is 5 or 6) player.ApplyAuthoritativeHealth(5, false);
                    // Half health leaves room for the retaliation heal to show.
                    if (scenario == 7) player.ApplyAuthoritativeHealth(player.MaxHealth * .5f, false);
                    if (scenario is 4 or 7)
                    {
                        // The dodge and retaliation scenarios need a real dash to be active, so
                        // the hit judges to 0.
                        player.QueueVirtualDash();
                        yield return null;
                        yield return null;
                        Check(player.IsDashing, label + ": real dash primed");
                    }
                    var healthBefore = player.Health;
                    var damageBefore = player.DamageTaken;
                    var sequence = player.LastSurvivalSequence;
                    var action = scenario == 7 ? NetworkEnemyAction.BossRetaliation : NetworkEnemyAction.BossPrismCage;
                    // Scenario 6 first takes a 1-point local hit, then resets the baselines, then
                    // plays authoritative feedback of 80. That 80 is judged damage for display
                    // only: health loss is 0 and marked unknown, and the cumulative damage does
                    // not change.
                    if (scenario == 6)
                    {
                        player.TakeDamage(1f, player.transform.position + Vector3.forward, action);
                        Check(player.LastSurvivalHealthLossKnown, label + ": prior local delta known");
                        healthBefore = player.Health;
                        damageBefore = player.DamageTaken;
                        sequence = player.LastSurvivalSequence;
                        player.PlayAuthoritativeSurvivalFeedback(NetworkSurvivalOutcome.Hit, 80, player.transform.position + Vector3.forward, action, 0f);
                    }
                    else player.TakeDamage(scenario == 5 ? 1000f : 10f, player.transform.position + Vector3.forward, action);
                    // Judged damage per scenario: 0 gives 10, 1 gives 3.5, 2 gives 6.5, 3, 4 and 7
                    // give 0, 5 gives 1000 and 6 gives 80.
                    var expectedRaw = scenario == 1 ? 3.5f : scenario == 2 ? 6.5f : scenario is 3 or 4 or 7 ? 0 :
                        scenario == 5 ? 1000f : scenario == 6 ? 80f : 10f;
                    // The health actually lost differs from the judged damage only when it is
                    // lethal (capped at the 5 remaining) or authoritative-only (0).
                    var expectedLoss = scenario == 5 ? 5f : scenario == 6 ? 0f : expectedRaw;
                    Check(player.LastSurvivalSequence == sequence + 1, label + ": one new survival event");
                    Check(Mathf.Abs(player.LastSurvivalDamage - expectedRaw) < .01f, label + ": judged damage preserved");
                    Check(Mathf.Abs(player.DamageTaken - damageBefore - (scenario == 6 ? 0 : expectedRaw)) < .01f, label + ": cumulative damage contract preserved");
                    Check(player.LastSurvivalHealthLossKnown == (scenario != 6) && Mathf.Abs(player.LastSurvivalHealthLoss - expectedLoss) < .01f,
                        label + ": presentation delta and provenance correct");
                    // Retaliation adds 3% of max health. For example, with a max of 100 at 50
                    // health, the expected health is 53.
                    var expectedHealth = scenario == 7 ? healthBefore + player.MaxHealth * .03f : healthBefore - expectedLoss;
                    Check(Mathf.Abs(player.Health - expectedHealth) < .01f, label + ": health and retaliation reward unchanged");
                    if (waitForVitalFrame)
                    {
                        // Sample read-only UI state immediately after normal UI updates, then
                        // capture the frame it submitted; do not wait for physical displays.
                        var damageFrame = Time.frameCount;
                        // Matching frameCount after WaitForEndOfFrame proves the UI state was read
                        // in the frame the damage was applied.
                        yield return new WaitForEndOfFrame();
                        var ready = ui.DevelopmentPlayerVitalFrameReady(out var vitalDetail);
                        Debug.Log($"[PlayerVitalFrame] scenario={label} damageFrame={damageFrame} observedFrame={Time.frameCount} passed={ready} {vitalDetail}");
                        if (scenario == 0 || scenario == 7)
                        {
                            // CaptureScreenshotAsTexture is called after end of frame, and the
                            // texture is destroyed in finally so it is freed even if encoding or
                            // writing throws.
                            var texture = ScreenCapture.CaptureScreenshotAsTexture();
                            try
                            {
                                File.WriteAllBytes(Path.Combine(DevelopmentStorageScope.PersistentPath, role + "-" + stage + "-vital-frame.png"), texture.EncodeToPNG());
                            }
                            finally { Destroy(texture); }
                        }
                        Check(Time.frameCount == damageFrame && ready, label + ": same-frame health copy and submitted bar");
                    }
                    // Eight frames and end of frame let the event and banner render before their
                    // text and fit are checked.
                    for (var i = 0; i < 8; i++) yield return null;
                    yield return new WaitForEndOfFrame();
                    var title = new[] { "피격", "방어", "방어막", "소생 보호", "완벽 회피", "피격", "피격", "반격 회피" }[scenario];
                    // The "0.#" format drops a trailing zero: a loss of 10 shows as "10" and 3.5
                    // shows as "3.5".
                    var detail = scenario == 6 ? "판정 피해 80" : scenario == 7 ? "체력 최대 3% 회복" :
                        scenario is 3 or 4 ? "피해 없음" : $"체력 -{expectedLoss:0.#}";
                    Check(ui.CombatEventLabel.Contains("[" + title + "]") && ui.CombatEventLabel.Contains(detail), label + ": rendered event Korean and exact damage");
                    // The dodge banner shows the role's CombatHudText.DodgeBonus text instead of
                    // the damage detail.
                    Check(ui.SurvivalResultBannerLabel.Contains(title + " · ") && ui.SurvivalResultBannerLabel.Contains(scenario == 4 ? CombatHudText.DodgeBonus(role) : detail),
                        label + ": rendered banner Korean and exact damage");
                    Check(ui.CombatEventFits && ui.SurvivalResultBannerFits && ui.SurvivalResultBannerAlpha >= .75f, label + ": visible text fits both frames");
                    // A lethal hit must down the player, and the banner must add the revive
                    // guidance.
                    if (scenario == 5) Check(player.IsDowned && ui.SurvivalResultBannerLabel.Contains("소생 대기"), label + ": lethal state shows revive guidance");
                    if (Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentMainSurvivalHudCapture") >= 0 &&
                        SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
                    {
                        var directory = Path.Combine(DevelopmentStorageScope.PersistentPath, "SurvivalHudCaptures");
                        Directory.CreateDirectory(directory);
                        ScreenCapture.CaptureScreenshot(Path.Combine(directory, role + "-" + stage + ".png"));
                        yield return null;
                        yield return null;
                    }
                    Debug.Log($"[SurvivalHudCase] scenario={label} judged={player.LastSurvivalDamage} healthLoss={player.LastSurvivalHealthLoss} known={player.LastSurvivalHealthLossKnown} passed=True");
                    // Cleanup runs every scenario so companions don't pile up across the 24 cases.
                    game.Companions.Remove(companion);
                    Destroy(companion.gameObject);
                    yield return null;
                }
            }
        }
    }
}
