/*
 * Runs two development checks as coroutines over hero animation and revive presentation. The first
 * waits out the hero intro. Then, for each role in HeroRoleCatalog.All, it drives the Player
 * through scripted locomotion, attack, skill, reaction, interruption, hit, downed and revive
 * showcases, reads the Player's diagnostic counters after timed waits, folds fixed thresholds into
 * a per-role pass bit, logs tagged lines and quits the application with an exit code. The second
 * moves a downed companion in and out of revive range and steps the network session through host
 * recovery stages, then reports through a callback. Both rely on waits or frame yields so the
 * Player's own updates run before values are read, so the order and length of each wait matters.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Bririno.Ascent
{
    public partial class AscentGame : MonoBehaviour
    {
        /// <summary>
        /// Coroutine that never returns a result to a caller; its outcome is the set of Debug.Log
        /// lines and the process exit code passed to Application.Quit at the end.
        /// </summary>
        private IEnumerator DevelopmentRunHeroAnimationSmoke()
        {
            // Realtime waits are not scaled by Time.timeScale. The extra 0.25 s lets the intro
            // finish before the first showcase starts.
            yield return new WaitForSecondsRealtime(HeroIntroDuration+0.25f);
            // The overall verdict starts as whether a Player exists, and is only ever lowered by
            // the checks below.
            var passed=Player!=null;
            var roleMask=0;
            var totalAttackTriggers=0;
            var totalSkillTriggers=0;
            var totalDownedTransitions=0;
            // Each role contributes one bit, 1 << Id, to roleMask when all of its checks pass. The
            // final check requires roleMask == 7, so roles with Ids 0, 1 and 2 must each pass.
            foreach(var role in HeroRoleCatalog.All)
            {
                // Starts the locomotion showcase for this role. The 3.7 s realtime wait below
                // gives it time to run before the locomotion diagnostics are read together.
                Player.DevelopmentShowcaseLocomotion(role.Id,1.7f);
                yield return new WaitForSecondsRealtime(3.7f);
                // These values are read in one frame, before any attack runs. The pass check
                // expects exactly one locomotion start, one stop and one direction release from
                // this showcase.
                var maximumBoundaryPitch=Player.MaximumLocomotionBoundaryPitch;
                var locomotionLocks=Player.LocomotionFootLockApplications;
                var locomotionStarts=Player.LocomotionStarts;
                var locomotionStops=Player.LocomotionStops;
                var locomotionSettles=Player.LocomotionSettles;
                var directionReleases=Player.DirectionChangeFootReleases;
                var pivotTransitions=Player.PivotTransitions;
                var maximumPivotYaw=Player.MaximumPivotYaw;
                var directionalPoses=Player.DirectionalPoseApplications;
                var directionalAnimatorSamples=Player.DevelopmentDirectionalAnimatorSamples;
                var maximumDirectionalPose=Player.MaximumDirectionalPose;
                var maximumLocomotionCorrection=Player.MaximumLocomotionFootCorrection;
                var phaseSamples=Player.LocomotionPhaseSamples;
                var phaseWraps=Player.LocomotionPhaseWraps;
                var maximumPhaseStep=Player.MaximumLocomotionPhaseStep;
                var transitionProbes=Player.LocomotionTransitionProbes;
                var maximumTransitionFootDisplacement=Player.MaximumLocomotionTransitionFootDisplacement;
                var transitionCorrections=Player.LocomotionTransitionCorrections;
                var maximumTransitionCorrection=Player.MaximumLocomotionTransitionCorrection;
                // Preparing and running the attack happen on separate frames, with one yield
                // between them.
                Player.DevelopmentPrepareShowcaseAttack(role.Id);
                yield return null;
                Player.DevelopmentRunPreparedShowcaseAttack();
                // The attack state name is sampled 0.28 s into the attack; trigger and
                // contact-event counts are read after a further 0.87 s.
                yield return new WaitForSecondsRealtime(0.28f);
                var attackState=Player.DevelopmentAnimationStateDiagnostic;
                yield return new WaitForSecondsRealtime(0.87f);
                var attackTriggers=Player.AuthoredAnimationTriggersPlayed;
                var naturalAttackEvents=Player.AuthoredAttackContactEventCount;
                var contractReady=Player.AnimationContractReady;
                var productionModelReady=Player.ProductionModelContractReady;
                // && short-circuits, so DevelopmentTestAnimationEventBridge is only called when
                // AnimationEventBridgeReady is already true.
                var eventBridgeReady=Player.AnimationEventBridgeReady&&Player.DevelopmentTestAnimationEventBridge();
                var footPlacementReady=Player.FootPlacementReady;
                var footApplications=Player.FootPlacementApplications;
                var maximumFootCorrection=Player.MaximumFootPlacementCorrection;
                var modelDiagnostic=Player.ProductionModelDiagnostic;
                // Unity's CancelInvoke with no arguments cancels every pending Invoke on the
                // Player component, so calls scheduled by the previous showcase cannot fire during
                // the next one.
                Player.CancelInvoke();
                Player.DevelopmentShowcaseMovingAttack(role.Id);
                yield return new WaitForSecondsRealtime(1.05f);
                // Recovery after a moving attack counts only if the move animation is active and
                // the movement blend exceeds 0.2 after 1.05 s.
                var attackRecoveryMove=Player.DevelopmentMoveAnimationActive&&Player.MovementPresentationBlend>0.2f;
                var attackRecoveryState=Player.DevelopmentAnimationStateDiagnostic;
                // Input is zeroed, and then the game time, projectile count and Nox release count
                // are recorded as baselines. The skill's timings and counts below are taken as
                // differences from these.
                Player.SetVirtualMove(Vector2.zero);
                var skillStartTime=Time.time;
                var projectilesBeforeSkill=RuneProjectile.Spawned;
                var releasesBeforeSkill=RoleSkillVfx.DevelopmentNoxReleaseRequests;
                Player.DevelopmentShowcaseSkill(role.Id); Player.SetVirtualMove(Vector2.up);
                var skillVisual=Player.GetComponent<CharacterVisual>();
                // -1 marks "not yet observed"; each value is set once, on the first frame its
                // counter moves.
                var firstSkillProjectile=-1f;var firstSkillEvent=-1f;
                // The polling window is measured in realtime, but the recorded offsets use
                // Time.time, so the timeline is logged in game seconds.
                var skillObserveDeadline=Time.realtimeSinceStartup+1.02f;
                while(Time.realtimeSinceStartup<skillObserveDeadline)
                {
                    yield return null;
                    if(firstSkillProjectile<0f&&RuneProjectile.Spawned>projectilesBeforeSkill)firstSkillProjectile=Time.time-skillStartTime;
                    if(firstSkillEvent<0f&&skillVisual.AuthoredSkillReleaseEvents>0)firstSkillEvent=Time.time-skillStartTime;
                }
                var skillTriggers=Player.AuthoredAnimationTriggersPlayed;
                if(role.Id==HeroRoleId.Nox)
                {
                    // For Nox the skill passes only when a projectile was seen, exactly one
                    // release request was made after the baseline, and the projectile and release
                    // times differ by at most 0.04 s. For example, a projectile at 0.500 and a
                    // release at 0.530 differ by 0.030 and pass; a release at 0.550 fails.
                    var releaseRequests=RoleSkillVfx.DevelopmentNoxReleaseRequests-releasesBeforeSkill;
                    var releaseTime=RoleSkillVfx.DevelopmentNoxReleaseTime-skillStartTime;
                    var releaseAligned=firstSkillProjectile>=0f&&releaseRequests==1&&
                        Mathf.Abs(firstSkillProjectile-releaseTime)<=0.04f;
                    passed&=releaseAligned;
                    Debug.Log($"[NoxSkillTimeline] gameSeconds=True plannedWindup={RoleSkillTiming.Windup(role.Id):F3} projectile={firstSkillProjectile:F3} releaseVfx={releaseTime:F3} releaseRequests={releaseRequests} animationEvent={firstSkillEvent:F3} effectDelta={releaseTime-firstSkillProjectile:F3} clipEventDelta={firstSkillEvent-firstSkillProjectile:F3} passed={releaseAligned}");
                }
                var skillRecoveryState=Player.DevelopmentAnimationStateDiagnostic;
                var guardUpperBodyActive=Player.DevelopmentGuardUpperBodyActive;
                // Only Bram must show the guard upper-body layer; for every other role this term
                // is true.
                var bramGuardUpperBodyReady=role.Id!=HeroRoleId.Bram||guardUpperBodyActive;
                var skillRecoveryMove=Player.DevelopmentMoveAnimationActive&&bramGuardUpperBodyReady&&Player.MovementPresentationBlend>0.2f;
                Player.SetVirtualMove(Vector2.zero);
                Player.CancelInvoke();
                Player.DevelopmentShowcaseReaction(role.Id);yield return new WaitForSecondsRealtime(0.72f);
                var downedTransitions=Player.AnimationDownedTransitionsPlayed;
                // attackTriggers, skillTriggers and reactionTrigger are readings of the same
                // AuthoredAnimationTriggersPlayed counter, taken at successive points.
                var reactionTrigger=Player.AuthoredAnimationTriggersPlayed;
                Player.CancelInvoke();
                // Interruption chain: after a short lead-in, the attack, dash, hit and downed
                // calls each interrupt in turn. The state is sampled after each one, and the pass
                // check expects exactly four priority interruptions in total.
                Player.DevelopmentBeginAnimationInterruptionChain(role.Id);
                yield return new WaitForSecondsRealtime(0.12f);
                Player.DevelopmentInterruptAnimationWithAttack();
                yield return new WaitForSecondsRealtime(0.16f);
                // Ordinal StartsWith matches any state name beginning with "Attack", independent
                // of culture.
                var priorityAttackState=Player.DevelopmentAnimationStateDiagnostic.StartsWith("Attack",System.StringComparison.Ordinal);
                Player.DevelopmentInterruptAnimationWithDash();
                yield return new WaitForSecondsRealtime(0.07f);
                var priorityDashState=Player.DevelopmentDashAnimationActive;
                Player.DevelopmentInterruptAnimationWithHit();
                yield return new WaitForSecondsRealtime(0.06f);
                var priorityHitState=Player.DevelopmentHitAnimationActive;
                Player.DevelopmentSetAnimationDowned(true);
                yield return new WaitForSecondsRealtime(0.10f);
                var priorityDownedState=Player.DevelopmentDownedAnimationActive;
                // Clearing downed and waiting 0.78 s lets locomotion recover. The check then
                // expects exactly one phase recovery, with a phase error of at most 0.12.
                Player.DevelopmentSetAnimationDowned(false);
                yield return new WaitForSecondsRealtime(0.78f);
                var priorityInterruptions=Player.AnimationPriorityInterruptions;
                var phaseRecoveries=Player.LocomotionPhaseRecoveries;
                var maximumRecoveryPhaseError=Player.MaximumLocomotionRecoveryPhaseError;
                var priorityRecoveryMove=Player.DevelopmentMoveAnimationActive;
                // Hits come from four directions with alternating strengths: up and down use 0.40
                // and right and left use 1.35. Both masks must reach 0b1111, one bit per
                // direction, and the strength masks 0b11, one bit per band, so each band is
                // presented twice.
                var hitDirections=new[]{
                    Vector2.up,Vector2.right,Vector2.down,Vector2.left
                };
                var hitStrengths=new[]{0.40f,1.35f,0.40f,1.35f};
                for(var hitIndex=0;hitIndex<hitDirections.Length;hitIndex++)
                {
                    Player.DevelopmentPlayDirectionalHit(
                        hitDirections[hitIndex],hitStrengths[hitIndex],false);
                    yield return new WaitForSecondsRealtime(0.09f);
                }
                var directionalHitPoseMask=Player.DirectionalHitPoseMask;
                var directionalHitAnimatorMask=Player.DirectionalHitAnimatorMask;
                var directionalHitAnimatorSamples=
                    Player.DirectionalHitAnimatorSamples;
                var maximumDirectionalHitAnimatorError=
                    Player.MaximumDirectionalHitAnimatorError;
                var hitStrengthPoseMask=Player.HitStrengthPoseMask;
                var hitStrengthAnimatorMask=Player.HitStrengthAnimatorMask;
                var hitStrengthAnimatorSamples=Player.HitStrengthAnimatorSamples;
                var maximumHitStrengthAnimatorError=
                    Player.MaximumHitStrengthAnimatorError;
                var maximumLightHitOffset=Player.MaximumLightHitOffset;
                var maximumHeavyHitOffset=Player.MaximumHeavyHitOffset;
                var lightHitPresentations=Player.LightHitPresentations;
                var heavyHitPresentations=Player.HeavyHitPresentations;
                // Defaults to true so the guarded-hit check affects only Bram.
                var guardedHitReady=true;
                if(role.Id==HeroRoleId.Bram)
                {
                    // Bram guarded hit: from idle, a heavy hit from above is played with the guard
                    // flag set. It passes if guarded reactions rise by exactly one, no base hit
                    // trigger fires and the guard upper body is active.
                    var baseHitTriggersBeforeGuard=Player.BaseHitTriggersPlayed;
                    var guardedHitsBefore=Player.GuardedHitReactions;
                    Player.DevelopmentEnterAnimationIdle();
                    yield return new WaitForSecondsRealtime(0.06f);
                    Player.DevelopmentPlayDirectionalHit(
                        Vector2.up,1.35f,true);
                    yield return new WaitForSecondsRealtime(0.12f);
                    guardedHitReady=
                        Player.GuardedHitReactions==guardedHitsBefore+1&&
                        Player.BaseHitTriggersPlayed==baseHitTriggersBeforeGuard&&
                        Player.DevelopmentGuardUpperBodyActive;
                }
                Player.SetVirtualMove(Vector2.zero);
                // Each direction is held downed for 0.10 s and then cleared, with a 0.14 s gap, so
                // the directional-downed masks can fill all four bits.
                foreach(var sourceDirection in hitDirections)
                {
                    Player.DevelopmentPlayDirectionalDowned(sourceDirection);
                    yield return new WaitForSecondsRealtime(0.10f);
                    Player.DevelopmentSetAnimationDowned(false);
                    yield return new WaitForSecondsRealtime(0.14f);
                }
                var directionalDownedPoseMask=Player.DirectionalDownedPoseMask;
                var directionalDownedAnimatorMask=
                    Player.DirectionalDownedAnimatorMask;
                var directionalDownedAnimatorSamples=
                    Player.DirectionalDownedAnimatorSamples;
                var maximumDirectionalDownedAnimatorError=
                    Player.MaximumDirectionalDownedAnimatorError;
                var maximumDownedDirectionContinuityError=
                    Player.MaximumDownedDirectionContinuityError;
                // A longer downed hold of 0.42 s, followed by clearing it, must leave the revive
                // animation active 0.12 s later.
                Player.DevelopmentPlayDirectionalDowned(Vector2.up);
                yield return new WaitForSecondsRealtime(0.42f);
                Player.DevelopmentSetAnimationDowned(false);
                yield return new WaitForSecondsRealtime(0.12f);
                var reviveStateActive=Player.DevelopmentReviveAnimationActive;
                var downedLandingPresentations=Player.DownedLandingPresentations;
                var reviveTransitionsPlayed=Player.ReviveTransitionsPlayed;
                var reviveRisePresentations=Player.ReviveRisePresentations;
                // Moving forward for 0.72 s checks that locomotion takes over again after the
                // revive.
                Player.SetVirtualMove(Vector2.up);
                yield return new WaitForSecondsRealtime(0.72f);
                var reviveRecoveryMove=Player.DevelopmentMoveAnimationActive;
                Player.SetVirtualMove(Vector2.zero);
                // Contact point 0.58 m ahead of the Player and 0.58 m up, used as the hand target
                // for the revive channel.
                var reviveContact=Player.transform.position+Player.transform.forward*0.58f+
                    Vector3.up*0.58f;
                Player.DevelopmentSetReviveChannel(true,reviveContact);
                yield return new WaitForSecondsRealtime(0.28f);
                // The hand IK is read while the channel has been held for 0.28 s. The role mask
                // must equal only this role's bit, and the reach must lie in (0.2, 0.83] m; the
                // target error is reported but not checked.
                var reviveChannelState=Player.DevelopmentReviveChannelAnimationActive;
                var reviveHandIkReady=Player.ReviveHandIkReady;
                var reviveHandIkApplications=Player.ReviveHandIkApplications;
                var reviveHandIkRoleMask=Player.ReviveHandIkRoleMask;
                var maximumReviveHandIkReach=Player.MaximumReviveHandIkReach;
                var maximumReviveHandIkTargetError=Player.MaximumReviveHandIkTargetError;
                Player.DevelopmentSetReviveChannel(false,reviveContact);
                yield return new WaitForSecondsRealtime(0.18f);
                // After the channel ends and 0.18 s pass, exactly one IK release is required.
                var reviveHandIkReleases=Player.ReviveHandIkReleases;
                // The per-role verdict is built up in groups. Transition probes must equal starts
                // + stops + pivots; with the required counts of one each, that is 1 + 1 + 1 = 3,
                // and there must be at least that many corrections. The reaction trigger is not
                // required for Bram.
                var rolePassed=contractReady&&productionModelReady&&eventBridgeReady&&
                    footPlacementReady&&footApplications>0&&
                    maximumFootCorrection<0.5f&&
                    locomotionLocks>0&&locomotionStarts==1&&locomotionStops==1&&
                    locomotionStops==locomotionSettles&&
                    maximumBoundaryPitch>=3.4f&&maximumBoundaryPitch<=6.1f&&
                    directionReleases==1&&pivotTransitions==directionReleases&&
                    maximumPivotYaw>=10f&&maximumPivotYaw<=22.1f&&
                    directionalPoses>0&&directionalAnimatorSamples>0&&
                    maximumDirectionalPose>0.12f&&maximumDirectionalPose<=1.01f&&
                    maximumLocomotionCorrection<=0.063f&&
                    phaseSamples>0&&phaseWraps>=1&&
                    maximumPhaseStep<=0.08f&&
                    transitionProbes==locomotionStarts+locomotionStops+pivotTransitions&&
                    transitionCorrections>=transitionProbes&&
                    maximumTransitionCorrection<=0.381f&&
                    maximumTransitionFootDisplacement<=0.35f&&
                    naturalAttackEvents>=1&&attackTriggers>=2&&skillTriggers>=1&&
                    attackRecoveryMove&&skillRecoveryMove&&
                    downedTransitions>=1&&(role.Id==HeroRoleId.Bram||reactionTrigger>=1)&&
                    priorityAttackState&&priorityDashState&&priorityHitState&&priorityDownedState&&
                    priorityInterruptions==4&&phaseRecoveries==1&&maximumRecoveryPhaseError<=0.12f&&
                    priorityRecoveryMove&&directionalHitPoseMask==0b1111&&
                    directionalHitAnimatorMask==0b1111&&
                    directionalHitAnimatorSamples>=4&&
                    maximumDirectionalHitAnimatorError<=0.02f;
                var bramGuardImpactPresentations=Player.BramGuardImpactPresentations;
                // The heavy hit's offset must exceed the light hit's offset by more than 45
                // percent. For example, a light offset of 0.020 m needs a heavy offset above 0.029
                // m. Guard impacts must be 1 for Bram and 0 for other roles.
                rolePassed&=hitStrengthPoseMask==0b11&&
                    hitStrengthAnimatorMask==0b11&&
                    hitStrengthAnimatorSamples>=4&&
                    maximumHitStrengthAnimatorError<=0.02f&&
                    lightHitPresentations>=2&&heavyHitPresentations>=2&&
                    maximumLightHitOffset>0.01f&&
                    maximumHeavyHitOffset>maximumLightHitOffset*1.45f&&
                    guardedHitReady&&
                    bramGuardImpactPresentations==(role.Id==HeroRoleId.Bram?1:0);
                rolePassed&=directionalDownedPoseMask==0b1111&&
                    directionalDownedAnimatorMask==0b1111&&
                    directionalDownedAnimatorSamples>=4&&
                    maximumDirectionalDownedAnimatorError<=0.02f&&
                    maximumDownedDirectionContinuityError<=0.01f;
                // Each revive transition must come with a rise presentation; at least five revive
                // transitions are required.
                rolePassed&=reviveStateActive&&reviveRecoveryMove&&
                    downedLandingPresentations>=1&&reviveTransitionsPlayed>=5&&
                    reviveRisePresentations==reviveTransitionsPlayed;
                rolePassed&=reviveChannelState&&reviveHandIkReady&&
                    reviveHandIkApplications>0&&reviveHandIkReleases==1&&
                    reviveHandIkRoleMask==1<<(int)role.Id&&
                    maximumReviveHandIkReach>0.2f&&maximumReviveHandIkReach<=0.83f;
                // For example, a passing role with Id 2 sets bit 4 in roleMask. Any failing role
                // clears the overall verdict.
                if(rolePassed)roleMask|=1<<(int)role.Id;else passed=false;
                // The totals add up the per-role readings. The final check of at least 6 attacks
                // and 3 skills matches the per-role minimums of 2 and 1 across three roles.
                totalAttackTriggers+=attackTriggers;
                totalSkillTriggers+=skillTriggers;
                totalDownedTransitions+=downedTransitions;
                // Each tagged log line recomputes its own group's condition for passed, so a
                // failure can be traced to one group; rolePassed already includes all of them.
                Debug.Log($"[HeroHitStrengthSmoke] role={role.DisplayName} poseBands={hitStrengthPoseMask} animatorBands={hitStrengthAnimatorMask} samples={hitStrengthAnimatorSamples} maxError={maximumHitStrengthAnimatorError:0.0000} guardedHit={guardedHitReady} passed={hitStrengthPoseMask==0b11&&hitStrengthAnimatorMask==0b11&&hitStrengthAnimatorSamples>=4&&maximumHitStrengthAnimatorError<=0.02f&&guardedHitReady}");
                Debug.Log($"[HeroHitPresentationSmoke] role={role.DisplayName} light={lightHitPresentations}:{maximumLightHitOffset:0.000}m heavy={heavyHitPresentations}:{maximumHeavyHitOffset:0.000}m guardImpacts={bramGuardImpactPresentations} passed={lightHitPresentations>=2&&heavyHitPresentations>=2&&maximumLightHitOffset>0.01f&&maximumHeavyHitOffset>maximumLightHitOffset*1.45f&&bramGuardImpactPresentations==(role.Id==HeroRoleId.Bram?1:0)}");
                Debug.Log($"[HeroDirectionalDownedSmoke] role={role.DisplayName} masks={directionalDownedPoseMask}/{directionalDownedAnimatorMask} samples={directionalDownedAnimatorSamples} animatorError={maximumDirectionalDownedAnimatorError:0.0000} continuityError={maximumDownedDirectionContinuityError:0.0000}deg passed={directionalDownedPoseMask==0b1111&&directionalDownedAnimatorMask==0b1111&&directionalDownedAnimatorSamples>=4&&maximumDirectionalDownedAnimatorError<=0.02f&&maximumDownedDirectionContinuityError<=0.01f}");
                Debug.Log($"[HeroRevivePresentationSmoke] role={role.DisplayName} reviveState={reviveStateActive} recoveryMove={reviveRecoveryMove} landings={downedLandingPresentations} revives={reviveTransitionsPlayed}/{reviveRisePresentations} passed={reviveStateActive&&reviveRecoveryMove&&downedLandingPresentations>=1&&reviveTransitionsPlayed>=5&&reviveRisePresentations==reviveTransitionsPlayed}");
                Debug.Log($"[HeroReviveHandIkSmoke] role={role.DisplayName} channelState={reviveChannelState} ready={reviveHandIkReady} applications={reviveHandIkApplications} releases={reviveHandIkReleases} roleMask={reviveHandIkRoleMask} reach={maximumReviveHandIkReach:0.000}m targetError={maximumReviveHandIkTargetError:0.000}m passed={reviveChannelState&&reviveHandIkReady&&reviveHandIkApplications>0&&reviveHandIkReleases==1&&reviveHandIkRoleMask==1<<(int)role.Id&&maximumReviveHandIkReach>0.2f&&maximumReviveHandIkReach<=0.83f}");
                Debug.Log($"[HeroAnimationRoleSmoke] role={role.DisplayName} contract={contractReady} eventBridge={eventBridgeReady} footPlacement={footPlacementReady} footApplications={footApplications} maxFootCorrection={maximumFootCorrection:0.000}m locomotionLocks={locomotionLocks} starts={locomotionStarts} stops={locomotionStops} settles={locomotionSettles} maxBoundaryPitch={maximumBoundaryPitch:0.0}deg directionReleases={directionReleases} pivots={pivotTransitions} maxPivotYaw={maximumPivotYaw:0.0}deg directionalPoses={directionalPoses} directionalAnimator={directionalAnimatorSamples} maxDirectionalPose={maximumDirectionalPose:0.000} maxLocomotionCorrection={maximumLocomotionCorrection:0.000}m phaseSamples={phaseSamples} phaseWraps={phaseWraps} maxPhaseStep={maximumPhaseStep:0.0000} transitionProbes={transitionProbes} transitionCorrections={transitionCorrections} maxTransitionCorrection={maximumTransitionCorrection:0.000}m maxTransitionFootDisplacement={maximumTransitionFootDisplacement:0.000}m priorityStates={priorityAttackState}/{priorityDashState}/{priorityHitState}/{priorityDownedState} priorityInterruptions={priorityInterruptions} phaseRecoveries={phaseRecoveries} maxRecoveryPhaseError={maximumRecoveryPhaseError:0.0000} priorityRecoveryMove={priorityRecoveryMove} directionalHitMasks={directionalHitPoseMask}/{directionalHitAnimatorMask} directionalHitAnimatorSamples={directionalHitAnimatorSamples} maxDirectionalHitAnimatorError={maximumDirectionalHitAnimatorError:0.0000} naturalAttackEvents={naturalAttackEvents} attackState={attackState} attackRecovery={attackRecoveryMove}:{attackRecoveryState} skillRecovery={skillRecoveryMove}:{skillRecoveryState} guardUpperBody={(role.Id==HeroRoleId.Bram?guardUpperBodyActive.ToString():"n/a")} productionModel={productionModelReady} {modelDiagnostic} attack={attackTriggers} skill={skillTriggers} reaction={reactionTrigger} downed={downedTransitions} passed={rolePassed}");
            }
            // Checked once after the loop, so a single failing role or short totals fail the whole
            // run.
            passed&=roleMask==7&&totalAttackTriggers>=6&&totalSkillTriggers>=3&&totalDownedTransitions>=3;
            Debug.Log($"[HeroAnimationSmoke] roles={roleMask} attacks={totalAttackTriggers} skills={totalSkillTriggers} downed={totalDownedTransitions} passed={passed}");
            // One more frame is yielded so the last log line is emitted before quitting.
            yield return null;
            // Exit code 0 on success and 12 on failure, so an external runner can tell the two
            // apart.
            Application.Quit(passed?0:12);
        }

        /// <summary>
        /// Checks revive behaviour in two phases. The first covers leaving revive range: for each
        /// role, and both with and without an approach, the companion is moved out of reach
        /// mid-revive. The second covers host recovery: for five recovery stages, each with and
        /// without an approach, revive input is pressed during the stage and again after it. The
        /// combined result goes to completed, which is also the only result on early exit.
        /// </summary>
        private IEnumerator DevelopmentCheckRescueRangeAndRecovery(
            CoopCompanion target,
            CoopCompanion secondary,
            string captures,
            System.Action<bool> completed)
        {
            var ui=FindFirstObjectByType<AscentRuntimeUi>();
            var world=FindFirstObjectByType<AscentWorldUi>();
            var session=NetworkSessionLauncher.Active;
            // A session must exist and must not be running; otherwise the callback receives false
            // and the coroutine ends without touching any companion.
            var passed=session!=null&&!session.IsRunning;
            if(!passed){completed(false);yield break;}
            // The secondary companion is restored once before the cases and again at the end, with
            // the same arguments.
            secondary.RestoreCheckpoint(1f,false);
            foreach(var role in HeroRoleCatalog.All)
            {
                foreach(var approach in new[]{true,false})
                {
                    Player.ClearTransientInput();
                    Player.Configure(role);
                    Player.transform.position=Vector3.zero;
                    // Each case restores the target with (0, true) before placing it. When
                    // approach is true it is placed HeroIntroDuration units ahead; otherwise it is
                    // placed exactly at the Player's revive approach distance.
                    target.RestoreCheckpoint(0,true);
                    target.transform.position=Vector3.forward*
                        (approach?HeroIntroDuration:Player.ReviveApproachDistance);
                    Player.SetVirtualReviveHeld(true);
                    // Two frames let the held revive input take effect. primed then expects
                    // approaching in the approach case and reviving otherwise.
                    yield return null;
                    yield return null;
                    var primed=approach?Player.IsApproachingRevive:Player.IsReviving;
                    // The target is moved to the arena edge behind the Player. immediate is
                    // checked in the same frame, without yielding, so revive selection must fail
                    // at once.
                    target.transform.position=Vector3.back*ArenaRadius;
                    ReviveSelectionSnapshot selected;
                    var immediate=!Player.TryGetReviveSelection(out selected);
                    ReviveSelectionSnapshot fallback;
                    // Even without a selection, the downed-ally direction must still point at this
                    // target, matched by Unity instance id.
                    var direction=Player.TryGetDownedAllyDirection(out fallback)&&
                        fallback.CompanionId==target.GetInstanceID();
                    yield return null;
                    yield return null;
                    // After two more frames the revive must be fully stopped and its markers
                    // hidden. The direction indicator must be visible, and its label must contain
                    // the target role's name.
                    var stopped=!Player.IsReviving&&!Player.IsApproachingRevive&&
                        Player.CurrentReviveTarget==null;
                    var hidden=!Player.ReviveSelectionMarkerVisible&&
                        !ui.DevelopmentMobileReviveVisible;
                    var distantGuide=ui.ReviveDirectionIndicatorVisible&&
                        ui.ReviveDirectionIndicatorLabel.Contains(CombatHudText.RoleName(target.Role.Id));
                    var casePassed=primed&&immediate&&direction&&stopped&&hidden&&distantGuide;
                    passed&=casePassed;
                    Debug.Log($"[RescueRangeExit] role={role.Id} approach={approach} primed={primed} immediate={immediate} fallback={direction} stopped={stopped} hidden={hidden} distantGuide={distantGuide} scriptedDisplacement=True passed={casePassed}");
                    Player.ClearTransientInput();
                }
            }
            // Five recovery stages with two approach modes each give the ten recovery cases
            // reported at the end.
            var stages=new[]
            {
                HostRecoveryTransitionStage.Synchronizing,
                HostRecoveryTransitionStage.WaitingForHost,
                HostRecoveryTransitionStage.BecomingHost,
                HostRecoveryTransitionStage.Reconnecting,
                HostRecoveryTransitionStage.Restoring
            };
            // The outer foreach has no braces; its body is the inner foreach, so the block runs
            // once per stage and approach pair.
            foreach(var stage in stages)
            foreach(var approach in new[]{true,false})
            {
                Player.ClearTransientInput();
                Player.transform.position=Vector3.zero;
                target.RestoreCheckpoint(0,true);
                target.transform.position=Vector3.forward*
                    (approach?HeroIntroDuration:Player.ReviveApproachDistance);
                Player.SetVirtualReviveHeld(true);
                yield return null;
                yield return null;
                var primed=approach?Player.IsApproachingRevive:Player.IsReviving;
                // entered is the return value of switching the stage. cleared is read in the same
                // frame, so entering the stage must drop the held revive and its target without
                // waiting a frame.
                var entered=session.DevelopmentSetRecoveryInputStage(stage);
                var cleared=!Player.ReviveHeld&&!Player.IsReviving&&
                    !Player.IsApproachingRevive&&Player.CurrentReviveTarget==null;
                // Position and revive progress are recorded before the second press. stable
                // requires the Player to move less than 0.001 and the target's progress not to
                // grow while the stage blocks input.
                var position=Player.transform.position;
                var progress=target.ReviveProgress;
                Player.SetVirtualReviveHeld(true);
                yield return null;
                yield return null;
                var stable=!Player.ReviveHeld&&!Player.IsReviving&&
                    !Player.IsApproachingRevive&&
                    Vector3.Distance(position,Player.transform.position)<0.001f&&
                    target.ReviveProgress<=progress;
                var hidden=!Player.ReviveSelectionMarkerVisible&&
                    !ui.DevelopmentMobileReviveVisible&&
                    !ui.ReviveDirectionIndicatorVisible;
                // The waiting layout needs the combat world hidden and the recovery layout ready;
                // the out value is discarded.
                var waiting=!world.DevelopmentCombatWorldVisible&&
                    ui.DevelopmentRecoveryLayoutReady(out _,false);
                // One screenshot is taken, in the Synchronizing stage without approach. Waiting
                // for end of frame lets the frame finish rendering before the capture into the
                // captures folder.
                if(stage==HostRecoveryTransitionStage.Synchronizing&&!approach)
                {
                    yield return new WaitForEndOfFrame();
                    ScreenCapture.CaptureScreenshot(Path.Combine(captures,"04-recovery-wait.png"));
                }
                // Approach cases leave the stage through Complete and the others through Failed,
                // so both exits are covered.
                session.DevelopmentSetRecoveryInputStage(
                    approach?HostRecoveryTransitionStage.Complete:
                    HostRecoveryTransitionStage.Failed);
                yield return null;
                yield return null;
                // noReplay checks that the press made during the stage does not resume a revive
                // after the stage ends.
                var noReplay=!Player.ReviveHeld&&!Player.IsReviving&&
                    !Player.IsApproachingRevive;
                // A new press after the stage must work again: fresh expects approaching in the
                // approach case and reviving otherwise.
                Player.SetVirtualReviveHeld(true);
                yield return null;
                yield return null;
                var fresh=approach?Player.IsApproachingRevive:Player.IsReviving;
                var casePassed=primed&&entered&&cleared&&stable&&hidden&&waiting&&
                    noReplay&&fresh;
                passed&=casePassed;
                Debug.Log($"[RescueRecoveryPresentation] stage={stage} approach={approach} primed={primed} entered={entered} cleared={cleared} stable={stable} hidden={hidden} waiting={waiting} noReplay={noReplay} fresh={fresh} stageFixture=True passed={casePassed}");
                Player.ClearTransientInput();
                // Resetting to None and yielding a frame stops one case's stage from carrying into
                // the next case.
                session.DevelopmentSetRecoveryInputStage(HostRecoveryTransitionStage.None);
                yield return null;
            }
            // Both companions are restored and two frames pass before the result is reported. The
            // case counts in the log are fixed text, not computed from the loops.
            target.RestoreCheckpoint(1f,false);
            secondary.RestoreCheckpoint(1f,false);
            yield return null;
            yield return null;
            Debug.Log($"[RescueRangeRecovery] rangeCases=6 recoveryCases=10 passed={passed}");
            completed(passed);
        }
    }
}
