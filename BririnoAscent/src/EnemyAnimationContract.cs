/*
 * Shared string names for enemy animator triggers and parameters, plus normalized-time points
 * inside attack and skill clips.
 */
namespace Bririno.Ascent
{
    public static class EnemyAnimationContract
    {
        /// <summary>
        /// Each string must match the animator parameter name exactly, including case.
        /// </summary>
        public const string Spawn = "Spawn", Attack = "Attack", Skill = "Skill", Hit = "Hit", Stagger = "Stagger", Death = "Death";
        public const string Phase2 = "Phase2", Phase3 = "Phase3", WeakPointOpen = "WeakPointOpen", WeakPointHit = "WeakPointHit";
        public const string BossPhase = "BossPhase";
        public const string Speed = "Speed", IsMoving = "IsMoving", IsStaggered = "IsStaggered", IsDying = "IsDying", WeakPointActive = "WeakPointActive";
        public const string HitDirectionX = "HitDirectionX", HitDirectionZ = "HitDirectionZ", HitStrength = "HitStrength";
        public const string ActionSpeed = "ActionSpeed", ImpactNormalizedTime = "ImpactNormalizedTime";
        /// <summary>
        /// Normalized time runs from 0 at clip start to 1 at clip end, so 0.72 marks contact at 72
        /// percent of the attack clip and 0.64 marks skill release at 64 percent.
        /// </summary>
        public const float AttackContactNormalizedTime = 0.72f, SkillReleaseNormalizedTime = 0.64f;
    }
}
