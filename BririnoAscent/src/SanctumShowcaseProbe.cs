/*
 * Runs a command-line showcase check. It collects every material with a _SurfaceRelief property
 * from the sanctum architecture and from enemy renderers, and records each one's current value. It
 * then pauses time and, only when -ascentSanctumSurfaceMotion is passed, hands those materials and
 * a screenshot callback to SanctumSurfaceMotionProbe. Relief values and the timescale are restored
 * in a finally block. The run then logs a verdict, stops the game and quits with exit code 0 on
 * pass or 1 on fail.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;

namespace Bririno.Ascent
{
public sealed class SanctumShowcaseProbe : MonoBehaviour
{
    /// <summary>
    /// The coroutine runs on this component, so deactivating or destroying its GameObject halts the
    /// probe partway through.
    /// </summary>
    public void Begin(AscentGame game) => StartCoroutine(Run(game));
    private IEnumerator Run(AscentGame game)
    {
        bool passed = true;
        var architecture = UnityEngine.Object.FindFirstObjectByType<PrismSanctumArchitecture>();
        Camera camera = Camera.main;
        // Keyed by material instance, so a material used by several renderers is stored once, with
        // its value recorded at collection time.
        var surfaces = new System.Collections.Generic.Dictionary<Material, float>();
        // A missing architecture or main camera fails the run without measuring anything.
        if (architecture == null || camera == null)
        {
            passed = false;
        }
        else
        {
            // The architecture uses sharedMaterials, so the asset materials themselves are
            // recorded and later changed.
            foreach (Renderer part in architecture.GetComponentsInChildren<Renderer>(true))
            foreach (Material m in part.sharedMaterials)
                if (m != null && m.HasProperty("_SurfaceRelief"))
                    surfaces[m] = m.GetFloat("_SurfaceRelief");
            foreach (EnemyAgent e in game.Enemies)
            {
                if (e == null) continue;
                Renderer[] renderers = e.transform.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < renderers.Length; i++)
                {
                    Renderer renderer = renderers[i];
                    // Renderers under an AscentWorldUi are skipped, so HUD materials are never
                    // toggled.
                    if (renderer == null || renderer.GetComponentInParent<AscentWorldUi>(true) != null) continue;
                    // Renderer.materials hands back per-renderer instances, so relief changes on
                    // enemies do not reach the shared asset.
                    foreach (Material m in renderer.materials)
                        if (m != null && m.HasProperty("_SurfaceRelief"))
                            surfaces[m] = m.GetFloat("_SurfaceRelief");
                }
            }
            float originalTimeScale = Time.timeScale;
            try
            {
                Time.timeScale = 0f;
                // Without this argument nothing is measured and passed stays true, so the verdict
                // reports passed.
                if (Array.Exists(Environment.GetCommandLineArgs(), argument => argument == "-ascentSanctumSurfaceMotion"))
                    yield return SanctumSurfaceMotionProbe.Run(camera, surfaces, Capture, result => passed &= result);
            }
            finally
            {
                // Destroyed materials compare equal to null in Unity and are skipped.
                foreach (var entry in surfaces) if (entry.Key != null) entry.Key.SetFloat("_SurfaceRelief", entry.Value);
                Time.timeScale = originalTimeScale;
            }
        }
        Debug.Log("[SanctumMotionProbe] verdict=" + (passed ? "passed" : "failed"));
        AscentGame.Stop(nameof(SanctumShowcaseProbe));
        // Realtime wait, so the delay before quitting does not depend on the timescale.
        yield return new WaitForSecondsRealtime(0.5f);
        Application.Quit(passed ? 0 : 1);
    }

    /// <summary>
    /// Saves a screenshot under filename and returns its full path. The last
    /// -ascentSanctumCaptureDirectory= argument overrides the default persistent-data folder.
    /// </summary>
    private static string Capture(string filename)
    {
        const string arg = "-ascentSanctumCaptureDirectory=";
        string directory = Path.Combine(Application.persistentDataPath, "CombatCaptures", "SanctumShowcase");
        foreach (string argument in Environment.GetCommandLineArgs())
            if (argument.StartsWith(arg, StringComparison.Ordinal)) directory = argument.Substring(arg.Length);
        Directory.CreateDirectory(directory);
        string path = Path.Combine(directory, filename);
        FramePerformanceSampler.ExcludeNextCaptureFrames(4);
        Texture2D shot = ScreenCapture.CaptureScreenshotAsTexture();
        try
        {
            File.WriteAllBytes(path, shot.EncodeToPNG());
        }
        finally
        {
            // The texture is destroyed even if encoding or writing throws.
            UnityEngine.Object.Destroy(shot);
        }
        return path;
    }
}
}
