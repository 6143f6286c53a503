/*
 * Runs an enemy's poise recovery, stagger interruption, weak-point timer, rift-mark status,
 * knockback and defeat, and adds development hooks that force boss states. The per-frame updaters
 * (UpdateWeakPoint, UpdatePoise, UpdateRiftMark) count their timers down by Time.deltaTime and
 * clamp them at zero. When a spawned NetworkEnemyAgent is present, authoritative work is either
 * routed through it or skipped on non-server peers. Replica entry points such as
 * BeginNetworkDefeat, PresentReplicatedRiftMark and PlayNetworkHit only present effects.
 * CancelPendingAttack and ReleaseBossTelegraphs are the shared cleanup used by stagger, defeat,
 * the development hooks and OnDestroy. Profiler markers and per-action cost samples measure
 * boss-action work.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.Rendering;

namespace Bririno.Ascent
{
public partial class EnemyAgent : MonoBehaviour
{
    /// <summary>
    /// In this code it only scales the volatile death blast in ResolveVolatileDeath: at 1.5 the
    /// blast deals 18 × 1.5 = 27.
    /// </summary>
    public float DifficultyMultiplier = 1;
    /// <summary>
    /// These boss lists own their telegraphs, lanes, indicators and targets until
    /// ReleaseBossTelegraphs releases every entry and clears the list.
    /// </summary>
    readonly List<EnemyAttackTelegraph> bossTelegraphs = new List<EnemyAttackTelegraph>();
    readonly List<BossSafeLaneIndicator> bossSafeLanes = new List<BossSafeLaneIndicator>();
    readonly List<BossFissureTargetIndicator> bossTargetIndicators = new List<BossFissureTargetIndicator>();
    readonly List<Vector3> fissureDirections = new List<Vector3>();
    readonly List<Transform> bossFissureVolleyTargets = new List<Transform>();
    readonly List<Transform> bossFissureCandidates = new List<Transform>();
    readonly List<EnemyAttackTelegraph> bossRuneAimMarkers = new List<EnemyAttackTelegraph>();
    float lastBossActionResolvedAt = -999;
    /// <summary>
    /// BeginDefeat falls back on this when no other hit data exists. With the default back vector,
    /// the derived contact point lands 2 units in front of the enemy.
    /// </summary>
    Vector3 lastHitDirection = Vector3.back;
    /// <summary>
    /// BeginDefeat passes this surface to the death animation.
    /// </summary>
    EnemySurfaceType lastBodySurface = EnemySurfaceType.Rift;
    public int DevelopmentBossFissureHandoffFrame { get; private set; } = -1;
    public float DevelopmentLastAttackSocketDistance { get; private set; } = float.PositiveInfinity;
    /// <summary>
    /// Starts at 1. DevelopmentSetSpecialistPhaseTwo starts phase two only while this is below 2.
    /// </summary>
    public int AuthoritativeBossPhase { get; private set; } = 1;
    /// <summary>
    /// Refuses non-specialists, dying agents and replicated agents. Otherwise it returns
    /// SpecialistPhaseTwo, so the result is also true when phase two was already active.
    /// </summary>
    public bool DevelopmentSetSpecialistPhaseTwo()
    {
        if (!IsRoomSpecialist || IsDying || UsesReplicatedAction) return false;
        if (AuthoritativeBossPhase < 2) BeginSpecialistPhaseTwo();
        return SpecialistPhaseTwo;
    }
    /// <summary>
    /// Sums each role's damage-per-second, weighted 0.55, 0.68 and 0.55, takes 34% of that total,
    /// and divides each specialist's base health by the result to get seconds-to-kill. Example:
    /// classPower 100 gives 34 per second, so a base health of 306 takes 9 seconds, which sits
    /// inside the 7–11 moonwell band. The method returns true only when all three results fall
    /// inside their bands.
    /// </summary>
    public static bool DevelopmentSpecialistPartyBalance(
        out float moonwellTtk,
        out float vaultTtk,
        out float trialTtk)
    {
        var lumi = HeroRoleCatalog.Get(HeroRoleId.Lumi);
        var bram = HeroRoleCatalog.Get(HeroRoleId.Bram);
        var nox = HeroRoleCatalog.Get(HeroRoleId.Nox);
        float classPower = (lumi.BaseDamage * 0.55f) / lumi.AttackCooldown
            + (bram.BaseDamage * 0.68f) / bram.AttackCooldown
            + (nox.BaseDamage * 0.55f) / nox.AttackCooldown;
        float powerForSplits = classPower * 0.34f;
        moonwellTtk = MoonwellCorruptorBaseHealth / powerForSplits;
        vaultTtk = VaultCustodianBaseHealth / powerForSplits;
        trialTtk = TrialChampionBaseHealth / powerForSplits;
        return moonwellTtk >= 7f && moonwellTtk <= 11f
               && vaultTtk >= 9f && vaultTtk <= 14f
               && trialTtk >= 10f && trialTtk <= 16f;
    }

    /// <summary>
    /// Opens the weak point for 2.6 in boss phase two and 2.2 otherwise. Non-bosses, dying agents
    /// and replicated agents are ignored.
    /// </summary>
    public void DevelopmentOpenWeakPoint()
    {
        if (IsBoss && !IsDying && !UsesReplicatedAction) OpenWeakPoint(AuthoritativeBossPhase == 2 ? 2.6f : 2.2f);
    }

    /// <summary>
    /// Drops the current boss action and pending attack before closing the weak point. It then
    /// closes the weak point both on the visual and on the network agent, so peers see the same
    /// state.
    /// </summary>
    public void DevelopmentCloseWeakPoint()
    {
        if (!IsBoss || IsDying || UsesReplicatedAction) return;
        bossAction = BossAction.None;
        ReleaseBossTelegraphs();
        CancelPendingAttack();
        patternCooldown = 999f;
        weakPointRemaining = 0f;
        visual?.SetBossWeakPoint(false, 0f);
        networkEnemy?.CloseWeakPoint();
    }

    /// <summary>
    /// Resets poise to full and clears the recovery delay, exhaustion and stun in one step, so
    /// UpdatePoise has nothing left to regenerate.
    /// </summary>
    public void DevelopmentRecoverPoise()
    {
        if (!IsBoss || IsDying || UsesReplicatedAction) return;
        poise = maxPoise;
        poiseRecoveryDelay = 0f;
        poiseExhausted = false;
        stunRemaining = 0f;
        visual?.SetBossPoiseBroken(false);
    }

    /// <summary>
    /// Sets pattern step 1, clears the active action and telegraphs, and schedules
    /// DevelopmentStartFissure 5.2 seconds later. CancelInvoke runs first so repeated calls restart
    /// the delay instead of queuing several volleys.
    /// </summary>
    public void DevelopmentPrimeFissure()
    {
        if (!IsBoss || IsDying || UsesReplicatedAction) return;
        bossPatternStep = 1;
        bossAction = BossAction.None;
        ReleaseBossTelegraphs();
        patternCooldown = 999f;
        CancelInvoke(nameof(DevelopmentStartFissure));
        Invoke(nameof(DevelopmentStartFissure), 5.2f);
    }

    /// <summary>
    /// Repeats the guards because the agent may have died or changed mode during the Invoke delay.
    /// It clears any action still in progress before starting a FissureVolley.
    /// </summary>
    void DevelopmentStartFissure()
    {
        if (!IsBoss || IsDying || UsesReplicatedAction) return;
        ReleaseBossTelegraphs();
        CancelPendingAttack();
        bossAction = BossAction.None;
        BeginBossAction(BossAction.FissureVolley, default, 0f, 0f, default);
    }

    /// <summary>
    /// The timer is frozen while a final execution runs. Because later frames return at the zero
    /// check, the weak point is closed once, on the frame the timer reaches zero.
    /// </summary>
    void UpdateWeakPoint()
    {
        if (finalExecutionActive) return;
        if (weakPointRemaining <= 0) return;
        weakPointRemaining = Mathf.Max(0f, weakPointRemaining - Time.deltaTime);
        if (weakPointRemaining > 0) return;
        visual?.SetBossWeakPoint(false, 0f);
        networkEnemy?.CloseWeakPoint();
    }

    /// <summary>
    /// Waits out poiseRecoveryDelay first and only then regenerates, starting on the frame after
    /// the delay drops to zero or below. Regeneration runs at 18% of maxPoise per second for bosses
    /// and 32% for others. Example: a boss with maxPoise 100 regains 18 per second, so it goes from
    /// 10 to full in 5 seconds. Exhaustion and the broken visual clear only once poise is full.
    /// </summary>
    void UpdatePoise()
    {
        if (poise >= maxPoise) return;
        if (poiseRecoveryDelay > 0)
        {
            poiseRecoveryDelay -= Time.deltaTime;
            return;
        }
        poise = Mathf.MoveTowards(poise, maxPoise, maxPoise * (IsBoss ? 0.18f : 0.32f) * Time.deltaTime);
        if (poise >= maxPoise)
        {
            poiseExhausted = false;
            visual?.SetBossPoiseBroken(false);
        }
    }

    /// <summary>
    /// The pending attack is always cancelled. The boss-action teardown runs only when an action is
    /// active. Bosses then get a 1.15 second pattern cooldown, while other agents keep their
    /// current cooldown.
    /// </summary>
    void InterruptForStagger()
    {
        CancelPendingAttack("stagger");
        if (bossAction == BossAction.None) return;
        TraceBossCancellation("stagger");
        bossAction = BossAction.None;
        bossActionWindup = 0f;
        ReleaseBossTelegraphs();
        patternCooldown = IsBoss ? 1.15f : patternCooldown;
        networkEnemy?.CancelPublishedAction();
    }

    /// <summary>
    /// Stacks by taking the longer duration, and bumps the revision on every application so
    /// watchers can detect a reapply.
    /// </summary>
    public void ApplyRiftMark(float duration = 5f)
    {
        if (IsDying) return;
        if (networkEnemy == null) networkEnemy = GetComponent<NetworkEnemyAgent>();
        // A spawned non-server peer returns before touching any state. The authority applies the
        // mark, and replicas receive it through PresentReplicatedRiftMark.
        if (networkEnemy != null && networkEnemy.IsSpawned && !networkEnemy.IsServer) return;
        Game?.RecordRoleControl(HeroRoleId.Nox);
        // Example: with 3 seconds left, a 5-second mark sets 5. With 7 seconds left, it keeps 7.
        riftMarkRemaining = Mathf.Max(riftMarkRemaining, duration);
        riftMarkRevision++;
        EnsureRiftMarkVisual().Present(riftMarkRemaining);
        CombatVfx.Ring(
            transform.position,
            new Color(.72f, .28f, 1f),
            IsBoss ? 2.6f : 1.35f,
            .22f);
    }

    /// <summary>
    /// Shows a mark that started presentationAge seconds ago, so a 5-second mark seen 1.2 seconds
    /// late has 3.8 seconds left. A zero duration or a dying agent hides the mark and returns
    /// false.
    /// </summary>
    public bool PresentReplicatedRiftMark(float duration, float presentationAge)
    {
        if (IsDying || duration <= 0f)
        {
            ReleaseRiftMarkVisual();
            return false;
        }
        riftMarkRemaining = Mathf.Max(0f, duration - presentationAge);
        bool present = EnsureRiftMarkVisual().Present(
            duration, presentationAge);
        // If the indicator declines to present, the local timer is zeroed so UpdateRiftMark does
        // not keep re-presenting it.
        if (!present) riftMarkRemaining = 0f;
        // The ring plays only while the age is under its own .22 second length, and it starts
        // part-way through by that age.
        if (present && presentationAge < .22f) CombatVfx.Ring(
            transform.position, new Color(.72f, .28f, 1f),
            IsBoss ? 2.6f : 1.35f, .22f, presentationAge, true);
        return present;
    }

    public void ClearReplicatedRiftMark()
    {
        riftMarkRemaining = 0f;
        ReleaseRiftMarkVisual();
    }

    /// <summary>
    /// Returns true when the mark is consumed, routed to the server, or, for Basic damage on a
    /// spawned client, assumed to be handled by the server. In that client case nothing changes
    /// locally. Otherwise the network agent may take the request, and only when it does not is the
    /// mark consumed here.
    /// </summary>
    public bool ConsumeRiftMark(float bonusDamage,
        NetworkDamageKind triggeringKind = NetworkDamageKind.Basic)
    {
        if (!IsRiftMarked || IsDying) return false;
        if (networkEnemy == null) networkEnemy = GetComponent<NetworkEnemyAgent>();
        if (networkEnemy != null && networkEnemy.IsSpawned &&
            !networkEnemy.IsServer && triggeringKind == NetworkDamageKind.Basic)
        {
            return true;
        }
        if (networkEnemy != null && networkEnemy.RouteConsumeRiftMark(
                bonusDamage))
        {
            return true;
        }
        return ConsumeRiftMarkAuthoritative(bonusDamage);
    }

    /// <summary>
    /// Checks the authoritative mark state and clears the mark before dealing the bonus. The bonus
    /// is clamped to zero or more, so a negative value deals no damage.
    /// </summary>
    public bool ConsumeRiftMarkAuthoritative(float bonusDamage)
    {
        if (!AuthoritativeRiftMarked || IsDying) return false;
        riftMarkRemaining = 0f;
        riftMarkRevision++;
        ReleaseRiftMarkVisual();
        CombatVfx.Ring(
            transform.position,
            new Color(.28f, .92f, 1f),
            IsBoss ? 4f : 2.4f,
            .28f);
        CombatVfx.Burst(
            transform.position,
            Color.white,
            IsBoss ? 9 : 6,
            IsBoss ? 3.2f : 2f);
        CombatCameraFeedback.Impulse(
            IsBoss ? .2f : .12f, .2f, IsBoss ? 2.2f : 1.4f, .035f);
        Game?.RecordSynergyBurst();
        TakeDamage(Mathf.Max(0f, bonusDamage));
        return true;
    }

    /// <summary>
    /// Counts the mark down. On expiry it bumps the revision and hides the indicator. While time
    /// remains, it re-presents the indicator if it is missing or has gone inactive.
    /// </summary>
    void UpdateRiftMark()
    {
        if (riftMarkRemaining <= 0) return;
        riftMarkRemaining = Mathf.Max(0f,
            riftMarkRemaining - Time.deltaTime);
        if (riftMarkRemaining <= 0)
        {
            riftMarkRevision++;
            ReleaseRiftMarkVisual();
        }
        else if (riftMarkVisual == null || !riftMarkVisual.Active)
        {
            EnsureRiftMarkVisual().Present(riftMarkRemaining);
        }
    }

    /// <summary>
    /// Reuses an existing RiftMarkWorldIndicator on the object or adds one. Configure runs on every
    /// call, not only on creation.
    /// </summary>
    RiftMarkWorldIndicator EnsureRiftMarkVisual()
    {
        if (riftMarkVisual == null) riftMarkVisual = GetComponent<RiftMarkWorldIndicator>();
        if (riftMarkVisual == null) riftMarkVisual = gameObject.AddComponent<RiftMarkWorldIndicator>();
        riftMarkVisual.Configure(this);
        return riftMarkVisual;
    }

    void ReleaseRiftMarkVisual()
    {
        riftMarkVisual?.Cancel();
    }

    /// <summary>
    /// Uses the recorded last-hit direction, contact and surface. When no contact was recorded, it
    /// derives one from the point 2 units back along the hit direction.
    /// </summary>
    public void BeginDefeat()
        => BeginDefeatInternal(
            lastHitDirection,
            lastHitContact == default ?
                GetHitVfxPosition(transform.position - lastHitDirection * 2f) : lastHitContact,
            lastBodySurface, 0f, false);
    /// <summary>
    /// Runs at most once per agent because IsDying is set early and checked first. Both the
    /// authority and replicas run the visual teardown. Only the authority publishes the end of a
    /// final execution, schedules the volatile blast and starts destruction.
    /// </summary>
    void BeginDefeatInternal(Vector3 direction, Vector3 contactPoint,
        EnemySurfaceType surface, float replicatedDuration, bool networkReplica)
    {
        if (IsDying) return;
        TraceBossCancellation("defeat");
        if (finalExecutionActive && !networkReplica) networkEnemy?.PublishFinalExecution(false, 0f, true, false);
        IsDying = true;
        finalExecutionActive = false;
        finalExecutionRemaining = 0;
        weakPointRemaining = 0;
        riftMarkRemaining = 0;
        riftMarkRevision++;
        networkEnemy?.CloseWeakPoint();
        CancelPendingAttack("defeat");
        ReleaseBossTelegraphs();
        ReleaseRiftMarkVisual();
        if (visual == null) visual = GetComponent<EnemyVisual>();
        visual?.SetBossWeakPoint(false, 0f);
        visual?.SetMoving(false);
        // The death animation supplies the delay when a visual exists. Otherwise it is the
        // replicated duration if positive, or else 1.5 for bosses and .76 for others.
        float destroyDelay = visual != null
            ? visual.PlayDeath(direction, surface, replicatedDuration)
            : (replicatedDuration > 0f
                ? replicatedDuration
                : IsBoss ? 1.5f : .76f);
        CombatFeedback.PlayAt(CombatCue.EnemyDeath, transform.position);
        // The collider is disabled so a dying enemy no longer receives hits.
        var collider = GetComponent<Collider>();
        if (collider != null) collider.enabled = false;
        // Volatile elites show a 3.8 radius warning, which matches the blast radius used in
        // ResolveVolatileDeath. Replicas show the warning but never schedule the blast.
        if (Elite == EliteModifier.Volatile)
        {
            attackTelegraph = EnemyAttackTelegraph.ShowCircle(
                transform.position,
                3.8f,
                new Color(1, .42f, .12f),
                "[BLAST ○]",
                4);
            CombatVfx.Ring(transform.position, new Color(1, .3f, .12f), 3.8f, .55f);
            if (!networkReplica) Invoke(nameof(ResolveVolatileDeath), RiftWardenSweepHalfWidth);
        }
        // Volatile elites live at least .95 seconds, so their warning stays visible even after a
        // shorter death animation.
        destroyDelay = Mathf.Max(
            destroyDelay,
            Elite == EliteModifier.Volatile ? .95f : 0f);
        if (networkReplica) return;
        if (networkEnemy == null) networkEnemy = GetComponent<NetworkEnemyAgent>();
        // When networked, the server path receives the delay and hit data for destruction. When
        // not networked, the object is destroyed locally after the delay.
        if (networkEnemy != null && networkEnemy.IsSpawned)
            networkEnemy.BeginServerDefeat(
                destroyDelay, direction, contactPoint, surface);
        else Destroy(gameObject, destroyDelay);
    }

    public void BeginNetworkDefeat(Vector3 direction, Vector3 contactPoint, EnemySurfaceType surface, float duration)
        => BeginDefeatInternal(direction, contactPoint, surface, duration, true);

    /// <summary>
    /// Hits on a dying enemy produce no presentation.
    /// </summary>
    void PlayHitPresentation(Vector3 direction, float strength,
        bool staggered, Vector3 contactPoint, EnemySurfaceType surface)
    {
        if (IsDying) return;
        if (visual == null) visual = GetComponent<EnemyVisual>();
        visual?.PlayDirectionalHit(direction, strength, staggered);
        CombatFeedback.PlaySurfaceHit(surface, contactPoint);
        CombatVfx.SurfaceImpact(contactPoint, direction, surface,
            strength, staggered);
    }

    public void PlayNetworkHit(Vector3 direction, float strength,
        bool staggered, Vector3 contactPoint, EnemySurfaceType surface)
        => PlayHitPresentation(
            direction, strength, staggered, contactPoint, surface);
    /// <summary>
    /// Fills the warning to full progress before releasing it. It then damages the party within the
    /// same 3.8 radius.
    /// </summary>
    void ResolveVolatileDeath()
    {
        attackTelegraph?.SetProgress(1f);
        attackTelegraph?.Release();
        attackTelegraph = null;
        Game?.DamagePartyInRadius(transform.position, 3.8f, 18f * DifficultyMultiplier,
            NetworkEnemyAction.None);
        CombatVfx.Burst(transform.position, new Color(1, .32f, .1f), 10, 3.4f);
        CombatVfx.Ring(transform.position, new Color(1, .62f, .18f), 3.8f, .3f);
        CombatCameraFeedback.Impulse(.18f, .24f, 2f, .05f);
    }

    /// <summary>
    /// The network agent gets the first chance to handle the push. Force is cut to 30% for shielded
    /// Bulwark elites and to 42% for room specialists, and the two stack: 10 becomes 1.26. The push
    /// is horizontal. Within 0.1 units of the origin (squared distance .01), the enemy is pushed
    /// along its forward vector instead. The stun lasts .18 for bosses and .55 for others, and only
    /// non-bosses lose their pending attack.
    /// </summary>
    public void ApplyKnockback(Vector3 origin, float force)
    {
        if (IsDying) return;
        if (networkEnemy == null) networkEnemy = GetComponent<NetworkEnemyAgent>();
        if (networkEnemy != null && networkEnemy.RouteKnockback(origin, force)) return;
        Game?.RecordRoleControl(HeroRoleId.Bram);
        Vector3 away = transform.position - origin;
        away.y = 0;
        if (Elite == EliteModifier.Bulwark && eliteShield > 0) force *= .3f;
        if (IsRoomSpecialist) force *= .42f;
        KnockbackApplications++;
        LastKnockbackForce = force;
        knockbackVelocity = away.sqrMagnitude > .01f ? away.normalized * force : transform.forward * force;
        stunRemaining = IsBoss ? .18f : .55f;
        if (!IsBoss) CancelPendingAttack();
    }

    /// <summary>
    /// By default it targets ulong.MaxValue and Lumi and passes false to PublishAction.
    /// </summary>
    void PublishNetworkAction(NetworkEnemyAction action, Vector3 origin, Vector3 direction, Vector3 point, float duration, ulong targetClientId = ulong.MaxValue, HeroRoleId targetRole = HeroRoleId.Lumi, float presentationAge = 0)
    {
        networkEnemy?.PublishAction(action, origin, direction, point, duration, targetClientId, targetRole, false, presentationAge);
    }

    /// <summary>
    /// Calls to this method and the evaluation of their arguments are removed unless
    /// DEVELOPMENT_BUILD or UNITY_EDITOR is defined. It records a cancellation only for a boss with
    /// an active action.
    /// </summary>
    [Conditional("DEVELOPMENT_BUILD")]
    [Conditional("UNITY_EDITOR")]
    void TraceBossCancellation(string reason)
    {
        if (IsBoss && bossAction != BossAction.None)
            NormalExpeditionMetrics.BossCancellation(this, ToNetworkBossAction(bossAction), reason);
    }

    /// <summary>
    /// Reports melee cancellations for bosses before the state is cleared. It then resets the
    /// pending attack, its windup and targets, releases both telegraphs, and withdraws any
    /// published network action.
    /// </summary>
    void CancelPendingAttack(string reason = "explicit-reset")
    {
        visual?.ClearBakedContactPose();
        if (IsBoss && pendingAttack == PendingAttack.Melee)
            NormalExpeditionMetrics.BossCancellation(this, NetworkEnemyAction.Melee, reason);
        visual?.StopRuneCharge();
        pendingAttack = PendingAttack.None;
        attackWindup = 0f;
        lockedAttackTarget = null;
        lockedAttackCompanion = null;
        attackTelegraph?.Release();
        attackTelegraph = null;
        secondaryAttackTelegraph?.Release();
        secondaryAttackTelegraph = null;
        networkEnemy?.CancelPublishedAction();
    }

    /// <summary>
    /// Releases every tracked telegraph, marker, lane and indicator, skipping null entries, and
    /// clears all lists and the fissure plan. handoffTargets changes only how target indicators are
    /// released.
    /// </summary>
    void ReleaseBossTelegraphs(bool handoffTargets = false)
    {
        foreach (var telegraph in bossTelegraphs) telegraph?.Release();
        bossTelegraphs.Clear();
        foreach (var marker in bossRuneAimMarkers) marker?.Release();
        bossRuneAimMarkers.Clear();
        bossFissureLaunchPlan = default;
        foreach (var lane in bossSafeLanes) lane?.Release();
        bossSafeLanes.Clear();
        foreach (var indicator in bossTargetIndicators)
        {
            if (handoffTargets) indicator?.ReleaseForHandoff();
            else indicator?.Release();
        }
        bossTargetIndicators.Clear();
        fissureDirections.Clear();
        bossFissureVolleyTargets.Clear();
        bossFissureCandidates.Clear();
        bossFissureTarget = null;
    }

    /// <summary>
    /// Runs the same cleanup as defeat, so telegraphs and indicators do not outlive the enemy.
    /// </summary>
    void OnDestroy()
    {
        CancelPendingAttack();
        ReleaseBossTelegraphs();
        ReleaseRiftMarkVisual();
    }

    /// <summary>
    /// Each marker is named EnemyAgent followed by the section it measures.
    /// </summary>
    static readonly Unity.Profiling.ProfilerMarker UpdateMarker = new Unity.Profiling.ProfilerMarker(
        Unity.Profiling.ProfilerCategory.Scripts, nameof(EnemyAgent) + "." + nameof(Update));
    static readonly Unity.Profiling.ProfilerMarker RetargetMarker = new Unity.Profiling.ProfilerMarker(
        Unity.Profiling.ProfilerCategory.Scripts, nameof(EnemyAgent) + "." + nameof(RefreshCombatTarget));
    static readonly Unity.Profiling.ProfilerMarker BossActionMarker = new Unity.Profiling.ProfilerMarker(
        Unity.Profiling.ProfilerCategory.Scripts, nameof(EnemyAgent) + "." + nameof(UpdateBossAction));
    static readonly Unity.Profiling.ProfilerMarker BeginBossActionMarker = new Unity.Profiling.ProfilerMarker(
        Unity.Profiling.ProfilerCategory.Scripts, nameof(EnemyAgent) + "." + nameof(BeginBossAction));
    static readonly Unity.Profiling.ProfilerMarker FissurePlanMarker = new Unity.Profiling.ProfilerMarker(
        Unity.Profiling.ProfilerCategory.Scripts, nameof(EnemyAgent) + ".FissurePlan");
    static readonly Unity.Profiling.ProfilerMarker FissureLinesMarker = new Unity.Profiling.ProfilerMarker(
        Unity.Profiling.ProfilerCategory.Scripts, nameof(EnemyAgent) + ".FissureLines");
    static readonly Unity.Profiling.ProfilerMarker FissureSafeLanesMarker = new Unity.Profiling.ProfilerMarker(
        Unity.Profiling.ProfilerCategory.Scripts, nameof(EnemyAgent) + ".FissureSafeLanes");
    static readonly Unity.Profiling.ProfilerMarker FissureTargetsMarker = new Unity.Profiling.ProfilerMarker(
        Unity.Profiling.ProfilerCategory.Scripts, nameof(EnemyAgent) + ".FissureTargets");
    static readonly Unity.Profiling.ProfilerMarker FissurePublishMarker = new Unity.Profiling.ProfilerMarker(
        Unity.Profiling.ProfilerCategory.Scripts, nameof(EnemyAgent) + ".FissurePublish");
    static readonly Unity.Profiling.ProfilerMarker BossStartVisualMarker = new Unity.Profiling.ProfilerMarker(
        Unity.Profiling.ProfilerCategory.Scripts, nameof(EnemyAgent) + ".BossStartVisual");
    static readonly Unity.Profiling.ProfilerMarker BossStartFeedbackMarker = new Unity.Profiling.ProfilerMarker(
        Unity.Profiling.ProfilerCategory.Scripts, nameof(EnemyAgent) + ".BossStartFeedback");
    static readonly Unity.Profiling.ProfilerMarker FissureProjectilesMarker = new Unity.Profiling.ProfilerMarker(
        Unity.Profiling.ProfilerCategory.Scripts, nameof(EnemyAgent) + ".FissureProjectiles");
    static readonly Unity.Profiling.ProfilerMarker FissureImpactVfxMarker = new Unity.Profiling.ProfilerMarker(
        Unity.Profiling.ProfilerCategory.Scripts, nameof(EnemyAgent) + ".FissureImpactVfx");
    static readonly Unity.Profiling.ProfilerMarker ResolveBossActionMarker = new Unity.Profiling.ProfilerMarker(
        Unity.Profiling.ProfilerCategory.Scripts, nameof(EnemyAgent) + "." + nameof(ResolveBossAction));
    static readonly Unity.Profiling.ProfilerMarker PendingAttackMarker = new Unity.Profiling.ProfilerMarker(
        Unity.Profiling.ProfilerCategory.Scripts, nameof(EnemyAgent) + "." + nameof(UpdatePendingAttack));
    static readonly Unity.Profiling.ProfilerMarker SpecialistActionMarker = new Unity.Profiling.ProfilerMarker(
        Unity.Profiling.ProfilerCategory.Scripts, nameof(EnemyAgent) + "." + nameof(UpdateSpecialistAction));
    /// <summary>
    /// The numeric values index BeginBossCosts and ResolveBossCosts. None is 0 and is never
    /// recorded.
    /// </summary>
    enum BossAction
    {
        None,
        RiftPulse,
        FissureVolley,
        Summon,
        TrinityRetaliation,
        PrismSweep,
        PrismCage
    }
    public static readonly Color TrinityRetaliationColor = new Color(1, .12f, .2f);
    /// <summary>
    /// Per-action totals for boss-action samples, with the timing and created-object counts of the
    /// first and latest samples.
    /// </summary>
    struct BossActionCost
    {
        public int Count;
        public double TotalMs;
        public double MaximumMs;
        public double FirstMs;
        public double LastMs;
        public int FirstTelegraphs;
        public int FirstSafeLanes;
        public int FirstTargets;
        public int FirstProjectiles;
        public int LastTelegraphs;
        public int LastSafeLanes;
        public int LastTargets;
        public int LastProjectiles;
    }
    /// <summary>
    /// Meant to wrap a boss action in a using block. The constructor snapshots a timestamp and four
    /// creation counters, and Dispose records the elapsed time and the deltas. Example: 20,000
    /// ticks at a frequency of 10,000,000 is 2 ms.
    /// </summary>
    readonly struct BossActionCostSample : IDisposable
    {
        readonly BossAction action;
        readonly bool beginning;
        readonly long startedAt;
        readonly int telegraphsBefore;
        readonly int safeLanesBefore;
        readonly int targetsBefore;
        readonly int projectilesBefore;
        public BossActionCostSample(BossAction action, bool beginning)
        {
            this.action = action;
            this.beginning = beginning;
            startedAt = Stopwatch.GetTimestamp();
            telegraphsBefore = EnemyAttackTelegraph.DevelopmentCreatedCount;
            safeLanesBefore = BossSafeLaneIndicator.DevelopmentCreatedCount;
            targetsBefore = BossFissureTargetIndicator.DevelopmentCreatedCount;
            projectilesBefore = EnemyProjectile.DevelopmentCreatedCount;
        }
        public void Dispose()
        {
            double elapsed = (Stopwatch.GetTimestamp() - startedAt) * 1000.0
                / Stopwatch.Frequency;
            var costs = beginning ? BeginBossCosts : ResolveBossCosts;
            int index = (int)action;
            // None and indices outside the array are dropped after timing.
            if (index <= 0 || index >= costs.Length) return;
            int telegraphs = EnemyAttackTelegraph.DevelopmentCreatedCount - telegraphsBefore;
            int lanes = BossSafeLaneIndicator.DevelopmentCreatedCount - safeLanesBefore;
            int targets = BossFissureTargetIndicator.DevelopmentCreatedCount - targetsBefore;
            int projectiles = EnemyProjectile.DevelopmentCreatedCount - projectilesBefore;
            // The array element is a struct copy, so it must be written back at the end or the
            // update is lost.
            var cost = costs[index];
            if (cost.Count == 0)
            {
                cost.FirstMs = elapsed;
                cost.FirstTelegraphs = telegraphs;
                cost.FirstSafeLanes = lanes;
                cost.FirstTargets = targets;
                cost.FirstProjectiles = projectiles;
            }
            cost.Count++;
            cost.TotalMs += elapsed;
            cost.MaximumMs = Math.Max(cost.MaximumMs, elapsed);
            cost.LastMs = elapsed;
            cost.LastTelegraphs = telegraphs;
            cost.LastSafeLanes = lanes;
            cost.LastTargets = targets;
            cost.LastProjectiles = projectiles;
            costs[index] = cost;
        }
    }
    /// <summary>
    /// Sized 7 to match the seven BossAction values.
    /// </summary>
    static readonly BossActionCost[] BeginBossCosts = new BossActionCost[7];
    static readonly BossActionCost[] ResolveBossCosts = new BossActionCost[7];
    struct DevelopmentNaturalRuneLane
    {
        public int Slot;
        public int Frame;
        public Vector3 Direction;
        public Vector3 Point;
        public Vector3 Origin;
        public Transform Target;
        public bool Pressure;
    }
    readonly List<DevelopmentNaturalRuneLane> developmentNaturalRuneLanes =
        new List<DevelopmentNaturalRuneLane>();
    int developmentNaturalRuneReleaseSlot = -1;
    int developmentFissureBeginFrame = -1;

    /// <summary>
    /// CancelPendingAttack resets this to None. Among its values, only Melee is reported as a boss
    /// cancellation.
    /// </summary>
    enum PendingAttack
    {
        None,
        Melee,
        Rune,
        Charge,
        CorruptPool,
        VaultSlam,
        ChampionCross
    }

}
/// <summary>
/// Forwards animation events to an EnemyVisual. Until Initialize runs, each event is a no-op.
/// </summary>
public sealed class EnemyAnimationEventRelay : MonoBehaviour
{
    EnemyVisual target;
    public bool Ready => target != null;
    public void Initialize(EnemyVisual visual) => target = visual;
    /// <summary>
    /// Unity animation events call methods by name, so renaming these methods breaks clips that
    /// reference them.
    /// </summary>
    public void ASCENT_EnemyAttackContact() { target?.OnAuthoredAttackContact(); }
    public void ASCENT_EnemySkillRelease() { target?.OnAuthoredSkillRelease(); }
    public void ASCENT_BossPhaseBurst() { target?.OnAuthoredBossPhaseBurst(); }
    public void ASCENT_BossWeakPointOpen() { target?.OnAuthoredBossWeakPointOpen(); }
    /// <summary>
    /// Fires all four events in order, which exercises every forwarding path at once.
    /// </summary>
    public void DevelopmentTriggerContract()
    {
        ASCENT_EnemyAttackContact();
        ASCENT_EnemySkillRelease();
        ASCENT_BossPhaseBurst();
        ASCENT_BossWeakPointOpen();
    }
}
/// <summary>
/// Immutable description of one boss rune lane. The marker id is set only through the internal
/// constructor.
/// </summary>
public readonly struct BossRuneLaneSnapshot
{
    public readonly Vector3 Origin;
    public readonly Vector3 Direction;
    public readonly BossRuneLaneKind Kind;
    public readonly HeroRoleId Role;
    public readonly int DevelopmentMarkerId;
    /// <summary>
    /// Chains to the public constructor, which sets the id to 0, and then overwrites it with
    /// markerId.
    /// </summary>
    internal BossRuneLaneSnapshot(
        Vector3 origin, Vector3 direction,
        BossRuneLaneKind kind,
        HeroRoleId role,
        int markerId) : this(origin, direction, kind, role)
    {
        DevelopmentMarkerId = markerId;
    }
    public BossRuneLaneSnapshot(
        Vector3 origin, Vector3 direction,
        BossRuneLaneKind kind,
        HeroRoleId role)
    {
        Origin = origin;
        Direction = direction;
        Kind = kind;
        Role = role;
        DevelopmentMarkerId = 0;
    }
}
}
