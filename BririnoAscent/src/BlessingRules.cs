/*
 * Defines the blessing catalog and rolls random blessing offers for a hero role. Each
 * BlessingDefinition is a plain serializable record that supplies a rarity colour and a card label
 * from its own fields. BlessingCatalog holds the fixed list, lookups by id, and the offer roll.
 * The offer roll filters the list by role, by remaining stacks and optionally by MetaProgression
 * unlock state, then draws by rarity weight without replacement.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Bririno.Ascent
{
    [Serializable]
    public sealed class BlessingDefinition
    {
        public BlessingId Id;
        public string DisplayName;
        public string Description;
        public BlessingRarity Rarity;
        public int MaxStacks;
        /// <summary>
        /// Null means the blessing is offered to every role; otherwise only the matching role
        /// passes IsCompatible.
        /// </summary>
        public HeroRoleId? RequiredRole;

        public bool IsCompatible(HeroRoleId role) => !RequiredRole.HasValue || RequiredRole.Value == role;
        public Color RarityColor => Rarity == BlessingRarity.Epic ? new Color(.72f, .30f, 1f) : Rarity == BlessingRarity.Rare ? new Color(.18f, .58f, .92f) : new Color(.28f, .62f, .48f);
        /// <summary>
        /// Shows the stack count the player would reach by taking this blessing, not the count they
        /// already hold. For example, ownedStacks 1 with MaxStacks 3 prints "2/3". The first line
        /// is a localized rarity word chosen by the same Epic, Rare, else-Common split as
        /// RarityColor.
        /// </summary>
        public string Label(int ownedStacks) => $"{(Rarity == BlessingRarity.Epic ? "영웅" : Rarity == BlessingRarity.Rare ? "희귀" : "일반")}\n{BlessingCatalog.KoreanName(Id)}  ·  {ownedStacks + 1}/{MaxStacks}중첩\n\n{Description}";
    }

    public static class BlessingCatalog
    {
        /// <summary>
        /// Sixteen entries: four with no required role, and four each restricted to Lumi, Bram and
        /// Nox. Every Common entry stacks to 3, every Rare to 2 and every Epic to 1.
        /// </summary>
        public static readonly IReadOnlyList<BlessingDefinition> All = new[]
        {
            New(BlessingId.RiftEdge, "Rift Edge", "모든 공격 피해 +20%", BlessingRarity.Common, 3),
            New(BlessingId.Windstep, "Windstep", "이동 속도 +0.8, 대시 재사용 -8%", BlessingRarity.Common, 3),
            New(BlessingId.VitalWeave, "Vital Weave", "최대 체력 +25, 현재 체력 +25(다운 중 제외)", BlessingRarity.Common, 3),
            New(BlessingId.ResonantCore, "Resonant Core", "역할 스킬 재사용 -15%", BlessingRarity.Rare, 2),
            New(BlessingId.TwinEdge, "Twin Edge", "Lumi 콤보 단계당 피해 보너스 +8%", BlessingRarity.Common, 3, HeroRoleId.Lumi),
            New(BlessingId.MoonVeil, "Moon Veil", "Lumi 콤보 유지 시간 +0.35초", BlessingRarity.Rare, 2, HeroRoleId.Lumi),
            New(BlessingId.RiftStep, "Rift Step", "Lumi 대시 재사용 추가 -14%", BlessingRarity.Rare, 2, HeroRoleId.Lumi),
            New(BlessingId.MoonfallCrown, "Moonfall Crown", "월광 난무 피해 +30%", BlessingRarity.Epic, 1, HeroRoleId.Lumi),
            New(BlessingId.ShieldBash, "Shield Bash", "Bram 밀쳐내기 위력 +35%", BlessingRarity.Common, 3, HeroRoleId.Bram),
            New(BlessingId.IronMarch, "Iron March", "Bram 방어 지속시간 +0.5초", BlessingRarity.Rare, 2, HeroRoleId.Bram),
            New(BlessingId.Fortify, "Fortify", "Bram 방어 중 받는 피해 추가 감소", BlessingRarity.Rare, 2, HeroRoleId.Bram),
            New(BlessingId.AegisCovenant, "Aegis Covenant", "파티 공유 보호막 지속시간 +1.2초", BlessingRarity.Epic, 1, HeroRoleId.Bram),
            New(BlessingId.RuneFocus, "Rune Focus", "Nox 강화 룬 피해 배율 +0.3", BlessingRarity.Common, 3, HeroRoleId.Nox),
            New(BlessingId.PhaseWalk, "Phase Walk", "Nox 룬 투사체 속도 +3", BlessingRarity.Rare, 2, HeroRoleId.Nox),
            New(BlessingId.ManaVeil, "Mana Veil", "Nox 자동 조준 사거리 +1.5", BlessingRarity.Rare, 2, HeroRoleId.Nox),
            New(BlessingId.VoidScript, "Void Script", "균열 룬이 3방향으로 분열", BlessingRarity.Epic, 1, HeroRoleId.Nox)
        };

        private static BlessingDefinition New(BlessingId id, string name, string description, BlessingRarity rarity, int maxStacks, HeroRoleId? role = null)
            => new() { Id = id, DisplayName = name, Description = description, Rarity = rarity, MaxStacks = maxStacks, RequiredRole = role };
        /// <summary>
        /// Linear scan over All. Returns null when no entry has the id, so callers must check.
        /// </summary>
        public static BlessingDefinition Get(BlessingId id)
        {
            foreach (var b in All) if (b.Id == id) return b;
            return null;
        }
        public static string KoreanName(BlessingId id)
        {
            // The default arm covers ids without a listed name. It falls back to the English
            // DisplayName, or to an empty string when the id is not in All.
            return id switch
            {
                BlessingId.RiftEdge => "균열 칼날",
                BlessingId.Windstep => "바람걸음",
                BlessingId.VitalWeave => "생명 직조",
                BlessingId.ResonantCore => "공명 핵",
                BlessingId.TwinEdge => "쌍날",
                BlessingId.MoonVeil => "달빛 장막",
                BlessingId.RiftStep => "균열 걸음",
                BlessingId.MoonfallCrown => "낙월의 왕관",
                BlessingId.ShieldBash => "방패 강타",
                BlessingId.IronMarch => "강철 행군",
                BlessingId.Fortify => "방벽 강화",
                BlessingId.AegisCovenant => "수호 맹약",
                BlessingId.RuneFocus => "룬 집중",
                BlessingId.PhaseWalk => "위상 걸음",
                BlessingId.ManaVeil => "마나 장막",
                BlessingId.VoidScript => "공허 문양",
                _ => Get(id)?.DisplayName ?? string.Empty
            };
        }
        public static string KoreanVoteName(BlessingId id) => KoreanName(id);

        /// <summary>
        /// Player-facing roll that also requires MetaProgression to report the blessing as unlocked
        /// for this role.
        /// </summary>
        public static BlessingDefinition[] RollOffers(
            HeroRoleId role,
            IReadOnlyDictionary<BlessingId, int> owned,
            int count,
            System.Random random)
            => RollOffers(role, owned, count, random, requireMetaUnlock: true);

        /// <summary>
        /// Same roll without the unlock check, so every compatible, non-maxed blessing is eligible.
        /// </summary>
        public static BlessingDefinition[] RollNetworkOffers(
            HeroRoleId role,
            IReadOnlyDictionary<BlessingId, int> owned,
            int count,
            System.Random random)
            => RollOffers(role, owned, count, random, requireMetaUnlock: false);

        private static BlessingDefinition[] RollOffers(
            HeroRoleId role,
            IReadOnlyDictionary<BlessingId, int> owned,
            int count,
            System.Random random,
            bool requireMetaUnlock)
        {
            var deck = new List<BlessingDefinition>();
            foreach (var d in All)
            {
                // An id missing from owned leaves stacks at 0, so unowned blessings are eligible.
                // The owned dictionary itself must be non-null.
                owned.TryGetValue(d.Id, out var stacks);
                if ((!requireMetaUnlock || MetaProgression.IsBlessingUnlocked(d, role)) && d.IsCompatible(role) && stacks < d.MaxStacks)
                    deck.Add(d);
            }

            // Returns at most count offers and fewer when the deck runs dry. A count of zero or
            // less returns an empty array. Chosen entries are removed, so no offer repeats within
            // one roll.
            var results = new List<BlessingDefinition>();
            while (results.Count < count && deck.Count > 0)
            {
                var totalWeight = 0f;
                foreach (var candidate in deck) totalWeight += Weight(candidate.Rarity);
                // Weighted pick. With one Common, one Rare and one Epic left, the total is 1.0. A
                // needle of 0.6 becomes 0.05 after the Common and -0.29 after the Rare, so the
                // Rare is picked.
                var needle = (float)random.NextDouble() * totalWeight;
                // If float rounding leaves the needle above zero after the whole loop, the first
                // deck entry is taken.
                var selected = 0;
                for (var index = 0; index < deck.Count; index++)
                {
                    needle -= Weight(deck[index].Rarity);
                    if (needle <= 0f)
                    {
                        selected = index;
                        break;
                    }
                }
                results.Add(deck[selected]);
                deck.RemoveAt(selected);
            }

            return results.ToArray();
        }

        /// <summary>
        /// Relative weights, not probabilities. They are normalized by the running total in
        /// RollOffers, so an Epic's odds depend on what else remains in the deck.
        /// </summary>
        private static float Weight(BlessingRarity rarity) => rarity == BlessingRarity.Epic ? .11f : rarity == BlessingRarity.Rare ? .34f : .55f;
    }
}
