using System.Collections.Generic;
using UnityEngine;

namespace Bririno.Ascent
{
    // Procedural cues keep the game fully self-contained while still giving
    // attacks, hits, rewards, and phase changes immediate audio presence.
    public sealed class CombatFeedback : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and recovered lazily by TryGetInstance. Every static method that needs a
        /// voice goes through it. With no component in the scene those methods return early without
        /// sound, though any counters or Pulse calls placed before the lookup still run.
        /// </summary>
        private static CombatFeedback instance;
        /// <summary>
        /// Awake reads this key only as the default when it reads SfxVolumeKey. SetSfxVolume writes
        /// SfxVolumeKey and never this key, so a value stored here only matters while SfxVolumeKey
        /// has nothing stored.
        /// </summary>
        private const string LegacySfxVolumeKey = "Ascent.CombatVolume";
        private const string MasterVolumeKey = "Ascent.MasterVolume";
        private const string SfxVolumeKey = "Ascent.SfxVolume";
        private const string MusicVolumeKey = "Ascent.MusicVolume";
        /// <summary>
        /// Stored as an int. Awake treats exactly 1 as enabled and defaults to 1, so any other
        /// stored number reads as off.
        /// </summary>
        private const string HapticsKey = "Ascent.HapticsEnabled";
        /// <summary>
        /// Rumble settings for one CombatHaptic level. Pulse forwards only the two frequencies and
        /// DurationSeconds to PcGamepadSupport.Pulse.
        /// </summary>
        private readonly struct HapticProfile
        {
            public readonly float LowFrequency;
            public readonly float HighFrequency;
            public readonly float DurationSeconds;
            /// <summary>
            /// Derived from DurationSeconds and rounded to whole milliseconds: the Medium level's
            /// 0.075 s gives 75 and the Light level's 0.045 s gives 45.
            /// </summary>
            public readonly int DurationMilliseconds;
            public readonly int Amplitude;

            private HapticProfile(
                float lowFrequency,
                float highFrequency,
                float durationSeconds,
                int amplitude)
            {
                LowFrequency = lowFrequency;
                HighFrequency = highFrequency;
                DurationSeconds = durationSeconds;
                DurationMilliseconds = Mathf.RoundToInt(durationSeconds * 1000f);
                Amplitude = amplitude;
            }

            /// <summary>
            /// Maps each haptic level to fixed numbers. Any value not listed, CombatHaptic.None
            /// included, gets a near-zero 30 ms profile, but Pulse returns before the lookup for
            /// None anyway.
            /// </summary>
            public static HapticProfile For(CombatHaptic haptic) => haptic switch
            {
                CombatHaptic.Light => new HapticProfile(0.1f, 0.24f, 0.045f, 52),
                CombatHaptic.Medium => new HapticProfile(0.26f, 0.46f, 0.075f, 104),
                CombatHaptic.Heavy => new HapticProfile(0.62f, 0.4f, 0.115f, 168),
                CombatHaptic.Critical => new HapticProfile(0.86f, 0.7f, 0.16f, 220),
                CombatHaptic.Damage => new HapticProfile(0.42f, 0.72f, 0.105f, 182),
                _ => new HapticProfile(0f, 0f, 0.03f, 1)
            };
        }
        /// <summary>
        /// These defaults are the starting values of the static volume properties and the fallbacks
        /// used when reading or sanitising a setting. All three are on a 0..1 scale.
        /// </summary>
        public const float DefaultMasterVolume = 1f;
        public const float DefaultSfxVolume = 0.8f;
        public const float DefaultMusicVolume = 0.35f;
        /// <summary>
        /// Maximum age in seconds at which PlayRemoteRoleAttackLayer still starts a replicated
        /// attack layer. It is also capped by the clip's own length minus 10 ms.
        /// </summary>
        public const float RemoteRoleAttackMaximumLateAge = 0.45f;
        /// <summary>
        /// Synthesis recipe for one procedural cue, read only by CreateCue. Frequency is the
        /// starting pitch in Hz and Duration the clip length in seconds. PitchSweep is the
        /// fractional pitch change reached by the last sample, Noise is the 0..1 share of noise
        /// mixed against the tone, and ReleasePower is the exponent of the fade-out curve.
        /// </summary>
        private readonly struct CueProfile
        {
            public readonly float Frequency;
            public readonly float Duration;
            public readonly float PitchSweep;
            public readonly float Noise;
            public readonly float ReleasePower;

            private CueProfile(
                float frequency,
                float duration,
                float pitchSweep,
                float noise,
                float releasePower)
            {
                Frequency = frequency;
                Duration = duration;
                PitchSweep = pitchSweep;
                Noise = noise;
                ReleasePower = releasePower;
            }

            /// <summary>
            /// Each cue's synthesis numbers. A cue with no arm here gets a plain 180 Hz, 0.10 s
            /// recipe with no sweep. Changing Duration also changes how late a seeked replay can
            /// start, because the late checks compare the age against clip.length minus 10 ms.
            /// </summary>
            public static CueProfile For(CombatCue cue) => cue switch
            {
                CombatCue.Attack => new CueProfile(170f, 0.11f, -0.20f, 0.28f, 1.6f),
                CombatCue.LumiAttack => new CueProfile(310f, 0.12f, 0.46f, 0.20f, 1.55f),
                CombatCue.LumiAttackAccent => new CueProfile(920f, 0.075f, -0.58f, 0.08f, 1.9f),
                CombatCue.LumiImpact => new CueProfile(240f, 0.11f, 0.62f, 0.26f, 1.45f),
                CombatCue.LumiFinisher => new CueProfile(430f, 0.22f, 0.72f, 0.20f, 1.15f),
                CombatCue.BramAttack => new CueProfile(78f, 0.24f, -0.28f, 0.50f, 1.25f),
                CombatCue.BramAttackAccent => new CueProfile(132f, 0.12f, -0.52f, 0.68f, 1.5f),
                CombatCue.BramImpact => new CueProfile(54f, 0.30f, -0.22f, 0.48f, 1.05f),
                CombatCue.NoxAttack => new CueProfile(710f, 0.18f, -0.32f, 0.10f, 1.35f),
                CombatCue.NoxAttackAccent => new CueProfile(1180f, 0.14f, -0.62f, 0.05f, 1.45f),
                CombatCue.NoxImpact => new CueProfile(560f, 0.28f, -0.68f, 0.14f, 1.1f),
                CombatCue.Dash => new CueProfile(390f, 0.14f, 0.65f, 0.20f, 1.4f),
                CombatCue.PerfectDodge => new CueProfile(760f, 0.20f, 0.92f, 0.08f, 1.05f),
                CombatCue.GuardImpact => new CueProfile(118f, 0.28f, -0.45f, 0.62f, 1.12f),
                CombatCue.AegisImpact => new CueProfile(980f, 0.34f, -0.72f, 0.08f, 0.92f),
                CombatCue.LumiSkill => new CueProfile(560f, 0.24f, 0.45f, 0.12f, 1.2f),
                CombatCue.BramSkill => new CueProfile(105f, 0.30f, -0.12f, 0.38f, 1.4f),
                CombatCue.NoxSkill => new CueProfile(690f, 0.26f, -0.38f, 0.16f, 1.3f),
                CombatCue.HeroLaunchLumi => new CueProfile(740f, 0.42f, 0.88f, 0.06f, 0.82f),
                CombatCue.HeroLaunchBram => new CueProfile(92f, 0.50f, 0.62f, 0.42f, 0.88f),
                CombatCue.HeroLaunchNox => new CueProfile(520f, 0.46f, -0.58f, 0.12f, 0.90f),
                CombatCue.HeroSelectLumi => new CueProfile(880f, 0.18f, 0.62f, 0.04f, 1.18f),
                CombatCue.HeroSelectBram => new CueProfile(116f, 0.24f, -0.28f, 0.32f, 1.12f),
                CombatCue.HeroSelectNox => new CueProfile(610f, 0.21f, -0.54f, 0.08f, 1.14f),
                CombatCue.Hit => new CueProfile(82f, 0.13f, -0.35f, 0.52f, 1.7f),
                CombatCue.DownedImpact => new CueProfile(58f, 0.28f, -0.42f, 0.68f, 1.12f),
                CombatCue.ReviveRise => new CueProfile(420f, 0.30f, 0.82f, 0.08f, 0.92f),
                CombatCue.ReviveGuardEnding => new CueProfile(680f, 0.22f, -0.72f, 0.12f, 1.12f),
                CombatCue.ReviveBreakMove => new CueProfile(260f, 0.12f, -0.62f, 0.16f, 1.5f),
                CombatCue.ReviveBreakAction => new CueProfile(410f, 0.15f, -0.72f, 0.24f, 1.35f),
                CombatCue.ReviveBreakHit => new CueProfile(92f, 0.22f, -0.48f, 0.58f, 1.18f),
                CombatCue.EnemyMeleeWindup => new CueProfile(145f, 0.20f, -0.20f, 0.40f, 1.2f),
                CombatCue.EnemyRuneCast => new CueProfile(610f, 0.25f, 0.52f, 0.12f, 1.1f),
                CombatCue.EnemyRuneFlight => new CueProfile(840f, 0.16f, -0.38f, 0.18f, 1.55f),
                CombatCue.LumiFootstep => new CueProfile(185f, 0.055f, -0.25f, 0.74f, 2.4f),
                CombatCue.BramFootstep => new CueProfile(62f, 0.095f, -0.18f, 0.82f, 2.1f),
                CombatCue.NoxFootstep => new CueProfile(125f, 0.07f, 0.12f, 0.68f, 2.3f),
                CombatCue.EnemyChargeWindup => new CueProfile(92f, 0.34f, 0.82f, 0.30f, 0.95f),
                CombatCue.EnemyAreaWindup => new CueProfile(255f, 0.38f, -0.55f, 0.24f, 0.9f),
                CombatCue.EnemyCrossWindup => new CueProfile(205f, 0.32f, 0.35f, 0.62f, 1.15f),
                CombatCue.BossPulseWindup => new CueProfile(48f, 0.58f, 0.72f, 0.18f, 0.78f),
                CombatCue.BossFissureWindup => new CueProfile(188f, 0.48f, 0.9f, 0.50f, 0.82f),
                CombatCue.BossTargetLock => new CueProfile(720f, 0.34f, -0.68f, 0.08f, 0.9f),
                CombatCue.BossTargetAcquireLumi => new CueProfile(980f, 0.28f, -0.62f, 0.06f, 0.86f),
                CombatCue.BossTargetAcquireBram => new CueProfile(118f, 0.36f, -0.34f, 0.42f, 0.82f),
                CombatCue.BossTargetAcquireNox => new CueProfile(690f, 0.32f, 0.72f, 0.10f, 0.84f),
                CombatCue.BossTargetReleaseLumi => new CueProfile(620f, 0.20f, -0.72f, 0.08f, 1.08f),
                CombatCue.BossTargetReleaseBram => new CueProfile(82f, 0.28f, 0.58f, 0.28f, 1.02f),
                CombatCue.BossTargetReleaseNox => new CueProfile(440f, 0.24f, -0.62f, 0.12f, 1.05f),
                CombatCue.BossSummonWindup => new CueProfile(365f, 0.62f, -0.42f, 0.15f, 0.72f),
                CombatCue.BossPrismSweepWindup => new CueProfile(940f, 0.52f, 0.88f, 0.08f, 0.76f),
                CombatCue.BossPrismCageWindup => new CueProfile(132f, 0.72f, -0.7f, 0.42f, 0.7f),
                CombatCue.BossPrismSweepImpact => new CueProfile(520f, 0.30f, -0.72f, 0.18f, 0.95f),
                CombatCue.BossPrismCageImpact => new CueProfile(68f, 0.46f, 0.55f, 0.58f, 0.86f),
                CombatCue.BossPrismSweepSafeArrival => new CueProfile(640f, 0.28f, 0.72f, 0.06f, 1.08f),
                CombatCue.BossPrismSweepSafetyLost => new CueProfile(220f, 0.30f, -0.72f, 0.18f, 1.00f),
                CombatCue.BossWardenReassess => new CueProfile(310f, 0.44f, -0.78f, 0.12f, 0.92f),
                CombatCue.BossWardenResume => new CueProfile(760f, 0.42f, 0.86f, 0.06f, 0.90f),
                CombatCue.EnemyHit => new CueProfile(120f, 0.09f, -0.30f, 0.58f, 1.8f),
                CombatCue.EnemyHitFlesh => new CueProfile(96f, 0.11f, -0.42f, 0.72f, 1.9f),
                CombatCue.EnemyHitArmor => new CueProfile(430f, 0.085f, 0.38f, 0.48f, 1.45f),
                CombatCue.EnemyHitStone => new CueProfile(74f, 0.14f, -0.18f, 0.82f, 1.35f),
                CombatCue.EnemyHitRift => new CueProfile(680f, 0.13f, -0.52f, 0.18f, 1.3f),
                CombatCue.EnemyHitShield => new CueProfile(920f, 0.10f, -0.65f, 0.12f, 1.2f),
                CombatCue.EnemyDeath => new CueProfile(92f, 0.35f, -0.62f, 0.42f, 1.1f),
                CombatCue.RewardCollect => new CueProfile(820f, 0.08f, 0.25f, 0.06f, 1.5f),
                CombatCue.WaveStart => new CueProfile(280f, 0.32f, 0.5f, 0.10f, 1f),
                CombatCue.BossArrival => new CueProfile(58f, 0.72f, -0.15f, 0.32f, 0.8f),
                CombatCue.BossPhase => new CueProfile(74f, 0.58f, 0.72f, 0.30f, 0.85f),
                CombatCue.BossWeakPointOpen => new CueProfile(520f, 0.42f, 0.82f, 0.08f, 0.92f),
                CombatCue.BossWeakPointHit => new CueProfile(880f, 0.18f, -0.48f, 0.16f, 1.25f),
                CombatCue.BossWardenCoreOpen => new CueProfile(760f, 0.54f, 0.94f, 0.05f, 0.78f),
                CombatCue.BossWardenCoreHit => new CueProfile(1120f, 0.22f, -0.74f, 0.12f, 1.08f),
                CombatCue.BossWardenPrismShatter => new CueProfile(92f, 0.50f, 0.86f, 0.62f, 0.72f),
                CombatCue.BossWardenPrismReform => new CueProfile(680f, 0.42f, -0.78f, 0.08f, 0.92f),
                CombatCue.BossRuneCoreFlare => new CueProfile(96f, 0.58f, 0.78f, 0.42f, 0.82f),
                CombatCue.BossRuneEnergyBackflow => new CueProfile(720f, 0.62f, -0.86f, 0.10f, 0.9f),
                CombatCue.BossRuneShieldCrack => new CueProfile(1280f, 0.52f, -0.62f, 0.65f, 1.18f),
                CombatCue.BossRuneLocalHit => new CueProfile(74f, 0.62f, -0.42f, 0.56f, 0.78f),
                CombatCue.BossRuneLocalDodge => new CueProfile(820f, 0.60f, 0.86f, 0.08f, 0.74f),
                CombatCue.BossRuneLocalIntercept => new CueProfile(390f, 0.64f, 0.68f, 0.16f, 0.72f),
                CombatCue.BossRuneLocalClear => new CueProfile(240f, 0.58f, 0.74f, 0.12f, 0.76f),
                CombatCue.PartyFocus => new CueProfile(940f, 0.22f, -0.42f, 0.08f, 1.2f),
                CombatCue.PartyRally => new CueProfile(360f, 0.28f, 0.72f, 0.08f, 1.15f),
                CombatCue.PartyEvade => new CueProfile(180f, 0.34f, 0.95f, 0.24f, 0.92f),
                CombatCue.VitalWeaveBoon => new CueProfile(286f, 0.48f, 0.86f, 0.04f, 0.82f),
                CombatCue.RiftEdgeBoon => new CueProfile(930f, 0.42f, -0.82f, 0.18f, 0.88f),
                CombatCue.WindstepBoon => new CueProfile(520f, 0.38f, 1.08f, 0.12f, 0.94f),
                CombatCue.PartyRescueWaiting => new CueProfile(240f, 0.30f, -0.50f, 0.18f, 1.00f),
                CombatCue.PartyRescueReturned => new CueProfile(520f, 0.34f, 0.88f, 0.06f, 0.90f),
                CombatCue.PartyRescueExpired => new CueProfile(74f, 0.42f, -0.72f, 0.48f, 0.82f),
                CombatCue.RecoveryInterrupted => new CueProfile(92f, 0.46f, -0.72f, 0.34f, 0.82f),
                CombatCue.RecoveryHostElection => new CueProfile(245f, 0.34f, 0.72f, 0.12f, 0.92f),
                CombatCue.RecoveryPartyReconnect => new CueProfile(430f, 0.30f, 0.62f, 0.08f, 0.96f),
                CombatCue.RecoveryRestore => new CueProfile(620f, 0.38f, 0.70f, 0.06f, 0.88f),
                CombatCue.RecoveryComplete => new CueProfile(820f, 0.52f, 0.82f, 0.04f, 0.76f),
                CombatCue.RecoveryFailed => new CueProfile(68f, 0.58f, -0.64f, 0.50f, 0.74f),
                CombatCue.Victory => new CueProfile(440f, 0.65f, 0.55f, 0.05f, 0.7f),
                CombatCue.Defeat => new CueProfile(110f, 0.62f, -0.55f, 0.18f, 0.75f),
                _ => new CueProfile(180f, 0.10f, 0f, 0.20f, 1.5f)
            };
        }
        /// <summary>
        /// Mixing rules for one cue. Priority is written to AudioSource.priority, where a smaller
        /// number is more important, and AcquireSpatialSource compares it the same way. RegisterMix
        /// arms the duck only for priorities of 54 or lower, while Update ducks pool voices whose
        /// current cue has priority 160 or higher.
        /// </summary>
        private readonly struct CueMixProfile
        {
            public readonly int Priority;
            public readonly float Volume;
            /// <summary>
            /// Seconds that must pass before the same cue may play again, enforced per cue (not per
            /// position) by CanPlay. A gap of 0 or less disables the check.
            /// </summary>
            public readonly float MinimumGap;
            /// <summary>
            /// Seconds the duck window is extended by when this cue arms it. The value matters only
            /// when Priority is 54 or lower.
            /// </summary>
            public readonly float DuckDuration;

            private CueMixProfile(int priority, float volume, float minimumGap, float duckDuration = 0.16f)
            {
                Priority = priority;
                Volume = volume;
                MinimumGap = minimumGap;
                DuckDuration = duckDuration;
            }

            /// <summary>
            /// Groups cues into mix tiers. For example, the boss target hand-off cues get priority
            /// 14 with a 0.04 s gap and a 0.28 s duck, while footsteps get priority 220 with a 0.11
            /// s gap and never arm a duck. Unlisted cues fall to priority 128 with no gap.
            /// </summary>
            public static CueMixProfile For(CombatCue cue) => cue switch
            {
                CombatCue.BossPulseWindup or CombatCue.BossFissureWindup or CombatCue.BossTargetLock or CombatCue.BossSummonWindup or CombatCue.BossPrismSweepWindup or CombatCue.BossPrismCageWindup or CombatCue.BossPrismSweepImpact or CombatCue.BossPrismCageImpact or CombatCue.BossWardenReassess or CombatCue.BossWardenResume or CombatCue.BossArrival or CombatCue.BossPhase => new CueMixProfile(12, 1f, 0.1f, 0.28f),
                CombatCue.BossTargetAcquireLumi or CombatCue.BossTargetAcquireBram or CombatCue.BossTargetAcquireNox or CombatCue.BossTargetReleaseLumi or CombatCue.BossTargetReleaseBram or CombatCue.BossTargetReleaseNox => new CueMixProfile(14, 1f, 0.04f, 0.28f),
                CombatCue.BossRuneCoreFlare or CombatCue.BossRuneEnergyBackflow or CombatCue.BossRuneShieldCrack => new CueMixProfile(20, 1f, 0.04f, 0.22f),
                CombatCue.BossRuneLocalHit or CombatCue.BossRuneLocalDodge or CombatCue.BossRuneLocalIntercept or CombatCue.BossRuneLocalClear => new CueMixProfile(18, 1f, 0.04f, 0.22f),
                CombatCue.BossPrismSweepSafeArrival => new CueMixProfile(26, 0.92f, 0.18f, 0.12f),
                CombatCue.BossPrismSweepSafetyLost => new CueMixProfile(22, 0.96f, 0.18f, 0.16f),
                // Protection and survival results outrank ambient hostile
                // cues.
                CombatCue.Hit or CombatCue.GuardImpact or CombatCue.AegisImpact or CombatCue.DownedImpact or CombatCue.Defeat or CombatCue.ReviveBreakHit => new CueMixProfile(24, 1f, 0.05f, 0.24f),
                CombatCue.ReviveRise or CombatCue.ReviveGuardEnding => new CueMixProfile(30, 0.96f, 0.08f, 0.2f),
                CombatCue.ReviveBreakMove or CombatCue.ReviveBreakAction => new CueMixProfile(46, 0.94f, 0.08f, 0.18f),
                CombatCue.PartyFocus or CombatCue.PartyRally or CombatCue.PartyEvade => new CueMixProfile(32, 0.96f, 0.08f, 0.2f),
                CombatCue.VitalWeaveBoon or CombatCue.RiftEdgeBoon or CombatCue.WindstepBoon => new CueMixProfile(30, 1f, 0.08f, 0.24f),
                CombatCue.PartyRescueWaiting or CombatCue.PartyRescueReturned or CombatCue.PartyRescueExpired => new CueMixProfile(20, 1f, 0.1f, 0.24f),
                CombatCue.RecoveryInterrupted or CombatCue.RecoveryHostElection or CombatCue.RecoveryPartyReconnect or CombatCue.RecoveryRestore or CombatCue.RecoveryComplete or CombatCue.RecoveryFailed => new CueMixProfile(16, 1f, 0.08f, 0.3f),
                CombatCue.HeroLaunchLumi or CombatCue.HeroLaunchBram or CombatCue.HeroLaunchNox => new CueMixProfile(28, 1f, 0.04f, 0.24f),
                CombatCue.HeroSelectLumi or CombatCue.HeroSelectBram or CombatCue.HeroSelectNox => new CueMixProfile(44, 0.88f, 0.06f, 0.12f),
                CombatCue.LumiSkill or CombatCue.BramSkill or CombatCue.NoxSkill or CombatCue.Victory or CombatCue.BossWeakPointHit or CombatCue.BossWardenCoreOpen or CombatCue.BossWardenCoreHit or CombatCue.BossWardenPrismShatter or CombatCue.BossWardenPrismReform => new CueMixProfile(38, 1f, 0.045f, 0.2f),
                CombatCue.LumiImpact or CombatCue.LumiFinisher or CombatCue.BramImpact or CombatCue.NoxImpact or CombatCue.EnemyDeath or CombatCue.PerfectDodge => new CueMixProfile(54, 0.96f, 0.045f, 0.16f),
                CombatCue.LumiAttack or CombatCue.BramAttack or CombatCue.NoxAttack or CombatCue.LumiAttackAccent or CombatCue.BramAttackAccent or CombatCue.NoxAttackAccent or CombatCue.Dash => new CueMixProfile(82, 0.86f, 0.035f, 0.16f),
                CombatCue.EnemyChargeWindup or CombatCue.EnemyAreaWindup or CombatCue.EnemyCrossWindup or CombatCue.EnemyRuneCast or CombatCue.EnemyRuneFlight => new CueMixProfile(68, 0.92f, 0.08f, 0.16f),
                CombatCue.EnemyMeleeWindup => new CueMixProfile(118, 0.78f, 0.09f, 0.16f),
                CombatCue.EnemyHit or CombatCue.EnemyHitFlesh or CombatCue.EnemyHitArmor or CombatCue.EnemyHitStone or CombatCue.EnemyHitRift or CombatCue.EnemyHitShield => new CueMixProfile(142, 0.72f, 0.035f, 0.16f),
                CombatCue.LumiFootstep or CombatCue.BramFootstep or CombatCue.NoxFootstep => new CueMixProfile(220, 0.5f, 0.11f, 0.16f),
                CombatCue.RewardCollect => new CueMixProfile(188, 0.58f, 0.055f, 0.16f),
                _ => new CueMixProfile(128, 0.78f, 0f, 0.16f)
            };
        }

