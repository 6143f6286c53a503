/*
 * Turns replicated dash, skill, downed and survival states into local animation, VFX, audio,
 * haptics and camera feedback. Each state carries a sequence number and a server timestamp; the
 * receiver drops stale sequences and works out the event's age, so players can seek into a late
 * effect or skip it. Server-side methods write skill windup, cancellation and release states into
 * network variables, and change callbacks on each peer pass them to Present methods. Owner
 * survival events go through the local hero, and global feedback counters are read before and
 * after to build synchronization counters and masks. A development routine checks the survival
 * timing rule against a fixed table of ages.
 */
using System;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Bririno.Ascent
{
    public sealed partial class CoopNetworkPlayer : NetworkBehaviour
    {
        void PresentDashPresentation(NetworkDashPresentationState state)
        {
            // Only positive, strictly newer sequences pass, so a repeated or reordered delivery of
            // a dash already shown is dropped. A sequence of zero or less means no dash has been
            // published.
            if (state.Sequence <= 0 || state.Sequence <= presentedDashSequence)
                return;
            // The sequence is recorded before the owner check, so the owner's counter also
            // advances and a later copy of this dash is rejected there too.
            presentedDashSequence = state.Sequence;
            if (IsOwner)
                return;

            // Age is server seconds since the dash was stamped, clamped at zero so clock jitter
            // can't make it negative. A zero timestamp is treated as unstamped and gives age 0.
            // Example: server time 12.30 and stamp 12.25 give age 0.05.
            float age = NetworkManager != null && state.ServerTime != 0
                ? Mathf.Max(0f, (float)(NetworkManager.ServerTime.Time - state.ServerTime)) : 0f;
            MaximumRemoteDashPresentationAge = Mathf.Max(MaximumRemoteDashPresentationAge, age);
            // The direction is flattened to the ground plane. A leftover length under 0.1 (squared
            // under 0.01) can't be normalized reliably, so the hero's current facing is used
            // instead.
            Vector3 direction = state.Direction;
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.01f)
                direction = transform.forward;
            else
                direction.Normalize();

            // With no visual, the null-conditional gives false, so only the afterimage can still
            // count as presented.
            bool motion = visual?.PlayNetworkDash(direction, state.CancelledAttack, age) ?? false;
            bool afterimage = DashAfterimage.Spawn(
                state.Origin, Quaternion.LookRotation(direction, Vector3.up),
                HeroRoleCatalog.Get(RoleId), age);
            RemoteDashPresentations++;
            if (afterimage)
                RemoteDashAfterimages++;
            if (state.CancelledAttack && motion)
                RemoteDashCancelPresentations++;
            // A dash counts as a late skip only when both the body motion and the afterimage
            // declined to play.
            if (!motion && !afterimage)
                RemoteDashLateSkips++;
        }

        /// <summary>
        /// Server only. It writes a fresh windup state with Cancelled false, replacing the whole
        /// value, so any earlier cancellation flag is cleared for the new sequence.
        /// </summary>
        void PublishSkillPresentation(int sequence, Vector3 direction)
        {
            if (!IsServer || NetworkManager == null)
                return;
            direction.y = 0f;
            // Flattened and normalized the same way as dash directions, with a fallback to facing
            // below length 0.1, so peers always receive a usable unit vector.
            direction = direction.sqrMagnitude < 0.01f
                ? transform.forward : direction.normalized;
            skillPresentationState.Value = new NetworkSkillPresentationState
            {
                Role = (int)RoleId, Direction = direction,
                ServerTime = NetworkManager.ServerTime.Time,
                Sequence = sequence, Cancelled = false
            };
        }

        void PublishSkillCancellation()
        {
            if (!IsServer || NetworkManager == null)
                return;
            // The network value is a struct copy; edits only replicate once it is assigned back
            // below.
            NetworkSkillPresentationState state = skillPresentationState.Value;
            // If nothing has been published yet or it is already cancelled, there is nothing to
            // cancel.
            if (state.Sequence <= 0 || state.Cancelled)
                return;
            // A locally completed windup has just published a release state.
            // Cancelling afterwards would race that release and leave peers
            // disagreeing about whether the skill completed.
            HeroRoleId role = (HeroRoleId)Mathf.Clamp(
                state.Role, 0, HeroRoleCatalog.All.Count - 1);
            // The role is clamped into the catalog's index range before the cast, so an
            // out-of-range stored value still maps to a real role.
            float windup = RoleSkillTiming.Windup(role);
            // Example: windup 0.4 s stamped at 10.0 and cancelled at 10.5 gives an elapsed 0.5,
            // which is past the windup, so the cancellation is ignored.
            if (NetworkManager.ServerTime.Time - state.ServerTime > windup)
                return;

            state.Cancelled = true;
            // The timestamp is moved to the moment of cancellation, so peers can measure the
            // cancellation's age from that moment.
            state.ServerTime = NetworkManager.ServerTime.Time;
            skillPresentationState.Value = state;
        }

        /// <summary>
        /// Server only. It turns an uncancelled windup into a release state once the windup has
        /// elapsed, and publishes at most one release per sequence.
        /// </summary>
        void UpdateServerSkillRelease()
        {
            if (!IsServer || NetworkManager == null)
                return;
            NetworkSkillPresentationState state = skillPresentationState.Value;
            // publishedSkillReleaseSequence blocks republishing. A cancelled windup never
            // releases.
            if (state.Sequence <= publishedSkillReleaseSequence || state.Cancelled)
                return;

            // While downed, the release is held rather than dropped. The sequence is not recorded,
            // so it can still fire later if the state is still uncancelled and the hero is no
            // longer downed.
            if (IsDowned)
                return;

            HeroRoleId role = (HeroRoleId)Mathf.Clamp(
                state.Role, 0, HeroRoleCatalog.All.Count - 1);
            // The release is stamped at the scheduled end of the windup rather than at the moment
            // of this check. Example: stamp 10.0 with a 0.4 s windup gives release 10.4, even if
            // the check runs at 10.45.
            double releaseTime = state.ServerTime + RoleSkillTiming.Windup(role);
            if (NetworkManager.ServerTime.Time < releaseTime)
                return;

            publishedSkillReleaseSequence = state.Sequence;
            // Only Nox carries a projectile count: the highest skill-projectile hit index for this
            // build plus one. Every other role sends 0.
            int projectileCount = role == HeroRoleId.Nox
                ? NetworkCombatRules.MaximumHitIndex(role, BuildCode,
                    NetworkDamageKind.SkillProjectile) + 1
                : 0;
            // The direction is copied unchanged from the windup state, which was already flattened
            // and normalized when published.
            skillReleaseState.Value = new NetworkSkillReleaseState
            {
                Role = (int)role, Direction = state.Direction,
                ServerTime = releaseTime, Sequence = state.Sequence,
                ProjectileCount = projectileCount
            };
        }

        void OnSkillPresentationChanged(NetworkSkillPresentationState previous,
            NetworkSkillPresentationState current)
        {
            // The previous value is ignored; sequence checks inside the Present method decide
            // whether anything plays.
            PresentSkillPresentation(current);
        }

        void PresentSkillPresentation(NetworkSkillPresentationState state)
        {
            // Older sequences are always rejected. An equal sequence is let through only when it
            // is now cancelled, so a cancellation of a windup already shown still reaches peers.
            if (state.Sequence <= 0 || state.Sequence < presentedSkillPresentationSequence)
                return;
            if (state.Sequence == presentedSkillPresentationSequence && !state.Cancelled)
                return;
            presentedSkillPresentationSequence = state.Sequence;
            // Owners record the sequence but do not replay their own windup from the network.
            if (IsOwner)
                return;
            if (state.Cancelled)
            {
                // A cancelled windup only stops the running presentation; no new effects start.
                visual?.CancelSkillPresentation();
                RemoteSkillWindupCancellations++;
                return;
            }

            HeroRoleId role = (HeroRoleId)Mathf.Clamp(
                state.Role, 0, HeroRoleCatalog.All.Count - 1);
            float age = NetworkManager != null && state.ServerTime != 0
                ? Mathf.Max(0f, (float)(NetworkManager.ServerTime.Time - state.ServerTime)) : 0f;
            MaximumRemoteSkillWindupAge = Mathf.Max(MaximumRemoteSkillWindupAge, age);
            // Orientation is applied only while the action could still be in windup or recovery.
            // The remaining windup is passed with a floor of 0.05 s. Example: windup 0.5 with age
            // 0.2 gives 0.3 s; age 0.48 gives 0.05 s.
            if (age < RoleSkillTiming.Windup(role) + RoleSkillTiming.Recovery(role))
                visual?.BeginNetworkDirectionalAction(state.Direction,
                    Mathf.Max(.05f, RoleSkillTiming.Windup(role) - age));
            bool animation = visual?.PlaySkill(age) ?? false;
            bool vfx = RoleSkillVfx.PlayWindup(visual, transform, role,
                HeroRoleCatalog.Get(role).AccentColor, state.Direction,
                RoleSkillTiming.Windup(role), age);
            // Playing the VFX counts as a presentation, and it counts as a timeline seek if it
            // started more than 1 ms late. A late skip is counted only when neither the VFX nor
            // the animation played.
            if (vfx)
            {
                RemoteSkillWindupPresentations++;
                if (age > .001f)
                    RemoteSkillWindupTimelineSeeks++;
            }
            else if (!animation)
            {
                RemoteSkillWindupLateSkipped++;
            }
        }

        void OnSkillReleaseChanged(NetworkSkillReleaseState previous,
            NetworkSkillReleaseState current)
        {
            PresentSkillRelease(current);
        }

        void PresentSkillRelease(NetworkSkillReleaseState state)
        {
            // Strictly newer positive sequences only, so each release plays once per peer.
            if (state.Sequence <= 0 || state.Sequence <= presentedSkillReleaseSequence)
                return;
            presentedSkillReleaseSequence = state.Sequence;
            if (IsOwner)
                return;

            HeroRoleId role = (HeroRoleId)Mathf.Clamp(
                state.Role, 0, HeroRoleCatalog.All.Count - 1);
            float age = NetworkManager != null && state.ServerTime != 0
                ? Mathf.Max(0f, (float)(NetworkManager.ServerTime.Time - state.ServerTime))
                : 0f;
            MaximumRemoteSkillReleaseAge = Mathf.Max(MaximumRemoteSkillReleaseAge, age);
            Color accent = HeroRoleCatalog.Get(role).AccentColor;

            bool vfx = false;
            // Lumi and Bram play their release effect with fixed numeric arguments. Every other
            // role, Nox included, falls through to the cast branch with projectiles.
            if (role == HeroRoleId.Lumi)
            {
                vfx = RoleSkillVfx.PlayLumi(visual, transform, accent, 5.2f, age);
            }
            else if (role == HeroRoleId.Bram)
            {
                vfx = RoleSkillVfx.PlayBram(visual, transform, accent, 4.8f, age);
            }
            else
            {
                vfx = RoleSkillVfx.PlayNoxCast(visual, transform, state.Direction,
                    accent, 1.4f, age);
                // Projectiles start at the casting hand when a visual exists; otherwise they start
                // one unit above the hero's origin.
                Vector3 spawn = visual != null
                    ? visual.GetHandVfxPosition(true)
                    : transform.position + Vector3.up;
                // The count is clamped to 1..3, so a release carrying 0 projectiles still shows
                // one.
                int count = Mathf.Clamp(state.ProjectileCount, 1, 3);
                for (int i = 0; i < count; i++)
                {
                    // Projectiles fan out in 12-degree steps around the index-1 slot. A count of 3
                    // gives -12, 0 and 12 degrees, a count of 2 gives -12 and 0, and a count of 1
                    // gives 0.
                    float angle = count == 1 ? 0f : (i - 1) * 12f;
                    Vector3 direction = Quaternion.Euler(0f, angle, 0f) * state.Direction;
                    // Each projectile spawns 0.7 units ahead along its own direction. The index i
                    // is passed through with the spawn, and only spawns that report success are
                    // counted.
                    if (RuneProjectile.SpawnReplicatedVisual(
                        spawn + direction * .7f, direction, 13f, accent, age, i))
                        RemoteNoxProjectilesSpawned++;
                }
            }

            if (vfx)
            {
                RemoteSkillReleasePresentations++;
                // One bit per role index records which roles have had a release presented on this
                // peer.
                RemoteSkillReleaseRoleMask |= 1 << (int)role;
                if (age > .001f)
                    RemoteSkillReleaseTimelineSeeks++;
            }
            else
            {
                RemoteSkillReleaseLateSkipped++;
            }
        }

        void PresentDownedState(NetworkDownedPresentationState state)
        {
            // Zero means nothing has been published; it is neither counted nor treated as stale.
            if (state.Sequence <= 0)
                return;
            // Equal sequences are rejected too, and each rejection is counted.
            if (state.Sequence <= presentedDownedPresentationSequence)
            {
                StaleDownedPresentationsRejected++;
                return;
            }

            presentedDownedPresentationSequence = state.Sequence;
            if (IsOwner)
                return;
            // State and hit source are forwarded to the visual; the played counters rise even when
            // the visual is missing.
            visual?.SetDowned(state.IsDowned, state.HitSource);
            if (state.IsDowned) DownedPresentationsPlayed++; else RevivePresentationsPlayed++;
        }

        void OnSurvivalEventChanged(NetworkSurvivalEvent previous, NetworkSurvivalEvent current)
        {
            if (IsOwner && NetworkEnemyAgent.DevelopmentRuneDeliveryTraceEnabled)
                NetworkEnemyAgent.DevelopmentTraceRuneDelivery(
                    "survival-received", localHero,
                    $"networkActor={NetworkObjectId} previousSequence={previous.Sequence} sequence={current.Sequence} outcome={current.Outcome} action={current.AttackAction} eventServerTime={current.ServerTime:R} currentServerTime={NetworkManager?.ServerTime.Time:R}");
            // Events are ignored when they are older than the previous value, carry no outcome, or
            // repeat the previous value exactly.
            if (current.Sequence < previous.Sequence
                || current.Outcome == NetworkSurvivalOutcome.None
                || (current.Sequence == previous.Sequence && current.Equals(previous)))
                return;

            if (simulatedSurvivalPresentationDelay > 0f)
            {
                // Under simulated delay, delayedSurvivalSequence keeps the same event from being
                // queued twice. Each queued entry carries its own due time.
                if (current.Sequence <= delayedSurvivalSequence)
                    return;
                delayedSurvivalSequence = current.Sequence;
                // nextSurvivalPresentationTime is also read by ReconcileOwnerSurvivalPresentation,
                // which holds off until this due time passes.
                nextSurvivalPresentationTime = Time.realtimeSinceStartup + simulatedSurvivalPresentationDelay;
                delayedSurvivalPresentations.Enqueue(new DelayedSurvivalPresentation(
                    current, nextSurvivalPresentationTime));
            }
            else
            {
                PresentSurvivalEvent(current);
            }
        }

        void PresentSurvivalEvent(NetworkSurvivalEvent current)
        {
            // An owner without a local hero can't play feedback yet. The event with the highest
            // sequence is parked in pendingOwnerSurvivalPresentation.
            if (IsOwner && !FindLocalHero())
            {
                if (current.Sequence >= pendingOwnerSurvivalPresentation.Sequence)
                    pendingOwnerSurvivalPresentation = current;
                return;
            }

            float age = NetworkManager != null && current.ServerTime > 0
                ? Mathf.Max(0f, (float)(NetworkManager.ServerTime.Time - current.ServerTime))
                : 0f;
            // Age is floored at the simulated delay, so artificial latency is reported and handled
            // as real lateness.
            age = Mathf.Max(age, simulatedSurvivalPresentationDelay);
            LastPresentedSurvivalSequence = current.Sequence;
            LastSurvivalPresentationAge = age;
            MaximumSurvivalPresentationAge = Mathf.Max(MaximumSurvivalPresentationAge, age);
            if (IsOwner && current.AttackAction != NetworkEnemyAction.None)
            {
                // The attack action value picks a bit. The masks record which actions this owner
                // has seen, dodged, or taken as a hit; guarded and shielded outcomes count as hits
                // here.
                int actionBit = 1 << (byte)current.AttackAction;
                OwnerSurvivalActionMask |= actionBit;
                if (current.Outcome == NetworkSurvivalOutcome.Dodged)
                    OwnerSurvivalDodgeActionMask |= actionBit;
                else if (current.Outcome == NetworkSurvivalOutcome.Hit
                    || current.Outcome == NetworkSurvivalOutcome.Guarded
                    || current.Outcome == NetworkSurvivalOutcome.Shielded)
                    OwnerSurvivalHitActionMask |= actionBit;
            }
            if (IsOwner)
            {
                if (NetworkEnemyAgent.DevelopmentRuneDeliveryTraceEnabled)
                    NetworkEnemyAgent.DevelopmentTraceRuneDelivery(
                        "survival-before", localHero,
                        $"networkActor={NetworkObjectId} sequence={current.Sequence} outcome={current.Outcome} action={current.AttackAction} age={age:R} appliedDamage={current.AppliedDamage:R}");
                // Global feedback counters are read before the hero plays the feedback.
                // Subtracting afterwards gives whatever each channel gained during that call.
                int audioPlayedBefore = SurvivalAudioPlayedCount();
                int audioSkippedBefore = SurvivalAudioSkippedCount();
                int hapticPlayedBefore = CombatFeedback.SurvivalResultHapticsPlayed;
                int hapticSkippedBefore = CombatFeedback.SurvivalResultHapticsLateSkipped;
                int cameraPlayedBefore = CombatCameraFeedback.SurvivalResultImpulsesPlayed;
                int cameraSkippedBefore = CombatCameraFeedback.SurvivalResultLateImpulsesSkipped;
                int vfxPresentationsBefore = CombatVfx.SurvivalResultPresentations;
                int vfxSkippedBefore = CombatVfx.SurvivalResultLatePresentationsSkipped;
                int afterimagesSeekedBefore = DashAfterimage.PresentationSeekApplications;
                int afterimagesSkippedBefore = DashAfterimage.LateSpawnsSkipped;
                int animationPresentationsBefore = localHero.SurvivalHitReactionPresentations;
                int animationSeeksBefore = localHero.SurvivalHitReactionSeekApplications;
                int animationSkippedBefore = localHero.SurvivalHitReactionLateSkipped;
                int auraPresentationsBefore = localHero.ReviveProtectionResultAuraPresentations;
                int auraSeeksBefore = localHero.ReviveProtectionResultAuraTimelineSeeks;
                int auraSkippedBefore = localHero.ReviveProtectionResultAuraLateSkipped;
                localHero.PlayAuthoritativeSurvivalFeedback(
                    current.Outcome, current.AppliedDamage, current.HitSource,
                    current.AttackAction, age);
                OwnerSurvivalPresentations++;
                LastOwnerSurvivalFeedbackSequence = current.Sequence;
                LastOwnerSurvivalFeedbackOutcome = current.Outcome;
                if (NetworkEnemyAgent.DevelopmentRuneDeliveryTraceEnabled)
                    NetworkEnemyAgent.DevelopmentTraceRuneDelivery(
                        "survival-after", localHero,
                        $"networkActor={NetworkObjectId} sequence={current.Sequence} outcome={current.Outcome} action={current.AttackAction} age={age:R}");
                // Deltas are floored at zero, so a counter that fell during the call records
                // nothing instead of subtracting.
                int audioDelta = Mathf.Max(0, SurvivalAudioPlayedCount() - audioPlayedBefore);
                int audioSkippedDelta = Mathf.Max(0, SurvivalAudioSkippedCount() - audioSkippedBefore);
                int hapticDelta = Mathf.Max(0, CombatFeedback.SurvivalResultHapticsPlayed - hapticPlayedBefore);
                int hapticSkippedDelta = Mathf.Max(
                    0, CombatFeedback.SurvivalResultHapticsLateSkipped - hapticSkippedBefore);
                int cameraDelta = Mathf.Max(
                    0, CombatCameraFeedback.SurvivalResultImpulsesPlayed - cameraPlayedBefore);
                int cameraSkippedDelta = Mathf.Max(
                    0, CombatCameraFeedback.SurvivalResultLateImpulsesSkipped - cameraSkippedBefore);
                OwnerSurvivalAudioSignalsPlayed += audioDelta;
                OwnerSurvivalAudioLateSignalsSkipped += audioSkippedDelta;
                LastOwnerSurvivalAudioPlayed = audioDelta > 0;
                LastOwnerSurvivalAudioLateSkipped = audioSkippedDelta > 0;
                OwnerSurvivalHapticsPlayed += hapticDelta;
                OwnerSurvivalHapticsLateSkipped += hapticSkippedDelta;
                LastOwnerSurvivalHapticPlayed = hapticDelta > 0;
                LastOwnerSurvivalHapticLateSkipped = hapticSkippedDelta > 0;
                OwnerSurvivalCameraImpulsesPlayed += cameraDelta;
                OwnerSurvivalCameraImpulsesLateSkipped += cameraSkippedDelta;
                LastOwnerSurvivalCameraPlayed = cameraDelta > 0;
                LastOwnerSurvivalCameraLateSkipped = cameraSkippedDelta > 0;
                // The VFX, animation and aura checks each receive their before-values or deltas.
                // The timing check runs last because it reads the Last* flags these calls set.
                RegisterOwnerSurvivalVfx(
                    current.Outcome, age, vfxPresentationsBefore, vfxSkippedBefore,
                    afterimagesSeekedBefore, afterimagesSkippedBefore);
                RegisterOwnerSurvivalAnimation(
                    current.Outcome, age,
                    localHero.SurvivalHitReactionPresentations - animationPresentationsBefore,
                    localHero.SurvivalHitReactionSeekApplications - animationSeeksBefore,
                    localHero.SurvivalHitReactionLateSkipped - animationSkippedBefore);
                RegisterOwnerReviveProtectionAura(
                    current.Outcome, age,
                    localHero.ReviveProtectionResultAuraPresentations - auraPresentationsBefore,
                    localHero.ReviveProtectionResultAuraTimelineSeeks - auraSeeksBefore,
                    localHero.ReviveProtectionResultAuraLateSkipped - auraSkippedBefore);
                RegisterOwnerSurvivalTiming(current, age);
                return;
            }

            // On non-owners, revive protection shows only the shared survival VFX, with no hit
            // reaction or audio.
            if (current.Outcome == NetworkSurvivalOutcome.ReviveProtected)
            {
                CombatVfx.SurvivalResult(current.Outcome, transform.position,
                    transform.position + Vector3.up,
                    HeroRoleCatalog.Get(RoleId).AccentColor, age);
                return;
            }

            // Guarded and shielded hits play a mitigated hit reaction. Intensity is scaled by
            // damage, clamped at 20. Examples: 0 damage gives 0.65, 10 gives 0.925, and 20 or more
            // gives 1.2.
            bool mitigated = current.Outcome == NetworkSurvivalOutcome.Guarded
                || current.Outcome == NetworkSurvivalOutcome.Shielded;
            if (current.Outcome == NetworkSurvivalOutcome.Hit || mitigated)
                visual?.PlayHitReaction(current.HitSource,
                    Mathf.Lerp(.65f, 1.2f, Mathf.Clamp01(current.AppliedDamage / 20f)),
                    mitigated, age);
            CombatVfx.SurvivalResult(current.Outcome, transform.position,
                transform.position + Vector3.up,
                HeroRoleCatalog.Get(RoleId).AccentColor, age);
            // On this path, audio for guard and shield outcomes plays only when the outcome was
            // mitigated.
            if (mitigated)
                CombatFeedback.PlaySurvivalResult(current.Outcome, transform.position, age);
            // Remote dodge feedback is throttled to once every 0.18 s of real time, so a burst of
            // dodges plays one cue. Boss retaliation dodges also trigger their dedicated
            // presentation.
            if (current.Outcome == NetworkSurvivalOutcome.Dodged
                && Time.realtimeSinceStartup - lastRemotePerfectDodgeTime >= .18f)
            {
                lastRemotePerfectDodgeTime = Time.realtimeSinceStartup;
                CombatFeedback.PlaySurvivalResult(NetworkSurvivalOutcome.Dodged, transform.position, age);
                if (current.AttackAction == NetworkEnemyAction.BossRetaliation)
                    CombatFeedback.PresentTrinityRetaliationDodge(RoleId, transform.position, false);
            }
        }

        static int SurvivalAudioPlayedCount()
        {
            // Sums every audio counter the owner feedback can raise, so a single before/after
            // delta covers guard, aegis, dodge and revive cues.
            return CombatFeedback.GuardImpactSignalsPlayed
                + CombatFeedback.AegisImpactSignalsPlayed
                + CombatFeedback.PerfectDodgeSpatialSignalsPlayed
                + CombatFeedback.ReviveProtectionResultAudioSignalsPlayed;
        }

        static int SurvivalAudioSkippedCount()
        {
            return CombatFeedback.SurvivalResultAudioLateSignalsSkipped
                + CombatFeedback.ReviveProtectionResultAudioLateSignalsSkipped;
        }

        /// <summary>
        /// VFX counts as synchronized when a late skip happened, or when it was presented either
        /// fresh (age up to 1 ms) or with a seek. Dodges also need the afterimage trail to have
        /// been seeked or skipped unless the event was fresh.
        /// </summary>
        void RegisterOwnerSurvivalVfx(
            NetworkSurvivalOutcome outcome, float presentationAge,
            int presentationsBefore, int skippedBefore,
            int afterimagesSeekedBefore, int afterimagesSkippedBefore)
        {
            int presentationDelta = Mathf.Max(0, CombatVfx.SurvivalResultPresentations - presentationsBefore);
            int skippedDelta = Mathf.Max(0, CombatVfx.SurvivalResultLatePresentationsSkipped - skippedBefore);
            int afterimagesSeekedDelta = Mathf.Max(
                0, DashAfterimage.PresentationSeekApplications - afterimagesSeekedBefore);
            int afterimagesSkippedDelta = Mathf.Max(
                0, DashAfterimage.LateSpawnsSkipped - afterimagesSkippedBefore);
            OwnerSurvivalVfxPresentations += presentationDelta;
            OwnerSurvivalVfxLateSkipped += skippedDelta;
            OwnerSurvivalAfterimagesSeeked += afterimagesSeekedDelta;
            OwnerSurvivalAfterimagesLateSkipped += afterimagesSkippedDelta;
            bool timelineMatches = skippedDelta > 0
                || (presentationDelta > 0
                    && (presentationAge <= .001f
                        || CombatVfx.LastSurvivalResultVfxSeekApplications > 0));
            bool trailMatches = outcome != NetworkSurvivalOutcome.Dodged
                || presentationAge <= .001f || afterimagesSeekedDelta > 0
                || afterimagesSkippedDelta > 0;
            LastOwnerSurvivalVfxSynchronized = timelineMatches && trailMatches;
        }

        /// <summary>
        /// Outcomes without a hit reaction count as synchronized automatically. Hit outcomes need a
        /// late skip, or a presentation that was fresh or seeked.
        /// </summary>
        void RegisterOwnerSurvivalAnimation(
            NetworkSurvivalOutcome outcome, float presentationAge,
            int presentationDelta, int seekDelta, int skippedDelta)
        {
            presentationDelta = Mathf.Max(0, presentationDelta);
            seekDelta = Mathf.Max(0, seekDelta);
            skippedDelta = Mathf.Max(0, skippedDelta);
            OwnerSurvivalHitReactionPresentations += presentationDelta;
            OwnerSurvivalHitReactionSeeks += seekDelta;
            OwnerSurvivalHitReactionLateSkipped += skippedDelta;
            bool hitReaction = outcome == NetworkSurvivalOutcome.Hit
                || outcome == NetworkSurvivalOutcome.Guarded
                || outcome == NetworkSurvivalOutcome.Shielded;
            LastOwnerSurvivalAnimationSynchronized = !hitReaction || skippedDelta > 0
                || (presentationDelta > 0 && (presentationAge <= 0.001f || seekDelta > 0));
        }

        /// <summary>
        /// Follows the same rule as the hit-reaction check, applied to the revive-protection aura
        /// and only for the ReviveProtected outcome.
        /// </summary>
        void RegisterOwnerReviveProtectionAura(
            NetworkSurvivalOutcome outcome, float presentationAge,
            int presentationDelta, int seekDelta, int skippedDelta)
        {
            presentationDelta = Mathf.Max(0, presentationDelta);
            seekDelta = Mathf.Max(0, seekDelta);
            skippedDelta = Mathf.Max(0, skippedDelta);
            OwnerReviveProtectionAuraPresentations += presentationDelta;
            OwnerReviveProtectionAuraTimelineSeeks += seekDelta;
            OwnerReviveProtectionAuraLateSkipped += skippedDelta;
            bool revive = outcome == NetworkSurvivalOutcome.ReviveProtected;
            LastOwnerReviveProtectionAuraSynchronized = !revive || skippedDelta > 0
                || (presentationDelta > 0 && (presentationAge <= 0.001f || seekDelta > 0));
        }

        /// <summary>
        /// The combined action mask gains a bit only when sensory timing, VFX, animation and aura
        /// all matched for an event that carried an attack action.
        /// </summary>
        void RegisterOwnerSurvivalTiming(NetworkSurvivalEvent current, float presentationAge)
        {
            OwnerSurvivalOutcomeMask |= 1 << (byte)current.Outcome;
            bool soundTimingMatches = SurvivalSensoryTimingMatches(
                current.Outcome, presentationAge,
                LastOwnerSurvivalAudioPlayed, LastOwnerSurvivalAudioLateSkipped,
                LastOwnerSurvivalHapticPlayed, LastOwnerSurvivalHapticLateSkipped,
                LastOwnerSurvivalCameraPlayed, LastOwnerSurvivalCameraLateSkipped);
            if (LastOwnerSurvivalVfxSynchronized && current.AttackAction != NetworkEnemyAction.None)
                OwnerSynchronizedSurvivalVfxActionMask |= 1 << (byte)current.AttackAction;
            if (LastOwnerSurvivalAnimationSynchronized && current.AttackAction != NetworkEnemyAction.None)
                OwnerSynchronizedSurvivalAnimationActionMask |= 1 << (byte)current.AttackAction;
            if (soundTimingMatches && LastOwnerSurvivalVfxSynchronized
                && LastOwnerSurvivalAnimationSynchronized
                && LastOwnerReviveProtectionAuraSynchronized
                && current.AttackAction != NetworkEnemyAction.None)
                OwnerSynchronizedSurvivalActionMask |= 1 << (byte)current.AttackAction;
        }

        /// <summary>
        /// For each channel, an event younger than that channel's lifetime must have played and an
        /// older one must have been skipped. Example: at age 0.2 the haptic, with a 0.18 s limit,
        /// must be skipped.
        /// </summary>
        static bool SurvivalSensoryTimingMatches(
            NetworkSurvivalOutcome outcome, float age,
            bool audioPlayed, bool audioSkipped,
            bool hapticPlayed, bool hapticSkipped,
            bool cameraPlayed, bool cameraSkipped)
        {
            bool AudioMatches()
            {
                float maximumAudioAge =
                    CombatFeedback.SurvivalResultAudioLifetime(outcome);
                return age >= maximumAudioAge ? audioSkipped : audioPlayed;
            }

            // Revive protection is judged on audio alone.
            if (outcome == NetworkSurvivalOutcome.ReviveProtected)
                return AudioMatches();

            bool hapticMatches = age >= .18f ? hapticSkipped : hapticPlayed;
            bool cameraMatches = age >= CombatImpactFeedback.SurvivalCameraDuration(outcome)
                ? cameraSkipped : cameraPlayed;
            return AudioMatches() && hapticMatches && cameraMatches;
        }

        /// <summary>
        /// Three outcomes times nine ages give the 27 valid combinations. Each one also tries three
        /// single-channel flips, giving 81 combinations that must be rejected. It also fails if any
        /// audio lifetime is not positive.
        /// </summary>
        public static bool DevelopmentValidateSurvivalTimingPolicy()
        {
            int valid = 0;
            int invalidRejected = 0;
            bool passed = true;
            NetworkSurvivalOutcome[] outcomes =
            {
                NetworkSurvivalOutcome.Guarded, NetworkSurvivalOutcome.Shielded,
                NetworkSurvivalOutcome.Dodged
            };
            foreach (NetworkSurvivalOutcome outcome in outcomes)
            {
                float audioLifetime = CombatFeedback.SurvivalResultAudioLifetime(outcome);
                passed &= audioLifetime > 0f;
                // These camera lifetimes are fixed in the test. The policy reads
                // SurvivalCameraDuration, so the test passes only where that function agrees with
                // these values.
                float cameraLifetime = outcome switch
                {
                    NetworkSurvivalOutcome.Guarded => .18f,
                    NetworkSurvivalOutcome.Shielded => .22f,
                    _ => .11f
                };
                // The ages sit on and around the haptic and camera limits, with one age 1 ms below
                // the audio lifetime and one exactly at it, so both sides of each boundary are
                // exercised.
                float[] ages =
                {
                    0f, .1f, .15f, .18f, .21f, .22f, .4f,
                    Mathf.Max(0f, audioLifetime - .001f), audioLifetime
                };

                foreach (float age in ages)
                {
                    bool audioPlayed = age < audioLifetime;
                    bool hapticPlayed = age < .18f;
                    bool cameraPlayed = age < cameraLifetime;

                    if (SurvivalSensoryTimingMatches(
                        outcome, age, audioPlayed, !audioPlayed,
                        hapticPlayed, !hapticPlayed, cameraPlayed, !cameraPlayed))
                        valid++;
                    else
                        passed = false;

                    if (!SurvivalSensoryTimingMatches(
                        outcome, age, !audioPlayed, audioPlayed,
                        hapticPlayed, !hapticPlayed, cameraPlayed, !cameraPlayed))
                        invalidRejected++;
                    else
                        passed = false;
                    if (!SurvivalSensoryTimingMatches(
                        outcome, age, audioPlayed, !audioPlayed,
                        !hapticPlayed, hapticPlayed, cameraPlayed, !cameraPlayed))
                        invalidRejected++;
                    else
                        passed = false;
                    if (!SurvivalSensoryTimingMatches(
                        outcome, age, audioPlayed, !audioPlayed,
                        hapticPlayed, !hapticPlayed, !cameraPlayed, cameraPlayed))
                        invalidRejected++;
                    else
                        passed = false;
                }
            }
            Debug.Log($"[SurvivalTimingPolicy] valid={valid}/27 invalidRejected={invalidRejected}/81 passed={passed}");
            return passed;
        }

        void ReconcileOwnerSurvivalPresentation()
        {
            // The owner polls the authoritative value. It presents when the sequence is newer than
            // the last feedback, or the same sequence arrives with a different outcome.
            NetworkSurvivalEvent current = survivalEvent.Value;
            if (current.Outcome == NetworkSurvivalOutcome.None
                || current.Sequence < LastOwnerSurvivalFeedbackSequence
                || (current.Sequence == LastOwnerSurvivalFeedbackSequence
                    && current.Outcome == LastOwnerSurvivalFeedbackOutcome))
                return;
            // While a simulated delay is still running, reconciliation waits so the queued
            // presentation keeps its timing.
            if (simulatedSurvivalPresentationDelay > 0f
                && Time.realtimeSinceStartup < nextSurvivalPresentationTime)
                return;

            // The authoritative event remains readable, so a late owner
            // reconciles it instead of losing the response.
            if (FindLocalHero())
                PresentSurvivalEvent(current);
            else if (simulatedSurvivalPresentationDelay > 0f)
                DevelopmentPresentOwnerSurvivalSensory(current);
            else
                pendingOwnerSurvivalPresentation = current;
        }
    }
}
