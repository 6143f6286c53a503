namespace Bririno.Ascent
{
    /// <summary>
    /// Authored skill timing. Costs and damage stay in the skill assets; this
    /// owns how long readability and recovery are communicated.
    /// </summary>
    public static class RoleSkillTiming
    {
        /// <summary>
        /// Skill windup and recovery in seconds; roles other than Lumi and Bram fall to the default
        /// arm.
        /// </summary>
        public static float Windup(HeroRoleId role)=>role switch
        {
            HeroRoleId.Lumi=>.18f,
            HeroRoleId.Bram=>.26f,
            _=>.32f,
        };
        public static float Recovery(HeroRoleId role)=>role switch
        {
            HeroRoleId.Lumi=>.24f,
            HeroRoleId.Bram=>.40f,
            _=>.32f,
        };
    }
}
