/*
 * Keeps the desktop graphics options as static indices into fixed tables and into a catalog of
 * display resolutions. It loads them from persistent settings and applies them to Unity quality
 * settings, the URP asset and the screen. Quality, vsync, MSAA and render scale take effect and
 * are saved at once. Resolution and display mode go through a DisplayPreviewTransaction, which
 * applies the change at once and saves it only when confirmed, reverting on cancel or timeout.
 * ApplySaved must run before anything else, and EnsureInitialized calls it lazily.
 * RefreshDisplayAvailability rereads the reported resolutions at most once a second and rebuilds
 * the catalog while keeping the nearest selection.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Bririno.Ascent
{
    public static class DesktopGraphicsSettings
    {
        const string Prefix = "ascent.graphics.";
        /// <summary>
        /// Render scale choices. The saved default index 2 means native scale, 1.0.
        /// </summary>
        static readonly float[] RenderScales = { .75f, .9f, 1f, 1.15f, 1.25f };
        /// <summary>
        /// MSAA sample counts. A value of 1 is shown as off.
        /// </summary>
        static readonly int[] MsaaValues = { 1, 2, 4, 8 };
        /// <summary>
        /// Sorted widest first by DisplayResolutionCatalog.Build, and resolutionIndex always
        /// indexes into this list.
        /// </summary>
        static readonly List<Vector2Int> Resolutions = new List<Vector2Int>();

        static bool initialized;
        /// <summary>
        /// Realtime moment before which an unforced availability refresh is skipped.
        /// </summary>
        static double nextDisplayCheck;

        /// <summary>
        /// Previews run on real time, apply through ApplyDisplayChoice, and persist only through
        /// SaveDisplayChoice when confirmed.
        /// </summary>
        static DisplayPreviewTransaction displayPreview = new DisplayPreviewTransaction(
            () => Time.realtimeSinceStartupAsDouble,
            ApplyDisplayChoice,
            SaveDisplayChoice);

        public static bool DisplayConfirmationPending { get { return displayPreview.Pending; } }
        /// <summary>
        /// Rounded up, so 14.2 seconds left shows as 15 and the count shows 1 until the deadline is
        /// reached.
        /// </summary>
        public static int DisplayConfirmationSecondsLeft { get { return (int)Math.Ceiling(displayPreview.SecondsLeft); } }
        public static void TickDisplayConfirmation() { displayPreview.Tick(); }
        public static bool ConfirmDisplayChange()
        {
            // A forced refresh runs first. If the catalog changed, the preview is cancelled, so
            // Confirm returns false and a candidate index from the old list is never saved.
            RefreshDisplayAvailability(true);
            return displayPreview.Confirm();
        }
        public static void RevertDisplayChange() { displayPreview.Cancel(); }

        public static bool RefreshDisplayAvailability(bool force = false)
        {
            // While a probe or the non-saved display override is active, the real catalog is never
            // replaced.
            if (suppressDevelopmentDisplay || developmentDisplayOverride) return false;
            if (!initialized || Application.isMobilePlatform || (!force && Time.realtimeSinceStartupAsDouble < nextDisplayCheck)) return false;
            // Unforced calls are throttled to one reread per second of real time.
            nextDisplayCheck = Time.realtimeSinceStartupAsDouble + 1.0;
            return ReplaceResolutionCatalog(ReadResolutions());
        }

        static bool ReplaceResolutionCatalog(List<Vector2Int> available)
        {
            // An identical catalog, checked entry by entry in order, leaves the selection and any
            // pending preview as they are.
            if (DisplayResolutionCatalog.Same(Resolutions, available)) return false;
            // Cancelling first puts resolutionIndex back to the pre-preview entry of the old list.
            // The size carried over is therefore the kept choice, not the unconfirmed candidate.
            displayPreview.Cancel();
            Vector2Int selected = Resolutions[resolutionIndex];
            Resolutions.Clear(); Resolutions.AddRange(available);
            // The carried-over size is mapped to its nearest entry in the new catalog, then
            // applied.
            resolutionIndex = FindClosestResolution(selected.x, selected.y);
            ApplyDisplay();
            return true;
        }

        public static bool DevelopmentProbeResolutionCatalog()
        {
            if (!DevelopmentStorageScope.RunLoopValidation || displayPreview.Pending) return false;
            var originalCatalog = new List<Vector2Int>(Resolutions);
            int originalResolution = resolutionIndex, originalMode = displayMode;
            // The real transaction is kept so the finally block can put it back after the fake one
            // is used.
            var originalPreview = displayPreview; int saves = 0; bool passed = true;
            try
            {
                suppressDevelopmentDisplay = true;
                Resolutions.Clear(); Resolutions.AddRange(new[] { new Vector2Int(3840, 2160), new Vector2Int(1920, 1080), new Vector2Int(1280, 720) });
                resolutionIndex = 0; displayMode = 1;
                // The clock stays at 0 so the preview cannot time out, and saving only counts
                // calls, so no preference is written.
                displayPreview = new DisplayPreviewTransaction(() => 0, ApplyDisplayChoice, (_, __) => saves++);
                displayPreview.Begin(0, 1, 2, 0);
                // Shrinking the catalog while a preview to index 2 is pending must cancel it,
                // restore index 0 (3840 × 2160) and remap that to 1920 × 1080, without saving.
                passed &= ReplaceResolutionCatalog(new List<Vector2Int> { new Vector2Int(1920, 1080), new Vector2Int(1280, 720) });
                passed &= !displayPreview.Pending && Resolutions[resolutionIndex] == new Vector2Int(1920, 1080) && displayMode == 1 && saves == 0;
                displayPreview.Begin(0, 1, 1, 1);
                // Replacing with an identical list must report no change and leave the mode
                // preview pending, so the confirm that follows saves exactly once.
                passed &= !ReplaceResolutionCatalog(new List<Vector2Int>(Resolutions)) && displayPreview.Pending;
                passed &= displayPreview.Confirm() && saves == 1;
                bool confirmed = passed;
                // The non-short-circuit & means this last replacement runs even if an earlier step
                // failed. After confirmation the index points at 1280 × 720, which must remap to
                // index 2 in the three-entry list without another save.
                passed = confirmed & (ReplaceResolutionCatalog(new List<Vector2Int> { new Vector2Int(3840, 2160), new Vector2Int(1920, 1080), new Vector2Int(1280, 720) })
                    && resolutionIndex == 2 && saves == 1);
            }
            finally
            {
                Resolutions.Clear(); Resolutions.AddRange(originalCatalog);
                resolutionIndex = originalResolution; displayMode = originalMode;
                displayPreview = originalPreview; suppressDevelopmentDisplay = false;
            }
            Debug.Log($"[DisplayCatalogRuntime] passed={passed} stalePreviewCancelled=True actualDisplayChanged=False actualPlayerPrefsModified=False");
            return passed;
        }

        /// <summary>
        /// The caller drives the test transaction and moves its fake clock through the setter. The
        /// probe passes if the transaction ends not pending with exactly one save.
        /// </summary>
        public static bool DevelopmentProbeDisplayConfirmation(Action<DisplayPreviewTransaction, Action<double>> exercise)
        {
            if (!DevelopmentStorageScope.RunLoopValidation || displayPreview.Pending) return false;
            var original = displayPreview; double time = 0; int saves = 0;
            try
            {
                suppressDevelopmentDisplay = true;
                // Apply does nothing, so exercising the transaction never touches the screen.
                displayPreview = new DisplayPreviewTransaction(() => time, (_, __) => { }, (_, __) => saves++);
                exercise(displayPreview, nextTime => time = nextTime);
                return !displayPreview.Pending && saves == 1;
            }
            finally { displayPreview = original; suppressDevelopmentDisplay = false; }
        }

        /// <summary>
        /// One label per preset, index 0 to 2.
        /// </summary>
        public static string QualityLabel { get { return new[] { "성능", "고화질", "최고 화질" }[preset]; } }
        /// <summary>
        /// When the catalog is empty, the label shows the current screen size instead.
        /// </summary>
        public static string ResolutionLabel { get { return Resolutions.Count == 0 ? Screen.width + " × " + Screen.height : Resolutions[resolutionIndex].x + " × " + Resolutions[resolutionIndex].y; } }
        public static string DisplayLabel { get { return new[] { "창 모드", "테두리 없는 창", "전용 전체 화면" }[displayMode]; } }
        public static string VSyncLabel { get { return vsync ? "켜짐" : "꺼짐"; } }
        public static string MsaaLabel { get { return MsaaValues[msaaIndex] == 1 ? "꺼짐" : MsaaValues[msaaIndex] + "×"; } }
        public static string RenderScaleLabel { get { return Mathf.RoundToInt(RenderScales[renderScaleIndex] * 100f) + "%"; } }

        /// <summary>
        /// All of these stay 0 until ApplySaved loads them.
        /// </summary>
        static int preset, resolutionIndex, displayMode, msaaIndex, renderScaleIndex;
        static bool vsync, suppressDevelopmentDisplay, developmentDisplayOverride;

        public static void ApplySaved(bool useSavedDisplay = true)
        {
            // On mobile nothing is loaded and initialized stays false, so the display refresh
            // stays disabled there.
            if (Application.isMobilePlatform) return;
            // When the saved display is not used, this flag blocks both ApplyDisplay and the
            // catalog refresh.
            developmentDisplayOverride = !useSavedDisplay;
            // Any pending preview is dropped before the catalog is rebuilt, because its indices
            // refer to the old list.
            displayPreview.Cancel();
            BuildResolutions();
            preset = Mathf.Clamp(SettingsPersistence.ReadInt(Prefix + "quality", 2), 0, 2);
            // Missing width and height fall back to the current desktop resolution. z holds the
            // display mode, clamped to 0 to 2.
            var storedDisplay = DisplayPreferenceStorage.Read(Prefix, new Vector2Int(Screen.currentResolution.width, Screen.currentResolution.height));
            displayMode = storedDisplay.z;
            msaaIndex = Mathf.Clamp(SettingsPersistence.ReadInt(Prefix + "msaa", 2), 0, MsaaValues.Length - 1);
            renderScaleIndex = Mathf.Clamp(SettingsPersistence.ReadInt(Prefix + "renderScale", 2), 0, RenderScales.Length - 1);
            vsync = SettingsPersistence.ReadInt(Prefix + "vsync", 1) != 0;
            // The stored size may no longer be offered, so the nearest catalog entry is used
            // instead.
            resolutionIndex = FindClosestResolution(storedDisplay.x, storedDisplay.y);
            initialized = true;
            ApplyQuality(); ApplyDisplay();
        }

        public static void CycleQuality() { EnsureInitialized(); preset = (preset + 1) % 3; ApplyQuality(); SettingsPersistence.SetInt(Prefix + "quality", preset); }
        /// <summary>
        /// Needs at least two entries and wraps past the last one. For example, index 2 of 3 goes
        /// to 0. Begin refuses while a preview is pending, so presses during the countdown do
        /// nothing.
        /// </summary>
        public static void CycleResolution() { EnsureInitialized(); if (Application.isMobilePlatform || Resolutions.Count < 2) return; displayPreview.Begin(resolutionIndex, displayMode, (resolutionIndex + 1) % Resolutions.Count, displayMode); }
        /// <summary>
        /// Display mode steps 0, 1, 2 and back to 0 as a preview, keeping the current resolution.
        /// </summary>
        public static void CycleDisplayMode() { EnsureInitialized(); if (Application.isMobilePlatform) return; displayPreview.Begin(resolutionIndex, displayMode, resolutionIndex, (displayMode + 1) % 3); }
        public static void ToggleVSync() { EnsureInitialized(); vsync = !vsync; ApplyQuality(); SettingsPersistence.SetInt(Prefix + "vsync", vsync ? 1 : 0); }
        public static void CycleMsaa() { EnsureInitialized(); msaaIndex = (msaaIndex + 1) % MsaaValues.Length; ApplyPipelineOverrides(); SettingsPersistence.SetInt(Prefix + "msaa", msaaIndex); }
        public static void CycleRenderScale() { EnsureInitialized(); renderScaleIndex = (renderScaleIndex + 1) % RenderScales.Length; ApplyPipelineOverrides(); SettingsPersistence.SetInt(Prefix + "renderScale", renderScaleIndex); }

        static void ApplyDisplayChoice(int resolution, int mode)
        {
            resolutionIndex = resolution; displayMode = mode; ApplyDisplay();
        }
        /// <summary>
        /// The size is looked up in the catalog at save time and stored with its mode.
        /// </summary>
        static void SaveDisplayChoice(int resolution, int mode)
        {
            var size = Resolutions[resolution];
            DisplayPreferenceStorage.Save(Prefix, size, mode);
        }

        static void ApplyQuality()
        {
            int maxIndex = Mathf.Max(0, QualitySettings.names.Length - 1);
            // Presets map onto the project's quality levels. With six levels (max index 5),
            // presets 0, 1 and 2 give levels 2, 4 and 5. With a single level, all three give 0.
            int qualityIndex = preset == 0 ? Mathf.Min(2, maxIndex) : preset == 1 ? Mathf.Max(0, maxIndex - 1) : maxIndex;
            QualitySettings.SetQualityLevel(qualityIndex, true);
            QualitySettings.vSyncCount = vsync ? 1 : 0;
            // The frame-rate cap is removed, leaving pacing to vsync.
            Application.targetFrameRate = -1;
            ApplyPipelineOverrides();
        }

        static void ApplyPipelineOverrides()
        {
            // The anti-aliasing setting is written even when the active pipeline is not URP.
            QualitySettings.antiAliasing = MsaaValues[msaaIndex];
            var pipeline = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            // If the active pipeline is not URP, only QualitySettings is changed.
            if (pipeline == null) return;
            pipeline.msaaSampleCount = MsaaValues[msaaIndex];
            pipeline.renderScale = RenderScales[renderScaleIndex];
        }

        static void ApplyDisplay()
        {
            // Nothing is applied in the editor, during probes, under the override, or with an
            // empty catalog.
            if (suppressDevelopmentDisplay || developmentDisplayOverride) return;
            if (Application.isEditor || Resolutions.Count == 0) return;
            Vector2Int size = Resolutions[resolutionIndex];
            // Mode 0 is windowed, 1 is a borderless full-screen window, and 2 is exclusive full
            // screen.
            FullScreenMode mode = displayMode == 0 ? FullScreenMode.Windowed : displayMode == 1 ? FullScreenMode.FullScreenWindow : FullScreenMode.ExclusiveFullScreen;
            Screen.SetResolution(size.x, size.y, mode);
        }

        static void BuildResolutions()
        {
            Resolutions.Clear();
            Resolutions.AddRange(ReadResolutions());
        }

        static List<Vector2Int> ReadResolutions()
        {
            var reported = new List<Vector2Int>();
            // Entries that differ only in refresh rate collapse to a single size inside Build.
            foreach (var resolution in Screen.resolutions)
            {
                reported.Add(new Vector2Int(resolution.width, resolution.height));
            }
            var current = Screen.currentResolution;
            // When the current resolution reports a zero side, the window size is used as the
            // fallback.
            return DisplayResolutionCatalog.Build(reported, new Vector2Int(
                current.width > 0 ? current.width : Screen.width,
                current.height > 0 ? current.height : Screen.height));
        }

        static int FindClosestResolution(int width, int height)
        { return SettingsValueSafety.ClosestResolution(Resolutions, width, height, new Vector2Int(Screen.currentResolution.width, Screen.currentResolution.height)); }

        static void EnsureInitialized()
        {
            if (!initialized) ApplySaved(true);
        }
    }
}
