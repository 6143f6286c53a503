/*
 * Handles party commands (rally, evade, revive, focus) and applies hostile area damage, healing
 * and projectile hits to the local hero, companions and networked peers. It also resets runs,
 * records run results, and holds a screenshot buffer for contact frames. A party command is first
 * offered to the network session launcher; it is shown and sent to companions locally only when
 * that request is not accepted. The damage, count and heal helpers first ask
 * TryGetNetworkResolutionTime whether a spawned server player supplies a clock. If so, the local
 * Player is skipped and server peers resolve at that time; otherwise the Player is tested
 * directly. RestartRun is the shared reset that RestartNetworkRun and ReturnToLocalLobby build on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Unity.Netcode;
using UnityEngine;

namespace Bririno.Ascent
{
    public partial class AscentGame : MonoBehaviour
    {
        static readonly Unity.Profiling.ProfilerMarker UpdateMarker = new Unity.Profiling.ProfilerMarker(Unity.Profiling.ProfilerCategory.Scripts, "AscentGame.Update");
        public readonly List<EnemyAgent> Enemies = new List<EnemyAgent>();
        public readonly List<CoopCompanion> Companions = new List<CoopCompanion>();
        /// <summary>
        /// RestartRun resets this to hold only the starting combat room type.
        /// </summary>
        public readonly List<ExpeditionRoomType> RouteHistory = new List<ExpeditionRoomType>();
        /// <summary>
        /// Receives every circle, line and swept-segment attack built below, each with a fresh
        /// sequence number, before any target is tested.
        /// </summary>
        readonly HostileAttackHistory hostileAttackHistory = new HostileAttackHistory();
        public BlessingDefinition[] BlessingOffers { get; private set; } = Array.Empty<BlessingDefinition>();
        public ExpeditionDifficultyId DifficultyId { get; private set; } = ExpeditionDifficultyId.Standard;
        public ExpeditionRoomDefinition CurrentRoom { get; private set; } = ExpeditionRoomCatalog.Get(ExpeditionRoomType.Combat);
        public ExpeditionRoomDefinition[] RouteOptions { get; private set; } = Array.Empty<ExpeditionRoomDefinition>();
        public string LastRoomEffect { get; private set; } = string.Empty;
        public int Wave { get; private set; } = 1;
        readonly float[] roleDamage = new float[3];
        readonly float[] roleDefense = new float[3];
        readonly int[] roleControl = new int[3];
        public string PartyCommandLabel { get; private set; } = string.Empty;
        public string RunEndReason { get; private set; } = string.Empty;
        public string PlayerRescueHandoffLabel { get; private set; } = string.Empty;

        /// <summary>
        /// Rally clamps the point into the arena and then tries the network request. If that is
        /// accepted, nothing is shown or ordered locally. Otherwise a 4 second ping appears and
        /// each standing companion is sent to the point for the same time.
        /// </summary>
        public void IssueRallyCommand(Vector3 position)
        {
            position = ClampToArena(position);
            if (TryRequestNetworkPartyCommand(NetworkPartyCommandKind.Rally, position, Player.transform.forward)) return;
            SetPartyCommand("RALLY", 4f, position, new Color(0.28f, 0.82f, 1f), Player.transform.forward, kind: NetworkPartyCommandKind.Rally, issuerRole: Player.Role.Id);
            foreach (var c in Companions) if (c != null && !c.IsDowned) c.ReceiveRallyCommand(position, 4f);
        }
        /// <summary>
        /// The evade direction runs from the Player to the danger point. It is not normalized, so
        /// its length equals that distance.
        /// </summary>
        public void IssueDangerCommand(Vector3 position)
        {
            position = ClampToArena(position);
            var d = position - Player.transform.position;
            if (TryRequestNetworkPartyCommand(NetworkPartyCommandKind.Evade, position, d)) return;
            SetPartyCommand("DANGER // EVADE", 3.5f, position, new Color(1f, 0.48f, 0.16f), d, kind: NetworkPartyCommandKind.Evade, issuerRole: Player.Role.Id);
            foreach (var c in Companions) if (c != null && !c.IsDowned) c.ReceiveDangerCommand(position, 3.5f);
        }
        /// <summary>
        /// Revive never goes through the network request. The ping follows the downed companion's
        /// transform, and the downed companion itself is excluded from the rally orders. Its kind
        /// is Rally, but the "REVIVE" label gives it the rescue color in SetPartyCommand.
        /// </summary>
        public void IssueReviveCommand(CoopCompanion downed)
        {
            if (downed == null || !downed.IsDowned) return;
            SetPartyCommand("REVIVE // COVER", 5f, downed.transform.position, new Color(0.25f, 1f, 0.65f), downed.transform.position - Player.transform.position, downed.transform, kind: NetworkPartyCommandKind.Rally, issuerRole: Player.Role.Id);
            foreach (var c in Companions) if (c != null && c != downed && !c.IsDowned) c.ReceiveRallyCommand(downed.transform.position, 5f);
        }
        /// <summary>
        /// Searches the scene for a launcher on every call. Returns false when there is no launcher
        /// or the launcher declines the request, and the caller then handles the command locally.
        /// </summary>
        bool TryRequestNetworkPartyCommand(NetworkPartyCommandKind kind, Vector3 position, Vector3 direction, NetworkEnemyAgent target = null)
        {
            var launcher = FindFirstObjectByType<NetworkSessionLauncher>();
            return launcher != null && launcher.RequestLocalPartyCommand(kind, position, direction, target);
        }
        /// <summary>
        /// Rebuilds the display from replicated state. For example, a Focus command from a role
        /// whose display name is "Nox" is labelled "FOCUS FIRE // NOX" and uses the remaining time
        /// rather than a fixed duration.
        /// </summary>
        public void ApplyNetworkPartyCommand(NetworkPartyCommandState command, float remaining, EnemyAgent target)
        {
            var role = HeroRoleCatalog.Get(command.IssuerRole);
            var color = command.Kind == NetworkPartyCommandKind.Focus ? new Color(1f, .3f, .42f) : command.Kind == NetworkPartyCommandKind.Rally ? new Color(.28f, .82f, 1f) : new Color(1f, .48f, .16f);
            var label = (command.Kind == NetworkPartyCommandKind.Focus ? "FOCUS FIRE" : command.Kind == NetworkPartyCommandKind.Rally ? "RALLY" : "DANGER // EVADE") + " // " + role.DisplayName.ToUpper();
            SetPartyCommand(label, remaining, command.Position, color, command.Direction, target != null ? target.transform : null, true, command.Kind, command.IssuerRole);
            foreach (var c in Companions)
            {
                if (c == null || c.IsDowned) continue;
                // A Focus command with a null target matches none of these branches, so companions
                // get no order. A command of kind None gives no order either.
                if (command.Kind == NetworkPartyCommandKind.Focus && target != null) c.ReceiveFocusCommand(target, remaining);
                else if (command.Kind == NetworkPartyCommandKind.Rally) c.ReceiveRallyCommand(command.Position, remaining);
                else if (command.Kind == NetworkPartyCommandKind.Evade) c.ReceiveDangerCommand(command.Position, remaining);
            }
        }
        /// <summary>
        /// Development shortcut: the label is the enum name unless revive is set, and nothing is
        /// sent to companions or the network.
        /// </summary>
        public void DevelopmentPrimePartyCommandHud(NetworkPartyCommandKind kind, HeroRoleId role, Vector3 position, bool revive, float duration) => SetPartyCommand(revive ? "REVIVE // COVER" : kind.ToString(), duration, position, Color.cyan, Vector3.forward, kind: kind, issuerRole: role);
        /// <summary>
        /// The single place where the HUD command state, world ping, ring effect and sound are set.
        /// The color passed in is replaced by the accessibility semantic color.
        /// PartyCommandPresentationSequence rises on every call, so two identical commands in a row
        /// still differ by sequence.
        /// </summary>
        void SetPartyCommand(string label, float duration, Vector3 position, Color color, Vector3 direction = default, Transform target = null, bool networked = false, NetworkPartyCommandKind kind = NetworkPartyCommandKind.None, HeroRoleId issuerRole = HeroRoleId.Lumi)
        {
            PartyCommandLabel = label; PartyCommandRemaining = duration; PartyCommandKind = kind; PartyCommandIssuerRole = issuerRole;
            partyCommandPosition = position; partyCommandTarget = target; PartyCommandPresentationSequence++;
            // Any label starting with "REVIVE" maps to the rescue purpose; every other label maps
            // to a purpose chosen by kind.
            color = AccessibilitySettings.SemanticColor(label.StartsWith("REVIVE", StringComparison.Ordinal) ? SemanticColorPurpose.Rescue : AccessibilitySettings.PurposeForPartyCommand(kind));
            TacticalWorldPing.Spawn(position, color, label, duration, direction, target, networked, kind);
            CombatVfx.Ring(position, color, 2.8f, .28f);
            CombatFeedback.PlayPartyCommand(kind, issuerRole, position);
        }

        /// <summary>
        /// Same as the full overload, with no enemy action attached to the attack.
        /// </summary>
        public void DamagePartyInRadius(Vector3 origin, float radius, float damage) => DamagePartyInRadius(origin, radius, damage, NetworkEnemyAction.None);
        public void DamagePartyInRadius(Vector3 origin, float radius, float damage, NetworkEnemyAction action)
        {
            // When this is true, a server clock exists and damage to players is resolved by server
            // peers; when false, resolutionTime is 0.
            var authoritative = TryGetNetworkResolutionTime(out double resolutionTime);
            var attack = HostileAttackRecord.Circle(++hostileAttackSequence, action, origin, radius, resolutionTime);
            hostileAttackHistory.Record(attack);
            // The local Player is tested only when there is no server clock. In the authoritative
            // case, only the peers in the loop below are resolved.
            if (!authoritative && Player != null && !Player.IsDefeated && attack.TryHit(Player.transform.position, out _))
                Player.TakeDamage(damage, origin, action);
            // Companions use plain 3D distance with an inclusive edge, height included. With
            // radius 3, a companion 2 units away sideways and 2.5 units up is about 3.2 away, so
            // it is missed.
            foreach (var c in Companions)
                if (c != null && !c.IsDowned && Vector3.Distance(origin, c.transform.position) <= radius)
                    c.TakeDamage(damage, origin);
            // Each living server-side peer resolves the recorded attack itself with the given
            // damage.
            if (authoritative)
                foreach (var peer in CoopNetworkPlayer.ActivePlayers)
                    if (peer != null && peer.IsServer && peer.Health > 0f)
                        peer.TryResolveServerHostileAttack(attack, damage);
        }

        /// <summary>
        /// Counts standing targets in the circle with the same rules as DamagePartyInRadius. The
        /// local Player adds 1 only without a server clock. Peers add 1 each when their position
        /// sampled at server time t lies inside the circle.
        /// </summary>
        public int CountPartyMembersInRadius(Vector3 origin, float radius)
        {
            var authoritative = TryGetNetworkResolutionTime(out var t);
            var count = !authoritative && Player != null && !Player.IsDefeated && HostileAttackGeometry.InsideCircle(Player.transform.position, origin, radius) ? 1 : 0;
            foreach (var companion in Companions)
                if (companion != null && !companion.IsDowned && Vector3.Distance(origin, companion.transform.position) <= radius)
                    count++;
            if (authoritative)
                foreach (var peer in CoopNetworkPlayer.ActivePlayers)
                    if (peer != null && peer.IsServer && peer.Health > 0f && peer.TrySampleServerCombatPosition(t, out var p) && HostileAttackGeometry.InsideCircle(p, origin, radius))
                        count++;
            return count;
        }

        /// <summary>
        /// Heals by a fraction rather than a fixed amount. Companions recover through
        /// RecoverAtShrine, and server peers are tested at their position sampled at server time t.
        /// </summary>
        public void RestorePartyInRadius(Vector3 origin, float radius, float fraction)
        {
            var authoritative = TryGetNetworkResolutionTime(out var t);
            if (!authoritative && Player != null && !Player.IsDefeated && HostileAttackGeometry.InsideCircle(Player.transform.position, origin, radius))
                Player.RestoreHealth(fraction);
            foreach (var c in Companions)
                if (c != null && !c.IsDowned && Vector3.Distance(origin, c.transform.position) <= radius)
                    c.RecoverAtShrine(fraction);
            if (authoritative)
                foreach (var peer in CoopNetworkPlayer.ActivePlayers)
                    if (peer != null && peer.IsServer && peer.Health > 0f && peer.TrySampleServerCombatPosition(t, out var p) && HostileAttackGeometry.InsideCircle(p, origin, radius))
                        peer.ApplyServerHealing(fraction);
        }

        public void DamagePartyInLine(Vector3 origin,Vector3 direction,float length,float halfWidth,float damage)=>DamagePartyInLine(origin,direction,length,halfWidth,damage,NetworkEnemyAction.None);
        /// <summary>
        /// Line version of the radius damage: adm marks a server clock and adr is the recorded line
        /// attack. Companions use InsideLine geometry instead of distance.
        /// </summary>
        public void DamagePartyInLine(Vector3 origin,Vector3 direction,float length,float halfWidth,float damage,NetworkEnemyAction action)
        {
            bool adm=TryGetNetworkResolutionTime(out var t);var adr=HostileAttackRecord.Line(++hostileAttackSequence,action,origin,direction,length,halfWidth,t);hostileAttackHistory.Record(adr);
            // Trace entries before and after Player damage pass the same record and flag, so the
            // two can be compared.
            DevelopmentDashMacClockTrace.RecordLine("line-before-damage",Player,adr,adm);
            if(!adm&&Player!=null&&!Player.IsDefeated&&adr.TryHit(Player.transform.position,out _))Player.TakeDamage(damage,origin,action);
            DevelopmentDashMacClockTrace.RecordLine("line-after-damage",Player,adr,adm);foreach(var c in Companions)if(c!=null&&!c.IsDowned&&HostileAttackGeometry.InsideLine(c.transform.position,origin,direction,length,halfWidth))c.TakeDamage(damage,origin);
            if(adm)foreach(var p in CoopNetworkPlayer.ActivePlayers)if(p!=null&&p.IsServer&&p.Health>0f)p.TryResolveServerHostileAttack(adr,damage);
        }

        /// <summary>
        /// Convenience overload that discards the resolved client id and role.
        /// </summary>
        public HostileProjectileResolution DamageFirstPartyAlongSegment(Vector3 from, Vector3 to, float radius, float damage)
            => DamageFirstPartyAlongSegment(from, to, radius, damage, out _,out _);
        /// <summary>
        /// A projectile hits at most one target: the one with the smallest hit progress from "from"
        /// toward "to", tested 0.45 above its position. The candidates are tried in order: Player,
        /// companions, then peers. A later one replaces the current best only with strictly smaller
        /// progress, so ties keep the earlier candidate.
        /// </summary>
        public HostileProjectileResolution DamageFirstPartyAlongSegment(Vector3 from,Vector3 to,float radius,float damage,out ulong resolvedClientId,out HeroRoleId? resolvedRole)
        {
            // ulong.MaxValue and a null role mean the hit was not on a network peer and not on a
            // hero, respectively.
            resolvedClientId=ulong.MaxValue;resolvedRole=null;var authoritative=TryGetNetworkResolutionTime(out var time);
            var attack=HostileAttackRecord.SweptSegment(++hostileAttackSequence,NetworkEnemyAction.Rune,from,to,radius,time);hostileAttackHistory.Record(attack);
            float nearest=float.MaxValue;PlayerHero hostHero=null;CoopCompanion guestHero=null;CoopNetworkPlayer networkPeer=null;
            if(!authoritative&&Player!=null&&!Player.IsDefeated&&attack.TryHit(Player.transform.position+Vector3.up*.45f,out var hostHit)){nearest=hostHit;hostHero=Player;}
            // Choosing a companion clears the Player candidate, so only one of the three target
            // variables is set at the end.
            foreach(var c in Companions)if(c!=null&&!c.IsDowned&&HostileAttackGeometry.SegmentHitProgress(from,to,c.transform.position+Vector3.up*.45f,radius,out var progress)&&progress<nearest){nearest=progress;hostHero=null;guestHero=c;networkPeer=null;}
            if(authoritative)foreach(var p in CoopNetworkPlayer.ActivePlayers)if(p!=null&&p.IsServer&&p.Health>0f&&p.TrySampleServerCombatPosition(time,out var pos)&&attack.TryHit(pos+Vector3.up*.45f,out var remoteHit)&&remoteHit<nearest){nearest=remoteHit;hostHero=null;guestHero=null;networkPeer=p;}
            // The segment start is used as the damage origin. A peer outcome of Dodged or
            // ReviveProtected counts as Dodged. For the host hero, the outcome is trusted only if
            // LastSurvivalSequence changed during TakeDamage; an unchanged sequence counts as a
            // Hit. A companion hit is always a Hit, and no candidate gives None.
            var hitPoint=from;if(networkPeer!=null){resolvedClientId=networkPeer.OwnerClientId;resolvedRole=networkPeer.RoleId;networkPeer.TryResolveServerHostileAttack(attack,damage,out var networkOutcome);return networkOutcome==NetworkSurvivalOutcome.Dodged||networkOutcome==NetworkSurvivalOutcome.ReviveProtected?HostileProjectileResolution.Dodged:HostileProjectileResolution.Hit;}if(guestHero!=null){resolvedRole=guestHero.Role.Id;guestHero.TakeDamage(damage,hitPoint);} else if(hostHero!=null){resolvedRole=hostHero.Role.Id;int before=hostHero.LastSurvivalSequence;hostHero.TakeDamage(damage,hitPoint,NetworkEnemyAction.Rune);if(hostHero.LastSurvivalSequence!=before&&(hostHero.LastSurvivalOutcome==NetworkSurvivalOutcome.Dodged||hostHero.LastSurvivalOutcome==NetworkSurvivalOutcome.ReviveProtected))return HostileProjectileResolution.Dodged;} else return HostileProjectileResolution.None;
            return HostileProjectileResolution.Hit;
        }

        /// <summary>
        /// Uses the first active player that is both server and spawned, and returns its
        /// CurrentServerTime. With no such player the time is 0 and the result is false.
        /// </summary>
        static bool TryGetNetworkResolutionTime(out double resolutionTime)
        {
            foreach (var player in CoopNetworkPlayer.ActivePlayers)
                if (player != null && player.IsServer && player.IsSpawned)
                {
                    resolutionTime = player.CurrentServerTime;
                    return true;
                }
            resolutionTime = 0d;
            return false;
        }

        /// <summary>
        /// Replicas cannot pause. Pausing works only during ordinary play, with no hero, route or
        /// upgrade choice, intro or room transition showing. Setting timeScale to 0 freezes scaled
        /// time until it is toggled back.
        /// </summary>
        public void TogglePause()
        {
            if (NetworkReplicaActive) return;
            if (!IsRunOver && !IsRunComplete && !IsHeroIntroPlaying && !IsRoomTransitioning && !ChoosingHero && !ChoosingRoute && !Player.ShowUpgradeChoices)
            {
                Player.ClearTransientInput();
                IsPaused = !IsPaused;
                Time.timeScale = IsPaused ? 0f : 1f;
            }
        }

        /// <summary>
        /// resultRecorded makes this run once per run, and RestartRun clears it again. Rescues are
        /// stopped before the rewards and records are written.
        /// </summary>
        void RecordResult()
        {
            if (resultRecorded) return;
            resultRecorded = true;
            Player?.StopRescueForRunResult();
            foreach(var companion in Companions)companion?.StopRescueForRunResult();
            playerRescueAssignee=null;
            MetaReward = MetaProgression.AwardRun(Player.Role.Id, Shards, DefeatedEnemies, IsRunComplete, DifficultyId);
            var mvp=ContributionMvp;
            // A new personal best must beat the stored best by more than 0.01. With a best of 10,
            // a value of 10.005 does not count but 10.02 does.
            ContributionMvpIsNewPersonalBest=mvp.Value>RunRecordBook.BestContribution(mvp.Role)+0.01f;
            // Fixed pairing: Lumi damage, Bram defense and Nox control are the values stored.
            RunRecordBook.RecordContributions(RoleDamage(HeroRoleId.Lumi),RoleDefense(HeroRoleId.Bram),RoleControl(HeroRoleId.Nox),false,ResultPartyParticipantMask);
            RunRecordBook.Record(Shards, DefeatedEnemies, RunSeconds, IsRunComplete,DifficultyId,RunSeed);
            PlatformServices.RecordRun(Player.Role.Id, IsRunComplete,DifficultyId);
        }

        /// <summary>
        /// Replicas return at once, so ReturnToLocalLobby clears the replica flag before calling
        /// this.
        /// </summary>
        public void RestartRun()
        {
            if (NetworkReplicaActive) return;
            // Restores timeScale to 1, which also undoes a pause, and cancels pending invokes and
            // presentations from the old run.
            CancelInvoke();CompleteHeroIntroPresentation();bossFinisherPresentation?.CancelForNewRun();bossVictoryPresentation?.CancelForNewRun();bossArrivalPresentationPending=false;bossArrivalTarget=Vector3.zero;BossArrivalRemaining=0;WaveStartRemaining=0;SpecialistPurificationRemaining=0;SpecialistPhaseRemaining=0;ExpeditionCheckpoint.Clear();CombatCameraFeedback.ResetEffects();Time.timeScale = 1f;
            // Iterates over a copy. Each enemy is deactivated first; server-spawned network
            // enemies are despawned with destruction, and the others are destroyed directly.
            foreach (var e in Enemies.ToArray()) if (e != null) { e.gameObject.SetActive(false); var n = e.GetComponent<NetworkEnemyAgent>(); if (n != null && n.IsSpawned && n.IsServer) n.NetworkObject.Despawn(true); else Destroy(e.gameObject); }
            Enemies.Clear();
            foreach (var r in FindObjectsByType<RuneProjectile>(FindObjectsSortMode.None)) Destroy(r.gameObject);
            foreach (var projectile in FindObjectsByType<EnemyProjectile>(FindObjectsSortMode.None)) Destroy(projectile.gameObject);
            foreach (var number in FindObjectsByType<DamageNumber>(FindObjectsSortMode.None)) Destroy(number.gameObject);
            // Shard rewards are released rather than destroyed.
            foreach (var reward in FindObjectsByType<RiftShardReward>(FindObjectsSortMode.None)) reward.Release();
            foreach (var c in Companions) if (c != null) Destroy(c.gameObject);
            Companions.Clear();
            objectiveController?.ResetObjective();
            // The seed comes from the clock ticks truncated to int, made positive and taken modulo
            // 1,000,000. For example, -1234567 becomes 1234567, which gives 234567. A result of 0
            // is replaced with a fixed nonzero seed.
            RunSeed=Mathf.Abs((int)System.DateTime.UtcNow.Ticks)%1000000;if(RunSeed==0)RunSeed=483271;
            BlessingOffers=Array.Empty<BlessingDefinition>();
            RouteOptions = Array.Empty<ExpeditionRoomDefinition>();RouteHistory.Clear();CurrentRoom=ExpeditionRoomCatalog.Get(ExpeditionRoomType.Combat);RouteHistory.Add(CurrentRoom.Type);ChoosingRoute=false;LastRoomEffect=string.Empty;roomCompletionRewardGranted=false;MetaReward=default(MetaProgressionReward);
            // Zeroes the run counters, role contributions, timers, party command state and rescue
            // handoff state.
            Shards = 0; DefeatedEnemies = 0; SynergyBursts = 0; DamageDealt = 0f;ApplyRoleContributions(0,0,0,0,0,0,0,0,0);ContributionMvpIsNewPersonalBest=false;RunSeconds = 0f; SpawnProtectionRemaining = 0f; HeroIntroRemaining = heroIntroEndTime = 0f;RoomTransitionRemaining = roomTransitionEndTime = 0f;PartyCommandRemaining=0;PartyCommandLabel=string.Empty;PartyCommandKind=NetworkPartyCommandKind.None;partyCommandTarget=null;PlayerRescueHandoffs=0;PlayerRescueHandoffLabel=string.Empty;playerRescueAssignee=null;RunEndReason=string.Empty;Wave = 1;
            // ChoosingHero is set, so the fresh run waits for a hero pick before play resumes.
            choosingUpgrade = waveCompletionQueued = false; IsRunOver = false; IsRunComplete = false; IsPaused = false; ChoosingHero = true; resultRecorded = false;companionsSpawned=false;
            roomEnvironment?.EnterRoom(CurrentRoom,Wave,false,PlannedBossArchetype);templeState?.ResetState();
            // The Player is reset with the Lumi role until a hero is chosen.
            Player.ResetRun(HeroRoleCatalog.Get(HeroRoleId.Lumi));
        }

        /// <summary>
        /// Only a host that is not a replica can restart. Difficulty is clamped into the catalog,
        /// so 7 with four entries becomes 3, and the seed is raised to at least 1. Returns true
        /// only if the hero pick started a live run with enemies present.
        /// </summary>
        public bool RestartNetworkRun(HeroRoleId retainedHostRole,ExpeditionDifficultyId difficulty,int seed)
        {
            var launcher=FindFirstObjectByType<NetworkSessionLauncher>();if(launcher==null||!launcher.IsHost||NetworkReplicaActive)return false;
            // companionsSpawned is set before SelectHero, and network companions are cleared
            // afterwards.
            RestartRun();DifficultyId=(ExpeditionDifficultyId)Mathf.Clamp((int)difficulty,0,ExpeditionDifficultyCatalog.All.Length-1);RunSeed=Mathf.Max(1,seed);companionsSpawned=true;SelectHero(retainedHostRole,0,.5f);ClearCompanionsForNetwork();LastRoomEffect="PARTY REMATCH // CONFIGURATION LOCKED";return !ChoosingHero&&!IsRunOver&&!IsRunComplete&&Enemies.Count>0;
        }

        /// <summary>
        /// A blank or whitespace reason falls back to the default message.
        /// </summary>
        public void ReturnToLocalLobby(string reason)
        {
            NetworkReplicaActive=false;HostChoosingBlessing=false;RestartRun();LastRoomEffect=string.IsNullOrWhiteSpace(reason)?"NETWORK SESSION ENDED":reason;
        }

        /// <summary>
        /// Stops the running game before a development probe quits: the game and every actor stop
        /// updating. Only the components are disabled, so a probe on the game's object keeps its
        /// coroutine until it quits.
        /// </summary>
        public static void Stop(string reason)
        {
            var game=FindFirstObjectByType<AscentGame>();if(game==null)return;
            game.enabled=false;if(game.Player!=null)game.Player.enabled=false;
            foreach(var companion in game.Companions)if(companion!=null)companion.enabled=false;
            foreach(var enemy in game.Enemies)if(enemy!=null)enemy.enabled=false;
            Debug.Log("[AscentGame] stopped by "+reason);
        }

        string replicatedObjectiveStatus=string.Empty; string replicatedRouteHistorySummary=string.Empty;int replicaObjectiveWave=-1;

        /// <summary>
        /// Holds one screen-sized texture per stage: before, contact, after, plus any extra after
        /// frames. Each captured frame number starts at -1, meaning not captured yet.
        /// </summary>
        sealed class DevelopmentContactFrameBuffers:IDisposable
        {
            readonly RenderTexture[] frames; readonly int[] capturedFrames;
            public DevelopmentContactFrameBuffers(int extraAfterFrames=0)
            {
                frames=new RenderTexture[3+extraAfterFrames];capturedFrames=new int[frames.Length];
                for(int i=0;i<frames.Length;i++){capturedFrames[i]=-1;frames[i]=new RenderTexture(Screen.width,Screen.height,0,RenderTextureFormat.ARGB32);frames[i].Create();}
            }
            /// <summary>
            /// Captures the screen into every texture once, ahead of the real captures.
            /// </summary>
            public void Warm(){foreach(var texture in frames)ScreenCapture.CaptureScreenshotIntoRenderTexture(texture);}
            /// <summary>
            /// Stores the frame count next to the capture, so Save can refuse stages that were
            /// never captured.
            /// </summary>
            public void Capture(int index){ScreenCapture.CaptureScreenshotIntoRenderTexture(frames[index]);capturedFrames[index]=Time.frameCount;}
            /// <summary>
            /// Returns false at the first uncaptured stage, though files for earlier stages are
            /// already written by then. Names past index 2 are "after-" plus index minus one, so
            /// index 3 becomes "after-2". When UVs start at the top, the image is flipped through a
            /// temporary blit with scale (1,-1) and offset (0,1) before ReadPixels. The active
            /// render texture is restored after each stage.
            /// </summary>
            public bool Save(string directory,string label)
            {
                Directory.CreateDirectory(directory);var names=new[]{"before","contact","after"};var previous=RenderTexture.active;
                try{for(int i=0;i<frames.Length;i++){if(capturedFrames[i]<0)return false;var image=new Texture2D(frames[i].width,frames[i].height,TextureFormat.RGBA32,false);RenderTexture temporary=null;try{if(SystemInfo.graphicsUVStartsAtTop){temporary=RenderTexture.GetTemporary(image.width,image.height,0,RenderTextureFormat.ARGB32);Graphics.Blit(frames[i],temporary,new Vector2(1f,-1f),new Vector2(0f,1f));}RenderTexture.active=temporary!=null?temporary:frames[i];image.ReadPixels(new Rect(0,0,image.width,image.height),0,0);image.Apply();var suffix=i<names.Length?names[i]:"after-"+(i-1);File.WriteAllBytes(Path.Combine(directory,label+"-"+suffix+".png"),image.EncodeToPNG());Debug.Log($"[ContactLodSaved] case={label} stage={suffix} capturedFrame={capturedFrames[i]} savedFrame={Time.frameCount} deferredReadback=True correctedTopOrigin={SystemInfo.graphicsUVStartsAtTop}");}finally{RenderTexture.active=previous;if(temporary!=null)RenderTexture.ReleaseTemporary(temporary);Destroy(image);}}return true;}finally{RenderTexture.active=previous;}
            }
            /// <summary>
            /// Releases and destroys each texture; the buffer must not be used after this.
            /// </summary>
            public void Dispose(){foreach(var texture in frames)if(texture!=null){texture.Release();Destroy(texture);}}
        }
    }
}
