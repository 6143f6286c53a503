/*
 * Builds four equipment slots under anchors taken from a CharacterModelProfile and fills each one
 * from an optional prefab in Resources. Configure is the single entry point, and its steps run in
 * a fixed order. First it destroys the earlier spawned items and finds or creates the slots. Then
 * it loads prefabs, counts embedded equipment renderers that sit outside the slots, rebinds weapon
 * tips and adds spawned renderers to the LODGroup. ContractReady then checks that every slot
 * exists and that at least one external item or two embedded pieces were found.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Bririno.Ascent
{
    /// <summary>
    /// Stable local attach points for replaceable mask, weapon, and ornament meshes.
    /// Embedded equipment geometry is counted as a fallback; external equipment is
    /// optional and loaded by slot when present.
    /// </summary>
    public sealed class CharacterEquipmentSlots : MonoBehaviour
    {
        private Transform maskSlot;
        private Transform leftWeaponSlot;
        private Transform rightWeaponSlot;
        private Transform backOrnamentSlot;
        private CharacterModelProfile profile;
        private readonly List<SpawnedEquipment> spawned = new List<SpawnedEquipment>();

        public int ExternalEquipmentCount => spawned.Count;
        public int EmbeddedEquipmentCount { get; private set; }
        public bool UsesExternalEquipment => ExternalEquipmentCount > 0;
        /// <summary>
        /// A missing anchor leaves ContractReady false. For example, with no external prefabs and a
        /// single embedded renderer named like a blade, the count is 1 and the result is false.
        /// </summary>
        public bool ContractReady => profile != null && maskSlot != null && leftWeaponSlot != null &&
                                     rightWeaponSlot != null && backOrnamentSlot != null &&
                                     (ExternalEquipmentCount > 0 || EmbeddedEquipmentCount >= 2);

        /// <summary>
        /// The profile is dereferenced at once, so a null modelProfile throws. Calling this again
        /// replaces the earlier spawned items and reuses the slots.
        /// </summary>
        public void Configure(HeroRoleDefinition role, CharacterModelProfile modelProfile)
        {
            profile = modelProfile;
            ClearSpawned();
            maskSlot = EnsureSlot("Mask Equipment Slot", profile.HeadAnchor);
            leftWeaponSlot = EnsureSlot("Left Weapon Equipment Slot", profile.LeftHandSocket);
            rightWeaponSlot = EnsureSlot("Right Weapon Equipment Slot", profile.RightHandSocket);
            backOrnamentSlot = EnsureSlot("Back Ornament Equipment Slot", profile.CenterVfxAnchor);

            TryLoad(role, CharacterEquipmentSlotType.Mask, maskSlot, "Mask");
            TryLoad(role, CharacterEquipmentSlotType.LeftWeapon, leftWeaponSlot, "LeftWeapon");
            TryLoad(role, CharacterEquipmentSlotType.RightWeapon, rightWeaponSlot, "RightWeapon");
            TryLoad(role, CharacterEquipmentSlotType.BackOrnament, backOrnamentSlot, "BackOrnament");
            // Counting runs after loading because renderers under any slot are skipped, so the
            // spawned items are not counted as embedded geometry.
            EmbeddedEquipmentCount = CountEmbeddedEquipment();
            BindExternalWeaponTips();
            RegisterExternalRenderersWithLods();
        }

        private void TryLoad(HeroRoleDefinition role, CharacterEquipmentSlotType type, Transform slot, string assetName)
        {
            if (slot == null) return;
            // For example, a role named Hero loads the prefab at
            // Characters/Equipment/Hero/LeftWeapon.
            GameObject prefab = Resources.Load<GameObject>("Characters/Equipment/" + role.DisplayName + "/" + assetName);
            if (prefab == null) return;
            GameObject instance = Instantiate(prefab, slot, false);
            instance.name = role.DisplayName + " " + type + " (Replaceable)";
            // Zeroing the local pose discards the prefab root's own offset, so the item sits
            // exactly on the slot.
            instance.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
            // Metadata is null when the prefab has no CharacterEquipmentItem. Later steps then
            // treat the item as having no tip and as visible at a distance.
            spawned.Add(new SpawnedEquipment(type, instance, instance.GetComponent<CharacterEquipmentItem>()));
        }

        private void BindExternalWeaponTips()
        {
            // The profile's current tips are the defaults, so a side with no spawned weapon, or
            // with a weapon that has no tip, keeps its tip.
            Transform leftTip = profile.LeftWeaponTip, rightTip = profile.RightWeaponTip;
            foreach (SpawnedEquipment item in spawned)
            {
                Transform tip = item.Metadata != null ? item.Metadata.WeaponTip : null;
                if (tip == null) continue;
                if (item.Type == CharacterEquipmentSlotType.LeftWeapon) leftTip = tip;
                if (item.Type == CharacterEquipmentSlotType.RightWeapon) rightTip = tip;
            }
            profile.AssignWeaponTips(leftTip, rightTip);
        }

        private void RegisterExternalRenderersWithLods()
        {
            if (spawned.Count == 0) return;
            LODGroup lodGroup = GetComponentInChildren<LODGroup>(true);
            if (lodGroup == null) return;
            LOD[] lods = lodGroup.GetLODs();
            for (int lod = 0; lod < lods.Length; lod++)
            {
                // The HashSet keeps a renderer that is already listed in this LOD from being added
                // twice.
                HashSet<Renderer> renderers = new HashSet<Renderer>(lods[lod].renderers);
                foreach (SpawnedEquipment item in spawned)
                {
                    // With three LODs, LOD 0 and LOD 1 get every item. LOD 2 gets only left and
                    // right weapons whose metadata is absent or allows distant visibility.
                    bool farthestLod = lod == lods.Length - 1;
                    if (farthestLod && item.Type != CharacterEquipmentSlotType.LeftWeapon && item.Type != CharacterEquipmentSlotType.RightWeapon) continue;
                    if (farthestLod && item.Metadata != null && !item.Metadata.VisibleInDistantLod) continue;
                    foreach (Renderer renderer in item.Root.GetComponentsInChildren<Renderer>(true)) renderers.Add(renderer);
                }
                lods[lod].renderers = new List<Renderer>(renderers).ToArray();
            }
            // GetLODs hands back an array that must be written back through SetLODs. Recomputing
            // the bounds then takes the added renderers into account.
            lodGroup.SetLODs(lods);
            lodGroup.RecalculateBounds();
        }

        /// <summary>
        /// Counts a renderer once when its name contains any of the keywords, ignoring case.
        /// </summary>
        private int CountEmbeddedEquipment()
        {
            int count = 0;
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
            {
                if ((maskSlot != null && renderer.transform.IsChildOf(maskSlot)) || (leftWeaponSlot != null && renderer.transform.IsChildOf(leftWeaponSlot)) ||
                    (rightWeaponSlot != null && renderer.transform.IsChildOf(rightWeaponSlot)) || (backOrnamentSlot != null && renderer.transform.IsChildOf(backOrnamentSlot))) continue;
                string name = renderer.name;
                if (name.Contains("Mask", StringComparison.OrdinalIgnoreCase) || name.Contains("Visor", StringComparison.OrdinalIgnoreCase) ||
                    name.Contains("Blade", StringComparison.OrdinalIgnoreCase) || name.Contains("Shield", StringComparison.OrdinalIgnoreCase) ||
                    name.Contains("Staff", StringComparison.OrdinalIgnoreCase) || name.Contains("Orb", StringComparison.OrdinalIgnoreCase) ||
                    name.Contains("Crest", StringComparison.OrdinalIgnoreCase) || name.Contains("Focus", StringComparison.OrdinalIgnoreCase)) count++;
            }
            return count;
        }

        private Transform EnsureSlot(string slotName, Transform parent)
        {
            // A missing anchor yields a null slot, which TryLoad skips.
            if (parent == null) return null;
            // Find checks only the direct children, so a second Configure reuses the slot instead
            // of adding a duplicate.
            Transform existing = parent.Find(slotName);
            if (existing != null) return existing;
            Transform slot = new GameObject(slotName).transform;
            slot.SetParent(parent, false);
            return slot;
        }

        private void ClearSpawned()
        {
            // The null check skips roots that have already been destroyed.
            foreach (SpawnedEquipment item in spawned) if (item.Root != null) Destroy(item.Root);
            spawned.Clear();
        }

        private readonly struct SpawnedEquipment
        {
            public readonly CharacterEquipmentSlotType Type;
            public readonly GameObject Root;
            public readonly CharacterEquipmentItem Metadata;
            public SpawnedEquipment(CharacterEquipmentSlotType type, GameObject root, CharacterEquipmentItem metadata)
            {
                Type = type; Root = root; Metadata = metadata;
            }
        }
    }
}
