/*
 * On a client, this part of the session launcher checks whether one replicated boss rune volley
 * reached the local player with every sensory result delivered exactly once and in time. If it
 * did, it runs a single late-presentation probe on the boss. ObserveRemoteBossRuneLifecycle copies
 * the boss readings into lastObserved fields on every call, which gives the rest of the class
 * fresh values even when the check fails. It latches the probe through bossRuneLateProbeRun and
 * bossRuneLateProbePassed. The other members are session helpers: command-line smoke arguments,
 * screenshot capture, network prefab and config setup, relay failure handling, client address
 * input and a lobby search guarded by a generation counter.
 */
using System;
using System.Net.Sockets;
using UnityEngine;
using UnityEngine.UI;
using Unity.Collections;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine.SceneManagement;

namespace Bririno.Ascent {
    public partial class NetworkSessionLauncher : MonoBehaviour {

        /// <summary>
        /// Returns true only when the full client contract holds on this call and the late probe
        /// has run and passed. The five out counts come from the chosen boss replica, or stay zero
        /// when none is found.
        /// </summary>
        private bool ObserveRemoteBossRuneLifecycle(
            out int spawned,
            out int resolved,
            out int hits,
            out int dodges,
            out int expirations)
        {
            // The outs are zeroed before the search, so the early false return still hands back
            // defined counts.
            spawned = 0;
            resolved = 0;
            hits = 0;
            dodges = 0;
            expirations = 0;
            NetworkEnemyAgent boss = null;
            // Takes the first matching agent in unsorted order, so if several agents qualify,
            // which one is chosen is not fixed.
            foreach (NetworkEnemyAgent candidate in UnityEngine.Object.FindObjectsByType<NetworkEnemyAgent>(FindObjectsSortMode.None))
            {
                // The IsServer check skips host-side objects, so only client replicas with exactly
                // two distributed rune targets qualify.
                if (candidate != null && !candidate.IsServer && candidate.IsBossEnemy && candidate.RemoteDistributedBossRuneTargets == 2)
                {
                    boss = candidate;
                    break;
                }
            }

            if (boss == null)
                return false;

            // The snapshot is written before any gate is evaluated, so the logged and stored
            // values reflect this frame even when the contract later fails.
            lastObservedBossRuneBossReactions = boss.RemoteBossRuneBossReactions;
            lastObservedBossRuneCoreFlares = boss.RemoteBossRuneCoreFlares;
            lastObservedBossRuneEnergyBackflows = boss.RemoteBossRuneEnergyBackflows;
            lastObservedBossRuneShieldCracks = boss.RemoteBossRuneShieldCracks;
            lastObservedBossRuneReadabilityMask = boss.BossRuneBossReactionReadabilityMask;
            lastObservedBossRuneMinimumDiameter = boss.MinimumBossRuneBossReactionScreenDiameter;
            lastObservedBossRuneMinimumLineWidth = boss.MinimumBossRuneBossReactionLineWidth;
            lastObservedBossRuneMaximumLodScale = boss.MaximumBossRuneBossReactionLodScale;
            lastObservedBossRuneAudioSignals = boss.RemoteBossRuneBossAudioSignals;
            lastObservedBossRuneCoreFlareAudio = boss.RemoteBossRuneCoreFlareAudioSignals;
            lastObservedBossRuneEnergyBackflowAudio = boss.RemoteBossRuneEnergyBackflowAudioSignals;
            lastObservedBossRuneShieldCrackAudio = boss.RemoteBossRuneShieldCrackAudioSignals;
            // World-space distance between the last boss reaction sound position and the boss core
            // VFX position. bossAudioCoreAnchored later requires it to be at most 0.15.
            lastObservedBossRuneAudioCoreError = Vector3.Distance(
                CombatFeedback.LastBossRuneBossReactionPosition,
                boss.BossCoreVfxPosition);
            lastObservedBossRuneSurfaceReactions = boss.RemoteBossRuneSurfaceReactions;
            lastObservedBossRuneSurfaceMask = boss.BossRuneSurfaceReactionMask;
            lastObservedBossRuneSurfaceCoreRenderers = boss.BossRuneSurfaceCoreRendererResponses;
            lastObservedBossRuneSurfaceShellRenderers = boss.BossRuneSurfaceShellRendererResponses;
            lastObservedBossRuneSurfaceEmission = boss.MaximumBossRuneSurfaceEmissionBoost;
            lastObservedBossRuneSurfaceRim = boss.MaximumBossRuneSurfaceRimBoost;
            lastObservedBossRuneSurfaceMaterialsStable = boss.BossRuneSurfaceSharedMaterialsStable;
            lastObservedBossRuneSynchronizedPresentations = boss.RemoteBossRuneSynchronizedPresentations;
            lastObservedBossRunePresentationAge = boss.MaximumBossRunePresentationAge;
            lastObservedBossRunePresentationSkew = boss.MaximumBossRunePresentationSkew;
            lastObservedBossRunePlayerSynchronizedPresentations = boss.RemoteBossRunePlayerSynchronizedPresentations;
            lastObservedBossRuneAuthoredSeekApplications = boss.RemoteBossRuneAuthoredSeekApplications;
            lastObservedBossRunePlayerPresentationSkew = boss.MaximumBossRunePlayerPresentationSkew;
            lastObservedBossRuneAuthoredSeekError = boss.MaximumBossRuneAuthoredSeekError;
            lastObservedBossRuneSocketConvergences = boss.RemoteBossRuneSocketConvergences;
            lastObservedBossRuneSocketConvergenceLateSkips = boss.RemoteBossRuneSocketConvergenceLateSkips;
            lastObservedBossRuneSocketConvergenceSegments = boss.RemoteBossRuneSocketConvergenceSegments;
            lastObservedBossRuneSocketConvergenceRoleMask = boss.RemoteBossRuneSocketConvergenceRoleMask;
            lastObservedBossRuneSocketConvergenceEndpointError = boss.MaximumRemoteBossRuneSocketConvergenceEndpointError;
            // The projectile counts feed the final gate, which expects 4 spawned, 4 resolved, 1
            // hit, 1 dodge and 2 expirations.
            spawned = boss.RemoteRuneProjectilesSpawned;
            resolved = boss.RemoteRuneProjectileResolutions;
            hits = boss.RemoteRuneProjectileHits;
            dodges = boss.RemoteRuneProjectileDodges;
            expirations = boss.RemoteRuneProjectileExpirations;
            string[] commandLineArgs = Environment.GetCommandLineArgs();
            AscentWorldUi worldUi = UnityEngine.Object.FindFirstObjectByType<AscentWorldUi>();
            // True only when the boss is idle and every warning telegraph, lane, indicator and
            // guidance element is gone. A missing world UI counts as having no active guidance.
            bool pressureReadabilityExpired = boss.ActiveAction == NetworkEnemyAction.None
                && EnemyAttackTelegraph.ActiveBossRuneTargetLaneCount == 0
                && EnemyAttackTelegraph.ActiveBossRunePressureLaneCount == 0
                && BossSafeLaneIndicator.ActiveCount == 0
                && BossFissureTargetIndicator.ActiveCount == 0
                && (worldUi == null || worldUi.BossRuneLaneGuidanceActiveCount == 0);
            // Exact, case-sensitive match of a whole argument. It picks the dash branch over the
            // intercept branch in most of the checks below.
            bool activeDashSmoke = Array.IndexOf(commandLineArgs, "-ascentClientDashRuneSmoke") >= 0;
            // Needs exactly one replicated local result and at least one played locally. A hit
            // must have left the Damage haptic. A dodge must be non-intercepted with Medium haptic
            // in dash runs, and intercepted with Heavy haptic otherwise.
            bool localResultMatchesReplicatedOutcomes =
                boss.RemoteLocalBossRuneResults == 1
                && CombatFeedback.LocalBossRuneResultsPlayed > 0
                && ((boss.RemoteLocalBossRuneHits == 1 && CombatFeedback.LastLocalBossRuneResultHaptic == CombatHaptic.Damage)
                    || (boss.RemoteLocalBossRuneDodges == 1 && (activeDashSmoke
                        ? (!CombatFeedback.LastLocalBossRuneResultIntercepted
                            && CombatFeedback.LastLocalBossRuneResultHaptic == CombatHaptic.Medium)
                        : (CombatFeedback.LastLocalBossRuneResultIntercepted
                            && CombatFeedback.LastLocalBossRuneResultHaptic == CombatHaptic.Heavy))));
            // Each channel's hit, dodge and intercept counters must sum to exactly 1. For example,
            // one hit VFX plus one intercept VFX sums to 2 and fails, even if each on its own
            // looks correct.
            bool localFeedbackCommittedOnce = CombatVfx.BossRuneHitResults +
                    CombatVfx.BossRuneDodgeResults +
                    CombatVfx.BossRuneInterceptResults == 1
                && CombatCameraFeedback.BossRuneHitImpulses +
                    CombatCameraFeedback.BossRuneDodgeImpulses +
                    CombatCameraFeedback.BossRuneInterceptImpulses == 1
                && CombatFeedback.LocalBossRuneHitFeedbacks +
                    CombatFeedback.LocalBossRuneDodgeFeedbacks +
                    CombatFeedback.LocalBossRuneInterceptFeedbacks == 1;
            // Chooses the one expected result kind: hit if the replica reports a local hit, else
            // dodge in dash runs, else intercept. It then requires that kind's counter to be 1 on
            // all three channels, with the matching haptic.
            bool localFeedbackIndependentChannels = boss.RemoteLocalBossRuneHits == 1
                ? CombatVfx.BossRuneHitResults == 1
                    && CombatCameraFeedback.BossRuneHitImpulses == 1
                    && CombatFeedback.LocalBossRuneHitFeedbacks == 1
                    && CombatFeedback.LastLocalBossRuneResultHaptic == CombatHaptic.Damage
                : activeDashSmoke
                    ? CombatVfx.BossRuneDodgeResults == 1
                        && CombatCameraFeedback.BossRuneDodgeImpulses == 1
                        && CombatFeedback.LocalBossRuneDodgeFeedbacks == 1
                        && CombatFeedback.LastLocalBossRuneResultHaptic == CombatHaptic.Medium
                    : CombatVfx.BossRuneInterceptResults == 1
                        && CombatCameraFeedback.BossRuneInterceptImpulses == 1
                        && CombatFeedback.LocalBossRuneInterceptFeedbacks == 1
                        && CombatFeedback.LastLocalBossRuneResultHaptic == CombatHaptic.Heavy;
            AscentRuntimeUi runtimeUi = UnityEngine.Object.FindFirstObjectByType<AscentRuntimeUi>();
            // Needs the runtime UI to exist with exactly one banner presentation and a peak alpha
            // of at least 0.75. The banner label must contain the label of the last local result.
            bool localBannerPresentedByPooledUi = runtimeUi != null
                && runtimeUi.BossRuneResultBannerPresentations == 1
                && runtimeUi.MaximumBossRuneResultBannerAlpha >= 0.75f
                && runtimeUi.BossRuneResultBannerLabel.Contains(CombatFeedback.LastLocalBossRuneResultLabel);
            FollowCamera followCamera = UnityEngine.Object.FindFirstObjectByType<FollowCamera>();
            // The replicated layout must have been applied once for three players, and the follow
            // camera must have framed the result once. The camera's peak field of view must reach
            // 54.5 on mobile or 55.5 elsewhere.
            bool localBannerReadabilityOnReplicatedTick = boss.RemoteBossRuneReadabilityLayouts == 1
                && boss.RemoteBossRuneReadabilityPlayers == 3
                && followCamera != null
                && followCamera.BossRuneResultFramingPresentations == 1
                && followCamera.MaximumBossRuneResultFieldOfView >=
                    (Application.isMobilePlatform ? 54.5f : 55.5f);
            // Earliest and latest presentation age across the four local channels. A missing
            // runtime UI contributes 0 to both, which pulls the minimum down to 0.
            float localPresentationFirst = Mathf.Min(
                CombatFeedback.LastLocalBossRuneResultPresentationAge,
                Mathf.Min(
                    CombatCameraFeedback.LastBossRuneResultPresentationAge,
                    Mathf.Min(runtimeUi?.LastBossRuneResultBannerPresentationAge ?? 0f,
                        CombatVfx.LastBossRuneResultPresentationAge)));
            float localPresentationLast = Mathf.Max(
                CombatFeedback.LastLocalBossRuneResultPresentationAge,
                Mathf.Max(
                    CombatCameraFeedback.LastBossRuneResultPresentationAge,
                    Mathf.Max(runtimeUi?.LastBossRuneResultBannerPresentationAge ?? 0f,
                        CombatVfx.LastBossRuneResultPresentationAge)));
            // Stored with the skew so the rest of the class can report them. For example, ages
            // 0.100 and 0.105 give a last age of 0.105 and a skew of 0.005.
            lastObservedLocalBossRunePresentationAge = localPresentationLast;
            lastObservedLocalBossRunePresentationSkew = localPresentationLast - localPresentationFirst;
            // Falls back to 0 when no follow camera exists, which also shifts the framing
            // comparison below.
            lastObservedBossRuneFramingPresentationAge = followCamera?.LastBossRuneResultPresentationAge ?? 0f;
            // Needs one local result, a newest age under 0.45 seconds and a skew of at most 0.01.
            // The camera framing age must be within 0.03 of the newest age. No late skips are
            // allowed on feedback, camera impulse or framing, and a missing camera counts as zero
            // skips.
            bool localBannerPresentedOnceFresh = CombatFeedback.LocalBossRuneResultsPlayed == 1
                && localPresentationLast < 0.45f
                && lastObservedLocalBossRunePresentationSkew <= 0.01f
                && Mathf.Abs(lastObservedBossRuneFramingPresentationAge - localPresentationLast) <= 0.03f
                && CombatFeedback.LocalBossRuneLateResultsSkipped == 0
                && CombatCameraFeedback.BossRuneResultLateImpulsesSkipped == 0
                && (followCamera?.BossRuneResultLatePresentationsSkipped ?? 0) == 0;
            // No VFX seeks are expected when the newest age is at most 0.001, meaning the result
            // was presented with no delay to catch up. Otherwise the expected count is 4 for a
            // hit, 3 for a dash dodge and 5 for an intercept.
            int expectedPostBridgeVfxSeekApplications = localPresentationLast <= 0.001f
                ? 0
                : (boss.RemoteLocalBossRuneHits == 1 ? 4 : (activeDashSmoke ? 3 : 5));
            // The seek error bound of 0.02 is only checked when seeks are expected. The late-skip
            // count must be zero either way.
            bool postBridgeResultVfxSynchronized = CombatVfx.LastBossRuneVfxSeekApplications ==
                    expectedPostBridgeVfxSeekApplications
                && (expectedPostBridgeVfxSeekApplications == 0 ||
                    CombatVfx.LastBossRuneVfxSeekError <= 0.02f)
                && CombatVfx.BossRuneLateResultsSkipped == 0;
            // Uses the same three-way branch as localFeedbackIndependentChannels, so the audio cue
            // and the feedback kind cannot disagree.
            CombatCue expectedResultAudioCue = boss.RemoteLocalBossRuneHits == 1
                ? CombatCue.BossRuneLocalHit
                : (activeDashSmoke ? CombatCue.BossRuneLocalDodge : CombatCue.BossRuneLocalIntercept);
            // Exactly one result sound with the expected cue. Its playback offset must track the
            // presentation age within 0.02, the worst seek error must be at most 0.02, and no
            // sound may be skipped as late.
            bool resultAudioSynchronizedOnce = CombatFeedback.LocalBossRuneResultAudioSignalsPlayed == 1
                && CombatFeedback.LastLocalBossRuneResultAudioCue == expectedResultAudioCue
                && Mathf.Abs(CombatFeedback.LastLocalBossRuneResultAudioPlaybackOffset -
                    CombatFeedback.LastLocalBossRuneResultPresentationAge) <= 0.02f
                && CombatFeedback.MaximumLocalBossRuneResultAudioSeekError <= 0.02f
                && CombatFeedback.LocalBossRuneResultAudioLateSignalsSkipped == 0;
            // Compares the newest local presentation age with the party defeat arbitration window,
            // and this decides which outcome the haptic counters must show.
            bool defeatTakesPriorityForThisResult = localPresentationLast <
                PartyDefeatArbitrationSeconds;
            // There must be exactly one haptic request. Below the window it must have played (1
            // played, 0 late skipped); at or past the window it must have been skipped (0 played,
            // 1 late skipped).
            bool hapticChannelHasBoundaryOwner =
                CombatFeedback.LocalBossRuneResultHapticRequests == 1
                && CombatFeedback.LocalBossRuneResultHapticsPlayed ==
                    (defeatTakesPriorityForThisResult ? 1 : 0)
                && CombatFeedback.LocalBossRuneResultHapticsLateSkipped ==
                    (defeatTakesPriorityForThisResult ? 0 : 1);
            // The expected role mask is 6 in dash runs and 3 otherwise. Trail counts differ the
            // same way: 2 with dash, 3 without.
            int expectedSocketRoleGlyphMask = activeDashSmoke ? 6 : 3;
            bool bossRuneSocketAccentsSynchronized = boss.RemoteBossRuneSocketAccents == 2
                && boss.RemoteBossRuneSocketTrails == (activeDashSmoke ? 2 : 3)
                && boss.RemoteBossRuneRoleGlyphs == 2
                && boss.RemoteBossRuneSocketRoleMask == expectedSocketRoleGlyphMask;
            bool dodgeRecoveryPresented = boss.RemoteBossRuneDodgeRecoveryPresentations > 0;
            // Worked values: with dodge recovery presented, 2 | (1 << 3) = 10; without it, 2 | (1
            // << 2) = 6.
            int expectedContactSocketMask = 2 | (1 << (dodgeRecoveryPresented ? 3 : 2));
            // An afterimage is expected only when recovery was presented and the boss's oldest
            // presentation age stays under 0.13 on mobile or 0.2 elsewhere.
            bool dodgeRecoveryFreshAcrossPayloadJitter = dodgeRecoveryPresented
                && boss.MaximumBossRunePresentationAge < (Application.isMobilePlatform ? 0.13f : 0.2f);
            bool bossRuneContactSocketsSynchronized = boss.RemoteBossRuneContactSockets == 2
                && boss.RemoteBossRuneContactSocketMask == expectedContactSocketMask
                && boss.RemoteBossRuneDodgeAfterimages == (dodgeRecoveryFreshAcrossPayloadJitter ? 1 : 0);
            // The same 6 or 3 split as the glyph role mask, here applied to the socket convergence
            // role mask.
            int dodgeSocketRecoveryMask = activeDashSmoke ? 6 : 3;
            // At 0.22 or above, both convergences must count as late skips with no segments drawn.
            // Below it, both must play with four segments and an endpoint error of at most 0.01,
            // and in dash runs the Nox midpoint clearance must be at least 0.28.
            bool socketConvergenceSubsumed =
                EnemyProjectile.MaximumBossRuneSocketConvergencePresentationAge >= 0.22f;
            bool bossRuneSocketConvergencesSynchronized = boss.RemoteBossRuneSocketConvergences +
                    boss.RemoteBossRuneSocketConvergenceLateSkips == 2
                && boss.RemoteBossRuneSocketConvergenceRoleMask == dodgeSocketRecoveryMask
                && (socketConvergenceSubsumed
                    ? boss.RemoteBossRuneSocketConvergences == 0
                        && boss.RemoteBossRuneSocketConvergenceLateSkips == 2
                        && boss.RemoteBossRuneSocketConvergenceSegments == 0
                    : boss.RemoteBossRuneSocketConvergences == 2
                        && boss.RemoteBossRuneSocketConvergenceLateSkips == 0
                        && boss.RemoteBossRuneSocketConvergenceSegments == 4
                        && boss.MaximumRemoteBossRuneSocketConvergenceEndpointError <= 0.01f
                        && (!activeDashSmoke ||
                            EnemyProjectile.MinimumNoxBossRuneSocketConvergenceMidpointClearance >= 0.28f));
            // Per-camera glyph statistics over heroes that presented role glyphs: the smallest
            // diameter and line width seen, and the largest level-of-detail scale seen.
            int observedGlyphIndependentCameras = 0;
            // Starting at float.MaxValue means no qualifying heroes leaves the minimums at
            // MaxValue, but the count check of exactly two still fails in that case.
            float minimumObservedGlyphDiameter = float.MaxValue;
            float minimumObservedGlyphLineWidth = float.MaxValue;
            float maximumObservedGlyphLodScale = 0f;
            foreach (CoopNetworkPlayer remoteHero in CoopNetworkPlayer.ActivePlayers)
            {
                // Heroes with no glyph presentations are left out, so they neither count as
                // cameras nor lower the minimums.
                if (remoteHero == null || remoteHero.BossRuneRoleGlyphPresentations <= 0)
                    continue;
                observedGlyphIndependentCameras++;
                minimumObservedGlyphDiameter = Mathf.Min(
                    minimumObservedGlyphDiameter,
                    remoteHero.MaximumBossRuneRoleGlyphScreenDiameter);
                minimumObservedGlyphLineWidth = Mathf.Min(
                    minimumObservedGlyphLineWidth,
                    remoteHero.MaximumBossRuneRoleGlyphLineWidth);
                maximumObservedGlyphLodScale = Mathf.Max(
                    maximumObservedGlyphLodScale,
                    remoteHero.MaximumBossRuneRoleGlyphLodScale);
            }
            // Exactly two cameras must have presented glyphs. Both size floors depend on the
            // platform, and the level-of-detail cap of 2.801 allows a little float slack above
            // 2.8.
            bool bossRuneRoleGlyphsReadablePerCamera = observedGlyphIndependentCameras == 2
                && minimumObservedGlyphDiameter >= (Application.isMobilePlatform ? 54f : 50f)
                && minimumObservedGlyphLineWidth >= (Application.isMobilePlatform ? 2.5f : 2.1f)
                && maximumObservedGlyphLodScale <= 2.801f;
            // Dash runs expect one intended hit and one intended dodge. Other runs expect one
            // intended hit and one intercepted dodge. Intercepted hits must be zero either way.
            bool bossRunePayloadSlotsOwnedByShooter = activeDashSmoke
                ? boss.RemoteIntendedBossRuneHits == 1
                    && boss.RemoteIntendedBossRuneDodges == 1
                    && boss.RemoteInterceptedBossRuneHits == 0
                    && boss.RemoteInterceptedBossRuneDodges == 0
                : boss.RemoteIntendedBossRuneHits == 1
                    && boss.RemoteIntendedBossRuneDodges == 0
                    && boss.RemoteInterceptedBossRuneHits == 0
                    && boss.RemoteInterceptedBossRuneDodges == 1;
            // Two authored triggers and one hit stagger. The remaining reaction is a dodge
            // recovery in dash runs or an intercept guard otherwise, never both.
            bool bossRuneContactOwnershipReactionsSynchronized =
                boss.RemoteBossRuneAuthoredReactionTriggers == 2
                && boss.RemoteBossRuneHitStaggerPresentations == 1
                && (activeDashSmoke
                    ? boss.RemoteBossRuneDodgeRecoveryPresentations == 1
                        && boss.RemoteBossRuneInterceptGuardPresentations == 0
                    : boss.RemoteBossRuneDodgeRecoveryPresentations == 0
                        && boss.RemoteBossRuneInterceptGuardPresentations == 1);
            // Two boss reactions: one core flare, plus an energy backflow in dash runs or a shield
            // crack otherwise.
            bool bossConfirmationSynchronized = boss.RemoteBossRuneBossReactions == 2
                && boss.RemoteBossRuneCoreFlares == 1
                && (activeDashSmoke
                    ? boss.RemoteBossRuneEnergyBackflows == 1 && boss.RemoteBossRuneShieldCracks == 0
                    : boss.RemoteBossRuneEnergyBackflows == 0 && boss.RemoteBossRuneShieldCracks == 1);
            // Worked values: 1 | (1 << 1) = 3 in dash runs and 1 | (1 << 2) = 5 otherwise. The
            // same mask is checked again for audio cues and surface reactions, so all three must
            // agree.
            int expectedBossReactionReadabilityMask = 1 | (1 << (activeDashSmoke ? 1 : 2));
            // All size floors are higher on mobile. The level-of-detail cap of 3.401 gives slight
            // float slack above 3.4.
            bool bossReactionReadabilitySynchronized = boss.BossRuneBossReactionReadabilityMask ==
                    expectedBossReactionReadabilityMask
                && boss.MinimumBossRuneBossReactionScreenDiameter >= (Application.isMobilePlatform ? 104f : 90f)
                && boss.MinimumBossRuneBossReactionLineWidth >= (Application.isMobilePlatform ? 2.8f : MigrationBossResidualHazardSeconds)
                && boss.MaximumBossRuneBossReactionLodScale <= 3.401f;
            // Per-kind audio signal counts mirror bossConfirmationSynchronized. Local playback
            // must also have run twice with the expected cue mask and mostly spatial blending,
            // with distance bounds of 2.5 and 26 (each within 0.01), and stay anchored within 0.15
            // of the core.
            bool bossAudioCoreAnchored = boss.RemoteBossRuneBossAudioSignals == 2
                && boss.RemoteBossRuneCoreFlareAudioSignals == 1
                && (activeDashSmoke
                    ? boss.RemoteBossRuneEnergyBackflowAudioSignals == 1
                        && boss.RemoteBossRuneShieldCrackAudioSignals == 0
                    : boss.RemoteBossRuneEnergyBackflowAudioSignals == 0
                        && boss.RemoteBossRuneShieldCrackAudioSignals == 1)
                && CombatFeedback.BossRuneBossReactionSignalsPlayed == 2
                && CombatFeedback.BossRuneBossReactionCueMask == expectedBossReactionReadabilityMask
                && CombatFeedback.LastBossRuneBossReactionSpatialBlend >= 0.939f
                && Mathf.Abs(CombatFeedback.LastBossRuneBossReactionMinDistance - 2.5f) <= 0.01f
                && Mathf.Abs(CombatFeedback.LastBossRuneBossReactionMaxDistance - 26f) <= 0.01f
                && lastObservedBossRuneAudioCoreError <= 0.15f;
            // Shell renderer responses are only required outside dash runs. Core responses,
            // emission and rim floors, and stable shared materials are required in every run.
            bool bossSurfaceReactionsSynchronized = boss.RemoteBossRuneSurfaceReactions == 2
                && boss.BossRuneSurfaceReactionMask == expectedBossReactionReadabilityMask
                && boss.BossRuneSurfaceCoreRendererResponses > 0
                && (activeDashSmoke || boss.BossRuneSurfaceShellRendererResponses > 0)
                && boss.MaximumBossRuneSurfaceEmissionBoost >= 1.4f
                && boss.MaximumBossRuneSurfaceRimBoost >= 0.8f
                && boss.BossRuneSurfaceSharedMaterialsStable;
            // The VFX budget counts as clear only when no replicated projectile visuals remain and
            // every warning has expired.
            bool bossRuneVfxBudgetClear = EnemyProjectile.ActiveReplicatedVisualCount == 0
                && pressureReadabilityExpired;
            // Two synchronized boss presentations, the oldest under 0.45 seconds and skewed by at
            // most 0.01, with no late-skipped sounds or VFX spawns.
            bool bossRuneReactionSynchronized = boss.RemoteBossRuneSynchronizedPresentations == 2
                && boss.MaximumBossRunePresentationAge < 0.45f
                && boss.MaximumBossRunePresentationSkew <= 0.01f
                && CombatFeedback.BossRuneBossReactionLateSignalsSkipped == 0
                && BossRuneBossReactionVfx.LateSpawnsSkipped == 0;
            // Like the local VFX case: no authored seeks when the boss presentations were
            // immediate, otherwise exactly two.
            int expectedPresentationSeekApplications = boss.MaximumBossRunePresentationAge <= 0.001f
                ? 0
                : 2;
            // The seek error bound applies only when seeks are expected. Late role-accent spawns
            // must be zero in every case.
            bool bossRunePlayerSensorySynchronized =
                boss.RemoteBossRunePlayerSynchronizedPresentations == 2
                && boss.RemoteBossRuneAuthoredSeekApplications == expectedPresentationSeekApplications
                && boss.MaximumBossRunePlayerPresentationSkew <= 0.01f
                && (expectedPresentationSeekApplications == 0 || boss.MaximumBossRuneAuthoredSeekError <= 0.02f)
                && BossRuneRoleAccentVfx.LateSpawnsSkipped == 0;
            // The counts describe four projectiles: 1 hit + 1 dodge + 2 expirations = 4 resolved
            // out of 4 spawned, with no slot reuse. Every gate computed above must also pass.
            bool clientSensoryContractRelease = spawned == 4
                && resolved == 4
                && hits == 1
                && dodges == 1
                && expirations == 2
                && boss.RemoteRuneProjectileSlotReuses == 0
                && boss.RemoteBossRuneSlotResults == 4
                && boss.RemoteTargetedBossRuneResults == 2
                && bossRunePayloadSlotsOwnedByShooter
                && bossRuneContactOwnershipReactionsSynchronized
                && bossRuneSocketConvergencesSynchronized
                && bossConfirmationSynchronized
                && bossAudioCoreAnchored
                && bossSurfaceReactionsSynchronized
                && bossRuneReactionSynchronized
                && bossRunePlayerSensorySynchronized
                && CombatVfx.BossRuneElevatedResults == 1
                && bossReactionReadabilitySynchronized
                && bossRuneRoleGlyphsReadablePerCamera
                && bossRuneSocketAccentsSynchronized
                && bossRuneContactSocketsSynchronized
                && localBannerPresentedByPooledUi
                && bossRuneVfxBudgetClear
                && localResultMatchesReplicatedOutcomes
                && localFeedbackCommittedOnce
                && localFeedbackIndependentChannels
                && localBannerReadabilityOnReplicatedTick
                && localBannerPresentedOnceFresh
                && postBridgeResultVfxSynchronized
                && resultAudioSynchronizedOnce
                && hapticChannelHasBoundaryOwner;
            // Logs why the contract is failing only once all four projectiles have resolved. It is
            // throttled to frames divisible by 60, about once a second at 60 frames per second.
            if (!clientSensoryContractRelease && resolved == 4 && Time.frameCount % 60 == 0)
            {
                Debug.Log($"[LocalBossRuneSensoryReadiness] audio={resultAudioSynchronizedOnce}:{CombatFeedback.LocalBossRuneResultAudioSignalsPlayed}:{CombatFeedback.LastLocalBossRuneResultAudioCue}/{expectedResultAudioCue}:{CombatFeedback.LastLocalBossRuneResultAudioPlaybackOffset:F3}/{CombatFeedback.LastLocalBossRuneResultPresentationAge:F3}:{CombatFeedback.MaximumLocalBossRuneResultAudioSeekError:F3}:{CombatFeedback.LocalBossRuneResultAudioLateSignalsSkipped} haptic={hapticChannelHasBoundaryOwner}:{defeatTakesPriorityForThisResult}:{CombatFeedback.LocalBossRuneResultHapticRequests}/{CombatFeedback.LocalBossRuneResultHapticsPlayed}/{CombatFeedback.LocalBossRuneResultHapticsLateSkipped} convergence={bossRuneSocketConvergencesSynchronized}:{socketConvergenceSubsumed}:{EnemyProjectile.MaximumBossRuneSocketConvergencePresentationAge:F3}:{boss.RemoteBossRuneSocketConvergences}/{boss.RemoteBossRuneSocketConvergenceLateSkips}:{boss.RemoteBossRuneSocketConvergenceSegments}:0x{boss.RemoteBossRuneSocketConvergenceRoleMask:X}/{dodgeSocketRecoveryMask:X}:{boss.MaximumRemoteBossRuneSocketConvergenceEndpointError:F3}m gates=assignment:{bossRunePayloadSlotsOwnedByShooter}/character:{bossRuneContactOwnershipReactionsSynchronized}/playerSync:{bossRunePlayerSensorySynchronized}/boss:{bossConfirmationSynchronized}/{bossReactionReadabilitySynchronized}/{bossSurfaceReactionsSynchronized}/{bossRuneReactionSynchronized}/{bossAudioCoreAnchored}/layout:{localBannerReadabilityOnReplicatedTick}/socket:{bossRuneSocketAccentsSynchronized}/{bossRuneContactSocketsSynchronized}/glyph:{bossRuneRoleGlyphsReadablePerCamera}/banner:{localBannerPresentedByPooledUi}/warning:{pressureReadabilityExpired} base={localResultMatchesReplicatedOutcomes}/{localFeedbackCommittedOnce}/{localFeedbackIndependentChannels}/{localBannerPresentedOnceFresh}/{postBridgeResultVfxSynchronized}");
            }
            // Runs the late probe only on the first call where the contract passes. Its outcome
            // and its five out flags go straight into fields.
            if (clientSensoryContractRelease && !bossRuneLateProbeRun)
            {
                // The flag is set before the call, so the probe is not started again on later
                // calls even if this run does not complete.
                bossRuneLateProbeRun = true;
                bossRuneLateProbePassed = boss.DevelopmentProbeLateBossRunePresentation(
                    0.65f,
                    out bossRuneLateSurfaceRejected,
                    out bossRuneLateAudioRejected,
                    out bossRuneLateVfxRejected,
                    out bossRuneLateBudgetStable,
                    out bossRuneLateMaterialsStable);
            }

            // A passed probe is remembered, but the contract itself is re-evaluated on every call,
            // so a later frame can still return false.
            return clientSensoryContractRelease && bossRuneLateProbeRun && bossRuneLateProbePassed;
        }

