/*
 * Supplies per-item data that CharacterEquipmentSlots reads when wiring weapon tips and LOD
 * membership: an explicit tip transform, or else a tip found by name, plus a flag for the farthest
 * LOD.
 */
using UnityEngine;

namespace Bririno.Ascent
{
    /// <summary>Metadata for a replaceable equipment/VFX child; the parent CharacterEquipmentSlots decides where the child is attached.</summary>
    public sealed class CharacterEquipmentItem : MonoBehaviour
    {
        [SerializeField] private Transform weaponTip;
        [SerializeField] private bool visibleInDistantLod = true;
        public Transform WeaponTip => weaponTip != null ? weaponTip : FindNamedTip(transform);
        public bool VisibleInDistantLod => visibleInDistantLod;
        private static Transform FindNamedTip(Transform root)
        {
            // The search includes the root itself and inactive descendants, and the name match
            // ignores case. The first match found wins, and null means the item has no tip.
            foreach (Transform child in root.GetComponentsInChildren<Transform>(true))
                if (child.name.Contains("Weapon Tip", System.StringComparison.OrdinalIgnoreCase)) return child;
            return null;
        }
    }
}
