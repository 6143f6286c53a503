/*
 * Holds the state and read-only views for a networked enemy's combat presentation. Static fields
 * hold HUD announcements that every instance shares, each stored as an expiry time on
 * Time.realtimeSinceStartup, so the HUD can show the latest announcement from any enemy. Instance
 * fields hold server-side sequence counters, the last sequence presented on this peer for
 * de-duplication, and development knobs for delay, duplication and drop injection. Getters derive
 * remaining time, progress and fractions from the replicated network variables (action, hit,
 * weakPoint, riftMark, finalExecution and others). Counters are public with private setters, so
 * only this class can change them.
 */
using Unity.Netcode;
using UnityEngine;

namespace Bririno.Ascent
{
    [RequireComponent(typeof(NetworkObject), typeof(EnemyAgent))]
    public sealed partial class NetworkEnemyAgent : NetworkBehaviour
    {
        /// <summary>
        /// Announcement expiry times start at -1 so that the matching Remaining getter, max(0,
        /// until - now), returns 0 from the first frame. realtimeSinceStartup is never negative.
        /// </summary>
        private static float roleSynergyAnnouncementUntil = -1f;
        private static float trinityClearAnnouncementUntil = -1f;
        private static float trinityBreakAnnouncementUntil = -1f;
        private static float bossRuneAdaptAnnouncementUntil = -1f;
        /// <summary>
        /// The details of the latest boss rune adaptation are static, so the newest adaptation from
        /// any boss replaces the previous one. BossRuneAdaptSummary and the
        /// BossRuneAdaptAnnouncement getters read them.
        /// </summary>
        private static NetworkEnemyAction announcedBossRuneFollowUp = NetworkEnemyAction.None;
        private static BossRuneAdaptReason announcedBossRuneAdaptReason = BossRuneAdaptReason.None;
        /// <summary>
        /// Bit mask of the roles the announced adaptation applies to. BossRuneRoleScopeLabel turns
        /// it into the summary prefix.
        /// </summary>
        private static byte announcedBossRuneRequiredRoleMask;
        private static int announcedBossRuneAdaptSequence;
        private static Vector3 announcedBossRuneAdaptPosition;
        private static float bossRecoveryResumeAnnouncementUntil = -1f;
        /// <summary>
        /// The resume grace window has its own expiry, apart from the resume announcement, so its
        /// remaining time is reported separately by BossRecoveryResumeGraceRemaining.
        /// </summary>
        private static float bossRecoveryResumeGraceUntil = -1f;
        /// <summary>
        /// This is a plain on/off flag rather than an expiry time.
        /// BossRecoveryPacingAnnouncementRemaining turns it into 1 or 0.
        /// </summary>
        private static bool bossRecoveryPacingActive;
        private static int announcedBossRecoveryPacingSequence;
        private static int localBossRecoveryPacingSequence;
        private static Vector3 announcedBossRecoveryPacingPosition;
        /// <summary>
        /// Whether a queued boss follow-up survived recovery pacing.
        /// BossRecoveryResumeFollowUpAction and BossRecoveryQueuedFollowUpPreserved both require
        /// it.
        /// </summary>
        private static bool announcedBossRecoveryQueuedFollowUp;
        private static float finalExecutionAnnouncementUntil = -1f;
        private static float finalExecutionTimeoutAnnouncementUntil = -1f;
        /// <summary>
        /// Defaults to 0 rather than -1. Either value gives a remaining time of 0, because the
        /// clock is never negative.
        /// </summary>
        private static float roleSynergyChargeUntil;
        /// <summary>
        /// RoleSynergyChargeMask returns this mask only while the charge window is open, and 0
        /// otherwise.
        /// </summary>
        private static byte roleSynergyChargeMask;
        private EnemyAgent agent;
        private EnemyVisual visual;
        /// <summary>
        /// The last position the visual was placed at, kept per instance.
        /// </summary>
        private Vector3 lastVisualPosition;
        /// <summary>
        /// The server-side counters below number each kind of published event for this enemy. Peers
        /// compare the incoming Sequence against their own lastPresented or lastResolved values to
        /// drop repeats.
        /// </summary>
        private int serverActionSequence;
        private int serverRuneProjectileSequence;
        private int serverRuneResolutionSequence;
        /// <summary>
        /// Outcome of the latest rune projectile on the server: hit, dodged, and where it resolved.
        /// </summary>
        private bool serverLastRuneProjectileHit;
        private bool serverLastRuneProjectileDodged;
        private Vector3 serverLastRuneProjectileResolutionPoint;
        /// <summary>
        /// The highest rune resolution sequence this peer has handled, used to tell new resolutions
        /// from repeated ones.
        /// </summary>
        private int lastRemoteRuneResolutionSequence;
        private int serverHitSequence;
        private int serverRoleSkillHitSequence;
        private int serverBasicAttackHitSequence;
        private int serverRiftMarkSequence;
        /// <summary>
        /// The rift mark revision last published, kept apart from the rift mark event sequence.
        /// </summary>
        private int lastPublishedRiftMarkRevision;
        private int serverWeakPointSequence;
        private int serverWeakPointHitSequence;
        private int serverRoleSynergySequence;
        private int serverRoleSynergyChargeSequence;
        private int serverTrinityClearSequence;
        private int serverTrinityBreakSequence;
        private int serverBossRuneAdaptSequence;
        private int serverBossRecoveryPacingSequence;
        private int serverFinalExecutionSequence;
        /// <summary>
        /// Three volley sequences: the volley being tracked, the last one awarded and the last one
        /// failed. Keeping them apart lets one volley be settled as either awarded or failed.
        /// </summary>
        private int serverTrackedRuneVolleySequence;
        private int serverAwardedRuneVolleySequence;
        private int serverFailedRuneVolleySequence;
        /// <summary>
        /// Role bit masks for the tracked volley: the roles that must resolve it, the roles that
        /// have resolved it, and the roles that came out safe.
        /// </summary>
        private byte serverRuneVolleyRequiredRoleMask;
        private byte serverRuneVolleyResolvedRoleMask;
        private byte serverRuneVolleySafeRoleMask;
        private bool serverRuneVolleyFailed;
        /// <summary>
        /// Flags that record how the tracked volley was met: a failure, a direct dodge or an ally
        /// intercept.
        /// </summary>
        private bool serverRuneVolleyDirectDodge;
        private bool serverRuneVolleyAllyIntercept;
        /// <summary>
        /// Kept as a double, like the server time, so the next-allowed synergy time keeps its
        /// precision.
        /// </summary>
        private double nextRoleSynergyTime;
        /// <summary>
        /// Server time at which the next history sample is due.
        /// </summary>
        private double nextServerHistorySample;
        /// <summary>
        /// Countdown for the replicated action being played on this peer. ActiveAction reports None
        /// once it reaches 0, and ActionProgress divides it by remoteActionDuration.
        /// </summary>
        private float remoteActionRemaining;
        private float remoteActionDuration;
        private NetworkEnemyAction remoteAction;
        /// <summary>
        /// Boss rune adaptation state as seen on a remote peer: the follow-up it expects, the roles
        /// involved, and whether a retaliation is required and has been seen.
        /// </summary>
        private NetworkEnemyAction remoteBossRuneAdaptExpectedFollowUp = NetworkEnemyAction.None;
        private byte remoteBossRuneAdaptRequiredRoleMask;
        private bool remoteBossRuneAdaptSawRetaliation;
        private bool remoteBossRuneAdaptRequiresRetaliation;
        private NetworkEnemyActionState remoteActionState;
        /// <summary>
        /// The last sequences this peer presented or resolved. A replicated value whose sequence is
        /// not newer counts as a duplicate, which the RemoteDuplicate counters record.
        /// </summary>
        private int lastPresentedActionSequence;
        private int lastResolvedActionSequence;
        private int lastPresentedHitSequence;
        private int lastPresentedRoleSkillHitSequence;
        private int lastPresentedBasicAttackHitSequence;
        private int lastPresentedRiftMarkSequence;
        /// <summary>
        /// Flag marking that damage approved by the server is being applied locally, so that path
        /// can be told apart from damage the peer starts itself.
        /// </summary>
        private bool applyingApprovedRemoteDamage;
        /// <summary>
        /// World-space indicators owned by this enemy. Getters below check each one for null before
        /// reading it.
        /// </summary>
        private RoleSynergyWorldIndicator roleSynergyIndicator;
        private BossRuneAdaptWorldIndicator bossRuneAdaptWorldIndicator;
        private BossRecoveryResumeWorldIndicator bossRecoveryResumeWorldIndicator;
        /// <summary>
        /// NaN means no remote impact is expected, because any comparison with NaN is false. The
        /// action and sequence beside it describe the pending impact.
        /// </summary>
        private double developmentRemoteImpactExpectedServerTime = double.NaN;
        private NetworkEnemyAction developmentRemoteImpactAction = NetworkEnemyAction.None;
        private int developmentRemoteImpactSequence;
        /// <summary>
        /// Static development counters for independent rune projectiles, summed over every enemy on
        /// this peer.
        /// </summary>
        private static int developmentIndependentRunePresented;
        private static int developmentIndependentRuneLateSkipped;
        private static int developmentIndependentRuneHits;
        private static int developmentIndependentRuneDodges;
        private static int developmentIndependentRuneExpirations;
        /// <summary>
        /// Bit masks of the projectile slots that have spawned and that have resolved. A resolution
        /// whose slot has not spawned is counted in ResolutionsBeforeSpawn.
        /// </summary>
        private static int developmentIndependentRuneSpawnSlotMask;
        private static int developmentIndependentRuneResolutionSlotMask;
        private static int developmentIndependentRuneResolutionsBeforeSpawn;
        private static int developmentIndependentRuneDuplicateSpawnsSuppressed;
        private static int developmentIndependentRuneDuplicateResolutionsSuppressed;
        private static int developmentIndependentRuneDuplicatesInjected;
        /// <summary>
        /// A fixed volley sequence kept for independent development runes.
        /// </summary>
        private const int DevelopmentIndependentRuneVolleySequence = 51001;
        /// <summary>
        /// Development fault injection for replicated actions: a base delay, random jitter, a
        /// reorder delay, duplication every N actions, and dropping every Nth cancel. Received
        /// counts drive the every-N checks.
        /// </summary>
        private float developmentActionDelay;
        private float developmentActionJitter;
        private float developmentActionReorderDelay;
        /// <summary>
        /// When an every-N count is 0 the matching injection is presumably off, since no count can
        /// reach 0.
        /// </summary>
        private int developmentActionDuplicateEvery;
        private int developmentDropCancelEvery;
        private int developmentReceivedActions;
        private int developmentReceivedCancels;
        /// <summary>
        /// Fault injection for replicated hits: a delay and duplication every N, with their own
        /// received count.
        /// </summary>
        private float developmentHitDelay;
        private int developmentHitDuplicateEvery;
        private int developmentReceivedHits;
        /// <summary>
        /// Fault injection for rune events: separate spawn and resolution delays and duplication
        /// every N.
        /// </summary>
        private float developmentRuneSpawnDelay;
        private float developmentRuneResolutionDelay;
        private int developmentRuneDuplicateEvery;
        private int developmentReceivedRuneEvents;
        /// <summary>
        /// Public constants so that other classes use the same trinity clear bonus. As a fraction,
        /// 0.05 is five percent.
        /// </summary>
        public const float TrinityClearWeakPointBonus = 2.4f;
        public const float TrinityClearHealingFraction = 0.05f;
        /// <summary>
        /// A static counter of rune deliveries in arrival order, shared by every instance.
        /// </summary>
        private static long developmentRuneDeliveryOrder;
        /// <summary>
        /// Static marker for the enemy and spawn a development rune came from. It is valid only
        /// while the active flag is set.
        /// </summary>
        private static bool developmentRuneOriginActive;
        private static ulong developmentRuneOriginEnemy;
        private static int developmentRuneOriginSpawn;
        /// <summary>
        /// Static remote counters summed over every enemy on this peer. Only this class can raise
        /// them.
        /// </summary>
        public static int RemoteDeathsReceived { get; private set; }
        public static int RemoteBossPhaseTransitions { get; private set; }
        /// <summary>
        /// Bit masks that record which initial configurations have arrived for specialist enemies
        /// and for regular enemies.
        /// </summary>
        public static int RemoteSpecialistInitialConfigurationMask { get; private set; }
        public static int RemoteRegularInitialConfigurationMask { get; private set; }
        /// <summary>
        /// Clears only the regular-enemy mask, so a development probe can measure again from zero
        /// while the specialist mask is kept.
        /// </summary>
        public static void DevelopmentResetRegularInitialConfigurationProbe() => RemoteRegularInitialConfigurationMask = 0;
        public static int RemoteWeakPointWindows { get; private set; }
        public static int RemoteWeakPointHits { get; private set; }
        public static int RemoteRoleSynergyBursts { get; private set; }
        public static int RemoteRoleSynergyChargeUpdates { get; private set; }
        public static int RemoteTrinityClears { get; private set; }
        public static int RemoteTrinityBreaks { get; private set; }
        public static int RemoteBossRuneAdapts { get; private set; }
        public static int RemoteBossRuneAdaptFollowUpOrders { get; private set; }
        public static int RemoteReducedBossRuneAdaptFollowUpOrders { get; private set; }
        public static int RemoteBossRuneAdaptPulseOrders { get; private set; }
        public static int RemoteBossRuneAdaptCageOrders { get; private set; }
        public static int RemoteBossRuneAdaptSweepOrders { get; private set; }
        /// <summary>
        /// The follow-up, reason and action mask properties gather bits for each kind seen, rather
        /// than counts.
        /// </summary>
        public static int RemoteBossRuneAdaptFollowUpOrderMask { get; private set; }
        public static int RemoteBossRuneAdaptRetaliationOrders { get; private set; }
        public static int RemoteBossRuneAdaptReasonMask { get; private set; }
        public static int RemoteBossRuneAdaptActionMask { get; private set; }
        public static int RemoteBossRecoveryPacingPresentations { get; private set; }
        public static int RemoteBossRecoveryPacingResumes { get; private set; }
        public static int RemoteFinalExecutionUpdates { get; private set; }
        /// <summary>
        /// Remaining time is the expiry minus the real-time clock, floored at 0. For example, an
        /// expiry of 12.5 at time 10 gives 2.5, and at time 13 it gives 0.
        /// </summary>
        public static float RoleSynergyAnnouncementRemaining => Mathf.Max(0f, roleSynergyAnnouncementUntil - Time.realtimeSinceStartup);
        public static float TrinityClearAnnouncementRemaining => Mathf.Max(0f, trinityClearAnnouncementUntil - Time.realtimeSinceStartup);
        public static float TrinityBreakAnnouncementRemaining => Mathf.Max(0f, trinityBreakAnnouncementUntil - Time.realtimeSinceStartup);
        public static float BossRuneAdaptAnnouncementRemaining => Mathf.Max(0f, bossRuneAdaptAnnouncementUntil - Time.realtimeSinceStartup);
        /// <summary>
        /// The sequence reads 0 once the announcement has expired, so callers can treat 0 as no
        /// announcement.
        /// </summary>
        public static int BossRuneAdaptAnnouncementSequence => BossRuneAdaptAnnouncementRemaining > 0f ? announcedBossRuneAdaptSequence : 0;
        /// <summary>
        /// Position, action and role mask are not gated by the remaining time. They keep returning
        /// the last announced values after expiry.
        /// </summary>
        public static Vector3 BossRuneAdaptAnnouncementPosition => announcedBossRuneAdaptPosition;
        public static NetworkEnemyAction BossRuneAdaptAnnouncementAction => announcedBossRuneFollowUp;
        public static byte BossRuneAdaptAnnouncementRoleMask => announcedBossRuneRequiredRoleMask;
        /// <summary>
        /// Builds an optional role-scope prefix, then the rune outcome text, an arrow, then the
        /// follow-up attack name. The text is empty once the announcement has expired.
        /// </summary>
        public static string BossRuneAdaptSummary
        {
            get
            {
                if (BossRuneAdaptAnnouncementRemaining <= 0f)
                    return string.Empty;
                string scope = BossRuneRoleScopeLabel(announcedBossRuneRequiredRoleMask);
                // The space after the scope is added only when the scope label is non-empty, so a
                // summary without a scope has no leading space.
                return (string.IsNullOrEmpty(scope) ? string.Empty : scope + " ") +
                       CombatHudText.RuneOutcome(announcedBossRuneAdaptReason) + " → " +
                       CombatHudText.AttackName(announcedBossRuneFollowUp, false);
            }
        }
        /// <summary>
        /// Returns exactly 1 while pacing is active and 0 otherwise, so callers that test for a
        /// value above 0 work the same way as they do with the timed announcements.
        /// </summary>
        public static float BossRecoveryPacingAnnouncementRemaining => bossRecoveryPacingActive ? 1f : 0f;
        public static float BossRecoveryResumeAnnouncementRemaining => Mathf.Max(0f, bossRecoveryResumeAnnouncementUntil - Time.realtimeSinceStartup);
        public static float BossRecoveryResumeGraceRemaining => Mathf.Max(0f, bossRecoveryResumeGraceUntil - Time.realtimeSinceStartup);
        /// <summary>
        /// The sequence reads 0 once the resume announcement has expired.
        /// </summary>
        public static int BossRecoveryResumeAnnouncementSequence => BossRecoveryResumeAnnouncementRemaining > 0f
            ? announcedBossRecoveryPacingSequence
            : 0;
        /// <summary>
        /// A follow-up is reported only while the resume announcement lasts, a queued follow-up was
        /// preserved, and the announced action is BossPrismCage or BossPrismSweep. In every other
        /// case the result is None.
        /// </summary>
        public static NetworkEnemyAction BossRecoveryResumeFollowUpAction =>
            BossRecoveryResumeAnnouncementRemaining > 0f &&
            announcedBossRecoveryQueuedFollowUp &&
            (announcedBossRuneFollowUp == NetworkEnemyAction.BossPrismCage ||
             announcedBossRuneFollowUp == NetworkEnemyAction.BossPrismSweep)
                ? announcedBossRuneFollowUp
                : NetworkEnemyAction.None;
        public static int BossRecoveryPacingAnnouncementSequence => BossRecoveryPacingAnnouncementRemaining > 0f
            ? announcedBossRecoveryPacingSequence
            : 0;
        /// <summary>
        /// Not gated by the pacing flag, so the last announced position is kept after pacing ends.
        /// </summary>
        public static Vector3 BossRecoveryPacingAnnouncementPosition => announcedBossRecoveryPacingPosition;
        /// <summary>
        /// True only while pacing is active and a queued follow-up was preserved.
        /// </summary>
        public static bool BossRecoveryQueuedFollowUpPreserved =>
            BossRecoveryPacingAnnouncementRemaining > 0f && announcedBossRecoveryQueuedFollowUp;
        public static float FinalExecutionAnnouncementRemaining =>
            Mathf.Max(0f, finalExecutionAnnouncementUntil - Time.realtimeSinceStartup);
        public static float FinalExecutionTimeoutAnnouncementRemaining =>
            Mathf.Max(0f, finalExecutionTimeoutAnnouncementUntil - Time.realtimeSinceStartup);
        /// <summary>
        /// Uses the same expiry pattern as the announcements: the charge window end minus the
        /// real-time clock, floored at 0.
        /// </summary>
        public static float RoleSynergyChargeRemaining => Mathf.Max(0f, roleSynergyChargeUntil - Time.realtimeSinceStartup);
        public static byte RoleSynergyChargeMask => RoleSynergyChargeRemaining > 0f ? roleSynergyChargeMask : (byte)0;
        public static string RoleSynergyChargeSummary
        {
            get
            {
                // Read once, so the empty check and the text use the same mask. A zero mask,
                // including an expired one, gives an empty string.
                byte mask = RoleSynergyChargeMask;
                return mask == 0 ? string.Empty : CombatHudText.RoleSynergyCharge(mask, RoleSynergyChargeRemaining);
            }
        }
        /// <summary>
        /// Development views of the published action network variable, read straight from its
        /// current value.
        /// </summary>
        public int DevelopmentPublishedActionSequence => action.Value.Sequence;
        /// <summary>
        /// The latest rune projectile spawn sequence, taken from the server counter rather than a
        /// replicated value.
        /// </summary>
        public int DevelopmentLastRuneProjectileSpawnSequence => serverRuneProjectileSequence;
        public ulong DevelopmentPublishedTargetClientId => action.Value.TargetClientId;
        public NetworkEnemyAction DevelopmentPublishedAction => action.Value.Kind;
        public bool DevelopmentPublishedTargetHandoff => action.Value.TargetHandoff;
        public float ReplicatedHealthFraction => healthFraction.Value;

