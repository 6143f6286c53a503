/*
 * Runs a development visual probe as a coroutine: it waits for the hero intro, boss presentation
 * and room transitions to settle, then finds the main camera, the player hero, the first boss
 * enemy and the locator HUD. Command-line switches pick one scenario, and the first matching
 * switch wins. Each switch branch runs its own sub-probe, resolution change or static check set
 * and then ends the coroutine, often quitting with 0 on success and 71 otherwise. When no switch
 * matches, a fixed staging puts the boss between camera and hero and checks occlusion, locator
 * visibility and unchanged combat state, then chains many sub-probes whose pass flags feed one
 * exit code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Unity.Netcode;

namespace Bririno.Ascent
{
    public sealed partial class BossOcclusionVisualProbe : MonoBehaviour
    {
        /// <summary>
        /// Order matters: the vault camera switches are tested before the staging freezes the rig
        /// and moves actors, and every later branch runs on that staged scene. Each branch ends
        /// with yield break, so at most one branch runs per launch. If two switches are given, only
        /// the one tested first runs; for example -ascentRescuePrioritySmoke with
        /// -ascentRevivePromptSmoke runs only the rescue priority probe.
        /// </summary>
        IEnumerator Run(AscentGame game)
        {
            // Read before anything else so the 1080p window is in place before the scene settles
            // and before any later size-dependent branch runs.
            string[] preLaunchArgs = Environment.GetCommandLineArgs();
            if (Array.IndexOf(preLaunchArgs, "-ascentOcclusion1080") >= 0)
            {
                // SetResolution takes effect on a later frame, so the half-second real-time wait
                // that follows lets the new size apply before anything reads Screen.width or
                // Screen.height.
                Screen.SetResolution(1920, 1080, FullScreenMode.Windowed);
                yield return new WaitForSecondsRealtime(0.5f);
            }
            // One frame lets the scene finish its start-up before the game's intro and transition
            // flags are read.
            yield return null;
            // Caps the settle wait at 18 real seconds; if the cap is hit the probe goes on even
            // while an intro or transition is still playing. For example, a start at 3 s gives a
            // deadline of 21 s.
            float deadline = Time.realtimeSinceStartup + 18;
            while ((game.IsHeroIntroPlaying || game.IsBossPresentationPlaying || game.IsRoomTransitioning)
                   && Time.realtimeSinceStartup < deadline)
                yield return null;
            // Extra half second of real time so effects and HUD left over from the intro or
            // transition fade before anything is measured.
            yield return new WaitForSecondsRealtime(0.5f);
            Camera camera = Camera.main;
            PlayerHero hero = game.Player;
            EnemyAgent boss = null;
            // Takes the first non-null enemy flagged IsBoss, in the order game.Enemies yields
            // them; any later bosses are ignored.
            foreach (EnemyAgent enemy in game.Enemies)
                if (enemy != null && enemy.IsBoss) { boss = enemy; break; }
            ProtectedCharacterLocatorHud hud = FindFirstObjectByType<ProtectedCharacterLocatorHud>();
            // Any missing piece ends the run with exit code 71 before any actor has been moved or
            // disabled.
            if (camera == null || hero == null || boss == null || hud == null)
            {
                Debug.LogError("[BossOcclusionVisualProbe] setup missing");
                Application.Quit(71);
                yield break;
            }
            // The follow rig may be null; the vault branch and later sub-probes receive it as it
            // is, and the disable below checks for null first.
            FollowCamera rig = camera.GetComponent<FollowCamera>();
            string[] commandLine = Environment.GetCommandLineArgs();
            // Any of the three vault camera switches goes to one shared routine, before the
            // staging, so the camera still follows live play.
            if (Array.IndexOf(commandLine, "-ascentVaultFollowCameraSmoke") >= 0
                || Array.IndexOf(commandLine, "-ascentVaultRoomTransitionSmoke") >= 0
                || Array.IndexOf(commandLine, "-ascentVaultArrivalCameraSmoke") >= 0)
            {
                yield return RunVaultFollowCamera(game, boss, camera, rig);
                yield break;
            }
            // Freezes the scene: with the rig off, the fixed camera pose set below is not
            // overwritten, and with the hero off it no longer reads input or moves.
            if (rig != null) rig.enabled = false;
            hero.enabled = false;
            foreach (CoopCompanion ally in game.Companions)
                if (ally != null) { ally.enabled = false; ally.transform.position = new Vector3(7, 0, 2); }
            foreach (EnemyAgent enemy in game.Enemies)
                if (enemy != null) { enemy.DevelopmentSetInvulnerable(); enemy.enabled = false; }
            // Fixed pose: camera at (0,6,-10) aimed at (0,1,0) with a 50 degree field of view.
            // With the boss at z=-0.8 and the hero at z=1.8, both on x=0, the boss sits on the
            // sight line between camera and hero.
            camera.transform.position = new Vector3(0, 6, -10);
            camera.transform.LookAt(new Vector3(0, 1, 0));
            camera.fieldOfView = 50;
            boss.transform.position = new Vector3(0, 0, -0.8f);
            // Both boss and hero face Vector3.back, toward the camera, so their front sides are
            // the ones on screen.
            boss.transform.forward = Vector3.back;
            hero.transform.position = new Vector3(0, 0, 1.8f);
            hero.transform.forward = Vector3.back;
            // Primes the boss with BossPulse timing, then disables it so the warning stays held.
            // The default path later requires CurrentWarningAction == BossPulse and
            // IsTelegraphingAttack.
            boss.DevelopmentPrimeBossActionTimingProbe(NetworkEnemyAction.BossPulse);
            boss.enabled = false;
            commandLine = Environment.GetCommandLineArgs();
            // Either sweep audio switch sends the run into the audio branch; if both are given,
            // the revision routine runs instead of the source routine.
            bool sweepAudioSource = Array.IndexOf(commandLine, "-ascentSweepAudioSourceSmoke") >= 0
                || Array.IndexOf(commandLine, "-ascentSweepAudioRevisionSmoke") >= 0;
            if (sweepAudioSource)
            {
                // The audio sweeps need DevelopmentStorageScope.ManualPlayReview; without it the
                // run quits with 71 at once and runs nothing.
                if (!DevelopmentStorageScope.ManualPlayReview)
                {
                    Application.Quit(71);
                    yield break;
                }
                // The compact flag drops the window to 960x540 before the sweep, with the same 0.6
                // s real-time settle used by the other resize steps.
                if (Array.IndexOf(commandLine, "-ascentCommonWarningCompact") >= 0)
                {
                    Screen.SetResolution(960, 540, FullScreenMode.Windowed);
                    yield return new WaitForSecondsRealtime(0.6f);
                }
                if (Array.IndexOf(commandLine, "-ascentSweepAudioRevisionSmoke") >= 0)
                    yield return RunSweepAudioRevisions(game, boss);
                else yield return RunSweepAudioSources(game, boss);
                yield break;
            }
            if (Array.IndexOf(commandLine, "-ascentCompactStatusSmoke") >= 0)
            {
                // The 720 flag selects 1280x720; otherwise the compact status test uses 960x540.
                Vector2Int size = Array.IndexOf(commandLine, "-ascentCompactStatus720")
                    >= 0 ? new Vector2Int(1280, 720) : new Vector2Int(960, 540);
                Screen.SetResolution(size.x, size.y, FullScreenMode.Windowed);
                yield return new WaitForSecondsRealtime(0.6f);
                yield return RunStatusText();
                // The run passes only if the status text passed and the window really took the
                // requested size, so a window that could not resize fails even with good text.
                Application.Quit(statusTextPassed && Screen.width == size.x && Screen.height == size.y ? 0 : 71);
                yield break;
            }
            if (Array.IndexOf(commandLine, "-ascentRescuePrioritySmoke") >= 0)
            {
                // From here on, most branches hand control to a sub-probe that takes care of its
                // own result and exit; this branch only ends the coroutine.
                yield return RunRescuePriority(game);
                yield break;
            }
            if (Array.IndexOf(commandLine, "-ascentRevivePromptSmoke") >= 0)
            {
                yield return RevivePromptProbe(game);
                // Unlike its neighbours, the revive prompt branch sets the exit code here from the
                // revivePromptPassed field that the probe fills in.
                Application.Quit(revivePromptPassed ? 0 : 71);
                yield break;
            }
            if (Array.IndexOf(commandLine, "-ascentRescueBoundarySmoke") >= 0)
            {
                yield return RunRescueBoundary(game);
                yield break;
            }
            if (Array.IndexOf(commandLine, "-ascentRescueReadableSmoke") >= 0)
            {
                yield return RunRescueReadable(game, boss, hud);
                yield break;
            }
            if (Array.IndexOf(commandLine, "-ascentPartyCommandKoreanSmoke") >= 0)
            {
                yield return RunPartyCommandKorean(game, hud);
                yield break;
            }
            if (Array.IndexOf(commandLine, "-ascentRuneLaneKoreanSmoke") >= 0)
            {
                // The same routine serves the Korean and locale rune lane switches; false runs the
                // Korean case and the locale switch below passes true.
                yield return RunRuneLaneKorean(false);
                yield break;
            }
            if (Array.IndexOf(commandLine, "-ascentRuneLaneLocaleSmoke") >= 0)
            {
                yield return RunRuneLaneKorean(true);
                yield break;
            }
            if (Array.IndexOf(commandLine, "-ascentRuneLaneCompanionStatusSmoke") >= 0)
            {
                yield return RunRuneLaneCompanionStatus(game);
                yield break;
            }
            if (Array.IndexOf(commandLine, "-ascentTargetBadgeKoreanSmoke") >= 0)
            {
                yield return RunTargetBadgeKorean(game, boss, hud);
                yield break;
            }
            if (Array.IndexOf(commandLine, "-ascentTargetBadgeLocaleSmoke") >= 0)
            {
                // The extra true argument turns the Korean target badge routine into its locale
                // variant; the Korean switch above uses the default.
                yield return RunTargetBadgeKorean(game, boss, hud, true);
                yield break;
            }
            if (Array.IndexOf(commandLine, "-ascentBossTargetKoreanSmoke") >= 0)
            {
                yield return RunBossTargetKorean(game);
                yield break;
            }
            if (Array.IndexOf(commandLine, "-ascentLocatorTransitionsSmoke") >= 0)
            {
                yield return RunLocatorTransitions(game, boss, hud);
                yield break;
            }
            if (Array.IndexOf(commandLine, "-ascentCompanionCrowdingSmoke") >= 0)
            {
                // Runs the crowding probe at 2560x1440, 1280x720 and 960x540 in that order.
                // crowdingPassed is ANDed each round, so one failing size fails the whole run.
                bool crowdingPassed = true;
                foreach (Vector2Int size in new[] { new Vector2Int(2560, 1440), new Vector2Int(1280, 720), new Vector2Int(960, 540) })
                {
                    Screen.SetResolution(size.x, size.y, FullScreenMode.Windowed);
                    yield return new WaitForSecondsRealtime(0.6f);
                    yield return RunCompanionCrowding(game, boss, hud);
                    // companionCrowdingPassed is overwritten on each round, so it must be read
                    // here and in the log below, before the next size starts.
                    crowdingPassed &= companionCrowdingPassed && Screen.width == size.x && Screen.height == size.y;
                    // Screenshot named by width, for example Crowding-1280-Completed.png for the
                    // 1280x720 round.
                    Capture(string.Format("Crowding-{0}-Completed.png", size.x));
                    Debug.Log(string.Format("[CompanionCrowdingSize] size={0}x{1} passed={2}", Screen.width, Screen.height, companionCrowdingPassed));
                }
                Application.Quit(crowdingPassed ? 0 : 71);
                yield break;
            }
            if (Array.IndexOf(commandLine, "-ascentCompanionRouteRenderSmoke") >= 0)
            {
                // The fixture is given Capture as a callback so it can name and save its own
                // screenshots; its result is not checked here.
                yield return AscentWorldUi.DevelopmentRenderCompanionRouteFixture(name => Capture(name));
                yield break;
            }
            if (Array.IndexOf(commandLine, "-ascentCompanionMainRouteSmoke") >= 0)
            {
                if (!DevelopmentStorageScope.ManualPlayReview)
                {
                    Application.Quit(71);
                    yield break;
                }
                // The flag becomes true only when both static checks return without throwing; any
                // exception is logged and the run exits with 71.
                bool mainRoutePassed = false;
                try
                {
                    AscentWorldUi.DevelopmentTargetBackdropWriteChecks();
                    AscentWorldUi.DevelopmentCompanionMainRouteChecks();
                    mainRoutePassed = true;
                }
                catch (Exception error)
                {
                    Debug.LogException(error);
                }
                Application.Quit(mainRoutePassed ? 0 : 71);
                yield break;
            }
            if (Array.IndexOf(commandLine, "-ascentTargetWrappedSmoke") >= 0)
            {
                if (!DevelopmentStorageScope.ManualPlayReview)
                {
                    Application.Quit(71);
                    yield break;
                }
                // The caption checks gate the render: only when they all return without throwing
                // does the wrapped caption fixture render and capture.
                bool wrappedPassed = false;
                try
                {
                    AscentWorldUi.DevelopmentWrappedTargetCaptionChecks();
                    wrappedPassed = true;
                }
                catch (Exception error)
                {
                    Debug.LogException(error);
                }
                if (!wrappedPassed)
                {
                    Application.Quit(71);
                    yield break;
                }
                yield return AscentWorldUi.DevelopmentRenderWrappedTargetCaption(name => Capture(name));
                yield break;
            }
            if (Array.IndexOf(commandLine, "-ascentCompanionOriginFirstSafeRenderSmoke") >= 0)
            {
                if (!DevelopmentStorageScope.ManualPlayReview)
                {
                    Application.Quit(71);
                    yield break;
                }
                // This render branch has no static checks of its own; it only needs the manual
                // review scope.
                yield return AscentWorldUi.DevelopmentRenderCompanionOriginFirstSafeEndpoints(name => Capture(name));
                yield break;
            }
            if (Array.IndexOf(commandLine, "-ascentCompanionOriginPlacementSmoke") >= 0)
            {
                if (!DevelopmentStorageScope.ManualPlayReview)
                {
                    Application.Quit(71);
                    yield break;
                }
                // Runs 18 static checks in a fixed order; the first one that throws skips the
                // rest, and the exception is logged before the failure exit.
                bool placementPassed = false;
                try
                {
                    AscentWorldUi.DevelopmentCompanionEndpointPresenceChecks();
                    AscentWorldUi.DevelopmentCompanionOriginGeometryChecks();
                    AscentWorldUi.DevelopmentCompanionOriginSaturatedChecks();
                    AscentWorldUi.DevelopmentCompanionOriginSaturatedRefinementChecks();
                    AscentWorldUi.DevelopmentCompanionOriginFirstSafeEndpointChecks();
                    AscentWorldUi.DevelopmentCompanionOriginTextEndpointChecks();
                    AscentWorldUi.DevelopmentCompanionOriginFixedEndpointChecks();
                    AscentWorldUi.DevelopmentCompanionOriginGuideEndpointChecks();
                    AscentWorldUi.DevelopmentCompanionOriginHealthBarEndpointChecks();
                    AscentWorldUi.DevelopmentCompanionGuideEndpointChecks();
                    AscentWorldUi.DevelopmentCompanionHealthBarEndpointChecks();
                    AscentWorldUi.DevelopmentCompanionEndpointSnapshotChecks();
                    AscentWorldUi.DevelopmentCompanionFixedEndpointChecks();
                    AscentWorldUi.DevelopmentCompanionOriginCursorChecks();
                    AscentWorldUi.DevelopmentCompanionOriginPlacementChecks();
                    AscentWorldUi.DevelopmentCompanionOriginSnapshotChecks();
                    AscentWorldUi.DevelopmentCompanionOriginLazySnapshotChecks();
                    AscentWorldUi.DevelopmentCompanionOriginFollowChecks();
                    placementPassed = true;
                }
                catch (Exception error)
                {
                    Debug.LogException(error);
                }
                Application.Quit(placementPassed ? 0 : 71);
                yield break;
            }
            if (Array.IndexOf(commandLine, "-ascentCompanionOriginTextSmoke") >= 0)
            {
                if (!DevelopmentStorageScope.ManualPlayReview)
                {
                    Application.Quit(71);
                    yield break;
                }
                // Same edge fixture as the edge smoke branch below, but with true and without
                // running the geometry checks first.
                yield return AscentWorldUi.DevelopmentRenderCompanionOriginEdgeFixture(name => Capture(name), true);
                yield break;
            }
            if (Array.IndexOf(commandLine, "-ascentBossHudLayoutSmoke") >= 0)
            {
                yield return RunBossHudLayout(boss);
                yield break;
            }
            if (Array.IndexOf(commandLine, "-ascentCompanionOriginEdgeSmoke") >= 0)
            {
                if (!DevelopmentStorageScope.ManualPlayReview)
                {
                    Application.Quit(71);
                    yield break;
                }
                // Edge geometry and placement checks must both return without throwing before the
                // edge fixture renders, here with false.
                bool edgePassed = false;
                try
                {
                    AscentWorldUi.DevelopmentCompanionOriginEdgeGeometryChecks();
                    AscentWorldUi.DevelopmentCompanionOriginEdgePlacementChecks();
                    edgePassed = true;
                }
                catch (Exception error)
                {
                    Debug.LogException(error);
                }
                if (!edgePassed)
                {
                    Application.Quit(71);
                    yield break;
                }
                yield return AscentWorldUi.DevelopmentRenderCompanionOriginEdgeFixture(name => Capture(name), false);
                yield break;
            }
            if (Array.IndexOf(commandLine, "-ascentBossWarningLiveSmoke") >= 0)
            {
                // The live warning probe receives the follow rig, which was disabled during
                // staging and may be null.
                yield return PrismSweepWarningVisualSmoke(game, boss, rig);
                yield break;
            }
            if (Array.IndexOf(commandLine, "-ascentSweepLocaleSmoke") >= 0)
            {
                // The same optional compact 960x540 resize is repeated in several warning branches
                // before their probes run.
                if (Array.IndexOf(commandLine, "-ascentCommonWarningCompact") >= 0)
                {
                    Screen.SetResolution(960, 540, FullScreenMode.Windowed);
                    yield return new WaitForSecondsRealtime(0.6f);
                }
                yield return RunSweepLocale(game, boss);
                yield break;
            }
            if (Array.IndexOf(commandLine, "-ascentBossRuneContrastSmoke") >= 0)
            {
                yield return RunBossRuneContrastProbe(game, boss, rig);
                yield break;
            }
            if (Array.IndexOf(commandLine, "-ascentRuneOutcomeSmoke") >= 0)
            {
                yield return RuneOutcomeSmoke(game, rig);
                yield break;
            }
            // isolation . 다중 replica queue 종료는 호스트 기본 probe와 분리해 명시 인자로만 실행한다
            if (Array.IndexOf(commandLine, "-ascentRuneReplicaTerminationSmoke") >= 0)
            {
                yield return RuneReplicaTerminationProbe.Run(game);
                yield break;
            }
            // This probe is turned on by its own Enabled property, not by a switch tested here,
            // and it is checked after the replica switch, so that switch wins when both are set.
            if (RuneGroundLoopbackProbe.Enabled)
            {
                yield return RuneGroundLoopbackProbe.Run(game);
                yield break;
            }
            if (Array.IndexOf(commandLine, "-ascentRuneDownedSurvivalSmoke") >= 0)
            {
                // This branch and the nine below it all need the manual review scope and quit with
                // 71 without it.
                if (!DevelopmentStorageScope.ManualPlayReview)
                {
                    Application.Quit(71);
                    yield break;
                }
                yield return RuneDownedSurvivalSmoke(game);
                yield break;
            }
            if (Array.IndexOf(commandLine, "-ascentRetaliationHealingSmoke") >= 0)
            {
                if (!DevelopmentStorageScope.ManualPlayReview)
                {
                    Application.Quit(71);
                    yield break;
                }
                yield return RetaliationHealingProbe(game, boss, rig);
                yield break;
            }
            if (Array.IndexOf(commandLine, "-ascentMeleeDownedSurvivalSmoke") >= 0)
            {
                if (!DevelopmentStorageScope.ManualPlayReview)
                {
                    Application.Quit(71);
                    yield break;
                }
                yield return MeleeDownedSurvivalCase(game, boss);
                yield break;
            }
            if (Array.IndexOf(commandLine, "-ascentEventPrioritySmoke") >= 0)
            {
                if (!DevelopmentStorageScope.ManualPlayReview)
                {
                    Application.Quit(71);
                    yield break;
                }
                yield return RunEventPriority(game, boss);
                yield break;
            }
            if (Array.IndexOf(commandLine, "-ascentBossHandoffEventSmoke") >= 0)
            {
                if (!DevelopmentStorageScope.ManualPlayReview)
                {
                    Application.Quit(71);
                    yield break;
                }
                yield return RunBossHandoffEventProbe(game, boss);
                yield break;
            }
            if (Array.IndexOf(commandLine, "-ascentMeleeSurvivalSmoke") >= 0)
            {
                if (!DevelopmentStorageScope.ManualPlayReview)
                {
                    Application.Quit(71);
                    yield break;
                }
                yield return MeleeSurvivalCase(game, boss);
                yield break;
            }
            if (Array.IndexOf(commandLine, "-ascentDashBufferedReadoutSmoke") >= 0)
            {
                if (!DevelopmentStorageScope.ManualPlayReview)
                {
                    Application.Quit(71);
                    yield break;
                }
                yield return DashBufferedReadoutSmoke(game);
                yield break;
            }
            if (Array.IndexOf(commandLine, "-ascentDodgeBonusLayoutSmoke") >= 0)
            {
                if (!DevelopmentStorageScope.ManualPlayReview)
                {
                    Application.Quit(71);
                    yield break;
                }
                yield return RunDodgeBonusLayout(game);
                yield break;
            }
            if (Array.IndexOf(commandLine, "-ascentDodgeBonusExpirySmoke") >= 0)
            {
                if (!DevelopmentStorageScope.ManualPlayReview)
                {
                    Application.Quit(71);
                    yield break;
                }
                // The dodge bonus expiry case calls the two-argument Run overload with the follow
                // rig, not this coroutine again.
                yield return Run(game, rig);
                yield break;
            }
            if (Array.IndexOf(commandLine, "-ascentRuneProtectionSmoke") >= 0)
            {
                yield return RunRuneProtectionProbe(game, rig);
                yield break;
            }
            if (Array.IndexOf(commandLine, "-ascentSpecialistNearLensTransitionSmoke") >= 0)
            {
                // Chooses the near-lens action: Moonwell gives CorruptPool, else Vault gives
                // VaultSlam, else ChampionCross; Moonwell wins if both flags are given.
                NetworkEnemyAction action = Array.IndexOf(commandLine,
                    "-ascentNearLensMoonwell") >= 0 ? NetworkEnemyAction.CorruptPool :
                    Array.IndexOf(commandLine, "-ascentNearLensVault") >= 0
                        ? NetworkEnemyAction.VaultSlam : NetworkEnemyAction.ChampionCross;
                yield return RunSpecialistNearLensTransition(game, boss, camera, action);
                yield break;
            }
            if (Array.IndexOf(commandLine, "-ascentBossWarningCompassSmoke") >= 0)
            {
                if (Array.IndexOf(commandLine, "-ascentCommonWarningCompact") >= 0)
                {
                    Screen.SetResolution(960, 540, FullScreenMode.Windowed);
                    yield return new WaitForSecondsRealtime(0.6f);
                }
                // true selects the compass variant; the log marks the run as a held timing
                // fixture, not live combat, and the exit follows bossWarningPassed.
                yield return RunBossWarnings(game, boss, true);
                Debug.Log(string.Format("[BossWarningCompassSmoke] size={0}x{1} passed={2} heldTimingFixture=True actualCombat=False",
                    Screen.width, Screen.height, bossWarningPassed));
                Application.Quit(bossWarningPassed ? 0 : 71);
                yield break;
            }
            if (Array.IndexOf(commandLine, "-ascentWarningCompassSmoke") >= 0)
            {
                if (Array.IndexOf(commandLine, "-ascentCommonWarningCompact") >= 0)
                {
                    Screen.SetResolution(960, 540, FullScreenMode.Windowed);
                    yield return new WaitForSecondsRealtime(0.6f);
                }
                yield return RunCommonWarnings(game, true);
                Debug.Log(string.Format("[WarningCompassSmoke] size={0}x{1} passed={2} heldTimingFixture=True actualCombat=False",
                    Screen.width, Screen.height, commonWarningPassed));
                Application.Quit(commonWarningPassed ? 0 : 71);
                yield break;
            }
            if (Array.IndexOf(commandLine, "-ascentCommonWarningKoreanSmoke") >= 0)
            {
                if (Array.IndexOf(commandLine, "-ascentCommonWarningCompact") >= 0)
                {
                    Screen.SetResolution(960, 540, FullScreenMode.Windowed);
                    yield return new WaitForSecondsRealtime(0.6f);
                }
                // The Korean warning smoke runs common and boss warnings back to back, both with
                // false, and passes only if both flags are true.
                yield return RunCommonWarnings(game, false);
                yield return RunBossWarnings(game, boss, false);
                Debug.Log(string.Format("[CommonWarningKoreanSmoke] size={0}x{1} common={2} boss={3} passed={4}",
                    Screen.width, Screen.height, commonWarningPassed, bossWarningPassed,
                    commonWarningPassed && bossWarningPassed));
                Application.Quit(commonWarningPassed && bossWarningPassed ? 0 : 71);
                yield break;
            }
            if (Array.IndexOf(commandLine, "-ascentWarningResizeSmoke") >= 0)
            {
                // Always uses 1920x1080 for the resize warning probe; the compact flag is not read
                // in this branch.
                Screen.SetResolution(1920, 1080, FullScreenMode.Windowed);
                yield return new WaitForSecondsRealtime(0.6f);
                yield return RunWarningResize(game, camera);
                yield break;
            }
            if (Array.IndexOf(commandLine, "-ascentLongWarningMotionSmoke") >= 0)
            {
                if (Array.IndexOf(commandLine, "-ascentCommonWarningCompact") >= 0)
                {
                    Screen.SetResolution(960, 540, FullScreenMode.Windowed);
                    yield return new WaitForSecondsRealtime(0.6f);
                }
                yield return RunLongWarningMotion(game, camera);
                yield break;
            }
            bool warningStack = Array.IndexOf(commandLine, "-ascentOffscreenWarningStackSmoke") >= 0;
            bool warningMixed = Array.IndexOf(commandLine, "-ascentOffscreenWarningMixedSmoke") >= 0;
            bool warningLower = Array.IndexOf(commandLine, "-ascentOffscreenWarningLowerSmoke") >= 0;
            // Any of the three offscreen flags runs the threat probe; stack alone passes false for
            // both mixed and lower.
            if (warningStack || warningMixed || warningLower)
            {
                bool fourThree = Array.IndexOf(commandLine, "-ascentOffscreenWarningFourThree") >= 0;
                bool compact = Array.IndexOf(commandLine, "-ascentCommonWarningCompact") >= 0;
                // A 4:3 flag takes precedence over compact: 960x720 when both are set, 960x540 for
                // compact alone, and no resize if neither.
                if (fourThree || compact)
                {
                    Vector2Int size = fourThree ? new Vector2Int(960, 720)
                                    : new Vector2Int(960, 540);
                    Screen.SetResolution(size.x, size.y, FullScreenMode.Windowed);
                    yield return new WaitForSecondsRealtime(0.6f);
                }
                yield return OffscreenThreatProbe(game, warningMixed, warningLower);
                yield break;
            }
            // From here the default occlusion probe runs. Hero health, boss health fraction and
            // the held warning are saved first, so the end can show that none of the visibility
            // steps changed combat.
            CharacterVisual visual = hero.GetComponent<CharacterVisual>();
            EnemyVisual bossVisual = boss.GetComponent<EnemyVisual>();
            float health = hero.Health;
            float bossHealth = boss.HealthFraction;
            NetworkEnemyAction warning = boss.CurrentWarningAction;
            yield return new WaitForSecondsRealtime(0.25f);
            // Recomputes occlusion from the camera position. One frame plus end-of-frame follows
            // so the fade and HUD for that refresh are rendered before they are read.
            CameraOcclusionVisibility.Refresh(camera.transform.position);
            yield return null;
            yield return new WaitForEndOfFrame();
            // blocked is true when a protected enemy, here the boss, lies between the camera and
            // the hero's center effect point.
            bool blocked = EnemyVisual.ProtectedEnemyOccludes(camera.transform.position, visual.CenterVfxPosition);
            // The locator must be showing the local player and have the hero's role bit set; for
            // example RoleId 2 needs bit 1<<2, value 4, in VisibleRoleMask.
            bool locator = hud.LocalPlayerVisible && (hud.VisibleRoleMask & (1 << (int)visual.RoleId)) != 0;
            // The boss must stay fully shown (not attenuated, visibility at least 0.99) and still
            // be telegraphing BossPulse while it blocks the hero.
            bool intact = bossVisual != null && !bossVisual.ForegroundAttenuated && bossVisual.ForegroundVisibility >= 0.99f &&
                boss.IsTelegraphingAttack && warning == NetworkEnemyAction.BossPulse;
            // Capture returns the saved path, which goes into the summary log line below.
            string blockedPath = Capture("01-BossBlocked.png");
            // Checks that encounter HUD elements do not overlap; the overlap count is logged with
            // the screen size. It is part of the final exit but not of passed.
            bool encounterSeparated = FindFirstObjectByType<AscentWorldUi>()
                .DevelopmentEncounterHudSeparated(out int encounterOverlaps);
            Debug.Log(string.Format("[EncounterHudLayoutProbe] overlaps={0} size={1}x{2} passed={3}",
                encounterOverlaps, Screen.width, Screen.height, encounterSeparated));
            // Checks that encounter text fits its space; the clipped count is logged, and textFits
            // feeds only the final exit.
            bool textFits = FindFirstObjectByType<AscentWorldUi>()
                .DevelopmentEncounterTextFits(out int clippedText);
            Debug.Log(string.Format("[EncounterTextProbe] clipped={0} size={1}x{2} passed={3}",
                clippedText, Screen.width, Screen.height, textFits));
            // Moving the boss to x=11 takes it off the sight line; after a 0.22 s settle the view
            // must be clear and the locator hidden.
            boss.transform.position = new Vector3(11, 0, -0.8f);
            yield return new WaitForSecondsRealtime(0.22f);
            yield return null;
            yield return new WaitForEndOfFrame();
            // The locator is expected only while the hero is blocked, so clear sight requires both
            // no occlusion and no locator.
            bool cleared = !EnemyVisual.ProtectedEnemyOccludes(camera.transform.position, visual.CenterVfxPosition) && !hud.LocalPlayerVisible;
            string clearPath = Capture("02-ClearSight.png");
            // The boss goes back onto the sight line, but with the hero's visibility marker
            // disallowed the locator must stay hidden even though the hero is blocked.
            boss.transform.position = new Vector3(0, 0, -0.8f);
            visual.SetVisibilityMarkerAllowed(false);
            yield return null;
            yield return new WaitForEndOfFrame();
            bool hiddenSuppressed = !hud.LocalPlayerVisible;
            visual.SetVisibilityMarkerAllowed(true);
            // The marker is allowed again and the hero is moved 3 units behind the camera; the
            // locator must not show for a point behind the view.
            Vector3 savedPosition = hero.transform.position;
            hero.transform.position = camera.transform.position - camera.transform.forward * 3;
            yield return null;
            yield return new WaitForEndOfFrame();
            bool behindCameraSuppressed = !hud.LocalPlayerVisible;
            // Putting the hero back at the blocked spot must bring the locator back on screen.
            hero.transform.position = savedPosition;
            yield return null;
            yield return new WaitForEndOfFrame();
            bool reacquired = hud.LocalPlayerVisible;
            // Combat is unchanged when both health values stay within 0.001 of their saved values
            // and the held warning is the same action.
            bool unchanged = Mathf.Abs(hero.Health - health) < 0.001f &&
                Mathf.Abs(boss.HealthFraction - bossHealth) < 0.001f && boss.CurrentWarningAction == warning;
            string restoredPath = Capture("03-Reacquired.png");
            // passed covers only the occlusion and locator steps above; text fit and HUD
            // separation are combined with it at the final exit.
            bool passed = blocked && locator && intact && cleared && hiddenSuppressed &&
                behindCameraSuppressed && reacquired && unchanged;
            Debug.Log(string.Format("[BossOcclusionVisualProbe] blocked={0} locator={1} bossAndWarningIntact={2} clear={3} hiddenSuppressed={4} behindCameraSuppressed={5} reacquired={6} combatUnchanged={7} size={8}x{9} paths={10}|{11}|{12} passed={13}",
                blocked, locator, intact, cleared, hiddenSuppressed, behindCameraSuppressed, reacquired,
                unchanged, Screen.width, Screen.height, blockedPath, clearPath, restoredPath, passed));
            // Each chained sub-probe records its result in a field such as trioPassed or
            // targetMergePassed, which is read in the final exit.
            yield return RunTrio(game, camera, boss, hud);
            yield return RunTargetMerge(game, camera, boss, hud);
            yield return RunStatusMerge(game, boss, hud);
            yield return RevivePromptProbe(game);
            yield return RunRescueLayout(game, boss, hud);
            yield return RunCompanionCrowding(game, boss, hud);
            yield return RunLongEncounterText(boss);
            // Defaults to true, so the connection notice step counts as passed unless its capture
            // switch is present.
            bool connectionNoticePassed = true;
            if (Array.IndexOf(commandLine, "-ascentConnectionNoticeCapture") >= 0)
                yield return FindFirstObjectByType<AscentRuntimeUi>()
                    .DevelopmentCaptureConnectionNotices(
                        scenario => Capture(string.Format("16-ConnectionNotice-{0}.png", scenario)),
                        result => connectionNoticePassed = result);
            yield return RunStatusText();
            yield return RunPlayerRescueLabel(game);
            yield return RunCommonWarnings(game, false);
            yield return RunBossWarnings(game, boss, false);
            yield return RunBossStates(game, boss);
            // One last frame before quitting so the final captures and logs can finish.
            yield return null;
            // Exit 0 only when every flag is true; any single failing step, from this probe or a
            // chained one, gives 71.
            Application.Quit((passed && textFits && encounterSeparated && trioPassed && targetMergePassed &&
                statusMergePassed && revivePromptPassed && rescueLayoutPassed && companionCrowdingPassed &&
                longEncounterTextPassed && statusTextPassed && connectionNoticePassed && playerRescuePassed &&
                commonWarningPassed && bossWarningPassed && bossStatePassed) ? 0 : 71);
        }
    }
}
