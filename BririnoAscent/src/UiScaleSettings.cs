/*
 * Holds the UI size level, loads it lazily from PlayerPrefs on first read and writes it through
 * SettingsPersistence. It converts that level into a canvas factor: the physical boost for small
 * mobile screens times the level multiplier, capped. The design resolution divided by this factor
 * is the reference resolution. Changed fires after each Set.
 */
using UnityEngine;

namespace Bririno.Ascent
{
    public static class UiScaleSettings
    {
        private const string Key = "ascent.ui.scale";
        public const int Default = 0, Large = 1, ExtraLarge = 2;
        public static readonly Vector2 DesignResolution = new Vector2(1920f, 1080f);
        private static readonly float[] LevelMultipliers = { 1.0f, 1.1f, 1.2f };
        private static bool initialized;
        private static int level;
        public static event System.Action Changed;

        public static int Level
        {
            get { EnsureInitialized(); return level; }
        }
        /// <summary>
        /// Wraps around: from ExtraLarge (2), (2 + 1) % 3 gives Default.
        /// </summary>
        public static void Cycle() => Set((Level + 1) % LevelMultipliers.Length);
        public static void Set(int value)
        {
            // Out-of-range input is clamped rather than rejected, so Set(5) stores ExtraLarge.
            level = Mathf.Clamp(value, Default, ExtraLarge);
            initialized = true;
            SettingsPersistence.SetInt(Key, level);
            Changed?.Invoke();
        }

        // Canvas scale factor is the common divisor for every reference length, so larger size
        // levels shrink the reference resolution. Mobile screens whose short side is under three
        // inches get a physical boost. The combined cap limits the largest mode.
        private const float ComfortableShortSideInches = 3f, MaximumPhysicalBoost = 1.45f;
        public const float MaximumCanvasFactor = 1.6f;
        private const float PhoneTouchTargetFactor = 1.87f;
        public static float PhysicalBoost(float shortSidePixels, float dpi, bool mobile)
        {
            if (!mobile || dpi <= 0f || shortSidePixels <= 0f) return 1f;
            // Example: a 1080-pixel short side at 440 dpi is about 2.45 inches, so 3 / 2.45 ≈
            // 1.22. Screens three inches or larger clamp to 1.
            return Mathf.Clamp(ComfortableShortSideInches / (shortSidePixels / dpi), 1f, MaximumPhysicalBoost);
        }
        public static float CanvasFactor(float shortSidePixels, float dpi, bool mobile, int sizeLevel)
        {
            // With a boost of 1.45 and ExtraLarge's 1.2, the product 1.74 is capped at 1.6.
            return Mathf.Min(PhysicalBoost(shortSidePixels, dpi, mobile) * LevelMultipliers[Mathf.Clamp(sizeLevel, Default, ExtraLarge)], MaximumCanvasFactor);
        }
        private static float ShortSide => Mathf.Min(Screen.width, Screen.height);
        public static float CurrentCanvasFactor => CanvasFactor(ShortSide, Screen.dpi, Application.isMobilePlatform, Level);
        public static Vector2 ReferenceResolution => DesignResolution / CurrentCanvasFactor;

        /// <summary>
        /// Touch controls scale only when a physical boost applies, aiming at the 1.87 target after
        /// canvas scaling. For example, a canvas factor of 1.22 gives 1.87 / 1.22 ≈ 1.53, which is
        /// clamped to 1.4.
        /// </summary>
        public static float TouchControlScale => PhysicalBoost(ShortSide, Screen.dpi, Application.isMobilePlatform) > 1.01f
            ? Mathf.Clamp(PhoneTouchTargetFactor / CurrentCanvasFactor, 1f, 1.4f)
            : 1f;

        public static string KoreanLabel(int sizeLevel)
        {
            switch (sizeLevel) { case Large: return "\uD06C\uAC8C"; case ExtraLarge: return "\uC544\uC8FC \uD06C\uAC8C"; default: return "\uAE30\uBCF8"; }
        }
        private static void EnsureInitialized()
        {
            if (initialized) return;
            level = Mathf.Clamp(PlayerPrefs.GetInt(Key, Default), Default, ExtraLarge);
            initialized = true;
        }
    }
}