        /// <summary>
        /// Joins archetype, elite flag, difficulty and spawn delay, with each float rounded to
        /// thousandths. For example, difficulty 1.25 and delay 0.5 become 1250 and 500, so tokens
        /// compare without float noise.
        /// </summary>
        public string DevelopmentInitialConfigurationToken =>
            $"{(EnemyArchetype)archetype.Value}:{elite.Value}:{Mathf.RoundToInt(difficulty.Value * 1000f)}:{Mathf.RoundToInt(spawnDelay.Value * 1000f)}";
        public float ReplicatedPoiseFraction => poiseFraction.Value;
        public float ReplicatedShieldFraction => shieldFraction.Value;
        /// <summary>
        /// Remaining mark time is the duration minus the server time elapsed since ServerStartTime,
        /// floored at 0. For example, a duration of 6 started at 100 and read at 102.5 leaves 3.5.
        /// The result is 0 when the mark is inactive or NetworkManager is null.
        /// </summary>
        public float ReplicatedRiftMarkRemaining => riftMark.Value.Active && NetworkManager != null
            ? Mathf.Max(0f, riftMark.Value.Duration - (float)(NetworkManager.ServerTime.Time - riftMark.Value.ServerStartTime))
            : 0f;
        /// <summary>
        /// Marked requires both the active flag and time left, so a mark whose time has run out
        /// reads as unmarked before the flag clears.
        /// </summary>
        public bool ReplicatedRiftMarked => riftMark.Value.Active && ReplicatedRiftMarkRemaining > 0f;
        /// <summary>
        /// Rift mark indicator counters read 0 or false when the agent or its indicator is missing.
        /// </summary>
        public int RemoteRiftMarkPresentations => agent?.RiftMarkIndicator?.Presentations ?? 0;
        public int RemoteRiftMarkTimelineSeeks => agent?.RiftMarkIndicator?.TimelineSeeks ?? 0;
        public int RemoteRiftMarkLateJoinRestores => agent?.RiftMarkIndicator?.LateJoinRestores ?? 0;
        public int RemoteRiftMarkRenewals => agent?.RiftMarkIndicator?.Renewals ?? 0;
        public int RemoteRiftMarkExpirations => agent?.RiftMarkIndicator?.Expirations ?? 0;
        public int RemoteRiftMarkCancellations => agent?.RiftMarkIndicator?.Cancellations ?? 0;
        public bool RemoteRiftMarkVisualActive => agent?.HasRiftMarkVisual ?? false;
        public bool ReplicatedDying => death.Value.IsDying;
        public bool IsBossEnemy => boss.Value;
        public int ReplicatedBossPhase => bossPhase.Value;
        /// <summary>
        /// The RestoredBossMigration getters return the replicated boss state used to restore a
        /// boss after migration: the action, fissure plan, queued follow-up, retaliation flag,
        /// residual hazard, health, poise, phase and weak point.
        /// </summary>
        public int RestoredBossMigrationSequence => restoredBossMigrationSequence.Value;
        public NetworkEnemyAction RestoredBossMigrationAction => restoredBossMigrationAction.Value;
        public BossRuneVolleyPlan RestoredBossMigrationFissurePlan => restoredBossMigrationFissurePlan.Value;
        public NetworkEnemyAction RestoredBossMigrationQueuedFollowUp => restoredBossMigrationQueuedFollowUp.Value;
        public int RestoredBossMigrationQueuedFollowUpVolleySequence => restoredBossMigrationQueuedFollowUpVolleySequence.Value;
        public bool RestoredBossMigrationRetaliationPending => restoredBossMigrationRetaliationPending.Value;
        public float RestoredBossMigrationResidualHazard => restoredBossMigrationResidualHazard.Value;
        public float RestoredBossMigrationHealth => restoredBossMigrationHealth.Value;
        public float RestoredBossMigrationPoise => restoredBossMigrationPoise.Value;
        public int RestoredBossMigrationPhase => restoredBossMigrationPhase.Value;
        public float RestoredBossMigrationWeakPoint => restoredBossMigrationWeakPoint.Value;
        /// <summary>
        /// Active requires both the replicated flag and time left, the same as the rift mark.
        /// </summary>
        public bool ReplicatedWeakPointActive =>
            weakPoint.Value.Active && ReplicatedWeakPointRemaining > 0f;
        /// <summary>
        /// Same elapsed-server-time formula as the rift mark, floored at 0, and 0 without a
        /// NetworkManager.
        /// </summary>
        public float ReplicatedWeakPointRemaining => weakPoint.Value.Active && NetworkManager != null
            ? Mathf.Max(0f, weakPoint.Value.Duration -
                        (float)(NetworkManager.ServerTime.Time - weakPoint.Value.ServerStartTime))
            : 0f;
        /// <summary>
        /// The remaining fraction of the window, clamped to 0 through 1. For example, 1 second left
        /// of a duration of 4 gives 0.25. A duration of 0 or less returns 0 and avoids dividing by
        /// zero.
        /// </summary>
        public float ReplicatedWeakPointFraction => weakPoint.Value.Duration > 0f
            ? Mathf.Clamp01(ReplicatedWeakPointRemaining / weakPoint.Value.Duration)
            : 0f;