        /// <summary>
        /// Shared 2D voice used by Play. Its one-shots overlap, and each call overwrites the
        /// voice's priority.
        /// </summary>
        private UnityEngine.AudioSource localSource;
        /// <summary>
        /// Looping background voice. Update rewrites its volume every frame so it follows
        /// MusicVolume and the current duck.
        /// </summary>
        private UnityEngine.AudioSource ambienceSource;
        /// <summary>
        /// Clip cache keyed by cue. It holds loaded and synthesized clips alike, so each cue is
        /// loaded or generated at most once per component.
        /// </summary>
        private readonly Dictionary<CombatCue, UnityEngine.AudioClip> clips = new Dictionary<CombatCue, AudioClip>();
        /// <summary>
        /// Real-time stamp of each cue's last accepted start, written only by CanPlay.
        /// </summary>
        private readonly Dictionary<CombatCue, float> lastPlayTimes = new Dictionary<CombatCue, float>();
        /// <summary>
        /// 3D voice pool. It is index-aligned with spatialCues: entry i of spatialCues is the cue
        /// last started on voice i, and it is used for priority comparisons and ducking.
        /// </summary>
        private readonly List<UnityEngine.AudioSource> spatialSources = new List<AudioSource>();
        private readonly List<CombatCue> spatialCues = new List<CombatCue>();
        /// <summary>
        /// Unscaled time until which the duck target stays at 1. RegisterMix only ever pushes it
        /// later.
        /// </summary>
        private float mixDuckUntil;
        /// <summary>
        /// Eased duck amount between 0 and 1 that Update moves toward the target each frame.
        /// </summary>
        private float currentDuck;
        public static float MasterVolume { get; private set; } = DefaultMasterVolume;
        public static float SfxVolume { get; private set; } = DefaultSfxVolume;
        public static float MusicVolume { get; private set; } = DefaultMusicVolume;
        public static bool HapticsEnabled { get; private set; } = true;
        /// <summary>
        /// Peak scale of a synthesized cue. The tone part (1 + 0.32 overtone) times 0.44 stays
        /// within about ±0.58, and the noise part within ±0.44, which keeps the samples well inside
        /// ±1.
        /// </summary>
        public const float CueAmplitude = 0.44f;
        /// <summary>
        /// Peak scale of the synthesized ambience. Its components sum to at most about 0.735, so
        /// samples stay within about ±0.2.
        /// </summary>
        public const float AmbienceAmplitude = 0.275f;
        /// <summary>
        /// Pre-incremented per raised warning, so the first EnemyWarningAudioEvent carries sequence
        /// 1. It is static and shared across all warnings.
        /// </summary>
        private static int enemyWarningSequence;

