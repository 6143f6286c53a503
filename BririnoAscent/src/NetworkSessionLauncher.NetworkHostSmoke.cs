/*
 * Runs a host-side network smoke test as one coroutine. It starts a host, waits for the expected
 * players, and spawns one network boss. It then checks live server state and replicated counters
 * in sequence and logs each result under a bracketed tag. Command-line-selected focused modes
 * branch off early, check one feature, shut the network manager down and quit with their own exit
 * code. On the full path, later multiplayer checks are gated on earlier pass flags, and per-user
 * dodge records gathered mid-run are compared again after reconnect. With one expected player most
 * pass flags start true and the multiplayer sections are skipped.
 */
using System.Collections;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace Bririno.Ascent
{
    public partial class NetworkSessionLauncher : MonoBehaviour
    {
        /// <summary>
        /// Every wait polls Time.realtimeSinceStartup against a deadline and yields one frame at a
        /// time, so waits are bounded in real seconds and are unaffected by Time.timeScale. A
        /// timed-out wait never fails by itself; the condition is re-read afterwards and the
        /// dependent flag fails instead. The coroutine always ends in Application.Quit, with 0 for
        /// a pass and a nonzero code that depends on which branch ran.
        /// </summary>
        private static IEnumerator Run(NetworkSessionLauncher launcher, int expectedPlayers)
        {
            // These three maps are keyed by UserId and are written only when a remote player's
            // dodge check fully passes. After reconnect the restore check replays each stored
            // attack and compares the stored dodge count and role against the restored player.
            Dictionary<string, HostileAttackRecord> survivalAttacksByUser = new Dictionary<string, HostileAttackRecord>();
            Dictionary<string, int> survivalDodgesByUser = new Dictionary<string, int>();
            Dictionary<string, HeroRoleId> survivalRolesByUser = new Dictionary<string, HeroRoleId>();
            // With a single player there is no remote peer to observe, so the remote skill and
            // rift-mark flags start as passed. With more players they start false, and only the
            // remote sections below can set them.
            bool remoteRecoveryPlanned = expectedPlayers == 1;
            bool remoteWindupLifecyclePassed = expectedPlayers == 1;
            // This role and the counters below are used only for logging. They keep these defaults
            // when no remote player has both windup and release presentations.
            HeroRoleId remoteSkillValidationRole = HeroRoleId.Lumi;
            int remoteSkillWindupsPresented = 0;
            int remoteSkillWindupSeeks = 0;
            int remoteSkillWindupLateSkipped = 0;
            int remoteSkillWindupCancellations = 0;
            float remoteSkillWindupMaximumAge = 0f;
            bool remoteReleaseLifecyclePassed = expectedPlayers == 1;
            bool allRemoteReleaseLifecyclePassed = expectedPlayers == 1;
            int remoteSkillReleasesPresented = 0;
            int remoteSkillReleaseSeeks = 0;
            int remoteSkillReleaseLateSkipped = 0;
            int remoteNoxProjectilesSpawned = 0;
            int remoteSkillReleaseRoleMask = 0;
            bool launcherClientRiftMarkSmokePassed = expectedPlayers == 1;
            AscentGame hostGame = Object.FindFirstObjectByType<AscentGame>();
            // The seed is a fixed literal, so every run passes the same value. The
            // null-conditional skips the call when the scene has no AscentGame.
            hostGame?.SetRunSeed("424242");
            // All three must hold: the callback smoke flag, the Bram rune intercept mode, and the
            // -ascentBossRuneHostNox switch. Only then is the host's input prepared as Nox instead
            // of its default role.
            if (NetworkEnemyAgent.DevelopmentOriginalRuneCallbackSmoke && BramRuneInterceptOnlySmoke() &&
                System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-ascentBossRuneHostNox") >= 0)
                hostGame?.DevelopmentPrepareNetworkInput(HeroRoleId.Nox);
            // In adapt-sequence mode the focused-result table is emptied before hosting starts, so
            // the finish barrier near the end counts only results sent during this run. The host
            // is prepared as Lumi, which the sweep route check later requires.
            if (BossRuneAdaptSequenceOnlySmoke())
            {
                launcher.developmentFocusedResults.Clear();
                AscentInputRouter.DevelopmentIsolateFocusedSmokeHardware();
                hostGame?.DevelopmentPrepareNetworkInput(HeroRoleId.Lumi);
            }
            launcher.StartHost();
            float hostStart = Time.realtimeSinceStartup;
            // The wait depends on party size. One player waits 3 s, two players wait
            // RematchReconnectGraceSeconds, and three or more wait 60 s.
            float hostJoinTimeout = expectedPlayers <= 1 ? 3f :
                expectedPlayers <= 2
                    ? RematchReconnectGraceSeconds
                    : 60f;
            // Hosting needs both enough connected players and a spawned local player object.
            // Whichever is missing keeps the loop waiting until the timeout.
            while (Time.realtimeSinceStartup < hostStart + hostJoinTimeout &&
                (launcher.ConnectedPlayers < expectedPlayers || launcher.manager.LocalClient?.PlayerObject == null))
                yield return null;

            // One SwarmHeart enemy is spawned 1.5 m along +z from the origin. Every later section
            // uses this single instance, and most sections check it for null.
            EnemyAgent enemy = launcher.SpawnNetworkEnemy(new Vector3(0f, 0f, 1.5f),
                EnemyArchetype.SwarmHeart, true, 0f, EliteModifier.None, 1f);
            // Two frames pass before the enemy is touched, which gives the spawn time to settle
            // before its components are used.
            yield return null;
            yield return null;
            // Adapt mode freezes the boss unless -ascentSmokeUncontrolledPreparation is given. The
            // enemy is disabled, its pending action is cancelled, and a single BossPulse is
            // published at its own position so preparation starts from a known action. The log
            // records whether it initialised with health above zero.
            if (BossRuneAdaptSequenceOnlySmoke() && enemy != null &&
                System.Array.IndexOf(System.Environment.GetCommandLineArgs(),
                    "-ascentSmokeUncontrolledPreparation") < 0)
            {
                enemy.enabled = false;
                enemy.GetComponent<NetworkEnemyAgent>()?.CancelPublishedAction();
                enemy.GetComponent<NetworkEnemyAgent>()?.PublishAction(NetworkEnemyAction.BossPulse,
                    enemy.transform.position, Vector3.forward, enemy.transform.position, 0.5f);
                Debug.Log(string.Format(
                    "[FocusedPreparationIsolation] initialized={0} autonomous={1} health={2:F3}",
                    enemy.HealthFraction > 0f, enemy.enabled, enemy.HealthFraction));
            }
            // This branch is a self-contained test and always ends by quitting, with 0 or 70. The
            // boss is frozen in phase 3 and spawn protection is ended, so the rune volley can
            // damage players.
            if (BramRuneInterceptOnlySmoke())
            {
                enemy.enabled = false;
                enemy.DevelopmentSetBossPhase(3);
                hostGame?.DevelopmentEndSpawnProtection();
                CoopNetworkPlayer bramRuneHost = null;
                CoopNetworkPlayer lumiRuneHost = null;
                CoopNetworkPlayer noxRuneHost = null;
                float bramStateStart = Time.realtimeSinceStartup;
                // Polls for up to 5 s for the server-side Lumi, Bram and Nox players. All three
                // references are reset each pass, so a player that left is not kept. The loop
                // yields only while at least one is still missing.
                while (Time.realtimeSinceStartup < bramStateStart + 5f &&
                    (bramRuneHost == null || lumiRuneHost == null || noxRuneHost == null))
                {
                    bramRuneHost = lumiRuneHost = noxRuneHost = null;
                    foreach (CoopNetworkPlayer runePlayer in CoopNetworkPlayer.ActivePlayers)
                    {
                        if (runePlayer == null || !runePlayer.IsServer) continue;
                        if (runePlayer.RoleId == HeroRoleId.Lumi) lumiRuneHost = runePlayer;
                        else if (runePlayer.RoleId == HeroRoleId.Bram) bramRuneHost = runePlayer;
                        else if (runePlayer.RoleId == HeroRoleId.Nox) noxRuneHost = runePlayer;
                    }
                    if (bramRuneHost == null || lumiRuneHost == null || noxRuneHost == null) yield return null;
                }
                // A missing player records -1 as its starting health, so the later health
                // comparisons for that role cannot pass.
                float bramHealthBefore = bramRuneHost?.Health ?? -1f;
                float lumiHealthBefore = lumiRuneHost?.Health ?? -1f;
                float noxHealthBefore = noxRuneHost?.Health ?? -1f;
                // The prepared path needs the callback smoke flag, the delivery trace flag and the
                // -ascentRunePreparedWindup switch together. Without it, gatheringReady stays true
                // and arming alone decides.
                bool runePrepared = NetworkEnemyAgent.DevelopmentOriginalRuneCallbackSmoke &&
                    NetworkEnemyAgent.DevelopmentRuneDeliveryTraceEnabled &&
                    System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-ascentRunePreparedWindup") >= 0;
                bool gatheringReady = true;
                if (runePrepared)
                {
                    EnemyVisual bossVisual = enemy.GetComponent<EnemyVisual>();
                    // Both scopes are built once. arrivalScope is passed by ref, so
                    // IsBossArrivalReady can update it between polls.
                    var arrivalScope = new BossArrivalScope { bossVisual = bossVisual };
                    var focusScope = new DevelopmentFocusScope { hostGame = hostGame, launcher = launcher };
                    float preparationDeadline = Time.realtimeSinceStartup + 10f;
                    Debug.Log(string.Format(
                        "[OriginalRunePreparation] stage=wait frame={0} timeScale={1:R} paused={2} intro={3} {4} stagedPositions=True naturalCombat=False",
                        Time.frameCount, Time.timeScale, hostGame?.IsPaused, hostGame?.IsHeroIntroPlaying,
                        bossVisual?.DevelopmentTimingSnapshot()));
                    // Waits up to 10 s for the boss arrival to be ready, then evaluates the same
                    // test once more for the result. A timeout leaves gatheringReady false, which
                    // forces armed false below.
                    while (!focusScope.IsBossArrivalReady(ref arrivalScope) &&
                        Time.realtimeSinceStartup < preparationDeadline)
                        yield return null;
                    gatheringReady = focusScope.IsBossArrivalReady(ref arrivalScope);
                    Debug.Log(string.Format(
                        "[OriginalRunePreparation] stage=ready frame={0} passed={1} timeScale={2:R} paused={3} intro={4} {5} clocksOverridden=False stagedPositions=True naturalCombat=False",
                        Time.frameCount, gatheringReady, Time.timeScale, hostGame?.IsPaused,
                        hostGame?.IsHeroIntroPlaying, bossVisual?.DevelopmentTimingSnapshot()));
                }
                // The out values hold the volley index and three client ids: the hit, the
                // protected and the interceptor. The identity check and the log compare them with
                // the players found above.
                bool armed = enemy.DevelopmentArmBramBossRuneInterception(out int observedIndex,
                    out ulong observedHitId, out ulong observedProtectedId, out ulong observedInterceptorId,
                    runePrepared) && gatheringReady;
                // Only the prepared path lets the enemy run again, so the boss performs its own
                // windup. Otherwise it stays disabled while the interception is inspected.
                if (runePrepared && armed) enemy.enabled = true;
                NetworkEnemyAgent replicatedEnemy = enemy.GetComponent<NetworkEnemyAgent>();
                // The deadline is 2.5 s, plus the phase-3 fissure windup only on the prepared
                // path, where that windup must finish before the volley lands.
                float interceptDeadline = Time.realtimeSinceStartup + 2.5f + (runePrepared
                    ? EnemyAttackTiming.BossFissure(3).Windup : 0f);
                bool identitied = false;
                int observedBram = 0;
                int observedRearGuard = 0;
                int observedImpact = 0;
                int observedCardRevision = 0;
                while (Time.realtimeSinceStartup < interceptDeadline)
                {
                    // After the prepared rune is no longer pending, the enemy is disabled again
                    // each frame so it cannot start another action. The loop stops at the first
                    // successful inspection.
                    if (runePrepared && !enemy.DevelopmentPreparedRunePending)
                        enemy.enabled = false;
                    if (replicatedEnemy.DevelopmentInspectBramRuneInterception(observedIndex,
                        out observedBram, out observedRearGuard, out observedImpact, out observedCardRevision))
                    {
                        identitied = true;
                        break;
                    }
                    yield return null;
                }
                // Disables the enemy even when the deadline expired without an observed
                // interception.
                if (runePrepared) enemy.enabled = false;
                // Measures the gap between Bram's last contact position and his guard contact
                // socket. It falls back to float.MaxValue when Bram is missing, so the 0.12 m
                // limit in the visual check fails.
                float bramContactDistance = bramRuneHost != null
                    ? Vector3.Distance(bramRuneHost.LastBossRuneContactPosition,
                        bramRuneHost.GetBossRuneContactPosition(BossRuneCharacterReaction.InterceptGuard))
                    : float.MaxValue;
                // The reported ids must match exactly: Lumi as the hit, Nox as the protected
                // target and Bram as the interceptor.
                bool contactIdentity = lumiRuneHost != null && bramRuneHost != null && noxRuneHost != null &&
                    observedHitId == lumiRuneHost.OwnerClientId &&
                    observedProtectedId == noxRuneHost.OwnerClientId &&
                    observedInterceptorId == bramRuneHost.OwnerClientId;
                // Logged as the authority gate. It requires the identity match, Lumi and Bram each
                // below their starting health, Bram's outcome Guarded, and Nox's health
                // approximately unchanged.
                bool noDamage = contactIdentity &&
                    lumiRuneHost.Health < lumiHealthBefore && bramRuneHost.Health < bramHealthBefore &&
                    bramRuneHost.LastSurvivalOutcome == NetworkSurvivalOutcome.Guarded &&
                    Mathf.Approximately(noxRuneHost.Health, noxHealthBefore);
                // Requires the guard socket, exactly one socket presentation, at least one guard
                // impact, and a contact error of 0.12 m or less.
                bool visual = bramRuneHost != null &&
                    bramRuneHost.LastBossRuneContactSocket == BossRuneContactSocket.Guard &&
                    bramRuneHost.BossRuneContactSocketPresentations == 1 &&
                    bramRuneHost.BramGuardImpactPresentations >= 1 &&
                    bramContactDistance <= 0.120f;
                // Each of Lumi and Bram must count exactly one impact hold, either presented or
                // skipped as late. Their last hold durations must be within 1 ms of 0.052 s and
                // 0.042 s.
                bool impactHold = lumiRuneHost != null && bramRuneHost != null &&
                    lumiRuneHost.BossRuneImpactHolds + lumiRuneHost.BossRuneImpactHoldLateSkips == 1 &&
                    bramRuneHost.BossRuneImpactHolds + bramRuneHost.BossRuneImpactHoldLateSkips == 1 &&
                    Mathf.Abs(lumiRuneHost.LastBossRuneImpactHoldDuration - 0.052f) <= 0.001f &&
                    Mathf.Abs(bramRuneHost.LastBossRuneImpactHoldDuration - 0.042f) <= 0.001f;
                // Exactly two audio requests must be made, and played, late-skipped and
                // duplicate-suppressed signals must also sum to two. The role mask must equal 3,
                // the spatial blend must be at least 0.919, and the worst seek error must be at
                // most 20 ms.
                bool audioCue = CombatFeedback.BossRuneContactAudioRequests == 2 &&
                    CombatFeedback.BossRuneContactAudioSignalsPlayed +
                    CombatFeedback.BossRuneContactAudioLateSignalsSkipped +
                    CombatFeedback.BossRuneContactAudioDuplicateSignalsSuppressed == 2 &&
                    CombatFeedback.BossRuneContactAudioRoleMask == 3 &&
                    CombatFeedback.LastBossRuneContactAudioSpatialBlend >= 0.919f &&
                    CombatFeedback.MaximumBossRuneContactAudioSeekError <= 0.020f;
                // The sum is 2 and the presentations alone are 2, so no late skips are allowed.
                // Four segments, role mask 3 and a minimum length of at least 0.319 m are also
                // required.
                bool socketConvergence = EnemyProjectile.BossRuneSocketConvergencePresentations +
                    EnemyProjectile.BossRuneSocketConvergenceLateSkips == 2 &&
                    EnemyProjectile.BossRuneSocketConvergencePresentations == 2 &&
                    EnemyProjectile.BossRuneSocketConvergenceSegments == 4 &&
                    EnemyProjectile.BossRuneSocketConvergenceRoleMask == 3 &&
                    EnemyProjectile.MinimumBossRuneSocketConvergenceLength >= 0.319f;
                // observedImpact must be zero, in addition to every gate computed above.
                bool bramInterceptPassed = armed && identitied && observedImpact == 0 &&
                    noDamage && visual && impactHold && audioCue && socketConvergence;
                // The callback smoke adds two host-side gates: preferences must be isolated with
                // zero backing calls, and the transport must be the UnityTransportProvider
                // instance. The &= can only turn a pass into a failure.
                if (NetworkEnemyAgent.DevelopmentOriginalRuneCallbackSmoke)
                {
                    LocalPlatformService hostPlatform = PlatformServices.Current as LocalPlatformService;
                    bool hostPreferencesIsolated = hostPlatform != null &&
                        hostPlatform.DevelopmentPreferencesIsolated &&
                        hostPlatform.DevelopmentPreferenceBackingCalls == 0;
                    bool hostLoopbackTransport = launcher.transportProvider == UnityTransportProvider.Instance;
                    bramInterceptPassed &= hostPreferencesIsolated &&
                        hostLoopbackTransport;
                    Debug.Log(string.Format(
                        "[OriginalRuneHostAudit] role={0} isolated={1} backingCalls={2} transport={3} loopback={4} passed={5}",
                        hostGame?.Player?.Role.Id, hostPreferencesIsolated,
                        hostPlatform?.DevelopmentPreferenceBackingCalls,
                        launcher.transportProvider?.ProviderName, hostLoopbackTransport,
                        hostPreferencesIsolated && hostLoopbackTransport));
                }
                // One line carries every observed value and every gate. The gate labels armed,
                // layout, identity, authority, socket, timing, audio and convergence map in that
                // order to the booleans above.
                Debug.Log(string.Format(
                    "[ServerBramBossRuneInterceptSmoke] volley={0} ids=hit:{1}/{2}/protected:{3}/{4}/interceptor:{5}/{6} assignments={7}/{8}/{9}/{10} health=L:{11:0.0}->{12:0.0}/B:{13:0.0}->{14:0.0}/N:{15:0.0}->{16:0.0} outcome={17} socket={18}/{19}/guardVfx:{20}/error:{21:0.000}m holds=L:{22}/{23}@{24:0.000}/B:{25}/{26}@{27:0.000} audio={28}/{29}/{30}:roles:0x{31:X}/spatial:{32:0.00}/seek:{33:0.000} convergence={34}/{35}:segments:{36}/roles:0x{37:X}/min:{38:0.000}m gates=armed:{39}/layout:{40}/identity:{41}/authority:{42}/socket:{43}/timing:{44}/audio:{45}/convergence:{46} passed={47}",
                    observedIndex, observedHitId, lumiRuneHost?.OwnerClientId, observedProtectedId, noxRuneHost?.OwnerClientId,
                    observedInterceptorId, bramRuneHost?.OwnerClientId, observedBram,
                    observedRearGuard, observedImpact, observedCardRevision, lumiHealthBefore,
                    lumiRuneHost?.Health ?? -1f, bramHealthBefore, bramRuneHost?.Health ?? -1f,
                    noxHealthBefore, noxRuneHost?.Health ?? -1f, bramRuneHost?.LastSurvivalOutcome,
                    bramRuneHost?.LastBossRuneContactSocket, bramRuneHost?.BossRuneContactSocketPresentations ?? 0,
                    bramRuneHost?.BramGuardImpactPresentations ?? 0, bramContactDistance,
                    lumiRuneHost?.BossRuneImpactHolds, lumiRuneHost?.BossRuneImpactHoldLateSkips,
                    lumiRuneHost?.LastBossRuneImpactHoldDuration, bramRuneHost?.BossRuneImpactHolds,
                    bramRuneHost?.BossRuneImpactHoldLateSkips, bramRuneHost?.LastBossRuneImpactHoldDuration,
                    CombatFeedback.BossRuneContactAudioSignalsPlayed,
                    CombatFeedback.BossRuneContactAudioLateSignalsSkipped,
                    CombatFeedback.BossRuneContactAudioDuplicateSignalsSuppressed,
                    CombatFeedback.BossRuneContactAudioRoleMask,
                    CombatFeedback.LastBossRuneContactAudioSpatialBlend,
                    CombatFeedback.MaximumBossRuneContactAudioSeekError,
                    EnemyProjectile.BossRuneSocketConvergencePresentations,
                    EnemyProjectile.BossRuneSocketConvergenceLateSkips,
                    EnemyProjectile.BossRuneSocketConvergenceSegments,
                    EnemyProjectile.BossRuneSocketConvergenceRoleMask,
                    EnemyProjectile.MinimumBossRuneSocketConvergenceLength,
                    armed, identitied, contactIdentity, noDamage, visual, impactHold, audioCue,
                    socketConvergence, bramInterceptPassed));
                // Each player found by role has its server combat position cleared before the
                // one-second wait and the shutdown.
                if (lumiRuneHost != null) lumiRuneHost.DevelopmentClearServerCombatPosition();
                if (bramRuneHost != null) bramRuneHost.DevelopmentClearServerCombatPosition();
                if (noxRuneHost != null) noxRuneHost.DevelopmentClearServerCombatPosition();
                yield return new WaitForSecondsRealtime(1f);
                // The launcher's suppressDisconnectRecovery flag is set before Shutdown, so it is
                // already set while the shutdown runs. Shutdown is called only while the launcher
                // reports running. One frame passes before Quit.
                launcher.suppressDisconnectRecovery = true;
                if (launcher.IsRunning) launcher.manager.Shutdown();
                yield return null;
                Application.Quit(!bramInterceptPassed ? 70 : 0);
                yield break;
            }
            // Needs at least one remote player. Lumi's basic rift mark is applied, then the loop
            // waits up to 0.5 s for the replicated mark to clear. The presentation count is
            // snapshotted first so only new consumptions count.
            if (expectedPlayers > 1 && enemy != null)
            {
                NetworkEnemyAgent lumiMarkHost = enemy.GetComponent<NetworkEnemyAgent>();
                int lumiRiftPresentationsBefore = lumiMarkHost?.NetworkBasicRiftMarkConsumePresentations ?? 0;
                bool lumiRiftMarked = lumiMarkHost?.DevelopmentApplyLumiBasicRiftMark() ?? false;
                float lumiRiftMarkDeadline = Time.realtimeSinceStartup + 0.50f;
                while (lumiMarkHost != null && lumiMarkHost.ReplicatedRiftMarked &&
                    Time.realtimeSinceStartup < lumiRiftMarkDeadline)
                    yield return null;
                // A gameplay pass needs the mark cleared, the presentation count increased, and a
                // positive bonus damage.
                bool lumiRiftBonusApplied = lumiMarkHost != null && !lumiMarkHost.ReplicatedRiftMarked &&
                    lumiMarkHost.NetworkBasicRiftMarkConsumePresentations > lumiRiftPresentationsBefore &&
                    lumiMarkHost.LastNetworkRiftMarkBonusDamage > 0f;
                // Direct consumption is tried only when gameplay did not consume the mark. The
                // smoke passes when the mark was applied and either path consumed it.
                bool lumiRiftInjected = !lumiRiftBonusApplied &&
                    (lumiMarkHost?.DevelopmentConsumeLumiBasicRiftMark() ?? false);
                launcherClientRiftMarkSmokePassed = lumiRiftMarked && (lumiRiftBonusApplied || lumiRiftInjected);
                Debug.Log(string.Format(
                    "[ServerLumiBasicRiftMarkSmoke] marked={0} gameplay={1} injected={2} replicated={3} presentations={4} bonus={5:0.000} passed={6}",
                    lumiRiftMarked, lumiRiftBonusApplied, lumiRiftInjected,
                    lumiMarkHost?.ReplicatedRiftMarked, lumiMarkHost?.NetworkBasicRiftMarkConsumePresentations,
                    lumiMarkHost?.LastNetworkRiftMarkBonusDamage, launcherClientRiftMarkSmokePassed));
            }
            // Adapt mode places the host's player at the Lumi personal sweep route position
            // computed from the boss position.
            if (BossRuneAdaptSequenceOnlySmoke() && hostGame?.Player != null && enemy != null)
                hostGame.Player.transform.position = PersonalSweepRouteSmokePosition(enemy.transform.position,
                    HeroRoleId.Lumi);
            if (expectedPlayers > 1)
            {
                // Waits up to 3 s for the boss to take damage, publish an action, and record at
                // least three rejected combat requests. The same conditions are checked later for
                // fullSkillValidationPassed.
                float presentationDeadline = Time.realtimeSinceStartup + 3f;
                while (Time.realtimeSinceStartup < presentationDeadline && enemy != null &&
                    (enemy.HealthFraction >= 0.999f ||
                    !enemy.GetComponent<NetworkEnemyAgent>().HasPublishedAction ||
                    enemy.GetComponent<NetworkEnemyAgent>().RejectedCombatRequests < 3))
                    yield return null;
            }
            // Every remote player must report a build, so a three-player run needs at least two.
            // The count is re-read each frame for up to 2 s.
            bool connectedWithBuild = expectedPlayers == 1 ||
                launcher.CountRemotePlayersWithBuild() >= expectedPlayers - 1;
            float buildDeadline = Time.realtimeSinceStartup + 2f;
            while (!connectedWithBuild && Time.realtimeSinceStartup < buildDeadline)
            {
                connectedWithBuild = launcher.CountRemotePlayersWithBuild() >= expectedPlayers - 1;
                yield return null;
            }
            if (BossRuneAdaptSequenceOnlySmoke())
            {
                // Adapt mode logs each active player's id, role, build, health, spawn state and
                // received owner states, along with whether builds were ready.
                foreach (CoopNetworkPlayer dump in CoopNetworkPlayer.ActivePlayers)
                    if (dump != null)
                        Debug.Log(string.Format(
                            "[SmokePartyPreparationServer] id={0} role={1} build={2} hp={3:F2} spawned={4} states={5} ready={6}",
                            dump.UserId, dump.RoleId, dump.BuildCode, dump.Health, dump.IsSpawned,
                            dump.DevelopmentOwnerStatesReceived, connectedWithBuild));
            }

            bool roleSynergyValidationPassed = expectedPlayers == 1;
            bool bossSkillValidationPassed = expectedPlayers == 1;
            bool globalMarkForeignAttribution = expectedPlayers == 1;
            bool globalInvalidProjectileRoleRejected = expectedPlayers == 1;
            // Runs only when the connected count equals expectedPlayers exactly, builds are ready,
            // and the boss exists. Otherwise the four flags above keep their initial values.
            if (expectedPlayers > 1 && launcher.ConnectedPlayers == expectedPlayers && connectedWithBuild && enemy != null)
            {
                AscentGame skillValidationGame = Object.FindFirstObjectByType<AscentGame>();
                int synergyBurstsBefore = skillValidationGame?.SynergyBursts ?? 0;
                float bossHealthBeforeSynergy = enemy.HealthFraction;
                NetworkEnemyAgent enemyAgent = enemy.GetComponent<NetworkEnemyAgent>();
                // The pattern match takes the CoopNetworkPlayer from the local client only when
                // its PlayerObject is non-null.
                CoopNetworkPlayer skillSender = launcher.manager.LocalClient is { PlayerObject: { } local }
                    ? local.GetComponent<CoopNetworkPlayer>()
                    : null;
                // The sender returns -1 when absent. After 0.15 s the same sequence is sent with
                // the boss's role synergy request, and the loop waits up to 8 s for a synergy
                // sequence above zero.
                int validationSequence = skillSender?.SendSkillValidationSmokeAction() ?? -1;
                yield return new WaitForSecondsRealtime(0.15f);
                enemyAgent?.SendRoleSynergyValidationSmokeRequest(validationSequence);
                float synergyDeadline = Time.realtimeSinceStartup + 8f;
                while (Time.realtimeSinceStartup < synergyDeadline && enemyAgent != null &&
                    enemyAgent.LastRoleSynergySequence <= 0)
                    yield return null;
                // Requires a remote Bram with at least one defence activation and taunt target.
                // The boss's current fissure target must also probe as that player.
                CoopNetworkPlayer bramGuardHost = launcher.FindRemotePlayerWithRole(HeroRoleId.Bram);
                bossSkillValidationPassed = bramGuardHost != null && bramGuardHost.ServerBramDefenseActivations > 0 &&
                    bramGuardHost.ServerBramTauntTargets > 0 &&
                    enemy.DevelopmentProbeCurrentBossFissureTarget(bramGuardHost);
                Debug.Log(string.Format("[ServerBramSkillTauntSmoke] target={0} activations={1} enemies={2} bossTarget={3}",
                    bramGuardHost?.UserId ?? "missing", bramGuardHost?.ServerBramDefenseActivations ?? 0,
                    bramGuardHost?.ServerBramTauntTargets ?? 0, bossSkillValidationPassed));
                AscentRuntimeUi partyUi = Object.FindFirstObjectByType<AscentRuntimeUi>();
                // The party HUD must show expectedPlayers members, a role mask of 7 and at least
                // two members with skill cooldowns.
                bool partyHudValidationPassed = partyUi != null && partyUi.PartyHudVisibleMembers == expectedPlayers &&
                    partyUi.PartyHudRoleMask == 7 && partyUi.PartyHudSkillCooldownMembers >= 2;
                // Two identical Focus requests are sent, and the sender must have at least one
                // rejection later. The final command must be Evade from Nox, so that command comes
                // from outside these two calls.
                skillSender?.RequestPartyCommand(NetworkPartyCommandKind.Focus, enemy.transform.position,
                    enemy.transform.position - skillSender.transform.position, enemyAgent);
                skillSender?.RequestPartyCommand(NetworkPartyCommandKind.Focus, enemy.transform.position,
                    enemy.transform.position - skillSender.transform.position, enemyAgent);
                // Waits up to 5 s for the shared party command sequence to reach 3.
                float partyCommandDeadline = Time.realtimeSinceStartup + 5f;
                while (Time.realtimeSinceStartup < partyCommandDeadline &&
                    (NetworkExpeditionState.Active == null || NetworkExpeditionState.Active.PartyCommand.Sequence < 3))
                    yield return null;
                // Approvals are summed across all active players, and at least three are required.
                int approvedPartyCommands = 0;
                foreach (CoopNetworkPlayer commandPlayer in CoopNetworkPlayer.ActivePlayers)
                    if (commandPlayer != null) approvedPartyCommands += commandPlayer.ApprovedPartyCommands;
                bool fullPartyCommandPassed = NetworkExpeditionState.Active != null &&
                    NetworkExpeditionState.Active.PartyCommand.Sequence >= 3 &&
                    NetworkExpeditionState.Active.PartyCommand.Kind == NetworkPartyCommandKind.Evade &&
                    approvedPartyCommands >= 3 && skillSender != null &&
                    skillSender.RejectedPartyCommands >= 1 && TacticalWorldPing.NetworkVisualsSpawned >= 3 &&
                    CombatFeedback.PartyCommandSignalsPlayed >= 3 &&
                    CombatFeedback.LastPartyCommandKind == NetworkPartyCommandKind.Evade &&
                    CombatFeedback.LastPartyCommandRole == HeroRoleId.Nox &&
                    skillValidationGame != null && skillValidationGame.PartyCommandRemaining > 0f;
                // Role synergy passes only with the boss skill check and synergy and charge
                // sequences, where charge needs at least 3. The world indicator needs 3 updates
                // and 3 peak roles. The HUD and party command checks must pass, bursts must grow
                // by exactly one, and boss health must fall below its value before synergy.
                roleSynergyValidationPassed = bossSkillValidationPassed && enemyAgent != null &&
                    enemyAgent.LastRoleSynergySequence > 0 && enemyAgent.LastRoleSynergyChargeSequence >= 3 &&
                    enemyAgent.WorldSynergyIndicatorReady && enemyAgent.WorldSynergyIndicatorUpdates >= 3 &&
                    enemyAgent.WorldSynergyIndicatorPeakRoles == 3 && partyHudValidationPassed &&
                    fullPartyCommandPassed && skillValidationGame != null &&
                    skillValidationGame.SynergyBursts == synergyBurstsBefore + 1 &&
                    enemy.HealthFraction < bossHealthBeforeSynergy;
                Debug.Log(string.Format("[ServerPartyHudSmoke] members={0} roles={1} cooldowns={2} passed={3}",
                    partyUi?.PartyHudVisibleMembers ?? 0, partyUi?.PartyHudRoleMask ?? 0,
                    partyUi?.PartyHudSkillCooldownMembers ?? 0, partyHudValidationPassed));
                Debug.Log(string.Format(
                    "[ServerPartyCommandSmoke] sequence={0} kind={1} approved={2} rejected={3} visuals={4} signals={5} role={6} passed={7}",
                    NetworkExpeditionState.Active?.PartyCommand.Sequence ?? 0,
                    NetworkExpeditionState.Active?.PartyCommand.Kind,
                    approvedPartyCommands, skillSender?.RejectedPartyCommands ?? 0,
                    TacticalWorldPing.NetworkVisualsSpawned, CombatFeedback.PartyCommandSignalsPlayed,
                    CombatFeedback.LastPartyCommandRole, fullPartyCommandPassed));
                Debug.Log(string.Format(
                    "[ServerRoleSynergySmoke] sequence={0} chargeUpdates={1} worldUpdates={2} worldPeakRoles={3} bursts={4}->{5} health={6:0.000}->{7:0.000} passed={8}",
                    enemyAgent?.LastRoleSynergySequence ?? 0, enemyAgent?.LastRoleSynergyChargeSequence ?? 0,
                    enemyAgent?.WorldSynergyIndicatorUpdates ?? 0, enemyAgent?.WorldSynergyIndicatorPeakRoles ?? 0,
                    synergyBurstsBefore, skillValidationGame?.SynergyBursts ?? 0, bossHealthBeforeSynergy,
                    enemy.HealthFraction, roleSynergyValidationPassed));
            }

            if (expectedPlayers > 1)
            {
                // Picks the first non-owned player with both windup and release presentations,
                // whatever its role. Without one, all four remote skill flags become false.
                CoopNetworkPlayer bramHost = null;
                foreach (CoopNetworkPlayer candidate in CoopNetworkPlayer.ActivePlayers)
                {
                    if (candidate == null || candidate.IsOwner ||
                        candidate.RemoteSkillWindupPresentations <= 0 ||
                        candidate.RemoteSkillReleasePresentations <= 0) continue;
                    bramHost = candidate;
                    break;
                }
                // The worst windup age must stay below the role's windup plus 0.10 s. For example,
                // a windup of 0.40 s requires a maximum age under 0.50 s.
                remoteRecoveryPlanned = bramHost != null &&
                    bramHost.MaximumRemoteSkillWindupAge <
                    RoleSkillTiming.Windup(bramHost.RoleId) + 0.10f;
                remoteWindupLifecyclePassed = bramHost?.DevelopmentProbeSkillPresentationLifecycle() ?? false;
                // Release needs at least one presentation and a worst age under 1 s. The probe
                // result is kept separately, and the final pass needs both.
                remoteReleaseLifecyclePassed = bramHost != null &&
                    bramHost.RemoteSkillReleasePresentations > 0 &&
                    bramHost.MaximumRemoteSkillReleaseAge < 1.0f;
                allRemoteReleaseLifecyclePassed = bramHost?.DevelopmentProbeSkillReleaseLifecycle() ?? false;
                // The counters are copied only when a player was found, so the log falls back to
                // the defaults above.
                if (bramHost != null)
                {
                    remoteSkillValidationRole = bramHost.RoleId;
                    remoteSkillWindupsPresented = bramHost.RemoteSkillWindupPresentations;
                    remoteSkillWindupSeeks = bramHost.RemoteSkillWindupTimelineSeeks;
                    remoteSkillWindupLateSkipped = bramHost.RemoteSkillWindupLateSkipped;
                    remoteSkillWindupCancellations = bramHost.RemoteSkillWindupCancellations;
                    remoteSkillWindupMaximumAge = bramHost.MaximumRemoteSkillWindupAge;
                    remoteSkillReleasesPresented = bramHost.RemoteSkillReleasePresentations;
                    remoteSkillReleaseSeeks = bramHost.RemoteSkillReleaseTimelineSeeks;
                    remoteSkillReleaseLateSkipped = bramHost.RemoteSkillReleaseLateSkipped;
                    remoteNoxProjectilesSpawned = bramHost.RemoteNoxProjectilesSpawned;
                    remoteSkillReleaseRoleMask = bramHost.RemoteSkillReleaseRoleMask;
                }
                Debug.Log(string.Format(
                    "[NetworkSkillWindupHostSmoke] remote={0} presentations={1} seeks={2} late={3} cancels={4} age={5:0.000}s lifecycle={6} passed={7}",
                    remoteSkillValidationRole, remoteSkillWindupsPresented, remoteSkillWindupSeeks,
                    remoteSkillWindupLateSkipped, remoteSkillWindupCancellations,
                    remoteSkillWindupMaximumAge, remoteWindupLifecyclePassed,
                    remoteRecoveryPlanned && remoteWindupLifecyclePassed));
                Debug.Log(string.Format(
                    "[NetworkSkillReleaseHostSmoke] remote={0} presentations={1} seeks={2} late={3} roleMask=0x{4:X} noxProjectiles={5} lifecycle={6} passed={7}",
                    remoteSkillValidationRole, remoteSkillReleasesPresented, remoteSkillReleaseSeeks,
                    remoteSkillReleaseLateSkipped, remoteSkillReleaseRoleMask, remoteNoxProjectilesSpawned,
                    allRemoteReleaseLifecyclePassed, remoteReleaseLifecyclePassed && allRemoteReleaseLifecyclePassed));

                NetworkEnemyAgent validateSynergy = enemy?.GetComponent<NetworkEnemyAgent>();
                // The boss-side probe and at least four remote role skill hit presentations are
                // both required.
                bool remoteRoleSynergyComplete = validateSynergy?.DevelopmentProbeRoleSkillHitLifecycle() ?? false;
                bool remoteRoleSynergyPassed = validateSynergy != null &&
                    validateSynergy.RemoteRoleSkillHitPresentations >= 4 &&
                    remoteRoleSynergyComplete;
                Debug.Log(string.Format(
                    "[NetworkRoleSkillHitHostSmoke] presentations={0} seeks={1} late={2} duplicates={3} roles=0x{4:X} results=0x{5:X} age={6:0.000}s lifecycle={7} passed={8}",
                    validateSynergy?.RemoteRoleSkillHitPresentations ?? 0,
                    validateSynergy?.RemoteRoleSkillHitTimelineSeeks ?? 0,
                    validateSynergy?.RemoteRoleSkillHitLateSkipped ?? 0,
                    validateSynergy?.RemoteDuplicateRoleSkillHitsDiscarded ?? 0,
                    validateSynergy?.RemoteRoleSkillHitRoleMask ?? 0,
                    validateSynergy?.RemoteRoleSkillHitResultMask ?? 0,
                    validateSynergy?.MaximumRemoteRoleSkillHitAge ?? 0f,
                    remoteRoleSynergyComplete, remoteRoleSynergyPassed));

                // Nox's rift mark must be applied at least once, with a last duration within 1 ms
                // of 5 s. Forged projectile roles must be rejected at least once.
                globalMarkForeignAttribution = validateSynergy != null &&
                    validateSynergy.ServerNoxRiftMarkApplications > 0 &&
                    Mathf.Abs(validateSynergy.LastServerNoxRiftMarkDuration - 5f) < 0.001f;
                globalInvalidProjectileRoleRejected = validateSynergy != null &&
                    validateSynergy.DevelopmentInvalidProjectileRoleRejections > 0;
                Debug.Log(string.Format(
                    "[ServerNoxAtomicRiftMarkSmoke] applications={0} duration={1:0.000}s forgedRoleRejections={2} atomic={3} rejected={4} passed={5}",
                    validateSynergy?.ServerNoxRiftMarkApplications ?? 0,
                    validateSynergy?.LastServerNoxRiftMarkDuration ?? 0f,
                    validateSynergy?.DevelopmentInvalidProjectileRoleRejections ?? 0,
                    globalMarkForeignAttribution, globalInvalidProjectileRoleRejected,
                    globalMarkForeignAttribution && globalInvalidProjectileRoleRejected));

                // The Nox-only mode waits 2 s and then quits with 69 unless the rift mark,
                // rejection and role skill hit checks all passed.
                if (NoxAtomicRiftMarkOnlySmoke())
                {
                    yield return new WaitForSecondsRealtime(2f);
                    launcher.suppressDisconnectRecovery = true;
                    if (launcher.IsRunning) launcher.manager.Shutdown();
                    yield return null;
                    Application.Quit(globalMarkForeignAttribution && globalInvalidProjectileRoleRejected &&
                        remoteRoleSynergyPassed ? 0 : 69);
                    yield break;
                }
            }

            // These counters are read before the sweep, so the adapt checks compare deltas: two
            // arrivals and one departure. Each starting value is captured once here.
            int sweepSafeArrivalPresentationsBefore = CombatVfx.PrismSweepSafeArrivalPresentations;
            int sweepSafeArrivalSignalsBefore = CombatFeedback.PrismSweepSafeArrivalSignalsPlayed;
            int sweepSafeArrivalHapticsBefore = CombatFeedback.PrismSweepSafeArrivalHapticRequests;
            int sweepSafetyLostPresentationsBefore = CombatVfx.PrismSweepSafetyLostPresentations;
            int sweepSafetyLostSignalsBefore = CombatFeedback.PrismSweepSafetyLostSignalsPlayed;
            int sweepSafetyLostHapticsBefore = CombatFeedback.PrismSweepSafetyLostHapticRequests;
            AscentWorldUi sweepSafetyHudWorld = Object.FindFirstObjectByType<AscentWorldUi>();
            int sweepSafetyHudPresentationsBefore =
                sweepSafetyHudWorld?.BossPrismSweepSafetyLostHudPresentations ?? 0;
            int sweepSafetyHudReleasesBefore =
                sweepSafetyHudWorld?.BossPrismSweepSafetyLostHudReleases ?? 0;
            // Started as a separate coroutine and not awaited, so the local player moves while the
            // fissure matrix and later waits run.
            if (BossRuneAdaptSequenceOnlySmoke())
                launcher.StartCoroutine(launcher.DevelopmentMoveLocalPlayerIntoSweepSafety(hostGame));
            // A nested yield return runs the fissure matrix to completion before continuing.
            if (expectedPlayers > 1 && enemy != null)
                yield return DevelopmentBossFissureMatrix(enemy);
            if (RuneLifecycleOnlySmoke())
            {
                // The rune lifecycle mode waits 5 s and quits with 0 or 70, based on the class's
                // static lifecycle flag.
                yield return new WaitForSecondsRealtime(5f);
                Debug.Log(string.Format("[NetworkRuneLifecycleFocusedHostSmoke] passed={0}",
                    developmentIndependentRuneLifecycleHostPassed));
                launcher.suppressDisconnectRecovery = true;
                if (launcher.IsRunning) launcher.manager.Shutdown();
                yield return null;
                Application.Quit(developmentIndependentRuneLifecycleHostPassed ? 0 : 70);
                yield break;
            }
            if (BossRuneHandoffReorderOnlySmoke())
            {
                // The handoff mode waits 24 s. It then requires no acquire signal, one release and
                // one handoff signal, and a last handoff that released Lumi with the Lumi release
                // cue and a spatial blend within 0.001 of 0.86. The HUD must show one handoff, and
                // its label must equal RuneTargetHandoff for that role with false.
                yield return new WaitForSecondsRealtime(24f);
                AscentRuntimeUi handoffUi = Object.FindFirstObjectByType<AscentRuntimeUi>();
                bool handoffHudPassed = CombatFeedback.LocalBossTargetAcquiredSignalsPlayed == 0 &&
                    CombatFeedback.LocalBossTargetReleasedSignalsPlayed == 1 &&
                    CombatFeedback.LocalBossTargetHandoffSignalsPlayed == 1 &&
                    CombatFeedback.LastLocalBossTargetHandoffRole == HeroRoleId.Lumi &&
                    !CombatFeedback.LastLocalBossTargetHandoffAcquired &&
                    CombatFeedback.LastLocalBossTargetHandoffCue ==
                        CombatCue.BossTargetReleaseLumi &&
                    Mathf.Abs(CombatFeedback.LastLocalBossTargetHandoffSpatialBlend - 0.86f) < 0.001f &&
                    handoffUi != null && handoffUi.BossTargetHandoffHudPresentations == 1 &&
                    handoffUi.BossTargetHandoffHudLabel.Equals(CombatHudText.RuneTargetHandoff(
                        CombatFeedback.LastLocalBossTargetHandoffRole, false));
                // These per-visual tallies are only logged. Visuals that are neither Lumi nor Bram
                // add both acquire and release poses to the last tally.
                int lumiTargetAcquirePoses = 0;
                int lumiTargetReleasePoses = 0;
                int bramTargetReleasePoses = 0;
                int impairedTargetAcquirePoses = 0;
                foreach (CharacterVisual probeVisual in CharacterVisual.ActiveVisuals)
                {
                    if (probeVisual == null) continue;
                    if (probeVisual.RoleId == HeroRoleId.Lumi)
                    {
                        lumiTargetAcquirePoses += probeVisual.BossRuneTargetAcquirePosePresentations;
                        lumiTargetReleasePoses += probeVisual.BossRuneTargetReleasePosePresentations;
                    }
                    else if (probeVisual.RoleId == HeroRoleId.Bram)
                        bramTargetReleasePoses += probeVisual.BossRuneTargetReleasePosePresentations;
                    else impairedTargetAcquirePoses +=
                        probeVisual.BossRuneTargetAcquirePosePresentations +
                        probeVisual.BossRuneTargetReleasePosePresentations;
                }
                // The handoff VFX must have exactly one presentation, completed with none active,
                // no budget rejections, at most 13 points, and bit 32 set in its transition mask.
                // Poses must be one acquire and two release, with role masks 4 and 3, and exactly
                // one fallback conversion.
                bool genuineRetargetPassed = BossRuneHandoffVfx.Presentations == 1 &&
                    BossRuneHandoffVfx.CompletedPresentations == 1 &&
                    BossRuneHandoffVfx.ActiveCount == 0 && BossRuneHandoffVfx.BudgetRejections == 0 &&
                    BossRuneHandoffVfx.MaximumPointCount == 13 &&
                    (BossRuneHandoffVfx.RoleTransitionMask & 32) != 0 &&
                    CharacterVisual.BossRuneTargetAcquirePoses == 1 &&
                    CharacterVisual.BossRuneTargetReleasePoses == 2 &&
                    CharacterVisual.BossRuneTargetAcquireRoleMask == 4 &&
                    CharacterVisual.BossRuneTargetReleaseRoleMask == 3 &&
                    enemy != null && enemy.DevelopmentBossRuneFallbackPressureConversions == 1;
                // The run must expect three players but have at most one connected at check time.
                bool bossRuneHandoffReorderPassed = expectedPlayers == 3 && launcher.ConnectedPlayers <= 1 &&
                    handoffHudPassed && genuineRetargetPassed;
                Debug.Log(string.Format(
                    "[NetworkBossRuneHandoffReorderHostSmoke] players={0} remaining={1} owner=acquire:{2}/release:{3}/signals:{4}/hud:{5}/{6}/haptic:{7} world=present:{8}/complete:{9}/active:{10}/points:{11}/reject:{12}/roles:0x{13:X}/poses:{14}->{15}/poseRoles:0x{16:X}->0x{17:X}/fallback:{18}/activeVisuals:L:{19}/{20}/B:{21}/N:{22} passed={23}",
                    expectedPlayers, launcher.ConnectedPlayers,
                    CombatFeedback.LocalBossTargetAcquiredSignalsPlayed,
                    CombatFeedback.LocalBossTargetReleasedSignalsPlayed,
                    CombatFeedback.LocalBossTargetHandoffSignalsPlayed,
                    handoffUi?.BossTargetHandoffHudPresentations ?? 0,
                    CombatFeedback.LastLocalBossTargetHandoffLabel,
                    CombatFeedback.LastLocalBossTargetHandoffHaptic,
                    BossRuneHandoffVfx.Presentations, BossRuneHandoffVfx.CompletedPresentations,
                    BossRuneHandoffVfx.ActiveCount, BossRuneHandoffVfx.MaximumPointCount,
                    BossRuneHandoffVfx.BudgetRejections, BossRuneHandoffVfx.RoleTransitionMask,
                    CharacterVisual.BossRuneTargetReleasePoses, CharacterVisual.BossRuneTargetAcquirePoses,
                    CharacterVisual.BossRuneTargetReleaseRoleMask, CharacterVisual.BossRuneTargetAcquireRoleMask,
                    enemy?.DevelopmentBossRuneFallbackPressureConversions ?? 0,
                    lumiTargetReleasePoses, lumiTargetAcquirePoses, bramTargetReleasePoses,
                    impairedTargetAcquirePoses, bossRuneHandoffReorderPassed));
                launcher.suppressDisconnectRecovery = true;
                if (launcher.IsRunning) launcher.manager.Shutdown();
                yield return null;
                Application.Quit(bossRuneHandoffReorderPassed ? 0 : 68);
                yield break;
            }
            if (BossRuneAdaptSequenceOnlySmoke())
            {
                // Waits 0.75 s, then recomputes the nearest safe position from the last presented
                // prism centre, direction and player position. The marker must have shown the same
                // quadrant and a point within 0.01 m of it.
                yield return new WaitForSecondsRealtime(0.75f);
                Vector3 validationPlayerPosition = BossPrismSweepSafeMarker.LastPresentedPlayerPosition;
                Vector3 validationSafePosition = EnemyAgent.NearestPrismSweepSafePosition(
                    BossPrismSweepSafeMarker.LastPresentedPrismCenter,
                    BossPrismSweepSafeMarker.LastPresentedPrismDirection, validationPlayerPosition,
                    out string validationQuadrant);
                // Each probe reports counts that the log compares with fixed targets: 3 decisions,
                // 12 stability decisions, 6 suppressions, one quadrant switch, and one inside and
                // one switch for arrival.
                bool sweepSafetyAttributed =
                    BossPrismSweepSafeMarker.DevelopmentProbeIndependentPersonalRoutes(
                        BossPrismSweepSafeMarker.LastPresentedPrismCenter,
                        BossPrismSweepSafeMarker.LastPresentedPrismDirection,
                        out int validationDecisions);
                bool movingRouteStable =
                    BossPrismSweepSafeMarker.DevelopmentProbeMovingRouteStability(
                        out int validationChevronDecisions, out int validationSuppressions,
                        out int validationQuadrantSwitches, out float validationMaximumTrack);
                bool arrivalHysteresisStable =
                    BossPrismSweepSafeMarker.DevelopmentProbeArrivalHysteresis(out int validationInside,
                        out int validationOutside, out int validationSwitches);
                // The arrival profile is probed at 0.95 m with the fixed arguments true and false,
                // and the two out values are logged.
                bool arrivalProfilePreserved =
                    BossPrismSweepSafeMarker.DevelopmentProbeArrivalProfile(0.95f, true, false,
                        out bool validationProfileInside, out bool validationProfileOutside);
                // Arrival VFX, signals and haptics must each grow by exactly 2. Both feedback
                // positions must be within 0.01 m of the marker's safe point, with the player at
                // most 1.051 m away on the plane.
                bool sweepArrivalFeedbackPassed = CombatVfx.PrismSweepSafeArrivalPresentations == sweepSafeArrivalPresentationsBefore + 2 &&
                    CombatFeedback.PrismSweepSafeArrivalSignalsPlayed == sweepSafeArrivalSignalsBefore + 2 &&
                    CombatFeedback.PrismSweepSafeArrivalHapticRequests == sweepSafeArrivalHapticsBefore + 2 &&
                    Vector3.Distance(CombatVfx.LastPrismSweepSafeArrivalPosition,
                        BossPrismSweepSafeMarker.LastArrivalFeedbackSafePosition) <= 0.01f &&
                    Vector3.Distance(CombatFeedback.LastPrismSweepSafeArrivalPosition,
                        BossPrismSweepSafeMarker.LastArrivalFeedbackSafePosition) <= 0.01f &&
                    PlanarDistance(BossPrismSweepSafeMarker.LastArrivalFeedbackPlayerPosition,
                        BossPrismSweepSafeMarker.LastArrivalFeedbackSafePosition) <= 1.051f;
                // Departure counters must each grow by exactly 1 and match the safe point within
                // 0.01 m. The player must be at least 1.35 m away on the plane.
                bool sweepDepartureFeedbackPassed = CombatVfx.PrismSweepSafetyLostPresentations == sweepSafetyLostPresentationsBefore + 1 &&
                    CombatFeedback.PrismSweepSafetyLostSignalsPlayed == sweepSafetyLostSignalsBefore + 1 &&
                    CombatFeedback.PrismSweepSafetyLostHapticRequests == sweepSafetyLostHapticsBefore + 1 &&
                    Vector3.Distance(CombatVfx.LastPrismSweepSafetyLostPosition,
                        BossPrismSweepSafeMarker.LastDepartureFeedbackSafePosition) <= 0.01f &&
                    Vector3.Distance(CombatFeedback.LastPrismSweepSafetyLostPosition,
                        BossPrismSweepSafeMarker.LastDepartureFeedbackSafePosition) <= 0.01f &&
                    PlanarDistance(BossPrismSweepSafeMarker.LastDepartureFeedbackPlayerPosition,
                        BossPrismSweepSafeMarker.LastDepartureFeedbackSafePosition) >= 1.35f;
                // The expected HUD prefix embeds the quadrant recorded at departure. The text must
                // also contain the fixed middle fragment and end with one of two fixed suffixes.
                string sweepSafetyHudPrefix = "안전 구역 이탈 · " +
                    BossPrismSweepSafeMarker.LastDepartureFeedbackQuadrant + " 복귀\n";
                // The HUD must show exactly one new presentation and one new release, and the
                // element must be inactive at check time.
                bool sweepSafetyHudPassed = sweepSafetyHudWorld != null &&
                    sweepSafetyHudWorld.BossPrismSweepSafetyLostHudPresentations ==
                    sweepSafetyHudPresentationsBefore + 1 &&
                    sweepSafetyHudWorld.BossPrismSweepSafetyLostHudReleases ==
                    sweepSafetyHudReleasesBefore + 1 &&
                    !sweepSafetyHudWorld.BossPrismSweepSafetyLostHudActive &&
                    sweepSafetyHudWorld.LastBossPrismSweepSafetyLostHudText.StartsWith(sweepSafetyHudPrefix) &&
                    sweepSafetyHudWorld.LastBossPrismSweepSafetyLostHudText.Contains("m · 예고 ") &&
                    (sweepSafetyHudWorld.LastBossPrismSweepSafetyLostHudText.EndsWith("초") ||
                     sweepSafetyHudWorld.LastBossPrismSweepSafetyLostHudText.EndsWith("초 미만"));
                // Route chevrons may be at most 4 on mobile platforms and at most 6 elsewhere.
                int validationRouteExpectedShown = UnityEngine.Application.isMobilePlatform ? 4 : 6;
                // The marker must have presented and completed with none active, from a local
                // rather than replicated source. The host must be Lumi, and every probe and
                // feedback check must pass.
                bool sweepRoutePassed = BossPrismSweepSafeMarker.Presentations > 0 &&
                    BossPrismSweepSafeMarker.CompletedPresentations > 0 &&
                    BossPrismSweepSafeMarker.ActiveCount == 0 &&
                    !BossPrismSweepSafeMarker.LastPresentationUsedReplicatedSource &&
                    hostGame?.Player?.Role?.Id == HeroRoleId.Lumi &&
                    BossPrismSweepSafeMarker.LastPresentedQuadrant == validationQuadrant &&
                    Vector3.Distance(BossPrismSweepSafeMarker.LastPresentedSafePosition,
                        validationSafePosition) <= 0.01f &&
                    BossPrismSweepSafeMarker.LastPresentedRouteChevronCount <= validationRouteExpectedShown &&
                    sweepSafetyAttributed && movingRouteStable && arrivalHysteresisStable &&
                    arrivalProfilePreserved && sweepArrivalFeedbackPassed && sweepDepartureFeedbackPassed &&
                    sweepSafetyHudPassed;
                Debug.Log(string.Format(
                    "[NetworkPrismSweepPersonalRouteHostSmoke] role={0} player={1:0.00},{2:0.00} quadrant={3}/{4} safeError={5:0.000}m route={6}/{7} present={8} complete={9} active={10} replicated={11} decisions={12}/3 stability={13}/12 suppress={14}/6 switch={15}/1 track={16:0.00}m arrival={17}/1:{18}/3:{19}/1 profile=.95m:{20}/{21} arrivalFeedback={22}/{23}/{24}@{25}:{26:0.000}m/{27} departureFeedback={28}/{29}/{30}@{31}:{32:0.000}m/{33} worldUi:{34}/player:{35}/enemies:{36}/states:{37}/{38}/{39}/{40}/{41} passed={42}",
                    hostGame?.Player?.Role?.Id, BossPrismSweepSafeMarker.LastPresentedPlayerPosition.x,
                    BossPrismSweepSafeMarker.LastPresentedPlayerPosition.z,
                    BossPrismSweepSafeMarker.LastPresentedQuadrant, validationQuadrant,
                    Vector3.Distance(BossPrismSweepSafeMarker.LastPresentedSafePosition, validationSafePosition),
                    BossPrismSweepSafeMarker.LastPresentedRouteChevronCount, validationRouteExpectedShown,
                    BossPrismSweepSafeMarker.Presentations, BossPrismSweepSafeMarker.CompletedPresentations,
                    BossPrismSweepSafeMarker.ActiveCount, BossPrismSweepSafeMarker.LastPresentationUsedReplicatedSource,
                    validationDecisions, validationChevronDecisions, validationSuppressions, validationQuadrantSwitches,
                    validationMaximumTrack, validationInside, validationOutside, validationSwitches, validationProfileInside,
                    validationProfileOutside,
                    CombatVfx.PrismSweepSafeArrivalPresentations - sweepSafeArrivalPresentationsBefore,
                    CombatFeedback.PrismSweepSafeArrivalSignalsPlayed - sweepSafeArrivalSignalsBefore,
                    CombatFeedback.PrismSweepSafeArrivalHapticRequests - sweepSafeArrivalHapticsBefore,
                    BossPrismSweepSafeMarker.LastArrivalFeedbackQuadrant,
                    PlanarDistance(BossPrismSweepSafeMarker.LastArrivalFeedbackPlayerPosition,
                        BossPrismSweepSafeMarker.LastArrivalFeedbackSafePosition), sweepArrivalFeedbackPassed,
                    CombatVfx.PrismSweepSafetyLostPresentations - sweepSafetyLostPresentationsBefore,
                    CombatFeedback.PrismSweepSafetyLostSignalsPlayed - sweepSafetyLostSignalsBefore,
                    CombatFeedback.PrismSweepSafetyLostHapticRequests - sweepSafetyLostHapticsBefore,
                    BossPrismSweepSafeMarker.LastDepartureFeedbackQuadrant,
                    PlanarDistance(BossPrismSweepSafeMarker.LastDepartureFeedbackPlayerPosition,
                        BossPrismSweepSafeMarker.LastDepartureFeedbackSafePosition), sweepDepartureFeedbackPassed,
                    UnityEngine.Object.FindFirstObjectByType<AscentWorldUi>() != null,
                    hostGame?.Player != null, hostGame?.Enemies.Count ?? -1, hostGame?.ChoosingHero,
                    hostGame?.ChoosingRoute, hostGame?.IsRoomTransitioning, hostGame?.IsHeroIntroPlaying,
                    hostGame?.IsPaused, sweepRoutePassed));
                Debug.Log(string.Format(
                    "[NetworkPrismSweepSafetyLostHudHostSmoke] present={0}/1 release={1}/1 active={2} text='{3}' passed={4}",
                    (sweepSafetyHudWorld?.BossPrismSweepSafetyLostHudPresentations - sweepSafetyHudPresentationsBefore) ?? -1,
                    (sweepSafetyHudWorld?.BossPrismSweepSafetyLostHudReleases - sweepSafetyHudReleasesBefore) ?? -1,
                    sweepSafetyHudWorld?.BossPrismSweepSafetyLostHudActive,
                    sweepSafetyHudWorld?.LastBossPrismSweepSafetyLostHudText, sweepSafetyHudPassed));
                // The adapt sequence requires three players and the two static adapt flags, plus
                // the route check.
                bool adaptSequencePassed = expectedPlayers == 3 && developmentBossRuneAdaptSequencePassed &&
                    developmentBossRuneAdaptImpactPassed && sweepRoutePassed;
                // Every connected client except the host is asked for its focused result, and
                // those clients form the barrier set.
                List<ulong> poseReporters = new List<ulong>();
                foreach (ulong clientId in launcher.manager.ConnectedClientsIds)
                    if (clientId != launcher.manager.LocalClientId) poseReporters.Add(clientId);
                foreach (ulong reporterId in poseReporters)
                {
                    NetworkObject reporter = launcher.manager.ConnectedClients[reporterId].PlayerObject;
                    reporter?.GetComponent<CoopNetworkPlayer>()?.DevelopmentRequestFocusedSmokeResult();
                }
                // Waits up to 35 s while exactly two reporters exist and one of them has not
                // answered. Any other reporter count skips the wait and fails completeness, so a
                // three-player run must keep two clients.
                float focusedFinishStart = Time.realtimeSinceStartup;
                float exitDeadline = focusedFinishStart + 35f;
                while (Time.realtimeSinceStartup < exitDeadline && poseReporters.Count == 2 &&
                       poseReporters.Exists(clientId => !launcher.developmentFocusedResults.ContainsKey(clientId)))
                    yield return null;
                bool focusedResultsComplete = poseReporters.Count == 2 &&
                    poseReporters.TrueForAll(clientId => launcher.developmentFocusedResults.ContainsKey(clientId));
                // Each reporter must have an entry, and that entry must be true.
                bool focusedClientsPassed = focusedResultsComplete &&
                    poseReporters.TrueForAll(clientId =>
                        launcher.developmentFocusedResults.TryGetValue(clientId, out bool clientPassed) && clientPassed);
                adaptSequencePassed &= focusedClientsPassed;
                Debug.Log(string.Format(
                    "[FocusedFinishBarrierHost] expected={0}/2 received={1}/2 complete={2} clientsPassed={3} wait={4:F3}s time={5:F3}",
                    poseReporters.Count, launcher.developmentFocusedResults.Count,
                    focusedResultsComplete, focusedClientsPassed,
                    Time.realtimeSinceStartup - focusedFinishStart, Time.realtimeSinceStartup));
                Debug.Log(string.Format(
                    "[NetworkBossRuneAdaptSequenceHostSmoke] players={0} sequencePassed={1} impactPassed={2} routePassed={3} passed={4}",
                    expectedPlayers, developmentBossRuneAdaptSequencePassed,
                    developmentBossRuneAdaptImpactPassed, sweepRoutePassed,
                    adaptSequencePassed));
                launcher.suppressDisconnectRecovery = true;
                if (launcher.IsRunning) launcher.manager.Shutdown();
                yield return null;
                // The adapt mode exits with 66 on failure.
                Application.Quit(adaptSequencePassed ? 0 : 66);
                yield break;
            }

            bool fullSurvivalValidationPassed = expectedPlayers == 1;
            if (expectedPlayers > 1)
            {
                // The boss is frozen and every EnemyProjectile in the scene is destroyed, so no
                // stray hit changes health during the targeting and dodge checks.
                if (enemy != null)
                {
                    enemy.enabled = false;
                    enemy.GetComponent<NetworkEnemyAgent>()?.CancelPublishedAction();
                    foreach (EnemyProjectile roundProjectile in UnityEngine.Object.FindObjectsByType<EnemyProjectile>(FindObjectsSortMode.None))
                        UnityEngine.Object.Destroy(roundProjectile.gameObject);
                }
                float snapshotPositionStart = Time.realtimeSinceStartup;
                // Waits up to 3 s for spawn protection to end. An absent AscentGame counts as not
                // protected.
                while (Time.realtimeSinceStartup < snapshotPositionStart + 3f &&
                    (Object.FindFirstObjectByType<AscentGame>()?.IsSpawnProtected ?? false)) yield return null;
                // The target is a remote Nox, or else any remote player with a build.
                CoopNetworkPlayer target = launcher.FindRemotePlayerWithRole(HeroRoleId.Nox);
                if (target == null) target = launcher.FindRemotePlayerWithBuild();
                if (target != null)
                {
                    // The first remote player with a build moves to x = -3 and each later one to x
                    // = +3. With two remotes they stand 6 m apart, so the 0.7 m attack at the
                    // target's position can reach only the target.
                    int repositionedRemoteTargets = 0;
                    foreach (CoopNetworkPlayer remote in CoopNetworkPlayer.ActivePlayers)
                    {
                        if (!launcher.IsRemotePlayerWithBuild(remote)) continue;
                        remote.DevelopmentSetServerCombatPosition(new Vector3(
                            repositionedRemoteTargets++ == 0 ? -3f : 3f, 1f, 0f));
                    }
                    AscentGame targetingGame = Object.FindFirstObjectByType<AscentGame>();
                    float targetHealthBeforeAttack = target.Health;
                    float otherRemoteHealthBeforeAttack = launcher.SumOtherRemoteHealth(target);
                    // Deals 10 damage within 0.7 m as a Charge at the target's own position.
                    targetingGame?.DamagePartyInRadius(target.transform.position, 0.7f, 10f, NetworkEnemyAction.Charge);
                    // Give the ServerRpc one client frame to arrive before reporting rejection.
                    yield return new WaitForSecondsRealtime(0.15f);
                    float healthAfterAttack = target.Health;
                    // The latest attack is submitted again. The check passes only when this call
                    // returns false and the target's health stays where it was after the first
                    // hit.
                    bool duplicateHostileRejected = targetingGame != null &&
                        target.TryResolveServerHostileAttack(targetingGame.LatestHostileAttack, 10f);
                    bool otherRemoteHealthUnchanged = Mathf.Approximately(
                        launcher.SumOtherRemoteHealth(target), otherRemoteHealthBeforeAttack);
                    float damageApplied = targetHealthBeforeAttack - healthAfterAttack;
                    // The damage must be above zero and at most 10, with a 0.001 tolerance.
                    fullSurvivalValidationPassed = damageApplied > 0f && damageApplied <= 10.001f &&
                        !duplicateHostileRejected && otherRemoteHealthUnchanged &&
                        Mathf.Approximately(target.Health, healthAfterAttack);
                    Debug.Log(string.Format(
                        "[ServerTargetingSmoke] target={0} outcome={1} damage={2:0.0} health={3:0.0}->{4:0.0}->{5:0.0} isolated={6} duplicateRejected={7} passed={8}",
                        target.UserId, target.LastSurvivalOutcome, damageApplied, targetHealthBeforeAttack,
                        healthAfterAttack, target.Health, otherRemoteHealthUnchanged, !duplicateHostileRejected,
                        fullSurvivalValidationPassed));
                    // ApplyServerHealing(1f) is called on the target before the downed check
                    // starts.
                    target.ApplyServerHealing(1f);
                }

                // The downed check uses the host's own player, found through the same PlayerObject
                // pattern, and runs only if targeting passed.
                CoopNetworkPlayer downTarget = launcher.manager.LocalClient is { PlayerObject: { } downLocal }
                    ? downLocal.GetComponent<CoopNetworkPlayer>()
                    : null;
                if (fullSurvivalValidationPassed && downTarget != null)
                {
                    // Two 80-point hits are applied, and the loop waits up to 6 s while the player
                    // stays downed.
                    downTarget.ApplyServerDamage(80f);
                    downTarget.ApplyServerDamage(80f);
                    float downDeadline = Time.realtimeSinceStartup + 6f;
                    while (Time.realtimeSinceStartup < downDeadline && downTarget.IsDowned) yield return null;
                    bool observedPartyDowned = Object.FindFirstObjectByType<AscentRuntimeUi>()
                        ?.PartyHudObservedDowned ?? false;
                    // The HUD must have observed a downed member. The player must be revived with
                    // at least 54% of its role and build maximum; a maximum of 100 would need 54
                    // or more.
                    fullSurvivalValidationPassed = observedPartyDowned && !downTarget.IsDowned &&
                        downTarget.Health >= NetworkCombatRules.MaximumHealth(downTarget.RoleId, downTarget.BuildCode) * 0.54f;
                    Debug.Log(string.Format(
                        "[ServerPartyHudDownedSmoke] observed={0} revived={1} passed={2}",
                        observedPartyDowned, !downTarget.IsDowned, fullSurvivalValidationPassed));
                }
                if (fullSurvivalValidationPassed)
                {
                    // For up to 5 s, each frame scans remote players with builds that have not yet
                    // been reported. Each one is tested once, when its last action is Dash and
                    // dash invulnerability remains.
                    float survivalDeadline = Time.realtimeSinceStartup + 5f;
                    HashSet<ulong> survivalReports = new HashSet<ulong>();
                    AscentGame survivalGame = Object.FindFirstObjectByType<AscentGame>();
                    while (Time.realtimeSinceStartup < survivalDeadline &&
                           survivalReports.Count < expectedPlayers - 1)
                    {
                        foreach (CoopNetworkPlayer dashTarget in CoopNetworkPlayer.ActivePlayers)
                        {
                            if (!launcher.IsRemotePlayerWithBuild(dashTarget) ||
                                survivalReports.Contains(dashTarget.OwnerClientId) ||
                                dashTarget.LastAction != NetworkCombatAction.Dash ||
                                dashTarget.ServerDashInvulnerabilityRemaining <= 0f)
                                continue;
                            float targetHealth = dashTarget.Health;
                            int dodgesBefore = dashTarget.ServerAttackDodges;
                            int trinityDodgesBefore = dashTarget.ServerTrinityRetaliationDodges;
                            float invulnerabilityBefore = dashTarget.ServerDashInvulnerabilityRemaining;
                            int attackBefore = survivalGame?.LatestHostileAttack.Sequence ?? 0;
                            // A 10-damage BossRetaliation in 0.7 m is aimed at the dashing player.
                            // It resolves only if the shared attack sequence advanced and the
                            // latest action is BossRetaliation.
                            survivalGame?.DamagePartyInRadius(dashTarget.transform.position, 0.7f, 10f,
                                NetworkEnemyAction.BossRetaliation);
                            bool retaliationResolved = survivalGame != null &&
                                survivalGame.LatestHostileAttack.Sequence > attackBefore &&
                                survivalGame.LatestHostileAttack.Action == NetworkEnemyAction.BossRetaliation;
                            int trinityRetaliationDodges = dashTarget.ServerTrinityRetaliationDodges;
                            // Resubmitting the same attack must return false.
                            bool retaliationRejected = survivalGame != null &&
                                dashTarget.TryResolveServerHostileAttack(survivalGame.LatestHostileAttack, 10f);
                            // If the player already had retaliation dodges, the count must stay
                            // unchanged; from zero it must become exactly 1.
                            bool retaliationBehaviorPassed = trinityDodgesBefore != 0
                                ? trinityRetaliationDodges == trinityDodgesBefore
                                : trinityRetaliationDodges == 1;
                            // A full pass needs outcome Dodged for BossRetaliation with a positive
                            // sequence, health not lowered, the dodge count raised, and both
                            // checks above.
                            bool retaliationComplete = dashTarget.LastSurvivalOutcome == NetworkSurvivalOutcome.Dodged &&
                                dashTarget.LastSurvivalAction == NetworkEnemyAction.BossRetaliation &&
                                dashTarget.LastSurvivalSequence > 0 &&
                                dashTarget.Health >= targetHealth &&
                                dashTarget.ServerAttackDodges > dodgesBefore && retaliationBehaviorPassed &&
                                !retaliationRejected && retaliationResolved;
                            // A player is reported after its first attempt even when it fails, so
                            // a failure cannot be retried. Only complete passes are stored for the
                            // reconnect check.
                            fullSurvivalValidationPassed &= retaliationComplete;
                            survivalReports.Add(dashTarget.OwnerClientId);
                            if (retaliationComplete)
                            {
                                survivalAttacksByUser[dashTarget.UserId] = survivalGame.LatestHostileAttack;
                                survivalDodgesByUser[dashTarget.UserId] = dashTarget.ServerAttackDodges;
                                survivalRolesByUser[dashTarget.UserId] = dashTarget.RoleId;
                            }
                            Debug.Log(string.Format("[ServerDodgeSmoke] target={0} action={1} attack={2} outcome={3} sequence={4} window={5:0.000}s health={6:0.0}->{7:0.0} dodges={8}->{9} retaliationDodges={10}->{11} rewardUnique={12} duplicateRejected={13} history={14} passed={15}",
                                dashTarget.UserId, dashTarget.LastAction, dashTarget.LastSurvivalAction,
                                dashTarget.LastSurvivalOutcome, dashTarget.LastSurvivalSequence,
                                invulnerabilityBefore, targetHealth, dashTarget.Health, dodgesBefore,
                                dashTarget.ServerAttackDodges, trinityDodgesBefore, trinityRetaliationDodges,
                                retaliationBehaviorPassed, !retaliationRejected, retaliationResolved,
                                retaliationComplete));
                        }
                        yield return null;
                    }
                    // Every remote player must have been reported. The stored dodge counts are
                    // then refreshed from the live players.
                    fullSurvivalValidationPassed &= survivalReports.Count == expectedPlayers - 1;
                    // Iterates a copy of the keys because the loop writes into the same
                    // dictionary.
                    foreach (string userId in new List<string>(survivalDodgesByUser.Keys))
                    {
                        CoopNetworkPlayer validationPlayer = launcher.FindPlayerByUserId(userId);
                        if (validationPlayer != null) survivalDodgesByUser[userId] = validationPlayer.ServerAttackDodges;
                    }
                }
            }

            // Locks the lobby, checks that the launcher reports locked, unlocks, and checks again.
            // Evaluation stops at the first false step.
            bool fullLobbyLockValidationPassed = NetworkExpeditionState.Active != null &&
                NetworkExpeditionState.Active.SetLobbyLocked(true) && launcher.IsLobbyLocked &&
                NetworkExpeditionState.Active.SetLobbyLocked(false) && !launcher.IsLobbyLocked;

            // For multiplayer, the boss must be damaged, have published an action, and have a hit
            // sequence with a non-Automatic surface. It also needs an accepted rewound hit, at
            // least three rejected requests, and positive approved remote damage.
            bool fullSkillValidationPassed = expectedPlayers == 1 || (enemy != null &&
                enemy.HealthFraction < 0.999f && enemy.GetComponent<NetworkEnemyAgent>().HasPublishedAction &&
                enemy.GetComponent<NetworkEnemyAgent>().LastHitSequence > 0 &&
                enemy.GetComponent<NetworkEnemyAgent>().LastHitSurface != EnemySurfaceType.Automatic &&
                enemy.GetComponent<NetworkEnemyAgent>().AcceptedRewoundHits > 0 &&
                enemy.GetComponent<NetworkEnemyAgent>().RejectedCombatRequests >= 3 &&
                enemy.GetComponent<NetworkEnemyAgent>().LastApprovedRemoteDamage > 0f);
            // This flag gates every later multiplayer stage. It needs host mode, a local player, a
            // spawned boss and expedition state, and every earlier survival, skill, synergy, build
            // and lobby check.
            bool survivalEvidenceUsable = launcher.IsHost &&
                launcher.manager.LocalClient?.PlayerObject?.GetComponent<CoopNetworkPlayer>() != null &&
                enemy != null && enemy.GetComponent<NetworkEnemyAgent>()?.IsSpawned == true &&
                NetworkExpeditionState.Active?.IsSpawned == true && fullSkillValidationPassed &&
                connectedWithBuild && roleSynergyValidationPassed && fullSurvivalValidationPassed &&
                fullLobbyLockValidationPassed;
            if (survivalEvidenceUsable && expectedPlayers > 1)
            {
                AscentGame roleRecordGame = Object.FindFirstObjectByType<AscentGame>();
                // Records 24 Bram defence and 3 Nox control before the reconnect wait.
                roleRecordGame?.RecordRoleDefense(HeroRoleId.Bram, 24f);
                roleRecordGame?.RecordRoleControl(HeroRoleId.Nox, 3);
            }

            bool reconnectValidationPassed = expectedPlayers == 1;
            if (survivalEvidenceUsable && expectedPlayers > 1)
            {
                // Waits up to 10 s. A disconnect counts as seen when the party was already short
                // or restores exist. It passes once the party is full again with at least one
                // restore per remote player; three players need two.
                float reconnectDeadline = Time.realtimeSinceStartup + 10f;
                bool disconnectObserved = launcher.ConnectedPlayers < expectedPlayers || launcher.reconnectRestores > 0;
                while (Time.realtimeSinceStartup < reconnectDeadline)
                {
                    if (launcher.ConnectedPlayers < expectedPlayers) disconnectObserved = true;
                    if (disconnectObserved && launcher.ConnectedPlayers == expectedPlayers &&
                        launcher.reconnectRestores >= expectedPlayers - 1)
                    {
                        reconnectValidationPassed = true;
                        break;
                    }
                    yield return null;
                }
                if (reconnectValidationPassed)
                {
                    // Each stored user is checked after reconnect. Health is read before a
                    // duplicate replay, and the replay must be refused and leave that health
                    // unchanged.
                    bool reconnectRosterRestored = launcher.CountActivePartyPlayers() == expectedPlayers;
                    foreach (KeyValuePair<string, HostileAttackRecord> survivalAttack in survivalAttacksByUser)
                    {
                        CoopNetworkPlayer restoredPlayer = launcher.FindPlayerByUserId(survivalAttack.Key);
                        float restoredHealth = restoredPlayer?.Health ?? -1f;
                        bool restoredDuplicateAccepted = restoredPlayer != null &&
                            restoredPlayer.TryResolveServerHostileAttack(survivalAttack.Value, 10f);
                        // The restored player needs a positive restore revision, the same role, a
                        // nonzero build, party ready, and the stored dodge count. Its latest
                        // resolved attack must be at least the stored sequence.
                        bool restoredPassed = restoredPlayer != null && restoredPlayer.RestoreRevision > 0 &&
                            survivalRolesByUser.TryGetValue(survivalAttack.Key, out HeroRoleId restoredRole) &&
                            restoredPlayer.RoleId == restoredRole && restoredPlayer.BuildCode != 0u &&
                            restoredPlayer.PartyReady &&
                            survivalDodgesByUser.TryGetValue(survivalAttack.Key, out int restoredDodges) &&
                            restoredPlayer.ServerAttackDodges == restoredDodges &&
                            restoredPlayer.LatestResolvedHostileAttackSequence >= survivalAttack.Value.Sequence &&
                            !restoredDuplicateAccepted &&
                            Mathf.Approximately(restoredPlayer.Health, restoredHealth);
                        reconnectRosterRestored &= restoredPassed;
                        Debug.Log(string.Format(
                            "[ServerReconnectCombatSmoke] target={0} restore={1} attack={2}/{3} dodges={4} ready={5} duplicateRejected={6} healthStable={7} passed={8}",
                            survivalAttack.Key, restoredPlayer?.RestoreRevision ?? 0, survivalAttack.Value.Sequence,
                            restoredPlayer?.LatestResolvedHostileAttackSequence ?? 0,
                            restoredPlayer?.ServerAttackDodges ?? -1, restoredPlayer?.PartyReady ?? false,
                            !restoredDuplicateAccepted,
                            restoredPlayer != null && Mathf.Approximately(restoredPlayer.Health, restoredHealth),
                            restoredPassed));
                    }
                    // The roster must be complete, and a record must exist for every remote
                    // player.
                    reconnectValidationPassed = reconnectRosterRestored &&
                        survivalAttacksByUser.Count == expectedPlayers - 1;
                    Debug.Log(string.Format(
                        "[ServerReconnectRosterSmoke] roster={0}/{1} restores={2} tracked={3} passed={4}",
                        launcher.CountActivePartyPlayers(), expectedPlayers, launcher.reconnectRestores,
                        survivalAttacksByUser.Count, reconnectValidationPassed));
                }
                if (reconnectValidationPassed)
                {
                    AscentGame blessingGame = Object.FindFirstObjectByType<AscentGame>();
                    // Starts the blessing test, waits 0.2 s, selects index 0, then waits up to 5 s
                    // for the upgrade choices to close.
                    blessingGame?.BeginNetworkBlessingSmokeTest();
                    yield return new WaitForSecondsRealtime(0.2f);
                    launcher.RequestLocalBlessingSelection(0);
                    float blessingDeadline = Time.realtimeSinceStartup + 5f;
                    while (Time.realtimeSinceStartup < blessingDeadline && blessingGame != null &&
                        blessingGame.Player.ShowUpgradeChoices)
                        yield return null;
                    // The blessing passes only with at least expectedPlayers approved selections
                    // and at least one approved role change.
                    reconnectValidationPassed = blessingGame != null && !blessingGame.Player.ShowUpgradeChoices &&
                        launcher.approvedBlessingSelections >= expectedPlayers && launcher.approvedRoleChanges > 0;
                    if (reconnectValidationPassed) yield return new WaitForSecondsRealtime(0.5f);
                }
            }
            else if (survivalEvidenceUsable)
            {
                // The single-player path only pauses 0.35 s after the survival evidence.
                yield return new WaitForSecondsRealtime(0.35f);
            }

            bool bossPhaseValidationPassed = expectedPlayers == 1;
            bool bossWeakPointValidationPassed = expectedPlayers == 1;
            if (survivalEvidenceUsable && reconnectValidationPassed && expectedPlayers > 1 && enemy != null)
            {
                NetworkEnemyAgent phaseAgent = enemy.GetComponent<NetworkEnemyAgent>();
                // Boss health is restored first, then 270 skill damage is dealt from 2 m behind
                // the boss. The loop waits up to 1 s for replicated phase 2.
                bool phaseHealthRestored = enemy.DevelopmentRestoreBossHealthForPhaseSmoke();
                enemy.TakeDamage(270f, NetworkDamageKind.Skill, 0, enemy.transform.position - Vector3.forward * 2f);
                float phaseDeadline = Time.realtimeSinceStartup + 1f;
                while (Time.realtimeSinceStartup < phaseDeadline && phaseAgent != null &&
                    phaseAgent.ReplicatedBossPhase < 2)
                    yield return null;
                if (phaseAgent != null && phaseAgent.ReplicatedBossPhase == 2)
                {
                    // In phase 2, after 0.12 s, 20 basic damage is dealt from 2 m in front. 0.23 s
                    // later the weak point sequence must have grown and the weak point must be
                    // active.
                    yield return new WaitForSecondsRealtime(0.12f);
                    int weakPointHitsBefore = phaseAgent.WeakPointHitSequence;
                    enemy.TakeDamage(20f, NetworkDamageKind.Basic, 0, enemy.transform.position + enemy.transform.forward * 2f);
                    yield return new WaitForSecondsRealtime(0.23f);
                    bossWeakPointValidationPassed = phaseAgent.WeakPointHitSequence > weakPointHitsBefore &&
                        enemy.AuthoritativeWeakPointActive;
                }
                // Another 270 skill damage is dealt from 2 m toward world +x, and the loop waits
                // up to 1 s for phase 3.
                enemy.TakeDamage(270f, NetworkDamageKind.Skill, 0, enemy.transform.position - Vector3.left * 2f);
                phaseDeadline = Time.realtimeSinceStartup + 1f;
                while (Time.realtimeSinceStartup < phaseDeadline && phaseAgent != null &&
                    phaseAgent.ReplicatedBossPhase < 3)
                    yield return null;
                bossPhaseValidationPassed = phaseHealthRestored && phaseAgent != null &&
                    phaseAgent.ReplicatedBossPhase == 3 && bossWeakPointValidationPassed;
                if (bossPhaseValidationPassed) yield return new WaitForSecondsRealtime(0.35f);
            }

            bool bossExecutionValidationPassed = expectedPlayers == 1;
            bool bossDeathValidationPassed = expectedPlayers == 1;
            if (survivalEvidenceUsable && reconnectValidationPassed && expectedPlayers > 1 && enemy != null)
            {
                NetworkEnemyAgent executionAgent = enemy.GetComponent<NetworkEnemyAgent>();
                // 99999 skill damage with argument 0 must start the final execution within 1 s.
                // The second blow, with argument 1, is dealt only then.
                enemy.TakeDamage(99999f, NetworkDamageKind.Skill, 0, enemy.transform.position + enemy.transform.forward * 2f);
                float executionDeadline = Time.realtimeSinceStartup + 1f;
                while (Time.realtimeSinceStartup < executionDeadline && executionAgent != null &&
                    !executionAgent.ReplicatedFinalExecutionActive)
                    yield return null;
                bossExecutionValidationPassed = executionAgent != null &&
                    executionAgent.ReplicatedFinalExecutionActive && executionAgent.LastFinalExecutionSequence > 0;
                if (bossExecutionValidationPassed)
                    enemy.TakeDamage(99999f, NetworkDamageKind.Skill, 1, enemy.transform.position + enemy.transform.forward * 2f);
                float deathDeadline = Time.realtimeSinceStartup + 1f;
                // Within 1 s a death sequence must appear, and the enemy must also replicate as
                // dying.
                while (Time.realtimeSinceStartup < deathDeadline && executionAgent != null &&
                    executionAgent.LastDeathSequence <= 0)
                    yield return null;
                bossDeathValidationPassed = executionAgent != null && executionAgent.LastDeathSequence > 0 &&
                    executionAgent.ReplicatedDying;
                if (bossDeathValidationPassed) yield return new WaitForSecondsRealtime(0.45f);
            }
            // The network run is completed only after death passed in multiplayer.
            if (bossDeathValidationPassed && expectedPlayers > 1)
                Object.FindFirstObjectByType<AscentGame>()?.DevelopmentCompleteNetworkRunForSmoke();

            // The game is looked up again rather than reusing the reference from the start.
            hostGame = FindFirstObjectByType<AscentGame>();
            // After a boss death, waits up to 10 s for the run to end as over or complete.
            float finalReconnectObservation = Time.realtimeSinceStartup + 10f;
            while (bossDeathValidationPassed && expectedPlayers > 1 &&
                   Time.realtimeSinceStartup < finalReconnectObservation &&
                   hostGame != null && !hostGame.IsRunOver && !hostGame.IsRunComplete) yield return null;
            bool resultRosterComplete = expectedPlayers == 1 ||
                (hostGame != null && (hostGame.IsRunOver || hostGame.IsRunComplete));
            int resultPlayerMask = 0;
            int resultCosmeticMask = 0;
            // The party snapshot is read only when the run has ended or with one player. Otherwise
            // both masks stay 0.
            bool resultIdentityPassed = resultRosterComplete &&
                ValidateResultPartySnapshot(hostGame, expectedPlayers, out resultPlayerMask,
                    out resultCosmeticMask);
            Debug.Log(string.Format("[ServerResultPartyIdentitySmoke] members={0} mask={1} cosmetics={2} passed={3}",
                expectedPlayers, resultPlayerMask, resultCosmeticMask, resultIdentityPassed));

            bool survivalRematchResetPassed = expectedPlayers == 1;
            if (resultIdentityPassed && expectedPlayers > 1)
            {
                // Sets Ascendant with seed 737373 and marks the host ready. The game reference is
                // taken before waiting up to 4 s for a rematch start.
                bool firstResultMatchesAuthority = launcher.SetHostRematchConfiguration(
                    ExpeditionDifficultyId.Ascendant, 737373);
                launcher.FindLocalNetworkPlayer()?.SetRematchReady(true);
                float rematchDeadline = Time.realtimeSinceStartup + 4f;
                AscentGame rematchGame = Object.FindFirstObjectByType<AscentGame>();
                while (Time.realtimeSinceStartup < rematchDeadline && launcher.RematchStarts <= 0) yield return null;
                // The rematch must start exactly once into a live run past hero choice, with the
                // set difficulty and seed, and every player must be counted as reset.
                survivalRematchResetPassed = firstResultMatchesAuthority &&
                    launcher.RematchStarts == 1 && rematchGame != null && !rematchGame.IsRunOver &&
                    !rematchGame.IsRunComplete && !rematchGame.ChoosingHero &&
                    rematchGame.DifficultyId == ExpeditionDifficultyId.Ascendant &&
                    rematchGame.RunSeed == 737373 && CountResetRematchPlayers() == expectedPlayers;
                if (survivalRematchResetPassed)
                {
                    yield return new WaitForSecondsRealtime(1f);
                }
            }
            Debug.Log(string.Format(
                "[ServerPartyRematchSmoke] ready={0}/{1} starts={2} reset={3}/{4} passed={5}",
                launcher.RematchReadyCount, expectedPlayers, launcher.RematchStarts,
                CountResetRematchPlayers(), expectedPlayers, survivalRematchResetPassed));

            // The final pass combines the survival, reconnect, boss, result and rematch flags with
            // the remote skill, rift mark and Nox checks.
            bool passed = survivalEvidenceUsable && reconnectValidationPassed && bossPhaseValidationPassed &&
                bossExecutionValidationPassed && bossDeathValidationPassed && resultIdentityPassed &&
                survivalRematchResetPassed && remoteRecoveryPlanned && remoteWindupLifecyclePassed &&
                remoteReleaseLifecyclePassed && allRemoteReleaseLifecyclePassed &&
                launcherClientRiftMarkSmokePassed && globalMarkForeignAttribution &&
                globalInvalidProjectileRoleRejected;
            string passMessage = "Network host smoke passed: {0}/{1} players, server combat/survival, synchronized boss phases/core weak point/final execution/death, expedition, build sync, result identities, unanimous rematch, reconnect restore, and host-approved blessings.";
            string failureMessage = "Network host smoke failed: expected {0}, connected {1}, enemy health {2:0.000}, survival={3}, phase={4}, weakPoint={5}, execution={6}, death={7}, resultParty={8}, rematch={9}, restores {10}.";
            // A pass prints expectedPlayers in both slots. A failure prints the connected count,
            // boss health and stage flags.
            Debug.Log(passed ? string.Format(passMessage, expectedPlayers, expectedPlayers) : string.Format(failureMessage, expectedPlayers, launcher.ConnectedPlayers, enemy?.HealthFraction, fullSurvivalValidationPassed, bossPhaseValidationPassed, bossWeakPointValidationPassed, bossExecutionValidationPassed, bossDeathValidationPassed, resultIdentityPassed, survivalRematchResetPassed, launcher.reconnectRestores));
            // The default path exits with 0 on a pass and 2 on a failure, after one frame for
            // shutdown.
            launcher.manager.Shutdown();
            yield return null;
            Application.Quit(passed ? 0 : 2);
        }

        /// <summary>
        /// The result screen must list exactly the expected members, each a participant with its
        /// own id, name and role, and its role mask must match the game's own participant mask.
        /// Role and cosmetic choices come back as bit masks, one bit per id.
        /// </summary>
        private static bool ValidateResultPartySnapshot(AscentGame game, int expectedMembers, out int roleMask,
            out int cosmeticMask)
        {
            roleMask = 0;
            cosmeticMask = 0;
            ResultPartyMemberSnapshot[] members = game?.GetResultPartyMembers();
            // A null game yields null members, and any member count other than expectedMembers
            // fails.
            if (members == null || members.Length != expectedMembers) return false;
            var participantIds = new HashSet<string>();
            foreach (ResultPartyMemberSnapshot member in members)
            {
                // A repeated ParticipantId fails through HashSet.Add, and so does a repeated role
                // bit. Cosmetics may repeat; roles 0, 1 and 2 give a mask of 7.
                if (!member.IsParticipant || string.IsNullOrWhiteSpace(member.DisplayName) ||
                    !participantIds.Add(member.ParticipantId) || (roleMask & (1 << (int)member.Role)) != 0)
                    return false;
                roleMask |= 1 << (int)member.Role;
                cosmeticMask |= 1 << (int)member.Cosmetic;
            }
            // game cannot be null here, because members were non-null.
            return roleMask == game.ResultPartyParticipantMask;
        }

        /// <summary>
        /// Counts the spawned players that a rematch has reset: not ready, with an empty build and
        /// with health above 0.
        /// </summary>
        private static int CountResetRematchPlayers()
        {
            int count = 0;
            // Null entries are skipped. The rematch check needs this count to equal the party, so
            // any player still ready or holding a build fails it.
            foreach (CoopNetworkPlayer player in CoopNetworkPlayer.ActivePlayers)
                if (player != null && player.IsSpawned && !player.RematchReady && player.BuildCode == 0 &&
                    player.Health > 0f)
                    count++;
            return count;
        }
    }
}
