/*
 * Drives one automated client run of a networked co-op session from a coroutine. It picks a hero,
 * connects, sends validation actions and local inputs, waits on replicated counters against
 * real-time deadlines, logs each check as a tagged line, and ends the process with
 * Application.Quit and an exit code. Command-line-selected focused modes leave early with their
 * own codes (70, 69, 67, 70, 68), while the full run chains gated stages (initial combat, revive
 * and dodge, reconnect, blessing choice, boss phases, death, rematch, host exit) and quits with 0
 * or 3. Timeouts never abort a stage: a wait loop just ends and the check after it fails.
 */
using System;
using System.Collections;
using UnityEngine;

namespace Bririno.Ascent
{
    public partial class NetworkSessionLauncher : MonoBehaviour
    {
        /// <summary>
        /// Runs as a coroutine. Each yield return null gives up one frame, and every deadline is
        /// measured with Time.realtimeSinceStartup, which ignores Time.timeScale, so a paused or
        /// slowed game still times out on wall-clock time. The outcome is reported only through the
        /// tagged log lines and the process exit code.
        /// </summary>
        private IEnumerator RunClientSmoke()
        {
            // Looked up once before connecting and may be null, which is why the hero selection,
            // blessing and build-code lines below use null-conditional access; later stages look
            // the game object up again as activeGame.
            AscentGame game = FindFirstObjectByType<AscentGame>();
            HeroRoleId role = SmokeClientRole();
            // Read once and reused for the input isolation, the prelude decision and the synergy
            // wait; the adapt-sequence branches further down call BossRuneAdaptSequenceOnlySmoke
            // again instead of reading this local.
            bool focusedSmoke = BossRuneAdaptSequenceOnlySmoke();
            if (focusedSmoke) AscentInputRouter.DevelopmentIsolateFocusedSmokeHardware();
            // Cleared before connecting so a value left from an earlier run cannot end the
            // host-ready wait in the focused adapt-sequence finish; only a change made after this
            // point can end that wait early.
            developmentFocusedHostReady = false;
            // Probed before any networking starts; its result is only folded into initialPassed
            // much later, so a failure here is logged but does not stop the run.
            bool locomotionFilterPassed = CoopNetworkPlayer.DevelopmentProbeVisualLocomotionFilter();
            Debug.Log($"[NetworkVisualLocomotionFilterSmoke] role={role} passed={locomotionFilterPassed}");
            // Hero selection and the RiftEdge blessing are applied locally before the build code
            // is packed, so buildCode includes that blessing; it is later compared with the
            // replicated owner's BuildCode both after connecting and after the reconnect.
            game?.SelectHero(role, 0f, 0.5f);
            game?.Player?.ApplyBlessing(BlessingCatalog.Get(BlessingId.RiftEdge));
            // With no local player the build code is 0u, and the later role/build comparisons then
            // expect a replicated build code of 0.
            uint buildCode = game?.Player == null ? 0u : NetworkHeroBuildCodec.Pack(game.Player.BlessingStacks);
            if (BossRuneAdaptSequenceOnlySmoke())
                Debug.Log(
                    $"[SmokePartyPreparationClient] expected={role} actual={game?.Player?.Role?.Id} build={buildCode} choosing={game?.ChoosingHero}");
            SetClientAddress(SmokeClientAddress());
            StartClient();
            // Waits up to 25 s for five conditions together: client mode, a spawned local player
            // object, a NetworkEnemyAgent in the scene, an active expedition state, and at least
            // one remote snapshot. If the deadline passes the coroutine carries on, and the later
            // checks record the failure.
            float connectUntil = Time.realtimeSinceStartup + 25f;
            while (Time.realtimeSinceStartup < connectUntil &&
                   (!IsClient || manager.LocalClient?.PlayerObject == null ||
                    FindFirstObjectByType<NetworkEnemyAgent>() == null ||
                    NetworkExpeditionState.Active == null || NetworkExpeditionState.Active.RemoteSnapshotsReceived == 0))
            {
                yield return null;
            }

            // Looked up again after the wait; if no agent appeared, enemy is null and every later
            // enemy check evaluates false or logs a default value through the null-conditional
            // operators.
            NetworkEnemyAgent enemy = FindFirstObjectByType<NetworkEnemyAgent>();
            // Applies 5 damage locally through EnemyAgent with sequence 0 and a zero vector, then
            // asks the network agent to send its validation requests; the replication loop below
            // then waits for the replicated health fraction to drop under 0.999.
            enemy?.GetComponent<EnemyAgent>()?.TakeDamage(5f, NetworkDamageKind.Basic, 0, default(Vector3));
            enemy?.SendCombatValidationSmokeRequests();
            // Bram intercept mode: the run ends inside this block with exit code 0 or 70, so none
            // of the later stages run in this mode.
            if (BramRuneInterceptOnlySmoke())
            {
                // Waits up to 4 s for four remote rune projectile resolutions, and stops at once
                // if the enemy reference is lost.
                float interceptUntil = Time.realtimeSinceStartup + 4f;
                while (Time.realtimeSinceStartup < interceptUntil && enemy != null &&
                       enemy.RemoteRuneProjectileResolutions < 4)
                {
                    yield return null;
                }

                // Takes the first active Bram player found, owned by this client or not; with no
                // Bram the contact error below becomes float.MaxValue, so bramGuardPassed fails on
                // the 0.12 m limit.
                CoopNetworkPlayer bramPlayer = null;
                foreach (CoopNetworkPlayer candidate in CoopNetworkPlayer.ActivePlayers)
                {
                    if (candidate != null && candidate.RoleId == HeroRoleId.Bram)
                    {
                        bramPlayer = candidate;
                        break;
                    }
                }

                // Distance between the last recorded rune contact point and the point the
                // intercept guard reaction resolves to now; for example positions 0.05 m apart
                // pass the 0.12 m limit and 0.2 m apart fail it.
                float bramContactError = bramPlayer == null
                    ? float.MaxValue
                    : Vector3.Distance(bramPlayer.LastBossRuneContactPosition,
                        bramPlayer.GetBossRuneContactPosition(BossRuneCharacterReaction.InterceptGuard));
                // Expects exactly four projectiles spawned and resolved, split into two hits, no
                // dodges and two expirations, with no replicated projectile visual still active.
                bool lifecyclePassed = enemy != null && enemy.RemoteRuneProjectilesSpawned == 4 &&
                                       enemy.RemoteRuneProjectileResolutions == 4 &&
                                       enemy.RemoteRuneProjectileHits == 2 && enemy.RemoteRuneProjectileDodges == 0 &&
                                       enemy.RemoteRuneProjectileExpirations == 2 &&
                                       EnemyProjectile.ActiveReplicatedVisualCount == 0;
                // Expects one intended hit and one intercepted hit, and no intercepted dodge.
                bool assignmentsPassed = enemy != null && enemy.RemoteIntendedBossRuneHits == 1 &&
                                         enemy.RemoteInterceptedBossRuneHits == 1 &&
                                         enemy.RemoteInterceptedBossRuneDodges == 0;
                // Impact holds and late skips are summed, so two contacts pass as 2+0, 1+1 or 0+2;
                // the contact socket mask must equal 6 exactly, not merely contain those bits, and
                // no dodge afterimage or dodge recovery may appear.
                bool reactionsPassed = enemy != null && enemy.RemoteBossRuneHitStaggerPresentations == 1 &&
                                       enemy.RemoteBossRuneInterceptGuardPresentations == 1 &&
                                       enemy.RemoteBossRuneDodgeRecoveryPresentations == 0 &&
                                       enemy.RemoteBossRuneAuthoredReactionTriggers == 2 &&
                                       enemy.RemoteBossRuneContactSockets == 2 &&
                                       enemy.RemoteBossRuneContactSocketMask == 6 &&
                                       enemy.RemoteBossRuneDodgeAfterimages == 0 &&
                                       enemy.RemoteBossRuneImpactHolds + enemy.RemoteBossRuneImpactHoldLateSkips == 2;
                // Each of the two contacts may be played, skipped as late or suppressed as a
                // duplicate, as long as the three counts sum to 2; the role mask must be exactly
                // 3, socket error at most 0.01 m, spatial blend at least 0.919 and seek error at
                // most 0.02.
                bool audioPassed = enemy != null && enemy.RemoteBossRuneContactAudioSignals +
                    enemy.RemoteBossRuneContactAudioLateSkips +
                    enemy.RemoteBossRuneContactAudioDuplicateSuppressions == 2 &&
                    enemy.RemoteBossRuneContactAudioRoleMask == 3 &&
                    enemy.MaximumRemoteBossRuneContactAudioSocketError <= 0.01f &&
                    CombatFeedback.LastBossRuneContactAudioSpatialBlend >= 0.919f &&
                    CombatFeedback.MaximumBossRuneContactAudioSeekError <= 0.02f;
                // The sum term plus the exact Convergences == 2 term together force zero late
                // skips: with 2 convergences the sum reaches 2 only when late skips are 0. Four
                // segments, role mask 3 and endpoint error within 0.01 m are also required.
                bool convergencePassed = enemy != null &&
                                         enemy.RemoteBossRuneSocketConvergences +
                                         enemy.RemoteBossRuneSocketConvergenceLateSkips == 2 &&
                                         enemy.RemoteBossRuneSocketConvergences == 2 &&
                                         enemy.RemoteBossRuneSocketConvergenceSegments == 4 &&
                                         enemy.RemoteBossRuneSocketConvergenceRoleMask == 3 &&
                                         enemy.MaximumRemoteBossRuneSocketConvergenceEndpointError <= 0.01f;
                // Bram's guard check needs Guard as the last contact socket, at least one guard
                // impact presentation and a contact error of at most 0.12 m.
                bool bramGuardPassed = bramPlayer != null &&
                                       bramPlayer.LastBossRuneContactSocket == BossRuneContactSocket.Guard &&
                                       bramPlayer.BramGuardImpactPresentations >= 1 && bramContactError <= 0.12f;
                bool interceptPassed = lifecyclePassed && assignmentsPassed && reactionsPassed && audioPassed &&
                                       convergencePassed && bramGuardPassed;
                // Extra audit when the original-rune callback flag is set: a Bram client expects
                // no callbacks and other roles one, with two readout observations per callback.
                // For example a Lumi client waits up to 1 s for 2 observations, while a Bram
                // client skips the wait because 0 < 0 is false.
                if (NetworkEnemyAgent.DevelopmentOriginalRuneCallbackSmoke)
                {
                    int expectedCallbacks = role == HeroRoleId.Bram ? 0 : 1;
                    float callbackUntil = Time.realtimeSinceStartup + 1f;
                    while (Time.realtimeSinceStartup < callbackUntil &&
                           enemy != null && enemy.DevelopmentOriginalRuneReadoutObservations < expectedCallbacks * 2)
                        yield return null;
                    // The cast gives null when the current platform service is not a
                    // LocalPlatformService; isolated is then false and the audit fails.
                    var platform = PlatformServices.Current as LocalPlatformService;
                    bool readoutReady = enemy != null && enemy.DevelopmentOriginalRuneCallbacks == expectedCallbacks &&
                                        enemy.DevelopmentOriginalRuneReadoutObservations == expectedCallbacks * 2 &&
                                        enemy.DevelopmentOriginalRuneReadoutFailures == 0;
                    bool isolated = platform != null && platform.DevelopmentPreferencesIsolated &&
                                    platform.DevelopmentPreferenceBackingCalls == 0;
                    // Folded into the intercept result so the exit code reflects the audit as
                    // well.
                    interceptPassed &= readoutReady && isolated;
                    Debug.Log(
                        $"[OriginalRuneClientAudit] role={role} callbacks={enemy?.DevelopmentOriginalRuneCallbacks}/{expectedCallbacks} observations={enemy?.DevelopmentOriginalRuneReadoutObservations}/{expectedCallbacks * 2} failures={enemy?.DevelopmentOriginalRuneReadoutFailures} readoutReady={readoutReady} isolated={isolated} backingCalls={platform?.DevelopmentPreferenceBackingCalls} passed={readoutReady && isolated} loopback=True");
                }

                Debug.Log(
                    $"[ClientBramBossRuneInterceptSmoke] role={role} lifecycle={enemy?.RemoteRuneProjectilesSpawned ?? 0}/{enemy?.RemoteRuneProjectileResolutions ?? 0}:{enemy?.RemoteRuneProjectileHits ?? 0}/{enemy?.RemoteRuneProjectileDodges ?? 0}/{enemy?.RemoteRuneProjectileExpirations ?? 0}/active:{EnemyProjectile.ActiveReplicatedVisualCount} assignments={enemy?.RemoteIntendedBossRuneHits ?? 0}/{enemy?.RemoteInterceptedBossRuneHits ?? 0}/{enemy?.RemoteInterceptedBossRuneDodges ?? 0} reactions={enemy?.RemoteBossRuneHitStaggerPresentations ?? 0}/{enemy?.RemoteBossRuneInterceptGuardPresentations ?? 0}/{enemy?.RemoteBossRuneDodgeRecoveryPresentations ?? 0}/authored:{enemy?.RemoteBossRuneAuthoredReactionTriggers ?? 0} contacts={enemy?.RemoteBossRuneContactSockets ?? 0}/mask:0x{enemy?.RemoteBossRuneContactSocketMask ?? 0:X}/afterimages:{enemy?.RemoteBossRuneDodgeAfterimages ?? 0} holds={enemy?.RemoteBossRuneImpactHolds ?? 0}/late:{enemy?.RemoteBossRuneImpactHoldLateSkips ?? 0} audio={enemy?.RemoteBossRuneContactAudioSignals ?? 0}/{enemy?.RemoteBossRuneContactAudioLateSkips ?? 0}/{enemy?.RemoteBossRuneContactAudioDuplicateSuppressions ?? 0}:roles:0x{enemy?.RemoteBossRuneContactAudioRoleMask ?? 0:X}/error:{enemy?.MaximumRemoteBossRuneContactAudioSocketError ?? -1f:0.000}m/spatial:{CombatFeedback.LastBossRuneContactAudioSpatialBlend:0.00}/seek:{CombatFeedback.MaximumBossRuneContactAudioSeekError:0.000} convergence={enemy?.RemoteBossRuneSocketConvergences ?? 0}/{enemy?.RemoteBossRuneSocketConvergenceLateSkips ?? 0}:segments:{enemy?.RemoteBossRuneSocketConvergenceSegments ?? 0}/roles:0x{enemy?.RemoteBossRuneSocketConvergenceRoleMask ?? 0:X}/error:{enemy?.MaximumRemoteBossRuneSocketConvergenceEndpointError ?? -1f:0.000}m bram={bramPlayer?.LastBossRuneContactSocket}/guardVfx:{bramPlayer?.BramGuardImpactPresentations ?? 0}/error:{bramContactError:0.000}m passed={interceptPassed}");
                // A fixed 3 s real-time pause; the banner check and the shutdown come after it.
                yield return new WaitForSecondsRealtime(3f);
                if (NetworkEnemyAgent.DevelopmentRuneBannerLifetimeTrace)
                {
                    // Same role split as the callback audit: 0 banner completions for Bram and 1
                    // for other roles, with no failures. If enemy is null the nullable comparison
                    // is false and the second operand is never evaluated.
                    int expectedBannerCompletions = role == HeroRoleId.Bram ? 0 : 1;
                    bool bannerPassed = enemy?.DevelopmentRuneBannerLifetimeCompletions == expectedBannerCompletions &&
                                        enemy.DevelopmentRuneBannerLifetimeFailures == 0;
                    Debug.Log(
                        $"[OriginalRuneBannerClientAudit] role={role} completed={enemy?.DevelopmentRuneBannerLifetimeCompletions}/{expectedBannerCompletions} failures={enemy?.DevelopmentRuneBannerLifetimeFailures} actorAlive={enemy != null} passed={bannerPassed} originalWaitSeconds=3 managedCompletion=True readOnly=True");
                    interceptPassed &= bannerPassed;
                }

                // Every Shutdown in this method is preceded by raising suppressDisconnectRecovery;
                // the flag is cleared again only after the deliberate reconnect further down. The
                // single yield lets one frame pass before Application.Quit.
                suppressDisconnectRecovery = true;
                if (IsRunning) manager.Shutdown();
                yield return null;
                // Exit code 70 is shared with the rune-lifecycle-only mode, so the log tag, not
                // the code, tells those two failures apart.
                Application.Quit(interceptPassed ? 0 : 70);
                yield break;
            }

            // Waits up to 3 s for the first replicated hit and for the local player's role and
            // build code to match what was chosen before connecting. The same conditions are
            // checked again in initialPassed, so leaving on timeout only postpones the failure.
            float replicationUntil = Time.realtimeSinceStartup + 3f;
            while (Time.realtimeSinceStartup < replicationUntil && enemy != null)
            {
                CoopNetworkPlayer localPlayer =
                    manager.LocalClient?.PlayerObject?.GetComponent<CoopNetworkPlayer>();
                if (enemy.ReplicatedHealthFraction < 0.999f && enemy.RemoteActionsReceived > 0 &&
                    enemy.LastHitSequence > 0 && enemy.LastHitSurface != 0 &&
                    localPlayer?.RoleId == role && localPlayer.BuildCode == buildCode)
                    break;

                yield return null;
            }

            // Looked up again after connecting, separately from game; this instance is used for
            // every later check and for positioning the hero.
            AscentGame activeGame = FindFirstObjectByType<AscentGame>();
            CoopNetworkPlayer owner = manager.LocalClient?.PlayerObject?.GetComponent<CoopNetworkPlayer>();
            // These results default to true and are overwritten only inside the prelude; when a
            // focused run skips the prelude they stay true and cannot make overallPassed fail.
            bool skillWindupPassed = true;
            bool skillWindupLifecycle = true;
            bool directionalPassed = true;
            bool dashPassed = true;
            bool dashLifecycle = true;
            bool attackPassed = true;
            bool attackLifecycle = true;
            CoopNetworkPlayer skillRemote = null;
            CoopNetworkPlayer dashRemote = null;
            CoopNetworkPlayer attackRemote = null;
            bool skillReleasePassed = true;
            bool skillReleaseLifecycle = true;
            // Baselines of the prism sweep arrival and safety-lost counters are taken before the
            // focused route moves the player; the adapt-sequence checks later require exact
            // deltas, e.g. an arrival VFX count of 5 here must read 7 afterwards.
            int arrivalVfxBaseline = CombatVfx.PrismSweepSafeArrivalPresentations;
            int arrivalSignalBaseline = CombatFeedback.PrismSweepSafeArrivalSignalsPlayed;
            int arrivalHapticBaseline = CombatFeedback.PrismSweepSafeArrivalHapticRequests;
            int lostVfxBaseline = CombatVfx.PrismSweepSafetyLostPresentations;
            int lostSignalBaseline = CombatFeedback.PrismSweepSafetyLostSignalsPlayed;
            int lostHapticBaseline = CombatFeedback.PrismSweepSafetyLostHapticRequests;
            AscentWorldUi worldUi = FindFirstObjectByType<AscentWorldUi>();
            // HUD baselines fall back to 0 when no world UI exists; lostHudPassed then fails on
            // worldUi being null anyway.
            int lostHudPresentationBaseline = worldUi?.BossPrismSweepSafetyLostHudPresentations ?? 0;
            int lostHudReleaseBaseline = worldUi?.BossPrismSweepSafetyLostHudReleases ?? 0;
            // In the adapt-sequence mode the local hero is placed at a role-specific start
            // position near the enemy, and a separate coroutine moves it into sweep safety while
            // the rest of this method keeps running.
            if (BossRuneAdaptSequenceOnlySmoke() && activeGame != null && enemy != null)
            {
                activeGame.DevelopmentPrepareNetworkInput(role);
                if (activeGame.Player != null)
                    activeGame.Player.transform.position = PersonalSweepRouteSmokePosition(enemy.transform.position, role);
                StartCoroutine(DevelopmentMoveLocalPlayerIntoSweepSafety(activeGame));
            }

            // A focused run skips the general prelude unless the exact argument
            // -ascentSmokeIncludeGeneralClientPrelude is present, since Array.IndexOf needs a
            // whole-argument match; a non-focused run always includes it.
            bool includePrelude = !focusedSmoke || Array.IndexOf(Environment.GetCommandLineArgs(),
                "-ascentSmokeIncludeGeneralClientPrelude") >= 0;
            if (focusedSmoke) Debug.Log($"[FocusedClientPrelude] role={role} isolated={!includePrelude}");
            if (includePrelude)
            {
                // The hero is placed at the enemy position plus (±1.2, 0, −1.6), +1.2 for Nox and
                // −1.2 for other roles, and turned along −offset, straight at the enemy; the
                // offset is sqrt(1.44 + 2.56) = 2 m long. A 0.25 s real-time pause follows before
                // the attack is sent.
                if (activeGame?.Player != null && enemy != null)
                {
                    float side = role == HeroRoleId.Nox ? 1f : -1f;
                    Vector3 offset = new Vector3(side * 1.2f, 0f, -1.6f);
                    activeGame.Player.transform.position = enemy.transform.position + offset;
                    activeGame.Player.transform.forward = (-offset).normalized;
                    yield return new WaitForSecondsRealtime(0.25f);
                }

                // The send yields the action's sequence, or −1 when there is no owner; the damage
                // packet routed below carries this sequence and is skipped when it is negative.
                int attackSequence = owner?.SendAttackValidationSmokeAction() ?? -1;
                float attackUntil = Time.realtimeSinceStartup + 2f;
                // Scans for up to 2 s for the first player not owned by this client that has
                // presented at least one replicated attack; all attack checks then read only that
                // player.
                while (Time.realtimeSinceStartup < attackUntil)
                {
                    foreach (CoopNetworkPlayer attackCandidate in CoopNetworkPlayer.ActivePlayers)
                    {
                        if (attackCandidate != null && !attackCandidate.IsOwner &&
                            attackCandidate.RemoteAttackPresentations > 0)
                        {
                            attackRemote = attackCandidate;
                            break;
                        }
                    }

                    if (attackRemote != null) break;
                    yield return null;
                }

                // With no remote player the age is float.MaxValue and the lifecycle false, so the
                // < 0.5 s term and the lifecycle term both fail.
                float attackAge = attackRemote?.MaximumRemoteAttackPresentationAge ?? float.MaxValue;
                attackLifecycle = attackRemote?.DevelopmentProbeAttackPresentationLifecycle() ?? false;
                // (RemoteAttackComboMask & 7) == 7 needs all three low bits set, e.g. 0xF passes
                // and 0x5 fails; exactly one late skip is required, not at most one.
                attackPassed = attackRemote != null && attackRemote.RemoteAttackPresentations >= 5 &&
                               attackRemote.RemoteAttackLateSkips == 1 &&
                               attackRemote.RemoteAttackTimelineSeeks >= 3 &&
                               (attackRemote.RemoteAttackComboMask & 7) == 7 && attackAge < 0.5f &&
                               attackLifecycle;
                Debug.Log(
                    $"[NetworkAttackPresentationClientSmoke] remote={attackRemote?.RoleId} presentations={attackRemote?.RemoteAttackPresentations ?? 0} combos=0x{attackRemote?.RemoteAttackComboMask ?? 0:X} seeks={attackRemote?.RemoteAttackTimelineSeeks ?? 0} late={attackRemote?.RemoteAttackLateSkips ?? 0} noxBasic={attackRemote?.RemoteNoxBasicProjectilesSpawned ?? 0}/late:{attackRemote?.RemoteNoxBasicProjectileLateSkips ?? 0} networkAge={attackAge:0.000}s lifecycle={attackLifecycle} passed={attackPassed}");
                if (attackSequence >= 0 && enemy != null)
                {
                    // The routed damage kind depends on the role: Nox uses BasicProjectile, Bram
                    // Secondary with the enemy's position as hit point, and other roles Basic with
                    // a zero vector. The packet always carries 1 damage and the attack sequence.
                    NetworkDamageKind damageKind = role == HeroRoleId.Nox ? NetworkDamageKind.BasicProjectile :
                        role == HeroRoleId.Bram ? NetworkDamageKind.Secondary : NetworkDamageKind.Basic;
                    Vector3 hitPoint = role == HeroRoleId.Bram ? enemy.transform.position : default;
                    enemy.DevelopmentRouteDamagePacket(1f, damageKind, attackSequence, 0d, hitPoint);
                }

                // A 0.35 s gap separates the attack from the dash; this dash is sent with true,
                // while the later dodge check sends one with false.
                yield return new WaitForSecondsRealtime(0.35f);
                owner?.SendDashValidationSmokeAction(true);
                float dashUntil = Time.realtimeSinceStartup + 2f;
                while (Time.realtimeSinceStartup < dashUntil)
                {
                    foreach (CoopNetworkPlayer dashCandidate in CoopNetworkPlayer.ActivePlayers)
                    {
                        if (dashCandidate != null && !dashCandidate.IsOwner && dashCandidate.RemoteDashPresentations > 0)
                        {
                            dashRemote = dashCandidate;
                            break;
                        }
                    }

                    if (dashRemote != null) break;
                    yield return null;
                }

                // Same fallbacks as the attack check: no remote player means an age of
                // float.MaxValue and a false lifecycle.
                float dashAge = dashRemote?.MaximumRemoteDashPresentationAge ?? float.MaxValue;
                dashLifecycle = dashRemote?.DevelopmentProbeDashPresentationLifecycle() ?? false;
                // Dash needs at least 3 presentations, 2 afterimages and 2 cancels, exactly one
                // late skip, at least one timeline seek, a network age under 0.5 s and the
                // lifecycle probe.
                dashPassed = dashRemote != null && dashRemote.RemoteDashPresentations >= 3 &&
                             dashRemote.RemoteDashAfterimages >= 2 &&
                             dashRemote.RemoteDashCancelPresentations >= 2 && dashRemote.RemoteDashLateSkips == 1 &&
                             dashRemote.RemoteDashTimelineSeeks >= 1 && dashAge < 0.5f && dashLifecycle;
                Debug.Log(
                    $"[NetworkDashPresentationClientSmoke] remote={dashRemote?.RoleId} presentations={dashRemote?.RemoteDashPresentations ?? 0} afterimages={dashRemote?.RemoteDashAfterimages ?? 0} cancels={dashRemote?.RemoteDashCancelPresentations ?? 0} seeks={dashRemote?.RemoteDashTimelineSeeks ?? 0} late={dashRemote?.RemoteDashLateSkips ?? 0} networkAge={dashAge:0.000}s lifecycle={dashLifecycle} passed={dashPassed}");
                // The skill is sent and 0.65 s pass before any damage packet is routed for it.
                int skillSequence = owner?.SendSkillValidationSmokeAction() ?? -1;
                yield return new WaitForSecondsRealtime(0.65f);
                // Only this branch computes real damage, from NetworkCombatRules with the owner's
                // build code (0u with no owner), and it sends no synergy request. Bram routes 1
                // damage, waits 0.05 s, then sends the synergy request; other roles, and Nox when
                // the sequence is negative or the enemy missing, only send the synergy request.
                if (role == HeroRoleId.Nox && skillSequence >= 0 && enemy != null)
                {
                    float noxSkillDamage = NetworkCombatRules.Damage(HeroRoleId.Nox, owner?.BuildCode ?? 0u,
                        NetworkDamageKind.SkillProjectile, 0);
                    enemy.DevelopmentRouteDamagePacket(noxSkillDamage, NetworkDamageKind.SkillProjectile, skillSequence,
                        0d, default(Vector3));
                }
                else
                {
                    if (role == HeroRoleId.Bram && skillSequence >= 0 && enemy != null)
                    {
                        enemy.DevelopmentRouteDamagePacket(1f, NetworkDamageKind.SkillProjectile, skillSequence, 0d,
                            default(Vector3));
                        yield return new WaitForSecondsRealtime(0.05f);
                    }

                    enemy?.SendRoleSynergyValidationSmokeRequest(skillSequence);
                }

                // Both flags are set to false right before the search, so a missing remote player
                // counts as a failure here, unlike the true defaults that apply when the prelude
                // is skipped.
                skillWindupPassed = false;
                skillWindupLifecycle = false;
                float skillUntil = Time.realtimeSinceStartup + 2f;
                while (Time.realtimeSinceStartup < skillUntil)
                {
                    foreach (CoopNetworkPlayer skillCandidate in CoopNetworkPlayer.ActivePlayers)
                    {
                        // The remote must show both a windup and a release presentation; a player
                        // with only one of them keeps the search going.
                        if (skillCandidate != null && !skillCandidate.IsOwner &&
                            skillCandidate.RemoteSkillWindupPresentations > 0 &&
                            skillCandidate.RemoteSkillReleasePresentations > 0)
                        {
                            skillRemote = skillCandidate;
                            break;
                        }
                    }

                    if (skillRemote != null) break;
                    yield return null;
                }

                // The windup age limit is the role's windup time plus 0.1 s, e.g. a 0.5 s windup
                // must be presented with a maximum age under 0.6 s; release age must stay under 1
                // s.
                skillWindupPassed = skillRemote != null &&
                                    skillRemote.MaximumRemoteSkillWindupAge < RoleSkillTiming.Windup(skillRemote.RoleId) + .1f;
                skillWindupLifecycle = skillRemote?.DevelopmentProbeSkillPresentationLifecycle() ?? false;
                skillReleasePassed = skillRemote != null && skillRemote.RemoteSkillReleasePresentations > 0 &&
                                     skillRemote.MaximumRemoteSkillReleaseAge < 1f;
                skillReleaseLifecycle = skillRemote?.DevelopmentProbeSkillReleaseLifecycle() ?? false;
                bool directionalLifecycle = skillRemote?.DevelopmentProbeRemoteDirectionalAction() ?? false;
                // Uses the same remote player as the skill checks; alignment must exceed 0.999,
                // more than one directional presentation is needed, and locomotion must have been
                // interrupted at least once.
                directionalPassed = skillRemote != null && skillRemote.RemoteDirectionalActionPresentations > 1 &&
                                    skillRemote.RemoteActionLocomotionInterruptions > 0 &&
                                    skillRemote.MinimumRemoteActionDirectionAlignment > .999f && directionalLifecycle;
                Debug.Log(
                    $"[NetworkSkillWindupClientSmoke] remote={skillRemote?.RoleId} presentations={skillRemote?.RemoteSkillWindupPresentations ?? 0} seeks={skillRemote?.RemoteSkillWindupTimelineSeeks ?? 0} late={skillRemote?.RemoteSkillWindupLateSkipped ?? 0} cancels={skillRemote?.RemoteSkillWindupCancellations ?? 0} age={skillRemote?.MaximumRemoteSkillWindupAge ?? 0:0.000}s lifecycle={skillWindupLifecycle} passed={skillWindupPassed && skillWindupLifecycle}");
                Debug.Log(
                    $"[NetworkSkillReleaseClientSmoke] remote={skillRemote?.RoleId} presentations={skillRemote?.RemoteSkillReleasePresentations ?? 0} seeks={skillRemote?.RemoteSkillReleaseTimelineSeeks ?? 0} late={skillRemote?.RemoteSkillReleaseLateSkipped ?? 0} roleMask=0x{skillRemote?.RemoteSkillReleaseRoleMask ?? 0:X} noxProjectiles={skillRemote?.RemoteNoxProjectilesSpawned ?? 0} lifecycle={skillReleaseLifecycle} passed={skillReleasePassed && skillReleaseLifecycle}");
                Debug.Log(
                    $"[NetworkDirectionalActionClientSmoke] remote={skillRemote?.RoleId} presentations={skillRemote?.RemoteDirectionalActionPresentations ?? 0} locomotionStops={skillRemote?.RemoteActionLocomotionInterruptions ?? 0} alignment={skillRemote?.MinimumRemoteActionDirectionAlignment ?? 0:0.000} lifecycle={directionalLifecycle} passed={directionalPassed}");
                // Nox rift-mark mode ends inside this block with exit code 0 or 69 after an 8 s
                // real-time pause; it is reachable only when the prelude runs.
                if (NoxAtomicRiftMarkOnlySmoke())
                {
                    float riftUntil = Time.realtimeSinceStartup + 1.5f;
                    while (Time.realtimeSinceStartup < riftUntil && enemy != null &&
                           enemy.RemoteNoxRiftMarkApplications <= 0)
                    {
                        yield return null;
                    }

                    // The mark counts as atomic when at least one application arrived and the last
                    // duration is within 0.001 of 5, e.g. 4.9995 passes and 4.99 fails; at least
                    // four role skill hit presentations are also required.
                    bool riftAtomic = enemy != null && enemy.RemoteNoxRiftMarkApplications > 0 &&
                                      Mathf.Abs(enemy.LastRemoteNoxRiftMarkDuration - 5f) < 0.001f;
                    bool riftLifecycle = enemy?.DevelopmentProbeRoleSkillHitLifecycle() ?? false;
                    bool riftPassed = enemy != null && enemy.RemoteRoleSkillHitPresentations >= 4 && riftAtomic &&
                                      riftLifecycle;
                    Debug.Log(
                        $"[NetworkNoxAtomicRiftMarkClientSmoke] role={role} marks={enemy?.RemoteNoxRiftMarkApplications ?? 0} duration={enemy?.LastRemoteNoxRiftMarkDuration ?? 0:0.000}s presentations={enemy?.RemoteRoleSkillHitPresentations ?? 0} atomic={riftAtomic} lifecycle={riftLifecycle} passed={riftPassed}");
                    yield return new WaitForSecondsRealtime(8f);
                    suppressDisconnectRecovery = true;
                    if (IsRunning) manager.Shutdown();
                    yield return null;
                    Application.Quit(riftPassed ? 0 : 69);
                    yield break;
                }
            }

            // Waits up to 60 s for a role synergy burst; focused runs skip the wait entirely
            // because the condition begins with !focusedSmoke.
            float synergyUntil = Time.realtimeSinceStartup + 60f;
            while (!focusedSmoke && Time.realtimeSinceStartup < synergyUntil &&
                   NetworkEnemyAgent.RemoteRoleSynergyBursts <= 0)
            {
                yield return null;
            }

            AscentRuntimeUi runtimeUi = FindFirstObjectByType<AscentRuntimeUi>();
            // Read once, right after the synergy wait, with no wait of its own: the HUD must show
            // exactly 3 members, role mask 7 and at least 2 members with skill cooldowns.
            bool partyHudPassed = runtimeUi != null && runtimeUi.PartyHudVisibleMembers == 3 &&
                                  runtimeUi.PartyHudRoleMask == 7 &&
                                  runtimeUi.PartyHudSkillCooldownMembers >= 2;
            // Waits up to 3 s while the hero intro plays; after that Bram waits 0.25 s and other
            // roles 0.5 s before sending a party command.
            float introUntil = Time.realtimeSinceStartup + 3f;
            while (Time.realtimeSinceStartup < introUntil && activeGame?.IsHeroIntroPlaying == true)
                yield return null;
            yield return new WaitForSecondsRealtime(role == HeroRoleId.Bram ? .25f : .5f);
            // Bram requests Rally and every other role Evade; Nox aims toward Vector3.back at (0,
            // 0, −9.5), others use the owner's forward and position, falling back to
            // Vector3.forward and the origin when there is no owner.
            NetworkPartyCommandKind commandKind =
                role == HeroRoleId.Bram ? NetworkPartyCommandKind.Rally : NetworkPartyCommandKind.Evade;
            Vector3 commandDirection = role == HeroRoleId.Nox
                ? Vector3.back
                : owner != null ? owner.transform.forward : Vector3.forward;
            Vector3 commandPosition = role == HeroRoleId.Nox
                ? new Vector3(0f, 0f, -9.5f)
                : owner != null ? owner.transform.position : Vector3.zero;
            owner?.RequestPartyCommand(commandKind, commandPosition, commandDirection, null);
            // Waits up to 5 s for three remote party commands; the loop also ends immediately if
            // the expedition state goes away.
            float commandUntil = Time.realtimeSinceStartup + 5f;
            while (Time.realtimeSinceStartup < commandUntil && NetworkExpeditionState.Active != null &&
                   NetworkExpeditionState.Active.RemotePartyCommandsReceived < 3)
            {
                yield return null;
            }

            AscentWorldUi commandWorldUi = FindFirstObjectByType<AscentWorldUi>();
            // If no off-screen command indicator has been shown yet but the command is still
            // running, the world UI is asked to project one, so the off-screen count checked below
            // can reach 1.
            if (commandWorldUi != null && commandWorldUi.PartyCommandOffscreenPresentations == 0 &&
                activeGame?.PartyCommandRemaining > 0f)
                commandWorldUi.DevelopmentProjectPartyCommandOffscreen();
            // Independent of the local role, the final state must be an Evade command whose last
            // feedback came from Nox, with "EVADE" in the label, time remaining, at least 3
            // received commands, 3 ping visuals, 3 feedback signals and 2 indicator updates.
            bool partyCommandPassed = NetworkExpeditionState.Active != null &&
                                      NetworkExpeditionState.Active.RemotePartyCommandsReceived >= 3 &&
                                      NetworkExpeditionState.Active.PartyCommand.Kind == NetworkPartyCommandKind.Evade &&
                                      activeGame != null && activeGame.PartyCommandLabel.Contains("EVADE") &&
                                      activeGame.PartyCommandRemaining > 0f &&
                                      TacticalWorldPing.NetworkVisualsSpawned >= 3 &&
                                      CombatFeedback.PartyCommandSignalsPlayed >= 3 &&
                                      CombatFeedback.LastPartyCommandKind == NetworkPartyCommandKind.Evade &&
                                      CombatFeedback.LastPartyCommandRole == HeroRoleId.Nox && commandWorldUi != null &&
                                      commandWorldUi.PartyCommandIndicatorUpdates >= 2 &&
                                      commandWorldUi.PartyCommandOffscreenPresentations >= 1;
            // Each injection flag is true when its argument parses to a positive number; the
            // matching discard counter is then required in the wait and checks below and ignored
            // otherwise.
            bool duplicateInjection = SmokeArgumentInt("-ascentNetworkActionDuplicateEvery=") > 0;
            bool reorderInjection = SmokeArgumentInt("-ascentNetworkActionReorderMs=") > 0;
            bool dropCancelInjection = SmokeArgumentInt("-ascentNetworkActionDropCancelEvery=") > 0;
            // The action delay in seconds, e.g. 400 ms becomes 0.4 s; it sets the rune timing,
            // approach warning and late recovery requirements further down.
            float actionDelaySeconds = SmokeActionDelayMilliseconds() / 1000f;
            // Frame sampling runs only on a mobile platform in the handoff-reorder mode; elsewhere
            // the flag starts true and the wait on it is skipped. The sampler coroutine runs for 8
            // s alongside this one and fills the report and the flag from its callback.
            bool handoffPerformanceComplete =
                !Application.isMobilePlatform || !BossRuneHandoffReorderOnlySmoke();
            FramePerformanceSampler.Report handoffPerformanceReport = default(FramePerformanceSampler.Report);
            if (!handoffPerformanceComplete)
                StartCoroutine(FramePerformanceSampler.Measure("network-boss-rune-handoff", 8f, report =>
                {
                    handoffPerformanceReport = report;
                    handoffPerformanceComplete = true;
                }));
            // One wait of up to 20 s for the whole boss sequence: every bit of 8070 set across the
            // timing-passed and late action masks, a target handoff, trinity clear and break,
            // three adapts with follow-ups, rune totals, and hit and dodge points near their
            // targets. With a 0.3 s action delay the last rune elapsed time must reach 0.25 s;
            // with 2 s it is capped at 1.35 s.
            float animationUntil = Time.realtimeSinceStartup + 20f;
            while (Time.realtimeSinceStartup < animationUntil && enemy != null &&
                   !(((enemy.RemoteAnimationTimingPassedActionMask | enemy.RemoteLateActionMask) & 8070) == 8070 &&
                     enemy.RemoteBossFissureTargetHandoffs > 0 &&
                     NetworkEnemyAgent.RemoteTrinityClears > 0 && NetworkEnemyAgent.RemoteTrinityBreaks > 0 &&
                     NetworkEnemyAgent.RemoteBossRuneAdapts >= 3 &&
                     NetworkEnemyAgent.RemoteBossRuneAdaptFollowUpOrders >= 3 &&
                     enemy.RemoteRuneProjectilesSpawned + enemy.RemoteLateRuneProjectileSpawnsSkipped >= 11 &&
                     enemy.RemoteRuneProjectileResolutions + EnemyProjectile.ReplicatedVisualAutoExpirations >= 11 &&
                     enemy.RemoteRuneProjectileSlotReuses >= 4 &&
                     enemy.RemoteRuneProjectileHits > 0 &&
                     enemy.RemoteRuneProjectileDodges > 0 &&
                     enemy.RemoteRuneProjectileExpirations + EnemyProjectile.ReplicatedVisualAutoExpirations >= 9 &&
                     enemy.RemoteTargetedBossRuneResults >= 3 &&
                     enemy.RemoteLocalBossRuneResults > 0 &&
                     Vector3.Distance(enemy.LastRemoteRuneProjectileHitPoint, new Vector3(-8f, 1.45f, 8f)) <= 1.1f &&
                     Vector3.Distance(enemy.LastRemoteRuneProjectileDodgePoint, new Vector3(8f, 1.45f, 8f)) <= 1.1f &&
                     (actionDelaySeconds <= 0f || enemy.LastRemoteRuneProjectileElapsed >=
                         Mathf.Min(1.35f, Mathf.Max(.01f, actionDelaySeconds - .05f))) &&
                     (!duplicateInjection || enemy.RemoteDuplicateActionsDiscarded > 0) &&
                     (!reorderInjection || enemy.RemoteStaleBossFissureActionsDiscarded > 0) &&
                     (!dropCancelInjection || enemy.DevelopmentDroppedActionCancels > 0)))
            {
                yield return null;
            }

            // Gives replicated rune visuals up to 2 s to retire, so runeVisualsCleared reads the
            // count after they have had time to settle.
            float runeClearUntil = Time.realtimeSinceStartup + 2f;
            while (Time.realtimeSinceStartup < runeClearUntil && EnemyProjectile.ActiveReplicatedVisualCount > 0)
            {
                yield return null;
            }

            // This wait has no deadline of its own; it ends only once the sampler callback sets
            // the flag.
            while (!handoffPerformanceComplete)
            {
                yield return null;
            }

            bool runeVisualsCleared = EnemyProjectile.ActiveReplicatedVisualCount == 0;
            // Also carries the party HUD and party command results, so those failures surface
            // through synergyPassed and, through initialPassed, in the overall result.
            bool synergyPassed = NetworkEnemyAgent.RemoteRoleSynergyBursts > 0 &&
                                 NetworkEnemyAgent.RemoteRoleSynergyChargeUpdates > 0 &&
                                 enemy != null && enemy.WorldSynergyIndicatorReady &&
                                 enemy.WorldSynergyIndicatorUpdates > 0 &&
                                 enemy.WorldSynergyIndicatorPeakRoles >= 2 && partyHudPassed && partyCommandPassed;
            Debug.Log(
                $"[ClientPartyHudSmoke] members={runtimeUi?.PartyHudVisibleMembers ?? 0} roles={runtimeUi?.PartyHudRoleMask ?? 0} cooldowns={runtimeUi?.PartyHudSkillCooldownMembers ?? 0} passed={partyHudPassed}");
            Debug.Log(
                $"[ClientPartyCommandSmoke] received={NetworkExpeditionState.Active?.RemotePartyCommandsReceived ?? 0} kind={NetworkExpeditionState.Active?.PartyCommand.Kind} visuals={TacticalWorldPing.NetworkVisualsSpawned} signals={CombatFeedback.PartyCommandSignalsPlayed} role={CombatFeedback.LastPartyCommandRole} edgeUpdates={commandWorldUi?.PartyCommandIndicatorUpdates ?? 0} offscreen={commandWorldUi?.PartyCommandOffscreenPresentations ?? 0} label={activeGame?.PartyCommandLabel} passed={partyCommandPassed}");
            // Late recovery is required only for action delays of at least 400 ms; e.g. 350 ms
            // drops that requirement.
            bool lateRecoveryExpected = SmokeActionDelayMilliseconds() >= 400;
            // Hit and dodge points must lie within 1.1 m of the mirrored positions (−8, 1.45, 8)
            // and (8, 1.45, 8), the same targets the boss wait used.
            bool hitPointMatched = enemy != null && Vector3.Distance(enemy.LastRemoteRuneProjectileHitPoint,
                new Vector3(-8f, 1.45f, 8f)) <= 1.1f;
            bool dodgePointMatched = enemy != null && Vector3.Distance(enemy.LastRemoteRuneProjectileDodgePoint,
                new Vector3(8f, 1.45f, 8f)) <= 1.1f;
            // Needs at least two safe-lane presentations, an overhead target presentation last
            // shown for Bram that followed its target, and a local target cue, which only a Bram
            // client must have played.
            bool targetIndicatorPassed = BossSafeLaneIndicator.Presentations >= 2 &&
                                         BossFissureTargetIndicator.Presentations > 0 &&
                                         BossFissureTargetIndicator.OverheadPresentations > 0 &&
                                         BossFissureTargetIndicator.LastPresentedRole == HeroRoleId.Bram &&
                                         BossFissureTargetIndicator.LastPresentationFollowedTarget &&
                                         (role != HeroRoleId.Bram || CombatFeedback.LocalBossTargetCuesPlayed > 0);
            // A handoff that arrived late, with bit 256 set in the late action mask, is accepted
            // in place of the full indicator check.
            bool lateTargetHandoff = enemy != null && enemy.RemoteBossFissureTargetHandoffs > 0 &&
                                     (enemy.RemoteLateActionMask & 256) != 0;
            bool targetWarningPassed = targetIndicatorPassed || lateTargetHandoff;
            // These are upper bounds: each resolution VFX count may not exceed the matching
            // replicated outcome count, and automatic expirations widen the expiry bound; zero
            // presentations also pass.
            bool runeResolutionVisualsPassed = enemy != null &&
                                               EnemyProjectile.ReplicatedHitResolutionPresentations <= enemy.RemoteRuneProjectileHits &&
                                               EnemyProjectile.ReplicatedDodgeResolutionPresentations <= enemy.RemoteRuneProjectileDodges &&
                                               EnemyProjectile.ReplicatedExpiryResolutionPresentations <=
                                               enemy.RemoteRuneProjectileExpirations + EnemyProjectile.ReplicatedVisualAutoExpirations &&
                                               EnemyProjectile.ReplicatedDuplicateExpiryPresentationsSuppressed <=
                                               EnemyProjectile.ReplicatedVisualAutoExpirations;
            // Glyphs plus late-skipped spawns must reach 11, launch cues must equal glyphs
            // exactly, trails are required only when any glyph was shown, and approach warnings
            // only when the action delay is below 0.2 s.
            bool runeVisualsPassed = enemy != null && EnemyProjectile.ReplicatedGlyphsPresented +
                enemy.RemoteLateRuneProjectileSpawnsSkipped >= 11 &&
                EnemyProjectile.ReplicatedLaunchCues == EnemyProjectile.ReplicatedGlyphsPresented &&
                (EnemyProjectile.ReplicatedGlyphsPresented == 0 ||
                 EnemyProjectile.ReplicatedTrailSamples > 0) &&
                runeVisualsCleared && runeResolutionVisualsPassed && targetWarningPassed &&
                (actionDelaySeconds >= .2f || EnemyProjectile.ReplicatedApproachWarnings > 0);
            // Needs at least one distributed volley that reached at least two targets.
            int distributedVolleys = enemy?.RemoteDistributedBossRuneVolleys ?? 0;
            int distributedTargets = enemy?.RemoteDistributedBossRuneTargets ?? 0;
            bool distributedPassed = distributedVolleys > 0 && distributedTargets >= 2;
            Debug.Log($"[ClientDistributedBossRuneVolleySmoke] volleys={distributedVolleys} targets={distributedTargets} passed={distributedPassed}");
            // Needs at least three targeted and one local result with played feedback; the last
            // local result must belong to this client's role, and a Bram client also needs at
            // least one local clear.
            bool roleResultPassed = enemy != null && enemy.RemoteTargetedBossRuneResults >= 3 &&
                                    enemy.RemoteLocalBossRuneResults > 0 &&
                                    CombatFeedback.LocalBossRuneResultsPlayed > 0 &&
                                    enemy.LastRemoteLocalBossRuneRole == role &&
                                    (role != HeroRoleId.Bram || enemy.RemoteLocalBossRuneClears > 0);
            Debug.Log(
                $"[ClientBossRuneRoleResultSmoke] role={role} slots={enemy?.RemoteBossRuneSlotResults ?? 0} targeted={enemy?.RemoteTargetedBossRuneResults ?? 0} local={enemy?.RemoteLocalBossRuneResults ?? 0} hits={enemy?.RemoteLocalBossRuneHits ?? 0} dodges={enemy?.RemoteLocalBossRuneDodges ?? 0} clears={enemy?.RemoteLocalBossRuneClears ?? 0} feedback={CombatFeedback.LocalBossRuneResultsPlayed} label={CombatFeedback.LastLocalBossRuneResultLabel} passed={roleResultPassed}");
            bool trinityClearPassed = NetworkEnemyAgent.RemoteTrinityClears > 0 &&
                                      CombatFeedback.TrinityClearCuesPlayed > 0 && enemy != null &&
                                      enemy.LastTrinityClearSequence > 0;
            Debug.Log(
                $"[ClientTrinityClearSmoke] clears={NetworkEnemyAgent.RemoteTrinityClears} sequence={enemy?.LastTrinityClearSequence ?? 0} volley={enemy?.LastTrinityClearVolleySequence ?? 0} cues={CombatFeedback.TrinityClearCuesPlayed} passed={trinityClearPassed}");
            bool trinityBreakPassed = NetworkEnemyAgent.RemoteTrinityBreaks > 0 &&
                                      CombatFeedback.TrinityBreakCuesPlayed > 0 && enemy != null &&
                                      enemy.LastTrinityBreakSequence > 0;
            Debug.Log(
                $"[ClientTrinityBreakSmoke] breaks={NetworkEnemyAgent.RemoteTrinityBreaks} sequence={enemy?.LastTrinityBreakSequence ?? 0} volley={enemy?.LastTrinityBreakVolleySequence ?? 0} cues={CombatFeedback.TrinityBreakCuesPlayed} passed={trinityBreakPassed}");
            // Fixed expectations: 14 for the reason mask, and 6272 used for both the follow-up
            // order mask and the action mask.
            int expectedAdaptReasonMask = 14;
            if (BossRuneAdaptSequenceOnlySmoke())
            {
                // In the adapt-sequence mode, waits up to 60 s for the host-ready flag while still
                // connected, then for an optional pause from -ascentSmokeFinalizationDelayMs=
                // clamped to 0–10000 ms, e.g. 15000 becomes 10 s and a negative value no pause.
                float hostReadyUntil = Time.realtimeSinceStartup + 60f;
                while (manager.IsConnectedClient && !developmentFocusedHostReady &&
                       Time.realtimeSinceStartup < hostReadyUntil)
                {
                    yield return null;
                }

                int finalizationDelay = Mathf.Clamp(SmokeArgumentInt("-ascentSmokeFinalizationDelayMs="), 0, 10000);
                if (finalizationDelay > 0)
                {
                    yield return new WaitForSecondsRealtime(finalizationDelay / 1000f);
                }

                Debug.Log(
                    $"[FocusedClientSnapshot] role={role} connected={manager.IsConnectedClient} enemySpawned={enemy != null && enemy.IsSpawned} playerSpawned={owner != null && owner.IsSpawned} adapt={enemy?.LastBossRuneAdaptSequence ?? 0} time={Time.realtimeSinceStartup:F3}");
            }

            int expectedAdaptActionMask = 6272;
            // Requires exactly three adapts and three follow-up orders with one retaliation, the
            // fixed masks, and a last adapt with sequence 3, volley 30004, follow-up
            // BossPrismSweep and reason AllyIntercept.
            bool adaptSequencePassed = NetworkEnemyAgent.RemoteBossRuneAdapts == 3 &&
                                       NetworkEnemyAgent.RemoteBossRuneAdaptFollowUpOrders == 3 &&
                                       NetworkEnemyAgent.RemoteBossRuneAdaptRetaliationOrders == 1 &&
                                       NetworkEnemyAgent.RemoteBossRuneAdaptFollowUpOrderMask == expectedAdaptActionMask &&
                                       NetworkEnemyAgent.RemoteBossRuneAdaptReasonMask == expectedAdaptReasonMask &&
                                       NetworkEnemyAgent.RemoteBossRuneAdaptActionMask == expectedAdaptActionMask &&
                                       enemy != null &&
                                       enemy.LastBossRuneAdaptSequence == 3 &&
                                       enemy.LastBossRuneAdaptVolleySequence == 30004 &&
                                       enemy.LastBossRuneAdaptFollowUp == NetworkEnemyAction.BossPrismSweep &&
                                       enemy.LastBossRuneAdaptReason == BossRuneAdaptReason.AllyIntercept;
            Debug.Log(
                $"[ClientBossRuneAdaptSmoke] adapts={NetworkEnemyAgent.RemoteBossRuneAdapts} orders={NetworkEnemyAgent.RemoteBossRuneAdaptFollowUpOrders} retaliationOrders={NetworkEnemyAgent.RemoteBossRuneAdaptRetaliationOrders} orderMask=0x{NetworkEnemyAgent.RemoteBossRuneAdaptFollowUpOrderMask:X} masks=0x{NetworkEnemyAgent.RemoteBossRuneAdaptReasonMask:X}/0x{NetworkEnemyAgent.RemoteBossRuneAdaptActionMask:X} sequence={enemy?.LastBossRuneAdaptSequence ?? 0} volley={enemy?.LastBossRuneAdaptVolleySequence ?? 0} reason={enemy?.LastBossRuneAdaptReason} followUp={enemy?.LastBossRuneAdaptFollowUp} summary={NetworkEnemyAgent.BossRuneAdaptSummary} passed={adaptSequencePassed}");
            // Expected boss action and survival outcome per role: Lumi expects BossPulse and
            // Dodged, Bram BossPrismCage and Guarded, and every other role BossPrismSweep and
            // Shielded.
            NetworkEnemyAction expectedAction = role == HeroRoleId.Lumi ? NetworkEnemyAction.BossPulse :
                role == HeroRoleId.Bram ? NetworkEnemyAction.BossPrismCage : NetworkEnemyAction.BossPrismSweep;
            NetworkSurvivalOutcome expectedOutcome = role == HeroRoleId.Lumi ? NetworkSurvivalOutcome.Dodged :
                role == HeroRoleId.Bram ? NetworkSurvivalOutcome.Guarded : NetworkSurvivalOutcome.Shielded;
            int survivalDelayMs = SmokeArgumentInt("-ascentNetworkSurvivalDelayMs=");
            // The bit is shifted by the enum's integer value, so each mask check tests the single
            // bit for this role's expected outcome, and below its expected action.
            int outcomeBit = 1 << (int)expectedOutcome;
            // The wait lasts the longer of 0.6 s and the survival delay plus 0.35 s: e.g. 400 ms
            // gives 0.75 s, and no delay gives 0.6 s.
            float survivalUntil = Time.realtimeSinceStartup + Mathf.Max(.6f, survivalDelayMs / 1000f + .35f);
            while (Time.realtimeSinceStartup < survivalUntil && owner != null &&
                   (owner.OwnerSurvivalOutcomeMask & outcomeBit) == 0)
            {
                yield return null;
            }

            int actionBit = 1 << (int)expectedAction;
            AscentRuntimeUi survivalUi = FindFirstObjectByType<AscentRuntimeUi>();
            // Lumi's action must appear in the dodge action mask and every other role's in the hit
            // action mask, on top of the outcome bit and the general action mask.
            bool ownerSurvivalPassed = owner != null && (owner.OwnerSurvivalOutcomeMask & outcomeBit) != 0 &&
                                       (owner.OwnerSurvivalActionMask & actionBit) != 0 &&
                                       ((role == HeroRoleId.Lumi
                                           ? (owner.OwnerSurvivalDodgeActionMask & actionBit)
                                           : (owner.OwnerSurvivalHitActionMask & actionBit)) != 0);
            // With a positive survival delay the HUD must have seeked its timeline and presented
            // an event at least the delay minus 0.04 s old, e.g. 0.36 s for 400 ms; without a
            // delay this term passes.
            bool hudSynchronized = survivalDelayMs <= 0 ||
                                   (survivalUi != null && survivalUi.SurvivalCombatEventTimelineSeeks > 0 &&
                                    survivalUi.MaximumSurvivalCombatEventPresentationAge >=
                                    Mathf.Max(0f, survivalDelayMs / 1000f - .04f));
            bool hudPassed = survivalUi != null && survivalUi.SurvivalCombatEventPresentations > 0 &&
                             (survivalUi.SurvivalCombatEventActionMask & actionBit) != 0 && hudSynchronized;
            // Same age rule for the owner's own survival presentation, which also needs the action
            // bit in the synchronized action, VFX and animation masks.
            bool survivalSynchronized = survivalDelayMs <= 0 ||
                                        (owner != null && (owner.OwnerSynchronizedSurvivalActionMask & actionBit) != 0 &&
                                         (owner.OwnerSynchronizedSurvivalVfxActionMask & actionBit) != 0 &&
                                         (owner.OwnerSynchronizedSurvivalAnimationActionMask & actionBit) != 0 &&
                                         owner.MaximumSurvivalPresentationAge >=
                                         Mathf.Max(0f, survivalDelayMs / 1000f - .04f));
            bool impactPassed = ownerSurvivalPassed && hudPassed && survivalSynchronized;
            Debug.Log(
                $"[ClientBossRuneAdaptImpactSmoke] role={role} expected={expectedAction}/{expectedOutcome} outcomes=0x{owner?.OwnerSurvivalOutcomeMask ?? 0:X} synchronized=0x{owner?.OwnerSynchronizedSurvivalActionMask ?? 0:X}/vfx:0x{owner?.OwnerSynchronizedSurvivalVfxActionMask ?? 0:X}/anim:0x{owner?.OwnerSynchronizedSurvivalAnimationActionMask ?? 0:X} vfx={owner?.OwnerSurvivalVfxPresentations ?? 0}/skip:{owner?.OwnerSurvivalVfxLateSkipped ?? 0}/seek:{CombatVfx.LastSurvivalResultVfxSeekApplications} afterimage=seek:{owner?.OwnerSurvivalAfterimagesSeeked ?? 0}/skip:{owner?.OwnerSurvivalAfterimagesLateSkipped ?? 0} reaction=play:{owner?.OwnerSurvivalHitReactionPresentations ?? 0}/seek:{owner?.OwnerSurvivalHitReactionSeeks ?? 0}/skip:{owner?.OwnerSurvivalHitReactionLateSkipped ?? 0} owner=0x{owner?.OwnerSurvivalActionMask ?? 0:X}/hit:0x{owner?.OwnerSurvivalHitActionMask ?? 0:X}/dodge:0x{owner?.OwnerSurvivalDodgeActionMask ?? 0:X} hud={survivalUi?.SurvivalCombatEventPresentations ?? 0}/0x{survivalUi?.SurvivalCombatEventActionMask ?? 0:X}/seek:{survivalUi?.SurvivalCombatEventTimelineSeeks ?? 0}/age:{survivalUi?.MaximumSurvivalCombatEventPresentationAge ?? -1:F3} label={survivalUi?.LastSurvivalCombatEventLabel} survivalSync={survivalSynchronized} hudSync={hudSynchronized} delay={survivalDelayMs}ms maxAge={owner?.MaximumSurvivalPresentationAge ?? -1:F3}s passed={impactPassed}");
            if (BossRuneAdaptSequenceOnlySmoke())
            {
                // Waits for the sweep markers to finish for the longer of 0.8 s and the action
                // delay plus 0.4 s, e.g. 1.0 s for 600 ms. The timing policy result goes into
                // impactPassed, and initial route agreement is sampled before this wait.
                float sweepUntil = Time.realtimeSinceStartup +
                                   Mathf.Max(.8f, SmokeActionDelayMilliseconds() / 1000f + .4f);
                impactPassed &= CoopNetworkPlayer.DevelopmentValidateSurvivalTimingPolicy();
                bool initialRouteAgreement = BossPrismSweepSafeMarker.DevelopmentProbeInitialRouteAgreement();
                while (Time.realtimeSinceStartup < sweepUntil && BossPrismSweepSafeMarker.ActiveCount > 0)
                {
                    yield return null;
                }

                // The expected safe position and quadrant are recomputed from the last presented
                // prism center, direction and player position; the presented ones must match
                // within 0.01 m.
                Vector3 expectedSafePosition = EnemyAgent.NearestPrismSweepSafePosition(
                    BossPrismSweepSafeMarker.LastPresentedPrismCenter,
                    BossPrismSweepSafeMarker.LastPresentedPrismDirection,
                    BossPrismSweepSafeMarker.LastPresentedPlayerPosition, out var expectedQuadrant);
                // The route, stability and hysteresis probes report their counts through out
                // values that are only logged; the pass flags decide the result.
                bool independentRoutes = BossPrismSweepSafeMarker.DevelopmentProbeIndependentPersonalRoutes(
                    BossPrismSweepSafeMarker.LastPresentedPrismCenter,
                    BossPrismSweepSafeMarker.LastPresentedPrismDirection, out var routeDecisions);
                bool movingRouteStable = BossPrismSweepSafeMarker.DevelopmentProbeMovingRouteStability(
                    out var stabilitySamples, out var suppressedSwitches, out var routeSwitches,
                    out var trackedDistance);
                bool arrivalHysteresis = BossPrismSweepSafeMarker.DevelopmentProbeArrivalHysteresis(
                    out var arrivalEntries, out var arrivalHolds, out var arrivalExits);
                // The arrival profile uses a 1.2 m radius with the guard profile for Bram, and 1.4
                // m without it for every other role.
                float arrivalRadius = role == HeroRoleId.Bram ? 1.2f : 1.4f;
                bool guardProfile = role == HeroRoleId.Bram;
                bool arrivalProfile = BossPrismSweepSafeMarker.DevelopmentProbeArrivalProfile(arrivalRadius, false,
                    guardProfile, out var profileArrivals, out var profileChecks);
                // Arrival feedback must have grown by exactly two in VFX, signal and haptic counts
                // since the baselines, at the same safe position within 0.01 m, with the player
                // within 1.051 m of it in the plane.
                bool arrivalFeedbackPassed =
                    CombatVfx.PrismSweepSafeArrivalPresentations == arrivalVfxBaseline + 2 &&
                    CombatFeedback.PrismSweepSafeArrivalSignalsPlayed == arrivalSignalBaseline + 2 &&
                    CombatFeedback.PrismSweepSafeArrivalHapticRequests == arrivalHapticBaseline + 2 &&
                    Vector3.Distance(CombatVfx.LastPrismSweepSafeArrivalPosition,
                        BossPrismSweepSafeMarker.LastArrivalFeedbackSafePosition) <= .01f &&
                    Vector3.Distance(CombatFeedback.LastPrismSweepSafeArrivalPosition,
                        BossPrismSweepSafeMarker.LastArrivalFeedbackSafePosition) <= .01f &&
                    PlanarDistance(BossPrismSweepSafeMarker.LastArrivalFeedbackPlayerPosition,
                        BossPrismSweepSafeMarker.LastArrivalFeedbackSafePosition) <= 1.051f;
                // Departure feedback must have grown by exactly one in each count at the same safe
                // position, with the player at least 1.35 m from it in the plane.
                bool departureFeedbackPassed =
                    CombatVfx.PrismSweepSafetyLostPresentations == lostVfxBaseline + 1 &&
                    CombatFeedback.PrismSweepSafetyLostSignalsPlayed == lostSignalBaseline + 1 &&
                    CombatFeedback.PrismSweepSafetyLostHapticRequests == lostHapticBaseline + 1 &&
                    Vector3.Distance(CombatVfx.LastPrismSweepSafetyLostPosition,
                        BossPrismSweepSafeMarker.LastDepartureFeedbackSafePosition) <= .01f &&
                    Vector3.Distance(CombatFeedback.LastPrismSweepSafetyLostPosition,
                        BossPrismSweepSafeMarker.LastDepartureFeedbackSafePosition) <= .01f &&
                    PlanarDistance(BossPrismSweepSafeMarker.LastDepartureFeedbackPlayerPosition,
                        BossPrismSweepSafeMarker.LastDepartureFeedbackSafePosition) >= 1.35f;
                // The prefix embeds the quadrant recorded with the departure feedback and ends
                // with a newline; the HUD text must start with it, contain a fixed middle part and
                // end with one of two fixed suffixes.
                string expectedLostPrefix =
                    $"안전 구역 이탈 · {BossPrismSweepSafeMarker.LastDepartureFeedbackQuadrant} 복귀\n";
                // The safety-lost HUD must have been presented and released exactly once since its
                // baselines and be inactive now.
                bool lostHudPassed = worldUi != null &&
                                     worldUi.BossPrismSweepSafetyLostHudPresentations == lostHudPresentationBaseline + 1 &&
                                     worldUi.BossPrismSweepSafetyLostHudReleases == lostHudReleaseBaseline + 1 &&
                                     !worldUi.BossPrismSweepSafetyLostHudActive &&
                                     worldUi.LastBossPrismSweepSafetyLostHudText.StartsWith(expectedLostPrefix) &&
                                     worldUi.LastBossPrismSweepSafetyLostHudText.Contains("m · 예고 ") &&
                                     (worldUi.LastBossPrismSweepSafetyLostHudText.EndsWith("초") ||
                                      worldUi.LastBossPrismSweepSafetyLostHudText.EndsWith("초 미만"));
                // The route may show at most 4 chevrons on mobile and 6 elsewhere.
                int maxChevrons = Application.isMobilePlatform ? 4 : 6;
                bool routePassed = BossPrismSweepSafeMarker.Presentations > 0 &&
                                   BossPrismSweepSafeMarker.CompletedPresentations > 0 &&
                                   BossPrismSweepSafeMarker.ActiveCount == 0 &&
                                   BossPrismSweepSafeMarker.LastPresentationUsedReplicatedSource &&
                                   activeGame?.Player?.Role?.Id == role &&
                                   BossPrismSweepSafeMarker.LastPresentedQuadrant == expectedQuadrant &&
                                   Vector3.Distance(BossPrismSweepSafeMarker.LastPresentedSafePosition,
                                       expectedSafePosition) <= .01f &&
                                   BossPrismSweepSafeMarker.LastPresentedRouteChevronCount <= maxChevrons &&
                                   independentRoutes && movingRouteStable && arrivalHysteresis && arrivalProfile &&
                                   arrivalFeedbackPassed && departureFeedbackPassed && lostHudPassed;
                Debug.Log(
                    $"[NetworkPrismSweepPersonalRouteClientSmoke] role={role} player={BossPrismSweepSafeMarker.LastPresentedPlayerPosition.x:0.00},{BossPrismSweepSafeMarker.LastPresentedPlayerPosition.z:0.00} quadrant={BossPrismSweepSafeMarker.LastPresentedQuadrant}/{expectedQuadrant} safeError={Vector3.Distance(BossPrismSweepSafeMarker.LastPresentedSafePosition, expectedSafePosition):0.000}m route={BossPrismSweepSafeMarker.LastPresentedRouteChevronCount}/{maxChevrons} present={BossPrismSweepSafeMarker.Presentations} complete={BossPrismSweepSafeMarker.CompletedPresentations} active={BossPrismSweepSafeMarker.ActiveCount} replicated={BossPrismSweepSafeMarker.LastPresentationUsedReplicatedSource} decisions={routeDecisions}/3 stability={stabilitySamples}/12 suppress={suppressedSwitches}/6 switch={routeSwitches}/1 track={trackedDistance:0.00}m arrival={arrivalEntries}/1:{arrivalHolds}/3:{arrivalExits}/1 profile={arrivalRadius:0.00}m:{profileArrivals}/{profileChecks} arrivalFeedback={CombatVfx.PrismSweepSafeArrivalPresentations - arrivalVfxBaseline}/{CombatFeedback.PrismSweepSafeArrivalSignalsPlayed - arrivalSignalBaseline}/{CombatFeedback.PrismSweepSafeArrivalHapticRequests - arrivalHapticBaseline}@{BossPrismSweepSafeMarker.LastArrivalFeedbackQuadrant}:{PlanarDistance(BossPrismSweepSafeMarker.LastArrivalFeedbackPlayerPosition, BossPrismSweepSafeMarker.LastArrivalFeedbackSafePosition):0.000}m/{arrivalFeedbackPassed} departureFeedback={CombatVfx.PrismSweepSafetyLostPresentations - lostVfxBaseline}/{CombatFeedback.PrismSweepSafetyLostSignalsPlayed - lostSignalBaseline}/{CombatFeedback.PrismSweepSafetyLostHapticRequests - lostHapticBaseline}@{BossPrismSweepSafeMarker.LastDepartureFeedbackQuadrant}:{PlanarDistance(BossPrismSweepSafeMarker.LastDepartureFeedbackPlayerPosition, BossPrismSweepSafeMarker.LastDepartureFeedbackSafePosition):0.000}m/{departureFeedbackPassed} worldUi:{FindFirstObjectByType<AscentWorldUi>() != null}/player:{activeGame?.Player != null}/enemies:{activeGame?.Enemies.Count ?? -1}/states:{activeGame?.ChoosingHero}/{activeGame?.ChoosingRoute}/{activeGame?.IsRoomTransitioning}/{activeGame?.IsHeroIntroPlaying}/{activeGame?.IsPaused} passed={routePassed}");
                Debug.Log(
                    $"[NetworkPrismSweepSafetyLostHudClientSmoke] role={role} present={worldUi?.BossPrismSweepSafetyLostHudPresentations - lostHudPresentationBaseline ?? -1}/1 release={worldUi?.BossPrismSweepSafetyLostHudReleases - lostHudReleaseBaseline ?? -1}/1 active={worldUi?.BossPrismSweepSafetyLostHudActive} text='{worldUi?.LastBossPrismSweepSafetyLostHudText}' passed={lostHudPassed}");
                // Needs the host-ready flag, the sequence, impact and route checks, initial route
                // agreement, a live connection, and both the enemy and the local player still
                // spawned.
                bool focusedPassed = developmentFocusedHostReady && adaptSequencePassed && impactPassed && routePassed &&
                                     initialRouteAgreement && manager.IsConnectedClient &&
                                     enemy != null && enemy.IsSpawned && owner != null && owner.IsSpawned;
                Debug.Log(
                    $"[NetworkBossRuneAdaptSequenceClientSmoke] role={role} sequencePassed={adaptSequencePassed} impactPassed={impactPassed} routePassed={routePassed} passed={focusedPassed}");
                // The result is submitted through the owner, then the client waits up to 40 s for
                // the connection to close; exit code 0 needs both a passing result and a closed
                // connection, otherwise 67.
                suppressDisconnectRecovery = true;
                owner?.DevelopmentSubmitFocusedSmokeResult(focusedPassed);
                float finishUntil = Time.realtimeSinceStartup + 40f;
                while (manager.IsConnectedClient && Time.realtimeSinceStartup < finishUntil)
                {
                    yield return null;
                }

                bool hostClosed = !manager.IsConnectedClient;
                Debug.Log(
                    $"[FocusedFinishBarrierClient] role={role} hostClosed={hostClosed} passed={focusedPassed && hostClosed} time={Time.realtimeSinceStartup:F3}");
                if (IsRunning) manager.Shutdown();
                yield return null;
                Application.Quit(focusedPassed && hostClosed ? 0 : 67);
                yield break;
            }

            // Initialized because the call below is skipped when enemy is null, and C# requires
            // the out targets to be definitely assigned; the log then prints these zeros and
            // false.
            int lifecycleSpawns = 0;
            int lifecyclePresented = 0;
            int lifecycleLateSkipped = 0;
            int lifecycleResolved = 0;
            int lifecycleHits = 0;
            int lifecycleDodges = 0;
            int lifecycleExpirations = 0;
            int lifecycleSpawnMask = 0;
            int lifecycleResolutionMask = 0;
            bool lifecycleSequencesMatched = false;
            int resolutionBeforeSpawn = 0;
            int duplicateSpawnsSuppressed = 0;
            int duplicateResolutionsSuppressed = 0;
            int duplicatesInjected = 0;
            // Inspects the single volley MigrationBossRuneVolleySequence and returns its spawn,
            // resolution, mask and duplicate statistics through out parameters.
            bool runeLifecyclePassed = enemy != null && enemy.DevelopmentInspectRemoteRuneLifecycle(
                MigrationBossRuneVolleySequence, out lifecycleSpawns, out lifecyclePresented, out lifecycleLateSkipped,
                out lifecycleResolved, out lifecycleHits, out lifecycleDodges, out lifecycleExpirations,
                out lifecycleSpawnMask, out lifecycleResolutionMask, out lifecycleSequencesMatched,
                out resolutionBeforeSpawn, out duplicateSpawnsSuppressed, out duplicateResolutionsSuppressed,
                out duplicatesInjected);
            Debug.Log(
                $"[ClientRuneProjectileIndependentLifecycleSmoke] volley={MigrationBossRuneVolleySequence} spawns={lifecycleSpawns} presented={lifecyclePresented} lateSkipped={lifecycleLateSkipped} resolved={lifecycleResolved} hits={lifecycleHits} dodges={lifecycleDodges} expirations={lifecycleExpirations} masks=0x{lifecycleSpawnMask:X}/0x{lifecycleResolutionMask:X} sequencesMatched={lifecycleSequencesMatched} resolutionBeforeSpawn={resolutionBeforeSpawn} duplicateSuppressed={duplicateSpawnsSuppressed}/{duplicateResolutionsSuppressed} duplicatesInjected={duplicatesInjected} delay={SmokeActionDelayMilliseconds()}ms passed={runeLifecyclePassed}");
            // Rune lifecycle mode: besides the inspection passing, it needs exactly 4 resolutions
            // that arrived before their spawn, at least 4 suppressed duplicate spawns and
            // resolutions, and at least 8 injected duplicates; exits 0 or 70.
            if (RuneLifecycleOnlySmoke())
            {
                bool focusedLifecyclePassed = runeLifecyclePassed && resolutionBeforeSpawn == 4 &&
                                              duplicateSpawnsSuppressed >= 4 &&
                                              duplicateResolutionsSuppressed >= 4 && duplicatesInjected >= 8;
                Debug.Log(
                    $"[NetworkRuneLifecycleFocusedClientSmoke] reorder={resolutionBeforeSpawn}/{4} duplicateSuppressed={duplicateSpawnsSuppressed}/{duplicateResolutionsSuppressed} injected={duplicatesInjected} passed={focusedLifecyclePassed}");
                suppressDisconnectRecovery = true;
                if (IsRunning) manager.Shutdown();
                yield return null;
                Application.Quit(focusedLifecyclePassed ? 0 : 70);
                yield break;
            }

            // Automatic visual expirations count toward both totals: with 6 auto expirations, 5
            // resolutions and 3 expirations are enough, as 5 + 6 = 11 and 3 + 6 = 9.
            bool runeResolutionsPassed = enemy != null && enemy.RemoteRuneProjectileResolutions >= 3 &&
                                         enemy.RemoteRuneProjectileResolutions +
                                         EnemyProjectile.ReplicatedVisualAutoExpirations >= 11 &&
                                         enemy.RemoteRuneProjectileExpirations +
                                         EnemyProjectile.ReplicatedVisualAutoExpirations >= 9;
            // Gathers nearly every boss-sequence result computed above into one flag that
            // initialPassed requires; each injection term applies only when its argument was
            // given.
            bool animationSyncPassed = enemy != null &&
                                       ((enemy.RemoteAnimationTimingPassedActionMask | enemy.RemoteLateActionMask) & 8070) == 8070 &&
                                       enemy.RemoteBossFissureTargetHandoffs > 0 && distributedPassed && roleResultPassed &&
                                       trinityClearPassed && trinityBreakPassed && adaptSequencePassed &&
                                       enemy.RemoteRuneProjectilesSpawned + enemy.RemoteLateRuneProjectileSpawnsSkipped >= 11 &&
                                       runeResolutionsPassed && runeLifecyclePassed &&
                                       enemy.RemoteRuneProjectileSlotReuses >= 4 && enemy.RemoteRuneProjectileHits > 0 &&
                                       enemy.RemoteRuneProjectileDodges > 0 && hitPointMatched && dodgePointMatched &&
                                       runeVisualsPassed &&
                                       (!lateRecoveryExpected || enemy.RemoteLateActionsRecovered > 0) &&
                                       (!duplicateInjection || enemy.RemoteDuplicateActionsDiscarded > 0) &&
                                       (!reorderInjection || enemy.RemoteStaleBossFissureActionsDiscarded > 0) &&
                                       (!dropCancelInjection || enemy.DevelopmentDroppedActionCancels > 0);
            Debug.Log(
                $"[ClientEnemyAnimationSyncSmoke] samples={enemy?.RemoteAnimationTimingSamples ?? 0} passedSamples={enemy?.RemoteAnimationTimingPassedSamples ?? 0} actions=0x{enemy?.RemoteAnimationTimingActionMask ?? 0:X} passedActions=0x{enemy?.RemoteAnimationTimingPassedActionMask ?? 0:X} targetHandoffs={enemy?.RemoteBossFissureTargetHandoffs ?? 0} runeSpawns={enemy?.RemoteRuneProjectilesSpawned ?? 0} runeLateSkipped={enemy?.RemoteLateRuneProjectileSpawnsSkipped ?? 0} runeResolutions={enemy?.RemoteRuneProjectileResolutions ?? 0} runeReuses={enemy?.RemoteRuneProjectileSlotReuses ?? 0} runeHits={enemy?.RemoteRuneProjectileHits ?? 0} runeDodges={enemy?.RemoteRuneProjectileDodges ?? 0} runeExpirations={enemy?.RemoteRuneProjectileExpirations ?? 0} runeGlyphs={EnemyProjectile.ReplicatedGlyphsPresented} runeTrails={EnemyProjectile.ReplicatedTrailSamples} runeCues={EnemyProjectile.ReplicatedLaunchCues} runeWarnings={EnemyProjectile.ReplicatedApproachWarnings} runeActive={EnemyProjectile.ActiveReplicatedVisualCount} runePeak={EnemyProjectile.ReplicatedVisualPeak} runeAutoExpired={EnemyProjectile.ReplicatedVisualAutoExpirations} runeResolvedVisuals={EnemyProjectile.ReplicatedVisualResolutionReleases} runeHitVfx={EnemyProjectile.ReplicatedHitResolutionPresentations} runeDodgeVfx={EnemyProjectile.ReplicatedDodgeResolutionPresentations} runeExpiryVfx={EnemyProjectile.ReplicatedExpiryResolutionPresentations} runeDuplicateExpirySuppressed={EnemyProjectile.ReplicatedDuplicateExpiryPresentationsSuppressed} runeReplaced={EnemyProjectile.ReplicatedVisualReplacements} safeLanes={BossSafeLaneIndicator.Presentations} targetLocks={BossFissureTargetIndicator.Presentations} overheadTargets={BossFissureTargetIndicator.OverheadPresentations} targetRole={BossFissureTargetIndicator.LastPresentedRole} followsTarget={BossFissureTargetIndicator.LastPresentationFollowedTarget} localTargetCues={CombatFeedback.LocalBossTargetCuesPlayed} runeHitPoint={enemy?.LastRemoteRuneProjectileHitPoint} runeDodgePoint={enemy?.LastRemoteRuneProjectileDodgePoint} runeElapsed={enemy?.LastRemoteRuneProjectileElapsed ?? -1f:0.000}s late={enemy?.RemoteLateActionsRecovered ?? 0} lateActions=0x{enemy?.RemoteLateActionMask ?? 0:X} duplicate={enemy?.RemoteDuplicateActionsDiscarded ?? 0} stale={enemy?.RemoteStaleActionsDiscarded ?? 0}/bossFissure:{enemy?.RemoteStaleBossFissureActionsDiscarded ?? 0} droppedCancels={enemy?.DevelopmentDroppedActionCancels ?? 0} resolutions={enemy?.RemoteActionResolutions ?? 0} preventedResolutions={enemy?.RemoteDuplicateResolutionsPrevented ?? 0} delta={enemy?.LastRemoteAnimationTimingDelta ?? -1f:0.000}s passed={animationSyncPassed}");
            // Contact sockets must equal the sum of stagger, dodge recovery and intercept guard
            // presentations, the mask must include bits 2 and 8, and exactly one dodge afterimage
            // is allowed.
            bool contactSocketPassed = enemy != null && enemy.RemoteBossRuneContactSockets ==
                enemy.RemoteBossRuneHitStaggerPresentations + enemy.RemoteBossRuneDodgeRecoveryPresentations +
                enemy.RemoteBossRuneInterceptGuardPresentations &&
                (enemy.RemoteBossRuneContactSocketMask & 2) != 0 && (enemy.RemoteBossRuneContactSocketMask & 8) != 0 &&
                enemy.RemoteBossRuneDodgeAfterimages == 1;
            Debug.Log(
                $"[BossRuneContactSocketClientSmoke] contacts={enemy?.RemoteBossRuneContactSockets ?? 0} reactions={enemy?.RemoteBossRuneHitStaggerPresentations ?? 0}/{enemy?.RemoteBossRuneDodgeRecoveryPresentations ?? 0}/{enemy?.RemoteBossRuneInterceptGuardPresentations ?? 0} mask=0x{enemy?.RemoteBossRuneContactSocketMask ?? 0:X} afterimages={enemy?.RemoteBossRuneDodgeAfterimages ?? 0} passed={contactSocketPassed}");
            // Handoff-reorder mode ends inside this block with exit code 0 or 68.
            if (BossRuneHandoffReorderOnlySmoke())
            {
                // The transition needs entry and retirement presentations that overlapped, with
                // none still retiring.
                bool handoffTransitionPassed = BossFissureTargetIndicator.HandoffEntryPresentations > 0 &&
                                               BossFissureTargetIndicator.HandoffRetirementPresentations > 0 &&
                                               BossFissureTargetIndicator.HandoffTransitionOverlaps > 0 &&
                                               BossFissureTargetIndicator.RetiringCount == 0;
                int ownerHandoffSignals = (enemy?.RemoteLocalBossTargetAcquires ?? 0) +
                                          (enemy?.RemoteLocalBossTargetReleases ?? 0);
                bool isBram = role == HeroRoleId.Bram;
                bool isNox = role == HeroRoleId.Nox;
                // Bram must see exactly one release with the Bram release cue and a light haptic,
                // Nox exactly one acquire with the Nox acquire cue and a critical haptic, both at
                // spatial blend 0.86 with one HUD presentation; any other role must see no handoff
                // signal and no HUD presentation.
                bool ownerHandoffPassed = isBram
                    ? ownerHandoffSignals == 1 && enemy.RemoteLocalBossTargetReleases == 1 &&
                      CombatFeedback.LocalBossTargetHandoffSignalsPlayed == 1 &&
                      CombatFeedback.LastLocalBossTargetHandoffRole == role &&
                      CombatFeedback.LastLocalBossTargetHandoffCue == CombatCue.BossTargetReleaseBram &&
                      Mathf.Abs(CombatFeedback.LastLocalBossTargetHandoffSpatialBlend - .86f) < .001f &&
                      survivalUi != null && survivalUi.BossTargetHandoffHudPresentations == 1 &&
                      survivalUi.BossTargetHandoffHudLabel == CombatFeedback.LastLocalBossTargetHandoffLabel &&
                      survivalUi.BossTargetHandoffHudLabel.Equals(CombatHudText.RuneTargetHandoff(
                          CombatFeedback.LastLocalBossTargetHandoffRole, false)) &&
                      CombatFeedback.LastLocalBossTargetHandoffHaptic == CombatHaptic.Light
                    : isNox
                        ? ownerHandoffSignals == 1 && enemy.RemoteLocalBossTargetAcquires == 1 &&
                          CombatFeedback.LocalBossTargetHandoffSignalsPlayed == 1 &&
                          CombatFeedback.LastLocalBossTargetHandoffRole == role &&
                          CombatFeedback.LastLocalBossTargetHandoffCue == CombatCue.BossTargetAcquireNox &&
                          Mathf.Abs(CombatFeedback.LastLocalBossTargetHandoffSpatialBlend - .86f) < .001f &&
                          survivalUi != null && survivalUi.BossTargetHandoffHudPresentations == 1 &&
                          survivalUi.BossTargetHandoffHudLabel.Equals(CombatHudText.RuneTargetHandoff(
                              CombatFeedback.LastLocalBossTargetHandoffRole, true)) &&
                          CombatFeedback.LastLocalBossTargetHandoffHaptic == CombatHaptic.Critical
                        : ownerHandoffSignals == 0 && CombatFeedback.LocalBossTargetHandoffSignalsPlayed == 0 &&
                          survivalUi != null && survivalUi.BossTargetHandoffHudPresentations == 0;
                int lumiAcquirePoses = 0;
                int lumiReleasePoses = 0;
                int bramReleasePoses = 0;
                int noxPoses = 0;
                // Tallies handoff poses per role over the active character visuals; any role other
                // than Lumi or Bram adds both pose kinds into noxPoses.
                foreach (CharacterVisual visual in CharacterVisual.ActiveVisuals)
                    if (visual != null)
                    {
                        if (visual.RoleId == HeroRoleId.Lumi)
                        {
                            lumiAcquirePoses += visual.BossRuneTargetAcquirePosePresentations;
                            lumiReleasePoses += visual.BossRuneTargetReleasePosePresentations;
                        }
                        else if (visual.RoleId == HeroRoleId.Bram)
                            bramReleasePoses += visual.BossRuneTargetReleasePosePresentations;
                        else
                            noxPoses += visual.BossRuneTargetAcquirePosePresentations +
                                        visual.BossRuneTargetReleasePosePresentations;
                    }

                // The handoff VFX must have used 9 points on mobile and 13 elsewhere, been
                // presented and completed exactly once with no budget rejection, and set bit 32 in
                // its role transition mask.
                int expectedPointCount = Application.isMobilePlatform ? 9 : 13;
                bool handoffWorldPassed = BossRuneHandoffVfx.Presentations == 1 &&
                                          BossRuneHandoffVfx.CompletedPresentations == 1 &&
                                          BossRuneHandoffVfx.ActiveCount == 0 && BossRuneHandoffVfx.BudgetRejections == 0 &&
                                          BossRuneHandoffVfx.MaximumPointCount == expectedPointCount &&
                                          (BossRuneHandoffVfx.RoleTransitionMask & 32) != 0 &&
                                          enemy.RemoteBossFissureSlotHandoffs == 1 &&
                                          enemy.RemoteBossFissureSlotReleases == 2 &&
                                          enemy.RemoteBossFissureSlotAcquires == 1 &&
                                          enemy.RemoteBossRuneFallbackPressureConversions == 1 &&
                                          lumiAcquirePoses == 0 && lumiReleasePoses == 1 && bramReleasePoses == 1 &&
                                          noxPoses == 1;
                // Follow-up orders need at least three reduced orders, two each of pulse, cage and
                // sweep, a required role mask of exactly 6, and every bit of the adapt action mask
                // in the animation timing mask.
                bool followUpsPassed = NetworkEnemyAgent.RemoteReducedBossRuneAdaptFollowUpOrders >= 3 &&
                                       NetworkEnemyAgent.RemoteBossRuneAdaptPulseOrders >= 2 &&
                                       NetworkEnemyAgent.RemoteBossRuneAdaptCageOrders >= 2 &&
                                       NetworkEnemyAgent.RemoteBossRuneAdaptSweepOrders >= 2 &&
                                       enemy.LastBossRuneAdaptRequiredRoleMask == 6 &&
                                       (enemy.RemoteAnimationTimingActionMask & expectedAdaptActionMask) ==
                                       expectedAdaptActionMask &&
                                       CombatFeedback.PrismCageWindupsPlayed >= 2 &&
                                       CombatFeedback.PrismCageImpactsPlayed >= 2 &&
                                       CombatFeedback.PrismSweepWindupsPlayed >= 2 &&
                                       CombatFeedback.PrismSweepImpactsPlayed >= 2;
                // Screen diameter and line width limits are larger on mobile (118 and 3.1) than
                // elsewhere (102 and 2.5); the LOD scale may not exceed 3.21.
                bool adaptWorldPassed = BossRuneAdaptWorldIndicator.Presentations >= 3 &&
                                        BossRuneAdaptWorldIndicator.ActiveCount == 0 &&
                                        (BossRuneAdaptWorldIndicator.ReducedRoleMask & 6) == 6 &&
                                        BossRuneAdaptWorldIndicator.MinimumScreenDiameter >=
                                        (Application.isMobilePlatform ? 118f : 102f) &&
                                        BossRuneAdaptWorldIndicator.MinimumLineWidth >=
                                        (Application.isMobilePlatform ? 3.1f : 2.5f) &&
                                        BossRuneAdaptWorldIndicator.MaximumLodScale <= 3.21f;
                // Outside mobile the performance report is never filled, and this term passes.
                bool performancePassed = !Application.isMobilePlatform || handoffPerformanceReport.Passed;
                bool handoffPassed = enemy != null && enemy.RemoteBossFissureTargetHandoffs > 0 && distributedPassed &&
                                     enemy.RemoteStaleBossFissureActionsDiscarded > 0 && targetWarningPassed &&
                                     handoffTransitionPassed && ownerHandoffPassed && handoffWorldPassed &&
                                     followUpsPassed && adaptWorldPassed && performancePassed;
                Debug.Log(
                    $"[NetworkBossRuneHandoffReorderClientSmoke] role={role} delay={SmokeActionDelayMilliseconds()}ms handoffs={enemy?.RemoteBossFissureTargetHandoffs ?? 0} staleBossFissure={enemy?.RemoteStaleBossFissureActionsDiscarded ?? 0} distributed={distributedPassed} warning={targetWarningPassed} transition=entry:{BossFissureTargetIndicator.HandoffEntryPresentations}/retire:{BossFissureTargetIndicator.HandoffRetirementPresentations}/overlap:{BossFissureTargetIndicator.HandoffTransitionOverlaps}/active:{BossFissureTargetIndicator.RetiringCount} owner=acquire:{enemy?.RemoteLocalBossTargetAcquires ?? 0}/release:{enemy?.RemoteLocalBossTargetReleases ?? 0}/signals:{CombatFeedback.LocalBossTargetHandoffSignalsPlayed}/hud:{survivalUi?.BossTargetHandoffHudPresentations ?? 0}/{CombatFeedback.LastLocalBossTargetHandoffLabel}/audio:{CombatFeedback.LastLocalBossTargetHandoffCue}@{CombatFeedback.LastLocalBossTargetHandoffSpatialBlend:F2}/haptic:{CombatFeedback.LastLocalBossTargetHandoffHaptic} world=present:{BossRuneHandoffVfx.Presentations}/complete:{BossRuneHandoffVfx.CompletedPresentations}/active:{BossRuneHandoffVfx.ActiveCount}/points:{BossRuneHandoffVfx.MaximumPointCount}/reject:{BossRuneHandoffVfx.BudgetRejections}/roles:0x{BossRuneHandoffVfx.RoleTransitionMask:X}/poses:{bramReleasePoses}->{lumiAcquirePoses}/nox:{noxPoses} followups=reduced:{NetworkEnemyAgent.RemoteReducedBossRuneAdaptFollowUpOrders}/P:{NetworkEnemyAgent.RemoteBossRuneAdaptPulseOrders}/C:{NetworkEnemyAgent.RemoteBossRuneAdaptCageOrders}/S:{NetworkEnemyAgent.RemoteBossRuneAdaptSweepOrders}/mask:0x{enemy.LastBossRuneAdaptRequiredRoleMask:X}/{followUpsPassed} adaptWorld=present:{BossRuneAdaptWorldIndicator.Presentations}/complete:{BossRuneAdaptWorldIndicator.CompletedPresentations}/active:{BossRuneAdaptWorldIndicator.ActiveCount}/roles:0x{BossRuneAdaptWorldIndicator.ReducedRoleMask:X}/diameter:{BossRuneAdaptWorldIndicator.MinimumScreenDiameter:0.0}px/line:{BossRuneAdaptWorldIndicator.MinimumLineWidth:0.0}px/lod:{BossRuneAdaptWorldIndicator.MaximumLodScale:0.00}/{adaptWorldPassed} performance={performancePassed} passed={handoffPassed}");
                suppressDisconnectRecovery = true;
                if (IsRunning) manager.Shutdown();
                yield return null;
                Application.Quit(handoffPassed ? 0 : 68);
                yield break;
            }

            // Base gate for the chained stages below: a connected client with matching role and
            // build, the first replicated hit, the boss-sequence and synergy results, at least one
            // snapshot, and a network replica running seed 424242.
            bool initialPassed = locomotionFilterPassed && IsClient && owner != null && owner.RoleId == role &&
                                 owner.BuildCode == buildCode &&
                                 enemy != null && enemy.ReplicatedHealthFraction < .999f &&
                                 enemy.RemoteActionsReceived > 0 &&
                                 enemy.LastHitSequence > 0 && enemy.LastHitSurface != 0 && animationSyncPassed &&
                                 synergyPassed &&
                                 NetworkExpeditionState.Active?.RemoteSnapshotsReceived > 0 &&
                                 activeGame?.NetworkReplicaActive == true && activeGame.RunSeed == 424242;
            Debug.Log(
                $"[ClientRoleSynergySmoke] role={role} chargeUpdates={NetworkEnemyAgent.RemoteRoleSynergyChargeUpdates} worldUpdates={enemy?.WorldSynergyIndicatorUpdates ?? 0} worldPeakRoles={enemy?.WorldSynergyIndicatorPeakRoles ?? 0} bursts={NetworkEnemyAgent.RemoteRoleSynergyBursts} hud={NetworkEnemyAgent.RoleSynergyAnnouncementRemaining:0.00}s passed={synergyPassed}");
            // Same rift-mark rule as the Nox mode: at least one application and a last duration
            // within 0.001 of 5.
            bool noxMarkActual = enemy != null && enemy.RemoteNoxRiftMarkApplications > 0 &&
                                 Mathf.Abs(enemy.LastRemoteNoxRiftMarkDuration - 5f) < .001f;
            bool roleSkillLifecycle = enemy?.DevelopmentProbeRoleSkillHitLifecycle() ?? false;
            bool roleSkillPassed = enemy != null && enemy.RemoteRoleSkillHitPresentations >= 4 && noxMarkActual &&
                                   roleSkillLifecycle;
            Debug.Log(
                $"[NetworkRoleSkillHitClientSmoke] role={role} presentations={enemy?.RemoteRoleSkillHitPresentations ?? 0} seeks={enemy?.RemoteRoleSkillHitTimelineSeeks ?? 0} late={enemy?.RemoteRoleSkillHitLateSkipped ?? 0} duplicates={enemy?.RemoteDuplicateRoleSkillHitsDiscarded ?? 0} roles=0x{enemy?.RemoteRoleSkillHitRoleMask ?? 0:X} results=0x{enemy?.RemoteRoleSkillHitResultMask ?? 0:X} noxMark={enemy?.RemoteNoxRiftMarkApplications ?? 0}/{enemy?.LastRemoteNoxRiftMarkDuration ?? 0:0.000}s/actual:{noxMarkActual} age={enemy?.MaximumRemoteRoleSkillHitAge ?? 0:0.000}s lifecycle={roleSkillLifecycle} passed={roleSkillPassed}");
            // Nox's basic rune visual resolution is required only on a Bram client, Bram's
            // secondary impacts only on a Nox client (the && terms bind before ||), and Lumi's
            // rift consume with positive bonus damage on every client.
            bool noxBasicActual = role != HeroRoleId.Bram || RuneProjectile.RemoteBasicVisualsResolved > 0;
            bool bramBasicActual = role != HeroRoleId.Nox || BramSecondaryImpactCoordinator.BatchesCreated > 0 &&
                BramSecondaryImpactCoordinator.PulsesPresented > 0 &&
                BramSecondaryImpactCoordinator.ContactsPresented > 0;
            bool lumiRiftActual = enemy != null && enemy.NetworkBasicRiftMarkConsumePresentations > 0 &&
                                  enemy.LastNetworkRiftMarkBonusDamage > 0f;
            bool basicLifecycle = enemy?.DevelopmentProbeBasicAttackHitLifecycle() ?? false;
            bool basicPassed = basicLifecycle && noxBasicActual && bramBasicActual && lumiRiftActual;
            Debug.Log(
                $"[NetworkBasicAttackHitClientSmoke] role={role} presentations={enemy?.RemoteBasicAttackHitPresentations ?? 0} seeks={enemy?.RemoteBasicAttackHitTimelineSeeks ?? 0} late={enemy?.RemoteBasicAttackHitLateSkipped ?? 0} duplicates={enemy?.RemoteDuplicateBasicAttackHitsDiscarded ?? 0} roles=0x{enemy?.RemoteBasicAttackHitRoleMask ?? 0:X} results=0x{enemy?.RemoteBasicAttackHitResultMask ?? 0:X} combos=0x{enemy?.RemoteBasicAttackHitComboMask ?? 0:X} audio={enemy?.RemoteBasicAttackAudioPresentations ?? 0}/late:{enemy?.RemoteBasicAttackAudioLateSkipped ?? 0}/roles:0x{CombatFeedback.RemoteRoleAttackRoleMask:X}/seekError:{CombatFeedback.MaximumRemoteRoleAttackSeekError:0.000}s trails={enemy?.RemoteBasicAttackContactTrails ?? 0} hitStops={enemy?.RemoteBasicAttackHitStops ?? 0}/late:{enemy?.RemoteBasicAttackHitStopLateSkipped ?? 0} noxRune=spawn:{RuneProjectile.RemoteBasicVisualsSpawned}/resolve:{RuneProjectile.RemoteBasicVisualsResolved}/expire:{RuneProjectile.RemoteBasicVisualsExpired}/late:{RuneProjectile.RemoteBasicVisualsLateSkipped}/duplicate:{RuneProjectile.RemoteBasicVisualDuplicatesRejected}/stale:{RuneProjectile.RemoteBasicVisualStaleResolutionsRejected}/deferred:{RuneProjectile.RemoteBasicVisualDeferredResolutions}/seek:{RuneProjectile.MaximumRemoteBasicVisualSeekAge:0.000}s bramBatch={BramSecondaryImpactCoordinator.BatchesCreated}/pulse:{BramSecondaryImpactCoordinator.PulsesPresented}/contacts:{BramSecondaryImpactCoordinator.ContactsPresented}/duplicate:{BramSecondaryImpactCoordinator.DuplicateContactsRejected}/ordered:{BramSecondaryImpactCoordinator.OrderedFlushes}/signature:{BramSecondaryImpactCoordinator.LastOrderedTargetSignature} lumiRift={enemy?.NetworkBasicRiftMarkConsumePresentations ?? 0}/late:{enemy?.NetworkBasicRiftMarkConsumeLateSkipped ?? 0}/bonus:{enemy?.LastNetworkRiftMarkBonusDamage ?? 0f:0.000}/actual:{lumiRiftActual} actualNox={noxBasicActual} actualBram={bramBasicActual} age={enemy?.MaximumRemoteBasicAttackHitAge ?? 0:0.000}s lifecycle={basicLifecycle} passed={basicPassed}");
            // The rift mark must have been presented and cancelled and no longer be shown.
            bool riftMarkActual = enemy != null && enemy.RemoteRiftMarkPresentations > 0 &&
                                  enemy.RemoteRiftMarkCancellations > 0 &&
                                  !enemy.RemoteRiftMarkVisualActive;
            bool riftMarkLifecycle = enemy?.DevelopmentProbeRiftMarkLifecycle() ?? false;
            bool riftMarkPassed = riftMarkActual && riftMarkLifecycle;
            Debug.Log(
                $"[NetworkRiftMarkClientSmoke] role={role} presentations={enemy?.RemoteRiftMarkPresentations ?? 0} seeks={enemy?.RemoteRiftMarkTimelineSeeks ?? 0} lateJoin={enemy?.RemoteRiftMarkLateJoinRestores ?? 0} renewals={enemy?.RemoteRiftMarkRenewals ?? 0} expirations={enemy?.RemoteRiftMarkExpirations ?? 0} cancellations={enemy?.RemoteRiftMarkCancellations ?? 0} active={enemy?.RemoteRiftMarkVisualActive ?? false} actual={riftMarkActual} lifecycle={riftMarkLifecycle} passed={riftMarkPassed}");
            bool revivePassed = false;
            bool dodgePassed = false;
            // Revive and dodge run only when the base gate passed; their results are folded back
            // into initialPassed, so every later stage depends on them too.
            if (initialPassed)
            {
                CoopNetworkPlayer downedTarget = null;
                // Searches up to 3 s for a downed player not owned by this client; without one,
                // revivePassed stays false.
                float downedSearchUntil = Time.realtimeSinceStartup + 3f;
                while (Time.realtimeSinceStartup < downedSearchUntil)
                {
                    foreach (CoopNetworkPlayer candidate in CoopNetworkPlayer.ActivePlayers)
                        if (candidate != null && !candidate.IsOwner && candidate.IsDowned)
                        {
                            downedTarget = candidate;
                            break;
                        }

                    if (downedTarget != null) break;
                    yield return null;
                }

                if (downedTarget != null)
                {
                    // The hero is placed beside the downed player at its revive approach distance,
                    // to the left for Bram and to the right for other roles, with height fixed at
                    // 1.
                    if (activeGame?.Player != null)
                    {
                        Vector3 side = role == HeroRoleId.Bram ? Vector3.left : Vector3.right;
                        activeGame.Player.transform.position = downedTarget.transform.position +
                                                               side * activeGame.Player.ReviveApproachDistance;
                        activeGame.Player.transform.position = new Vector3(activeGame.Player.transform.position.x, 1f,
                            activeGame.Player.transform.position.z);
                        Debug.Log(
                            $"[ClientReviveSetup] role={role} hero={activeGame.Player.transform.position} owner={owner?.transform.position} target={downedTarget.transform.position} distance={Vector3.Distance(activeGame.Player.transform.position, downedTarget.transform.position):0.000}m targetId={downedTarget.NetworkObjectId} gameState=pause:{activeGame.IsPaused}/hero:{activeGame.ChoosingHero}/route:{activeGame.ChoosingRoute}/shared:{activeGame.IsSharedDecisionPending}/room:{activeGame.IsRoomTransitioning}/intro:{activeGame.IsHeroIntroPlaying}/run:{activeGame.IsRunOver || activeGame.IsRunComplete} recoveryLock={IsRecoveryInputLocked}");
                    }

                    // Holds the virtual revive input for up to 5 s or until the target is no
                    // longer downed, then releases it; the revive passes only if the target is up.
                    activeGame?.Player?.SetVirtualReviveHeld(true);
                    float progressUntil = Time.realtimeSinceStartup + 5f;
                    while (Time.realtimeSinceStartup < progressUntil && downedTarget.IsDowned)
                    {
                        yield return null;
                    }

                    activeGame?.Player?.SetVirtualReviveHeld(false);
                    revivePassed = !downedTarget.IsDowned;
                    Debug.Log(
                        $"[ClientReviveChannel] role={role} hero={activeGame?.Player?.transform.position} owner={owner?.transform.position} target={downedTarget.transform.position} distance={(activeGame?.Player != null ? Vector3.Distance(activeGame.Player.transform.position, downedTarget.transform.position) : -1f):0.000}m downed={downedTarget.IsDowned} progress={downedTarget.ReviveProgress:0.000} heroTarget={activeGame?.Player?.HasReviveTarget} approaching={activeGame?.Player?.IsApproachingRevive} reviving={activeGame?.Player?.IsReviving} submissions={owner?.DevelopmentReviveApproachSubmissions ?? 0} serverStates={owner?.DevelopmentReviveApproachStatesReceived ?? 0} presentation={owner?.RevivePresentationTargetId}");
                }

                // Also needs the party HUD to have observed a downed member; without a runtime UI
                // this is false.
                bool downedHudObserved = runtimeUi?.PartyHudObservedDowned ?? false;
                revivePassed &= downedHudObserved;
                Debug.Log(
                    $"[ClientPartyHudDownedSmoke] observed={downedHudObserved} revived={downedTarget != null && !downedTarget.IsDowned} passed={revivePassed}");
                if (revivePassed)
                {
                    // Sends a dash with false, waits up to 3 s for Dash as the last action, then
                    // up to 8 s for a Dodged outcome; the dodge must answer BossRetaliation with a
                    // positive sequence.
                    owner?.SendDashValidationSmokeAction(false);
                    float dodgeUntil = Time.realtimeSinceStartup + 3f;
                    while (Time.realtimeSinceStartup < dodgeUntil && owner?.LastAction != NetworkCombatAction.Dash)
                        yield return null;
                    float resultUntil = Time.realtimeSinceStartup + 8f;
                    while (Time.realtimeSinceStartup < resultUntil &&
                           owner?.LastSurvivalOutcome != NetworkSurvivalOutcome.Dodged)
                        yield return null;
                    dodgePassed = owner?.LastAction == NetworkCombatAction.Dash &&
                                  owner.LastSurvivalOutcome == NetworkSurvivalOutcome.Dodged &&
                                  owner.LastSurvivalAction == NetworkEnemyAction.BossRetaliation &&
                                  owner.LastSurvivalSequence > 0;
                    Debug.Log(
                        $"[ClientDodgeSmoke] action={owner?.LastAction} attack={owner?.LastSurvivalAction} outcome={owner?.LastSurvivalOutcome} sequence={owner?.LastSurvivalSequence} approved={dodgePassed}");
                }

                initialPassed &= revivePassed && dodgePassed;
            }

            // Deliberate reconnect: shut down, let a frame and 0.35 s pass, rejoin, then poll for
            // up to 8 s, re-reading owner from the local client's player object every frame.
            // Success needs a positive restore revision and the same role and build code as
            // before; suppressDisconnectRecovery is cleared afterwards whether or not the rejoin
            // succeeded.
            bool reconnected = false;
            if (initialPassed)
            {
                suppressDisconnectRecovery = true;
                manager.Shutdown();
                yield return null;
                yield return new WaitForSecondsRealtime(0.35f);
                RejoinLastSession();
                float reconnectUntil = Time.realtimeSinceStartup + 8f;
                while (Time.realtimeSinceStartup < reconnectUntil)
                {
                    owner = manager.LocalClient?.PlayerObject?.GetComponent<CoopNetworkPlayer>();
                    if (IsClient && owner != null && owner.RestoreRevision > 0 && owner.RoleId == role &&
                        owner.BuildCode == buildCode)
                    {
                        reconnected = true;
                        break;
                    }

                    yield return null;
                }

                suppressDisconnectRecovery = false;
            }

            bool blessingPassed = false;
            if (reconnected)
            {
                // The 5 s blessingChoiceUntil deadline covers both the wait for the host to start
                // choosing and the confirmation loop below, so time spent on the ready reset and
                // role change shortens the confirmation window.
                float blessingChoiceUntil = Time.realtimeSinceStartup + 5f;
                while (Time.realtimeSinceStartup < blessingChoiceUntil && activeGame?.HostChoosingBlessing != true)
                {
                    yield return null;
                }

                if (activeGame?.HostChoosingBlessing == true)
                {
                    // Readiness is cleared first; then the role is changed to Bram, whatever it
                    // was, and blessing index 0 is requested.
                    SetLocalReady(false);
                    float localReadyResetUntil = Time.realtimeSinceStartup + 1f;
                    while (Time.realtimeSinceStartup < localReadyResetUntil && IsLocalReady)
                    {
                        yield return null;
                    }

                    RequestLocalRoleChange(HeroRoleId.Bram);
                    float roleUntil = Time.realtimeSinceStartup + 2f;
                    while (Time.realtimeSinceStartup < roleUntil &&
                           manager.LocalClient?.PlayerObject?.GetComponent<CoopNetworkPlayer>()?.RoleId !=
                           HeroRoleId.Bram)
                    {
                        yield return null;
                    }

                    RequestLocalBlessingSelection(0);
                }

                while (Time.realtimeSinceStartup < blessingChoiceUntil)
                {
                    owner = manager.LocalClient?.PlayerObject?.GetComponent<CoopNetworkPlayer>();
                    // Confirmation needs the Bram role, a selected blessing and exactly 2 total
                    // stacks in the owner's build code.
                    if (owner != null && owner.RoleId == HeroRoleId.Bram && IsLocalBlessingSelected() &&
                        NetworkHeroBuildCodec.TotalStacks(owner.BuildCode) == 2)
                    {
                        blessingPassed = true;
                        break;
                    }

                    yield return null;
                }

                if (blessingPassed)
                {
                    // After 0.35 s the host must still be choosing; then readiness is set and the
                    // host must leave the choosing state within 2 s.
                    yield return new WaitForSecondsRealtime(0.35f);
                    blessingPassed = activeGame?.HostChoosingBlessing == true;
                    SetLocalReady(true);
                    float nextShopUntil = Time.realtimeSinceStartup + 2f;
                    while (Time.realtimeSinceStartup < nextShopUntil && activeGame?.HostChoosingBlessing == true)
                    {
                        yield return null;
                    }

                    blessingPassed &= activeGame?.HostChoosingBlessing == false;
                }
            }

            // Boss phase, weak point, final execution and death each run only if every earlier
            // stage passed, and each waits up to 2 s for its counter: two phase transitions, two
            // weak point windows with a hit, then one execution update and one death.
            bool phasePassed = false;
            if (initialPassed && reconnected && blessingPassed)
            {
                float phaseUntil = Time.realtimeSinceStartup + 2f;
                while (Time.realtimeSinceStartup < phaseUntil && NetworkEnemyAgent.RemoteBossPhaseTransitions < 2)
                {
                    yield return null;
                }

                phasePassed = NetworkEnemyAgent.RemoteBossPhaseTransitions >= 2;
            }

            bool weakPointPassed = false;
            if (initialPassed && reconnected && blessingPassed && phasePassed)
            {
                float weakPointUntil = Time.realtimeSinceStartup + 2f;
                while (Time.realtimeSinceStartup < weakPointUntil &&
                       (NetworkEnemyAgent.RemoteWeakPointWindows < 2 ||
                        NetworkEnemyAgent.RemoteWeakPointHits <= 0))
                {
                    yield return null;
                }

                weakPointPassed = NetworkEnemyAgent.RemoteWeakPointWindows >= 2 &&
                                  NetworkEnemyAgent.RemoteWeakPointHits > 0;
            }

            bool executionPassed = false;
            bool deathPassed = false;
            if (initialPassed && reconnected && blessingPassed && phasePassed && weakPointPassed)
            {
                float executionUntil = Time.realtimeSinceStartup + 2f;
                while (Time.realtimeSinceStartup < executionUntil &&
                       NetworkEnemyAgent.RemoteFinalExecutionUpdates <= 0)
                {
                    yield return null;
                }

                executionPassed = NetworkEnemyAgent.RemoteFinalExecutionUpdates > 0;
            }

            if (executionPassed)
            {
                float deathUntil = Time.realtimeSinceStartup + 2f;
                while (Time.realtimeSinceStartup < deathUntil && NetworkEnemyAgent.RemoteDeathsReceived <= 0)
                {
                    yield return null;
                }

                deathPassed = NetworkEnemyAgent.RemoteDeathsReceived > 0;
            }

            bool contributionPassed = false;
            if (deathPassed)
            {
                // Waits up to 10 s for the run to end, then polls the shared snapshot for up to 1
                // s; with no active expedition a default snapshot of zeros fails the damage term.
                float resultUntil = Time.realtimeSinceStartup + 10f;
                while (Time.realtimeSinceStartup < resultUntil && activeGame != null && !activeGame.IsRunOver &&
                       !activeGame.IsRunComplete)
                    yield return null;
                float reportUntil = Time.realtimeSinceStartup + 1f;
                while (Time.realtimeSinceStartup < reportUntil)
                {
                    ExpeditionNetworkSnapshot snapshot =
                        NetworkExpeditionState.Active?.Snapshot ?? default(ExpeditionNetworkSnapshot);
                    // Bram's defense must be at least 24 and approximately match the game's value,
                    // Nox's control at least 3 and match exactly, and the three roles' damage must
                    // sum above zero.
                    contributionPassed = snapshot.LumiDamage + snapshot.BramDamage + snapshot.NoxDamage > 0f &&
                                         snapshot.BramDefense >= 24f &&
                                         snapshot.NoxControl >= 3 && activeGame != null &&
                                         Mathf.Approximately(activeGame.RoleDefense(HeroRoleId.Bram), snapshot.BramDefense) &&
                                         activeGame.RoleControl(HeroRoleId.Nox) == snapshot.NoxControl;
                    if (contributionPassed) break;
                    yield return null;
                }

                Debug.Log(
                    $"[ClientContributionSmoke] damage={activeGame?.RoleDamage(HeroRoleId.Lumi) + activeGame?.RoleDamage(HeroRoleId.Bram) + activeGame?.RoleDamage(HeroRoleId.Nox):0.0} defense={activeGame?.RoleDefense(HeroRoleId.Bram):0.0} control={activeGame?.RoleControl(HeroRoleId.Nox) ?? 0} passed={contributionPassed}");
            }

            int partyRoleMask = 0;
            int partyCosmetics = 0;
            // The result screen must carry a three-member party; the role mask and cosmetic count
            // are only logged here.
            bool partyIdentityPassed = deathPassed &&
                                       ValidateResultPartySnapshot(activeGame, 3, out partyRoleMask, out partyCosmetics);
            Debug.Log(
                $"[ClientResultPartyIdentitySmoke] members=3 mask={partyRoleMask} cosmetics={partyCosmetics} passed={partyIdentityPassed}");
            bool rematchPassed = false;
            if (partyIdentityPassed)
            {
                // Waits up to 2 s for a rematch configuration with a positive revision, Ascendant
                // difficulty and seed 737373.
                float rematchUntil = Time.realtimeSinceStartup + 2f;
                while (Time.realtimeSinceStartup < rematchUntil &&
                       (RematchConfigRevision <= 0 ||
                        RematchDifficulty != ExpeditionDifficultyId.Ascendant ||
                        RematchSeed != 737373))
                {
                    yield return null;
                }

                // Waits until the end of the current frame, after that frame's updates, before the
                // rematch labels are read.
                yield return new WaitForEndOfFrame();
                AscentRuntimeUi rematchUi = FindFirstObjectByType<AscentRuntimeUi>();
                bool rematchConfigObserved = rematchUi != null &&
                                             rematchUi.ResultRematchConfigLabel.Contains("ASCENDANT") &&
                                             rematchUi.ResultRematchConfigLabel.Contains("737373");
                HeroRoleId previousRole = FindLocalNetworkPlayer()?.RoleId ?? HeroRoleId.Lumi;
                // The next role is the local role's index plus one, wrapped by the catalog count;
                // e.g. with three roles index 2 becomes 0. Lumi is assumed when no local player is
                // found.
                HeroRoleId nextRole =
                    (HeroRoleId)(((int)previousRole + 1) % HeroRoleCatalog.All.Count);
                CycleLocalRematchRole();
                float roleChangeUntil = Time.realtimeSinceStartup + 1f;
                while (Time.realtimeSinceStartup < roleChangeUntil &&
                       FindLocalNetworkPlayer()?.RoleId != nextRole)
                {
                    yield return null;
                }

                bool roleChanged = FindLocalNetworkPlayer()?.RoleId == nextRole;
                bool loadoutNoticeObserved = rematchUi != null &&
                                             rematchUi.ResultContinueLabel.Contains("다시 탐험 준비");
                // Sets rematch ready and waits up to 1 s for both the flag and the ready label.
                FindLocalNetworkPlayer()?.SetRematchReady(true);
                float readyUntil = Time.realtimeSinceStartup + 1f;
                while (Time.realtimeSinceStartup < readyUntil &&
                       (FindLocalNetworkPlayer()?.RematchReady != true ||
                        rematchUi == null ||
                        !rematchUi.ResultContinueLabel.Contains("준비 완료")))
                {
                    yield return null;
                }

                bool readyNoticeObserved = rematchUi != null &&
                                           rematchUi.ResultContinueLabel.Contains("준비 완료");
                // Waits up to 4 s for the new run to start; the rematch passes only with a fresh
                // run on Ascendant and seed 737373, the rotated role, readiness cleared, build
                // code 0 and positive health.
                float rematchStartUntil = Time.realtimeSinceStartup + 4f;
                while (Time.realtimeSinceStartup < rematchStartUntil && activeGame != null &&
                       (activeGame.IsRunOver || activeGame.IsRunComplete)) yield return null;
                CoopNetworkPlayer rematchSelf = FindLocalNetworkPlayer();
                rematchPassed = activeGame != null && !activeGame.IsRunOver && !activeGame.IsRunComplete &&
                                !activeGame.ChoosingHero &&
                                activeGame.DifficultyId == ExpeditionDifficultyId.Ascendant &&
                                activeGame.RunSeed == 737373 &&
                                rematchSelf != null && rematchSelf.RoleId == nextRole && !rematchSelf.RematchReady &&
                                rematchSelf.BuildCode == 0 && rematchSelf.Health > 0f;
                rematchPassed &= rematchConfigObserved && roleChanged && loadoutNoticeObserved && readyNoticeObserved;
            }

            Debug.Log(
                $"[ClientPartyRematchSmoke] observed={rematchPassed} localReady={FindLocalNetworkPlayer()?.RematchReady == true} build=0x{FindLocalNetworkPlayer()?.BuildCode ?? uint.MaxValue:X8}");

            int spawnedPlayers = 0;
            int jitterSuppressions = 0;
            int teleportResets = 0;
            bool locomotionRuntimePassed = true;
            // Counts spawned players and their filter statistics; any player whose top filtered
            // visual speed exceeds 1.351 times its role's move speed fails the check, e.g. more
            // than 8.106 for a move speed of 6.
            foreach (CoopNetworkPlayer networkPlayer in CoopNetworkPlayer.ActivePlayers)
            {
                if (networkPlayer == null || !networkPlayer.IsSpawned) continue;
                spawnedPlayers++;
                jitterSuppressions += networkPlayer.DevelopmentVisualJitterSuppressions;
                teleportResets += networkPlayer.DevelopmentVisualTeleportResets;
                locomotionRuntimePassed &= networkPlayer.DevelopmentMaximumFilteredVisualSpeed <=
                                           HeroRoleCatalog.Get(networkPlayer.RoleId).MoveSpeed * 1.351f;
            }

            // Exactly three spawned players and at least one jitter suppression are required;
            // teleport resets are only logged.
            locomotionRuntimePassed &= spawnedPlayers == 3 && jitterSuppressions > 0;
            Debug.Log($"[NetworkVisualLocomotionRuntimeSmoke] players={spawnedPlayers}/3 jitterSuppressions={jitterSuppressions} teleportResets={teleportResets} passed={locomotionRuntimePassed}");
            bool hostExitObserved = false;
            if (initialPassed && reconnected && blessingPassed && phasePassed && weakPointPassed && deathPassed)
            {
                // Waits up to 6 s for either completed host recovery or the client back at hero
                // selection with no network replica; if the session is still running afterwards, a
                // host waits 3.5 s and a client 0.4 s more.
                float recoveryUntil = Time.realtimeSinceStartup + 6f;
                while (Time.realtimeSinceStartup < recoveryUntil)
                {
                    bool hostRecoveryComplete = recoveryTransitionStage == HostRecoveryTransitionStage.Complete;
                    bool clientReturned = !IsRunning && activeGame?.NetworkReplicaActive == false &&
                                          activeGame.ChoosingHero;
                    if (hostRecoveryComplete || clientReturned)
                    {
                        hostExitObserved = true;
                        break;
                    }

                    yield return null;
                }

                if (hostExitObserved && IsRunning)
                {
                    yield return new WaitForSecondsRealtime(IsHost ? 3.5f : 0.4f);
                }
            }

            // Overall success needs every chained stage plus the prelude results; synergy enters
            // through initialPassed. The process exits with 0 on success and 3 otherwise.
            bool overallPassed = initialPassed && reconnected && blessingPassed && phasePassed && weakPointPassed &&
                                 executionPassed && deathPassed && contributionPassed && partyIdentityPassed &&
                                 rematchPassed && hostExitObserved && locomotionRuntimePassed &&
                                 skillWindupPassed && skillWindupLifecycle && skillReleasePassed &&
                                 skillReleaseLifecycle && directionalPassed &&
                                 dashPassed && dashLifecycle && attackPassed && attackLifecycle && basicPassed &&
                                 riftMarkPassed;
            // The failure text lists each stage flag with its counters, so one log line shows
            // which gate stopped the chain.
            string outcome = overallPassed
                ? $"Network client smoke passed: server combat/survival feedback, role synergy, synchronized boss phases/core weak point/final execution/death, network revive/dodge, reconnect, role/blessing approval, ready gate, and host migration/fallback recovery. endpoint={SmokeClientAddress()} conditions={SmokeNetworkConditions()}."
                : $"Network client smoke failed: network flow or host recovery timed out. Initial={initialPassed}, synergy={synergyPassed}, revive={revivePassed}, dodge={dodgePassed}, reconnect={reconnected}, blessing={blessingPassed}, phase={phasePassed}({NetworkEnemyAgent.RemoteBossPhaseTransitions}), weakPoint={weakPointPassed}({NetworkEnemyAgent.RemoteWeakPointWindows}/{NetworkEnemyAgent.RemoteWeakPointHits}), execution={executionPassed}({NetworkEnemyAgent.RemoteFinalExecutionUpdates}), death={deathPassed}, hostExit={hostExitObserved}, recovery={recoveryTransitionStage}, endpoint={SmokeClientAddress()}, conditions={SmokeNetworkConditions()}.";
            Debug.Log(outcome);
            if (IsRunning)
            {
                suppressDisconnectRecovery = true;
                manager.Shutdown();
            }

            yield return null;
            Application.Quit(overallPassed ? 0 : 3);
        }
    }
}
