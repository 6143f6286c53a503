/*
 * Runs the boss's final-execution window and a set of development probes for enemy attack timing
 * and boss pattern fairness. BeginFinalExecution drops any running or queued boss action, stuns
 * the boss and holds its weak point open for six seconds. UpdateFinalExecution counts that window
 * down each frame and, on timeout, restores some health and full poise and queues a retaliation.
 * The Development methods either force an agent into a known state just before one of its own
 * attacks starts, or run static selection, timing and geometry checks and report whether tuning
 * thresholds hold. Timing traces share fields that TraceAttackBegin sets and that the later
 * animation and impact notifications read, so a begin must come first.
 */
using EnemyAction = Bririno.Ascent.NetworkEnemyAction;
using UnityEngine;

namespace Bririno.Ascent
{
    public partial class EnemyAgent : MonoBehaviour
    {
        private void BeginFinalExecution()
        {
            // Only a living phase-three boss can enter the window, and a repeat call while it is
            // active returns early, so the six-second timer is never restarted mid-window.
            if (!IsBoss || AuthoritativeBossPhase < 3 || IsDying || finalExecutionActive)
                return;
            TraceBossCancellation("final-execution");
            finalExecutionActive = true;
            finalExecutionRemaining = 6f;
            // Any pending retaliation, queued rune follow-up, running action and residual hazard
            // are cleared so nothing resolves during the window; the timeout path queues the
            // retaliation again.
            trinityRetaliationPending = false;
            queuedBossRuneFollowUp = BossAction.None;
            bossAction = BossAction.None;
            bossActionWindup = 0f;
            bossResidualHazardRemaining = 0f;
            CancelPendingAttack("final-execution");
            ReleaseBossTelegraphs(false);
            networkEnemy?.CancelPublishedAction();
            // Max keeps a longer stun already in progress, while ensuring the boss stays stunned
            // for at least the whole six-second window.
            stunRemaining = Mathf.Max(stunRemaining, 6f);
            OpenWeakPoint(6f);
            visual?.SetBossPoiseBroken(true);
            visual?.PlaySkill(0f, 0f, 0f);
            networkEnemy?.PublishFinalExecution(true, 6f, false, false);
            // The local presentation is placed 1.35 units above the boss's position.
            NetworkEnemyAgent.PresentLocalFinalExecution(transform.position + Vector3.up * 1.35f);
        }

        /// <summary>
        /// Returns true while the window is still running and false when no window is active or on
        /// the frame it expires, after the timeout has been applied.
        /// </summary>
        private bool UpdateFinalExecution()
        {
            if (!finalExecutionActive) return false;
            // The clamp stops the timer at zero. For example, 0.01 s left with a 0.016 s frame
            // gives 0, so the timeout runs on that same frame instead of waiting for the next one.
            finalExecutionRemaining = Mathf.Max(0f, finalExecutionRemaining - Time.deltaTime);
            // The weak point is kept open at least as long as the window, so another countdown
            // cannot close it early.
            weakPointRemaining = Mathf.Max(weakPointRemaining, finalExecutionRemaining);
            if (finalExecutionRemaining > 0f)
            {
                visual?.SetMoving(false);
                return true;
            }

            finalExecutionActive = false;
            finalExecutionCharge = 0f;
            // Timeout heals a fraction of max health, capped at max. For example, with maxHealth
            // 1000 at 990 health, a fraction of 0.05 would add 50 but stop at 1000.
            health = Mathf.Min(maxHealth, health + maxHealth * FinalExecutionTimeoutRecoveryFraction);
            weakPointRemaining = 0f;
            weakPointDuration = 0f;
            stunRemaining = 0f;
            poise = maxPoise;
            poiseExhausted = false;
            visual?.SetBossWeakPoint(false, 0f);
            visual?.SetBossPoiseBroken(false);
            networkEnemy?.CloseWeakPoint();
            networkEnemy?.PublishFinalExecution(false, 0f, false, true);
            // The retaliation is queued and the next pattern is delayed by the Trinity break
            // delay; DevelopmentBeginPendingBossRuneAction picks the pending retaliation ahead of
            // any queued follow-up.
            trinityRetaliationPending = true;
            patternCooldown = TrinityBreakNextPatternDelay;
            NetworkEnemyAgent.PresentLocalFinalExecutionTimeout(transform.position + Vector3.up * 1.2f);
            return false;
        }

        public void DevelopmentSetInvulnerable()
        {
            developmentInvulnerable = true;
        }

        public void DevelopmentSetVulnerable()
        {
            developmentInvulnerable = false;
        }

        public void DevelopmentPrepareFinalExecutionProbe()
        {
            // Forces the preconditions that BeginFinalExecution checks: phase three, health at
            // most 20% of max (Min never raises it) and a full execution charge.
            if (!IsBoss || IsDying) return;
            AuthoritativeBossPhase = 3;
            health = Mathf.Min(health, maxHealth * 0.2f);
            finalExecutionCharge = maxHealth * FinalExecutionChargeFraction;
            // The four-second weak point is reopened at six seconds by BeginFinalExecution just
            // after.
            OpenWeakPoint(4f);
            BeginFinalExecution();
        }

