/*
 * Development-only self-checks for a networked enemy's replicated combat presentation and its
 * server-side boss rune logic. Each instance probe snapshots the relevant counters, feeds
 * synthetic hit, rift-mark or rune-projectile states straight into the agent's own presentation
 * and tracking methods, then returns true only if every counter moved by exactly the expected
 * amount. The presentation probes number their states 100 above the last presented sequence so
 * they count as new, then put the saved sequence back so later real traffic is judged against the
 * pre-probe value. The static Present helpers drive the shared boss announcement fields and VFX
 * locally, and the Inspect methods read the four replicated rune-projectile slots on the server
 * and tally their outcomes.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace Bririno.Ascent
{
    public sealed partial class NetworkEnemyAgent : NetworkBehaviour
    {
        /// <summary>
        /// Sends five role-skill hits: three fresh ones covering roles 0, 1 and 2 with three
        /// different results, one a full second old, and a repeat of the Nox-mark state. Success
        /// needs three presentations, one late skip, one duplicate discard and exactly one Nox
        /// rift-mark application with its 5 s duration.
        /// </summary>
        public bool DevelopmentProbeRoleSkillHitLifecycle()
        {
            // Unity's overloaded equality makes this == null true for a destroyed component, so
            // the probe reports failure instead of touching a dead object.
            if (this == null || NetworkManager == null || agent == null) return false;
            int presentationsBefore = RemoteRoleSkillHitPresentations;
            int seeksBefore = RemoteRoleSkillHitTimelineSeeks;
            int lateBefore = RemoteRoleSkillHitLateSkipped;
            int duplicatesBefore = RemoteDuplicateRoleSkillHitsDiscarded;
            int nox = RemoteNoxRiftMarkApplications;
            int sentinelBefore = lastPresentedRoleSkillHitSequence;
            // With a last presented sequence of 7, the probe states get 107 to 110, all newer than
            // anything already shown.
            int sequence = sentinelBefore + 100;
            // The ServerTime fields below are offsets from this single reading, so every state's
            // age is fixed relative to now.
            double now = NetworkManager.ServerTime.Time;
            Vector3 position = agent != null ? agent.GetHitVfxPosition(transform.position - transform.forward) : transform.position + Vector3.up;
            // Being 0.12 s behind server time, this and the next two states are expected to be
            // presented with a timeline seek, which is why seeks are checked with >= 3 rather than
            // an exact count.
            PresentRoleSkillHit(new NetworkRoleSkillHitState { SourceRole = 0, Result = NetworkRoleSkillHitResult.RiftMarkConsumed, Position = position, Direction = transform.forward, ServerTime = now - 0.12, Sequence = sequence++, SourceClientId = ulong.MaxValue });
            PresentRoleSkillHit(new NetworkRoleSkillHitState { SourceRole = 1, Result = NetworkRoleSkillHitResult.Knockback, Position = position, Direction = transform.forward, ServerTime = now - 0.12, Sequence = sequence++, SourceClientId = ulong.MaxValue });
            // The same instance is sent twice, so the second send carries an already-used
            // Sequence.
            var noxMark = new NetworkRoleSkillHitState { SourceRole = 2, Result = NetworkRoleSkillHitResult.Impact, Position = position, Direction = transform.forward, ServerTime = now - 0.12, Sequence = sequence++, RiftMarkApplied = true, RiftMarkDuration = 5f, SourceClientId = ulong.MaxValue };
            PresentRoleSkillHit(noxMark);
            // This state is a full second old and is the one the totals expect as the single late
            // skip, so it adds no presentation.
            PresentRoleSkillHit(new NetworkRoleSkillHitState { SourceRole = 2, Result = NetworkRoleSkillHitResult.Impact, Position = position, Direction = transform.forward, ServerTime = now - 1.0, Sequence = sequence++, SourceClientId = ulong.MaxValue });
            // Re-sending noxMark with its old Sequence must be discarded as a duplicate, keeping
            // the Nox application count at +1 rather than +2.
            PresentRoleSkillHit(noxMark);
            // Puts the last-presented sequence back so hits that arrive after the probe are
            // compared with the pre-probe value rather than the inflated probe numbers.
            lastPresentedRoleSkillHitSequence = sentinelBefore;
            // The role and result masks are cumulative, so & 7 == 7 only asks that bits 0 to 2 are
            // set, whether by this probe or earlier hits.
            return RemoteRoleSkillHitPresentations == presentationsBefore + 3 && RemoteRoleSkillHitTimelineSeeks >= seeksBefore + 3 && RemoteRoleSkillHitLateSkipped == lateBefore + 1 && RemoteDuplicateRoleSkillHitsDiscarded == duplicatesBefore + 1 && RemoteNoxRiftMarkApplications == nox + 1 && Mathf.Abs(LastRemoteNoxRiftMarkDuration - 5f) < 0.001f && (RemoteRoleSkillHitRoleMask & 7) == 7 && (RemoteRoleSkillHitResultMask & 7) == 7;
        }

        /// <summary>
        /// Drives seven basic-attack hits (four melee and secondary ones, a projectile hit, a stale
        /// one and a duplicate) plus rune projectile visual spawns, resolves and expiries. It then
        /// checks a large set of presentation, audio, hit-stop, bonus-damage and visual counters
        /// together with the Bram coordinator's own probe.
        /// </summary>
        public bool DevelopmentProbeBasicAttackHitLifecycle()
        {
            if (this == null || NetworkManager == null || agent == null) return false;
            int presentationsBefore = RemoteBasicAttackHitPresentations;
            int seeksBefore = RemoteBasicAttackHitTimelineSeeks;
            int lateBefore = RemoteBasicAttackHitLateSkipped;
            int duplicatesBefore = RemoteDuplicateBasicAttackHitsDiscarded;
            int audioBefore = RemoteBasicAttackAudioPresentations;
            int audioLateBefore = RemoteBasicAttackAudioLateSkipped;
            int contactBefore = RemoteBasicAttackContactTrails;
            int stopsBefore = RemoteBasicAttackHitStops;
            int stopLateBefore = RemoteBasicAttackHitStopLateSkipped;
            int bonusBefore = NetworkBasicRiftMarkConsumePresentations;
            int bonusLateBefore = NetworkBasicRiftMarkConsumeLateSkipped;
            // The reference bonus for argument 0u; the rift-mark-consuming hit below carries it,
            // and the final check compares LastNetworkRiftMarkBonusDamage against it within 0.001.
            float bonusDamage = NetworkCombatRules.RiftMarkBonusDamage(0u);
            int visualsSpawnedBefore = RuneProjectile.RemoteBasicVisualsSpawned;
            int visualsResolvedBefore = RuneProjectile.RemoteBasicVisualsResolved;
            int visualsExpiredBefore = RuneProjectile.RemoteBasicVisualsExpired;
            int visualsLateBefore = RuneProjectile.RemoteBasicVisualsLateSkipped;
            int visualsDuplicateBefore = RuneProjectile.RemoteBasicVisualDuplicatesRejected;
            int visualsStaleBefore = RuneProjectile.RemoteBasicVisualStaleResolutionsRejected;
            int sentinelBefore = lastPresentedBasicAttackHitSequence;
            int sequence = sentinelBefore + 100;
            double now = NetworkManager.ServerTime.Time;
            Vector3 position = agent.GetHitVfxPosition(transform.position - transform.forward);
            // Stays ulong.MaxValue when no suitable remote player is found.
            ulong sourceClientId = ulong.MaxValue;
            // Picks the first active player that is not owned locally and has a presentation
            // visual, so the hits are attributed to a remote player's avatar.
            foreach (var player in CoopNetworkPlayer.ActivePlayers)
            {
                if (player != null && !player.IsOwner && player.PresentationVisual != null)
                {
                    sourceClientId = player.OwnerClientId;
                    break;
                }
            }
            // Only 0.005 s old and flagged as consuming a rift mark, so the totals expect one
            // bonus presentation and no bonus late skip.
            PresentBasicAttackHit(new NetworkBasicAttackHitState { SourceRole = 0, ComboStep = 1, Result = NetworkBasicAttackHitResult.Melee, Position = position, Direction = transform.forward, ServerTime = now - 0.005, Sequence = sequence++, RiftMarkConsumed = true, RiftMarkBonusDamage = bonusDamage, SourceClientId = sourceClientId });
            // Combo steps 1, 2 and 3 across these melee hits are what fill the combo mask's low
            // three bits.
            PresentBasicAttackHit(new NetworkBasicAttackHitState { SourceRole = 0, ComboStep = 2, Result = NetworkBasicAttackHitResult.Melee, Position = position, Direction = transform.forward, ServerTime = now - 0.12, Sequence = sequence++, SourceClientId = sourceClientId });
            PresentBasicAttackHit(new NetworkBasicAttackHitState { SourceRole = 0, ComboStep = 3, Result = NetworkBasicAttackHitResult.Melee, Position = position, Direction = transform.forward, ServerTime = now - 0.12, Sequence = sequence++, SourceClientId = sourceClientId });
            PresentBasicAttackHit(new NetworkBasicAttackHitState { SourceRole = 1, ComboStep = 1, Result = NetworkBasicAttackHitResult.Secondary, Position = position, Direction = transform.forward, ServerTime = now - 0.005, Sequence = sequence++, SourceClientId = sourceClientId });
            // The projectile visual starts 1.8 units behind the hit position along the agent's
            // forward axis.
            Vector3 startPosition = position - transform.forward * 1.8f;
            Color runeColor = HeroRoleCatalog.Get(HeroRoleId.Nox).AccentColor;
            RuneProjectile.SpawnReplicatedBasicVisual(sourceClientId, 71001, startPosition, transform.forward, 15.5f, runeColor, 0.12f);
            // Spawning action 71001 a second time is expected to be rejected, giving the single
            // duplicate-visual count.
            RuneProjectile.SpawnReplicatedBasicVisual(sourceClientId, 71001, startPosition, transform.forward, 15.5f, runeColor, 0.12f);
            // A projectile hit linked to visual 71001 through SourceActionSequence and aimed at
            // this object's NetworkObjectId; it is kept so it can be replayed as a duplicate
            // later.
            var hitState = new NetworkBasicAttackHitState { SourceRole = 2, ComboStep = 1, Result = NetworkBasicAttackHitResult.Projectile, Position = position, Direction = transform.forward, EffectOrigin = startPosition, ServerTime = now - 0.12, Sequence = sequence++, SourceActionSequence = 71001, TargetNetworkObjectId = NetworkObjectId, SourceClientId = sourceClientId };
            PresentBasicAttackHit(hitState);
            // Resolving 71001 at the hit point supplies the one expected resolved visual.
            RuneProjectile.ResolveReplicatedBasicVisual(sourceClientId, 71001, position);
            RuneProjectile.SpawnReplicatedBasicVisual(sourceClientId, 71002, startPosition, transform.forward, 15.5f, runeColor, 0.12f);
            // Forcing 71002 to expire supplies the one expected expiry.
            RuneProjectile.DevelopmentExpireReplicatedBasicVisual(sourceClientId, 71002);
            // This call differs from the others only in its last argument (2 instead of 0.12), and
            // the totals expect one visual late skip alongside exactly two spawns, 71001 and
            // 71002.
            RuneProjectile.SpawnReplicatedBasicVisual(sourceClientId, 71003, startPosition, transform.forward, 15.5f, runeColor, 2f);
            // A second-old projectile hit for action 71004, which was never spawned; the totals
            // expect one hit late skip.
            PresentBasicAttackHit(new NetworkBasicAttackHitState { SourceRole = 2, ComboStep = 1, Result = NetworkBasicAttackHitResult.Projectile, Position = position, Direction = transform.forward, EffectOrigin = startPosition, ServerTime = now - 1.0, Sequence = sequence++, SourceActionSequence = 71004, TargetNetworkObjectId = NetworkObjectId, SourceClientId = sourceClientId });
            // Replaying hitState with its used Sequence gives the one expected duplicate hit
            // discard, so presentations stop at +5.
            PresentBasicAttackHit(hitState);
            // The Bram secondary-impact coordinator runs its own lifecycle probe, and its result
            // is folded into this one.
            bool brom = BramSecondaryImpactCoordinator.DevelopmentProbeLifecycle();
            // Restored before the check so the inflated probe sequences don't outlive the probe.
            lastPresentedBasicAttackHitSequence = sentinelBefore;
            return RemoteBasicAttackHitPresentations == presentationsBefore + 5 && RemoteBasicAttackHitTimelineSeeks >= seeksBefore + 3 && RemoteBasicAttackHitLateSkipped == lateBefore + 1 && RemoteDuplicateBasicAttackHitsDiscarded == duplicatesBefore + 1 && RemoteBasicAttackAudioPresentations >= audioBefore + 3 && RemoteBasicAttackAudioLateSkipped == audioLateBefore + 1 && RemoteBasicAttackContactTrails == contactBefore + 5 && RemoteBasicAttackHitStops == stopsBefore + 2 && RemoteBasicAttackHitStopLateSkipped == stopLateBefore + 2 && NetworkBasicRiftMarkConsumePresentations == bonusBefore + 1 && NetworkBasicRiftMarkConsumeLateSkipped == bonusLateBefore && Mathf.Abs(LastNetworkRiftMarkBonusDamage - bonusDamage) < 0.001f && RuneProjectile.RemoteBasicVisualsSpawned == visualsSpawnedBefore + 2 && RuneProjectile.RemoteBasicVisualsResolved == visualsResolvedBefore + 1 && RuneProjectile.RemoteBasicVisualsExpired == visualsExpiredBefore + 1 && RuneProjectile.RemoteBasicVisualsLateSkipped == visualsLateBefore + 1 && RuneProjectile.RemoteBasicVisualDuplicatesRejected == visualsDuplicateBefore + 1 && RuneProjectile.RemoteBasicVisualStaleResolutionsRejected == visualsStaleBefore + 2 && brom && (RemoteBasicAttackHitRoleMask & 7) == 7 && (RemoteBasicAttackHitResultMask & 7) == 7 && (RemoteBasicAttackHitComboMask & 7) == 7;
        }

        /// <summary>
        /// Client-only rift-mark probe, since it returns false on the server. It plays a start, a
        /// repeated renewal, a refresh, an expiry and a cancellation through OnRiftMarkChanged,
        /// then clears the visual and re-presents whatever mark is really replicated.
        /// </summary>
        public bool DevelopmentProbeRiftMarkLifecycle()
        {
            if (this == null || NetworkManager == null || agent == null || IsServer) return false;
            int presentationsBefore = RemoteRiftMarkPresentations;
            int seeksBefore = RemoteRiftMarkTimelineSeeks;
            int restoresBefore = RemoteRiftMarkLateJoinRestores;
            int renewalsBefore = RemoteRiftMarkRenewals;
            int expirationsBefore = RemoteRiftMarkExpirations;
            int cancellationsBefore = RemoteRiftMarkCancellations;
            int sentinelBefore = lastPresentedRiftMarkSequence;
            // A snapshot of the real replicated mark, so it can be shown again after the probe
            // clears the indicator.
            NetworkRiftMarkState currentMark = riftMark.Value;
            int sequence = sentinelBefore + 100;
            double now = NetworkManager.ServerTime.Time;
            // A 2 s mark that started 0.12 s ago, entered from a default (inactive) previous
            // state.
            var start = new NetworkRiftMarkState { Active = true, Duration = 2f, ServerStartTime = now - 0.12, Sequence = sequence++ };
            // A new sequence with an earlier start (0.65 s ago); it is meant to count as the
            // single renewal.
            var renewal = new NetworkRiftMarkState { Active = true, Duration = 2f, ServerStartTime = now - 0.65, Sequence = sequence++ };
            OnRiftMarkChanged(new NetworkRiftMarkState(), start);
            OnRiftMarkChanged(start, renewal);
            // The identical change is repeated, and the totals still expect only two presentations
            // and one renewal, so the repeat must add neither.
            OnRiftMarkChanged(start, renewal);
            // Checked straight after start and renewal: the indicator must exist, be active and
            // hold exactly three glyph renderers.
            bool activated = agent.RiftMarkIndicator != null && agent.RiftMarkIndicator.Active && agent.RiftMarkIndicator.GlyphRendererCount == 3;
            // A 1 s mark that started 1.2 s ago, so its elapsed time already exceeds its duration.
            var refreshed = new NetworkRiftMarkState { Active = true, Duration = 1f, ServerStartTime = now - 1.2, Sequence = sequence++ };
            OnRiftMarkChanged(renewal, refreshed);
            var expired = new NetworkRiftMarkState { Active = true, Duration = 1f, ServerStartTime = now - 0.05, Sequence = sequence++ };
            // Active = false is the cancellation; afterwards RemoteRiftMarkVisualActive must be
            // false.
            var cancelled = new NetworkRiftMarkState { Active = false, ServerStartTime = now, Sequence = sequence++ };
            OnRiftMarkChanged(refreshed, expired);
            OnRiftMarkChanged(expired, cancelled);
            // Across all six changes the probe expects 2 presentations, 3 timeline seeks and one
            // each of late-join restore, renewal, expiration and cancellation.
            bool passed = activated && RemoteRiftMarkPresentations == presentationsBefore + 2 && RemoteRiftMarkTimelineSeeks == seeksBefore + 3 && RemoteRiftMarkLateJoinRestores == restoresBefore + 1 && RemoteRiftMarkRenewals == renewalsBefore + 1 && RemoteRiftMarkExpirations == expirationsBefore + 1 && RemoteRiftMarkCancellations == cancellationsBefore + 1 && !RemoteRiftMarkVisualActive;
            agent.ClearReplicatedRiftMark();
            lastPresentedRiftMarkSequence = sentinelBefore;
            // Only an active real mark with time left is shown again; for example, a 2 s mark that
            // started 0.5 s ago is re-presented as PresentReplicatedRiftMark(2, 0.5).
            if (currentMark.Active)
            {
                // Max clamps a start time that lies ahead of the current server time to zero
                // elapsed.
                float elapsed = Mathf.Max(0f, (float)(NetworkManager.ServerTime.Time - currentMark.ServerStartTime));
                if (elapsed < currentMark.Duration) agent.PresentReplicatedRiftMark(currentMark.Duration, elapsed);
            }
            return passed;
        }

        /// <summary>
        /// On the server this raises the action sequence counter to at least completedSequence and
        /// never lowers it: a counter of 12 with 20 completed becomes 20, while 5 leaves it at 12.
        /// Non-positive values are ignored.
        /// </summary>
        public void DevelopmentReserveActionSequenceAfter(int completedSequence)
        {
            if (IsServer && completedSequence > 0) serverActionSequence = Mathf.Max(serverActionSequence, completedSequence);
        }

        /// <summary>
        /// Presents a boss rune adaptation locally by filling the static announcement fields,
        /// drawing a ring and configuring the boss's world indicator, then returns the chosen
        /// follow-up. Reason None yields None with no side effects.
        /// </summary>
        public static NetworkEnemyAction DevelopmentPresentBossRuneAdapt(EnemyAgent boss, BossRuneAdaptReason reason, byte requiredRoleMask = 0)
        {
            // Each reason sets exactly one of the three flags passed to SelectBossRuneFollowUp;
            // None skips the selection entirely.
            var followUp = reason == BossRuneAdaptReason.None ? NetworkEnemyAction.None : SelectBossRuneFollowUp(reason == BossRuneAdaptReason.Hit, reason == BossRuneAdaptReason.DirectDodge, reason == BossRuneAdaptReason.AllyIntercept);
            if (followUp == NetworkEnemyAction.None) return followUp;
            // Zeroing these until-times ends any trinity clear or break announcement that is still
            // showing, so it cannot overlap the adaptation announcement.
            trinityClearAnnouncementUntil = 0f;
            trinityBreakAnnouncementUntil = 0f;
            // When no mask is given, AllyIntercept defaults to 6 (bits 1 and 2) and every other
            // reason to 4 (bit 2 only).
            if (requiredRoleMask == 0) requiredRoleMask = reason == BossRuneAdaptReason.AllyIntercept ? (byte)6 : (byte)4;
            announcedBossRuneFollowUp = followUp;
            announcedBossRuneAdaptReason = reason;
            announcedBossRuneRequiredRoleMask = requiredRoleMask;
            // Numbered from the counter before its increment: with 3 earlier presentations this
            // announcement gets 4, and the counter then becomes 4.
            announcedBossRuneAdaptSequence = DevelopmentBossRuneAdaptPresentations + 1;
            // Uses real time since startup, so the 4 s window is unaffected by the game's time
            // scale.
            bossRuneAdaptAnnouncementUntil = Time.realtimeSinceStartup + 4f;
            DevelopmentLastBossRuneAdaptColor = BossRuneAdaptColor(followUp);
            DevelopmentBossRuneAdaptPresentations++;
            // Places the ring 1.25 units above the boss, or above the world origin when no boss is
            // given.
            var position = boss != null ? boss.transform.position + Vector3.up * 1.25f : Vector3.up * 1.25f;
            announcedBossRuneAdaptPosition = position;
            CombatVfx.Ring(position, DevelopmentLastBossRuneAdaptColor, 4.6f, 0.34f);
            if (boss != null)
            {
                // Reuses an indicator already on the boss or adds one, so repeated calls never
                // stack several components.
                var indicator = boss.GetComponent<BossRuneAdaptWorldIndicator>();
                if (indicator == null) indicator = boss.gameObject.AddComponent<BossRuneAdaptWorldIndicator>();
                indicator.Configure(null);
                indicator.Present(requiredRoleMask, followUp, TrinityClearWeakPointBonus);
            }
            return followUp;
        }

        /// <summary>
        /// A thin wrapper that always passes true as the second flag to the shared local pacing
        /// presenter.
        /// </summary>
        public static bool DevelopmentPresentBossRecoveryPacing(EnemyAgent boss, bool queuedFollowUpPreserved)
        {
            return PresentBossRecoveryPacingLocal(boss, true, queuedFollowUpPreserved);
        }

        /// <summary>
        /// Only BossPrismCage or BossPrismSweep overwrite the announced follow-up; any other value
        /// leaves it unchanged. The preserved flag is then derived from whichever follow-up is
        /// announced.
        /// </summary>
        public static bool DevelopmentPresentBossRecoveryResume(EnemyAgent boss, NetworkEnemyAction followUp = NetworkEnemyAction.None)
        {
            if (followUp == NetworkEnemyAction.BossPrismCage || followUp == NetworkEnemyAction.BossPrismSweep) announcedBossRuneFollowUp = followUp;
            return PresentBossRecoveryPacingLocal(boss, false, announcedBossRuneFollowUp == NetworkEnemyAction.BossPrismCage || announcedBossRuneFollowUp == NetworkEnemyAction.BossPrismSweep, 0, 2.6f, 1.1f, 0f);
        }

        /// <summary>
        /// Locally plays a trinity clear: extends the boss's weak point by the clear bonus when a
        /// boss is given, opens a 2.8 s real-time announcement, plays its sound and draws a ring.
        /// </summary>
        public static void DevelopmentPresentTrinityClear(EnemyAgent boss)
        {
            boss?.ExtendBossWeakPoint(TrinityClearWeakPointBonus);
            trinityClearAnnouncementUntil = Time.realtimeSinceStartup + 2.8f;
            CombatFeedback.PlayTrinityClear();
            var origin = boss != null ? boss.transform.position + Vector3.up * 1.2f : Vector3.up;
            CombatVfx.Ring(origin, new Color(0.45f, 1f, 0.9f), 5.4f, 0.42f);
        }

        /// <summary>
        /// Plays a trinity break and returns the value reported by ApplyTrinityBreakRecovery, or 0
        /// when no boss is given. Every other effect happens whether or not there is a boss.
        /// </summary>
        public static float DevelopmentPresentTrinityBreak(EnemyAgent boss)
        {
            float healthBefore = boss?.ApplyTrinityBreakRecovery(0.03f, 0.65f) ?? 0f;
            trinityBreakAnnouncementUntil = Time.realtimeSinceStartup + 2.8f;
            CombatFeedback.PlayTrinityBreak();
            var origin = boss != null ? boss.transform.position + Vector3.up * 1.1f : Vector3.up;
            CombatVfx.Ring(origin, new Color(1f, 0.16f, 0.34f), 6.1f, 0.48f);
            CombatVfx.Burst(origin, new Color(1f, 0.24f, 0.12f), 8, 2.8f, 0.22f);
            return healthBefore;
        }

        /// <summary>
        /// Server probe for a trinity clear. It wounds one player by 10 so healing can be measured,
        /// reports an unhit, undodged, inactive outcome for every role slot, then repeats slot 0.
        /// It expects exactly one award, a weak-point gain of at least 2.3, positive healing and
        /// the volley recorded as awarded.
        /// </summary>
        public bool DevelopmentProbeTrinityClear(int volleySequence, out int awarded, out float weakPointGain, out float healingGain)
        {
            awarded = 0;
            weakPointGain = 0f;
            healingGain = 0f;
            if (!IsServer || agent == null || volleySequence <= 0) return false;
            CoopNetworkPlayer target = null;
            foreach (var player in CoopNetworkPlayer.ActivePlayers)
                if (player != null && player.IsSpawned && player.Health > 10f) { target = player; break; }
            target?.ApplyServerDamage(10f);
            float healthBefore = target?.Health ?? 0f;
            int before = serverTrinityClearSequence;
            float weakBefore = agent.WeakPointRemaining;
            // One resolved-inactive state per catalog role, with neither Hit nor Dodged set.
            for (byte role = 0; role < HeroRoleCatalog.All.Count; role++)
                TrackBossRuneOutcome(new NetworkRuneProjectileState { VolleySequence = volleySequence, VolleySlot = role, TargetRole = role, Active = false }, 0);
            // Repeating slot 0 for the same volley must not produce a second clear, which is what
            // awarded == 1 checks.
            TrackBossRuneOutcome(new NetworkRuneProjectileState { VolleySequence = volleySequence, VolleySlot = 0, TargetRole = 0, Active = false }, 0);
            awarded = serverTrinityClearSequence - before;
            weakPointGain = agent.WeakPointRemaining - weakBefore;
            healingGain = target != null ? target.Health - healthBefore : 0f;
            // The heal comes after healingGain has been measured, so it does not affect the
            // result.
            target?.ApplyServerHealing(1f);
            return awarded == 1 && weakPointGain >= 2.3f && healingGain > 0f && serverAwardedRuneVolleySequence == volleySequence;
        }

        /// <summary>
        /// Server probe for a trinity break. It prepares the boss, reports slot 0 as hit and slots
        /// 1 and 2 as neither hit nor dodged, then repeats slot 2. It expects one break award, a
        /// boss health fraction gain of at least 0.029, a closed weak point and the volley recorded
        /// as failed.
        /// </summary>
        public bool DevelopmentProbeTrinityBreak(int volleySequence, out int awarded, out float bossHealthGain, out bool coreClosed)
        {
            awarded = 0;
            bossHealthGain = 0f;
            coreClosed = false;
            if (!IsServer || agent == null || volleySequence <= 0) return false;
            agent.DevelopmentPrepareTrinityBreakProbe();
            float healthBefore = agent.HealthFraction;
            int before = serverTrinityBreakSequence;
            TrackBossRuneOutcome(new NetworkRuneProjectileState { VolleySequence = volleySequence, VolleySlot = 0, TargetRole = 0, Hit = true }, 0);
            TrackBossRuneOutcome(new NetworkRuneProjectileState { VolleySequence = volleySequence, VolleySlot = 1, TargetRole = 1 }, 0);
            TrackBossRuneOutcome(new NetworkRuneProjectileState { VolleySequence = volleySequence, VolleySlot = 2, TargetRole = 2 }, 0);
            // The repeated slot-2 outcome must not award a second break.
            TrackBossRuneOutcome(new NetworkRuneProjectileState { VolleySequence = volleySequence, VolleySlot = 2, TargetRole = 2 }, 0);
            awarded = serverTrinityBreakSequence - before;
            bossHealthGain = agent.HealthFraction - healthBefore;
            coreClosed = !agent.IsWeakPointExposed;
            return awarded == 1 && bossHealthGain >= 0.029f && coreClosed && serverFailedRuneVolleySequence == volleySequence;
        }

        /// <summary>
        /// Checks the fixed mapping hit → BossPulse, direct dodge → BossPrismCage, ally intercept →
        /// BossPrismSweep, and that SelectBossRuneAdaptReason returns the matching reason for the
        /// same flags.
        /// </summary>
        public static bool DevelopmentProbeBossRuneFollowUpMapping(out NetworkEnemyAction hit, out NetworkEnemyAction directDodge, out NetworkEnemyAction allyIntercept)
        {
            hit = SelectBossRuneFollowUp(true, false, false);
            directDodge = SelectBossRuneFollowUp(true, true, false);
            allyIntercept = SelectBossRuneFollowUp(true, false, true);
            return hit == NetworkEnemyAction.BossPulse && directDodge == NetworkEnemyAction.BossPrismCage && allyIntercept == NetworkEnemyAction.BossPrismSweep && SelectBossRuneAdaptReason(true, false, false) == BossRuneAdaptReason.Hit && SelectBossRuneAdaptReason(true, true, false) == BossRuneAdaptReason.DirectDodge && SelectBossRuneAdaptReason(true, false, true) == BossRuneAdaptReason.AllyIntercept;
        }

        /// <summary>
        /// Server probe for dodge-driven adaptation; it accepts only DirectDodge or AllyIntercept.
        /// Every role gets a slot with a synthetic client id, role 0 carries the dodge, and exactly
        /// one adaptation with the expected volley, reason and follow-up must be recorded.
        /// </summary>
        public bool DevelopmentProbeBossRuneAdaptOutcome(int volleySequence, BossRuneAdaptReason reason)
        {
            if (!IsServer || agent == null || volleySequence <= 0 || reason == BossRuneAdaptReason.None || reason == BossRuneAdaptReason.Hit) return false;
            int before = serverBossRuneAdaptSequence;
            for (byte role = 0; role < HeroRoleCatalog.All.Count; role++)
            {
                // Synthetic client ids 100, 101 and 102 keep each slot's target distinct.
                ulong targetClientId = (ulong)(100 + role);
                ulong resolutionClientId = targetClientId;
                bool interceptedDodge = false;
                if (role == 0 && reason == BossRuneAdaptReason.DirectDodge) interceptedDodge = true;
                else if (role == 0 && reason == BossRuneAdaptReason.AllyIntercept)
                {
                    interceptedDodge = true;
                    // For an intercept, role 0's resolving client becomes 200 instead of its
                    // target 100, so the dodge is attributed to a different player.
                    resolutionClientId += 100;
                }
                TrackBossRuneOutcome(new NetworkRuneProjectileState { VolleySequence = volleySequence, VolleySlot = role, TargetRole = role, TargetClientId = targetClientId, ResolutionClientId = resolutionClientId, ResolutionRole = role, Dodged = interceptedDodge }, 0);
            }
            var expected = reason == BossRuneAdaptReason.DirectDodge ? NetworkEnemyAction.BossPrismCage : NetworkEnemyAction.BossPrismSweep;
            return serverBossRuneAdaptSequence == before + 1 && bossRuneAdapt.Value.VolleySequence == volleySequence && bossRuneAdapt.Value.Reason == reason && bossRuneAdapt.Value.FollowUp == expected;
        }

        /// <summary>
        /// Server probe for a reduced quorum: only the roles in requiredRoleMask get slots, the
        /// first of them carries the outcome, and the archetype is temporarily forced to
        /// RiftWarden. For example, mask 5 gives slots for roles 0 and 2, with role 0 deciding the
        /// reason. No trinity clear or break may occur.
        /// </summary>
        public bool DevelopmentProbeReducedBossRuneQuorum(int volleySequence, byte requiredRoleMask, BossRuneAdaptReason reason, out NetworkEnemyAction followUp, out bool trinityChanged)
        {
            followUp = NetworkEnemyAction.None;
            trinityChanged = false;
            // The volley must be newer than the last tracked one, and the mask must be non-zero,
            // use only bits 0 to 2 and not be the full set 7.
            if (!IsServer || agent == null || volleySequence <= serverTrackedRuneVolleySequence || requiredRoleMask == 0 || (requiredRoleMask & ~7) != 0 || requiredRoleMask == 7) return false;
            if (reason == BossRuneAdaptReason.None) return false;
            int beforeAdapt = serverBossRuneAdaptSequence;
            int beforeClear = serverTrinityClearSequence;
            int beforeBreak = serverTrinityBreakSequence;
            var previousArchetype = agent.Archetype;
            // Restored after the outcomes are tracked, so the real archetype is only swapped for
            // the duration of the probe.
            agent.Archetype = EnemyArchetype.RiftWarden;
            bool first = true;
            NetworkRuneProjectileState firstState = default;
            for (byte role = 0; role < HeroRoleCatalog.All.Count; role++)
            {
                var roleMask = (byte)(1 << role);
                if ((requiredRoleMask & roleMask) == 0) continue;
                ulong targetClientId = (ulong)(200 + role);
                ulong resolutionClientId = targetClientId;
                bool targetDodged = false, interceptedDodged = false;
                // For Hit the first state gets Hit = true through targetDodged; for the two dodge
                // reasons it gets Dodged = true, and AllyIntercept also moves the resolving client
                // 100 ids away from the target.
                if (first && reason == BossRuneAdaptReason.Hit) targetDodged = true;
                else if (first && reason == BossRuneAdaptReason.DirectDodge) interceptedDodged = true;
                else if (first && reason == BossRuneAdaptReason.AllyIntercept) { interceptedDodged = true; resolutionClientId += 100; }
                var s = new NetworkRuneProjectileState
                {
                    VolleySequence = volleySequence,
                    VolleySlot = role,
                    TargetRole = role,
                    TargetClientId = targetClientId,
                    ResolutionClientId = resolutionClientId,
                    ResolutionRole = role,
                    Hit = targetDodged,
                    Dodged = interceptedDodged
                };
                // The quorum mask is passed with every outcome, and the final check expects the
                // server to have recorded it as the volley's required mask.
                TrackBossRuneOutcome(s, requiredRoleMask);
                if (first) firstState = s;
                first = false;
            }
            // Replaying the first state must not add a second adaptation, since the sequence is
            // expected to rise by exactly one.
            TrackBossRuneOutcome(firstState, requiredRoleMask);
            agent.Archetype = previousArchetype;
            followUp = bossRuneAdapt.Value.FollowUp;
            trinityChanged = serverTrinityClearSequence != beforeClear || serverTrinityBreakSequence != beforeBreak;
            // The volley must also be queued on the agent as the boss's pending follow-up.
            return serverRuneVolleyRequiredRoleMask == requiredRoleMask && serverBossRuneAdaptSequence == beforeAdapt + 1 && bossRuneAdapt.Value.VolleySequence == volleySequence && bossRuneAdapt.Value.Reason == reason && followUp == (reason == BossRuneAdaptReason.Hit ? NetworkEnemyAction.BossPulse : reason == BossRuneAdaptReason.DirectDodge ? NetworkEnemyAction.BossPrismCage : NetworkEnemyAction.BossPrismSweep) && agent.DevelopmentQueuedBossRuneFollowUpVolleySequence == volleySequence && !trinityChanged;
        }

        /// <summary>
        /// Scans the four replicated projectile slots for one volley. Slots with a valid target
        /// client and a role inside the catalog count as targets (and must be unique), the rest
        /// count as pressure. Active slots are counted and skipped; inactive ones are classified by
        /// outcome. The expected layout is 2 targets, 2 pressures and all four slots present (0xF).
        /// </summary>
        public bool DevelopmentInspectRuneVolley(int volleySequence, out int active, out int resolved, out int hits, out int dodges, out int expirations, out int targets, out int pressures, out bool uniqueTargets, out int slotMask)
        {
            active = resolved = hits = dodges = expirations = targets = pressures = 0;
            uniqueTargets = true;
            slotMask = 0;
            if (!IsServer || volleySequence <= 0) return false;
            var ids = new HashSet<ulong>();
            var states = runeProjectiles.Value;
            for (int i = 0; i < 4; i++)
            {
                var state = states.Get(i);
                if (state.VolleySequence != volleySequence) continue;
                // The < 4 guard keeps the shift inside the four-bit slot mask.
                if (state.VolleySlot < 4) slotMask |= 1 << state.VolleySlot;
                bool validTarget = state.TargetClientId != ulong.MaxValue && state.TargetRole < HeroRoleCatalog.All.Count;
                if (validTarget)
                {
                    targets++;
                    // HashSet.Add returns false for an id seen before, which clears uniqueTargets
                    // for good.
                    uniqueTargets &= ids.Add(state.TargetClientId);
                }
                else pressures++;
                if (state.Active)
                {
                    active++;
                    continue;
                }
                // A slot counts as resolved only when its resolution belongs to its current spawn
                // and has a positive sequence, so leftovers from an earlier spawn in the slot are
                // ignored.
                if (state.ResolutionSpawnSequence != state.SpawnSequence || state.ResolutionSequence <= 0) continue;
                resolved++;
                // Dodged takes precedence over Hit; a slot with neither set is an expiration.
                if (state.Dodged) dodges++;
                else if (state.Hit) hits++;
                else expirations++;
            }
            return targets == 2 && pressures == 2 && uniqueTargets && slotMask == 0xF;
        }

        /// <summary>
        /// Classifies each resolved slot of a volley by whether it was resolved by the intended
        /// target or by another client. It expects one intended hit, no intercepted hits, one
        /// intercepted dodge and two pressure expirations. A dodge resolved by its own target falls
        /// into none of these buckets.
        /// </summary>
        public bool DevelopmentInspectRuneVolleyAssignments(int volleySequence, out int intendedHits, out int interceptedHits, out int interceptedDodges, out int pressureExpirations)
        {
            intendedHits = interceptedHits = interceptedDodges = pressureExpirations = 0;
            if (!IsServer || volleySequence <= 0) return false;
            var states = runeProjectiles.Value;
            for (int i = 0; i < 4; i++)
            {
                var state = states.Get(i);
                if (state.VolleySequence != volleySequence || state.Active || state.ResolutionSpawnSequence != state.SpawnSequence) continue;
                bool validTarget = state.TargetClientId != ulong.MaxValue && state.TargetRole < HeroRoleCatalog.All.Count;
                // Assigned means a valid target whose resolving client is set and differs from the
                // target client.
                bool assigned = validTarget && state.ResolutionClientId != ulong.MaxValue && state.ResolutionClientId != state.TargetClientId;
                if (!validTarget && !state.Hit && !state.Dodged) pressureExpirations++;
                else if (state.Hit && !assigned) intendedHits++;
                else if (state.Hit && assigned) interceptedHits++;
                else if (state.Dodged && assigned) interceptedDodges++;
            }
            return intendedHits == 1 && interceptedHits == 0 && interceptedDodges == 1 && pressureExpirations == 2;
        }

        /// <summary>
        /// Counts resolved outcomes for a volley and expects all four slots resolved as one hit,
        /// one dodge and two expirations.
        /// </summary>
        public bool DevelopmentInspectIndependentRuneLifecycle(int volleySequence, out int resolved, out int hits, out int dodges, out int expirations, out int slotMask)
        {
            resolved = hits = dodges = expirations = slotMask = 0;
            if (!IsServer || volleySequence <= 0) return false;
            var states = runeProjectiles.Value;
            var restored = restoredBossMigrationProjectiles.Value;
            // When any restored boss-migration slot holds this volley, the restored set is
            // inspected instead of the live one.
            for (int i = 0; i < 4; i++)
                if (restored.Get(i).VolleySequence == volleySequence) { states = restored; break; }
            for (int i = 0; i < 4; i++)
            {
                var state = states.Get(i);
                if (state.VolleySequence != volleySequence) continue;
                if (state.VolleySlot < 4) slotMask |= 1 << state.VolleySlot;
                if (state.Active || state.ResolutionSpawnSequence != state.SpawnSequence || state.ResolutionSequence <= 0) continue;
                resolved++;
                if (state.Dodged) dodges++;
                else if (state.Hit) hits++;
                else expirations++;
            }
            return resolved == 4 && hits == 1 && dodges == 1 && expirations == 2 && slotMask == 0xF;
        }
    }
}
