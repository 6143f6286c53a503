/*
 * Keeps the live state of one expedition run and turns it into read-only views for presentation:
 * party results, the contribution MVP, boss and specialist banners, objective text, and room names
 * and colours. Party results come from one of two sources. When a running network session launcher
 * is found, they come from spawned network players; otherwise they come from the local hero and AI
 * companions. Objective properties read replicated fields while NetworkReplicaActive is set and
 * the local objective controller otherwise. Most values are recomputed on every read by scanning
 * Enemies, Companions or the scene, so nothing is cached between frames.
 */
using System.Collections.Generic;
using System.Text;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;

namespace Bririno.Ascent
{
    public partial class AscentGame : MonoBehaviour
    {
        public event System.Action<EnemyAgent, int> EnemyDefeated;

        public const float ArenaRadius = 9.5f;
        public const float HeroIntroDuration = 2.2f;

        private int hostileAttackSequence;

        public PlayerHero Player { get; private set; }
        public int HostileAttackRecordCount => hostileAttackHistory.Count;
        public HostileAttackRecord LatestHostileAttack => hostileAttackHistory.Latest;
        /// <summary>
        /// Recomputed on each read by walking Enemies. Null slots are skipped, so destroyed or
        /// cleared entries never count.
        /// </summary>
        public int ActiveEliteCount
        {
            get
            {
                var count = 0;
                foreach (var enemy in Enemies)
                    if (enemy != null && enemy.IsElite) count++;
                return count;
            }
        }
        public int Shards { get; private set; }
        public int DefeatedEnemies { get; private set; }
        public int SynergyBursts { get; private set; }
        public float DamageDealt { get; private set; }
        /// <summary>
        /// The role index is clamped to 0..2, so the three role accessors never index out of range.
        /// For example, a role value of 5 reads slot 2 and -1 reads slot 0.
        /// </summary>
        public float RoleDamage(HeroRoleId role) => roleDamage[Mathf.Clamp((int)role, 0, 2)];
        public float RoleDefense(HeroRoleId role) => roleDefense[Mathf.Clamp((int)role, 0, 2)];
        public int RoleControl(HeroRoleId role) => roleControl[Mathf.Clamp((int)role, 0, 2)];
        /// <summary>
        /// Each read rebuilds the whole party snapshot, including a scene search for the session
        /// launcher, so callers should read it once per use.
        /// </summary>
        public ContributionMvpResult ContributionMvp => ResolveParticipantMvp();
        public bool ContributionMvpIsNewPersonalBest { get; private set; }
        /// <summary>
        /// Sets one bit per participating role; participants with roles 0 and 2 give 0b101 = 5.
        /// With no participants it falls back to the local player's role bit. If there is no player
        /// or role, the nullable id defaults to 0, giving a mask of 1.
        /// </summary>
        public int ResultPartyParticipantMask
        {
            get
            {
                var mask = 0;
                foreach (var member in GetResultPartyMembers())
                    if (member.IsParticipant) mask |= 1 << (int)member.Role;
                return mask == 0 ? 1 << (int)(Player?.Role?.Id).GetValueOrDefault() : mask;
            }
        }