        public void DevelopmentExpireFinalExecutionProbe()
        {
            if (!finalExecutionActive) return;
            // With the timer at zero, the Max(0, 0 - deltaTime) in UpdateFinalExecution stays
            // zero, so the call goes straight to the timeout branch on this call.
            finalExecutionRemaining = 0f;
            UpdateFinalExecution();
        }

        /// <summary>
        /// Reports the final-execution tuning constants and checks their relationships; the
        /// six-second duration repeats the literal used in BeginFinalExecution, so the two must
        /// change together.
        /// </summary>
        public static bool DevelopmentProbeFinalExecutionTuning(
            out float triggerHealth,
            out float healthGate,
            out float charge,
            out float duration,
            out float timeoutRecovery)
        {
            triggerHealth = FinalExecutionTriggerHealthFraction;
            healthGate = FinalExecutionHealthGateFraction;
            charge = FinalExecutionChargeFraction;
            duration = 6f;
            timeoutRecovery = FinalExecutionTimeoutRecoveryFraction;
            // True only when the trigger threshold sits above the health gate, the gate is at
            // least 10%, the charge at least 5%, the window at least 5 s and the timeout recovery
            // at most 5%.
            return triggerHealth > healthGate
                && healthGate >= 0.10f
                && charge >= 0.05f
                && duration >= 5f
                && timeoutRecovery <= 0.05f;
        }

        /// <summary>
        /// Builds a throwaway boss for each of 2 archetypes and 3 power levels (6 fixtures),
        /// checking 3 states on each, which gives 18 cases.
        /// </summary>
        public static bool DevelopmentProbeBossDurability(out int cases)
        {
            var passed = true;
            cases = 0;
            var archetypes = new[] { EnemyArchetype.SwarmHeart, EnemyArchetype.RiftWarden };
            var powers = new[] { 0.82f, 1f, 1.32f };
            foreach (var archetype in archetypes)
            foreach (var power in powers)
            {
                var fixture = new GameObject("Boss durability regression fixture");
                try
                {
                    var boss = fixture.AddComponent<EnemyAgent>();
                    // While disabled, Unity runs no frame updates on the fixture, so Start is
                    // called directly to initialise its stats.
                    boss.enabled = false;
                    boss.IsBoss = true;
                    boss.Archetype = archetype;
                    boss.DifficultyMultiplier = 1.56f * power;
                    boss.Start();
                    // Expected health is base × 1.56 × power. For example, a RiftWarden at power
                    // 1.32 gives 760 × 1.56 × 1.32 ≈ 1564.99.
                    var tunedHealth = (archetype == EnemyArchetype.SwarmHeart ? SwarmHeartBaseHealth : 760f) * 1.56f * power;
                    var full = Mathf.Abs(boss.health - tunedHealth) < 0.01f
                        && boss.maxHealth == boss.health
                        && boss.maxPoise == 180f
                        && boss.BossPhase == 1;
                    // Restores a mid-fight state at 50% health, 75% poise and phase 2, and expects
                    // the weak point to be active afterwards. A failed restore short-circuits the
                    // comparisons that follow it.
                    var phaseTwoRestore = boss.RestoreBossHostMigrationState(0.50f, 0.75f, 2, 1.1f)
                        && Mathf.Abs(boss.health - tunedHealth * 0.50f) < 0.01f
                        && boss.BossPhase == 2
                        && Mathf.Abs(boss.PoiseFraction - 0.75f) < 0.001f
                        && boss.AuthoritativeWeakPointActive;
                    // A phase-three restore with a last argument of 0 must leave the weak point
                    // closed and no final execution running.
                    var phaseThreeRestore = boss.RestoreBossHostMigrationState(0.20f, 0.60f, 3, 0f)
                        && Mathf.Abs(boss.health - tunedHealth * 0.20f) < 0.01f
                        && boss.BossPhase == 3
                        && !boss.AuthoritativeWeakPointActive
                        && !boss.finalExecutionActive;
                    // The &= keeps one failing fixture failing the whole probe even if later
                    // fixtures pass.
                    passed &= full && phaseTwoRestore && phaseThreeRestore;
                    cases += 3;
                    Debug.Log($"[BossDurability] archetype={archetype} power={power:F2} maxHealth={boss.maxHealth:F2} initialized={full} phaseTwoRestore={phaseTwoRestore} phaseThreeRestore={phaseThreeRestore} passed={full && phaseTwoRestore && phaseThreeRestore} isolatedState=True liveNetwork=False");
                }
                finally
                {
                    // The finally block destroys the fixture even when a check throws;
                    // Object.Destroy takes effect at the end of the frame, not at once.
                    Object.Destroy(fixture);
                }
            }
            // Requiring exactly 18 cases also confirms that all six fixtures were counted.
            return passed && cases == 18;
        }

