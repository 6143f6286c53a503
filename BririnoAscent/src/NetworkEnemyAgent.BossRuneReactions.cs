/*
 * Presents a boss's replicated rune-projectile results on clients. PresentRuneProjectileResolution
 * drops repeat resolutions, updates the result counters and plays local feedback for the owning
 * target. It then runs PresentBossRuneCharacterReaction, which lays out crowded players and plays
 * the boss surface, audio and VFX reaction before handing one player reaction to
 * PresentBossRuneReaction. That method diffs counters read from players, EnemyProjectile and
 * CombatFeedback before and after each call, so only this event's increments are added to the
 * remote totals. OnActionChanged either presents a replicated enemy action at once or, under
 * simulated network faults, queues delayed, duplicated or reordered copies.
 */
using System; using System.Collections; using System.Diagnostics; using System.Collections.Generic; using System.Linq; using Unity.Collections; using Unity.Netcode; using UnityEngine; using UnityEngine.InputSystem; using Debug = UnityEngine.Debug;
namespace Bririno.Ascent
{
public sealed partial class NetworkEnemyAgent : NetworkBehaviour
{
    /// <summary>
    /// Runs once per resolution sequence. Later arrivals of the same sequence are only recorded by
    /// the probe and counted, so counters and effects never fire twice for one result.
    /// </summary>
    private void PresentRuneProjectileResolution(NetworkRuneProjectileState current)
    {
        // A sequence of zero or less means there is no resolution to present. The NetworkManager
        // is needed for server time.
        if (NetworkManager == null || current.ResolutionSequence <= 0) return;
        if (!remotePresentedRuneResolutions.Add(current.ResolutionSequence))
        {
            RuneGroundLoopbackProbe.RecordVisualClock(this, current, "resolution-duplicate");
            if (current.VolleySequence == DevelopmentIndependentRuneVolleySequence) developmentIndependentRuneDuplicateResolutionsSuppressed++;
            return;
        }
        // Spawn sequence zero means there is no spawn to mark, so only positive sequences are
        // recorded as resolved.
        if (current.ResolutionSpawnSequence > 0) remoteResolvedRuneSpawns.Add(current.ResolutionSpawnSequence);
        // The visual is looked up before resolving it, so the "resolution-before" and
        // "resolution-after" probe records refer to the same object.
        var existingVisual = EnemyProjectile.DevelopmentFindVisual(NetworkObjectId, current.ResolutionSpawnSequence);
        RuneGroundLoopbackProbe.RecordVisualClock(this, current, "resolution-before", existingVisual);
        // Age is how long ago the server resolved the projectile, clamped at zero so clock skew
        // never yields a negative age. For example, server time 10.30 and resolution time 10.05
        // give 0.25.
        float age = Mathf.Max(0f, (float)(NetworkManager.ServerTime.Time - current.ResolutionServerTime));
        RemoteRuneProjectileResolutions++;
        // Only volley slots 0 to 3 are boss runes. A targeted one needs a real target client
        // (MaxValue means none) and a role index inside the hero catalog.
        bool bossRune = current.VolleySlot < 4;
        bool targetedBossRune = current.TargetClientId != ulong.MaxValue && current.TargetRole < HeroRoleCatalog.All.Count;
        if (bossRune) RemoteBossRuneSlotResults++;
        if (bossRune && targetedBossRune) RemoteTargetedBossRuneResults++;
        // An interception means a resolving client exists and differs from the intended target. If
        // the target itself resolved it, or no client is set, it counts as intended.
        bool intercepted = targetedBossRune && current.ResolutionClientId != ulong.MaxValue && current.ResolutionClientId != current.TargetClientId;
        if (bossRune && targetedBossRune && current.Hit && !intercepted) RemoteIntendedBossRuneHits++;
        else if (bossRune && targetedBossRune && current.Dodged && !intercepted) RemoteIntendedBossRuneDodges++;
        else if (bossRune && targetedBossRune && current.Hit && intercepted) RemoteInterceptedBossRuneHits++;
        else if (bossRune && targetedBossRune && current.Dodged && intercepted) RemoteInterceptedBossRuneDodges++;
        // Dodged is checked before Hit, so a state flagged as both counts as a dodge. Anything
        // with neither flag counts as an expiration.
        if (current.Dodged) { RemoteRuneProjectileDodges++; LastRemoteRuneProjectileDodgePoint = current.ResolutionPoint; }
        else if (current.Hit) { RemoteRuneProjectileHits++; LastRemoteRuneProjectileHitPoint = current.ResolutionPoint; }
        else RemoteRuneProjectileExpirations++;
        // For the development volley, this counts resolutions whose spawn had not been presented
        // yet.
        if (current.VolleySequence == DevelopmentIndependentRuneVolleySequence && !developmentIndependentRunePresentedSpawns.Contains(current.ResolutionSpawnSequence)) developmentIndependentRuneResolutionsBeforeSpawn++;
        // The separate set's Add filters this volley once more. Each slot sets its own mask bit,
        // so slot 2 sets 1 << 2 = 4, and all four slots filled gives 15.
        if (current.VolleySequence == DevelopmentIndependentRuneVolleySequence && current.VolleySlot < 4 && developmentIndependentRuneResolutions.Add(current.ResolutionSequence))
        {
            developmentIndependentRuneResolvedSpawns.Add(current.ResolutionSpawnSequence);
            developmentIndependentRuneResolutionSlotMask |= 1 << current.VolleySlot;
            if (current.Dodged) developmentIndependentRuneDodges++;
            else if (current.Hit) developmentIndependentRuneHits++;
            else developmentIndependentRuneExpirations++;
        }
        // Character and boss reactions run for every fresh resolution. The local-owner branch
        // below adds only the target's own result feedback.
        PresentBossRuneCharacterReaction(current, true);
        // The target player is looked up only for targeted runes. Untargeted ones keep it null and
        // skip the local branch.
        var actionTarget = targetedBossRune ? FindActionTargetPlayer(current.TargetClientId) : null;
        // Only the client that owns the intended target plays the personal result, so each
        // target's feedback plays on one machine.
        if (bossRune && targetedBossRune && actionTarget != null && actionTarget.IsOwner)
        {
            var targetRole = (HeroRoleId)current.TargetRole;
            // A resolution role outside the catalog becomes null, meaning no concrete resolving
            // role is passed to the feedback.
            HeroRoleId? concreteResultRole = current.ResolutionRole < HeroRoleCatalog.All.Count ? (HeroRoleId?)current.ResolutionRole : null;
            RemoteLocalBossRuneResults++;
            LastRemoteLocalBossRuneRole = targetRole;
            if (current.Dodged) RemoteLocalBossRuneDodges++;
            else if (current.Hit) RemoteLocalBossRuneHits++;
            else RemoteLocalBossRuneClears++;
            // The result sequence is read before playback. The trace afterwards counts the result
            // as accepted only if playback advanced it by exactly one.
            int bossRuneResultSequence = CombatFeedback.LocalBossRuneResultSequence;
            if (DevelopmentRuneDeliveryTraceEnabled) DevelopmentTraceRuneDelivery("rune-before", FindFirstObjectByType<AscentGame>()?.Player, string.Format("owner={0} spawn={1} volley={2} resolution={3} targetClient={4} resolvedClient={5} hit={6} eventServerTime={7:R} currentServerTime={8:R} age={9:R} maxLateAge={10:R}", NetworkObjectId, current.ResolutionSpawnSequence, current.VolleySequence, current.ResolutionSequence, current.TargetClientId, current.ResolutionClientId, current.Hit, current.ResolutionServerTime, NetworkManager.ServerTime.Time, age, 0.5f));
            CombatFeedback.PlayLocalBossRuneResult(targetRole, concreteResultRole, current.Hit, current.Dodged, current.ResolutionClientId != ulong.MaxValue && current.ResolutionClientId != current.TargetClientId, current.ResolutionPoint, age);
            if (DevelopmentRuneDeliveryTraceEnabled) DevelopmentTraceRuneDelivery("rune-after", FindFirstObjectByType<AscentGame>()?.Player, string.Format("resolution={0} accepted={1} age={2:R}", current.ResolutionSequence, CombatFeedback.LocalBossRuneResultSequence == bossRuneResultSequence + 1, age));
            if (DevelopmentOriginalRuneCallbackSmoke) StartCoroutine(DevelopmentReadOriginalRuneCallback(current, bossRuneResultSequence, age));
        }
        // Only a newer resolution sequence replaces the "last" fields, so an older result arriving
        // late cannot overwrite a newer one.
        if (current.ResolutionSequence > lastRemoteRuneResolutionSequence)
        {
            lastRemoteRuneResolutionSequence = current.ResolutionSequence;
            LastRemoteRuneProjectileHit = current.Hit;
            LastRemoteRuneProjectileResolutionPoint = current.ResolutionPoint;
        }
        // The projectile visual is resolved only when the event is at most 0.5 s old. Older
        // results still update counters and reactions but leave the visual alone.
        if (age <= 0.5f) EnemyProjectile.ResolveReplicatedVisual(NetworkObjectId, current.ResolutionSpawnSequence, current.ResolutionPoint, current.Hit, current.Dodged);
        RuneGroundLoopbackProbe.RecordVisualClock(this, current, "resolution-after", existingVisual);
    }
    /// <summary>
    /// trackRemote decides whether remote counters change. The presentation itself runs either way.
    /// </summary>
    private void PresentBossRuneCharacterReaction(NetworkRuneProjectileState state, bool trackRemote)
    {
        // Uses the same targeted boss-rune test as the resolution path: slots 0 to 3, a real
        // target client, and a valid target role.
        if (state.VolleySlot >= 4 || state.TargetClientId == ulong.MaxValue || state.TargetRole >= HeroRoleCatalog.All.Count) return;
        // The layout step runs before any reaction, including for expirations, and throttles
        // itself.
        PresentBossRuneReadabilityLayout(state, trackRemote);
        bool intercepted = state.ResolutionClientId != ulong.MaxValue && state.ResolutionClientId != state.TargetClientId;
        // Interception takes priority and gives ShieldCrack. Otherwise a hit gives CoreFlare, and
        // a dodge or expiry gives EnergyBackflow.
        BossRuneBossReaction bossReaction = intercepted ? BossRuneBossReaction.ShieldCrack : state.Hit ? BossRuneBossReaction.CoreFlare : BossRuneBossReaction.EnergyBackflow;
        // The accent colour comes from the resolving role when it is valid, otherwise from the
        // target role.
        var resultRole = (HeroRoleId)(state.ResolutionRole < HeroRoleCatalog.All.Count ? state.ResolutionRole : state.TargetRole);
        // A missing server time (zero or less) or no NetworkManager is treated as age 0, so
        // effects play from their start.
        float age = state.ResolutionServerTime > 0d && NetworkManager != null ? Mathf.Max(0f, (float)(NetworkManager.ServerTime.Time - state.ResolutionServerTime)) : 0f;
        // Surface, audio and VFX play only for a hit or a dodge. Expirations skip all three.
        bool resolvedReaction = state.Hit || state.Dodged;
        bool surfacePresented = resolvedReaction && visual != null && visual.PresentBossRuneSurfaceReaction(bossReaction, state.ResolutionPoint, age);
        // Audio uses the visual's core VFX position when there is one, else a point 1.4 units
        // above this transform.
        bool audioPresented = resolvedReaction && CombatFeedback.PlayBossRuneBossReaction(bossReaction, visual != null ? visual.CoreVfxPosition : transform.position + Vector3.up * 1.4f, age);
        bool vfxPresented = resolvedReaction && BossRuneBossReactionVfx.Spawn(visual, bossReaction, HeroRoleCatalog.Get(resultRole).AccentColor, state.ResolutionPoint, age);
        if (surfacePresented && trackRemote) RemoteBossRuneSurfaceReactions++;
        if (audioPresented && trackRemote)
        {
            RemoteBossRuneBossAudioSignals++;
            if (bossReaction == BossRuneBossReaction.CoreFlare) RemoteBossRuneCoreFlareAudioSignals++;
            else if (bossReaction == BossRuneBossReaction.EnergyBackflow) RemoteBossRuneEnergyBackflowAudioSignals++;
            else RemoteBossRuneShieldCrackAudioSignals++;
        }
        if (vfxPresented && trackRemote)
        {
            RemoteBossRuneBossReactions++;
            if (bossReaction == BossRuneBossReaction.CoreFlare) RemoteBossRuneCoreFlares++;
            else if (bossReaction == BossRuneBossReaction.EnergyBackflow) RemoteBossRuneEnergyBackflows++;
            else RemoteBossRuneShieldCracks++;
        }
        if (resolvedReaction && trackRemote)
        {
            MaximumBossRunePresentationAge = Mathf.Max(MaximumBossRunePresentationAge, age);
            // Skew is only measured when all three channels played. It is the spread between the
            // earliest and latest reported ages. For example, 0.120, 0.125 and 0.130 give 0.010,
            // which still counts as synchronized.
            if (surfacePresented && audioPresented && vfxPresented)
            {
                float synchronizedAge = Mathf.Min(visual.LastBossRuneSurfacePresentationAge, Mathf.Min(CombatFeedback.LastBossRuneBossReactionPlaybackOffset, BossRuneBossReactionVfx.LastPresentationAge));
                float finalAge = Mathf.Max(visual.LastBossRuneSurfacePresentationAge, Mathf.Max(CombatFeedback.LastBossRuneBossReactionPlaybackOffset, BossRuneBossReactionVfx.LastPresentationAge));
                float skew = finalAge - synchronizedAge;
                MaximumBossRunePresentationSkew = Mathf.Max(MaximumBossRunePresentationSkew, skew);
                if (skew <= 0.01f) RemoteBossRuneSynchronizedPresentations++;
            }
        }
        // An interception reacts on the guarding player, meaning the resolver. Otherwise the
        // intended target staggers on a hit or recovers from a dodge. An unintercepted expiry
        // gives no player reaction.
        if (intercepted)
        {
            var guard = FindActionTargetPlayer(state.ResolutionClientId);
            // If the player is not found, the method returns before any presentation counter is
            // incremented.
            if (guard == null) return;
            bool playerPresented = PresentBossRuneReaction(guard, BossRuneCharacterReaction.InterceptGuard, state, trackRemote);
            if (trackRemote) RemoteBossRuneInterceptGuardPresentations++;
            if (trackRemote && playerPresented) RemoteBossRuneAuthoredReactionTriggers++;
        }
        else
        {
            var victim = FindActionTargetPlayer(state.TargetClientId);
            if (victim == null) return;
            if (state.Hit)
            {
                bool playerPresented = PresentBossRuneReaction(victim, BossRuneCharacterReaction.HitStagger, state, trackRemote);
                if (trackRemote) RemoteBossRuneHitStaggerPresentations++;
                if (trackRemote && playerPresented) RemoteBossRuneAuthoredReactionTriggers++;
            }
            else if (state.Dodged)
            {
                bool playerPresented = PresentBossRuneReaction(victim, BossRuneCharacterReaction.DodgeRecovery, state, trackRemote);
                if (trackRemote) RemoteBossRuneDodgeRecoveryPresentations++;
                if (trackRemote && playerPresented) RemoteBossRuneAuthoredReactionTriggers++;
            }
        }
    }
    /// <summary>
    /// Returns whether the player authored a reaction. Convergence and contact audio depend on that
    /// result.
    /// </summary>
    private bool PresentBossRuneReaction(CoopNetworkPlayer player, BossRuneCharacterReaction reaction, NetworkRuneProjectileState state, bool trackRemote)
    {
        // Counters are read before the calls so that the deltas below count only the work done by
        // this one reaction.
        int socketAccents = player.BossRuneSocketAccentPresentations;
        int socketTrails = player.BossRuneSocketTrailPresentations;
        int roleGlyphs = player.BossRuneRoleGlyphPresentations;
        int contactSockets = player.BossRuneContactSocketPresentations;
        int dodgeAfterimages = player.BossRuneDodgeAfterimagePresentations;
        int holds = player.BossRuneImpactHolds;
        int holdSkips = player.BossRuneImpactHoldLateSkips;
        // Uses the same age rule as the boss reaction: zero when the server time is missing.
        float age = state.ResolutionServerTime > 0d && NetworkManager != null ? Mathf.Max(0f, (float)(NetworkManager.ServerTime.Time - state.ResolutionServerTime)) : 0f;
        bool reacted = player.PresentBossRuneReaction(reaction, state.Origin, state.Direction, age);
        if (DevelopmentRuneDeliveryTraceEnabled) DevelopmentTraceRuneContactStage("reaction-return", NetworkObjectId, player, reaction, state, age, reacted, false, false);
        int convergences = EnemyProjectile.BossRuneSocketConvergencePresentations;
        int convergenceSkips = EnemyProjectile.BossRuneSocketConvergenceLateSkips;
        int convergenceSegments = EnemyProjectile.BossRuneSocketConvergenceSegments;
        // The socket convergence runs from the rune's resolution point to the player's latest
        // contact position. It plays only after a successful reaction.
        bool convergencePresented = reacted && EnemyProjectile.PresentBossRuneSocketConvergence(state.ResolutionPoint, player.LastBossRuneContactPosition, state.Direction, player.RoleId, reaction, age);
        int audioSignals = CombatFeedback.BossRuneContactAudioSignalsPlayed;
        int audioSkips = CombatFeedback.BossRuneContactAudioLateSignalsSkipped;
        int audioSuppressions = CombatFeedback.BossRuneContactAudioDuplicateSignalsSuppressed;
        bool contactAudioPresented = reacted && CombatFeedback.PlayBossRuneContact(reaction, player.RoleId, player.LastBossRuneContactPosition, age);
        if (DevelopmentRuneDeliveryTraceEnabled)
        {
            DevelopmentTraceRuneContactStage("effects-return", NetworkObjectId, player, reaction, state, age, reacted, convergencePresented, contactAudioPresented);
            // The coroutine runs on the player. It records the endpoint and audio point captured
            // now and compares them with later frames.
            player.StartCoroutine(DevelopmentObserveRuneContactFrames(NetworkObjectId, player, reaction, state, age, reacted, convergencePresented, contactAudioPresented, EnemyProjectile.LastBossRuneSocketConvergenceEndpoint, CombatFeedback.LastBossRuneContactAudioPosition));
        }
        if (trackRemote)
        {
            RemoteBossRuneSocketAccents += player.BossRuneSocketAccentPresentations - socketAccents;
            RemoteBossRuneSocketTrails += player.BossRuneSocketTrailPresentations - socketTrails;
            RemoteBossRuneRoleGlyphs += player.BossRuneRoleGlyphPresentations - roleGlyphs;
            RemoteBossRuneContactSockets += player.BossRuneContactSocketPresentations - contactSockets;
            RemoteBossRuneDodgeAfterimages += player.BossRuneDodgeAfterimagePresentations - dodgeAfterimages;
            RemoteBossRuneImpactHolds += player.BossRuneImpactHolds - holds;
            RemoteBossRuneImpactHoldLateSkips += player.BossRuneImpactHoldLateSkips - holdSkips;
            RemoteBossRuneContactAudioSignals += CombatFeedback.BossRuneContactAudioSignalsPlayed - audioSignals;
            RemoteBossRuneContactAudioLateSkips += CombatFeedback.BossRuneContactAudioLateSignalsSkipped - audioSkips;
            RemoteBossRuneContactAudioDuplicateSuppressions += CombatFeedback.BossRuneContactAudioDuplicateSignalsSuppressed - audioSuppressions;
            RemoteBossRuneSocketConvergences += EnemyProjectile.BossRuneSocketConvergencePresentations - convergences;
            RemoteBossRuneSocketConvergenceLateSkips += EnemyProjectile.BossRuneSocketConvergenceLateSkips - convergenceSkips;
            RemoteBossRuneSocketConvergenceSegments += EnemyProjectile.BossRuneSocketConvergenceSegments - convergenceSegments;
            // The endpoint error compares where the convergence ended with the player's contact
            // socket for this reaction. Only the largest error is kept.
            if (convergencePresented) MaximumRemoteBossRuneSocketConvergenceEndpointError = Mathf.Max(MaximumRemoteBossRuneSocketConvergenceEndpointError, Vector3.Distance(EnemyProjectile.LastBossRuneSocketConvergenceEndpoint, player.GetBossRuneContactPosition(reaction)));
            // A convergence skipped as too late still marks the role as covered, because the
            // late-skip counter rose during this call.
            if (convergencePresented || EnemyProjectile.BossRuneSocketConvergenceLateSkips > convergenceSkips) RemoteBossRuneSocketConvergenceRoleMask |= 1 << (int)player.RoleId;
            if (contactAudioPresented) MaximumRemoteBossRuneContactAudioSocketError = Mathf.Max(MaximumRemoteBossRuneContactAudioSocketError, Vector3.Distance(CombatFeedback.LastBossRuneContactAudioPosition, player.LastBossRuneContactPosition));
            // Contact audio marks the role as covered if it played, was skipped as late, or was
            // suppressed as a duplicate.
            if (contactAudioPresented || CombatFeedback.BossRuneContactAudioLateSignalsSkipped > audioSkips || CombatFeedback.BossRuneContactAudioDuplicateSignalsSuppressed > audioSuppressions) RemoteBossRuneContactAudioRoleMask |= 1 << (int)player.RoleId;
            RemoteBossRuneContactSocketMask |= player.BossRuneContactSocketMask;
            if (player.BossRuneSocketAccentPresentations > socketAccents) RemoteBossRuneSocketRoleMask |= 1 << (int)player.RoleId;
            if (player.BossRuneRoleGlyphPresentations > roleGlyphs)
            {
                // Skew compares this event's age with the player's last reaction age and last
                // glyph age. A spread of 0.01 or less counts as synchronized.
                float synchronizedAge = Mathf.Min(age, Mathf.Min(player.LastBossRunePresentationAge, player.LastBossRuneRoleGlyphPresentationAge));
                float finalAge = Mathf.Max(age, Mathf.Max(player.LastBossRunePresentationAge, player.LastBossRuneRoleGlyphPresentationAge));
                float skew = finalAge - synchronizedAge;
                MaximumBossRunePlayerPresentationSkew = Mathf.Max(MaximumBossRunePlayerPresentationSkew, skew);
                if (skew <= 0.01f) RemoteBossRunePlayerSynchronizedPresentations++;
            }
        }
        return reacted;
    }
    /// <summary>
    /// Logs one timing line for a contact stage. Passed-in endpoint and audio points are frozen
    /// values from return time. When they are absent, the current static values are read instead.
    /// </summary>
    private static void DevelopmentTraceRuneContactStage(string stage, ulong enemyId, CoopNetworkPlayer player, BossRuneCharacterReaction reaction, NetworkRuneProjectileState state, float age, bool authored, bool convergence, bool audio, Vector3? endpointAtReturn = null, Vector3? audioAtReturn = null)
    {
        // A null player gives no log line at all.
        if (player == null) return;
        // effectsBelongToEvent is false at "reaction-return", because the effects have not run yet
        // at that stage. At later stages it needs the reaction, convergence and audio to all be
        // true.
        Debug.Log(string.Format("[OriginalRuneContactTiming] pid={0} frame={1} stamp={2} frequency={3} stage={4} enemy={5} spawn={6} resolutionSpawn={7} volley={8} player={9}/{10} networkActor={11} reaction={12} age={13:R} authored={14} convergence={15} audio={16} endpoint={17} audioPoint={18} effectsFrozen={19} effectsBelongToEvent={20} {21} readOnly=True sameProcessClock=True presentMatch=False", Process.GetCurrentProcess().Id, Time.frameCount, Stopwatch.GetTimestamp(), Stopwatch.Frequency, stage, enemyId, state.SpawnSequence, state.ResolutionSpawnSequence, state.VolleySequence, player.OwnerClientId, player.RoleId, player.NetworkObjectId, reaction, age, authored, convergence, audio, (endpointAtReturn ?? EnemyProjectile.LastBossRuneSocketConvergenceEndpoint).ToString("F6"), (audioAtReturn ?? CombatFeedback.LastBossRuneContactAudioPosition).ToString("F6"), endpointAtReturn.HasValue, stage != "reaction-return" && authored && convergence && audio, player.DevelopmentRuneContactReadout(reaction)));
    }
    private static IEnumerator DevelopmentObserveRuneContactFrames(ulong enemyId, CoopNetworkPlayer player, BossRuneCharacterReaction reaction, NetworkRuneProjectileState state, float age, bool authored, bool convergence, bool audio, Vector3 endpointAtReturn, Vector3 audioAtReturn)
    {
        // The first pass logs at the end of the current frame, then yields one frame. The second
        // pass logs at the end of that next frame, so two lines are written in total.
        for (int frame = 0; frame < 2; frame++)
        {
            yield return new WaitForEndOfFrame();
            DevelopmentTraceRuneContactStage(frame == 0 ? "frame-end" : "next-frame-end", enemyId, player, reaction, state, age, authored, convergence, audio, endpointAtReturn, audioAtReturn);
            if (frame == 0) yield return null;
        }
    }
    /// <summary>
    /// Spreads players who are close together sideways across the rune's path. It runs at most once
    /// every 0.45 s of real time.
    /// </summary>
    private void PresentBossRuneReadabilityLayout(NetworkRuneProjectileState state, bool trackRemote)
    {
        if (Time.realtimeSinceStartup - lastBossRuneReadabilityTime < 0.45f)
            return;
        // The anchor is the intended target's position, or the resolution point when that player
        // is not found.
        var target = FindActionTargetPlayer(state.TargetClientId);
        Vector3 anchor = target != null ? target.transform.position : state.ResolutionPoint;
        var affected = new List<CoopNetworkPlayer>();
        // Only spawned, non-downed players within 4.5 units of the anchor take part.
        foreach (var candidate in CoopNetworkPlayer.ActivePlayers)
            if (candidate != null && candidate.IsSpawned && !candidate.IsDowned && Vector3.Distance(candidate.transform.position, anchor) <= 4.5f)
                affected.Add(candidate);
        // The throttle time is stamped only after at least two players qualify, so calls that
        // change nothing do not delay the next layout.
        if (affected.Count < 2) return;
        lastBossRuneReadabilityTime = Time.realtimeSinceStartup;
        // Sorting by owner client id fixes the order, so the same players get the same slots
        // whatever order ActivePlayers returns.
        affected.Sort((a, b) => a.OwnerClientId.CompareTo(b.OwnerClientId));
        // The layout axis is the flattened rune direction. If that is nearly zero, the flattened
        // origin-to-resolution vector is used, and failing that, world forward.
        Vector3 axis = state.Direction;
        axis.y = 0f;
        if (axis.sqrMagnitude < 0.001f) axis = state.ResolutionPoint - state.Origin;
        axis.y = 0f;
        axis = axis.sqrMagnitude > 0.001f ? axis.normalized : Vector3.forward;
        // Lateral is horizontal and perpendicular to the axis, so players are spread across the
        // rune's path.
        Vector3 lateral = Vector3.Cross(Vector3.up, axis).normalized;
        // Slots are centred on zero. Two players at spacing 0.72 get offsets -0.36 and +0.36.
        // Three players at spacing 0.84 get -0.84, 0 and +0.84.
        float center = (affected.Count - 1) * 0.5f;
        float offset = affected.Count >= 3 ? 0.84f : 0.72f;
        for (int i = 0; i < affected.Count; i++)
            affected[i].PresentBossRuneReadabilityOffset(lateral * ((i - center) * offset), 1.05f);
        float age = state.ResolutionServerTime > 0d && NetworkManager != null ? Mathf.Max(0f, (float)(NetworkManager.ServerTime.Time - state.ResolutionServerTime)) : 0f;
        // The camera cue uses the same clamped age as the reactions.
        FindFirstObjectByType<FollowCamera>()?.PresentBossRuneResult(state.ResolutionPoint, age);
        if (trackRemote) { RemoteBossRuneReadabilityLayouts++; RemoteBossRuneReadabilityPlayers += affected.Count; }
        Debug.Log(string.Format("[BossRuneReadability] remote={0} volley={1} players={2} spacing={3:F2} point={4}", trackRemote, state.VolleySequence, affected.Count, offset, state.ResolutionPoint));
    }
    /// <summary>
    /// Handles a replicated action change. The server returns at once, so only clients present
    /// actions.
    /// </summary>
    private void OnActionChanged(NetworkEnemyActionState previous, NetworkEnemyActionState current)
    {
        if (IsServer) return;
        // If any network fault simulation setting is active, the action is queued with a due time
        // instead of being presented now.
        if (developmentActionDelay > 0f || developmentActionDuplicateEvery > 0 || developmentActionReorderDelay > 0f || developmentDropCancelEvery > 0)
        {
            // A None action is a cancel. Every Nth received cancel is dropped, where N is
            // developmentDropCancelEvery, and it is never queued.
            if (current.Kind == NetworkEnemyAction.None)
            {
                developmentReceivedCancels++;
                if (developmentDropCancelEvery > 0 && developmentReceivedCancels % developmentDropCancelEvery == 0)
                {
                    DevelopmentDroppedActionCancels++;
                    Debug.Log($"[NetworkActionSimulation] dropped cancel sequence={current.Sequence}");
                    return;
                }
            }
            // For a non-negative sequence, this yields -1, 0 or +1 in turn. For example, delay
            // 0.2, jitter 0.05 and sequence 5 give slot +1, so the action is due 0.25 s later. The
            // result is clamped at zero and never falls before now.
            int jitterSlot = current.Sequence % 3 - 1;
            float dueAt = Time.realtimeSinceStartup + Mathf.Max(0f, developmentActionDelay + developmentActionJitter * jitterSlot);
            developmentDelayedActions.Add(new DevelopmentDelayedAction(current, dueAt));
            // Duplicates and reordered copies are made only for real actions, not for cancels.
            if (current.Kind != NetworkEnemyAction.None)
            {
                developmentReceivedActions++;
                if (developmentActionDuplicateEvery > 0 && developmentReceivedActions % developmentActionDuplicateEvery == 0)
                    developmentDelayedActions.Add(new DevelopmentDelayedAction(current, dueAt + 0.01f));
                if (developmentActionReorderDelay > 0f)
                    developmentDelayedActions.Add(new DevelopmentDelayedAction(current, dueAt + developmentActionReorderDelay));
            }
            return;
        }
        PresentRemoteAction(current);
    }
}
}
