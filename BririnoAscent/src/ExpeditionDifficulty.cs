/*
 * Defines the three difficulty levels as a fixed table of tuning values and display colours, with
 * a lookup by id and a Korean label for each level.
 */
using UnityEngine;

namespace Bririno.Ascent
{
    [System.Serializable]
    public sealed class ExpeditionDifficultyDefinition
    {
        public ExpeditionDifficultyId Id;
        public string DisplayName;
        public string Description;
        public float EnemyPower;
        /// <summary>
        /// This value may be negative, as it is on Story.
        /// </summary>
        public int ExtraEnemies;
        public int WaveOneElites;
        public int WaveTwoElites;
        public float RewardMultiplier;
        public float ObjectivePressure;
        public int ExtraBossMinions;
        public Color Color;
    }

    public static class ExpeditionDifficultyCatalog
    {
        /// <summary>
        /// Entries are indexed by the id's integer value, so their order must match
        /// ExpeditionDifficultyId. Checkpoint validation also uses All.Length as the upper bound
        /// for difficulty.
        /// </summary>
        public static readonly ExpeditionDifficultyDefinition[] All =
        {
            new ExpeditionDifficultyDefinition
            {
                Id = ExpeditionDifficultyId.Story, DisplayName = "Story",
                Description = "전투 학습 · 낮은 압박", EnemyPower = .82f,
                ExtraEnemies = -1, WaveOneElites = 0, WaveTwoElites = 1,
                RewardMultiplier = .85f, ObjectivePressure = .70f,
                ExtraBossMinions = 0, Color = new Color(.28f, .72f, .58f)
            },
            new ExpeditionDifficultyDefinition
            {
                Id = ExpeditionDifficultyId.Standard, DisplayName = "Standard",
                Description = "기본 원정 · 균형 난이도", EnemyPower = 1f,
                ExtraEnemies = 0, WaveOneElites = 1, WaveTwoElites = 3,
                RewardMultiplier = 1f, ObjectivePressure = 1f,
                ExtraBossMinions = 0, Color = new Color(.24f, .58f, .90f)
            },
            new ExpeditionDifficultyDefinition
            {
                Id = ExpeditionDifficultyId.Ascendant, DisplayName = "Ascendant",
                Description = "고위험 · 높은 보상", EnemyPower = 1.32f,
                ExtraEnemies = 2, WaveOneElites = 2, WaveTwoElites = 4,
                RewardMultiplier = 1.5f, ObjectivePressure = 1.35f,
                ExtraBossMinions = 1, Color = new Color(.82f, .30f, 1f)
            }
        };

        public static ExpeditionDifficultyDefinition Get(ExpeditionDifficultyId id)
        {
            // Out-of-range ids clamp to the nearest entry, so -1 gives Story and 5 gives
            // Ascendant, and no id indexes outside the array.
            return All[Mathf.Clamp((int)id, 0, All.Length - 1)];
        }
        public static string KoreanName(ExpeditionDifficultyId id)
        {
            switch (id)
            {
                case ExpeditionDifficultyId.Story: return "스토리";
                case ExpeditionDifficultyId.Standard: return "표준";
                case ExpeditionDifficultyId.Ascendant: return "승천자";
            }
            // Ids outside the three cases fall back to the Standard label.
            return "표준";
        }
    }
}
