/*
 * Holds one party member's result-screen data, fixed at construction. Stats are floored at zero,
 * and the display name is trimmed, stripped of angle brackets and line breaks, and cut to 18 text
 * elements. A missing participant id is built from the role and name.
 */
using System.Globalization;
using UnityEngine;
namespace Bririno.Ascent
{
    public readonly struct ResultPartyMemberSnapshot
    {
        public readonly HeroRoleId Role;
        public readonly IxdetraCosmeticId Cosmetic;
        public readonly string ParticipantId;
        public readonly string DisplayName;
        public readonly bool IsDowned;
        public readonly bool IsParticipant;
        public readonly float Damage;
        public readonly float Defense;
        public readonly int Control;

        public ResultPartyMemberSnapshot(HeroRoleId role, IxdetraCosmeticId cosmetic, string displayName, bool isDowned, bool isParticipant, string participantId = "", float damage = 0f, float defense = 0f, int control = 0)
        {
            Role = role;
            Cosmetic = cosmetic;
            // The fallback id uses the raw displayName, before trimming or stripping, so it can
            // differ from the stored DisplayName.
            ParticipantId = string.IsNullOrWhiteSpace(participantId) ? $"{role}:{displayName}" : participantId;
            DisplayName = Sanitize(displayName, role);
            IsDowned = isDowned;
            IsParticipant = isParticipant;
            Damage = Mathf.Max(0f, damage);
            Defense = Mathf.Max(0f, defense);
            Control = Mathf.Max(0, control);
        }

        /// <summary>
        /// Scales the one stat tied to the role: Lumi with 2500 damage gives 0.5, Bram uses
        /// Defense/500, and any other role uses Control/20. The result is not clamped, so it can
        /// pass 1.
        /// </summary>
        public float NormalizedContribution => Role switch
        {
            HeroRoleId.Lumi => Damage / 5000f,
            HeroRoleId.Bram => Defense / 500f,
            _ => Control / 20f,
        };

        static string Sanitize(string value, HeroRoleId role)
        {
            value = string.IsNullOrWhiteSpace(value) ? HeroRoleCatalog.Get(role).DisplayName : value.Trim();
            value = value.Replace("<", string.Empty).Replace(">", string.Empty)
                .Replace("\n", " ").Replace("\r", " ");
            // Counting text elements keeps a surrogate pair or combining sequence from being split
            // at the 18-element cut.
            StringInfo info=new StringInfo(value);
            return info.LengthInTextElements <= 18 ? value : info.SubstringByTextElements(0, 18);
        }
    }
}