        /// <summary>
        /// Acts only for the locally owned Nox hero. It sends one dash validation action as soon as
        /// any client-side boss replica has spawned a rune projectile, and returns whether it sent
        /// one.
        /// </summary>
        private static bool TrySendClientDashForRemoteBossRune(CoopNetworkPlayer localPlayer)
        {
            if (localPlayer == null || !localPlayer.IsOwner || localPlayer.RoleId != HeroRoleId.Nox)
                return false;
            foreach (NetworkEnemyAgent enemy in UnityEngine.Object.FindObjectsByType<NetworkEnemyAgent>(
                FindObjectsSortMode.None))
            {
                if (enemy == null || enemy.IsServer || !enemy.IsBossEnemy || enemy.RemoteRuneProjectilesSpawned <= 0)
                    continue;
                localPlayer.SendDashValidationSmokeAction(false);
                return true;
            }

            return false;
        }

        private static string CaptureMobileBossRuneResultFrame()
        {
            // The first non-zero counter wins, checked in the order hit, dodge, intercept. For
            // example, a hit with a dodge also counted produces "Hit" and the file
            // NetworkBossRuneHit.png.
            string resultName = CombatFeedback.LocalBossRuneHitFeedbacks > 0 ? "Hit" :
                CombatFeedback.LocalBossRuneDodgeFeedbacks > 0 ? "Dodge" :
                CombatFeedback.LocalBossRuneInterceptFeedbacks > 0 ? "Intercept" : "Unknown";
            return RequestMobileCombatCapture("NetworkBossRune" + resultName + ".png");
        }

