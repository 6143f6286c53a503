/*
 * Holds the fixed stat sheets for the three playable heroes and hands them out by id. The
 * definitions are built once in a static array and shared, so Get returns the same object each
 * time and any change made to it, including the lazily loaded model prefab, is seen by every
 * caller.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Bririno.Ascent
{
    /// <summary>
    /// Serializable so Unity can store and show a definition in serialized fields; the catalog
    /// entries themselves are built in code.
    /// </summary>
    [System.Serializable]
    public class HeroRoleDefinition
    {
        public HeroRoleId Id;
        public string DisplayName;
        [TextArea] public string CombatFantasy;
        public string SkillName;
        [TextArea] public string SkillDescription;
        public Color AccentColor;
        public float MaxHealth;
        public float BaseDamage;
        public float MoveSpeed;
        public float AttackRange;
        public float AttackCooldown;
        public float DashDistance;
        public float DashCooldown;
        public float SkillCooldown;
        /// <summary>
        /// Left unset in the catalog entries; Get fills it from Resources on the first request.
        /// </summary>
        public GameObject CharacterModelPrefab;

        /// <summary>
        /// Returns Hangul skill names for the three catalogued ids and falls back to SkillName for
        /// any other id.
        /// </summary>
        public string KoreanSkillName => Id switch
        {
            HeroRoleId.Lumi => "월광 난무",
            HeroRoleId.Bram => "수호 파동",
            HeroRoleId.Nox => "균열 룬",
            _ => SkillName
        };
    }

    public static class HeroRoleCatalog
    {
        /// <summary>
        /// Order matters: Get indexes this array by the enum's numeric value, so each entry must
        /// sit at the position that matches its Id.
        /// </summary>
        public static readonly IReadOnlyList<HeroRoleDefinition> All = new[]
        {
            new HeroRoleDefinition
            {
                Id = HeroRoleId.Lumi, DisplayName = "Lumi",
                CombatFantasy = "민첩한 근접 전사. 빠른 연속 공격과 대시로 균열을 누빈다.",
                SkillName = "Moonfall", SkillDescription = "주변을 난무해 콤보에 비례한 광역 피해를 준다.",
                AccentColor = new Color(0.25f, 0.9f, 1f), MaxHealth = 100f, BaseDamage = 30f,
                MoveSpeed = 6.5f, AttackRange = 4.2f, AttackCooldown = .38f,
                DashDistance = 4.2f, DashCooldown = 1.6f, SkillCooldown = 4f
            },
            new HeroRoleDefinition
            {
                Id = HeroRoleId.Bram, DisplayName = "Bram",
                CombatFantasy = "방패를 든 수호자. 높은 체력으로 전열을 유지한다.",
                SkillName = "Aegis Pulse", SkillDescription = "적을 밀쳐내고 잠시 받는 피해를 줄인다.",
                AccentColor = new Color(.95f, .63f, .2f), MaxHealth = 155f, BaseDamage = 38f,
                MoveSpeed = 5.1f, AttackRange = 4.5f, AttackCooldown = .62f, DashDistance = 3.1f,
                DashCooldown = 2.4f, SkillCooldown = 5f
            },
            new HeroRoleDefinition
            {
                Id = HeroRoleId.Nox, DisplayName = "Nox",
                CombatFantasy = "룬을 다루는 제어자. 긴 사거리로 안전하게 균열을 제압한다.",
                SkillName = "Rift Rune", SkillDescription = "가장 가까운 적에게 강력한 룬 투사체를 발사한다.",
                AccentColor = new Color(.77f, .38f, 1f), MaxHealth = 82f, BaseDamage = 25f,
                MoveSpeed = 5.8f, AttackRange = 7.2f, AttackCooldown = .52f, DashDistance = 3.6f,
                DashCooldown = 2f, SkillCooldown = 3f
            }
        };

        public static HeroRoleDefinition Get(HeroRoleId id)
        {
            // An id whose value is outside 0 to 2 throws an index exception rather than returning
            // null.
            var definition = All[(int)id];
            // The loaded prefab is cached on the shared definition. If nothing exists at
            // Characters/ plus the display name, e.g. Characters/Lumi, the field stays null and
            // the next call loads again.
            if (definition.CharacterModelPrefab == null)
                definition.CharacterModelPrefab = Resources.Load<GameObject>($"Characters/{definition.DisplayName}");
            return definition;
        }
    }
}