        /// <summary>
        /// The static counters and Last/Maximum properties from here on are written only by the
        /// presentation methods in this class and read from outside. Nothing here resets them, so
        /// they accumulate for as long as the process runs.
        /// </summary>
        public static int PartyCommandSignalsPlayed { get; private set; }
        public static NetworkPartyCommandKind LastPartyCommandKind { get; private set; }
        public static HeroRoleId LastPartyCommandRole { get; private set; }
        public static int LocalBossTargetCuesPlayed { get; private set; }
        /// <summary>
        /// Incremented on every PlayLocalBossTargetHandoff call. The caller's own action sequence
        /// is stored separately in LastLocalBossTargetHandoffActionSequence.
        /// </summary>
        public static int LocalBossTargetHandoffSequence { get; private set; }
        public static int LastLocalBossTargetHandoffActionSequence { get; private set; }
        public static int LocalBossTargetHandoffSignalsPlayed { get; private set; }
        public static int LocalBossTargetAcquiredSignalsPlayed { get; private set; }
        public static int LocalBossTargetReleasedSignalsPlayed { get; private set; }
        public static HeroRoleId LastLocalBossTargetHandoffRole { get; private set; }
        public static bool LastLocalBossTargetHandoffAcquired { get; private set; }
        public static string LastLocalBossTargetHandoffLabel { get; private set; } = string.Empty;
        public static Vector3 LastLocalBossTargetHandoffPosition { get; private set; }
        public static CombatHaptic LastLocalBossTargetHandoffHaptic { get; private set; }
        public static CombatCue LastLocalBossTargetHandoffCue { get; private set; }
        public static float LastLocalBossTargetHandoffSpatialBlend { get; private set; }
        // Exact short result on the dedicated owner voice. Bounded haptics
        // share the same gameplay sequence but retain their own mobile gate.
        public const float LocalBossRuneResultHapticFreshnessWindow = 0.18f;
        /// <summary>
        /// Results that passed the 0.50 s late gate in PlayLocalBossRuneResult, counted whether or
        /// not their audio or haptic then played.
        /// </summary>
        public static int LocalBossRuneResultsPlayed { get; private set; }
        public static int LocalBossRuneResultSequence { get; private set; }
        public static string LastLocalBossRuneResultLabel { get; private set; } = string.Empty;
        public static string LastLocalBossRuneResultTitle { get; private set; } = string.Empty;
        public static int TrinityClearCuesPlayed { get; private set; }
        public static int TrinityBreakCuesPlayed { get; private set; }
        public static int TrinityRetaliationDodgesPresented { get; private set; }
        public static HeroRoleId LastTrinityRetaliationDodgeRole { get; private set; }
        public static HeroRoleId LastLocalBossRuneRole { get; private set; }
        public static bool LastLocalBossRuneResultIntercepted { get; private set; }
        public static int LocalBossRuneHitFeedbacks { get; private set; }
        public static int LocalBossRuneDodgeFeedbacks { get; private set; }
        public static int LocalBossRuneInterceptFeedbacks { get; private set; }
        public static CombatHaptic LastLocalBossRuneResultHaptic { get; private set; }
        /// <summary>
        /// Age of the last accepted rune result, after negative ages are clamped to 0. The Maximum
        /// property keeps the largest accepted age.
        /// </summary>
        public static float LastLocalBossRuneResultPresentationAge { get; private set; }
        public static float MaximumLocalBossRuneResultPresentationAge { get; private set; }
        public static int LocalBossRuneLateResultsSkipped { get; private set; }
        public static int LocalBossRuneResultAudioSignalsPlayed { get; private set; }
        public static int LocalBossRuneResultAudioLateSignalsSkipped { get; private set; }
        public static CombatCue LastLocalBossRuneResultAudioCue { get; private set; }
        public static float LastLocalBossRuneResultAudioPlaybackOffset { get; private set; }
        /// <summary>
        /// Largest difference seen between the requested seek age and the AudioSource.time Unity
        /// accepted for a rune-result clip.
        /// </summary>
        public static float MaximumLocalBossRuneResultAudioSeekError { get; private set; }
        public static int LocalBossRuneResultHapticRequests { get; private set; }
        public static int LocalBossRuneResultHapticsPlayed { get; private set; }
        public static int LocalBossRuneResultHapticsLateSkipped { get; private set; }
        /// <summary>
        /// Dedicated 2D voice for rune results, so restarting and seeking one never cuts a cue on
        /// the shared local voice.
        /// </summary>
        private UnityEngine.AudioSource localBossRuneResultSource;
        public static int PrismSweepWindupsPlayed { get; private set; }
        public static int PrismCageWindupsPlayed { get; private set; }
        public static int PrismSweepImpactsPlayed { get; private set; }
        public static int PrismCageImpactsPlayed { get; private set; }
        public static int PrismSweepSafeArrivalSignalsPlayed { get; private set; }
        public static int PrismSweepSafeArrivalHapticRequests { get; private set; }
        public static Vector3 LastPrismSweepSafeArrivalPosition { get; private set; }
        public static float LastPrismSweepSafeArrivalSpatialBlend { get; private set; }
        public static int PrismSweepSafetyLostSignalsPlayed { get; private set; }
        public static int PrismSweepSafetyLostHapticRequests { get; private set; }
        public static Vector3 LastPrismSweepSafetyLostPosition { get; private set; }
        public static float LastPrismSweepSafetyLostSpatialBlend { get; private set; }
        /// <summary>
        /// Counts for the RiftWarden-specific weak-point, poise and recovery cues. The Late
        /// counters count recovery replicas older than 0.75 s.
        /// </summary>
        public static int WardenCoreOpenSignalsPlayed { get; private set; }
        public static int WardenCoreHitSignalsPlayed { get; private set; }
        public static int WardenPrismShatterSignalsPlayed { get; private set; }
        public static int WardenPrismReformSignalsPlayed { get; private set; }
        public static int WardenReassessSignalsPlayed { get; private set; }
        public static int WardenReassessLateSignalsSkipped { get; private set; }
        public static float LastWardenReassessSpatialBlend { get; private set; }
        public static int WardenResumeSignalsPlayed { get; private set; }
        public static int WardenResumeLateSignalsSkipped { get; private set; }
        public static float LastWardenResumeSpatialBlend { get; private set; }
        /// <summary>
        /// Real-time stamp of the last pulse that passed the gate, shared by every Pulse caller.
        /// </summary>
        private static float lastHapticTime;
        public static int GuardImpactSignalsPlayed { get; private set; }
        public static int AegisImpactSignalsPlayed { get; private set; }
        public static int PerfectDodgeSpatialSignalsPlayed { get; private set; }
        /// <summary>
        /// Late-age limits in seconds for seeked survival and revive-protection audio, and
        /// freshness windows for their haptics. Each audio limit is further capped by the clip
        /// length minus 10 ms.
        /// </summary>
        public const float SurvivalResultMaximumLateAge = 0.40f;
        public const float SurvivalResultHapticFreshnessWindow = 0.18f;
        public const float ReviveProtectionResultMaximumLateAge = 0.40f;
        public const float ReviveProtectionEndingMaximumLateAge = 0.24f;
        public const float ReviveProtectionEndingHapticFreshnessWindow = 0.10f;

        public static CombatCue LastSurvivalResultAudioCue { get; private set; }
        public static float LastSurvivalResultSpatialBlend { get; private set; }
        public static float LastSurvivalResultPresentationAge { get; private set; }
        public static float LastSurvivalResultAudioPlaybackOffset { get; private set; }
        public static float MaximumSurvivalResultAudioSeekError { get; private set; }
        public static int SurvivalResultAudioLateSignalsSkipped { get; private set; }
        public static int SurvivalResultHapticRequests { get; private set; }
        public static int SurvivalResultHapticsPlayed { get; private set; }
        public static int SurvivalResultHapticsLateSkipped { get; private set; }
        public static int ReviveProtectionResultAudioSignalsPlayed { get; private set; }
        public static int ReviveProtectionResultAudioLateSignalsSkipped { get; private set; }
        public static float LastReviveProtectionResultPresentationAge { get; private set; }
        public static float LastReviveProtectionResultAudioPlaybackOffset { get; private set; }
        public static float MaximumReviveProtectionResultAudioSeekError { get; private set; }
        public static int BossRuneBossReactionSignalsPlayed { get; private set; }
        public static int BossRuneCoreFlareSignalsPlayed { get; private set; }
        public static int BossRuneEnergyBackflowSignalsPlayed { get; private set; }
        public static int BossRuneShieldCrackSignalsPlayed { get; private set; }
        /// <summary>
        /// One bit per BossRuneBossReaction value (1 &lt;&lt; enum value), set cumulatively as each
        /// reaction type plays.
        /// </summary>
        public static int BossRuneBossReactionCueMask { get; private set; }
        public static Vector3 LastBossRuneBossReactionPosition { get; private set; }
        public static float LastBossRuneBossReactionSpatialBlend { get; private set; }
        public static float LastBossRuneBossReactionMinDistance { get; private set; }
        public static float LastBossRuneBossReactionMaxDistance { get; private set; }
        public static float LastBossRuneBossReactionPlaybackOffset { get; private set; }
        public static float MaximumBossRuneBossReactionPlaybackOffset { get; private set; }
        public static int BossRuneBossReactionLateSignalsSkipped { get; private set; }
        public static int BossRuneContactAudioRequests { get; private set; }
        public static int BossRuneContactAudioSignalsPlayed { get; private set; }
        public static int BossRuneContactAudioLateSignalsSkipped { get; private set; }
        /// <summary>
        /// Counts contact requests refused by CanPlay's per-cue gap, for example two heroes' guard
        /// impacts arriving within 0.05 s.
        /// </summary>
        public static int BossRuneContactAudioDuplicateSignalsSuppressed { get; private set; }
        /// <summary>
        /// One bit per role value, set for every contact request, including ones later skipped.
        /// </summary>
        public static int BossRuneContactAudioRoleMask { get; private set; }
        public static CombatCue LastBossRuneContactAudioCue { get; private set; }
        public static Vector3 LastBossRuneContactAudioPosition { get; private set; }
        public static float LastBossRuneContactAudioSpatialBlend { get; private set; }
        public static float LastBossRuneContactAudioPlaybackOffset { get; private set; }
        public static float MaximumBossRuneContactAudioSeekError { get; private set; }
        /// <summary>
        /// Sound-only offscreen warnings. LastBossRuneAdaptOffscreenSequence is the highest
        /// sequence accepted so far and is the gate for the next call.
        /// </summary>
        public static int BossRuneAdaptOffscreenSignalsPlayed { get; private set; }
        public static int LastBossRuneAdaptOffscreenSequence { get; private set; }
        public static CombatCue LastBossRuneAdaptOffscreenCue { get; private set; }
        public static Vector3 LastBossRuneAdaptOffscreenPosition { get; private set; }
        public static float LastBossRuneAdaptOffscreenSpatialBlend { get; private set; }
        public static int ReviveInterruptionSignalsPlayed { get; private set; }
        public static int ReviveProtectionEndingSignalsPlayed { get; private set; }
        public static int ReviveProtectionEndingAudioLateSignalsSkipped { get; private set; }
        public static int LocalReviveProtectionEndingHapticsPlayed { get; private set; }
        public static int LocalReviveProtectionEndingHapticRequests { get; private set; }
        public static int LocalReviveProtectionEndingHapticsLateSkipped { get; private set; }
        public static float LastReviveProtectionEndingPresentationAge { get; private set; }
        public static float LastReviveProtectionEndingAudioPlaybackOffset { get; private set; }
        public static float MaximumReviveProtectionEndingAudioSeekError { get; private set; }
        public static NetworkReviveInterruptionReason LastReviveInterruptionReason { get; private set; }
        public static int PartyDefeatSignalsPlayed { get; private set; }
        public static NetworkPartyDefeatPhase LastPartyDefeatPhase { get; private set; }
        public static int RecoveryTransitionSignalsPlayed { get; private set; }
        /// <summary>
        /// One bit per HostRecoveryTransitionStage value, set when that stage's signal is
        /// requested.
        /// </summary>
        public static int RecoveryTransitionSignalStageMask { get; private set; }
        public static HostRecoveryTransitionStage LastRecoveryTransitionSignalStage { get; private set; }
        /// <summary>
        /// Per-hero contact voices, indexed by the role's enum value. They are not part of the
        /// pool, so Update never touches their volume.
        /// </summary>
        private readonly AudioSource[] bossRuneContactSources = new AudioSource[3];
        /// <summary>
        /// Read-only alias of SfxVolume. SetVolume is its setter counterpart.
        /// </summary>
        public static float Volume => SfxVolume;
        public static int HeroLaunchSignalsPlayed { get; private set; }
        /// <summary>
        /// Role bits and counters for launch cues, recorded before playback is attempted, so they
        /// count requests.
        /// </summary>
        public static int HeroLaunchRoleMask { get; private set; }
        public static int HeroLaunchHapticRequests { get; private set; }
        public static int RemoteRoleAttackSignalsPlayed { get; private set; }
        public static int RemoteRoleAttackLateSignalsSkipped { get; private set; }
        public static int RemoteRoleAttackRoleMask { get; private set; }
        public static float LastRemoteRoleAttackPlaybackOffset { get; private set; }
        public static float MaximumRemoteRoleAttackSeekError { get; private set; }
        public static HeroRoleId LastHeroLaunchRole { get; private set; }
        public static CombatCue LastHeroLaunchCue { get; private set; }
        public static CombatHaptic LastHeroLaunchHaptic { get; private set; }
        public static int HeroLaunchPrewarmRequests { get; private set; }
        /// <summary>
        /// Bit i is set once the i-th entry of the prewarm array (Lumi, Bram, Nox in that order)
        /// has had LoadAudioData called. Bits are never cleared.
        /// </summary>
        public static int HeroLaunchPrewarmedCueMask { get; private set; }
        public static int LineupSelectionSignalsPlayed { get; private set; }
        public static int LineupSelectionRoleMask { get; private set; }
        public static int LineupSelectionHapticRequests { get; private set; }
        /// <summary>
        /// Unlike LineupSelectionHapticRequests, this counts only requests made while haptics were
        /// enabled.
        /// </summary>
        public static int LineupSelectionHapticsDispatched { get; private set; }
        public static HeroRoleId LastLineupSelectionRole { get; private set; }
        public static CombatCue LastLineupSelectionCue { get; private set; }
        public static CombatHaptic LastLineupSelectionHaptic { get; private set; }
        public static int LineupSelectionPrewarmRequests { get; private set; }
        public static int LineupSelectionPrewarmedCueMask { get; private set; }

