/*
 * Saves and restores a snapshot of an expedition run in progress. Save copies the run state out of
 * AscentGame into an ExpeditionCheckpointData, keeps it as the cached checkpoint and passes it to
 * SaveGameRepository. TryLoad reads the repository's checkpoint once, runs Validate on it and
 * erases stored data that fails. The static cached and loaded fields are shared by all members:
 * after the first load, or after Save or Clear, reads come from the cache until InvalidateCache
 * forces a fresh read.
 */
using System;
using UnityEngine;

namespace Bririno.Ascent
{
    /// <summary>
    /// One owned blessing. Validate accepts each id only once, with stacks from 1 up to that
    /// blessing's MaxStacks.
    /// </summary>
    [Serializable] public sealed class CheckpointBlessing { public int id; public int stacks; }
    /// <summary>
    /// State of a non-player hero. healthFraction must lie between 0 and 1, and role must differ
    /// from the player's hero.
    /// </summary>
    [Serializable] public sealed class CheckpointCompanion { public int role; public float healthFraction; public bool downed; }
    [Serializable]
    public sealed class ExpeditionCheckpointData
    {
        /// <summary>
        /// New instances take the current version. Stored data keeps the version it was written
        /// with, and Validate accepts versions 1 up to CurrentVersion.
        /// </summary>
        public int version = ExpeditionCheckpoint.CurrentVersion;
        /// <summary>
        /// Holds an ExpeditionCheckpointStage as a number; Validate allows values 0 to 2.
        /// </summary>
        public int stage;
        /// <summary>
        /// Validate rejects zero and negative seeds.
        /// </summary>
        public int seed;
        public int difficulty;
        /// <summary>
        /// Wave must be between 1 and 5 and equal to the route length.
        /// </summary>
        public int wave;
        /// <summary>
        /// Must equal the last route entry.
        /// </summary>
        public int room;
        public int hero;
        public float playerHealth;
        /// <summary>
        /// Validate requires this to be true exactly when playerHealth is 0.
        /// </summary>
        public bool playerDowned;
        /// <summary>
        /// The downed timer and revive progress are checked only when playerDowned is set, and are
        /// then accepted only from version 3.
        /// </summary>
        public float playerDownedSeconds;
        public float playerReviveProgress;
        public int shards;
        public int defeatedEnemies;
        public int synergyBursts;
        public float damageDealt;
        public float lumiDamage;
        public float bramDamage;
        public float noxDamage;
        public float lumiDefense;
        public float bramDefense;
        public float noxDefense;
        public int lumiControl;
        public int bramControl;
        public int noxControl;
        public float runSeconds;
        public int[] route = Array.Empty<int>();
        public CheckpointBlessing[] blessings = Array.Empty<CheckpointBlessing>();
        public CheckpointCompanion[] companions = Array.Empty<CheckpointCompanion>();
        /// <summary>
        /// Set to DateTime.UtcNow.Ticks at save time; Validate does not check it.
        /// </summary>
        public long savedUtcTicks;
    }

    public static class ExpeditionCheckpoint
    {
        /// <summary>
        /// Loads with a higher version than this, or a version below 1, are rejected.
        /// </summary>
        public const int CurrentVersion = 3;
        static ExpeditionCheckpointData cached;
        /// <summary>
        /// True once cached reflects a read, a Save or a Clear. In that state a null cached means
        /// there is no checkpoint, and the repository is not read again.
        /// </summary>
        static bool loaded;

        /// <summary>
        /// Makes the next TryLoad read and validate the repository data again.
        /// </summary>
        internal static void InvalidateCache()
        {
            cached = null; loaded = false;
        }

        public static bool HasCheckpoint { get { return TryLoad(out _); } }
        public static string Summary
        {
            get
            {
                if (!TryLoad(out var data)) return string.Empty;
                var hero = HeroRoleCatalog.Get((HeroRoleId)data.hero);
                var stage = (ExpeditionCheckpointStage)data.stage;
                // Special label case: a Boss room on Ascendant whose seed leaves remainder 2 when
                // divided by 3, for example seed 8.
                var prism = data.room == (int)ExpeditionRoomType.Boss &&
                    data.difficulty == (int)ExpeditionDifficultyId.Ascendant && data.seed % 3 == 2;
                // The selection stages show a fixed label instead of the room's name.
                var room = stage == ExpeditionCheckpointStage.RouteSelection ? "경로 선택"
                    : stage == ExpeditionCheckpointStage.BlessingSelection ? "축복 선택"
                    : prism ? "프리즘 성소" : ExpeditionRoomCatalog.KoreanName((ExpeditionRoomType)data.room);
                // The wave is shown out of a fixed 5, matching the wave limit in Validate.
                return string.Format("{0}  ·  구역 {1}/{2}  ·  {3}",
                    hero.DisplayName.ToUpper(), data.wave, 5, room);
            }
        }

