/*
 * Byte-backed enums for replicated combat results: the kind of damage, how a hit on a player
 * resolved, which basic or role-skill hit form landed, and why a revive stopped. Each value fits
 * in one byte, which caps the range at 0 to 255.
 */
namespace Bririno.Ascent
{
    public enum NetworkDamageKind : byte
    {
        Basic = 0,
        Secondary = 1,
        BasicProjectile = 2,
        Skill = 3,
        SkillProjectile = 4
    }

    public enum NetworkSurvivalOutcome : byte
    {
        None = 0,
        Hit = 1,
        Guarded = 2,
        Shielded = 3,
        Dodged = 4,
        ReviveProtected = 5
    }

    public enum NetworkBasicAttackHitResult : byte
    {
        Melee = 0,
        Secondary = 1,
        Projectile = 2
    }

    public enum NetworkRoleSkillHitResult : byte
    {
        Impact = 0,
        RiftMarkConsumed = 1,
        Knockback = 2
    }

    public enum NetworkReviveInterruptionReason : byte
    {
        None = 0,
        Moved = 1,
        Action = 2,
        Hit = 3
    }
}
