/*
 * Runs a two-process network smoke check of the Rift Warden's prism shatter, reform, recovery
 * pacing and resume sequence. The host coroutine spawns the Warden, damages it, recovers its
 * poise, forces the remote player downed and then revived, and checks that a queued Prism Cage
 * follow-up waits out the resume grace. The client coroutine finds the replicated Warden and
 * watches the same timeline through replicated fields and static presentation counters. Each side
 * moves through phases by polling every frame until a condition holds or a realtime deadline
 * passes, then logs one summary line, shuts the network manager down and quits with code 0 on
 * pass. The client compares static counters to exact totals such as 1, so any earlier presentation
 * in the same process makes it fail. The file also declares a reconnect snapshot type and a
 * rematch roster identity.
 */
using System.Collections;
using UnityEngine;
using Unity.Netcode;

namespace Bririno.Ascent
{
    /// <summary>
    /// Editor/.bat mode: host or connect players using Unity Netcode for GameObjects.
    /// Only active when M2 network is selected by launcher arguments.
    /// </summary>
    public partial class NetworkSessionLauncher : MonoBehaviour
    {
        /// <summary>
        /// Client half. It connects, locates the Warden instance that the host replicated, and then
        /// records one boolean per phase in the same order the host drives them. A failed run exits
        /// with 32, so it can be told apart from a failed host run, which exits with 31.
        /// </summary>
        IEnumerator ExerciseWardenPrismShatterClient()
        {
            // These are realtime budgets for the phase waits below. Deadlines use
            // Time.realtimeSinceStartup, so Time.timeScale does not stretch or shrink them.
            const float resultTimeoutSeconds = 6f;
            const float reformTimeoutSeconds = 5f;
            const float reassessTimeoutSeconds = 3f;
            const float resumeTimeoutSeconds = 5f;

            SetClientAddress(SmokeClientAddress());
            StartClient();

            NetworkEnemyAgent warden = null;
            EnemyVisual wardenVisual = null;
            // The search for the Warden reuses RematchReconnectGraceSeconds as its deadline. If
            // nothing matches in that time, warden stays null and every later flag comes out
            // false.
            float replicationEnd = Time.realtimeSinceStartup + RematchReconnectGraceSeconds;
            while (Time.realtimeSinceStartup < replicationEnd && warden == null)
            {
                // The scan runs once per frame. It takes the first agent that is spawned, is not
                // the server instance and has the RiftWarden archetype.
                var agents = FindObjectsByType<NetworkEnemyAgent>(FindObjectsSortMode.None);
                foreach (NetworkEnemyAgent candidate in agents)
                {
                    if (candidate != null
                        && candidate.IsSpawned
                        && !candidate.IsServer
                        && candidate.GetComponent<EnemyAgent>()?.Archetype
                            == EnemyArchetype.RiftWarden)
                    {
                        warden = candidate;
                        wardenVisual = candidate.GetComponent<EnemyVisual>();
                        break;
                    }
                }

                // The coroutine yields only while nothing is found, so a match ends the loop
                // without spending another frame.
                if (warden == null) yield return null;
            }

            // shatteredWarden is latched with |=, so a shatter that was seen on one frame stays
            // recorded even if BossCoreShatterActive later turns off. After the shatter the loop
            // keeps polling until a delayed duplicate hit has been discarded. Because
            // shatteredWarden is true only when warden is non-null, the dereference on the break
            // line cannot hit a null.
            float resultUntil = Time.realtimeSinceStartup + resultTimeoutSeconds;
            bool shatteredWarden = false;
            while (Time.realtimeSinceStartup < resultUntil)
            {
                shatteredWarden |= warden != null
                    && wardenVisual != null
                    && wardenVisual.BossCoreShatterActive
                    && warden.RemotePoiseBreakPresentations == 1
                    && CombatFeedback.WardenPrismShatterSignalsPlayed == 1;
                if (shatteredWarden && warden.RemoteDuplicateHitsDiscarded > 0) break;
                yield return null;
            }

            // reformedWarden is reassigned each frame and ends the wait as soon as it holds.
            // remoteReassessed is latched here because the reassess cue can arrive while the
            // reform is still pending.
            float reformUntil = Time.realtimeSinceStartup + reformTimeoutSeconds;
            bool reformedWarden = false;
            bool remoteReassessed = false;
            while (Time.realtimeSinceStartup < reformUntil)
            {
                reformedWarden = warden != null
                    && wardenVisual != null
                    && warden.ReplicatedPoiseFraction >= 0.995f
                    && wardenVisual.BossCoreReformed
                    && CombatFeedback.WardenPrismReformSignalsPlayed == 1;
                // The spatial blend must be .86 within .001. For example, .8605 passes and .862
                // fails.
                remoteReassessed |= warden != null
                    && NetworkEnemyAgent.RemoteBossRecoveryPacingPresentations == 1
                    && warden.BossRecoveryPacingVisualPresentations == 1
                    && warden.BossRecoveryPacingPrismResponses > 0
                    && CombatFeedback.WardenReassessSignalsPlayed == 1
                    && Mathf.Abs(CombatFeedback.LastWardenReassessSpatialBlend - .86f) < .001f;
                if (reformedWarden) break;
                yield return null;
            }

            // This wait is skipped entirely if the reassess cue was already latched during the
            // reform phase.
            float reassessUntil = Time.realtimeSinceStartup + reassessTimeoutSeconds;
            while (Time.realtimeSinceStartup < reassessUntil && !remoteReassessed)
            {
                remoteReassessed = warden != null
                    && NetworkEnemyAgent.RemoteBossRecoveryPacingPresentations == 1
                    && warden.BossRecoveryPacingVisualPresentations == 1
                    && warden.BossRecoveryPacingPrismResponses > 0
                    && CombatFeedback.WardenReassessSignalsPlayed == 1
                    && Mathf.Abs(CombatFeedback.LastWardenReassessSpatialBlend - .86f) < .001f;
                if (remoteReassessed) break;
                yield return null;
            }

            // The loop waits until at least one remote resume has been counted. The snapshot below
            // then requires exactly one resume.
            float resumeUntil = Time.realtimeSinceStartup + resumeTimeoutSeconds;
            while (Time.realtimeSinceStartup < resumeUntil
                && (warden == null || NetworkEnemyAgent.RemoteBossRecoveryPacingResumes < 1))
                yield return null;

            // This is a one-time snapshot taken as soon as the resume is seen. Pacing sequence 2
            // is expected to be the resume packet, following the pacing start that was checked
            // earlier.
            bool remoteResumed = warden != null
                && NetworkEnemyAgent.RemoteBossRecoveryPacingResumes == 1
                && warden.LastBossRecoveryPacingSequence == 2
                && !warden.LastBossRecoveryPacingActive
                && warden.LastBossRecoveryResumeGraceDuration >= 1f
                    // The far world marker must prove continuity from a small
                    // follow-up edge value, not merely that resume armed it.
                    && NetworkEnemyAgent.BossRecoveryResumeGraceRemaining > .25f
                && warden.BossRecoveryResumeWorldActive
                && BossRecoveryResumeWorldIndicator.Presentations == 1
                && BossRecoveryResumeWorldIndicator.MinimumScreenDiameter
                    >= (Application.isMobilePlatform ? 180f : 150f)
                && BossRecoveryResumeWorldIndicator.MinimumLineWidth
                    >= (Application.isMobilePlatform ? 3f : 2f)
                && !warden.BossRecoveryPacingVisualActive
                && wardenVisual != null
                && wardenVisual.BossRecoveryPacingResumes == 1
                && CombatFeedback.WardenResumeSignalsPlayed == 1
                && Mathf.Abs(CombatFeedback.LastWardenResumeSpatialBlend - .86f) < .001f;

            // The flag latches any frame on which the Prism Cage is already published while resume
            // grace remains above .02 s. smokePassed requires it to stay false. This loop has no
            // realtime deadline and ends only when the static grace value drops.
            bool followUpDuringResume = false;
            while (NetworkEnemyAgent.BossRecoveryResumeGraceRemaining > .02f)
            {
                followUpDuringResume |= warden != null
                    && warden.DevelopmentPublishedAction
                        == NetworkEnemyAction.BossPrismCage;
                yield return null;
            }

            // The wait for the cage reuses the 3 s reassess budget. followUpStarted also requires
            // that at least one remote action packet was received.
            float cageUntil = Time.realtimeSinceStartup + reassessTimeoutSeconds;
            while (Time.realtimeSinceStartup < cageUntil
                && (warden == null || warden.DevelopmentPublishedAction
                    != NetworkEnemyAction.BossPrismCage))
                yield return null;
            bool followUpStarted = warden != null
                && warden.DevelopmentPublishedAction == NetworkEnemyAction.BossPrismCage
                && warden.RemoteActionsReceived >= 1;
            // The far world cue gets up to .5 s to clear. After that, exactly one completed
            // presentation must have been recorded.
            float residualEnd = Time.realtimeSinceStartup + .5f;
            while (warden?.BossRecoveryResumeWorldActive == true
                && Time.realtimeSinceStartup < residualEnd) yield return null;
            bool farCueCleared = warden != null && !warden.BossRecoveryResumeWorldActive
                && BossRecoveryResumeWorldIndicator.CompletedPresentations == 1;
            // The early break above accepts any discarded duplicate, but the pass condition needs
            // exactly one. It also needs exactly one poise-break presentation.
            bool smokePassed = IsClient && shatteredWarden && reformedWarden
                && remoteReassessed && remoteResumed && farCueCleared
                && !followUpDuringResume && followUpStarted
                && warden != null && warden.RemotePoiseBreakPresentations == 1
                && warden.RemoteDuplicateHitsDiscarded == 1;

            // When no Warden was found, null-conditional fields log as 0 rather than as empty
            // text.
            Debug.Log(string.Format(
                "[NetworkWardenShatterClientSmoke] delayDuplicate=True "
                + "breaks={0} duplicateDiscarded={1} shatterAudio={2} reformAudio={3} "
                + "sawShatter={4} reformed={5} recovery=remote:{6}+{7}/sequence:{8}/"
                + "start:{9}/resume:{10}/early:{11}/cage:{12}/prisms:{13}/audio:{14}+{15}@{16:0.00}/{17}/{18} "
                + "passed={19}",
                warden?.RemotePoiseBreakPresentations ?? 0,
                warden?.RemoteDuplicateHitsDiscarded ?? 0,
                CombatFeedback.WardenPrismShatterSignalsPlayed,
                CombatFeedback.WardenPrismReformSignalsPlayed,
                shatteredWarden,
                reformedWarden,
                NetworkEnemyAgent.RemoteBossRecoveryPacingPresentations,
                NetworkEnemyAgent.RemoteBossRecoveryPacingResumes,
                warden?.LastBossRecoveryPacingSequence ?? 0,
                warden?.BossRecoveryPacingVisualPresentations ?? 0,
                wardenVisual?.BossRecoveryPacingResumes ?? 0,
                followUpDuringResume,
                followUpStarted,
                warden?.BossRecoveryPacingPrismResponses ?? 0,
                CombatFeedback.WardenReassessSignalsPlayed,
                CombatFeedback.WardenResumeSignalsPlayed,
                CombatFeedback.LastWardenResumeSpatialBlend,
                remoteReassessed,
                remoteResumed,
                smokePassed));

            if (IsRunning)
            {
                // The flag is raised before Shutdown, so it is already set when the shutdown runs.
                suppressDisconnectRecovery = true;
                manager.Shutdown();
            }
            // One frame passes between the network shutdown and the process exit.
            yield return null;
            Application.Quit(smokePassed ? 0 : 32);
        }