        /// <summary>
        /// Creates the capture folder under the persistent data path if needed and tells the
        /// performance sampler to ignore the next four frames. It requests a screenshot at native
        /// resolution and returns the full path.
        /// </summary>
        private static string RequestMobileCombatCapture(string filename)
        {
            string directory = System.IO.Path.Combine(Application.persistentDataPath, "CombatCaptures");
            System.IO.Directory.CreateDirectory(directory);
            string path = System.IO.Path.Combine(directory, filename);
            FramePerformanceSampler.ExcludeNextCaptureFrames(4);
            ScreenCapture.CaptureScreenshot(path, 1);
            return path;
        }

        /// <summary>
        /// Returns the integer after the first argument that starts with the prefix
        /// (case-insensitive) and parses cleanly. Negative values clamp to 0, and a missing
        /// argument gives 0. For example, with prefix "-n=", "-n=12" gives 12 and "-n=-5" gives 0;
        /// "-n=x" is passed over and a later match can still apply.
        /// </summary>
        private static int SmokeArgumentInt(string prefix)
        {
            foreach (string arg in Environment.GetCommandLineArgs())
                if (arg != null && arg.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
                    int.TryParse(arg.Substring(prefix.Length), out int value))
                    return Mathf.Max(0, value);
            return 0;
        }

