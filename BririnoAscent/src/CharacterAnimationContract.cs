/*
 * Names that gameplay and presentation code both use when driving the animator. They are matched
 * as exact strings, so any change here must match the state and parameter names in the animator
 * asset.
 */
namespace Bririno.Ascent
{
    /// <summary>
    /// Animator state and parameter names shared by gameplay and presentation.
    /// </summary>
    public static class CharacterAnimationContract
    {
        public const string Spawn = "Spawn";
        public const string Attack = "Attack";
        public const string Attack1 = "Attack1";
        public const string Attack2 = "Attack2";
        public const string Attack3 = "Attack3";
        public const string Dash = "Dash";
        /// <summary>
        /// Maps a role to its skill state name. Lumi and Bram have their own entries, and every
        /// other role falls back to Void Script.
        /// </summary>
        public static string SkillState(HeroRoleId role) => role switch
        {
            HeroRoleId.Lumi => "Moonfall",
            HeroRoleId.Bram => "Aegis Pulse",
            _ => "Void Script"
        };
        /// <summary>
        /// Skill is a single name shared by every role, unlike the per-role state names returned by
        /// SkillState.
        /// </summary>
        public const string Skill = "Skill";
        public const string Hit = "Hit";
        public const string Pivot = "Pivot";
        public const string LocomotionStart = "LocomotionStart";
        public const string LocomotionStop = "LocomotionStop";
        public const string HitDirectionX = "HitDirectionX";
        public const string HitDirectionZ = "HitDirectionZ";
        public const string HitStrength = "HitStrength";
        public const string MoveDirectionX = "MoveDirectionX";
        public const string MoveDirectionZ = "MoveDirectionZ";
        public const string TurnRate = "TurnRate";
        public const string PivotDirection = "PivotDirection";
        public const string LocomotionRate = "LocomotionRate";
        public const string LocomotionPhase = "LocomotionPhase";
        public const string ActionPhase = "ActionPhase";
        public const string ActionSpeed = "ActionSpeed";
        public const string Speed = "Speed";
        public const string IsMoving = "IsMoving";
        public const string IsActing = "IsActing";
        public const string Guard = "Guard";
        public const string Downed = "Downed";
        public const string ReviveApproach = "ReviveApproach";
        public const string ReviveApproachPhase = "ReviveApproachPhase";
        public const string ReviveChannel = "ReviveChannel";
        public const string BossRuneHit = "BossRuneHit";
        public const string BossRuneDodge = "BossRuneDodge";
        public const string BossRuneIntercept = "BossRuneIntercept";
    }
}
