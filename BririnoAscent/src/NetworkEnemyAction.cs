namespace Bririno.Ascent
{
    /// <summary>
    /// Replicated authored occurrence an enemy is currently animating.
    /// </summary>
    public enum NetworkEnemyAction : byte
    {
        /// <summary>
        /// None is zero so an idle enemy replicates as no action; numbers must match on every peer.
        /// </summary>
        None = 0,
        Melee = 1,
        Rune = 2,
        Charge = 3,
        CorruptPool = 4,
        VaultSlam = 5,
        ChampionCross = 6,
        BossPulse = 7,
        BossFissure = 8,
        BossSummon = 9,
        BossRetaliation = 10,
        BossPrismSweep = 11,
        BossPrismCage = 12
    }
}
