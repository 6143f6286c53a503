/*
 * Keeps two accessibility choices, motion feedback level and color vision mode, as static state
 * that is read from PlayerPrefs on first use and written back through SettingsPersistence by the
 * public setters. Every getter and setter goes through EnsureInitialized, so the stored values are
 * loaded before any in-memory change. Both settings are clamped to the range 0 to 2, and the cycle
 * methods step through those three values and wrap around. The color helpers map boss telegraph
 * patterns and semantic purposes to fixed palette colors for the active mode, and the motion
 * helpers turn a level into a scale factor and display text.
 */
using UnityEngine;

namespace Bririno.Ascent
{
    public static class AccessibilitySettings
    {
        private const string MotionKey = "ascent.accessibility.motion";
        private const string ColorVisionKey = "ascent.accessibility.colorVision";
        /// <summary>
        /// Guards the one-time PlayerPrefs read; once it is true, the two fields below are the only
        /// source of the settings for the rest of the run.
        /// </summary>
        private static bool initialized;
        private static MotionFeedbackLevel motionLevel;
        private static ColorVisionMode colorVisionMode;

        public static MotionFeedbackLevel MotionLevel { get { EnsureInitialized(); return motionLevel; } }
        /// <summary>
        /// Derived on every read, so a change of level takes effect at once for any caller that
        /// reads this each frame.
        /// </summary>
        public static float MotionScale { get { return ScaleFor(MotionLevel); } }
        public static string MotionLabel { get { return LabelFor(MotionLevel); } }
        internal static string MotionKoreanLabel(MotionFeedbackLevel level)
        {
            switch (level) { case MotionFeedbackLevel.Off: return "끔"; case MotionFeedbackLevel.Reduced: return "감소"; default: return "전체"; }
        }
        public static ColorVisionMode ColorVision { get { EnsureInitialized(); return colorVisionMode; } }
        public static string ColorVisionLabel
        {
            get
            {
                return ColorVision == ColorVisionMode.RedGreenAssist
                    ? "RED-GREEN"
                    : ColorVision == ColorVisionMode.BlueYellowAssist ? "BLUE-YELLOW" : "STANDARD";
            }
        }
        internal static string ColorVisionKoreanLabel(ColorVisionMode mode)
        {
            switch (mode) { case ColorVisionMode.RedGreenAssist: return "적록"; case ColorVisionMode.BlueYellowAssist: return "청황"; default: return "기본"; }
        }

        public static void CycleMotionFeedback()
        {
            // Adds one to the current index and wraps 2 back to 0, so the three levels rotate in
            // enum order and never leave the clamped range.
            SetMotionFeedback((MotionFeedbackLevel)(((int)MotionLevel + 1) % 3));
        }

        public static void SetMotionFeedback(MotionFeedbackLevel level)
        {
            // Loading first matters: the next lines set initialized, so skipping this would leave
            // the color vision mode at its default instead of its stored value.
            EnsureInitialized();
            // Out-of-range values are pulled back into 0..2; for example, a cast value of 5
            // becomes 2 and -1 becomes 0.
            motionLevel = (MotionFeedbackLevel)Mathf.Clamp((int)level, 0, 2);
            initialized = true;
            SettingsPersistence.SetInt(MotionKey, (int)motionLevel);
            // Switching motion off also clears camera effects that are already running.
            if (motionLevel == MotionFeedbackLevel.Off) CombatCameraFeedback.ResetEffects();
        }

        /// <summary>
        /// Same clamping and reset as SetMotionFeedback, but nothing is written to storage, so the
        /// change lasts only for the current run.
        /// </summary>
        internal static void DevelopmentSetMotionFeedbackInMemory(MotionFeedbackLevel level)
        {
            EnsureInitialized();
            motionLevel = (MotionFeedbackLevel)Mathf.Clamp((int)level, 0, 2);
            initialized = true;
            if (motionLevel == MotionFeedbackLevel.Off) CombatCameraFeedback.ResetEffects();
        }

        /// <summary>
        /// Wraps the same way as the motion cycle: index 2 goes back to 0.
        /// </summary>
        public static void CycleColorVision() { SetColorVision((ColorVisionMode)(((int)ColorVision + 1) % 3)); }
        public static void SetColorVision(ColorVisionMode mode)
        {
            EnsureInitialized();
            colorVisionMode = (ColorVisionMode)Mathf.Clamp((int)mode, 0, 2);
            initialized = true;
            SettingsPersistence.SetInt(ColorVisionKey, (int)colorVisionMode);
        }

        /// Boss telegraphs keep their alpha while taking a color suited to the
        /// active color vision mode.
        public static Color AdaptBossHazardColor(Color original, BossTelegraphPattern pattern)
        {
            // Standard mode or the Default pattern returns the input unchanged, alpha included.
            if (ColorVision == ColorVisionMode.Standard || pattern == BossTelegraphPattern.Default) return original;
            Color adapted;
            // Any mode that is not Standard or red-green assist takes the blue-yellow branch
            // below.
            if (ColorVision == ColorVisionMode.RedGreenAssist)
            {
                switch (pattern)
                {
                    case BossTelegraphPattern.Pulse: adapted = new Color(1f, 0.94f, 0.62f); break;
                    case BossTelegraphPattern.Sweep: adapted = new Color(0.18f, 0.72f, 1f); break;
                    default: adapted = new Color(1f, 0.68f, 0.14f); break;
                }
            }
            else
            {
                switch (pattern)
                {
                    case BossTelegraphPattern.Pulse: adapted = new Color(1f, 0.78f, 0.86f); break;
                    case BossTelegraphPattern.Sweep: adapted = new Color(1f, 0.34f, 0.72f); break;
                    default: adapted = new Color(0.38f, 1f, 0.58f); break;
                }
            }
            // Only RGB is replaced; for example, an original alpha of 0.4 stays 0.4 on the adapted
            // color.
            adapted.a = original.a;
            return adapted;
        }