        public int WeakPointHitSequence => weakPoint.Value.HitSequence;
        /// <summary>
        /// The action stays visible only while its local countdown is above 0. After that it reads
        /// None, even though the state fields below keep their values.
        /// </summary>
        public NetworkEnemyAction ActiveAction => remoteActionRemaining > 0f
            ? remoteAction
            : NetworkEnemyAction.None;
        /// <summary>
        /// Origin, sequence and direction come from the last received action state whether or not
        /// it is still playing.
        /// </summary>
        public Vector3 ActiveActionOrigin => remoteActionState.Origin;
        public int ActiveActionSequence => remoteActionState.Sequence;
        public Vector3 ActiveActionDirection => remoteActionState.Direction;
        /// <summary>
        /// Progress is one minus the remaining share. For example, a duration of 2 with 0.5 left
        /// gives 1 - 0.25 = 0.75. A duration of 0 or less gives 0.
        /// </summary>
        public float ActionProgress => remoteActionDuration <= 0f
            ? 0f
            : 1f - Mathf.Clamp01(remoteActionRemaining / remoteActionDuration);
        /// <summary>
        /// A sequence of 0 means nothing has been published yet.
        /// </summary>
        public bool HasPublishedAction => action.Value.Sequence > 0;
        /// <summary>
        /// The Last getters expose the sequences and payload fields of the replicated event
        /// variables, so callers can spot a new event by a change in its sequence.
        /// </summary>
        public int LastHitSequence => hit.Value.Sequence;
        public bool LastHitPoiseBroken => hit.Value.PoiseBroken;
        public EnemySurfaceType LastHitSurface => hit.Value.Surface;
        public int LastDeathSequence => death.Value.Sequence;
        public int LastRoleSynergySequence => roleSynergy.Value.Sequence;
        public int LastRoleSynergyChargeSequence => roleSynergyCharge.Value.Sequence;
        public int LastTrinityClearSequence => trinityClear.Value.Sequence;
        public int LastTrinityClearVolleySequence => trinityClear.Value.VolleySequence;
        public int LastTrinityBreakSequence => trinityBreak.Value.Sequence;
        public int LastTrinityBreakVolleySequence => trinityBreak.Value.VolleySequence;
        public int LastBossRuneAdaptSequence => bossRuneAdapt.Value.Sequence;
        public int LastBossRuneAdaptVolleySequence => bossRuneAdapt.Value.VolleySequence;
        public NetworkEnemyAction LastBossRuneAdaptFollowUp => bossRuneAdapt.Value.FollowUp;
        public BossRuneAdaptReason LastBossRuneAdaptReason => bossRuneAdapt.Value.Reason;
        public byte LastBossRuneAdaptRequiredRoleMask => bossRuneAdapt.Value.RequiredRoleMask;
        public int LastBossRecoveryPacingSequence => bossRecoveryPacing.Value.Sequence;
        public bool LastBossRecoveryPacingActive => bossRecoveryPacing.Value.Active;
        public float LastBossRecoveryResumeGraceDuration => bossRecoveryPacing.Value.ResumeGraceDuration;
        public bool LastBossRecoveryQueuedFollowUpPreserved => bossRecoveryPacing.Value.QueuedFollowUpPreserved;
        /// <summary>
        /// Visual and world indicator readings fall back to 0 or false when the component is
        /// missing.
        /// </summary>
        public int BossRecoveryPacingVisualPresentations => visual?.BossRecoveryPacingPresentations ?? 0;
        public int BossRecoveryPacingPrismResponses => visual?.BossRecoveryPacingPrismResponses ?? 0;
        public bool BossRecoveryPacingVisualActive => visual?.BossRecoveryPacingActive ?? false;
        public bool BossRecoveryResumeWorldActive => bossRecoveryResumeWorldIndicator?.Active ?? false;
        public float BossRecoveryResumeWorldRemaining => bossRecoveryResumeWorldIndicator?.Remaining ?? 0f;
        /// <summary>
        /// Exposes the server's required role mask for the tracked rune volley, for development
        /// checks.
        /// </summary>
        public byte DevelopmentBossRuneRequiredRoleMask => serverRuneVolleyRequiredRoleMask;
        /// <summary>
        /// Same pattern as the weak point: the flag and time left must both hold.
        /// </summary>
        public bool ReplicatedFinalExecutionActive =>
            finalExecution.Value.Active && ReplicatedFinalExecutionRemaining > 0f;
        /// <summary>
        /// Elapsed server time is taken from the duration and floored at 0. The result is 0 when
        /// inactive or when NetworkManager is null.
        /// </summary>
        public float ReplicatedFinalExecutionRemaining => finalExecution.Value.Active && NetworkManager != null
            ? Mathf.Max(0f, finalExecution.Value.Duration -
                        (float)(NetworkManager.ServerTime.Time - finalExecution.Value.ServerStartTime))
            : 0f;
        public int LastFinalExecutionSequence => finalExecution.Value.Sequence;
        public bool LastFinalExecutionCompleted => finalExecution.Value.Completed;
        /// <summary>
        /// The synergy indicator getters check the indicator for null and return false or 0 when it
        /// is missing.
        /// </summary>
        public bool WorldSynergyIndicatorReady =>
            roleSynergyIndicator != null && roleSynergyIndicator.IsReady;
        public int WorldSynergyIndicatorUpdates =>
            roleSynergyIndicator != null ? roleSynergyIndicator.StateUpdateCount : 0;

