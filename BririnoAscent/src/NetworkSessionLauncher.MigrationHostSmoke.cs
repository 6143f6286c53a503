/*
 * Runs a scripted host-migration check as the host process and ends the application with exit code
 * 0 on success or 8 on failure. The coroutine first asserts roster-identity equality rules, primes
 * optional scenarios before and after StartHost, and waits for the expected clients to connect and
 * report migration readiness. Each scenario is switched on by its own Migration…Smoke() flag and
 * yields a ready bool that starts as true when the scenario is off. The run then either publishes
 * a recovery standby or leaves gracefully. Finally it checks the cached snapshot, roster,
 * party-defeat and boss payloads, joins every result into one verdict, logs tagged lines and
 * quits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Bririno.Ascent
{
    public partial class NetworkSessionLauncher : MonoBehaviour
    {
        /// <summary>
        /// Coroutine driven by yields: each wait loop polls once per frame or sleeps in real time
        /// against Time.realtimeSinceStartup, so timing does not depend on Time.timeScale.
        /// expectedPlayers includes the host, and several scenarios only run when it is at least 3.
        /// Every scenario result is combined into the final ready flag. An unmet wait usually does
        /// not fail at the point it times out; the failure shows up later in the matching check.
        /// Every path ends with Application.Quit, and the external-kill path never quits with 0.
        /// </summary>
        private IEnumerator HostMigrationRosterIdentitySmoke(int expectedPlayers)
        {
            // Default empty plan. It is replaced only when the roster-replacement scenario arms a
            // boss fissure, and it is later compared against the pending plan while the recovery
            // standby is built.
            BossRuneVolleyPlan fourLaneFissurePlan = new BossRuneVolleyPlan();
            // Three identities built from the same user ids in two orders, plus one with a
            // different third member. Together they pin down the equality contract that the later
            // roster comparisons rely on.
            NetworkMigrationRosterIdentity canonical =
                NetworkMigrationRosterIdentity.FromUserIds(new[] { "migration-host",
                    "migration-client",
                    "migration-follower" });
            NetworkMigrationRosterIdentity reordered =
                NetworkMigrationRosterIdentity.FromUserIds(new[] { "migration-follower",
                    "migration-host",
                    "migration-client" });
            NetworkMigrationRosterIdentity replaced =
                NetworkMigrationRosterIdentity.FromUserIds(new[] { "migration-host",
                    "migration-client",
                    "migration-replacement" });
            // Passes only if the identity holds three members, equality ignores order (canonical
            // equals reordered), and swapping one member breaks equality. This value is one of the
            // terms of the final verdict.
            bool passed = canonical.Count == 3
                && canonical.Equals(reordered)
                && !canonical.Equals(replaced);
            Debug.Log("[HostRecoveryRosterIdentityContractSmoke] canonical=" +
                      canonical + " reordered=" + reordered + " replaced=" +
                      replaced + " passed=" + passed);
            // Roster replacement needs a third seat that can leave and be refilled, so it is
            // forced off for parties smaller than three even when its flag is set.
            bool rosterReplacementSmoke = MigrationRosterReplacementSmoke()
                                          && expectedPlayers >= 3;
            bool partyBoonSmoke = MigrationPartyBoonSmoke();
            bool regularRestartSmoke = MigrationRegularRestartSmoke();
            // Reuses the cached ascentGame field and fills it from the scene on first use. Later
            // lookups use the same pattern so the field stays populated.
            AscentGame selectionGame = ascentGame ??
                                       (ascentGame = FindFirstObjectByType<AscentGame>());
            // The regular-restart run needs a chosen hero before hosting starts, so a pending hero
            // selection is resolved with Lumi. The spawn protection set next keeps the local
            // player alive while the enemy configuration is sampled.
            if (regularRestartSmoke && selectionGame?.ChoosingHero == true)
                selectionGame.SelectHero(HeroRoleId.Lumi, 0f, 0.5f);
            if (regularRestartSmoke)
                selectionGame?.DevelopmentSetSpawnProtection(999f);
            // True when the regular-restart scenario is off. Otherwise the objective controller
            // must exist and accept the seal priming. A missing controller makes the ?. chain
            // null, and null == true is false, so the scenario fails rather than throwing.
            bool regularObjectivePrimed = !regularRestartSmoke
                                          || FindFirstObjectByType<EncounterObjectiveController>()
                                              ?.DevelopmentPrimeSealMigrationState(0.75f,
                                                  MigrationDoubleSealSmoke()) == true;
            // Hosting begins only after the hero choice and objective priming above. The
            // configuration signature below is read from the running host.
            StartHost();
            string regularOriginalConfigurationSignature = string.Empty;
            int regularOriginalConfigurationCount = 0;
            // The out parameter fills the enemy count together with the signature string. Both
            // stay at their empty or zero defaults when the scenario is off.
            if (regularRestartSmoke)
                regularOriginalConfigurationSignature =
                    DevelopmentRegularEnemyConfigurationSignature(true,
                        out regularOriginalConfigurationCount);
            // Requires at least five regular enemies and both Chaser and RuneCaster entries in the
            // signature. It also needs at least one of the colon-delimited markers :1:, :2: or
            // :3:. For example, a four-enemy signature fails on the count alone.
            bool regularOriginalConfigurationReady = !regularRestartSmoke
                                                   || (regularOriginalConfigurationCount
                                                           >= 5
                                                       && regularOriginalConfigurationSignature
                                                           .Contains("Chaser")
                                                       && regularOriginalConfigurationSignature
                                                           .Contains("RuneCaster")
                                                       && (regularOriginalConfigurationSignature
                                                               .Contains(":1:")
                                                           || regularOriginalConfigurationSignature
                                                               .Contains(":2:")
                                                           || regularOriginalConfigurationSignature
                                                               .Contains(":3:")));
            // Logs the original configuration so it can be compared with the restarted run, which
            // reads the same tag prefix.
            if (regularRestartSmoke)
                Debug.Log("[MigrationRegularRestartOriginal] count=" +
                          regularOriginalConfigurationCount + " signature=" +
                          regularOriginalConfigurationSignature + " passed=" +
                          regularOriginalConfigurationReady);
            // Connection window: 25 s for the party-boon run, RematchReconnectGraceSeconds for
            // parties of three or more, otherwise 8 s. For example, two players without party
            // boons get 8 s.
            float deadline = Time.realtimeSinceStartup +
                             (partyBoonSmoke ? 25f :
                              expectedPlayers >= 3 ? RematchReconnectGraceSeconds : 8f);
            // Waits until both the connected count and the migration-ready count reach
            // expectedPlayers. A timeout falls through silently, and the shortfall is caught by
            // the roster-count checks later on.
            while (Time.realtimeSinceStartup < deadline
                   && (ConnectedPlayers < expectedPlayers
                       || CountMigrationReadyPlayers() < expectedPlayers))
                yield return null;
            // Fetched again after the wait because the game object may only exist once the session
            // is running. The earlier selectionGame lookup ran before StartHost.
            AscentGame game = ascentGame ??
                              (ascentGame = FindFirstObjectByType<AscentGame>());
            // Epoch and payload revision of the first three-player standby. They serve as the
            // stale baseline that the departure and rejoin plans must both strictly exceed.
            bool rosterReplacementInitialReady = !rosterReplacementSmoke;
            int staleRosterEpoch = 0;
            int staleRosterRevision = 0;
            if (rosterReplacementSmoke)
            {
                // Requests the recovery standby, then waits up to 10 s until the cached plan is
                // pending for the canonical roster. The roster count must also match and every
                // standby client must have acknowledged.
                EnsureHostRecoveryStandby(game);
                float replacementPrimeDeadline = Time.realtimeSinceStartup + 10f;
                while (Time.realtimeSinceStartup < replacementPrimeDeadline
                       && (!(cachedMigrationPlan.Pending
                             && cachedMigrationPlan.RosterIdentity
                                 .Equals(canonical)
                             && MigrationRosterCount == expectedPlayers)
                           || NetworkExpeditionState.Active?
                               .AllMigrationStandbyClientsAcknowledged != true))
                    yield return null;
                // Re-evaluates the loop condition after the wait, because the loop also exits on
                // timeout. The result is only true if the plan actually settled.
                rosterReplacementInitialReady = cachedMigrationPlan.Pending
                    && cachedMigrationPlan.RosterIdentity
                        .Equals(canonical)
                    && MigrationRosterCount == expectedPlayers
                    && NetworkExpeditionState.Active
                        ?.AllMigrationStandbyClientsAcknowledged == true;
                // Captured even if the initial check failed, so the later strict-increase
                // comparisons still have a baseline.
                staleRosterEpoch = cachedMigrationPlan.Epoch;
                staleRosterRevision = cachedMigrationPlan.PayloadRevision;
                Debug.Log("[HostRecoveryRosterReplacementInitialSmoke] epoch=" +
                          staleRosterEpoch + " payload=" + staleRosterRevision +
                          " roster=" + cachedMigrationPlan.RosterIdentity +
                          " cached=" + MigrationRosterCount +
                          " acknowledged=" +
                          (NetworkExpeditionState.Active?
                              .AllMigrationStandbyClientsAcknowledged == true) +
                          " passed=" + rosterReplacementInitialReady);
            }
            // The party-boon scenario checks application, replication, combat values and auras of
            // three blessings, then checks that reapplying and reconciling them changes nothing.
            bool partyBoonCombatValuesReady = !partyBoonSmoke;
            if (partyBoonSmoke)
            {
                // Long spawn protection keeps health at its maximum, so the full-health test below
                // is not disturbed by incoming damage.
                game?.DevelopmentSetSpawnProtection(999f);
                int freshApplied = 0;
                // Three rounds of the same three blessings, with 80 ms real-time pauses between
                // rounds. The check below requires freshApplied to equal expectedPlayers × 9, for
                // example 27 for three players, across these nine calls. A missing expedition
                // state contributes 0 through ?? and fails that count.
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    freshApplied +=
                        NetworkExpeditionState.Active?
                            .DevelopmentApplySpecialistPartyBoon(BlessingId.VitalWeave) ?? 0;
                    freshApplied +=
                        NetworkExpeditionState.Active?
                            .DevelopmentApplySpecialistPartyBoon(BlessingId.RiftEdge) ?? 0;
                    freshApplied +=
                        NetworkExpeditionState.Active?
                            .DevelopmentApplySpecialistPartyBoon(BlessingId.Windstep) ?? 0;
                    yield return new WaitForSecondsRealtime(0.08f);
                }
                int boonPlayers = 0;
                int healthPlayers = 0;
                int combatPlayers = 0;
                int auraPlayers = 0;
                // Polls for up to 4 s, resetting the four counters every pass so each pass counts
                // from scratch. It stops early once every counter and the connected count reach
                // expectedPlayers.
                float partyBoonDeadline = Time.realtimeSinceStartup + 4f;
                while (Time.realtimeSinceStartup < partyBoonDeadline)
                {
                    boonPlayers = 0;
                    healthPlayers = 0;
                    combatPlayers = 0;
                    auraPlayers = 0;
                    foreach (CoopNetworkPlayer player in CoopNetworkPlayer.ActivePlayers)
                    {
                        // Despawned or null entries in ActivePlayers are skipped so they neither
                        // count nor throw.
                        if (player == null || !player.IsSpawned) continue;
                        if (HasTripleSpecialistPartyBoons(player.BuildCode))
                            boonPlayers++;
                        // Health check: MaxHealth must be the role's catalog maximum plus 75, and
                        // current health must equal it, both within 0.01. For example, a catalog
                        // maximum of 100 needs 175/175.
                        if (Mathf.Abs(player.MaxHealth -
                                      (HeroRoleCatalog.Get(player.RoleId).MaxHealth +
                                       75f)) < 0.01f &&
                            Mathf.Abs(player.Health - player.MaxHealth) < 0.01f)
                            healthPlayers++;
                        if (SpecialistPartyBoonCombatValuesMatch(
                                player.RoleId, player.BuildCode))
                            combatPlayers++;
                        // The aura is counted only when mask 7 (three bits set), the aura build
                        // code carries all three boons, exactly three renderers exist and the aura
                        // contract reports ready.
                        if (player.SpecialistPartyBoonAuraMask == 7 &&
                            HasTripleSpecialistPartyBoons(
                                player.SpecialistPartyBoonAuraBuildCode) &&
                            player.SpecialistPartyBoonAuraRenderers == 3 &&
                            player.SpecialistPartyBoonAuraContractReady)
                            auraPlayers++;
                    }
                    if (ConnectedPlayers >= expectedPlayers &&
                        boonPlayers >= expectedPlayers &&
                        healthPlayers >= expectedPlayers &&
                        combatPlayers >= expectedPlayers &&
                        auraPlayers >= expectedPlayers) break;
                    yield return null;
                }
                // Total health before the reapply and reconcile steps. The verdict requires the
                // total after them to differ by less than 0.01.
                float replicatedHealth = 0f;
                foreach (CoopNetworkPlayer player in CoopNetworkPlayer.ActivePlayers)
                    if (player != null && player.IsSpawned)
                        replicatedHealth += player.Health;
                // Applying the same three blessings again must report zero new applications. Any
                // non-zero value means a boon was stacked past its single allowed copy.
                int repairOverflow =
                    NetworkExpeditionState.Active?
                        .DevelopmentApplySpecialistPartyBoon(BlessingId.VitalWeave) ?? 0;
                repairOverflow +=
                    NetworkExpeditionState.Active?
                        .DevelopmentApplySpecialistPartyBoon(BlessingId.RiftEdge) ?? 0;
                repairOverflow +=
                    NetworkExpeditionState.Active?
                        .DevelopmentApplySpecialistPartyBoon(BlessingId.Windstep) ?? 0;
                // Server reconciliation per spawned player must also change nothing, so its summed
                // result has to stay 0.
                int buildReconciled = 0;
                foreach (CoopNetworkPlayer player in CoopNetworkPlayer.ActivePlayers)
                    if (player != null && player.IsSpawned)
                        buildReconciled +=
                            NetworkExpeditionState.Active?
                                .ServerReconcileSpecialistPartyBoons(player) ?? 0;
                float reconciledHealth = 0f;
                foreach (CoopNetworkPlayer player in CoopNetworkPlayer.ActivePlayers)
                    if (player != null && player.IsSpawned)
                        reconciledHealth += player.Health;
                // Uses == rather than >= for the per-player counts, so extra counted players also
                // fail. The expedition-wide boon code must carry all three boons, and overflow,
                // reconcile and health drift must all be zero.
                partyBoonCombatValuesReady = ConnectedPlayers >= expectedPlayers
                                             && freshApplied == expectedPlayers * 9
                                             && boonPlayers == expectedPlayers
                                             && healthPlayers == expectedPlayers
                                             && combatPlayers == expectedPlayers
                                             && auraPlayers == expectedPlayers
                                             && HasTripleSpecialistPartyBoons(
                                                 NetworkExpeditionState.Active?
                                                     .SpecialistPartyBoonCode ?? 0U)
                                             && repairOverflow == 0
                                             && buildReconciled == 0
                                             && Mathf.Abs(reconciledHealth -
                                                          replicatedHealth) < 0.01f;
                // The damage and dash-cooldown figures for Lumi, Bram and Nox are only logged for
                // comparison with the other side. They do not feed the verdict.
                uint partyBoonAssertionCode =
                    NetworkExpeditionState.Active?.SpecialistPartyBoonCode ?? 0U;
                Debug.Log("[MigrationPartyBoonCombatValuesSmoke] lumi=" +
                          NetworkCombatRules.Damage(HeroRoleId.Lumi,
                              partyBoonAssertionCode,
                              NetworkDamageKind.Secondary, 0).ToString("0.000") +
                          "/" + NetworkCombatRules.DashCooldown(HeroRoleId.Lumi,
                              partyBoonAssertionCode).ToString("0.000") +
                          "s bram=" +
                          NetworkCombatRules.Damage(HeroRoleId.Bram,
                              partyBoonAssertionCode,
                              NetworkDamageKind.Secondary, 0).ToString("0.000") +
                          "/" + NetworkCombatRules.DashCooldown(HeroRoleId.Bram,
                              partyBoonAssertionCode).ToString("0.000") +
                          "s nox=" +
                          NetworkCombatRules.Damage(HeroRoleId.Nox,
                              partyBoonAssertionCode,
                              NetworkDamageKind.Secondary, 0).ToString("0.000") +
                          "/" + NetworkCombatRules.DashCooldown(HeroRoleId.Nox,
                              partyBoonAssertionCode).ToString("0.000") + "s");
                Debug.Log("[MigrationPartyBoonPrepareSmoke] applied=" +
                          freshApplied + "/" + (expectedPlayers * 9) +
                          " builds=" + boonPlayers + "/" + expectedPlayers +
                          " health=" + healthPlayers + "/" + expectedPlayers +
                          " combat=" + combatPlayers + "/" + expectedPlayers +
                          " auras=" + auraPlayers + "/" + expectedPlayers +
                          " code=0x" +
                          (NetworkExpeditionState.Active?
                              .SpecialistPartyBoonCode ?? 0U).ToString("X8") +
                          " overflow=" + repairOverflow + " reconcile=" +
                          buildReconciled + " healthDelta=" +
                          (reconciledHealth - replicatedHealth).ToString("0.000") +
                          " passed=" + partyBoonCombatValuesReady);
            }
            // The result/rematch scenario also needs three or more players. It completes the run
            // so the session is in its result state before the rematch configuration is set.
            bool partyResultRematchSmoke = MigrationResultRematchSmoke()
                                           && expectedPlayers >= 3;
            if (partyResultRematchSmoke)
                FindFirstObjectByType<AscentGame>()?
                    .DevelopmentCompleteNetworkRunForSmoke();
            // Sets Ascendant difficulty with seed 919191. The snapshot check later expects that
            // seed and difficulty value 2 in the captured rematch fields.
            bool rematchConfigurationReady = !partyResultRematchSmoke
                || SetHostRematchConfiguration(ExpeditionDifficultyId.Ascendant,
                    919191);
            if (partyResultRematchSmoke)
            {
                // Marks the local host ready and waits up to 3 s for at least two ready players.
                // The loop does not fail on timeout by itself.
                FindLocalNetworkPlayer()?.SetRematchReady(true);
                float acknowledgementDeadline = Time.realtimeSinceStartup + 3f;
                while (Time.realtimeSinceStartup < acknowledgementDeadline &&
                       RematchReadyCount < 2)
                    yield return null;
            }
            // The late-result scenario depends on the rematch flow, so it only runs inside a
            // result/rematch run.
            bool lateResultReturnSmoke = partyResultRematchSmoke
                                         && MigrationLateResultSmoke();
            bool lateResultReturnReady = !lateResultReturnSmoke;
            if (lateResultReturnSmoke)
            {
                // Puts the follower into result-lobby-only mode and waits 0.25 s. The follower
                // must then be a late result return that is not marked rematch-ready; a missing
                // follower fails the check.
                CoopNetworkPlayer follower = FindPlayerByUserId(
                    "migration-follower");
                follower?.DevelopmentSetResultLobbyOnly(true);
                yield return new WaitForSecondsRealtime(0.25f);
                lateResultReturnReady = follower != null &&
                                        follower.IsLateResultReturn &&
                                        !follower.RematchReady;
            }
            // The bleedout scenario downs the migration successor with known timers so the
            // captured roster entry can be checked against them.
            bool bleedoutMigrationSmoke = MigrationBleedoutSmoke();
            bool bleedoutMigrationReady = !bleedoutMigrationSmoke;
            if (bleedoutMigrationSmoke)
            {
                // Spawn protection is ended before forcing the down, and the timers are set only
                // after a 0.15 s pause. The thresholds leave room for the 0.2 s wait: 8 s minus
                // about 0.2 s still exceeds 7.5 s, and 0.35 exceeds 0.3.
                CoopNetworkPlayer successor = FindMigrationSuccessor();
                (ascentGame ?? (ascentGame =
                    FindFirstObjectByType<AscentGame>()))?.DevelopmentEndSpawnProtection();
                successor?.DevelopmentForceServerDowned();
                yield return new WaitForSecondsRealtime(0.15f);
                successor?.DevelopmentSetServerBleedoutRemaining(8f);
                successor?.DevelopmentSetServerReviveProgress(0.35f);
                yield return new WaitForSecondsRealtime(0.2f);
                bleedoutMigrationReady = successor != null && successor.IsDowned &&
                                         successor.DownedTimeRemaining > 7.5f &&
                                         successor.ReviveProgress > 0.3f;
            }
            // The party-defeat scenario downs every host-side player after registering a reconnect
            // entry for a rescuer. It then expects defeat to stay in its Waiting phase instead of
            // ending the run.
            bool partyDefeatMigrationSmoke = MigrationPartyDefeatSmoke();
            bool partyDefeatMigrationReady = !partyDefeatMigrationSmoke;
            if (partyDefeatMigrationSmoke)
            {
                // The 0.5 s pause runs before the successor is read and spawn protection ends. The
                // rescuer entry copies the successor's build, uses at least 1 health and is placed
                // 2 units to its right.
                yield return new WaitForSecondsRealtime(0.5f);
                CoopNetworkPlayer defeatRescuer = FindMigrationSuccessor();
                game?.DevelopmentEndSpawnProtection();
                // Without a successor no entry is written, and the check below then fails on the
                // null rescuer.
                if (defeatRescuer != null)
                    reconnectStates["migration-rescuer"] =
                        new NetworkReconnectState
                        {
                            DisplayName = "MIGRATION RESCUER",
                            Role = HeroRoleId.Nox,
                            Health = Mathf.Max(1f, defeatRescuer.MaxHealth),
                            BuildCode = defeatRescuer.BuildCode,
                            Position = defeatRescuer.transform.position +
                                       Vector3.right * 2f,
                            Rotation = defeatRescuer.transform.rotation,
                            SavedAt = Time.realtimeSinceStartup
                        };
                // IsServer filters to objects on the server side, which on the host is every
                // spawned player. Each one is downed with 12 s of bleedout.
                foreach (CoopNetworkPlayer player in CoopNetworkPlayer.ActivePlayers)
                    if (player != null && player.IsSpawned && player.IsServer)
                    {
                        player.DevelopmentForceServerDowned();
                        player.DevelopmentSetServerBleedoutRemaining(12f);
                    }
                // Counts the same server-side players again and how many report downed, only for
                // the diagnostic probe log.
                int downedLocalPlayers = 0;
                int aliveLocalPlayers = 0;
                foreach (CoopNetworkPlayer player in
                         CoopNetworkPlayer.ActivePlayers)
                    if (player != null && player.IsSpawned && player.IsServer)
                    {
                        aliveLocalPlayers++;
                        if (player.IsDowned) downedLocalPlayers++;
                    }
                // debugFake may be null if no rescuer was written. The log uses ?. and -1
                // placeholders so it cannot throw.
                reconnectStates.TryGetValue("migration-rescuer",
                    out NetworkReconnectState debugFake);
                Debug.Log("[PartyDefeatMigrationPrepareProbe] host=" +
                          IsHost + " server=" +
                          manager?.IsServer + " active=" +
                          aliveLocalPlayers + " downed=" +
                          downedLocalPlayers + " reconnect=" +
                          reconnectStates.Count + " fake=" +
                          (debugFake != null) + " fakeHealth=" +
                          (debugFake?.Health ?? -1f).ToString("F1") +
                          " fakeDowned=" + debugFake?.WasDowned +
                          " fakeAge=" +
                          (debugFake == null ? -1f :
                              Time.realtimeSinceStartup - debugFake.SavedAt)
                          .ToString("F2") +
                          " confirmed=" +
                          networkPartyDefeatConfirmed +
                          " restorePending=" +
                          partyDefeatMigrationRestorePending +
                          " grace=" +
                          partyDefeatReconnectGraceUntil.ToString("F2") +
                          " gameOver=" + game?.IsRunOver +
                          " gameComplete=" + game?.IsRunComplete);
                // Runs the defeat evaluation immediately, then waits 0.32 s. Passing needs the
                // Waiting phase, more than 5 s of grace and a run that is not over.
                EvaluateNetworkPartyDefeat(game);
                Debug.Log("[PartyDefeatMigrationPrepareResult] phase=" +
                          NetworkExpeditionState.Active?.PartyDefeatState.Phase +
                          " sequence=" +
                          NetworkExpeditionState.Active?.PartyDefeatState.Sequence +
                          " grace=" +
                          partyDefeatReconnectGraceUntil.ToString("F2") +
                          " deferrals=" +
                          NetworkPartyDefeatDeferrals);
                yield return new WaitForSecondsRealtime(0.32f);
                partyDefeatMigrationReady =
                    defeatRescuer != null && game != null &&
                    NetworkExpeditionState.Active?.PartyDefeatState.Phase ==
                        NetworkPartyDefeatPhase.Waiting &&
                    NetworkPartyDefeatGraceRemaining > 5f &&
                    !game.IsRunOver;
            }
            // Declared outside the scenario block because the roster-replacement, rune-slot and
            // recovery-standby steps further down reuse the boss, its combat agent and the downed
            // successor.
            bool bossRuneMigrationSmoke = MigrationBossRuneSmoke();
            bool bossRuneMigrationReady = !bossRuneMigrationSmoke;
            NetworkEnemyAgent migrationBoss = null;
            EnemyAgent bossCombatAgent = null;
            CoopNetworkPlayer bossRuneSuccessor = null;
            if (bossRuneMigrationSmoke)
            {
                // Polls for up to 3 s for a spawned, server-side boss whose EnemyAgent has
                // initialized authoritative combat state. If several match, the last one seen in
                // the scan is kept.
                bool bossRoomPrimed = game?
                    .DevelopmentPrepareBossHostMigration() == true;
                float bossDeadline = Time.realtimeSinceStartup + 3f;
                while (Time.realtimeSinceStartup < bossDeadline && migrationBoss == null)
                {
                    NetworkEnemyAgent[] bosses = FindObjectsByType<NetworkEnemyAgent>(
                        FindObjectsSortMode.None);
                    foreach (NetworkEnemyAgent candidate in bosses)
                    {
                        if (candidate != null && candidate.IsSpawned && candidate.IsServer &&
                            candidate.IsBossEnemy &&
                            candidate.GetComponent<EnemyAgent>() is
                                { AuthoritativeCombatStateInitialized: true })
                            migrationBoss = candidate;
                    }
                    if (migrationBoss == null)
                        yield return null;
                }
                bossCombatAgent = migrationBoss != null
                    ? migrationBoss.GetComponent<EnemyAgent>()
                    : null;
                // Host migration only transfers replicated combat state. Detach
                // the original server so this focused dependency probe cannot
                // consume the restored committed volley before the promoted
                // host dispatches the request defined by the propagated order.
                bool bossActionsDetached = false;
                // Disabling the agent and making it invulnerable happens before the restore. The
                // restore sets the health and poise fractions, phase 3 and the weak-point time
                // that the capture check compares against.
                if (bossCombatAgent != null)
                {
                    bossCombatAgent.enabled = false;
                    bossCombatAgent.DevelopmentSetInvulnerable();
                    bossActionsDetached = bossCombatAgent.RestoreBossHostMigrationState(
                        MigrationBossHealthFraction, MigrationBossPoiseFraction, 3,
                        MigrationBossWeakPointSeconds);
                }
                // In the roster-replacement run the rune slots are filled later, after the roster
                // has changed, so here the step is treated as done.
                bool bossRunePreparationReady = rosterReplacementSmoke ||
                                                PrepareMigrationRuneSlots(game,
                                                    migrationBoss);
                // Downs the successor with 18 s bleedout and 0.45 revive progress, then waits 80
                // ms before checking that the down and progress took effect.
                bossRuneSuccessor = FindMigrationSuccessor();
                bossRuneSuccessor?.DevelopmentForceServerDowned();
                bossRuneSuccessor?.DevelopmentSetServerBleedoutRemaining(18f);
                bossRuneSuccessor?.DevelopmentSetServerReviveProgress(0.45f);
                yield return new WaitForSecondsRealtime(0.08f);
                bossRuneMigrationReady = bossRoomPrimed && migrationBoss != null &&
                                         bossActionsDetached &&
                                         bossRunePreparationReady &&
                                         bossRuneSuccessor != null &&
                                         bossRuneSuccessor.IsDowned &&
                                         bossRuneSuccessor.ReviveProgress > 0.4f;
                Debug.Log("[MigrationBossRunePrepareSmoke] room=" + bossRoomPrimed +
                          " boss=" + (migrationBoss != null) +
                          " combat=" + bossCombatAgent?.AuthoritativeHealthFraction
                              .ToString("0.00") + "/" +
                          bossCombatAgent?.AuthoritativePoiseFraction.ToString("0.00") +
                          "/P" + bossCombatAgent?.AuthoritativeBossPhase +
                          "/weak:" +
                          bossCombatAgent?.WeakPointRemaining.ToString("0.00") +
                          "s volley=" + MigrationBossRuneVolleySequence +
                          " slotsPrepared=" + bossRunePreparationReady +
                          " recovery=" + bossRuneSuccessor?.UserId + "/" +
                          bossRuneSuccessor?.IsDowned + "/" +
                          bossRuneSuccessor?.DownedTimeRemaining.ToString("0.00") +
                          "s/" + bossRuneSuccessor?.ReviveProgress.ToString("0.00") +
                          " prepared=" + bossRuneMigrationReady);
                // Arms a fissure with the timing probe and captures its plan. The plan must target
                // exactly two users, the follower and the host in any order, across four
                // directions. The recovery-standby step later requires this plan to be unchanged.
                if (rosterReplacementSmoke)
                {
                    bossCombatAgent?
                        .DevelopmentPrimeBossActionTimingProbe(NetworkEnemyAction
                            .BossFissure);
                    fourLaneFissurePlan = migrationBoss != null
                        ? migrationBoss.CaptureBossRuneMigrationState()
                            .PendingFissurePlan
                        : new BossRuneVolleyPlan();
                    NetworkMigrationRosterIdentity plannedTargets =
                        NetworkMigrationRosterIdentity.FromUserIds(new[] {
                            fourLaneFissurePlan.GetTargetUserId(0),
                            fourLaneFissurePlan.GetTargetUserId(1) });
                    bossRuneMigrationReady &=
                        fourLaneFissurePlan.TargetCount == 2 &&
                        fourLaneFissurePlan.DirectionCount == 4 &&
                        plannedTargets.Equals(
                            NetworkMigrationRosterIdentity.FromUserIds(new[] {
                                "migration-follower", "migration-host" }));
                    Debug.Log("[RosterReplacementBossArmed] targets=" +
                              plannedTargets + " directions=" +
                              fourLaneFissurePlan.DirectionCount + " passed=" +
                              bossRuneMigrationReady);
                }
            }
            // Defaults to the full party. The departure branch lowers it by one, and the roster,
            // retry and kill checks all use this value as the expected count.
            int expectedAfterRosterDeparture = expectedPlayers;
            if (MigrationRosterDepartureSmoke() && expectedPlayers >= 3)
            {
                // Waits up to 5 s for the connected count to fall below expectedPlayers, which
                // signals that one client has left.
                float connectedThreeDeadline = Time.realtimeSinceStartup + 5f;
                while (Time.realtimeSinceStartup < connectedThreeDeadline &&
                       ConnectedPlayers >= expectedPlayers)
                    yield return null;

                // Cross the normal disconnect invalidation boundary: the prior
                // result/boss standby for three players must be replaced by a
                // complete two-roster standby before the graceful host leaves.
                expectedAfterRosterDeparture = expectedPlayers - 1;
                // Gives the plan and the host roster up to 3 s to both reach the reduced count.
                // The log reports the outcome, but the verdict relies on the later roster checks.
                float standbyScopeDeadline = Time.realtimeSinceStartup + 3f;
                while (Time.realtimeSinceStartup < standbyScopeDeadline &&
                       (cachedMigrationPlan.RosterCount !=
                            expectedAfterRosterDeparture ||
                        MigrationRosterCount !=
                            expectedAfterRosterDeparture))
                    yield return null;
                Debug.Log("[HostRecoveryStandbyRosterDepartureSmoke] connected=" +
                          ConnectedPlayers + "/" +
                          expectedAfterRosterDeparture + " plan=" +
                          cachedMigrationPlan.RosterCount + " roster=" +
                          MigrationRosterCount + " passed=" +
                          (ConnectedPlayers ==
                               expectedAfterRosterDeparture &&
                           cachedMigrationPlan.RosterCount ==
                               expectedAfterRosterDeparture &&
                           MigrationRosterCount ==
                               expectedAfterRosterDeparture));
            }

            // A connected third player must not stop the original host from
            // publishing its graceful-departure offer for the surviving pair.
            // Wait for the eventual survivor's fresh acknowledged standby rather
            // than treating the stale two-player result plan as enough.
            bool partyDefeatRosterReplacementReady = !rosterReplacementSmoke;
            if (rosterReplacementSmoke)
            {
                // The survivors are the host and the client, and the follower is expected to have
                // left.
                var survivorRoster =
                    NetworkMigrationRosterIdentity.FromUserIds(new[] {
                        "migration-host", "migration-client" });
                // Up to 12 s for the follower to be gone, the plan to name exactly the survivor
                // roster, the cached roster to shrink and every standby client to acknowledge.
                float departureDeadline = Time.realtimeSinceStartup + 12f;
                while (Time.realtimeSinceStartup < departureDeadline &&
                       (ConnectedPlayers != expectedPlayers - 1 ||
                        FindPlayerByUserId("migration-follower")
                            != null ||
                        !cachedMigrationPlan.RosterIdentity
                            .Equals(survivorRoster) ||
                        MigrationRosterCount !=
                            expectedPlayers - 1 ||
                        NetworkExpeditionState.Active
                            ?.AllMigrationStandbyClientsAcknowledged != true))
                    yield return null;

                int replacementDepartureEpoch = cachedMigrationPlan.Epoch;
                int replacementDeparturePayloadRevision =
                    cachedMigrationPlan.PayloadRevision;
                // Besides the survivor roster, the epoch and payload revision must both strictly
                // exceed the stale three-player baseline. Reusing the old plan would fail here.
                bool rosterReplacementDepartureReady =
                    rosterReplacementInitialReady &&
                    ConnectedPlayers == expectedPlayers - 1 &&
                    FindPlayerByUserId("migration-follower") == null &&
                    cachedMigrationPlan.RosterIdentity
                        .Equals(survivorRoster) &&
                    MigrationRosterCount == expectedPlayers - 1 &&
                    replacementDepartureEpoch > staleRosterEpoch &&
                    replacementDeparturePayloadRevision > staleRosterRevision &&
                    NetworkExpeditionState.Active
                        ?.AllMigrationStandbyClientsAcknowledged == true;
                Debug.Log("[HostRecoveryRosterReplacementDepartureReady] epoch=" +
                          staleRosterEpoch + "->" + replacementDepartureEpoch +
                          " payload=" + staleRosterRevision + "->" +
                          replacementDeparturePayloadRevision + " connected=" +
                          ConnectedPlayers + " roster=" +
                          cachedMigrationPlan.RosterIdentity +
                          " cached=" + MigrationRosterCount +
                          " passed=" + rosterReplacementDepartureReady);

                // The rejoin wait is skipped when the departure step failed. Otherwise it waits up
                // to 25 s for the replacement to join while the follower stays absent and the plan
                // names the replaced roster. At least one acknowledgement carrying an out-of-date
                // roster identity must also have been rejected.
                float rejoinDeadline = Time.realtimeSinceStartup + 25f;
                while (rosterReplacementDepartureReady &&
                       Time.realtimeSinceStartup < rejoinDeadline &&
                       (ConnectedPlayers != expectedPlayers ||
                        FindPlayerByUserId("migration-replacement")
                            == null ||
                        FindPlayerByUserId("migration-follower")
                            != null ||
                        !cachedMigrationPlan.RosterIdentity
                            .Equals(replaced) ||
                        MigrationRosterCount != expectedPlayers ||
                        NetworkExpeditionState.Active
                            ?.AllMigrationStandbyClientsAcknowledged != true ||
                        NetworkExpeditionState.Active
                            ?.DevelopmentRosterIdentityAckRejections <= 0))
                    yield return null;

                // Builds an identity from the host's own roster keys so the stored roster, not
                // only the published plan, is compared with the replaced set.
                var observedRoster =
                    NetworkMigrationRosterIdentity.FromUserIds(
                        migrationRoster.Keys);
                // Epoch and payload revision must again rise above the departure values, so every
                // roster change in this run produces a newer plan.
                partyDefeatRosterReplacementReady =
                    rosterReplacementDepartureReady &&
                    ConnectedPlayers == expectedPlayers &&
                    FindPlayerByUserId("migration-replacement") != null &&
                    FindPlayerByUserId("migration-follower") == null &&
                    cachedMigrationPlan.RosterIdentity
                        .Equals(replaced) &&
                    observedRoster.Equals(replaced) &&
                    cachedMigrationPlan.Epoch >
                        replacementDepartureEpoch &&
                    cachedMigrationPlan.PayloadRevision >
                        replacementDeparturePayloadRevision &&
                    NetworkExpeditionState.Active
                        ?.AllMigrationStandbyClientsAcknowledged == true &&
                    NetworkExpeditionState.Active
                        ?.DevelopmentRosterIdentityAckRejections > 0;
                Debug.Log("[HostRecoveryRosterReplacementReady] epoch=" +
                          replacementDepartureEpoch + "->" +
                          cachedMigrationPlan.Epoch + " payload=" +
                          replacementDeparturePayloadRevision + "->" +
                          cachedMigrationPlan.PayloadRevision +
                          " connected=" + ConnectedPlayers +
                          " roster=" +
                          cachedMigrationPlan.RosterIdentity +
                          " cached=" + observedRoster + " rejectedStale=" +
                          (NetworkExpeditionState.Active
                              ?.DevelopmentRosterIdentityAckRejections ?? 0) +
                          " passed=" + partyDefeatRosterReplacementReady);
            }
            // The rune slots are filled only now for the roster-replacement run, after the
            // departure and rejoin, so the captured projectiles belong to the final roster.
            if (rosterReplacementSmoke && bossRuneMigrationSmoke)
                bossRuneMigrationReady &= PrepareMigrationRuneSlots(game,
                    migrationBoss);
            // Restores the successor's bleedout and revive values after the long departure and
            // rejoin waits, because the capture check expects more than 14 s remaining and more
            // than 0.4 progress.
            if (rosterReplacementSmoke && bossRuneMigrationSmoke)
            {
                bossRuneSuccessor?.DevelopmentSetServerBleedoutRemaining(18f);
                bossRuneSuccessor?.DevelopmentSetServerReviveProgress(0.45f);
            }
            // An external host kill is also treated as an unexpected host loss, so it takes the
            // standby branch and then the dedicated kill path further down.
            bool externalHostKillSmoke = MigrationExternalHostKillSmoke();
            bool unexpectedHostLossSmoke = MigrationUnexpectedHostLossSmoke() ||
                                           externalHostKillSmoke;
            // Each ready flag starts as the negation of its scenario, so disabled scenarios do not
            // block the final AND. unexpectedHostLossInvoked is overwritten by the leave-menu
            // probe in the graceful path.
            bool unexpectedHostLossInvoked = unexpectedHostLossSmoke;
            bool hostTransferRetrySmoke = HostTransferRetrySmoke();
            bool hostTransferRetryInvoked = !hostTransferRetrySmoke;
            bool hostRecoveryExpectedReady = !unexpectedHostLossSmoke;
            bool hostRecoveryRetryReady = !MigrationAckRetrySmoke();
            bool terminalSuccessor = false;
            if (unexpectedHostLossSmoke)
            {
                // Requests the standby and waits up to 4 s for it. Without a standby the boss
                // orders and acknowledgement wait are skipped, and terminalSuccessor stays false.
                EnsureHostRecoveryStandby(game);
                float standbyDeadline = Time.realtimeSinceStartup + 4f;
                while (Time.realtimeSinceStartup < standbyDeadline &&
                       !HasHostRecoveryStandby) yield return null;
                if (HasHostRecoveryStandby)
                {
                    if (bossRuneMigrationSmoke && bossCombatAgent != null)
                    {
                        // Only the roster-replacement run has an armed fissure plan. The other
                        // runs arm it here. The non-short-circuit & still performs the capture
                        // even when the ready flag is already false.
                        if (!rosterReplacementSmoke)
                            bossCombatAgent.DevelopmentPrimeBossActionTimingProbe(
                                NetworkEnemyAction.BossFissure);
                        else
                            bossRuneMigrationReady =
                                bossRuneMigrationReady &
                                migrationBoss.CaptureBossRuneMigrationState()
                                    .PendingFissurePlan.Equals(fourLaneFissurePlan);
                        // Adds a residual hazard, a pending BossPulse order for the queued
                        // follow-up volley, an adapt state with reason Hit and a recovery pacing
                        // state. Each must report success, and each is checked again in the
                        // captured boss payload.
                        bossCombatAgent
                            .DevelopmentSetBossMigrationResidual(
                                MigrationBossResidualHazardSeconds);
                        bossRuneMigrationReady &=
                            bossCombatAgent
                                .DevelopmentPrimeBossMigrationPendingOrders(NetworkEnemyAction.BossPulse,
                                    MigrationBossQueuedFollowUpVolleySequence, true) &&
                            migrationBoss
                                .DevelopmentPrimeBossMigrationAdaptState(
                                    MigrationBossQueuedFollowUpVolleySequence,
                                    NetworkEnemyAction.BossPulse,
                                    BossRuneAdaptReason.Hit,
                                    7) &&
                            migrationBoss
                                .DevelopmentPrimeBossMigrationRecoveryState();
                    }
                    // Republishes the standby with the current party-defeat state after the boss
                    // changes. The plan is observed, and the roster signature is recomputed from
                    // it, before waiting for acknowledgements.
                    NetworkExpeditionState.Active?
                        .RefreshHostMigrationStandby(
                            BuildPartyDefeatMigrationState());
                    ObserveHostMigrationPlan(true);
                    hostRecoveryStandbyRosterSignature =
                        CalculateHostRecoveryStandbySignature(null);
                    // Waits up to 4 s for every standby client to acknowledge. When the
                    // acknowledgement-retry scenario is on, at least one sync retry must also have
                    // happened.
                    float ackDeadline = Time.realtimeSinceStartup + 4f;
                    while (Time.realtimeSinceStartup < ackDeadline &&
                           NetworkExpeditionState.Active
                                ?.AllMigrationStandbyClientsAcknowledged != true)
                        yield return null;
                    hostRecoveryExpectedReady =
                        NetworkExpeditionState.Active
                            ?.AllMigrationStandbyClientsAcknowledged == true;
                    hostRecoveryRetryReady = !MigrationAckRetrySmoke() ||
                                             HostRecoveryStandbySyncRetries
                                             > 0;
                    ObserveHostMigrationPlan(true);
                }
                terminalSuccessor = HasHostRecoveryStandby;
            }
            else
            {
                // Graceful path: opens the pause menu, waits a frame and probes the leave
                // confirmation, then closes the menu again. The probe result replaces
                // unexpectedHostLossInvoked.
                var pauseMenu = FindFirstObjectByType<AscentRuntimeUi>();
                pauseMenu?.DevelopmentTogglePauseMenu();
                yield return null;
                unexpectedHostLossInvoked = pauseMenu != null &&
                    pauseMenu.NetworkPauseLeaveReady &&
                    pauseMenu.DevelopmentProbeNetworkLeaveConfirmation();
                pauseMenu?.DevelopmentTogglePauseMenu();
                Debug.Log("[GracefulHostLeaveMenuSmoke] party=" +
                          ConnectedPlayers + " transferLabel=" +
                          unexpectedHostLossInvoked + " passed=" +
                          unexpectedHostLossInvoked);

                // LeaveSession's return value becomes terminalSuccessor, meaning a successor
                // handoff was announced.
                terminalSuccessor = LeaveSession();
                if (hostTransferRetrySmoke)
                {
                    // Waits up to 3 s for a retry to become available. The host must still be
                    // running with the post-departure party, and the reopened menu must show the
                    // retry label.
                    float retryDeadline = Time.realtimeSinceStartup + 3f;
                    while (Time.realtimeSinceStartup < retryDeadline &&
                           !HostTransferRetryAvailable)
                        yield return null;
                    bool retainedRuntime = IsHost &&
                                           ConnectedPlayers ==
                                               expectedAfterRosterDeparture;
                    pauseMenu?.DevelopmentTogglePauseMenu();
                    yield return null;
                    bool retryLabelReady = pauseMenu != null &&
                        pauseMenu.NetworkPauseLeaveReady &&
                        pauseMenu.NetworkPauseLeaveLabel ==
                            "RETRY HOST TRANSFER";
                    pauseMenu?.DevelopmentTogglePauseMenu();
                    hostTransferRetryInvoked = terminalSuccessor &&
                        HostTransferRetryAvailable && retainedRuntime &&
                        retryLabelReady;
                    Debug.Log("[GracefulHostLeaveRetrySmoke] retry=" +
                              HostTransferRetryAvailable + " party=" +
                              ConnectedPlayers + "/" +
                              expectedAfterRosterDeparture + " menu=" +
                              retryLabelReady + " retained=" + retainedRuntime +
                              " passed=" + hostTransferRetryInvoked);
                    // The second LeaveSession call runs only if the retry checks passed, because
                    // && short-circuits.
                    terminalSuccessor = hostTransferRetryInvoked &&
                                        LeaveSession();
                }
            }

            // Snapshot fields are read once here so the logs and the final verdict see the same
            // values.
            int capturedRosterCount = MigrationRosterCount;
            int capturedSnapshotRevision = MigrationSnapshotRevision;
            // Rematch capture requires a completed run, difficulty value 2, the seed set earlier
            // and a configuration revision above zero.
            bool capturedRematch = cachedMigrationSnapshot.RunComplete &&
                                   cachedMigrationSnapshot.RematchDifficulty == 2 &&
                                   cachedMigrationSnapshot.RematchSeed == 919191 &&
                                   cachedMigrationSnapshot.RematchConfigRevision > 0;
            // Result/rematch runs skip the in-progress requirements. Other runs need a run that is
            // neither over nor complete, with a positive wave and seed.
            bool hostMigrationReady = partyResultRematchSmoke ||
                (!cachedMigrationSnapshot.RunOver &&
                 !cachedMigrationSnapshot.RunComplete &&
                 cachedMigrationSnapshot.Wave > 0 &&
                 cachedMigrationSnapshot.Seed > 0);
            bool partyBoonCaptured = !partyBoonSmoke ||
                                     HasTripleSpecialistPartyBoons(
                                         cachedMigrationSnapshot
                                             .SpecialistPartyBoonCode);
            if (partyBoonSmoke)
                Debug.Log("[MigrationPartyBoonHostSmoke] prepared=" +
                          partyBoonCombatValuesReady + " snapshot=0x" +
                          cachedMigrationSnapshot.SpecialistPartyBoonCode
                              .ToString("X8") + " captured=" +
                          partyBoonCaptured);
            if (unexpectedHostLossSmoke && !partyResultRematchSmoke)
                Debug.Log("[UnexpectedCombatHostLossSmoke] wave=" +
                          cachedMigrationSnapshot.Wave + " room=" +
                          cachedMigrationSnapshot.Room + " seed=" +
                          cachedMigrationSnapshot.Seed + " revision=" +
                          capturedSnapshotRevision + " roster=" + capturedRosterCount +
                          " captured=" + hostMigrationReady);
            // The follower's captured roster entry must keep the result-lobby-only flag without
            // rematch readiness. A missing entry fails through TryGetValue.
            bool lateResultFollowerCaptured = !lateResultReturnSmoke ||
                (migrationRoster.TryGetValue("migration-follower",
                     out NetworkReconnectState lateResultClient) &&
                 lateResultClient.ResultLobbyOnly && !lateResultClient.RematchReady);
            if (lateResultReturnSmoke)
                Debug.Log("[LateResultMigrationHostSmoke] prepared=" +
                          lateResultReturnReady + " captured=" +
                          lateResultFollowerCaptured + " roster=" +
                          capturedRosterCount + " revision=" +
                          capturedSnapshotRevision);
            bool bleedoutSuccessorCaptured = !bleedoutMigrationSmoke;
            if (bleedoutMigrationSmoke)
            {
                // Looks up the successor named by the plan in the roster. The captured entry must
                // be downed with more than 7 s of bleedout and more than 0.3 revive progress.
                string successorUserId = cachedMigrationPlan.SuccessorUserId
                    .ToString();
                bleedoutSuccessorCaptured =
                    migrationRoster.TryGetValue(successorUserId,
                        out NetworkReconnectState successorState) &&
                    successorState.WasDowned &&
                    successorState.DownedTimeRemaining > 7f &&
                    successorState.DownedReviveProgress > 0.3f;
                Debug.Log("[MigrationBleedoutHostSmoke] prepared=" +
                          bleedoutMigrationReady + " successor=" +
                          successorUserId + " captured=" +
                          bleedoutSuccessorCaptured + " remaining=" +
                          (successorState?.DownedTimeRemaining ?? 0f)
                              .ToString("F2") + "s progress=" +
                          (successorState?.DownedReviveProgress ?? 0f)
                              .ToString("F2"));
            }
            // The captured defeat state must be Waiting, name the rescuer registered earlier, have
            // a positive sequence and retain more than 4 s of grace.
            bool partyDefeatStateCaptured = !partyDefeatMigrationSmoke ||
                (cachedPartyDefeatMigrationState.Waiting &&
                 cachedPartyDefeatMigrationState.RescuerUserId
                     .ToString() == "migration-rescuer" &&
                 cachedPartyDefeatMigrationState.Sequence > 0 &&
                 cachedPartyDefeatMigrationState.GraceRemaining > 4.0f);
            if (partyDefeatMigrationSmoke)
                Debug.Log("[PartyDefeatMigrationHostSmoke] prepared=" +
                          partyDefeatMigrationReady + " captured=" +
                          partyDefeatStateCaptured + " rescuer=" +
                          cachedPartyDefeatMigrationState.RescuerUserId +
                          " sequence=" +
                          cachedPartyDefeatMigrationState.Sequence +
                          " remaining=" +
                          cachedPartyDefeatMigrationState.GraceRemaining
                              .ToString("F2") + "s");
            NetworkReconnectState capturedBleedoutSuccessor = null;
            // Starts as true so that, when the boss scenario is off, it does not affect the
            // boss-state expression.
            bool bossBleedoutCaptured = true;
            if (bossRuneMigrationSmoke)
            {
                // The boss-run successor entry must keep more than 14 s of the 18 s bleedout and
                // more than 0.4 of the 0.45 revive progress.
                bossBleedoutCaptured =
                    migrationRoster.TryGetValue(
                        cachedMigrationPlan.SuccessorUserId.ToString(),
                        out capturedBleedoutSuccessor) &&
                    capturedBleedoutSuccessor.WasDowned &&
                    capturedBleedoutSuccessor.DownedTimeRemaining > 14f &&
                    capturedBleedoutSuccessor.DownedReviveProgress > 0.4f;
            }
            // Checks the captured boss payload field by field against what was primed. This covers
            // the restored health, poise, phase 3 and weak point, the pending fissure with two
            // named targets, the BossPulse follow-up and its adapt state, recovery pacing and the
            // residual hazard. Rune slots 0 and 1 must be resolved and slots 2 and 3 still active.
            bool bossRuneStateCaptured = !bossRuneMigrationSmoke ||
                (bossBleedoutCaptured &&
                 cachedBossRuneMigrationState.Valid &&
                 Mathf.Abs(cachedBossRuneMigrationState.HealthFraction -
                           MigrationBossHealthFraction) < 0.01f &&
                 Mathf.Abs(cachedBossRuneMigrationState.PoiseFraction -
                           MigrationBossPoiseFraction) < 0.01f &&
                 cachedBossRuneMigrationState.BossPhase == 3 &&
                 cachedBossRuneMigrationState.WeakPointRemaining > 5f &&
                 cachedBossRuneMigrationState.PendingAction ==
                     NetworkEnemyAction.BossFissure &&
                 cachedBossRuneMigrationState.PendingActionRemaining >
                     0.65f &&
                 cachedBossRuneMigrationState.PendingFissurePlan
                     .TargetCount == 2 &&
                 !string.IsNullOrWhiteSpace(
                     cachedBossRuneMigrationState.PendingFissurePlan
                         .GetTargetUserId(0)) &&
                 !string.IsNullOrWhiteSpace(
                     cachedBossRuneMigrationState.PendingFissurePlan
                         .GetTargetUserId(1)) &&
                 cachedBossRuneMigrationState.QueuedFollowUp ==
                     NetworkEnemyAction.BossPulse &&
                 cachedBossRuneMigrationState
                     .QueuedFollowUpVolleySequence ==
                 MigrationBossQueuedFollowUpVolleySequence &&
                 cachedBossRuneMigrationState.TrinityRetaliationPending &&
                 cachedBossRuneMigrationState.PendingAdapt.VolleySequence ==
                 MigrationBossQueuedFollowUpVolleySequence &&
                 cachedBossRuneMigrationState.PendingAdapt.FollowUp ==
                     NetworkEnemyAction.BossPulse &&
                 cachedBossRuneMigrationState.PendingAdapt.Reason ==
                     BossRuneAdaptReason.Hit &&
                 cachedBossRuneMigrationState.RecoveryPacing.Active &&
                 cachedBossRuneMigrationState.RecoveryPacing
                     .QueuedFollowUpPreserved &&
                 cachedBossRuneMigrationState.ResidualHazardRemaining > 2.3f &&
                 cachedBossRuneMigrationState.Projectiles.Slot0
                     .ResolutionSpawnSequence > 0 &&
                 cachedBossRuneMigrationState.Projectiles.Slot1
                     .ResolutionSpawnSequence > 0 &&
                 cachedBossRuneMigrationState.Projectiles.Slot2.Active &&
                 cachedBossRuneMigrationState.Projectiles.Slot3.Active);
            if (bossRuneMigrationSmoke)
                Debug.Log("[MigrationBossRuneHostSmoke] prepared=" +
                          bossRuneMigrationReady + " valid=" +
                          cachedBossRuneMigrationState.Valid +
                          " sequence=" +
                          cachedBossRuneMigrationState.Sequence +
                          " combat=" +
                          cachedBossRuneMigrationState.HealthFraction
                              .ToString("0.00") + "/" +
                          cachedBossRuneMigrationState.PoiseFraction
                              .ToString("0.00") + "/P" +
                          cachedBossRuneMigrationState.BossPhase + "/weak:" +
                          cachedBossRuneMigrationState.WeakPointRemaining
                              .ToString("0.00") +
                          "s action=" +
                          cachedBossRuneMigrationState.PendingAction + "/" +
                          cachedBossRuneMigrationState.PendingActionRemaining
                              .ToString("0.00") +
                          "s recoveryPlayer=" + bossBleedoutCaptured + "/" +
                          (capturedBleedoutSuccessor?.DownedTimeRemaining ?? 0f)
                              .ToString("0.00") + "s/" +
                          (capturedBleedoutSuccessor?.DownedReviveProgress ?? 0f)
                              .ToString("0.00") +
                          " orders=retaliation:" +
                          cachedBossRuneMigrationState
                              .TrinityRetaliationPending +
                          "/adapt:" +
                          cachedBossRuneMigrationState.PendingAdapt.Reason +
                          "->" +
                          cachedBossRuneMigrationState.QueuedFollowUp + "@" +
                          cachedBossRuneMigrationState
                              .QueuedFollowUpVolleySequence +
                          " residual=" +
                          cachedBossRuneMigrationState
                              .ResidualHazardRemaining.ToString("0.00") +
                          "s active=" +
                          cachedBossRuneMigrationState.Projectiles.Slot2.Active +
                          "/" + cachedBossRuneMigrationState.Projectiles
                              .Slot3.Active +
                          " captured=" + bossRuneStateCaptured);
            // Identity of the host's stored roster keys. It is compared below with the plan's
            // roster identity and the expected post-departure count.
            NetworkMigrationRosterIdentity capturedRosterIdentity =
                NetworkMigrationRosterIdentity.FromUserIds(migrationRoster.Keys);
            // Expected seal mask: 6 when the double-seal variant runs, otherwise 2. Bit 1 pairs
            // with the Seal1 check and bit 2 with the Seal2 check.
            int expectedCapturedSealMask = MigrationDoubleSealSmoke() ? 6 : 2;
            bool regularObjectiveStateCaptured = !regularRestartSmoke ||
                (regularObjectivePrimed &&
                 cachedMigrationSnapshot.ObjectiveType ==
                     (int)EncounterObjectiveType.SealRifts &&
                 cachedMigrationSnapshot.ObjectiveSealMask ==
                     expectedCapturedSealMask &&
                 cachedMigrationSnapshot.ObjectiveSeal1 >= 0.99f &&
                 (!MigrationDoubleSealSmoke() ||
                  cachedMigrationSnapshot.ObjectiveSeal2 >= 0.99f) &&
                 cachedMigrationSnapshot.ObjectiveSeal0 > 0.3f &&
                 cachedMigrationSnapshot.ObjectiveProgress > 0.4f);
            if (regularRestartSmoke)
                Debug.Log("[MigrationRegularRestartObjectiveOriginal] primed=" +
                          regularObjectivePrimed + " type=" +
                          cachedMigrationSnapshot.ObjectiveType + " mask=" +
                          cachedMigrationSnapshot.ObjectiveSealMask +
                          " progress=" +
                          cachedMigrationSnapshot.ObjectiveProgress
                              .ToString("0.000") + " passed=" +
                          regularObjectiveStateCaptured);
            // The stored roster must have the expected size and the same members as the published
            // plan.
            bool capturedRosterMatchesPayload =
                capturedRosterIdentity.Count == expectedAfterRosterDeparture &&
                capturedRosterIdentity.Equals(cachedMigrationPlan.RosterIdentity);
            // All three cached payloads must carry the same positive payload revision, so the boss
            // and defeat states belong to the published plan.
            bool capturedPartyPayloadReady =
                cachedMigrationPlan.PayloadRevision > 0 &&
                cachedBossRuneMigrationState.PayloadRevision ==
                    cachedMigrationPlan.PayloadRevision &&
                cachedPartyDefeatMigrationState.PayloadRevision ==
                    cachedMigrationPlan.PayloadRevision;
            // Every operand is an already-computed bool, so mixing & with && gives the same result
            // as all-&&. Any new operand with side effects joined by & would still run even when
            // earlier terms are false.
            bool ready = ((passed & partyDefeatRosterReplacementReady &
                           capturedRosterMatchesPayload & terminalSuccessor &
                           unexpectedHostLossInvoked & hostTransferRetryInvoked &
                           hostRecoveryExpectedReady & hostRecoveryRetryReady &&
                           capturedRosterCount == expectedAfterRosterDeparture &&
                           capturedSnapshotRevision > 0) &
                          capturedPartyPayloadReady & rematchConfigurationReady &&
                          (!partyResultRematchSmoke || capturedRematch)) &
                         hostMigrationReady & partyBoonCombatValuesReady &
                         partyBoonCaptured & lateResultReturnReady &
                         lateResultFollowerCaptured & bleedoutMigrationReady &
                         bleedoutSuccessorCaptured & partyDefeatMigrationReady &
                         partyDefeatStateCaptured & bossRuneMigrationReady &
                         bossRuneStateCaptured & regularOriginalConfigurationReady &
                         regularObjectiveStateCaptured;
            if (externalHostKillSmoke)
            {
                // Kill path: the verdict must pass, the host must still be running without a
                // shutdown in progress, and the standby must be acknowledged at the expected
                // roster size. Otherwise the process shuts down and quits with 8.
                bool standbyAcknowledged = NetworkExpeditionState.Active
                    ?.AllMigrationStandbyClientsAcknowledged == true;
                bool killReady = ready &&
                        IsHost && IsRunning &&
                        manager?.ShutdownInProgress != true &&
                        HasHostRecoveryStandby &&
                        cachedMigrationPlan.RosterCount ==
                            expectedAfterRosterDeparture &&
                        MigrationRosterCount ==
                            expectedAfterRosterDeparture && standbyAcknowledged;
                if (!killReady)
                {
                    Debug.LogError("[ExternalHostKillSmokeNotReady] standby=" +
                                   HasHostRecoveryStandby +
                                   " acknowledged=" + standbyAcknowledged +
                                   " roster=" + capturedRosterIdentity + "/" +
                                   cachedMigrationPlan.RosterIdentity +
                                   " revision=" + capturedSnapshotRevision +
                                   " payload=" +
                                   cachedMigrationPlan.PayloadRevision +
                                   "/" + cachedBossRuneMigrationState
                                       .PayloadRevision + "/" +
                                   cachedPartyDefeatMigrationState
                                       .PayloadRevision + " boss=" +
                                   bossRuneMigrationReady + "/" + bossRuneStateCaptured);
                    // Recovery on disconnect is suppressed before the shutdown so the deliberate
                    // stop is not handled as a lost connection.
                    suppressDisconnectRecovery = true;
                    if (IsRunning) manager.Shutdown();
                    yield return null;
                    Application.Quit(8);
                    yield break;
                }
                // Logs the ready marker with the signaled epoch, then idles while that exact
                // standby stays valid. Every exit from this branch quits with 8, so success
                // depends on the process being ended from outside during the loop.
                int signaledEpoch = cachedMigrationPlan.Epoch;
                Debug.Log("[ExternalHostKillSmokeReady] epoch=" +
                          signaledEpoch + " successor=" +
                          cachedMigrationPlan.SuccessorUserId +
                          " roster=" + cachedMigrationPlan.RosterIdentity +
                          " snapshot=" +
                          cachedMigrationPlan.SnapshotRevision +
                          " payload=" + cachedMigrationPlan.PayloadRevision +
                          " acknowledged=True bossCaptured=" +
                          bossRuneStateCaptured);
                while (IsHost && IsRunning &&
                       manager?.ShutdownInProgress != true &&
                       HasHostRecoveryStandby &&
                       cachedMigrationPlan.Epoch == signaledEpoch &&
                       cachedMigrationPlan.RosterCount ==
                           expectedAfterRosterDeparture &&
                       MigrationRosterCount ==
                           expectedAfterRosterDeparture &&
                       NetworkExpeditionState.Active
                           ?.AllMigrationStandbyClientsAcknowledged == true)
                    yield return null;
                // Reaching this point means the standby changed or the host stopped before the
                // process was ended, so the run is reported as invalidated.
                Debug.LogError("[ExternalHostKillSmokeInvalidated] epoch=" +
                               signaledEpoch + "->" +
                               cachedMigrationPlan.Epoch +
                               " running=" + IsRunning + " standby=" +
                               HasHostRecoveryStandby);
                suppressDisconnectRecovery = true;
                if (IsRunning) manager.Shutdown();
                yield return null;
                Application.Quit(8);
                yield break;
            }
            // Simulates a host loss by shutting down directly without activating a transfer.
            // Disconnect recovery is suppressed and hostedSession is cleared first.
            if (unexpectedHostLossSmoke && terminalSuccessor)
            {
                Debug.Log("[UnexpectedHostLossSmoke] standby=True successor=" +
                          cachedMigrationPlan.SuccessorUserId + " roster=" +
                          capturedRosterCount + " revision=" +
                          capturedSnapshotRevision +
                          "; terminating host without transfer activation.");
                suppressDisconnectRecovery = true;
                manager.Shutdown();
                hostedSession = false;
            }

            // Gives the session up to 5 s to stop running and clear any pending connection. The
            // verdict additionally requires that it is no longer running.
            float leaveDeadline = Time.realtimeSinceStartup + 5f;
            while (Time.realtimeSinceStartup < leaveDeadline &&
                   (IsRunning || IsConnectionPending)) yield return null;
            bool hostSmokePassed = ready && !IsRunning;
            Debug.Log(hostSmokePassed
                          ? unexpectedHostLossSmoke
                              ? "Network migration host smoke passed: recovery standby survived unexpected host loss."
                              : "Network migration host smoke passed: handoff published and original host exited gracefully."
                          : "Network migration host smoke failed: announced=" +
                            terminalSuccessor + ", standby=" +
                            HasHostRecoveryStandby + ", roster=" +
                            capturedRosterCount + ", revision=" +
                            capturedSnapshotRevision + ", running=" +
                            IsRunning + ".");
            // Shuts down anything still running and waits one frame before quitting with 0 on
            // success or 8 on failure.
            if (IsRunning) manager.Shutdown();
            yield return null;
            Application.Quit(hostSmokePassed ? 0 : 8);
        }

        /// <summary>
        /// Fills the four slots of the migration volley on the server boss, then resolves slot 0
        /// as a hit and slot 1 as a dodge. Slots 2 and 3 stay in flight, so the captured payload
        /// carries two resolved and two active runes, and the promoted host must let those two
        /// expire. True only when all four spawned and both resolutions were recorded.
        /// </summary>
        private static bool PrepareMigrationRuneSlots(AscentGame game, NetworkEnemyAgent boss)
        {
            // Fails immediately unless the boss is spawned on the server side, because only the
            // server-side agent spawns and resolves projectiles.
            if (game == null || boss == null || !boss.IsSpawned || !boss.IsServer) return false;
            // Baselines for the counters. Success is judged by how far they move during this call,
            // so earlier projectiles do not matter.
            int resolutionsBefore = boss.LastRuneProjectileResolutionSequence;
            int rejectionsBefore = boss.ServerRuneProjectileCapacityRejections;
            // Each slot's spawn sequence is recorded right after it spawns. The resolution calls
            // need the sequences of slots 0 and 1.
            var sequences = new int[4];
            for (byte slot = 0; slot < 4; slot++)
            {
                // The longest lifetime keeps slots 2 and 3 active through the capture.
                boss.SpawnRuneProjectile(game, new Vector3(-8f + slot * 0.75f, 1.2f, -8f),
                    Vector3.left, 0f, 1f, 4f, ulong.MaxValue, null, slot,
                    MigrationBossRuneVolleySequence);
                // Slots are spaced 0.75 apart along x, so slot 0 sits at -8 and slot 1 at -7.25,
                // which are the positions passed to the two resolutions.
                sequences[slot] = boss.DevelopmentLastRuneProjectileSpawnSequence;
            }
            boss.ResolveRuneProjectile(sequences[0], new Vector3(-8f, 1.2f, -8f),
                true, false, ulong.MaxValue, null);
            boss.ResolveRuneProjectile(sequences[1], new Vector3(-7.25f, 1.2f, -8f),
                false, true, ulong.MaxValue, null);
            // Both counters must agree: an unchanged rejection count means no slot was refused for
            // capacity, and the resolution sequence must have advanced by at least two.
            return boss.ServerRuneProjectileCapacityRejections == rejectionsBefore &&
                   boss.LastRuneProjectileResolutionSequence >= resolutionsBefore + 2;
        }
    }
}
