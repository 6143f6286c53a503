using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Bririno.Ascent
{
    // Another version of the game: PartyReadabilityProbe and EnemyRuneCrowdProbe (another roster,
    // left out) were run from Steps (MainVisualPlayerProbe.cs); their lines are kept here. Left out
    // of the build.
    public sealed partial class MainVisualPlayerProbe : MonoBehaviour
    {
        // Was run in Steps after the per-role checks, before TelegraphReadabilityProbe.
        private IEnumerator OtherVersionPartyReadabilitySteps(AscentGame game)
        {
            IEnumerator readabilityChecks=PartyReadabilityProbe.Run(game,Check);
            while(readabilityChecks.MoveNext())yield return readabilityChecks.Current;
        }

        // Was run in Steps after EnemyRuneFlightProbe, before EnemyHitReadabilityProbe.
        private IEnumerator OtherVersionEnemyRuneCrowdSteps(AscentGame game)
        {
            IEnumerator enemyCrowdChecks=EnemyRuneCrowdProbe.Run(game,Check);
            while(enemyCrowdChecks.MoveNext())yield return enemyCrowdChecks.Current;
        }
    }
}
