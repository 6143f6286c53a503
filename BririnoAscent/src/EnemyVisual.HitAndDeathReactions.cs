/*
 * Plays an enemy's hit, stagger, death and specialist-skill effects, and runs a per-frame Update
 * that counts down the timers those calls set and drives the animation steps. The public entry
 * points, PlayDirectionalHit, PlayDeath, PresentSpecialistSkillImpact and the authored boss
 * events, write timer fields and animator parameters and spawn CombatVfx effects. Update then
 * drains those timers every frame unless the model is missing or presentation is paused.
 * Specialist reactions are recorded as bitmasks: 1 for MoonwellCorruptor, 2 for VaultCustodian and
 * 4 for TrialChampion. Death is one-shot, guarded by deathStarted, and later hits are ignored. The
 * development verifiers call the real methods in a fixed order and check the state that results.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using UnityEngine;
using UnityEngine.Rendering;

namespace Bririno.Ascent
{
    public sealed partial class EnemyVisual : MonoBehaviour
    {
        /// <summary>
        /// Returns true only when the agent's archetype matches its own action: MoonwellCorruptor
        /// with CorruptPool, VaultCustodian with VaultSlam, or TrialChampion with ChampionCross. A
        /// missing or dying agent, or any other pairing, returns false and spawns nothing. Each
        /// matching branch ORs its archetype bit into SpecialistSkillPresentationMask and
        /// increments the shared counter.
        /// </summary>
        public bool PresentSpecialistSkillImpact(NetworkEnemyAction action, Vector3 impactPoint, Vector3 direction)
        {
            if (!agent || agent.IsDying) return false;

            // Flatten the direction onto the ground plane. If what remains is tiny (squared length
            // 0.01 or less, so length 0.1 or less), use the enemy's forward instead of normalizing
            // it. For example, (0, 1, 0.05) flattens to squared length 0.0025, so forward is used.
            direction.y = 0f;
            direction = direction.sqrMagnitude > 0.01f
                ? direction.normalized
                : transform.forward;
            Vector3 release = GetAttackReleasePosition(direction);
            // Without a secondary origin, both trails start from the same release point, and the
            // VaultSlam and ChampionCross second trails overlap the first origin.
            Vector3 secondaryRelease = secondaryAttackOrigin
                ? secondaryAttackOrigin.position
                : release;

            if (agent.Archetype == EnemyArchetype.MoonwellCorruptor &&
                action == NetworkEnemyAction.CorruptPool)
            {
                Color primary = new Color(0.2f, 1f, 0.58f);
                Vector3 poolCenter = impactPoint + Vector3.up * 0.12f;
                // The trail stops 78% of the way from the release point toward the pool centre
                // instead of reaching it. On mobile, trails are thinner and bursts have fewer
                // elements.
                CombatVfx.WeaponTrail(
                    release,
                    Vector3.Lerp(release, poolCenter, 0.78f),
                    primary,
                    Application.isMobilePlatform ? 0.055f : 0.075f,
                    0.2f);
                CombatVfx.Burst(
                    poolCenter,
                    Color.Lerp(primary, new Color(0.72f, 0.18f, 1f), 0.42f),
                    Application.isMobilePlatform ? 3 : 5,
                    0.72f,
                    0.2f);
                SpecialistSkillPresentationMask |= 1;
                ++SpecialistSkillPresentations;
                return true;
            }

            if (agent.Archetype == EnemyArchetype.VaultCustodian &&
                action == NetworkEnemyAction.VaultSlam)
            {
                Color warning = new Color(1f, 0.7f, 0.18f);
                Vector3 lift = impactPoint + Vector3.up * 0.08f;
                CombatVfx.WeaponTrail(
                    release,
                    lift,
                    warning,
                    Application.isMobilePlatform ? 0.09f : 0.12f,
                    0.18f);
                CombatVfx.WeaponTrail(
                    secondaryRelease,
                    lift,
                    Color.Lerp(warning, Color.white, 0.32f),
                    Application.isMobilePlatform ? 0.08f : 0.105f,
                    0.18f);
                CombatVfx.Impact(lift, warning, 0.72f, 0.2f);
                SpecialistSkillPresentationMask |= 2;
                ++SpecialistSkillPresentations;
                return true;
            }

            if (agent.Archetype == EnemyArchetype.TrialChampion &&
                action == NetworkEnemyAction.ChampionCross)
            {
                Color warning = new Color(1f, BossShellHitDuration, 0.1f);
                // Rotating the flattened direction 90° about Y gives a horizontal perpendicular.
                // One trail then runs along the attack direction and the other runs across it,
                // forming the cross.
                Vector3 tangent = Quaternion.Euler(0f, 90f, 0f) * direction;
                CombatVfx.WeaponTrail(
                    release - direction * 0.5f,
                    release + direction * 0.78f,
                    warning,
                    Application.isMobilePlatform ? 0.065f : 0.085f,
                    0.18f);
                CombatVfx.WeaponTrail(
                    secondaryRelease - tangent * 0.46f,
                    secondaryRelease + tangent * 0.72f,
                    Color.Lerp(warning, new Color(1f, 0.78f, 0.2f), 0.42f),
                    Application.isMobilePlatform ? 0.06f : 0.08f,
                    0.18f);
                // Both slashes are centred midway between the two release points and differ only
                // in colour and in the integer variant passed to CombatVfx.Slash.
                CombatVfx.Slash(
                    Vector3.Lerp(release, secondaryRelease, 0.5f),
                    warning,
                    1,
                    1.2f,
                    0.18f);
                CombatVfx.Slash(
                    Vector3.Lerp(release, secondaryRelease, 0.5f),
                    Color.Lerp(warning, Color.white, 0.25f),
                    2,
                    1.2f,
                    0.18f);
                SpecialistSkillPresentationMask |= 4;
                ++SpecialistSkillPresentations;
                return true;
            }

            return false;
        }

        public void OnAuthoredBossPhaseBurst()
        {
            // Authored boss events do nothing while presentation is paused, for a missing or
            // non-boss agent, or once the agent is dying. The event counter only advances when the
            // burst actually plays.
            if (presentationPaused || !agent || !agent.IsBoss || agent.IsDying) return;
            ++AuthoredBossPhaseEvents;
            CombatVfx.Burst(
                CoreVfxPosition,
                agent.BossPhaseSecondaryColor,
                Application.isMobilePlatform ? 4 : 6,
                1.25f,
                0.22f);
        }

        public void OnAuthoredBossWeakPointOpen()
        {
            if (presentationPaused || !agent || !agent.IsBoss || agent.IsDying) return;
            ++AuthoredBossWeakPointEvents;
            CombatVfx.Ring(
                CoreVfxPosition,
                new Color(1f, 0.88f, 0.38f),
                1.05f,
                0.16f);
        }

        /// <summary>
        /// Shorthand for an unstaggered hit from -forward at strength 0.45. That gives a flash and
        /// hit duration of Lerp(0.14, 0.24, 0.45) = 0.185 s.
        /// </summary>
        public void PlayHit()
        {
            PlayDirectionalHit(-transform.forward, 0.45f, false);
        }

        /// <summary>
        /// Sets up the hit or stagger timers, the local hit direction and the animator parameters,
        /// then adds specialist effects. Update counts hitRemaining down and clears the stagger
        /// state when it runs out.
        /// </summary>
        public void PlayDirectionalHit(Vector3 worldDirection, float strength, bool staggered)
        {
            // After death begins, every hit is ignored, so a late hit cannot retrigger Hit or
            // Stagger over the death animation.
            if (deathStarted) return;
            StopRuneCharge();
            worldDirection.y = 0f;
            if (worldDirection.sqrMagnitude < 0.01f) worldDirection = -transform.forward;

            // The flash restarts on every hit, including a light hit absorbed by an ongoing
            // stagger below. Strength is clamped, so 0.5 gives 0.19 s and 2.0 gives 0.24 s, while
            // a stagger always flashes for 0.42 s.
            hitFlashDuration = staggered ? 0.42f : Mathf.Lerp(0.14f, 0.24f, Mathf.Clamp01(strength));
            hitFlashRemaining = hitFlashDuration;
            // A light hit during an active stagger does not replace the stagger pose. It only
            // refreshes the flash and shows specialist effects, leaving hitRemaining, the
            // direction and the animator untouched.
            if (hitReactionStaggered && hitRemaining > 0f && !staggered)
            {
                PresentSpecialistHit(worldDirection.normalized, false);
                return;
            }
            hitReactionStaggered = staggered;
            // The direction is converted into the enemy's local space for the HitDirectionX and
            // HitDirectionZ blend parameters. Y is zeroed again because a tilted transform can
            // give the flattened world vector a vertical local component.
            localHitDirection = transform.InverseTransformDirection(worldDirection.normalized);
            localHitDirection.y = 0f;
            hitStrength = Mathf.Clamp01(strength);
            hitDuration = staggered ? 0.42f : Mathf.Lerp(0.14f, 0.24f, hitStrength);
            hitRemaining = hitDuration;
            // A stagger cancels any attack or skill in progress. It zeroes their timers, stops
            // claw trail sampling, sets both cancel flags and drops the baked contact pose and the
            // synchronized start hold. DevelopmentVerifyActionStartLifecycle expects this to
            // restore the animator speed.
            if (staggered)
            {
                developmentPoseDisplay?.Hide();
                DevelopmentCancelBoundedContactCulling();
                developmentFollowingTrails.Clear();
                ClearBakedContactPose();
                ReleaseSynchronizedStartHold();
                attackRemaining = 0f;
                skillRemaining = 0f;
                clawTrailSampling = false;
                attackPresentationCancelled = true;
                skillPresentationCancelled = true;
            }
            // Only a staggered hit on a boss marks poise as broken. Update can clear it again
            // later once the core has been shattered long enough and poise is back.
            if (staggered && agent != null && agent.IsBoss) SetBossPoiseBroken(true);
            SetFloat("HitDirectionX", localHitDirection.x);
            SetFloat("HitDirectionZ", localHitDirection.z);
            SetFloat("HitStrength", hitStrength);
            // All competing triggers are reset before the new one fires, so a queued Attack, Skill
            // or earlier reaction cannot play after it. The bool returned by Trigger is kept in
            // authoredHitReaction.
            ResetTrigger("Attack");
            ResetTrigger("Skill");
            ResetTrigger("Hit");
            ResetTrigger("Stagger");
            SetBool("IsStaggered", staggered);
            authoredHitReaction = Trigger(staggered ? "Stagger" : "Hit");
            PresentSpecialistHit(worldDirection.normalized, staggered);
            // The immediate recoil is applied in this call rather than waiting for the next
            // Update.
            if (model != null && UsesImmediateHitRecoil) AnimateModelMotion();
        }

        /// <summary>
        /// Calling this again after death has started returns the existing duration without
        /// restarting anything. Callers can use the returned duration to schedule removal.
        /// </summary>
        public float PlayDeath(
            Vector3 worldDirection,
            EnemySurfaceType surface,
            float replicatedDuration = 0f)
        {
            if (deathStarted) return deathDuration;
            developmentPoseDisplay?.Hide();
            DevelopmentCancelBoundedContactCulling();
            developmentFollowingTrails.Clear();
            ClearBakedContactPose();
            ReleaseSynchronizedStartHold();
            deathStarted = true;
            // Dither fading is used only when there is at least one renderer and every renderer
            // supports occlusion fade. An empty renderer list disables it.
            deathUsesDither = renderers.Count > 0;
            foreach (RendererState state in renderers)
            {
                if (!state.HasOcclusionFade) deathUsesDither = false;
            }
            attackRemaining = 0f;
            skillRemaining = 0f;
            clawTrailSampling = false;
            attackPresentationCancelled = true;
            skillPresentationCancelled = true;
            arrivalRemaining = 0f;
            // Snapping the root scale back to entityScale and zeroing arrivalRemaining ends any
            // spawn arrival animation before the death pose is captured.
            transform.localScale = entityScale;
            // The model's current local pose is saved as the starting point the death animation
            // moves away from.
            if (model)
            {
                deathStartPosition = model.transform.localPosition;
                deathStartRotation = model.transform.localRotation;
                deathStartScale = model.transform.localScale;
            }
            if (contactShadow)
                deathShadowScale = contactShadow.transform.localScale;
            StopRuneCharge();
            worldDirection.y = 0f;
            if (worldDirection.sqrMagnitude < 0.01f) worldDirection = -transform.forward;
            deathWorldDirection = worldDirection.normalized;
            localDeathDirection = transform.InverseTransformDirection(deathWorldDirection);
            localDeathDirection.y = 0f;
            // Automatic and Shield surfaces resolve to this visual's own SurfaceType, so the death
            // effect always gets a concrete material.
            deathSurface = surface == EnemySurfaceType.Automatic || surface == EnemySurfaceType.Shield
                ? SurfaceType
                : surface;
            float profileDuration = modelProfile ? modelProfile.DeathDurationOverride : 0f;
            // The duration is chosen in priority order: a positive replicated value, then a
            // positive profile override, then 1.5 s for bosses, 0.92 s for Stone or Armor, and
            // 0.76 s otherwise. For example, a non-boss Flesh enemy with no profile and
            // replicatedDuration 0 gets 0.76 s.
            deathDuration = replicatedDuration > 0f
                ? replicatedDuration
                : profileDuration > 0f
                    ? profileDuration
                    : agent && agent.IsBoss
                        ? 1.5f
                        : deathSurface == EnemySurfaceType.Stone ||
                          deathSurface == EnemySurfaceType.Armor
                            ? 0.92f
                            : 0.76f;
            // Update subtracts deltaTime from deathRemaining each unpaused frame, starting from
            // this value.
            deathRemaining = deathDuration;
            deathStage = 0;
            movementAmount = 0f;
            hitRemaining = 0f;
            authoredHitReaction = false;
            visibilityHighlighted = false;
            hitReactionStaggered = false;
            hitFlashRemaining = 0f;
            SetBool("IsMoving", false);
            SetBool("IsStaggered", false);
            SetBool("IsDying", true);
            ResetTrigger("Spawn");
            ResetTrigger("Attack");
            ResetTrigger("Skill");
            ResetTrigger("Hit");
            ResetTrigger("Stagger");
            // If a replacement death object spawns, the && short-circuits and Trigger("Death") is
            // never called, so the two death presentations never both play.
            deathReplacementActive = SpawnDeathReplacement();
            authoredDeathPlaying = !deathReplacementActive && Trigger("Death");
            // The final flag is true only for ordinary enemies, meaning neither bosses nor room
            // specialists.
            CombatVfx.SurfaceDeath(
                transform.position,
                deathWorldDirection,
                deathSurface,
                agent && agent.IsBoss,
                0,
                agent && !agent.IsBoss && !agent.IsRoomSpecialist);
            PresentSpecialistDeath();
            return deathDuration;
        }

        /// <summary>
        /// Only room specialists get these extra effects. A stagger plays at full scale and a light
        /// hit at 0.68, so the Moonwell ring, for example, is 0.62 × 0.68 ≈ 0.42.
        /// </summary>
        private void PresentSpecialistHit(Vector3 direction, bool staggered)
        {
            if (!agent || !agent.IsRoomSpecialist || agent.IsDying) return;
            direction.y = 0f;
            direction = direction.sqrMagnitude > 0.01f
                ? direction.normalized
                : -transform.forward;
            Vector3 center = CenterVfxPosition;
            // Cross(up, dir) gives the horizontal right-hand perpendicular; for dir (0, 0, 1) it
            // is (1, 0, 0). Dir has already been flattened and is non-zero, so normalizing it is
            // well defined.
            Vector3 sideways = Vector3.Cross(Vector3.up, direction).normalized;
            float reactionScale = staggered ? 1f : 0.68f;

            if (agent.Archetype == EnemyArchetype.MoonwellCorruptor)
            {
                Color color = new Color(0.18f, 1f, 0.58f);
                CombatVfx.Ring(center, color, 0.62f * reactionScale, 0.14f);
                CombatVfx.WeaponTrail(
                    center - direction * 0.34f,
                    center + Vector3.up * (0.52f * reactionScale),
                    Color.Lerp(color, new Color(0.78f, 0.2f, 1f), 0.38f),
                    Application.isMobilePlatform ? 0.05f : 0.07f,
                    0.16f);
                if (staggered)
                    CombatVfx.Burst(
                        center,
                        color,
                        Application.isMobilePlatform ? 3 : 5,
                        0.78f,
                        0.18f);
                RecordSpecialistReaction(1, staggered, false);
                return;
            }

            if (agent.Archetype == EnemyArchetype.VaultCustodian)
            {
                Color aegis = new Color(1f, 0.7f, 0.18f);
                CombatVfx.Impact(
                    center - Vector3.up * 0.24f,
                    aegis,
                    0.48f * reactionScale,
                    0.16f);
                if (staggered)
                {
                    CombatVfx.WeaponTrail(
                        center - sideways * 0.58f,
                        center + sideways * 0.58f,
                        aegis,
                        Application.isMobilePlatform ? 0.075f : 0.1f,
                        0.18f);
                    CombatVfx.Burst(
                        center - Vector3.up * 0.2f,
                        Color.Lerp(aegis, Color.white, BossShellHitDuration),
                        Application.isMobilePlatform ? 3 : 5,
                        0.68f,
                        0.18f);
                }
                RecordSpecialistReaction(2, staggered, false);
                return;
            }

            if (agent.Archetype == EnemyArchetype.TrialChampion)
            {
                Color cross = new Color(1f, 0.27f, 0.08f);
                CombatVfx.Slash(
                    center,
                    cross,
                    direction.x >= 0f ? 1 : 2,
                    0.72f * reactionScale,
                    0.14f);
                if (staggered)
                    CombatVfx.Slash(
                        center + Vector3.up * 0.08f,
                        Color.Lerp(cross, new Color(1f, 0.78f, 0.2f), 0.42f),
                        direction.x >= 0f ? 2 : 1,
                        1f,
                        0.18f);
                RecordSpecialistReaction(4, staggered, false);
            }
        }

        /// <summary>
        /// Uses deathWorldDirection, so it must run after PlayDeath has assigned it. Unlike hit
        /// reactions, it does not check IsDying, because it runs while the agent is dying.
        /// </summary>
        private void PresentSpecialistDeath()
        {
            if (!agent || !agent.IsRoomSpecialist) return;
            Vector3 center = CenterVfxPosition;
            Vector3 sideways = Vector3.Cross(Vector3.up, deathWorldDirection).normalized;

            if (agent.Archetype == EnemyArchetype.MoonwellCorruptor)
            {
                Color violet = new Color(0.18f, 1f, 0.58f);
                CombatVfx.Ring(transform.position, violet, 1.42f, 0.26f);
                CombatVfx.Burst(
                    center,
                    new Color(0.72f, 0.18f, 1f),
                    Application.isMobilePlatform ? 4 : 7,
                    1.18f,
                    0.24f);
                CombatVfx.WeaponTrail(
                    center - sideways * 0.48f,
                    center + Vector3.up * 0.92f,
                    violet,
                    Application.isMobilePlatform ? 0.065f : 0.09f,
                    0.24f);
                RecordSpecialistReaction(1, false, true);
                return;
            }

            if (agent.Archetype == EnemyArchetype.VaultCustodian)
            {
                Color gold = new Color(1f, 0.68f, 0.16f);
                CombatVfx.Impact(
                    transform.position + Vector3.up * 0.18f,
                    gold,
                    1.05f,
                    0.24f);
                CombatVfx.Ring(transform.position, gold, 1.55f, BossShellHitDuration);
                CombatVfx.Burst(
                    center - Vector3.up * 0.3f,
                    Color.Lerp(gold, Color.white, 0.35f),
                    Application.isMobilePlatform ? 4 : 7,
                    1.08f,
                    0.24f);
                RecordSpecialistReaction(2, false, true);
                return;
            }

            if (agent.Archetype == EnemyArchetype.TrialChampion)
            {
                Color crimson = new Color(1f, 0.24f, 0.06f);
                CombatVfx.Slash(
                    center - sideways * 0.12f,
                    crimson,
                    1,
                    1.45f,
                    0.24f);
                CombatVfx.Slash(
                    center + sideways * 0.12f,
                    new Color(1f, 0.76f, 0.18f),
                    2,
                    1.45f,
                    0.24f);
                CombatVfx.Burst(
                    center,
                    Color.Lerp(crimson, Color.white, 0.25f),
                    Application.isMobilePlatform ? 4 : 6,
                    1f,
                    0.22f);
                RecordSpecialistReaction(4, false, true);
            }
        }

        /// <summary>
        /// Death takes precedence over stagger, and stagger over a plain hit. Each call sets bits
        /// in exactly one mask but always increments the shared reaction counter.
        /// </summary>
        private void RecordSpecialistReaction(int mask, bool staggered, bool death)
        {
            if (death) SpecialistDeathPresentationMask |= mask;
            else if (staggered) SpecialistStaggerPresentationMask |= mask;
            else SpecialistHitPresentationMask |= mask;
            ++SpecialistReactionPresentations;
        }

        private void Update()
        {
            using (UpdateMarker.Auto())
            {
            DevelopmentReleaseBoundedContactCulling();
            // The synchronized start hold lasts only for the frame it was set in; on any later
            // frame it is released here, before the pause and model checks.
            if (synchronizedStartHeld &&
                synchronizedStartFrame != Time.frameCount) ReleaseSynchronizedStartHold();
            // With no model, or while paused, nothing below runs, so every timer freezes for as
            // long as the pause lasts.
            if (model == null) return;
            if (presentationPaused) return;
            // hadHit is captured before the decrement so the reset below fires exactly once, on
            // the frame hitRemaining crosses zero.
            bool hadHit = hitRemaining > 0f;
            AnimateArrival();
            // Attack and skill timers are not decremented on the frame they start, so their full
            // duration counts from the next frame.
            if (attackStartFrame != Time.frameCount) attackRemaining -= Time.deltaTime;
            if (skillStartFrame != Time.frameCount) skillRemaining -= Time.deltaTime;
            // hitRemaining, deathRemaining and phaseTransitionRemaining can go negative, while the
            // flash and boss timers are clamped at zero.
            hitRemaining -= Time.deltaTime;
            deathRemaining -= Time.deltaTime;
            hitFlashRemaining = Mathf.Max(0f, hitFlashRemaining - Time.deltaTime);
            if (hadHit && hitRemaining <= 0f)
            {
                authoredHitReaction = false;
                hitReactionStaggered = false;
                SetBool("IsStaggered", false);
            }
            phaseTransitionRemaining -= Time.deltaTime;
            weakPointRemaining = Mathf.Max(0f, weakPointRemaining - Time.deltaTime);
            bossShellHitRemaining = Mathf.Max(0f, bossShellHitRemaining - Time.deltaTime);
            bossRuneSurfaceRemaining = Mathf.Max(0f, bossRuneSurfaceRemaining - Time.deltaTime);
            // The blend rises at 2.8 per second (about 0.36 s from 0 to 1) and falls faster at 4.6
            // per second (about 0.22 s).
            bossRecoveryPacingBlend = Mathf.MoveTowards(
                bossRecoveryPacingBlend,
                bossRecoveryPacingActive ? 1f : 0f,
                Time.deltaTime * (bossRecoveryPacingActive ? 2.8f : 4.6f));
            if (bossCoreShattered && !bossCoreReforming)
            {
                bossCoreShatterAge += Time.deltaTime;
                // Keep the weak point exposed for the full reform readability
                // window, even if the host has already restored poise.
                if (bossCoreShatterAge >= 0.6f &&
                    agent != null && agent.PoiseFraction >= 0.995f)
                    SetBossPoiseBroken(false);
            }

            // Even-indexed orbit roots spin at 92°/s and odd ones at -68°/s. Bosses multiply this
            // by 1 + (bossPhase - 1) × 0.42, so phase 3 gives 1.84, and RiftWarden scales it by
            // 0.48. Destroyed roots are skipped.
            float motionScale = agent != null && agent.Archetype == EnemyArchetype.RiftWarden ? 0.48f : 1f;
            for (int index = 0; index < orbitRoots.Count; index++)
            {
                Transform orbitRoot = orbitRoots[index];
                if (!orbitRoot) continue;
                orbitRoot.Rotate(
                    0f,
                    (index % 2 == 0 ? 92f : -68f) *
                    (agent != null && agent.IsBoss
                        ? 1f + (bossPhase - 1) * 0.42f
                        : 1f) *
                    motionScale *
                    Time.deltaTime,
                    0f,
                    Space.Self);
            }
            AnimateBossPhase();
            // After death, model motion is no longer animated, so the death animation alone
            // controls the model pose.
            if (!deathStarted) AnimateModelMotion();
            AnimateClawTrails();
            AnimateRuneCharge();
            AnimateDeath();
            ApplyFlash();
            }
        }

        /// <summary>
        /// Setting the same value again does nothing. Pausing saves the animator speed: while a
        /// start hold is active, the held speed is 0, so synchronizedResumeSpeed is saved instead.
        /// Unpausing within the hold's own frame keeps speed 0; otherwise the saved speed is
        /// restored, falling back to 1 if it is zero or negative.
        /// </summary>
        private void SetPresentationPaused(bool value)
        {
            if (presentationPaused == value) return;
            presentationPaused = value;
            if (value)
            {
                developmentLateContactPending = false;
                developmentContactRelocationEffects.Clear();
            }
            if (value) developmentPoseDisplay?.Hide();
            if (value) DevelopmentCancelBoundedContactCulling();
            if (value) developmentFollowingTrails.Clear();
            if (animator == null) return;
            if (value)
            {
                animatorResumeSpeed = synchronizedStartHeld
                    ? synchronizedResumeSpeed
                    : animator.speed;
                animator.speed = 0f;
            }
            else animator.speed = synchronizedStartHeld &&
                                  synchronizedStartFrame == Time.frameCount
                ? 0f
                : animatorResumeSpeed <= 0f ? 1f : animatorResumeSpeed;
        }

        /// <summary>
        /// The model is active only while not hidden and, after death, only while deathVisibility
        /// is still above zero.
        /// </summary>
        private void SetHeroIntroHidden(bool value)
        {
            heroIntroHidden = value;
            if (model != null)
                model.SetActive(!value && (!deathStarted || deathVisibility > 0f));
            if (value) visibilityHighlighted = false;
        }

        public bool DevelopmentArrivalSettled
            => model != null && arrivalRemaining <= 0f;
        public bool DevelopmentPresentationPaused => presentationPaused;
        /// <summary>
        /// Returns -1 when there is no model or entityScale is effectively zero, so the division is
        /// never attempted.
        /// </summary>
        public float DevelopmentArrivalScaleRatio
            => model != null && entityScale.sqrMagnitude > .000001f
                ? transform.localScale.magnitude / entityScale.magnitude
                : -1f;
        /// <summary>
        /// Counts as restored when the root scale is within 1e-5 of entityScale.
        /// </summary>
        public bool DevelopmentArrivalRootRestored
            => model != null &&
               Vector3.Distance(transform.localScale, entityScale) < 1E-05f;

        /// <summary>
        /// With no animator, or one not yet initialized, reports default state info and clip "none"
        /// instead of querying it.
        /// </summary>
        public string DevelopmentTimingSnapshot()
        {
            AnimatorStateInfo state = animator != null && animator.isInitialized
                ? animator.GetCurrentAnimatorStateInfo(0)
                : default;
            AnimatorStateInfo next = animator != null && animator.isInitialized
                ? animator.GetNextAnimatorStateInfo(0)
                : default;
            AnimatorClipInfo[] clips = animator != null && animator.isInitialized
                ? animator.GetCurrentAnimatorClipInfo(0)
                : Array.Empty<AnimatorClipInfo>();
            string clipName = clips.Length > 0 && clips[0].clip
                ? clips[0].clip.name
                : "none";
            return string.Format(
                "frame={0} delta={1:F4} arrival={2:F3} scale={3:F3} entityScale={4:F3} " +
                "originHeight={5:F3} attackRemaining={6:F3} hitRemaining={7:F3} " +
                "state={8}@{9:F3} next={10}@{11:F3} transition={12} clip={13}",
                Time.frameCount,
                Time.deltaTime,
                arrivalRemaining,
                transform.localScale,
                entityScale,
                AttackOriginLocalHeight,
                attackRemaining,
                hitRemaining,
                state.fullPathHash,
                state.normalizedTime,
                next.fullPathHash,
                next.normalizedTime,
                animator != null && animator.isInitialized && animator.IsInTransition(0),
                clipName);
        }

        /// <summary>
        /// Unlike a stagger, clears both cancel flags. It forces the base-layer Idle state at time
        /// 0, and Update(0) applies it immediately instead of on the next frame.
        /// </summary>
        public void DevelopmentEnterCombatIdle()
        {
            ClearBakedContactPose();
            contactEventPresented = false;
            ReleaseSynchronizedStartHold();
            attackPresentationCancelled = false;
            skillPresentationCancelled = false;
            attackRemaining = 0f;
            skillRemaining = 0f;
            clawTrailSampling = false;
            StopRuneCharge();
            if (animator == null) return;
            string[] triggers = { "Spawn", "Attack", "Skill", "Phase2",
                                  "Phase3", "WeakPointOpen" };
            foreach (string trigger in triggers) ResetTrigger(trigger);
            animator.Play("Base Layer.Idle", 0, 0f);
            animator.Update(0f);
        }

        /// <summary>
        /// Refuses to run, with zero checks, without an animator, while paused or after death. It
        /// runs seven checks in order: attack hold, pause keeping the resume speed, unpausing
        /// within the hold, deactivation releasing the hold, skill hold, stagger release and death
        /// release. It leaves the enemy dead.
        /// </summary>
        public bool DevelopmentVerifyActionStartLifecycle(out int checks)
        {
            checks = 0;
            if (animator == null || presentationPaused || deathStarted) return false;
            bool ok = true;
            float resume = animator.speed;
            PlayAttack(.3f, .16f, .12f);
            ok &= synchronizedStartHeld && animator.speed == 0f &&
                  Mathf.Abs(animator.GetCurrentAnimatorStateInfo(0)
                      .normalizedTime - 0.28800002f) < .001f;
            ++checks;
            // Pausing while held must save the original speed, not the held zero. Unpausing in the
            // same frame must keep the hold at zero.
            SetPresentationPaused(true);
            ok &= animator.speed == 0f && animatorResumeSpeed == resume;
            ++checks;
            SetPresentationPaused(false);
            ok &= synchronizedStartHeld && animator.speed == 0f;
            ++checks;
            // The check expects disabling the GameObject to release the hold and restore the
            // speed.
            gameObject.SetActive(false);
            ok &= !synchronizedStartHeld && animator.speed == resume;
            ++checks;
            gameObject.SetActive(true);
            PlaySkill(.72f, .22f, .18f);
            ok &= synchronizedStartHeld && animator.speed == 0f &&
                  Mathf.Abs(animator.GetCurrentAnimatorStateInfo(0)
                      .normalizedTime - .16f) < .001f;
            ++checks;
            PlayDirectionalHit(-transform.forward, 1f, true);
            ok &= !synchronizedStartHeld && animator.speed == resume &&
                  attackPresentationCancelled && skillPresentationCancelled;
            ++checks;
            PlayAttack(.3f, .16f, 0f);
            PlayDeath(-transform.forward, EnemySurfaceType.Rift, 0f);
            ok &= !synchronizedStartHeld && animator.speed == resume && deathStarted;
            ++checks;
            return ok;
        }
        /// <summary>
        /// Needs a settled arrival and a prepared contact pose. It sweeps 3 yaws × 2 scales × 3 LOD
        /// levels = 18 captures, then runs 10 lifecycle checks, giving 28 checks if all run, and it
        /// requires an LODGroup with at least three levels.
        /// </summary>
        internal bool DevelopmentVerifyBakedContactTransformsAndLifecycle(
            out int checks)
        {
            checks = 0;
            if (!DevelopmentArrivalSettled || !DevelopmentPrepareContactPose())
                return false;
            Quaternion originalRotation = transform.rotation;
            Vector3 originalScale = transform.localScale;
            LODGroup lod = model.GetComponentInChildren<LODGroup>(true);
            bool ok = lod != null && lod.lodCount >= 3 &&
                      DevelopmentContactPoseLiveUnchanged;
            try
            {
                foreach (float yaw in new[] { 0f, 90f, 210f })
                    foreach (float scale in new[] { 0.7f, 1.3f })
                        foreach (int level in new[] { 0, 1, 2 })
                        {
                            transform.rotation = Quaternion.Euler(0f, yaw, 0f);
                            transform.localScale = originalScale * scale;
                            lod?.ForceLOD(level);
                            PlayAttack(0.3f, 0.16f, 0f);
                            bool captured = CaptureBakedContactPose(transform.forward);
                            bool referenceReady = DevelopmentTryContactPosePosition(
                                transform.forward,
                                out Vector3 actual,
                                out float referenceError);
                            Vector3 primaryProbe = animator.transform
                                .TransformPoint(developmentContactPrimary);
                            Vector3 secondaryProbe = animator.transform
                                .TransformPoint(developmentContactSecondary);
                            // If the secondary probe lies ahead of the primary along forward, the
                            // primary is expected; otherwise the secondary is. In both cases the
                            // expected point is the rearmost probe.
                            Vector3 referenceExpected = Vector3.Dot(
                                secondaryProbe - primaryProbe,
                                transform.forward) > 0f
                                ? primaryProbe
                                : secondaryProbe;
                            // The hand separation threshold scales with the test scale, for
                            // example 0.21 at 0.7 and 0.39 at 1.3, so smaller models are not held
                            // to the full distance.
                            bool matches = captured && referenceReady &&
                                           referenceError <= 0.121f &&
                                           Vector3.Distance(
                                               bakedContactPosition,
                                               actual) <= 1E-05f &&
                                           Vector3.Distance(
                                               bakedContactSecondary,
                                               referenceExpected) <= 1E-05f &&
                                           Vector3.Distance(
                                               bakedContactPosition -
                                               transform.forward * 0.12f,
                                               bakedContactSecondary) >
                                           0.30f * scale;
                            ok &= matches;
                            Debug.Log($"[BakedContactMatrix] yaw={yaw:F0} scale={scale:F1} " +
                                      $"lod={level} passed={matches} captured={captured} " +
                                      $"referenceReady={referenceReady} " +
                                      $"mainDelta={Vector3.Distance(bakedContactPosition, actual):F8} " +
                                      $"secondaryDelta={Vector3.Distance(bakedContactSecondary, referenceExpected):F8} " +
                                      $"handSeparation={Vector3.Distance(bakedContactPosition - transform.forward * 0.12f, bakedContactSecondary):F5}");
                            ++checks;
                        }
            }
            finally { transform.rotation = originalRotation;
                      transform.localScale = originalScale;
                      lod?.ForceLOD(-1); }
            PlayAttack(0.30f, 0.16f, 0f);
            ok &= CaptureBakedContactPose(transform.forward); ++checks;
            // A contact event while paused must neither consume the cached pose nor count as an
            // event.
            int events = AuthoredAttackContactEvents; SetPresentationPaused(true);
            OnAuthoredAttackContact();
            ok &= bakedContactCached && AuthoredAttackContactEvents == events; ++checks;
            // Once unpaused, the same event must consume the cache, use the baked position and
            // count exactly once.
            SetPresentationPaused(false); OnAuthoredAttackContact();
            ok &= !bakedContactCached && DevelopmentLastBakedContactUsed &&
                  AuthoredAttackContactEvents == events + 1; ++checks;
            // Starting a new attack must drop any cached pose and the baked-use flag.
            PlayAttack(0.30f, 0.16f, 0f);
            ok &= !bakedContactCached && !DevelopmentLastBakedContactUsed; ++checks;
            CaptureBakedContactPose(transform.forward);
            agent.DevelopmentHoldTimingProbe(); ok &= !bakedContactCached; ++checks;
            PlayAttack(0.30f, 0.16f, 0f); CaptureBakedContactPose(transform.forward);
            EnemyModelProfile profile = modelProfile;
            try
            {
                // Without a profile, capture must fail and the contact must fall back to the
                // attack release position. The profile is restored in the finally block.
                modelProfile = null;
                ok &= !CaptureBakedContactPose(transform.forward) && !bakedContactCached;
                ++checks;
                Vector3 fallback = GetAttackReleasePosition(transform.forward);
                OnAuthoredAttackContact();
                ok &= !DevelopmentLastBakedContactUsed &&
                      Vector3.Distance(DevelopmentLastAuthoredContactPosition, fallback) <=
                      1E-05f; ++checks;
            }
            finally { modelProfile = profile; }
            PlayAttack(0.30f, 0.16f, 0f); CaptureBakedContactPose(transform.forward);
            // Deactivating the GameObject must clear the cached pose.
            gameObject.SetActive(false); ok &= !bakedContactCached; ++checks;
            gameObject.SetActive(true);
            PlayAttack(0.30f, 0.16f, 0f); CaptureBakedContactPose(transform.forward);
            // After a stagger, and again after death below, contact events must be ignored and
            // capture refused. The enemy is left dead when this returns.
            PlayDirectionalHit(-transform.forward, 1f, true);
            events = AuthoredAttackContactEvents;
            OnAuthoredAttackContact();
            ok &= !bakedContactCached && !CaptureBakedContactPose(transform.forward) &&
                  AuthoredAttackContactEvents == events; ++checks;
            PlayAttack(0.30f, 0.16f, 0f); CaptureBakedContactPose(transform.forward);
            PlayDeath(-transform.forward, EnemySurfaceType.Flesh, 0f);
            events = AuthoredAttackContactEvents;
            OnAuthoredAttackContact();
            ok &= !bakedContactCached && !CaptureBakedContactPose(transform.forward) &&
                  AuthoredAttackContactEvents == events; ++checks;
            return ok;
        }
    }
}
