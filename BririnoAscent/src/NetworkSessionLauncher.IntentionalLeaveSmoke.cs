/*
 * Runs a three-process networked smoke test of a deliberate leave and rejoin. The host, the
 * leaving client and an observer each run one coroutine and judge the shared session from their
 * own side. The host assigns the two client roles by fixed user ids, then gives the leaving client
 * a blessing and 17 damage. The client leaves, rejoins from the lobby and checks that its role,
 * health and build came back. Host and observer check that the party dropped to two and play went
 * on until the client was restored. Each process logs a summary, shuts down and quits with 0 on
 * pass or its own failure code.
 */
using Unity.Netcode;
using UnityEngine;

namespace Bririno.Ascent
{
    public partial class NetworkSessionLauncher : MonoBehaviour
    {
        /// <summary>
        /// Client side that leaves and rejoins. It takes the Nox role, waits for the host's damage
        /// and blessing, leaves, rejoins from hero selection and compares the restored state with a
        /// snapshot taken before leaving.
        /// </summary>
        private System.Collections.IEnumerator IntentionalLeaveGrantClientSmoke()
        {
            SetClientAddress(SmokeClientAddress());
            StartClient();
            // Waits up to the rematch grace window for a three-member party and a local player; on
            // timeout the loop just exits and the later checks fail.
            var socketBinding = Time.realtimeSinceStartup + RematchReconnectGraceSeconds;
            while (Time.realtimeSinceStartup < socketBinding &&
                   (ConnectedPlayers < 3 || FindLocalNetworkPlayer() == null))
                yield return null;
            var roleUntil = Time.realtimeSinceStartup + 5f;
            CoopNetworkPlayer local = null;
            var nextRequest = 0f;
            while (Time.realtimeSinceStartup < roleUntil)
            {
                local = FindLocalNetworkPlayer();
                // Preparation counts as done only when the role is Nox, health is below max and
                // the build code is nonzero, the state the host sets up once roles settle.
                if (local?.RoleId == HeroRoleId.Nox && local.Health < local.MaxHealth && local.BuildCode != 0)
                    break;
                // Role requests are resent at most every 0.25 s while the role is not yet Nox, so
                // an early or lost request gets retried.
                if (local?.RoleId != HeroRoleId.Nox && Time.realtimeSinceStartup >= nextRequest)
                {
                    RequestLocalRoleChange(HeroRoleId.Nox);
                    nextRequest = Time.realtimeSinceStartup + .25f;
                }
                yield return null;
            }
            var prepared = local?.RoleId == HeroRoleId.Nox && local.Health < local.MaxHealth && local.BuildCode != 0;
            // The -1 and uint.MaxValue defaults make the later comparison fail when no local
            // player existed.
            var localHealth = local?.Health ?? -1f;
            var localBuild = local?.BuildCode ?? uint.MaxValue;
            // The client leaves only when preparation succeeded; otherwise the lobby wait below
            // times out and the run reports failure.
            if (prepared) LeaveSession();
            var lobby = Time.realtimeSinceStartup + 5f;
            while (Time.realtimeSinceStartup < lobby && (IsRunning || !CanRejoin || ascentGame?.ChoosingHero != true))
                yield return null;
            // Rejoining also requires the session notice left by an intentional leave, not just
            // any stopped session.
            var rejoining = !IsRunning && CanRejoin && ascentGame?.ChoosingHero == true && sessionNotice == "LEFT NETWORK SESSION";
            if (rejoining)
            {
                // Real-time waits are unaffected by the game's time scale.
                yield return new WaitForSecondsRealtime(1f);
                RejoinLastSession();
            }
            var restored = Time.realtimeSinceStartup + 10f;
            while (Time.realtimeSinceStartup < restored)
            {
                local = FindLocalNetworkPlayer();
                // The restore counts as done once the party is three again and the local player's
                // RestoreRevision is positive.
                if (IsClient && ConnectedPlayers == 3 && local?.RestoreRevision > 0) break;
                yield return null;
            }
            // The restored player must match the pre-leave snapshot: same role, health within 0.01
            // and an identical build code.
            var passed = local != null && local.RoleId == HeroRoleId.Nox &&
                Mathf.Abs(local.Health - localHealth) < .01f && local.BuildCode == localBuild &&
                local.RestoreRevision > 0;
            var stable = prepared && rejoining && passed && ConnectedPlayers == 3;
            Debug.Log($"[IntentionalLeaveClientSmoke] prepared={prepared} lobby={rejoining} canRejoin={CanRejoin} party={ConnectedPlayers} restore={local?.RestoreRevision ?? 0} role={local?.RoleId} health={localHealth:F1}/{local?.Health ?? -1f:F1} build=0x{localBuild:X8}/0x{local?.BuildCode ?? 0:X8} passed={stable}");
            // Keep the restored actor's final state visible briefly after restore replay completes.
            if (stable) yield return new WaitForSecondsRealtime(2f);
            // The flag is set before Shutdown so this deliberate teardown is not handled like a
            // lost connection.
            if (IsRunning) { suppressDisconnectRecovery = true; manager.Shutdown(); }
            yield return null;
            // Exit code 64 on failure; the host uses 62 and the observer 63, so the three results
            // can be told apart.
            Application.Quit(stable ? 0 : 64);
        }