        /// <summary>
        /// Does nothing without a player role, or once the run is over or complete. Every catalog
        /// role except the player's gets a companion entry. A role with no matching entry in
        /// game.Companions is stored at full health and not downed. The snapshot is cached without
        /// running Validate.
        /// </summary>
        public static void Save(AscentGame game, ExpeditionCheckpointStage stage)
        {
            if (game?.Player?.Role == null || game.IsRunOver || game.IsRunComplete) return;
            var blessings = new System.Collections.Generic.List<CheckpointBlessing>();
            foreach (var id in game.Player.BlessingStacks)
                blessings.Add(new CheckpointBlessing { id = (int)id.Key, stacks = id.Value });
            var companions = new System.Collections.Generic.List<CheckpointCompanion>();
            foreach (var role in HeroRoleCatalog.All)
            {
                if (role.Id == game.Player.Role.Id) continue;
                CoopCompanion instance = null;
                foreach (var c in game.Companions) if (c?.Role?.Id == role.Id) { instance = c; break; }
                companions.Add(new CheckpointCompanion { role = (int)role.Id,
                    healthFraction = instance ? instance.HealthFraction : 1f,
                    downed = instance && instance.IsDowned });
            }
            // The route is copied as ints; Validate later requires its length to equal wave and
            // its last entry to equal the current room.
            var route = new int[game.RouteHistory.Count];
            for (var i = 0; i < route.Length; i++) route[i] = (int)game.RouteHistory[i];
            cached = new ExpeditionCheckpointData
            {
                stage = (int)stage, seed = game.RunSeed, difficulty = (int)game.DifficultyId,
                wave = game.Wave, room = (int)game.CurrentRoom.Type, hero = (int)game.Player.Role.Id,
                playerHealth = game.Player.Health, shards = game.Shards,
                defeatedEnemies = game.DefeatedEnemies, synergyBursts = game.SynergyBursts,
                damageDealt = game.DamageDealt, runSeconds = game.RunSeconds,
                playerDowned = game.Player.IsDowned, playerDownedSeconds = game.Player.DownedTimeRemaining,
                playerReviveProgress = game.Player.DownedReviveProgress,
                lumiDamage = game.RoleDamage(HeroRoleId.Lumi), bramDamage = game.RoleDamage(HeroRoleId.Bram),
                noxDamage = game.RoleDamage(HeroRoleId.Nox), lumiDefense = game.RoleDefense(HeroRoleId.Lumi),
                bramDefense = game.RoleDefense(HeroRoleId.Bram), noxDefense = game.RoleDefense(HeroRoleId.Nox),
                lumiControl = game.RoleControl(HeroRoleId.Lumi), bramControl = game.RoleControl(HeroRoleId.Bram),
                noxControl = game.RoleControl(HeroRoleId.Nox),
                route = route, blessings = blessings.ToArray(), companions = companions.ToArray(),
                savedUtcTicks = DateTime.UtcNow.Ticks
            };
            // Setting loaded keeps a later TryLoad from replacing this new snapshot with the
            // repository's copy.
            loaded = true;
            SaveGameRepository.SetCheckpoint(cached);
        }

        /// <summary>
        /// Reads and validates storage only on the first call, or the first call after
        /// InvalidateCache; later calls return the cached object without checking it again. Invalid
        /// stored data is removed from the repository, not just ignored.
        /// </summary>
        public static bool TryLoad(out ExpeditionCheckpointData data)
        {
            if (!loaded)
            {
                loaded = true;
                cached = SaveGameRepository.Data.checkpoint;
                if (cached != null && !Validate(cached)) { cached = null; SaveGameRepository.SetCheckpoint(null); }
            }
            data = cached;
            return data != null;
        }