        /// <summary>
        /// Builds a readable summary of the network fault-injection arguments, starting from
        /// no-fault defaults. Matching is ordinal and case-sensitive, and a later matching argument
        /// overwrites an earlier one.
        /// </summary>
        private static string SmokeNetworkConditions()
        {
            string motionDelay = "0ms";
            string bleedoutDelay = "0ms";
            string survivalDelay = "0ms";
            string motionDrop = "none";
            string actionDelay = "0ms";
            string actionJitter = "0ms";
            string actionDuplicate = "none";
            string actionReorder = "0ms";
            string actionDrop = "none";
            foreach (string arg in Environment.GetCommandLineArgs())
            {
                // Each value is copied as raw text with a unit or "1:" prefix added. Nothing is
                // parsed, so malformed values appear in the summary unchanged.
                if (arg != null && arg.StartsWith("-ascentNetworkMotionDelayMs=", StringComparison.Ordinal))
                    motionDelay = arg.Substring("-ascentNetworkMotionDelayMs=".Length) + "ms";
                else if (arg != null && arg.StartsWith("-ascentNetworkBleedoutMirrorDelayMs=", StringComparison.Ordinal))
                    bleedoutDelay = arg.Substring("-ascentNetworkBleedoutMirrorDelayMs=".Length) + "ms";
                else if (arg != null && arg.StartsWith("-ascentNetworkSurvivalDelayMs=", StringComparison.Ordinal))
                    survivalDelay = arg.Substring("-ascentNetworkSurvivalDelayMs=".Length) + "ms";
                else if (arg != null && arg.StartsWith("-ascentNetworkMotionDropEvery=", StringComparison.Ordinal))
                    motionDrop = "1:" + arg.Substring("-ascentNetworkMotionDropEvery=".Length);
                else if (arg != null && arg.StartsWith("-ascentNetworkActionDelayMs=", StringComparison.Ordinal))
                    actionDelay = arg.Substring("-ascentNetworkActionDelayMs=".Length) + "ms";
                else if (arg != null && arg.StartsWith("-ascentNetworkActionJitterMs=", StringComparison.Ordinal))
                    actionJitter = arg.Substring("-ascentNetworkActionJitterMs=".Length) + "ms";
                else if (arg != null && arg.StartsWith("-ascentNetworkActionDuplicateEvery=", StringComparison.Ordinal))
                    actionDuplicate = "1:" + arg.Substring("-ascentNetworkActionDuplicateEvery=".Length);
                else if (arg != null && arg.StartsWith("-ascentNetworkActionReorderMs=", StringComparison.Ordinal))
                    actionReorder = arg.Substring("-ascentNetworkActionReorderMs=".Length) + "ms";
                else if (arg != null && arg.StartsWith("-ascentNetworkActionDropCancelEvery=", StringComparison.Ordinal))
                    actionDrop = "1:" + arg.Substring("-ascentNetworkActionDropCancelEvery=".Length);
            }
            // For example, passing only -ascentNetworkActionDelayMs=120 yields
            // "action-delay=120ms" with every other entry at its default.
            return "motion-delay=" + motionDelay + ", downed-mirror-delay=" + bleedoutDelay +
                ", survival-delay=" + survivalDelay + ", motion-drop=" + motionDrop +
                ", action-delay=" + actionDelay + ", action-jitter=" + actionJitter +
                ", action-duplicate=" + actionDuplicate + ", action-reorder=" + actionReorder +
                ", action-drop-cancel=" + actionDrop;
        }

