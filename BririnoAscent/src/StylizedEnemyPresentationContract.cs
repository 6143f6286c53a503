/*
 * Enemy surface types for hit presentation, with Automatic as zero so an unset value defaults to
 * it, plus seven enemy archetypes.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Bririno.Ascent
{
    public enum EnemySurfaceType : byte
    {
        Automatic = 0,
        Flesh = 1,
        Armor = 2,
        Stone = 3,
        Rift = 4,
        Shield = 5
    }

    public enum EnemyArchetype { Chaser, RuneCaster, MoonwellCorruptor, VaultCustodian, TrialChampion, SwarmHeart, RiftWarden }
}
