/*
 * Runs one step of a checkpoint save/resume regression chosen by
 * DevelopmentStorageScope.CheckpointDiskMode, then exits with code 0 on pass, 90 on a failed
 * check, or 91 if the 120-second watchdog fires first. In "write" mode the hero is downed, rooms
 * are force-cleared until route choice, and the checkpoint and save files are checked. Any
 * unmatched mode runs the resume path: it restores that downed checkpoint and plays the run to
 * completion. "verify" checks the recorded clear afterwards. The vault modes test a treasure-room
 * shard reward across launches through a JSON receipt file. Separate launches share state only
 * through the save files and that receipt.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;
namespace Bririno.Ascent
{
    public sealed class CheckpointDiskRegressionProbe : MonoBehaviour
    {
        /// <summary>
        /// Written by vault-write and read by vault-resume so the restored shard count can be
        /// compared; JsonUtility needs the Serializable attribute and public fields.
        /// </summary>
        [Serializable]
        private sealed class VaultReceipt { public int seed; public int shards; public int bonus; }

        /// <summary>
        /// Fixed run seed; every mode compares saved checkpoints or the record book against it.
        /// </summary>
        private const int Seed = 902031;

        /// <summary>
        /// Both coroutines run side by side; whichever reaches Application.Quit first ends the
        /// process.
        /// </summary>
        public void Begin(AscentGame game) { StartCoroutine(Watchdog()); StartCoroutine(Run(game)); }

        /// <summary>
        /// Real-time wait, so it still fires when timeScale is zero; exit code 91 keeps a timeout
        /// apart from a failed check (90).
        /// </summary>
        private IEnumerator Watchdog() { yield return new WaitForSecondsRealtime(120f); Debug.LogError("[CheckpointDisk] timedOut=True"); Application.Quit(91); }

        private IEnumerator Run(AscentGame game)
        {
            yield return null;
            // Any value not matched by the branches below falls through to the resume path at the
            // end of Run.
            var mode = DevelopmentStorageScope.CheckpointDiskMode;
            if (mode == "vault-write" || mode == "vault-resume")
            {
                yield return RunVault(game, mode);
                yield break;
            }
            if (mode == "verify")
            {
                // Passes only with exactly one recorded clear on this seed, no checkpoint left,
                // and a save that was loaded from the local file.
                Finish(mode, RunRecordBook.Clears == 1 && RunRecordBook.LastSeed == Seed && !game.HasCheckpoint && SaveGameRepository.LoadedSource == "local" && File.Exists(SaveGameRepository.LocalPath));
                yield break;
            }
            if (mode == "write")
            {
                // Write needs a fresh profile: any loaded save source or an existing checkpoint
                // fails at once.
                if (!string.IsNullOrEmpty(SaveGameRepository.LoadedSource) || SaveGameRepository.Data.checkpoint != null) { Finish(mode, false); yield break; }
                game.SetRunSeed(Seed.ToString()); game.SelectHero(HeroRoleId.Bram, 0f, .5f);
                // Enemies and companions are disabled, so only the scripted damage below changes
                // the player's state.
                foreach (var enemy in game.Enemies) if (enemy != null) enemy.enabled = false;
                foreach (var companion in game.Companions) if (companion != null) companion.enabled = false;
                yield return new WaitForSecondsRealtime(2.6f);
                game.DevelopmentSetSpawnProtection(0f);
                // The huge hit downs the player, and the partial revive channel gives the resume
                // mode a revive progress value to compare against the checkpoint.
                game.Player.TakeDamage(100000f); game.Player.ChannelDownedRevive(0.6f);
                var deadline = Time.realtimeSinceStartup + 15f;
                // Clears rooms every 0.05 s until route choice appears, the run ends, or 15 s of
                // real time pass.
                while (!game.ChoosingRoute && !game.IsRunOver && Time.realtimeSinceStartup < deadline) { ClearRoom(game); yield return new WaitForSecondsRealtime(0.05f); }
                // The checkpoint must be version 3, downed, on this seed and with downed time
                // left; the summary must name the current wave out of 5 and the route-selection
                // state.
                var valid = game.ChoosingRoute
                    && ExpeditionCheckpoint.TryLoad(out var saved) && saved.playerDowned && saved.version == 3 && saved.seed == Seed
                    && saved.playerDownedSeconds > 0f
                    && ExpeditionCheckpoint.Summary.Contains($"구역 {saved.wave}/5") && ExpeditionCheckpoint.Summary.Contains("경로 선택");
                // The save must succeed and leave both the local file and its ".bak" copy on disk.
                valid &= SaveGameRepository.Save() && File.Exists(SaveGameRepository.LocalPath) && File.Exists(SaveGameRepository.LocalPath + ".bak");
                Finish(mode, valid);
                yield break;
            }
            var checkpoint = SaveGameRepository.Data.checkpoint;
            // Short-circuit order matters: ContinueCheckpoint runs only when the stored checkpoint
            // is downed and on this seed. The restored downed timer and revive progress must then
            // match the saved values within 0.001.
            var resumed = checkpoint != null && checkpoint.playerDowned && checkpoint.seed == Seed && game.ContinueCheckpoint()
                && game.Player.IsDowned && game.ChoosingRoute
                && Mathf.Abs(game.Player.DownedTimeRemaining - checkpoint.playerDownedSeconds) < .001f
                && Mathf.Abs(game.Player.DownedReviveProgress - checkpoint.playerReviveProgress) < .001f
                && game.LastRoomEffect == "저장 지점 복원 · 경로 선택";
            if (!resumed) { Finish(mode, false); yield break; }
            // Captured so that completion must add exactly one clear.
            var oldClears = RunRecordBook.Clears;
            game.DevelopmentSetSpawnProtection(999f);
            var runDeadline = Time.realtimeSinceStartup + 100f;
            var rescued = false;
            // Plays the resumed run for up to 100 s of real time, taking option 0 at every route
            // and blessing choice.
            while (!game.IsRunComplete && !game.IsRunOver && Time.realtimeSinceStartup < runDeadline)
            {
                // No input is given during intros or room transitions; the loop just waits a
                // frame.
                if (game.IsHeroIntroPlaying || game.IsRoomTransitioning) { yield return null; continue; }
                if (game.ChoosingRoute) game.ChooseRoute(0);
                else if (game.Player.ShowUpgradeChoices) game.ChooseBlessing(0);
                else
                {
                    foreach (var enemy in game.Enemies) if (enemy != null) enemy.enabled = false;
                    // While the player is downed, no room is cleared; the loop only waits until
                    // the downed state ends.
                    if (game.Player.IsDowned)
                    {
                        // A fatal blow after a clean checkpoint proves the new timer path and revival path.
                        yield return new WaitForSecondsRealtime(.05f)
                        ; continue;
                    }
                    // Latches true once the player has no downed timer and some companion has
                    // recorded a rescue; the |= keeps it true for the rest of the run.
                    rescued |= !game.Player.HasDownedTimer && game.Companions.Any(companion => companion != null && companion.PlayerRescuesCompleted > 0);
                    ClearRoom(game);
                }
                yield return new WaitForSecondsRealtime(.05f);
            }
            // Passes only if the rescue was seen, the run finished at wave 5, the checkpoint is
            // gone and exactly one clear was added.
            Finish(mode, resumed && rescued && game.IsRunComplete && !game.HasCheckpoint
                && RunRecordBook.Clears == oldClears + 1 && game.Wave == 5);
        }
        /// <summary>
        /// Vault test of a treasure-room reward: the write launch earns the reward and stores a
        /// receipt, and the resume launch checks that the checkpoint restores the shards without
        /// granting them again.
        /// </summary>
        private IEnumerator RunVault(AscentGame game, string mode)
        {
            // The vault steps need real files across launches, so in-memory validation fails at
            // once.
            if (DevelopmentStorageScope.InMemoryValidation) { Finish(mode, false); yield break; }
            var receiptPath = Path.Combine(DevelopmentStorageScope.PersistentPath, "vault-receipt.json");
            if (mode == "vault-resume")
            {
                if (!File.Exists(receiptPath)) { Finish(mode, false); yield break; }
                var receipt = JsonUtility.FromJson<VaultReceipt>(File.ReadAllText(receiptPath));
                // The checkpoint must sit at room 3, stage 1, with the same shard count that the
                // receipt recorded.
                var loaded = ExpeditionCheckpoint.TryLoad(out var saved) && saved.seed == Seed && saved.room == 3 && saved.stage == 1
                    && receipt != null && receipt.seed == Seed && receipt.shards == saved.shards;
                var resumed = loaded && game.ContinueCheckpoint() && game.ChoosingRoute && game.Shards == receipt.shards;
                var before = game.Shards;
                // After 0.3 s the shard count must be unchanged, so the room reward was not
                // granted a second time; the save must come from the local file or its backup.
                yield return new WaitForSecondsRealtime(.3f);
                var passed = resumed && game.Shards == before && (SaveGameRepository.LoadedSource == "local" || SaveGameRepository.LoadedSource == "backup");
                Debug.Log($"[VaultDiskResume] source={SaveGameRepository.LoadedSource} expected={receipt?.shards ?? -1} restored={game.Shards} bonus={receipt?.bonus ?? -1} noReplay={game.Shards == before} passed={passed}");
                Finish(mode, passed);
                yield break;
            }
            // Fails if a save is already loaded or a receipt is left over from an earlier launch.
            if (!string.IsNullOrEmpty(SaveGameRepository.LoadedSource) || File.Exists(receiptPath)) { Finish(mode, false); yield break; }
            game.SetRunSeed(Seed.ToString()); game.SelectHero(HeroRoleId.Lumi, 0f, .5f);
            if (!ExpeditionCheckpoint.TryLoad(out var initial)) { Finish(mode, false); yield break; }
            // The JSON round trip gives an independent copy, so editing the fixture leaves the
            // loaded checkpoint untouched.
            var fixture = JsonUtility.FromJson<ExpeditionCheckpointData>(JsonUtility.ToJson(initial));
            fixture.wave = 2; fixture.room = 3; fixture.route = new[] { 0, 3 };
            // The cache is invalidated after storing the fixture so that ContinueCheckpoint
            // restores the edited wave, room and route.
            game.RestartRun(); SaveGameRepository.SetCheckpoint(fixture); ExpeditionCheckpoint.InvalidateCache();
            if (!game.ContinueCheckpoint()) { Finish(mode, false); yield break; }
            // The player and allies are disabled and parked, so only the scripted moves below
            // touch the seals.
            game.DevelopmentSetSpawnProtection(999f); game.Player.enabled = false; game.Player.transform.position = Vector3.up;
            foreach (var ally in game.Companions) if (ally != null) { ally.enabled = false; ally.transform.position = Vector3.up; }
            foreach (var enemy in game.Enemies) if (enemy != null) enemy.enabled = false;
            var objective = UnityEngine.Object.FindFirstObjectByType<EncounterObjectiveController>();
            objective.BeginRoom(ExpeditionRoomType.Treasure, 2, 0);
            var expired = Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentVaultExpired") >= 0;
            // With -ascentVaultExpired the probe waits for the objective to report the lost time
            // bonus; this wait has no limit of its own, only the watchdog.
            if (expired) while (!objective.Status.Contains("TIME BONUS LOST")) yield return null;
            // Iterates a copy, so the loop is unaffected if the enemy collection changes as
            // enemies die.
            foreach (var enemy in game.Enemies.ToArray()) if (enemy != null) enemy.TakeDamage(100000f);
            var beforeSeals = game.Shards;
            // Places the player on each of the three seals in turn and waits up to 3 s for each to
            // complete.
            for (var index = 0; index < 3; index++)
            {
                game.Player.transform.position = objective.DevelopmentSealPosition(index) + Vector3.up;
                var deadline = Time.realtimeSinceStartup + 3f;
                while (!objective.DevelopmentSealComplete(index) && Time.realtimeSinceStartup < deadline) yield return null;
            }
            // Example: a reward multiplier of 1.5 gives round(30) = 30 shards; a multiplier of
            // 0.01 rounds to 0 and is raised to 1; an expired timer gives 0.
            var bonus = expired ? 0 : Mathf.Max(1, Mathf.RoundToInt(20 * game.Difficulty.RewardMultiplier));
            // Example: 40 completion shards at multiplier 1.5 give 60; a negative product is
            // clamped to 0.
            var roomReward = Mathf.Max(0, Mathf.RoundToInt(game.CurrentRoom.CompletionShards * game.Difficulty.RewardMultiplier));
            var expected = beforeSeals + roomReward + bonus;
            var valid = objective.IsComplete && game.Shards == expected && ExpeditionCheckpoint.TryLoad(out var checkpoint)
                && checkpoint.stage == 1 && checkpoint.shards == expected && File.Exists(SaveGameRepository.LocalPath);
            // The receipt is written only on a pass, so vault-resume fails unless a write launch
            // passed first.
            if (valid) File.WriteAllText(receiptPath, JsonUtility.ToJson(new VaultReceipt { seed = Seed, shards = expected, bonus = bonus }, true));
            Debug.Log($"[VaultDiskWrite] expired={expired} earned={game.Shards} expected={expected} bonus={bonus} passed={valid} realTimers=True scriptedPositionsAndKills=True");
            Finish(mode, valid);
        }

        /// <summary>
        /// Kills every enemy and forces the disk objective complete so the room can end without
        /// combat.
        /// </summary>
        private static void ClearRoom(AscentGame game)
        {
            foreach (var enemy in game.Enemies.ToArray()) if (enemy != null) { enemy.enabled = false; enemy.TakeDamage(100000f); }
            // The null-conditional skips the objective step when no controller exists.
            UnityEngine.Object.FindFirstObjectByType<EncounterObjectiveController>()?.DevelopmentCompleteDiskObjective();
        }
        private static void Finish(string mode, bool passed)
        {
            // The "actualCombatVerified=False" flag marks that rooms were force-cleared, not
            // fought.
            Debug.Log($"[CheckpointDisk] mode={mode} source={SaveGameRepository.LoadedSource} passed={passed} clears={RunRecordBook.Clears} path={SaveGameRepository.LocalPath} graphics={SystemInfo.graphicsDeviceType} actualCombatVerified=False");
            Application.Quit(passed ? 0 : 90);
        }
    }
}