        /// <summary>
        /// Returns a fixed palette color per purpose for the active mode; any purpose not listed
        /// falls to the default branch, which Danger uses.
        /// </summary>
        public static Color SemanticColor(SemanticColorPurpose purpose)
        {
            // Each assist mode has its own complete palette and returns from inside its branch, so
            // only Standard reaches the final switch.
            if (ColorVision == ColorVisionMode.RedGreenAssist)
            {
                switch (purpose)
                {
                    case SemanticColorPurpose.Safe: return new Color(0.2f, 0.82f, 1f);
                    case SemanticColorPurpose.Rescue: return new Color(0.72f, 0.54f, 1f);
                    case SemanticColorPurpose.Focus: return new Color(1f, 0.3f, 0.68f);
                    case SemanticColorPurpose.Rally: return new Color(0.3f, 0.7f, 1f);
                    default: return new Color(1f, 0.7f, 0.16f);
                }
            }
            if (ColorVision == ColorVisionMode.BlueYellowAssist)
            {
                switch (purpose)
                {
                    case SemanticColorPurpose.Safe: return new Color(0.32f, 1f, 0.58f);
                    case SemanticColorPurpose.Rescue: return new Color(0.3f, 1f, 0.88f);
                    case SemanticColorPurpose.Focus: return new Color(1f, 0.28f, 0.54f);
                    case SemanticColorPurpose.Rally: return new Color(0.82f, 0.52f, 1f);
                    default: return new Color(1f, 0.34f, 0.72f);
                }
            }
            // Standard palette, reached only when neither assist mode is active.
            switch (purpose)
            {
                case SemanticColorPurpose.Safe: return new Color(0.24f, 1f, 0.82f);
                case SemanticColorPurpose.Rescue: return new Color(0.25f, 1f, 0.65f);
                case SemanticColorPurpose.Focus: return new Color(1f, 0.3f, 0.42f);
                case SemanticColorPurpose.Rally: return new Color(0.28f, 0.82f, 1f);
                default: return new Color(1f, 0.48f, 0.16f);
            }
        }

        /// <summary>
        /// Any command kind other than Focus or Rally maps to Danger.
        /// </summary>
        public static SemanticColorPurpose PurposeForPartyCommand(NetworkPartyCommandKind kind)
        {
            switch (kind)
            {
                case NetworkPartyCommandKind.Focus: return SemanticColorPurpose.Focus;
                case NetworkPartyCommandKind.Rally: return SemanticColorPurpose.Rally;
                default: return SemanticColorPurpose.Danger;
            }
        }

        /// <summary>
        /// Accepts the level only while ManualPlayReview is set and the value is within 0..2;
        /// unlike the setters, it neither persists nor resets camera effects, and on rejection it
        /// returns false without changing any state.
        /// </summary>
        public static bool DevelopmentSetMotionForProbe(MotionFeedbackLevel level)
        {
            if (!DevelopmentStorageScope.ManualPlayReview || (int)level < 0 || (int)level > 2) return false;
            EnsureInitialized(); motionLevel = level; return true;
        }

        public static bool DevelopmentSetColorVisionForProbe(ColorVisionMode mode)
        {
            if (!DevelopmentStorageScope.ManualPlayReview || (int)mode < 0 || (int)mode > 2) return false;
            EnsureInitialized(); colorVisionMode = mode; return true;
        }

        /// <summary>
        /// Feeds MotionScale; any value other than Off or Reduced, Full included, gives full scale.
        /// </summary>
        public static float ScaleFor(MotionFeedbackLevel level)
        {
            switch (level)
            {
                case MotionFeedbackLevel.Off: return 0f;
                case MotionFeedbackLevel.Reduced: return 0.35f;
                default: return 1f;
            }
        }

        /// <summary>
        /// Each label matches ScaleFor, so 0.35 is shown as 35% and 1 as 100%.
        /// </summary>
        public static string LabelFor(MotionFeedbackLevel level)
        {
            switch (level)
            {
                case MotionFeedbackLevel.Off: return "OFF";
                case MotionFeedbackLevel.Reduced: return "REDUCED 35%";
                default: return "FULL 100%";
            }
        }

        /// <summary>
        /// Reads both keys once; a missing key falls back to Full motion or Standard color, and
        /// stored values outside 0..2 are clamped.
        /// </summary>
        private static void EnsureInitialized()
        {
            if (initialized) return;
            motionLevel = (MotionFeedbackLevel)Mathf.Clamp(PlayerPrefs.GetInt(MotionKey, (int)MotionFeedbackLevel.Full), 0, 2);
            colorVisionMode = (ColorVisionMode)Mathf.Clamp(PlayerPrefs.GetInt(ColorVisionKey, (int)ColorVisionMode.Standard), 0, 2);
            initialized = true;
        }
    }
}