        /// <summary>
        /// Host side that assigns roles, sets up the leaving client's state and checks the party,
        /// HUD, simulation and restore as the client leaves and returns.
        /// </summary>
        private System.Collections.IEnumerator IntentionalLeaveHostSmoke()
        {
            var game = ascentGame ?? (ascentGame = FindFirstObjectByType<AscentGame>());
            // Lumi is picked only if hero selection is open; the long spawn protection keeps
            // players unhurt apart from the deliberate hit below.
            if (game?.ChoosingHero == true) game.SelectHero(HeroRoleId.Lumi, 0f, .5f);
            game?.DevelopmentSetSpawnProtection(999f);
            StartHost();
            var acceptance = Time.realtimeSinceStartup + RematchReconnectGraceSeconds;
            while (Time.realtimeSinceStartup < acceptance && ConnectedPlayers < 3)
                yield return null;
            CoopNetworkPlayer client = null, observer = null;
            var rolesUntil = Time.realtimeSinceStartup + 4f;
            while (Time.realtimeSinceStartup < rolesUntil)
            {
                client = FindPlayerByUserId("intentional-leave-client");
                observer = FindPlayerByUserId("intentional-leave-observer");
                // The host approves roles directly, every frame, until both clients, found by
                // fixed user ids, hold their expected roles or 4 s pass.
                if (client != null && client.RoleId != HeroRoleId.Nox) client.ServerApproveRole(HeroRoleId.Nox);
                if (observer != null && observer.RoleId != HeroRoleId.Bram) observer.ServerApproveRole(HeroRoleId.Bram);
                if (client?.RoleId == HeroRoleId.Nox && observer?.RoleId == HeroRoleId.Bram) break;
                yield return null;
            }
            var joined = ConnectedPlayers == 3 && client?.RoleId == HeroRoleId.Nox && observer?.RoleId == HeroRoleId.Bram;
            if (joined)
            {
                // Protection is lifted just long enough to apply 17 damage and then set again, so
                // the client gets a blessing and reduced health to wait for.
                client.ServerApproveBlessing(BlessingId.RuneFocus, 913);
                game?.DevelopmentEndSpawnProtection();
                client.ApplyServerDamage(17f);
                game?.DevelopmentSetSpawnProtection(999f);
            }
            // Expected restore values are captured now, along with the observer's owner id for
            // checking later that the observer's connection stayed the same.
            var health = client?.Health ?? -1f;
            var build = client?.BuildCode ?? uint.MaxValue;
            var observerCommand = observer?.OwnerClientId ?? ulong.MaxValue;
            yield return new WaitForSecondsRealtime(.25f);
            var acknowledgement = Time.realtimeSinceStartup + 8f;
            // Waits up to 8 s for the client's leave to bring the party below three.
            while (Time.realtimeSinceStartup < acknowledgement && ConnectedPlayers >= 3)
                yield return null;
            var hud = UnityEngine.Object.FindFirstObjectByType<AscentRuntimeUi>();
            var combatBefore = game?.RunSeconds ?? -1f;
            // After the drop the party must be two, a reconnect entry must exist for the leaving
            // client's user id, and the observer must keep its owner id.
            var observerCombatStable =
                ConnectedPlayers == 2 && reconnectStates.ContainsKey("intentional-leave-client") &&
                FindPlayerByUserId("intentional-leave-observer")?.OwnerClientId == observerCommand;
            var stableUntil = Time.realtimeSinceStartup + .75f;
            // Gives the HUD up to 0.75 s to shrink to two members.
            while (Time.realtimeSinceStartup < stableUntil && ConnectedPlayers == 2 &&
                   hud?.PartyHudVisibleMembers != 2)
                yield return null;
            var hudAfter = observerCombatStable && hud?.PartyHudVisibleMembers == 2;
            // combatBefore was read before the HUD wait, so at least 0.45 s of real time passes.
            // The run counts as live if RunSeconds rose by more than 0.25 s and it is not paused,
            // over or complete.
            yield return new WaitForSecondsRealtime(.45f);
            var combat = game != null && !game.IsPaused && !game.IsRunOver && !game.IsRunComplete &&
                game.RunSeconds > combatBefore + .25f;
            var restoreUntil = Time.realtimeSinceStartup + 10f;
            CoopNetworkPlayer restored = null;
            while (Time.realtimeSinceStartup < restoreUntil)
            {
                restored = FindPlayerByUserId("intentional-leave-client");
                // Waits up to 10 s for the client to return, be restored and show in a
                // three-member HUD.
                if (ConnectedPlayers == 3 && restored != null && restored.RestoreRevision > 0 &&
                    hud?.PartyHudVisibleMembers == 3)
                    break;
                yield return null;
            }
            // build != 0 keeps the check from passing if the blessing never set a build code.
            var snapshotRestored = restored != null && restored.RoleId == HeroRoleId.Nox &&
                Mathf.Abs(restored.Health - health) < .01f && build != 0 && restored.BuildCode == build &&
                restored.RestoreRevision > 0;
            // reconnectRestores must be exactly 1, one restore for the one leave.
            var passed = joined && hudAfter && combat && snapshotRestored && ConnectedPlayers == 3 && reconnectRestores == 1;
            // Observer stability is logged again here but does not count toward passed.
            var observerStable = FindPlayerByUserId("intentional-leave-observer")?.OwnerClientId == observerCommand;
            Debug.Log($"[IntentionalLeaveHostSmoke] joined={joined} party=3>2>{ConnectedPlayers} hud=2>3 observerStable={observerStable} simulation={combat} restore={restored?.RestoreRevision ?? 0} role={restored?.RoleId} health={health:F1}/{restored?.Health ?? -1f:F1} build=0x{build:X8}/0x{restored?.BuildCode ?? 0:X8} restores={reconnectRestores} passed={passed}");
            if (passed) yield return new WaitForSecondsRealtime(2f);
            if (IsRunning)
            {
                suppressDisconnectRecovery = true;
                manager.Shutdown();
            }
            yield return null;
            // Exit code 62 marks a host failure.
            Application.Quit(passed ? 0 : 62);
        }

