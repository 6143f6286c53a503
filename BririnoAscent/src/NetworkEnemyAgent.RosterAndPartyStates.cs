using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Unity.Collections;
using Unity.Netcode;

namespace Bririno.Ascent
{
    public sealed partial class NetworkEnemyAgent : NetworkBehaviour
    {
        /// <summary>
        /// Immutable pairing of a hit state with the float time it is held until; both fields are
        /// readonly and are set only by the constructor.
        /// </summary>
        private readonly struct DevelopmentDelayedHitState
        {
            public readonly NetworkEnemyHitState State;
            public readonly float ReleaseAt;

            public DevelopmentDelayedHitState(NetworkEnemyHitState state, float releaseAt)
            {
                State = state;
                ReleaseAt = releaseAt;
            }
        }

        /// <summary>
        /// Logs what one rune result callback saw, then checks the UI readout over two observations
        /// on consecutive frames. Each observation saves a screenshot and updates the readout
        /// observation and failure counters. When the banner lifetime trace is on, the running
        /// failure counts are handed to a further coroutine.
        /// </summary>
        private System.Collections.IEnumerator DevelopmentReadOriginalRuneCallback(
            NetworkRuneProjectileState result, int sequenceBefore, float age)
        {
            int frame = Time.frameCount;
            int sequence = CombatFeedback.LocalBossRuneResultSequence;
            // Accepted only when the sequence moved forward by exactly one; e.g. a before value of
            // 7 passes with 8 but fails with 9 or with 7.
            bool newSequence = sequence == sequenceBefore + 1;
            DevelopmentOriginalRuneCallbacks++;
            AscentGame game = FindFirstObjectByType<AscentGame>();
            PlayerHero player = game?.Player;
            HeroRoleId target = (HeroRoleId)result.TargetRole;
            // Role indexes at or past the catalog size mean no resolving role, so they map to null
            // instead of being cast to an undefined role.
            HeroRoleId? resolution = result.ResolutionRole >= HeroRoleCatalog.All.Count
                ? (HeroRoleId?)null : (HeroRoleId)result.ResolutionRole;
            // ulong.MaxValue marks "no resolving client". An intercept needs a real resolver that
            // is a different client from the one targeted.
            bool intercepted = result.ResolutionClientId != ulong.MaxValue && result.ResolutionClientId != result.TargetClientId;
            string runeResult = CombatHudText.RuneResult(target, resolution, result.Hit, result.Dodged, intercepted);
            Debug.Log($"[OriginalRuneCallback] frame={frame} owner={NetworkObjectId} volley={result.VolleySequence} slot={result.VolleySlot} " +
                $"spawn={result.ResolutionSpawnSequence} resolution={result.ResolutionSequence} target={result.TargetClientId}/{target} " +
                $"resolved={result.ResolutionClientId}/{resolution} hit={result.Hit} dodged={result.Dodged} intercepted={intercepted} age={age:R} " +
                $"sequenceBefore={sequenceBefore} sequenceAfter={sequence} accepted={newSequence} " +
                $"playerActor={player?.transform.GetInstanceID()} playerRole={player?.Role.Id} health={player?.Health:R} " +
                $"survivalSequence={player?.LastSurvivalSequence} handoffSequence={CombatFeedback.LocalBossTargetHandoffSequence} " +
                "readOnly=True originalCallback=True");
            // Starts at +Infinity so the first observation's deadline check always passes when a
            // UI exists. After that, each observation must not push the deadline past the previous
            // one.
            float lastBannerDeadline = float.PositiveInfinity;
            // NaN and -1 stay as "not captured" markers when no UI exists on observation 0,
            // because capture happens only then.
            float initialBannerDeadline = float.NaN;
            string expectedBanner = $"{CombatFeedback.LastLocalBossRuneResultTitle}\n{runeResult}";
            int initialBannerPresentations = -1;
            int bannerFailures = 0;
            int partyReadoutFailures = 0;
            int lifetimeFailures = 0;
            // Two passes: each waits for the end of a frame, and the trailing yield null moves the
            // second pass to the next frame. This shows whether the readout persists rather than
            // appearing once.
            for (int observation = 0; observation < 2; observation++)
            {
                // Waiting for the end of the frame means the UI has been laid out and rendered
                // before it is read and captured.
                yield return new WaitForEndOfFrame();
                AscentRuntimeUi ui = FindFirstObjectByType<AscentRuntimeUi>();
                string banner = string.Empty;
                if (DevelopmentRuneBannerLifetimeTrace)
                {
                    if (observation == 0 && ui != null)
                    {
                        initialBannerDeadline = ui.DevelopmentRuneBannerDeadline;
                        initialBannerPresentations = ui.BossRuneResultBannerPresentations;
                    }
                    // Failure counters are passed by ref so they accumulate across both
                    // observations and can later be handed to the lifetime coroutine.
                    DevelopmentReadOriginalRuneBanner(ui, expectedBanner, sequence, initialBannerDeadline,
                        initialBannerPresentations, newSequence, frame, "early", ref bannerFailures,
                        ref partyReadoutFailures, ref lifetimeFailures);
                }
                bool readable = ui != null && ui.DevelopmentEventPriorityReadoutReady(runeResult, out banner);
                // The locale header check runs only in manual play review when that command-line
                // switch is present. Its result is ANDed into readable, so a header failure fails
                // the observation.
                if (DevelopmentStorageScope.ManualPlayReview &&
                    Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentPartyHeaderLocaleSmoke") >= 0)
                {
                    string headerReadout = string.Empty;
                    bool headerReady = ui != null && ui.DevelopmentPartyHeaderLocaleReady(out headerReadout);
                    Debug.Log($"[PartyHeaderLocaleReadout] observation={observation} callbackFrame={frame} passed={headerReady} {headerReadout} " +
                        $"originalResult={result.ResolutionSequence} stagedVolley=True naturalCombat=False");
                    readable &= headerReady;
                }
                bool stable = newSequence && CombatFeedback.LocalBossRuneResultSequence == sequence;
                // The 0.00001 tolerance absorbs float noise; e.g. 12.5 then 12.50001 still passes,
                // but 12.5 then 12.6 counts as the deadline being extended.
                bool deadlineStable = ui != null && ui.DevelopmentSurvivalEventDeadline <= lastBannerDeadline + 0.00001f;
                if (ui != null)
                    lastBannerDeadline = ui.DevelopmentSurvivalEventDeadline;
                bool passed = readable && stable && deadlineStable;
                if (DevelopmentRuneDeliveryTraceEnabled)
                {
                    DevelopmentTraceRuneDelivery("frame-end", player, $"observation={observation} callbackFrame={frame} " +
                        $"resolution={result.ResolutionSequence} readable={readable} stable={stable} deadline={deadlineStable} {banner}");
                    if (ui != null)
                        DevelopmentTraceRuneDelivery("party-copy", player, ui.DevelopmentPartyConnectionReadout());
                }
                DevelopmentOriginalRuneReadoutObservations++;
                if (!passed) DevelopmentOriginalRuneReadoutFailures++;
                string directory = Path.Combine(DevelopmentStorageScope.PersistentPath, "CombatCaptures", "OriginalRuneCallback");
                Directory.CreateDirectory(directory);
                // The resolution sequence, target role and observation index keep the two captures
                // of one result apart. A later callback with the same values overwrites the
                // earlier file.
                string file = Path.Combine(directory, $"Rune-{result.ResolutionSequence}-{target}-{observation}.png");
                var screenshot = ScreenCapture.CaptureScreenshotAsTexture();
                // The texture is destroyed in finally so it is released even if encoding or the
                // write throws.
                try { File.WriteAllBytes(file, screenshot.EncodeToPNG()); }
                finally { Destroy(screenshot); }
                Debug.Log($"[OriginalRuneReadout] observation={observation} frame={Time.frameCount} callbackFrame={frame} targetRole={target} sequence={sequence} " +
                    $"readable={readable} stable={stable} deadline={deadlineStable} passed={passed} playerActor={player?.transform.GetInstanceID()} " +
                    $"health={player?.Health:R} survivalSequence={player?.LastSurvivalSequence} handoffSequence={CombatFeedback.LocalBossTargetHandoffSequence} " +
                    $"originalDeadline={lastBannerDeadline:R} {banner} path={file} readOnly=True originalCallback=True stagedVolley=True naturalCombat=False");
                // Yields so the next pass's end-of-frame wait falls on a new frame.
                yield return null;
            }
            if (DevelopmentRuneBannerLifetimeTrace)
            {
                AscentRuntimeUi ui = FindFirstObjectByType<AscentRuntimeUi>();
                if (ui != null)
                    ui.StartCoroutine(DevelopmentObserveOriginalRuneBannerLifetime(result, target, sequence, expectedBanner,
                        initialBannerDeadline, initialBannerPresentations, newSequence, frame,
                        bannerFailures, partyReadoutFailures, lifetimeFailures));
                else
                {
                    // With no UI to observe, the lifetime check is still recorded as completed,
                    // and counted as failed.
                    DevelopmentRuneBannerLifetimeCompletions++;
                    DevelopmentRuneBannerLifetimeFailures++;
                    Debug.Log("[OriginalRuneBannerLifetime] passed=False ui=missing readOnly=True");
                }
            }
        }
    }

