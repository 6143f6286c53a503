/*
 * Builds the Korean HUD text for rescuing a downed teammate: an on-screen test for markers, a
 * name, distance and claim line for direction indicators, and a mobile press prompt that shows
 * progress while reviving. Names are cleaned and shortened before formatting.
 */
using System.Globalization;
using UnityEngine;
namespace Bririno.Ascent
{
    public static class RescueHudText
    {
        public static bool IsWithinViewport(Vector3 viewport) => viewport.z > 0f && viewport.x >= 0.075f && viewport.x <= 0.925f && viewport.y >= 0.075f && viewport.y <= 0.925f;
        static string Name(string value, int limit)
        {
            string cleaned = string.IsNullOrWhiteSpace(value) ? "동료" : value.Replace('\n', ' ').Replace('\r', ' ').Replace('\t', ' ').Trim();
            // The result never exceeds limit: a 9-character name with limit 6 keeps 5 characters
            // plus the ellipsis. A limit below 1 would throw.
            return cleaned.Length <= limit ? cleaned : cleaned.Substring(0, limit - 1) + "…";
        }
        /// <summary>
        /// The Min to 99 keeps 0.996 from rounding to "100", so 100 appears only once progress
        /// reaches 1. NaN shows "0".
        /// </summary>
        public static string ProgressPercent(float progress) => progress >= 1f ? "100" : float.IsNaN(progress) ? "0" : Mathf.Min(99f, Mathf.Clamp01(progress) * 100f).ToString("0", CultureInfo.InvariantCulture);
        public static string Direction(string name, float distance, bool claimedByOther, string revivePrompt = null) => $"{Name(name, 10)} · {Mathf.Max(0f, distance):0.0}m\n" + (claimedByOther ? "다른 동료가 소생 중" : "소생 필요") + (!claimedByOther && !string.IsNullOrWhiteSpace(revivePrompt) ? $"\n{revivePrompt} 길게 누르기" : string.Empty);
        public static string Mobile(string name, bool approaching, bool reviving, float progress) { string n=Name(name,6); return reviving ? $"소생 중 · 계속 누르기\n{n} {ProgressPercent(progress)}%" : approaching ? $"접근 중 · 계속 누르기\n{n}" : $"길게 눌러 소생\n{n}"; }
    }
}
