/*
 * Presents a two-handed enemy's attack contact during development runs. The impact and claw trails
 * can be placed at the posed hand sockets and then kept there:
 * DevelopmentQueueEarlyContactRelocation spawns the effects at the contact event and records the
 * instances. DevelopmentFlushLateContact, which works only in that same frame, either moves their
 * particles onto the drawn hand or spawns fresh effects there. DevelopmentFollowContactTrails then
 * keeps the two trails on the hands while a pose display is shown. Further helpers do three more
 * jobs. They sample the contact pose on a throwaway copy of the rig. They force and check LOD
 * levels. They log distances and screen offsets between the contact point and the hands that are
 * drawn.
 */
using UnityEngine;

namespace Bririno.Ascent
{
    public sealed partial class EnemyVisual : MonoBehaviour
    {
        /// <summary>
        /// Outputs the points the two following trails aim at. It reads the posed display hands
        /// while a pose display is active and the live sockets otherwise. It uses the main/other
        /// choice made by DevelopmentFlushLateContact.
        /// </summary>
        internal void DevelopmentContactTrailTargets(out Vector3 main, out Vector3 other)
        {
            Vector3 primary = DevelopmentContactPoseDisplayActive ? developmentPoseDisplay.Primary : primaryAttackOrigin.position;
            Vector3 secondary = DevelopmentContactPoseDisplayActive ? developmentPoseDisplay.Secondary : secondaryAttackOrigin.position;
            // The main trail sits 0.05 ahead along the contact direction and the other trail 0.07
            // behind. With direction (0,0,1) and main hand at (0,0,1), the target is (0,0,1.05).
            main = (DevelopmentContactMainIsSecondary ? secondary : primary) + developmentLateContactDirection * 0.05f;
            other = (DevelopmentContactMainIsSecondary ? primary : secondary) - developmentLateContactDirection * 0.07f;
        }
        /// <summary>
        /// Runs each tick after the two trail instances are armed by DevelopmentFlushLateContact.
        /// The caller passes whether the pose display was active before this tick, so one last
        /// follow still happens on the tick the display ends.
        /// </summary>
        private void DevelopmentFollowContactTrails(bool wasDisplayActive)
        {
            if (developmentFollowingTrails.Count == 0) return;
            // Any feature flag off, a pause, death, a cancelled attack or a disabled component
            // drops the armed trails without marking the follow as failed.
            if (!(DevelopmentUseContactTrailFollow && DevelopmentUseContactPoseRestoration && wasDisplayActive &&
                  !presentationPaused && !deathStarted && !attackPresentationCancelled && isActiveAndEnabled))
            {
                developmentFollowingTrails.Clear(); return;
            }
            // Exactly two live instances are required, and each must still accept following its
            // recorded play generation. A respawned or recycled effect therefore fails the check
            // instead of moving a different play.
            bool valid = developmentFollowingTrails.Count == 2;
            foreach (var effect in developmentFollowingTrails)
                valid &= effect.Item1 != null && effect.Item1.DevelopmentCanFollowWeaponTrail(effect.Item2);
            if (!valid)
            {
                // A broken instance is the only case here that marks the follow as failed. The
                // flag is only lowered in this method, never raised.
                DevelopmentTrailFollowPassed = false; developmentFollowingTrails.Clear(); return;
            }
            DevelopmentContactTrailTargets(out Vector3 primary, out Vector3 secondary);
            for (int i = 0; i < developmentFollowingTrails.Count; i++)
            {
                var effect = developmentFollowingTrails[i];
                // Index 0 is the first weapon trail, spawned at the main hand, so it follows the
                // main target. Index 1 follows the other hand. Any failed move also lowers the
                // pass flag.
                DevelopmentTrailFollowPassed &= effect.Item1.DevelopmentFollowWeaponTrail(effect.Item2, i == 0 ? primary : secondary);
            }
            DevelopmentTrailFollowTicks++;
            // Once the display has ended, the follow above is the final one and the trails are
            // released.
            if (!DevelopmentContactPoseDisplayActive) developmentFollowingTrails.Clear();
        }
        /// <summary>
        /// Consumes a contact queued by DevelopmentQueueEarlyContactRelocation. It returns true
        /// when the contact was presented, either by moving the recorded particles or by spawning
        /// new effects. It returns false when nothing was pending or the guards below reject it.
        /// </summary>
        internal bool DevelopmentFlushLateContact()
        {
            if (!developmentLateContactPending) return false;
            // The pending flag is cleared before any check, so one queued contact is flushed at
            // most once even when it is rejected.
            developmentLateContactPending = false;
            // The flush must happen in the same frame the contact was queued, on a living,
            // unpaused Chaser with a primary socket. A missing secondary socket rejects it on its
            // own, because of the outer or.
            if (!((DevelopmentUseLateSocketPresentation || DevelopmentUseEarlyContactRelocation) &&
                  developmentLateContactQueuedFrame == Time.frameCount && isActiveAndEnabled &&
                  !presentationPaused && !deathStarted && !attackPresentationCancelled && agent != null &&
                  !agent.IsDying && agent.Archetype == EnemyArchetype.Chaser && primaryAttackOrigin != null) ||
                secondaryAttackOrigin == null)
            {
                // Clearing the recorded instances keeps a later flush from moving particles left
                // over from a rejected contact.
                developmentContactRelocationEffects.Clear(); return false;
            }
            Vector3 direction = developmentLateContactDirection;
            int eventCount = AuthoredAttackContactEvents;
            // Showing the pose display may sample animation, so the authored contact event counter
            // is compared before and after. Any change is logged as an error, but the flush still
            // goes on.
            if (DevelopmentUseContactPoseDisplay) developmentPoseDisplay?.ShowIfIdle(Time.deltaTime);
            DevelopmentBeginBoundedContactCulling();
            if (AuthoredAttackContactEvents != eventCount)
                Debug.LogError("[ContactPoseDisplay] unexpected live event mutation.");
            Vector3 displayPrimary = DevelopmentContactPoseDisplayActive ? developmentPoseDisplay.Primary : primaryAttackOrigin.position;
            Vector3 displaySecondary = DevelopmentContactPoseDisplayActive ? developmentPoseDisplay.Secondary : secondaryAttackOrigin.position;
            // The hand that lies further along the contact direction becomes the main hand. With
            // primary at (0,0,0), secondary at (0,0,0.3) and direction (0,0,1), the dot product is
            // 0.3. That is greater than 0, so the secondary hand is main, and contact becomes
            // (0,0,0.42). A tie picks primary.
            bool secondaryIsMain = Vector3.Dot(displaySecondary - displayPrimary, direction) > 0f;
            DevelopmentContactMainIsSecondary = secondaryIsMain;
            Vector3 contact = (secondaryIsMain ? displaySecondary : displayPrimary) + direction * 0.12f;
            Vector3 secondary = secondaryIsMain ? displayPrimary : displaySecondary;
            if (DevelopmentUseEarlyContactRelocation)
            {
                // Three instances are expected: the one Impact and the two WeaponTrail spawns
                // recorded while queueing. Any other count, a destroyed effect or a stale
                // generation cancels the whole relocation.
                bool valid = developmentContactRelocationEffects.Count == 3;
                foreach (var effect in developmentContactRelocationEffects)
                    valid &= effect.Item1 != null && effect.Item1.DevelopmentCanRelocateLocalParticles(effect.Item2);
                if (!valid)
                {
                    developmentContactRelocationEffects.Clear(); return false;
                }
                // The alive particle totals before and after moving are only used in the log line
                // below, to show whether relocation kept or lost particles.
                int before = 0, after = 0;
                for (int i = 0; i < developmentContactRelocationEffects.Count; i++)
                {
                    var effect = developmentContactRelocationEffects[i];
                    effect.Item1.DevelopmentReadParticleState(effect.Item2, out int beforeAlive,
                                                              out _);
                    before += beforeAlive;
                    // Target by index: 0, the impact, goes to contact. 1, the main trail, goes
                    // 0.07 behind contact. 2, the other trail, goes 0.07 behind the other hand
                    // along the direction.
                    Vector3 target = i == 0 ? contact : i == 1 ? contact - direction * 0.07f
                                                               : secondary - direction * 0.07f;
                    if (effect.Item1.DevelopmentRelocateLocalParticles(effect.Item2, target))
                        DevelopmentContactRelocations++;
                    effect.Item1.DevelopmentReadParticleState(effect.Item2, out int afterAlive,
                                                              out _);
                    after += afterAlive;
                }
                Debug.Log($"[ContactRelocationPhase] frame={Time.frameCount} eventFrame={DevelopmentContactEventFrame} instances={developmentContactRelocationEffects.Count} particlesBeforeLateMove={before} particlesAfterLateMove={after} restarted=False simulated=False");
                // The two trail instances at indices 1 and 2 are handed on to
                // DevelopmentFollowContactTrails only when following, pose restoration and an
                // active pose display all hold.
                if (DevelopmentUseContactTrailFollow && DevelopmentUseContactPoseRestoration &&
                    DevelopmentContactPoseDisplayActive)
                {
                    developmentFollowingTrails.Clear();
                    for (int i = 1; i < 3; i++) developmentFollowingTrails.Add(developmentContactRelocationEffects[i]);
                    DevelopmentTrailFollowArms++;
                }
                // The recorded list is cleared once all three have been moved, so the next queue
                // starts empty.
                developmentContactRelocationEffects.Clear();
                DevelopmentLastAuthoredContactPosition = contact;
                DevelopmentPresentedSecondaryContact = secondary;
                DevelopmentLateContactFrame = Time.frameCount;
                DevelopmentLateContactPresentations++;
                return true;
            }
            // Without early relocation, the contact is recorded and fresh effects are spawned
            // directly at the drawn hands. The impact and trail parameters match those used by
            // DevelopmentQueueEarlyContactRelocation.
            DevelopmentLastAuthoredContactPosition = contact;
            DevelopmentPresentedSecondaryContact = secondary;
            DevelopmentLateContactFrame = Time.frameCount;
            DevelopmentLateContactPresentations++;
            CombatVfx.Impact(contact, EnemySurfaceFeedback.Primary(SurfaceType), 0.26f, 0.16f, 0f);
            Color trail = new Color(1f, 0.2f, 0.62f);
            // The main trail runs from 0.48 behind to 0.34 ahead of contact. Its width is 0.065 on
            // mobile and 0.085 otherwise.
            CombatVfx.WeaponTrail(contact - direction * 0.48f, contact + direction * 0.34f, trail,
                                  Application.isMobilePlatform ? 0.065f : 0.085f, 0.14f);
            // BossShellHitDuration serves as both the other trail's forward length and the blend
            // factor toward white.
            CombatVfx.WeaponTrail(secondary - direction * 0.42f, secondary + direction * BossShellHitDuration,
                                  Color.Lerp(trail, Color.white, BossShellHitDuration),
                                  Application.isMobilePlatform ? 0.055f : 0.075f, 0.13f);
            ClawTrailPresentations++;
            return true;
        }
        /// <summary>
        /// Spawns the impact and the two claw trails at the event-time contact point. A temporary
        /// spawn observer records each matching effect instance with its play generation, so
        /// DevelopmentFlushLateContact can relocate them later in the same frame.
        /// </summary>
        private void DevelopmentQueueEarlyContactRelocation(Vector3 point, Vector3 other,
                                                            Vector3 direction)
        {
            developmentContactRelocationEffects.Clear();
            DevelopmentPresentedSecondaryContact = other;
            // The existing observer is saved, chained from the new one and restored in finally, so
            // other listeners still see every spawn. The hook is removed even when a spawn throws.
            System.Action<CombatVfxSlot, AuthoredCombatVfx> previousObserver =
                AuthoredCombatVfx.DevelopmentSpawnObserver;
            // The lambda reads expectedSlot when it runs, so changing it before the trail calls
            // switches recording from the impact to the weapon trails. Spawns from any other slot
            // are passed on but not recorded.
            CombatVfxSlot expectedSlot = CombatVfxSlot.Impact;
            try
            {
                AuthoredCombatVfx.DevelopmentSpawnObserver = (slot, effect) =>
                {
                    if (slot == expectedSlot)
                    {
                        developmentContactRelocationEffects.Add((
                            effect, effect.DevelopmentPlayGeneration));
                        // With the spawn step limit on, each recorded effect is capped to a 1/120
                        // second spawn step for this play generation.
                        if (DevelopmentUseSpawnStepLimit)
                            effect.DevelopmentLimitSpawnStep(effect.DevelopmentPlayGeneration,
                                                             1f / 120f);
                    }
                    previousObserver?.Invoke(slot, effect);
                };
                CombatVfx.Impact(point, EnemySurfaceFeedback.Primary(SurfaceType), 0.26f, 0.16f, 0f);
                expectedSlot = CombatVfxSlot.WeaponTrail;
                Color trail = new Color(1f, 0.2f, 0.62f);
                CombatVfx.WeaponTrail(point - direction * 0.48f, point + direction * 0.34f, trail,
                                      Application.isMobilePlatform ? 0.065f : 0.085f, 0.14f);
                CombatVfx.WeaponTrail(other - direction * 0.42f, other + direction * BossShellHitDuration,
                                      Color.Lerp(trail, Color.white, BossShellHitDuration),
                                      Application.isMobilePlatform ? 0.055f : 0.075f, 0.13f);
            }
            finally
            {
                AuthoredCombatVfx.DevelopmentSpawnObserver = previousObserver;
            }
            // Direction, frame and pending flag are stored after the spawns. A throwing spawn
            // therefore leaves no pending contact behind.
            ClawTrailPresentations++;
            developmentLateContactDirection = direction;
            developmentLateContactQueuedFrame = Time.frameCount;
            developmentLateContactPending = true;
            // Only instances whose particle state can be read add to the logged alive count.
            int beforeAlive = 0;
            foreach (var effect in developmentContactRelocationEffects)
                if (effect.Item1.DevelopmentReadParticleState(effect.Item2, out int alive,
                                                              out _)) beforeAlive += alive;
            Debug.Log($"[ContactRelocationPhase] frame={Time.frameCount} stage=eventSpawn instances={developmentContactRelocationEffects.Count} particles={beforeAlive} restarted=False simulated=False");
        }
        /// <summary>
        /// Reports how far the drawn hands are from the last presented contact. main is the nearest
        /// hand to the event point and secondary the nearest hand to the presented secondary
        /// effect. Both stay at infinity and false is returned when a socket is missing or no
        /// contact event has been seen (event frame below 0).
        /// </summary>
        internal bool DevelopmentContactDrawnDistances(out float main, out float secondary)
        {
            main = secondary = float.PositiveInfinity;
            if (primaryAttackOrigin == null || secondaryAttackOrigin == null ||
                DevelopmentContactEventFrame < 0) return false;
            // Steps 0.12 back along the last release direction from the stored contact position.
            // This undoes the forward offset that was added to the hand when the contact was
            // placed along that direction.
            Vector3 eventPoint = DevelopmentLastAuthoredContactPosition - LastAttackReleaseDirection * 0.12f;
            Vector3 primary = DevelopmentContactPoseDisplayActive ? developmentPoseDisplay.Primary : primaryAttackOrigin.position;
            Vector3 other = DevelopmentContactPoseDisplayActive ? developmentPoseDisplay.Secondary : secondaryAttackOrigin.position;
            main = Mathf.Min(Vector3.Distance(eventPoint, primary), Vector3.Distance(eventPoint, other));
            secondary = Mathf.Min(Vector3.Distance(DevelopmentPresentedSecondaryContact, primary),
                                  Vector3.Distance(DevelopmentPresentedSecondaryContact, other));
            return true;
        }
        /// <summary>
        /// Forces the model's LODGroup to a level and outputs a text listing of every level's
        /// renderers, meshes and vertex counts. layout stays "missing" on failure.
        /// </summary>
        internal bool DevelopmentForceContactLod(int level, out string layout)
        {
            layout = "missing";
            LODGroup group = model != null ? model.GetComponentInChildren<LODGroup>(true) : null;
            // -1 is accepted because ForceLOD with a negative level returns the group to automatic
            // selection. Any value at or above lodCount is rejected before forcing.
            if (group == null || level < -1 || level >= group.lodCount) return false;
            group.ForceLOD(level);
            // With LOD selection for the pose display, a forced level the display cannot match
            // fails the call, even though the live group has already been forced.
            if (DevelopmentUseContactLodSelection && level >= 0 &&
                developmentPoseDisplay != null && !developmentPoseDisplay.RequestLod(level))
                return false;
            var description = new System.Text.StringBuilder();
            LOD[] lods = group.GetLODs();
            for (int i = 0; i < lods.Length; i++)
            {
                description.Append($"LOD{i}[");
                foreach (Renderer renderer in lods[i].renderers)
                {
                    if (renderer == null) continue;
                    // Skinned renderers give their shared mesh directly. Other renderers are
                    // looked up through a MeshFilter, and a missing mesh leaves empty name and
                    // count fields.
                    Mesh mesh = renderer is SkinnedMeshRenderer skinned
                        ? skinned.sharedMesh
                        : renderer.GetComponent<MeshFilter>()?.sharedMesh;
                    description.Append($"{renderer.name}:{mesh?.name}:{mesh?.vertexCount};");
                }
                description.Append(']');
            }
            layout = description.ToString();
            return true;
        }
        /// <summary>
        /// Checks that exactly the renderers of one LOD level are visible. visible counts visible
        /// renderers that belong to that level, and unexpected counts visible renderers that belong
        /// only to other levels.
        /// </summary>
        internal bool DevelopmentContactLodRendered(int level, out int visible, out int unexpected)
        {
            visible = 0;
            unexpected = 0;
            // While the pose display is active, its own renderers are checked instead of the live
            // model.
            if (DevelopmentContactPoseDisplayActive)
                return developmentPoseDisplay.Rendered(level, out visible, out unexpected);
            LODGroup group = model != null ? model.GetComponentInChildren<LODGroup>(true) : null;
            if (group == null || level < 0 || level >= group.lodCount) return false;
            LOD[] lods = group.GetLODs();
            // A renderer listed on several levels is counted once through the union set. If it
            // belongs to the checked level, it counts as expected rather than unexpected.
            var expected = new System.Collections.Generic.HashSet<Renderer>(lods[level].renderers);
            var allRenderers = new System.Collections.Generic.HashSet<Renderer>();
            foreach (LOD lod in lods)
                foreach (Renderer renderer in lod.renderers) allRenderers.Add(renderer);
            foreach (Renderer renderer in allRenderers)
            {
                // Renderer.isVisible is true when any camera renders it, so scene or editor
                // cameras can affect the counts.
                if (renderer != null && renderer.isVisible)
                {
                    if (expected.Contains(renderer)) visible++;
                    else unexpected++;
                }
            }
            // For example, level 1 holds two renderers, both visible, and the level-0 renderer is
            // hidden. That gives visible 2 and unexpected 0, so the result is true. An empty level
            // can never pass because visible must be above 0.
            return visible == expected.Count && visible > 0 && unexpected == 0;
        }
        internal bool DevelopmentContactLodSetsDiffer(int from, int to)
        {
            LODGroup group = model != null ? model.GetComponentInChildren<LODGroup>(true) : null;
            if (group == null || from < 0 || to < 0 || from >= group.lodCount ||
                to >= group.lodCount) return false;
            LOD[] lods = group.GetLODs();
            var initial = new System.Collections.Generic.HashSet<Renderer>(lods[from].renderers);
            // SetEquals ignores order and repeats, so two levels listing the same renderers
            // differently still count as equal.
            return !initial.SetEquals(lods[to].renderers);
        }
        /// <summary>
        /// Writes three log lines for one stage of a contact check. The first covers pose display
        /// state, the second covers restoration progress, and the third covers event timing, world
        /// and screen distances from the contact point to the nearest drawn hand, and the LOD
        /// visibility check.
        /// </summary>
        internal void DevelopmentContactScreenSnapshot(Camera camera, string stage, int lod, float elapsed)
        {
            if (camera == null || primaryAttackOrigin == null || secondaryAttackOrigin == null) return;
            Vector3 eventPoint = DevelopmentLastAuthoredContactPosition - LastAttackReleaseDirection * 0.12f;
            Vector3 primary = primaryAttackOrigin.position;
            Vector3 other = secondaryAttackOrigin.position;
            // The first two lines report the live sockets before they are swapped for the display
            // hands below.
            Debug.Log($"[ContactPoseDisplayFrame] stage={stage} active={DevelopmentContactPoseDisplayActive} shown={DevelopmentContactPoseDisplayCount} restoredFrame={DevelopmentContactPoseDisplayRestoredFrame} livePrimary={primary:F5} liveSecondary={other:F5} liveUnchanged={DevelopmentContactPoseDisplayLiveUnchanged}");
            Debug.Log($"[ContactPoseRestorationFrame] stage={stage} frame={Time.frameCount} active={DevelopmentContactPoseDisplayActive} candidate={DevelopmentUseContactPoseRestoration} elapsed={DevelopmentContactPoseRestorationElapsed:F5} weight={DevelopmentContactPoseRestorationWeight:F5} endHandResidual={DevelopmentContactPoseEndHandResidual:F6} endPoseMatchesLive={DevelopmentContactPoseEndMatchesLive} liveUnchanged={DevelopmentContactPoseDisplayLiveUnchanged}");
            if (DevelopmentContactPoseDisplayActive)
            {
                primary = developmentPoseDisplay.Primary;
                other = developmentPoseDisplay.Secondary;
            }
            // The nearer of the two drawn hands is compared on screen. A tie picks primary.
            Vector3 nearest = Vector3.Distance(eventPoint, primary) <=
                              Vector3.Distance(eventPoint, other) ? primary : other;
            Vector3 eventScreen = camera.WorldToScreenPoint(eventPoint);
            Vector3 nearestScreen = camera.WorldToScreenPoint(nearest);
            float eventDistance = Mathf.Min(Vector3.Distance(eventPoint,
                DevelopmentContactEventPrimarySocket),
                Vector3.Distance(eventPoint, DevelopmentContactEventSecondarySocket));
            bool eventContactObserved = DevelopmentContactEventFrame >= 0;
            float effectSocketDistance = Mathf.Min(
                Vector3.Distance(DevelopmentPresentedSecondaryContact, primary),
                Vector3.Distance(DevelopmentPresentedSecondaryContact, other));
            int visible, unexpected;
            bool contract = DevelopmentContactLodRendered(lod, out visible, out unexpected);
            // When no contact event has been observed, every distance field logs -1 and inFront
            // logs false. inFront requires both points to have a positive screen depth, in front
            // of the camera.
            Debug.Log($"[ContactLodFrame] stage={stage} lod={lod} frame={Time.frameCount} eventFrame={DevelopmentContactEventFrame} eventFrameLag={(eventContactObserved ? Time.frameCount - DevelopmentContactEventFrame : -1)} lateSocketCandidate={DevelopmentUseLateSocketPresentation} latePresentationFrame={DevelopmentLateContactFrame} eventSelectedPoint={DevelopmentEventSelectedContactPosition:F5} elapsed={elapsed:F4} delta={Time.deltaTime:F4} screen={Screen.width}x{Screen.height} contactObserved={eventContactObserved} eventHandDistance={(eventContactObserved ? eventDistance : -1f):F5} drawnHandDistance={(eventContactObserved ? Vector3.Distance(eventPoint, nearest) : -1f):F5} screenHandDistancePx={(eventContactObserved ? Vector2.Distance(eventScreen, nearestScreen) : -1f):F3} inFront={eventContactObserved && eventScreen.z > 0f && nearestScreen.z > 0f} mainHand={eventPoint:F5} drawnPrimary={primary:F5} drawnSecondary={other:F5} secondaryEffect={DevelopmentPresentedSecondaryContact:F5} drawnSecondaryEffectDistance={(eventContactObserved ? effectSocketDistance : -1f):F5} effectHandSeparation={(eventContactObserved ? Vector3.Distance(eventPoint, DevelopmentPresentedSecondaryContact) : -1f):F5} selectedVisible={visible} unexpectedVisible={unexpected} visibleContract={contract} bakedUsed={DevelopmentLastBakedContactUsed} {DevelopmentTimingSnapshot()}");
        }
        internal bool DevelopmentContactPoseReady { get; private set; }
        internal bool DevelopmentContactPoseLiveUnchanged { get; private set; }
        internal float DevelopmentContactPoseTime { get; private set; }
        internal float DevelopmentContactPoseMotion { get; private set; }
        internal Vector3 DevelopmentLastAuthoredContactPosition { get; private set; }
        /// <summary>
        /// Replaces any earlier pose display with a new one prepared for the given LOD level. It
        /// only runs for a settled, animated, non-prototype Chaser. It also fails if an authored
        /// contact event fired during preparation.
        /// </summary>
        internal bool DevelopmentPrepareContactPoseDisplay(int level)
        {
            if (!DevelopmentArrivalSettled || agent == null || agent.Archetype != EnemyArchetype.Chaser || prototype ||
                !DevelopmentAnimatedClawSockets) return false;
            developmentPoseDisplay?.Dispose();
            developmentPoseDisplay = new DevelopmentContactPoseDisplay();
            int eventCount = AuthoredAttackContactEvents;
            return developmentPoseDisplay.Prepare(animator, primaryAttackOrigin,
                secondaryAttackOrigin, model.GetComponentInChildren<LODGroup>(true), level,
                DevelopmentUseContactLodSelection) && eventCount == AuthoredAttackContactEvents;
        }
        internal bool DevelopmentContactPoseCached { get; private set; }
        internal bool DevelopmentLastContactPoseCacheUsed { get; private set; }
        /// <summary>
        /// Samples the attack clip on a copy of the rig to find where both hand sockets sit at the
        /// contact event, relative to the rig root. It marks the pose ready only if the live rig
        /// and animator state were untouched and the hands really move.
        /// </summary>
        internal bool DevelopmentPrepareContactPose()
        {
            DevelopmentContactPoseReady = false;
            DevelopmentContactPoseLiveUnchanged = false;
            if (agent == null || agent.Archetype != EnemyArchetype.Chaser || prototype || animator == null ||
                animator.runtimeAnimatorController == null || !DevelopmentAnimatedClawSockets) return false;
            AnimationClip clip = null; int contactEvents = 0; float contactTime = 0f;
            // The contact event is searched across every clip in the controller. The last match
            // decides which clip is used, but the count must end at exactly one.
            foreach (AnimationClip candidate in animator.runtimeAnimatorController.animationClips)
                foreach (AnimationEvent animationEvent in candidate.events)
                    if (animationEvent.functionName == "ASCENT_EnemyAttackContact")
                    { clip = candidate; contactTime = animationEvent.time; contactEvents++; }
            // The event must sit at 72% of the clip, within 0.001. A 1.25 s clip with the event at
            // 0.9 s gives 0.72 and passes. Humanoid motion clips are refused.
            if (contactEvents != 1 || clip == null || clip.isHumanMotion || clip.length <= 0f ||
                Mathf.Abs(contactTime / clip.length - 0.72f) > 0.001f) return false;
            var map = new System.Collections.Generic.Dictionary<Transform, Transform>();
            var poses = new System.Collections.Generic.List<(Transform, Vector3, Quaternion, Vector3)>();
            GameObject display = null;
            AnimatorStateInfo live = animator.GetCurrentAnimatorStateInfo(0);
            int eventsBefore = AuthoredAttackContactEvents;
            try
            {
                // The copy is a sibling of the animator's object under the same parent, so its
                // root matches the live root's local pose. map links each live transform to its
                // copy, and poses records the live local values for the later check.
                display = DevelopmentCopyContactHierarchy(animator.transform, animator.transform.parent, map, poses).gameObject;
                if (!map.TryGetValue(primaryAttackOrigin, out Transform primary) ||
                    !map.TryGetValue(secondaryAttackOrigin, out Transform secondary)) return false;
                Animator displayAnimator = display.AddComponent<Animator>();
                displayAnimator.avatar = animator.avatar;
                // The copy's Animator is disabled, with events and root motion off. Sampling
                // happens only through SampleAnimation on the copy.
                displayAnimator.fireEvents = false;
                displayAnimator.applyRootMotion = false;
                displayAnimator.enabled = false;
                clip.SampleAnimation(display, 0f);
                // Sockets are taken in the copy root's local space, at time 0 and at the contact
                // time. The pose motion is the larger hand displacement: if primary moves 0.25 and
                // secondary 0.05, motion is 0.25.
                Vector3 resetPrimary = display.transform.InverseTransformPoint(primary.position);
                Vector3 resetSecondary = display.transform.InverseTransformPoint(secondary.position);
                clip.SampleAnimation(display, contactTime);
                developmentContactPrimary = display.transform.InverseTransformPoint(primary.position);
                developmentContactSecondary = display.transform.InverseTransformPoint(secondary.position);
                DevelopmentContactPoseMotion = Mathf.Max(
                    Vector3.Distance(resetPrimary, developmentContactPrimary),
                    Vector3.Distance(resetSecondary, developmentContactSecondary));
                AnimatorStateInfo current = animator.GetCurrentAnimatorStateInfo(0);
                // The live state must keep the same state hash and normalized time within 1e-6,
                // and no contact event may have fired. Each live bone must also keep its local
                // position, rotation (within 0.001 degrees) and scale.
                DevelopmentContactPoseLiveUnchanged = eventsBefore == AuthoredAttackContactEvents &&
                    current.fullPathHash == live.fullPathHash &&
                    Mathf.Abs(current.normalizedTime - live.normalizedTime) < 0.000001f;
                foreach ((Transform source, Vector3 position, Quaternion rotation, Vector3 scale) in poses)
                    DevelopmentContactPoseLiveUnchanged &=
                        Vector3.Distance(source.localPosition, position) < 0.000001f &&
                        Quaternion.Angle(source.localRotation, rotation) < 0.001f &&
                        Vector3.Distance(source.localScale, scale) < 0.000001f;
                DevelopmentContactPoseTime = contactTime;
                // Ready needs an untouched live rig and more than 0.1 units of hand motion. A clip
                // whose hands barely move is rejected even if sampling succeeded.
                DevelopmentContactPoseReady = DevelopmentContactPoseLiveUnchanged &&
                    DevelopmentContactPoseMotion > 0.1f;
                return DevelopmentContactPoseReady;
            }
            finally
            {
                // Deactivation hides the copy at once, because Destroy only takes effect at the
                // end of the frame. This runs on every exit path, including the early return.
                if (display != null)
                {
                    display.SetActive(false);
                    Destroy(display);
                }
            }
        }
        /// <summary>
        /// Recursive pre-order copy of a transform tree. Each copy gets the source's local
        /// position, rotation and scale under the matching copied parent. The live transform is
        /// recorded as the key in map, and its local pose is stored in poses.
        /// </summary>
        private static Transform DevelopmentCopyContactHierarchy(Transform source, Transform parent,
            System.Collections.Generic.Dictionary<Transform, Transform> map,
            System.Collections.Generic.List<(Transform, Vector3, Quaternion, Vector3)> poses)
        {
            var copy = new GameObject(source.name).transform;
            copy.SetParent(parent, false);
            copy.SetLocalPositionAndRotation(source.localPosition, source.localRotation);
            copy.localScale = source.localScale;
            map.Add(source, copy);
            poses.Add((source, source.localPosition, source.localRotation, source.localScale));
            foreach (Transform child in source) DevelopmentCopyContactHierarchy(child, copy, map, poses);
            return copy;
        }
        internal bool DevelopmentTryContactPosePosition(Vector3 direction, out Vector3 position,
                                                        out float socketDistance)
        {
            // Outputs zero and infinity when the pose is not ready or the enemy is not an animated
            // Chaser.
            position = Vector3.zero;
            socketDistance = float.PositiveInfinity;
            if (!DevelopmentContactPoseReady || agent == null || agent.Archetype != EnemyArchetype.Chaser || animator == null)
                return false;
            // The direction is flattened to the ground plane. A squared length below 0.01, meaning
            // a horizontal length under 0.1, falls back to the enemy's forward.
            direction.y = 0f;
            direction = direction.sqrMagnitude < 0.01f ? transform.forward : direction.normalized;
            // The stored socket offsets are mapped through the live animator transform, so the
            // contact pose follows the enemy's current position and facing.
            Vector3 primary = animator.transform.TransformPoint(developmentContactPrimary);
            Vector3 secondary = animator.transform.TransformPoint(developmentContactSecondary);
            Vector3 nearest = Vector3.Dot(secondary - primary, direction) > 0f ? secondary : primary;
            position = nearest + direction * 0.12f;
            // Because direction is unit length, a successful call always reports a socket distance
            // of 0.12.
            socketDistance = Vector3.Distance(position, nearest);
            return true;
        }
        internal bool DevelopmentCaptureContactPose(Vector3 direction, out Vector3 position,
                                                    out float socketDistance)
        {
            // Stores the computed contact and the secondary hand in world space. The cached flag
            // reflects whether the last capture succeeded.
            DevelopmentContactPoseCached = DevelopmentTryContactPosePosition(direction, out position, out socketDistance);
            if (!DevelopmentContactPoseCached) return false;
            developmentCachedContact = position;
            developmentCachedSecondary = animator.transform.TransformPoint(developmentContactSecondary);
            return true;
        }
        internal float DevelopmentAttackSocketDistance(Vector3 position)
        {
            // Gives the distance to the nearest attack socket. Only Chasers consider the secondary
            // socket, and the result is infinity when no usable socket exists.
            float primary = primaryAttackOrigin != null
                ? Vector3.Distance(position, primaryAttackOrigin.position) : float.PositiveInfinity;
            if (agent != null && agent.Archetype == EnemyArchetype.Chaser && secondaryAttackOrigin != null)
                primary = Mathf.Min(primary, Vector3.Distance(position, secondaryAttackOrigin.position));
            return primary;
        }
        public int RuneReleasePresentations { get; private set; }
        internal bool DevelopmentRuneChargeActive => runeCharge != null && runeCharge.activeSelf;
        /// <summary>
        /// Time elapsed in the attack: windup plus recovery minus the time remaining. With 0.4 +
        /// 0.6 and 0.7 remaining, the age is 0.3.
        /// </summary>
        internal float DevelopmentRuneChargeAge => attackWindupDuration + attackRecoveryDuration - attackRemaining;
        internal float DevelopmentRuneChargeSize => runeCharge != null ? runeCharge.transform.localScale.x : 0f;
        internal Vector3 DevelopmentRuneChargePosition => runeCharge != null ? runeCharge.transform.position : Vector3.zero;
        public Vector3 LastAttackReleaseDirection { get; private set; }
        public int SpecialistSkillPresentationMask { get; private set; }
        public int SpecialistSkillPresentations { get; private set; }
        public int SpecialistHitPresentationMask { get; private set; }
        public int SpecialistStaggerPresentationMask { get; private set; }
        public int SpecialistDeathPresentationMask { get; private set; }
        public int SpecialistReactionPresentations { get; private set; }
        public int SpecialistPhasePresentationMask { get; private set; }
        public int SpecialistPhasePresentations { get; private set; }
        public int SpecialistPhaseDuplicatePresentationsSkipped { get; private set; }
        public int SpecialistPhaseAuraPartCount { get; private set; }
        /// <summary>
        /// The aura counts as ready only with at least four parts and a root that is active in the
        /// hierarchy.
        /// </summary>
        public bool SpecialistPhaseAuraReady =>
            specialistPhaseAuraRoot != null && SpecialistPhaseAuraPartCount >= 4 && specialistPhaseAuraRoot.gameObject.activeInHierarchy;
    }
}