        private void Awake()
        {
            // Claims the static slot unconditionally, so a later CombatFeedback that wakes takes
            // over as the one the static methods use.
            instance = this;
            // Each volume is read with its default and a 0..1 range as arguments. The master value
            // goes straight to AudioListener.volume, which scales every voice, ambience included.
            MasterVolume = SettingsPersistence.ReadFloat(
                MasterVolumeKey,
                DefaultMasterVolume,
                0f,
                1f);
            // The stored SfxVolumeKey value wins. Without one, the default passed in is the legacy
            // key's value, and without that it is 0.8.
            SfxVolume = SettingsPersistence.ReadFloat(
                SfxVolumeKey,
                SettingsPersistence.ReadFloat(
                    LegacySfxVolumeKey,
                    DefaultSfxVolume,
                    0f,
                    1f),
                0f,
                1f);
            MusicVolume = SettingsPersistence.ReadFloat(
                MusicVolumeKey,
                DefaultMusicVolume,
                0f,
                1f);
            HapticsEnabled = SettingsPersistence.ReadInt(HapticsKey, 1) == 1;
            AudioListener.volume = MasterVolume;
            // Both 2D voices (spatialBlend 0) are created before ApplyVolumes runs at the end,
            // which is what gives them their starting volume.
            localSource = CreateSource("Local Combat Audio", 0f);
            localBossRuneResultSource = CreateSource("Local Boss Rune Result Audio", 0f);
            // Creates the three hero contact voices named 1 to 3. A 0.92 blend makes them mostly
            // positional.
            for (int index = 0; index < bossRuneContactSources.Length; index++)
            {
                bossRuneContactSources[index] = CreateSource(
                    $"Boss Rune Contact Audio {index + 1}",
                    0.92f);
            }
            // Ambience starts immediately at MusicVolume, using an authored clip if Resources has
            // one, otherwise an 8 s synthesized loop.
            ambienceSource = CreateSource("Rift Temple Ambience", 0f);
            ambienceSource.loop = true;
            ambienceSource.clip = LoadOrCreateAmbience();
            ambienceSource.volume = MusicVolume;
            ambienceSource.Play();

            // Mobile keeps a smaller spatial voice pool than PC.
            int count = Application.isMobilePlatform ? 6 : 12;
            // Builds the pool. A count of 6 on mobile and 12 elsewhere is the maximum number of 3D
            // cues that can sound at once.
            for (int index = 0; index < count; index++)
            {
                spatialSources.Add(CreateSource(
                    $"Spatial Combat Audio {index + 1}",
                    0.86f));
                // Keeps spatialCues the same length as spatialSources. The LumiFootstep
                // placeholder's priority of 220 makes an idle slot rank as least important and as
                // duckable.
                spatialCues.Add(CombatCue.LumiFootstep);
            }
            // Sets every voice's starting volume from the values just loaded.
            ApplyVolumes();
        }

        private void Update()
        {
            // Unscaled time keeps the duck easing even when Time.timeScale is 0.
            float targetDuck = Time.unscaledTime < mixDuckUntil ? 1f : 0f;
            // Rises at 12 per second and falls at 4.5 per second, so a full duck arrives in about
            // 0.083 s and fades out in about 0.22 s after the window closes.
            currentDuck = Mathf.MoveTowards(
                currentDuck,
                targetDuck,
                Time.unscaledDeltaTime * (targetDuck > currentDuck ? 12f : 4.5f));
            // Ducks music down to 58 percent. At the default 0.35 music volume, a full duck gives
            // 0.203.
            if (ambienceSource != null)
                ambienceSource.volume = MusicVolume *
                                        Mathf.Lerp(1f, 0.58f, currentDuck);
            // Recomputes every pool voice's volume each frame from SfxVolume and the duck, using
            // the cue last recorded for that slot.
            for (int index = 0; index < spatialSources.Count; index++)
            {
                var source = spatialSources[index];
                if (source == null)
                    continue;
                var profile = CueMixProfile.For(spatialCues[index]);
                // Only priority 160 and above is ducked: footsteps (220), RewardCollect (188) and
                // idle placeholder slots. At 0.8 effects volume, a fully ducked footstep voice
                // runs at 0.384.
                bool duckable = profile.Priority >= 160;
                source.volume = SfxVolume * (duckable
                    ? Mathf.Lerp(1f, 0.48f, currentDuck)
                    : 1f);
            }
        }

        /// <summary>
        /// Creates a child GameObject with an AudioSource that does not play on awake. It uses
        /// logarithmic rolloff between 2 m and 18 m with no Doppler. Its priority of 128 (3D) or 64
        /// (2D) is only a default, since each play path writes the cue's own priority.
        /// </summary>
        private AudioSource CreateSource(
            string sourceName,
            float spatialBlend)
        {
            GameObject sourceObject = new GameObject(sourceName);
            sourceObject.transform.SetParent(transform, false);
            var source = sourceObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = spatialBlend;
            source.rolloffMode = AudioRolloffMode.Logarithmic;
            source.minDistance = 2f;
            source.maxDistance = 18f;
            source.dopplerLevel = 0f;
            source.priority = spatialBlend > 0f ? 128 : 64;
            return source;
        }

        // The settings slider may be loaded through Unity's loose serialized
        // float conversions. Ignore NaN/Infinity so the audio listener and the
        // ambience/source gains remain finite even from a malformed UI value.
        public static void SetMasterVolume(
            float value)
        {
            // Per the comment above, a non-finite value is replaced by the default before the 0..1
            // limit. The result goes straight to AudioListener.volume, so this works even when no
            // component exists.
            MasterVolume = SettingsValueSafety.FiniteRange(
                value,
                DefaultMasterVolume,
                0f,
                1f);
            AudioListener.volume = MasterVolume;
            SettingsPersistence.SetFloat(MasterVolumeKey, MasterVolume);
        }

        public static void SetSfxVolume(float value)
        {
            // The value is stored even with no instance. Voices then pick it up when Awake reads
            // the setting.
            SfxVolume = SettingsValueSafety.FiniteRange(
                value,
                DefaultSfxVolume,
                0f,
                1f);
            instance?.ApplyVolumes();
            SettingsPersistence.SetFloat(SfxVolumeKey, SfxVolume);
        }

        public static void SetMusicVolume(float value)
        {
            MusicVolume = SettingsValueSafety.FiniteRange(
                value,
                DefaultMusicVolume,
                0f,
                1f);
            instance?.ApplyVolumes();
            SettingsPersistence.SetFloat(MusicVolumeKey, MusicVolume);
        }

        /// <summary>
        /// Alias kept for callers that set effects volume through the older name.
        /// </summary>
        public static void SetVolume(float value) => SetSfxVolume(value);

        /// <summary>
        /// Sets every voice to the raw setting. Update reapplies the duck to the pool and ambience
        /// on the next frame, while the contact and rune voices keep this value until their next
        /// play sets SfxVolume times the cue's mix volume.
        /// </summary>
        private void ApplyVolumes()
        {
            if (localSource != null) localSource.volume = SfxVolume;
            if (localBossRuneResultSource != null)
                localBossRuneResultSource.volume = SfxVolume;
            foreach (var source in bossRuneContactSources)
                if (source != null) source.volume = SfxVolume;
            if (ambienceSource != null) ambienceSource.volume = MusicVolume;
            foreach (var source in spatialSources)
                if (source != null) source.volume = SfxVolume;
        }

        /// <summary>
        /// Takes effect at once, because Pulse reads HapticsEnabled on every call.
        /// </summary>
        public static void SetHaptics(bool enabled)
        {
            HapticsEnabled = enabled;
            SettingsPersistence.SetInt(HapticsKey, HapticsEnabled ? 1 : 0);
        }

        /// <summary>
        /// Plays a cue on the shared 2D voice. The haptic is part of the same gate, so a cue
        /// refused for lack of an instance or by its gap also skips its Medium pulse.
        /// </summary>
        public static void Play(CombatCue cue, bool haptic = false)
        {
            if (!TryGetInstance(out var feedback) || !feedback.CanPlay(cue)) return;
            var mix = CueMixProfile.For(cue);
            feedback.RegisterMix(mix);
            // Shared voice: overlapping one-shots all take the priority of the most recent call.
            feedback.localSource.priority = mix.Priority;
            // The scale multiplies the voice's SfxVolume. A cue without a mix entry, such as
            // Attack, plays at 0.78 × 0.8 = 0.624 before master volume.
            feedback.localSource.PlayOneShot(
                feedback.GetClip(cue),
                mix.Volume);
            Vibrate(haptic);
        }

        // Launch identity is a separate presentation bucket, not a reuse of
        // selection confirmation or a generic party rally. Its per-hero
        // phrase and haptic make the first committed frame unambiguous
        // while the advanced scene continues its cleanup.
        public static void PlayHeroLaunch(HeroRoleId role)
        {
            // Any role other than Lumi or Bram gets the Nox cue and the Medium haptic.
            CombatCue cue = role switch
            {
                HeroRoleId.Lumi => CombatCue.HeroLaunchLumi,
                HeroRoleId.Bram => CombatCue.HeroLaunchBram,
                _ => CombatCue.HeroLaunchNox
            };
            var haptic = role switch
            {
                HeroRoleId.Lumi => CombatHaptic.Light,
                HeroRoleId.Bram => CombatHaptic.Heavy,
                _ => CombatHaptic.Medium
            };
            // Counters and last values are written before Play, so they record requests even when
            // Play drops the cue to its gap or a missing instance.
            HeroLaunchSignalsPlayed++;
            HeroLaunchRoleMask |= 1 << (int)role;
            HeroLaunchHapticRequests++;
            LastHeroLaunchRole = role;
            LastHeroLaunchCue = cue;
            LastHeroLaunchHaptic = haptic;
            Play(cue);
            // The pulse is sent separately, because Play is called without its haptic flag, and
            // still passes through the enable check and the 35 ms gate in Pulse.
            Pulse(haptic);
        }

        /// <summary>
        /// Makes the three committed launch clips resident before a lineup
        /// transition calls <see cref="PlayHeroLaunch"/>. Lazy creation and
        /// <see cref="AudioClip.LoadAudioData"/> are deliberately outside the
        /// arena teardown and first scene frame. No audio source plays here,
        /// and repeated lineup exits reuse the same already-loaded clips.
        /// </summary>
        public static bool PrewarmHeroLaunchFeedback()
        {
            // Counts every call, including those that return false for lack of an instance.
            HeroLaunchPrewarmRequests++;
            if (!TryGetInstance(out var feedback)) return false;
            CombatCue[] cues =
            {
                CombatCue.HeroLaunchLumi,
                CombatCue.HeroLaunchBram,
                CombatCue.HeroLaunchNox
            };
            // GetClip creates and caches each clip on first use, so the later PlayHeroLaunch only
            // finds it in the dictionary.
            for (int index = 0; index < cues.Length; index++)
            {
                var clip = feedback.GetClip(cues[index]);
                if (clip == null) continue;
                clip.LoadAudioData();
                HeroLaunchPrewarmedCueMask |= 1 << index;
            }
            // True once all three bits have been set by this or any earlier call.
            return (HeroLaunchPrewarmedCueMask & 0b111) == 0b111;
        }

        // Selection confirmation keeps three distinct per-hero cues, separate
        // from the launch identity cues.
        public static void PlayLineupSelection(HeroRoleId role)
        {
            CombatCue cue = role switch
            {
                HeroRoleId.Lumi => CombatCue.HeroSelectLumi,
                HeroRoleId.Bram => CombatCue.HeroSelectBram,
                _ => CombatCue.HeroSelectNox
            };
            CombatHaptic haptic = role switch
            {
                HeroRoleId.Lumi => CombatHaptic.Light,
                HeroRoleId.Bram => CombatHaptic.Heavy,
                _ => CombatHaptic.Medium
            };
            LineupSelectionSignalsPlayed++;
            LineupSelectionRoleMask |= 1 << (int)role;
            LineupSelectionHapticRequests++;
            LastLineupSelectionRole = role;
            LastLineupSelectionCue = cue;
            LastLineupSelectionHaptic = haptic;
            Play(cue);
            // The dispatch counter moves only when haptics are enabled, though the 35 ms gate in
            // Pulse can still drop the pulse itself.
            if (HapticsEnabled)
            {
                LineupSelectionHapticsDispatched++;
                Pulse(haptic);
            }
        }

        /// <summary>
        /// Warms the three immutable local attribute clips during the idle
        /// lobby. This deliberately creates/loads clips but never plays an
        /// AudioSource or calls a haptic request, leaving the first physical
        /// attribute and name updates isolated from lazy resource work.
        /// </summary>
        public static bool PrewarmLineupSelectionFeedback()
        {
            LineupSelectionPrewarmRequests++;
            if (!TryGetInstance(out var feedback)) return false;
            CombatCue[] cues =
            {
                CombatCue.HeroSelectLumi,
                CombatCue.HeroSelectBram,
                CombatCue.HeroSelectNox
            };
            for (int index = 0; index < cues.Length; index++)
            {
                var clip = feedback.GetClip(cues[index]);
                if (clip == null) continue;
                clip.LoadAudioData();
                LineupSelectionPrewarmedCueMask |= 1 << index;
            }
            return (LineupSelectionPrewarmedCueMask & 0b111) == 0b111;
        }

        public static bool PrewarmBossWarning(NetworkEnemyAction action)
        {
            // Only the two boss actions are prewarmed. Every other action returns false without
            // touching any clip.
            if (action != NetworkEnemyAction.BossPulse &&
                action != NetworkEnemyAction.BossFissure)
                return false;
            if (!TryGetInstance(out var feedback)) return false;
            var clip = feedback.GetClip(WarningCue(action));
            if (clip == null) return false;
            // Direct procedural clips are already decoded and simply leave
            // the data resident.
            clip.LoadAudioData();
            return true;
        }

        public static void PlayAt(CombatCue cue, Vector3 position, bool haptic = false)
        {
            // Order matters here. CanPlay stamps the cue's time before a voice is sought, so a cue
            // dropped for lack of a voice still blocks repeats within its gap.
            if (!TryGetInstance(out var feedback) || !feedback.CanPlay(cue)) return;
            var source = feedback.AcquireSpatialSource(CueMixProfile.For(cue));
            // No voice to use or steal. The cue is dropped, but the requested haptic still fires.
            if (source < 0)
            {
                Vibrate(haptic);
                return;
            }
            var audio = feedback.spatialSources[source];
            // Records the cue so later priority comparisons and Update's ducking judge this voice
            // by what it now plays.
            feedback.spatialCues[source] = cue;
            var mix = CueMixProfile.For(cue);
            feedback.RegisterMix(mix);
            audio.transform.position = position;
            audio.priority = mix.Priority;
            // Pool voices are shared with the seeked paths that use other blends and ranges, so
            // the defaults are restored on every start.
            audio.spatialBlend = 0.86f;
            audio.minDistance = 2f;
            audio.maxDistance = 18f;
            // Stop cuts whatever the voice was playing, which is how a stolen lower-priority cue
            // is ended.
            audio.Stop();
            audio.PlayOneShot(feedback.GetClip(cue), mix.Volume);
            Vibrate(haptic);
        }