    /// <summary>
    /// Up to three stable user ids kept in sorted order, so two rosters with the same players
    /// compare equal whatever order they were gathered in.
    /// </summary>
    public struct NetworkMigrationRosterIdentity : INetworkSerializable, IEquatable<NetworkMigrationRosterIdentity>
    {
        /// <summary>Validated 1-3.</summary>
        public int Count;
        public FixedString64Bytes UserId0;
        public FixedString64Bytes UserId1;
        public FixedString64Bytes UserId2;

        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            // Wire order is Count then slots 0-2; both ends must serialize in the same order.
            serializer.SerializeValue(ref Count);
            serializer.SerializeValue(ref UserId0);
            serializer.SerializeValue(ref UserId1);
            serializer.SerializeValue(ref UserId2);
        }

        /// <summary>
        /// Compares all three slots, not just the first Count, so unused slots must stay empty for
        /// equal rosters to match.
        /// </summary>
        public bool Equals(NetworkMigrationRosterIdentity other) =>
            Count == other.Count && UserId0.Equals(other.UserId0) && UserId1.Equals(other.UserId1) &&
            UserId2.Equals(other.UserId2);

        /// <summary>
        /// Looks only at the first Count slots, and an empty id never matches. With Count 2, a
        /// value left in UserId2 is ignored.
        /// </summary>
        public bool Contains(FixedString64Bytes userId) =>
            !userId.IsEmpty && ((Count > 0 && UserId0.Equals(userId)) || (Count > 1 && UserId1.Equals(userId)) ||
                                (Count > 2 && UserId2.Equals(userId)));

