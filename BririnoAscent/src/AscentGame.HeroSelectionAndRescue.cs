/*
 * Runs the middle of an expedition on the authoritative side. It covers starting the run from the
 * hero choice, picking blessings and switching roles between rooms, room transitions, resuming a
 * saved checkpoint, choosing a rescuer for a downed player, ending the run in defeat and crediting
 * damage, defense and control to hero roles. Most public entry points first forward to a running
 * NetworkSessionLauncher or return when NetworkReplicaActive, so only the authority changes run
 * state. The shared state includes Player, Companions, Enemies, the role contribution arrays and
 * playerRescueAssignee. Development staging and test helpers at the end drive the same methods
 * with fixed seeds, rooms and long spawn protection.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Unity.Netcode;

namespace Bririno.Ascent
{
    public partial class AscentGame : MonoBehaviour
    {
        /// <summary>
        /// When a network session is running, the choice goes to the launcher and nothing changes
        /// locally. Otherwise the index must fall within the current offers while choices are
        /// shown; with three offers, index 3 or -1 is ignored.
        /// </summary>
        public void ChooseBlessing(int offerIndex)
        {
            // This searches the scene on every call rather than keeping a cached reference.
            var launcher = Object.FindFirstObjectByType<NetworkSessionLauncher>();
            if (launcher != null && launcher.IsRunning) { launcher.RequestLocalBlessingSelection(offerIndex); return; }
            if (NetworkReplicaActive) return;
            if (!Player.ShowUpgradeChoices || offerIndex < 0 || offerIndex >= BlessingOffers.Length) return;
            Player.ApplyBlessing(BlessingOffers[offerIndex]);
            Player.ShowUpgradeChoices = false;
            // Hiding the choices and emptying the offers makes a repeated call stop at the guard
            // above, so a second blessing cannot be applied.
            BlessingOffers = System.Array.Empty<BlessingDefinition>();
            BeginRoomTransition();
        }

        /// <summary>
        /// Closes the blessing phase and starts the room transition the same way ChooseBlessing
        /// does, but applies no blessing itself. It does nothing on a replica or when no choices
        /// are showing.
        /// </summary>
        public void CompleteNetworkBlessingSelection()
        {
            if (NetworkReplicaActive || !Player.ShowUpgradeChoices) return;
            Player.ShowUpgradeChoices = false;
            BlessingOffers = System.Array.Empty<BlessingDefinition>();
            BeginRoomTransition();
        }

        public void BeginNetworkBlessingSmokeTest()
        {
            if (NetworkReplicaActive || Player == null) return;
            // Clears the hero and route choice flags and any running transition so that the
            // blessing phase can be forced from any point.
            ChoosingHero = false; ChoosingRoute = false; RoomTransitionRemaining = 0f;
            Player.ShowUpgradeChoices = true; PrepareBlessingOffers();
        }

        public void DevelopmentCompleteNetworkRunForSmoke()
        {
            if (NetworkReplicaActive || IsRunComplete) return;
            // CancelInvoke with no arguments cancels every pending Invoke on this behaviour. The
            // run is then marked complete, its result is flagged as already recorded, and the
            // temple is told the run succeeded.
            CancelInvoke(); IsRunOver = false; IsRunComplete = true; RunEndReason = "NETWORK REMATCH SMOKE COMPLETE"; resultRecorded = true; templeState?.SetResult(true);
        }

        private void BeginRoomTransition()
        {
            // The 1.25 second transition matches the camera transition below. Max only raises
            // spawn protection, so 2.5 seconds left stays 2.5 while 0.5 becomes 2.
            RoomTransitionRemaining = 1.25f; SpawnProtectionRemaining = Mathf.Max(SpawnProtectionRemaining, 2f);
            // Passes true here, while the staging and checkpoint paths pass false.
            roomEnvironment?.EnterRoom(CurrentRoom, Wave, true, PlannedBossArchetype);
            cameraRig?.PlayRoomTransition(1.25f);
        }

        private void CompleteRoomTransition()
        {
            // The checkpoint is saved at RoomStart before the wave spawns, so a resumed run
            // re-enters this room and spawns its wave again.
            RoomTransitionRemaining = 0f; roomEnvironment?.CompletePortal();
            ExpeditionCheckpoint.Save(this, ExpeditionCheckpointStage.RoomStart);
            SpawnWave();
        }

        /// <summary>
        /// Works in two modes. While ChoosingHero is set, it configures the player and starts the
        /// run with the intro. While blessing choices are shown, it switches the player's role
        /// between rooms instead.
        /// </summary>
        public void SelectHero(HeroRoleId role, float introViewportHeight = 0f, float introCenterY = 0.5f)
        {
            var launcher = Object.FindFirstObjectByType<NetworkSessionLauncher>();
            // In a running network session, a role change during the blessing phase becomes a
            // request to the launcher.
            if (launcher != null && launcher.IsRunning && !ChoosingHero && Player.ShowUpgradeChoices)
            { launcher.RequestLocalRoleChange(role); return; }
            // Calls outside the hero choice and the blessing phase are ignored.
            if (!ChoosingHero && !Player.ShowUpgradeChoices) return;

            // Role changes are intentionally limited to transitions between rooms.
            if (!ChoosingHero)
            {
                if (IsRunOver || IsRunComplete || IsRoomTransitioning) return;
                var previousRole = Player.Role;
                // If the player refuses the switch, companions, offers and the checkpoint stay
                // unchanged.
                if (!Player.SwitchRoleBetweenRooms(HeroRoleCatalog.Get(role))) return;
                // Swaps roles: the first companion already holding the requested role takes the
                // player's previous role, so roles are not duplicated across the party.
                foreach (var companion in Companions)
                {
                    if (companion == null || companion.Role.Id != role) continue;
                    companion.SwitchRoleBetweenRooms(previousRole);
                    break;
                }
                // Offers are prepared again for the new role, and the checkpoint is saved at
                // BlessingSelection so a resume returns to this choice with the switched role.
                PrepareBlessingOffers();
                ExpeditionCheckpoint.Save(this, ExpeditionCheckpointStage.BlessingSelection);
                return;
            }

            Player.Configure(HeroRoleCatalog.Get(role));
            if (!ChoosingHero) return;
            ChoosingHero = false;
            HeroIntroRemaining = HeroIntroDuration;
            // The intro end is also kept in realtimeSinceStartup, which timeScale does not affect.
            heroIntroEndTime = Time.realtimeSinceStartup + HeroIntroDuration;
            SpawnProtectionRemaining = 2.5f;
            cameraRig?.PlayHeroIntro(HeroIntroDuration, introViewportHeight, introCenterY);
            // Companions must exist before the camera stages the intro party with them.
            SpawnCompanions(role); cameraRig?.StageHeroIntroParty(Companions);
            Player.PlayHeroIntroPose();
            roomEnvironment?.PlayHeroIntroStage(role, Player.transform, HeroIntroDuration);
            heroIntroPresentationActive = true;
            // The checkpoint is saved before SpawnWave, matching the order used by
            // CompleteRoomTransition.
            ExpeditionCheckpoint.Save(this, ExpeditionCheckpointStage.RoomStart);
            SpawnWave();
            // Enemies are spawned hidden and stay hidden until CompleteHeroIntroPresentation
            // reveals them.
            EnemyVisual.SetHeroIntroEnemiesHidden(true);
        }

        private void CompleteHeroIntroPresentation()
        {
            // The flag makes the call idempotent, so enemies are revealed and the stage ended at
            // most once per intro.
            if (!heroIntroPresentationActive) return;
            heroIntroPresentationActive = false;
            EnemyVisual.SetHeroIntroEnemiesHidden(false);
            roomEnvironment?.EndHeroIntroStage();
        }

        /// <summary>
        /// Works only from the hero choice on the authority with an environment. It sets a fixed
        /// seed and wave, a one-room route history and the room, then lets SelectHero start the run
        /// and spawn the wave. It returns whether the resulting objective is a timed vault. The
        /// other room stagers below follow this shape.
        /// </summary>
        public bool DevelopmentStageNetworkVaultRoom()
        {
            if (!ChoosingHero || NetworkReplicaActive || roomEnvironment == null) return false;
            RunSeed = 424247; Wave = 4;
            CurrentRoom = ExpeditionRoomCatalog.Get(ExpeditionRoomType.Treasure);
            RouteHistory.Clear(); RouteHistory.Add(CurrentRoom.Type);
            roomEnvironment.EnterRoom(CurrentRoom, Wave, false, PlannedBossArchetype);
            SelectHero(HeroRoleId.Lumi);
            // 999 seconds keeps the player protected for the whole staged test.
            SpawnProtectionRemaining = 999f;
            return objectiveController?.Type == EncounterObjectiveType.TimedVault;
        }

        public bool DevelopmentStageNetworkWardRoom()
        {
            if (!ChoosingHero || NetworkReplicaActive || roomEnvironment == null) return false;
            RunSeed = 424246; Wave = 3;
            CurrentRoom = ExpeditionRoomCatalog.Get(ExpeditionRoomType.Elite);
            RouteHistory.Clear(); RouteHistory.Add(CurrentRoom.Type);
            roomEnvironment.EnterRoom(CurrentRoom, Wave, false, PlannedBossArchetype);
            SelectHero(HeroRoleId.Lumi);
            SpawnProtectionRemaining = 999f;
            return objectiveController?.Type == EncounterObjectiveType.DefendCore;
        }

        public bool DevelopmentStageNetworkMoonwellRoom()
        {
            if (!ChoosingHero || NetworkReplicaActive || roomEnvironment == null) return false;
            RunSeed = 424245; Wave = 2;
            CurrentRoom = ExpeditionRoomCatalog.Get(ExpeditionRoomType.Recovery);
            RouteHistory.Clear(); RouteHistory.Add(CurrentRoom.Type);
            roomEnvironment.EnterRoom(CurrentRoom, Wave, false, PlannedBossArchetype);
            SelectHero(HeroRoleId.Lumi);
            SpawnProtectionRemaining = 999f;
            return objectiveController?.Type == EncounterObjectiveType.AttuneMoonwell;
        }

        public bool DevelopmentStageNetworkRiftWardenRoom()
        {
            if (!ChoosingHero || NetworkReplicaActive || roomEnvironment == null) return false;
            // Unlike the other stagers, this calls PrepareNetworkCombatInput instead of
            // SelectHero, so ChoosingHero is left as it is. It reports readiness through
            // PrismSanctumReady.
            DifficultyId = ExpeditionDifficultyId.Ascendant; RunSeed = 424244; Wave = 5;
            CurrentRoom = ExpeditionRoomCatalog.Get(ExpeditionRoomType.Boss);
            RouteHistory.Clear(); RouteHistory.Add(CurrentRoom.Type);
            roomEnvironment.EnterRoom(CurrentRoom, Wave, false, PlannedBossArchetype);
            // Wave 3 is the same temple value that ContinueCheckpoint uses for boss rooms.
            templeState?.SetWave(3, false);
            PrepareNetworkCombatInput();
            SpawnProtectionRemaining = 999f;
            return roomEnvironment.PrismSanctumReady;
        }

        public void BeginBossPlaytest()
        {
            if (!ChoosingHero || NetworkReplicaActive) return;
            DifficultyId = ExpeditionDifficultyId.Story;
            Wave = 5;
            CurrentRoom = ExpeditionRoomCatalog.Get(ExpeditionRoomType.Boss);
            RouteHistory.Clear(); RouteHistory.Add(CurrentRoom.Type);
            roomEnvironment?.EnterRoom(CurrentRoom, Wave, false, PlannedBossArchetype);
            templeState?.SetWave(3, false);
            LastRoomEffect = "DEVELOPMENT " + CurrentRoomDisplayName.ToUpper() + " PLAYTEST";
            // SelectHero spawns the wave, so the boss exists only after this call; that is why the
            // invulnerability loop comes after it.
            SelectHero(HeroRoleId.Lumi);
            SpawnProtectionRemaining = 999f;
            foreach (var enemy in Enemies)
                if (enemy != null && enemy.IsBoss) enemy.DevelopmentSetInvulnerable();
        }

        /// <summary>
        /// Moves a run already in progress into the boss room on Ascendant difficulty and spawns
        /// its wave directly, without a hero choice.
        /// </summary>
        public bool DevelopmentPrepareBossHostMigration()
        {
            if (NetworkReplicaActive || ChoosingHero || IsRunOver || IsRunComplete) return false;
            DifficultyId = ExpeditionDifficultyId.Ascendant;
            int roomIndex = RunSeed % 3;
            // Raises the seed to the next value with remainder 2 when divided by 3. For example,
            // 10 has remainder 1 and gains 1 to become 11, and 9 has remainder 0 and gains 2 to
            // become 11.
            if (roomIndex != 2) RunSeed += (2 - roomIndex + 3) % 3;
            Wave = 5;
            CurrentRoom = ExpeditionRoomCatalog.Get(ExpeditionRoomType.Boss);
            RouteHistory.Clear(); RouteHistory.Add(CurrentRoom.Type);
            roomEnvironment?.EnterRoom(CurrentRoom, Wave, false, PlannedBossArchetype);
            templeState?.SetWave(3, false);
            LastRoomEffect="DEVELOPMENT BOSS HOST MIGRATION"; SpawnProtectionRemaining=999f; SpawnWave(); return true;
        }

        /// <summary>
        /// Affects only the first living boss entry found; with no boss in Enemies, nothing
        /// happens.
        /// </summary>
        public void DevelopmentSetBossPhase(int phase)
        {
            foreach (var enemy in Enemies)
                if (enemy != null && enemy.IsBoss) { enemy.DevelopmentSetBossPhase(phase); return; }
        }

        public void DevelopmentOpenBossWeakPoint()
        {
            foreach (var enemy in Enemies)
                if (enemy != null && enemy.IsBoss) { enemy.DevelopmentOpenWeakPoint(); return; }
        }

        public void DevelopmentPrimeBossFissure()
        {
            foreach (var enemy in Enemies)
                if (enemy != null && enemy.IsBoss) { enemy.DevelopmentPrimeFissure(); return; }
        }


        /// <summary>
        /// These forward to Player and are skipped when Player is null.
        /// </summary>
        private void DevelopmentShowcaseLumi() { Player?.DevelopmentShowcaseSkill(HeroRoleId.Lumi); }
        private void DevelopmentShowcaseBram() { Player?.DevelopmentShowcaseSkill(HeroRoleId.Bram); }
        private void DevelopmentShowcaseNox() { Player?.DevelopmentShowcaseSkill(HeroRoleId.Nox); }
        private void DevelopmentShowcaseLumiAttack() { Player?.DevelopmentShowcaseAttack(HeroRoleId.Lumi); }
        private void DevelopmentShowcaseBramAttack() { Player?.DevelopmentShowcaseAttack(HeroRoleId.Bram); }
        private void DevelopmentShowcaseNoxAttack() { Player?.DevelopmentShowcaseAttack(HeroRoleId.Nox); }
        private void DevelopmentShowcaseLumiReaction() { Player?.DevelopmentShowcaseReaction(HeroRoleId.Lumi); }
        private void DevelopmentShowcaseBramReaction() { Player?.DevelopmentShowcaseReaction(HeroRoleId.Bram); }
        private void DevelopmentShowcaseNoxReaction() { Player?.DevelopmentShowcaseReaction(HeroRoleId.Nox); }
        private void DevelopmentShowcaseLumiLocomotion() { Player?.DevelopmentShowcaseLocomotion(HeroRoleId.Lumi, 1.7f); }
        private void DevelopmentShowcaseBramLocomotion() { Player?.DevelopmentShowcaseLocomotion(HeroRoleId.Bram, 1.7f); }
        private void DevelopmentShowcaseNoxLocomotion() { Player?.DevelopmentShowcaseLocomotion(HeroRoleId.Nox, 1.7f); }
        private void DevelopmentRunPerfectDodgeTest()
        {
            // Protection drops to zero so dodge checks are not masked, then returns to 999. Each
            // role is tested in its own statement, so all three run even if one fails.
            SpawnProtectionRemaining = 0f;
            bool lumi = Player != null && Player.DevelopmentTestPerfectDodge(HeroRoleId.Lumi);
            bool bram = Player != null && Player.DevelopmentTestPerfectDodge(HeroRoleId.Bram);
            bool nox = Player != null && Player.DevelopmentTestPerfectDodge(HeroRoleId.Nox);
            SpawnProtectionRemaining = 999f;
            bool passed = lumi && bram && nox;
            Debug.Log($"[PerfectDodgeTest] {(passed?"PASS":"FAIL")} lumi={lumi} bram={bram} nox={nox} health={Player?.Health:0.0} dodges={Player?.PerfectDodges ?? 0} bonus={Player?.PerfectDodgeBonusLabel}.");
        }

        private void DevelopmentRunHostileAttackTest()
        {
            // All three records share the timestamp 42.125, and each is probed with one point just
            // inside and one just outside.
            var circle=HostileAttackRecord.Circle(1,NetworkEnemyAction.BossPulse,Vector3.zero,2f,42.125);
            var lane=HostileAttackRecord.Line(2,NetworkEnemyAction.Charge,Vector3.zero,Vector3.forward,7.5f,0.9f,42.125);
            var projectile=HostileAttackRecord.SweptSegment(3,NetworkEnemyAction.Rune,new Vector3(-2f,1f,0f),new Vector3(2f,1f,0f),0.4f,42.125);
            // With 2 passed for the circle, a point at 1.8 must hit and a point at 2.2 must miss.
            bool hitCircle=circle.TryHit(new Vector3(1.8f,0f,0f),out _) && !circle.TryHit(new Vector3(2.2f,0f,0f),out _);
            bool hitLane=lane.TryHit(new Vector3(0.85f,0f,5f),out float laneRatio) && laneRatio>.6f && !lane.TryHit(new Vector3(1.05f,0f,5f),out _);
            // The probe at height 1.3 is 0.3 from the segment at height 1, inside the 0.4 width,
            // and sits at its midpoint, so the ratio must be about 0.5. At 1.5 the probe is 0.5
            // away and must miss.
            bool hitProjectile=projectile.TryHit(new Vector3(0f,1.3f,0f),out float projectileRatio) && Mathf.Abs(projectileRatio-.5f)<.01f && !projectile.TryHit(new Vector3(0f,1.5f,0f),out _);
            var rewind=new NetworkPositionHistory();
            // The sample at 42.125 lies halfway between the two records, so interpolation must
            // return about one unit right.
            rewind.Record(42.025,Vector3.zero); rewind.Record(42.225,Vector3.right*2f);
            bool retainedPast=rewind.TrySample(42.125,out var rewound)&&Vector3.Distance(rewound,Vector3.right)<.01f;
            var history=new HostileAttackHistory(); history.Record(circle); history.Record(lane); history.Record(projectile);
            // After three records, the count must be 3 and Latest must be the last one recorded.
            bool retained=history.Count==3&&history.Latest.Sequence==projectile.Sequence&&history.Latest.Action==NetworkEnemyAction.Rune;
            SpawnProtectionRemaining=0f;
            bool crossedDash=Player!=null && Player.DevelopmentTestPerfectDodge(HeroRoleId.Lumi);
            SpawnProtectionRemaining=999f;
            bool passed=hitCircle && hitLane && hitProjectile && retainedPast && retained && crossedDash;
            Debug.Log($"[HostileAttackTest] {(passed?"PASS":"FAIL")} circle={hitCircle} line={hitLane} projectile={hitProjectile} rewind={retainedPast} history={retained} dashCross={crossedDash}.");
        }

        private void DevelopmentShowcaseEnemyHit() { DevelopmentShowcaseEnemyReaction(0,false,false); }
        private void DevelopmentShowcaseEnemyStagger() { DevelopmentShowcaseEnemyReaction(1,true,false); }
        private void DevelopmentShowcaseEnemyDeath() { DevelopmentShowcaseEnemyReaction(2,true,true); }

        /// <summary>
        /// Picks the requestedIndex-th entry of Enemies that is not null, dying or a boss. Index 1
        /// takes the second such enemy, and a missing target only logs a warning.
        /// </summary>
        private void DevelopmentShowcaseEnemyReaction(int requestedIndex,bool staggered,bool dying)
        {
            EnemyAgent target=null;
            int regularIndex=0;
            foreach(var enemy in Enemies)
            {
                if(enemy==null || enemy.IsDying || enemy.IsBoss)continue;
                if(regularIndex++!=requestedIndex)continue;
                target=enemy;break;
            }
            if(target==null)
            {
                Debug.LogWarning($"[EnemyReactionTest] Missing target index {requestedIndex}.");
                return;
            }
            // Direction points from the player, or the world origin without one, to the target on
            // the flat plane. Below 0.1 units apart, where the squared length is under .01, the
            // target's backward direction is used to avoid normalizing a near-zero vector.
            Vector3 direction=target.transform.position-(Player!=null?Player.transform.position:Vector3.zero);
            direction.y=0f;
            if(direction.sqrMagnitude<.01f)direction=-target.transform.forward;
            direction.Normalize();
            // The contact is asked for 2 units back toward the attacker.
            Vector3 contact=target.GetHitVfxPosition(target.transform.position-direction*2f);
            // Falls back to the Rift surface when the target has no EnemyVisual.
            var surface=target.GetComponent<EnemyVisual>()?.SurfaceType??EnemySurfaceType.Rift;
            if(dying)target.BeginNetworkDefeat(direction,contact,surface,1.4f);
            else target.PlayNetworkHit(direction,staggered?1f:.56f,staggered,contact,surface);
            Debug.Log($"[EnemyReactionTest] {(dying?"DEATH":staggered?"STAGGER":"HIT")} {target.DisplayName} direction={direction} surface={surface}.");
        }

        /// <summary>
        /// Works only from the hero choice and when a checkpoint loads. It restores run counters,
        /// route and contributions, resets run flags, rebuilds the player and companions, then
        /// resumes at the saved stage. It returns false without changing anything if either check
        /// fails.
        /// </summary>
        public bool ContinueCheckpoint()
        {
            if (!ChoosingHero || !ExpeditionCheckpoint.TryLoad(out var data)) return false;
            DifficultyId=(ExpeditionDifficultyId)data.difficulty; RunSeed=data.seed; Wave=data.wave;
            CurrentRoom=ExpeditionRoomCatalog.Get((ExpeditionRoomType)data.room);
            RouteHistory.Clear(); foreach(var room in data.route)RouteHistory.Add((ExpeditionRoomType)room);
            Shards=data.shards; DefeatedEnemies=data.defeatedEnemies; SynergyBursts=data.synergyBursts; DamageDealt=data.damageDealt; RunSeconds=data.runSeconds;
            ApplyRoleContributions(data.lumiDamage,data.bramDamage,data.noxDamage,data.lumiDefense,data.bramDefense,data.noxDefense,data.lumiControl,data.bramControl,data.noxControl);
            // companionsSpawned is reset here so that the SpawnCompanions call below actually
            // creates companions.
            ChoosingHero=false;ChoosingRoute=false;IsRunOver=false;IsRunComplete=false;IsPaused=false;resultRecorded=false;companionsSpawned=false;waveCompletionQueued=false;choosingUpgrade=false;roomCompletionRewardGranted=false;
            LastRoomEffect="저장 지점 복원";
            Player.RestoreCheckpoint(HeroRoleCatalog.Get((HeroRoleId)data.hero),data.blessings,data.playerHealth);
            SpawnCompanions(Player.Role.Id);
            // Each saved companion state goes to the first companion whose role id matches; states
            // with no matching companion are dropped.
            foreach(var state in data.companions)
                foreach(var companion in Companions)
                    if(companion!=null && (int)companion.Role.Id==state.role)
                    { companion.RestoreCheckpoint(state.healthFraction,state.downed); break; }
            // The downed state is restored after companions exist.
            if(data.playerDowned)Player.RestoreCheckpointDowned(data.playerDownedSeconds,data.playerReviveProgress);
            objectiveController?.ResetObjective();
            roomEnvironment?.EnterRoom(CurrentRoom,Wave,false,PlannedBossArchetype);
            // Boss rooms use 3 and elite rooms 2. Other rooms alternate with the wave: wave 1
            // gives 1, wave 2 gives 2, and wave 3 gives 1 again.
            templeState?.SetWave(CurrentRoom.Type==ExpeditionRoomType.Boss?3:CurrentRoom.Type==ExpeditionRoomType.Elite?2:((Wave-1)%2)+1,false);
            SpawnProtectionRemaining=2.5f;
            var stage=(ExpeditionCheckpointStage)data.stage;
            // A route-selection save reopens the route choice, a blessing save reopens the portal
            // and offers, and any other stage spawns the room's wave.
            if(stage==ExpeditionCheckpointStage.RouteSelection){PrepareRouteOptions();ChoosingRoute=true;LastRoomEffect="저장 지점 복원 · 경로 선택";}
            else if(stage==ExpeditionCheckpointStage.BlessingSelection){roomEnvironment?.PreparePortal(CurrentRoom);PrepareBlessingOffers();Player.ShowUpgradeChoices=true;LastRoomEffect="저장 지점 복원 · 축복 선택";}
            else {LastRoomEffect="저장 지점 복원 · "+CurrentRoomKoreanName;SpawnWave();}
            return true;
        }

        /// <summary>
        /// Reports null while the assignee is downed, but leaves the field set until a reassignment
        /// replaces it.
        /// </summary>
        public CoopCompanion PlayerRescueAssignee => playerRescueAssignee!=null && playerRescueAssignee.IsDowned ? null : playerRescueAssignee;

        public void PlayerDowned()
        {
            // The rescuer is assigned before defeat is checked, so EvaluatePartyDefeat sees a
            // current assignee.
            AssignPlayerRescuer();
            EvaluatePartyDefeat();
        }

        public void PlayerRevived() => playerRescueAssignee=null;

        public void PlayerBleedoutExpired()
        {
            // Bleedout ends the run only if the player is still defeated and the run is still
            // active.
            if(Player==null || !Player.IsDefeated || IsRunOver || IsRunComplete)return;
            CompletePlayerDefeat("IXDETRA LOST TO THE RIFT");
        }

        public void NetworkPlayerBleedoutExpired(CoopNetworkPlayer player)
        {
            // Only the authority ends the run, and only for a player who is still downed.
            if(player==null || !player.IsDowned || NetworkReplicaActive || IsRunOver || IsRunComplete)return;
            CompletePlayerDefeat("IXDETRA LOST TO THE RIFT");
        }

        public void NetworkDisconnectedPlayerBleedoutExpired(string userId)
        {
            // The user id is only logged; any disconnected bleedout during an active run ends it.
            if(NetworkReplicaActive || IsRunOver || IsRunComplete)return;
            Debug.Log($"[NetworkDisconnectedBleedout] user={userId} result=IXDETRA LOST TO THE RIFT");
            CompletePlayerDefeat("IXDETRA LOST TO THE RIFT");
        }

        public bool IsDesignatedPlayerRescuer(CoopCompanion companion)
        {
            // Reassigns lazily when there is no assignee or it has gone down, then compares by
            // reference.
            if(playerRescueAssignee==null || playerRescueAssignee.IsDowned)AssignPlayerRescuer();
            return companion!=null && playerRescueAssignee==companion;
        }

        /// <summary>
        /// Chooses the nearest companion that is not downed, using squared distance. Distances
        /// within .01 of the best count as a tie, and the lower role id wins. With squared
        /// distances 4.000 and 4.005, the lower role id is chosen whichever comes first.
        /// </summary>
        private void AssignPlayerRescuer()
        {
            var previous=playerRescueAssignee;
            // Cleared first, so the early return leaves no assignee when the player is up or the
            // run has ended.
            playerRescueAssignee=null;
            if(Player==null || !Player.IsDefeated || IsRunOver || IsRunComplete)return;
            float nearest=float.MaxValue;
            foreach(var companion in Companions)
            {
                if(companion==null || companion.IsDowned)continue;
                float distance=Vector3.SqrMagnitude(companion.transform.position-Player.transform.position);
                if(distance>nearest+.01f)continue;
                if(Mathf.Abs(distance-nearest)<=.01f && playerRescueAssignee!=null && (int)companion.Role.Id>(int)playerRescueAssignee.Role.Id)continue;
                playerRescueAssignee=companion;
                nearest=distance;
            }
            // A handoff is counted only when the previous rescuer went down and a different
            // companion replaced it.
            if(previous!=null && previous.IsDowned && playerRescueAssignee!=null && playerRescueAssignee!=previous)
            {
                PlayerRescueHandoffs++;
                PlayerRescueHandoffLabel=previous.Role.DisplayName.ToUpper()+" → "+playerRescueAssignee.Role.DisplayName.ToUpper();
                LastRoomEffect="RESCUE HANDOFF // "+PlayerRescueHandoffLabel;
                CombatVfx.Ring(playerRescueAssignee.transform.position,playerRescueAssignee.Role.AccentColor,1.35f,.20f);
            }
        }

        /// <summary>
        /// The party is defeated only when the player is defeated and every companion is null or
        /// downed. If any companion is standing, the method makes sure a rescuer is assigned
        /// instead.
        /// </summary>
        public void EvaluatePartyDefeat()
        {
            if(Player==null || !Player.IsDefeated || IsRunOver || IsRunComplete)return;
            foreach(var companion in Companions)
                if(companion!=null && !companion.IsDowned)
                {
                    if(playerRescueAssignee==null || playerRescueAssignee.IsDowned)AssignPlayerRescuer();
                    return;
                }
            PlayerDefeated();
        }

        public void PlayerDefeated()
        {
            if (IsRunOver || IsRunComplete) return;
            CompletePlayerDefeat("IXDETRA PARTY DEFEATED");
        }

        private void CompletePlayerDefeat(string reason)
        {
            // Only a pending CompleteRun is cancelled here, while ObjectiveFailed cancels every
            // pending invoke.
            CancelInvoke(nameof(CompleteRun));
            // Clearing the checkpoint means a lost run cannot be continued.
            RunEndReason=reason;IsRunOver=true;ExpeditionCheckpoint.Clear();
            templeState?.SetResult(false);
            CombatFeedback.Play(CombatCue.Defeat);
            RecordResult();
        }

        /// <summary>
        /// Ends the run like a party defeat but with the caller's reason, and it is ignored once
        /// the run is over or complete.
        /// </summary>
        public void ObjectiveFailed(string reason)
        {
            if (IsRunOver || IsRunComplete) return;
            CancelInvoke(); RunEndReason=reason; IsRunOver=true; ExpeditionCheckpoint.Clear();
            templeState?.SetResult(false);
            CombatFeedback.Play(CombatCue.Defeat); RecordResult();
        }

        private void SpawnCompanions(HeroRoleId playerRole)
        {
            // The flag makes this run once per run, until ContinueCheckpoint resets it.
            if (companionsSpawned) return;
            companionsSpawned = true;
            int index = 0;
            foreach (var role in HeroRoleCatalog.All)
            {
                if (role.Id == playerRole) continue;
                var definition = HeroRoleCatalog.Get(role.Id);
                var go = new GameObject("Co-op Companion " + definition.DisplayName);
                // Each companion is placed 1.7 units from the player, rotated 180 degrees from the
                // previous one. The first lands to the right, the second to the left, and a third
                // would land on the right again.
                go.transform.position = Player.transform.position + Quaternion.Euler(0f, index++ * 180f, 0f) * Vector3.right * 1.7f;
                var companion = go.AddComponent<CoopCompanion>(); companion.Game = this; companion.Configure(definition);
                Companions.Add(companion);
            }
        }

        /// <summary>
        /// Negative damage counts as zero. The total, the role share and the nearest spawned
        /// network player's share all grow by the same amount. With no spawned network players, no
        /// player is credited, and an omitted origin means the world origin.
        /// </summary>
        public void RecordDamage(float damage,NetworkDamageKind kind=NetworkDamageKind.Basic,Vector3 origin=default)
        {
            damage=Mathf.Max(0f,damage);DamageDealt+=damage;
            var role=ResolveContributionRole(kind,origin);
            // The role's integer value indexes the contribution arrays, in the same order
            // ApplyRoleContributions fills slots 0, 1 and 2.
            roleDamage[(int)role]+=damage;
            CoopNetworkPlayer nearest=null;float nearestDistance=float.MaxValue;
            foreach(var player in CoopNetworkPlayer.ActivePlayers)
            {
                if(player==null || !player.IsSpawned)continue;
                float distance=Vector3.SqrMagnitude(player.transform.position-origin);
                if(distance>=nearestDistance)continue;
                nearestDistance=distance;nearest=player;
            }
            nearest?.RecordServerDamage(damage);
        }
        /// <summary>
        /// Roles outside the array are ignored, and negative amounts add nothing.
        /// </summary>
        public void RecordRoleDefense(HeroRoleId role,float preventedDamage){if((int)role>=0 && (int)role<roleDefense.Length)roleDefense[(int)role]+=Mathf.Max(0f,preventedDamage);}
        public void RecordRoleControl(HeroRoleId role,int applications=1)
        {
            if((int)role>=0 && (int)role<roleControl.Length)roleControl[(int)role]+=Mathf.Max(0,applications);
        }

        /// <summary>
        /// Projectile kinds always credit Nox. Any other kind goes to the closest unit to the
        /// origin, checking Player, then companions, then network players. Strict less-than keeps
        /// the earlier unit on ties.
        /// </summary>
        private HeroRoleId ResolveContributionRole(NetworkDamageKind kind,Vector3 origin)
        {
            if(kind==NetworkDamageKind.BasicProjectile || kind==NetworkDamageKind.SkillProjectile)return HeroRoleId.Nox;
            // This kind-based default survives only when there is no Player and no companion or
            // network player to measure.
            var role=kind==NetworkDamageKind.Secondary ? HeroRoleId.Bram : Player?.Role?.Id??HeroRoleId.Lumi;
            float nearest=float.MaxValue;
            if(Player!=null)
            {
                nearest=Vector3.SqrMagnitude(Player.transform.position-origin);role=Player.Role.Id;
            }
            foreach(var companion in Companions)
            {
                if(companion==null || companion.Role==null)continue;
                float distance=Vector3.SqrMagnitude(companion.transform.position-origin);
                if(distance<nearest){nearest=distance;role=companion.Role.Id;}
            }
            foreach(var networkPlayer in CoopNetworkPlayer.ActivePlayers)
            {
                if(networkPlayer==null)continue;
                float distance=Vector3.SqrMagnitude(networkPlayer.transform.position-origin);
                if(distance<nearest){nearest=distance;role=networkPlayer.RoleId;}
            }
            return role;
        }

        /// <summary>
        /// Overwrites every contribution slot rather than adding, with negatives clamped to zero,
        /// as needed when restoring a checkpoint.
        /// </summary>
        public void ApplyRoleContributions(float lumiDamage,float bramDamage,float noxDamage,float lumiDefense,float bramDefense,float noxDefense,int lumiControl,int bramControl,int noxControl)
        {
            roleDamage[0]=Mathf.Max(0f,lumiDamage);roleDamage[1]=Mathf.Max(0f,bramDamage);roleDamage[2]=Mathf.Max(0f,noxDamage);
            roleDefense[0]=Mathf.Max(0f,lumiDefense);roleDefense[1]=Mathf.Max(0f,bramDefense);roleDefense[2]=Mathf.Max(0f,noxDefense);
            roleControl[0]=Mathf.Max(0,lumiControl);roleControl[1]=Mathf.Max(0,bramControl);roleControl[2]=Mathf.Max(0,noxControl);
        }
        public void RecordSynergyBurst() => SynergyBursts++;

        /// <summary>
        /// Null or dying targets are ignored. If the network party request is accepted, nothing
        /// happens locally. Otherwise a five-second focus command is set, and every companion that
        /// is not downed is told to focus the target for the same time.
        /// </summary>
        public void IssueFocusCommand(EnemyAgent target)
        {
            if (target == null || target.IsDying) return;
            var direction = target.transform.position - Player.transform.position;
            if(TryRequestNetworkPartyCommand(NetworkPartyCommandKind.Focus,target.transform.position,direction,target.GetComponent<NetworkEnemyAgent>()))return;
            SetPartyCommand("FOCUS FIRE", 5f, target.transform.position, new Color(1f, 0.30f, 0.42f), direction, target.transform, false, NetworkPartyCommandKind.Focus, Player.Role.Id);
            foreach (var companion in Companions)
                if (companion != null && !companion.IsDowned) companion.ReceiveFocusCommand(target, 5f);
        }
    }
}