        /// <summary>
        /// Returns how many seconds after an outcome its seeked audio can still start: the smaller
        /// of the late limit and clip length minus 10 ms, but never below 0. For GuardImpact's 0.28
        /// s procedural clip this gives min(0.27, 0.40) = 0.27. It returns 0 without an instance.
        /// </summary>
        public static float SurvivalResultAudioLifetime(
            NetworkSurvivalOutcome outcome)
        {
            if (!TryGetInstance(out var feedback)) return 0f;
            // ReviveProtected is sized against PartyRally, the cue PlayReviveProtectionResult
            // plays, and uses that path's own late limit.
            var cue = outcome switch
            {
                NetworkSurvivalOutcome.Dodged => CombatCue.PerfectDodge,
                NetworkSurvivalOutcome.Shielded => CombatCue.AegisImpact,
                NetworkSurvivalOutcome.Guarded => CombatCue.GuardImpact,
                NetworkSurvivalOutcome.ReviveProtected => CombatCue.PartyRally,
                _ => CombatCue.Hit
            };
            var clip = feedback.GetClip(cue);
            float maximum = outcome ==
                            NetworkSurvivalOutcome.ReviveProtected
                ? ReviveProtectionResultMaximumLateAge
                : SurvivalResultMaximumLateAge;
            return clip == null
                ? 0f
                : Mathf.Max(0f, Mathf.Min(clip.length - 0.01f, maximum));
        }

        public static bool PlaySurvivalResult(
            NetworkSurvivalOutcome outcome,
            Vector3 position,
            float presentationAge = 0f)
        {
            // Outcomes other than Dodged, Guarded or Shielded, ReviveProtected included, play the
            // Hit cue here.
            CombatCue cue = outcome switch
            {
                NetworkSurvivalOutcome.Dodged => CombatCue.PerfectDodge,
                NetworkSurvivalOutcome.Guarded => CombatCue.GuardImpact,
                NetworkSurvivalOutcome.Shielded => CombatCue.AegisImpact,
                _ => CombatCue.Hit
            };
            // Negative ages are treated as 0. The stored age is recorded even when the call later
            // fails.
            presentationAge = Mathf.Max(0f, presentationAge);
            LastSurvivalResultPresentationAge = presentationAge;
            if (!TryGetInstance(out var feedback)) return false;
            var clip = feedback.GetClip(cue);
            // Too late to start. For example, Hit's 0.13 s clip is skipped at age 0.125, because
            // 0.125 is at least 0.12, even though that is under the 0.40 s limit.
            if (clip == null || presentationAge >= SurvivalResultMaximumLateAge ||
                presentationAge >= clip.length - 0.01f)
            {
                SurvivalResultAudioLateSignalsSkipped++;
                return false;
            }
            // A gap refusal or a missing voice returns false without touching the late counter.
            if (!feedback.CanPlay(cue)) return false;
            var mix = CueMixProfile.For(cue);
            int sourceIndex = feedback.AcquireSpatialSource(mix);
            if (sourceIndex < 0) return false;
            var source = feedback.spatialSources[sourceIndex];
            feedback.spatialCues[sourceIndex] = cue;
            feedback.RegisterMix(mix);
            source.transform.position = position;
            source.priority = mix.Priority;
            // A tighter 1.6 m to 16 m range and a 0.9 blend, set on the voice for this play only.
            source.spatialBlend = 0.9f;
            source.minDistance = 1.6f;
            source.maxDistance = 16f;
            source.Stop();
            // Assigning the clip and calling Play, rather than PlayOneShot, is what allows a start
            // offset. The voice begins presentationAge seconds into the clip so the sound lines up
            // with when the event happened.
            source.clip = clip;
            source.time = Mathf.Min(presentationAge, clip.length - 0.01f);
            source.volume = SfxVolume * mix.Volume;
            source.Play();
            LastSurvivalResultAudioCue = cue;
            LastSurvivalResultSpatialBlend = source.spatialBlend;
            LastSurvivalResultAudioPlaybackOffset = source.time;
            // Tracks the largest gap between the requested age and the offset Unity actually
            // accepted.
            MaximumSurvivalResultAudioSeekError = Mathf.Max(
                MaximumSurvivalResultAudioSeekError,
                Mathf.Abs(source.time - presentationAge));
            // Only these three outcomes have their own counters. Hit and others play without one.
            if (outcome == NetworkSurvivalOutcome.Guarded)
                GuardImpactSignalsPlayed++;
            else if (outcome == NetworkSurvivalOutcome.Shielded)
                AegisImpactSignalsPlayed++;
            else if (outcome == NetworkSurvivalOutcome.Dodged)
                PerfectDodgeSpatialSignalsPlayed++;
            return true;
        }

        /// <summary>
        /// Plays one spatial receipt for the revive protection result.
        /// This deliberately does not reuse the generic per-action survival
        /// result bucket.
        /// </summary>
        public static bool PlayReviveProtectionResult(
            Vector3 position,
            float presentationAge = 0f)
        {
            // Same seeked routine as PlaySurvivalResult, but always PartyRally with the revive
            // late limit. PartyRally's 0.28 s clip caps the start at 0.27 s.
            presentationAge = Mathf.Max(0f, presentationAge);
            LastReviveProtectionResultPresentationAge = presentationAge;
            if (!TryGetInstance(out var feedback)) return false;
            var cue = CombatCue.PartyRally;
            var clip = feedback.GetClip(cue);
            if (clip == null ||
                presentationAge >= ReviveProtectionResultMaximumLateAge ||
                presentationAge >= clip.length - 0.01f)
            {
                ReviveProtectionResultAudioLateSignalsSkipped++;
                return false;
            }
            if (!feedback.CanPlay(cue)) return false;
            var mix = CueMixProfile.For(cue);
            int sourceIndex = feedback.AcquireSpatialSource(mix);
            if (sourceIndex < 0) return false;
            var source = feedback.spatialSources[sourceIndex];
            feedback.spatialCues[sourceIndex] = cue;
            feedback.RegisterMix(mix);
            source.transform.position = position;
            source.priority = mix.Priority;
            source.spatialBlend = 0.9f;
            source.minDistance = 1.6f;
            source.maxDistance = 16f;
            source.Stop();
            source.clip = clip;
            source.time = Mathf.Min(presentationAge, clip.length - 0.01f);
            source.volume = SfxVolume * mix.Volume;
            source.Play();
            LastReviveProtectionResultAudioPlaybackOffset = source.time;
            MaximumReviveProtectionResultAudioSeekError = Mathf.Max(
                MaximumReviveProtectionResultAudioSeekError,
                Mathf.Abs(source.time - presentationAge));
            ReviveProtectionResultAudioSignalsPlayed++;
            return true;
        }

        // Audio and haptic consume the same immutable gameplay continuation
        // age. A delayed replicated visual cannot replay its band after the
        // 180 ms fresh-local authored window has closed.
        public static bool PlaySurvivalResultHaptic(
            CombatHaptic haptic,
            float presentationAge)
        {
            // Requests at or after 0.18 s are counted as late and dropped. Played counts hand-offs
            // to Pulse, which may still drop them if haptics are off or within 35 ms of the
            // previous pulse.
            presentationAge = Mathf.Max(0f, presentationAge);
            SurvivalResultHapticRequests++;
            if (presentationAge >= SurvivalResultHapticFreshnessWindow)
            {
                SurvivalResultHapticsLateSkipped++;
                return false;
            }
            SurvivalResultHapticsPlayed++;
            Pulse(haptic);
            return true;
        }

        public static bool PlayBossRuneBossReaction(
            BossRuneBossReaction reaction,
            Vector3 position,
            float presentationAge = 0f)
        {
            // Without an instance nothing is counted, unlike the contact path, which counts
            // requests first.
            if (!TryGetInstance(out var feedback)) return false;
            CombatCue cue = reaction switch
            {
                BossRuneBossReaction.CoreFlare => CombatCue.BossRuneCoreFlare,
                BossRuneBossReaction.EnergyBackflow => CombatCue.BossRuneEnergyBackflow,
                _ => CombatCue.BossRuneShieldCrack
            };
            var clip = feedback.GetClip(cue);
            presentationAge = Mathf.Max(0f, presentationAge);
            // Boss reactions allow up to 0.50 s of lateness, and the clip length minus 10 ms still
            // applies. ShieldCrack's 0.52 s clip caps the start at 0.51 s, so the 0.50 limit
            // decides.
            if (clip == null || presentationAge >= 0.50f ||
                presentationAge >= clip.length - 0.01f)
            {
                BossRuneBossReactionLateSignalsSkipped++;
                return false;
            }
            if (!feedback.CanPlay(cue)) return false;
            var mix = CueMixProfile.For(cue);
            int sourceIndex = feedback.AcquireSpatialSource(mix);
            if (sourceIndex < 0) return false;
            var source = feedback.spatialSources[sourceIndex];
            feedback.spatialCues[sourceIndex] = cue;
            feedback.RegisterMix(mix);
            source.transform.position = position;
            source.priority = mix.Priority;
            // Wider 2.5 m to 26 m range with a 0.94 blend, so boss reactions carry farther than
            // hero-scale cues.
            source.spatialBlend = 0.94f;
            source.minDistance = 2.5f;
            source.maxDistance = 26f;
            source.Stop();
            source.clip = clip;
            source.time = Mathf.Min(presentationAge, clip.length - 0.01f);
            source.volume = SfxVolume * mix.Volume;
            source.Play();
            BossRuneBossReactionSignalsPlayed++;
            // The offset recorded here is the requested age, not source.time as in the other
            // seeked paths.
            BossRuneBossReactionCueMask |= 1 << (int)reaction;
            LastBossRuneBossReactionPosition = position;
            LastBossRuneBossReactionSpatialBlend = source.spatialBlend;
            LastBossRuneBossReactionMinDistance = source.minDistance;
            LastBossRuneBossReactionMaxDistance = source.maxDistance;
            LastBossRuneBossReactionPlaybackOffset = presentationAge;
            MaximumBossRuneBossReactionPlaybackOffset = Mathf.Max(
                MaximumBossRuneBossReactionPlaybackOffset,
                presentationAge);
            if (reaction == BossRuneBossReaction.CoreFlare)
                BossRuneCoreFlareSignalsPlayed++;
            else if (reaction == BossRuneBossReaction.EnergyBackflow)
                BossRuneEnergyBackflowSignalsPlayed++;
            else
                BossRuneShieldCrackSignalsPlayed++;
            return true;
        }

        /// <summary>
        /// Plays a hero's boss-rune contact reaction on that hero's own
        /// contact voice: guard on intercept, dodge on recovery, otherwise
        /// the hero's impact cue.
        /// </summary>
        public static bool PlayBossRuneContact(
            BossRuneCharacterReaction reaction,
            HeroRoleId role,
            Vector3 position,
            float presentationAge = 0f)
        {
            // Requests, role bits and the chosen cue are recorded before the instance check, so
            // they count calls even when nothing plays.
            presentationAge = Mathf.Max(0f, presentationAge);
            BossRuneContactAudioRequests++;
            BossRuneContactAudioRoleMask |= 1 << (int)role;
            // Intercept and dodge share one cue across heroes. Any other reaction plays the hero's
            // own impact, with Nox for roles other than Lumi or Bram.
            CombatCue cue = reaction switch
            {
                BossRuneCharacterReaction.InterceptGuard => CombatCue.GuardImpact,
                BossRuneCharacterReaction.DodgeRecovery => CombatCue.PerfectDodge,
                _ => role switch
                {
                    HeroRoleId.Lumi => CombatCue.LumiImpact,
                    HeroRoleId.Bram => CombatCue.BramImpact,
                    _ => CombatCue.NoxImpact
                }
            };
            LastBossRuneContactAudioCue = cue;
            if (!TryGetInstance(out var feedback)) return false;
            var clip = feedback.GetClip(cue);
            if (clip == null || presentationAge >= 0.50f ||
                presentationAge >= clip.length - 0.01f)
            {
                BossRuneContactAudioLateSignalsSkipped++;
                return false;
            }
            // CanPlay is per cue, so two heroes triggering the same cue within its gap count here
            // as a duplicate even on different voices.
            if (!feedback.CanPlay(cue))
            {
                BossRuneContactAudioDuplicateSignalsSuppressed++;
                return false;
            }
            var mix = CueMixProfile.For(cue);
            // Role values outside 0..2 are clamped onto the nearest of the three voices.
            var source = feedback.bossRuneContactSources[
                Mathf.Clamp((int)role, 0, feedback.bossRuneContactSources.Length - 1)];
            if (source == null) return false;
            feedback.RegisterMix(mix);
            source.transform.position = position;
            source.priority = mix.Priority;
            source.spatialBlend = 0.92f;
            source.minDistance = 1.25f;
            source.maxDistance = 14f;
            // Restarting the hero's own voice cuts only that hero's previous contact sound. Other
            // heroes' voices and the pool are untouched.
            source.Stop();
            source.clip = clip;
            source.time = Mathf.Min(presentationAge, clip.length - 0.01f);
            source.volume = SfxVolume * mix.Volume;
            source.Play();
            BossRuneContactAudioSignalsPlayed++;
            LastBossRuneContactAudioPosition = position;
            LastBossRuneContactAudioSpatialBlend = source.spatialBlend;
            LastBossRuneContactAudioPlaybackOffset = source.time;
            MaximumBossRuneContactAudioSeekError = Mathf.Max(
                MaximumBossRuneContactAudioSeekError,
                Mathf.Abs(source.time - presentationAge));
            return true;
        }

