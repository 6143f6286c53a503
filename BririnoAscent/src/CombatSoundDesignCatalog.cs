/*
 * Enumerates combat sound cues by hero, enemy, boss, party, recovery and outcome, and the haptic
 * strengths available to accompany them.
 */
using Unity.Netcode;
using UnityEngine;

namespace Bririno.Ascent
{
    /// <summary>
    /// Members take implicit values from their position, starting at zero. Inserting or reordering
    /// a member changes the number of every member after it, so any stored or serialized value
    /// would then map to a different cue.
    /// </summary>
    public enum CombatCue
    {
        Attack, LumiAttack, LumiAttackAccent, LumiImpact, LumiFinisher, BramAttack, BramAttackAccent, BramImpact, NoxAttack, NoxAttackAccent, NoxImpact,
        Dash, PerfectDodge, GuardImpact, AegisImpact, LumiSkill, BramSkill, NoxSkill, HeroLaunchLumi, HeroLaunchBram, HeroLaunchNox, Hit, DownedImpact, ReviveRise, ReviveGuardEnding, ReviveBreakMove, ReviveBreakAction, ReviveBreakHit,
        LumiFootstep, BramFootstep, NoxFootstep,
        EnemyMeleeWindup, EnemyRuneCast, EnemyRuneFlight, EnemyChargeWindup, EnemyAreaWindup, EnemyCrossWindup,
        /// <summary>
        /// Boss target acquire and release cues exist once per hero, matching the three HeroRoleId
        /// members.
        /// </summary>
        BossPulseWindup, BossFissureWindup, BossTargetLock, BossTargetAcquireLumi, BossTargetAcquireBram, BossTargetAcquireNox, BossTargetReleaseLumi, BossTargetReleaseBram, BossTargetReleaseNox, BossSummonWindup,
        BossPrismSweepWindup, BossPrismCageWindup, BossPrismSweepImpact, BossPrismCageImpact, BossWardenReassess, BossWardenResume, EnemyHit, EnemyHitFlesh, EnemyHitArmor, EnemyHitStone, EnemyHitRift, EnemyHitShield, EnemyDeath, RewardCollect,
        WaveStart, BossArrival, BossPhase, BossWeakPointOpen, BossWeakPointHit, BossWardenCoreOpen, BossWardenCoreHit, BossWardenPrismShatter, BossWardenPrismReform,
        PartyFocus, PartyRally, PartyEvade, VitalWeaveBoon, RiftEdgeBoon, WindstepBoon,
        PartyRescueWaiting, PartyRescueReturned, PartyRescueExpired,
        RecoveryInterrupted, RecoveryHostElection, RecoveryPartyReconnect, RecoveryRestore, RecoveryComplete, RecoveryFailed,
        Victory, Defeat,
        BossRuneCoreFlare, BossRuneEnergyBackflow, BossRuneShieldCrack, BossRuneLocalHit, BossRuneLocalDodge, BossRuneLocalIntercept, BossRuneLocalClear,
        BossPrismSweepSafeArrival, BossPrismSweepSafetyLost,
        /// <summary>
        /// Adding new cues after the last member leaves the values of earlier members unchanged.
        /// </summary>
        HeroSelectLumi, HeroSelectBram, HeroSelectNox
    }

    /// <summary>
    /// None is first, so a default-initialized CombatHaptic is None.
    /// </summary>
    public enum CombatHaptic { None, Light, Medium, Heavy, Critical, Damage }
}