        /// <summary>
        /// Loads the three network prefabs from Resources. If any is missing, it logs and returns
        /// before the network config is touched.
        /// </summary>
        private void ConfigureNetwork() {
            playerPrefab = Resources.Load<GameObject>("Networking/CoopNetworkPlayer");
            enemyPrefab = Resources.Load<GameObject>("Networking/NetworkEnemy");
            expeditionPrefab = Resources.Load<GameObject>("Networking/NetworkExpeditionState");
            if (playerPrefab == null || enemyPrefab == null || expeditionPrefab == null) {
                Debug.LogError("Network prefabs are missing. Run Tools > ASCENT > Networking > Create Network Prefabs.");
                return;
            }
            // An existing config is kept and only the fields below are overwritten on it.
            manager.NetworkConfig ??= new NetworkConfig();
            manager.NetworkConfig.NetworkTransport = transport;
            manager.NetworkConfig.PlayerPrefab = playerPrefab;
            manager.AddNetworkPrefab(enemyPrefab);
            manager.AddNetworkPrefab(expeditionPrefab);
            // Netcode rejects peers whose protocol version differs. The lobby search filter passes
            // the same 69, so both must change together.
            manager.NetworkConfig.ProtocolVersion = 69;
            manager.NetworkConfig.TickRate = 30;
            manager.NetworkConfig.ConnectionApproval = true;
            // The approval callback is assigned only if none is set, so a callback installed
            // elsewhere is not replaced.
            manager.ConnectionApprovalCallback ??= ApproveConnection;
            // Removing each handler before adding it keeps repeated ConfigureNetwork calls from
            // subscribing the same handler twice.
            manager.OnClientConnectedCallback -= OnClientConnected;
            manager.OnClientConnectedCallback += OnClientConnected;
            manager.OnClientDisconnectCallback -= OnClientDisconnected;
            manager.OnClientDisconnectCallback += OnClientDisconnected;
            manager.OnTransportFailure -= OnPrivateRelayFailure;
            manager.OnTransportFailure += OnPrivateRelayFailure;
        }

