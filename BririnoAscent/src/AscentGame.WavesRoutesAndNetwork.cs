/*
 * Runs the expedition's wave and room flow: it spawns enemies locally or through the network
 * launcher, scores defeats, decides when a room is cleared, offers seeded route and blessing
 * choices, and moves the run on to the next wave or to its end. Defeat and
 * NotifyObjectiveCompleted feed TryCompleteWave, which awards room shards once, saves a checkpoint
 * and schedules AdvanceWave or CompleteRun through Invoke; ChooseRoute then advances Wave, applies
 * entry effects and rolls blessings. The network methods switch the component between host,
 * replica and promoted-host modes. Replicas overwrite state from clamped snapshots and cancel
 * local scheduling, while host migration clears the scene and restarts the current room.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Bririno.Ascent
{
    public partial class AscentGame : MonoBehaviour
    {
        /// <summary>
        /// Creates a deterministic helper for the disposable combat probe only.
        /// Gameplay companions continue to be created through SpawnCompanions after room
        /// setup so their authoritative position and target are never derived accidentally.
        /// </summary>
        public CoopCompanion DevelopmentSpawnRescueCompanion(HeroRoleId role, Vector3 position)
        {
            // The helper is built only when both validation scopes are set and no network session
            // is running; every other combination falls through to the exception below.
            if (DevelopmentStorageScope.MainCombatValidation &&
                DevelopmentStorageScope.InMemoryValidation &&
                (NetworkSessionLauncher.Active == null || !NetworkSessionLauncher.Active.IsRunning))
            {
                var companionObject = new GameObject("Combat Probe Rescuer");
                companionObject.transform.position = position;
                var helper = companionObject.AddComponent<CoopCompanion>();
                helper.Game = this;
                helper.Configure(HeroRoleCatalog.Get(role));
                // The component is disabled, so Unity does not run its per-frame callbacks, but it
                // is still registered in Companions like a normal helper.
                helper.enabled = false;
                Companions.Add(helper);
                return helper;
            }
            throw new System.InvalidOperationException("Offline isolated combat probe required");
        }

        /// <summary>Spawns one normal enemy in the probe-only authored boss relationship room.</summary>
        public EnemyAgent DevelopmentSpawnWarningEnemy(NetworkEnemyAction action)
        {
            // Outside the boss occlusion scope this returns null, so callers must accept a missing
            // enemy.
            if (!DevelopmentStorageScope.BossOcclusionValidation) return null;
            EnemyArchetype archetype;
            // Each warning action maps to the archetype that performs it. Any other action,
            // including Charge, falls to Chaser.
            switch (action)
            {
                case NetworkEnemyAction.CorruptPool: archetype = EnemyArchetype.MoonwellCorruptor; break;
                case NetworkEnemyAction.VaultSlam: archetype = EnemyArchetype.VaultCustodian; break;
                case NetworkEnemyAction.ChampionCross: archetype = EnemyArchetype.TrialChampion; break;
                case NetworkEnemyAction.Rune: archetype = EnemyArchetype.RuneCaster; break;
                default: archetype = EnemyArchetype.Chaser; break;
            }
            // The enemy is placed at a fixed spot near the room origin. For example, Charge gives
            // a Chaser with the Charger elite modifier, and CorruptPool gives a plain
            // MoonwellCorruptor.
            return SpawnEnemy(new Vector3(2f, 0f, 1.8f), archetype,
                isBoss: false, delay: 0f, elite: action == NetworkEnemyAction.Charge ? EliteModifier.Charger : EliteModifier.None);
        }

        /// <summary>
        /// Creates one enemy, either through the network host or as a local primitive. With a
        /// running session, only the host creates anything and clients get null; offline, it builds
        /// the body, tint, agent and telegraph and adds the agent to Enemies.
        /// </summary>
        private EnemyAgent SpawnEnemy(Vector3 groundPosition, EnemyArchetype archetype, bool isBoss = false, float delay = 0f, EliteModifier elite = EliteModifier.None)
        {
            // The launcher is looked up in the scene on every call, so the network or local path
            // is chosen at spawn time.
            var launcher = FindFirstObjectByType<NetworkSessionLauncher>();
            // The power scale is the same formula the local path stores on the agent: wave 3 at
            // EnemyPower 1 gives 1 + 2 × 0.14 = 1.28.
            if (launcher != null && launcher.IsRunning)
            {
                // Every peer builds room layout and scripted presentation locally, but the
                // authoritative host is the sole creator of real combat enemies.
                return launcher.IsHost
                    ? launcher.SpawnNetworkEnemy(groundPosition, archetype, isBoss, delay, elite, (1f + (Wave - 1) * 0.14f) * Difficulty.EnemyPower)
                    : null;
            }

            // Mini-boss status only drives body scale and telegraph size here. It is separate from
            // isBoss.
            bool miniBoss = archetype == EnemyArchetype.MoonwellCorruptor || archetype == EnemyArchetype.VaultCustodian || archetype == EnemyArchetype.TrialChampion;
            // Bosses, RuneCasters and MoonwellCorruptors use spheres; every other archetype uses a
            // capsule.
            GameObject body = GameObject.CreatePrimitive(isBoss || archetype == EnemyArchetype.RuneCaster || archetype == EnemyArchetype.MoonwellCorruptor ? PrimitiveType.Sphere : PrimitiveType.Capsule);
            // Any boss archetype other than RiftWarden gets the Swarm Heart name. Non-boss chasers
            // with an elite modifier embed the modifier's enum name.
            body.name = isBoss
                ? archetype == EnemyArchetype.RiftWarden ? "Rift Warden Boss" : "Swarm Heart Boss"
                : archetype switch
                {
                    EnemyArchetype.MoonwellCorruptor => "Moonwell Corruptor Mini-Boss",
                    EnemyArchetype.VaultCustodian => "Vault Custodian Mini-Boss",
                    EnemyArchetype.TrialChampion => "Ascendant Champion Mini-Boss",
                    EnemyArchetype.RuneCaster => "Riftling Rune Caster",
                    _ => elite == EliteModifier.None ? "Riftling Chaser" : $"Elite {elite} Riftling",
                };
            // The body is lifted to y = 1 whatever height groundPosition carries.
            body.transform.position = new Vector3(groundPosition.x, 1f, groundPosition.z);
            // Scale tiers: boss 1.65, VaultCustodian 1.42, the other two mini-bosses 1.25,
            // RuneCaster 0.82, everything else 1.
            body.transform.localScale = isBoss ? Vector3.one * 1.65f : miniBoss ? Vector3.one * (archetype == EnemyArchetype.VaultCustodian ? 1.42f : 1.25f) : archetype == EnemyArchetype.RuneCaster ? Vector3.one * 0.82f : Vector3.one;
            // Bosses and mini-bosses ignore the elite modifier for tint. For the rest, an elite
            // colour overrides the archetype colour.
            Color color = isBoss
                ? archetype == EnemyArchetype.RiftWarden ? new Color(0.12f, 0.72f, 1f) : new Color(1f, 0.18f, 0.45f)
                : archetype switch
                {
                    EnemyArchetype.MoonwellCorruptor => new Color(0.12f, 0.9f, 0.5f),
                    EnemyArchetype.VaultCustodian => new Color(1f, 0.68f, 0.16f),
                    EnemyArchetype.TrialChampion => new Color(1f, 0.24f, 0.12f),
                    _ => elite switch
                    {
                        EliteModifier.Charger => new Color(1f, 0.42f, 0.12f),
                        EliteModifier.Bulwark => new Color(0.18f, 0.7f, 1f),
                        EliteModifier.Volatile => new Color(1f, 0.2f, 0.32f),
                        _ => archetype == EnemyArchetype.RuneCaster ? new Color(1f, 0.38f, 0.7f) : new Color(0.72f, 0.35f, 1f),
                    },
                };
            RuntimeMaterials.ApplyTint(body.GetComponent<Renderer>(), color);
            var agent = body.AddComponent<EnemyAgent>();
            agent.Game = this; agent.IsBoss = isBoss; agent.Archetype = archetype; agent.Elite = elite;
            // At wave 5 with EnemyPower 1 this is 1 + 4 × 0.14 = 1.56, matching what the networked
            // path passes for the same wave.
            agent.DifficultyMultiplier = (1f + (Wave - 1) * 0.14f) * Difficulty.EnemyPower;
            // Adding the agent to Enemies is what keeps TryCompleteWave from clearing the room
            // until this enemy is defeated.
            agent.SpawnDelay = delay; body.AddComponent<EnemyVisual>(); Enemies.Add(agent);
            // The telegraph width follows the enemy tier: 2.5 for bosses, 1.7 for mini-bosses and
            // 1.2 otherwise.
            CreateSpawnTelegraph(body.transform.position, color, isBoss ? 2.5f : miniBoss ? 1.7f : 1.2f);
            return agent;
        }

        /// <summary>
        /// Shows a short-lived flat, tinted ring on the floor under a new enemy.
        /// </summary>
        private void CreateSpawnTelegraph(Vector3 position, Color color, float scale)
        {
            GameObject ring = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            ring.name = "Rift Spawn Warning";
            ring.transform.position = new Vector3(position.x, 0.04f, position.z);
            ring.transform.localScale = new Vector3(scale, 0.03f, scale);
            RuntimeMaterials.ApplyTint(ring.GetComponent<Renderer>(), color);
            // The primitive's collider is removed so the ring is only visual and takes no part in
            // physics.
            var collider = ring.GetComponent<Collider>(); if (collider != null) Object.Destroy(collider);
            // The ring destroys itself after 0.65 seconds, so no caller has to track it.
            Object.Destroy(ring, 0.65f);
        }

        /// <summary>
        /// Scores one defeated enemy, starts its presentations and reward burst, and then checks
        /// whether the room is finished.
        /// </summary>
        public void Defeat(EnemyAgent enemy)
        {
            // Removing the enemy first means the TryCompleteWave call at the end sees the updated
            // count.
            Enemies.Remove(enemy);
            DefeatedEnemies++;
            // The first matching tier wins: boss 40, room specialist 18, elite 12, otherwise 5.
            int points = enemy.IsBoss ? 40 : enemy.IsRoomSpecialist ? 18 : enemy.IsElite ? 12 : 5;
            // The floor of 1 means every kill pays. With RewardMultiplier 0.1, a normal enemy
            // gives 0.5, which Mathf.RoundToInt rounds to 0, and Max lifts it to 1. An elite at
            // 1.5 gives 18.
            int rewardedShards = Mathf.Max(1, Mathf.RoundToInt(points * Difficulty.RewardMultiplier));
            Shards += rewardedShards;

            // Listeners receive the shard amount after the multiplier and rounding.
            EnemyDefeated?.Invoke(enemy, rewardedShards);
            if (enemy.IsBoss)
            {
                // A boss killed by an active final execution gets the finisher sequence. Any other
                // boss kill gets the victory presentation, raised 1.2 units.
                if (enemy.AuthoritativeFinalExecutionActive)
                    PlayBossFinisherPresentation(enemy.transform.position, enemy.Archetype);
                else PlayBossVictoryPresentation(enemy.transform.position + Vector3.up * 1.2f, enemy.Archetype);
            }
            if (enemy.IsRoomSpecialist)
            {
                PlaySpecialistPurification(enemy.Archetype, enemy.transform.position);
                // The relic vote only starts when a networked expedition state is active.
                NetworkExpeditionState.Active?.BeginSpecialistRelicVote(enemy.Archetype);
            }
            // Reward visuals are intentionally decorative.
            RiftShardReward.SpawnBurst(this, enemy.transform.position, enemy.IsBoss, !enemy.IsRoomSpecialist);
            // BeginDefeat runs after the reward burst and presentations have read the enemy's
            // position.
            enemy.BeginDefeat();
            objectiveController?.OnEnemyDefeated(enemy);
            // This may clear the room if no enemies remain and any objective is complete.
            TryCompleteWave();
        }

        public void PlayBossVictoryPresentation(Vector3 position, EnemyArchetype archetype = EnemyArchetype.SwarmHeart)
        {
            // The presentation component is looked up lazily and cached. If it is absent, Play is
            // skipped.
            if (bossVictoryPresentation == null) bossVictoryPresentation = GetComponent<BossVictoryPresentation>();
            bossVictoryPresentation?.Play(position, templeState, archetype);
        }

        public void PlayBossFinisherPresentation(Vector3 position, EnemyArchetype archetype = EnemyArchetype.SwarmHeart)
        {
            if (bossVictoryPresentation == null) bossVictoryPresentation = GetComponent<BossVictoryPresentation>();
            if (bossFinisherPresentation == null) bossFinisherPresentation = GetComponent<BossFinisherPresentation>();
            // The finisher component is created on demand. The victory presentation is passed even
            // when it is null.
            if (bossFinisherPresentation == null) bossFinisherPresentation = gameObject.AddComponent<BossFinisherPresentation>();
            bossFinisherPresentation.Play(position, bossVictoryPresentation, templeState, archetype);
        }

        /// <summary>Called when a non-defeat wave objective such as sealing the relay is complete.</summary>
        public void NotifyObjectiveCompleted() => TryCompleteWave();

        /// <summary>
        /// Clears the room once no enemies remain and any objective controller reports completion.
        /// It awards room shards, then schedules the run's end after wave 5 or the route choice
        /// before that.
        /// </summary>
        private void TryCompleteWave()
        {
            // waveCompletionQueued makes the rest run at most once per room, however many defeats
            // or objective notifications arrive afterwards.
            if (waveCompletionQueued || Enemies.Count > 0 || (objectiveController != null && !objectiveController.IsComplete)) return;

            // A wave is final only after every enemy has completed its
            // defeat coroutine. Tracking by queued coroutines, rather than by
            // a single preemptable Invoke, lets separate rooms and simultaneous
            // boss/minion defeats complete exactly once.
            AwardRoomCompletion();
            // The guard is set after the reward, and AwardRoomCompletion has its own flag, so a
            // repeated call cannot double-pay.
            waveCompletionQueued = true;
            objectiveController?.ShowRoomClearStatus(routeReady: false);
            // Wave 5 is the last room: the run completes after 2.35 seconds instead of offering
            // routes.
            if (Wave >= 5)
            {
                Invoke(nameof(CompleteRun), 2.35f);
            }
            else
            {
                // The checkpoint is saved at the route-selection stage before AdvanceWave opens
                // the route choice.
                ExpeditionCheckpoint.Save(this, ExpeditionCheckpointStage.RouteSelection);
                // choosingUpgrade stops AdvanceWave from being scheduled twice. AdvanceWave clears
                // it again.
                if (!choosingUpgrade)
                {
                    choosingUpgrade = true;
                    Invoke(nameof(AdvanceWave), 1.2f);
                }
            }
        }

        /// <summary>
        /// Pays the current room's completion shards at most once, through
        /// roomCompletionRewardGranted. Unlike kills, the floor is 0, so a room worth nothing pays
        /// nothing and shows the shorter message.
        /// </summary>
        private void AwardRoomCompletion()
        {
            if (roomCompletionRewardGranted) return;
            roomCompletionRewardGranted = true;
            int rewardedShards = Mathf.Max(0, Mathf.RoundToInt(CurrentRoom.CompletionShards * Difficulty.RewardMultiplier));
            Shards += rewardedShards;
            LastRoomEffect = rewardedShards > 0
                ? $"{CurrentRoomKoreanName} 완료 · 파편 +{rewardedShards}"
                : $"{CurrentRoomKoreanName} 완료";
        }

        /// <summary>
        /// Marks the run as won, clears the checkpoint and records the result. While the boss
        /// victory presentation is active with its reward uncollected, it instead polls itself
        /// every 0.1 seconds.
        /// </summary>
        private void CompleteRun()
        {
            // A run already over, won or lost, is not completed again.
            if (IsRunOver) return;
            if (bossVictoryPresentation != null && bossVictoryPresentation.Active && !bossVictoryPresentation.RewardCollected)
            {
                Invoke(nameof(CompleteRun), 0.10f);
                return;
            }

            IsRunComplete = true;
            // A won run must always start fresh from the first hero selection.
            // Never leave a terminal checkpoint for restart/quit heuristics to
            // reinterpret as a resumable expedition.
            ExpeditionCheckpoint.Clear();
            // The temple state shows a win before the victory cue and the result record.
            templeState?.SetResult(true);
            CombatFeedback.Play(CombatCue.Victory, true);
            RecordResult();
        }

        /// <summary>
        /// Opens the route choice for the next room. It does nothing at wave 5 or later.
        /// </summary>
        private void AdvanceWave()
        {
            if (Wave >= 5) return;
            choosingUpgrade = false;
            PrepareRouteOptions();
            // ChooseRoute only accepts input while this flag is set.
            ChoosingRoute = true;
            objectiveController?.ShowRoomClearStatus(routeReady: true);
        }

        /// <summary>
        /// Fills RouteOptions for the next wave. It uses a seeded Fisher–Yates shuffle of that
        /// wave's pool and offers the first two entries; the boss room alone is offered for wave 5.
        /// </summary>
        private void PrepareRouteOptions()
        {
            int nextWave = Wave + 1;
            if (nextWave >= 5)
            {
                RouteOptions = new[] { ExpeditionRoomCatalog.Get(ExpeditionRoomType.Boss) };
                return;
            }

            // The wave 2 and 3 pools hold exactly two types, so the shuffle only changes their
            // order. Wave 4 (the default case) offers two of four.
            ExpeditionRoomType[] pool = nextWave switch
            {
                2 => new[] { ExpeditionRoomType.Combat, ExpeditionRoomType.Recovery },
                3 => new[] { ExpeditionRoomType.Elite, ExpeditionRoomType.Treasure },
                _ => new[] { ExpeditionRoomType.Combat, ExpeditionRoomType.Recovery, ExpeditionRoomType.Elite, ExpeditionRoomType.Treasure },
            };
            // The seed argument depends only on nextWave, e.g. 9_000 + 3 × 271 = 9_813 for wave 3,
            // so repeated calls for the same wave get the same draw from CreateSeededRandom.
            var random = CreateSeededRandom(9_000 + nextWave * 271);
            var list = new List<ExpeditionRoomType>(pool);
            // i runs from the last index down to 1, and swapAt is drawn from 0 to i inclusive.
            // This is the standard unbiased shuffle.
            for (int i = list.Count - 1; i > 0; i--)
            {
                int swapAt = random.Next(i + 1);
                (list[i], list[swapAt]) = (list[swapAt], list[i]);
            }
            // Every pool has at least two entries, so both indices exist.
            RouteOptions = new[] { ExpeditionRoomCatalog.Get(list[0]), ExpeditionRoomCatalog.Get(list[1]) };
        }

        /// <summary>
        /// Applies the player's route pick. It sets the new room and wave, applies entry healing,
        /// rolls blessings and saves a blessing-stage checkpoint.
        /// </summary>
        public void ChooseRoute(int optionIndex)
        {
            // The authoritative host owns every room decision. Replica input must
            // never mutate this peer's local combat state before the next poll.
            if (NetworkReplicaActive) return;
            // Calls outside the route-choice phase, or with an index outside RouteOptions, are
            // ignored.
            if (!ChoosingRoute || optionIndex < 0 || optionIndex >= RouteOptions.Length) return;
            CurrentRoom = RouteOptions[optionIndex];
            RouteHistory.Add(CurrentRoom.Type);
            // Emptying the options means a repeated call fails the index check even if
            // ChoosingRoute were set again.
            RouteOptions = System.Array.Empty<ExpeditionRoomDefinition>();
            ChoosingRoute = false;
            // Wave advances here, so the blessing seed below and later spawns already use the new
            // wave.
            Wave++;
            roomEnvironment?.PreparePortal(CurrentRoom);

            // Entry effects are applied immediately after the route decision so
            // the upgrade screen and the following fight agree about health.
            if (CurrentRoom.EntryHealing > 0f)
            {
                // The same healing fraction is given to the player and to each companion still
                // present.
                Player.RestoreHealth(CurrentRoom.EntryHealing);
                foreach (var companion in Companions) companion?.RecoverAtShrine(CurrentRoom.EntryHealing);
                // EntryHealing is shown as a whole percent: 0.3 appears as 30.
                LastRoomEffect = $"달샘 · 파티 체력 {CurrentRoom.EntryHealing * 100f:0}% 회복";
            }
            else LastRoomEffect = $"{CurrentRoomKoreanName} 진입";

            // Blessings are rolled after Wave++, so the new wave feeds their seed.
            PrepareBlessingOffers();
            Player.ShowUpgradeChoices = true;
            ExpeditionCheckpoint.Save(this, ExpeditionCheckpointStage.BlessingSelection);
        }

        /// <summary>
        /// Rolls three blessing offers with a seed built from wave, role id and stack count. For
        /// example, wave 2, role id 1 and no stacks give 5_000 + 262 + 17 + 0 = 5_279, so taking a
        /// blessing changes the next roll.
        /// </summary>
        private void PrepareBlessingOffers()
            => BlessingOffers = BlessingCatalog.RollOffers(Player.Role.Id, Player.BlessingStacks, 3, CreateSeededRandom(5_000 + Wave * 131 + (int)Player.Role.Id * 17 + Player.BlessingStacks.Count));

        /// <summary>
        /// Host entry into networked combat: it drops local companions and replaces each locally
        /// prepared enemy with a network-spawned one. The replacement keeps its position,
        /// archetype, boss flag, spawn delay, elite modifier and stored difficulty.
        /// </summary>
        public void EnterNetworkCombatAsHost(NetworkSessionLauncher network)
        {
            if (network == null || !network.IsHost) return;
            PrepareNetworkCombatInput();
            ClearCompanionsForNetwork();
            // The list is copied because Enemies is cleared, and each original destroyed, while
            // the copy is iterated.
            var preparedEnemies = Enemies.ToArray();
            Enemies.Clear();
            foreach (var localEnemy in preparedEnemies)
            {
                // Entries whose objects were already destroyed compare equal to null under Unity
                // and are skipped.
                if (localEnemy == null) continue;
                var position = localEnemy.transform.position;
                var archetype = localEnemy.Archetype;
                bool isBoss = localEnemy.IsBoss;
                float delay = localEnemy.SpawnDelay;
                var elite = localEnemy.Elite;
                float difficulty = localEnemy.DifficultyMultiplier;
                // Deactivation hides the enemy at once, because Unity's Destroy only takes effect
                // at the end of the frame.
                localEnemy.gameObject.SetActive(false);
                Destroy(localEnemy.gameObject);
                // The difficulty stored at local spawn is reused, not recomputed from the current
                // wave.
                network.SpawnNetworkEnemy(position, archetype, isBoss, delay, elite, difficulty);
            }
        }

        /// <summary>
        /// Replicated enemies are presentation-only clients. Stale local AI objects
        /// must disappear before combat UI/journey publication starts.
        /// </summary>
        public void EnterNetworkCombatAsClient()
        {
            // Client entry into networked combat: it only removes local enemies. Enemies that
            // carry a NetworkEnemyAgent survive but are dropped from the Enemies list.
            PrepareNetworkCombatInput();
            ClearCompanionsForNetwork();
            var localOnly = Enemies.ToArray();
            Enemies.Clear();
            foreach (var enemy in localOnly)
            {
                if (enemy == null || enemy.GetComponent<NetworkEnemyAgent>() != null) continue;
                enemy.gameObject.SetActive(false);
                Destroy(enemy.gameObject);
            }
        }

        /// <summary>
        /// Ends any local hero selection, intro or pause so the transition to combat is not held
        /// up. It also resets timeScale and unhides intro-hidden enemies.
        /// </summary>
        private void PrepareNetworkCombatInput()
        {
            // Hero choice and intro remain local presentation. They must not
            // occupy the final combat-mode transition before association.
            ChoosingHero = false;
            HeroIntroRemaining = 0f;
            heroIntroEndTime = 0f;
            IsPaused = false;
            Time.timeScale = 1f;
            if (Player != null) Player.ShowUpgradeChoices = false;
            CompleteHeroIntroPresentation();
            EnemyVisual.SetHeroIntroEnemiesHidden(false);
        }

        /// <summary>
        /// Switches this peer to replica mode. CancelInvoke stops any pending AdvanceWave or
        /// CompleteRun on this component. Setting replicaObjectiveWave to -1 forces the next
        /// snapshot to rebuild the objective.
        /// </summary>
        public void EnterNetworkExpeditionReplica()
        {
            NetworkReplicaActive = true;
            objectiveController?.ResetObjective();
            replicaObjectiveWave = -1;
            CancelInvoke();
        }

        /// <summary>
        /// Applies authoritative room/decision/end state to this peer without
        /// advancing the local AI simulation, economy, or terminal writers.
        /// </summary>
        public void ApplyNetworkExpeditionSnapshot(ExpeditionNetworkSnapshot state)
        {
            // The first snapshot switches the peer into replica mode by itself.
            if (!NetworkReplicaActive) EnterNetworkExpeditionReplica();
            // Network payloads are untrusted binary input, so counters and
            // indices are clamped before use.
            var replicatedRoom = ExpeditionRoomCatalog.Get((ExpeditionRoomType)Mathf.Clamp(state.Room, 0, (int)ExpeditionRoomType.Boss));
            // The change test uses the values from before the overwrite below. It compares the
            // raw, unclamped state.Wave.
            bool replicatedRoomChanged = CurrentRoom == null || CurrentRoom.Type != replicatedRoom.Type || Wave != state.Wave;
            // Wave is kept between 1 and 5.
            Wave = Mathf.Clamp(state.Wave, 1, 5); CurrentRoom = replicatedRoom;
            DifficultyId = (ExpeditionDifficultyId)Mathf.Clamp(state.Difficulty, 0, (int)ExpeditionDifficultyId.Ascendant);
            // The seed is at least 1, and counters never go negative.
            RunSeed = Mathf.Max(1, state.Seed); Shards = Mathf.Max(0, state.Shards);
            DefeatedEnemies = Mathf.Max(0, state.Defeated); SynergyBursts = Mathf.Max(0, state.SynergyBursts);
            DamageDealt = Mathf.Max(0f, state.DamageDealt); RunSeconds = Mathf.Max(0f, state.RunSeconds);
            ApplyRoleContributions(state.LumiDamage, state.BramDamage, state.NoxDamage, state.LumiDefense, state.BramDefense, state.NoxDefense, state.LumiControl, state.BramControl, state.NoxControl);
            // Replicas keep their own local room/enemy scene, but must show the
            // host-authored objective statement and progress.
            replicatedObjectiveType = (EncounterObjectiveType)Mathf.Clamp(state.ObjectiveType, 0, (int)EncounterObjectiveType.HuntBoss);
            replicatedObjectiveProgress = Mathf.Clamp01(state.ObjectiveProgress);
            replicatedObjectiveStatus = state.ObjectiveStatus.ToString();
            replicatedRouteHistorySummary = state.RouteHistory.ToString();
            LastRoomEffect = state.LastRoomEffect.ToString(); RunEndReason = state.RunEndReason.ToString();
            ChoosingHero = state.ChoosingHero; ChoosingRoute = state.ChoosingRoute; HostChoosingBlessing = state.ChoosingBlessing;
            IsRunOver = state.RunOver; IsRunComplete = state.RunComplete; IsPaused = state.Paused;
            Time.timeScale = IsPaused ? 0f : 1f;
            // A RouteCount of 0 or less gives no options, 1 gives one, and any larger count gives
            // two.
            RouteOptions = state.RouteCount <= 0 ? System.Array.Empty<ExpeditionRoomDefinition>() : state.RouteCount == 1 ? new[] { ExpeditionRoomCatalog.Get((ExpeditionRoomType)state.Route0) } : new[] { ExpeditionRoomCatalog.Get((ExpeditionRoomType)state.Route0), ExpeditionRoomCatalog.Get((ExpeditionRoomType)state.Route1) };
            Player.ShowUpgradeChoices = false;
            // The host timestamp is a countdown, not an absolute time. Rebasing
            // it locally keeps a disconnected/rendering peer from showing a
            // partially elapsed portal after being associated and polled.
            RoomTransitionRemaining = Mathf.Max(0f, state.TransitionRemaining);
            // The end time is rebuilt from this peer's realtime clock plus the host's remaining
            // countdown.
            roomTransitionEndTime = Time.realtimeSinceStartup + RoomTransitionRemaining;
            // The room scene is only rebuilt when room type or wave changed, so repeated snapshots
            // leave it alone.
            if (replicatedRoomChanged)
            {
                roomEnvironment?.EnterRoom(CurrentRoom, Wave, keepPortal: false, PlannedBossArchetype);
                // The temple stage is 3 for boss rooms and 2 for elite rooms. Other rooms
                // alternate by wave: waves 1 and 3 give 1, waves 2 and 4 give 2.
                templeState?.SetWave(
                    CurrentRoom.Type == ExpeditionRoomType.Boss ? 3 :
                    CurrentRoom.Type == ExpeditionRoomType.Elite ? 2 : (Wave - 1) % 2 + 1);
            }

            // Objective state is room-scoped on the host. A replicated route or
            // hero choice hides the panel; combat rooms show the deterministic
            // room prompt but no local ticker, dialogue pulse, or completion FX
            // is authored by the replica.
            bool combatObjectiveVisible = !state.ChoosingHero && !state.ChoosingRoute && !state.RunOver && !state.RunComplete;
            // The objective is rebuilt only when wave, seed, room, objective kind or visibility
            // differs from what was last applied.
            if (replicaObjectiveWave != Wave || replicaObjectiveSeed != RunSeed ||
                replicaObjectiveRoom != CurrentRoom.Type || replicaObjectiveKind != replicatedObjectiveType ||
                replicaObjectiveVisible != combatObjectiveVisible)
            {
                objectiveController?.ResetObjective();
                if (combatObjectiveVisible)
                {
                    // The variant is 0, 1 or 2, drawn from a seed built from wave and room type,
                    // so it can be computed the same way on every peer.
                    int variant = CreateSeededRandom(1_000 + Wave * 97 + (int)CurrentRoom.Type * 503).Next(0, 3);
                    objectiveController?.BeginRoom(CurrentRoom.Type, Wave, variant);
                }
                // These cached keys are what the comparison above checks on the next snapshot.
                replicaObjectiveWave = Wave;
                replicaObjectiveSeed = RunSeed;
                replicaObjectiveRoom = CurrentRoom.Type;
                replicaObjectiveKind = replicatedObjectiveType;
                replicaObjectiveVisible = combatObjectiveVisible;
            }
            // Seal state and progress are pushed on every visible snapshot, not only when the
            // objective is rebuilt.
            if (combatObjectiveVisible)
            {
                objectiveController?.ApplyReplicatedSealState(
                    state.ObjectiveSealMask,
                    state.ObjectiveSeal0,
                    state.ObjectiveSeal1,
                    state.ObjectiveSeal2);
                objectiveController?.ApplyReplicatedObjectiveProgress(state.ObjectiveProgress);
            }
        }

        /// <summary>
        /// Promotes this peer to host from the last snapshot and its own reconnect data. It returns
        /// false, and changes nothing, unless the revision is positive, local state exists and the
        /// build code is structurally valid.
        /// </summary>
        public bool PrepareHostMigration(ExpeditionNetworkSnapshot state, NetworkReconnectState localState)
        {
            // A promoted client may be behind the presentation it last rendered.
            // Room and blessing decisions are idempotent enough to restart safely
            // only when the local hero and compatible build are unambiguous.
            if (state.Revision <= 0 || localState == null || !NetworkHeroBuildCodec.IsStructurallyValid(localState.BuildCode)) return false;

            // Leaving replica mode, cancelling pending invokes and restoring timeScale come first,
            // so nothing from the old mode fires during the rebuild.
            NetworkReplicaActive = false;
            HostChoosingBlessing = false;
            CancelInvoke();
            Time.timeScale = 1f;

            // Host loss is an infrastructure interruption, not a loss for the
            // departed authority. Close transient scene work while preserving
            // the team's expedition totals and restarting the current room.
            foreach (var enemy in Enemies)
                if (enemy != null) { enemy.gameObject.SetActive(false); Destroy(enemy.gameObject); }
            // Enemies and both projectile kinds are cleared so the room can restart from scratch.
            Enemies.Clear();
            foreach (var projectile in FindObjectsByType<RuneProjectile>(FindObjectsSortMode.None))
                Destroy(projectile.gameObject);
            foreach (var projectile in FindObjectsByType<EnemyProjectile>(FindObjectsSortMode.None))
                Destroy(projectile.gameObject);
            foreach (var companion in Companions) if (companion != null) Destroy(companion.gameObject);
            Companions.Clear();
            // Companions are dropped and the flag set just as in ClearCompanionsForNetwork.
            companionsSpawned = true;

            Wave = Mathf.Clamp(state.Wave, 1, 5);
            // Here the room index is clamped to the catalog size.
            CurrentRoom = ExpeditionRoomCatalog.Get((ExpeditionRoomType)Mathf.Clamp(state.Room, 0, ExpeditionRoomCatalog.All.Count - 1));
            DifficultyId = (ExpeditionDifficultyId)Mathf.Clamp(state.Difficulty, 0, (int)ExpeditionDifficultyId.Ascendant);
            RunSeed = Mathf.Max(1, state.Seed);
            Shards = Mathf.Max(0, state.Shards);
            DefeatedEnemies = Mathf.Max(0, state.Defeated);
            SynergyBursts = Mathf.Max(0, state.SynergyBursts);
            DamageDealt = Mathf.Max(0f, state.DamageDealt);
            RunSeconds = Mathf.Max(0f, state.RunSeconds);
            ApplyRoleContributions(state.LumiDamage, state.BramDamage, state.NoxDamage,
                state.LumiDefense, state.BramDefense, state.NoxDefense,
                state.LumiControl, state.BramControl, state.NoxControl);
            RouteHistory.Clear();
            // At most five history entries travel in the snapshot.
            var history = new[] { state.History0, state.History1, state.History2, state.History3, state.History4 };
            // HistoryCount is clamped to 0–5, and each entry to a valid room index.
            for (int i = 0; i < Mathf.Clamp(state.HistoryCount, 0, history.Length); i++)
                RouteHistory.Add((ExpeditionRoomType)Mathf.Clamp(history[i], 0, ExpeditionRoomCatalog.All.Count - 1));
            // An empty history is seeded with the current room so it always has at least one
            // entry.
            if (RouteHistory.Count == 0) RouteHistory.Add(CurrentRoom.Type);
            RouteOptions = state.RouteCount <= 0 ? System.Array.Empty<ExpeditionRoomDefinition>() : state.RouteCount == 1
                ? new[] { ExpeditionRoomCatalog.Get((ExpeditionRoomType)state.Route0) }
                : new[] { ExpeditionRoomCatalog.Get((ExpeditionRoomType)state.Route0), ExpeditionRoomCatalog.Get((ExpeditionRoomType)state.Route1) };

            // A lost run and a won run are both terminal. They suppress route choice, spawn
            // protection and respawning.
            bool terminal = state.RunOver || state.RunComplete;
            ChoosingHero = false;
            ChoosingRoute = !terminal && state.ChoosingRoute;
            IsRunOver = state.RunOver; IsRunComplete = state.RunComplete; IsPaused = false;
            // A finished run is marked as already recorded. The wave guards are cleared so the
            // restarted room can complete and pay its completion reward again.
            resultRecorded = terminal; waveCompletionQueued = false; choosingUpgrade = false;
            roomCompletionRewardGranted = false;
            RoomTransitionRemaining = 0f;
            // No unknown invulnerable authority window should extend into the
            // newly promoted host's representative combat.
            HeroIntroRemaining = 0f;
            // Non-terminal restarts give 3 seconds of spawn protection.
            SpawnProtectionRemaining = terminal ? 0f : 3f;
            LastRoomEffect = terminal ? state.LastRoomEffect.ToString() : "HOST MIGRATION RESTORED  ·  ROOM RESTART";
            RunEndReason = terminal ? state.RunEndReason.ToString() : string.Empty;

            // Always recreate this peer's owned hero as source authority.
            Player.RestoreCheckpoint(HeroRoleCatalog.Get(localState.Role), NetworkHeroBuildCodec.Decode(localState.BuildCode),
                Mathf.Max(1f, localState.Health));
            // The objective is reset and the room re-entered without the portal.
            objectiveController?.ResetObjective();
            roomEnvironment?.EnterRoom(CurrentRoom, Wave, keepPortal: false, PlannedBossArchetype);
            // The same temple stage mapping as in snapshot application.
            templeState?.SetWave(CurrentRoom.Type == ExpeditionRoomType.Boss ? 3 :
                CurrentRoom.Type == ExpeditionRoomType.Elite ? 2 : (Wave - 1) % 2 + 1);
            // Terminal runs only show the result. A pending blessing choice reopens the portal and
            // rerolls offers. A pending route choice waits for input. Otherwise the room's wave is
            // spawned again.
            if (terminal)
            {
                Player.ShowUpgradeChoices = false;
                templeState?.SetResult(true);
            }
            else if (state.ChoosingBlessing)
            {
                roomEnvironment?.PreparePortal(CurrentRoom);
                PrepareBlessingOffers(); Player.ShowUpgradeChoices = true;
            }
            else if (!ChoosingRoute)
            {
                Player.ShowUpgradeChoices = false; SpawnWave();
            }
            return true;
        }

        /// <summary>
        /// Destroys every companion object, empties the list and sets companionsSpawned.
        /// </summary>
        private void ClearCompanionsForNetwork()
        {
            foreach (var companion in Companions) if (companion != null) Destroy(companion.gameObject);
            Companions.Clear();
            companionsSpawned = true;
        }

        /// <summary>
        /// Spawns boss minions in a ring, capped by how many non-boss enemies are alive. The cap is
        /// 6 + ExtraBossMinions minus living, never below 0. For example, ExtraBossMinions 1, 4
        /// living and a request of 3 give min(4, 3) = 3, and with 7 living none spawn.
        /// </summary>
        public void SpawnBossMinions(Vector3 origin, int requestedCount)
        {
            // A difficulty value can add defenders but never recreates hundreds
            // of enemies from rapidly replayed boss phases.
            int living = 0; foreach (var e in Enemies) if (e != null && !e.IsBoss) living++;
            int count = Mathf.Min(requestedCount + Difficulty.ExtraBossMinions, Mathf.Max(0, 6 + Difficulty.ExtraBossMinions - living));
            for (int i = 0; i < count; i++)
            {
                // Spacing is even around the circle. Adding Time.time rotates each new batch.
                float angle = i * Mathf.PI * 2f / Mathf.Max(1, count) + Time.time;
                Vector3 spawn = ClampToArena(origin + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 3.2f);
                // Minions alternate Chaser and RuneCaster, starting with Chaser. On a network
                // client SpawnEnemy returns null, so none appear.
                SpawnEnemy(spawn, i % 2 == 0 ? EnemyArchetype.Chaser : EnemyArchetype.RuneCaster, isBoss: false, delay: 0.55f);
            }
        }

        /// <summary>
        /// Adds one authored reinforcement group, only in a wave 2 combat room during live play and
        /// never on a replica.
        /// </summary>
        public void SpawnCombatReinforcements()
        {
            // Reinforcements are part of the authored room language. They must
            // not be duplicated by networked presentation/replica clients.
            if (NetworkReplicaActive || CurrentRoom.Type != ExpeditionRoomType.Combat || Wave != 2 || ChoosingHero || ChoosingRoute || IsRunOver || IsRunComplete) return;
            // The seed argument is fixed at 12_500 + 2 × 313 = 13_126, since only wave 2 reaches
            // here.
            var random = CreateSeededRandom(12_500 + Wave * 313);
            float baseAngle = (float)random.NextDouble() * Mathf.PI * 2f;
            // Four enemies sit 90° apart on a 7.1-unit circle around the arena origin. The fourth
            // is a RuneCaster.
            for (int i = 0; i < 4; i++)
            {
                float angle = baseAngle + i * Mathf.PI * 0.5f;
                Vector3 spawn = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 7.1f;
                SpawnEnemy(spawn, i == 3 ? EnemyArchetype.RuneCaster : EnemyArchetype.Chaser, isBoss: false, delay: 0.65f);
            }
            LastRoomEffect = "균열 격돌 · 마지막 적 무리 출현";
        }

        /// <summary>
        /// Spawns one stage of elite-room reinforcements. Each enemy gets a random angle on a
        /// 7.1-unit circle and a random elite modifier from the stage's seed.
        /// </summary>
        public void SpawnTrialReinforcements(int stage)
        {
            if (CurrentRoom.Type != ExpeditionRoomType.Elite || IsRunOver || IsRunComplete) return;
            var random = CreateSeededRandom(12_000 + Wave * 313 + stage * 41);
            // Two enemies, or three on Ascendant difficulty.
            int count = 2 + (DifficultyId == ExpeditionDifficultyId.Ascendant ? 1 : 0);
            for (int i = 0; i < count; i++)
            {
                float angle = (float)random.NextDouble() * Mathf.PI * 2f;
                Vector3 spawn = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 7.1f;
                var archetype = i % 2 == 0 ? EnemyArchetype.Chaser : EnemyArchetype.RuneCaster;
                // Random.Next's upper bound is exclusive, so the +1 includes Volatile. The range
                // is every modifier from Charger to Volatile in enum order.
                var elite = (EliteModifier)random.Next((int)EliteModifier.Charger, (int)EliteModifier.Volatile + 1);
                // Spawn delays are staggered: 0.70, 0.78 and 0.86 seconds.
                SpawnEnemy(spawn, archetype, isBoss: false, delay: 0.70f + i * 0.08f, elite: elite);
            }
            // The message shows the stage out of 2.
            LastRoomEffect = $"승천자의 시험 · 증원 {stage}/2";
            CombatFeedback.Play(CombatCue.WaveStart, false);
        }

        /// <summary>
        /// Pays an objective bonus scaled by RewardMultiplier, with at least 1 shard, and names the
        /// reason in LastRoomEffect.
        /// </summary>
        public void AwardObjectiveBonus(int baseShards, string reason)
        {
            int rewarded = Mathf.Max(1, Mathf.RoundToInt(baseShards * Difficulty.RewardMultiplier));
            Shards += rewarded;
            LastRoomEffect = $"{reason}  ·  파편 +{rewarded}";
        }
    }
}
