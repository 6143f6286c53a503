/*
 * Runs a development smoke test as a coroutine. It spawns probe enemies near the player, times
 * attacks from a chaser, a rune caster and the scene's existing boss, and then puts three
 * specialist archetypes through skill, arrival, phase-two, purification and hit/stagger/death
 * presentations. Each stage records counters or sequence numbers before it triggers anything,
 * waits one or two frames, and then reads masks and deltas. Every sub-result is folded into one
 * passed flag, which is written in a single summary log line. The application then quits with code
 * 0 on pass or 19 on any failure, including early aborts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Unity.Collections;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Unity.Netcode;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using UnityEngine.Rendering.Universal;

namespace Bririno.Ascent
{
    public partial class AscentGame : MonoBehaviour
    {
        /// <summary>
        /// Steps must stay in this order: each stage reads state produced by the frames after its
        /// own trigger. Later stages also reuse references and baselines captured by earlier ones,
        /// such as the spawn origins and the world UI lookup.
        /// </summary>
        IEnumerator RunDevelopmentEnemyAttackTimingSmoke()
        {
            // The optional display preparation runs before anything is spawned. If the callback
            // reports not ready, the run quits with 19 at once.
            if (FramePerformanceSampler.DevelopmentSampleDisplayRequested)
            {
                var displayReady = false;
                yield return FramePerformanceSampler.DevelopmentPrepareSampleDisplay(ready => displayReady = ready);
                if (!displayReady) { Application.Quit(19); yield break; }
            }
            if (FramePerformanceSampler.DevelopmentSampleFixedSeedRequested)
            {
                // The fixed-seed gate compares RunSeed with the literal 740002 here and again
                // after measurement. A mismatch at this point aborts before any probe runs.
                var fixedSeedApplied = RunSeed == 740002;
                Debug.Log($"[PerformanceSampleFixture] stage=before-measurement seed={RunSeed} fixedSeedApplied={fixedSeedApplied} diagnosticOnly=True randomLockstep=False");
                if (!fixedSeedApplied) { Application.Quit(19); yield break; }
            }
            // Realtime waits are used here and throughout, so the delays do not scale with
            // Time.timeScale.
            yield return new WaitForSecondsRealtime(2.55f);
            EnemyAgent boss = null;
            // Takes the first non-null enemy flagged IsBoss. Any later bosses are ignored.
            foreach (var enemy in Enemies) if (enemy != null && enemy.IsBoss) { boss = enemy; break; }
            // The three boss action probes below need this enemy, so the run cannot continue
            // without one.
            if (boss == null) { Debug.LogError("[EnemyAttackTimingSmoke] boss=missing passed=False"); Application.Quit(19); yield break; }
            // Probe enemies are placed at fixed offsets from the player. The chaser sits 1.6 right
            // and 1.1 forward; the rune caster sits 3.5 right and 1.5 forward.
            var melee = SpawnEnemy(Player.transform.position + new Vector3(1.6f, 0f, 1.1f), EnemyArchetype.Chaser);
            // Invulnerability keeps the probe alive for the whole run. Holding it parks the timing
            // probe until it is explicitly primed.
            melee.DevelopmentSetInvulnerable();
            melee.DevelopmentHoldTimingProbe();
            var rune = SpawnEnemy(Player.transform.position + new Vector3(3.5f, 0f, 1.5f), EnemyArchetype.RuneCaster);
            rune.DevelopmentSetInvulnerable();
            rune.DevelopmentHoldTimingProbe();
            // One frame lets the spawned enemies initialise. The end-of-frame wait is skipped when
            // the graphics device type is Null, so headless runs do not wait on a rendered frame
            // end.
            yield return null;
            if (SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null) yield return new WaitForEndOfFrame();
            var meleeVisual = melee.GetComponent<EnemyVisual>();
            var runeVisual = rune.GetComponent<EnemyVisual>();
            // The chaser is primed, then polled each frame until its probe reports complete or 1.5
            // realtime seconds pass. A timeout does not fail the run here; the delta read
            // afterwards still has to meet the 0.075 s tolerance.
            melee.DevelopmentPrimeMeleeTimingProbe();
            // This deadline variable is reused for all five probe waits, despite its name.
            var bossWaitingAt = Time.realtimeSinceStartup + 1.5f;
            while (!melee.DevelopmentTimingProbeComplete && Time.realtimeSinceStartup < bossWaitingAt) yield return null;
            var meleeAuthorityDelta = melee.DevelopmentAnimationAuthorityDelta;
            // Re-holding the chaser after its delta is read stops it from attacking during the
            // rune caster's probe.
            melee.DevelopmentHoldTimingProbe();
            rune.DevelopmentPrimeRuneTimingProbe();
            bossWaitingAt = Time.realtimeSinceStartup + 1.5f;
            while (!rune.DevelopmentTimingProbeComplete && Time.realtimeSinceStartup < bossWaitingAt) yield return null;
            var runeAuthorityDelta = rune.DevelopmentAnimationAuthorityDelta;
            rune.DevelopmentHoldTimingProbe();
            // The same boss is probed three times in sequence: pulse, fissure, then summon. Each
            // wait polls the same completion flag. Summon gets a 2 s deadline; pulse and fissure
            // get 1.7 s each.
            boss.DevelopmentPrimeBossActionTimingProbe(NetworkEnemyAction.BossPulse);
            bossWaitingAt = Time.realtimeSinceStartup + 1.7f;
            while (!boss.DevelopmentTimingProbeComplete && Time.realtimeSinceStartup < bossWaitingAt) yield return null;
            var pulseAuthorityDelta = boss.DevelopmentAnimationAuthorityDelta;
            boss.DevelopmentPrimeBossActionTimingProbe(NetworkEnemyAction.BossFissure);
            bossWaitingAt = Time.realtimeSinceStartup + 1.7f;
            while (!boss.DevelopmentTimingProbeComplete && Time.realtimeSinceStartup < bossWaitingAt) yield return null;
            var fissureAuthorityDelta = boss.DevelopmentAnimationAuthorityDelta;
            boss.DevelopmentPrimeBossActionTimingProbe(NetworkEnemyAction.BossSummon);
            bossWaitingAt = Time.realtimeSinceStartup + 2f;
            while (!boss.DevelopmentTimingProbeComplete && Time.realtimeSinceStartup < bossWaitingAt) yield return null;
            var summonAuthorityDelta = boss.DevelopmentAnimationAuthorityDelta;
            // Spawn after the boss wait so timing restoration from its
            // telegraph cannot stop a specialist's first attack presentation.
            var corruptor = SpawnEnemy(Player.transform.position + new Vector3(-4.2f, 0f, 1.6f), EnemyArchetype.MoonwellCorruptor);
            var custodian = SpawnEnemy(Player.transform.position + new Vector3(1.6f, 0f, 2.1f), EnemyArchetype.VaultCustodian);
            var champion = SpawnEnemy(Player.transform.position + new Vector3(4.2f, 0f, -1.8f), EnemyArchetype.TrialChampion);
            // All three specialists are made invulnerable and held, then given one frame before
            // their skill probes are primed together.
            foreach (var probeEnemy in new[] { corruptor, custodian, champion })
            {
                probeEnemy.DevelopmentSetInvulnerable();
                probeEnemy.DevelopmentHoldTimingProbe();
            }
            yield return null;
            // The && short-circuits. If the corruptor fails to prime, the other two are never
            // primed, and specialistPrimed fails the production check.
            var specialistPrimed =
                corruptor.DevelopmentPrimeSpecialistSkillProbe() &&
                custodian.DevelopmentPrimeSpecialistSkillProbe() &&
                champion.DevelopmentPrimeSpecialistSkillProbe();
            var specialistPerformanceComplete = false;
            FramePerformanceSampler.Report specialistPerformance = default;
            // Measure samples frame timing for 2 s while the specialist attacks play. The loop
            // after it waits until the callback has stored the report, in case the yielded
            // enumerator finishes before the callback runs.
            yield return FramePerformanceSampler.Measure("specialist-attack-presentation", 2f, report => { specialistPerformance = report; specialistPerformanceComplete = true; });
            while (!specialistPerformanceComplete) yield return null;
            var corruptorVisual = corruptor.GetComponent<EnemyVisual>();
            var custodianVisual = custodian.GetComponent<EnemyVisual>();
            var championVisual = champion.GetComponent<EnemyVisual>();
            // Skill masks are ORed across the three visuals. A missing visual contributes 0, and
            // the combined mask must equal 7 to pass.
            var specialistSkillMask = (corruptorVisual?.SpecialistSkillPresentationMask ?? 0) | (custodianVisual?.SpecialistSkillPresentationMask ?? 0) | (championVisual?.SpecialistSkillPresentationMask ?? 0);
            var specialistAnchorsReady = corruptorVisual != null && corruptorVisual.AttackOriginReady && custodianVisual != null && custodianVisual.AttackOriginReady && championVisual != null && championVisual.AttackOriginReady;
            var specialistProductionReady = corruptorVisual != null && corruptorVisual.ProductionModelContractReady && custodianVisual != null && custodianVisual.ProductionModelContractReady && championVisual != null && championVisual.ProductionModelContractReady;
            var specialistSkinnedMeshes = (corruptorVisual?.ProductionSkinnedRendererCount ?? 0) + (custodianVisual?.ProductionSkinnedRendererCount ?? 0) + (championVisual?.ProductionSkinnedRendererCount ?? 0);
            // Takes the smallest LOD count of the three. A missing visual yields 0, which fails
            // the minimum of 3 required below.
            var specialistMinimumLods = Mathf.Min(corruptorVisual?.ProductionLodCount ?? 0, Mathf.Min(custodianVisual?.ProductionLodCount ?? 0, championVisual?.ProductionLodCount ?? 0));
            // Production passes only when every part holds. Example: skinned counts of 1, 1 and 1
            // sum to 3 and pass, but a single missing visual also forces the minimum LOD count to
            // 0, so the stage fails.
            var specialistProductionPassed = specialistPrimed && specialistSkillMask == 7 && specialistAnchorsReady && specialistProductionReady && specialistSkinnedMeshes >= 3 && specialistMinimumLods >= 3 && specialistPerformance.Passed;
            // If no AscentWorldUi exists, every title check in the arrival, phase and purification
            // loops fails, and so does each of those stages.
            var specialistArrivalWorldUi = FindFirstObjectByType<AscentWorldUi>();
            var specialistArrivalTitleMask = 0;
            // Sequence baselines let the checks below count only the presentations started by this
            // stage.
            var specialistArrivalPresentationBaseline = SpecialistArrivalPresentationSequence;
            var specialistArrivalFocusBaseline = CombatCameraFeedback.SpecialistArrivalFocusSequence;
            var specialistArrivalArchetypes = new[] { EnemyArchetype.MoonwellCorruptor, EnemyArchetype.VaultCustodian, EnemyArchetype.TrialChampion };
            // Spawn positions are captured once here. The purification stage reuses them later as
            // its origins.
            var specialistArrivalOrigins = new[] { corruptor.transform.position, custodian.transform.position, champion.transform.position };
            // Each pass reuses the boss-arrival fields with a specialist archetype and starts the
            // presentation, then waits two frames before reading UI and camera state. Each passing
            // index sets its own bit: all three give 1|2|4 = 7, while a failed custodian gives 1|4
            // = 5.
            for (var arrivalIndex = 0; arrivalIndex < specialistArrivalArchetypes.Length; arrivalIndex++)
            {
                bossArrivalArchetype = specialistArrivalArchetypes[arrivalIndex];
                // The target keeps the spawn's x and z but is flattened to y = 0.
                bossArrivalTarget = new Vector3(specialistArrivalOrigins[arrivalIndex].x, 0f, specialistArrivalOrigins[arrivalIndex].z);
                bossArrivalPresentationPending = true;
                StartBossArrivalPresentation();
                yield return null;
                yield return null;
                if (specialistArrivalWorldUi != null && specialistArrivalWorldUi.SpecialistArrivalTitleActive &&
                    specialistArrivalWorldUi.SpecialistArrivalTitleFits && specialistArrivalWorldUi.SpecialistArrivalTitleFramed &&
                    CombatCameraFeedback.SpecialistArrivalFocusActive)
                    specialistArrivalTitleMask |= 1 << arrivalIndex;
            }
            // Requires all three title bits, the game's own arrival mask of 7, and exactly three
            // new arrival and camera-focus sequence increments. An extra or missing presentation
            // fails the stage.
            var specialistArrivalPassed = specialistArrivalTitleMask == 7 && SpecialistArrivalPresentationMask == 7 && SpecialistArrivalPresentationSequence - specialistArrivalPresentationBaseline == 3 && CombatCameraFeedback.SpecialistArrivalFocusSequence - specialistArrivalFocusBaseline == 3;
            // Later encounter-state toasts may reuse this toast child; clear
            // the one-shot identity after the sampled title.
            BossArrivalRemaining = 0f;
            // Camera effects are reset so the arrival focus does not carry into the phase stage.
            CombatCameraFeedback.ResetEffects();
            yield return null;
            // Every live enemy, including the boss, chaser and rune caster, is held so no attack
            // overlaps the phase presentations.
            foreach (var enemy in Enemies) if (enemy != null) enemy.DevelopmentHoldTimingProbe();
            var specialistPhaseTitleMask = 0;
            var specialistPhaseBaseline = SpecialistPhasePresentationSequence;
            // The phase presentation total is captured before the loop, so the report count below
            // is a delta.
            var specialistPhasePresentationsBefore = (corruptorVisual?.SpecialistPhasePresentations ?? 0) + (custodianVisual?.SpecialistPhasePresentations ?? 0) + (championVisual?.SpecialistPhasePresentations ?? 0);
            var specialistPhaseEnemies = new[] { corruptor, custodian, champion };
            for (var phaseIndex = 0; phaseIndex < specialistPhaseEnemies.Length; phaseIndex++)
            {
                // If switching an enemy to phase two returns false, that index is skipped. Its
                // title bit stays clear, so the phase stage fails.
                if (!specialistPhaseEnemies[phaseIndex].DevelopmentSetSpecialistPhaseTwo()) continue;
                yield return null;
                yield return null;
                if (specialistArrivalWorldUi != null && specialistArrivalWorldUi.SpecialistPhaseTitleActive &&
                    specialistArrivalWorldUi.SpecialistPhaseTitleFits && specialistArrivalWorldUi.SpecialistPhaseTitleFramed)
                    specialistPhaseTitleMask |= 1 << phaseIndex;
            }
            var specialistPhaseMask = (corruptorVisual?.SpecialistPhasePresentationMask ?? 0) | (custodianVisual?.SpecialistPhasePresentationMask ?? 0) | (championVisual?.SpecialistPhasePresentationMask ?? 0);
            var specialistPhaseReportCount = (corruptorVisual?.SpecialistPhasePresentations ?? 0) + (custodianVisual?.SpecialistPhasePresentations ?? 0) + (championVisual?.SpecialistPhasePresentations ?? 0) - specialistPhasePresentationsBefore;
            // Skill probes are primed again in phase two. One frame later, each specialist's
            // AttackWarning must equal its exact phase-two string, so any change to that text
            // breaks this check.
            var specialistPhasePostureRestored = corruptor.DevelopmentPrimeSpecialistSkillProbe() && custodian.DevelopmentPrimeSpecialistSkillProbe() && champion.DevelopmentPrimeSpecialistSkillProbe();
            yield return null;
            var specialistPhasePostureAligned = specialistPhasePostureRestored && corruptor.AttackWarning == "오염 지대 확장 · 넓어진 원 밖으로 이동" && custodian.AttackWarning == "광폭 강타 · 넓어진 원 밖으로 이동" && champion.AttackWarning == "강화 십자 공격 · 넓어진 십자 범위 이탈";
            foreach (var probeEnemy in specialistPhaseEnemies) probeEnemy.DevelopmentHoldTimingProbe();
            // Duplicate handling is tested by telling each visual to enter phase 2 again while it
            // is already there. The check below needs exactly 3 new skips, one per visual.
            var specialistPhaseDuplicateSkipsBeforeWindow = (corruptorVisual?.SpecialistPhaseDuplicatePresentationsSkipped ?? 0) + (custodianVisual?.SpecialistPhaseDuplicatePresentationsSkipped ?? 0) + (championVisual?.SpecialistPhaseDuplicatePresentationsSkipped ?? 0);
            corruptorVisual?.SetSpecialistPhase(2, false); custodianVisual?.SetSpecialistPhase(2, false); championVisual?.SetSpecialistPhase(2, false);
            yield return null;
            var specialistPhaseDuplicateSkips = (corruptorVisual?.SpecialistPhaseDuplicatePresentationsSkipped ?? 0) + (custodianVisual?.SpecialistPhaseDuplicatePresentationsSkipped ?? 0) + (championVisual?.SpecialistPhaseDuplicatePresentationsSkipped ?? 0) - specialistPhaseDuplicateSkipsBeforeWindow;
            // Aura parts are summed across the three visuals and must reach at least 12. Every
            // visual must also report its aura ready.
            var specialistPhaseAuraParts = (corruptorVisual?.SpecialistPhaseAuraPartCount ?? 0) + (custodianVisual?.SpecialistPhaseAuraPartCount ?? 0) + (championVisual?.SpecialistPhaseAuraPartCount ?? 0);
            var specialistPhaseAuraReady = (corruptorVisual?.SpecialistPhaseAuraReady ?? false) && (custodianVisual?.SpecialistPhaseAuraReady ?? false) && (championVisual?.SpecialistPhaseAuraReady ?? false);
            // Besides the masks and counts, each enemy must still report SpecialistPhaseTwo.
            // Exactly three new phase sequence steps and three new visual reports are required.
            var specialistPhasePassed = specialistPhaseTitleMask == 7 && SpecialistPhasePresentationMask == 7 && SpecialistPhasePresentationSequence - specialistPhaseBaseline == 3 && specialistPhaseMask == 7 && specialistPhaseReportCount == 3 && specialistPhasePostureAligned && specialistPhaseAuraReady && specialistPhaseAuraParts >= 12 && specialistPhaseDuplicateSkips == 3 && corruptor.SpecialistPhaseTwo && custodian.SpecialistPhaseTwo && champion.SpecialistPhaseTwo;
            // The phase timer is cleared and a frame is yielded, so the phase title is gone before
            // purification titles are sampled.
            SpecialistPhaseRemaining = 0f;
            yield return null;
            var specialistPurificationTitleMask = 0;
            var specialistPurificationSequenceBefore = SpecialistPurificationSequence;
            // With no room environment the baseline is 0. The pass check below then fails on its
            // explicit null test.
            var specialistEnvironmentSequenceBefore = roomEnvironment?.SpecialistPurificationSequence ?? 0;
            var specialistRelicSequenceBeforePurification = SpecialistRelicPresentation.PresentationSequence;
            for (var purificationIndex = 0; purificationIndex < specialistArrivalArchetypes.Length; purificationIndex++)
            {
                // Purification plays for each archetype at the position it was spawned, in the
                // same order as the arrival loop. This way the mask bits line up by index.
                PlaySpecialistPurification(specialistArrivalArchetypes[purificationIndex], specialistArrivalOrigins[purificationIndex]);
                yield return null;
                yield return null;
                // A purification bit also needs the room environment to be active and to report at
                // least 9 visual parts during that frame.
                if (specialistArrivalWorldUi != null && specialistArrivalWorldUi.SpecialistPurificationTitleActive &&
                    specialistArrivalWorldUi.SpecialistPurificationTitleFits && specialistArrivalWorldUi.SpecialistPurificationTitleFramed &&
                    roomEnvironment != null && roomEnvironment.SpecialistPurificationActive &&
                    roomEnvironment.SpecialistPurificationVisualParts >= 9)
                    specialistPurificationTitleMask |= 1 << purificationIndex;
            }
            var specialistEnvironmentPurifications = (roomEnvironment?.SpecialistPurificationSequence ?? 0) - specialistEnvironmentSequenceBefore;
            // The game, the room environment and the relic presentation must each show mask 7 and
            // exactly three new sequence steps. In addition, three relics must be active, each
            // with at least 10 visual parts.
            var specialistPurificationPassed = specialistPurificationTitleMask == 7 && SpecialistPurificationMask == 7 && SpecialistPurificationSequence - specialistPurificationSequenceBefore == 3 && roomEnvironment != null && roomEnvironment.SpecialistPurificationMask == 7 && specialistEnvironmentPurifications == 3 && SpecialistRelicPresentation.PresentationMask == 7 && SpecialistRelicPresentation.PresentationSequence - specialistRelicSequenceBeforePurification == 3 && SpecialistRelicPresentation.ActiveCount == 3 && SpecialistRelicPresentation.MinimumVisualParts >= 10;
            SpecialistPurificationRemaining = 0f;
            // The room purification is ended explicitly after the timer is cleared, so its visuals
            // do not run into the reaction stage.
            roomEnvironment?.EndSpecialistPurification();
            yield return null;
            // Reactions run as two rounds of directional hits, first with the final argument false
            // and then true, separated by realtime pauses. Deaths follow, each with a different
            // surface type.
            corruptorVisual?.PlayDirectionalHit(Vector3.back, 0.72f, false);
            custodianVisual?.PlayDirectionalHit(Vector3.left, 0.78f, false);
            championVisual?.PlayDirectionalHit(Vector3.right, 0.76f, false);
            yield return new WaitForSecondsRealtime(0.14f);
            corruptorVisual?.PlayDirectionalHit(Vector3.left, 0.95f, true);
            custodianVisual?.PlayDirectionalHit(Vector3.back, 1f, true);
            championVisual?.PlayDirectionalHit(Vector3.forward, 0.96f, true);
            yield return new WaitForSecondsRealtime(0.18f);
            corruptorVisual?.PlayDeath(Vector3.back, EnemySurfaceType.Rift, 0f);
            custodianVisual?.PlayDeath(Vector3.left, EnemySurfaceType.Stone, 0f);
            championVisual?.PlayDeath(Vector3.right, EnemySurfaceType.Armor, 0f);
            var specialistReactionPerformanceComplete = false;
            FramePerformanceSampler.Report specialistReactionPerformance = default;
            // A second 2 s frame-timing measurement covers the hit, stagger and death playback. It
            // uses the same callback-and-poll pattern as before.
            yield return FramePerformanceSampler.Measure("specialist-hit-stagger-death", 2f, report => { specialistReactionPerformance = report; specialistReactionPerformanceComplete = true; });
            while (!specialistReactionPerformanceComplete) yield return null;
            var specialistHitMask = (corruptorVisual?.SpecialistHitPresentationMask ?? 0) | (custodianVisual?.SpecialistHitPresentationMask ?? 0) | (championVisual?.SpecialistHitPresentationMask ?? 0);
            var specialistStaggerMask = (corruptorVisual?.SpecialistStaggerPresentationMask ?? 0) | (custodianVisual?.SpecialistStaggerPresentationMask ?? 0) | (championVisual?.SpecialistStaggerPresentationMask ?? 0);
            var specialistDeathMask = (corruptorVisual?.SpecialistDeathPresentationMask ?? 0) | (custodianVisual?.SpecialistDeathPresentationMask ?? 0) | (championVisual?.SpecialistDeathPresentationMask ?? 0);
            var specialistReactionCount = (corruptorVisual?.SpecialistReactionPresentations ?? 0) + (custodianVisual?.SpecialistReactionPresentations ?? 0) + (championVisual?.SpecialistReactionPresentations ?? 0);
            // A count of 9 matches the nine calls above: two hits and one death for each of three
            // specialists. The frame-timing report must also pass.
            var specialistReactionPassed = specialistHitMask == 7 && specialistStaggerMask == 7 && specialistDeathMask == 7 && specialistReactionCount >= 9 && specialistReactionPerformance.Passed;
            // These origin readings come from the chaser's and rune caster's last recorded
            // attacks, captured during their timing probes before they were held.
            var meleeSourceHeight = melee.DevelopmentLastAttackOriginLocal.y;
            var meleeSourceDistance = melee.DevelopmentLastAttackRootDistance;
            var runeSourceHeight = rune.DevelopmentLastAttackOriginLocal.y;
            var runeSourceDistance = rune.DevelopmentLastAttackRootDistance;
            Debug.Log($"[AttackOriginSnapshot] chaserImpactHeight={meleeSourceHeight:0.000} laterPrimaryHeight={meleeVisual?.AttackOriginLocalHeight ?? 0f:0.000} socketDistance={melee.DevelopmentLastAttackSocketDistance:0.000} samples={melee.DevelopmentAttackOriginSamples} runeImpactHeight={runeSourceHeight:0.000} socketDistance={rune.DevelopmentLastAttackSocketDistance:0.000} samples={rune.DevelopmentAttackOriginSamples}");
            // Both origins must be at least 0.45 m high and between 0.45 and 2.5 m from the enemy
            // root. Each needs at least one sample. Socket distance is capped at 0.121 for the
            // chaser and 0.181 for the rune caster. The rune visual must also report its charge
            // ready.
            var originEvidencePassed = meleeVisual != null && meleeVisual.AttackOriginReady &&
                                       meleeSourceHeight > 0.45f && melee.DevelopmentAttackOriginSamples > 0 && melee.DevelopmentLastAttackSocketDistance <= 0.121f &&
                                       meleeSourceDistance >= 0.45f && meleeSourceDistance <= 2.5f &&
                                       runeVisual != null && runeVisual.AttackOriginReady && runeVisual.RuneChargeReady &&
                                       runeSourceHeight > 0.45f && rune.DevelopmentAttackOriginSamples > 0 && rune.DevelopmentLastAttackSocketDistance <= 0.181f &&
                                       runeSourceDistance >= 0.45f && runeSourceDistance <= 2.5f;
            // Motion evidence needs at least one claw trail and one rune release, with a rune
            // release axis error of 3 degrees or less.
            var attackMotionSourcePassed = meleeVisual != null && meleeVisual.ClawTrailPresentations > 0 && runeVisual != null && runeVisual.RuneReleasePresentations > 0 && rune.DevelopmentRuneReleaseAxisError <= 3f;
            // All five timing deltas share a 0.075 s tolerance. For example, 0.060 s passes and
            // 0.080 s fails the whole run.
            var passed = meleeAuthorityDelta <= 0.075f && runeAuthorityDelta <= 0.075f && pulseAuthorityDelta <= 0.075f &&
                         fissureAuthorityDelta <= 0.075f && summonAuthorityDelta <= 0.075f &&
                         originEvidencePassed && attackMotionSourcePassed &&
                         specialistProductionPassed && specialistArrivalPassed && specialistPhasePassed && specialistPurificationPassed && specialistReactionPassed;
            // The seed is checked again after measurement and ANDed into the result, so a seed
            // change during the run fails it.
            if (FramePerformanceSampler.DevelopmentSampleFixedSeedRequested)
            {
                var fixedSeedApplied = RunSeed == 740002;
                passed &= fixedSeedApplied;
                Debug.Log($"[PerformanceSampleFixture] stage=after-measurement seed={RunSeed} fixedSeedApplied={fixedSeedApplied} diagnosticOnly=True randomLockstep=False");
            }
            // One summary line reports every sub-result alongside its raw masks, counts and
            // timings, so a failed run shows which stage fell short.
            Debug.Log($"[EnemyAttackTimingSmoke] melee={meleeAuthorityDelta:0.000}s rune={runeAuthorityDelta:0.000}s pulse={pulseAuthorityDelta:0.000}s fissure={fissureAuthorityDelta:0.000}s summon={summonAuthorityDelta:0.000}s tolerance={0.075f:0.000}s attackOrigins={originEvidencePassed}/chaser:{meleeSourceHeight:0.00}m@{meleeSourceDistance:0.00}m/rune:{runeSourceHeight:0.00}m@{runeSourceDistance:0.00}m/charge:{runeVisual?.RuneChargeReady ?? false} attackTrails={attackMotionSourcePassed}/claw:{meleeVisual?.ClawTrailPresentations ?? 0}/rune:{runeVisual?.RuneReleasePresentations ?? 0}/axis:{rune.DevelopmentRuneReleaseAxisError:0.00}deg specialists={specialistProductionPassed}/mask:{specialistSkillMask}/anchors:{specialistAnchorsReady}/production:{specialistProductionReady}/skinned:{specialistSkinnedMeshes}/minLods:{specialistMinimumLods}/avg:{specialistPerformance.AverageMs:0.00}ms/p95:{specialistPerformance.P95Ms:0.00}ms arrivals={specialistArrivalPassed}/titles:{specialistArrivalTitleMask}/presentations:{SpecialistArrivalPresentationSequence - specialistArrivalPresentationBaseline}/camera:{CombatCameraFeedback.SpecialistArrivalFocusSequence - specialistArrivalFocusBaseline} phases={specialistPhasePassed}/titles:{specialistPhaseTitleMask}/visual:{specialistPhaseMask}/presentations:{specialistPhaseReportCount}/tuning:{specialistPhasePostureAligned}/auras:{specialistPhaseAuraReady}/{specialistPhaseAuraParts}/duplicateSkips:{specialistPhaseDuplicateSkips} purifications={specialistPurificationPassed}/titles:{specialistPurificationTitleMask}/presentations:{SpecialistPurificationSequence - specialistPurificationSequenceBefore}/environment:{specialistEnvironmentPurifications} reactions={specialistReactionPassed}/hit:{specialistHitMask}/stagger:{specialistStaggerMask}/death:{specialistDeathMask}/count:{specialistReactionCount}/avg:{specialistReactionPerformance.AverageMs:0.00}ms/p95:{specialistReactionPerformance.P95Ms:0.00}ms passed={passed}");
            // An optional capture waits for end of frame and then writes a PNG under a
            // UTC-timestamped folder in the persistent development path.
            if (FramePerformanceSampler.DevelopmentSampleContextRequested)
            {
                yield return new WaitForEndOfFrame();
                var root = Path.Combine(DevelopmentStorageScope.PersistentPath, "PerformanceSampleAttribution", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss"));
                DevelopmentCaptureManualRouteFrame(root, "after-measurement.png");
                Debug.Log($"[PerformanceSampleCapture] output={root} afterMeasurement=True actualRendering=True");
            }
            // One last frame is yielded before quitting with 0 on pass or 19 on failure.
            yield return null;
            Application.Quit(passed ? 0 : 19);
        }
    }
}
