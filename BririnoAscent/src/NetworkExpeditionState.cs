/*
 * Replicates a co-op expedition's shared state from the server to clients through network
 * variables. It carries a throttled snapshot of the run read from the AscentGame, party commands,
 * party-defeat signals, a three-seat relic vote, rematch settings, and a host-migration plan with
 * its captured payloads. Only the server writes: each write path checks IsServer and stamps a
 * rising sequence or revision, and client change handlers act only on values newer than what they
 * have already seen. Update drives the server side, reconciling and resolving an open relic vote
 * and then republishing the snapshot every 0.1 s. Host migration runs Begin or EstablishStandby,
 * an optional Refresh, client acknowledgements, then Activate or Cancel, with Begin, Refresh and
 * Activate each bumping the plan's epoch so stale acknowledgements stop matching.
 */
using System.Collections.Generic;
using System.Text;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Bririno.Ascent
{
    [RequireComponent(typeof(NetworkObject))]
    public sealed partial class NetworkExpeditionState : NetworkBehaviour
    {
        /// <summary>
        /// Seconds between periodic snapshot publishes; Publish(false) reloads the countdown with
        /// this value, while Publish(true) sets it to zero.
        /// </summary>
        private const float ExpeditionStatePublishIntervalSeconds = 0.1f;
        /// <summary>
        /// Only the first two route choices fit in the snapshot's Route0 and Route1 fields.
        /// </summary>
        private const int ExpeditionRouteOptions = 2;
        /// <summary>
        /// History0 to History4 hold the first five route-history entries; longer histories are cut
        /// at five.
        /// </summary>
        private const int ExpeditionHistoryCapacity = 5;
        /// <summary>
        /// After resolution the vote's Deadline is reused as the end of this display window, and
        /// clients subtract it back out to learn when the display began.
        /// </summary>
        private const double specialistRelicPresentationSeconds = 2.4d;

        /// <summary>
        /// Whole-run snapshot written by Publish; its Revision starts at 1, so a Revision of 0
        /// marks a value never published and ApplySnapshot skips it.
        /// </summary>
        private readonly NetworkVariable<ExpeditionNetworkSnapshot> snapshot =
            new NetworkVariable<ExpeditionNetworkSnapshot>();

        private readonly NetworkVariable<bool> lobbyLocked =
            new NetworkVariable<bool>();

        /// <summary>
        /// Starts at 1; the RematchDifficulty getter clamps whatever is stored to a valid catalog
        /// index.
        /// </summary>
        private readonly NetworkVariable<int> rematchDifficulty =
            new NetworkVariable<int>(1);

        private readonly NetworkVariable<int> rematchSeed =
            new NetworkVariable<int>();

        /// <summary>
        /// Zero means no rematch is configured; every successful ConfigureRematch leaves it at 1 or
        /// more, which InitializeRematch tests.
        /// </summary>
        private readonly NetworkVariable<int> rematchConfigRevision =
            new NetworkVariable<int>();

        private readonly NetworkVariable<HostMigrationNetworkPlan> migrationPlan =
            new NetworkVariable<HostMigrationNetworkPlan>();

        private readonly NetworkVariable<NetworkPartyCommandState> partyCommand =
            new NetworkVariable<NetworkPartyCommandState>();

        private readonly NetworkVariable<NetworkPartyDefeatState> partyDefeatState =
            new NetworkVariable<NetworkPartyDefeatState>();

        private readonly NetworkVariable<NetworkSpecialistRelicVoteState> specialistRelicVote =
            new NetworkVariable<NetworkSpecialistRelicVoteState>();

        private readonly NetworkVariable<NetworkBossRuneMigrationState> bossRuneMigration =
            new NetworkVariable<NetworkBossRuneMigrationState>();

        /// <summary>
        /// Encoded stack of party boons won from relic votes; each player reconciles its own boons
        /// against this code.
        /// </summary>
        private readonly NetworkVariable<uint> specialistPartyBoonCode =
            new NetworkVariable<uint>();

        private readonly NetworkVariable<NetworkPartyDefeatMigrationState> partyDefeatMigrationState =
            new NetworkVariable<NetworkPartyDefeatMigrationState>();

        /// <summary>
        /// Server-side set of client ids that acknowledged the current standby plan; it is cleared
        /// and seeded with the server's own id whenever a plan is captured, and emptied on cancel.
        /// </summary>
        private readonly HashSet<ulong> migrationStandbyAcknowledgements =
            new HashSet<ulong>();

        private AscentGame game;
        /// <summary>
        /// Countdown in unscaled seconds until Update publishes the next snapshot.
        /// </summary>
        private float publishRemaining;
        /// <summary>
        /// Pre-incremented on each Publish, so the first published snapshot carries Revision 1.
        /// </summary>
        private int revision;
        /// <summary>
        /// These server counters are pre-incremented before each publish, so sequences start at 1
        /// and 0 means nothing has been sent.
        /// </summary>
        private int partyCommandSequence;
        private int partyDefeatSequence;
        private int bossRuneMigrationSequence;
        private int hostMigrationPayloadRevision;
        /// <summary>
        /// Highest party-defeat sequence this peer has already presented, so replays and repeated
        /// change events show only once.
        /// </summary>
        private int presentedPartyDefeatSequence;
        /// <summary>
        /// Client-side record of the last epoch this client acknowledged, so each epoch is
        /// acknowledged at most once.
        /// </summary>
        private int acknowledgedMigrationEpoch;
        /// <summary>
        /// While set, votes still collect but neither RegisterSpecialistRelicVote nor Update
        /// resolves them.
        /// </summary>
        private bool developmentHoldSpecialistRelicVoteResolution;

        /// <summary>
        /// Set on network spawn and cleared on despawn only if it still points at this instance.
        /// </summary>
        public static NetworkExpeditionState Active { get; private set; }
        public int DevelopmentRosterIdentityAckRejections { get; private set; }
        /// <summary>
        /// Incremented only by ApplySnapshot, which runs on non-server peers.
        /// </summary>
        public int RemoteSnapshotsReceived { get; private set; }
        public int RemotePartyCommandsReceived { get; private set; }
        public int RemoteSpecialistRelicVoteResolutions { get; private set; }
        public ExpeditionNetworkSnapshot Snapshot => snapshot.Value;
        public bool IsLobbyLocked => lobbyLocked.Value;
        /// <summary>
        /// The stored int is clamped into the catalog range before the cast, so an out-of-range
        /// value reads as the nearest valid difficulty.
        /// </summary>
        public ExpeditionDifficultyId RematchDifficulty =>
            (ExpeditionDifficultyId)Mathf.Clamp(
                rematchDifficulty.Value,
                0,
                ExpeditionDifficultyCatalog.All.Length - 1);
        /// <summary>
        /// A stored seed of 0, whether cleared or never set, reads as 1 here.
        /// </summary>
        public int RematchSeed => Mathf.Max(1, rematchSeed.Value);
        public int RematchConfigRevision => rematchConfigRevision.Value;
        public HostMigrationNetworkPlan MigrationPlan => migrationPlan.Value;
        public NetworkBossRuneMigrationState BossRuneMigration => bossRuneMigration.Value;
        public NetworkPartyCommandState PartyCommand => partyCommand.Value;
        public NetworkPartyDefeatState PartyDefeatState => partyDefeatState.Value;
        public NetworkSpecialistRelicVoteState SpecialistRelicVote => specialistRelicVote.Value;
        public uint SpecialistPartyBoonCode => specialistPartyBoonCode.Value;
        /// <summary>
        /// Counts down to the vote deadline in server time, floored at 0; after resolution Deadline
        /// holds the presentation end, so this then counts down the 2.4 s display window instead.
        /// </summary>
        public float SpecialistRelicVoteRemaining =>
            NetworkManager == null
                ? 0f
                : Mathf.Max(0f, (float)(specialistRelicVote.Value.Deadline
                    - NetworkManager.ServerTime.Time));
        public int SpecialistRelicVoterCount =>
            CountSpecialistRelicVoters(specialistRelicVote.Value);
        public int SpecialistRelicResponseCount =>
            CountSpecialistRelicResponses(specialistRelicVote.Value);
        public int LocalSpecialistRelicVoteChoice
        {
            get
            {
                // Returns -1 when there is no network manager, when the local client holds no
                // seat, or when it holds a seat but has not voted yet, since every seat's vote
                // starts at -1.
                if (NetworkManager == null)
                    return -1;
                NetworkSpecialistRelicVoteState state = specialistRelicVote.Value;
                ulong clientId = NetworkManager.LocalClientId;
                return state.Voter0 == clientId
                    ? state.Vote0
                    : state.Voter1 == clientId
                        ? state.Vote1
                        : state.Voter2 == clientId
                            ? state.Vote2
                            : -1;
            }
        }
        public NetworkPartyDefeatMigrationState PartyDefeatMigrationState =>
            partyDefeatMigrationState.Value;

        public bool AllMigrationStandbyClientsAcknowledged
        {
            get
            {
                // Only the server tracks acknowledgements, and only a pending plan that is still
                // in standby can be complete.
                if (!IsServer || NetworkManager == null ||
                    !migrationPlan.Value.Pending || !migrationPlan.Value.Standby)
                    return false;
                // Every connected client, the server included through its pre-seeded id, must have
                // acknowledged.
                foreach (ulong id in NetworkManager.ConnectedClientsIds)
                    if (!migrationStandbyAcknowledgements.Contains(id))
                        return false;
                // Beyond acknowledgements, the connected set must still match the captured roster
                // in count and identity, so a join or leave since capture makes this false.
                HostMigrationNetworkPlan plan = migrationPlan.Value;
                NetworkMigrationRosterIdentity currentRoster =
                    NetworkMigrationRosterIdentity.CaptureActivePlayers();
                return NetworkManager.ConnectedClientsIds.Count == plan.RosterCount &&
                    currentRoster.Count == plan.RosterCount &&
                    currentRoster.Equals(plan.RosterIdentity);
            }
        }
        /// <summary>
        /// Seconds left before the published defeat deadline, floored at 0 and zero without a
        /// network manager.
        /// </summary>
        public float PartyDefeatGraceRemaining =>
            NetworkManager == null
                ? 0f
                : Mathf.Max(0f, (float)(partyDefeatState.Value.Deadline -
                                        NetworkManager.ServerTime.Time));

        /// <summary>
        /// A Waiting phase stays visible until its grace deadline passes; any other non-None phase
        /// stays visible for 1.6 s of server time after publication, so one published at 40 shows
        /// until 41.6.
        /// </summary>
        public bool PartyDefeatSignalVisible =>
            partyDefeatState.Value.Phase == NetworkPartyDefeatPhase.Waiting
                ? PartyDefeatGraceRemaining > 0f
                : partyDefeatState.Value.Phase !=
                      NetworkPartyDefeatPhase.None &&
                  NetworkManager != null &&
                  (NetworkManager.ServerTime.Time -
                        partyDefeatState.Value.ServerTime) <= 1.6d;

        public bool PublishPartyDefeatState(
            NetworkPartyDefeatPhase phase,
            double deadline,
            string rescuerName)
        {
            // None is refused because OnPartyDefeatStateChanged ignores that phase and it could
            // never be presented.
            if (!IsSpawned || !IsServer || NetworkManager == null ||
                phase == NetworkPartyDefeatPhase.None)
                return false;
            // Each publish takes the next sequence, which lets clients present it even when the
            // same phase repeats.
            partyDefeatState.Value = new NetworkPartyDefeatState
            {
                Phase = phase,
                RescuerName = TruncateName(rescuerName),
                ServerTime = NetworkManager.ServerTime.Time,
                Deadline = deadline,
                Sequence = ++partyDefeatSequence
            };
            return true;
        }

        public bool RestoreMigratedPartyDefeatWait(
            int previousSequence,
            float remaining,
            string rescuerName)
        {
            if (!IsSpawned || !IsServer || NetworkManager == null)
                return false;
            // Raising the counter to the previous host's sequence makes the next publish newer
            // than anything clients already presented; for example, a previous 7 with a local 0
            // publishes sequence 8.
            partyDefeatSequence = Mathf.Max(
                partyDefeatSequence,
                previousSequence);
            // The remaining grace is floored at 0.001 s so the new deadline lies after the current
            // server time and the wait reads as visible.
            return PublishPartyDefeatState(
                NetworkPartyDefeatPhase.Waiting,
                NetworkManager.ServerTime.Time +
                    Mathf.Max(0.001f, remaining),
                rescuerName);
        }

        public bool PublishPartyCommand(
            CoopNetworkPlayer issuer,
            NetworkPartyCommandKind kind,
            Vector3 position,
            Vector3 direction,
            ulong targetNetworkObjectId)
        {
            // The issuer must be a spawned player because its owner id and role are copied into
            // the command.
            if (!IsSpawned || !IsServer || issuer == null || !issuer.IsSpawned ||
                kind == NetworkPartyCommandKind.None || NetworkManager == null)
                return false;
            // Focus lasts 5 s, Rally 4 s and any other kind 3.5 s; receivers shorten this by the
            // time elapsed since ServerTime.
            float duration = kind == NetworkPartyCommandKind.Focus ? 5f :
                kind == NetworkPartyCommandKind.Rally ? 4f : 3.5f;
            partyCommand.Value = new NetworkPartyCommandState
            {
                Kind = kind,
                IssuerRole = issuer.RoleId,
                Position = position,
                Direction = direction,
                TargetNetworkObjectId = targetNetworkObjectId,
                IssuerClientId = issuer.OwnerClientId,
                ServerTime = NetworkManager.ServerTime.Time,
                Duration = duration,
                Sequence = ++partyCommandSequence
            };
            Debug.Log("[ServerPartyCommand] sequence=" + partyCommandSequence +
                " kind=" + kind + " issuer=" + issuer.OwnerClientId + "/" +
                issuer.RoleId + " target=" + targetNetworkObjectId +
                " position=" + position);
            return true;
        }

        public bool BeginSpecialistRelicVote(EnemyArchetype archetype)
        {
            // A vote opens only on the server, only when no vote is active, and only for the three
            // listed archetypes.
            if (!IsSpawned || !IsServer || NetworkManager == null ||
                specialistRelicVote.Value.Active ||
                (archetype != EnemyArchetype.MoonwellCorruptor &&
                 archetype != EnemyArchetype.VaultCustodian &&
                 archetype != EnemyArchetype.TrialChampion))
                return false;
            // Connected ids are sorted so seats fill in ascending client id; only the first three
            // get seats, and empty seats hold ulong.MaxValue.
            List<ulong> voters = new List<ulong>();
            foreach (ulong id in NetworkManager.ConnectedClientsIds)
                voters.Add(id);
            voters.Sort();
            // The archetype offset rotates the fixed three-blessing list; for example, family 1
            // offers RiftEdge, Windstep and VitalWeave as options 0, 1 and 2.
            int family = (int)archetype - 2;
            BlessingId[] offers =
            {
                BlessingId.VitalWeave,
                BlessingId.RiftEdge,
                BlessingId.Windstep
            };
            // Sequence and ResolvedCount carry on from the previous vote: Sequence lets the server
            // reject ballots sent for an earlier vote, and ResolvedCount lets clients detect each
            // new resolution.
            NetworkSpecialistRelicVoteState previous =
                specialistRelicVote.Value;
            // Votes and Winner start at -1, and the vote closes 8 s of server time after opening.
            specialistRelicVote.Value = new NetworkSpecialistRelicVoteState
            {
                Active = true,
                Archetype = (int)archetype,
                Offer0 = (int)offers[family % offers.Length],
                Offer1 = (int)offers[(family + 1) % offers.Length],
                Offer2 = (int)offers[(family + 2) % offers.Length],
                Vote0 = -1,
                Vote1 = -1,
                Vote2 = -1,
                Winner = -1,
                Sequence = previous.Sequence + 1,
                ResolvedCount = previous.ResolvedCount,
                Voter0 = voters.Count > 0 ? voters[0] : ulong.MaxValue,
                Voter1 = voters.Count > 1 ? voters[1] : ulong.MaxValue,
                Voter2 = voters.Count > 2 ? voters[2] : ulong.MaxValue,
                Deadline = NetworkManager.ServerTime.Time + 8d
            };
            return true;
        }

        public bool SubmitSpecialistRelicVote(int offerIndex)
        {
            // Offer indices run from 0 to 2; anything else is refused on host and client alike.
            if (!IsSpawned || offerIndex < 0 || offerIndex > 2 ||
                NetworkManager == null)
                return false;
            // The host registers directly under its own client id; a client sends the sequence it
            // currently sees so the server can drop the ballot if another vote opened in the
            // meantime.
            if (IsServer)
                return RegisterSpecialistRelicVote(
                    NetworkManager.LocalClientId,
                    offerIndex);
            SubmitSpecialistRelicVoteRpc(
                specialistRelicVote.Value.Sequence,
                offerIndex);
            // On a client, true means only that the request was sent; whether it counted shows
            // later in the replicated vote.
            return true;
        }

        [Rpc(SendTo.Server, RequireOwnership = false)]
        private void SubmitSpecialistRelicVoteRpc(
            int sequence,
            int offerIndex,
            RpcParams rpcParams = default)
        {
            // A ballot tagged with an earlier vote's sequence is ignored without any reply.
            if (specialistRelicVote.Value.Sequence == sequence)
                RegisterSpecialistRelicVote(
                    rpcParams.Receive.SenderClientId,
                    offerIndex);
        }

        private bool RegisterSpecialistRelicVote(
            ulong clientId,
            int offerIndex)
        {
            NetworkSpecialistRelicVoteState state = specialistRelicVote.Value;
            // Ballots are refused once resolved, while a later ballot from the same seat
            // overwrites the earlier one.
            if (!IsServer || !state.Active || state.Resolved ||
                offerIndex < 0 || offerIndex > 2)
                return false;
            // Only seated clients can vote; an unseated sender gets false and nothing changes.
            if (state.Voter0 == clientId)
                state.Vote0 = offerIndex;
            else if (state.Voter1 == clientId)
                state.Vote1 = offerIndex;
            else if (state.Voter2 == clientId)
                state.Vote2 = offerIndex;
            else
                return false;
            // The ballot is written back before the resolution check, so clients see it even while
            // resolution is held.
            specialistRelicVote.Value = state;
            // Resolves as soon as every occupied seat has voted, without waiting for the deadline.
            if (!developmentHoldSpecialistRelicVoteResolution &&
                (state.Voter0 == ulong.MaxValue || state.Vote0 >= 0) &&
                (state.Voter1 == ulong.MaxValue || state.Vote1 >= 0) &&
                (state.Voter2 == ulong.MaxValue || state.Vote2 >= 0))
                ResolveSpecialistRelicVote();
            return true;
        }

        private void ResolveSpecialistRelicVote()
        {
            NetworkSpecialistRelicVoteState state = specialistRelicVote.Value;
            if (!IsServer || !state.Active || state.Resolved)
                return;
            // Takes the vote of the seat holding client id 0, checking seats 0 and 1 and otherwise
            // using seat 2's vote; the winner function uses it only to break ties.
            int hostVote = state.Voter0 == 0ul ? state.Vote0 :
                state.Voter1 == 0ul ? state.Vote1 : state.Vote2;
            int winner = ResolveSpecialistRelicVoteWinner(
                state.Vote0,
                state.Vote1,
                state.Vote2,
                hostVote);
            // The winner function returns 0 to 2 in every case, so Offer receives a valid index
            // even when nobody voted and option 0 wins.
            BlessingId selected = state.Offer(winner);
            // The boon is applied before the state is written, so AppliedPlayers records how many
            // players took it.
            int applied = ApplySpecialistPartyBoon(selected);
            state.Active = false;
            state.Resolved = true;
            state.Winner = winner;
            state.AppliedPlayers = applied;
            state.ResolvedCount++;
            // Deadline now marks the end of the presentation window; clients recover its start by
            // subtracting the 2.4 s.
            state.Deadline = NetworkManager.ServerTime.Time +
                               specialistRelicPresentationSeconds;
            specialistRelicVote.Value = state;
            // The server presents with age zero because it resolves at the very moment the window
            // starts.
            SpecialistRelicBoonPresentation.Present(
                GetInstanceID(),
                state,
                0f);
            Debug.Log("[ServerSpecialistRelicVote] sequence=" + state.Sequence +
                " archetype=" + (EnemyArchetype)state.Archetype +
                " votes=" + state.Vote0 + "/" + state.Vote1 + "/" + state.Vote2 +
                " winner=" + winner + "/" + selected + " applied=" + applied +
                " resolved=" + state.ResolvedCount);
        }

        /// <summary>
        /// Counts each vote in range, keeps the highest count with the lowest index winning ties,
        /// then lets a valid host vote take over if its option shares that top count. For example,
        /// votes 0, 2, -1 with host vote 2 give counts 1, 0, 1; the scan keeps 0, the host's option
        /// ties, so 2 wins. With no valid votes every count is 0 and 0 is returned.
        /// </summary>
        public static int ResolveSpecialistRelicVoteWinner(
            int vote0,
            int vote1,
            int vote2,
            int hostVote)
        {
            int[] counts = new int[3];
            if (vote0 >= 0 && vote0 <= 2) counts[vote0]++;
            if (vote1 >= 0 && vote1 <= 2) counts[vote1]++;
            if (vote2 >= 0 && vote2 <= 2) counts[vote2]++;
            int winner = 0;
            for (int i = 1; i < counts.Length; i++)
                if (counts[i] > counts[winner]) winner = i;
            if (hostVote >= 0 && hostVote <= 2 &&
                counts[hostVote] == counts[winner]) winner = hostVote;
            return winner;
        }

        public int ServerReconcileSpecialistPartyBoons(CoopNetworkPlayer player)
        {
            // Returns 0 off the server or for a missing or unspawned player; otherwise it returns
            // whatever the player's reconciliation reports.
            return IsServer && player != null && player.IsSpawned
                ? player.ServerReconcilePartyBoons(specialistPartyBoonCode.Value)
                : 0;
        }

        private int ApplySpecialistPartyBoon(BlessingId blessing)
        {
            // If the codec cannot add another stack, the stored code stays unchanged and no player
            // is touched.
            if (!IsServer || !NetworkHeroBuildCodec.TryAddStack(
                specialistPartyBoonCode.Value,
                blessing,
                HeroRoleId.Lumi,
                out uint next))
                return 0;
            specialistPartyBoonCode.Value = next;
            int applied = 0;
            // Counts only the players whose reconciliation reported a nonzero result.
            foreach (CoopNetworkPlayer player in CoopNetworkPlayer.ActivePlayers)
                if (player != null && player.IsSpawned &&
                    player.ServerReconcilePartyBoons(next) > 0)
                    applied++;
            return applied;
        }

        public int DevelopmentApplySpecialistPartyBoon(BlessingId blessing)
        {
            int applied = ApplySpecialistPartyBoon(blessing);
            // The snapshot carries the boon code, so a successful apply republishes at once.
            if (applied > 0 && game != null)
                Publish(true);
            return applied;
        }

        /// <summary>
        /// Clears the seat and vote of every seated client missing from connectedClientIds so the
        /// vote stops waiting on them, and returns true when any seat changed so the caller writes
        /// the state back.
        /// </summary>
        public static bool ReconcileDisconnectedSpecialistRelicVoters(
            ref NetworkSpecialistRelicVoteState state,
            HashSet<ulong> connectedClientIds)
        {
            bool changed = false;
            if (state.Voter0 != ulong.MaxValue &&
                !connectedClientIds.Contains(state.Voter0))
            {
                state.Voter0 = ulong.MaxValue;
                state.Vote0 = -1;
                changed = true;
            }
            if (state.Voter1 != ulong.MaxValue &&
                !connectedClientIds.Contains(state.Voter1))
            {
                state.Voter1 = ulong.MaxValue;
                state.Vote1 = -1;
                changed = true;
            }
            if (state.Voter2 != ulong.MaxValue &&
                !connectedClientIds.Contains(state.Voter2))
            {
                state.Voter2 = ulong.MaxValue;
                state.Vote2 = -1;
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// True for an active vote once the deadline is reached, inclusive, or once every occupied
        /// seat has voted; a vote with all seats empty therefore resolves at once.
        /// </summary>
        public static bool ShouldResolveSpecialistRelicVote(
            NetworkSpecialistRelicVoteState state,
            double serverTime)
        {
            return state.Active && (serverTime >= state.Deadline ||
                ((state.Voter0 == ulong.MaxValue || state.Vote0 >= 0) &&
                 (state.Voter1 == ulong.MaxValue || state.Vote1 >= 0) &&
                 (state.Voter2 == ulong.MaxValue || state.Vote2 >= 0)));
        }

        /// <summary>
        /// Self-check of the static vote helpers that returns true only if each expectation below
        /// holds.
        /// </summary>
        public static bool DevelopmentSpecialistRelicVoteLifecycleContract()
        {
            NetworkSpecialistRelicVoteState active = new
                NetworkSpecialistRelicVoteState
                {
                    Active = true,
                    Voter0 = 10,
                    Voter1 = 20,
                    Voter2 = ulong.MaxValue,
                    Vote0 = -1,
                    Vote1 = -1,
                    Vote2 = -1,
                    Deadline = 5d
                };
            // With deadline 5 the vote stays open at 4.99 and resolves at exactly 5.
            bool deadlineRemainsOpen = !ShouldResolveSpecialistRelicVote(
                active,
                4.99d);
            bool deadlineResolves = ShouldResolveSpecialistRelicVote(
                active,
                5d);

            NetworkSpecialistRelicVoteState reconciled = new
                NetworkSpecialistRelicVoteState
                {
                    Active = true,
                    Voter0 = 10,
                    Voter1 = 20,
                    Voter2 = ulong.MaxValue,
                    Vote0 = 1,
                    Vote1 = 2,
                    Vote2 = -1,
                    Deadline = 8d
                };
            // Only client 10 remains, so seat 1 (client 20) and its vote 2 are cleared; seat 0's
            // vote 1 is then the only response, the vote resolves at time 1 well before deadline
            // 8, and counts 0, 1, 0 make option 1 the winner.
            HashSet<ulong> connected = new HashSet<ulong> { 10 };
            bool reconcileChanged =
                ReconcileDisconnectedSpecialistRelicVoters(
                    ref reconciled,
                    connected);
            return deadlineRemainsOpen && deadlineResolves &&
                reconcileChanged &&
                reconciled.Voter1 == ulong.MaxValue &&
                reconciled.Vote1 == -1 &&
                ShouldResolveSpecialistRelicVote(reconciled, 1d) &&
                ResolveSpecialistRelicVoteWinner(
                    reconciled.Vote0,
                    reconciled.Vote1,
                    reconciled.Vote2,
                    reconciled.Vote0) == 1;
        }

        /// <summary>
        /// While held, full ballots and expired deadlines leave the vote open; releasing it lets
        /// the next Update resolve an expired or complete vote.
        /// </summary>
        public void DevelopmentHoldSpecialistRelicVoteResolution(bool held)
        {
            developmentHoldSpecialistRelicVoteResolution = held;
        }

        private static int CountSpecialistRelicVoters(
            NetworkSpecialistRelicVoteState state)
        {
            // A seat counts when it holds a client id rather than ulong.MaxValue.
            return (state.Voter0 == ulong.MaxValue ? 0 : 1) +
                (state.Voter1 == ulong.MaxValue ? 0 : 1) +
                (state.Voter2 == ulong.MaxValue ? 0 : 1);
        }

        private static int CountSpecialistRelicResponses(
            NetworkSpecialistRelicVoteState state)
        {
            // A response counts only for an occupied seat with a vote of 0 or more.
            return (state.Voter0 == ulong.MaxValue || state.Vote0 < 0 ? 0 : 1) +
                (state.Voter1 == ulong.MaxValue || state.Vote1 < 0 ? 0 : 1) +
                (state.Voter2 == ulong.MaxValue || state.Vote2 < 0 ? 0 : 1);
        }

        public bool SetLobbyLocked(bool locked)
        {
            if (!IsSpawned || !IsServer)
                return false;
            lobbyLocked.Value = locked;
            return true;
        }

        public bool ConfigureRematch(ExpeditionDifficultyId difficulty, int seed)
        {
            // Difficulty must be a catalog index and the seed must be positive.
            if (!IsSpawned || !IsServer ||
                (int)difficulty < 0 ||
                (int)difficulty >= ExpeditionDifficultyCatalog.All.Length ||
                seed <= 0)
                return false;
            rematchDifficulty.Value = (int)difficulty;
            rematchSeed.Value = seed;
            // The revision always rises and is at least 1 after success, which is how
            // InitializeRematch and RestoreRematchConfiguration tell a configured rematch from
            // none.
            rematchConfigRevision.Value =
                Mathf.Max(1, rematchConfigRevision.Value + 1);
            return true;
        }

        public bool InitializeRematch(ExpeditionDifficultyId difficulty, int previousSeed)
        {
            // An existing configuration wins, and the call reports success without changing it.
            if (rematchConfigRevision.Value > 0)
                return true;
            unchecked
            {
                // Unchecked arithmetic lets the product wrap instead of throwing; for example,
                // previous seed 1 gives 1103515245 + 12345 = 1103527590, and 1103527590 % 1000000
                // = 527590.
                int deterministic = previousSeed * 1103515245 + 12345;
                // int.MinValue has no positive counterpart, so it is swapped for int.MaxValue
                // before taking the absolute value; the modulo keeps the result below one million.
                deterministic =
                    Mathf.Abs(deterministic == int.MinValue
                        ? int.MaxValue
                        : deterministic) % 1000000;
                // A result of 0 becomes 1 to pass ConfigureRematch's positive-seed check; off the
                // server this still returns false.
                return ConfigureRematch(
                    difficulty,
                    Mathf.Max(1, deterministic));
            }
        }

        public void ClearRematchConfiguration()
        {
            if (!IsSpawned || !IsServer)
                return;
            // Difficulty is kept, zeroing the revision makes the next InitializeRematch derive a
            // fresh seed, and the boon code is reset as well.
            rematchSeed.Value = 0;
            rematchConfigRevision.Value = 0;
            specialistPartyBoonCode.Value = 0u;
        }

        public bool RestoreRematchConfiguration(ExpeditionNetworkSnapshot state)
        {
            // Only a configured rematch in the snapshot is restored; the snapshot's boon code is
            // not touched here.
            if (!IsSpawned || !IsServer ||
                state.RematchConfigRevision <= 0 ||
                state.RematchSeed <= 0)
                return false;
            // An out-of-range stored difficulty is clamped rather than rejected.
            rematchDifficulty.Value = Mathf.Clamp(
                state.RematchDifficulty,
                0,
                ExpeditionDifficultyCatalog.All.Length - 1);
            rematchSeed.Value = state.RematchSeed;
            rematchConfigRevision.Value = state.RematchConfigRevision;
            return true;
        }

        public bool BeginHostMigration(
            CoopNetworkPlayer successor,
            PlatformHostMigrationTicket ticket,
            NetworkPartyDefeatMigrationState defeatMigration,
            bool standby = false)
        {
            // The successor must be a spawned player not owned by this peer with a non-blank user
            // id, and the ticket must be valid.
            if (!IsSpawned || !IsServer || successor == null ||
                !successor.IsSpawned || successor.IsOwner ||
                string.IsNullOrWhiteSpace(successor.UserId) ||
                !ticket.IsValid)
                return false;
            NetworkMigrationRosterIdentity roster =
                NetworkMigrationRosterIdentity.CaptureActivePlayers();
            // Migration needs a valid roster of at least two players.
            if (!roster.IsValid || roster.Count < 2)
                return false;
            // Order matters: the payload revision is taken first, the snapshot is republished so
            // the plan records its latest revision, and the defeat and boss-rune payloads are
            // stamped with the same payload revision the plan carries, so clients can check that
            // everything they hold belongs together.
            int payloadRevision = ++hostMigrationPayloadRevision;
            Publish(false);
            defeatMigration.PayloadRevision = payloadRevision;
            partyDefeatMigrationState.Value = defeatMigration;
            CaptureBossRuneMigration(payloadRevision);
            HostMigrationNetworkPlan previous = migrationPlan.Value;
            // Acknowledgements for any earlier plan are discarded, and the server counts as having
            // acknowledged itself.
            migrationStandbyAcknowledgements.Clear();
            migrationStandbyAcknowledgements.Add(NetworkManager.ServerClientId);
            // Epoch rises past the previous plan's and is at least 1, so an acknowledgement of an
            // earlier epoch fails the epoch check on both sides.
            migrationPlan.Value = new HostMigrationNetworkPlan
            {
                Epoch = Mathf.Max(1, previous.Epoch + 1),
                SnapshotRevision = snapshot.Value.Revision,
                PayloadRevision = payloadRevision,
                RosterCount = roster.Count,
                RosterIdentity = roster,
                PayloadCapturedServerTime = NetworkManager.ServerTime.Time,
                SuccessorClientId = successor.OwnerClientId,
                MaximumMembers = ticket.MaximumMembers,
                Pending = true,
                Standby = standby,
                SuccessorUserId = new FixedString64Bytes(successor.UserId),
                LobbyId = new FixedString64Bytes(ticket.LobbyId),
                ConnectAddress = new FixedString128Bytes(ticket.ConnectAddress),
                TransferToken = new FixedString128Bytes(ticket.TransferToken)
            };
            return true;
        }

        /// <summary>
        /// Adopts a platform-prepared standby ticket: the plan stays in standby for the player the
        /// ticket names, with the party defeat state already published.
        /// </summary>
        public bool EstablishHostMigrationStandby(PlatformHostMigrationTicket ticket)
        {
            if (!IsSpawned || !IsServer || !ticket.IsValid)
                return false;
            // The first spawned active player whose user id matches the ticket becomes successor,
            // and the currently stored defeat payload is reused.
            foreach (CoopNetworkPlayer player in CoopNetworkPlayer.ActivePlayers)
                if (player != null && player.IsSpawned && player.UserId == ticket.SuccessorUserId)
                    return BeginHostMigration(player, ticket, partyDefeatMigrationState.Value, true);
            return false;
        }

        public bool ActivateHostMigration()
        {
            // Only a pending plan still in standby can be activated.
            if (!IsSpawned || !IsServer || !migrationPlan.Value.Pending ||
                !migrationPlan.Value.Standby)
                return false;
            HostMigrationNetworkPlan plan = migrationPlan.Value;
            plan.Standby = false;
            // Leaving standby bumps the epoch, and AllMigrationStandbyClientsAcknowledged reports
            // false once Standby is off.
            plan.Epoch++;
            migrationPlan.Value = plan;
            return true;
        }

        public bool RefreshHostMigrationStandby(
            NetworkPartyDefeatMigrationState defeatMigration)
        {
            // Refresh applies only to a pending standby plan; it recaptures the roster and
            // payloads as Begin does while keeping the successor and ticket fields.
            if (!IsSpawned || !IsServer || !migrationPlan.Value.Pending ||
                !migrationPlan.Value.Standby)
                return false;
            NetworkMigrationRosterIdentity roster =
                NetworkMigrationRosterIdentity.CaptureActivePlayers();
            if (!roster.IsValid || roster.Count < 2)
                return false;
            int payloadRevision = ++hostMigrationPayloadRevision;
            Publish(false);
            defeatMigration.PayloadRevision = payloadRevision;
            partyDefeatMigrationState.Value = defeatMigration;
            // Old acknowledgements referred to the previous payload and are dropped; the epoch
            // bump below also lets clients acknowledge again, since their guard requires a newer
            // epoch.
            migrationStandbyAcknowledgements.Clear();
            migrationStandbyAcknowledgements.Add(
                NetworkManager.ServerClientId);
            CaptureBossRuneMigration(payloadRevision);
            HostMigrationNetworkPlan plan = migrationPlan.Value;
            plan.SnapshotRevision = snapshot.Value.Revision;
            plan.PayloadRevision = payloadRevision;
            plan.RosterCount = roster.Count;
            plan.RosterIdentity = roster;
            plan.PayloadCapturedServerTime = NetworkManager.ServerTime.Time;
            plan.Epoch++;
            migrationPlan.Value = plan;
            return true;
        }

        private void CaptureBossRuneMigration(int payloadRevision)
        {
            NetworkBossRuneMigrationState state =
                new NetworkBossRuneMigrationState();
            // Takes the first spawned, server-side boss agent whose capture is valid; if none is
            // valid, the last capture attempted, or an empty state when there is no boss, is
            // published instead.
            NetworkEnemyAgent[] agents =
                FindObjectsByType<NetworkEnemyAgent>(
                    FindObjectsSortMode.None);
            for (int i = 0; i < agents.Length; i++)
            {
                NetworkEnemyAgent agent = agents[i];
                if (agent == null || !agent.IsSpawned || !agent.IsServer ||
                    !agent.IsBossEnemy)
                    continue;
                state = agent.CaptureBossRuneMigrationState();
                if (state.Valid)
                    break;
            }
            // The boss-rune sequence rises only for valid captures, but the payload revision is
            // stamped every time so this payload always matches the plan.
            if (state.Valid)
                state.Sequence = ++bossRuneMigrationSequence;
            state.PayloadRevision = payloadRevision;
            bossRuneMigration.Value = state;
        }

        public bool CancelHostMigration()
        {
            if (!IsSpawned || !IsServer || !migrationPlan.Value.Pending)
                return false;
            HostMigrationNetworkPlan plan = migrationPlan.Value;
            // Only Pending is cleared; epoch and the other plan fields stay, so a later Begin
            // still moves to a newer epoch.
            plan.Pending = false;
            migrationPlan.Value = plan;
            partyDefeatMigrationState.Value =
                default(NetworkPartyDefeatMigrationState);
            bossRuneMigration.Value =
                default(NetworkBossRuneMigrationState);
            migrationStandbyAcknowledgements.Clear();
            return true;
        }

        public void AcknowledgeHostMigrationStandby(
            int epoch,
            int rosterCount,
            NetworkMigrationRosterIdentity rosterIdentity,
            int snapshotRevision,
            int payloadRevision)
        {
            // Clients only, and each epoch is acknowledged at most once.
            if (!IsSpawned || IsServer || epoch <= acknowledgedMigrationEpoch)
                return;
            HostMigrationNetworkPlan plan = migrationPlan.Value;
            // The client acknowledges only a standby plan matching what it holds: same epoch,
            // roster and payload revision, and a snapshot revision at least the captured one,
            // meaning it has received that snapshot.
            if (!plan.Pending || !plan.Standby || plan.Epoch != epoch ||
                rosterCount != plan.RosterCount ||
                !rosterIdentity.Equals(plan.RosterIdentity) ||
                snapshotRevision < plan.SnapshotRevision ||
                payloadRevision != plan.PayloadRevision)
                return;
            // The epoch is recorded before sending, so later calls for the same epoch send
            // nothing.
            acknowledgedMigrationEpoch = epoch;
            AcknowledgeHostMigrationStandbyRpc(
                epoch,
                rosterCount,
                rosterIdentity,
                snapshotRevision,
                payloadRevision);
        }

        [Rpc(SendTo.Server, RequireOwnership = false)]
        private void AcknowledgeHostMigrationStandbyRpc(
            int epoch,
            int rosterCount,
            NetworkMigrationRosterIdentity rosterIdentity,
            int snapshotRevision,
            int payloadRevision,
            RpcParams rpcParams = default)
        {
            // The server applies the same checks the client made before sending, so an
            // acknowledgement of an older epoch, another roster or another payload never counts.
            HostMigrationNetworkPlan plan = migrationPlan.Value;
            if (!IsServer || !plan.Pending || !plan.Standby || plan.Epoch != epoch ||
                rosterCount != plan.RosterCount ||
                snapshotRevision < plan.SnapshotRevision ||
                payloadRevision != plan.PayloadRevision)
                return;
            // Roster mismatches are counted separately from the other rejections.
            if (!rosterIdentity.Equals(plan.RosterIdentity))
            {
                DevelopmentRosterIdentityAckRejections++;
                return;
            }
            // The sender comes from the RPC metadata rather than the arguments, and the set
            // ignores repeats.
            migrationStandbyAcknowledgements.Add(rpcParams.Receive.SenderClientId);
        }

        /// <summary>
        /// Sends the acknowledgement without the client-side checks or epoch record, leaving the
        /// server's checks as the only filter.
        /// </summary>
        public void DevelopmentSendHostMigrationStandbyAckUnchecked(
            int epoch,
            int rosterCount,
            NetworkMigrationRosterIdentity rosterIdentity,
            int snapshotRevision,
            int payloadRevision)
        {
            if (!IsSpawned || IsServer)
                return;
            AcknowledgeHostMigrationStandbyRpc(
                epoch,
                rosterCount,
                rosterIdentity,
                snapshotRevision,
                payloadRevision);
        }

        public void ConfigureAndSpawn(
            AscentGame target,
            uint restoredPartyBoonCode = 0)
        {
            // Runs only on the server; clients receive this object through spawning.
            if (NetworkManager.Singleton == null ||
                !NetworkManager.Singleton.IsServer)
                return;
            game = target;
            // The game reference is set before spawning so OnNetworkSpawn keeps it instead of
            // searching the scene.
            GetComponent<NetworkObject>().Spawn(true);
            // A restored boon code that fails the structural check is replaced by 0.
            specialistPartyBoonCode.Value =
                NetworkHeroBuildCodec.IsStructurallyValid(
                    restoredPartyBoonCode)
                    ? restoredPartyBoonCode
                    : 0;
            // An immediate publish sets the countdown to zero, so the next Update publishes again.
            Publish(true);
        }

        public override void OnNetworkSpawn()
        {
            Active = this;
            // Falls back to the first AscentGame in the scene when ConfigureAndSpawn did not
            // supply one, as on clients.
            if (game == null)
                game = FindFirstObjectByType<AscentGame>();
            snapshot.OnValueChanged += OnSnapshotChanged;
            partyCommand.OnValueChanged += OnPartyCommandChanged;
            partyDefeatState.OnValueChanged += OnPartyDefeatStateChanged;
            specialistRelicVote.OnValueChanged +=
                OnSpecialistRelicVoteChanged;
            // Clients switch the game into replica mode and apply the snapshot that arrived with
            // the spawn, since OnValueChanged reports only later changes.
            if (!IsServer)
            {
                game?.EnterNetworkExpeditionReplica();
                ApplySnapshot(snapshot.Value);
            }
            // A default previous value has sequence 0, so an already published command or defeat
            // state replays through the normal handlers, which still discard expired commands.
            if (!IsServer && partyCommand.Value.Sequence > 0)
                OnPartyCommandChanged(
                    default(NetworkPartyCommandState),
                    partyCommand.Value);
            if (!IsServer && partyDefeatState.Value.Sequence > 0)
                OnPartyDefeatStateChanged(
                    default(NetworkPartyDefeatState),
                    partyDefeatState.Value);
        }

        public override void OnNetworkDespawn()
        {
            snapshot.OnValueChanged -= OnSnapshotChanged;
            partyCommand.OnValueChanged -= OnPartyCommandChanged;
            partyDefeatState.OnValueChanged -= OnPartyDefeatStateChanged;
            specialistRelicVote.OnValueChanged -=
                OnSpecialistRelicVoteChanged;
            // Another instance may already have replaced Active, and in that case it is left
            // alone.
            if (Active == this)
                Active = null;
        }

        private void Update()
        {
            if (!IsSpawned || !IsServer || game == null)
                return;
            // Each frame the seats of departed clients are cleared and written back before the
            // resolve check, so a leaving voter can complete the vote.
            if (specialistRelicVote.Value.Active && NetworkManager != null &&
                !developmentHoldSpecialistRelicVoteResolution)
            {
                NetworkSpecialistRelicVoteState state =
                    specialistRelicVote.Value;
                HashSet<ulong> connected =
                    new HashSet<ulong>(NetworkManager.ConnectedClientsIds);
                if (ReconcileDisconnectedSpecialistRelicVoters(
                    ref state,
                    connected))
                    specialistRelicVote.Value = state;
                if (ShouldResolveSpecialistRelicVote(
                    state,
                    NetworkManager.ServerTime.Time))
                    ResolveSpecialistRelicVote();
            }
            // Unscaled time keeps publishing running even while Time.timeScale is zero.
            publishRemaining -= Time.unscaledDeltaTime;
            if (publishRemaining <= 0f)
                Publish(false);
        }

        private void Publish(bool immediate)
        {
            publishRemaining = immediate
                ? 0f
                : ExpeditionStatePublishIntervalSeconds;
            // The game may offer more than two routes; the count is capped at two and missing
            // slots read -1, as do missing history slots below.
            ExpeditionRoomDefinition[] choices = game.RouteOptions;
            snapshot.Value = new ExpeditionNetworkSnapshot
            {
                Wave = game.Wave,
                Room = (int)game.CurrentRoom.Type,
                Difficulty = (int)game.DifficultyId,
                Seed = game.RunSeed,
                Shards = game.Shards,
                Defeated = game.DefeatedEnemies,
                SynergyBursts = game.SynergyBursts,
                DamageDealt = game.DamageDealt,
                RunSeconds = game.RunSeconds,
                LumiDamage = game.RoleDamage(HeroRoleId.Lumi),
                BramDamage = game.RoleDamage(HeroRoleId.Bram),
                NoxDamage = game.RoleDamage(HeroRoleId.Nox),
                LumiDefense = game.RoleDefense(HeroRoleId.Lumi),
                BramDefense = game.RoleDefense(HeroRoleId.Bram),
                NoxDefense = game.RoleDefense(HeroRoleId.Nox),
                LumiControl = game.RoleControl(HeroRoleId.Lumi),
                BramControl = game.RoleControl(HeroRoleId.Bram),
                NoxControl = game.RoleControl(HeroRoleId.Nox),
                RematchDifficulty = rematchDifficulty.Value,
                RematchSeed = rematchSeed.Value,
                RematchConfigRevision = rematchConfigRevision.Value,
                SpecialistPartyBoonCode = specialistPartyBoonCode.Value,
                ObjectiveType = (int)game.ObjectiveType,
                ObjectiveProgress = game.ObjectiveProgress,
                ObjectiveSealMask = game.ObjectiveSealMask,
                ObjectiveSeal0 = game.ObjectiveSealProgress(0),
                ObjectiveSeal1 = game.ObjectiveSealProgress(1),
                ObjectiveSeal2 = game.ObjectiveSealProgress(2),
                RouteCount = Mathf.Min(ExpeditionRouteOptions, choices.Length),
                Route0 = choices.Length > 0 ? (int)choices[0].Type : -1,
                Route1 = choices.Length > 1 ? (int)choices[1].Type : -1,
                ChoosingHero = game.ChoosingHero,
                ChoosingRoute = game.ChoosingRoute,
                ChoosingBlessing = game.Player != null &&
                    game.Player.ShowUpgradeChoices,
                TransitionRemaining = game.RoomTransitionRemaining,
                RunOver = game.IsRunOver,
                RunComplete = game.IsRunComplete,
                Paused = game.IsPaused,
                HistoryCount =
                    Mathf.Min(ExpeditionHistoryCapacity,
                        game.RouteHistory.Count),
                History0 = game.RouteHistory.Count > 0
                    ? (int)game.RouteHistory[0]
                    : -1,
                History1 = game.RouteHistory.Count > 1
                    ? (int)game.RouteHistory[1]
                    : -1,
                History2 = game.RouteHistory.Count > 2
                    ? (int)game.RouteHistory[2]
                    : -1,
                History3 = game.RouteHistory.Count > 3
                    ? (int)game.RouteHistory[3]
                    : -1,
                History4 = game.RouteHistory.Count > 4
                    ? (int)game.RouteHistory[4]
                    : -1,
                ObjectiveStatus = Truncate(game.ObjectiveStatus),
                LastRoomEffect = Truncate(game.LastRoomEffect),
                RunEndReason = Truncate(game.RunEndReason),
                RouteHistory = Truncate(game.RouteHistorySummary),
                Revision = ++revision
            };
        }

        /// <summary>
        /// Null or empty gives an empty fixed string; longer text keeps its first 150 UTF-16
        /// characters.
        /// </summary>
        private static FixedString512Bytes Truncate(string value)
        {
            if (string.IsNullOrEmpty(value))
                return default(FixedString512Bytes);
            string bounded = value.Length > 150 ? value.Substring(0, 150) : value;
            return new FixedString512Bytes(bounded);
        }

        private static FixedString64Bytes TruncateName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return default(FixedString64Bytes);
            // Drops one trailing character at a time until the UTF-8 byte count fits the fixed
            // string's capacity, so multibyte names are cut by bytes rather than characters.
            while (Encoding.UTF8.GetByteCount(value) >
                   FixedString64Bytes.UTF8MaxLengthInBytes)
                value = value.Substring(0, value.Length - 1);
            return new FixedString64Bytes(value);
        }

        private void OnSnapshotChanged(
            ExpeditionNetworkSnapshot previous,
            ExpeditionNetworkSnapshot current)
        {
            // The server already holds the authoritative game and ignores its own snapshot.
            if (!IsServer)
                ApplySnapshot(current);
        }

        private void OnPartyCommandChanged(
            NetworkPartyCommandState previous,
            NetworkPartyCommandState current)
        {
            // Only a strictly newer, published command is acted on.
            if (current.Sequence <= previous.Sequence || current.Sequence <= 0 ||
                NetworkManager == null)
                return;
            if (!IsServer)
                RemotePartyCommandsReceived++;
            // For example, a Focus command issued at server time 10 and seen at 11.2 runs for the
            // remaining 3.8 s; if more than 5 s have passed it is dropped.
            float remaining = Mathf.Max(
                0f,
                current.Duration -
                    (float)(NetworkManager.ServerTime.Time -
                            current.ServerTime));
            if (remaining <= 0f)
                return;
            EnemyAgent target = null;
            NetworkObject targetObject;
            // ulong.MaxValue means no target; if the object is not spawned here or has no
            // EnemyAgent, the command applies with a null target.
            if (current.TargetNetworkObjectId != ulong.MaxValue &&
                NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(
                    current.TargetNetworkObjectId,
                    out targetObject))
                target = targetObject.GetComponent<EnemyAgent>();
            game?.ApplyNetworkPartyCommand(current, remaining, target);
        }

        private void OnPartyDefeatStateChanged(
            NetworkPartyDefeatState previous,
            NetworkPartyDefeatState current)
        {
            // The stored sequence decides rather than the previous argument, so the spawn-time
            // replay and a later change event for the same state present only once.
            if (current.Sequence <= presentedPartyDefeatSequence ||
                current.Phase == NetworkPartyDefeatPhase.None)
                return;
            presentedPartyDefeatSequence = current.Sequence;
            CombatFeedback.PresentPartyDefeatState(current.Phase);
        }

        private void OnSpecialistRelicVoteChanged(
            NetworkSpecialistRelicVoteState previous,
            NetworkSpecialistRelicVoteState current)
        {
            // Only transitions that add resolutions are presented; opening a vote or recording a
            // ballot does nothing here.
            if (!current.Resolved ||
                current.ResolvedCount <= previous.ResolvedCount)
                return;
            if (!IsServer)
                RemoteSpecialistRelicVoteResolutions +=
                    current.ResolvedCount - previous.ResolvedCount;
            // Deadline was set to resolution time plus 2.4 s, so subtracting recovers the
            // resolution time; resolved at 100 gives Deadline 102.4, and a peer seeing it at 100.5
            // starts with age 0.5.
            double startedAt = current.Deadline -
                               specialistRelicPresentationSeconds;
            float initialAge = NetworkManager == null
                ? 0f
                : Mathf.Max(0f, (float)(NetworkManager.ServerTime.Time -
                    startedAt));
            SpecialistRelicBoonPresentation.Present(
                GetInstanceID(),
                current,
                initialAge);
        }

        private void ApplySnapshot(ExpeditionNetworkSnapshot current)
        {
            // Revision 0 is the default before the first publish, so it is skipped.
            if (current.Revision <= 0 || game == null)
                return;
            RemoteSnapshotsReceived++;
            game.ApplyNetworkExpeditionSnapshot(current);
        }
    }
}