        public bool IsValid
        {
            get
            {
                int count = Count;
                // Requires 1-3 entries, none empty and no two equal. Because AddSorted places
                // equal ids next to each other, a duplicate ends up in a checked pair and fails
                // here.
                return count >= 1 && count <= 3 && !UserId0.IsEmpty && (count < 2 || (!UserId1.IsEmpty && !UserId1.Equals(UserId0))) &&
                       (count < 3 || (!UserId2.IsEmpty && !UserId2.Equals(UserId0) && !UserId2.Equals(UserId1)));
            }
        }

        /// <summary>Stable user ids (never transiently reused transport clients) in deterministic order.</summary>
        public static NetworkMigrationRosterIdentity CaptureActivePlayers()
        {
            var identity = new NetworkMigrationRosterIdentity();
            // Skips null, unspawned and id-less players. A fourth qualifying player pushes Count
            // to 4, which IsValid rejects.
            foreach (var player in CoopNetworkPlayer.ActivePlayers)
                if (player != null && player.IsSpawned && !player.StableUserId.IsEmpty)
                    identity.AddSorted(player.StableUserId);
            return identity;
        }

        public static NetworkMigrationRosterIdentity FromUserIds(IEnumerable<string> userIds)
        {
            var identity = new NetworkMigrationRosterIdentity();
            // A null sequence yields an empty roster with Count 0, which IsValid rejects.
            if (userIds == null) return identity;
            foreach (string value in userIds)
            {
                if (string.IsNullOrWhiteSpace(value)) continue; // blank ids can never match a real session.
                // Length is measured in UTF-8 bytes because that is what the fixed string stores;
                // multi-byte characters use up the capacity faster than the character count
                // suggests.
                if (System.Text.Encoding.UTF8.GetByteCount(value) > FixedString64Bytes.UTF8MaxLengthInBytes)
                    return new NetworkMigrationRosterIdentity { Count = 4 }; // validation rejects, never truncates
                identity.AddSorted(new FixedString64Bytes(value));
            }
            return identity;
        }

        /// <summary>
        /// Prints all three slots whatever Count is, so unused slots show as empty text.
        /// </summary>
        public override string ToString() => $"{Count}:{UserId0}|{UserId1}|{UserId2}";