        /// <summary>
        /// Host half. It drives the Warden through each phase with development helpers and checks
        /// the owner-side results. A failed run exits with 31.
        /// </summary>
        IEnumerator ExerciseWardenPrismShatterHost()
        {
            // The host waits up to 12 s for two connected players and for its own player object to
            // exist.
            const float roleReadyTimeoutSeconds = 12f;
            StartHost();
            float roleReadyUntil = Time.realtimeSinceStartup
                + roleReadyTimeoutSeconds;
            while (Time.realtimeSinceStartup < roleReadyUntil
                && (ConnectedPlayers < 2
                    || manager.LocalClient?.PlayerObject == null))
                yield return null;

            // With fewer than two players no Warden is spawned. Every later wait then runs to its
            // deadline, no flag can pass, and the run exits with 31.
            bool pairJoined = ConnectedPlayers >= 2;
            EnemyAgent warden = pairJoined
                ? SpawnNetworkEnemy(
                    new Vector3(0f, 0f, 1.5f),
                    EnemyArchetype.RiftWarden,
                    true, 0f, EliteModifier.None, 1f)
                : null;

            // A prior boss-encounter Start can request the just-spawned normal
            // mask from outside the frame and run from Update. Keep that owned
            // mask settled before this focused Warden packet presentation check.
            yield return null;
            yield return null;

            NetworkEnemyAgent networkWarden = warden != null
                ? warden.GetComponent<NetworkEnemyAgent>()
                : null;
            EnemyVisual wardenVisual = warden != null
                ? warden.GetComponent<EnemyVisual>()
                : null;
            // Disabling the EnemyAgent component stops its Update, so the Warden does not act on
            // its own while the helpers set boss phase 3 and open the weak point.
            if (warden != null)
            {
                warden.enabled = false;
                warden.DevelopmentSetBossPhase(3);
                warden.DevelopmentOpenWeakPoint();
            }

            yield return new WaitForSecondsRealtime(.5f);
            // These baselines make the checks measure this run's hit as a delta. For example, with
            // 4 shatter signals played before, exactly 5 are required afterward.
            int precedingHit = networkWarden?.LastHitSequence ?? 0;
            int precedingShatter = CombatFeedback.WardenPrismShatterSignalsPlayed;
            if (warden != null)
            {
                // The deterministic helper enters the timeout only through the
                // same hostile-damage rules used by gameplay.
                warden.DevelopmentSetVulnerable();
                // The damage is applied from a point 3 units in front of the Warden. It is
                // bracketed by the vulnerable and invulnerable helpers so that only this one hit
                // can land.
                warden.TakeDamage(
                    100f, NetworkDamageKind.Skill, 0,
                    warden.transform.position + warden.transform.forward * 3f);
                warden.DevelopmentSetInvulnerable();
            }

            // The host waits up to 2 s for a newer hit sequence and for replicated poise to reach
            // .001 or below.
            float poiseBreakUntil = Time.realtimeSinceStartup + 2f;
            while (Time.realtimeSinceStartup < poiseBreakUntil
                && (networkWarden == null || networkWarden.LastHitSequence <= precedingHit
                    || networkWarden.ReplicatedPoiseFraction > .001f))
                yield return null;
            bool shatteredWarden = warden != null && networkWarden != null
                && networkWarden.LastHitSequence > precedingHit
                && networkWarden.LastHitPoiseBroken
                && networkWarden.ReplicatedPoiseFraction <= .001f
                && wardenVisual != null
                && wardenVisual.BossCoreShatterActive
                // A delayed legacy/refresh packet must add no duplicate.
                && CombatFeedback.WardenPrismShatterSignalsPlayed
                    == precedingShatter + 1;

            // The core stays shattered for 1 s before poise is recovered. Reform then needs poise
            // of at least .995 plus the reformed visual within 2 s.
            yield return new WaitForSecondsRealtime(1f);
            warden?.DevelopmentRecoverPoise();
            float reformUntil = Time.realtimeSinceStartup + 2f;
            while (Time.realtimeSinceStartup < reformUntil
                && (networkWarden == null || networkWarden.ReplicatedPoiseFraction < .995f
                    || wardenVisual == null || !wardenVisual.BossCoreReformed))
                yield return null;
            bool reformedWarden = networkWarden != null
                && networkWarden.ReplicatedPoiseFraction >= .995f
                && wardenVisual != null
                && wardenVisual.BossCoreReformed;

            // The target is the first spawned player that the host does not own, meaning the other
            // client's player.
            CoopNetworkPlayer downed = null;
            foreach (CoopNetworkPlayer player in CoopNetworkPlayer.ActivePlayers)
            {
                if (player != null && player.IsSpawned && !player.IsOwner)
                {
                    downed = player;
                    break;
                }
            }
            int precedingReassessments = CombatFeedback
                .WardenReassessSignalsPlayed;
            // The player is downed with 12 s of bleedout and revive progress .45. The check below
            // needs progress above .4, so the set value leaves a margin.
            downed?.DevelopmentForceServerDowned();
            downed?.DevelopmentSetServerBleedoutRemaining(12f);
            downed?.DevelopmentSetServerReviveProgress(.45f);
            bool followUpQueued = warden != null && warden.DevelopmentQueueBossRecoveryFollowUp(
                NetworkEnemyAction.BossPrismCage);
            // The host waits up to 3 s for pacing sequence 1 and for at least one party-recovery
            // deferral.
            float deferralUntil = Time.realtimeSinceStartup + 3f;
            while (Time.realtimeSinceStartup < deferralUntil
                && (networkWarden == null || networkWarden.LastBossRecoveryPacingSequence < 1
                    || warden == null || warden.DevelopmentBossPartyRecoveryDeferrals < 1))
                yield return null;
            // The boss action must still be None while the Prism Cage stays queued. In other
            // words, the recovery pause holds the follow-up rather than consuming it.
            bool ownerReassessed = downed != null && downed.IsDowned && downed.ReviveProgress > .4f
                && followUpQueued && warden != null
                && warden.DevelopmentQueuedBossRuneFollowUp
                    == NetworkEnemyAction.BossPrismCage
                && warden.DevelopmentBossAction == NetworkEnemyAction.None
                && networkWarden != null
                && networkWarden.LastBossRecoveryPacingSequence == 1
                && networkWarden.LastBossRecoveryQueuedFollowUpPreserved
                && networkWarden.BossRecoveryPacingVisualActive
                && networkWarden.BossRecoveryPacingVisualPresentations == 1
                && networkWarden.BossRecoveryPacingPrismResponses > 0
                && CombatFeedback.WardenReassessSignalsPlayed == precedingReassessments + 1
                && Mathf.Abs(CombatFeedback.LastWardenReassessSpatialBlend - .86f) < .001f;

            // After 2.8 s in the downed state, the follow-up must still be queued and the pacing
            // visual must still be active.
            yield return new WaitForSecondsRealtime(2.8f);
            bool downedDuringResume = downed != null && downed.IsDowned && warden != null
                && warden.DevelopmentBossAction == NetworkEnemyAction.None
                && warden.DevelopmentQueuedBossRuneFollowUp
                    == NetworkEnemyAction.BossPrismCage
                && networkWarden != null && networkWarden.BossRecoveryPacingVisualActive;
            int precedingResumes = CombatFeedback.WardenResumeSignalsPlayed;
            // The resume baseline is captured first. The revive then triggers the resume, and the
            // host waits up to 2 s for pacing sequence 2.
            downed?.DevelopmentForceServerRevived();
            float resumeUntil = Time.realtimeSinceStartup + 2f;
            while (Time.realtimeSinceStartup < resumeUntil
                && (networkWarden == null || networkWarden.LastBossRecoveryPacingSequence < 2))
                yield return null;

            // resumeAdmit marks when the resume was observed. Both the early-action watch and
            // resumeTime are measured from it.
            float resumeAdmit = Time.realtimeSinceStartup;
            // Unlike the client, the host uses fixed 150 px and 2 px minimums with no mobile
            // variant. It also requires more than .8 s of grace left in both the static and the
            // world timers.
            bool resumeAccepted = downed != null && !downed.IsDowned && networkWarden != null
                && networkWarden.LastBossRecoveryPacingSequence == 2
                && !networkWarden.LastBossRecoveryPacingActive
                && networkWarden.LastBossRecoveryResumeGraceDuration >= 1f
                && NetworkEnemyAgent.BossRecoveryResumeGraceRemaining > .8f
                && networkWarden.BossRecoveryResumeWorldActive
                && networkWarden.BossRecoveryResumeWorldRemaining > .8f
                && BossRecoveryResumeWorldIndicator.Presentations == 1
                && BossRecoveryResumeWorldIndicator.MinimumScreenDiameter >= 150f
                && BossRecoveryResumeWorldIndicator.MinimumLineWidth >= 2f
                && !networkWarden.BossRecoveryPacingVisualActive
                && wardenVisual != null && wardenVisual.BossRecoveryPacingResumes == 1
                && CombatFeedback.WardenResumeSignalsPlayed == precedingResumes + 1
                && Mathf.Abs(CombatFeedback.LastWardenResumeSpatialBlend - .86f) < .001f;
            // This watch stops after 2 s even if grace remains. Any boss action other than None
            // also counts as an early follow-up.
            bool followUpDuringResume = false;
            while (warden != null && warden.DevelopmentBossRecoveryResumeGraceRemaining > .02f
                && Time.realtimeSinceStartup - resumeAdmit < 2f)
            {
                followUpDuringResume |= warden.DevelopmentBossAction != NetworkEnemyAction.None
                    || networkWarden?.DevelopmentPublishedAction
                        == NetworkEnemyAction.BossPrismCage;
                yield return null;
            }

            float followUpUntil = Time.realtimeSinceStartup + 2f;
            while (Time.realtimeSinceStartup < followUpUntil
                && (networkWarden == null || networkWarden.DevelopmentPublishedAction
                    != NetworkEnemyAction.BossPrismCage)) yield return null;
            float resumeTime = Time.realtimeSinceStartup - resumeAdmit;
            // The cage must move from queued to active and be published no sooner than 1.02 s
            // after resumeAdmit. For example, it passes at 1.10 s and fails at .90 s.
            bool followUpTimed = warden != null
                && warden.DevelopmentBossAction == NetworkEnemyAction.BossPrismCage
                && warden.DevelopmentQueuedBossRuneFollowUp == NetworkEnemyAction.None
                && networkWarden != null
                && networkWarden.DevelopmentPublishedAction
                    == NetworkEnemyAction.BossPrismCage
                && resumeTime >= 1.02f;
            yield return new WaitForSecondsRealtime(.75f);
            // The owner-only reason/resume world cue has already cleared while
            // the applicator deliberately preserves follow-up residue. Require
            // a completed singleton and no leftover world mark, not overlap.
            bool residualCleared = networkWarden != null
                && !networkWarden.BossRecoveryResumeWorldActive
                && BossRecoveryResumeWorldIndicator.CompletedPresentations == 1
                && BossRecoveryResumeWorldIndicator.ActiveCount == 0;
            // The run passes only if every phase flag holds and no follow-up started during the
            // resume grace.
            bool smokePassed = pairJoined && shatteredWarden && ownerReassessed && resumeAccepted
                && downedDuringResume && residualCleared && !followUpDuringResume
                && reformedWarden && followUpTimed;
            // The reassess and resume audio counts are logged as deltas from their baselines.
            Debug.Log(string.Format(
                "[NetworkWardenShatterHostSmoke] "
                + "pairJoined={0} connectedAtFinish={1} hit={2} poise={3:0.000} shattered={4} reformed={5} "
                + "recovery=target:{6}/progress:{7:0.00}/sequence:{8}/deferrals:{9}/start:{10}/sustained:{11}/resume:{12}/"
                + "grace:{13:0.00}s/early:{14}/cage:{15:0.00}s/{16}/world:{17}/{18}/"
                + "{19:0}px/{20:0.0}px/{21}/prisms:{22}/"
                + "audio:{23}+{24}@{25:0.00}/{26}/{27} passed={28}",
                pairJoined,
                ConnectedPlayers,
                networkWarden?.LastHitSequence ?? 0,
                networkWarden?.ReplicatedPoiseFraction ?? -1f,
                shatteredWarden,
                reformedWarden,
                downed?.OwnerClientId,
                downed?.ReviveProgress ?? 0f,
                networkWarden?.LastBossRecoveryPacingSequence ?? 0,
                warden?.DevelopmentBossPartyRecoveryDeferrals ?? 0,
                networkWarden?.BossRecoveryPacingVisualPresentations ?? 0,
                downedDuringResume,
                wardenVisual?.BossRecoveryPacingResumes ?? 0,
                networkWarden?.LastBossRecoveryResumeGraceDuration ?? 0f,
                followUpDuringResume,
                resumeTime,
                followUpTimed,
                BossRecoveryResumeWorldIndicator.Presentations,
                BossRecoveryResumeWorldIndicator.CompletedPresentations,
                BossRecoveryResumeWorldIndicator.MinimumScreenDiameter,
                BossRecoveryResumeWorldIndicator.MinimumLineWidth,
                residualCleared,
                networkWarden?.BossRecoveryPacingPrismResponses ?? 0,
                CombatFeedback.WardenReassessSignalsPlayed - precedingReassessments,
                CombatFeedback.WardenResumeSignalsPlayed - precedingResumes,
                CombatFeedback.LastWardenResumeSpatialBlend,
                ownerReassessed, resumeAccepted, smokePassed));
            manager.Shutdown();
            yield return null;
            // A failed host run exits with 31.
            Application.Quit(smokePassed ? 0 : 31);
        }
    }

