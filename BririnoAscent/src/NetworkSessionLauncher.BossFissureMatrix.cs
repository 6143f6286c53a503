/*
 * Runs a scripted server-side check of boss combat as one long coroutine and reports each stage
 * both as a tagged Debug.Log line and as pass flags. It disables the enemy's own EnemyAgent
 * component, forces boss phase 3 and then drives the NetworkEnemyAgent directly. The stages are
 * read-only probes, staged boss-rune attacks against heroes pinned at set positions, a fissure
 * target handoff, a pass over eight attack patterns, and rune projectile hit, dodge, lifecycle and
 * saturation tests. Each staged attack follows one order: snapshot health, survival sequences and
 * counters; pin the heroes; begin the pending action; wait its windup in real time; resolve it;
 * compare. Three results are also kept in static fields. In one mode the run is gated by
 * DevelopmentInspectFocusedPartyPreparation, which needs full-health heroes whose role bits form
 * the mask 7.
 */
using System.Collections;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace Bririno.Ascent
{
    public partial class NetworkSessionLauncher : MonoBehaviour
    {
        /// <summary>
        /// As a coroutine, every yield hands control back to Unity, and WaitForSecondsRealtime
        /// ignores Time.timeScale. Later stages read the adapt counters, queued follow-ups and hero
        /// health left by earlier ones, so the stages cannot be reordered or skipped freely.
        /// </summary>
        private static IEnumerator DevelopmentBossFissureMatrix(EnemyAgent enemy)
        {
            // Cleared first so that an early exit, or any failure before the lifecycle stage near
            // the end, leaves this static flag false. That lifecycle stage is the only place that
            // can set it true.
            developmentIndependentRuneLifecycleHostPassed = false;
            NetworkEnemyAgent networkEnemy = enemy != null ? enemy.GetComponent<NetworkEnemyAgent>() : null;
            // Without a NetworkEnemyAgent there is nothing to publish actions through, so the run
            // ends silently. A null enemy takes the same path.
            if (networkEnemy == null) yield break;
            // The party check runs only in the adapt-sequence-only mode. In other modes the run
            // goes ahead with whatever heroes exist, and stages that need a missing role simply
            // report false.
            if (BossRuneAdaptSequenceOnlySmoke() && !DevelopmentInspectFocusedPartyPreparation())
            {
                Debug.LogError("[FocusedPartyPreparationSmoke] prerequisites failed before scripted damage; no healing or forced revival applied.");
                yield break;
            }

            // Disabling the component stops Unity from calling its per-frame methods, so the
            // agent's own logic cannot act while the script publishes actions by hand. The saved
            // value is restored at the end of the run.
            bool wasEnabled = enemy.enabled;
            enemy.enabled = false;
            // Any action already published is cancelled before phase 3 is forced, and the
            // half-second real-time wait comes before the first probe reads boss state.
            networkEnemy.CancelPublishedAction();
            enemy.DevelopmentSetBossPhase(3);
            yield return new WaitForSecondsRealtime(.5f);

            // These two probes report through out parameters, and the final summary line repeats
            // their counts.
            bool targetRotationProbed = enemy.DevelopmentProbeBossFissureTargetRotation(out int targetRotationCandidates);
            Debug.Log("[ServerBossFissureTargetRotationSmoke] candidates=" + targetRotationCandidates + " passed=" + targetRotationProbed);

            bool distributedVolleyProbed = enemy.DevelopmentProbeDistributedBossRuneVolley(out int volleyDirections, out int volleyTargets, out int volleyRoles, out float pressureSeparation);
            Debug.Log("[ServerDistributedBossRuneVolleySmoke] directions=" + volleyDirections + " targets=" + volleyTargets + " roles=" + volleyRoles + " pressureSeparation=" + pressureSeparation.ToString("0.0") + " passed=" + distributedVolleyProbed);

            // Takes the first live, server-owned hero in ActivePlayers order. With none, the
            // protected-volley probe is skipped by the && short-circuit, its out values stay zero
            // or false, and the log shows ulong.MaxValue as the client id.
            CoopNetworkPlayer protectedVolleyTarget = null;
            foreach (CoopNetworkPlayer hero in CoopNetworkPlayer.ActivePlayers)
                if (hero != null && hero.IsServer && hero.Health > 0f)
                {
                    protectedVolleyTarget = hero;
                    break;
                }
            // Revive protection is set only around this probe and reset to zero straight after, so
            // it does not carry into the staged attacks that follow.
            protectedVolleyTarget?.DevelopmentSetServerReviveProtection(.7f);
            int protectedVolleyExpected = 0;
            int protectedVolleyExcluded = 0;
            bool protectedVolleyExclusion = false;
            bool protectedVolleyUnique = false;
            bool protectedVolleyProbed = protectedVolleyTarget != null && enemy.DevelopmentProbeProtectedBossRuneVolley(protectedVolleyTarget, out protectedVolleyExpected, out protectedVolleyExcluded, out protectedVolleyExclusion, out protectedVolleyUnique);
            protectedVolleyTarget?.DevelopmentSetServerReviveProtection(0f);
            Debug.Log("[ServerProtectedBossRuneVolleySmoke] protected=" + (protectedVolleyTarget?.OwnerClientId ?? ulong.MaxValue) + " directions=" + protectedVolleyExpected + " targets=" + protectedVolleyExcluded + " excluded=" + protectedVolleyExclusion + " unique=" + protectedVolleyUnique + " passed=" + protectedVolleyProbed);

            // The volley ids 30001 to 30004 are distinct so that each trinity and adapt result can
            // be matched against the Last...VolleySequence values the network enemy records.
            bool trinityClearProbed = networkEnemy.DevelopmentProbeTrinityClear(30001, out int trinityAwards, out float weakPointGain, out float healingGain);
            Debug.Log("[ServerTrinityClearSmoke] volley=" + networkEnemy.LastTrinityClearVolleySequence + " awards=" + trinityAwards + " weakPointGain=" + weakPointGain.ToString("0.00") + "s healingGain=" + healingGain.ToString("0.00") + " sequence=" + networkEnemy.LastTrinityClearSequence + " passed=" + trinityClearProbed);

            // The archetype is forced to RiftWarden only for the trinity-break probe and put back
            // immediately afterwards.
            EnemyArchetype previousArchetype = enemy.Archetype;
            enemy.Archetype = EnemyArchetype.RiftWarden;
            bool trinityBreakProbed = networkEnemy.DevelopmentProbeTrinityBreak(30002, out int trinityBreakAwards, out float bossHealthGain, out bool coreClosed);
            enemy.Archetype = previousArchetype;
            Debug.Log("[ServerTrinityBreakSmoke] volley=" + networkEnemy.LastTrinityBreakVolleySequence + " awards=" + trinityBreakAwards + " bossHealthGain=" + bossHealthGain.ToString("0.000") + " coreClosed=" + coreClosed + " sequence=" + networkEnemy.LastTrinityBreakSequence + " passed=" + trinityBreakProbed);

            // followUpQueued checks the state left by the 30002 break probe: a queued BossPulse
            // follow-up tagged 30002, and a first adapt (sequence 1) with reason Hit and follow-up
            // BossPulse. The mapping probe must also return true, because the && chain starts with
            // it.
            bool followUpMapped = NetworkEnemyAgent.DevelopmentProbeBossRuneFollowUpMapping(out NetworkEnemyAction directHitFollowUp, out NetworkEnemyAction directDodgeFollowUp, out NetworkEnemyAction allyInterceptFollowUp);
            bool followUpQueued = followUpMapped && enemy.DevelopmentQueuedBossRuneFollowUp == NetworkEnemyAction.BossPulse && enemy.DevelopmentQueuedBossRuneFollowUpVolleySequence == 30002 && networkEnemy.LastBossRuneAdaptSequence == 1 && networkEnemy.LastBossRuneAdaptVolleySequence == 30002 && networkEnemy.LastBossRuneAdaptFollowUp == NetworkEnemyAction.BossPulse && networkEnemy.LastBossRuneAdaptReason == BossRuneAdaptReason.Hit;
            Debug.Log("[ServerBossRuneFollowUpSmoke] hit=" + directHitFollowUp + " directDodge=" + directDodgeFollowUp + " allyIntercept=" + allyInterceptFollowUp + " queued=" + enemy.DevelopmentQueuedBossRuneFollowUp + " volley=" + enemy.DevelopmentQueuedBossRuneFollowUpVolleySequence + " adapt=" + networkEnemy.LastBossRuneAdaptSequence + ":" + networkEnemy.LastBossRuneAdaptReason + "->" + networkEnemy.LastBossRuneAdaptFollowUp + " passed=" + followUpQueued);

            // RiftWarden stays set through all three staged adapt attacks and is restored only
            // after them. The role loop has no break, so if two live server heroes share a role,
            // the later one in ActivePlayers is kept.
            enemy.Archetype = EnemyArchetype.RiftWarden;
            CoopNetworkPlayer adaptTaunter = null, adaptGuardian = null, adaptShield = null;
            foreach (CoopNetworkPlayer hero in CoopNetworkPlayer.ActivePlayers)
            {
                if (hero == null || !hero.IsServer || hero.Health <= 0f) continue;
                if (hero.RoleId == HeroRoleId.Lumi) adaptTaunter = hero;
                else if (hero.RoleId == HeroRoleId.Bram) adaptGuardian = hero;
                else if (hero.RoleId == HeroRoleId.Nox) adaptShield = hero;
            }
            // Game may be null, in which case spawn protection is left unchanged.
            enemy.Game?.DevelopmentEndSpawnProtection();
            // adaptRolesReady guards every impact comparison below. The null-conditional calls let
            // staging continue even when a hero is missing, and -1 is recorded as that hero's
            // health.
            bool adaptRolesReady = adaptTaunter != null && adaptGuardian != null && adaptShield != null;
            Vector3 adaptPosition = enemy.transform.position;
            // Falls back to world forward when the transform's forward has a squared length of
            // 0.01 or less, so every placement below has a usable direction.
            Vector3 adaptForward = enemy.transform.forward.sqrMagnitude > .01f ? enemy.transform.forward.normalized : Vector3.forward;
            // The three heroes are pinned on a circle of radius 8.2 around the boss, 120 degrees
            // apart. Example: with forward (0,0,1), the taunter sits at offset (0,0,8.2), and
            // rotating by +120 and -120 degrees about Y gives about (7.1,0,-4.1) and
            // (-7.1,0,-4.1).
            adaptTaunter?.DevelopmentLockServerCombatPosition(adaptPosition + adaptForward * 8.2f);
            adaptGuardian?.DevelopmentLockServerCombatPosition(adaptPosition + Quaternion.Euler(0f, 120f, 0f) * adaptForward * 8.2f);
            adaptShield?.DevelopmentLockServerCombatPosition(adaptPosition + Quaternion.Euler(0f, -120f, 0f) * adaptForward * 8.2f);
            // Health before the first staged action is packed as x taunter, y guardian, z shield,
            // with -1 for a missing hero. preparationClean compares against it, and the impact log
            // prints it as the starting value.
            Vector3 adaptPreparation = new Vector3(adaptTaunter?.Health ?? -1f, adaptGuardian?.Health ?? -1f, adaptShield?.Health ?? -1f);
            yield return new WaitForSecondsRealtime(PartyDefeatArbitrationSeconds);
            // Begins whatever boss-rune action is pending. The adapt matrix below expects
            // BossRetaliation here. The wait uses EnemyAttackTiming.Windup with its second
            // argument true, the same as every staged boss-rune action in this method.
            NetworkEnemyAction hitFollowUpAction = enemy.DevelopmentBeginPendingBossRuneAction();
            yield return new WaitForSecondsRealtime(EnemyAttackTiming.Windup(hitFollowUpAction, true));
            bool firedAdaptPulse = enemy.DevelopmentResolvePendingBossRuneAction(hitFollowUpAction);
            // preparationClean holds only when the retaliation left all three health values
            // unchanged under Mathf.Approximately, so nobody on the 8.2 circle took damage.
            bool preparationClean = adaptRolesReady && Mathf.Approximately(adaptTaunter.Health, adaptPreparation.x) && Mathf.Approximately(adaptGuardian.Health, adaptPreparation.y) && Mathf.Approximately(adaptShield.Health, adaptPreparation.z);
            bool baselineClean = BossRuneAdaptSequenceOnlySmoke();
            // Outside the baseline mode assistanceClean is simply true. In that mode the guardian
            // must have no Bram defense activations and must not be guarding, and no hero may be
            // party-shielded, so the pulse below is measured without help.
            bool assistanceClean = !baselineClean || (adaptRolesReady && adaptGuardian.ServerBramDefenseActivations == 0 && !adaptGuardian.IsGuarding && !adaptGuardian.IsPartyShielded && !adaptTaunter.IsPartyShielded && !adaptShield.IsPartyShielded);
            if (baselineClean) Debug.Log("[FocusedPulseBaseline] activations=" + (adaptGuardian?.ServerBramDefenseActivations ?? -1) + " guard=" + adaptGuardian?.IsGuarding + " shields=" + adaptTaunter?.IsPartyShielded + "/" + adaptGuardian?.IsPartyShielded + "/" + adaptShield?.IsPartyShielded + " passed=" + assistanceClean);
            // Expected to be the BossPulse follow-up. Health, the taunter's dodge count and the
            // shield hero's survival sequence are taken before anyone is moved, so the comparisons
            // afterwards see only the pulse.
            NetworkEnemyAction hitFollowUpConsumedAction = enemy.DevelopmentBeginPendingBossRuneAction();
            float hitFollowUpLHealth = adaptTaunter?.Health ?? -1f, hitFollowUpBHealth = adaptGuardian?.Health ?? -1f, hitFollowUpNHealth = adaptShield?.Health ?? -1f;
            int hitFollowUpDodges = adaptTaunter?.ServerAttackDodges ?? -1, hitFollowUpNSequence = adaptShield?.LastSurvivalSequence ?? -1;
            // Pulse layout: the taunter is 4 units ahead with a 2-second dodge window; the
            // guardian is 4 units out at 90 degrees (offset (4,0,0) when forward is (0,0,1)); the
            // shield hero is 8.2 units behind. The pass case is that the taunter dodges with no
            // health loss, the guardian is hit, and the shield hero keeps both health and survival
            // sequence.
            adaptTaunter?.DevelopmentLockServerCombatPosition(enemy.transform.position + adaptForward * 4f);
            adaptTaunter?.DevelopmentGrantServerDodgeWindow(2f);
            adaptGuardian?.DevelopmentLockServerCombatPosition(enemy.transform.position + Quaternion.Euler(0f, 90f, 0f) * adaptForward * 4f);
            adaptShield?.DevelopmentLockServerCombatPosition(enemy.transform.position - adaptForward * 8.2f);
            yield return new WaitForSecondsRealtime(EnemyAttackTiming.Windup(hitFollowUpConsumedAction, true));
            bool hitFollowUpConsumed = enemy.DevelopmentResolvePendingBossRuneAction(hitFollowUpConsumedAction);
            bool firedHitFollowUp = adaptRolesReady && Mathf.Approximately(adaptTaunter.Health, hitFollowUpLHealth) && adaptTaunter.ServerAttackDodges == hitFollowUpDodges + 1 && adaptTaunter.LastSurvivalOutcome == NetworkSurvivalOutcome.Dodged && adaptTaunter.LastSurvivalAction == NetworkEnemyAction.BossPulse && adaptGuardian.Health < hitFollowUpBHealth && adaptGuardian.LastSurvivalOutcome == NetworkSurvivalOutcome.Hit && adaptGuardian.LastSurvivalAction == NetworkEnemyAction.BossPulse && Mathf.Approximately(adaptShield.Health, hitFollowUpNHealth) && adaptShield.LastSurvivalSequence == hitFollowUpNSequence;
            Debug.Log("[ServerPulseImpactDetails] L:hp=" + hitFollowUpLHealth.ToString("F2") + "->" + adaptTaunter?.Health.ToString("F2") + " dodges=" + hitFollowUpDodges + "->" + adaptTaunter?.ServerAttackDodges + " result=" + adaptTaunter?.LastSurvivalOutcome + "/" + adaptTaunter?.LastSurvivalAction + " B:hp=" + hitFollowUpBHealth.ToString("F2") + "->" + adaptGuardian?.Health.ToString("F2") + " result=" + adaptGuardian?.LastSurvivalOutcome + "/" + adaptGuardian?.LastSurvivalAction + " N:hp=" + hitFollowUpNHealth.ToString("F2") + "->" + adaptShield?.Health.ToString("F2") + " seq=" + hitFollowUpNSequence + "->" + adaptShield?.LastSurvivalSequence + " result=" + adaptShield?.LastSurvivalOutcome + "/" + adaptShield?.LastSurvivalAction);
            // The assistance checks are repeated after the pulse and folded into firedHitFollowUp,
            // so in baseline mode a pulse that landed while any defense was active counts as a
            // failure.
            bool firedBaselinePulse = assistanceClean && (!baselineClean || (adaptGuardian != null && adaptGuardian.ServerBramDefenseActivations == 0));
            if (baselineClean) Debug.Log("[FocusedPulseIsolation] activations=" + (adaptGuardian?.ServerBramDefenseActivations ?? -1) + " preparationClean=" + firedBaselinePulse + " impactPassed=" + (firedHitFollowUp && firedBaselinePulse));
            firedHitFollowUp &= firedBaselinePulse;
            yield return new WaitForSecondsRealtime(PartyDefeatArbitrationSeconds);
            // Records a DirectDodge adapt for volley 30003, and the action begun next is expected
            // to be BossPrismCage.
            bool directDodgeConsumed = networkEnemy.DevelopmentProbeBossRuneAdaptOutcome(30003, BossRuneAdaptReason.DirectDodge);
            yield return new WaitForSecondsRealtime(PartyDefeatArbitrationSeconds);
            NetworkEnemyAction directDodgeAction = enemy.DevelopmentBeginPendingBossRuneAction();
            // CurrentPrismDirection is read after the action begins. PrismCageWall then gives the
            // center, normal and spacing of wall index 0 for that direction.
            Vector3 directDodgeForward = enemy.CurrentPrismDirection;
            EnemyAgent.PrismCageWall(enemy.transform.position, directDodgeForward, 0, 1f, out Vector3 directDodgeCenter, out Vector3 directDodgeNormal, out float directDodgeSpacing);
            float directDodgeLHealth = adaptTaunter?.Health ?? -1f, directDodgeBHealth = adaptGuardian?.Health ?? -1f, directDodgeNHealth = adaptShield?.Health ?? -1f;
            int directDodgeLSequence = adaptTaunter?.LastSurvivalSequence ?? -1, directDodgeNSequence = adaptShield?.LastSurvivalSequence ?? -1;
            // Cage layout: the taunter is 0.3 ahead and the shield hero 0.3 behind the boss; the
            // guardian stands on wall 0, half a spacing along its normal, with a 2-second guard
            // window. The pass case is that only the guardian loses health, recorded as Guarded
            // from BossPrismCage, while the other two keep health and survival sequence.
            adaptTaunter?.DevelopmentLockServerCombatPosition(enemy.transform.position + directDodgeForward * .3f);
            adaptGuardian?.DevelopmentLockServerCombatPosition(directDodgeCenter + directDodgeNormal * (directDodgeSpacing * .5f));
            adaptGuardian?.DevelopmentGrantServerGuardWindow(2f);
            adaptShield?.DevelopmentLockServerCombatPosition(enemy.transform.position - directDodgeForward * .3f);
            yield return new WaitForSecondsRealtime(EnemyAttackTiming.Windup(directDodgeAction, true));
            bool firedDirectDodgeCage = enemy.DevelopmentResolvePendingBossRuneAction(directDodgeAction);
            bool firedDirectDodgeFollowUp = adaptRolesReady && Mathf.Approximately(adaptTaunter.Health, directDodgeLHealth) && adaptTaunter.LastSurvivalSequence == directDodgeLSequence && adaptGuardian.Health < directDodgeBHealth && adaptGuardian.LastSurvivalOutcome == NetworkSurvivalOutcome.Guarded && adaptGuardian.LastSurvivalAction == NetworkEnemyAction.BossPrismCage && Mathf.Approximately(adaptShield.Health, directDodgeNHealth) && adaptShield.LastSurvivalSequence == directDodgeNSequence;
            yield return new WaitForSecondsRealtime(PartyDefeatArbitrationSeconds);
            // Records an AllyIntercept adapt for volley 30004, and the next action is expected to
            // be BossPrismSweep.
            bool allyInterceptConsumed = networkEnemy.DevelopmentProbeBossRuneAdaptOutcome(30004, BossRuneAdaptReason.AllyIntercept);
            yield return new WaitForSecondsRealtime(PartyDefeatArbitrationSeconds);
            NetworkEnemyAction interceptAction = enemy.DevelopmentBeginPendingBossRuneAction();
            Vector3 interceptForward = enemy.CurrentPrismDirection;
            float interceptLHealth = adaptTaunter?.Health ?? -1f, interceptBHealth = adaptGuardian?.Health ?? -1f, interceptNHealth = adaptShield?.Health ?? -1f;
            int interceptLSequence = adaptTaunter?.LastSurvivalSequence ?? -1, interceptBSequence = adaptGuardian?.LastSurvivalSequence ?? -1;
            // Sweep layout: the taunter and guardian are 4.35 units out at -45 and +45 degrees,
            // and the shield hero is 4 units straight ahead with a 2-second shield window. The
            // pass case is the reverse of the cage: only the shield hero is damaged, recorded as
            // Shielded from BossPrismSweep.
            adaptTaunter?.DevelopmentLockServerCombatPosition(enemy.transform.position + Quaternion.Euler(0f, -45f, 0f) * interceptForward * 4.35f);
            adaptGuardian?.DevelopmentLockServerCombatPosition(enemy.transform.position + Quaternion.Euler(0f, 45f, 0f) * interceptForward * 4.35f);
            adaptShield?.DevelopmentLockServerCombatPosition(enemy.transform.position + interceptForward * 4f);
            adaptShield?.DevelopmentGrantServerShieldWindow(2f);
            yield return new WaitForSecondsRealtime(EnemyAttackTiming.Windup(interceptAction, true));
            bool firedAllyIntercept = enemy.DevelopmentResolvePendingBossRuneAction(interceptAction);
            bool firedAllyInterceptSweep = adaptRolesReady && Mathf.Approximately(adaptTaunter.Health, interceptLHealth) && adaptTaunter.LastSurvivalSequence == interceptLSequence && Mathf.Approximately(adaptGuardian.Health, interceptBHealth) && adaptGuardian.LastSurvivalSequence == interceptBSequence && adaptShield.Health < interceptNHealth && adaptShield.LastSurvivalOutcome == NetworkSurvivalOutcome.Shielded && adaptShield.LastSurvivalAction == NetworkEnemyAction.BossPrismSweep;
            // Pins are released and the archetype restored before any verdict is computed, so both
            // happen whether or not the stages passed.
            adaptTaunter?.DevelopmentClearServerCombatPosition();
            adaptGuardian?.DevelopmentClearServerCombatPosition();
            adaptShield?.DevelopmentClearServerCombatPosition();
            enemy.Archetype = previousArchetype;
            // The adapt sequence reads 1 after volley 30002 (checked earlier), and the matrix
            // expects 3 with volley 30004 here, which matches one adapt each for 30003 and 30004.
            // The action order must be Retaliation, Pulse, Cage, Sweep, and each one must resolve.
            bool followUpMatrixPassed = directDodgeConsumed && allyInterceptConsumed && hitFollowUpAction == NetworkEnemyAction.BossRetaliation && firedAdaptPulse && hitFollowUpConsumedAction == NetworkEnemyAction.BossPulse && hitFollowUpConsumed && directDodgeAction == NetworkEnemyAction.BossPrismCage && firedDirectDodgeCage && interceptAction == NetworkEnemyAction.BossPrismSweep && firedAllyIntercept && networkEnemy.LastBossRuneAdaptSequence == 3 && networkEnemy.LastBossRuneAdaptVolleySequence == 30004;
            // Both results are stored statically. The sequence result also feeds the final
            // summary; the impact result is reported only in its own log line and field.
            developmentBossRuneAdaptSequencePassed = followUpMatrixPassed;
            developmentBossRuneAdaptImpactPassed = preparationClean && firedHitFollowUp && firedDirectDodgeFollowUp && firedAllyInterceptSweep;
            Debug.Log("[ServerBossRuneAdaptSequenceSmoke] hit=" + hitFollowUpAction + "->" + hitFollowUpConsumedAction + ":" + firedAdaptPulse + "/" + hitFollowUpConsumed + " directDodge=" + directDodgeConsumed + ":" + directDodgeAction + "/" + firedDirectDodgeCage + " allyIntercept=" + allyInterceptConsumed + ":" + interceptAction + "/" + firedAllyIntercept + " adapt=" + networkEnemy.LastBossRuneAdaptSequence + ":" + networkEnemy.LastBossRuneAdaptReason + "->" + networkEnemy.LastBossRuneAdaptFollowUp + " passed=" + followUpMatrixPassed);
            Debug.Log("[ServerBossRuneAdaptImpactSmoke] party=" + adaptRolesReady + " retaliationSafe=" + preparationClean + " pulse=" + firedHitFollowUp + " cage=" + firedDirectDodgeFollowUp + " sweep=" + firedAllyInterceptSweep + " survival=L:" + (adaptTaunter?.LastSurvivalSequence ?? 0) + "/" + adaptTaunter?.LastSurvivalOutcome + "/B:" + (adaptGuardian?.LastSurvivalSequence ?? 0) + "/" + adaptGuardian?.LastSurvivalOutcome + "/N:" + (adaptShield?.LastSurvivalSequence ?? 0) + "/" + adaptShield?.LastSurvivalOutcome + " health=L:" + adaptPreparation.x.ToString("0.0") + "->" + (adaptTaunter?.Health ?? -1f).ToString("0.0") + "/B:" + adaptPreparation.y.ToString("0.0") + "->" + (adaptGuardian?.Health ?? -1f).ToString("0.0") + "/N:" + adaptPreparation.z.ToString("0.0") + "->" + (adaptShield?.Health ?? -1f).ToString("0.0") + " passed=" + developmentBossRuneAdaptImpactPassed);
            yield return new WaitForSecondsRealtime(.35f);

            // fissureLanding is the first live Bram. It is reused for the rest of the method as
            // the fissure target, the cage guardian, the pulse victim and the rune hit victim.
            CoopNetworkPlayer fissureLanding = null;
            foreach (CoopNetworkPlayer hero in CoopNetworkPlayer.ActivePlayers)
                if (hero != null && hero.IsServer && hero.RoleId == HeroRoleId.Bram && hero.Health > 0f)
                {
                    fissureLanding = hero;
                    break;
                }
            bool tauntPriorityProbed = fissureLanding != null && enemy.DevelopmentProbeBossFissureForcedTarget(fissureLanding);
            Debug.Log("[ServerBossFissureTauntPrioritySmoke] target=" + (fissureLanding?.UserId ?? "missing") + " role=" + fissureLanding?.RoleId + " passed=" + tauntPriorityProbed);

            // Action sequence numbering is moved past 30004 before the fissure is published.
            // initialFissureTarget then holds the published sequence, so the handoff can be shown
            // to republish with a higher one.
            networkEnemy.DevelopmentReserveActionSequenceAfter(30004);
            bool fissurePublished = fissureLanding != null && enemy.DevelopmentBeginBossFissureHandoffProbe(fissureLanding);
            int initialFissureTarget = networkEnemy.DevelopmentPublishedActionSequence;
            ulong handoffTarget = ulong.MaxValue;
            // A 0.04-second real-time gap separates publishing the fissure from completing the
            // handoff.
            yield return new WaitForSecondsRealtime(.04f);
            int handoffRequested = 0, handoffApplied = 0;
            // Reorder mode uses the dual handoff probe, which also reports fallback request and
            // apply counts. In the other mode both counts stay zero.
            bool fissureMutated = fissurePublished && (!BossRuneHandoffReorderOnlySmoke() ? enemy.DevelopmentCompleteBossFissureHandoffProbe(fissureLanding, out handoffTarget) : enemy.DevelopmentCompleteBossFissureDualHandoffProbe(fissureLanding, out handoffTarget, out handoffRequested, out handoffApplied));
            // A pass needs a real replacement: a target other than ulong.MaxValue and other than
            // the landing hero, and a republished BossFissure flagged as a handoff, with a higher
            // sequence and the new client id. At least one handoff must be counted. In reorder
            // mode it also needs exactly 1 request, 3 applied and 1 fallback pressure conversion.
            bool fissureMutationPassed = fissureMutated && handoffTarget != ulong.MaxValue && handoffTarget != fissureLanding.OwnerClientId && networkEnemy.DevelopmentPublishedAction == NetworkEnemyAction.BossFissure && networkEnemy.DevelopmentPublishedTargetHandoff && networkEnemy.DevelopmentPublishedActionSequence > initialFissureTarget && networkEnemy.DevelopmentPublishedTargetClientId == handoffTarget && enemy.DevelopmentBossFissureTargetHandoffs > 0 && (!BossRuneHandoffReorderOnlySmoke() || (handoffRequested == 1 && handoffApplied == 3 && enemy.DevelopmentBossRuneFallbackPressureConversions == 1));
            Debug.Log("[ServerBossFissureTargetHandoffSmoke] initial=" + (fissureLanding?.OwnerClientId ?? ulong.MaxValue) + " replacement=" + handoffTarget + " sequence=" + initialFissureTarget + "->" + networkEnemy.DevelopmentPublishedActionSequence + " handoffs=" + enemy.DevelopmentBossFissureTargetHandoffs + " fallback=" + handoffRequested + "+" + handoffApplied + "/conversions:" + enemy.DevelopmentBossRuneFallbackPressureConversions + " passed=" + fissureMutationPassed);
            // Outside reorder mode the fallback matrix does not run and counts as passed. In
            // reorder mode it starts false, and only the block below can set it, so a failed
            // handoff leaves it false.
            bool simulatedRuneMatrixPassed = !BossRuneHandoffReorderOnlySmoke();

            if (BossRuneHandoffReorderOnlySmoke() && fissureMutationPassed)
            {
                // Finds the hero now holding the handoff target and the Lumi. This loop has no
                // break, so the last Lumi in ActivePlayers is kept.
                CoopNetworkPlayer fissureImpactTarget = null, nonTargetLumi = null;
                foreach (CoopNetworkPlayer engagedHero in CoopNetworkPlayer.ActivePlayers)
                    if (engagedHero != null && engagedHero.IsServer)
                    {
                        if (engagedHero.OwnerClientId == handoffTarget) fissureImpactTarget = engagedHero;
                        if (engagedHero.RoleId == HeroRoleId.Lumi) nonTargetLumi = engagedHero;
                    }
                // These baselines for the three heroes and for the adapt and trinity counters let
                // the checks after the volley show which of them changed. -1 marks a missing hero.
                float fissureImpactTargetHealth = fissureImpactTarget?.Health ?? -1f;
                float fissureLandingHealth = fissureLanding?.Health ?? -1f;
                float nonTargetLumiHealth = nonTargetLumi?.Health ?? -1f;
                int directFissureTargetDodges = fissureImpactTarget?.ServerAttackDodges ?? -1;
                int fissureLandingSequence = fissureLanding?.LastSurvivalSequence ?? -1;
                int nonTargetLumiSequence = nonTargetLumi?.LastSurvivalSequence ?? -1;
                int directFissureAdaptSequence = networkEnemy.LastBossRuneAdaptSequence;
                int directFissureTrinityClearSequence = networkEnemy.LastTrinityClearSequence;
                int directFissureTrinityBreakSequence = networkEnemy.LastTrinityBreakSequence;
                EnemyArchetype directFissureArchetype = enemy.Archetype;
                enemy.Archetype = EnemyArchetype.RiftWarden;
                // The armed volley must target the handoff hero. The value returned in
                // directFissureDirections then serves as the volley id: it is passed to each
                // inspection and compared with the recorded adapt and queued follow-up volley
                // sequences.
                bool directFissureArmed = enemy.DevelopmentArmFallbackBossRuneVolley(out ulong directFissureVolleyTarget) && directFissureVolleyTarget == handoffTarget;
                int directFissureDirections = 0, directFissureFired = 0;
                bool directFissureStarted = directFissureArmed && enemy.DevelopmentFirePresentedBossRuneVolley(out directFissureDirections, out directFissureFired);
                // One frame is yielded between firing the volley and the first inspection.
                yield return null;
                int directFissurePreparedRequested = 0, directFissurePreparedApplied = 0, directFissurePreparedQuorum = 0, directFissurePreparedMask = 0;
                bool directFissurePreparedAllPending = false;
                // Just after firing, the volley must show 4 fired and 4 requested, 1 applied plus
                // a quorum of 3, all still pending, and a mask of 15, which has the low four bits
                // set.
                bool directFissurePreparationSettled = directFissureStarted && directFissureFired == 4 && networkEnemy.DevelopmentInspectFallbackRuneVolley(directFissureDirections, out directFissurePreparedRequested, out _, out _, out _, out _, out directFissurePreparedApplied, out directFissurePreparedQuorum, out directFissurePreparedAllPending, out directFissurePreparedMask) && directFissurePreparedRequested == 4 && directFissurePreparedApplied == 1 && directFissurePreparedQuorum == 3 && directFissurePreparedAllPending && directFissurePreparedMask == 15;
                // Polls once per frame for up to 2.2 real seconds until no rune is pending and all
                // 4 have settled. The resolution passes only with exactly 1 dodge and 3 expiries;
                // if the deadline comes first, directFissureResolutionSettled stays false.
                float preparationDeadline = Time.realtimeSinceStartup + 2.2f;
                bool directFissureResolutionSettled = false;
                int directFissureDodgeResolutions = 0, directFissureExpiryResolutions = 0;
                while (Time.realtimeSinceStartup < preparationDeadline)
                {
                    networkEnemy.DevelopmentInspectFallbackRuneVolley(directFissureDirections, out int pendingRunes, out int settledRunes, out _, out directFissureDodgeResolutions, out directFissureExpiryResolutions, out _, out _, out _, out _);
                    if (pendingRunes == 0 && settledRunes == 4)
                    {
                        directFissureResolutionSettled = directFissureDodgeResolutions == 1 && directFissureExpiryResolutions == 3;
                        break;
                    }
                    yield return null;
                }
                // The Bram landing hero and the Lumi must be untouched by the volley, keeping the
                // same health and survival sequence.
                bool fissureImpactBeforeReleased = fissureLanding != null && nonTargetLumi != null && Mathf.Approximately(fissureLanding.Health, fissureLandingHealth) && Mathf.Approximately(nonTargetLumi.Health, nonTargetLumiHealth) && fissureLanding.LastSurvivalSequence == fissureLandingSequence && nonTargetLumi.LastSurvivalSequence == nonTargetLumiSequence;
                // The handoff target must have dodged: health is unchanged and the server dodge
                // count is exactly one higher.
                bool directFissureProtected = fissureImpactTarget != null && Mathf.Approximately(fissureImpactTarget.Health, fissureImpactTargetHealth) && fissureImpactTarget.ServerAttackDodges == directFissureTargetDodges + 1 && fissureImpactTarget.LastSurvivalOutcome == NetworkSurvivalOutcome.Dodged;
                // A one-bit mask made from the target's role: 1 shifted left by its RoleId value.
                // With no target it is 0, which makes directFissureAdapted false.
                byte affectedRoleMask = fissureImpactTarget == null ? (byte)0 : (byte)(1 << (int)fissureImpactTarget.RoleId);
                // Adapted means the required role mask narrowed to that single bit, and exactly
                // one new adapt was recorded for this volley, with reason DirectDodge and
                // follow-up BossPrismCage, also queued for this volley. Neither the trinity clear
                // nor the trinity break sequence may have moved.
                bool directFissureAdapted = affectedRoleMask != 0 && networkEnemy.DevelopmentBossRuneRequiredRoleMask == affectedRoleMask && networkEnemy.LastBossRuneAdaptSequence == directFissureAdaptSequence + 1 && networkEnemy.LastBossRuneAdaptVolleySequence == directFissureDirections && networkEnemy.LastBossRuneAdaptReason == BossRuneAdaptReason.DirectDodge && networkEnemy.LastBossRuneAdaptFollowUp == NetworkEnemyAction.BossPrismCage && enemy.DevelopmentQueuedBossRuneFollowUp == NetworkEnemyAction.BossPrismCage && enemy.DevelopmentQueuedBossRuneFollowUpVolleySequence == directFissureDirections && networkEnemy.LastTrinityClearSequence == directFissureTrinityClearSequence && networkEnemy.LastTrinityBreakSequence == directFissureTrinityBreakSequence;
                simulatedRuneMatrixPassed = directFissurePreparationSettled && directFissureResolutionSettled && fissureImpactBeforeReleased && directFissureProtected && directFissureAdapted;
                enemy.DevelopmentHoldTimingProbe();
                yield return new WaitForSecondsRealtime(PartyDefeatArbitrationSeconds);

                // Presentation and feedback counters are read before the cage, so each can be
                // checked to grow by exactly one windup and one impact.
                int cageWallsBefore = enemy.DevelopmentPrismCageWallsResolved;
                int cageWindupsBefore = RiftWardenAttackPresentation.CageWindups;
                int cageResolutionsBefore = RiftWardenAttackPresentation.CageResolutions;
                int cageWindupFeedbackBefore = CombatFeedback.PrismCageWindupsPlayed;
                int cageImpactFeedbackBefore = CombatFeedback.PrismCageImpactsPlayed;
                // The cage is begun only when the adapt check passed. Otherwise the action is
                // None, and every cage check below fails.
                NetworkEnemyAction fallbackCageAction = directFissureAdapted ? enemy.DevelopmentBeginPendingBossRuneAction() : NetworkEnemyAction.None;
                Vector3 cageForward = enemy.CurrentPrismDirection;
                EnemyAgent.PrismCageWall(enemy.transform.position, cageForward, 0, 1f, out Vector3 cageCenter, out Vector3 cageNormal, out float cageSpacing);
                float cageLumiHealth = nonTargetLumi?.Health ?? -1f, cageLandingHealth = fissureLanding?.Health ?? -1f, cageTargetHealth = fissureImpactTarget?.Health ?? -1f;
                int cageLumiSequence = nonTargetLumi?.LastSurvivalSequence ?? -1, cageTargetSequence = fissureImpactTarget?.LastSurvivalSequence ?? -1;
                nonTargetLumi?.DevelopmentLockServerCombatPosition(enemy.transform.position + cageForward * .3f);
                fissureLanding?.DevelopmentLockServerCombatPosition(cageCenter + cageNormal * (cageSpacing * .5f));
                fissureLanding?.DevelopmentGrantServerGuardWindow(2f);
                fissureImpactTarget?.DevelopmentLockServerCombatPosition(enemy.transform.position - cageForward * .3f);
                // The warning is checked right after beginning, before the windup: 4 active
                // telegraphs, plus one new cage windup in both presentation and combat feedback.
                bool cageWarningPresented = fallbackCageAction == NetworkEnemyAction.BossPrismCage && networkEnemy.DevelopmentPublishedAction == NetworkEnemyAction.BossPrismCage && EnemyAttackTelegraph.ActiveCount == 4 && RiftWardenAttackPresentation.CageWindups == cageWindupsBefore + 1 && CombatFeedback.PrismCageWindupsPlayed == cageWindupFeedbackBefore + 1;
                yield return new WaitForSecondsRealtime(EnemyAttackTiming.Windup(fallbackCageAction, true));
                bool fallbackCageResolved = enemy.DevelopmentResolvePendingBossRuneAction(fallbackCageAction);
                // Impact needs 4 more cage walls resolved, one more resolution in presentation and
                // in feedback, and the Lumi untouched. The guarding Bram must be damaged and
                // recorded as Guarded, and the handoff target must be untouched.
                bool fallbackCageImpact = fallbackCageResolved && enemy.DevelopmentPrismCageWallsResolved == cageWallsBefore + 4 && RiftWardenAttackPresentation.CageResolutions == cageResolutionsBefore + 1 && CombatFeedback.PrismCageImpactsPlayed == cageImpactFeedbackBefore + 1 && nonTargetLumi != null && Mathf.Approximately(nonTargetLumi.Health, cageLumiHealth) && nonTargetLumi.LastSurvivalSequence == cageLumiSequence && fissureLanding != null && fissureLanding.Health < cageLandingHealth && fissureLanding.LastSurvivalOutcome == NetworkSurvivalOutcome.Guarded && fissureLanding.LastSurvivalAction == NetworkEnemyAction.BossPrismCage && fissureImpactTarget != null && Mathf.Approximately(fissureImpactTarget.Health, cageTargetHealth) && fissureImpactTarget.LastSurvivalSequence == cageTargetSequence;
                bool fallbackCagePassed = cageWarningPresented && fallbackCageImpact;
                simulatedRuneMatrixPassed &= fallbackCagePassed;
                enemy.Archetype = directFissureArchetype;
                // Every active player's pin is cleared, not only the three used in the stage.
                foreach (CoopNetworkPlayer engagedHero in CoopNetworkPlayer.ActivePlayers)
                    engagedHero?.DevelopmentClearServerCombatPosition();
                Debug.Log("[ServerBossRuneFallbackVolleySmoke] armed=" + directFissureArmed + " fired=" + directFissureStarted + "/" + directFissureFired + " layout=" + directFissurePreparedApplied + "+" + directFissurePreparedQuorum + "/mask:0x" + directFissurePreparedMask.ToString("X") + " resolved=dodge:" + directFissureDodgeResolutions + "/expiry:" + directFissureExpiryResolutions + " quorum=0x" + networkEnemy.DevelopmentBossRuneRequiredRoleMask.ToString("X") + "/adapt:" + networkEnemy.LastBossRuneAdaptReason + "->" + networkEnemy.LastBossRuneAdaptFollowUp + "/trinity:" + (networkEnemy.LastTrinityClearSequence - directFissureTrinityClearSequence) + ":" + (networkEnemy.LastTrinityBreakSequence - directFissureTrinityBreakSequence) + " target=" + directFissureVolleyTarget + "/" + fissureImpactTarget?.RoleId + " health=" + fissureImpactTargetHealth.ToString("0.0") + "->" + cageTargetHealth.ToString("0.0") + " released=L:" + nonTargetLumiHealth.ToString("0.0") + "->" + cageLumiHealth.ToString("0.0") + "/B:" + fissureLandingHealth.ToString("0.0") + "->" + cageLandingHealth.ToString("0.0") + " dynamic=" + directFissureAdapted + " passed=" + simulatedRuneMatrixPassed);
                Debug.Log("[ServerBossRuneFallbackCageSmoke] action=" + fallbackCageAction + " warning=" + cageWarningPresented + " resolved=" + fallbackCageResolved + "/walls:" + (enemy.DevelopmentPrismCageWallsResolved - cageWallsBefore) + " impact=" + fallbackCageImpact + " survival=L:" + cageLumiHealth.ToString("0.0") + "->" + (nonTargetLumi?.Health ?? -1f).ToString("0.0") + "/B:" + cageLandingHealth.ToString("0.0") + "->" + (fissureLanding?.Health ?? -1f).ToString("0.0") + "/" + fissureLanding?.LastSurvivalOutcome + "/N:" + cageTargetHealth.ToString("0.0") + "->" + (fissureImpactTarget?.Health ?? -1f).ToString("0.0") + " passed=" + fallbackCagePassed);

                // The reduced-quorum probes take a role mask: 4 has only bit 2 set, and 6 has bits
                // 1 and 2. Each returns its adapt result and a trinity flag, and the combined
                // quorum pass needs all three trinity flags false.
                bool oneHitQuorum = networkEnemy.DevelopmentProbeReducedBossRuneQuorum(40001, 4, BossRuneAdaptReason.Hit, out var oneHitAdapt, out bool oneHitTrinity);
                enemy.Archetype = EnemyArchetype.RiftWarden;
                enemy.DevelopmentHoldTimingProbe();
                yield return new WaitForSecondsRealtime(PartyDefeatArbitrationSeconds);
                // The reduced pulse runs only when the one-hit probe succeeded. Its warning
                // expects exactly 1 active telegraph, against 4 for the cage and the sweep.
                NetworkEnemyAction reducedPulseAction = oneHitQuorum ? enemy.DevelopmentBeginPendingBossRuneAction() : NetworkEnemyAction.None;
                Vector3 pulseForward = enemy.transform.forward.sqrMagnitude > .01f ? enemy.transform.forward.normalized : Vector3.forward;
                float pulseLumiHealth = nonTargetLumi?.Health ?? -1f, pulseLandingHealth = fissureLanding?.Health ?? -1f, pulseTargetHealth = fissureImpactTarget?.Health ?? -1f;
                int pulseLumiDodges = nonTargetLumi?.ServerAttackDodges ?? -1, pulseTargetSequence = fissureImpactTarget?.LastSurvivalSequence ?? -1;
                // Same pulse layout as before: the Lumi dodges 4 units ahead, the Bram is hit at
                // 90 degrees, and the handoff target, 8.2 units behind, must stay untouched.
                nonTargetLumi?.DevelopmentLockServerCombatPosition(enemy.transform.position + pulseForward * 4f);
                nonTargetLumi?.DevelopmentGrantServerDodgeWindow(2f);
                fissureLanding?.DevelopmentLockServerCombatPosition(enemy.transform.position + Quaternion.Euler(0f, 90f, 0f) * pulseForward * 4f);
                fissureImpactTarget?.DevelopmentLockServerCombatPosition(enemy.transform.position - pulseForward * 8.2f);
                bool reducedPulseWarning = reducedPulseAction == NetworkEnemyAction.BossPulse && networkEnemy.DevelopmentPublishedAction == NetworkEnemyAction.BossPulse && EnemyAttackTelegraph.ActiveCount == 1;
                yield return new WaitForSecondsRealtime(EnemyAttackTiming.Windup(reducedPulseAction, true));
                bool reducedPulseResolved = enemy.DevelopmentResolvePendingBossRuneAction(reducedPulseAction);
                bool reducedPulseImpact = reducedPulseResolved && nonTargetLumi != null && Mathf.Approximately(nonTargetLumi.Health, pulseLumiHealth) && nonTargetLumi.ServerAttackDodges == pulseLumiDodges + 1 && nonTargetLumi.LastSurvivalOutcome == NetworkSurvivalOutcome.Dodged && nonTargetLumi.LastSurvivalAction == NetworkEnemyAction.BossPulse && fissureLanding != null && fissureLanding.Health < pulseLandingHealth && fissureLanding.LastSurvivalOutcome == NetworkSurvivalOutcome.Hit && fissureLanding.LastSurvivalAction == NetworkEnemyAction.BossPulse && fissureImpactTarget != null && Mathf.Approximately(fissureImpactTarget.Health, pulseTargetHealth) && fissureImpactTarget.LastSurvivalSequence == pulseTargetSequence;
                bool reducedPulsePassed = reducedPulseWarning && reducedPulseImpact;
                enemy.Archetype = directFissureArchetype;
                foreach (CoopNetworkPlayer engagedHero in CoopNetworkPlayer.ActivePlayers)
                    engagedHero?.DevelopmentClearServerCombatPosition();
                // The one-dodge probe is checked only by its own result, with no attack staged for
                // it. The two-intercept probe follows directly, and its sweep is the action
                // executed.
                bool oneDodgeQuorum = networkEnemy.DevelopmentProbeReducedBossRuneQuorum(40002, 4, BossRuneAdaptReason.DirectDodge, out var oneDodgeAdapt, out bool oneDodgeTrinity);
                byte twoInterceptMask = 6;
                bool twoInterceptQuorum = networkEnemy.DevelopmentProbeReducedBossRuneQuorum(40003, twoInterceptMask, BossRuneAdaptReason.AllyIntercept, out var twoInterceptAdapt, out bool twoInterceptTrinity);
                enemy.Archetype = EnemyArchetype.RiftWarden;
                enemy.DevelopmentHoldTimingProbe();
                yield return new WaitForSecondsRealtime(PartyDefeatArbitrationSeconds);

                // Ray, windup and impact counters are taken before the sweep, so each can be
                // checked to grow by exactly one sweep's worth.
                int sweepRaysBefore = enemy.DevelopmentPrismSweepRaysResolved;
                int sweepWindupsBefore = RiftWardenAttackPresentation.SweepWindups;
                int sweepResolutionsBefore = RiftWardenAttackPresentation.SweepResolutions;
                int sweepWindupFeedbackBefore = CombatFeedback.PrismSweepWindupsPlayed;
                int sweepImpactFeedbackBefore = CombatFeedback.PrismSweepImpactsPlayed;
                NetworkEnemyAction reducedSweepAction = twoInterceptQuorum ? enemy.DevelopmentBeginPendingBossRuneAction() : NetworkEnemyAction.None;
                Vector3 sweepForward = enemy.CurrentPrismDirection;
                float sweepLumiHealth = nonTargetLumi?.Health ?? -1f, sweepLandingHealth = fissureLanding?.Health ?? -1f, sweepTargetHealth = fissureImpactTarget?.Health ?? -1f;
                int sweepLumiSequence = nonTargetLumi?.LastSurvivalSequence ?? -1, sweepLandingSequence = fissureLanding?.LastSurvivalSequence ?? -1;
                // This layout mirrors the earlier sweep: the Lumi and Bram sit 4.35 units out at
                // -45 and +45 degrees and must stay untouched. The handoff target is ahead with a
                // shield window and must be damaged and Shielded, with 4 more sweep rays resolved.
                nonTargetLumi?.DevelopmentLockServerCombatPosition(enemy.transform.position + Quaternion.Euler(0f, -45f, 0f) * sweepForward * 4.35f);
                fissureLanding?.DevelopmentLockServerCombatPosition(enemy.transform.position + Quaternion.Euler(0f, 45f, 0f) * sweepForward * 4.35f);
                fissureImpactTarget?.DevelopmentLockServerCombatPosition(enemy.transform.position + sweepForward * 4f);
                fissureImpactTarget?.DevelopmentGrantServerShieldWindow(2f);
                bool reducedSweepWarning = reducedSweepAction == NetworkEnemyAction.BossPrismSweep && networkEnemy.DevelopmentPublishedAction == NetworkEnemyAction.BossPrismSweep && EnemyAttackTelegraph.ActiveCount == 4 && RiftWardenAttackPresentation.SweepWindups == sweepWindupsBefore + 1 && CombatFeedback.PrismSweepWindupsPlayed == sweepWindupFeedbackBefore + 1;
                yield return new WaitForSecondsRealtime(EnemyAttackTiming.Windup(reducedSweepAction, true));
                bool reducedSweepResolved = enemy.DevelopmentResolvePendingBossRuneAction(reducedSweepAction);
                bool reducedSweepImpact = reducedSweepResolved && enemy.DevelopmentPrismSweepRaysResolved == sweepRaysBefore + 4 && RiftWardenAttackPresentation.SweepResolutions == sweepResolutionsBefore + 1 && CombatFeedback.PrismSweepImpactsPlayed == sweepImpactFeedbackBefore + 1 && nonTargetLumi != null && Mathf.Approximately(nonTargetLumi.Health, sweepLumiHealth) && nonTargetLumi.LastSurvivalSequence == sweepLumiSequence && fissureLanding != null && Mathf.Approximately(fissureLanding.Health, sweepLandingHealth) && fissureLanding.LastSurvivalSequence == sweepLandingSequence && fissureImpactTarget != null && fissureImpactTarget.Health < sweepTargetHealth && fissureImpactTarget.LastSurvivalOutcome == NetworkSurvivalOutcome.Shielded && fissureImpactTarget.LastSurvivalAction == NetworkEnemyAction.BossPrismSweep;
                bool reducedSweepPassed = reducedSweepWarning && reducedSweepImpact;
                enemy.Archetype = directFissureArchetype;
                foreach (CoopNetworkPlayer engagedHero in CoopNetworkPlayer.ActivePlayers)
                    engagedHero?.DevelopmentClearServerCombatPosition();
                bool dynamicQuorumPassed = oneHitQuorum && reducedPulsePassed && oneDodgeQuorum && twoInterceptQuorum && reducedSweepPassed && !oneHitTrinity && !oneDodgeTrinity && !twoInterceptTrinity;
                simulatedRuneMatrixPassed &= dynamicQuorumPassed;
                Debug.Log("[ServerBossRuneDynamicQuorumMatrixSmoke] oneHit=" + oneHitQuorum + ":" + oneHitAdapt + "/trinity:" + oneHitTrinity + "/execute:" + reducedPulseWarning + ":" + reducedPulseImpact + " oneDodge=" + oneDodgeQuorum + ":" + oneDodgeAdapt + "/trinity:" + oneDodgeTrinity + " twoIntercept=" + twoInterceptQuorum + ":0x" + twoInterceptMask.ToString("X") + "/" + twoInterceptAdapt + "/trinity:" + twoInterceptTrinity + "/execute:" + reducedSweepWarning + ":" + reducedSweepImpact + " passed=" + dynamicQuorumPassed);
            }

            // Outside reorder mode simulatedRuneMatrixPassed is true, so this leaves the handoff
            // result as it was.
            fissureMutationPassed &= simulatedRuneMatrixPassed;
            yield return new WaitForSecondsRealtime(PartyDefeatArbitrationSeconds);
            enemy.DevelopmentHoldTimingProbe();
            // The boss goes back to phase 1 before the pattern pass, after the timing probe is
            // held.
            enemy.DevelopmentSetBossPhase(1);
            yield return new WaitForSecondsRealtime(.08f);
            // Publishes each of the eight attack types in turn, with the windup from
            // EnemyAttackTiming using false as the second argument. Each cycle lasts its windup
            // plus 0.22 and 0.45 seconds. BossFissure aims at the Bram's position, client id and
            // role when a Bram exists. Every other attack aims 4 units ahead, with ulong.MaxValue
            // as the client id and Lumi as the role argument.
            var attacks = new[] { NetworkEnemyAction.Melee, NetworkEnemyAction.Rune, NetworkEnemyAction.BossPulse, NetworkEnemyAction.BossFissure, NetworkEnemyAction.BossSummon, NetworkEnemyAction.BossRetaliation, NetworkEnemyAction.BossPrismSweep, NetworkEnemyAction.BossPrismCage };
            foreach (var attack in attacks)
            {
                float windup = EnemyAttackTiming.Windup(attack, false);
                Vector3 target = attack == NetworkEnemyAction.BossFissure && fissureLanding != null ? fissureLanding.transform.position : enemy.transform.position + enemy.transform.forward * 4f;
                networkEnemy.PublishAction(attack, enemy.transform.position, enemy.transform.forward, target, windup, attack == NetworkEnemyAction.BossFissure && fissureLanding != null ? fissureLanding.OwnerClientId : ulong.MaxValue, attack == NetworkEnemyAction.BossFissure && fissureLanding != null ? fissureLanding.RoleId : HeroRoleId.Lumi, false, 0f);
                yield return new WaitForSecondsRealtime(windup);
                // Only the Rune pattern spawns a real projectile. It uses volley slot 2 and
                // carries the Bram's client id and role when one exists.
                if (attack == NetworkEnemyAction.Rune) networkEnemy.SpawnRuneProjectile(enemy.Game, new Vector3(-12f, 1f, -12f), Vector3.left, 0f, 8f, 1.4f, fissureLanding?.OwnerClientId ?? ulong.MaxValue, fissureLanding?.RoleId, 2, 0, false);
                yield return new WaitForSecondsRealtime(.22f);
                networkEnemy.CancelPublishedAction();
                yield return new WaitForSecondsRealtime(.45f);
            }
            // Waits up to 2 real seconds for the first rune projectile resolution to be recorded
            // (sequence above 0), then pauses 0.15 seconds more.
            float volleySettledDeadline = Time.realtimeSinceStartup + 2f;
            while (Time.realtimeSinceStartup < volleySettledDeadline && networkEnemy.LastRuneProjectileResolutionSequence <= 0) yield return null;
            yield return new WaitForSecondsRealtime(.15f);

            // rSlotOne reuses the Bram from the fissure stages, and rSlotZero is the first live
            // Nox. Either may be null; its test is then skipped and its result stays false.
            enemy.Game?.DevelopmentEndSpawnProtection();
            CoopNetworkPlayer rSlotOne = fissureLanding, rSlotZero = null;
            foreach (var hero in CoopNetworkPlayer.ActivePlayers)
                if (hero != null && hero.IsServer && hero.RoleId == HeroRoleId.Nox && hero.Health > 0f) { rSlotZero = hero; break; }
            bool roleProjectileHitPassed = false;
            if (rSlotOne != null)
            {
                // Hit test: the projectile starts at (-10, 1.45, 8), moving along +x, 2 units from
                // the victim pinned at (-8, 1, 8). The recorded resolution point must lie within
                // 1.1 of (-8, 1.45, 8), the victim position raised by 0.45.
                Vector3 victimPosition = new Vector3(-8f, 1f, 8f);
                rSlotOne.DevelopmentLockServerCombatPosition(victimPosition);
                yield return new WaitForSecondsRealtime(.08f);
                float beforeRoleHitHealth = rSlotOne.Health;
                int beforeRoleHitSequence = networkEnemy.LastRuneProjectileResolutionSequence;
                networkEnemy.SpawnRuneProjectile(enemy.Game, new Vector3(-10f, 1.45f, 8f), Vector3.right, 1f, 8f, 1.4f, rSlotOne.OwnerClientId, rSlotOne.RoleId, 0, 0, false);
                // Waits up to 1 real second for the resolution sequence to pass its snapshot. A
                // timeout leaves the sequence check false.
                float roleHitDeadline = Time.realtimeSinceStartup + 1f;
                while (Time.realtimeSinceStartup < roleHitDeadline && networkEnemy.LastRuneProjectileResolutionSequence <= beforeRoleHitSequence) yield return null;
                // The role checks are fixed to Bram because rSlotOne was chosen as a Bram. The
                // slot must be 0, matching the spawn call.
                roleProjectileHitPassed = networkEnemy.LastRuneProjectileResolutionSequence > beforeRoleHitSequence && networkEnemy.LastRuneProjectileHit && networkEnemy.LastRuneProjectileTargetClientId == rSlotOne.OwnerClientId && networkEnemy.LastRuneProjectileTargetRole == HeroRoleId.Bram && networkEnemy.LastRuneProjectileResolutionClientId == rSlotOne.OwnerClientId && networkEnemy.LastRuneProjectileResolutionRole == HeroRoleId.Bram && networkEnemy.LastRuneProjectileVolleySlot == 0 && Vector3.Distance(networkEnemy.LastRuneProjectileResolutionPoint, victimPosition + Vector3.up * .45f) <= 1.1f && rSlotOne.Health < beforeRoleHitHealth;
                Debug.Log("[ServerBossRuneRoleHitSmoke] target=" + rSlotOne.UserId + " role=" + networkEnemy.LastRuneProjectileTargetRole + " resolved=" + networkEnemy.LastRuneProjectileResolutionRole + " slot=" + networkEnemy.LastRuneProjectileVolleySlot + " health=" + beforeRoleHitHealth.ToString("0.0") + "->" + rSlotOne.Health.ToString("0.0") + " passed=" + roleProjectileHitPassed);
                rSlotOne.DevelopmentClearServerCombatPosition();
                // After the hit, the Bram is released and given ApplyServerHealing(1f) before the
                // dodge test.
                rSlotOne.ApplyServerHealing(1f);
                yield return new WaitForSecondsRealtime(.15f);
            }
            bool roleProjectileDodgePassed = false;
            if (rSlotZero != null)
            {
                // Dodge test: the same geometry, mirrored to (8, 1, 8), with the spawn 2 units
                // away at (6, 1.45, 8), slot 1 and a 0.75-second dodge window. A pass needs a
                // dodge and no hit, Nox recorded as both target and resolver, no health change and
                // a higher dodge count.
                Vector3 victimPosition = new Vector3(8f, 1f, 8f);
                rSlotZero.DevelopmentLockServerCombatPosition(victimPosition);
                rSlotZero.DevelopmentGrantServerDodgeWindow(.75f);
                yield return new WaitForSecondsRealtime(.08f);
                float beforeRoleDodgeHealth = rSlotZero.Health;
                int beforeRoleDodges = rSlotZero.ServerAttackDodges;
                int beforeRoleDodgeSequence = networkEnemy.LastRuneProjectileResolutionSequence;
                networkEnemy.SpawnRuneProjectile(enemy.Game, new Vector3(6f, 1.45f, 8f), Vector3.right, 8f, 8f, 1.4f, rSlotZero.OwnerClientId, rSlotZero.RoleId, 1, 0, false);
                float roleDodgeDeadline = Time.realtimeSinceStartup + 1f;
                while (Time.realtimeSinceStartup < roleDodgeDeadline && networkEnemy.LastRuneProjectileResolutionSequence <= beforeRoleDodgeSequence) yield return null;
                roleProjectileDodgePassed = networkEnemy.LastRuneProjectileResolutionSequence > beforeRoleDodgeSequence && networkEnemy.LastRuneProjectileDodged && !networkEnemy.LastRuneProjectileHit && networkEnemy.LastRuneProjectileTargetClientId == rSlotZero.OwnerClientId && networkEnemy.LastRuneProjectileTargetRole == HeroRoleId.Nox && networkEnemy.LastRuneProjectileResolutionClientId == rSlotZero.OwnerClientId && networkEnemy.LastRuneProjectileResolutionRole == HeroRoleId.Nox && networkEnemy.LastRuneProjectileVolleySlot == 1 && Vector3.Distance(networkEnemy.LastRuneProjectileResolutionPoint, victimPosition + Vector3.up * .45f) <= 1.1f && Mathf.Approximately(rSlotZero.Health, beforeRoleDodgeHealth) && rSlotZero.ServerAttackDodges > beforeRoleDodges;
                Debug.Log("[ServerBossRuneRoleDodgeSmoke] target=" + rSlotZero.UserId + " role=" + networkEnemy.LastRuneProjectileTargetRole + " resolved=" + networkEnemy.LastRuneProjectileResolutionRole + " slot=" + networkEnemy.LastRuneProjectileVolleySlot + " health=" + beforeRoleDodgeHealth.ToString("0.0") + "->" + rSlotZero.Health.ToString("0.0") + " dodges=" + beforeRoleDodges + "->" + rSlotZero.ServerAttackDodges + " passed=" + roleProjectileDodgePassed);
                rSlotZero.DevelopmentClearServerCombatPosition();
                yield return new WaitForSecondsRealtime(.15f);
            }

            // Independent lifecycle: four untargeted projectiles (ulong.MaxValue, null role) fill
            // slots 0 to 3 of volley MigrationBossRuneVolleySequence, spaced 0.4 apart along x
            // from -14. Each spawn sequence is stored, so slots 0 and 1 can be resolved directly
            // with different flag pairs, while slots 2 and 3 are left to resolve by themselves.
            int slotRuneSourceSequence = networkEnemy.LastRuneProjectileResolutionSequence;
            int slotRuneRejectSequence = networkEnemy.ServerRuneProjectileCapacityRejections;
            int[] slotRuneSpawns = new int[4];
            for (byte i = 0; i < 4; i++)
            {
                networkEnemy.SpawnRuneProjectile(enemy.Game, new Vector3(-14f + i * .4f, 1f, -14f), Vector3.left, 0f, 1f, .45f, ulong.MaxValue, null, i, MigrationBossRuneVolleySequence, false);
                slotRuneSpawns[i] = networkEnemy.DevelopmentLastRuneProjectileSpawnSequence;
            }
            networkEnemy.ResolveRuneProjectile(slotRuneSpawns[0], new Vector3(-14f, 1f, -14f), true, false, ulong.MaxValue, null);
            networkEnemy.ResolveRuneProjectile(slotRuneSpawns[1], new Vector3(-13.6f, 1f, -14f), false, true, ulong.MaxValue, null);
            // Waits up to 1.5 seconds for four resolutions past the snapshot, then 0.12 seconds
            // more before inspecting. Capacity rejections must not grow during this stage.
            float slotRuneResolutionDeadline = Time.realtimeSinceStartup + 1.5f;
            while (Time.realtimeSinceStartup < slotRuneResolutionDeadline && networkEnemy.LastRuneProjectileResolutionSequence < slotRuneSourceSequence + 4)
                yield return null;
            yield return new WaitForSecondsRealtime(.12f);
            bool slotRunePassed = networkEnemy.DevelopmentInspectIndependentRuneLifecycle(MigrationBossRuneVolleySequence, out int slotResolved, out int slotHits, out int slotDodges, out int slotExpirations, out var slotMask);
            bool runeSlotLifecyclePassed = slotRunePassed && networkEnemy.ServerRuneProjectileCapacityRejections == slotRuneRejectSequence;
            // The only assignment that can set the static lifecycle flag true.
            developmentIndependentRuneLifecycleHostPassed = runeSlotLifecyclePassed;
            Debug.Log("[ServerRuneProjectileIndependentLifecycleSmoke] volley=" + MigrationBossRuneVolleySequence + " resolved=" + slotResolved + " hits=" + slotHits + " dodges=" + slotDodges + " expirations=" + slotExpirations + " slots=0x" + slotMask.ToString("X") + " rejections=" + (networkEnemy.ServerRuneProjectileCapacityRejections - slotRuneRejectSequence) + " passed=" + runeSlotLifecyclePassed);

            // Exercise dense server cadence: two full waves must recycle every slot.
            int saturationSourceSequence = networkEnemy.LastRuneProjectileResolutionSequence;
            // The rejection and reuse snapshots, like the resolution one above, turn the results
            // below into deltas over the two waves alone.
            int saturationRejectSequence = networkEnemy.ServerRuneProjectileCapacityRejections;
            int saturationReuseSequence = networkEnemy.ServerRuneProjectileSlotReuses;
            // One RuneVolleySource is passed by ref to both SpawnRuneVolley calls, so any state
            // the call keeps in it carries over from the first wave to the second.
            var volleyScope = new RuneVolleySource { enemy = enemy, networkEnemy = networkEnemy };
            SpawnRuneVolley(-13f, ref volleyScope);
            // Each wave gets up to 1.2 seconds: the first until 4 resolutions past the snapshot,
            // the second until 8 in total. Each wait is followed by a 0.12-second pause.
            float saturationFirstDeadline = Time.realtimeSinceStartup + 1.2f;
            while (Time.realtimeSinceStartup < saturationFirstDeadline && networkEnemy.LastRuneProjectileResolutionSequence < saturationSourceSequence + 4)
                yield return null;
            yield return new WaitForSecondsRealtime(.12f);
            SpawnRuneVolley(-11f, ref volleyScope);
            float saturationSecondDeadline = Time.realtimeSinceStartup + 1.2f;
            while (Time.realtimeSinceStartup < saturationSecondDeadline && networkEnemy.LastRuneProjectileResolutionSequence < saturationSourceSequence + 8)
                yield return null;
            yield return new WaitForSecondsRealtime(.12f);
            int saturatedResolutions = networkEnemy.LastRuneProjectileResolutionSequence - saturationSourceSequence;
            int saturationRejections = networkEnemy.ServerRuneProjectileCapacityRejections - saturationRejectSequence;
            int saturationReuses = networkEnemy.ServerRuneProjectileSlotReuses - saturationReuseSequence;
            // A pass needs exactly 8 resolutions, exactly 2 capacity rejections and at least 4
            // slot reuses across both waves.
            bool runeSaturationPassed = saturatedResolutions == 8 && saturationRejections == 2 && saturationReuses >= 4;
            Debug.Log("[ServerRuneProjectileSaturationSmoke] capacity=4 waves=2 resolutions=" + saturatedResolutions + " rejections=" + saturationRejections + " reuses=" + saturationReuses + " passed=" + runeSaturationPassed);

            // Restores phase 1 and the component's enabled state saved at the start.
            enemy.DevelopmentSetBossPhase(1);
            enemy.enabled = wasEnabled;
            // The overall verdict is the AND of thirteen stage results.
            // developmentBossRuneAdaptImpactPassed is not one of them.
            Debug.Log("[ServerEnemyAnimationSyncSmoke] patterns=" + attacks.Length + " targetRotation=" + targetRotationProbed + " distributedVolley=" + distributedVolleyProbed + " protectedVolley=" + protectedVolleyProbed + " trinityClear=" + trinityClearProbed + " trinityBreak=" + trinityBreakProbed + " runeFollowUp=" + followUpQueued + " runeAdaptSequence=" + followUpMatrixPassed + " directions=" + volleyDirections + " targets=" + volleyTargets + " roles=" + volleyRoles + " pressureSeparation=" + pressureSeparation.ToString("0.0") + " bramTaunt=" + tauntPriorityProbed + " targetHandoff=" + fissureMutationPassed + " runeHit=" + roleProjectileHitPassed + " runeDodge=" + roleProjectileDodgePassed + " runeLifecycle=" + runeSlotLifecyclePassed + " runeSaturation=" + runeSaturationPassed + " passed=" + (targetRotationProbed && distributedVolleyProbed && protectedVolleyProbed && trinityClearProbed && trinityBreakProbed && followUpQueued && followUpMatrixPassed && tauntPriorityProbed && fissureMutationPassed && roleProjectileHitPassed && roleProjectileDodgePassed && runeSlotLifecyclePassed && runeSaturationPassed));
        }

        /// <summary>
        /// The focused party counts as prepared when the server holds a Lumi, a Bram and a Nox
        /// hero that are spawned, standing and at full health, so no healing or revival is needed
        /// before the scripted damage.
        /// </summary>
        private static bool DevelopmentInspectFocusedPartyPreparation()
        {
            // One bit is set per prepared role via 1 << RoleId. Because the bits are ORed, two
            // heroes of the same role set the same bit. heroes counts every spawned server hero,
            // prepared or not, and is used only in the log.
            int preparedRoles = 0;
            int heroes = 0;
            foreach (CoopNetworkPlayer hero in CoopNetworkPlayer.ActivePlayers)
            {
                if (hero == null || !hero.IsServer || !hero.IsSpawned) continue;
                heroes++;
                // A hero counts only when it is not downed, has health above zero and is within
                // 0.01 of MaxHealth. Otherwise its role bit is left clear.
                if (hero.IsDowned || hero.Health <= 0f || hero.Health < hero.MaxHealth - .01f) continue;
                preparedRoles |= 1 << (int)hero.RoleId;
            }
            // Passes only when the mask equals 7, the low three bits, exactly. A missing bit, or
            // any other role bit set, fails it.
            bool prepared = preparedRoles == 7;
            Debug.Log("[FocusedPartyPreparationSmoke] heroes=" + heroes + " roles=0x" + preparedRoles.ToString("X") + " passed=" + prepared);
            return prepared;
        }
    }
}