        /// <summary>
        /// Observer side that takes the Bram role and watches the party and HUD shrink to two and
        /// grow back to three while the run continues.
        /// </summary>
        private System.Collections.IEnumerator IntentionalLeaveObserverSmoke()
        {
            SetClientAddress(SmokeClientAddress());
            StartClient();
            var socketBinding = Time.realtimeSinceStartup + RematchReconnectGraceSeconds;
            while (Time.realtimeSinceStartup < socketBinding &&
                   (ConnectedPlayers < 3 || FindLocalNetworkPlayer() == null))
                yield return null;
            var requestUntil = Time.realtimeSinceStartup + 4f;
            var nextRequest = 0f;
            // Requests Bram at most every 0.25 s until the host's approval shows on the local
            // player, for up to 4 s.
            while (Time.realtimeSinceStartup < requestUntil &&
                   FindLocalNetworkPlayer()?.RoleId != HeroRoleId.Bram)
            {
                if (Time.realtimeSinceStartup >= nextRequest)
                {
                    RequestLocalRoleChange(HeroRoleId.Bram);
                    nextRequest = Time.realtimeSinceStartup + .25f;
                }
                yield return null;
            }
            var assigned = ConnectedPlayers == 3 && FindLocalNetworkPlayer()?.RoleId == HeroRoleId.Bram;
            var observedTwo = false;
            var observedTwoHud = false;
            var observerUntil = Time.realtimeSinceStartup + 8f;
            // Watches up to 8 s for the party to shrink to two; observedTwo latches when that
            // happens, and the loop ends once the HUD also shows two.
            while (Time.realtimeSinceStartup < observerUntil)
            {
                if (ConnectedPlayers == 2)
                {
                    observedTwo = true;
                    observedTwoHud |= FindFirstObjectByType<AscentRuntimeUi>()?.PartyHudVisibleMembers == 2;
                    if (observedTwoHud) break;
                }
                yield return null;
            }
            // Play counts as continued if this client is still connected and the game is neither
            // back at hero selection nor ended.
            var combatContinued = IsClient &&
                (ascentGame ?? (ascentGame = FindFirstObjectByType<AscentGame>())) is { } game &&
                !game.ChoosingHero && !game.IsRunOver && !game.IsRunComplete;
            var restoreUntil = Time.realtimeSinceStartup + 10f;
            CoopNetworkPlayer restored = null;
            while (Time.realtimeSinceStartup < restoreUntil)
            {
                restored = FindPlayerByUserId("intentional-leave-client");
                if (ConnectedPlayers == 3 && restored?.RestoreRevision > 0 &&
                    FindFirstObjectByType<AscentRuntimeUi>()?.PartyHudVisibleMembers == 3)
                    break;
                yield return null;
            }
            // restored.RestoreRevision is read only after the RoleId check succeeds, so restored
            // is non-null there.
            var passed = assigned && observedTwo && observedTwoHud && combatContinued &&
                IsClient && ConnectedPlayers == 3 &&
                restored?.RoleId == HeroRoleId.Nox && restored.RestoreRevision > 0;
            Debug.Log($"[IntentionalLeaveObserverSmoke] joined={assigned} saw2={observedTwo} hud2={observedTwoHud} combat={combatContinued} party={ConnectedPlayers} restored={restored?.RoleId}/{restored?.RestoreRevision ?? 0} passed={passed}");
            if (passed) yield return new WaitForSecondsRealtime(2f);
            if (IsRunning)
            {
                suppressDisconnectRecovery = true;
                manager.Shutdown();
            }
            yield return null;
            // Exit code 63 marks an observer failure.
            Application.Quit(passed ? 0 : 63);
        }
    }
}