        public static void PlayRoleAttackLayer(
            HeroRoleId role,
            Vector3 position,
            int comboStep = 1)
        {
            // Only Lumi distinguishes combo steps: step 3 or more plays the finisher. The default
            // step of 1 gives the plain impact.
            CombatCue cue = role switch
            {
                HeroRoleId.Lumi when comboStep >= 3 => CombatCue.LumiFinisher,
                HeroRoleId.Lumi => CombatCue.LumiImpact,
                HeroRoleId.Bram => CombatCue.BramImpact,
                _ => CombatCue.NoxImpact
            };
            PlayAt(cue, position);
        }

        public static void PlayRoleAttackAccent(
            HeroRoleId role,
            Vector3 position)
        {
            // One accent per hero, played through the same gap and pool rules as PlayAt.
            CombatCue cue = role switch
            {
                HeroRoleId.Lumi => CombatCue.LumiAttackAccent,
                HeroRoleId.Bram => CombatCue.BramAttackAccent,
                _ => CombatCue.NoxAttackAccent
            };
            PlayAt(cue, position);
        }

        public static bool PlayRemoteRoleAttackLayer(
            HeroRoleId role,
            Vector3 position,
            int comboStep,
            float presentationAge)
        {
            // Same cue choice as PlayRoleAttackLayer, but late and seeked. LumiImpact's 0.11 s
            // clip refuses ages from about 0.10 s, well before the 0.45 s limit.
            var cue = role switch
            {
                HeroRoleId.Lumi when comboStep >= 3 => CombatCue.LumiFinisher,
                HeroRoleId.Lumi => CombatCue.LumiImpact,
                HeroRoleId.Bram => CombatCue.BramImpact,
                _ => CombatCue.NoxImpact
            };
            presentationAge = Mathf.Max(0f, presentationAge);
            if (!TryGetInstance(out var feedback)) return false;
            var clip = feedback.GetClip(cue);
            if (clip == null ||
                presentationAge >= RemoteRoleAttackMaximumLateAge ||
                presentationAge >= clip.length - 0.01f)
            {
                RemoteRoleAttackLateSignalsSkipped++;
                return false;
            }
            // A refused or unplaced layer returns false without counting as late.
            if (!feedback.CanPlay(cue)) return false;
            var mix = CueMixProfile.For(cue);
            var source = feedback.AcquireSpatialSource(mix);
            if (source < 0) return false;
            var audio = feedback.spatialSources[source];
            feedback.spatialCues[source] = cue;
            feedback.RegisterMix(mix);
            audio.transform.position = position;
            audio.priority = mix.Priority;
            audio.spatialBlend = 0.9f;
            audio.minDistance = 1.6f;
            audio.maxDistance = 16f;
            audio.Stop();
            audio.clip = clip;
            audio.time = Mathf.Min(presentationAge, clip.length - 0.01f);
            audio.volume = SfxVolume * mix.Volume;
            audio.Play();
            LastRemoteRoleAttackPlaybackOffset = audio.time;
            MaximumRemoteRoleAttackSeekError = Mathf.Max(
                MaximumRemoteRoleAttackSeekError,
                Mathf.Abs(audio.time - presentationAge));
            RemoteRoleAttackSignalsPlayed++;
            RemoteRoleAttackRoleMask |= 1 << (int)role;
            return true;
        }

        public static void PlayPartyCommand(
            NetworkPartyCommandKind kind,
            HeroRoleId role,
            Vector3 position)
        {
            // None plays nothing and leaves the counters unchanged.
            if (kind == NetworkPartyCommandKind.None) return;
            CombatCue call = kind switch
            {
                NetworkPartyCommandKind.Focus => CombatCue.PartyFocus,
                NetworkPartyCommandKind.Rally => CombatCue.PartyRally,
                _ => CombatCue.PartyEvade
            };
            CombatCue accent = role switch
            {
                HeroRoleId.Lumi => CombatCue.LumiAttackAccent,
                HeroRoleId.Bram => CombatCue.BramAttackAccent,
                _ => CombatCue.NoxAttackAccent
            };
            // Both cues go through PlayAt separately, each with its own gap check and voice, so
            // one can play while the other is dropped.
            PlayAt(call, position);
            PlayAt(accent, position);
            // Lumi and Bram always get Light and Heavy. Other roles get Critical only for Evade,
            // otherwise Medium.
            Pulse(role switch
            {
                HeroRoleId.Lumi => CombatHaptic.Light,
                HeroRoleId.Bram => CombatHaptic.Heavy,
                _ => kind == NetworkPartyCommandKind.Evade
                    ? CombatHaptic.Critical
                    : CombatHaptic.Medium
            });
            LastPartyCommandKind = kind;
            LastPartyCommandRole = role;
            PartyCommandSignalsPlayed++;
        }

        public static void PresentReviveInterruption(
            NetworkReviveInterruptionReason reason)
        {
            // None is ignored. The cue plays on the 2D voice, so every listener hears it at the
            // same level.
            if (reason == NetworkReviveInterruptionReason.None)
                return;
            // Reasons other than Moved or Action, Hit included, use the hit break cue.
            CombatCue cue = reason switch
            {
                NetworkReviveInterruptionReason.Moved =>
                    CombatCue.ReviveBreakMove,
                NetworkReviveInterruptionReason.Action =>
                    CombatCue.ReviveBreakAction,
                _ => CombatCue.ReviveBreakHit
            };
            Play(cue);
            // Moved and any unlisted reason get Light. Action gets Medium and Hit gets Damage.
            Pulse(reason switch
            {
                NetworkReviveInterruptionReason.Action => CombatHaptic.Medium,
                NetworkReviveInterruptionReason.Hit => CombatHaptic.Damage,
                _ => CombatHaptic.Light
            });
            LastReviveInterruptionReason = reason;
            ReviveInterruptionSignalsPlayed++;
        }

        /// <summary>
        /// Presents the authoritative revive protection ending once at the
        /// downed owner's anchor. The owner also receives one light pulse
        /// when the result is still fresh; other spectators hear the same
        /// spatial event without a vibration.
        /// </summary>
        public static bool PresentReviveProtectionEnding(
            Vector3 position,
            bool localOwner,
            float presentationAge = 0f)
        {
            // The haptic is decided before the instance lookup, so a fresh local owner is pulsed
            // even when no audio can play.
            presentationAge = Mathf.Max(0f, presentationAge);
            LastReviveProtectionEndingPresentationAge = presentationAge;
            bool localHapticPlayed = false;
            if (localOwner)
            {
                LocalReviveProtectionEndingHapticRequests++;
                // The companion ending only represents the same fresh result;
                // delayed protection results do not pulse.
                if (presentationAge < ReviveProtectionEndingHapticFreshnessWindow)
                {
                    LocalReviveProtectionEndingHapticsPlayed++;
                    Pulse(CombatHaptic.Light);
                    localHapticPlayed = true;
                }
                else LocalReviveProtectionEndingHapticsLateSkipped++;
            }
            // The return value is true when the audio played. Otherwise it reports whether the
            // local pulse was sent.
            if (!TryGetInstance(out var feedback)) return localHapticPlayed;
            var cue = CombatCue.ReviveGuardEnding;
            var clip = feedback.GetClip(cue);
            // Audio has its own 0.24 s limit. At age 0.15 a local owner gets no pulse (0.15 is at
            // least 0.10), but ReviveGuardEnding's 0.22 s clip still starts 0.15 s in, since 0.15
            // is below both 0.21 and 0.24.
            if (clip == null || presentationAge >= ReviveProtectionEndingMaximumLateAge ||
                presentationAge >= clip.length - 0.01f)
            {
                ReviveProtectionEndingAudioLateSignalsSkipped++;
                return localHapticPlayed;
            }
            if (!feedback.CanPlay(cue)) return localHapticPlayed;
            var mix = CueMixProfile.For(cue);
            int sourceIndex = feedback.AcquireSpatialSource(mix);
            if (sourceIndex < 0) return localHapticPlayed;
            var source = feedback.spatialSources[sourceIndex];
            feedback.spatialCues[sourceIndex] = cue;
            feedback.RegisterMix(mix);
            source.transform.position = position;
            source.priority = mix.Priority;
            source.spatialBlend = 0.86f;
            source.minDistance = 2f;
            source.maxDistance = 18f;
            source.Stop();
            source.clip = clip;
            source.time = Mathf.Min(presentationAge, clip.length - 0.01f);
            source.volume = SfxVolume * mix.Volume;
            source.Play();
            LastReviveProtectionEndingAudioPlaybackOffset = source.time;
            MaximumReviveProtectionEndingAudioSeekError = Mathf.Max(
                MaximumReviveProtectionEndingAudioSeekError,
                Mathf.Abs(source.time - presentationAge));
            ReviveProtectionEndingSignalsPlayed++;
            return true;
        }

        public static void PresentPartyDefeatState(NetworkPartyDefeatPhase phase)
        {
            // None is ignored. Phases other than Waiting or Recovered play the expired cue with a
            // Damage pulse.
            if (phase == NetworkPartyDefeatPhase.None) return;
            CombatCue cue = phase switch
            {
                NetworkPartyDefeatPhase.Waiting => CombatCue.PartyRescueWaiting,
                NetworkPartyDefeatPhase.Recovered => CombatCue.PartyRescueReturned,
                _ => CombatCue.PartyRescueExpired
            };
            Play(cue);
            Pulse(phase switch
            {
                NetworkPartyDefeatPhase.Recovered => CombatHaptic.Critical,
                NetworkPartyDefeatPhase.Expired => CombatHaptic.Damage,
                _ => CombatHaptic.Medium
            });
            LastPartyDefeatPhase = phase;
            PartyDefeatSignalsPlayed++;
        }

        public static void PresentHostRecoveryTransition(
            HostRecoveryTransitionStage stage,
            Vector3 position)
        {
            if (stage == HostRecoveryTransitionStage.None) return;
            // WaitingForHost and BecomingHost share one cue. Any stage not listed falls to the
            // failed cue with a Heavy pulse.
            CombatCue cue = stage switch
            {
                HostRecoveryTransitionStage.Synchronizing => CombatCue.RecoveryInterrupted,
                HostRecoveryTransitionStage.WaitingForHost or
                    HostRecoveryTransitionStage.BecomingHost => CombatCue.RecoveryHostElection,
                HostRecoveryTransitionStage.Reconnecting => CombatCue.RecoveryPartyReconnect,
                HostRecoveryTransitionStage.Restoring => CombatCue.RecoveryRestore,
                HostRecoveryTransitionStage.Complete => CombatCue.RecoveryComplete,
                _ => CombatCue.RecoveryFailed
            };
            CombatHaptic haptic = stage switch
            {
                HostRecoveryTransitionStage.Synchronizing => CombatHaptic.Damage,
                HostRecoveryTransitionStage.WaitingForHost or
                    HostRecoveryTransitionStage.BecomingHost => CombatHaptic.Medium,
                HostRecoveryTransitionStage.Reconnecting or
                    HostRecoveryTransitionStage.Restoring => CombatHaptic.Light,
                HostRecoveryTransitionStage.Complete => CombatHaptic.Critical,
                _ => CombatHaptic.Heavy
            };
            // The pulse is sent even when PlayAt drops the cue.
            PlayAt(cue, position);
            Pulse(haptic);
            LastRecoveryTransitionSignalStage = stage;
            RecoveryTransitionSignalsPlayed++;
            RecoveryTransitionSignalStageMask |= 1 << (int)stage;
        }

        /// <summary>
        /// Sends one rumble to the gamepad layer. A request is dropped when it is None, when
        /// haptics are off, or when it comes within 35 ms of real time after the last accepted
        /// pulse. The gate is shared by all callers, so of two pulses requested in the same frame
        /// only the first gets through.
        /// </summary>
        public static void Pulse(CombatHaptic haptic)
        {
            if (haptic == CombatHaptic.None || !HapticsEnabled) return;
            float now = Time.realtimeSinceStartup;
            if (now - lastHapticTime < 0.035f) return;
            lastHapticTime = now;
            var profile = HapticProfile.For(haptic);
            PcGamepadSupport.Pulse(
                profile.LowFrequency,
                profile.HighFrequency,
                profile.DurationSeconds);
        }

        /// <summary>
        /// EnemySurfaceFeedback.Cue chooses the cue for the surface. Playback then follows PlayAt's
        /// gap and pool rules.
        /// </summary>
        public static void PlaySurfaceHit(EnemySurfaceType surface, Vector3 position) =>
            PlayAt(EnemySurfaceFeedback.Cue(surface), position);

        public static void PlayEnemyWarning(
            NetworkEnemyAction action,
            Vector3 position,
            bool specialistPhaseTwo = false,
            EnemyAgent source = null)
        {
            // None plays nothing and raises no event.
            if (action == NetworkEnemyAction.None) return;
            PlayAt(WarningCue(action), position);
            // Prism sweep and prism cage also pulse here and count their windups. Other warnings
            // are sound-only at this point.
            if (action == NetworkEnemyAction.BossPrismSweep)
            {
                PrismSweepWindupsPlayed++;
                Pulse(CombatHaptic.Medium);
            }
            else if (action == NetworkEnemyAction.BossPrismCage)
            {
                PrismCageWindupsPlayed++;
                Pulse(CombatHaptic.Heavy);
            }

            // Uses the HUD's attack warning when CombatHudText has a name for the action.
            // Otherwise it uses the local fallback label.
            string label = CombatHudText.AttackName(action, specialistPhaseTwo).
                Length > 0
                ? CombatHudText.AttackWarning(action, specialistPhaseTwo)
                : WarningLabel(action);
            // The event is raised even when the audio cue was gap-blocked or found no voice, so
            // listeners see every warning with a strictly increasing sequence.
            EnemyWarningRaised?.Invoke(new EnemyWarningAudioEvent(
                action,
                position,
                label,
                WarningPriority(action),
                ++enemyWarningSequence,
                source));
        }

        /// <summary>
        /// Listeners receive each raised warning, and any warning passed to
        /// DevelopmentReplaySweepWarning.
        /// </summary>
        public static event System.Action<EnemyWarningAudioEvent>
            EnemyWarningRaised;

