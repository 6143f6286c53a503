namespace Bririno.Ascent
{
    /// <summary>
    /// Replicated combat action occurrence.
    /// </summary>
    public enum NetworkCombatAction : byte
    {
        /// <summary>
        /// None is zero so a default replicated value means no action occurred.
        /// </summary>
        None = 0,
        Attack = 1,
        Dash = 2,
        Skill = 3,
        Revive = 4
    }
}