        public void DevelopmentPrepareTrinityBreakProbe()
        {
            if (!IsBoss || IsDying) return;
            // Caps health at 80% of max and opens a four-second weak point, without forcing a
            // phase.
            health = Mathf.Min(health, maxHealth * 0.8f);
            OpenWeakPoint(4f);
        }

        public static bool DevelopmentProbeTrinityBreakFollowupFairness(
            out float nextPatternDelay,
            out float shortestWindup,
            out float reactionWindow)
        {
            nextPatternDelay = TrinityBreakNextPatternDelay;
            shortestWindup = EnemyAttackTiming.Windup(EnemyAction.BossRetaliation, true);
            // Total reaction time is the delay after the break plus the fastest retaliation
            // windup. For example, 0.6 + 0.9 = 1.5 s, which must reach
            // TrinityBreakMinimumReactionWindow.
            reactionWindow = nextPatternDelay + shortestWindup;
            return nextPatternDelay >= 0.6f
                && shortestWindup >= 0.9f
                && reactionWindow >= TrinityBreakMinimumReactionWindow;
        }

        /// <summary>
        /// Simulates 16 phase-three selections, counting substitutions, repeated major actions and
        /// the shortest reaction window between back-to-back major actions.
        /// </summary>
        public static bool DevelopmentProbeRiftWardenComboFairness(
            out int substitutions,
            out float minimumReactionWindow,
            out int directMajorRepeats)
        {
            substitutions = 0;
            directMajorRepeats = 0;
            minimumReactionWindow = float.MaxValue;
            int selectionIndex = 0;
            var earlier = BossAction.None;
            var lastResolved = BossAction.None;
            for (int i = 0; i < 16; i++)
            {
                // Each pick is fed back as lastResolved, with the previous lastResolved moving to
                // earlier, so selection sees a rolling two-action history.
                var selected = SelectFairPhaseThreeAction(
                    ref selectionIndex,
                    lastResolved,
                    earlier,
                    false,
                    out var substituted,
                    out _);
                if (substituted) substitutions++;
                // A window is only measured when two major actions resolve in a row.
                if (IsMajorBossAction(lastResolved) && IsMajorBossAction(selected))
                    minimumReactionWindow = Mathf.Min(
                        minimumReactionWindow,
                        EnemyAttackTiming.RiftWardenReactionWindow(ToNetworkBossAction(lastResolved), ToNetworkBossAction(selected)));
                if (IsMajorBossAction(selected) && selected == lastResolved)
                    directMajorRepeats++;
                earlier = lastResolved;
                lastResolved = selected;
                // After the sixth pick, the history is reset to FissureVolley then PrismCage with
                // selection index 2, so that sequence is also exercised.
                if (i == 5)
                {
                    earlier = BossAction.FissureVolley;
                    lastResolved = BossAction.PrismCage;
                    selectionIndex = 2;
                }
            }
            // If no major pair ever occurred, the window is reported as 0, which fails the 2.8 s
            // check below.
            if (minimumReactionWindow == float.MaxValue) minimumReactionWindow = 0f;
            // Deferral needed when a fissure follows a prism sweep with no time elapsed; that
            // deferral plus the fissure windup must still reach 2.8 s.
            var awareMajor = EnemyAttackTiming.RiftWardenRequiredDeferral(
                EnemyAction.BossPrismSweep,
                EnemyAction.BossFissure,
                0f);
            // A fissure after a volley gets 2.1 s plus its windup. For example, a 0.9 s windup
            // gives 3.0 s, which passes the 2.8 s bar.
            var volleyRecoveryMajor = 2.1f + EnemyAttackTiming.Windup(EnemyAction.BossFissure, true);
            return substitutions > 0
                && directMajorRepeats == 0
                && minimumReactionWindow >= 2.8f
                && awareMajor > 0f
                && awareMajor + EnemyAttackTiming.Windup(EnemyAction.BossFissure, true) >= 2.8f
                && volleyRecoveryMajor >= 2.8f;
        }

        public static bool DevelopmentProbeRiftWardenPartyRecoveryPacing(
            out int safeSubstitutions,
            out int majorPatterns,
            out bool queuedFollowUpPreserved)
        {
            safeSubstitutions = 0;
            majorPatterns = 0;
            int index = 0;
            // Eight selections with the party-recovery flag set and no history; the probe expects
            // six safe substitutions and no major action in any of them.
            for (int i = 0; i < 8; i++)
            {
                var selected = SelectFairPhaseThreeAction(
                    ref index, BossAction.None, BossAction.None,
                    true, out _, out var safeSubstituted);
                if (safeSubstituted) safeSubstitutions++;
                if (IsMajorBossAction(selected)) majorPatterns++;
            }
            var queued = BossAction.PrismCage;
            // A queued PrismCage must be deferred while party recovery is active and not deferred
            // once it ends.
            queuedFollowUpPreserved = ShouldDeferMajorForPartyRecovery(true, queued)
                && queued == BossAction.PrismCage
                && !ShouldDeferMajorForPartyRecovery(false, queued);
            return safeSubstitutions == 6 && majorPatterns == 0 && queuedFollowUpPreserved;
        }