        public byte WorldSynergyIndicatorPeakMask =>
            roleSynergyIndicator != null ? roleSynergyIndicator.PeakPresentedMask : (byte)0;

        public int WorldSynergyIndicatorPeakRoles =>
            roleSynergyIndicator != null ? roleSynergyIndicator.PeakPresentedRoleCount : 0;

        /// <summary>
        /// Per-instance presentation counters and masks for this enemy on this peer. Only this
        /// class sets them.
        /// </summary>
        public int RemoteActionsReceived { get; private set; }
        public int RemotePoiseBreakPresentations { get; private set; }
        public int RemoteDuplicateHitsDiscarded { get; private set; }
        public int RemoteRoleSkillHitPresentations { get; private set; }
        public int RemoteRoleSkillHitTimelineSeeks { get; private set; }
        public int RemoteRoleSkillHitLateSkipped { get; private set; }
        public int RemoteRoleSkillHitRoleMask { get; private set; }
        public int RemoteRoleSkillHitResultMask { get; private set; }
        public int RemoteDuplicateRoleSkillHitsDiscarded { get; private set; }
        /// <summary>
        /// The largest age seen for a remote role-skill hit, kept as a running maximum rather than
        /// a count.
        /// </summary>
        public float MaximumRemoteRoleSkillHitAge { get; private set; }
        public Vector3 LastRemoteRoleSkillHitPoint { get; private set; }
        public int RemoteNoxRiftMarkApplications { get; private set; }
        public float LastRemoteNoxRiftMarkDuration { get; private set; }
        public int RemoteBasicAttackHitPresentations { get; private set; }
        public int RemoteBasicAttackHitTimelineSeeks { get; private set; }
        public int RemoteBasicAttackHitLateSkipped { get; private set; }
        public int RemoteDuplicateBasicAttackHitsDiscarded { get; private set; }
        public int RemoteBasicAttackHitRoleMask { get; private set; }
        public int RemoteBasicAttackHitResultMask { get; private set; }
        public int RemoteBasicAttackHitComboMask { get; private set; }
        public float MaximumRemoteBasicAttackHitAge { get; private set; }
        public Vector3 LastRemoteBasicAttackHitPoint { get; private set; }
        public int RemoteBasicAttackAudioPresentations { get; private set; }
        public int RemoteBasicAttackAudioLateSkipped { get; private set; }
        public int RemoteBasicAttackContactTrails { get; private set; }
        public int RemoteBasicAttackHitStops { get; private set; }
        public int RemoteBasicAttackHitStopLateSkipped { get; private set; }
        public int NetworkBasicRiftMarkConsumePresentations { get; private set; }
        public int NetworkBasicRiftMarkConsumeLateSkipped { get; private set; }
        public float LastNetworkRiftMarkBonusDamage { get; private set; }
        public int RemoteBossFissureTargetHandoffs { get; private set; }
        public int RemoteBossFissureSlotHandoffs { get; private set; }
        public int RemoteBossFissureSlotReleases { get; private set; }
        public int RemoteBossFissureSlotAcquires { get; private set; }
        public int RemoteBossRuneFallbackPressureConversions { get; private set; }
        public int RemoteLocalBossTargetAcquires { get; private set; }
        public int RemoteLocalBossTargetReleases { get; private set; }
        public int RemoteDistributedBossRuneVolleys { get; private set; }
        public int RemoteDistributedBossRuneTargets { get; private set; }
        public int RemoteBossRuneTargetLaneCount { get; private set; }
        public int RemoteBossRunePressureLaneCount { get; private set; }
        public int RemoteAnimationTimingSamples { get; private set; }
        public int RemoteAnimationTimingPassedSamples { get; private set; }
        public int RemoteAnimationTimingActionMask { get; private set; }
        public int RemoteAnimationTimingPassedActionMask { get; private set; }
        /// <summary>
        /// True once at least one animation timing sample has passed.
        /// </summary>
        public bool RemoteAnimationTimingPassed => RemoteAnimationTimingPassedSamples > 0;
        public int RemoteLateActionsRecovered { get; private set; }
        public int RemoteLateActionMask { get; private set; }
        public int RemoteStaleActionsDiscarded { get; private set; }
        public int RemoteStaleBossFissureActionsDiscarded { get; private set; }
        public int RemoteDuplicateActionsDiscarded { get; private set; }
        public int RemoteActionResolutions { get; private set; }
        public int RemoteDuplicateResolutionsPrevented { get; private set; }
        public int DevelopmentDroppedActionCancels { get; private set; }
        public int RemoteRuneProjectilesSpawned { get; private set; }
        public int RemoteRuneProjectileResolutions { get; private set; }
        public int RemoteHistoricalRuneResolutionsSuppressed { get; private set; }
        public int RemoteRuneProjectileHits { get; private set; }
        public int RemoteRuneProjectileDodges { get; private set; }
        public int RemoteRuneProjectileExpirations { get; private set; }
        public int RemoteRuneProjectileSlotReuses { get; private set; }
        public int RemoteBossRuneSlotResults { get; private set; }
        public int RemoteTargetedBossRuneResults { get; private set; }
        public int RemoteIntendedBossRuneHits { get; private set; }
        public int RemoteIntendedBossRuneDodges { get; private set; }
        public int RemoteInterceptedBossRuneHits { get; private set; }
        public int RemoteInterceptedBossRuneDodges { get; private set; }
        public int RemoteBossRuneHitStaggerPresentations { get; private set; }
        public int RemoteBossRuneDodgeRecoveryPresentations { get; private set; }
        public int RemoteBossRuneInterceptGuardPresentations { get; private set; }
        public int RemoteBossRuneAuthoredReactionTriggers { get; private set; }
        public int RemoteBossRunePlayerSynchronizedPresentations { get; private set; }
        /// <summary>
        /// Sums the authored seek applications only over active players who have shown at least one
        /// boss rune role glyph. Null entries are skipped, and the sum is 0 when no player
        /// qualifies.
        /// </summary>
        public int RemoteBossRuneAuthoredSeekApplications
        {
            get
            {
                int total = 0;
                foreach (CoopNetworkPlayer player in CoopNetworkPlayer.ActivePlayers)
                    if (player != null && player.BossRuneRoleGlyphPresentations > 0)
                        total += player.BossRuneAuthoredReactionSeekApplications;
                return total;
            }
        }
        public float MaximumBossRunePlayerPresentationSkew { get; private set; }
        /// <summary>
        /// Takes the largest authored seek error over the same qualifying players. Because the
        /// maximum starts at 0, the result is 0 when none qualify.
        /// </summary>
        public float MaximumBossRuneAuthoredSeekError
        {
            get
            {
                float maximum = 0f;
                foreach (CoopNetworkPlayer player in CoopNetworkPlayer.ActivePlayers)
                    if (player != null && player.BossRuneRoleGlyphPresentations > 0)
                        maximum = Mathf.Max(maximum, player.MaximumBossRuneAuthoredReactionSeekError);
                return maximum;
            }
        }
        public int RemoteBossRuneSocketAccents { get; private set; }
        public int RemoteBossRuneSocketTrails { get; private set; }
        public int RemoteBossRuneSocketRoleMask { get; private set; }
        public int RemoteBossRuneContactSockets { get; private set; }
        public int RemoteBossRuneContactSocketMask { get; private set; }
        public int RemoteBossRuneImpactHolds { get; private set; }
        public int RemoteBossRuneImpactHoldLateSkips { get; private set; }
        public int RemoteBossRuneContactAudioSignals { get; private set; }
        public int RemoteBossRuneContactAudioLateSkips { get; private set; }
        public int RemoteBossRuneContactAudioDuplicateSuppressions { get; private set; }
        public int RemoteBossRuneContactAudioRoleMask { get; private set; }
        /// <summary>
        /// Running maxima of socket error for contact audio and for the convergence endpoint. They
        /// sit beside the counts rather than inside them.
        /// </summary>
        public float MaximumRemoteBossRuneContactAudioSocketError { get; private set; }
        public int RemoteBossRuneSocketConvergences { get; private set; }
        public int RemoteBossRuneSocketConvergenceLateSkips { get; private set; }
        public int RemoteBossRuneSocketConvergenceSegments { get; private set; }
        public int RemoteBossRuneSocketConvergenceRoleMask { get; private set; }
        public float MaximumRemoteBossRuneSocketConvergenceEndpointError { get; private set; }
        public int RemoteBossRuneDodgeAfterimages { get; private set; }
        public int RemoteBossRuneRoleGlyphs { get; private set; }
        public int RemoteBossRuneBossReactions { get; private set; }
        public int RemoteBossRuneCoreFlares { get; private set; }
        public int RemoteBossRuneEnergyBackflows { get; private set; }
        public int RemoteBossRuneShieldCracks { get; private set; }
        /// <summary>
        /// Audio signal counts for each kind of boss rune reaction: the boss itself, core flares,
        /// energy backflows and shield cracks.
        /// </summary>
        public int RemoteBossRuneBossAudioSignals { get; private set; }
        public int RemoteBossRuneCoreFlareAudioSignals { get; private set; }
        public int RemoteBossRuneEnergyBackflowAudioSignals { get; private set; }
        public int RemoteBossRuneShieldCrackAudioSignals { get; private set; }
    }
}
