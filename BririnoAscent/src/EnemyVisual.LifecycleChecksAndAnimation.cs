/*
 * Development checks and per-frame animation for an enemy's visual. The verifiers queue a
 * synthetic claw contact through DevelopmentRequestDirectionalReaction, then use an attack, hit,
 * pause, disable or death to confirm that the late contact, the contact pose display and its
 * restoration blend, and trail following are all cancelled or restored. Each verifier counts one
 * check per scenario and ANDs the result into valid, so a failed step does not stop later
 * scenarios from running. The animation methods read the shared attack, hit, skill, arrival and
 * death timers. They write the model's local transform, or spawn trail and death effects, relative
 * to the stored modelPosition, modelRotation and modelScale bases.
 */
using UnityEngine;

namespace Bririno.Ascent
{
    public sealed partial class EnemyVisual : MonoBehaviour
    {
        /// <summary>
        /// Runs the late-contact scenarios in a fixed order and returns true only if every one
        /// holds; checks reports how many scenarios ran. It returns false with checks at zero when
        /// arrival has not settled, there is no agent, death has started or the clawed sockets are
        /// not animated.
        /// </summary>
        internal bool DevelopmentVerifyLateContactLifecycle(out int checks, bool earlyRelocation = false)
        {
            checks = 0;
            if (!DevelopmentArrivalSettled || agent == null || deathStarted || !DevelopmentAnimatedClawSockets) return false;
            bool valid = DevelopmentRequestDirectionalReaction(earlyRelocation);
            checks++;
            // The presentation count is compared against this baseline rather than an absolute
            // value, so earlier presentations on the same enemy do not affect the result.
            int baseline = DevelopmentLateContactPresentations;
            float head, shadow;
            // The first flush must present in the same frame the contact was queued, add exactly
            // one presentation, and draw both head and shadow within 0.001 of the contact.
            valid &= DevelopmentFlushLateContact() &&
                DevelopmentLateContactFrame == Time.frameCount && DevelopmentLateContactPresentations == baseline + 1 &&
                DevelopmentContactDrawnDistances(out head, out shadow) && head <= 0.001f && shadow <= 0.001f;
            checks++;
            // A second flush in the same frame must do nothing, so one queued contact is presented
            // at most once.
            valid &= !DevelopmentFlushLateContact() && DevelopmentLateContactPresentations == baseline + 1;
            checks++;
            valid &= DevelopmentRequestDirectionalReaction(earlyRelocation);
            // Starting a new attack after queuing must leave nothing to flush.
            PlayAttack(0.3f, 0.16f, 0f);
            valid &= !DevelopmentFlushLateContact();
            checks++;

            valid &= DevelopmentRequestDirectionalReaction(earlyRelocation);
            // Holding the agent's timing probe must also leave the queued contact unflushable.
            agent.DevelopmentHoldTimingProbe();
            valid &= !DevelopmentFlushLateContact();
            checks++;

            valid &= DevelopmentRequestDirectionalReaction(earlyRelocation);
            // Pausing must clear the pending flag at once, and unpausing must not bring the
            // contact back.
            SetPresentationPaused(true);
            valid &= !developmentLateContactPending && !DevelopmentFlushLateContact();
            SetPresentationPaused(false);
            valid &= !DevelopmentFlushLateContact();
            checks++;

            valid &= DevelopmentRequestDirectionalReaction(earlyRelocation);
            // Back-dating the queue frame by one makes the contact look as if it was left over
            // from the previous frame; the flush must refuse it and clear the pending flag.
            developmentLateContactQueuedFrame = Time.frameCount - 1;
            valid &= !DevelopmentFlushLateContact() && !developmentLateContactPending;
            checks++;

            valid &= DevelopmentRequestDirectionalReaction(earlyRelocation);
            // A disable and enable cycle must clear the pending flag and both presentation mode
            // flags.
            gameObject.SetActive(false);
            gameObject.SetActive(true);
            valid &= !developmentLateContactPending && !DevelopmentUseLateSocketPresentation &&
                !DevelopmentUseEarlyContactRelocation && !DevelopmentFlushLateContact();
            checks++;

            valid &= DevelopmentRequestDirectionalReaction(earlyRelocation);
            PlayDirectionalHit(-transform.forward, 1f, true);
            valid &= !developmentLateContactPending && !DevelopmentFlushLateContact();
            checks++;

            valid &= DevelopmentRequestDirectionalReaction(earlyRelocation);
            // Death runs last in each verifier.
            PlayDeath(-transform.forward, EnemySurfaceType.Flesh, 0f);
            valid &= !developmentLateContactPending && !DevelopmentFlushLateContact();
            checks++;
            return valid;
        }
        /// <summary>
        /// Checks the contact pose display: the inputs it rejects, that it fires no authored
        /// contact events, and that a restore request, pause, attack, hit, disable or death each
        /// leave it restored or torn down. It returns false with checks at zero when arrival has
        /// not settled, death has started or there is no animator. It also returns early if the
        /// display cannot be prepared.
        /// </summary>
        internal bool DevelopmentVerifyContactPoseDisplayLifecycle(out int checks)
        {
            checks = 0;
            if (!DevelopmentArrivalSettled || deathStarted || animator == null) return false;
            bool valid = DevelopmentPrepareContactPoseDisplay(0);
            checks++;
            if (!valid) return false;

            // Frame lengths of 0.008 s, zero, NaN and infinity must all be refused as long frames.
            valid &= !developmentPoseDisplay.ShowIfIdle(0.008f) &&
                !developmentPoseDisplay.ShowIfIdle(0f) &&
                !developmentPoseDisplay.ShowIfIdle(float.NaN) &&
                !developmentPoseDisplay.ShowIfIdle(float.PositiveInfinity);
            checks++;
            int contactEvents = AuthoredAttackContactEvents;
            // Queuing the synthetic reaction must not count as an authored attack contact event.
            valid &= DevelopmentRequestDirectionalReaction(false) && AuthoredAttackContactEvents == contactEvents;
            checks++;
            // The reaction request has already shown the display with a 0.1 s frame, so a further
            // show request is expected to be refused.
            valid &= !developmentPoseDisplay.ShowIfIdle(0.3f);
            checks++;

            // Restoration is not immediate: right after the request the display is still active.
            // The pause that follows must finish the restoration.
            developmentPoseDisplay.RestoreAfterFrame();
            valid &= developmentPoseDisplay.Active;
            checks++;
            SetPresentationPaused(true);
            valid &= developmentPoseDisplay.Restored;
            SetPresentationPaused(false);
            checks++;

            // Once restored, the display must not accept a new long frame.
            valid &= !developmentPoseDisplay.ShowIfIdle(0.3f);
            checks++;
            valid &= DevelopmentPrepareContactPoseDisplay(0) && DevelopmentRequestDirectionalReaction(false);
            PlayAttack(0.3f, 0.16f, 0f);
            valid &= developmentPoseDisplay.Restored;
            checks++;
            valid &= DevelopmentPrepareContactPoseDisplay(0) && DevelopmentRequestDirectionalReaction(false);
            PlayDirectionalHit(-transform.forward, 1f, true);
            valid &= developmentPoseDisplay.Restored;
            checks++;

            valid &= DevelopmentPrepareContactPoseDisplay(0) && DevelopmentRequestDirectionalReaction(false);
            // The LOD 0 renderers are captured before disabling so they can be checked afterwards.
            // This requires the model to carry an LODGroup with at least one LOD.
            Renderer[] modelRenderers = model.GetComponentInChildren<LODGroup>(true).GetLODs()[0].renderers;
            // The flag is set just before the disable so the check below proves that disabling
            // clears it.
            DevelopmentUseContactPoseDisplay = true;
            gameObject.SetActive(false);
            // Disabling must drop the display reference, clear the flag and leave every LOD 0
            // renderer enabled.
            valid &= developmentPoseDisplay == null && !DevelopmentUseContactPoseDisplay;
            foreach (Renderer renderer in modelRenderers) valid &= renderer.enabled;
            gameObject.SetActive(true);
            checks++;
            valid &= DevelopmentPrepareContactPoseDisplay(0) && DevelopmentRequestDirectionalReaction(false);
            PlayDeath(-transform.forward, EnemySurfaceType.Flesh, 0f);
            valid &= developmentPoseDisplay.Restored;
            checks++;
            return valid;
        }
        /// <summary>
        /// Checks the blend from the held contact pose back to the live pose. It covers rejected
        /// step sizes, the expected weight after each step, a single long step, and cancellation by
        /// pause, attack, hit, disable and death. Each scenario first enters combat idle and
        /// prepares a fresh display, then expects a 0.3 s show request to be accepted.
        /// </summary>
        internal bool DevelopmentVerifyContactPoseRestoration(out int checks)
        {
            checks = 0;
            if (!DevelopmentArrivalSettled || deathStarted || animator == null) return false;
            DevelopmentEnterCombatIdle();
            bool valid = DevelopmentPrepareContactPoseDisplay(0) && developmentPoseDisplay.ShowIfIdle(0.3f);
            checks++;
            if (!valid) return false;
            int contactEvents = AuthoredAttackContactEvents;
            // Negative, NaN and infinite step lengths must be rejected, and the weight must stay
            // exactly zero.
            valid &= !developmentPoseDisplay.BlendToLive(-1f) &&
                !developmentPoseDisplay.BlendToLive(float.NaN) &&
                !developmentPoseDisplay.BlendToLive(float.PositiveInfinity) &&
                developmentPoseDisplay.RestorationWeight == 0f;
            checks++;
            // A 0.02 s step must give weight 0.15625, with the display still active.
            valid &= developmentPoseDisplay.BlendToLive(0.02f) && developmentPoseDisplay.Active &&
                Mathf.Abs(developmentPoseDisplay.RestorationWeight - 0.15625f) < 0.00001f;
            checks++;
            // A following 0.01 s step returns true but must leave the weight at 0.15625.
            valid &= developmentPoseDisplay.BlendToLive(0.01f) &&
                Mathf.Abs(developmentPoseDisplay.RestorationWeight - 0.15625f) < 0.00001f;
            checks++;
            // A 0.04 s step must bring the weight to 0.5, with the display still active.
            valid &= developmentPoseDisplay.BlendToLive(0.04f) && developmentPoseDisplay.Active &&
                Mathf.Abs(developmentPoseDisplay.RestorationWeight - 0.5f) < 0.00001f;
            checks++;
            // A 0.08 s step must complete the blend. The hand residual must be below 0.00001, the
            // end pose must match the live pose, and no authored contact event may have fired
            // during the whole sequence.
            valid &= developmentPoseDisplay.BlendToLive(0.08f) && developmentPoseDisplay.Restored &&
                developmentPoseDisplay.EndHandResidual < 0.00001f && developmentPoseDisplay.EndPoseMatchesLive &&
                AuthoredAttackContactEvents == contactEvents;
            checks++;

            DevelopmentEnterCombatIdle();
            valid &= DevelopmentPrepareContactPoseDisplay(0) && developmentPoseDisplay.ShowIfIdle(0.3f);
            // A single 0.3 s step must jump straight to a weight of exactly 1 and finish.
            valid &= developmentPoseDisplay.BlendToLive(0.3f) &&
                developmentPoseDisplay.Restored && developmentPoseDisplay.RestorationWeight == 1f;
            checks++;
            DevelopmentEnterCombatIdle();
            valid &= DevelopmentPrepareContactPoseDisplay(0) && developmentPoseDisplay.ShowIfIdle(0.3f);
            // From here on each blend is left part-way at 0.02 s, so the call that follows is what
            // must finish restoration.
            valid &= developmentPoseDisplay.BlendToLive(0.02f);
            SetPresentationPaused(true);
            valid &= developmentPoseDisplay.Restored;
            SetPresentationPaused(false);
            checks++;
            DevelopmentEnterCombatIdle();
            valid &= DevelopmentPrepareContactPoseDisplay(0) && developmentPoseDisplay.ShowIfIdle(0.3f);
            valid &= developmentPoseDisplay.BlendToLive(0.02f);
            PlayAttack(0.3f, 0.16f, 0f);
            valid &= developmentPoseDisplay.Restored;
            checks++;
            DevelopmentEnterCombatIdle();
            valid &= DevelopmentPrepareContactPoseDisplay(0) && developmentPoseDisplay.ShowIfIdle(0.3f);
            valid &= developmentPoseDisplay.BlendToLive(0.02f);
            PlayDirectionalHit(-transform.forward, 1f, true);
            valid &= developmentPoseDisplay.Restored;
            checks++;
            DevelopmentEnterCombatIdle();
            valid &= DevelopmentPrepareContactPoseDisplay(0) && developmentPoseDisplay.ShowIfIdle(0.3f);
            // As in the display check, the flag is raised right before disabling to prove that the
            // disable clears it.
            DevelopmentUseContactPoseRestoration = true;
            gameObject.SetActive(false);
            valid &= developmentPoseDisplay == null && !DevelopmentUseContactPoseRestoration;
            gameObject.SetActive(true);
            checks++;
            DevelopmentEnterCombatIdle();
            valid &= DevelopmentPrepareContactPoseDisplay(0) && developmentPoseDisplay.ShowIfIdle(0.3f);
            valid &= developmentPoseDisplay.BlendToLive(0.02f);
            PlayDeath(-transform.forward, EnemySurfaceType.Flesh, 0f);
            valid &= developmentPoseDisplay.Restored;
            checks++;
            return valid;
        }
        /// <summary>
        /// Checks that trail following stops when a queued reaction is cancelled by pause, attack,
        /// hit, disable or death. The optional flags forward bounded culling and a LOD selection or
        /// round trip to the reaction request, so each variant is cancelled in the same five ways.
        /// It returns false with checks at zero on the same preconditions as the pose checks.
        /// </summary>
        internal bool DevelopmentVerifyTrailFollowCancellation(
            out int checks, bool boundedCulling = false, bool lodSelection = false, bool lodRoundtrip = false)
        {
            checks = 0;
            if (!DevelopmentArrivalSettled || deathStarted || animator == null) return false;
            // The animator's culling mode is read before any reaction request, so later checks can
            // compare against the mode the animator had on its own.
            AnimatorCullingMode originalCulling = animator.cullingMode;
            int contactEvents = AuthoredAttackContactEvents;
            bool valid = DevelopmentRequestDirectionalReaction(false, boundedCulling, lodSelection, lodRoundtrip);
            SetPresentationPaused(true);
            valid &= !DevelopmentTrailFollowActive && DevelopmentContactPoseDisplayRestored &&
                DevelopmentContactTrailRestored(originalCulling, lodSelection, lodRoundtrip);
            SetPresentationPaused(false);
            checks++;

            valid &= DevelopmentRequestDirectionalReaction(false, boundedCulling, lodSelection, lodRoundtrip);
            PlayAttack(0.3f, 0.16f, 0f);
            valid &= !DevelopmentTrailFollowActive && DevelopmentContactPoseDisplayRestored &&
                DevelopmentContactTrailRestored(originalCulling, lodSelection, lodRoundtrip);
            checks++;
            valid &= DevelopmentRequestDirectionalReaction(false, boundedCulling, lodSelection, lodRoundtrip);
            PlayDirectionalHit(-transform.forward, 1f, true);
            valid &= !DevelopmentTrailFollowActive && DevelopmentContactPoseDisplayRestored &&
                DevelopmentContactTrailRestored(originalCulling, lodSelection, lodRoundtrip);
            checks++;

            valid &= DevelopmentRequestDirectionalReaction(false, boundedCulling, lodSelection, lodRoundtrip);
            gameObject.SetActive(false);
            valid &= !DevelopmentTrailFollowActive && developmentPoseDisplay == null &&
                !DevelopmentUseContactTrailFollow &&
                DevelopmentContactTrailRestored(originalCulling, lodSelection, lodRoundtrip);
            gameObject.SetActive(true);
            checks++;

            valid &= DevelopmentRequestDirectionalReaction(false, boundedCulling, lodSelection, lodRoundtrip);
            PlayDeath(-transform.forward, EnemySurfaceType.Flesh, 0f);
            // The final scenario also confirms that the whole run fired no authored attack contact
            // events.
            valid &= !DevelopmentTrailFollowActive && DevelopmentContactPoseDisplayRestored &&
                DevelopmentContactTrailRestored(originalCulling, lodSelection, lodRoundtrip) &&
                AuthoredAttackContactEvents == contactEvents;
            checks++;
            return valid;
        }
        /// <summary>
        /// Queues a synthetic contact the way the authored contact event does, facing forward, and
        /// arms the requested late presentation: socket presentation, or early relocation of the
        /// spawned effects. An already prepared pose display is shown for a synthetic long frame.
        /// </summary>
        private bool DevelopmentRequestDirectionalReaction(bool earlyRelocation, bool boundedCulling = false,
            bool lodSelection = false, bool lodRoundtrip = false)
        {
            // Only a settled, living Chaser that is not paused and has both attack origins can
            // queue a reaction; otherwise nothing is changed and the result is false.
            if (!DevelopmentArrivalSettled || agent == null || agent.IsDying || deathStarted || presentationPaused ||
                agent.Archetype != EnemyArchetype.Chaser || primaryAttackOrigin == null || secondaryAttackOrigin == null)
                return false;
            Vector3 direction = transform.forward;
            direction.y = 0f;
            // The direction is flattened onto the ground. If its horizontal length squared is 0.01
            // or less, world forward is used instead. For example, a facing of (0.05, 0.99, 0.05)
            // has a squared length of 0.005 and falls back to (0, 0, 1).
            direction = direction.sqrMagnitude > .01f ? direction.normalized : Vector3.forward;
            LastAttackReleaseDirection = direction;
            // The two presentation modes are set as opposites, so exactly one is armed for each
            // request.
            DevelopmentUseEarlyContactRelocation = earlyRelocation;
            DevelopmentUseLateSocketPresentation = !earlyRelocation;
            DevelopmentUseBoundedContactCulling = boundedCulling;
            // The synthetic contact sits 0.12 units ahead of the primary socket along the
            // flattened direction. The same point is recorded as both the authored and the
            // event-selected contact position.
            Vector3 contact = primaryAttackOrigin.position + direction * 0.12f;
            DevelopmentLastAuthoredContactPosition = contact;
            DevelopmentEventSelectedContactPosition = contact;
            DevelopmentContactEventFrame = Time.frameCount;
            DevelopmentContactEventPrimarySocket = primaryAttackOrigin.position;
            DevelopmentContactEventSecondarySocket = secondaryAttackOrigin.position;
            // The early-relocation path does not set the pending flag in this method. Its return
            // value is whatever the relocation queue leaves in developmentLateContactPending.
            if (earlyRelocation)
                DevelopmentQueueEarlyContactRelocation(contact, secondaryAttackOrigin.position, direction);
            else
            {
                developmentLateContactDirection = direction;
                developmentLateContactQueuedFrame = Time.frameCount;
                developmentLateContactPending = true;
            }
            if (developmentPoseDisplay != null)
            {
                // A frame of 0.1 s is the shortest the display accepts as a long frame.
                developmentPoseDisplay.ShowIfIdle(0.1f);
                // The selection switches away from LOD 0 and, for a round trip, returns to it
                // before anything cancels the display.
                if (lodSelection) developmentPoseDisplay.RequestLod(1);
                if (lodRoundtrip) developmentPoseDisplay.RequestLod(0);
                // Bounded culling is started whenever a display exists; whether it bounds anything
                // follows the flag set from boundedCulling above.
                DevelopmentBeginBoundedContactCulling();
            }
            return developmentLateContactPending;
        }
        /// <summary>
        /// After a cancellation nothing may still follow the trails, the animator must be back on
        /// its own culling mode and a display with a LOD selection must have given the live
        /// renderers back.
        /// </summary>
        private bool DevelopmentContactTrailRestored(AnimatorCullingMode originalCulling, bool lodSelection, bool lodRoundtrip)
        {
            // Culling counts as restored when no contact override is active and the animator is
            // either missing or back on the captured mode. The display-restored requirement
            // applies only when a LOD selection or round trip was requested.
            bool culling = !developmentContactCullingOverride && (animator == null || animator.cullingMode == originalCulling);
            return !DevelopmentTrailFollowActive && culling &&
                (!(lodSelection || lodRoundtrip) || DevelopmentContactPoseDisplayRestored);
        }
        /// <summary>
        /// Takes a snapshot of the four authored event counters, triggers the relay's contract
        /// once, and passes only if every counter rose by exactly one. It returns false without
        /// triggering when the bridge is not ready.
        /// </summary>
        public bool DevelopmentTestAnimationEventBridge()
        {
            if (!AnimationEventBridgeReady) return false;
            int attack = AuthoredAttackContactEvents, skill = AuthoredSkillReleaseEvents;
            int phase = AuthoredBossPhaseEvents, weakPoint = AuthoredBossWeakPointEvents;
            animationEventRelay.DevelopmentTriggerContract();
            return AuthoredAttackContactEvents == attack + 1 &&
                AuthoredSkillReleaseEvents == skill + 1 &&
                AuthoredBossPhaseEvents == phase + 1 &&
                AuthoredBossWeakPointEvents == weakPoint + 1;
        }
        /// <summary>
        /// Scales the enemy in from 8% of its size while arrivalRemaining counts down. A Rift
        /// Warden boss is held in place while the game asks for its arrival to wait.
        /// </summary>
        void AnimateArrival()
        {
            if (arrivalRemaining <= 0f) return;
            if (agent != null && agent.IsBoss && agent.Archetype == EnemyArchetype.RiftWarden && agent.Game != null &&
                agent.Game.ShouldHoldRiftWardenArrival)
                return;
            arrivalRemaining -= Time.deltaTime;
            float progress = 1f - Mathf.Clamp01(arrivalRemaining / arrivalDuration);
            // For the Rift Warden boss, nothing grows until 38% of the timer has passed, then
            // growth eases over the rest.
            if (agent != null && agent.IsBoss && agent.Archetype == EnemyArchetype.RiftWarden) progress = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.38f, 1f, progress));
            float overshoot = 1f + Mathf.Sin(progress * Mathf.PI) * 0.1f;
            // A cubic ease-out toward a target that overshoots by up to 10% mid-arrival. At
            // progress 0.5 the ease is 0.875 and the overshoot is 1.1, giving 0.08 + 1.02 × 0.875
            // = 0.9725 of entityScale.
            transform.localScale = Vector3.Lerp(entityScale * 0.08f, entityScale * overshoot, 1f - Mathf.Pow(1f - progress, 3));
            // The scale is snapped to exact once the timer runs out, because sin(π) in floats and
            // the clamp do not land precisely on entityScale.
            if (arrivalRemaining <= 0f) transform.localScale = entityScale;
        }
        /// <summary>
        /// Builds the model's local offset, rotation and scale each frame from breathing, leg swing
        /// scaled by movementAmount, attack and skill phases, and hit recoil. Archetype-specific
        /// weights decide which effects apply. The agent must be non-null because its archetype is
        /// read unconditionally. Limb rotations apply only to prototype models.
        /// </summary>
        void AnimateModelMotion()
        {
            float t = Time.time;
            float legSwing = Mathf.Sin(t * 9f) * movementAmount * 30f;
            float breath = Mathf.Sin(t * 2.3f) * 0.018f;
            float attack = ActionPhase(attackRemaining, attackWindupDuration, attackRecoveryDuration);
            // Ordinary enemies use an envelope that starts at full strength and decays. Bosses and
            // room specialists use a sine arch that peaks halfway through the hit; for example,
            // hitRemaining at half of hitDuration gives sin(π/2) = 1.
            float immediateHit = UsesImmediateHitRecoil
                ? HitRecoilEnvelope(hitRemaining, hitDuration)
                : (hitRemaining > 0f ? Mathf.Sin((1f - hitRemaining / Mathf.Max(0.01f, hitDuration)) * Mathf.PI) : 0f);
            float skill = ActionPhase(skillRemaining, skillWindupDuration, skillRecoveryDuration);
            bool channeling = agent.Archetype == EnemyArchetype.RuneCaster || agent.Archetype == EnemyArchetype.MoonwellCorruptor;
            float channel = channeling ? 0.16f + Mathf.Sin(t * 2.8f) * 0.07f : 0f;
            float commitmentStep = agent.Archetype == EnemyArchetype.Chaser ? attack * 0.34f : 0f;
            float bossCommit = agent.IsBoss ? skill * 0.18f : 0f;
            float bounce = (agent.Archetype == EnemyArchetype.RuneCaster ? attack * 0.1f + skill * 0.24f : 0f) + bossCommit +
                (agent.Archetype == EnemyArchetype.MoonwellCorruptor ? immediateHit * 0.12f : 0f) +
                (agent.Archetype == EnemyArchetype.VaultCustodian ? -immediateHit * 0.045f : 0f) +
                (agent.Archetype == EnemyArchetype.TrialChampion ? immediateHit * 0.025f : 0f) + channel;
            float leanPitch = agent.Archetype == EnemyArchetype.Chaser ? -attack * 14f : agent.Archetype == EnemyArchetype.RuneCaster ? attack * 7f : 0f;
            float lean = agent.Archetype == EnemyArchetype.RuneCaster ? attack * 18f : agent.IsBoss ? skill * 24f : 0f;
            // Authored hit reactions on imported models get about a third of the procedural
            // recoil. Stone and armor surfaces take 0.68 of the push and rift surfaces take 1.12.
            float kneeScale = authoredHitReaction && !prototype ? 0.34f : 1f;
            float surfaceScale = SurfaceType == EnemySurfaceType.Stone || SurfaceType == EnemySurfaceType.Armor ? 0.68f : SurfaceType == EnemySurfaceType.Rift ? 1.12f : 1f;
            // With full recoil, hitStrength 0.5 and both scales at 1, the push is 0.19 units along
            // the local hit direction.
            Vector3 impulse = localHitDirection * immediateHit * Mathf.Lerp(0.08f, 0.3f, hitStrength) * kneeScale * surfaceScale;
            model.transform.localPosition = modelPosition + Vector3.forward * commitmentStep + Vector3.up * (breath + bounce) + impulse;
            model.transform.localRotation = modelRotation * Quaternion.Euler(leanPitch + localHitDirection.z * -immediateHit * Mathf.Lerp(5f, 20f, hitStrength) * kneeScale, lean + localHitDirection.x * immediateHit * (agent.Archetype == EnemyArchetype.MoonwellCorruptor ? -18f : agent.Archetype == EnemyArchetype.VaultCustodian ? -6f : agent.Archetype == EnemyArchetype.TrialChampion ? -28f : 0f) * hitStrength, localHitDirection.x * -immediateHit * Mathf.Lerp(6f, 26f, hitStrength) * kneeScale);
            // Compress on contact, then release the strike. This is local, readable,
            // and works for both primitives and authored imported models.
            float attackSquash = 1f + attack * (agent.Archetype == EnemyArchetype.Chaser ? 0.075f : 0.035f) +
                skill * (agent.IsBoss ? 0.12f : 0.07f) - immediateHit * Mathf.Lerp(0.025f, 0.08f, hitStrength);
            Vector3 postureScale = agent.Archetype == EnemyArchetype.MoonwellCorruptor
                ? new Vector3(1f - immediateHit * 0.03f, 1f + immediateHit * 0.07f, 1f - immediateHit * 0.03f)
                : agent.Archetype == EnemyArchetype.VaultCustodian
                    ? new Vector3(1f + immediateHit * 0.055f, 1f - immediateHit * 0.07f, 1f + immediateHit * 0.055f)
                    : agent.Archetype == EnemyArchetype.TrialChampion
                        ? new Vector3(1f + immediateHit * 0.02f, 1f - immediateHit * 0.035f, 1f + immediateHit * 0.02f)
                        : Vector3.one;
            model.transform.localScale = Vector3.Scale(modelScale * attackSquash, postureScale);
            // Imported models stop here; only prototype rigs have their limbs rotated.
            if (!prototype) return;
            if (leftLeg != null) leftLeg.localRotation = leftLegBase * Quaternion.Euler(legSwing, 0f, 0f);
            if (rightLeg != null) rightLeg.localRotation = rightLegBase * Quaternion.Euler(-legSwing, 0f, 0f);
            if (leftArm != null) leftArm.localRotation = leftArmBase * Quaternion.Euler(-legSwing - attack * 92f - skill * 48f, 0f, skill * 24f);
            if (rightArm != null) rightArm.localRotation = rightArmBase * Quaternion.Euler(legSwing - attack * 105f - skill * 48f, 0f, -skill * 24f);
            if (head != null) head.localRotation = headBase * Quaternion.Euler(localHitDirection.z * immediateHit * -18f * hitStrength, Mathf.Sin(t * 1.8f) * 5f, localHitDirection.x * immediateHit * -15f * hitStrength);
        }
        /// <summary>
        /// Returns 1 at the moment of a hit and eases down to 0 as remaining runs out. It returns 0
        /// once remaining is zero or less. Duration is floored at 0.01 s, and remaining values
        /// above duration clamp to full strength. For example, remaining at half of duration gives
        /// 1 − SmoothStep(0.5) = 0.5.
        /// </summary>
        internal static float HitRecoilEnvelope(float remaining, float duration)
        {
            if (remaining <= 0f) return 0f;
            return 1f - Mathf.SmoothStep(0f, 1f, 1f - Mathf.Clamp01(remaining / Mathf.Max(0.01f, duration)));
        }
        bool UsesImmediateHitRecoil { get { return agent != null && !agent.IsBoss && !agent.IsRoomSpecialist; } }
        /// <summary>
        /// Shows the Rune Caster's charge orb only during the windup part of an attack that has not
        /// been resolved, and hides it while hit, dying or in death. Elapsed time is derived from
        /// the remaining attack time, so it counts up from zero across windup plus recovery.
        /// </summary>
        void AnimateRuneCharge()
        {
            if (runeCharge == null || agent == null || agent.Archetype != EnemyArchetype.RuneCaster) return;
            float elapsed = attackWindupDuration + attackRecoveryDuration - attackRemaining;
            bool visible = !runeChargeResolved && attackRemaining > 0f && elapsed < attackWindupDuration &&
                deathRemaining <= 0f && !agent.IsDying && hitRemaining <= 0f;
            if (runeCharge.activeSelf != visible) runeCharge.SetActive(visible);
            if (!visible) return;
            float telegraph = Mathf.Clamp01(elapsed / Mathf.Max(0.01f, attackWindupDuration));
            // Over the windup the orb grows from 0.035 to 0.22 units with a smoothstep. Its spin
            // angles grow linearly with elapsed time.
            float ease = Mathf.SmoothStep(0f, 1f, telegraph);
            runeCharge.transform.position = GetAttackReleasePosition(transform.forward);
            runeCharge.transform.localScale = Vector3.one * Mathf.Lerp(0.035f, 0.22f, ease);
            runeCharge.transform.rotation = Quaternion.Euler(35f * elapsed, 95f * elapsed, 18f * elapsed);
        }
        /// <summary>
        /// Marks the charge as resolved so AnimateRuneCharge keeps it hidden for as long as the
        /// flag stays set.
        /// </summary>
        public void StopRuneCharge()
        {
            runeChargeResolved = true;
            if (runeCharge != null) runeCharge.SetActive(false);
        }
        /// <summary>
        /// Emits claw trail segments for a Chaser only while the claws are in their swing window.
        /// Any frame outside that window, or one with a hit, death or zero delta time, turns
        /// sampling off.
        /// </summary>
        void AnimateClawTrails()
        {
            if (agent == null || agent.Archetype != EnemyArchetype.Chaser ||
                primaryAttackOrigin == null || attackRemaining <= 0f || agent.IsDying ||
                deathRemaining > 0f || hitRemaining > 0f || Time.deltaTime <= 0f)
            {
                clawTrailSampling = false;
                return;
            }
            float elapsed = attackWindupDuration + attackRecoveryDuration - attackRemaining;
            bool swingWindow = IsClawSwingWindow(
                elapsed, attackWindupDuration, attackRecoveryDuration);
            if (!swingWindow)
            {
                clawTrailSampling = false;
                return;
            }
            Vector3 primary = primaryAttackOrigin.position;
            Vector3 secondary = secondaryAttackOrigin != null ? secondaryAttackOrigin.position : primary;
            // The first frame of a window only records socket positions, so no segment spans the
            // gap since the last swing. The zeroed timer lets the very next frame emit.
            if (!clawTrailSampling)
            {
                previousPrimaryAttackPosition = primary;
                previousSecondaryAttackPosition = secondary;
                clawTrailSampling = true;
                clawTrailTimer = 0f;
                return;
            }
            clawTrailTimer -= Time.deltaTime;
            if (clawTrailTimer > 0f) return;
            // Segments are spaced 0.095 s apart on mobile and 0.052 s on other platforms; the
            // trail is also thinner on mobile.
            clawTrailTimer = Application.isMobilePlatform ? 0.095f : 0.052f;
            Color trailColor = new Color(1f, 0.18f, 0.58f);
            float trailWidth = Application.isMobilePlatform ? 0.052f : 0.068f;
            // Moves shorter than 0.018 units draw nothing. The stored positions still advance
            // below, so small moves are dropped rather than added up.
            if (Vector3.Distance(previousPrimaryAttackPosition, primary) >= 0.018f)
            {
                CombatVfx.WeaponTrail(
                    previousPrimaryAttackPosition, primary, trailColor, trailWidth, 0.08f);
                RecordClawMotionTrail(elapsed);
            }
            if (secondaryAttackOrigin != null && Vector3.Distance(previousSecondaryAttackPosition, secondary) >= 0.018f)
            {
                CombatVfx.WeaponTrail(previousSecondaryAttackPosition, secondary,
                    Color.Lerp(trailColor, Color.white, 0.25f), trailWidth * 0.88f, 0.075f);
                RecordClawMotionTrail(elapsed);
            }
            previousPrimaryAttackPosition = primary;
            previousSecondaryAttackPosition = secondary;
        }
        /// <summary>
        /// The window opens at 78% of the windup and closes no more than 0.06 s into recovery. For
        /// example, a windup of 0.4 and recovery of 0.3 give a window from 0.312 to 0.46 s.
        /// </summary>
        internal static bool IsClawSwingWindow(float elapsed, float windup, float recovery)
        {
            return elapsed >= windup * 0.78f && elapsed <= windup + Mathf.Min(0.06f, recovery);
        }
        /// <summary>
        /// Called once per drawn segment, so a frame where both claws draw adds two to each
        /// counter.
        /// </summary>
        void RecordClawMotionTrail(float elapsed)
        {
            ClawTrailPresentations++;
            DevelopmentClawMotionTrails++;
            DevelopmentLastClawTrailAge = elapsed;
        }
        /// <summary>
        /// Drives the death presentation from deathRemaining. A boss gets two staged surface bursts
        /// with camera impulses, at 32% and 68% of progress; deathStage makes each fire once.
        /// Ordinary enemies fade out and are hidden. Without a replacement, the model either
        /// settles to rest for an authored clip or plays a procedural collapse chosen by surface.
        /// </summary>
        void AnimateDeath()
        {
            if (!deathStarted || deathDuration <= 0f) return;
            float progress = 1f - Mathf.Clamp01(deathRemaining / deathDuration);
            if (agent.IsBoss && deathStage == 0 && progress >= 0.32f) { deathStage = 1; CombatVfx.SurfaceDeath(transform.position, deathWorldDirection, deathSurface, true, 1); CombatCameraFeedback.Impulse(0.16f, 0.22f, 1.8f, 0.035f); }
            if (agent.IsBoss && deathStage == 1 && progress >= 0.68f) { deathStage = 2; CombatVfx.SurfaceDeath(transform.position, deathWorldDirection, deathSurface, true, 2); CombatCameraFeedback.Impulse(0.22f, BossShellHitDuration, 2.4f, 0.045f); }
            if (!agent.IsBoss && !agent.IsRoomSpecialist && !deathReplacementActive)
            {
                // Visibility stays at 1 until 62% of progress, then eases to 0. At progress 1 the
                // model and the contact shadow are hidden.
                deathVisibility = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.62f, 1f, progress));
                if (contactShadow != null) contactShadow.transform.localScale = deathShadowScale * deathVisibility;
                if (progress >= 1f)
                {
                    model.SetActive(false);
                    if (contactShadow != null) contactShadow.SetActive(false);
                }
            }
            if (deathReplacementActive) return;
            if (authoredDeathPlaying)
            {
                // Settle back to the imported asset's rest transform while the authored clip plays.
                float restore = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(progress / 0.18f));
                model.transform.localPosition = Vector3.Lerp(deathStartPosition, modelPosition, restore);
                model.transform.localRotation = Quaternion.Slerp(deathStartRotation, modelRotation, restore);
                model.transform.localScale = Vector3.Lerp(deathStartScale, modelScale, restore);
                if (!deathUsesDither && !agent.IsBoss && !agent.IsRoomSpecialist) model.transform.localScale *= deathVisibility;
            }
            else if (deathSurface == EnemySurfaceType.Rift)
            {
                // Rift deaths rise and fall along a sine arch while spinning around the vertical
                // axis. The scale fades but never drops below 4%.
                float fade = 1f - Mathf.SmoothStep(0.18f, 1f, progress);
                model.transform.localPosition = modelPosition + Vector3.up * Mathf.Sin(progress * Mathf.PI) * (agent.IsBoss ? 0.42f : 0.2f) + localDeathDirection * progress * 0.15f;
                model.transform.localRotation = modelRotation * Quaternion.Euler(progress * 22f, progress * (agent.IsBoss ? 210f : 125f), localDeathDirection.x * progress * -35f);
                model.transform.localScale = modelScale * Mathf.Max(0.04f, fade * (1f + Mathf.Sin(progress * Mathf.PI) * 0.12f));
            }
            else if (deathSurface == EnemySurfaceType.Stone)
            {
                // Stone deaths sink by up to 0.58 units and squash only on the vertical axis, with
                // at least 6% height kept. The fade starts at a progress equal to
                // BossShellHitDuration.
                float fade = 1f - Mathf.SmoothStep(BossShellHitDuration, 1f, progress);
                model.transform.localPosition = modelPosition + Vector3.down * progress * 0.58f + localDeathDirection * progress * 0.12f;
                model.transform.localRotation = modelRotation * Quaternion.Euler(localDeathDirection.z * progress * -26f, progress * 18f, localDeathDirection.x * progress * -28f);
                model.transform.localScale = Vector3.Scale(modelScale, new Vector3(1f + progress * 0.1f, Mathf.Max(0.06f, fade), 1f + progress * 0.1f));
            }
            else
            {
                // Living/corrupt bodies collapse toward the impact; shell pieces tilt apart.
                bool armor = deathSurface == EnemySurfaceType.Armor;
                // Armor collapses less far, and starts fading earlier (at 62% instead of 78%).
                // Every other surface collapses further toward the impact. The scale never falls
                // below 8%.
                float collapseStart = Mathf.SmoothStep(0f, 1f, progress);
                float fade = 1f - Mathf.SmoothStep(armor ? 0.62f : 0.78f, 1f, progress);
                model.transform.localPosition = modelPosition + localDeathDirection * collapseStart * (armor ? 0.22f : 0.42f) + Vector3.down * collapseStart * (armor ? 0.34f : 0.48f);
                model.transform.localRotation = modelRotation * Quaternion.Euler(localDeathDirection.z * collapseStart * (armor ? -48f : -76f), collapseStart * (armor ? 18f : 34f), localDeathDirection.x * collapseStart * (armor ? -52f : -82f));
                model.transform.localScale = modelScale * Mathf.Max(0.08f, fade);
            }
        }
        /// <summary>
        /// Replaces the model with the profile's death prefab at the model's world pose and hides
        /// the model. It returns false and spawns nothing when there is no profile prefab or no
        /// model.
        /// </summary>
        bool SpawnDeathReplacement()
        {
            GameObject prefab = modelProfile != null ? modelProfile.DeathReplacementPrefab : null;
            if (prefab == null || model == null) return false;
            GameObject replacement = Object.Instantiate(
                prefab, model.transform.position, model.transform.rotation);
            replacement.name = prefab.name + " Death Presentation";
            // The replacement has no parent, so copying the model's world scale into localScale
            // keeps it the same visible size.
            replacement.transform.localScale = model.transform.lossyScale;
            foreach (Rigidbody body in replacement.GetComponentsInChildren<Rigidbody>(true))
            {
                body.isKinematic = false;
                // Each rigid body gets an instant velocity change along the death direction,
                // tilted slightly upward (2.4 for ordinary enemies, 4.8 for a boss). A spin is
                // applied around the axis perpendicular to that direction and world up.
                body.AddForce((deathWorldDirection + Vector3.up * 0.24f) *
                    (agent != null && agent.IsBoss ? 4.8f : 2.4f), ForceMode.VelocityChange);
                body.AddTorque(Vector3.Cross(deathWorldDirection, Vector3.up) * 1.6f, ForceMode.VelocityChange);
            }
            model.SetActive(false);
            // The replacement is destroyed 2 s after the death duration ends.
            Object.Destroy(replacement, deathDuration + 2f);
            return true;
        }
    }
}