        public bool DevelopmentProbeRiftWardenPartyRecoveryDetection(
            CoopCompanion companion,
            out bool downedDetected,
            out bool restoredCleared)
        {
            downedDetected = false;
            restoredCleared = false;
            // Any missing or downed participant, or a revive-protected player, makes the probe
            // return false with both outputs false.
            if (companion == null || companion.IsDowned || Game == null || Game.Player == null
                || Game.Player.IsDowned || Game.Player.IsReviveProtected)
                return false;
            float restoredHealth = companion.HealthFraction;
            // The companion is set to the same health fraction, only toggling the downed flag, so
            // the recovery window can be seen to open and then close.
            companion.RestoreCheckpoint(restoredHealth, true);
            downedDetected = IsPartyRecoveryWindowActive();
            companion.RestoreCheckpoint(restoredHealth, false);
            restoredCleared = !IsPartyRecoveryWindowActive();
            return downedDetected && restoredCleared;
        }

        public bool DevelopmentProbeRiftWardenRecoveryResumeGrace(
            out float graceDuration,
            out float patternDelay,
            out bool queuedFollowUpPreserved)
        {
            // The three fields are saved, overwritten with probe values, read back and then
            // restored, so the probe leaves no lasting state on the agent.
            float oldGrace = bossRecoveryResumeGraceRemaining;
            float oldPatternDelay = patternCooldown;
            var oldFollowUp = queuedBossRuneFollowUp;
            queuedBossRuneFollowUp = BossAction.PrismCage;
            bossRecoveryResumeGraceRemaining = 1.1f;
            // Pattern cooldown is set from the grace, so the next pattern cannot start before the
            // grace ends; 1.1 s grace gives a 1.1 s delay.
            patternCooldown = Mathf.Max(0f, bossRecoveryResumeGraceRemaining);
            graceDuration = bossRecoveryResumeGraceRemaining;
            patternDelay = patternCooldown;
            queuedFollowUpPreserved = queuedBossRuneFollowUp == BossAction.PrismCage;
            bossRecoveryResumeGraceRemaining = oldGrace;
            patternCooldown = oldPatternDelay;
            queuedBossRuneFollowUp = oldFollowUp;
            return graceDuration >= 1f
                && patternDelay >= graceDuration
                && queuedFollowUpPreserved;
        }

        private void TraceAttackBegin(EnemyAction action, float expectedWindup)
        {
            // Boss actions are always sent to the metrics, whether or not timing tracing is on.
            if (IsBoss) NormalExpeditionMetrics.BossAction(this, action, false);
            if (!DevelopmentTraceAttackTiming) return;
            // Restarting the clock and clearing both impact flags ties the later animation and
            // impact notifications to this begin.
            developmentActionStartedAt = Time.realtimeSinceStartup;
            developmentTracedAction = action;
            developmentAnimationImpactObserved = false;
            developmentAuthorityImpactObserved = false;
            developmentAnimationImpactAt = 0f;
            developmentAuthorityImpactAt = 0f;
            Debug.Log($"[EnemyAttackSync] BEGIN {DisplayName}/{action} expected={expectedWindup:0.000}s.");
            DevelopmentTraceTimingSnapshot("begin");
        }

        public void DevelopmentTraceTimingSnapshot(string stage)
        {
            // Snapshots are logged only when detailed timing is on, and print visual=missing when
            // no visual is attached.
            if (!DevelopmentDetailedAttackTiming) return;
            Debug.Log(
                $"[EnemyTimingState] id={GetInstanceID()} stage={stage} action={developmentTracedAction} " +
                $"elapsed={Time.realtimeSinceStartup - developmentActionStartedAt:F4} pending={pendingAttack} " +
                $"windup={attackWindup:F4} position={transform.position:F3} {visual?.DevelopmentTimingSnapshot() ?? "visual=missing"}");
        }

        public void DevelopmentNotifyAnimationImpact()
        {
            // The snapshot is logged before the checks, so a second animation impact is still
            // recorded as a duplicate even though only the first one is timed.
            DevelopmentTraceTimingSnapshot(developmentAnimationImpactObserved ? "animation-duplicate" : "animation");
            if (!DevelopmentTraceAttackTiming || developmentTracedAction == EnemyAction.None
                || developmentAnimationImpactObserved)
                return;
            developmentAnimationImpactObserved = true;
            developmentAnimationImpactAt = Time.realtimeSinceStartup;
            Debug.Log(
                $"[EnemyAttackSync] ANIMATION {DisplayName}/{developmentTracedAction} " +
                $"elapsed={developmentAnimationImpactAt - developmentActionStartedAt:0.000}s.");
        }

