/*
 * Holds the fixed list of achievement tokens and turns run results into earned achievements.
 * `Earn` merges the new ids into the saved list, normalises the result with
 * `PlatformAchievementCatalog.Normalize`, and saves only when that list changed. It then passes
 * the whole saved list to `TrySynchronize`, which unlocks each achievement on the current platform
 * and records a status line and pending count in static state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bririno.Ascent
{
    /// <summary>
    /// Pairs an achievement's platform id token with its English and Korean display names.
    /// </summary>
    public readonly struct PlatformAchievementDefinition
    {
        public readonly string Id;
        public readonly string EnglishName;
        public readonly string KoreanName;
        public PlatformAchievementDefinition(string id, string englishName, string koreanName)
        {
            Id = id;
            EnglishName = englishName;
            KoreanName = koreanName;
        }
    }

    /// <summary>
    /// Single source of truth for achievement API tokens and separate store copy.
    /// </summary>
    public static class PlatformAchievementCatalog
    {
        public const string FirstExpedition = "FIRST_EXPEDITION";
        public const string RiftPurified = "RIFT_PURIFIED";
        public const string LumiClear = "CLEAR_LUMI";
        public const string BramClear = "CLEAR_BRAM";
        public const string NoxClear = "CLEAR_NOX";
        public const string AscendantClear = "ASCENDANT_CLEAR";

        /// <summary>
        /// Only Lumi, Bram and Nox have clear achievements; any other role value throws instead of
        /// returning a token.
        /// </summary>
        public static string RoleClear(HeroRoleId role) =>
            role switch
            {
                HeroRoleId.Lumi => LumiClear,
                HeroRoleId.Bram => BramClear,
                HeroRoleId.Nox => NoxClear,
                _ => throw new ArgumentOutOfRangeException(
                    nameof(role), role,
                    "Unknown hero role cannot unlock a Steam achievement.")
            };

        public static readonly PlatformAchievementDefinition[] All =
        {
            new(FirstExpedition, "First Ascent", "첫 번째 등반"),
            new(RiftPurified, "Rift Purified", "균열 정화"),
            new(LumiClear, "Lumi Ascendant", "루미의 승천"),
            new(BramClear, "Bram Ascendant", "브람의 승천"),
            new(NoxClear, "Nox Ascendant", "녹스의 승천"),
            new(AscendantClear, "Beyond the Mask", "가면 너머로")
        };

        /// <summary>
        /// The match is exact and case-sensitive, so `clear_lumi` or a null id is unknown.
        /// </summary>
        public static bool IsKnown(string id)
        {
            foreach (PlatformAchievementDefinition definition in All)
            {
                if (StringComparer.Ordinal.Equals(definition.Id, id))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Drops unknown and repeated ids, then sorts them ordinally. For example, `CLEAR_NOX,
        /// bogus, CLEAR_NOX, FIRST_EXPEDITION` becomes `CLEAR_NOX, FIRST_EXPEDITION`. A null input
        /// gives an empty array.
        /// </summary>
        public static string[] Normalize(IEnumerable<string> ids)
        {
            List<string> result = new();
            HashSet<string> seen = new(StringComparer.Ordinal);
            if (ids != null)
            {
                foreach (string id in ids)
                {
                    if (IsKnown(id) && seen.Add(id))
                    {
                        result.Add(id);
                    }
                }
            }

            result.Sort(StringComparer.Ordinal);
            return result.ToArray();
        }
    }

    public static class PlatformAchievementProgress
    {
        public static int LastPendingCount { get; private set; }
        public static string LastStatus { get; private set; } = "ACHIEVEMENTS NOT SYNCHRONIZED";

        /// <summary>
        /// Every finished run earns the first expedition. A clear also earns the rift, the role's
        /// clear and, on Ascendant difficulty, the Ascendant clear.
        /// </summary>
        public static void RecordRun(
            HeroRoleId role, bool cleared, ExpeditionDifficultyId difficulty)
        {
            List<string> earned = new() { PlatformAchievementCatalog.FirstExpedition };
            if (cleared)
            {
                earned.Add(PlatformAchievementCatalog.RiftPurified);
                earned.Add(PlatformAchievementCatalog.RoleClear(role));
                if (difficulty == ExpeditionDifficultyId.Ascendant)
                {
                    earned.Add(PlatformAchievementCatalog.AscendantClear);
                }
            }

            Earn(earned);
        }

        public static void Earn(IEnumerable<string> achievementIds)
        {
            List<string> combined = new(
                SaveGameRepository.Data.earnedAchievementIds ?? Array.Empty<string>());
            if (achievementIds != null)
            {
                combined.AddRange(achievementIds);
            }

            string[] normalized = PlatformAchievementCatalog.Normalize(combined);
            // A null saved list counts as changed even when nothing was earned (an int compared
            // with a null `int?` is unequal), so an empty array gets written. The element loop
            // runs only when the lengths match, so its indexing stays in range.
            bool changed = normalized.Length !=
                SaveGameRepository.Data.earnedAchievementIds?.Length;
            if (!changed)
            {
                for (int index = 0; index < normalized.Length; index++)
                {
                    if (normalized[index] != SaveGameRepository.Data.earnedAchievementIds[index])
                    {
                        changed = true;
                        break;
                    }
                }
            }

            // The normalised list is stored on every call, but it is written to disk only when it
            // differs.
            SaveGameRepository.Data.earnedAchievementIds = normalized;
            if (changed)
            {
                SaveGameRepository.Save();
            }

            // Synchronisation runs even when nothing new was earned, which retries achievements
            // left pending by earlier failures; its result is not checked here.
            SynchronizeEarned();
        }

        public static bool SynchronizeEarned()
        {
            return TrySynchronize(
                PlatformServices.Current,
                SaveGameRepository.Data.earnedAchievementIds,
                out _);
        }

        /// <summary>
        /// An empty list counts as already synchronised. A missing, uninitialised or
        /// achievement-less platform leaves everything pending.
        /// </summary>
        public static bool TrySynchronize(
            IPlatformService platform,
            IEnumerable<string> achievementIds,
            out int pendingCount)
        {
            string[] normalized = PlatformAchievementCatalog.Normalize(achievementIds);
            pendingCount = normalized.Length;
            if (normalized.Length == 0)
            {
                LastPendingCount = 0;
                LastStatus = "ACHIEVEMENTS CURRENT";
                return true;
            }
            if (platform == null || !platform.IsInitialized
                || (platform.Capabilities & PlatformCapability.Achievements) == 0)
            {
                LastPendingCount = pendingCount;
                LastStatus = $"ACHIEVEMENTS PENDING · {pendingCount}";
                return false;
            }

            foreach (string id in normalized)
            {
                // The first failed unlock stops the loop. The reported pending count stays at the
                // full list size, not the number still left.
                if (!platform.UnlockAchievement(id))
                {
                    LastPendingCount = pendingCount;
                    LastStatus = $"ACHIEVEMENTS PENDING · {pendingCount}";
                    return false;
                }
            }

            // Platforms with a batch interface must also commit the unlocks; platforms without it
            // count as done once every unlock succeeded.
            if (platform is IPlatformAchievementBatchService batch &&
                !batch.StoreAchievementChanges())
            {
                LastPendingCount = pendingCount;
                LastStatus = $"ACHIEVEMENTS STORE RETRY · {pendingCount}";
                return false;
            }

            pendingCount = 0;
            LastPendingCount = 0;
            LastStatus = $"ACHIEVEMENTS SYNCHRONIZED · {normalized.Length}";
            return true;
        }
    }
}
