using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Bririno.Ascent.Tests
{
    /// <summary>
    /// An expedition played from hero choice through the game's own API as the bootstrap
    /// builds it, and the run records, personal bests and MVP its result leaves.
    /// </summary>
    public sealed class ExpeditionRecordTests : EngineTest
    {
        private static readonly MethodInfo CreateDemo = typeof(AscentBootstrap).GetMethod("CreateDemo", BindingFlags.Static | BindingFlags.NonPublic);

        private static AscentGame StartGame()
        {
            CreateDemo.Invoke(null, null);
            var game = Object.FindFirstObjectByType<AscentGame>();
            EngineLoop.RunFrame();
            Assert.True(game.ChoosingHero);
            return game;
        }

        /// <summary>
        /// Runs frames, playing the room meanwhile: the hero stands on the objective and every enemy is
        /// struck down from the hero's side. Route and blessing choices are left to the caller.
        /// </summary>
        private static void PlayUntil(AscentGame game, Func<bool> condition, int maxFrames = 3000)
        {
            var objective = game.GetComponent<EncounterObjectiveController>();
            for (int frame = 0; frame < maxFrames && !condition(); frame++)
            {
                bool combat = !game.ChoosingRoute && !game.Player.ShowUpgradeChoices && !game.IsHeroIntroPlaying && !game.IsRoomTransitioning;
                if (combat && objective.DevelopmentTryGetPlayObjectivePosition(out var spot))
                {
                    game.Player.transform.position = new Vector3(spot.x, game.Player.transform.position.y, spot.z);
                }
                if (combat)
                {
                    foreach (var enemy in game.Enemies.ToArray())
                    {
                        if (enemy != null && !enemy.IsDying)
                        {
                            enemy.TakeDamage(100000f, NetworkDamageKind.Basic, 0, game.Player.transform.position);
                        }
                    }
                }
                EngineLoop.RunFrame();
            }
            Assert.True(condition(), "the expedition did not reach the expected state within " + maxFrames + " frames");
        }

        [Fact]
        public void AnExpeditionFromHeroChoiceToVictoryRecordsTheRunAndNamesTheMvp()
        {
            var game = StartGame();
            int clearsBefore = RunRecordBook.Clears;
            float bestLumiBefore = RunRecordBook.BestContribution(HeroRoleId.Lumi);
            int paid = 0;
            game.EnemyDefeated += (enemy, shards) => paid += shards;

            game.SetDifficulty(ExpeditionDifficultyId.Standard);
            game.SetRunSeed("531294");
            game.SelectHero(HeroRoleId.Lumi);
            Assert.False(game.ChoosingHero);
            Assert.Equal(HeroRoleId.Lumi, game.Player.Role.Id);
            Assert.Equal(new[] { HeroRoleId.Bram, HeroRoleId.Nox }, game.Companions.Select(companion => companion.Role.Id).OrderBy(id => id));
            Assert.Equal(ExpeditionRoomType.Combat, game.CurrentRoom.Type);
            Assert.NotEmpty(game.Enemies);
            // The hero intro runs on the real clock: its frames are paced as the player paces them,
            // so it does not eat the room's frames however fast they run.
            RunPaced(() => !game.IsHeroIntroPlaying, 10);

            // Room one: rifts sealed and hostiles down pay the kills and the room's completion shards,
            // then two routes to the second room open and a checkpoint is kept.
            PlayUntil(game, () => game.ChoosingRoute);
            Assert.Equal(EncounterObjectiveType.SealRifts, game.GetComponent<EncounterObjectiveController>().Type);
            Assert.Equal(paid + game.CurrentRoom.CompletionShards, game.Shards);
            Assert.Equal(new[] { ExpeditionRoomType.Combat, ExpeditionRoomType.Recovery }, game.RouteOptions.Select(room => room.Type).OrderBy(type => type));
            Assert.True(game.HasCheckpoint);

            game.ChooseRoute(Array.FindIndex(game.RouteOptions, room => room.Type == ExpeditionRoomType.Recovery));
            Assert.Equal(2, game.Wave);
            Assert.Equal(ExpeditionRoomType.Recovery, game.CurrentRoom.Type);
            Assert.True(game.Player.ShowUpgradeChoices);
            Assert.Equal(3, game.BlessingOffers.Select(offer => offer.Id).Distinct().Count());
            var blessing = game.BlessingOffers[0].Id;
            game.ChooseBlessing(0);
            Assert.Equal(1, game.Player.GetBlessingStacks(blessing));

            // The rest of the expedition: each route and blessing takes the first offer; room five is the boss.
            while (!game.IsRunComplete)
            {
                PlayUntil(game, () => game.ChoosingRoute || game.Player.ShowUpgradeChoices || game.IsRunComplete || game.IsRunOver);
                Assert.False(game.IsRunOver, game.RunEndReason);
                if (game.ChoosingRoute)
                {
                    if (game.Wave == 4)
                    {
                        Assert.Equal(ExpeditionRoomType.Boss, Assert.Single(game.RouteOptions).Type);
                    }
                    game.ChooseRoute(0);
                }
                else if (game.Player.ShowUpgradeChoices)
                {
                    game.ChooseBlessing(0);
                }
            }
            Assert.Equal(5, game.Wave);
            Assert.Equal(ExpeditionRoomType.Boss, game.RouteHistory.Last());
            Assert.Equal(5, game.RouteHistory.Count);
            Assert.False(game.HasCheckpoint);

            // The run record: one clear more, the seed, and bests at least this run's.
            Assert.Equal(clearsBefore + 1, RunRecordBook.Clears);
            Assert.Equal(game.RunSeed, RunRecordBook.LastSeed);
            Assert.True(RunRecordBook.BestShards >= game.Shards && RunRecordBook.BestKills >= game.DefeatedEnemies);
            Assert.InRange(RunRecordBook.BestClearSeconds, 0.01f, game.RunSeconds);

            // Lumi struck every blow, so she is the MVP by her damage; her best follows.
            var mvp = game.ContributionMvp;
            Assert.Equal(HeroRoleId.Lumi, mvp.Role);
            Assert.Equal("local", mvp.ParticipantId);
            Assert.Equal(game.RoleDamage(HeroRoleId.Lumi), mvp.Value);
            Assert.True(mvp.Value > 0f);
            Assert.Equal(mvp.Value > bestLumiBefore + 0.01f, game.ContributionMvpIsNewPersonalBest);
            Assert.Equal(Mathf.Max(bestLumiBefore, mvp.Value), RunRecordBook.BestContribution(HeroRoleId.Lumi));

            // The result screen shows the three party members with Lumi on the podium.
            var stage = Object.FindFirstObjectByType<ResultVictoryStage>();
            RunUntil(() => stage.PartyIdentityReady, 300);
            Assert.Equal(3, stage.ParticipantCount);
            Assert.Equal(0b111, stage.ParticipantMask);
            Assert.Equal(HeroRoleId.Lumi, stage.MvpRole);

            game.RestartRun();
            Assert.True(game.ChoosingHero);
            Assert.Equal(1, game.Wave);
            Assert.Equal(0, game.Shards);
            Assert.Empty(game.Companions);
        }

        [Fact]
        public void APartyWipeEndsTheRunAndRecordsItWithoutAClear()
        {
            var game = StartGame();
            int clearsBefore = RunRecordBook.Clears;
            game.SelectHero(HeroRoleId.Nox);
            // The hero intro runs on the real clock: its frames are paced as the player paces them,
            // so it does not eat the room's frames however fast they run.
            RunPaced(() => !game.IsHeroIntroPlaying, 10);
            PlayUntil(game, () => game.DefeatedEnemies > 0 && !game.IsSpawnProtected);
            Assert.True(game.HasCheckpoint);

            // The hero goes down while a companion stands: the run goes on and a rescuer is sent.
            game.Player.TakeDamage(100000f);
            game.EvaluatePartyDefeat();
            Assert.True(game.Player.IsDowned);
            Assert.False(game.IsRunOver);

            foreach (var companion in game.Companions)
            {
                companion.TakeDamage(100000f);
            }
            game.EvaluatePartyDefeat();
            Assert.True(game.IsRunOver);
            Assert.False(game.IsRunComplete);
            Assert.Equal("IXDETRA PARTY DEFEATED", game.RunEndReason);
            Assert.False(game.HasCheckpoint);
            Assert.Equal(clearsBefore, RunRecordBook.Clears);
            Assert.Equal(game.RunSeed, RunRecordBook.LastSeed);
            Assert.True(RunRecordBook.BestKills >= game.DefeatedEnemies);

            // A late objective failure cannot end the run a second time.
            game.ObjectiveFailed("AEGIS WARD DESTROYED");
            Assert.Equal("IXDETRA PARTY DEFEATED", game.RunEndReason);

            game.RestartRun();
            Assert.True(game.ChoosingHero);
            Assert.False(game.IsRunOver);
            Assert.Equal(0, game.DefeatedEnemies);
        }

        [Fact]
        public void TheMvpComparesEachRoleByItsOwnStatWithTiesAndAbsentRolesSettled()
        {
            // 2500 damage, 300 defense and 12 control give 0.5, 0.6 and 0.6: Bram wins the tie with Nox.
            var mvp = RunRecordBook.ResolveContributionMvp(2500f, 300f, 12);
            Assert.Equal(HeroRoleId.Bram, mvp.Role);
            Assert.Equal(0.6f, mvp.Score, 4);
            Assert.Equal(300f, mvp.Value);
            // Without Bram in the party, Nox takes it on the same figures.
            Assert.Equal(HeroRoleId.Nox, RunRecordBook.ResolveContributionMvp(2500f, 300f, 12, 0b101).Role);
            // Lumi wins every tie she is in, even at nothing.
            Assert.Equal(HeroRoleId.Lumi, RunRecordBook.ResolveContributionMvp(5000f, 500f, 20).Role);
            var empty = RunRecordBook.ResolveContributionMvp(0f, 0f, 0);
            Assert.Equal(HeroRoleId.Lumi, empty.Role);
            Assert.Equal(0f, empty.Value);
            // A negative figure counts as none.
            var solo = RunRecordBook.ResolveContributionMvp(-40f, 0f, 0, 0b001);
            Assert.Equal(HeroRoleId.Lumi, solo.Role);
            Assert.Equal(0f, solo.Value);
        }

        [Fact]
        public void RunRecordsKeepTheBestsAndCountOnlyClears()
        {
            SaveGameRepository.Initialize();
            string saved = JsonUtility.ToJson(SaveGameRepository.Data.records);
            try
            {
                RecordRules();
            }
            finally
            {
                // The records go back as they were, so the other tests of this process see their own.
                SaveGameRepository.Data.records = JsonUtility.FromJson<RunRecordSaveData>(saved);
                SaveGameRepository.Save();
            }
        }

        private static void RecordRules()
        {
            int clears = RunRecordBook.Clears;
            int shards = RunRecordBook.BestShards + 50;
            int kills = RunRecordBook.BestKills + 9;
            var highest = RunRecordBook.HighestClearDifficulty;

            // A lost run raises the bests it beats but counts no clear and sets no clear time.
            float clearTime = RunRecordBook.BestClearSeconds;
            RunRecordBook.Record(shards, kills, 1f, false, ExpeditionDifficultyId.Ascendant, 77);
            Assert.Equal(clears, RunRecordBook.Clears);
            Assert.Equal(shards, RunRecordBook.BestShards);
            Assert.Equal(kills, RunRecordBook.BestKills);
            Assert.Equal(clearTime, RunRecordBook.BestClearSeconds);
            Assert.Equal(highest, RunRecordBook.HighestClearDifficulty);
            Assert.Equal(77, RunRecordBook.LastSeed);

            // Clears: the fastest time and the highest difficulty stay; a lower score leaves the bests.
            RunRecordBook.Record(1, 1, 0.5f, true, ExpeditionDifficultyId.Ascendant, -5);
            RunRecordBook.Record(1, 1, 9000f, true, ExpeditionDifficultyId.Story, 12);
            Assert.Equal(clears + 2, RunRecordBook.Clears);
            Assert.Equal(0.5f, RunRecordBook.BestClearSeconds);
            Assert.Equal(ExpeditionDifficultyId.Ascendant, RunRecordBook.HighestClearDifficulty);
            Assert.Equal(shards, RunRecordBook.BestShards);
            Assert.Equal(12, RunRecordBook.LastSeed);
            RunRecordBook.Record(1, 1, 2f, false, ExpeditionDifficultyId.Story, -5);
            Assert.Equal(0, RunRecordBook.LastSeed);

            // A contribution best: a higher value is new; the same value again is not.
            float noxBest = RunRecordBook.BestContribution(HeroRoleId.Nox);
            int control = Mathf.CeilToInt(noxBest) + 30;
            Assert.True(RunRecordBook.RecordContributions(0f, 0f, control, false));
            Assert.Equal(control, RunRecordBook.BestContribution(HeroRoleId.Nox));
            Assert.False(RunRecordBook.RecordContributions(0f, 0f, control, false));
        }
    }
}