        /// <summary>
        /// Builds the end-of-run party list. Online, it lists every spawned network player,
        /// including several sharing a role. Offline, it lists at most one entry per catalog role.
        /// </summary>
        public ResultPartyMemberSnapshot[] GetResultPartyMembers()
        {
            var members = new List<ResultPartyMemberSnapshot>(HeroRoleCatalog.All.Count);
            // Searched on every call, so the online/offline choice follows the launcher's current
            // IsRunning state rather than any state stored here.
            var launcher = Object.FindFirstObjectByType<NetworkSessionLauncher>();
            bool online = launcher != null && launcher.IsRunning;
            if (online)
            {
                var networkPlayers = new List<CoopNetworkPlayer>();
                // Unspawned or null players are dropped so stale registrations do not appear in
                // results.
                foreach (var player in CoopNetworkPlayer.ActivePlayers)
                    if (player != null && player.IsSpawned) networkPlayers.Add(player);
                // Sorts by role id, then by ordinal UserId within a role. The result therefore
                // does not depend on the iteration order of ActivePlayers.
                networkPlayers.Sort((left, right) =>
                {
                    var roleComparison = ((int)left.RoleId).CompareTo((int)right.RoleId);
                    return roleComparison != 0 ? roleComparison : string.CompareOrdinal(left.UserId, right.UserId);
                });
                foreach (var player in networkPlayers)
                    members.Add(new ResultPartyMemberSnapshot(player.RoleId, player.CosmeticId, player.DisplayName,
                        player.IsDowned, true, player.UserId, player.ContributionDamage, player.ContributionDefense,
                        player.ContributionControl));
                // The online path returns here and never consults the local Player or Companions.
                return members.ToArray();
            }
            // Offline entries follow HeroRoleCatalog.All order, which later decides MVP ties.
            foreach (var role in HeroRoleCatalog.All)
            {
                var roleId = role.Id;
                ResultPartyMemberSnapshot memberEntry = default;
                var filled = false;
                // The local hero takes precedence, so a companion with the same role is never
                // listed alongside it.
                if (Player != null && Player.Role != null && Player.Role.Id == roleId)
                {
                    memberEntry = new ResultPartyMemberSnapshot(roleId,
                        MetaProgression.GetEquippedCosmetic(roleId), PlatformServices.Current.LocalDisplayName,
                        Player.IsDefeated, true, "local", RoleDamage(roleId), RoleDefense(roleId), RoleControl(roleId));
                    filled = true;
                }
                else
                {
                    // Only the first matching companion is used; the break skips any later
                    // companion with the same role.
                    foreach (var companion in Companions)
                    {
                        if (companion == null || companion.Role == null || companion.Role.Id != roleId) continue;
                        // AI entries use the role's display name and an id built from the enum
                        // name, such as "ai-Bram". Their contribution figures come from the shared
                        // per-role totals, not from the companion itself.
                        memberEntry = new ResultPartyMemberSnapshot(roleId, MetaProgression.GetEquippedCosmetic(roleId),
                            "AI " + role.DisplayName, companion.IsDowned, true, "ai-" + roleId, RoleDamage(roleId),
                            RoleDefense(roleId), RoleControl(roleId));
                        filled = true;
                        break;
                    }
                }
                // A role with neither a local hero nor a companion is left out instead of being
                // added as an empty default entry.
                if (filled) members.Add(memberEntry);
            }
            return members.ToArray();
        }