        private void TraceAttackImpact(EnemyAction action)
        {
            if (IsBoss) NormalExpeditionMetrics.BossAction(this, action, true);
            // Impacts for any action other than the traced one are ignored, so a stray hit from
            // another attack does not produce a timing.
            if (!DevelopmentTraceAttackTiming || developmentTracedAction != action) return;
            developmentAuthorityImpactObserved = true;
            developmentAuthorityImpactAt = Time.realtimeSinceStartup;
            float elapsed = developmentAuthorityImpactAt - developmentActionStartedAt;
            float expected = EnemyAttackTiming.Windup(action, IsBoss);
            // timerDelta is how far the measured windup is from the configured one. For example,
            // 0.920 s elapsed against 0.900 s expected gives 0.020 s. animationDelta is -1 when no
            // animation impact was seen.
            Debug.Log(
                $"[EnemyAttackSync] IMPACT {DisplayName}/{action} elapsed={elapsed:0.000}s " +
                $"expected={expected:0.000}s timerDelta={Mathf.Abs(elapsed - expected):0.000}s " +
                $"animationDelta={(developmentAnimationImpactObserved ? Mathf.Abs(developmentAnimationImpactAt - developmentAuthorityImpactAt) : -1f):0.000}s.");
            DevelopmentTraceTimingSnapshot("impact");
        }

        public void DevelopmentPrimeMeleeTimingProbe()
        {
            if (IsDying || UsesReplicatedAction || Game == null) return;
            DevelopmentTraceTimingSnapshot("prime-before-idle");
            CancelPendingAttack("explicit-reset");
            ReleaseBossTelegraphs(false);
            bossAction = BossAction.None;
            // A 999 s pattern cooldown keeps boss patterns from interrupting the melee attack
            // being timed.
            patternCooldown = 999f;
            attackCooldown = 0f;
            SpawnDelay = 0f;
            stunRemaining = 0f;
            knockbackVelocity = Vector3.zero;
            RefreshCombatTarget();
            visual?.DevelopmentEnterCombatIdle();
            // With no combat target, the agent swings along its current facing.
            var aim = combatTarget != null ? combatTarget.position - transform.position : transform.forward;
            BeginMeleeAttack(aim);
        }

        public bool DevelopmentArmNaturalAiTimingProbe()
        {
            // Only non-boss Chaser and RuneCaster agents under local control can be armed;
            // everything else returns false with no state touched.
            if (IsDying
                || UsesReplicatedAction
                || Game == null
                || IsBoss
                || (Archetype != EnemyArchetype.Chaser && Archetype != EnemyArchetype.RuneCaster))
            {
                return false;
            }
            CancelPendingAttack("explicit-reset");
            SpawnDelay = 0f;
            attackCooldown = 0f;
            stunRemaining = 0f;
            knockbackVelocity = Vector3.zero;
            developmentHoldAfterKnockback = false;
            RefreshCombatTarget();
            // The start markers are cleared before arming, so a start from an earlier run is not
            // reused.
            DevelopmentNaturalAiTimingStarted = false;
            DevelopmentNaturalAiTimingStartFrame = -1;
            DevelopmentNaturalAiTimingStartDelta = 0f;
            developmentNaturalAiTimingArmed = true;
            return true;
        }

        public void DevelopmentPrimeRuneTimingProbe()
        {
            if (Archetype != EnemyArchetype.RuneCaster || IsDying || UsesReplicatedAction || Game == null) return;
            CancelPendingAttack("explicit-reset");
            attackCooldown = 0f;
            SpawnDelay = 0f;
            stunRemaining = 0f;
            knockbackVelocity = Vector3.zero;
            RefreshCombatTarget();
            visual?.DevelopmentEnterCombatIdle();
            var aim = combatTarget != null ? combatTarget.position - transform.position : transform.forward;
            BeginRuneAttack(aim);
        }

        public void DevelopmentPrimeChargeWarningProbe()
        {
            if (IsDying || UsesReplicatedAction || Game == null || Elite != EliteModifier.Charger) return;
            CancelPendingAttack("explicit-reset");
            attackCooldown = 0f;
            SpawnDelay = 0f;
            stunRemaining = 0f;
            knockbackVelocity = Vector3.zero;
            RefreshCombatTarget();
            visual?.DevelopmentEnterCombatIdle();
            BeginChargeAttack(combatTarget != null ? combatTarget.position - transform.position : transform.forward);
        }

        public bool DevelopmentPrimeSpecialistSkillProbe()
        {
            if (!IsRoomSpecialist || IsDying || UsesReplicatedAction || Game == null) return false;
            CancelPendingAttack("explicit-reset");
            attackCooldown = 0f;
            specialistActionCooldown = 0f;
            SpawnDelay = 0f;
            stunRemaining = 0f;
            knockbackVelocity = Vector3.zero;
            RefreshCombatTarget();
            visual?.DevelopmentEnterCombatIdle();
            // State is reset before the archetype is checked, so an unsupported specialist returns
            // false with its cooldowns already cleared.
            if (Archetype == EnemyArchetype.MoonwellCorruptor) BeginCorruptPool();
            else if (Archetype == EnemyArchetype.VaultCustodian) BeginVaultSlam();
            else if (Archetype == EnemyArchetype.TrialChampion) BeginChampionCross(combatTarget != null ? combatTarget.position - transform.position : transform.forward);
            else return false;
            return true;
        }

