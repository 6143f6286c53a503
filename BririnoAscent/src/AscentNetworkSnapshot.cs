/*
 * Defines two Netcode value structs: one carries the state of an expedition run, and the other
 * carries a host migration plan. Each implements NetworkSerialize by passing its fields, one by
 * one, through a single BufferSerializer that both reads and writes, so the call order is the wire
 * layout on both peers. Equality is deliberately narrow in both: the snapshot compares only
 * Revision, and the plan compares four of its fields. Any other change without a change in those
 * fields counts as equal.
 */
using Unity.Collections;
using Unity.Netcode;

namespace Bririno.Ascent
{
    /// <summary>
    /// Run state held in fixed fields rather than collections: routes occupy Route0 and Route1, and
    /// history occupies History0 to History4, with RouteCount and HistoryCount serialized alongside
    /// them. The per-hero stats are split into separate Lumi, Bram and Nox fields.
    /// </summary>
    public struct ExpeditionNetworkSnapshot : INetworkSerializable, System.IEquatable<ExpeditionNetworkSnapshot>
    {
        public int Wave;
        public int Room;
        public int Difficulty;
        public int Seed;
        public int Shards;
        public int Defeated;
        public int SynergyBursts;
        public float RunSeconds;
        public float DamageDealt;
        public int ObjectiveType;
        public int ObjectiveSealMask;
        public float ObjectiveProgress;
        public float ObjectiveSeal0;
        public float ObjectiveSeal1;
        public float ObjectiveSeal2;
        public float TransitionRemaining;
        public int RouteCount;
        public int Route0;
        public int Route1;
        public int HistoryCount;
        public int History0;
        public int History1;
        public int History2;
        public int History3;
        public int History4;
        public bool ChoosingHero;
        public bool ChoosingRoute;
        public bool ChoosingBlessing;
        public bool RunOver;
        public bool RunComplete;
        public bool Paused;
        public FixedString512Bytes ObjectiveStatus;
        public FixedString512Bytes LastRoomEffect;
        public FixedString512Bytes RunEndReason;
        public FixedString512Bytes RouteHistory;
        public float LumiDamage;
        public float BramDamage;
        public float NoxDamage;
        public float LumiDefense;
        public float BramDefense;
        public float NoxDefense;
        public int LumiControl;
        public int BramControl;
        public int NoxControl;
        public int RematchDifficulty;
        public int RematchSeed;
        public int RematchConfigRevision;
        public uint SpecialistPartyBoonCode;
        public int Revision;