        private void OnPrivateRelayFailure()
        {
            // Ignored unless the session uses the private relay and the user is not leaving and
            // disconnect recovery is not suppressed.
            if (!UsesPrivateRelay || userLeaving || suppressDisconnectRecovery) return;
            sessionNotice = "INTERNET CONNECTION FAILED · CREATE OR JOIN A NEW ROOM";
            // The return to the local lobby happens in a coroutine on the next frame rather than
            // inside the transport callback.
            StartCoroutine(ReturnToLocalLobbyNextFrame());
        }

        public void SetClientAddress(string address) {
            // Blank input is ignored and the previous address is kept.
            if (string.IsNullOrWhiteSpace(address)) return;
            string normalized = address.Trim();
            // A different address, ignoring case, discards the cached lobby preview and its
            // compatibility error. A change in casing only keeps the preview but still stores the
            // new text.
            if (!string.Equals(ClientAddress, normalized, StringComparison.OrdinalIgnoreCase)) {
                lobbyPreview = default;
                lobbyPreviewCompatibilityError = string.Empty;
            }
            ClientAddress = normalized;
        }

        public void CycleLobbySearchFilter() {
            // Steps to the next filter by its numeric value modulo the number of enum values. For
            // values 0 to n-1, the last one wraps back to 0. It then starts a new search with the
            // new filter.
            lobbyBrowserFilter = (LobbyBrowserFilterMode)(((byte)lobbyBrowserFilter + 1) %
                Enum.GetValues(typeof(LobbyBrowserFilterMode)).Length);
            SearchSteamLobbies();
        }

