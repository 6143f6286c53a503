/*
 * Holds a fixed, static table of presentation and tuning data for the five rooms of an expedition
 * route. Each definition carries display text, a color, and numbers for an enemy-count offset, an
 * elite bonus, a shard reward and an entry-healing fraction. RouteLabel builds its text from
 * KoreanName plus the description and risk lines.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Bririno.Ascent
{
    /// <summary>Presentation descriptor for a route room.</summary>
    public sealed class ExpeditionRoomDefinition
    {
        public ExpeditionRoomType Type;
        public string DisplayName;
        public string Description;
        public string Risk;
        public Color Color;
        public int EnemyCountModifier;
        public int EliteBonus;
        public int CompletionShards;
        /// <summary>
        /// A fraction of party health; Moonwell uses .35, which matches its "35%" description.
        /// </summary>
        public float EntryHealing;
        public string RouteLabel => $"{ExpeditionRoomCatalog.KoreanName(Type)}\n{Description}\n\n{Risk}";
    }

    /// <summary>Five-room expedition route.</summary>
    public static class ExpeditionRoomCatalog
    {
        public const int TotalRooms = 5;
        /// <summary>
        /// Entries are listed as Combat, Recovery, Elite, Treasure, Boss, and Get relies on this
        /// order matching the enum's integer values.
        /// </summary>
        public static readonly IReadOnlyList<ExpeditionRoomDefinition> All = new[]
        {
            New(ExpeditionRoomType.Combat, "Rift Clash", "균형 잡힌 전투와 봉인 목표", "보통 위험 · 파편 +5", new(.20f,.58f,.88f), 0, 0, 5, 0),
            New(ExpeditionRoomType.Recovery, "Moonwell", "진입 시 파티 체력 35% 회복", "적 감소 · 파편 +3", new(.20f,.82f,.62f), -2, 0, 3, .35f),
            New(ExpeditionRoomType.Elite, "Ascendant Trial", "강화 개체가 지키는 고위험 방", "높은 위험 · 파편 +18", new(1f,.38f,.20f), -1, 2, 18, 0),
            New(ExpeditionRoomType.Treasure, "Shard Vault", "균열 봉인 뒤 대량의 파편 획득", "기습 주의 · 파편 +28", new(1f,.72f,.20f), -1, 0, 28, 0),
            New(ExpeditionRoomType.Boss, "Swarm Throne", "군체 심장과의 최종 결전", "보스 · 균열 정화", new(1f,.16f,.42f), 0, 0, 0, 0),
        };
        /// <summary>
        /// An index outside the array throws instead of falling back.
        /// </summary>
        public static ExpeditionRoomDefinition Get(ExpeditionRoomType type) => All[(int)type];
        /// <summary>
        /// The discard arm returns the boss name, so Boss and any unlisted value share it.
        /// </summary>
        public static string KoreanName(ExpeditionRoomType type) => type switch {
            ExpeditionRoomType.Combat => "균열 격돌",
            ExpeditionRoomType.Recovery => "달샘",
            ExpeditionRoomType.Elite => "승천자의 시험",
            ExpeditionRoomType.Treasure => "파편 금고",
            _ => "군체 왕좌",
        };
        private static ExpeditionRoomDefinition New(ExpeditionRoomType type, string name, string description, string risk, Color color, int enemies, int elites, int shards, float healing) => new() {
            Type=type, DisplayName=name, Description=description, Risk=risk, Color=color, EnemyCountModifier=enemies, EliteBonus=elites, CompletionShards=shards, EntryHealing=healing };
    }
}