        /// <summary>
        /// The write order does not follow declaration order. For example, RunSeconds is written
        /// after History4, not after SynergyBursts, and DamageDealt comes before the objective
        /// fields. Because the same method runs for reading and writing, inserting, removing or
        /// reordering any line shifts every later field for peers using a different order.
        /// </summary>
        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref Wave);
            serializer.SerializeValue(ref Room);
            serializer.SerializeValue(ref Difficulty);
            serializer.SerializeValue(ref Seed);
            serializer.SerializeValue(ref Shards);
            serializer.SerializeValue(ref Defeated);
            serializer.SerializeValue(ref SynergyBursts);
            serializer.SerializeValue(ref DamageDealt);
            serializer.SerializeValue(ref ObjectiveType);
            serializer.SerializeValue(ref ObjectiveSealMask);
            serializer.SerializeValue(ref RouteCount);
            serializer.SerializeValue(ref Route0);
            serializer.SerializeValue(ref Route1);
            serializer.SerializeValue(ref HistoryCount);
            serializer.SerializeValue(ref History0);
            serializer.SerializeValue(ref History1);
            serializer.SerializeValue(ref History2);
            serializer.SerializeValue(ref History3);
            serializer.SerializeValue(ref History4);
            serializer.SerializeValue(ref RunSeconds);
            serializer.SerializeValue(ref ObjectiveProgress);
            serializer.SerializeValue(ref ObjectiveSeal0);
            serializer.SerializeValue(ref ObjectiveSeal1);
            serializer.SerializeValue(ref ObjectiveSeal2);
            serializer.SerializeValue(ref TransitionRemaining);
            // The six flags go out as a block between the float values and the strings. Changing a
            // flag alone does not alter equality unless Revision also changes.
            serializer.SerializeValue(ref ChoosingHero);
            serializer.SerializeValue(ref ChoosingRoute);
            serializer.SerializeValue(ref ChoosingBlessing);
            serializer.SerializeValue(ref RunOver);
            serializer.SerializeValue(ref RunComplete);
            serializer.SerializeValue(ref Paused);
            // Each of the four FixedString512Bytes fields has a fixed capacity of 512 bytes, so
            // status and history text must fit within that bound.
            serializer.SerializeValue(ref ObjectiveStatus);
            serializer.SerializeValue(ref LastRoomEffect);
            serializer.SerializeValue(ref RunEndReason);
            serializer.SerializeValue(ref RouteHistory);
            serializer.SerializeValue(ref LumiDamage);
            serializer.SerializeValue(ref BramDamage);
            serializer.SerializeValue(ref NoxDamage);
            serializer.SerializeValue(ref LumiDefense);
            serializer.SerializeValue(ref BramDefense);
            serializer.SerializeValue(ref NoxDefense);
            serializer.SerializeValue(ref LumiControl);
            serializer.SerializeValue(ref BramControl);
            serializer.SerializeValue(ref NoxControl);
            serializer.SerializeValue(ref RematchDifficulty);
            serializer.SerializeValue(ref RematchSeed);
            serializer.SerializeValue(ref RematchConfigRevision);
            // SpecialistPartyBoonCode is the only unsigned field and is serialized as a uint, so
            // its width must match on both sides.
            serializer.SerializeValue(ref SpecialistPartyBoonCode);
            serializer.SerializeValue(ref Revision);
        }

        /// <summary>
        /// Equality rests on Revision alone. Two snapshots that differ in every other field but
        /// share a Revision compare equal, so whoever fills the snapshot has to change Revision for
        /// each update to register as different.
        /// </summary>
        public bool Equals(ExpeditionNetworkSnapshot other) => Revision == other.Revision;
    }

    /// <summary>
    /// Migration plan naming an epoch, the successor host by client and user id, a lobby, a connect
    /// address and a transfer token, plus revision numbers and a roster identity.
    /// </summary>
    public struct HostMigrationNetworkPlan : INetworkSerializable, System.IEquatable<HostMigrationNetworkPlan>
    {
        public int Epoch;
        public int SnapshotRevision;
        public int PayloadRevision;
        public int RosterCount;
        public double PayloadCapturedServerTime;
        public ulong SuccessorClientId;
        public int MaximumMembers;
        public bool Pending;
        public bool Standby;
        public NetworkMigrationRosterIdentity RosterIdentity;
        public FixedString64Bytes SuccessorUserId;
        public FixedString64Bytes LobbyId;
        public FixedString128Bytes ConnectAddress;
        public FixedString128Bytes TransferToken;

        /// <summary>
        /// Scalars and flags go first, then the four fixed strings, and finally the nested
        /// RosterIdentity. RosterIdentity is written through its own NetworkSerialize on the same
        /// serializer, so its data follows TransferToken in the stream.
        /// </summary>
        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref Epoch);
            serializer.SerializeValue(ref SnapshotRevision);
            serializer.SerializeValue(ref PayloadRevision);
            serializer.SerializeValue(ref RosterCount);
            serializer.SerializeValue(ref PayloadCapturedServerTime);
            serializer.SerializeValue(ref SuccessorClientId);
            serializer.SerializeValue(ref MaximumMembers);
            serializer.SerializeValue(ref Pending);
            serializer.SerializeValue(ref Standby);
            serializer.SerializeValue(ref SuccessorUserId);
            serializer.SerializeValue(ref LobbyId);
            serializer.SerializeValue(ref ConnectAddress);
            serializer.SerializeValue(ref TransferToken);
            RosterIdentity.NetworkSerialize(serializer);
        }

        /// <summary>
        /// SnapshotRevision, RosterCount, PayloadCapturedServerTime, SuccessorClientId,
        /// MaximumMembers, Standby and the four strings take no part in equality. Two plans that
        /// differ only in those fields compare equal.
        /// </summary>
        public bool Equals(HostMigrationNetworkPlan other) =>
            Epoch == other.Epoch &&
            PayloadRevision == other.PayloadRevision &&
            RosterIdentity.Equals(other.RosterIdentity) &&
            Pending == other.Pending;
    }

}
