/*
 * Enums for expedition content: sixteen blessing ids, three rarities, three difficulty tiers and
 * five room types.
 */
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Bririno.Ascent
{
    /// <summary>
    /// Values follow declaration order, so only appending keeps existing ids stable.
    /// </summary>
    public enum BlessingId
    {
        RiftEdge, Windstep, VitalWeave, ResonantCore, TwinEdge, MoonVeil, RiftStep, MoonfallCrown,
        ShieldBash, IronMarch, Fortify, AegisCovenant, RuneFocus, PhaseWalk, ManaVeil, VoidScript
    }

    public enum BlessingRarity { Common, Rare, Epic }

    public enum ExpeditionDifficultyId { Story, Standard, Ascendant }

    public enum ExpeditionRoomType { Combat, Recovery, Elite, Treasure, Boss }
}