        /// <summary>
        /// Insertion sort into three fixed slots. Once all three are full, further ids are not
        /// stored; only Count grows, which marks the roster invalid.
        /// </summary>
        private void AddSorted(FixedString64Bytes userId)
        {
            if (Count == 0) { UserId0 = userId; Count = 1; return; }
            if (Count == 1)
            {
                // Example: with "b" stored, adding "a" shifts "b" to slot 1 and puts "a" in slot
                // 0; adding "c" goes straight to slot 1.
                if (userId.CompareTo(UserId0) < 0) { UserId1 = UserId0; UserId0 = userId; }
                else UserId1 = userId;
                Count = 2;
                return;
            }
            if (Count == 2)
            {
                // Example: with "a","c" stored, adding "b" lands in slot 1 and "c" moves to slot
                // 2. An id equal to an existing one goes after it, because only a result below
                // zero moves it ahead.
                if (userId.CompareTo(UserId0) < 0) { UserId2 = UserId1; UserId1 = UserId0; UserId0 = userId; }
                else if (userId.CompareTo(UserId1) < 0) { UserId2 = UserId1; UserId1 = userId; }
                else UserId2 = userId;
                Count = 3;
                return;
            }
            // Past three slots the id is dropped and Count becomes 4 or more.
            Count++;
        }
    }

