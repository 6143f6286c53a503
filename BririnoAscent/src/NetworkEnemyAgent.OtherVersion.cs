// Another version of the game: its original-rune result observer, which reads a
// DevelopmentRuneSurvivalUi and a CombatTargetRegistry that exist nowhere in this version. Its lines
// stand here unchanged and stay out of the build; DevelopmentReadOriginalRuneCallback does this
// version's observing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using Unity.Netcode;
using UnityEngine;

namespace Bririno.Ascent
{
    public sealed partial class NetworkEnemyAgent : NetworkBehaviour
    {
        private IEnumerator DevelopmentObserveOriginalRuneResult(NetworkRuneProjectileState result, int sequenceBefore, float age)
        {
            // Waiting one frame lets the result feedback update before it is read.
            yield return null;
            PlayerHero player = PlayerHero.LocalPlayerForDevelopmentProbe;
            CombatTarget target = CombatTargetRegistry.TryFind(result.TargetHandoffSequence, out CombatTarget currentTarget) ? currentTarget : null;
            bool passed = player != null && DevelopmentRuneSurvivalUi.DevelopmentValidatePresentation(player, target, result, sequenceBefore, age, true);
            int completions = ++DevelopmentOriginalRuneCallbacks;
            if (!passed) DevelopmentOriginalRuneReadoutFailures++;
            UnityEngine.Debug.Log($"[OriginalRuneBossReadout] callback={completions} passed={passed} networkObject={NetworkObjectId} age={age:F3} role={(target == null ? "none" : target.RoleId.ToString())} combatFeedback=True behaviourCoroutine=True");
            if (DevelopmentRuneBannerLifetimeTrace)
                StartCoroutine(DevelopmentObserveOriginalRuneBannerLifetime(result, target == null ? result.TargetRole : target.RoleId, CombatFeedback.LocalBossRuneResultSequence, CombatFeedback.LocalBossRuneResultMessage, CombatFeedback.LocalBossRuneResultUntil, CombatFeedback.BossRuneResultBannerPresentations, passed, Time.frameCount));
        }
    }
}
