using System.IO;
using UnityEngine;

namespace Bririno.Ascent
{
    public sealed partial class BossOcclusionVisualProbe : MonoBehaviour
    {
        /// <summary>
        /// Each flag records whether one check in the sequence passed; all start false, so a check
        /// that never runs counts as not passed.
        /// </summary>
        private bool trioPassed;
        private bool targetMergePassed;
        private bool statusMergePassed;
        private bool revivePromptPassed;
        private bool rescueLayoutPassed;
        private bool longEncounterTextPassed;
        private bool statusTextPassed;
        private bool playerRescuePassed;
        private bool companionCrowdingPassed;
        private bool commonWarningPassed;
        private bool bossWarningPassed;
        private bool bossStatePassed;
        private int errors;

        /// <summary>
        /// Returns at once; the checks run later as a coroutine, which stops if this component's
        /// GameObject is destroyed or deactivated.
        /// </summary>
        public void Begin(AscentGame game)
        {
            StartCoroutine(Run(game));
        }

        /// <summary>
        /// Counts logged errors, exceptions and assertions into errors while a case runs.
        /// </summary>
        private void Recorder(string message, string stackTrace, LogType type)
        {
            if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert) errors++;
        }

        /// <summary>
        /// Saves the current frame under the boss occlusion capture folder and returns the file
        /// path, so the case logs can name it.
        /// </summary>
        private static string Capture(string name)
        {
            string directory = Path.Combine(DevelopmentStorageScope.PersistentPath, "CombatCaptures", "BossOcclusion");
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, name);
            Texture2D texture = ScreenCapture.CaptureScreenshotAsTexture();
            try { File.WriteAllBytes(path, texture.EncodeToPNG()); }
            finally { Destroy(texture); }
            return path;
        }
    }
}