        /// <summary>
        /// Ordinary builds keep prism sweep cue authority with
        /// EnemySweepRenderer. Only the dedicated no-live-trigger mobile
        /// smoke arms a reviewer-triggered historical re-emission.
        /// </summary>
        public static bool DevelopmentReplaySweepWarning(
            EnemyWarningAudioEvent warning)
        {
            // Returns false unless the DevelopmentStorageScope flag is set, the action is a prism
            // sweep and the process was started with the -ascentSweepAudioRevisionSmoke argument.
            if (!(DevelopmentStorageScope.ManualPlayReview &&
                  warning.Action == NetworkEnemyAction.BossPrismSweep) ||
                System.Array.IndexOf(
                    System.Environment.GetCommandLineArgs(),
                    "-ascentSweepAudioRevisionSmoke") < 0)
                return false;
            // Re-raises the given event unchanged, with its original sequence, and plays no audio
            // itself.
            EnemyWarningRaised?.Invoke(warning);
            return true;
        }

        public static void PlayPrismSweepSafeArrival(Vector3 position)
        {
            // Counters and the recorded position are written before playback, so they count
            // requests. The 0.86 blend recorded is the fixed blend PlayAt uses.
            PrismSweepSafeArrivalSignalsPlayed++;
            PrismSweepSafeArrivalHapticRequests++;
            LastPrismSweepSafeArrivalPosition = position;
            LastPrismSweepSafeArrivalSpatialBlend = 0.86f;
            PlayAt(CombatCue.BossPrismSweepSafeArrival, position);
            Pulse(CombatHaptic.Light);
        }

        public static void PlayPrismSweepSafetyLost(Vector3 position)
        {
            // Mirrors the arrival path but pulses Medium instead of Light.
            PrismSweepSafetyLostSignalsPlayed++;
            PrismSweepSafetyLostHapticRequests++;
            LastPrismSweepSafetyLostPosition = position;
            LastPrismSweepSafetyLostSpatialBlend = 0.86f;
            PlayAt(CombatCue.BossPrismSweepSafetyLost, position);
            Pulse(CombatHaptic.Medium);
        }

        /// <summary>
        /// Sound-only one-shot for a foreshadow gameplay event replicated into
        /// the local mirror while the owner Hero's camera cannot confirm the
        /// visual. Each sequence plays at most once.
        /// </summary>
        public static bool PlayBossRuneAdaptOffscreen(
            NetworkEnemyAction action,
            Vector3 position,
            int sequence)
        {
            // The sequence must be positive and above the last accepted one. Example: with 4
            // accepted, 4 is refused, 6 plays and becomes the last, and a later 5 is refused.
            if (sequence <= 0 || sequence <= LastBossRuneAdaptOffscreenSequence ||
                !TryGetInstance(out var feedback))
                return false;
            // Reuses the action's warning windup cue.
            var cue = WarningCue(action);
            if (!feedback.CanPlay(cue)) return false;
            var mix = CueMixProfile.For(cue);
            var source = feedback.AcquireSpatialSource(mix);
            if (source < 0) return false;
            var audio = feedback.spatialSources[source];
            feedback.spatialCues[source] = cue;
            feedback.RegisterMix(mix);
            audio.transform.position = position;
            audio.priority = mix.Priority;
            audio.spatialBlend = 0.94f;
            audio.minDistance = 2.5f;
            audio.maxDistance = 26f;
            audio.Stop();
            // Starts from the beginning with PlayOneShot. This path does not seek by age.
            audio.PlayOneShot(feedback.GetClip(cue), mix.Volume);
            // The sequence advances only after a successful start, so a call refused by the gap or
            // by voice pressure can be retried with the same sequence.
            LastBossRuneAdaptOffscreenSequence = sequence;
            LastBossRuneAdaptOffscreenCue = cue;
            LastBossRuneAdaptOffscreenPosition = position;
            LastBossRuneAdaptOffscreenSpatialBlend = audio.spatialBlend;
            BossRuneAdaptOffscreenSignalsPlayed++;
            return true;
        }

        public static void PlayPrismResolution(
            NetworkEnemyAction action,
            Vector3 position)
        {
            // Only prism sweep and prism cage have resolution cues. Any other action does nothing.
            if (action == NetworkEnemyAction.BossPrismSweep)
            {
                PrismSweepImpactsPlayed++;
                PlayAt(CombatCue.BossPrismSweepImpact, position);
                Pulse(CombatHaptic.Heavy);
            }
            else if (action == NetworkEnemyAction.BossPrismCage)
            {
                PrismCageImpactsPlayed++;
                PlayAt(CombatCue.BossPrismCageImpact, position);
                Pulse(CombatHaptic.Critical);
            }
        }

        // These stamped remote replicas are intentionally sound-only.
        public static bool PlayBossRecoveryPacing(
            Vector3 position,
            float presentationAge = 0f)
        {
            // Only ages strictly above 0.75 s are skipped. True is returned even if PlayAt then
            // drops the cue, and the cue always starts from its beginning.
            if (presentationAge > .75f)
            {
                WardenReassessLateSignalsSkipped++;
                return false;
            }
            PlayAt(CombatCue.BossWardenReassess, position);
            WardenReassessSignalsPlayed++;
            LastWardenReassessSpatialBlend = .86f;
            return true;
        }

        public static bool PlayBossRecoveryResume(
            Vector3 position,
            float presentationAge = 0f)
        {
            // Same age rule as PlayBossRecoveryPacing, for the resume cue.
            if (presentationAge > .75f)
            {
                WardenResumeLateSignalsSkipped++;
                return false;
            }
            PlayAt(CombatCue.BossWardenResume, position);
            WardenResumeSignalsPlayed++;
            LastWardenResumeSpatialBlend = .86f;
            return true;
        }

        public static void PlayBossWeakPointOpen(
            EnemyArchetype archetype,
            Vector3 position)
        {
            // RiftWarden gets its own core cue, a counter and an extra Heavy pulse. Other
            // archetypes get the generic cue, whose haptic flag in PlayAt asks for a Medium pulse.
            if (archetype == EnemyArchetype.RiftWarden)
            {
                WardenCoreOpenSignalsPlayed++;
                PlayAt(CombatCue.BossWardenCoreOpen, position, true);
                Pulse(CombatHaptic.Heavy);
            }
            else PlayAt(CombatCue.BossWeakPointOpen, position, true);
        }

        public static void PlayBossWeakPointHit(
            EnemyArchetype archetype,
            Vector3 position)
        {
            // Same split as PlayBossWeakPointOpen, with Critical as the extra pulse for
            // RiftWarden.
            if (archetype == EnemyArchetype.RiftWarden)
            {
                WardenCoreHitSignalsPlayed++;
                PlayAt(CombatCue.BossWardenCoreHit, position, true);
                Pulse(CombatHaptic.Critical);
            }
            else PlayAt(CombatCue.BossWeakPointHit, position, true);
        }

        public static void PlayBossPoisePresentation(
            EnemyArchetype archetype,
            bool broken,
            Vector3 position)
        {
            // Only RiftWarden has poise cues. True for broken plays the shatter, false plays the
            // reform.
            if (archetype != EnemyArchetype.RiftWarden) return;
            if (broken)
            {
                WardenPrismShatterSignalsPlayed++;
                PlayAt(
                    CombatCue.BossWardenPrismShatter,
                    position,
                    true);
                Pulse(CombatHaptic.Critical);
            }
            else
            {
                WardenPrismReformSignalsPlayed++;
                PlayAt(
                    CombatCue.BossWardenPrismReform,
                    position,
                    true);
                Pulse(CombatHaptic.Medium);
            }
        }

        /// <summary>
        /// Presents the client-authored target lock when the current boss
        /// action becomes actionable. This is deliberately separate from boss
        /// warning/weak-point audio.
        /// </summary>
        public static void PlayLocalBossTargetLock()
        {
            // The cue plays on the 2D voice, so it sounds the same wherever the camera is.
            LocalBossTargetCuesPlayed++;
            Play(CombatCue.BossTargetLock);
            Pulse(CombatHaptic.Critical);
        }

        public static bool PlayLocalBossTargetHandoff(
            bool acquired,
            HeroRoleId role,
            Vector3 position,
            int sequence)
        {
            // Everything is recorded before playback and the method always returns true. Whether
            // PlayAt accepted the cue is not reported.
            LocalBossTargetHandoffSequence++;
            LastLocalBossTargetHandoffActionSequence = sequence;
            LocalBossTargetHandoffSignalsPlayed++;
            LastLocalBossTargetHandoffRole = role;
            LastLocalBossTargetHandoffAcquired = acquired;
            LastLocalBossTargetHandoffPosition = position;
            // The HUD text for the hand-off comes from CombatHudText and is stored for readers of
            // LastLocalBossTargetHandoffLabel.
            LastLocalBossTargetHandoffLabel =
                CombatHudText.RuneTargetHandoff(role, acquired);
            // Acquire and release each have a distinct cue per hero. Roles other than Lumi or Bram
            // use Nox's.
            CombatCue cue = role switch
            {
                HeroRoleId.Lumi => acquired
                    ? CombatCue.BossTargetAcquireLumi
                    : CombatCue.BossTargetReleaseLumi,
                HeroRoleId.Bram => acquired
                    ? CombatCue.BossTargetAcquireBram
                    : CombatCue.BossTargetReleaseBram,
                _ => acquired
                    ? CombatCue.BossTargetAcquireNox
                    : CombatCue.BossTargetReleaseNox
            };
            // Acquiring pulses Critical and releasing pulses Light. The stored value is what Pulse
            // receives below.
            LastLocalBossTargetHandoffHaptic =
                acquired ? CombatHaptic.Critical : CombatHaptic.Light;
            LastLocalBossTargetHandoffCue = cue;
            LastLocalBossTargetHandoffSpatialBlend = 0.86f;
            if (acquired) LocalBossTargetAcquiredSignalsPlayed++;
            else LocalBossTargetReleasedSignalsPlayed++;
            PlayAt(cue, position);
            Pulse(LastLocalBossTargetHandoffHaptic);
            return true;
        }

        /// <summary>
        /// Presents only the resolved current-room owner's deterministic
        /// rune result. The result plays on its own dedicated voice.
        /// </summary>
        public static bool PlayLocalBossRuneResult(
            HeroRoleId targetRole,
            HeroRoleId? resolvedRole,
            bool hit,
            bool dodged,
            bool intercepted,
            Vector3 point,
            float presentationAge = 0f)
        {
            presentationAge = Mathf.Max(0f, presentationAge);
            // One gate for the whole presentation: at 0.50 s or later the label, VFX, camera,
            // audio and haptic are all skipped and only the late counter moves.
            if (presentationAge >= .50f)
            {
                LocalBossRuneLateResultsSkipped++;
                return false;
            }
            LastLocalBossRuneResultLabel =
                CombatHudText.RuneResult(targetRole, resolvedRole, hit, dodged,
                    intercepted);
            LastLocalBossRuneResultTitle =
                CombatHudText.RuneResultTitle(hit, dodged, intercepted);
            LastLocalBossRuneResultIntercepted = intercepted;
            LastLocalBossRuneRole = targetRole;
            LocalBossRuneResultsPlayed++;
            LocalBossRuneResultSequence++;
            LastLocalBossRuneResultPresentationAge = presentationAge;
            MaximumLocalBossRuneResultPresentationAge = Mathf.Max(
                MaximumLocalBossRuneResultPresentationAge,
                presentationAge);
            // The VFX colour comes from the resolved role when one is given, otherwise from the
            // target role. VFX and camera receive the same age as audio.
            CombatVfx.BossRuneResult(point,
                HeroRoleCatalog.Get(resolvedRole ?? targetRole).AccentColor,
                hit, dodged, intercepted, presentationAge);
            CombatCameraFeedback.PlayBossRuneResult(hit, dodged, intercepted,
                presentationAge);
            CombatCue cue;
            // The checks run in order intercepted, dodged, hit, otherwise clear. A result flagged
            // both hit and intercepted therefore plays as an intercept with a Heavy haptic.
            if (intercepted)
            {
                LocalBossRuneInterceptFeedbacks++;
                LastLocalBossRuneResultHaptic = CombatHaptic.Heavy;
                cue = CombatCue.BossRuneLocalIntercept;
            }
            else if (dodged)
            {
                LocalBossRuneDodgeFeedbacks++;
                LastLocalBossRuneResultHaptic = CombatHaptic.Medium;
                cue = CombatCue.BossRuneLocalDodge;
            }
            else if (hit)
            {
                LocalBossRuneHitFeedbacks++;
                LastLocalBossRuneResultHaptic = CombatHaptic.Damage;
                cue = CombatCue.BossRuneLocalHit;
            }
            else
            {
                LastLocalBossRuneResultHaptic = CombatHaptic.Light;
                cue = CombatCue.BossRuneLocalClear;
            }
            // Audio and the optional haptic both use the same presentation
            // age, while their success or failure remains independent.
            PlayLocalBossRuneResultAudio(cue, presentationAge);
            PlayLocalBossRuneResultHaptic(LastLocalBossRuneResultHaptic,
                presentationAge);
            // Returns true for any result that passed the age gate, whatever happened to its audio
            // or haptic.
            return true;
        }

        public static bool PlayLocalBossRuneResultAudio(
            CombatCue cue,
            float presentationAge)
        {
            // Same 0.50 s limit as the result gate. The clip length minus 10 ms still applies:
            // BossRuneLocalHit's 0.62 s clip allows up to 0.50, but a 0.30 s authored clip would
            // stop at 0.29.
            presentationAge = Mathf.Max(0f, presentationAge);
            if (!TryGetInstance(out var feedback)) return false;
            var clip = feedback.GetClip(cue);
            if (clip == null || presentationAge >= .50f ||
                presentationAge >= clip.length - .01f)
            {
                LocalBossRuneResultAudioLateSignalsSkipped++;
                return false;
            }
            if (!feedback.CanPlay(cue)) return false;
            var mix = CueMixProfile.For(cue);
            feedback.RegisterMix(mix);
            // Uses the dedicated 2D voice instead of the pool, so the result is never stolen by
            // pool pressure. Stop restarts the voice, cutting any earlier rune result still
            // sounding.
            var source = feedback.localBossRuneResultSource;
            source.Stop();
            source.clip = clip;
            source.priority = mix.Priority;
            source.time = Mathf.Min(presentationAge, clip.length - .01f);
            source.volume = SfxVolume * mix.Volume;
            source.Play();
            LocalBossRuneResultAudioSignalsPlayed++;
            LastLocalBossRuneResultAudioCue = cue;
            // Observe the runtime AudioSource's accepted absolute offset, not
            // the request.
            LastLocalBossRuneResultAudioPlaybackOffset = source.time;
            MaximumLocalBossRuneResultAudioSeekError = Mathf.Max(
                MaximumLocalBossRuneResultAudioSeekError,
                Mathf.Abs(source.time - presentationAge));
            return true;
        }

