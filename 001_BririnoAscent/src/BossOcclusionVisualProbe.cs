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

        /// <summary>
        /// Returns at once; the checks run later as a coroutine, which stops if this component's
        /// GameObject is destroyed or deactivated.
        /// </summary>
        public void Begin(AscentGame game)
        {
            StartCoroutine(Run(game));
        }
    }
}
