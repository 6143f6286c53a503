/*
 * Runs coroutine probes that stage the party, the boss, rune-lane telegraphs and window sizes,
 * then read development readouts from AscentRuntimeUi, AscentWorldUi and
 * ProtectedCharacterLocatorHud to check the rescue, locator, status, party-command and boss-target
 * HUD. Each case follows the same order: set the resolution, wait 0.6 seconds of real time, change
 * the scene, then wait one frame and the end of that frame before reading the UI and saving a
 * screenshot. Most probes count their cases and call Application.Quit with 0 only when every case
 * passed and the count matches, and with 71 otherwise. RunTrio, RunTargetMerge, RunStatusMerge and
 * RunRescueLayout do not quit. They store their result in a shared pass field, and
 * RunRescueReadable reads those fields after each nested run.
 */
using System;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public sealed partial class BossOcclusionVisualProbe : MonoBehaviour
    {
        /// <summary>
        /// Checks how a rescue direction is chosen, in two parts. The first part tests the
        /// PlayerHero.PreferRescueDirectionCandidate rule on its own, with every claim-flag
        /// combination in both visit orders. The second part checks the live selection and the HUD
        /// in a staged scene, with six party states at each of three sizes.
        /// </summary>
        private IEnumerator RunRescuePriority(AscentGame game)
        {
            var ui = FindFirstObjectByType<AscentRuntimeUi>();
            var world = FindFirstObjectByType<AscentWorldUi>();
            bool passed = true;
            int policyCases = 0;
            int sceneCases = 0;
            // The three two-way loops give 2 × 2 × 2 = 8 policy cases. reverse feeds the same two
            // candidates in the opposite order, so the winner must not depend on visit order.
            foreach (bool nearClaimed in new[] { false, true })
            foreach (bool farClaimed in new[] { false, true })
            foreach (bool reverse in new[] { false, true })
            {
                // Seeds the running best with a float.MaxValue distance marked as claimed, so a
                // real candidate has something to beat. chosen stays -1 only if the rule rejects
                // both candidates.
                float bestDistance = float.MaxValue;
                bool bestClaimed = true;
                int chosen = -1;
                foreach (int index in reverse ? new[] { 1, 0 } : new[] { 0, 1 })
                {
                    // Index 0 is the near candidate at 9 units and index 1 is the far one at 100.
                    float distance = index == 0 ? 9f : 100f;
                    bool claimed = index == 0 ? nearClaimed : farClaimed;
                    // This is a best-of scan: the current best is kept unless the rule prefers the
                    // new candidate.
                    if (!PlayerHero.PreferRescueDirectionCandidate(distance, claimed, bestDistance, bestClaimed))
                        continue;
                    chosen = index;
                    bestDistance = distance;
                    bestClaimed = claimed;
                }
                // The near candidate should win except when it is claimed and the far one is not.
                // So being unclaimed outranks distance, and distance decides between equal claim
                // flags. Example: nearClaimed=true, farClaimed=false gives 1, while both true
                // gives 0.
                int expected = !nearClaimed || farClaimed ? 0 : 1;
                bool good = chosen == expected;
                passed &= good;
                Debug.Log($"[RescuePriorityPolicy] nearClaimed={nearClaimed} farClaimed={farClaimed} reverse={reverse} chosen={chosen} expected={expected} passed={good} syntheticOwnership=True");
                policyCases++;
            }
            // An equal candidate must not replace the current best, so on a tie the first one
            // visited stays chosen. This is checked with both claim values.
            bool tiesStable = !PlayerHero.PreferRescueDirectionCandidate(9f, false, 9f, false)
                && !PlayerHero.PreferRescueDirectionCandidate(9f, true, 9f, true);
            passed &= tiesStable;

            var first = game.Companions[0];
            var second = game.Companions[1];
            var camera = Camera.main;
            // Takes the viewport position of the player's head point, 1.15 above the feet. Its y
            // and depth are reused so the staged companions sit on the same screen row at the same
            // camera distance.
            var baseline = camera.WorldToViewportPoint(game.Player.transform.position + Vector3.up * 1.15f);
            // Converts viewport x values 0.04 and 0.99 back to world space and then subtracts 1.15
            // again. That puts each companion's head point, not its feet, at that screen x.
            var nearEdge = camera.ViewportToWorldPoint(new Vector3(0.04f, baseline.y, baseline.z)) - Vector3.up * 1.15f;
            var farEdge = camera.ViewportToWorldPoint(new Vector3(0.99f, baseline.y, baseline.z)) - Vector3.up * 1.15f;
            // Three sizes with six states each give the 18 scene cases.
            foreach (var size in new[] { new Vector2Int(2560, 1440), new Vector2Int(1280, 720), new Vector2Int(960, 540) })
            {
                Screen.SetResolution(size.x, size.y, FullScreenMode.Windowed);
                yield return new WaitForSecondsRealtime(0.6f);
                for (int state = 0; state < 6; state++)
                {
                    // RestoreCheckpoint(0f, true) downs both companions at the start of every
                    // state, so nothing carries over from the previous state. Calls with 1f, false
                    // stand one back up.
                    first.RestoreCheckpoint(0f, true);
                    second.RestoreCheckpoint(0f, true);
                    // State 1 swaps the companions, so the second one stands at the 0.04 edge and
                    // the first at 0.99.
                    first.transform.position = state == 1 ? farEdge : nearEdge;
                    second.transform.position = state == 1 ? nearEdge : farEdge;
                    // Expected pick for each state. In 0 and 5 both are downed and the first is at
                    // 0.04, so the first wins. In 1 they are swapped, so the second wins. In 2 the
                    // first is revived, leaving the second as the only downed ally. In 3 both are
                    // revived, so nobody is picked. In 4 the first is moved beside the player.
                    var expected = state == 1 || state == 2 ? second : first;
                    if (state == 2 || state == 3)
                        first.RestoreCheckpoint(1f, false);
                    if (state == 3)
                    {
                        second.RestoreCheckpoint(1f, false);
                        expected = null;
                    }
                    if (state == 4)
                        first.transform.position = game.Player.transform.position + Vector3.right;
                    // One frame lets the game update the selection and HUD. The end-of-frame wait
                    // means the UI reads and the capture see the finished frame.
                    yield return null;
                    yield return new WaitForEndOfFrame();
                    bool hasSelection = game.Player.TryGetDownedAllyDirection(out var selection);
                    // With nobody downed, there must be no selection, no edge indicator and an
                    // empty label. Otherwise the selection must match the expected companion's
                    // instance id, must not be claimed by another player, and must carry that
                    // role's display name.
                    bool good = expected == null
                        ? !hasSelection && !ui.ReviveDirectionIndicatorVisible && ui.ReviveDirectionIndicatorLabel.Length == 0
                        : hasSelection
                          && selection.CompanionId == expected.GetInstanceID()
                          && !selection.ClaimedByOther
                          && selection.Label == CombatHudText.RoleName(expected.Role.Id);
                    if (expected != null)
                    {
                        // Whether the expected companion's head point is inside the viewport
                        // decides which readout is valid. On screen, exactly one world rescue
                        // panel shows and the edge indicator stays hidden. Off screen, the
                        // indicator must show the selected label, fit, and not overlap any edge
                        // HUD.
                        bool inside = RescueHudText.IsWithinViewport(camera.WorldToViewportPoint(expected.transform.position + Vector3.up * 1.15f));
                        good &= inside
                            ? !ui.ReviveDirectionIndicatorVisible && world.DevelopmentRescuePanelsReady(1)
                            : ui.ReviveDirectionIndicatorVisible
                              && ui.ReviveDirectionIndicatorLabel.Contains(selection.Label)
                              && ui.DevelopmentReviveDirectionFits
                              && world.DevelopmentCountEdgeHudOverlaps() == 0;
                    }
                    // The case fails if the window did not actually reach the requested size.
                    good &= Screen.width == size.x && Screen.height == size.y;
                    // The extra rescue-text probe runs once per size, on state 0. Apart from that,
                    // state 5 stages the same party as state 0.
                    if (state == 0)
                        good &= ui.DevelopmentProbeRescueHudText();
                    passed &= good;
                    Capture($"RescuePriority-{size.x}-{state}.png");
                    Debug.Log($"[RescuePriorityScene] size={size} state={state} expected={expected?.Role.Id} selected={selection.Label} edge={ui.ReviveDirectionIndicatorVisible} passed={good}");
                    selection = default;
                    sceneCases++;
                }
            }
            Debug.Log($"[RescuePriorityProbe] policy={policyCases}/8 tiesStable={tiesStable} scene={sceneCases}/18 passed={passed} stagedScene=True network=False");
            Application.Quit(passed && policyCases == 8 && sceneCases == 18 ? 0 : 71);
        }
        /// <summary>
        /// Moves one downed companion across the left or right screen edge and checks that the edge
        /// indicator and the world rescue panel swap as it leaves and enters the view. It then
        /// checks that pausing hides the indicator, resuming shows it again, and reviving clears
        /// it. 3 sizes × 2 sides × each companion are expected to make 12 cases of 8 samples each,
        /// 96 in total.
        /// </summary>
        private IEnumerator RunRescueBoundary(AscentGame game)
        {
            var ui = FindFirstObjectByType<AscentRuntimeUi>();
            var world = FindFirstObjectByType<AscentWorldUi>();
            var camera = Camera.main;
            bool passed = true;
            int cases = 0;
            int samples = 0;
            foreach (var size in new[] { new Vector2Int(2560, 1440), new Vector2Int(1280, 720), new Vector2Int(960, 540) })
            foreach (var target in game.Companions)
            foreach (bool right in new[] { false, true })
            {
                Screen.SetResolution(size.x, size.y, FullScreenMode.Windowed);
                yield return new WaitForSecondsRealtime(0.6f);
                // Every ally is stood up first and only the target is downed, so the target is the
                // only rescue candidate.
                foreach (var ally in game.Companions)
                    ally.RestoreCheckpoint(1f, false);
                target.RestoreCheckpoint(0f, true);
                // A fixed head-height point at depth 1.8, used only for its viewport y and depth.
                var baseline = camera.WorldToViewportPoint(new Vector3(0f, 1.15f, 1.8f));
                bool good = true;
                // The sweep goes from 0.04 in to the center and back out again. 0.074 and 0.076
                // fall on either side of one point and are crossed once in each direction, so a
                // switch that only works one way fails a sample.
                foreach (float leftX in new[] { 0.04f, 0.074f, 0.076f, 0.15f, 0.5f, 0.076f, 0.074f, 0.04f })
                {
                    // Mirrors each sample for the right edge, so 0.04 becomes 0.96.
                    float x = right ? 1f - leftX : leftX;
                    target.transform.position = camera.ViewportToWorldPoint(new Vector3(x, baseline.y, baseline.z)) - Vector3.up * 1.15f;
                    yield return null;
                    yield return new WaitForEndOfFrame();
                    bool inside = RescueHudText.IsWithinViewport(camera.WorldToViewportPoint(target.transform.position + Vector3.up * 1.15f));
                    // Inside the view: the indicator is hidden, one panel is ready, and the
                    // companion label holds the downed prefix followed by the role name. Outside
                    // the view: the indicator is shown and fits, no panel is ready, the label
                    // names the role, and no edge HUD overlaps.
                    bool valid = inside
                        ? !ui.ReviveDirectionIndicatorVisible && world.DevelopmentRescuePanelsReady(1)
                          && world.DevelopmentCompanionLabelContains("쓰러짐 · " + CombatHudText.RoleName(target.Role.Id))
                        : ui.ReviveDirectionIndicatorVisible
                          && ui.DevelopmentReviveDirectionFits
                          && world.DevelopmentRescuePanelsReady(0)
                          && ui.ReviveDirectionIndicatorLabel.Contains(CombatHudText.RoleName(target.Role.Id))
                          && world.DevelopmentCountEdgeHudOverlaps() == 0;
                    if (!inside)
                    {
                        // Off screen, the indicator text is also checked. Its detail string is
                        // logged whether or not the check passes.
                        bool copyReady = ui.DevelopmentReviveDirectionCopyReady(out string copyDetail);
                        Debug.Log($"[RescueDirectionCopy] {copyDetail} stagedPositionAndCamera=True naturalRescue=False");
                        valid &= copyReady;
                    }
                    good &= valid;
                    if (!valid)
                        Debug.Log($"[RescueBoundaryFailure] size={size} role={target.Role.Id} x={x} inside={inside} edge={ui.ReviveDirectionIndicatorVisible} fit={ui.DevelopmentReviveDirectionFits} overlaps={world.DevelopmentCountEdgeHudOverlaps()}");
                    // Saves screenshots only at the 0.15 and 0.04 samples. 0.04 comes at both ends
                    // of the sweep, so that file name is written twice.
                    if (leftX == 0.15f || leftX == 0.04f)
                        Capture($"RescueBoundary-{size.x}-{target.Role.Id}-{right}-{leftX}.png");
                    samples++;
                }
                // The sweep ends at its outermost sample, where the resumed check below expects
                // the edge indicator to be visible again. While paused, both the indicator and the
                // panels must be hidden.
                game.TogglePause();
                yield return null;
                yield return new WaitForEndOfFrame();
                bool paused = !ui.ReviveDirectionIndicatorVisible && world.DevelopmentRescuePanelsReady(0);
                game.TogglePause();
                yield return null;
                yield return new WaitForEndOfFrame();
                bool resumed = ui.ReviveDirectionIndicatorVisible && ui.DevelopmentReviveDirectionFits;
                // Reviving the target removes the last downed ally, so the indicator must hide and
                // its label must be empty.
                target.RestoreCheckpoint(1f, false);
                yield return null;
                yield return new WaitForEndOfFrame();
                bool cleared = !ui.ReviveDirectionIndicatorVisible && ui.ReviveDirectionIndicatorLabel.Length == 0;
                good &= paused && resumed && cleared && Screen.width == size.x && Screen.height == size.y;
                passed &= good;
                cases++;
                Debug.Log($"[RescueBoundaryCase] size={size} role={target.Role.Id} right={right} pause={paused} resume={resumed} clear={cleared} passed={good}");
            }
            Debug.Log($"[RescueBoundaryProbe] cases={cases}/12 samples={samples}/96 passed={passed} stagedPositionAndCamera=True network=False");
            Application.Quit(passed && cases == 12 && samples == 96 ? 0 : 71);
        }
        /// <summary>
        /// At each of three sizes, resets the player to the Lumi role, stands up every companion,
        /// and disables the player and the companions. It then runs four sub-probes in order and
        /// combines the pass fields they leave behind. It quits with 0 only when all three size
        /// cases pass.
        /// </summary>
        private IEnumerator RunRescueReadable(AscentGame game, EnemyAgent boss, ProtectedCharacterLocatorHud hud)
        {
            bool passed = true;
            int cases = 0;
            foreach (var size in new[] { new Vector2Int(2560, 1440), new Vector2Int(1280, 720), new Vector2Int(960, 540) })
            {
                Screen.SetResolution(size.x, size.y, FullScreenMode.Windowed);
                yield return new WaitForSecondsRealtime(0.6f);

                game.Player.ResetRun(HeroRoleCatalog.Get(HeroRoleId.Lumi));
                // Disabled components get no Update calls, so their own behaviour cannot undo the
                // positions and health the sub-probes stage.
                game.Player.enabled = false;
                foreach (var ally in game.Companions)
                {
                    ally.RestoreCheckpoint(1f, false);
                    ally.enabled = false;
                }
                // Yielding the nested IEnumerator runs it to completion before the next line. Each
                // pass field is read right after its own probe, because later probes restage the
                // party.
                yield return RunRescueLayout(game, boss, hud);
                bool rescue = rescueLayoutPassed;
                Capture($"RescueReadable-{size.x}-AfterChannel.png");

                yield return RunCompanionCrowding(game, boss, hud);
                bool crowding = companionCrowdingPassed;

                yield return RunStatusMerge(game, boss, hud);
                bool status = statusMergePassed;

                yield return RunPlayerRescueLabel(game);
                bool player = playerRescuePassed;
                bool good = Screen.width == size.x && Screen.height == size.y
                    && rescue && crowding && status && player;
                passed &= good;
                cases++;
                Debug.Log($"[RescueReadableCase] size={size} rescue={rescue} crowding={crowding} status={status} player={player} passed={good}");
            }
            Debug.Log($"[RescueReadableProbe] cases={cases}/3 passed={passed} stagedPartyAndCamera=True");
            Application.Quit(passed && cases == 3 ? 0 : 71);
        }

        /// <summary>
        /// Checks the party-command HUD for 3 sizes × 3 roles × 4 modes = 36 cases, alongside rune
        /// lanes and two rescue panels. Each case also checks that pausing freezes the command
        /// timer and that a short command runs out on its own.
        /// </summary>
        private IEnumerator RunPartyCommandKorean(AscentGame game, ProtectedCharacterLocatorHud hud)
        {
            var ui = FindFirstObjectByType<AscentWorldUi>();
            bool passed = true;
            int cases = 0;
            foreach (var size in new[] { new Vector2Int(2560, 1440), new Vector2Int(1280, 720), new Vector2Int(960, 540) })
            foreach (var role in new[] { HeroRoleId.Lumi, HeroRoleId.Bram, HeroRoleId.Nox })
            for (int mode = 0; mode < 4; mode++)
            {
                Screen.SetResolution(size.x, size.y, FullScreenMode.Windowed);
                yield return new WaitForSecondsRealtime(0.6f);
                // Both companions are downed a short step either side of x=0 at depth 1.8, so two
                // rescue panels are expected.
                for (int i = 0; i < game.Companions.Count; i++)
                {
                    game.Companions[i].RestoreCheckpoint(0f, true);
                    game.Companions[i].transform.position = new Vector3(i == 0 ? -.12f : .12f, 0f, 1.8f);
                }
                // Mode 0 is Focus, 2 is Evade, and 1 and 3 are Rally. Mode 3 also sets revive, and
                // each mode has its own direction: left, right, back, forward.
                var kind = mode == 0 ? NetworkPartyCommandKind.Focus : mode == 2 ? NetworkPartyCommandKind.Evade : NetworkPartyCommandKind.Rally;
                bool revive = mode == 3;
                var direction = new[] { Vector3.left, Vector3.right, Vector3.back, Vector3.forward }[mode];
                // Revive commands sit 80 units out and the others 20. For example, mode 1 places a
                // Rally 20 units to the right.
                var position = direction * (revive ? 80f : 20f);
                EnemyAttackTelegraph[] markers = new EnemyAttackTelegraph[4];
                // Shows four line telegraphs. Mathf.Min(i, 2) gives roles 0, 1, 2, 2, and index 3
                // is marked Pressure. That makes the three target lanes and one pressure lane the
                // lane check expects.
                for (int i = 0; i < 4; i++)
                    markers[i] = EnemyAttackTelegraph.ShowLine(
                        position,
                        direction,
                        9f,
                        0.6f,
                        Color.white,
                        "[LINE >>>]",
                        5)
                    .ConfigureBossRuneLane(i == 3 ? BossRuneLaneKind.Pressure : BossRuneLaneKind.Target, (HeroRoleId)Mathf.Min(i, 2));
                // Primes the command with a 30-second duration, so it cannot run out during the
                // pause check.
                game.DevelopmentPrimePartyCommandHud(kind, role, position, revive, 30f);
                yield return null;
                yield return new WaitForEndOfFrame();
                bool command = ui.DevelopmentPartyCommandKoreanReady(role, kind, revive);
                bool lanes = ui.DevelopmentRuneLaneKoreanReady(3, 1);
                bool rescue = ui.DevelopmentRescuePanelsReady(2)
                    && ui.DevelopmentRescueLabelOverlaps() == 0
                    && hud.DevelopmentRescueOverlaps() == 0
                    && hud.DevelopmentValidateLayout(out _, out _, out _);
                Capture($"PartyCommand-{size.x}-{role}-{mode}.png");
                // The remaining time is read before pausing and must change by less than 0.05 over
                // a 0.12-second real-time wait. This shows the timer stops while paused.
                float remainingBeforePause = game.PartyCommandRemaining;
                game.TogglePause();
                yield return new WaitForSecondsRealtime(.12f);
                yield return new WaitForEndOfFrame();
                bool paused = ui.DevelopmentPartyCommandHidden
                    && Mathf.Abs(game.PartyCommandRemaining - remainingBeforePause) < .05f;
                game.TogglePause();
                yield return null;
                yield return new WaitForEndOfFrame();
                bool resumed = ui.DevelopmentPartyCommandKoreanReady(role, kind, revive);
                // Primes the command again with 0.12 seconds, then waits 0.2 seconds of scaled
                // game time. The command must expire to None and hide, while the lanes and both
                // panels stay up.
                game.DevelopmentPrimePartyCommandHud(kind, role, position, revive, .12f);
                yield return new WaitForSeconds(.2f);
                yield return new WaitForEndOfFrame();
                bool expired = game.PartyCommandKind == NetworkPartyCommandKind.None
                    && ui.DevelopmentPartyCommandHidden
                    && ui.DevelopmentRuneLaneKoreanReady(3, 1)
                    && ui.DevelopmentRescuePanelsReady(2);
                foreach (var marker in markers) marker.Release();
                // Releases the lanes and stands the companions up, so the next case starts from
                // the same state.
                foreach (var ally in game.Companions) ally.RestoreCheckpoint(1f, false);
                bool good = Screen.width == size.x && Screen.height == size.y
                    && command && lanes && rescue && paused && resumed && expired;
                passed &= good;
                Debug.Log($"[PartyCommandKoreanCase] size={size} role={role} mode={mode} command={command} lanes={lanes} rescue={rescue} paused={paused} resumed={resumed} expired={expired} passed={good}");
                cases++;
            }
            Debug.Log($"[PartyCommandKoreanProbe] cases={cases}/36 passed={passed} stagedCommandsAndDownedParty=True naturalCommandExpiry=True network=False");
            Application.Quit(passed && cases == 36 ? 0 : 71);
        }

        /// <summary>
        /// Shows four rune-lane telegraphs per case and checks the lane readout three times: with
        /// all lanes up, after only the pressure lane is released, and after all are released.
        /// Without locale it uses the Korean readout for the current language. With locale it runs
        /// four languages and also switches to another language and back in the middle of each
        /// case. Each language gives 3 sizes × 4 directions × 2 orders = 24 cases.
        /// </summary>
        private IEnumerator RunRuneLaneKorean(bool locale = false)
        {
            var ui = FindFirstObjectByType<AscentWorldUi>();
            bool passed = true;
            int cases = 0;
            var languages = locale
                ? new[] { GameLanguage.Korean, GameLanguage.English, GameLanguage.Japanese, GameLanguage.Spanish }
                : new[] { GameLocalization.Current };
            foreach (var language in languages)
            foreach (var size in new[] { new Vector2Int(2560, 1440), new Vector2Int(1280, 720), new Vector2Int(960, 540) })
            foreach (var direction in new[] { Vector3.left, Vector3.right, Vector3.forward, Vector3.back })
            foreach (bool pressureFirst in new[] { false, true })
            {
                GameLocalization.Select(language, false);
                Screen.SetResolution(size.x, size.y, FullScreenMode.Windowed);
                yield return new WaitForSecondsRealtime(.6f);
                var markers = new EnemyAttackTelegraph[4];
                for (int i = 0; i < markers.Length; i++)
                {
                    // pressureFirst moves the pressure lane from index 3 to index 0.
                    bool pressure = i == (pressureFirst ? 0 : 3);
                    // Either way, the three target lanes cover roles 0, 1 and 2. With
                    // pressureFirst, Max(0, i - 1) gives 0, 0, 1, 2, and index 0 is the pressure
                    // lane. Without it, Min(2, i) gives 0, 1, 2, 2, and index 3 is the pressure
                    // lane.
                    var role = (HeroRoleId)(pressureFirst ? Mathf.Max(0, i - 1) : Mathf.Min(2, i));
                    // Fans the four headings at -12, -4, 4 and 12 degrees around the case
                    // direction, all starting 20 units out along it.
                    var heading = Quaternion.Euler(0f, (i - 1.5f) * 8f, 0f) * direction;
                    markers[i] = EnemyAttackTelegraph.ShowLine(
                        direction * 20f,
                        heading,
                        9f,
                        .6f,
                        Color.white,
                        "[LINE >>>]",
                        5)
                    .ConfigureBossRuneLane(
                        pressure ? BossRuneLaneKind.Pressure : BossRuneLaneKind.Target,
                        role);
                    markers[i].SetProgress(.5f);
                }
                yield return null;
                yield return new WaitForEndOfFrame();
                bool good = Screen.width == size.x && Screen.height == size.y
                    && (locale
                        ? ui.DevelopmentRuneLaneLocaleReady(3, 1, "mixed")
                        : ui.DevelopmentRuneLaneKoreanReady(3, 1));
                Capture($"RuneLane-{GameLocalization.Code(language)}-{size.x}-{cases}-Mixed.png");
                bool switched = true;
                bool restored = true;
                if (locale)
                {
                    // Switches to the next language by enum value, wrapping from 3 back to 0, and
                    // then back to the case language. The lane readout must hold after each
                    // switch.
                    GameLocalization.Select((GameLanguage)(((int)language + 1) % 4), false);
                    yield return null;
                    yield return new WaitForEndOfFrame();
                    switched = ui.DevelopmentRuneLaneLocaleReady(3, 1, "switched");
                    Capture($"RuneLane-{GameLocalization.Code(language)}-{size.x}-{cases}-Switched.png");
                    GameLocalization.Select(language, false);
                    yield return null;
                    yield return new WaitForEndOfFrame();
                    restored = ui.DevelopmentRuneLaneLocaleReady(3, 1, "restored");
                    good &= switched && restored;
                }
                // Releasing only the pressure lane must leave three target lanes and no pressure
                // lane.
                markers[pressureFirst ? 0 : 3].Release();
                yield return null;
                yield return new WaitForEndOfFrame();
                bool partial = locale
                    ? ui.DevelopmentRuneLaneLocaleReady(3, 0, "partial")
                    : ui.DevelopmentRuneLaneKoreanReady(3, 0);
                good &= partial;
                // Releasing every marker must bring both lane counts to zero.
                foreach (var marker in markers) marker.Release();
                yield return null;
                yield return new WaitForEndOfFrame();
                bool cleared = locale
                    ? ui.DevelopmentRuneLaneLocaleReady(0, 0, "cleared")
                    : ui.DevelopmentRuneLaneKoreanReady(0, 0);
                good &= cleared;
                passed &= good;
                Debug.Log($"[RuneLaneKoreanCase] language={GameLocalization.Code(language)} size={size} direction={direction} pressureFirst={pressureFirst} locale={locale} switched={switched} restored={restored} partial={partial} cleared={cleared} passed={good}");
                cases++;
            }
            // The expected count scales with the language list: 24 for one language, 96 for four.
            Debug.Log($"[RuneLaneKoreanProbe] cases={cases}/{24 * languages.Length} passed={passed} locale={locale} injectedFourLaneFixture=True naturalCombat=False");
            Application.Quit(passed && cases == 24 * languages.Length ? 0 : 71);
        }

        /// <summary>
        /// The whole party stands behind the boss at once. The locator must show all three roles
        /// with a valid layout, and clear once the boss steps aside and the hold has passed.
        /// </summary>
        private IEnumerator RunTrio(AscentGame game, Camera camera, EnemyAgent boss, ProtectedCharacterLocatorHud hud)
        {
            // Stands both companions up and places them a hair either side of center at depth 1.8,
            // with the boss at depth -0.8. This stages the whole party hidden behind the boss.
            var first = game.Companions[0];
            var second = game.Companions[1];
            first.RestoreCheckpoint(1f, false);
            second.RestoreCheckpoint(1f, false);
            boss.transform.position = new Vector3(0f, 0f, -0.8f);
            first.transform.position = new Vector3(-0.12f, 0f, 1.8f);
            second.transform.position = new Vector3(0.12f, 0f, 1.8f);
            // The real-time wait before the frame waits gives the locator time to react to the new
            // occlusion.
            yield return new WaitForSecondsRealtime(0.24f);
            yield return null;
            yield return new WaitForEndOfFrame();
            bool occluded = true;
            int partyMask = 0;
            // Each of the three actors' centers must be occluded from the camera, and each role
            // sets its bit. For example, roles 0, 1 and 2 give the mask 0x7.
            foreach (var visual in new[] { game.Player.GetComponent<CharacterVisual>(), first.GetComponent<CharacterVisual>(), second.GetComponent<CharacterVisual>() })
            {
                occluded &= EnemyVisual.ProtectedEnemyOccludes(camera.transform.position, visual.CenterVfxPosition);
                partyMask |= 1 << (int)visual.RoleId;
            }
            // The locator must show exactly three actors, with the same role bits, including the
            // local player.
            bool shown = hud.VisibleCount == 3 && hud.VisibleRoleMask == partyMask && hud.LocalPlayerVisible;
            bool layout = hud.DevelopmentValidateLayout(out float pin, out int overlaps, out int covered);
            string hiddenPath = Capture("04-TrioHidden.png");
            // The boss moves aside; after the clear-sight hold no locator may remain.
            boss.transform.position = new Vector3(11f, 0f, -0.8f);
            yield return new WaitForSecondsRealtime(0.22f);
            yield return null;
            yield return new WaitForEndOfFrame();
            bool cleared = hud.VisibleCount == 0 && !hud.LocalPlayerVisible;
            string clearPath = Capture("05-TrioClear.png");
            // Moves the boss back to center and parks both companions at (7, 0, 2), the same spot
            // other probes park them.
            boss.transform.position = new Vector3(0f, 0f, -0.8f);
            first.transform.position = new Vector3(7f, 0f, 2f);
            second.transform.position = new Vector3(7f, 0f, 2f);
            yield return null;
            // The result goes to trioPassed for the caller instead of ending the run.
            trioPassed = occluded && shown && layout && cleared;
            Debug.Log($"[TrioLocatorProbe] occluded={occluded} visible={hud.VisibleCount} roles=0x{partyMask:X} shown={shown} layout={layout} pin={pin:F3} overlaps={overlaps} covered={covered} cleared={cleared} size={Screen.width}x{Screen.height} paths={hiddenPath}|{clearPath} passed={trioPassed}");
        }

        /// <summary>
        /// A boss target on a hidden hero, then on a hidden companion, must fold into that actor's
        /// locator badge, and leave it again when the target is released.
        /// </summary>
        private IEnumerator RunTargetMerge(AscentGame game, Camera camera, EnemyAgent boss, ProtectedCharacterLocatorHud hud)
        {
            PlayerHero hero = game.Player;
            var ally = game.Companions[0];
            ally.RestoreCheckpoint(1f, false);
            boss.transform.position = new Vector3(0f, 0f, -0.8f);
            ally.transform.position = new Vector3(0.12f, 0f, 1.8f);
            // The last argument marks the hero's target as local. The companion's target below
            // passes false.
            var marker = BossFissureTargetIndicator.Show(hero.transform.position, boss.BossPhase, hero.transform, hero.Role.Id, true);
            yield return null;
            yield return new WaitForEndOfFrame();
            // The local target must fold into the player's badge: exactly one merged target,
            // readable, and the badge showing the boss-target text.
            bool local = hud.LocalPlayerVisible && hud.MergedTargetCount == 1 && hud.DevelopmentLocalTargetReadable &&
                hud.DevelopmentHasMergedStatus(hero.transform, "보스 표적");
            bool localLayout = hud.DevelopmentValidateLayout(out float localPin, out int localOverlaps, out int localCovered);
            string localPath = Capture("06-TargetMergeLocal.png");
            // The hero's marker is released before the companion's is shown, so each check expects
            // exactly one merged target.
            marker.Release();
            marker = BossFissureTargetIndicator.Show(ally.transform.position, boss.BossPhase, ally.transform, ally.Role.Id, false);
            yield return null;
            yield return new WaitForEndOfFrame();
            // The companion must still be hidden by the boss, and its merged target must not read
            // as the local one.
            bool companion = hud.MergedTargetCount == 1 && !hud.DevelopmentLocalTargetReadable &&
                EnemyVisual.ProtectedEnemyOccludes(camera.transform.position, ally.GetComponent<CharacterVisual>().CenterVfxPosition) &&
                hud.DevelopmentHasMergedStatus(ally.transform, "보스 표적");
            bool companionLayout = hud.DevelopmentValidateLayout(out float allyPin, out int allyOverlaps, out int allyCovered);
            string companionPath = Capture("07-TargetMergeCompanion.png");
            marker.Release();
            yield return null;
            yield return new WaitForEndOfFrame();
            // After release, no merged target may remain and the indicator must no longer target
            // the companion.
            bool released = hud.MergedTargetCount == 0 && !BossFissureTargetIndicator.IsTargeting(ally.transform) &&
                !hud.DevelopmentHasMergedStatus(ally.transform, "보스 표적");
            string releasedPath = Capture("08-TargetMergeReleased.png");
            ally.transform.position = new Vector3(7f, 0f, 2f);
            targetMergePassed = local && localLayout && companion && companionLayout && released;
            Debug.Log($"[TargetMergeProbe] local={local} localLayout={localLayout}:{localPin:F3}/{localOverlaps}/{localCovered} companion={companion} companionLayout={companionLayout}:{allyPin:F3}/{allyOverlaps}/{allyCovered} released={released} size={Screen.width}x{Screen.height} paths={localPath}|{companionPath}|{releasedPath} passed={targetMergePassed}");
        }

        /// <summary>
        /// Two companion statuses stand overhead while the companions are in sight, and fold into
        /// their locator badges once the boss hides them. Overhead and merged statuses together
        /// always count two.
        /// </summary>
        private IEnumerator RunStatusMerge(AscentGame game, EnemyAgent boss, ProtectedCharacterLocatorHud hud)
        {
            var ui = FindFirstObjectByType<AscentWorldUi>();
            var first = game.Companions[0];
            var second = game.Companions[1];
            // Leaves the first companion at 0.55 health and gives the second a party shield, so
            // each has one status. The merged checks below look for the 55% readout on the first
            // and the shield text on the second.
            first.RestoreCheckpoint(0.55f, false);
            second.RestoreCheckpoint(1f, false);
            second.GrantPartyShield(4f);
            first.transform.position = new Vector3(-0.12f, 0f, 1.8f);
            second.transform.position = new Vector3(0.12f, 0f, 1.8f);
            // With the boss parked aside, both statuses must draw overhead and none may merge.
            boss.transform.position = new Vector3(11f, 0f, -0.8f);
            yield return new WaitForSecondsRealtime(0.24f);
            yield return null;
            yield return new WaitForEndOfFrame();
            int overheadCount = ui.DevelopmentVisibleCompanionStatusCount;
            bool overhead = hud.MergedStatusCount == 0 && overheadCount == 2 && ui.DevelopmentCompanionStatusContrastReady;
            string overheadPath = Capture("09-StatusOverhead.png");
            // Moving the boss back to center hides the companions. Both statuses must then move
            // into badges, and overhead plus merged must still total 2, so none is drawn twice or
            // lost.
            boss.transform.position = new Vector3(0f, 0f, -0.8f);
            yield return null;
            yield return new WaitForEndOfFrame();
            int mergedCount = hud.MergedStatusCount;
            bool layout = hud.DevelopmentValidateLayout(out float pin, out int overlaps, out int covered);
            bool merged = mergedCount == 2 && ui.DevelopmentVisibleCompanionStatusCount + mergedCount == 2 &&
                hud.DevelopmentMergedStatusReadable &&
                hud.DevelopmentHasMergedStatus(first.transform, "체력 55%") &&
                hud.DevelopmentHasMergedStatus(second.transform, "방어막") && layout;
            string mergedPath = Capture("10-StatusMerged.png");
            // Restoring full health must clear every status, both overhead and merged.
            first.RestoreCheckpoint(1f, false);
            second.RestoreCheckpoint(1f, false);
            yield return null;
            yield return new WaitForEndOfFrame();
            bool cleared = hud.MergedStatusCount == 0 && ui.DevelopmentVisibleCompanionStatusCount == 0;
            statusMergePassed = overhead && merged && cleared;
            Debug.Log($"[StatusMergeProbe] overhead={overhead}:{overheadCount} merged={merged}:{mergedCount} layout={pin:F3}/{overlaps}/{covered} cleared={cleared} size={Screen.width}x{Screen.height} paths={overheadPath}|{mergedPath} passed={statusMergePassed}");
        }

        /// <summary>
        /// A downed companion beside the hidden hero: its rescue panel must stay readable and clear
        /// of the locator badges while waiting and while a revive is channelled.
        /// </summary>
        private IEnumerator RunRescueLayout(AscentGame game, EnemyAgent boss, ProtectedCharacterLocatorHud hud)
        {
            var ui = FindFirstObjectByType<AscentWorldUi>();
            var downed = game.Companions[0];
            var other = game.Companions[1];
            // One companion is downed beside a standing one, with both hidden behind the centered
            // boss.
            downed.RestoreCheckpoint(0f, true);
            other.RestoreCheckpoint(1f, false);
            downed.transform.position = new Vector3(-0.12f, 0f, 1.8f);
            other.transform.position = new Vector3(0.12f, 0f, 1.8f);
            boss.transform.position = new Vector3(0f, 0f, -0.8f);
            yield return new WaitForSecondsRealtime(0.24f);
            yield return null;
            yield return new WaitForEndOfFrame();
            // The waiting label must contain the downed prefix followed by this role name.
            string role = CombatHudText.RoleName(downed.Role.Id);
            bool waitLayout = hud.DevelopmentValidateLayout(out float waitPin, out int waitOverlaps, out int waitCovered);
            bool waiting = ui.DevelopmentRescuePanelsReady(1) && ui.DevelopmentCompanionLabelContains("쓰러짐 · " + role) &&
                ui.DevelopmentRescueLabelOverlaps() == 0 && hud.DevelopmentRescueOverlaps() == 0 && waitLayout;
            string waitingPath = Capture("12-RescueLayoutWaiting.png");
            // The expected label is built from the companion's actual ReviveProgress through
            // RescueHudText.ProgressPercent. So the check does not depend on how 0.5 maps to
            // progress.
            downed.ChannelRevive(0.5f);
            yield return null;
            yield return new WaitForEndOfFrame();
            string progress = "소생 " + RescueHudText.ProgressPercent(downed.ReviveProgress) + "%";
            bool channelLayout = hud.DevelopmentValidateLayout(out float channelPin, out int channelOverlaps, out int channelCovered);
            bool channel = downed.IsDowned && downed.ReviveProgress > 0f && ui.DevelopmentRescuePanelsReady(1) &&
                ui.DevelopmentCompanionLabelContains(progress) &&
                ui.DevelopmentRescueLabelOverlaps() == 0 && hud.DevelopmentRescueOverlaps() == 0 && channelLayout;
            string channelPath = Capture("13-RescueLayoutChannel.png");
            // Standing the companion up must leave no rescue panel.
            downed.RestoreCheckpoint(1f, false);
            yield return null;
            yield return new WaitForEndOfFrame();
            bool cleared = ui.DevelopmentRescuePanelsReady(0);
            rescueLayoutPassed = waiting && channel && cleared;
            Debug.Log($"[RescueLayoutProbe] role={downed.Role.Id} waiting={waiting}:{waitPin:F3}/{waitOverlaps}/{waitCovered} channel={channel}:{channelPin:F3}/{channelOverlaps}/{channelCovered} progress={progress} cleared={cleared} size={Screen.width}x{Screen.height} paths={waitingPath}|{channelPath} passed={rescueLayoutPassed}");
        }

        /// <summary>
        /// Walks the local locator through its states at three sizes: hidden (pin under the
        /// occlusion locator), held for the clear-sight hold after the boss steps aside (full
        /// badge), cleared after the hold, and hidden again.
        /// </summary>
        private IEnumerator RunLocatorTransitions(AscentGame game, EnemyAgent boss, ProtectedCharacterLocatorHud hud)
        {
            var ui = FindFirstObjectByType<AscentWorldUi>();
            bool passed = true;
            int cases = 0;
            foreach (var size in new[] { new Vector2Int(2560, 1440), new Vector2Int(1280, 720), new Vector2Int(960, 540) })
            {
                Screen.SetResolution(size.x, size.y, FullScreenMode.Windowed);
                yield return new WaitForSecondsRealtime(0.6f);
                // State 0 has the boss centered, so the hero is hidden. States 1 and 2 have it
                // aside. State 3 centers it again, hiding the hero once more.
                for (int state = 0; state < 4; state++)
                {
                    bool aside = state == 1 || state == 2;
                    boss.transform.position = aside ? new Vector3(11f, 0f, -0.8f) : new Vector3(0f, 0f, -0.8f);
                    // State 1 reads on the first frame after the boss moves, still inside the
                    // clear-sight hold. State 2 adds 0.3 seconds of real time so the hold has run
                    // out.
                    if (state == 2) yield return new WaitForSecondsRealtime(0.3f);
                    yield return null;
                    yield return new WaitForEndOfFrame();
                    // During the hold, the full local badge must show without the occlusion
                    // locator. After the hold, neither may show. While hidden, the occlusion
                    // locator must be ready and the local badge suppressed.
                    bool good = state == 1
                        ? hud.LocalPlayerVisible && !ui.LocalHeroOcclusionLocatorActive && !hud.DevelopmentLocalBadgeSuppressed &&
                          hud.DevelopmentValidateLayout(out _, out _, out _)
                        : state == 2
                            ? !hud.LocalPlayerVisible && !ui.LocalHeroOcclusionLocatorActive
                            : hud.LocalPlayerVisible && ui.DevelopmentLocalHeroOcclusionLocatorReady && hud.DevelopmentLocalBadgeSuppressed;
                    good &= Screen.width == size.x && Screen.height == size.y;
                    passed &= good;
                    cases++;
                    string path = Capture($"LocatorTransition-{size.x}-{state}.png");
                    Debug.Log($"[LocatorTransitionCase] size={Screen.width}x{Screen.height} state={state} localVisible={hud.LocalPlayerVisible} occlusionLocator={ui.LocalHeroOcclusionLocatorActive} badgeSuppressed={hud.DevelopmentLocalBadgeSuppressed} passed={good} path={path}");
                }
            }
            Debug.Log($"[LocatorTransitionsProbe] cases={cases}/12 passed={passed} stagedBoss=True");
            Application.Quit(passed && cases == 12 ? 0 : 71);
        }

        /// <summary>
        /// A boss target on each party member in turn must read as Korean both on its world badge
        /// and on the locator badge it folds into. With locale set, every language is checked the
        /// same way and the starting language is restored.
        /// </summary>
        private IEnumerator RunTargetBadgeKorean(AscentGame game, EnemyAgent boss, ProtectedCharacterLocatorHud hud, bool locale = false)
        {
            bool passed = true;
            int cases = 0;
            // The starting language is saved so it can be selected again after the loops.
            GameLanguage original = GameLocalization.Current;
            var languages = locale
                ? new[] { GameLanguage.Korean, GameLanguage.English, GameLanguage.Japanese, GameLanguage.Spanish }
                : new[] { GameLocalization.Current };
            // A Component array lets the player and both companions share one loop. Index 0 is the
            // local hero.
            var actors = new Component[] { game.Player, game.Companions[0], game.Companions[1] };
            game.Companions[0].RestoreCheckpoint(1f, false);
            game.Companions[1].RestoreCheckpoint(1f, false);
            // Companions stand at ±2.5 and the boss is parked aside, so every actor is in clear
            // sight.
            game.Companions[0].transform.position = new Vector3(-2.5f, 0f, 1.8f);
            game.Companions[1].transform.position = new Vector3(2.5f, 0f, 1.8f);
            // In clear sight the target alone brings up the locator badge.
            boss.transform.position = new Vector3(11f, 0f, -0.8f);
            foreach (var language in languages)
            foreach (var size in new[] { new Vector2Int(2560, 1440), new Vector2Int(1280, 720), new Vector2Int(960, 540) })
            for (int index = 0; index < actors.Length; index++)
            {
                GameLocalization.Select(language, false);
                Screen.SetResolution(size.x, size.y, FullScreenMode.Windowed);
                yield return new WaitForSecondsRealtime(0.6f);
                Transform actor = actors[index].transform;
                HeroRoleId role = actors[index].GetComponent<CharacterVisual>().RoleId;
                // Only index 0 is shown as the local target. Each marker is released at the end of
                // its case, so exactly one merged target is expected.
                var marker = BossFissureTargetIndicator.Show(actor.position, boss.BossPhase, actor, role, index == 0);
                yield return null;
                yield return new WaitForEndOfFrame();
                bool overhead = locale
                    ? marker.DevelopmentOverheadLocaleReady(role, $"locale-{GameLocalization.Code(language)}-{size.x}")
                    : marker.DevelopmentOverheadKoreanReady(role);
                // Only the merged readout is checked against the boss-target text. The overhead
                // check uses the locale or Korean readout.
                bool merged = hud.MergedTargetCount == 1 && hud.DevelopmentTargetBadgeMergedReadout(actor, "보스 표적");
                bool good = Screen.width == size.x && Screen.height == size.y && overhead && merged;
                passed &= good;
                cases++;
                string path = Capture($"TargetBadge-{GameLocalization.Code(language)}-{size.x}-{role}.png");
                Debug.Log($"[TargetBadgeKoreanCase] language={GameLocalization.Code(language)} size={Screen.width}x{Screen.height} role={role} local={index == 0} overhead={overhead} merged={merged} passed={good} path={path}");
                marker.Release();
                yield return null;
            }
            GameLocalization.Select(original, false);
            game.Companions[0].transform.position = new Vector3(7f, 0f, 2f);
            game.Companions[1].transform.position = new Vector3(7f, 0f, 2f);
            // The expected count is 3 sizes × 3 actors for each language.
            Debug.Log($"[TargetBadgeKoreanProbe] cases={cases}/{9 * languages.Length} passed={passed} locale={locale} injectedTarget=True naturalCombat=False");
            Application.Quit(passed && cases == 9 * languages.Length ? 0 : 71);
        }

        /// <summary>
        /// A boss target off screen, on the hero and on each companion in turn, must raise the
        /// Korean boss target card with the wording for a local or a teammate target.
        /// </summary>
        private IEnumerator RunBossTargetKorean(AscentGame game)
        {
            var ui = FindFirstObjectByType<AscentWorldUi>();
            bool passed = true;
            int cases = 0;
            // Uses the settlement boss's phase when there is one, and phase 1 otherwise.
            int phase = game.SettlementBoss != null ? game.SettlementBoss.BossPhase : 1;
            var actors = new Component[] { game.Player, game.Companions[0], game.Companions[1] };
            foreach (var size in new[] { new Vector2Int(2560, 1440), new Vector2Int(1280, 720), new Vector2Int(960, 540) })
            for (int index = 0; index < actors.Length; index++)
            {
                Screen.SetResolution(size.x, size.y, FullScreenMode.Windowed);
                yield return new WaitForSecondsRealtime(0.6f);
                Transform actor = actors[index].transform;
                HeroRoleId role = actors[index].GetComponent<CharacterVisual>().RoleId;
                bool local = index == 0;
                // The actor's position is saved and restored after each case, so moving it off
                // screen does not leak into the next case.
                Vector3 saved = actor.position;
                // 20 units to the side is past the right edge of the staged view.
                actor.position = new Vector3(20f, 0f, 1.8f);
                var marker = BossFissureTargetIndicator.Show(actor.position, phase, actor, role, local);
                yield return null;
                yield return new WaitForEndOfFrame();
                bool good = Screen.width == size.x && Screen.height == size.y &&
                    ui.BossTargetIndicatorActive && ui.DevelopmentBossTargetKoreanReady(role, local);
                passed &= good;
                cases++;
                string path = Capture($"BossTargetKorean-{size.x}-{role}-{(local ? "Local" : "Ally")}.png");
                Debug.Log($"[BossTargetKoreanCase] size={Screen.width}x{Screen.height} role={role} local={local} active={ui.BossTargetIndicatorActive} passed={good} path={path}");
                marker.Release();
                actor.position = saved;
                yield return null;
            }
            Debug.Log($"[BossTargetKoreanProbe] cases={cases}/9 passed={passed} injectedTarget=True naturalCombat=False");
            Application.Quit(passed && cases == 9 ? 0 : 71);
        }

        /// <summary>
        /// Four boss rune lanes stand on screen while both companions show a status overhead. The
        /// lanes must stay Korean and readable, and the statuses separated and clear of the lane
        /// guidance, at three sizes.
        /// </summary>
        private IEnumerator RunRuneLaneCompanionStatus(AscentGame game)
        {
            var ui = FindFirstObjectByType<AscentWorldUi>();
            var first = game.Companions[0];
            var second = game.Companions[1];
            EnemyAgent boss = game.SettlementBoss;
            // The boss, when present, is parked aside so the companions stay in clear sight and
            // their statuses draw overhead.
            if (boss != null) boss.transform.position = new Vector3(11f, 0f, -0.8f);
            bool passed = true;
            int cases = 0;
            foreach (var size in new[] { new Vector2Int(2560, 1440), new Vector2Int(1280, 720), new Vector2Int(960, 540) })
            {
                Screen.SetResolution(size.x, size.y, FullScreenMode.Windowed);
                yield return new WaitForSecondsRealtime(0.6f);
                // 0.55 health on the first companion and a party shield on the second give two
                // overhead statuses. The companions stand 4 units apart.
                first.RestoreCheckpoint(0.55f, false);
                second.RestoreCheckpoint(1f, false);
                second.GrantPartyShield(4f);
                first.transform.position = new Vector3(-2f, 0f, 1.8f);
                second.transform.position = new Vector3(2f, 0f, 1.8f);
                var markers = new EnemyAttackTelegraph[4];
                for (int i = 0; i < markers.Length; i++)
                {
                    // The lanes fan around +x and start 20 units to the right. Roles 0, 1, 2, 2
                    // with index 3 as Pressure make three target lanes and one pressure lane.
                    var heading = Quaternion.Euler(0f, (i - 1.5f) * 8f, 0f) * Vector3.right;
                    markers[i] = EnemyAttackTelegraph.ShowLine(
                        Vector3.right * 20f,
                        heading,
                        9f,
                        .6f,
                        Color.white,
                        "[LINE >>>]",
                        5)
                    .ConfigureBossRuneLane(
                        i == 3 ? BossRuneLaneKind.Pressure : BossRuneLaneKind.Target,
                        (HeroRoleId)Mathf.Min(i, 2));
                    markers[i].SetProgress(.5f);
                }
                yield return null;
                yield return new WaitForEndOfFrame();
                bool lanes = ui.DevelopmentRuneLaneKoreanReady(3, 1);
                int statusCount = ui.DevelopmentVisibleCompanionStatusCount;
                // Both statuses must show, be separated, meet the contrast check, and stay clear
                // of edge guidance. The overlap counts are only produced and not used afterwards.
                bool statuses = statusCount == 2 && ui.DevelopmentCompanionLabelsSeparated(2, out int overlaps) &&
                    ui.DevelopmentCompanionStatusContrastReady &&
                    ui.DevelopmentCompanionLabelsAvoidEdgeGuidance(out int edgeOverlaps);
                string path = Capture($"RuneLaneCompanionStatus-{size.x}.png");
                foreach (var marker in markers) marker.Release();
                yield return null;
                yield return new WaitForEndOfFrame();
                // After the lanes are released, both lane counts must be zero while both statuses
                // remain, because only the lanes were removed.
                bool cleared = ui.DevelopmentRuneLaneKoreanReady(0, 0) && ui.DevelopmentVisibleCompanionStatusCount == 2;
                bool good = Screen.width == size.x && Screen.height == size.y && lanes && statuses && cleared;
                passed &= good;
                cases++;
                Debug.Log($"[RuneLaneCompanionStatusCase] size={Screen.width}x{Screen.height} lanes={lanes} statuses={statuses}:{statusCount} cleared={cleared} passed={good} path={path}");
            }
            // Stands both companions back up at full health, so later probes start without their
            // statuses.
            first.RestoreCheckpoint(1f, false);
            second.RestoreCheckpoint(1f, false);
            Debug.Log($"[RuneLaneCompanionStatusProbe] cases={cases}/3 passed={passed} injectedFourLaneFixture=True naturalCombat=False");
            Application.Quit(passed && cases == 3 ? 0 : 71);
        }
    }
}