        public void DevelopmentHoldTimingProbe()
        {
            if (IsDying || UsesReplicatedAction) return;
            CancelPendingAttack("explicit-reset");
            ReleaseBossTelegraphs(false);
            bossAction = BossAction.None;
            // Large pattern cooldown and spawn delay values keep the agent idle and in place for
            // the probe.
            patternCooldown = 999f;
            SpawnDelay = 999f;
            visual?.SetMoving(false);
        }

        /// <summary>
        /// Decides which logged errors and failed asserts count against the AI timing probe: the
        /// ones raised by enemy AI, its presentation or its projectiles, judged by the message and
        /// the stack.
        /// </summary>
        public static bool DevelopmentAiLogMatcher(string condition, string stackTrace, LogType type)
        {
            // Warnings and plain logs never match; only errors, asserts and exceptions do.
            if (type != LogType.Error && type != LogType.Assert && type != LogType.Exception) return false;
            return Mentions(condition) || Mentions(stackTrace);

            // Matching is ordinal and case-sensitive on the type names, checked in both the
            // message and the stack trace.
            static bool Mentions(string text) => !string.IsNullOrEmpty(text) &&
                (text.Contains(nameof(EnemyAgent), System.StringComparison.Ordinal) ||
                 text.Contains(nameof(EnemyVisual), System.StringComparison.Ordinal) ||
                 text.Contains(nameof(EnemyProjectile), System.StringComparison.Ordinal));
        }

        public void DevelopmentHoldKnockbackProbe()
        {
            if (IsDying || UsesReplicatedAction) return;
            CancelPendingAttack("explicit-reset");
            ReleaseBossTelegraphs(false);
            bossAction = BossAction.None;
            patternCooldown = 999f;
            attackCooldown = 999f;
            SpawnDelay = 0f;
            // Unlike the timing hold, this zeroes the spawn delay and sets the after-knockback
            // hold flag, so the agent can be knocked back but stays held afterwards.
            developmentHoldAfterKnockback = true;
            visual?.SetMoving(false);
        }

        public void DevelopmentPrimeBossActionTimingProbe(EnemyAction action)
        {
            if (!IsBoss || IsDying || UsesReplicatedAction || Game == null) return;
            // Maps a network action to the boss action it starts; any action that is not a boss
            // action yields None and the probe does nothing.
            var selected = action switch
            {
                EnemyAction.BossPulse => BossAction.RiftPulse,
                EnemyAction.BossFissure => BossAction.FissureVolley,
                EnemyAction.BossSummon => BossAction.Summon,
                EnemyAction.BossRetaliation => BossAction.TrinityRetaliation,
                EnemyAction.BossPrismSweep => BossAction.PrismSweep,
                EnemyAction.BossPrismCage => BossAction.PrismCage,
                _ => BossAction.None
            };
            if (selected == BossAction.None) return;
            // Only the counter for the chosen pattern is reset, so its resolved rays or walls are
            // counted from zero.
            if (selected == BossAction.PrismSweep) DevelopmentPrismSweepRaysResolved = 0;
            if (selected == BossAction.PrismCage) DevelopmentPrismCageWallsResolved = 0;
            if (selected == BossAction.FissureVolley) DevelopmentBossFissureRaysResolved = 0;
            CancelPendingAttack("explicit-reset");
            ReleaseBossTelegraphs(false);
            bossAction = BossAction.None;
            patternCooldown = 999f;
            SpawnDelay = 0f;
            stunRemaining = 0f;
            knockbackVelocity = Vector3.zero;
            RefreshCombatTarget();
            visual?.DevelopmentEnterCombatIdle();
            BeginBossAction(selected, Vector3.zero, 0f, 0f, default);
        }

        public void DevelopmentSetBossMigrationResidual(float seconds)
        {
            bossResidualHazardRemaining = Mathf.Max(0f, seconds);
        }

        public bool DevelopmentAdvanceBossActionTimingProbe(EnemyAction expected, float seconds)
        {
            if (bossAction == BossAction.None || ToNetworkBossAction(bossAction) != expected || seconds <= 0f)
                return false;
            // Windup is shortened but floored at 0.01, so this call never resolves the action
            // itself. For example, 1.2 s minus 2 s leaves 0.01 s.
            bossActionWindup = Mathf.Max(0.01f, bossActionWindup - seconds);
            return true;
        }