    public struct NetworkPartyDefeatState : INetworkSerializable, IEquatable<NetworkPartyDefeatState>
    {
        public NetworkPartyDefeatPhase Phase;
        public FixedString64Bytes RescuerName;
        public double ServerTime;
        public double Deadline;
        public int Sequence;
        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref Phase); serializer.SerializeValue(ref RescuerName);
            serializer.SerializeValue(ref ServerTime); serializer.SerializeValue(ref Deadline); serializer.SerializeValue(ref Sequence);
        }
        /// <summary>
        /// Only Sequence is compared, so changing other fields while keeping the same Sequence
        /// reads as equal to the previous value.
        /// </summary>
        public bool Equals(NetworkPartyDefeatState other) => Sequence == other.Sequence;
    }

    public struct NetworkSpecialistRelicVoteState : INetworkSerializable, IEquatable<NetworkSpecialistRelicVoteState>
    {
        /// <summary>
        /// Fixed fields stand in for three-entry arrays so the struct stays a plain value type with
        /// a fixed serialized layout.
        /// </summary>
        public bool Active; public bool Resolved; public int Archetype; public int Offer0; public int Offer1; public int Offer2;
        public int Vote0; public int Vote1; public int Vote2; public int Winner; public int AppliedPlayers; public int Sequence;
        public int ResolvedCount; public ulong Voter0; public ulong Voter1; public ulong Voter2; public double Deadline;
        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            // Wire layout is the field order written here; reordering breaks compatibility between
            // peers that disagree.
            serializer.SerializeValue(ref Active); serializer.SerializeValue(ref Resolved); serializer.SerializeValue(ref Archetype);
            serializer.SerializeValue(ref Offer0); serializer.SerializeValue(ref Offer1); serializer.SerializeValue(ref Offer2);
            serializer.SerializeValue(ref Vote0); serializer.SerializeValue(ref Vote1); serializer.SerializeValue(ref Vote2);
            serializer.SerializeValue(ref Winner); serializer.SerializeValue(ref AppliedPlayers); serializer.SerializeValue(ref Sequence);
            serializer.SerializeValue(ref ResolvedCount);
            serializer.SerializeValue(ref Voter0); serializer.SerializeValue(ref Voter1); serializer.SerializeValue(ref Voter2); serializer.SerializeValue(ref Deadline);
        }
        /// <summary>
        /// Compares every field. Deadline uses double.Equals, under which NaN equals NaN, so a NaN
        /// deadline does not by itself make two states differ.
        /// </summary>
        public bool Equals(NetworkSpecialistRelicVoteState other) => Active == other.Active && Resolved == other.Resolved &&
            Archetype == other.Archetype && Offer0 == other.Offer0 && Offer1 == other.Offer1 && Offer2 == other.Offer2 &&
            Vote0 == other.Vote0 && Vote1 == other.Vote1 && Vote2 == other.Vote2 && Winner == other.Winner &&
            AppliedPlayers == other.AppliedPlayers && Sequence == other.Sequence && ResolvedCount == other.ResolvedCount &&
            Voter0 == other.Voter0 && Voter1 == other.Voter1 && Voter2 == other.Voter2 && Deadline.Equals(other.Deadline);
        /// <summary>
        /// Any index other than 0 or 1 returns Offer2; e.g. index 5 or -1 reads the third offer.
        /// </summary>
        public BlessingId Offer(int index) => index == 0 ? (BlessingId)Offer0 : index == 1 ? (BlessingId)Offer1 : (BlessingId)Offer2;
    }

    public struct NetworkPartyDefeatMigrationState : INetworkSerializable, IEquatable<NetworkPartyDefeatMigrationState>
    {
        /// <summary>
        /// Declaration order differs from wire order; NetworkSerialize alone defines the layout.
        /// </summary>
        public bool Waiting; public float GraceRemaining; public float Health; public float ContributionDamage;
        public float ContributionDefense;
        public int PayloadRevision; public int Sequence;
        public int Role; public int BlessingSelectionToken; public int ServerAttackDodges;
        public int ResolvedHostileAttackSequence;
        public int ContributionControl;
        /// <summary>
        /// BuildCode is serialized along with the rest; Equals does not compare it.
        /// </summary>
        public uint BuildCode;
        public bool PartyReady; public bool RematchReady;
        public Vector3 Position; public Quaternion Rotation;
        /// <summary>Stable user id, never the transient transport/player client id.</summary>
        public FixedString128Bytes RescuerUserId;
        public FixedString64Bytes RescuerName;

        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            // Both peers must keep this exact order. Fields were appended, such as the
            // contribution values at the end, and moving one shifts every field after it.
            serializer.SerializeValue(ref Waiting); serializer.SerializeValue(ref GraceRemaining);
            serializer.SerializeValue(ref PayloadRevision);
            serializer.SerializeValue(ref Sequence); serializer.SerializeValue(ref RescuerUserId);
            serializer.SerializeValue(ref RescuerName); serializer.SerializeValue(ref Role);
            serializer.SerializeValue(ref Health); serializer.SerializeValue(ref BuildCode);
            serializer.SerializeValue(ref Position); serializer.SerializeValue(ref Rotation);
            serializer.SerializeValue(ref BlessingSelectionToken);
            serializer.SerializeValue(ref PartyReady); serializer.SerializeValue(ref RematchReady);
            serializer.SerializeValue(ref ServerAttackDodges);
            serializer.SerializeValue(ref ResolvedHostileAttackSequence);
            serializer.SerializeValue(ref ContributionDamage);
            serializer.SerializeValue(ref ContributionDefense);
            serializer.SerializeValue(ref ContributionControl);
        }
        /// <summary>
        /// Only the revision, waiting flag, sequence and rescuer id are compared. Health, position
        /// and contributions can change without counting as a new value unless one of these also
        /// changes.
        /// </summary>
        public bool Equals(NetworkPartyDefeatMigrationState other) => PayloadRevision == other.PayloadRevision && Waiting == other.Waiting &&
            Sequence == other.Sequence && RescuerUserId.Equals(other.RescuerUserId);
    }

    public struct NetworkPartyCommandState : INetworkSerializable, IEquatable<NetworkPartyCommandState>
    {
        public NetworkPartyCommandKind Kind;
        public HeroRoleId IssuerRole;
        public Vector3 Position;
        public Vector3 Direction;
        public ulong TargetNetworkObjectId;
        public ulong IssuerClientId;
        public double ServerTime;
        public float Duration;
        public int Sequence;
        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            // The enum fields Kind and IssuerRole go through SerializeValue directly, alongside
            // the vectors, ids, time, duration and sequence.
            serializer.SerializeValue(ref Kind); serializer.SerializeValue(ref IssuerRole); serializer.SerializeValue(ref Position);
            serializer.SerializeValue(ref Direction); serializer.SerializeValue(ref TargetNetworkObjectId);
            serializer.SerializeValue(ref IssuerClientId); serializer.SerializeValue(ref ServerTime);
            serializer.SerializeValue(ref Duration); serializer.SerializeValue(ref Sequence);
        }
        /// <summary>
        /// Only Sequence is compared, so two commands with the same Sequence are equal even if
        /// kind, position or target differ.
        /// </summary>
        public bool Equals(NetworkPartyCommandState other) => Sequence == other.Sequence;
    }
}