    /// <summary>
    /// This is a plain mutable snapshot with public fields and no behavior. Nothing in it validates
    /// the values or ties them to one another.
    /// </summary>
    public sealed class NetworkReconnectState
    {
        public string DisplayName;
        public bool WasSessionHost;
        public HeroRoleId Role;
        public float Health;
        public uint BuildCode;
        public Vector3 Position;
        public Quaternion Rotation;
        public float SavedAt;
        public int BlessingSelectionToken;
        public bool PartyReady;
        public bool RematchReady;
        public bool ResultLobbyOnly;
        public bool WasDowned;
        public float DownedTimeRemaining;
        public float DownedDuration;
        public float DownedReviveProgress;
        public float DownedCapturedAt;
        public int ServerAttackDodges;
        public int ResolvedHostileAttackSequence;
        public float ContributionDamage;
        public float ContributionDefense;
        public int ContributionControl;
    }

    internal readonly struct RematchRosterIdentity
    {
        public readonly string DisplayName;
        public readonly HeroRoleId Role;

        public RematchRosterIdentity(string displayName, HeroRoleId role)
        {
            // A null name becomes string.Empty, so instances built through this constructor never
            // hold a null name. A default(RematchRosterIdentity) still has a null DisplayName.
            DisplayName = displayName ?? string.Empty;
            Role = role;
        }
    }
}