        public EnemyAction DevelopmentBeginPendingBossRuneAction()
        {
            if (!IsBoss || IsDying || UsesReplicatedAction || bossAction != BossAction.None) return EnemyAction.None;
            // Nothing starts while party recovery or its resume grace is active.
            if (IsBossPartyRecoveryActive() || bossRecoveryResumeGraceRemaining > 0f) return EnemyAction.None;
            // A pending retaliation takes precedence over a queued follow-up, and only the one
            // that is used gets consumed.
            var selected = trinityRetaliationPending ? BossAction.TrinityRetaliation : queuedBossRuneFollowUp;
            if (selected == BossAction.None) return EnemyAction.None;
            if (selected == BossAction.TrinityRetaliation) trinityRetaliationPending = false;
            else queuedBossRuneFollowUp = BossAction.None;
            patternCooldown = 0f;
            BeginBossAction(selected, Vector3.zero, 0f, 0f, default);
            return ToNetworkBossAction(selected);
        }

        public bool DevelopmentQueueBossRecoveryFollowUp(EnemyAction action)
        {
            // Only a RiftWarden boss under local control accepts a queued PrismCage or PrismSweep.
            if (!IsBoss || Archetype != EnemyArchetype.RiftWarden || IsDying || UsesReplicatedAction
                || (action != EnemyAction.BossPrismCage && action != EnemyAction.BossPrismSweep))
                return false;
            CancelPendingAttack("explicit-reset");
            ReleaseBossTelegraphs(false);
            bossAction = BossAction.None;
            queuedBossRuneFollowUp = action == EnemyAction.BossPrismCage ? BossAction.PrismCage : BossAction.PrismSweep;
            patternCooldown = 0f;
            bossRecoveryResumeGraceRemaining = 0f;
            partyRecoveryPresentationActive = false;
            SpawnDelay = 0f;
            stunRemaining = 0f;
            developmentHoldAfterKnockback = false;
            RefreshCombatTarget();
            visual?.DevelopmentEnterCombatIdle();
            // The component is re-enabled, so its regular updates pick up the queued follow-up.
            enabled = true;
            return true;
        }

        public bool DevelopmentPrimeBossMigrationPendingOrders(EnemyAction action, int volleySequence, bool retaliationPending)
        {
            if (!IsBoss || Archetype != EnemyArchetype.RiftWarden || AuthoritativeBossPhase < 3 || UsesReplicatedAction
                || (action != EnemyAction.BossPulse && action != EnemyAction.BossPrismCage
                    && action != EnemyAction.BossPrismSweep))
                return false;
            queuedBossRuneFollowUp = FromNetworkBossAction(action);
            // The volley sequence is floored at 1, so 0 or a negative value becomes 1.
            queuedBossRuneFollowUpVolleySequence = Mathf.Max(1, volleySequence);
            trinityRetaliationPending = retaliationPending;
            patternCooldown = 0.9f;
            // The history is set to a fissure volley that resolved 0.4 s ago, with 0.9 s of
            // pattern cooldown still left.
            lastResolvedBossAction = BossAction.FissureVolley;
            lastBossActionResolvedAt = Time.time - 0.4f;
            return true;
        }

        public bool DevelopmentPrimeBossMigrationRecovery()
        {
            if (!IsBoss || Archetype != EnemyArchetype.RiftWarden || AuthoritativeBossPhase < 3 || UsesReplicatedAction)
                return false;
            // Party recovery presentation is marked active with no hold or grace left.
            partyRecoveryPresentationActive = true;
            bossRecoveryMigrationHoldRemaining = 0f;
            bossRecoveryResumeGraceRemaining = 0f;
            return true;
        }

        public bool DevelopmentResolvePendingBossRuneAction(EnemyAction expected)
        {
            if (bossAction == BossAction.None || ToNetworkBossAction(bossAction) != expected) return false;
            ResolveBossAction();
            // After resolving, the residual hazard and pattern cooldown are cleared; the result is
            // true only if resolving left no boss action running.
            bossResidualHazardRemaining = 0f;
            patternCooldown = 0f;
            return bossAction == BossAction.None;
        }

        public bool DevelopmentProbePrismSweepGeometry(out int centerHits, out int rayHits, out int safeQuadrantHits)
        {
            centerHits = 0;
            rayHits = 0;
            safeQuadrantHits = 0;
            // Four rays at 90° steps begin 1.35 units out from the boss and reach 7.45 units. The
            // boss's own position must be clear, a point 4 units along the primary ray must be
            // inside exactly one ray, and a point 4 units out on the 45° diagonal must be inside
            // none.
            var primaryDirection = PrismSweepDirection();
            var center = transform.position;
            var guardedRayStart = center + primaryDirection * 4f;
            var quadrantStart = center + Quaternion.Euler(0f, 45f, 0f) * primaryDirection * 4f;
            var range = 7.4500003f;
            for (int ray = 0; ray < 4; ray++)
            {
                var rayDirection = Quaternion.Euler(0f, ray * 90f, 0f) * primaryDirection;
                var rayEnd = center + rayDirection * 1.35f;
                if (HostileAttackGeometry.InsideLine(center, rayEnd, rayDirection, range, RiftWardenSweepHalfWidth)) centerHits++;
                if (HostileAttackGeometry.InsideLine(guardedRayStart, rayEnd, rayDirection, range, RiftWardenSweepHalfWidth)) rayHits++;
                if (HostileAttackGeometry.InsideLine(quadrantStart, rayEnd, rayDirection, range, RiftWardenSweepHalfWidth)) safeQuadrantHits++;
            }
            return centerHits == 0 && rayHits == 1 && safeQuadrantHits == 0;
        }