        public void SearchSteamLobbies() {
            // Returns silently if the platform service cannot search asynchronously, or if a
            // session is running, reconnecting or another platform operation is pending.
            if (!(PlatformServices.Current is IAsyncPlatformLobbySearchService service) ||
                IsRunning || IsReconnecting || platformOperationPending) return;
            bool friends = lobbyBrowserFilter == LobbyBrowserFilterMode.Friends;
            // The filter carries the current app version and the same protocol number as
            // ConfigureNetwork.
            var filter = new PlatformLobbySearchFilter(
                friends,
                true,
                lobbyBrowserFilter == LobbyBrowserFilterMode.Friends ||
                    lobbyBrowserFilter == LobbyBrowserFilterMode.AllCompatible,
                false,
                lobbyBrowserFilter == LobbyBrowserFilterMode.Ascendant,
                ExpeditionDifficultyId.Ascendant,
                Application.version,
                69);
            // Each operation takes a new generation number. A callback whose generation has been
            // overtaken returns without touching the flags or results that belong to the newer
            // operation.
            int generation = ++platformOperationGeneration;
            platformOperationPending = true;
            lobbySearchPending = true;
            sessionNotice = "Steam 방 검색 중";
            service.SearchLobbiesAsync(filter, (success, results, error) => {
                if (generation != platformOperationGeneration) return;
                platformOperationPending = false;
                lobbySearchPending = false;
                // A successful search with null results becomes an empty array, and a failure
                // always does. The notice then reports the count, the no-match text or the
                // formatted error.
                lobbySearchResults = success ? results ?? Array.Empty<PlatformLobbyListing>() :
                    Array.Empty<PlatformLobbyListing>();
                sessionNotice = success ? lobbySearchResults.Length != 0 ?
                    $"방 {lobbySearchResults.Length}개 발견" : "조건에 맞는 방이 없습니다" : FormatPlatformError(error);
            });
        }

        public string LobbySearchResultSummary(int index) {
            // An out-of-range index returns an empty string rather than throwing.
            if (index < 0 || index >= lobbySearchResults.Length) return string.Empty;
            PlatformLobbyListing listing = lobbySearchResults[index];
            PlatformLobbyMetadata metadata = listing.Lobby.Metadata;
            // A blank host display name falls back to a fixed host label. The summary ends with
            // the difficulty, the member count out of the maximum, and the lobby state.
            string host = string.IsNullOrWhiteSpace(listing.HostDisplayName) ? "Steam 방장" : listing.HostDisplayName;
            string source = listing.IsFriendLobby ? "친구 방" : "공개 방";
            string state = LobbyStateDisplayName(metadata.State);
            return $"{source} · {host}  //  {ExpeditionDifficultyCatalog.KoreanName(metadata.Difficulty)} · {metadata.MemberCount}/{listing.Lobby.MaxMembers} · {state}";
        }
    }
}
