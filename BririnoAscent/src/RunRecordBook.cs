/*
 * Keeps personal-best run statistics in the records section of the saved game and reads them back
 * for display. Every static property reads through to SaveGameRepository.Data.records on each
 * access, so it always shows what that save object holds right now. Record folds one finished run
 * into the bests and saves. RecordContributions first picks an MVP role by putting three per-role
 * contributions on one score, then raises any role bests that were beaten and reports whether the
 * MVP's value set a new best. Summary formats the stored bests as one display line.
 */
using System;
using UnityEngine;

namespace Bririno.Ascent
{
    /// <summary>
    /// The role picked as MVP, with its normalised score and its raw value clamped at zero; the
    /// participant fields default to empty, and null also becomes empty.
    /// </summary>
    public readonly struct ContributionMvpResult
    {
        public readonly HeroRoleId Role;
        public readonly float Score;
        public readonly float Value;
        public readonly string ParticipantId;
        public readonly string DisplayName;

        public ContributionMvpResult(HeroRoleId role, float score, float value, string participantId = "", string displayName = "")
        {
            Role = role; Score = score; Value = value;
            ParticipantId = participantId ?? string.Empty;
            DisplayName = displayName ?? string.Empty;
        }
    }

    public static class RunRecordBook
    {
        private static RunRecordSaveData Data => SaveGameRepository.Data.records;
        public static int BestShards => Data.bestShards;
        public static int BestKills => Data.bestKills;
        public static int Clears => Data.clears;
        public static float BestClearSeconds => Data.bestClearSeconds;
        public static ExpeditionDifficultyId HighestClearDifficulty => (ExpeditionDifficultyId)Data.highestDifficulty;
        public static int LastSeed => Data.lastSeed;

        /// <summary>
        /// Lumi maps to damage and Bram to defense; every other role, Nox included, falls through
        /// to control.
        /// </summary>
        public static float BestContribution(HeroRoleId role) => role == HeroRoleId.Lumi
            ? Data.bestLumiDamage
            : role == HeroRoleId.Bram ? Data.bestBramDefense : Data.bestNoxControl;

        /// <summary>
        /// Each raw contribution is divided by its own scale (5000 damage, 500 defense, 20 control)
        /// so the three can be compared. A role whose bit in participantMask (1 Lumi, 2 Bram, 4
        /// Nox) is clear scores -1. For example, 10000 damage, 600 defense and 30 control give 2.0,
        /// 1.2 and 1.5, so Lumi wins. On ties, Bram beats Nox but must strictly beat Lumi, and Nox
        /// must strictly beat both. Lumi is the fallback even when masked out.
        /// </summary>
        public static ContributionMvpResult ResolveContributionMvp(float lumiDamage, float bramDefense, int noxControl, int participantMask = 7)
        {
            float lumiScore = (participantMask & 1) != 0 ? Mathf.Max(0f, lumiDamage) / 5000f : -1f;
            float bramScore = (participantMask & 2) != 0 ? Mathf.Max(0f, bramDefense) / 500f : -1f;
            float noxScore = (participantMask & 4) != 0 ? Mathf.Max(0, noxControl) / 20f : -1f;
            if (bramScore > lumiScore && bramScore >= noxScore)
                return new ContributionMvpResult(HeroRoleId.Bram, bramScore, Mathf.Max(0f, bramDefense));
            if (noxScore > lumiScore && noxScore > bramScore)
                return new ContributionMvpResult(HeroRoleId.Nox, noxScore, Mathf.Max(0, noxControl));
            return new ContributionMvpResult(HeroRoleId.Lumi, lumiScore, Mathf.Max(0f, lumiDamage));
        }

        public static bool RecordContributions(float lumiDamage, float bramDefense, int noxControl, bool saveImmediately = true, int participantMask = 7)
        {
            var mvp = ResolveContributionMvp(lumiDamage, bramDefense, noxControl, participantMask);
            // prior is read before the bests below are raised, so the return value compares
            // against the best from before this run. The three bests are raised whatever
            // participantMask says.
            float prior = BestContribution(mvp.Role); bool changed = false;
            if (lumiDamage > Data.bestLumiDamage) { Data.bestLumiDamage = lumiDamage; changed = true; }
            if (bramDefense > Data.bestBramDefense) { Data.bestBramDefense = bramDefense; changed = true; }
            if (noxControl > Data.bestNoxControl) { Data.bestNoxControl = noxControl; changed = true; }
            if (changed && saveImmediately) SaveGameRepository.Save();
            // The 0.01 margin keeps an equal value, or float noise, from counting as a new record.
            return mvp.Value > prior + 0.01f;
        }

        public static void Record(int shards, int kills, float seconds, bool cleared, ExpeditionDifficultyId difficulty, int seed)
        {
            // The last seed is clamped to at least 0 and stored on every call, and changed is set
            // here unconditionally, so every Record call ends in a save.
            var r = Data; bool changed = false; r.lastSeed = Mathf.Max(0, seed); changed = true;
            if (shards > r.bestShards) { r.bestShards = shards; changed = true; }
            if (kills > r.bestKills) { r.bestKills = kills; changed = true; }
            if (cleared)
            {
                r.clears++;
                // A stored time of 0 or less means no clear has been recorded yet, so the first
                // clear always sets it.
                if (r.bestClearSeconds <= 0f || seconds < r.bestClearSeconds) r.bestClearSeconds = Mathf.Max(0f, seconds);
                // Difficulty is compared by its integer enum value, so the highest value cleared
                // is kept.
                if ((int)difficulty > r.highestDifficulty) r.highestDifficulty = (int)difficulty;
                changed = true;
            }
            if (changed) SaveGameRepository.Save();
        }

        /// <summary>
        /// A dash stands in for the time when no clear time is stored, and for the peak when there
        /// are no clears. The peak name comes from the catalog entry's display name, in upper case.
        /// </summary>
        public static string Summary()
        {
            string clear = BestClearSeconds > 0f ? $"{BestClearSeconds:0.0}s" : "—";
            string peak = Clears > 0 ? ExpeditionDifficultyCatalog.Get(HighestClearDifficulty).DisplayName.ToUpper() : "—";
            return $"BEST  SHARDS {BestShards} · KILLS {BestKills} · CLEAR {Clears} · FAST {clear} · PEAK {peak}";
        }
    }
}
