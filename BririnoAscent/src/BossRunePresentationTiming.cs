/*
 * Enums for boss rune presentation: contact sockets, boss and character reactions, lane kinds,
 * adapt reasons and telegraph patterns. BossRuneBossReaction is backed by int and has no None
 * member, unlike the byte-backed enums beside it.
 */
using UnityEngine;

namespace Bririno.Ascent
{
    public enum BossRuneContactSocket : byte { None, Body, Guard, DodgeEcho }
    public enum BossRuneBossReaction : int { CoreFlare, EnergyBackflow, ShieldCrack }
    public enum BossRuneCharacterReaction : byte { None, HitStagger, DodgeRecovery, InterceptGuard }
    public enum BossRuneLaneKind : byte { None, Target, Pressure }
    public enum BossRuneAdaptReason : byte { None, Hit, DirectDodge, AllyIntercept }
    public enum BossTelegraphPattern : byte { Default, Pulse, Sweep, Cage }

    public static class BossRunePresentationTiming
    {
        public const float MaximumLateAge = 0.5f;
    }
}