        /// <summary>
        /// Sixteen samples: four sweep rotations, each with a party member 5 units out on each
        /// diagonal. Every recommendation must be outside all rays, be the closest diagonal
        /// candidate, and together the samples must cover all four quadrants.
        /// </summary>
        public static bool DevelopmentProbePrismSweepGuidance(out int samples, out int unsafeRecommendations, out int nonNearestRecommendations, out int quadrantMask)
        {
            samples = 0;
            unsafeRecommendations = 0;
            nonNearestRecommendations = 0;
            quadrantMask = 0;
            var boss = Vector3.zero;
            var rotationOffsets = new[] { 0f, 22.5f, 45f, 67.5f };
            var memberOffsets = new[]
            {
                new Vector3(1f, 0f, 1f),
                new Vector3(-1f, 0f, 1f),
                new Vector3(1f, 0f, -1f),
                new Vector3(-1f, 0f, -1f)
            };
            foreach (var rotation in rotationOffsets)
            {
                var primary = Quaternion.Euler(0f, rotation, 0f) * Vector3.forward;
                foreach (var offset in memberOffsets)
                {
                    var touching = offset.normalized * 5f;
                    var safe = NearestPrismSweepSafePosition(boss, primary, touching, out var quadrant);
                    samples++;
                    // Each quadrant label sets one bit, with any label other than NE, NW or SE
                    // mapping to 8; a mask of 15 means every quadrant was reported.
                    quadrantMask |= quadrant == "NE" ? 1 : quadrant == "NW" ? 2 : quadrant == "SE" ? 4 : 8;
                    var recommendationError = (safe - touching).sqrMagnitude;
                    // The range is clamped to between 3.6 and 4.8 units, so a member 5 units away
                    // is compared against candidates 4.8 units out.
                    var preferredRange = Mathf.Clamp((touching - boss).magnitude, 3.6f, 4.8f);
                    for (int candidate = 0; candidate < 4; candidate++)
                    {
                        var candidatePosition = boss
                            + Quaternion.Euler(0f, 45f + candidate * 90f, 0f) * primary * preferredRange;
                        // A candidate closer than the recommendation by more than 0.001 squared
                        // units counts as one non-nearest recommendation, and the loop stops at
                        // the first such candidate.
                        if ((candidatePosition - touching).sqrMagnitude < recommendationError - 0.001f)
                        {
                            nonNearestRecommendations++;
                            break;
                        }
                    }
                    for (int ray = 0; ray < 4; ray++)
                    {
                        var direction = Quaternion.Euler(0f, ray * 90f, 0f) * primary;
                        // One ray containing the recommended spot marks it unsafe; the rest are
                        // not checked.
                        if (HostileAttackGeometry.InsideLine(safe, boss + direction * 1.35f, direction,
                            7.4500003f, RiftWardenSweepHalfWidth))
                        {
                            unsafeRecommendations++;
                            break;
                        }
                    }
                }
            }
            return samples == 16 && unsafeRecommendations == 0
                && nonNearestRecommendations == 0 && quadrantMask == 15;
        }

        public bool DevelopmentProbePrismCageGeometry(out int centerHits, out int wallHits, out int cornerHits)
        {
            centerHits = 0;
            wallHits = 0;
            cornerHits = 0;
            var origin = transform.position;
            // Uses the stored prism direction when it has length, and the sweep direction
            // otherwise.
            var primaryDirection = bossPrismDirection.sqrMagnitude > 0.01f ? bossPrismDirection : PrismSweepDirection();
            Vector3 wallStart, wallDirection;
            float wallRange;
            PrismCageWall(origin, primaryDirection, 0, 1f, out wallStart, out wallDirection, out wallRange);
            // Wall 0's midpoint should lie on exactly one wall, and its start, a corner, should
            // also lie on exactly one. The boss's own position should lie on none, each tested
            // with a 0.5 half-width.
            var wallCenter = wallStart + wallDirection * (wallRange * 0.5f);
            var cornerError = wallStart;
            for (int wall = 0; wall < 4; wall++)
            {
                Vector3 start, direction;
                float range;
                PrismCageWall(origin, primaryDirection, wall, 1f, out start, out direction, out range);
                if (HostileAttackGeometry.InsideLine(origin, start, direction, range, 0.5f)) centerHits++;
                if (HostileAttackGeometry.InsideLine(wallCenter, start, direction, range, 0.5f)) wallHits++;
                if (HostileAttackGeometry.InsideLine(cornerError, start, direction, range, 0.5f)) cornerHits++;
            }
            return centerHits == 0 && wallHits == 1 && cornerHits == 1;
        }
    }
}
