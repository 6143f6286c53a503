/*
 * Runs two smoke tests on the game, and each one ends the application with an exit code that
 * reports pass or fail. The dash test sets a windowed resolution and queues one player dash. It
 * then samples 31 frames, saving PNGs through SaveDashFrame and logging positions. Before quitting
 * with 0 or 62, it checks the dash itself, the HUD, the hero locators, the camera follow, the
 * canvases and the screen size. The visibility test places a tinted cube between the camera and
 * each nearby character and refreshes CameraOcclusionVisibility for a short time. It then checks
 * that characters were highlighted, that cubes faded and that highlights clear after the cubes are
 * hidden, and quits with 0 or 13.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace Bririno.Ascent
{
public partial class AscentGame : MonoBehaviour
{
    /// <summary>
    /// use1080 selects 1920x1080 or 2560x1440, and the final check compares Screen against the same
    /// pair, so a resolution that did not take effect fails the run. The 3.2 second wait uses real
    /// time, so it does not depend on Time.timeScale.
    /// </summary>
    private System.Collections.IEnumerator Quality1080CameraSmokeCo(bool use1080)
    {
        Screen.SetResolution(use1080 ? 1920 : 2560, use1080 ? 1080 : 1440, FullScreenMode.Windowed);
        yield return new WaitForSecondsRealtime(3.2f);
        Camera camera = Camera.main;
        FollowCamera follow = camera != null ? camera.GetComponent<FollowCamera>() : null;
        AscentRuntimeUi runtimeUi = UnityEngine.Object.FindFirstObjectByType<AscentRuntimeUi>();
        Canvas[] canvases = UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None);
        string directory = Path.Combine(
            DevelopmentStorageScope.PersistentPath,
            "CombatCaptures",
            use1080 ? "BramDashCombat1080" : "BramDashCombat1440");
        Directory.CreateDirectory(directory);
        // These counts are taken before the dash. A pass needs at least one non-null enemy and one
        // enabled companion that is not downed, and the dash count must rise by exactly one from
        // initialDashes.
        int initialEnemies = Enemies.FindAll(enemy => enemy != null).Count;
        int initialCompanions = Companions.FindAll(companion =>
            companion != null && companion.isActiveAndEnabled &&
            !companion.IsDowned).Count;
        int initialDashes = Player != null ? Player.DashesUsed : -1;

        // Holds an upward virtual move for four frames and then clears it, so the dash is queued
        // with no move input held.
        if (Player != null) Player.SetVirtualMove(Vector2.up);
        for (int i = 0; i < 4; ++i) yield return null;
        if (Player != null) Player.SetVirtualMove(Vector2.zero);
        // ReadPixels must run after rendering, so every capture is preceded by WaitForEndOfFrame.
        yield return new WaitForEndOfFrame();

        int saved = 0;
        bool travel = false, recovery = false;
        if (SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null) SaveDashFrame(directory, "dash-before", ref saved);
        Player?.QueueVirtualDash();

        // i runs from 0 to 30 inclusive. Captures fall on i = 0, 3, …, 30, which gives 11 frames;
        // with dash-before that makes the 12 files the pass check expects on a real graphics
        // device.
        for (int i = 0; i <= 30; ++i)
        {
            yield return null;
            yield return new WaitForEndOfFrame();
            bool travelling = Player != null && Player.IsDashing;
            // travel latches once any frame shows the player dashing. recovery latches on a later
            // frame where dashing has stopped, so a dash that is still running after 31 frames
            // fails.
            travel |= travelling;
            recovery |= travel && !travelling;
            if (i % 3 == 0)
            {
                if (SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null) SaveDashFrame(directory, $"dash-{i:D2}", ref saved);
                Debug.Log($"[BramDashCombatFrame] frame={i} travel={travelling} " +
                    $"animation={Player?.DevelopmentDashAnimationActive ?? false} " +
                    $"player={(Player != null ? Player.transform.position : Vector3.zero):F2} " +
                    $"camera={(camera != null ? camera.transform.position : Vector3.zero):F2} " +
                    $"enemies={Enemies.FindAll(enemy => enemy != null).Count}");
            }
        }

        // clippedText stays -1 and hudFits stays false when no AscentRuntimeUi was found. A
        // missing UI also leaves coverage at -1, which is outside the allowed 0.04 to 0.12 range.
        int clippedText = -1;
        bool hudFits = runtimeUi != null &&
            runtimeUi.DevelopmentCombatStatusTextFits(out clippedText);
        float hudCoverage = runtimeUi?.DevelopmentCombatStatusCoverage ?? -1f;
        // Outside -batchmode, the player's locator must be ready with a heading error of at most
        // 1. In batchmode it must not be ready, because readiness has to equal this flag exactly.
        bool expectsHardwareLocator =
            !System.Array.Exists(Environment.GetCommandLineArgs(),
                argument => argument == "-batchmode");
        CharacterVisual playerVisual = Player != null ? Player.GetComponent<CharacterVisual>() : null;
        bool localLocatorReady = playerVisual?.LocalHeroLocatorReady ?? false;
        float localHeadingError = playerVisual?.LocalHeroLocatorHeadingError ?? -1f;
        // Companions must have no ready locator at all; any nonzero count fails the run.
        int companionLocators = 0;
        foreach (CoopCompanion companion in Companions)
            if (companion != null && companion.GetComponent<CharacterVisual>()?.LocalHeroLocatorReady == true)
                ++companionLocators;
        // Every clause must hold. The saved == 12 requirement is waived only on the Null graphics
        // device, where SaveDashFrame writes nothing.
        bool passed = Player != null && Player.Role.Id == HeroRoleId.Bram &&
            Player.DashesUsed == initialDashes + 1 &&
            travel && recovery &&
            initialEnemies > 0 && initialCompanions > 0 &&
            localLocatorReady == expectsHardwareLocator &&
            (!expectsHardwareLocator || localHeadingError <= 1f) &&
            companionLocators == 0 &&
            follow != null && follow.enabled &&
            Array.Exists(canvases, item => item != null &&
                item.gameObject.scene.IsValid() &&
                item.isActiveAndEnabled) &&
            hudFits &&
            hudCoverage is >= .04f and <= .12f &&
            Screen.width == (use1080 ? 1920 : 2560) &&
            Screen.height == (use1080 ? 1080 : 1440) &&
            (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null || saved == 12);
        Debug.Log($"[BramDashCombatCapture] passed={passed} dashes={initialDashes}->{Player?.DashesUsed ?? -1} " +
            $"travel={travel} recovery={recovery} enemies={initialEnemies} " +
            $"companions={initialCompanions} ui={canvases.Length} screenshots={saved} " +
            $"resolution={Screen.width}x{Screen.height} hudCoverage={hudCoverage:0.000} " +
            $"hudClipped={clippedText} locator={localLocatorReady}/{expectsHardwareLocator} " +
            $"headingError={localHeadingError:0.00} companionLocators={companionLocators} " +
            $"directory={directory}");
        yield return null;
        // Exit code 0 means passed and 62 means failed.
        Application.Quit(passed ? 0 : 62);
    }

    private static void SaveDashFrame(string directory, string label, ref int saved)
    {
        // The Null device renders nothing, so no frame is saved there. Reading pixels back stalls
        // the frame, so the next 4 frames are kept out of the performance sample. Only a frame
        // whose file exists is counted.
        if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
        string path = Path.Combine(directory, label + ".png");
        FramePerformanceSampler.ExcludeNextCaptureFrames(4);
        // The texture matches the current screen size, uses RGB24 and has no mipmaps. ReadPixels
        // copies the whole active render target into it from the origin.
        Texture2D frame = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
        frame.ReadPixels(new Rect(0f, 0f, Screen.width, Screen.height), 0, 0, false);
        frame.Apply(false, false);
        File.WriteAllBytes(path, frame.EncodeToPNG());
        // The texture exists only to encode this one PNG, so it is destroyed after writing.
        UnityEngine.Object.Destroy(frame);
        if (File.Exists(path)) ++saved;
    }

    /// <summary>
    /// Waits 2.45 real seconds and then falls back to any Camera in the scene when there is no main
    /// camera.
    /// </summary>
    private System.Collections.IEnumerator CameraVisibilitySmokeCo()
    {
        yield return new WaitForSecondsRealtime(2.45f);
        Camera camera = Camera.main != null ? Camera.main : UnityEngine.Object.FindFirstObjectByType<Camera>();
        List<CharacterVisual> characters = new List<CharacterVisual>();
        // Only visuals within 12 units of the player are tested, and none are collected when
        // Player is null; a pass needs at least three.
        foreach (CharacterVisual candidate in CharacterVisual.ActiveVisuals)
            if (candidate != null && Player != null &&
                Vector3.Distance(candidate.transform.position, Player.transform.position) <= 12f)
                characters.Add(candidate);
        List<GameObject> blockers = new List<GameObject>();
        List<CameraOccluder> blockerOccluders = new List<CameraOccluder>();
        bool staged = true;
        int intersections = 0;
        if (camera != null)
        {
            foreach (CharacterVisual visual in characters)
            {
                GameObject blocker = GameObject.CreatePrimitive(PrimitiveType.Cube);
                blocker.name = "Camera Visibility Smoke Occluder";
                // Places the cube 48% of the way from the camera to the character centre. For
                // example, a camera at (0,10,-10) and a centre at (0,1,0) give (0,5.68,-5.2).
                blocker.transform.position = Vector3.Lerp(camera.transform.position, visual.CenterVfxPosition, .48f);
                blocker.transform.localScale = Vector3.one * 1.45f;
                RuntimeMaterials.ApplyTint(blocker.GetComponent<Renderer>(), new Color(.12f, .16f, .3f));
                // A null result is still added to blockerOccluders, so its indices stay aligned
                // with blockers and characters. staged turns false if any cube lacks an occluder
                // or dither-fade support.
                CameraOccluder blockerOccluder = CameraOccluder.TryAttach(blocker.GetComponent<Renderer>(), true);
                blockerOccluder?.RefreshMaterialSupport();
                staged &= blockerOccluder != null && blockerOccluder.SupportsDitherFade;
                blockers.Add(blocker);
                blockerOccluders.Add(blockerOccluder);
            }
            yield return new WaitForSecondsRealtime(.1f);
            // Positions are recomputed because the camera may have moved during the wait. A cube
            // counts as an intersection when the camera-to-character ray hits its bounds before
            // reaching the character; this count is only logged.
            for (int i = 0; i < blockers.Count; ++i)
            {
                blockers[i].transform.position = Vector3.Lerp(
                    camera.transform.position, characters[i].CenterVfxPosition, .48f);
                Vector3 toCharacter = characters[i].CenterVfxPosition - camera.transform.position;
                if (blockerOccluders[i] != null &&
                    blockerOccluders[i].Bounds.IntersectRay(
                        new Ray(camera.transform.position, toCharacter.normalized), out float distance) &&
                    distance < toCharacter.magnitude)
                    ++intersections;
            }
            CameraOcclusionVisibility.Refresh(camera.transform.position);
        }
        // For 0.3 real seconds, the cubes are re-placed and visibility is refreshed every frame,
        // so fades and highlights have several frames to progress.
        float scanStop = Time.realtimeSinceStartup + .30f;
        while (camera != null && Time.realtimeSinceStartup < scanStop)
        {
            for (int i = 0; i < blockers.Count; ++i)
                blockers[i].transform.position = Vector3.Lerp(
                    camera.transform.position, characters[i].CenterVfxPosition, .48f);
            CameraOcclusionVisibility.Refresh(camera.transform.position);
            yield return null;
        }
        // A last re-placement and refresh make the counts below reflect the current camera
        // position.
        if (camera != null)
        {
            for (int i = 0; i < blockers.Count; ++i)
                blockers[i].transform.position = Vector3.Lerp(
                    camera.transform.position, characters[i].CenterVfxPosition, .48f);
            CameraOcclusionVisibility.Refresh(camera.transform.position);
        }
        int highlightedBeforeCleanup = 0;
        foreach (CharacterVisual visual in characters)
            if (visual != null && visual.VisibilityHighlighted)
                ++highlightedBeforeCleanup;
        // A cube counts as faded when its occluder's CurrentVisibility is below 0.9. A cube
        // without an occluder never counts, so fadedBeforeCleanup falls short of blockers.Count
        // and the run fails.
        int fadedBeforeCleanup = 0;
        foreach (GameObject blocker in blockers)
            if (blocker != null && blocker.GetComponent<CameraOccluder>() is
                { CurrentVisibility: < .9f })
                ++fadedBeforeCleanup;
        // The cubes are deactivated, visibility is refreshed and one frame passes before checking
        // that no highlight remains. A destroyed visual counts as restored.
        foreach (GameObject blocker in blockers)
            if (blocker != null) blocker.SetActive(false);
        if (camera != null) CameraOcclusionVisibility.Refresh(camera.transform.position);
        yield return null;
        bool restored = true;
        foreach (CharacterVisual visual in characters)
            restored &= visual == null || !visual.VisibilityHighlighted;
        foreach (GameObject blocker in blockers)
            if (blocker != null) UnityEngine.Object.Destroy(blocker);
        // Missing dither support is tolerated only on the Null graphics device.
        bool cutoutSupported = staged ||
            SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
        bool passed = camera != null && characters.Count >= 3 &&
            highlightedBeforeCleanup == characters.Count &&
            fadedBeforeCleanup == blockers.Count &&
            cutoutSupported && restored;
        string materials = string.Join(",", blockerOccluders.ConvertAll(occluder => occluder.MaterialDiagnostic));
        Debug.Log($"[CameraVisibilitySmoke] characters={characters.Count} highlighted={highlightedBeforeCleanup} " +
            $"blockers={blockers.Count} intersections={intersections} faded={fadedBeforeCleanup} dither={staged} " +
            $"restored={restored} materials={materials} passed={passed}");
        yield return null;
        // Exit code 0 means passed and 13 means failed.
        Application.Quit(passed ? 0 : 13);
    }
}
}