        public static bool PlayLocalBossRuneResultHaptic(
            CombatHaptic haptic,
            float presentationAge)
        {
            presentationAge = Mathf.Max(0f, presentationAge);
            LocalBossRuneResultHapticRequests++;
            // Uses the same 0.18 s freshness window as survival haptics, measured from the same
            // age the audio used.
            if (presentationAge >= LocalBossRuneResultHapticFreshnessWindow)
            {
                LocalBossRuneResultHapticsLateSkipped++;
                return false;
            }
            LocalBossRuneResultHapticsPlayed++;
            Pulse(haptic);
            return true;
        }

        // Trinity outcomes are sound/haptic-only additions. The bound title
        // remains the sole visible copy; these counters confirm that the
        // cleanser/resonance event reached its own audible presentation path.
        public static void PlayTrinityClear()
        {
            // Plays PartyRally on the 2D voice with its haptic flag, then requests a Critical
            // pulse through the same 35 ms gate.
            TrinityClearCuesPlayed++;
            Play(CombatCue.PartyRally, haptic: true);
            Pulse(CombatHaptic.Critical);
        }

        public static void PlayTrinityBreak()
        {
            // BossPhase plays on the 2D voice, so the break sounds the same for every listener.
            TrinityBreakCuesPlayed++;
            Play(CombatCue.BossPhase);
            Pulse(CombatHaptic.Damage);
        }

        public static void PresentTrinityRetaliationDodge(
            HeroRoleId role,
            Vector3 position,
            bool local)
        {
            // Only the local player's dodge counts and pulses. Everyone else sees just the visual.
            if (local)
            {
                TrinityRetaliationDodgesPresented++;
                LastTrinityRetaliationDodgeRole = role;
                Pulse(CombatHaptic.Critical);
            }
            // The visuals always play: a ring in the hero's accent colour, a smaller ring in a
            // fixed colour, and a burst one unit above the position in a colour mixed 42 percent
            // toward white.
            var accent = HeroRoleCatalog.Get(role).AccentColor;
            CombatVfx.Ring(position, accent, 2.4f, .30f, 0f);
            CombatVfx.Ring(position, new Color(1f, .38f, .12f), 1.25f, .18f,
                0f);
            CombatVfx.Burst(position + Vector3.up, Color.Lerp(accent, Color.white,
                    .42f), 9, 1.9f, .22f, 0f);
        }

        /// <summary>
        /// BossRetaliation shares the pulse windup, CorruptPool and VaultSlam share the area
        /// windup, and any action not listed uses the melee windup.
        /// </summary>
        private static CombatCue WarningCue(NetworkEnemyAction action) => action switch
        {
            NetworkEnemyAction.Rune => CombatCue.EnemyRuneCast,
            NetworkEnemyAction.Charge => CombatCue.EnemyChargeWindup,
            NetworkEnemyAction.CorruptPool or NetworkEnemyAction.VaultSlam => CombatCue.EnemyAreaWindup,
            NetworkEnemyAction.ChampionCross => CombatCue.EnemyCrossWindup,
            NetworkEnemyAction.BossPulse or NetworkEnemyAction.BossRetaliation => CombatCue.BossPulseWindup,
            NetworkEnemyAction.BossFissure => CombatCue.BossFissureWindup,
            NetworkEnemyAction.BossSummon => CombatCue.BossSummonWindup,
            NetworkEnemyAction.BossPrismSweep => CombatCue.BossPrismSweepWindup,
            NetworkEnemyAction.BossPrismCage => CombatCue.BossPrismCageWindup,
            _ => CombatCue.EnemyMeleeWindup
        };

        /// <summary>
        /// Fallback used only when CombatHudText has no attack name for the action. Melee, Rune and
        /// Charge use the common warning text, and any other unlisted action gets the fixed melee
        /// string.
        /// </summary>
        private static string WarningLabel(NetworkEnemyAction action) => action switch
        {
            NetworkEnemyAction.Melee or NetworkEnemyAction.Rune or
                NetworkEnemyAction.Charge => CombatHudText.CommonAttackWarning(
                    action),
            NetworkEnemyAction.CorruptPool or NetworkEnemyAction.VaultSlam or
                NetworkEnemyAction.ChampionCross =>
                    CombatHudText.AttackWarning(action),
            NetworkEnemyAction.BossPulse =>
                CombatHudText.AttackWarning(action),
            NetworkEnemyAction.BossRetaliation =>
                CombatHudText.AttackWarning(action),
            NetworkEnemyAction.BossFissure or NetworkEnemyAction.BossSummon =>
                CombatHudText.AttackWarning(action),
            NetworkEnemyAction.BossPrismSweep =>
                CombatHudText.AttackWarning(action),
            NetworkEnemyAction.BossPrismCage =>
                CombatHudText.AttackWarning(action),
            _ => "MELEE IMPACT // STEP OUT"
        };

        /// <summary>
        /// Boss attacks rank 5, area, cross and summon 4, charge 3, rune 2 and everything else 1.
        /// Here a larger number ranks higher, the reverse of the mix priority scale.
        /// </summary>
        private static int WarningPriority(NetworkEnemyAction action) => action switch
        {
            NetworkEnemyAction.BossPulse or NetworkEnemyAction.BossFissure or
                NetworkEnemyAction.BossRetaliation or NetworkEnemyAction.BossPrismSweep or
                NetworkEnemyAction.BossPrismCage => 5,
            NetworkEnemyAction.CorruptPool or NetworkEnemyAction.VaultSlam or
                NetworkEnemyAction.ChampionCross or NetworkEnemyAction.BossSummon => 4,
            NetworkEnemyAction.Charge => 3,
            NetworkEnemyAction.Rune => 2,
            _ => 1
        };

        /// <summary>
        /// Falls back to a scene search when the slot is empty or holds a destroyed component
        /// (Unity's == null covers both), and caches what it finds.
        /// </summary>
        private static bool TryGetInstance(out CombatFeedback feedback)
        {
            if (instance == null)
                instance = FindFirstObjectByType<CombatFeedback>();
            feedback = instance;
            return feedback != null;
        }

        /// <summary>
        /// The gap check also claims the slot: an allowed start is stamped at once. Example with
        /// EnemyHitFlesh's 0.035 s gap: after a start at 10.000, a request at 10.020 is refused and
        /// one at 10.040 passes and is stamped 10.040.
        /// </summary>
        private bool CanPlay(CombatCue cue)
        {
            float minimumGap = CueMixProfile.For(cue).MinimumGap;
            // Cues without a positive gap are never stamped, so they can repeat freely.
            if (minimumGap <= 0f) return true;
            float now = Time.realtimeSinceStartup;
            if (lastPlayTimes.TryGetValue(cue, out float playedAt) &&
                now - playedAt < minimumGap)
            {
                return false;
            }
            lastPlayTimes[cue] = now;
            return true;
        }

        private int AcquireSpatialSource(CueMixProfile requested)
        {
            // A free voice wins first, and the lowest index is taken among free ones.
            for (int index = 0; index < spatialSources.Count; index++)
            {
                if (!spatialSources[index].isPlaying) return index;
            }

            // When all voices are busy, finds the least important one, meaning the largest
            // priority number. On ties the earliest index is kept, because equal values are
            // skipped.
            int lowestIndex = -1;
            int lowestPriority = -1;
            for (int index = 0; index < spatialCues.Count; index++)
            {
                int priority = CueMixProfile.For(spatialCues[index]).Priority;
                // Example: busy voices with priorities 82, 142, 220, 54, 68, 118 select index 2
                // (220). An EnemyHit at 142 steals it, while another footstep at 220 gets -1 and
                // is dropped.
                if (priority <= lowestPriority) continue;
                lowestPriority = priority;
                lowestIndex = index;
            }
            // Only preempt a playing cue whose priority is genuinely lower.
            return lowestIndex >= 0 && requested.Priority < lowestPriority
                ? lowestIndex
                : -1;
        }

        /// <summary>
        /// Only cues at priority 54 or more important arm the duck. Attacks at 82, enemy hits and
        /// footsteps never do.
        /// </summary>
        private void RegisterMix(CueMixProfile profile)
        {
            if (profile.Priority > 54) return;
            // Max keeps the longest pending window. A 0.16 s cue arriving during a boss cue's 0.28
            // s window cannot shorten it.
            mixDuckUntil = Mathf.Max(
                mixDuckUntil,
                Time.unscaledTime + profile.DuckDuration);
        }

        private AudioClip GetClip(CombatCue cue)
        {
            // Returns the cached clip when there is one, so Resources is searched at most once per
            // cue.
            if (clips.TryGetValue(cue, out var cached)) return cached;

            // A matching authored clip is preferred; procedural cues are the
            // fallback.
            var loaded = Resources.Load<AudioClip>($"Audio/{cue}");
            // The authored clip must sit under a Resources folder at Audio/ and be named exactly
            // as the enum value.
            var clip = loaded ?? CreateCue(cue);
            clips[cue] = clip;
            return clip;
        }

        /// <summary>
        /// Tried once from Awake. The synthesized loop is used only when Resources has no clip at
        /// that path.
        /// </summary>
        private AudioClip LoadOrCreateAmbience() =>
            Resources.Load<AudioClip>("Audio/RiftTempleAmbience") ??
            CreateAmbience();

        /// <summary>
        /// A set flag becomes a Medium pulse, still subject to the checks in Pulse.
        /// </summary>
        private static void Vibrate(bool haptic)
        {
            if (haptic) Pulse(CombatHaptic.Medium);
        }

        /// <summary>
        /// Builds a mono clip that is not streamed. The pitch sweeps linearly, there is a 12 ms
        /// attack and a power-curve release, and an overtone and seeded noise are mixed in. Because
        /// the seed depends only on the cue, the same cue always produces the same samples.
        /// </summary>
        private static AudioClip CreateCue(CombatCue cue)
        {
            var profile = CueProfile.For(cue);
            // Example: Dash's 0.14 s needs about 6174 samples at 44100 Hz, or about 3087 on mobile
            // at 22050 Hz.
            int sampleRate = Application.isMobilePlatform ? 22050 : 44100;
            int sampleCount = Mathf.CeilToInt(profile.Duration * sampleRate);
            float[] samples = new float[sampleCount];
            // The per-cue seed is the cue's enum value times 7919, plus 17. uint arithmetic wraps
            // modulo 2^32 in C#'s default unchecked context.
            uint noiseState = 17u + (uint)cue * 7919u;

            for (int index = 0; index < sampleCount; index++)
            {
                float time = (float)index / sampleRate;
                // Runs from 0 at the first sample to 1 at the last. Max(1, …) avoids a division by
                // zero for a one-sample clip.
                float progress = (float)index / Mathf.Max(1, sampleCount - 1);
                // Example: Attack starts at 170 Hz, and its −0.20 sweep brings it to 136 Hz by the
                // last sample.
                float frequency = profile.Frequency *
                    (1f + profile.PitchSweep * progress);
                // A linear congruential step. Shifting right by 9 keeps the top 23 bits, so
                // dividing by 8388607 gives 0..1, which is then stretched to −1..1.
                noiseState = noiseState * 1664525u + 1013904223u;
                float random = ((noiseState >> 9) / 8388607f) * 2f - 1f;
                float attack = Mathf.Clamp01(time / 0.012f);
                // Reaches 0 at the final sample, so each clip ends silent. With a power of 1.6,
                // the halfway point is at about 0.33.
                float release = Mathf.Pow(1f - progress, profile.ReleasePower);
                float envelope = attack * release;
                float primary = Mathf.Sin(2f * Mathf.PI * frequency * time);
                float overtone = Mathf.Sin(
                    2f * Mathf.PI * frequency * 1.51f * time) * 0.32f;
                // Noise crossfades against the tone. Noise 0.74 on LumiFootstep leaves 26 percent
                // tone, while 0.05 on Victory is almost pure tone.
                samples[index] =
                    ((primary + overtone) * (1f - profile.Noise) + random * profile.Noise) *
                    envelope *
                    CueAmplitude;
            }

            var clip = AudioClip.Create($"Ascent_{cue}", sampleCount, 1, sampleRate, false);
            clip.SetData(samples, 0);
            return clip;
        }

        private static AudioClip CreateAmbience()
        {
            // 8 s at 32000 Hz is 256000 samples, or 128000 at 16000 Hz on mobile.
            int sampleRate = Application.isMobilePlatform ? 16000 : 32000;
            int sampleCount = Mathf.CeilToInt(8f * sampleRate);
            float[] samples = new float[sampleCount];

            for (int index = 0; index < sampleCount; index++)
            {
                float time = (float)index / sampleRate;
                // 43 Hz and 64.5 Hz both complete a whole number of cycles in 8 s (344 and 516),
                // so this low layer meets its own start when the clip loops.
                float lowWind = Mathf.Sin(2f * Mathf.PI * 43f * time) * 0.42f +
                                Mathf.Sin(2f * Mathf.PI * 64.5f * time) * 0.20f;
                // A tone near 172 Hz that wobbles by about 3 Hz, with a slowly varying level
                // between about 0.045 and 0.115.
                float rift = Mathf.Sin(
                    2f * Mathf.PI *
                    (172f + Mathf.Sin(time * 0.5f) * 3f) *
                    time) * (0.08f + Mathf.Sin(time * 0.25f) * 0.035f);
                samples[index] = (lowWind + rift) * AmbienceAmplitude;
            }

            // Created with the same 8 s sample count. Awake sets loop on the ambience voice, not
            // on the clip.
            var clip = AudioClip.Create(
                "Ascent_RiftTempleAmbience",
                sampleCount,
                1,
                sampleRate,
                false);
            clip.SetData(samples, 0);
            return clip;
        }
    }
}
