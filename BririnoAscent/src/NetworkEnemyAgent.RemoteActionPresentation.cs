/*
 * Turns replicated enemy action states into client-side presentation and records timing
 * diagnostics. PresentRemoteAction filters incoming states by sequence, handles boss fissure
 * target handoffs, then stores the state in remoteAction, remoteActionState and
 * remoteActionRemaining and fills the telegraph, aim-marker, safe-lane and target-indicator lists.
 * UpdateRemoteAction then counts remoteActionRemaining down each frame, moves every stored visual
 * to the current progress, and when the count reaches zero it releases them and plays the
 * resolution. Development helpers read command-line switches for injected delay and duplication;
 * UpdateDevelopmentDelayedActions later feeds queued states back into the same present methods.
 * Static rune lifecycle counters are reset when the Unity subsystems register.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

namespace Bririno.Ascent
{
    // Coordinates the visual action envelope only. Its owner remains the server-
    // side authority; peers merely present the already-reconciled replicated
    // animation/status state and discard telegraphs immediately at hit or cancel.
    public sealed partial class NetworkEnemyAgent : NetworkBehaviour
    {
        // Presents each replicated action sequence once; duplicate and stale
        // sequences are only counted.
        private void PresentRemoteAction(NetworkEnemyActionState current)
        {
            // A state whose sequence equals the last presented one is counted and ignored, so the
            // telegraphs and windup already on screen are not rebuilt.
            if (current.Sequence == lastPresentedActionSequence)
            {
                RemoteDuplicateActionsDiscarded++;
                return;
            }

            // A lower sequence is older than what is on screen. Ignoring it keeps a reordered,
            // late delivery from overwriting newer presentation; stale boss fissures also get
            // their own counter.
            if (current.Sequence < lastPresentedActionSequence)
            {
                RemoteStaleActionsDiscarded++;
                if (current.Kind == NetworkEnemyAction.BossFissure)
                    RemoteStaleBossFissureActionsDiscarded++;
                return;
            }

            // True only when a new BossFissure flagged as a handoff arrives while a BossFissure is
            // still counting down. It is passed to ReleaseRemoteTelegraphs below and stops the
            // skill animation from restarting.
            bool sharedHandoff = current.Kind == NetworkEnemyAction.BossFissure &&
                current.TargetHandoff && remoteAction == NetworkEnemyAction.BossFissure &&
                remoteActionRemaining > 0f;
            // This counter counts every fissure state flagged as a handoff, including one that
            // arrives with no fissure active and so takes the normal path.
            if (current.Kind == NetworkEnemyAction.BossFissure && current.TargetHandoff)
                RemoteBossFissureTargetHandoffs++;

            if (sharedHandoff)
            {
                // Route the same server-owned handoff sequence into the affected
                // peers' existing local role pedestals. Only the released and
                // acquired slots change; shared blockers and telegraphs continue.
                BossRuneVolleyPlan previous = remoteActionState.BossRuneVolley;
                BossRuneVolleyPlan replacement = current.BossRuneVolley;
                // Slot diffing runs only when either plan lists targets. When both TargetCount
                // values are zero, only the single TargetClientId comparison below applies.
                if (previous.TargetCount > 0 || replacement.TargetCount > 0)
                {
                    // released holds previous-plan slot indices whose client is missing from the
                    // replacement; acquired holds replacement slot indices whose client was
                    // missing from the previous plan. For example, previous clients {A, B} and
                    // replacement {A, C} give released [1] and acquired [1].
                    List<int> released = new List<int>();
                    List<int> acquired = new List<int>();
                    for (int i = 0; i < previous.TargetCount; i++)
                    {
                        bool stillTargeted = false;
                        for (int j = 0; j < replacement.TargetCount; j++)
                            if (previous.GetTargetClientId(i) == replacement.GetTargetClientId(j))
                            {
                                stillTargeted = true;
                                break;
                            }
                        if (!stillTargeted) released.Add(i);
                    }
                    for (int i = 0; i < replacement.TargetCount; i++)
                    {
                        bool previouslyTargeted = false;
                        for (int j = 0; j < previous.TargetCount; j++)
                            if (replacement.GetTargetClientId(i) == previous.GetTargetClientId(j))
                            {
                                previouslyTargeted = true;
                                break;
                            }
                        if (!previouslyTargeted) acquired.Add(i);
                    }
                    // Released and acquired slots are paired in list order. In the example above,
                    // B's slot pairs with C's: the VFX runs from B to C, B plays the release pose
                    // facing C, and C plays the acquire pose facing B.
                    int pairCount = Mathf.Min(released.Count, acquired.Count);
                    for (int pair = 0; pair < pairCount; pair++)
                    {
                        int oldSlot = released[pair];
                        int newSlot = acquired[pair];
                        CoopNetworkPlayer from = FindActionTargetPlayer(previous.GetTargetClientId(oldSlot));
                        CoopNetworkPlayer to = FindActionTargetPlayer(replacement.GetTargetClientId(newSlot));
                        // Either player may be missing, so the VFX receives possibly null
                        // transforms plus both plan points. Each pose falls back to the other
                        // side's plan point when that player is not found.
                        BossRuneHandoffVfx.Spawn(from?.transform, to?.transform,
                            previous.GetTargetPoint(oldSlot), replacement.GetTargetPoint(newSlot),
                            previous.GetTargetRole(oldSlot), replacement.GetTargetRole(newSlot));
                        from?.PresentBossRuneTargetHandoffPose(false, to != null ? to.transform.position : replacement.GetTargetPoint(newSlot));
                        to?.PresentBossRuneTargetHandoffPose(true, from != null ? from.transform.position : previous.GetTargetPoint(oldSlot));
                        RemoteBossFissureSlotHandoffs++;
                    }
                    // Released slots left without a partner play the release pose facing the
                    // action origin.
                    for (int extra = pairCount; extra < released.Count; extra++) {
                        int releasedSlot = released[extra];
                        FindActionTargetPlayer(previous.GetTargetClientId(releasedSlot))?.PresentBossRuneTargetHandoffPose(false, current.Origin);
                    }
                    // Acquired slots left without a partner play the acquire pose facing the
                    // action origin.
                    for (int extra = pairCount; extra < acquired.Count; extra++) {
                        int acquiredSlot = acquired[extra];
                        FindActionTargetPlayer(replacement.GetTargetClientId(acquiredSlot))?.PresentBossRuneTargetHandoffPose(true, current.Origin);
                    }
                    RemoteBossFissureSlotReleases += released.Count;
                    RemoteBossFissureSlotAcquires += acquired.Count;
                    // Each released slot that has no matching acquire counts as one fallback
                    // pressure conversion. Two releases and one acquire add 1; more acquires than
                    // releases add 0.
                    RemoteBossRuneFallbackPressureConversions += Mathf.Max(0, released.Count - acquired.Count);
                }
                // Local membership starts from the single TargetClientId fields. When either plan
                // lists targets, membership is instead recomputed from the plan lists.
                ulong localClient = NetworkManager.LocalClientId;
                bool previouslyTargetedLocal = remoteActionState.TargetClientId == localClient;
                bool nowTargetedLocal = current.TargetClientId == localClient;
                if (previous.TargetCount > 0 || replacement.TargetCount > 0)
                {
                    previouslyTargetedLocal = false;
                    nowTargetedLocal = false;
                    for (int i = 0; i < previous.TargetCount; i++) previouslyTargetedLocal |= previous.GetTargetClientId(i) == localClient;
                    for (int i = 0; i < replacement.TargetCount; i++) nowTargetedLocal |= replacement.GetTargetClientId(i) == localClient;
                }
                // Feedback plays only when local membership changes. Staying targeted, or staying
                // untargeted, produces no local handoff cue.
                if (previouslyTargetedLocal != nowTargetedLocal)
                {
                    CoopNetworkPlayer localPlayer = FindActionTargetPlayer(localClient);
                    // If the local player object is not found, the role comes from the state the
                    // local client is joining or leaving: current when acquiring, previous when
                    // releasing. It is clamped to 0 through the catalog count minus one.
                    HeroRoleId roleId = localPlayer != null
                        ? localPlayer.RoleId
                        : (HeroRoleId)Mathf.Clamp((int)(nowTargetedLocal ? current.TargetRole : remoteActionState.TargetRole),
                            0, HeroRoleCatalog.All.Count - 1);
                    Vector3 playerPosition = localPlayer != null
                        ? localPlayer.transform.position
                        : current.TargetPoint;
                    // The acquire or release counter advances only when PlayLocalBossTargetHandoff
                    // returns true. It also receives the action sequence.
                    if (CombatFeedback.PlayLocalBossTargetHandoff(nowTargetedLocal, roleId, playerPosition, current.Sequence))
                    {
                        if (nowTargetedLocal) RemoteLocalBossTargetAcquires++;
                        else RemoteLocalBossTargetReleases++;
                    }
                }
            }

            // Four-direction fissure volleys count as distributed. Target lanes equal TargetCount
            // and the rest are pressure lanes; for example, 4 directions with 3 targets gives 1
            // pressure lane. Max keeps the pressure count from going negative, and
            // RemoteDistributedBossRuneTargets keeps the largest target count seen.
            if (current.Kind == NetworkEnemyAction.BossFissure &&
                current.BossRuneVolley.DirectionCount == 4)
            {
                RemoteDistributedBossRuneVolleys++;
                RemoteDistributedBossRuneTargets = Mathf.Max(
                    RemoteDistributedBossRuneTargets,
                    current.BossRuneVolley.TargetCount);
                RemoteBossRuneTargetLaneCount = current.BossRuneVolley.TargetCount;
                RemoteBossRunePressureLaneCount = Mathf.Max(0,
                    current.BossRuneVolley.DirectionCount - current.BossRuneVolley.TargetCount);
            }

            // The sequence is recorded before any early return, so every later duplicate or stale
            // copy of this action is filtered. The previous visuals are released before
            // remoteActionState is replaced.
            lastPresentedActionSequence = current.Sequence;
            ReleaseRemoteTelegraphs(sharedHandoff);
            remoteAction = current.Kind;
            remoteActionState = current;
            remoteActionDuration = current.Duration;
            // elapsed is the server time since the action started, floored at zero. With Duration
            // 1.2 and a start 0.3 s ago, remaining is 0.9; with a start 1.5 s ago, remaining is 0
            // and the late-recovery branch below runs.
            float elapsed = Mathf.Max(0f, (float)(NetworkManager.ServerTime.Time - current.ServerStartTime));
            remoteActionRemaining = Mathf.Max(0f, current.Duration - elapsed);
            // Local reception skew and fixed-step timing make a hard 60 FPS equality
            // gate too brittle even for an explicitly judged local host/client pair.
            // Keep playback immediate, but retain the exact replicated-start diagnostic.
            if (current.Kind == NetworkEnemyAction.None)
            {
                // A None action clears the pending impact diagnostic, so
                // DevelopmentNotifyRemoteAnimationImpact records nothing. It also returns before
                // RemoteActionsReceived is counted.
                developmentRemoteImpactSequence = 0;
                developmentRemoteImpactAction = NetworkEnemyAction.None;
                return;
            }
            // When a follow-up is expected, an optional retaliation must arrive first. A later
            // action of the expected kind is then counted and clears all four tracker fields;
            // other kinds leave the tracker waiting.
            if (remoteBossRuneAdaptExpectedFollowUp != NetworkEnemyAction.None)
            {
                // The retaliation is recorded only once. A second retaliation before the follow-up
                // goes to the else-if and matches only if it is itself the expected kind.
                if (remoteBossRuneAdaptRequiresRetaliation &&
                    !remoteBossRuneAdaptSawRetaliation &&
                    current.Kind == NetworkEnemyAction.BossRetaliation)
                {
                    remoteBossRuneAdaptSawRetaliation = true;
                    RemoteBossRuneAdaptRetaliationOrders++;
                }
                else if ((!remoteBossRuneAdaptRequiresRetaliation || remoteBossRuneAdaptSawRetaliation) &&
                         current.Kind == remoteBossRuneAdaptExpectedFollowUp)
                {
                    RemoteBossRuneAdaptFollowUpOrders++;
                    RemoteBossRuneAdaptFollowUpOrderMask |= 1 << (byte)current.Kind;
                    // Any required-role mask other than all three low bits set counts as a reduced
                    // follow-up.
                    if (remoteBossRuneAdaptRequiredRoleMask != 0b111)
                        RemoteReducedBossRuneAdaptFollowUpOrders++;
                    if (current.Kind == NetworkEnemyAction.BossPulse) RemoteBossRuneAdaptPulseOrders++;
                    if (current.Kind == NetworkEnemyAction.BossPrismCage) RemoteBossRuneAdaptCageOrders++;
                    if (current.Kind == NetworkEnemyAction.BossPrismSweep) RemoteBossRuneAdaptSweepOrders++;
                    remoteBossRuneAdaptExpectedFollowUp = NetworkEnemyAction.None;
                    remoteBossRuneAdaptRequiredRoleMask = 0;
                    remoteBossRuneAdaptSawRetaliation = false;
                    remoteBossRuneAdaptRequiresRetaliation = false;
                }
            }
            // Only non-None actions that pass the sequence filter reach this counter.
            RemoteActionsReceived++;
            visual?.SetMoving(false);
            if (remoteActionRemaining <= 0f)
            {
                // Late/replayed replicated state is a consistency recovery: keep
                // the authoritative sequence and position, but do not replay the
                // windup or report an impact from an action the server already ended.
                remoteAction = NetworkEnemyAction.None;
                // remoteActionRemaining is already zero, so UpdateRemoteAction returns at once.
                // The resolution is played here instead, and the kind's bit is added to the late
                // mask.
                RemoteLateActionsRecovered++;
                RemoteLateActionMask |= 1 << (byte)current.Kind;
                PlayRemoteResolution(current.Kind, current);
                developmentRemoteImpactSequence = 0;
                developmentRemoteImpactAction = NetworkEnemyAction.None;
                Debug.Log($"[ClientEnemyLateAction] action={current.Kind} sequence={current.Sequence} lateBy={(elapsed - current.Duration):0.000}s recovered=True");
                return;
            }

            // The expected impact is the start time plus the duration, in server time; for example
            // 100.0 plus 0.8 gives 100.8. DevelopmentNotifyRemoteAnimationImpact measures its
            // delta against this value.
            developmentRemoteImpactExpectedServerTime = current.ServerStartTime + current.Duration;
            developmentRemoteImpactAction = current.Kind;
            developmentRemoteImpactSequence = current.Sequence;
            // The warning switches to its stronger variant from boss phase 2 onward.
            CombatFeedback.PlayEnemyWarning(current.Kind, current.Origin, ReplicatedBossPhase >= 2, agent);
            float attackRecoverySeconds = EnemyAttackTiming.Recovery(current.Kind);
            // Melee and Rune use the attack animation and return early; every other kind falls
            // through to the skill animation below. elapsed is passed so playback can start
            // partway into a late-arriving action.
            if (current.Kind == NetworkEnemyAction.Melee)
            {
                visual?.PlayAttack(current.Duration, attackRecoverySeconds, elapsed);
                // Boss melee uses a wider circle (3.2 against 2.2), a different color, and a
                // larger last argument (5 against 1).
                remoteTelegraphs.Add(EnemyAttackTelegraph.ShowCircle(
                    current.Origin, agent.IsBoss ? 3.2f : 2.2f,
                    agent.IsBoss ? new Color(1f, 0.18f, 0.42f) : new Color(1f, 0.34f, 0.62f),
                    "[AREA ○]", agent.IsBoss ? 5 : 1));
                return;
            }
            if (current.Kind == NetworkEnemyAction.Rune)
            {
                visual?.PlayAttack(current.Duration, attackRecoverySeconds, elapsed);
                // Rune shows a single 8.5-unit line along the action direction, lasting for the
                // remaining time.
                remoteTelegraphs.Add(EnemyAttackTelegraph.ShowLine(
                    current.Origin, current.Direction, 8.5f, remoteActionRemaining,
                    new Color(1f, 0.28f, 0.72f), "[LINE >>>]", 2));
                return;
            }

            // During a shared handoff the skill animation is not restarted; only the
            // target-related visuals change.
            if (!sharedHandoff) visual?.PlaySkill(current.Duration, attackRecoverySeconds, elapsed);
            if (current.Kind == NetworkEnemyAction.Charge)
                remoteTelegraphs.Add(EnemyAttackTelegraph.ShowLine(
                    current.Origin, current.Direction, 7.5f, remoteActionRemaining,
                    new Color(1f, 0.52f, 0.12f), "[LANE >>>]", 3));
            else if (current.Kind == NetworkEnemyAction.CorruptPool) remoteTelegraphs.Add(EnemyAttackTelegraph.ShowCircle(
                current.TargetPoint, ReplicatedBossPhase >= 2 ? 3.25f : 2.8f, new Color(0.12f, 1f, 0.55f),
                ReplicatedBossPhase >= 2 ? "[OVERFLOW ○]" : "[ZONE ○]", 4));
            else if (current.Kind == NetworkEnemyAction.VaultSlam) remoteTelegraphs.Add(EnemyAttackTelegraph.ShowCircle(
                current.TargetPoint, ReplicatedBossPhase >= 2 ? 4.1f : 3.65f, new Color(1f, 0.7f, 0.16f),
                ReplicatedBossPhase >= 2 ? "[FORTRESS ○]" : "[RING ○]", 4));
            else if (current.Kind == NetworkEnemyAction.ChampionCross)
            {
                // ChampionCross draws two lines: the main one along Direction, and a second one
                // rotated 90 degrees about Y. Both get longer from phase 2 onward.
                remoteTelegraphs.Add(EnemyAttackTelegraph.ShowLine(current.Origin, current.Direction,
                    ReplicatedBossPhase >= 2 ? 9.2f : 8.5f, remoteActionRemaining, new Color(1f, 0.3f, 0.12f),
                    ReplicatedBossPhase >= 2 ? "[TEMPO +]" : "[CROSS +]", 4));
                remoteTelegraphs.Add(EnemyAttackTelegraph.ShowLine(current.Origin,
                    Quaternion.Euler(0f, 90f, 0f) * current.Direction,
                    ReplicatedBossPhase >= 2 ? 6.8f : 6f, remoteActionRemaining,
                    new Color(1f, 0.48f, 0.16f), ReplicatedBossPhase >= 2 ? "[TEMPO +]" : "[CROSS +]", 4));
            }
            else if (current.Kind == NetworkEnemyAction.BossPulse)
                remoteTelegraphs.Add(EnemyAttackTelegraph.ShowCircle(
                    current.Origin, ReplicatedBossPhase == 3 ? 7f : 6.2f,
                    agent.BossPhaseColor, "[RING ○]", 5).ConfigureBossPattern(BossTelegraphPattern.Pulse));
            else if (current.Kind == NetworkEnemyAction.BossRetaliation)
                remoteTelegraphs.Add(EnemyAttackTelegraph.ShowCircle(
                    current.Origin, 6.4f, EnemyAgent.TrinityRetaliationColor,
                    "[BREAK ○]", 5));
            else if (current.Kind == NetworkEnemyAction.BossSummon)
                remoteTelegraphs.Add(EnemyAttackTelegraph.ShowCircle(
                    current.Origin, 3.4f, agent.BossPhaseSecondaryColor, "[SUMMON +]", 5));
            else if (current.Kind == NetworkEnemyAction.BossPrismSweep)
            {
                Color prism = new Color(0.2f, 0.82f, 1f);
                // Four lines at 0, 90, 180 and 270 degrees from Direction. Each starts 1.35 units
                // out from the origin along its own travel direction.
                for (int b = 0; b < 4; b++)
                {
                    Vector3 travel = Quaternion.Euler(0f, b * 90f, 0f) * current.Direction;
                    remoteTelegraphs.Add(EnemyAttackTelegraph.ShowLine(
                        current.Origin + travel * 1.35f, travel, 7.45f,
                        remoteActionRemaining, prism, "[PRISM +]", 5)
                        .ConfigureBossPattern(BossTelegraphPattern.Sweep));
                }
                RiftWardenAttackPresentation.PlayWindup(current.Kind, current.Origin, current.Direction, elapsed);
            }
            else if (current.Kind == NetworkEnemyAction.BossPrismCage)
            {
                Color ray = new Color(0.88f, 0.3f, 1f);
                // UpdateRemoteAction re-poses remoteTelegraphs entries 0 to 3 as walls 0 to 3, so
                // these walls must be the first four telegraphs in the list. Their 0.5 s duration
                // therefore does not decide where they sit.
                for (int wall = 0; wall < 4; wall++)
                {
                    EnemyAgent.PrismCageWall(current.Origin, current.Direction, wall,
                        ActionProgress, out Vector3 start, out Vector3 travel, out float wallReach);
                    remoteTelegraphs.Add(EnemyAttackTelegraph.ShowLine(start, travel, wallReach, 0.5f,
                        ray, "[CAGE □]", 5).ConfigureBossPattern(BossTelegraphPattern.Cage));
                }
                RiftWardenAttackPresentation.PlayWindup(current.Kind, current.Origin, current.Direction, elapsed);
            }
            else if (current.Kind == NetworkEnemyAction.BossFissure)
            {
                BossFissureProfile profile = EnemyAttackTiming.BossFissure(ReplicatedBossPhase);
                // A volley plan with directions uses the distributed path; otherwise a three-lane
                // fan is built from the profile's spread.
                if (current.BossRuneVolley.DirectionCount > 0)
                {
                    PresentRemoteRuneAim(BossRuneLaunchPlan.Distributed(current.Origin, current.BossRuneVolley, 9f));
                    for (int lane = 0; lane < current.BossRuneVolley.DirectionCount; lane++)
                    {
                        // Lanes below TargetCount are target lanes labeled with that target's role
                        // in upper case; the rest are pressure lanes with role 0. Four directions
                        // and two targets give target lanes 0 and 1 and pressure lanes 2 and 3.
                        bool targeted = lane < current.BossRuneVolley.TargetCount;
                        remoteTelegraphs.Add(EnemyAttackTelegraph.ShowLine(
                            current.Origin, current.BossRuneVolley.GetDirection(lane), 9f,
                            remoteActionRemaining, agent.BossPhaseColor, targeted
                                ? "[" + current.BossRuneVolley.GetTargetRole(lane).ToString().ToUpperInvariant() + " >>>]"
                                : "[PRESSURE >>>]", 5).ConfigureBossRuneLane(targeted
                                ? BossRuneLaneKind.Target : BossRuneLaneKind.Pressure,
                                (HeroRoleId)(targeted
                                    ? (int)current.BossRuneVolley.GetTargetRole(lane) : 0)));
                    }
                    // Two safe lanes come from the volley geometry, each 9 units long and styled
                    // by the replicated phase.
                    BossRuneVolleyGeometry.FindSafeDirections(
                        current.BossRuneVolley, out Vector3 safeA, out Vector3 safeB);
                    remoteSafeLanes.Add(BossSafeLaneIndicator.Show(
                        current.Origin, safeA, 9f, ReplicatedBossPhase));
                    remoteSafeLanes.Add(BossSafeLaneIndicator.Show(
                        current.Origin, safeB, 9f, ReplicatedBossPhase));
                    // One indicator per listed target. The owner flag marks the indicator that
                    // belongs to the local player's own object, and the handoff flag is passed
                    // through.
                    for (int target = 0; target < current.BossRuneVolley.TargetCount; target++)
                    {
                        CoopNetworkPlayer victim = FindActionTargetPlayer(
                            current.BossRuneVolley.GetTargetClientId(target));
                        HeroRoleId role = current.BossRuneVolley.GetTargetRole(target);
                        remoteTargetIndicators.Add(BossFissureTargetIndicator
                            .Show(current.BossRuneVolley.GetTargetPoint(target),
                                ReplicatedBossPhase, victim?.transform, role,
                                victim?.IsOwner ?? false, current.TargetHandoff));
                    }
                }
                else
                {
                    // The bool returned by TryFan is not checked; center is used as TryFan outputs
                    // it.
                    BossRuneLaunchPlan center;
                    BossRuneLaunchPlan.TryFan(current.Origin, current.TargetPoint,
                        current.Direction, profile.SpreadDegrees, out center);
                    PresentRemoteRuneAim(center);
                    // Three lines at minus spread, zero and plus spread. The two safe lanes below
                    // sit at half the spread, between the fan lines; a spread of 30 gives lines at
                    // -30, 0, 30 and safe lanes at -15 and 15.
                    for (int lane = -1; lane <= 1; lane++)
                        remoteTelegraphs.Add(EnemyAttackTelegraph.ShowLine(
                            current.Origin, Quaternion.Euler(0f, lane * profile.SpreadDegrees, 0f) * current.Direction,
                            9f, remoteActionRemaining, agent.BossPhaseColor,
                            ReplicatedBossPhase >= 3 ? "[FAN III >>>]" : "[FAN II >>>]", 5));
                    for (int lane = -1; lane <= 1; lane += 2)
                        remoteSafeLanes.Add(BossSafeLaneIndicator.Show(
                            current.Origin, Quaternion.Euler(0f, lane * profile.SpreadDegrees * 0.5f, 0f) * current.Direction,
                            9f, ReplicatedBossPhase));
                    // Only the target peer answers; phase count and safe lanes remain
                    // shared, while the extra HUD color is private to that player.
                    CoopNetworkPlayer victim = FindActionTargetPlayer(current.TargetClientId);
                    // The replicated role value is clamped to 0 through the catalog count minus
                    // one before display.
                    HeroRoleId role = (HeroRoleId)Mathf.Clamp((int)current.TargetRole, 0, HeroRoleCatalog.All.Count - 1);
                    remoteTargetIndicators.Add(BossFissureTargetIndicator
                        .Show(current.TargetPoint, ReplicatedBossPhase,
                            victim?.transform, role, victim?.IsOwner ?? false, current.TargetHandoff));
                }
            }
        }

        /// <summary>
        /// Runs only on a client with a pending impact, and clears that pending impact at the end,
        /// so each presented action yields at most one sample. The delta is the absolute gap
        /// between the current server time and the expected impact; for example 100.85 against
        /// 100.8 gives 0.05, which passes the 0.075 s tolerance.
        /// </summary>
        public void DevelopmentNotifyRemoteAnimationImpact()
        {
            if (IsServer || developmentRemoteImpactSequence <= 0 ||
                developmentRemoteImpactAction == NetworkEnemyAction.None) return;
            // Without a NetworkManager the delta is infinite, so the sample is counted but fails.
            LastRemoteAnimationTimingDelta = NetworkManager == null ? float.PositiveInfinity
                : (float)Math.Abs(NetworkManager.ServerTime.Time - developmentRemoteImpactExpectedServerTime);
            RemoteAnimationTimingSamples++;
            bool passed = LastRemoteAnimationTimingDelta <= 0.075f;
            if (passed) RemoteAnimationTimingPassedSamples++;
            // Each action kind sets one bit, in both the sampled mask and, when the sample passes,
            // the passed mask.
            int actionBit = 1 << (byte)developmentRemoteImpactAction;
            RemoteAnimationTimingActionMask |= actionBit;
            if (passed) RemoteAnimationTimingPassedActionMask |= actionBit;
            Debug.Log($"[ClientEnemyAnimationSync] action={developmentRemoteImpactAction} sequence={developmentRemoteImpactSequence} delta={LastRemoteAnimationTimingDelta:0.000}s tolerance={0.075f:0.000}s passed={passed}");
            developmentRemoteImpactSequence = 0;
            developmentRemoteImpactAction = NetworkEnemyAction.None;
        }

        /// <summary>
        /// Reads the process arguments. Each argument is tested against the prefixes in order and
        /// the first match wins, and a repeated switch keeps its last value. Millisecond values are
        /// clamped to 0 to 2000 (jitter to 0 to 500) and converted to seconds; every-N counts are
        /// clamped to 0 to 100. For example, -ascentNetworkActionDelayMs=250 gives 0.25 s.
        /// </summary>
        private void ConfigureDevelopmentActionSimulation()
        {
            string[] arguments = Environment.GetCommandLineArgs();
            for (int i = 0; i < arguments.Length; i++)
            {
                if (TryReadDevelopmentMilliseconds(arguments[i], "-ascentNetworkActionDelayMs=", out int delay))
                    developmentActionDelay = Mathf.Clamp(delay, 0, 2000) / 1000f;
                else if (TryReadDevelopmentMilliseconds(arguments[i], "-ascentNetworkActionJitterMs=", out int jitter))
                    developmentActionJitter = Mathf.Clamp(jitter, 0, 500) / 1000f;
                else if (TryReadDevelopmentMilliseconds(arguments[i], "-ascentNetworkActionReorderMs=", out int reorder))
                    developmentActionReorderDelay = Mathf.Clamp(reorder, 0, 2000) / 1000f;
                else if (TryReadDevelopmentMilliseconds(arguments[i], "-ascentNetworkActionDuplicateEvery=", out int duplicate))
                    developmentActionDuplicateEvery = Mathf.Clamp(duplicate, 0, 100);
                else if (TryReadDevelopmentMilliseconds(arguments[i], "-ascentNetworkActionDropCancelEvery=", out int drop))
                    developmentDropCancelEvery = Mathf.Clamp(drop, 0, 100);
                else if (TryReadDevelopmentMilliseconds(arguments[i], "-ascentNetworkHitDelayMs=", out int hitDelay))
                    developmentHitDelay = Mathf.Clamp(hitDelay, 0, 2000) / 1000f;
                else if (TryReadDevelopmentMilliseconds(arguments[i], "-ascentNetworkHitDuplicateEvery=", out int hitDuplicate))
                    developmentHitDuplicateEvery = Mathf.Clamp(hitDuplicate, 0, 100);
                else if (TryReadDevelopmentMilliseconds(arguments[i], "-ascentNetworkRuneSpawnDelayMs=", out int runeSpawnDelay))
                    developmentRuneSpawnDelay = Mathf.Clamp(runeSpawnDelay, 0, 2000) / 1000f;
                else if (TryReadDevelopmentMilliseconds(arguments[i], "-ascentNetworkRuneResolutionDelayMs=", out int runeResolutionDelay))
                    developmentRuneResolutionDelay = Mathf.Clamp(runeResolutionDelay, 0, 2000) / 1000f;
                else if (TryReadDevelopmentMilliseconds(arguments[i], "-ascentNetworkRuneDuplicateEvery=", out int runeDuplicate))
                    developmentRuneDuplicateEvery = Mathf.Clamp(runeDuplicate, 0, 100);
            }
            // The settings are logged only on non-server instances, and only when at least one
            // relevant value is nonzero.
            if (!IsServer && (developmentActionDelay > 0f || developmentActionDuplicateEvery > 0 || developmentActionReorderDelay > 0f || developmentDropCancelEvery > 0))
                Debug.Log($"[NetworkActionSimulation] delay={developmentActionDelay * 1000f:0}ms jitter={developmentActionJitter * 1000f:0}ms duplicateEvery={developmentActionDuplicateEvery} reorder={developmentActionReorderDelay * 1000f:0}ms dropCancelEvery={developmentDropCancelEvery}");
            if (!IsServer && (developmentHitDelay > 0f || developmentHitDuplicateEvery > 0))
                Debug.Log($"[NetworkHitSimulation] delay={developmentHitDelay * 1000f:0}ms duplicateEvery={developmentHitDuplicateEvery}");
            if (!IsServer && (developmentRuneSpawnDelay > 0f || developmentRuneResolutionDelay > 0f || developmentRuneDuplicateEvery > 0))
                Debug.Log($"[NetworkRuneSimulation] spawnDelay={developmentRuneSpawnDelay * 1000f:0}ms resolutionDelay={developmentRuneResolutionDelay * 1000f:0}ms duplicateEvery={developmentRuneDuplicateEvery}");
        }

        /// <summary>
        /// Returns false and queues nothing when there is neither a delay nor a duplicate to
        /// inject. A rune-specific delay of zero falls back to the general action delay.
        /// </summary>
        private bool QueueDevelopmentRuneEvent(NetworkRuneProjectileState state, bool spawn)
        {
            float sourceDelay = spawn ? developmentRuneSpawnDelay : developmentRuneResolutionDelay;
            if (sourceDelay <= 0f) sourceDelay = developmentActionDelay;
            developmentReceivedRuneEvents++;
            // Every call advances the received count, and each Nth event is duplicated; with N set
            // to 3, the 3rd, 6th and so on are duplicated.
            bool duplicate = developmentRuneDuplicateEvery > 0 &&
                developmentReceivedRuneEvents % developmentRuneDuplicateEvery == 0;
            if (sourceDelay <= 0f && !duplicate) return false;
            float releaseAt = Time.realtimeSinceStartup + sourceDelay;
            developmentDelayedRuneEvents.Add(new DevelopmentDelayedRuneEvent(state, spawn, releaseAt));
            RuneGroundLoopbackProbe.RecordVisualClock(this, state, spawn ? "queued-spawn" : "queued-resolution", null, releaseAt);
            if (duplicate)
            {
                // The duplicate is released 1 ms after the original, so it always comes out of the
                // queue after the original, even with zero delay.
                developmentDelayedRuneEvents.Add(new DevelopmentDelayedRuneEvent(state, spawn, releaseAt + 0.001f));
                if (state.VolleySequence == DevelopmentIndependentRuneVolleySequence)
                    developmentIndependentRuneDuplicatesInjected++;
            }
            return true;
        }

        // Released only after the injected receive delay; because the states above
        // are immutable snapshots, this modifies no server condition or schedule.
        private void UpdateDevelopmentDelayedActions()
        {
            // Due entries are removed and presented; the index advances only past entries that are
            // kept, because RemoveAt shifts the next entry into i. The queues are drained in a
            // fixed order each pass: actions, rune states, rune events, then hits.
            for (int i = 0; i < developmentDelayedActions.Count;)
            {
                if (developmentDelayedActions[i].ReleaseAt > Time.realtimeSinceStartup) { i++; continue; }
                NetworkEnemyActionState state = developmentDelayedActions[i].State;
                developmentDelayedActions.RemoveAt(i);
                PresentRemoteAction(state);
            }
            for (int i = 0; i < developmentDelayedRuneStates.Count;)
            {
                if (developmentDelayedRuneStates[i].ReleaseAt > Time.realtimeSinceStartup) { i++; continue; }
                DevelopmentDelayedRuneState state = developmentDelayedRuneStates[i];
                developmentDelayedRuneStates.RemoveAt(i);
                PresentRuneProjectiles(state.Previous, state.Current);
            }
            for (int i = 0; i < developmentDelayedRuneEvents.Count;)
            {
                if (developmentDelayedRuneEvents[i].ReleaseAt > Time.realtimeSinceStartup) { i++; continue; }
                DevelopmentDelayedRuneEvent evt = developmentDelayedRuneEvents[i];
                developmentDelayedRuneEvents.RemoveAt(i);
                RuneGroundLoopbackProbe.RecordVisualClock(this, evt.State, evt.Spawn ? "dequeued-spawn" : "dequeued-resolution", null, evt.ReleaseAt);
                if (evt.Spawn) PresentRuneProjectileSpawn(evt.State);
                else PresentRuneProjectileResolution(evt.State);
            }
            for (int i = 0; i < developmentDelayedHitStates.Count;)
            {
                if (developmentDelayedHitStates[i].ReleaseAt > Time.realtimeSinceStartup) { i++; continue; }
                DevelopmentDelayedHitState state = developmentDelayedHitStates[i];
                developmentDelayedHitStates.RemoveAt(i);
                PresentRemoteHit(state.State);
            }
        }

        // Client-only construction hook. Serialization remains server-controlled:
        // absent/zero values preserve the normal Release/Play fast path. Delaying
        // only the presentation copy avoids changing another player's scheduling.
        private static bool TryReadDevelopmentMilliseconds(string argument, string prefix, out int value)
        {
            // value is reset first, so a failed match or parse outputs 0. Matching ignores case,
            // and the text after the prefix must parse as an int; -ascentNetworkHitDelayMs=120
            // gives 120.
            value = 0;
            return argument != null && argument.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(argument.Substring(prefix.Length), out value);
        }

        // Client-only protocol proof. It uses its synchronized clock, observes
        // only changed slot sequences, and never invokes authoritative spawn or
        // resolution. The assertion therefore verifies remote presentation.
        private void DevelopmentRecordRemoteRuneBatch(NetworkRuneProjectileBatchState previous, NetworkRuneProjectileBatchState current)
        {
            // Compares the four projectile slots of the two batches. Only slots whose spawn or
            // resolution sequence increased are recorded, and unchanged slots are ignored.
            if (NetworkManager == null) return;
            for (int slot = 0; slot < 4; slot++)
            {
                NetworkRuneProjectileState before = previous.Get(slot);
                NetworkRuneProjectileState after = current.Get(slot);
                if (after.SpawnSequence > before.SpawnSequence)
                {
                    // The injected action delay counts toward elapsed travel, so a
                    // delayed spawn past its lifetime is recorded as late.
                    float elapsed = Mathf.Max(0f, (float)(NetworkManager.ServerTime.Time - after.ServerStartTime)) + developmentActionDelay;
                    DevelopmentRecordRemoteRuneSpawn(after, after.Active && elapsed < after.Lifetime);
                }
                if (after.ResolutionSequence > before.ResolutionSequence)
                    DevelopmentRecordRemoteRuneResolution(after);
            }
        }

        private void DevelopmentRecordRemoteRuneSpawn(NetworkRuneProjectileState state, bool presented)
        {
            // Only the designated probe volley and slots 0 to 3 are tracked. HashSet.Add makes
            // each spawn sequence count once, even when it is delivered more than once.
            if (state.VolleySequence != DevelopmentIndependentRuneVolleySequence || state.VolleySlot >= 4) return;
            if (!developmentIndependentRuneSpawns.Add(state.SpawnSequence)) return;
            // Each slot sets its own bit, so spawns in all four slots give 0b1111.
            developmentIndependentRuneSpawnSlotMask |= 1 << state.VolleySlot;
            if (presented) developmentIndependentRunePresented++;
            else developmentIndependentRuneLateSkipped++;
        }

        private void DevelopmentRecordRemoteRuneResolution(NetworkRuneProjectileState state)
        {
            if (state.VolleySequence != DevelopmentIndependentRuneVolleySequence || state.VolleySlot >= 4) return;
            // Each resolution sequence counts once; the spawn it resolved is recorded so
            // resolutions can be matched with spawns.
            if (!developmentIndependentRuneResolutions.Add(state.ResolutionSequence)) return;
            developmentIndependentRuneResolvedSpawns.Add(state.ResolutionSpawnSequence);
            developmentIndependentRuneResolutionSlotMask |= 1 << state.VolleySlot;
            // Neither dodged nor hit means the rune expired; expiry is never a dodge.
            if (state.Dodged) developmentIndependentRuneDodges++;
            else if (state.Hit) developmentIndependentRuneHits++;
            else developmentIndependentRuneExpirations++;
        }

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads in each play session, including
        /// when domain reload is disabled. This keeps the static probe counters from carrying over
        /// between sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetDevelopmentIndependentRuneLifecycle()
        {
            developmentIndependentRuneSpawns.Clear();
            developmentIndependentRuneResolutions.Clear();
            developmentIndependentRuneResolvedSpawns.Clear();
            developmentIndependentRunePresentedSpawns.Clear();
            developmentIndependentRunePresented = 0;
            developmentIndependentRuneLateSkipped = 0;
            developmentIndependentRuneHits = 0;
            developmentIndependentRuneDodges = 0;
            developmentIndependentRuneExpirations = 0;
            developmentIndependentRuneSpawnSlotMask = 0;
            developmentIndependentRuneResolutionSlotMask = 0;
            developmentIndependentRuneResolutionsBeforeSpawn = 0;
            developmentIndependentRuneDuplicateSpawnsSuppressed = 0;
            developmentIndependentRuneDuplicateResolutionsSuppressed = 0;
            developmentIndependentRuneDuplicatesInjected = 0;
        }

        // Marks each committed aim point of the launch plan; it does not invent a
        // prediction or offset the actual frozen attack line.
        private void PresentRemoteRuneAim(BossRuneLaunchPlan plan)
        {
            // Adds one aim marker per lane of the plan, in the boss phase color.
            // UpdateRemoteAction updates them and ReleaseRemoteTelegraphs is given them to clear.
            for (int lane = 0; lane < plan.Count; lane++)
                remoteRuneAimMarkers.Add(EnemyAttackTelegraph.ShowBossRuneAim(
                    plan.GetAimPoint(lane), agent.BossPhaseColor));
        }

        // Cosmetic projection of the replicated active action; lifetime never
        // grants authority, and release is idempotent across state churn.
        private void UpdateRemoteAction()
        {
            // Returns while nothing is counting down, so the release-and-resolve step at the end
            // runs once per action.
            if (remoteActionRemaining <= 0f) return;
            // After the initial sync from the server clock, the countdown advances by local frame
            // time.
            remoteActionRemaining = Mathf.Max(0f, remoteActionRemaining - Time.deltaTime);
            if (ActiveAction == NetworkEnemyAction.BossPrismCage)
                // Cage walls follow the overall action progress rather than the
                // short 0.5s flash duration of each telegraph.
                for (int i = 0; i < remoteTelegraphs.Count && i < 4; i++)
                {
                    EnemyAgent.PrismCageWall(remoteActionState.Origin,
                        remoteActionState.Direction, i, ActionProgress,
                        out Vector3 wallStart, out Vector3 wallTravel, out _);
                    remoteTelegraphs[i]?.SetLinePose(wallStart, wallTravel);
                }
            // Every stored visual, in each of the four lists, is moved to the same progress value;
            // null entries are skipped.
            foreach (EnemyAttackTelegraph telegraph in remoteTelegraphs) telegraph?.SetProgress(ActionProgress);
            foreach (EnemyAttackTelegraph marker in remoteRuneAimMarkers) marker?.SetProgress(ActionProgress);
            foreach (BossSafeLaneIndicator lane in remoteSafeLanes) lane?.SetProgress(ActionProgress);
            foreach (BossFissureTargetIndicator target in remoteTargetIndicators) target?.SetProgress(ActionProgress);
            // On the frame the countdown reaches zero, visuals are released before the resolution
            // plays from the stored state. The action then becomes None.
            if (remoteActionRemaining > 0f) return;
            ReleaseRemoteTelegraphs(false);
            PlayRemoteResolution(remoteAction, remoteActionState);
            remoteAction = NetworkEnemyAction.None;
        }
    }
}
