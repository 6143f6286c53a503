/*
 * Combat visual effect priority levels ordered by explicit value, and the named effect slots.
 */
using UnityEngine;

namespace Bririno.Ascent
{
    public enum CombatVfxPriority
    {
        Decorative = 0,
        Standard = 1,
        Critical = 2
    }

    public enum CombatVfxSlot
    {
        Impact, Ring, Burst, Slash, WeaponTrail, LumiMoonfall, BramAegis, NoxVoidRune, RuneTrail
    }
}