        /// <summary>
        /// Picks the participant with the highest NormalizedContribution. The comparison is strict,
        /// so on a tie the member that comes first in the party array keeps the lead.
        /// </summary>
        private ContributionMvpResult ResolveParticipantMvp()
        {
            var party = GetResultPartyMembers();
            ResultPartyMemberSnapshot? leader = null;
            foreach (var member in party)
                if (member.IsParticipant &&
                    (!leader.HasValue || member.NormalizedContribution > leader.Value.NormalizedContribution))
                    leader = member;
            // Used only when no member is a participant. It hands the per-role totals and the
            // participant mask to the record book's own resolver.
            if (!leader.HasValue) return RunRecordBook.ResolveContributionMvp(RoleDamage(HeroRoleId.Lumi),
                RoleDefense(HeroRoleId.Bram), RoleControl(HeroRoleId.Nox), ResultPartyParticipantMask);
            var value = leader.Value;
            // The raw figure is the stat that matches the leader's role: damage for Lumi, defense
            // for Bram, and control for every other role.
            var raw = value.Role switch
            {
                HeroRoleId.Lumi => value.Damage,
                HeroRoleId.Bram => value.Defense,
                _ => value.Control
            };
            return new ContributionMvpResult(value.Role, value.NormalizedContribution, raw, value.ParticipantId,
                value.DisplayName);
        }
        public float RunSeconds { get; private set; }
        public float SpawnProtectionRemaining { get; private set; }
        public float BossArrivalRemaining { get; private set; }
        /// <summary>
        /// All four conditions must hold. A planned rift warden without a room environment, or
        /// after BossArrivalRemaining reaches zero, is not treated as arriving.
        /// </summary>
        public bool IsRiftWardenArrivalActive => BossArrivalRemaining > 0f &&
            PlannedBossArchetype == EnemyArchetype.RiftWarden && roomEnvironment != null &&
            roomEnvironment.RiftWardenArrivalActive;
        /// <summary>
        /// Depends on bossArrivalArchetype, so a specialist arrival shows while the arrival timer
        /// runs even if the planned boss differs.
        /// </summary>
        public bool IsSpecialistArrivalActive => BossArrivalRemaining > 0f &&
            IsRoomSpecialist(bossArrivalArchetype);
        /// <summary>
        /// Archetypes outside the three specialists yield an empty title, and the matching colour
        /// accessors fall back to white.
        /// </summary>
        public string SpecialistArrivalTitle => bossArrivalArchetype switch
        {
            EnemyArchetype.MoonwellCorruptor => "MOONWELL CORRUPTOR // THE WELL TURNS",
            EnemyArchetype.VaultCustodian => "VAULT CUSTODIAN // TREASURE SEALED",
            EnemyArchetype.TrialChampion => "ASCENDANT CHAMPION // TRIAL ACCEPTED",
            _ => string.Empty
        };
        public Color SpecialistArrivalColor => bossArrivalArchetype switch
        {
            EnemyArchetype.MoonwellCorruptor => new Color(0.28f, 1f, 0.65f),
            EnemyArchetype.VaultCustodian => new Color(1f, 0.76f, 0.28f),
            EnemyArchetype.TrialChampion => new Color(1f, 0.38f, 0.2f),
            _ => Color.white
        };
        public int SpecialistArrivalPresentationMask { get; private set; }
        public int SpecialistArrivalPresentationSequence { get; private set; }
        public float SpecialistPurificationRemaining { get; private set; }
        public bool IsSpecialistPurificationActive => SpecialistPurificationRemaining > 0f;
        /// <summary>
        /// Keyed on specialistPurificationArchetype, which is separate from the arrival archetype,
        /// so the arrival and purification banners can name different foes.
        /// </summary>
        public string SpecialistPurificationTitle => specialistPurificationArchetype switch
        {
            EnemyArchetype.MoonwellCorruptor => "MOONWELL CLEANSED // VERDANT SIGIL",
            EnemyArchetype.VaultCustodian => "VAULT UNSEALED // VAULTHEART PRISM",
            EnemyArchetype.TrialChampion => "CHAMPION DEFEATED // ASCENDANT CREST",
            _ => string.Empty
        };
        public Color SpecialistPurificationColor => specialistPurificationArchetype switch
        {
            EnemyArchetype.MoonwellCorruptor => new Color(0.32f, 1f, 0.72f),
            EnemyArchetype.VaultCustodian => new Color(1f, 0.8f, 0.3f),
            EnemyArchetype.TrialChampion => new Color(1f, 0.42f, 0.22f),
            _ => Color.white
        };
        public int SpecialistPurificationMask { get; private set; }
        public int SpecialistPurificationSequence { get; private set; }
        public float SpecialistPhaseRemaining { get; private set; }
        public bool IsSpecialistPhasePresentationActive => SpecialistPhaseRemaining > 0f;
        /// <summary>
        /// Phase banners use their own archetype field and timer, independent of the arrival and
        /// purification banners.
        /// </summary>
        public string SpecialistPhaseTitle => specialistPhaseArchetype switch
        {
            EnemyArchetype.MoonwellCorruptor => "MOONWELL OVERFLOW // CORRUPTION EXPANDS",
            EnemyArchetype.VaultCustodian => "FORTRESS RAGE // IMPACT WIDENS",
            EnemyArchetype.TrialChampion => "ASCENDANT TEMPO // BLADES ACCELERATE",
            _ => string.Empty
        };
        public Color SpecialistPhaseColor => specialistPhaseArchetype switch
        {
            EnemyArchetype.MoonwellCorruptor => new Color(0.3f, 1f, 0.68f),
            EnemyArchetype.VaultCustodian => new Color(1f, 0.78f, 0.24f),
            EnemyArchetype.TrialChampion => new Color(1f, 0.36f, 0.16f),
            _ => Color.white
        };
        public int SpecialistPhasePresentationMask { get; private set; }
        public int SpecialistPhasePresentationSequence { get; private set; }
        /// <summary>
        /// Holds the warden arrival while its presentation is still pending or the hero intro is
        /// playing, so the two sequences do not overlap.
        /// </summary>
        public bool ShouldHoldRiftWardenArrival => bossArrivalPresentationPending || IsHeroIntroPlaying;
        /// <summary>
        /// Defaults to 1 without a room environment, which selects the final arrival title.
        /// </summary>
        public float RiftWardenArrivalProgress => roomEnvironment != null ? roomEnvironment.RiftWardenArrivalProgress : 1f;
        /// <summary>
        /// Progress below 0.3 picks the first stage and below 0.72 the second; anything else picks
        /// the last. For example, 0.5 shows the convergence title.
        /// </summary>
        public string RiftWardenArrivalTitle => RiftWardenArrivalProgress < 0.3f ? "PRISM SANCTUM // CROWN AWAKENING" : RiftWardenArrivalProgress < 0.72f ? "RIFT CONVERGENCE // WARDEN DESCENDING" : "RIFT WARDEN // THE SANCTUM OPENS";
        public float WaveStartRemaining { get; private set; }
        public float HeroIntroRemaining { get; private set; }
        public float RoomTransitionRemaining { get; private set; }
        public float PartyCommandRemaining { get; private set; }
        public NetworkPartyCommandKind PartyCommandKind { get; private set; }
        public HeroRoleId PartyCommandIssuerRole { get; private set; }
        /// <summary>
        /// A tracked transform overrides the stored point, so the command marker follows a moving
        /// target until the target reference is cleared.
        /// </summary>
        public Vector3 PartyCommandPosition => partyCommandTarget != null ? partyCommandTarget.position : partyCommandPosition;
        public int PartyCommandPresentationSequence { get; private set; }
        /// <summary>
        /// Replicas report the replicated type. Otherwise the local controller's type is used, and
        /// None when no controller exists.
        /// </summary>
        public EncounterObjectiveType ObjectiveType => NetworkReplicaActive ? replicatedObjectiveType :
            objectiveController != null ? objectiveController.Type : EncounterObjectiveType.None;
        public string ObjectiveTitle
        {
            get
            {
                // Replicas rebuild the title locally from the replicated type. A HuntBoss title
                // therefore reflects the boss currently present on this peer.
                if (NetworkReplicaActive) return replicatedObjectiveType switch
                {
                    EncounterObjectiveType.SealRifts => "SEAL THE RIFTS",
                    EncounterObjectiveType.AttuneMoonwell => "ATTUNE THE MOONWELL",
                    EncounterObjectiveType.DefendCore => "SURVIVE THE TRIAL",
                    EncounterObjectiveType.TimedVault => "UNLOCK THE SHARD VAULT",
                    EncounterObjectiveType.HuntBoss => "HUNT " + BossDisplayName,
                    _ => "ELIMINATE HOSTILES"
                };
                // Without a controller, the title falls back to the same elimination text that
                // replicas use for unlisted types.
                return objectiveController != null ? objectiveController.Title : "ELIMINATE HOSTILES";
            }
        }
        /// <summary>
        /// Names the first spawned boss. When no boss is present it names the planned archetype
        /// instead, for example "RIFT WARDEN" on an Ascendant run whose seed leaves remainder 2.
        /// </summary>
        public string BossDisplayName
        {
            get
            {
                foreach (var enemy in Enemies)
                    if (enemy != null && enemy.IsBoss) return enemy.DisplayName;
                return PlannedBossArchetype == EnemyArchetype.RiftWarden ? "RIFT WARDEN" : "SWARM HEART";
            }
        }
        public string ObjectiveStatus => NetworkReplicaActive ? replicatedObjectiveStatus :
            objectiveController != null ? objectiveController.Status : string.Empty;
        public float ObjectiveProgress => NetworkReplicaActive ? replicatedObjectiveProgress :
            objectiveController != null ? objectiveController.Progress : 0f;
        /// <summary>
        /// Unlike the other objective properties, these two ignore replicated state. They read only
        /// the local controller and return 0 when it is absent.
        /// </summary>
        public int ObjectiveSealMask => objectiveController?.CompletedSealMask ?? 0;
        public float ObjectiveSealProgress(int index) => objectiveController?.SealProgress(index) ?? 0f;
        public int PlayerRescueHandoffs { get; private set; }
        /// <summary>
        /// Looked up from the catalog on each read, so a change to DifficultyId is reflected
        /// immediately.
        /// </summary>
        public ExpeditionDifficultyDefinition Difficulty => ExpeditionDifficultyCatalog.Get(DifficultyId);
        public int RunSeed { get; private set; }
        public MetaProgressionReward MetaReward { get; private set; }
        /// <summary>
        /// Any spawned boss decides the archetype. Otherwise the rift warden is planned when the
        /// development flag is set, or on Ascendant difficulty when the seed modulo 3 equals 2, for
        /// example seed 11. Every other case plans the swarm heart.
        /// </summary>
        public EnemyArchetype PlannedBossArchetype
        {
            get
            {
                foreach (var enemy in Enemies)
                    if (enemy != null && enemy.IsBoss) return enemy.Archetype;
                // A negative seed gives a negative remainder in C#, so it never matches 2 and
                // always plans the swarm heart.
                return developmentForceRiftWarden || (DifficultyId == ExpeditionDifficultyId.Ascendant && RunSeed % 3 == 2)
                    ? EnemyArchetype.RiftWarden : EnemyArchetype.SwarmHeart;
            }
        }
        /// <summary>
        /// True only for boss-type rooms when the warden is planned. A null room returns false,
        /// which lets the naming helpers below fall through to their null-safe branches.
        /// </summary>
        private bool IsRiftWardenBossRoom(ExpeditionRoomDefinition room)
        {
            return room != null && room.Type == ExpeditionRoomType.Boss && PlannedBossArchetype == EnemyArchetype.RiftWarden;
        }
        public string RoomDisplayName(ExpeditionRoomDefinition room)
        {
            // The warden override replaces the room's own name, Korean name and description
            // together, so the three always describe the same place.
            return IsRiftWardenBossRoom(room) ? "Prism Sanctum" : room?.DisplayName ?? string.Empty;
        }
        public string RoomKoreanName(ExpeditionRoomDefinition room)
        {
            // Outside the warden override, the Korean name comes from the catalog by room type,
            // not from the room definition.
            return IsRiftWardenBossRoom(room) ? "프리즘 성소" : room != null ? ExpeditionRoomCatalog.KoreanName(room.Type) : string.Empty;
        }
        public string RoomDescription(ExpeditionRoomDefinition room)
        {
            return IsRiftWardenBossRoom(room) ? "균열 수호자와의 프리즘 성소 최종 결전" : room?.Description ?? string.Empty;
        }
        public string RoomRouteLabel(ExpeditionRoomDefinition room)
        {
            // The override label is the Korean name, then the description, then a blank line, then
            // the room's risk. Dereferencing room is only reached here after the helper has
            // already confirmed it is non-null.
            return IsRiftWardenBossRoom(room) ? RoomKoreanName(room) + "\n" + RoomDescription(room) + "\n\n" + room.Risk : room?.RouteLabel ?? string.Empty;
        }
        public string CurrentRoomDisplayName => RoomDisplayName(CurrentRoom);
        public string CurrentRoomKoreanName => RoomKoreanName(CurrentRoom);
        public string CurrentRoomDescription => RoomDescription(CurrentRoom);
        /// <summary>
        /// Colour follows the same override: warden boss rooms get the fixed blue, other rooms
        /// their own colour, and no room gives white.
        /// </summary>
        public Color CurrentRoomColor => IsRiftWardenBossRoom(CurrentRoom) ? new Color(0.18f, 0.72f, 1f) : CurrentRoom?.Color ?? Color.white;
        public bool ChoosingRoute { get; private set; }
        /// <summary>
        /// Replicas show the host's summary string as received. Locally, each route is converted to
        /// its Korean room name and joined with a spaced chevron, so two routes read "A  ›  B" and
        /// an empty history gives an empty string.
        /// </summary>
        public string RouteHistorySummary
        {
            get
            {
                if (NetworkReplicaActive) return replicatedRouteHistorySummary;
                var summary = new StringBuilder();
                foreach (var route in RouteHistory)
                {
                    if (summary.Length > 0) summary.Append("  ›  ");
                    summary.Append(RoomKoreanName(ExpeditionRoomCatalog.Get(route)));
                }
                return summary.ToString();
            }
        }
        public bool IsHeroIntroPlaying => HeroIntroRemaining > 0f;
        public bool IsRoomTransitioning => RoomTransitionRemaining > 0f;
        public bool IsSpawnProtected => SpawnProtectionRemaining > 0f;
        /// <summary>
        /// The development setters below only change the timer; IsSpawnProtected follows from it.
        /// </summary>
        public void DevelopmentEndSpawnProtection() => SpawnProtectionRemaining = 0f;
        /// <summary>
        /// Negative input is clamped to zero, so protection simply ends instead of holding a
        /// negative timer.
        /// </summary>
        public void DevelopmentSetSpawnProtection(float seconds) => SpawnProtectionRemaining = Mathf.Max(0f, seconds);
        /// <summary>
        /// Reconfigures the hero only when one exists, but prepares network combat input in either
        /// case.
        /// </summary>
        public void DevelopmentPrepareNetworkInput(HeroRoleId role)
        {
            Player?.Configure(HeroRoleCatalog.Get(role));
            PrepareNetworkCombatInput();
        }
        public bool IsRunOver { get; private set; }
        public bool IsRunComplete { get; private set; }
        public bool IsPaused { get; private set; }
        public bool ChoosingHero { get; private set; }
        public bool HasCheckpoint => ExpeditionCheckpoint.HasCheckpoint;
        public string CheckpointSummary => ExpeditionCheckpoint.Summary;
        public bool NetworkReplicaActive { get; private set; }
        public bool DevelopmentPresentationCaptureActive { get; private set; }
        public bool HostChoosingBlessing { get; private set; }
        /// <summary>
        /// Only replicas wait on shared decisions, since they must wait for the host's route or
        /// blessing choice.
        /// </summary>
        public bool IsSharedDecisionPending => NetworkReplicaActive && (ChoosingRoute || HostChoosingBlessing);
        /// <summary>
        /// The presentation flags build on each other: finisher or victory makes a cinematic, and a
        /// cinematic or warden arrival counts as any boss presentation.
        /// </summary>
        public bool IsBossFinisherPlaying => bossFinisherPresentation != null && bossFinisherPresentation.Active;
        public bool IsBossVictorySequencePlaying => bossVictoryPresentation != null && bossVictoryPresentation.Active;
        public bool IsBossCinematicPlaying => IsBossFinisherPlaying || IsBossVictorySequencePlaying;
        public bool IsBossPresentationPlaying => IsBossCinematicPlaying || IsRiftWardenArrivalActive;
        /// <summary>
        /// True if the local hero is alive or any non-null companion is not downed. An empty party
        /// returns false.
        /// </summary>
        public bool HasLivingLocalPartyMember
        {
            get
            {
                if (Player != null && !Player.IsDefeated) return true;
                foreach (var companion in Companions)
                    if (companion != null && !companion.IsDowned) return true;
                return false;
            }
        }
        public bool IsBossRewardAttracting => bossVictoryPresentation != null && bossVictoryPresentation.RewardAttracting;
        public bool IsBossRewardCollected => bossVictoryPresentation != null && bossVictoryPresentation.RewardCollected;
        /// <summary>
        /// Falls back to a default relic name until the victory presentation exists.
        /// </summary>
        public string BossRewardDisplayName => bossVictoryPresentation != null ? bossVictoryPresentation.RewardDisplayName : "ASCENDANT RELIC";
        public bool BossFinisherImpactTriggered => bossFinisherPresentation != null && bossFinisherPresentation.ImpactTriggered;
        public bool IsBossFinisherActive => bossFinisherPresentation != null && bossFinisherPresentation.Active;
        public float BossFinisherProgress => bossFinisherPresentation != null ? bossFinisherPresentation.Progress : 0f;
        /// <summary>
        /// The action camera the follow rig drives, or null before CreateCamera has run.
        /// </summary>
        public Camera Camera => cameraRig != null ? cameraRig.GetComponent<Camera>() : null;
        /// <summary>
        /// The first boss among the current enemies, or null outside a boss fight.
        /// </summary>
        public EnemyAgent SettlementBoss
        {
            get
            {
                foreach (var enemy in Enemies)
                    if (enemy != null && enemy.IsBoss) return enemy;
                return null;
            }
        }
        private FollowCamera cameraRig;
        private RiftTempleStateController templeState;
        private ExpeditionRoomEnvironment roomEnvironment;
        private EncounterObjectiveController objectiveController;
        private BossVictoryPresentation bossVictoryPresentation;
        private BossFinisherPresentation bossFinisherPresentation;
        private bool choosingUpgrade;
        private bool resultRecorded;
        private bool companionsSpawned;
        private bool waveCompletionQueued;
        private bool developmentForceRiftWarden;
        private bool bossArrivalPresentationPending;
        private bool heroIntroPresentationActive;
        /// <summary>
        /// These three archetype fields select the titles and colours of the arrival, purification
        /// and phase banners.
        /// </summary>
        private EnemyArchetype bossArrivalArchetype;
        private EnemyArchetype specialistPurificationArchetype;
        private EnemyArchetype specialistPhaseArchetype;
        private Vector3 bossArrivalTarget;
        private float heroIntroEndTime;
        private float roomTransitionEndTime;
        private Vector3 partyCommandPosition;
        /// <summary>
        /// When set, it overrides partyCommandPosition in PartyCommandPosition.
        /// </summary>
        private Transform partyCommandTarget;
        private CoopCompanion playerRescueAssignee;
        private Coroutine bossMarkerPrewarm;
        /// <summary>
        /// The replicated fields are read only while NetworkReplicaActive is set, in place of the
        /// local objective controller.
        /// </summary>
        private EncounterObjectiveType replicatedObjectiveType;
        private float replicatedObjectiveProgress;
        private int replicaObjectiveSeed;
        private ExpeditionRoomType replicaObjectiveRoom;
        private EncounterObjectiveType replicaObjectiveKind;
        private bool replicaObjectiveVisible;
        private bool roomCompletionRewardGranted;
    }
}
