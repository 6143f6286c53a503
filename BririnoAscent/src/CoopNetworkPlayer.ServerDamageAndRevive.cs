/*
 * Resolves damage, dodges, guards, shields and revives for a networked co-op player on the server,
 * and turns the resulting network state into feedback on the owner and on remote copies. Hostile
 * attacks enter through TryResolveServerHostileAttack, which dedups them and hit-tests a rewound
 * position, then ApplyServerDamage. ApplyServerDamage checks protection windows in a fixed order
 * and ends in PublishSurvivalEvent, whose sequenced value the owner presents through
 * DevelopmentPresentOwnerSurvivalSensory. Revives run from ChannelLockedDownedPlayer on the
 * rescuer to ReceiveReviveChannel on the downed target, guarded by an owner lease that
 * CancelOwnedReviveChannel releases when the rescuer is hit. Dash, skill and combat-event
 * authorization share server-time cooldown checks with a 72% tolerance.
 */
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public sealed partial class CoopNetworkPlayer : NetworkBehaviour
    {
        /// <summary>
        /// Outcomes other than Guarded, Shielded, Dodged and ReviveProtected are only marked as fed
        /// back and return early, so no sensory effects are played for them here.
        /// </summary>
        private void DevelopmentPresentOwnerSurvivalSensory(NetworkSurvivalEvent current)
        {
            NetworkSurvivalOutcome outcome = current.Outcome;
            bool protective = outcome == NetworkSurvivalOutcome.Guarded
                || outcome == NetworkSurvivalOutcome.Shielded
                || outcome == NetworkSurvivalOutcome.Dodged
                || outcome == NetworkSurvivalOutcome.ReviveProtected;
            if (!protective)
            {
                LastOwnerSurvivalFeedbackSequence = current.Sequence;
                LastOwnerSurvivalFeedbackOutcome = outcome;
                return;
            }

            // The event's age on the server clock is floored at zero, and is zero without a
            // NetworkManager. The larger of that age and the simulated delay is passed to every
            // presenter, so that a late event can be advanced or skipped instead of replayed from
            // its start.
            float serverAge = NetworkManager == null
                ? 0f
                : Mathf.Max(0f, (float)(NetworkManager.ServerTime.Time - current.ServerTime));
            float presentationAge = Mathf.Max(simulatedSurvivalPresentationDelay, serverAge);
            // Each presenter's played and skipped counters are snapshotted before presenting, so
            // the differences afterwards show what this one event did. For example, if the haptic
            // played count goes from 4 to 5, the delta is 1 and LastOwnerSurvivalHapticPlayed
            // becomes true.
            int audioPlayedBefore = SurvivalAudioPlayedCount();
            int audioSkippedBefore = SurvivalAudioSkippedCount();
            int hapticPlayedBefore = CombatFeedback.SurvivalResultHapticsPlayed;
            int hapticSkippedBefore = CombatFeedback.SurvivalResultHapticsLateSkipped;
            int cameraPlayedBefore = CombatCameraFeedback.SurvivalResultImpulsesPlayed;
            int cameraSkippedBefore = CombatCameraFeedback.SurvivalResultLateImpulsesSkipped;
            int vfxPlayedBefore = CombatVfx.SurvivalResultPresentations;
            int vfxSkippedBefore = CombatVfx.SurvivalResultLatePresentationsSkipped;
            int dodgeAfterimagePlayedBefore = DashAfterimage.PresentationSeekApplications;
            int dodgeAfterimageSkippedBefore = DashAfterimage.LateSpawnsSkipped;
            int reactionPlayedBefore = visual?.SurvivalHitReactionPresentations ?? 0;
            int reactionAppliedBefore = visual?.SurvivalHitReactionSeekApplications ?? 0;
            int reactionSkippedBefore = visual?.SurvivalHitReactionLateSkipped ?? 0;
            int reviveAuraPlayedBefore = visual?.ReviveProtectionResultAuraPresentations ?? 0;
            int reviveAuraAppliedBefore = visual?.ReviveProtectionResultAuraTimelineSeeks ?? 0;
            int reviveAuraSkippedBefore = visual?.ReviveProtectionResultAuraLateSkipped ?? 0;
            // Guarded and Shielded hits play the reaction with the direct flag. The intensity
            // scales with applied damage over 20, clamped to 0..1. For example, 10 damage gives
            // 0.5, which lerps to 0.925.
            bool directReaction = outcome == NetworkSurvivalOutcome.Guarded || outcome == NetworkSurvivalOutcome.Shielded;
            if (outcome == NetworkSurvivalOutcome.Hit || directReaction)
                visual?.PlayHitReaction(current.HitSource, Mathf.Lerp(0.65f, 1.2f, Mathf.Clamp01(current.AppliedDamage / 20f)), directReaction, presentationAge);
            CombatVfx.SurvivalResult(outcome, transform.position, transform.position + Vector3.up,
                HeroRoleCatalog.Get(RoleId).AccentColor, presentationAge);
            if (outcome == NetworkSurvivalOutcome.Dodged)
                DashAfterimage.Spawn(transform.position, transform.rotation, HeroRoleCatalog.Get(RoleId), presentationAge);
            // A revive-protected rejection uses the revive-specific aura and feedback in place of
            // the general survival feedback and impact calls.
            if (outcome == NetworkSurvivalOutcome.ReviveProtected)
            {
                visual?.PresentReviveProtectionResult(ReviveProtectionRemaining, presentationAge);
                CombatFeedback.PlayReviveProtectionResult(transform.position, presentationAge);
            }
            else
            {
                CombatFeedback.PlaySurvivalResult(outcome, transform.position, presentationAge);
                CombatImpactFeedback.PlayerSurvival(outcome, presentationAge);
            }
            // The sequence and age are stored only after every presenter has run, and the maximum
            // age is tracked across all presented events.
            LastPresentedSurvivalSequence = current.Sequence;
            LastSurvivalPresentationAge = presentationAge;
            MaximumSurvivalPresentationAge = Mathf.Max(MaximumSurvivalPresentationAge, presentationAge);
            OwnerSurvivalPresentations++;
            LastOwnerSurvivalFeedbackSequence = current.Sequence;
            LastOwnerSurvivalFeedbackOutcome = outcome;
            // Deltas are floored at zero, so a counter that went down never subtracts from the
            // owner totals.
            int audioPlayedDelta = Mathf.Max(0, SurvivalAudioPlayedCount() - audioPlayedBefore);
            int audioSkippedDelta = Mathf.Max(0, SurvivalAudioSkippedCount() - audioSkippedBefore);
            int hapticPlayedDelta = Mathf.Max(0, CombatFeedback.SurvivalResultHapticsPlayed - hapticPlayedBefore);
            int hapticSkippedDelta = Mathf.Max(0, CombatFeedback.SurvivalResultHapticsLateSkipped - hapticSkippedBefore);
            int cameraPlayedDelta = Mathf.Max(0, CombatCameraFeedback.SurvivalResultImpulsesPlayed - cameraPlayedBefore);
            int cameraSkippedDelta = Mathf.Max(0, CombatCameraFeedback.SurvivalResultLateImpulsesSkipped - cameraSkippedBefore);
            OwnerSurvivalAudioSignalsPlayed += audioPlayedDelta;
            OwnerSurvivalAudioLateSignalsSkipped += audioSkippedDelta;
            LastOwnerSurvivalAudioPlayed = audioPlayedDelta > 0;
            LastOwnerSurvivalAudioLateSkipped = audioSkippedDelta > 0;
            OwnerSurvivalHapticsPlayed += hapticPlayedDelta;
            OwnerSurvivalHapticsLateSkipped += hapticSkippedDelta;
            LastOwnerSurvivalHapticPlayed = hapticPlayedDelta > 0;
            LastOwnerSurvivalHapticLateSkipped = hapticSkippedDelta > 0;
            OwnerSurvivalCameraImpulsesPlayed += cameraPlayedDelta;
            OwnerSurvivalCameraImpulsesLateSkipped += cameraSkippedDelta;
            LastOwnerSurvivalCameraPlayed = cameraPlayedDelta > 0;
            LastOwnerSurvivalCameraLateSkipped = cameraSkippedDelta > 0;
            // VFX and afterimage registration receive the before-counters and work out their own
            // deltas. Animation and aura registration receive raw differences that are not
            // floored.
            RegisterOwnerSurvivalVfx(outcome, presentationAge, vfxPlayedBefore, vfxSkippedBefore,
                dodgeAfterimagePlayedBefore, dodgeAfterimageSkippedBefore);
            RegisterOwnerSurvivalAnimation(
                outcome,
                presentationAge,
                (visual?.SurvivalHitReactionPresentations ?? 0) - reactionPlayedBefore,
                (visual?.SurvivalHitReactionSeekApplications ?? 0) - reactionAppliedBefore,
                (visual?.SurvivalHitReactionLateSkipped ?? 0) - reactionSkippedBefore);
            RegisterOwnerReviveProtectionAura(
                outcome,
                presentationAge,
                (visual?.ReviveProtectionResultAuraPresentations ?? 0) - reviveAuraPlayedBefore,
                (visual?.ReviveProtectionResultAuraTimelineSeeks ?? 0) - reviveAuraAppliedBefore,
                (visual?.ReviveProtectionResultAuraLateSkipped ?? 0) - reviveAuraSkippedBefore);
            RegisterOwnerSurvivalTiming(current, presentationAge);
        }

        private void OnReviveInterruptionChanged(
            NetworkReviveInterruptionEvent previous,
            NetworkReviveInterruptionEvent current)
        {
            // Only the owner presents interruptions, only for sequences newer than the last one
            // presented, and never for the None reason. Storing the sequence stops a repeated
            // value from being shown twice.
            if (!IsOwner || current.Sequence <= presentedReviveInterruptionSequence
                || current.Reason == NetworkReviveInterruptionReason.None)
                return;
            presentedReviveInterruptionSequence = current.Sequence;
            CombatFeedback.PresentReviveInterruption(current.Reason);
        }

        /// <summary>
        /// A change of revive target only re-aims the remote channel visual. The owner's own copy
        /// is skipped inside UpdateReviveChannelPresentation.
        /// </summary>
        private void OnRevivePresentationTargetChanged(ulong previous, ulong current) => UpdateReviveChannelPresentation();

        /// <summary>
        /// Runs on remote copies only. ulong.MaxValue means no channel. A target found among active
        /// players is aimed at through its ReviveContactPosition. A target that is not found falls
        /// back to a point 2 m ahead, so the channel still shows.
        /// </summary>
        private void UpdateReviveChannelPresentation()
        {
            if (visual == null || IsOwner) return;
            ulong targetId = revivePresentationTargetId.Value;
            if (targetId == ulong.MaxValue)
            {
                visual.SetReviveChannel(false, transform.position + transform.forward);
                return;
            }
            foreach (CoopNetworkPlayer candidate in ActivePlayers)
            {
                if (candidate == null || !candidate.IsSpawned || candidate.NetworkObjectId != targetId) continue;
                visual.SetReviveChannel(true, candidate.ReviveContactPosition);
                return;
            }
            visual.SetReviveChannel(true, transform.position + transform.forward * 2f);
        }

        private void UpdateReviveApproachPresentation()
        {
            if (visual == null || IsOwner) return;
            // Channelling a revive or being downed ends the approach stance at once, with no
            // release hold.
            if (revivePresentationTargetId.Value != ulong.MaxValue || IsDowned)
            {
                StopRemoteReviveApproach();
                return;
            }

            // Each update while approaching refills the 0.24 s release timer, so the stance only
            // starts winding down after the flag clears.
            if (reviveApproaching.Value)
            {
                remoteReviveApproachPresented = true;
                remoteReviveApproachReleaseRemaining = 0.24f;
                remoteReviveApproachHoldingRelease = false;
            }
            else if (remoteReviveApproachPresented)
            {
                // The holding flag makes the hold counter increase once per release rather than on
                // every update.
                if (!remoteReviveApproachHoldingRelease)
                {
                    remoteReviveApproachHoldingRelease = true;
                    DevelopmentReviveApproachReleaseHolds++;
                }
                // Unscaled time lets the release complete even when time scale is changed.
                remoteReviveApproachReleaseRemaining -= Time.unscaledDeltaTime;
                if (remoteReviveApproachReleaseRemaining <= 0f)
                {
                    StopRemoteReviveApproach();
                    return;
                }
            }
            else
            {
                visual.SetReviveApproach(false, 0f);
                return;
            }

            // Only other spawned, downed players strictly closer than 2.6 m count. The running
            // minimum starts at that limit.
            CoopNetworkPlayer nearestDowned = null;
            float nearestDistance = 2.6f;
            foreach (CoopNetworkPlayer candidate in ActivePlayers)
            {
                if (candidate == null || candidate == this || !candidate.IsSpawned || !candidate.IsDowned) continue;
                float distance = Vector3.Distance(transform.position, candidate.transform.position);
                if (distance >= nearestDistance) continue;
                nearestDowned = candidate;
                nearestDistance = distance;
            }
            // These per-role settle distances match ServerReviveApproachDistance, so the visual
            // reaches full phase where the server accepts the stance.
            float settledDistance = RoleId == HeroRoleId.Lumi ? 0.78f
                : RoleId == HeroRoleId.Bram ? 0.92f : 1.02f;
            // With no downed player nearby, the phase aims at 0.35. Otherwise it is 1 minus the
            // normalized distance past the settle point. For example, Bram at 1.76 m gives (1.76 -
            // 0.92) / (2.6 - 0.92) = 0.5, so the target is 0.5. At or inside the settle distance
            // the target is 1.
            float target = nearestDowned == null
                ? 0.35f
                : 1f - Mathf.Clamp01(Mathf.Max(0f, nearestDistance - settledDistance)
                    / Mathf.Max(0.1f, 2.6f - settledDistance));
            float previousPhase = remoteReviveApproachPhase;
            // The phase rises at 3.8 per second and falls at 1.4, so the stance moves in quickly
            // and eases out. At a 1/60 s step it rises about 0.063 per update.
            float rate = target >= previousPhase ? 3.8f : 1.4f;
            remoteReviveApproachPhase = Mathf.MoveTowards(previousPhase, target, Time.unscaledDeltaTime * rate);
            DevelopmentMaximumReviveApproachPhaseStep = Mathf.Max(
                DevelopmentMaximumReviveApproachPhaseStep,
                Mathf.Abs(remoteReviveApproachPhase - previousPhase));
            visual.SetReviveApproach(true, remoteReviveApproachPhase);
        }

        /// <summary>
        /// Resets every approach field together so that the next approach starts from phase 0 with
        /// no release pending.
        /// </summary>
        private void StopRemoteReviveApproach()
        {
            remoteReviveApproachPresented = false;
            remoteReviveApproachHoldingRelease = false;
            remoteReviveApproachReleaseRemaining = 0f;
            remoteReviveApproachPhase = 0f;
            visual?.SetReviveApproach(false, 0f);
        }

        private void OnReviveProtectionChanged(double previous, double current)
        {
            // Only an increase of the protection start, meaning a new revive, triggers the effect.
            // Nothing plays if ServerRemaining reports no time left.
            if (current <= previous || NetworkManager == null) return;
            float remaining = ServerRemaining(current);
            if (remaining <= 0f) return;
            visual?.ShowReviveProtection(remaining);
            // The aura is the role accent colour blended 58% toward white.
            Color aura = Color.Lerp(HeroRoleCatalog.Get(RoleId).AccentColor, Color.white, 0.58f);
            CombatVfx.Ring(transform.position, aura, 1.85f, 0.32f);
            CombatVfx.Burst(transform.position + Vector3.up, aura, 8, 1.45f, 0.22f);
        }

        /// <summary>
        /// These overloads act only on the server with a NetworkManager and resolve at the current
        /// server time. When no hit source is given, they place it one unit behind the player.
        /// </summary>
        public void ApplyServerDamage(float damage)
        {
            if (!IsServer || NetworkManager == null) return;
            ApplyServerDamage(damage, NetworkManager.ServerTime.Time, transform.position - transform.forward);
        }

        public void ApplyServerDamage(float damage, Vector3 hitSource)
        {
            if (!IsServer || NetworkManager == null) return;
            ApplyServerDamage(damage, NetworkManager.ServerTime.Time, hitSource);
        }

        /// <summary>
        /// These overloads keep the caller's resolution time and pass NetworkEnemyAction.None as
        /// the attack action.
        /// </summary>
        public bool ApplyServerDamage(float damage, double resolutionTime)
            => ApplyServerDamage(damage, resolutionTime, transform.position - transform.forward);

        public bool ApplyServerDamage(float damage, double resolutionTime, Vector3 hitSource)
            => ApplyServerDamage(damage, resolutionTime, hitSource, NetworkEnemyAction.None);

        private bool ApplyServerDamage(
            float damage,
            double resolutionTime,
            Vector3 hitSource,
            NetworkEnemyAction attackAction)
        {
            // Rejections run in order: not server, no damage, already at zero health, and spawn
            // protection. None of these publish a survival event, so callers see no new sequence.
            if (!IsServer || damage <= 0f || health.Value <= 0f) return false;
            AscentGame survivorGame = UnityEngine.Object.FindFirstObjectByType<AscentGame>();
            if (survivorGame?.IsSpawnProtected == true) return false;
            // An attack resolved earlier than the latest revive moment belongs to the time before
            // the revive. It is rejected and reported as ReviveProtected, so an in-flight attack
            // cannot land on a freshly revived player. The check only applies once a revive has
            // happened, meaning the value is above zero.
            if (reviveProtectionFrom.Value > 0d && resolutionTime < reviveProtectionFrom.Value)
            {
                ServerStalePreReviveAttackRejects++;
                PublishSurvivalEvent(NetworkSurvivalOutcome.ReviveProtected, 0f, resolutionTime, hitSource, attackAction);
                return false;
            }
            if (HostileAttackGeometry.InsideTimeWindow(
                resolutionTime, reviveProtectionFrom.Value, reviveProtectionUntil.Value))
            {
                ServerReviveProtectionRejects++;
                PublishSurvivalEvent(NetworkSurvivalOutcome.ReviveProtected, 0f, resolutionTime, hitSource, attackAction);
                return false;
            }
            // Dash invulnerability is tested against the attack's resolution time, not the current
            // time, so a rewound hit inside the window counts as a dodge and grants the per-dash
            // rewards.
            if (HostileAttackGeometry.InsideTimeWindow(
                resolutionTime, dashInvulnerableFrom, dashInvulnerableUntil))
            {
                ServerAttackDodges++;
                ApplyServerPerfectDodgeReward(resolutionTime);
                ApplyServerTrinityRetaliationDodgeReward(attackAction);
                PublishSurvivalEvent(NetworkSurvivalOutcome.Dodged, 0f, resolutionTime, hitSource, attackAction);
                return false;
            }
            // Guard takes precedence over party shield. Both are compared against the resolution
            // time.
            NetworkSurvivalOutcome outcome = resolutionTime < guardUntil.Value ? NetworkSurvivalOutcome.Guarded
                : resolutionTime < partyShieldUntil.Value ? NetworkSurvivalOutcome.Shielded
                : NetworkSurvivalOutcome.Hit;
            float mitigation = outcome == NetworkSurvivalOutcome.Guarded
                ? NetworkCombatRules.GuardDamageMultiplier(BuildCode)
                : outcome == NetworkSurvivalOutcome.Shielded ? 0.65f : 1f;
            // Raw damage is clamped to 0..80 before mitigation. For example, 100 damage while
            // shielded becomes 80 × 0.65 = 52 applied, with 28 prevented.
            float mitigated = Mathf.Clamp(damage, 0f, 80f) * mitigation;
            if (outcome == NetworkSurvivalOutcome.Guarded || outcome == NetworkSurvivalOutcome.Shielded)
            {
                float prevented = Mathf.Clamp(damage, 0f, 80f) - mitigated;
                UnityEngine.Object.FindFirstObjectByType<AscentGame>()?.RecordRoleDefense(HeroRoleId.Bram, prevented);
                // A Bram guarding himself takes the defense credit. Otherwise the nearest
                // non-downed Bram to this player is credited, and the credit is dropped if there
                // is none.
                CoopNetworkPlayer attributed = outcome == NetworkSurvivalOutcome.Guarded && RoleId == HeroRoleId.Bram
                    ? this : FindNearestActiveRole(HeroRoleId.Bram, transform.position);
                attributed?.RecordServerDefense(prevented);
            }
            // Any accepted hit cancels this player's own revive channel and blocks new channelling
            // for 0.65 s.
            CancelOwnedReviveChannel(0.65f, NetworkReviveInterruptionReason.Hit);
            serverDownedHitSource = hitSource;
            // Health was positive on entry, so this captures the transition and
            // BeginServerDownedState runs only on the hit that reaches zero.
            bool vulnerableTarget = health.Value > 0f;
            health.Value = Mathf.Max(0f, health.Value - mitigated);
            if (vulnerableTarget && health.Value <= 0f) BeginServerDownedState();
            PublishSurvivalEvent(outcome, mitigated, resolutionTime, hitSource, attackAction);
            ServerAttackHits++;
            // Every hit that leaves health at zero asks the session launcher to re-evaluate party
            // defeat.
            if (health.Value <= 0f)
                UnityEngine.Object.FindFirstObjectByType<NetworkSessionLauncher>()?.EvaluateNetworkPartyDefeat(null);
            return true;
        }

        private void ApplyServerPerfectDodgeReward(double resolutionTime)
        {
            // Only one reward per dash. TryAuthorizeDash clears the flag.
            if (serverPerfectDodgeRewardedThisDash) return;
            serverPerfectDodgeRewardedThisDash = true;
            // Lumi gets at least combo step 1, with the window extended to 1.15 s plus 0.35 s per
            // MoonVeil stack, so 2 stacks give 1.85 s. Bram gets 0.9 s of guard from the
            // resolution time. Nox arms a rune that boosts the next basic projectile.
            if (RoleId == HeroRoleId.Lumi)
            {
                serverLumiComboStep = Mathf.Max(1, serverLumiComboStep);
                serverLumiComboExpires = Math.Max(serverLumiComboExpires,
                    resolutionTime + 1.15 + NetworkHeroBuildCodec.GetStacks(BuildCode, BlessingId.MoonVeil) * 0.35);
            }
            else if (RoleId == HeroRoleId.Bram) guardUntil.Value = Math.Max(guardUntil.Value, resolutionTime + 0.9);
            else if (RoleId == HeroRoleId.Nox) serverNoxPerfectDodgeRune = true;
        }

        private void ApplyServerTrinityRetaliationDodgeReward(NetworkEnemyAction attackAction)
        {
            // Only boss retaliation attacks count, and only once per dash. The heal is 3% of
            // maximum health, capped at the maximum. For example, a maximum of 200 gives 6, and
            // the healing total adds only what was actually gained.
            if (attackAction != NetworkEnemyAction.BossRetaliation || serverTrinityRetaliationRewardedThisDash) return;
            serverTrinityRetaliationRewardedThisDash = true;
            ServerTrinityRetaliationDodges++;
            const float healthFraction = 0.03f;
            float healingBefore = health.Value;
            health.Value = Mathf.Min(MaximumHealth, health.Value + MaximumHealth * healthFraction);
            ServerTrinityRetaliationHealing += health.Value - healingBefore;
        }

        /// <summary>
        /// This only reports the multiplier and does not consume the rune. It is 1.4 only on the
        /// server, for Nox with an armed rune, on a basic projectile.
        /// </summary>
        public float PerfectDodgeDamageClaimMultiplier(NetworkDamageKind kind)
            => IsServer && serverNoxPerfectDodgeRune && RoleId == HeroRoleId.Nox
                && kind == NetworkDamageKind.BasicProjectile ? 1.4f : 1f;

        public float ConsumePerfectDodgeDamageMultiplier(NetworkDamageKind kind)
        {
            float multiplier = PerfectDodgeDamageClaimMultiplier(kind);
            // The rune is cleared only when it actually boosted this claim.
            if (multiplier > 1f) serverNoxPerfectDodgeRune = false;
            return multiplier;
        }

        private void PublishSurvivalEvent(NetworkSurvivalOutcome outcome, float appliedDamage, double serverTime, Vector3 hitSource, NetworkEnemyAction attackAction = NetworkEnemyAction.None)
        {
            // The next sequence starts above both the local counter and the value already
            // replicated, so it is always strictly newer than anything clients have seen.
            serverSurvivalSequence = Math.Max(serverSurvivalSequence, survivalEvent.Value.Sequence);
            survivalEvent.Value = new NetworkSurvivalEvent
            {
                Outcome = outcome, AttackAction = attackAction, AppliedDamage = appliedDamage, HitSource = hitSource, ServerTime = serverTime,
                Sequence = ++serverSurvivalSequence,
            };
            NetworkEnemyAgent.DevelopmentTraceRuneSurvivalOrigin(this, serverSurvivalSequence,
                outcome, attackAction, appliedDamage, serverTime);
        }

        public bool TrySampleServerCombatPosition(double resolutionTime, out Vector3 position)
        {
            // A development override position is returned while the server clock is within its
            // until time. Otherwise the position is sampled from history at the requested time.
            if (IsServer && NetworkManager != null && NetworkManager.ServerTime.Time <= developmentCombatPositionUntil)
            {
                position = developmentCombatPosition;
                return true;
            }
            position = default;
            return IsServer && serverPositionHistory.TrySample(resolutionTime, out position);
        }

        public bool TryResolveServerHostileAttack(HostileAttackRecord attack, float damage)
            => TryResolveServerHostileAttack(attack, damage, out _);

        public bool TryResolveServerHostileAttack(
            HostileAttackRecord attack,
            float damage,
            out NetworkSurvivalOutcome outcome)
        {
            // Outcome stays None unless ApplyServerDamage publishes a new event. Spawn protection
            // and the early rejections publish nothing.
            outcome = NetworkSurvivalOutcome.None;
            // Attacks are rejected for non-positive sequences, already-resolved sequences, missing
            // history, or a miss. Swept segments are tested 0.45 m above the sampled position.
            if (!IsServer || damage <= 0f || health.Value <= 0f || attack.Sequence <= 0
                || HasResolvedHostileAttack(attack.Sequence)
                || !TrySampleServerCombatPosition(attack.ServerTime, out Vector3 position)
                || !attack.TryHit(position + Vector3.up * (attack.Shape == HostileAttackShape.SweptSegment ? 0.45f : 0f), out _))
                return false;
            // A sequence is recorded in the ring buffer only after it hits, so a miss can still be
            // retried. The write index wraps, and the count caps at the buffer length.
            resolvedHostileAttacks[nextResolvedHostileAttack] = attack.Sequence;
            nextResolvedHostileAttack = (nextResolvedHostileAttack + 1) % resolvedHostileAttacks.Length;
            if (resolvedHostileAttackCount < resolvedHostileAttacks.Length) resolvedHostileAttackCount++;
            latestResolvedHostileAttackSequence = Mathf.Max(
                latestResolvedHostileAttackSequence, attack.Sequence);
            int eventSequence = survivalEvent.Value.Sequence;
            // Returns true once the hit test passes, even when protection or a dodge means no
            // damage is applied.
            ApplyServerDamage(damage, attack.ServerTime, attack.Origin, attack.Action);
            if (survivalEvent.Value.Sequence > eventSequence) outcome = survivalEvent.Value.Outcome;
            return true;
        }

        private bool HasResolvedHostileAttack(int sequence)
        {
            // Sequences above the highest recorded one cannot be in the buffer, so the scan is
            // skipped. A sequence overwritten by newer entries is no longer found.
            if (sequence > latestResolvedHostileAttackSequence) return false;
            for (int index = 0; index < resolvedHostileAttackCount; index++)
                if (resolvedHostileAttacks[index] == sequence) return true;
            return false;
        }

        public void ApplyServerHealing(float healthFraction)
        {
            // Zero health blocks healing here, so a downed player cannot be healed by this call.
            // The fraction is clamped to 1.
            if (!IsServer || healthFraction <= 0f || health.Value <= 0f) return;
            health.Value = Mathf.Min(MaximumHealth, health.Value + MaximumHealth * Mathf.Clamp01(healthFraction));
        }

        private void ActivateBramDefense()
        {
            if (!IsServer) return;
            ServerBramDefenseActivations++;
            double now = NetworkManager.ServerTime.Time;
            // Math.Max means activation only extends guard and shield windows and never shortens
            // them.
            guardUntil.Value = Math.Max(guardUntil.Value, now + NetworkCombatRules.GuardDuration(BuildCode));
            float shieldDuration = NetworkCombatRules.PartyShieldDuration(BuildCode);
            // The shield reaches every spawned, non-downed player within 7 m, this player
            // included.
            foreach (CoopNetworkPlayer player in ActivePlayers)
                if (player != null && player.IsSpawned && !player.IsDowned && Vector3.Distance(transform.position, player.transform.position) <= 7f)
                    player.partyShieldUntil.Value = Math.Max(player.partyShieldUntil.Value, now + shieldDuration);
            AscentGame game = UnityEngine.Object.FindFirstObjectByType<AscentGame>();
            if (game != null)
                foreach (EnemyAgent agent in game.Enemies)
                    if (agent != null && !agent.IsDying && Vector3.Distance(transform.position, agent.transform.position) <= 6.5f)
                    {
                        agent.ForceTarget(this, NetworkCombatRules.GuardDuration(BuildCode));
                        ServerBramTauntTargets++;
                    }
        }

        private bool TryAuthorizeDash()
        {
            double now = NetworkManager.ServerTime.Time;
            float serverCooldown = NetworkCombatRules.DashCooldown(RoleId, BuildCode);
            // A dash is accepted once 72% of the cooldown has passed. For example, a 1.0 s
            // cooldown accepts after 0.72 s. double.MinValue marks that no dash has happened yet.
            if (lastServerDashTime != double.MinValue && now - lastServerDashTime < serverCooldown * 0.72)
            {
                DevelopmentServerDashCooldownRejections++;
                return false;
            }
            lastServerDashTime = now;
            DevelopmentServerDashAuthorizations++;
            // Clearing these flags allows the next dash to earn each dodge reward once again.
            serverPerfectDodgeRewardedThisDash = false;
            serverTrinityRetaliationRewardedThisDash = false;
            double burstDuration = RoleId == HeroRoleId.Lumi ? 0.14
                : RoleId == HeroRoleId.Bram ? 0.24 : 0.19;
            // The invulnerable window is the role burst plus 0.07 s. For example, Bram gets 0.24 +
            // 0.07 = 0.31 s.
            dashInvulnerableFrom = now;
            dashInvulnerableUntil = now + burstDuration + 0.07;
            return true;
        }

        private bool TryAuthorizeSkillAction()
        {
            if (IsDowned || resultLobbyOnly.Value) return false;
            double now = NetworkManager.ServerTime.Time;
            float serverCooldown = NetworkCombatRules.Cooldown(
                HeroRoleCatalog.Get(RoleId), BuildCode, NetworkDamageKind.Skill);
            // This uses the same 72% tolerance as dashes. skillReadyAt still uses the full
            // cooldown.
            if (lastServerSkillTime != double.MinValue
                && now - lastServerSkillTime < serverCooldown * 0.72)
                return false;
            lastServerSkillTime = now;
            skillReadyAt.Value = now + serverCooldown;
            return true;
        }

        /// <summary>
        /// Authorizes one damage claim of an owner action. Every hit of a multi-hit action shares
        /// the action's sequence and gets the combo step recorded for its first hit; a new
        /// sequence must be newer than the last one of its kind. The returned index is the Lumi
        /// combo step the damage rules scale by.
        /// </summary>
        public bool TryAuthorizeCombatEvent(NetworkDamageKind kind, int sequence, double claimedServerTime,
            out int authoritativeHitIndex, out string rejectionReason)
        {
            authoritativeHitIndex = 0;
            rejectionReason = string.Empty;
            // Each rejection sets a reason code for the caller, and the hit index stays 0.
            if (!IsServer || NetworkManager == null) { rejectionReason = "NOT_SERVER"; return false; }
            if (resultLobbyOnly.Value) { rejectionReason = "RESULT_LOBBY_ONLY"; return false; }
            if (IsDowned) { rejectionReason = "PLAYER_DOWNED"; return false; }
            if (sequence <= 0) { rejectionReason = "INVALID_SEQUENCE"; return false; }
            bool skill = NetworkCombatRules.IsSkill(kind);
            Dictionary<int, AuthorizedCombatEvent> events = skill ? skillCombatEvents : basicCombatEvents;
            // An already authorized sequence is checked before the stale test, so later hits of
            // the same action pass and reuse the stored combo step.
            if (events.TryGetValue(sequence, out AuthorizedCombatEvent authorized))
            {
                authoritativeHitIndex = authorized.LumiComboStep;
                return true;
            }
            // Basic and skill sequences are tracked separately, so each must rise only relative to
            // its own kind.
            if (sequence <= (skill ? highestSkillCombatSequence : highestBasicCombatSequence))
            {
                rejectionReason = "STALE_COMBAT_SEQUENCE";
                return false;
            }
            double now = NetworkManager.ServerTime.Time;
            // A claim is never dated later than the server clock.
            double eventTime = Math.Min(now, claimedServerTime);
            int comboStep;
            if (skill)
            {
                // Lumi's skill is scaled by the combo step still open when it lands.
                comboStep = RoleId == HeroRoleId.Lumi && eventTime <= serverLumiComboExpires
                    ? serverLumiComboStep : 0;
                highestSkillCombatSequence = sequence;
            }
            else
            {
                // The same 72% cooldown tolerance as dashes and skills applies to basic attacks.
                float cooldown = NetworkCombatRules.Cooldown(HeroRoleCatalog.Get(RoleId), BuildCode, kind);
                // Cooldown is measured between claimed event times, not arrival times.
                if (latestBasicCombatTime != double.MinValue && eventTime - latestBasicCombatTime < cooldown * 0.72)
                {
                    rejectionReason = "ATTACK_COOLDOWN";
                    return false;
                }
                comboStep = PreviewServerAttackCombo(eventTime);
                if (RoleId == HeroRoleId.Lumi)
                {
                    // The combo window is 1.15 s plus 0.35 s per MoonVeil stack, as after a
                    // perfect dodge.
                    serverLumiComboStep = comboStep;
                    serverLumiComboExpires = eventTime + 1.15
                        + NetworkHeroBuildCodec.GetStacks(BuildCode, BlessingId.MoonVeil) * 0.35;
                }
                latestBasicCombatTime = eventTime;
                highestBasicCombatSequence = sequence;
            }
            // Records are only pruned when a new sequence is authorized.
            events[sequence] = new AuthorizedCombatEvent(eventTime, comboStep);
            // Records older than the 0.5 s rewind window plus a second can no longer be claimed.
            List<int> expired = null;
            // Keys are collected first and removed afterwards, because a dictionary cannot be
            // changed while it is being enumerated.
            foreach (KeyValuePair<int, AuthorizedCombatEvent> entry in events)
                if (now - entry.Value.ServerTime > 1.5)
                    (expired ??= new List<int>()).Add(entry.Key);
            if (expired != null)
                foreach (int key in expired)
                    events.Remove(key);
            authoritativeHitIndex = comboStep;
            return true;
        }

        public void RecordServerDamage(float damage)
        {
            // Contributions ignore non-positive, NaN and infinite amounts, so the networked totals
            // never become invalid.
            if (IsServer && damage > 0f && !float.IsNaN(damage) && !float.IsInfinity(damage))
                contributionDamage.Value += damage;
        }

        public void RecordServerDefense(float preventedDamage)
        {
            if (IsServer && preventedDamage > 0f && !float.IsNaN(preventedDamage) && !float.IsInfinity(preventedDamage))
                contributionDefense.Value += preventedDamage;
        }

        public void RecordServerControl(int applications)
        {
            if (IsServer && applications > 0)
                contributionControl.Value += applications;
        }

        /// <summary>
        /// Squared distances avoid square roots. On a tie, the first player found is kept.
        /// </summary>
        private static CoopNetworkPlayer FindNearestActiveRole(HeroRoleId role, Vector3 position)
        {
            CoopNetworkPlayer best = null;
            float bestDistance = float.MaxValue;
            foreach (CoopNetworkPlayer player in ActivePlayers)
            {
                if (player == null || !player.IsSpawned || player.IsDowned || player.RoleId != role) continue;
                float distance = (player.transform.position - position).sqrMagnitude;
                if (distance >= bestDistance) continue;
                best = player; bestDistance = distance;
            }
            return best;
        }

        private void ChannelLockedDownedPlayer(bool requireApproachStance = false)
        {
            // Channelling needs the server, a rescuer who is not downed, and the end of any block
            // set by CancelOwnedReviveChannel.
            if (!IsServer || IsDowned || NetworkManager == null
                || NetworkManager.ServerTime.Time < reviveChannelBlockedUntil) return;
            CoopNetworkPlayer lockedTarget = ResolveLockedReviveTarget();
            if (lockedTarget == null)
            {
                revivePresentationTargetId.Value = ulong.MaxValue;
                return;
            }
            // When the stance is required, the rescuer must be within the role approach distance
            // plus 0.18 m. Failing it also resets the packet time, so the next valid packet
            // contributes zero progress.
            if (requireApproachStance
                && Vector3.Distance(transform.position, lockedTarget.transform.position)
                    > ServerReviveApproachDistance(RoleId) + 0.18f)
            {
                revivePresentationTargetId.Value = ulong.MaxValue;
                lastRevivePacketTime = double.MinValue;
                return;
            }
            revivePresentationTargetId.Value = lockedTarget.NetworkObjectId;
            double now = NetworkManager.ServerTime.Time;
            // The first packet, or one after a gap over 0.25 s, adds nothing. Otherwise the
            // elapsed time is clamped to 0.12 s. For example, packets 0.05 s apart add 0.05 s
            // each, so a revive takes 50 of them.
            float deltaTime = lastRevivePacketTime == double.MinValue || now - lastRevivePacketTime > 0.25
                ? 0f : Mathf.Clamp((float)(now - lastRevivePacketTime), 0f, 0.12f);
            lastRevivePacketTime = now;
            lockedTarget.ReceiveReviveChannel(this, deltaTime, now);
        }

        private static float ServerReviveApproachDistance(HeroRoleId role)
            => role == HeroRoleId.Lumi ? 0.78f : role == HeroRoleId.Bram ? 0.92f : 1.02f;

        private CoopNetworkPlayer ResolveLockedReviveTarget()
        {
            // A locked target is kept while it stays downed and within 2.6 m. Otherwise the lock
            // is dropped and a new target is chosen.
            if (reviveTargetNetworkObjectId != ulong.MaxValue)
            {
                foreach (CoopNetworkPlayer player in ActivePlayers)
                    if (player != null && player.IsSpawned && player.NetworkObjectId == reviveTargetNetworkObjectId
                        && player.IsDowned
                        && Vector3.Distance(transform.position, player.transform.position) <= 2.6f)
                        return player;
                reviveTargetNetworkObjectId = ulong.MaxValue;
            }
            CoopNetworkPlayer selected = null;
            float selectedDistance = 2.6f;
            foreach (CoopNetworkPlayer player in ActivePlayers)
            {
                if (player == null || player == this || !player.IsDowned) continue;
                float distance = Vector3.Distance(transform.position, player.transform.position);
                // There is a 0.001 m tolerance. Near-equal distances are broken toward the lower
                // NetworkObjectId, so the choice is the same regardless of list order.
                if (distance > selectedDistance + 0.001f) continue;
                if (Mathf.Abs(distance - selectedDistance) <= 0.001f
                    && selected != null && player.NetworkObjectId > selected.NetworkObjectId) continue;
                selected = player;
                selectedDistance = distance;
            }
            reviveTargetNetworkObjectId = selected != null ? selected.NetworkObjectId : ulong.MaxValue;
            return selected;
        }

        private void CancelOwnedReviveChannel(float blockSeconds, NetworkReviveInterruptionReason reason)
        {
            if (!IsServer || NetworkManager == null) return;
            // The block only grows, and negative durations count as zero.
            reviveChannelBlockedUntil = Math.Max(
                reviveChannelBlockedUntil, NetworkManager.ServerTime.Time + Mathf.Max(0f, blockSeconds));
            revivePresentationTargetId.Value = ulong.MaxValue;
            if (reviveTargetNetworkObjectId == ulong.MaxValue) return;
            // Only a lease held by this player's client is released, so cancelling never takes a
            // revive away from another rescuer.
            bool releasedOwnedLease = false;
            foreach (CoopNetworkPlayer player in ActivePlayers)
                if (player != null && player.IsSpawned && player.NetworkObjectId == reviveTargetNetworkObjectId)
                {
                    releasedOwnedLease = player.ReleaseReviveOwner(OwnerClientId);
                    break;
                }
            ulong canceledTarget = reviveTargetNetworkObjectId;
            reviveTargetNetworkObjectId = ulong.MaxValue;
            lastRevivePacketTime = double.MinValue;
            // Interruptions are counted and published only when a lease was actually released. The
            // None reason is counted but not published.
            if (!releasedOwnedLease) return;
            ServerReviveInterruptions++;
            if (reason != NetworkReviveInterruptionReason.None)
                reviveInterruptionEvent.Value = new NetworkReviveInterruptionEvent
                {
                    Reason = reason, TargetNetworkObjectId = canceledTarget,
                    ServerTime = NetworkManager.ServerTime.Time,
                    Sequence = ++serverReviveInterruptionSequence,
                };
        }

        private bool ReleaseReviveOwner(ulong ownerClientId)
        {
            // The releasing client is remembered as the previous owner, so a different rescuer
            // taking over later counts as a handoff.
            if (!IsServer || reviveOwnerClientId.Value != ownerClientId) return false;
            previousReviveOwnerClientId = ownerClientId;
            reviveOwnerClientId.Value = ulong.MaxValue;
            reviveOwnerLeaseUntil = double.MinValue;
            return true;
        }

        private void ReceiveReviveChannel(CoopNetworkPlayer rescuer, float delta, double now)
        {
            // The allowed range here is 2.75 m, slightly more than the 2.6 m used for target
            // selection, so small movement does not stop a channel in progress.
            if (!IsServer || !IsDowned || rescuer == null || !rescuer.IsSpawned || rescuer.IsDowned
                || Vector3.Distance(transform.position, rescuer.transform.position) > 2.75f) return;
            ulong requestedOwner = rescuer.OwnerClientId;
            // Another client holding a valid lease blocks this rescuer. An expired or invalid
            // lease can be taken over.
            if (reviveOwnerClientId.Value != ulong.MaxValue && reviveOwnerClientId.Value != requestedOwner
                && IsReviveOwnerValid(now))
            {
                ServerConcurrentRevivesRejected++;
                return;
            }
            if (reviveOwnerClientId.Value != requestedOwner)
            {
                if (previousReviveOwnerClientId != ulong.MaxValue
                    && previousReviveOwnerClientId != requestedOwner)
                    ServerReviveHandoffs++;
                reviveOwnerClientId.Value = requestedOwner;
            }
            previousReviveOwnerClientId = requestedOwner;
            // Every accepted packet renews the lease.
            reviveOwnerLeaseUntil = now + ReviveOwnerLeaseDuration;
            lastReviveChannelTime = now;
            // Progress fills over 2.5 s of channel time. For example, 0.1 s adds 0.04.
            reviveProgress.Value = Mathf.Clamp01(reviveProgress.Value + delta / 2.5f);
            if (reviveProgress.Value < 1f) return;

            // Completion restores 55% health, opens a 0.7 s protection window from now, and clears
            // progress, ownership and downed timers.
            health.Value = MaximumHealth * 0.55f;
            rescuer.ClearServerRevivePresentation();
            reviveProtectionFrom.Value = now;
            reviveProtectionUntil.Value = now + 0.7;
            reviveProgress.Value = 0f;
            reviveOwnerClientId.Value = ulong.MaxValue;
            previousReviveOwnerClientId = ulong.MaxValue;
            downedUntil.Value = 0d;
            downedDuration.Value = 0f;
        }

        private bool IsReviveOwnerValid(double now)
        {
            // A lease is valid only before it expires, while its owner is spawned, not downed and
            // within 2.75 m. An owner that cannot be found counts as invalid.
            if (reviveOwnerClientId.Value == ulong.MaxValue || now > reviveOwnerLeaseUntil) return false;
            foreach (CoopNetworkPlayer candidate in ActivePlayers)
                if (candidate != null && candidate.IsSpawned && candidate.OwnerClientId == reviveOwnerClientId.Value)
                    return !candidate.IsDowned
                        && Vector3.Distance(transform.position, candidate.transform.position) <= 2.75f;
            return false;
        }

        private void ClearServerRevivePresentation()
        {
            // This clears the rescuer's lock and packet timing after a revive completes, so the
            // next channel starts fresh.
            if (!IsServer) return;
            revivePresentationTargetId.Value = ulong.MaxValue;
            reviveTargetNetworkObjectId = ulong.MaxValue;
            lastRevivePacketTime = double.MinValue;
        }
    }
}
