/*
 * Maps an enemy surface type to the colour and combat cue used for its hit feedback, with one
 * switch for each.
 */
using UnityEngine;

namespace Bririno.Ascent
{
    public static class EnemySurfaceFeedback
    {
        /// <summary>
        /// Any surface value without its own arm falls back to white.
        /// </summary>
        public static Color Primary(EnemySurfaceType surface) =>
            surface switch
            {
                EnemySurfaceType.Flesh => new Color(1f, .22f, .48f),
                EnemySurfaceType.Armor => new Color(1f, .68f, .20f),
                EnemySurfaceType.Stone => new Color(.72f, .64f, .56f),
                EnemySurfaceType.Rift => new Color(.68f, .30f, 1f),
                EnemySurfaceType.Shield => new Color(.20f, .82f, 1f),
                _ => Color.white
            };
        /// <summary>
        /// Unlisted surfaces fall back to the generic EnemyHit cue.
        /// </summary>
        public static CombatCue Cue(EnemySurfaceType surface) =>
            surface switch
            {
                EnemySurfaceType.Flesh => CombatCue.EnemyHitFlesh,
                EnemySurfaceType.Armor => CombatCue.EnemyHitArmor,
                EnemySurfaceType.Stone => CombatCue.EnemyHitStone,
                EnemySurfaceType.Rift => CombatCue.EnemyHitRift,
                EnemySurfaceType.Shield => CombatCue.EnemyHitShield,
                _ => CombatCue.EnemyHit
            };
    }
}