        public static void Clear()
        {
            cached = null;
            // loaded stays true so that TryLoad reports no checkpoint instead of reading storage
            // again.
            loaded = true;
            SaveGameRepository.SetCheckpoint(null);
        }

        /// <summary>
        /// The order of checks matters: route is checked for null and length before its last
        /// element is read, and wave ≥ 1 guarantees at least one entry. For example, wave 3 needs a
        /// three-entry route that ends in data.room.
        /// </summary>
        static bool Validate(ExpeditionCheckpointData data)
        {
            if (data == null || data.version < 1 || data.version > CurrentVersion || data.stage < 0 || data.stage > 2) return false;
            if (data.seed <= 0 || data.difficulty < 0 || data.difficulty >= ExpeditionDifficultyCatalog.All.Length) return false;
            if (data.wave < 1 || data.wave > 5 || data.room < 0 || data.room >= ExpeditionRoomCatalog.All.Count) return false;
            if (data.hero < 0 || data.hero >= HeroRoleCatalog.All.Count) return false;
            // Finite is checked first because NaN fails every comparison. Health must be exactly 0
            // when downed and above 0 otherwise.
            if (!Finite(data.playerHealth) || data.playerHealth < 0f || data.playerDowned != (data.playerHealth == 0f)) return false;
            if (data.shards < 0 || data.defeatedEnemies < 0 || data.synergyBursts < 0 || data.damageDealt < 0f ||
                data.lumiDamage < 0f || data.bramDamage < 0f || data.noxDamage < 0f || data.lumiDefense < 0f ||
                data.bramDefense < 0f || data.noxDefense < 0f || data.lumiControl < 0 || data.bramControl < 0 ||
                data.noxControl < 0 || data.runSeconds < 0f || data.route == null || data.route.Length != data.wave || data.route.Length > 5) return false;
            foreach (var r in data.route) if (r < 0 || r >= ExpeditionRoomCatalog.All.Count) return false;
            // Exactly two companions are required, so a checkpoint only reloads when
            // HeroRoleCatalog.All has two entries besides the player's role.
            if (data.route[data.route.Length - 1] != data.room || data.blessings == null ||
                data.companions == null || data.companions.Length != 2) return false;
            // One flag per blessing index catches duplicate blessing ids.
            var ownedBlessings = new bool[BlessingCatalog.All.Count];
            foreach (var blessing in data.blessings)
            {
                if (blessing == null || blessing.id < 0 || blessing.id >= BlessingCatalog.All.Count || ownedBlessings[blessing.id]) return false;
                ownedBlessings[blessing.id] = true;
                var definition = BlessingCatalog.Get((BlessingId)blessing.id);
                if (definition == null || blessing.stacks < 1 || blessing.stacks > definition.MaxStacks) return false;
            }
            // The same duplicate check, applied to companion roles.
            var companionRoles = new bool[HeroRoleCatalog.All.Count];
            foreach (var companion in data.companions)
            {
                if (companion == null || companion.role < 0 || companion.role >= HeroRoleCatalog.All.Count ||
                    companion.role == data.hero || companionRoles[companion.role] ||
                    companion.healthFraction < 0f || companion.healthFraction > 1f) return false;
                companionRoles[companion.role] = true;
            }
            // A downed player needs a version 3 save and a remaining timer in (0,
            // DownedDurationFor(difficulty)]. It also needs revive progress in [0, 1) and at least
            // one companion that is not downed and has health above 0.
            if (data.playerDowned)
            {
                if (data.version < 3 || !Finite(data.playerDownedSeconds) || data.playerDownedSeconds <= 0f ||
                    data.playerDownedSeconds > PlayerHero.DownedDurationFor((ExpeditionDifficultyId)data.difficulty) ||
                    !Finite(data.playerReviveProgress) || data.playerReviveProgress < 0f || data.playerReviveProgress >= 1f) return false;
                var conscious = false;
                foreach (var companion in data.companions) conscious |= !companion.downed && Finite(companion.healthFraction) && companion.healthFraction > 0f;
                if (!conscious) return false;
            }
            return true;
        }

        /// <summary>
        /// Rejects NaN and both infinities.
        /// </summary>
        static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
