/*
 * Holds an editable asset list that pairs each effect slot with desktop and mobile prefabs, a
 * lifetime and a tint flag. Get takes the first entry for a slot. EnsureAllSlots appends defaults
 * for any slot the list lacks, and ConfigureDefaults uses it after emptying the list to rebuild
 * one entry per slot.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Bririno.Ascent
{
    [CreateAssetMenu(menuName = "ASCENT/Combat VFX Catalog", fileName = "CombatVfxCatalog")]
    public sealed class CombatVfxCatalog : ScriptableObject
    {
        [SerializeField] Entry[] entries = Array.Empty<Entry>();

        public Entry[] Entries => entries;

        public Entry Get(CombatVfxSlot slot)
        {
            // Null entries are skipped, and a null result means the slot has no entry.
            foreach (Entry entry in entries)
                if (entry != null && entry.Slot == slot)
                    return entry;
            return null;
        }

        public void ConfigureDefaults()
        {
            entries = Array.Empty<Entry>();
            EnsureAllSlots();
        }

        public bool EnsureAllSlots()
        {
            // Existing entries keep their order and values, and the array is replaced only when a
            // slot was added, so the result reports whether the asset changed.
            List<Entry> result = new List<Entry>(entries ?? Array.Empty<Entry>());
            bool changed = false;
            foreach (CombatVfxSlot slot in Enum.GetValues(typeof(CombatVfxSlot)))
            {
                if (Get(slot) != null)
                    continue;
                result.Add(New(slot, DefaultLifetime(slot)));
                changed = true;
            }

            if (changed)
                entries = result.ToArray();
            return changed;
        }

        static float DefaultLifetime(CombatVfxSlot slot) => slot switch
        {
            CombatVfxSlot.Impact => 0.45f,
            CombatVfxSlot.Ring => 0.7f,
            CombatVfxSlot.Burst => 0.85f,
            CombatVfxSlot.Slash => 0.4f,
            CombatVfxSlot.WeaponTrail => 0.35f,
            CombatVfxSlot.LumiMoonfall => 0.7f,
            CombatVfxSlot.BramAegis => 1.0f,
            CombatVfxSlot.NoxVoidRune => 0.75f,
            _ => 0.22f
        };
        static Entry New(CombatVfxSlot slot, float lifetime) => new Entry { Slot = slot, Lifetime = lifetime, ApplyRuntimeTint = true };

        [Serializable]
        public sealed class Entry
        {
            public CombatVfxSlot Slot;
            public GameObject DesktopPrefab;
            public GameObject MobilePrefab;
            [Min(0.05f)] public float Lifetime = 0.6f;
            public bool ApplyRuntimeTint = true;

            /// <summary>
            /// Each platform prefers its own prefab and falls back to the other, giving null only
            /// when both are unset.
            /// </summary>
            public GameObject Resolve(bool mobile) =>
                mobile && MobilePrefab != null ? MobilePrefab : DesktopPrefab != null ? DesktopPrefab : MobilePrefab;
        }
    }
}
