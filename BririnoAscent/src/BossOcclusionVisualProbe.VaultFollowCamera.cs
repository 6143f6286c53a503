/*
 * Runs a scripted visual check of the follow camera against a vault-slam enemy whose warning is
 * held between the camera and the hero, then quits with exit code 0 on pass or 71 on failure. The
 * coroutine freezes every other actor, spawns and pins the vault enemy, steps the hero through
 * four positions and samples camera tracking, the held warning, near-lens occlusion, distance to
 * the enemy and two fade values before a screenshot at each. Two optional command-line flags add a
 * room-transition sweep and an arrival-focus sweep, which feed the same accumulators plus their
 * own pass flags. Everything folds into one logged verdict with the screenshot paths.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Bririno.Ascent
{
    public sealed partial class BossOcclusionVisualProbe : MonoBehaviour
    {
        /// <summary>
        /// Setup failures quit at once with code 71, the same code as a failed check, so an outside
        /// runner sees every failure the same way.
        /// </summary>
        private IEnumerator RunVaultFollowCamera(AscentGame game, EnemyAgent boss, Camera camera, FollowCamera rig)
        {
            if (rig == null || !rig.enabled)
            {
                Debug.LogError("[VaultFollowCamera] rig missing passed=False");
                Application.Quit(71);
                yield break;
            }
            // Disabling the player's component keeps its own logic from moving the hero, so only
            // the positions written below decide where it stands.
            game.Player.enabled = false;
            foreach (CoopCompanion ally in game.Companions)
                if (ally != null)
                {
                    ally.enabled = false;
                    // Companions are parked off to the side so they don't stand between the camera
                    // and the hero.
                    ally.transform.position = new Vector3(7f, 0f, 2f);
                }
            foreach (EnemyAgent enemy in game.Enemies)
                if (enemy != null)
                {
                    enemy.DevelopmentSetInvulnerable();
                    enemy.enabled = false;
                }
            // The boss is moved well away from the test area along x.
            boss.transform.position = new Vector3(20f, 0f, 0f);
            yield return new WaitForSecondsRealtime(2.2f);
            // A null spawn means there is nothing to measure, so the run quits before any
            // sampling.
            EnemyAgent vault = game.DevelopmentSpawnWarningEnemy(NetworkEnemyAction.VaultSlam);
            if (vault == null)
            {
                Debug.LogError("[VaultFollowCamera] spawn failed passed=False");
                Application.Quit(71);
                yield break;
            }
            vault.DevelopmentSetInvulnerable();
            // With the hero at z 1.8 and the expected camera offset of -9.2 on z, the camera sits
            // near z -7.4, so the enemy at z -0.8 lies between the camera and the hero.
            vault.transform.position = new Vector3(0f, 0f, -0.8f);
            // One frame passes after placement before the timing hold and the disable.
            yield return null;
            vault.DevelopmentHoldTimingProbe();
            vault.enabled = false;
            EnemyVisual visual = vault.GetComponent<EnemyVisual>();
            if (visual == null)
            {
                Debug.LogError("[VaultFollowCamera] visual missing passed=False");
                Application.Quit(71);
                yield break;
            }
            visual.DevelopmentEnterCombatIdle();
            game.Player.transform.position = new Vector3(0f, 0f, 1.8f);
            // 120 frames let the camera settle on the hero before the enemy is primed and sampling
            // starts.
            for (int frame = 0; frame < 120; frame++)
                yield return null;
            // The result is checked in the final verdict, not here, so a failed prime still gets
            // sampled and logged.
            bool primed = vault.DevelopmentPrimeSpecialistSkillProbe();
            bool cameraTracked = true;
            bool warningHeld = true;
            bool anyBlocked = false;
            // The fade minima start at 1 and only fall. The pass rule needs both to stay at or
            // above 0.95 over every sample.
            float minimumBody = 1f;
            float minimumPeripheral = 1f;
            float minimumDistance = float.MaxValue;
            int rayBlockedSamples = 0;
            List<string> paths = new List<string>();
            // The hero returns to its first spot at the end, so the camera is sampled again after
            // moving forward and sideways.
            Vector3[] positions = new[]
            {
                new Vector3(0f, 0f, 1.8f),
                new Vector3(0f, 0f, 3.8f),
                new Vector3(2f, 0f, 1.8f),
                new Vector3(0f, 0f, 1.8f)
            };
            for (int point = 0; point < positions.Length; point++)
            {
                game.Player.transform.position = positions[point];
                // 90 frames per point let the follow camera catch up before the sample.
                for (int frame = 0; frame < 90; frame++)
                    yield return null;
                // Example: hero at (0, 0, 1.8) gives an expected camera at (0, 8.2, -7.4). The
                // point counts as tracked when the camera is within 2.5 units of it.
                Vector3 expected = game.Player.transform.position + new Vector3(0f, 8.2f, -9.2f);
                float trackingError = Vector3.Distance(camera.transform.position, expected);
                cameraTracked &= trackingError < 2.5f;
                // The warning must still show the vault slam at every sample. One miss fails the
                // whole run.
                warningHeld &= vault.IsTelegraphingAttack && vault.CurrentWarningAction == NetworkEnemyAction.VaultSlam;
                Vector3 heroFocus = game.Player.GetComponent<CharacterVisual>().CenterVfxPosition;
                bool blocked = visual != null && visual.DevelopmentNearLensOccludesFocus(
                    camera.transform.position,
                    heroFocus);
                anyBlocked |= blocked;
                // Ray-blocked samples are only counted for the logs.
                bool bodyRayBlocked = VaultBodyRayBlocksFocus(vault, camera.transform.position,
                    heroFocus);
                if (bodyRayBlocked) rayBlockedSamples++;
                if (visual != null)
                    minimumDistance = Mathf.Min(minimumDistance, Vector3.Distance(
                        camera.transform.position, visual.CenterVfxPosition));
                minimumBody = Mathf.Min(minimumBody, VaultBodyOcclusionFade(vault));
                minimumPeripheral = Mathf.Min(minimumPeripheral, VaultPeripheralFade(vault));
                // Waiting for the end of the frame lets rendering finish before the screenshot is
                // taken.
                yield return new WaitForEndOfFrame();
                paths.Add(Capture(string.Format("VaultFollowCamera-{0:00}.png", point)));
                Debug.Log(string.Format(
                    "[VaultFollowCameraSample] point={0} target={1} camera={2} trackingError={3:0.000} nearLensBlocked={4} bodyRayBlocked={5} body={6:0.000} peripheral={7:0.000}",
                    point, positions[point], camera.transform.position, trackingError, blocked,
                    bodyRayBlocked, VaultBodyOcclusionFade(vault), VaultPeripheralFade(vault)));
            }
            bool roomTransitionPassed = true;
            // This sweep runs only when the flag is on the command line. Otherwise
            // roomTransitionPassed stays true.
            if (Array.IndexOf(Environment.GetCommandLineArgs(),
                "-ascentVaultRoomTransitionSmoke") >= 0)
            {
                Vector3 settledPosition = camera.transform.position;
                float greatestDisplacement = 0f;
                int transitionSamples = 0;
                CharacterVisual heroVisual = game.Player.GetComponent<CharacterVisual>();
                // The transition plays for 1.2 seconds and sampling runs for 1.5 seconds of real
                // time, so the camera has time to move away and come back.
                rig.PlayRoomTransition(1.2f);
                float startTime = Time.realtimeSinceStartup;
                while (Time.realtimeSinceStartup - startTime < 1.5f)
                {
                    yield return null;
                    transitionSamples++;
                    greatestDisplacement = Mathf.Max(greatestDisplacement,
                        Vector3.Distance(camera.transform.position, settledPosition));
                    warningHeld &= vault.IsTelegraphingAttack &&
                        vault.CurrentWarningAction == NetworkEnemyAction.VaultSlam;
                    anyBlocked |= visual != null && visual.DevelopmentNearLensOccludesFocus(
                        camera.transform.position, heroVisual.CenterVfxPosition);
                    if (VaultBodyRayBlocksFocus(vault, camera.transform.position,
                        heroVisual.CenterVfxPosition)) rayBlockedSamples++;
                    minimumBody = Mathf.Min(minimumBody, VaultBodyOcclusionFade(vault));
                    minimumPeripheral = Mathf.Min(minimumPeripheral, VaultPeripheralFade(vault));
                    if (visual != null) minimumDistance = Mathf.Min(minimumDistance,
                        Vector3.Distance(camera.transform.position, visual.CenterVfxPosition));
                    // The screenshot is taken only on the thirtieth sampled frame, early in the
                    // transition.
                    if (transitionSamples == 30)
                    {
                        yield return new WaitForEndOfFrame();
                        paths.Add(Capture("VaultRoomTransition-Mid.png"));
                    }
                }
                float returnError = Vector3.Distance(camera.transform.position, settledPosition);
                yield return new WaitForEndOfFrame();
                paths.Add(Capture("VaultRoomTransition-Returned.png"));
                // The sweep passes only with at least 30 frames, a move of at least 0.6 units away
                // from the settled spot, and a return to within 1.5 units of it.
                roomTransitionPassed = transitionSamples >= 30 &&
                    greatestDisplacement >= 0.6f && returnError <= 1.5f;
                Debug.Log(string.Format(
                    "[VaultRoomTransition] samples={0} greatestDisplacement={1:0.000} returnError={2:0.000} bodyRayBlockedSamples={3} warningHeld={4} body={5:0.000} peripheral={6:0.000} passed={7}",
                    transitionSamples, greatestDisplacement, returnError,
                    rayBlockedSamples, warningHeld, minimumBody, minimumPeripheral,
                    roomTransitionPassed));
            }
            bool arrivalPassed = true;
            if (Array.IndexOf(Environment.GetCommandLineArgs(),
                "-ascentVaultArrivalCameraSmoke") >= 0)
            {
                // The timing hold is set again before this sweep, with one frame passing before
                // the settled camera position is read.
                vault.DevelopmentHoldTimingProbe();
                yield return null;
                Vector3 settledPosition = camera.transform.position;
                float greatestDisplacement = 0f;
                int samples = 0;
                bool focusActive = false;
                bool heroVisible = true;
                bool vaultVisible = true;
                CharacterVisual heroVisual = game.Player.GetComponent<CharacterVisual>();
                // The focus point is 1.05 units above the enemy's base, with a duration of 1.15
                // seconds inside the 1.5-second sampling window.
                CombatCameraFeedback.PlaySpecialistArrivalFocus(vault.transform.position +
                    Vector3.up * 1.05f, 1.15f);
                float startTime = Time.realtimeSinceStartup;
                while (Time.realtimeSinceStartup - startTime < 1.5f)
                {
                    yield return null;
                    samples++;
                    // It is enough for the focus to be active on any one frame.
                    focusActive |= CombatCameraFeedback.SpecialistArrivalFocusActive;
                    greatestDisplacement = Mathf.Max(greatestDisplacement,
                        Vector3.Distance(camera.transform.position, settledPosition));
                    // Both targets must stay in front of the camera (z greater than 0) and inside
                    // the middle of the viewport, from 0.05 to 0.95 on both axes, on every frame.
                    // Example: a viewport x of 0.97 makes that visibility flag false for the rest
                    // of the run.
                    Vector3 heroPoint = camera.WorldToViewportPoint(heroVisual.CenterVfxPosition);
                    Vector3 vaultPoint = camera.WorldToViewportPoint(visual.CenterVfxPosition);
                    heroVisible &= heroPoint.z > 0f && heroPoint.x >= 0.05f &&
                        heroPoint.x <= 0.95f && heroPoint.y >= 0.05f && heroPoint.y <= 0.95f;
                    vaultVisible &= vaultPoint.z > 0f && vaultPoint.x >= 0.05f &&
                        vaultPoint.x <= 0.95f && vaultPoint.y >= 0.05f && vaultPoint.y <= 0.95f;
                    if (samples == 30)
                    {
                        yield return new WaitForEndOfFrame();
                        paths.Add(Capture("VaultArrivalCamera-Mid.png"));
                    }
                }
                float returnError = Vector3.Distance(camera.transform.position, settledPosition);
                yield return new WaitForEndOfFrame();
                paths.Add(Capture("VaultArrivalCamera-Returned.png"));
                // The arrival focus needs only a 0.1-unit camera move, a smaller threshold than
                // the room transition's 0.6.
                arrivalPassed = samples >= 30 && focusActive && greatestDisplacement >= 0.1f &&
                    returnError <= 1.5f && heroVisible && vaultVisible;
                Debug.Log(string.Format(
                    "[VaultArrivalCamera] samples={0} focusActive={1} greatestDisplacement={2:0.000} returnError={3:0.000} heroVisible={4} vaultVisible={5} passed={6}",
                    samples, focusActive, greatestDisplacement, returnError,
                    heroVisible, vaultVisible, arrivalPassed));
            }
            // The verdict also needs the closest camera-to-enemy distance, over all samples from
            // both phases, to stay above 2.5 units.
            bool passed = primed && cameraTracked && warningHeld && roomTransitionPassed &&
                arrivalPassed &&
                visual != null && !anyBlocked && minimumDistance > 2.5f &&
                minimumBody >= 0.95f && minimumPeripheral >= 0.95f;
            Debug.Log(string.Format(
                "[VaultFollowCamera] rigActive={0} scriptedHeroMovement=True primed={1} tracked={2} warningHeld={3} nearLensBlocked={4} bodyRayBlockedSamples={5} minimumDistance={6:0.000} minimumBody={7:0.000} minimumPeripheral={8:0.000} paths={9} passed={10}",
                rig.enabled, primed, cameraTracked, warningHeld, anyBlocked,
                rayBlockedSamples,
                minimumDistance, minimumBody, minimumPeripheral,
                string.Join("|", paths), passed));
            // The exit code carries the verdict to whatever launched the player: 0 on pass, 71 on
            // failure.
            Application.Quit(passed ? 0 : 71);
        }
    }
}
