/*
 * Four coroutines on the partial game class run scripted development probes. The first steers the
 * player through three seal objectives with virtual movement, then waits for the route and
 * blessing menus and the second room. The other three each stage one hero attack in a cleared
 * scene: a Nox rune, a Bram shield hit, and a Lumi attack cancelled by a dash. Each probe waits on
 * real-time deadlines and checks counters exposed by the player, the enemies and RuneProjectile.
 * It saves PNGs when a graphics device exists, logs one summary line and quits with exit code 0 on
 * pass or its own nonzero code on failure. The three attack captures also require a four-second
 * FramePerformanceSampler report to pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Rendering;
namespace Bririno.Ascent
{
    public partial class AscentGame : MonoBehaviour
    {
        /// <summary>
        /// Fails with exit code 94. Hero selection is not automated: the probe only waits, up to 45
        /// seconds, while ChoosingHero stays true.
        /// </summary>
        System.Collections.IEnumerator DevelopmentRunManualSealRouteProbe()
        {
            yield return null;
            var objective = GetComponent<EncounterObjectiveController>();
            // All deadlines read realtimeSinceStartup, so they run on wall-clock time whatever
            // Time.timeScale is set to.
            float selectionDeadline=Time.realtimeSinceStartup+45f;
            while(ChoosingHero && Time.realtimeSinceStartup<selectionDeadline)yield return null;
            float readyDeadline=Time.realtimeSinceStartup+20f;
            while(!ChoosingHero && IsHeroIntroPlaying && Time.realtimeSinceStartup<readyDeadline)yield return null;
            // Gate for the seal loop: a hero is chosen, the intro has ended, and the objective is
            // SealRifts with exactly three seals. If any check fails, the loop is skipped and
            // passed stays false.
            bool passed=!ChoosingHero && !IsHeroIntroPlaying && !IsRunOver && Player!=null
                && objective!=null && objective.Type==EncounterObjectiveType.SealRifts
                && objective.DevelopmentSealCount==3;
            int completed=0;
            if(passed)
            {
                // Each seal gets its own 35-second budget. The first seal that does not complete
                // breaks the loop, so completed counts only seals finished in order.
                for(int index=0;index<3;index++)
                {
                    float deadline=Time.realtimeSinceStartup+35f;
                    while(!objective.DevelopmentSealComplete(index)&&!IsRunOver&&!Player.IsDefeated&&Time.realtimeSinceStartup<deadline)
                    {
                        // Zeroing y keeps the steering in the ground plane. Beyond 0.7 units the
                        // input is the unit direction; closer than that it is zero. Example:
                        // offset (3,0,4) has magnitude 5, giving move (0.6,0.8); offset
                        // (0.3,0,0.4) has magnitude 0.5, giving zero input.
                        var offset=objective.DevelopmentSealPosition(index)-Player.transform.position;offset.y=0f;
                        Player.SetVirtualMove(offset.magnitude>.7f?new Vector2(offset.x,offset.z).normalized:Vector2.zero);
                        yield return null;
                    }
                    // Clears the input after each seal, so the player does not keep moving toward
                    // a finished seal.
                    Player.SetVirtualMove(Vector2.zero);
                    if(!objective.DevelopmentSealComplete(index)){passed=false;break;}
                    completed++;
                    Debug.Log($"[ManualSealRouteProbe] seal={index+1}/3 position={Player.transform.position:F2} progress={objective.Progress:F2} virtualMove=True");
                }
            }
            // Null-conditional because Player can be null when the gate failed. The call also
            // stops movement after an early break.
            Player?.SetVirtualMove(Vector2.zero);
            // Waits only while still passing. Wave must still be 1 when the route menu shows,
            // proving no wave advanced before the route choice.
            float routeDeadline=Time.realtimeSinceStartup+30f;
            while(passed&&!ChoosingRoute&&!IsRunOver&&Time.realtimeSinceStartup<routeDeadline)yield return null;
            passed&=completed==3&&ChoosingRoute&&!IsRunOver&&Wave==1;
            string captureDirectory=Path.Combine(DevelopmentStorageScope.PersistentPath,"ManualSealRouteProbe");
            if(passed)
            {
                // WaitForEndOfFrame lets the frame, including its UI, finish rendering before the
                // screen is read.
                yield return new WaitForEndOfFrame();DevelopmentCaptureManualRouteFrame(captureDirectory,"route-ready.png");
                Debug.Log("[ManualSealRouteProbe] stage=route-ready selectedInMenu=True awaitingRealRouteAndBlessingUi=True");
                // No input is sent from here on. The route choice and then the upgrade choice must
                // each be made through the real menus within 45 seconds.
                float choiceDeadline=Time.realtimeSinceStartup+45f;
                while(ChoosingRoute&&Time.realtimeSinceStartup<choiceDeadline)yield return null;
                // Picking a route must advance Wave to 2 and open the upgrade choices without
                // ending the run.
                passed&=Wave==2&&Player.ShowUpgradeChoices&&!IsRunOver;
                choiceDeadline=Time.realtimeSinceStartup+45f;
                while(passed&&Player.ShowUpgradeChoices&&Time.realtimeSinceStartup<choiceDeadline)yield return null;
                passed&=!Player.ShowUpgradeChoices&&!IsRunOver;
                // Waits out the room transition and for at least one enemy to be registered before
                // the second capture.
                float roomDeadline=Time.realtimeSinceStartup+20f;
                while(passed&&(IsRoomTransitioning||Enemies.Count==0)&&Time.realtimeSinceStartup<roomDeadline)yield return null;
                passed&=Wave==2&&!IsRoomTransitioning&&!ChoosingRoute&&Enemies.Count>0;
                if(passed)
                {
                    yield return new WaitForEndOfFrame();DevelopmentCaptureManualRouteFrame(captureDirectory,"room-two.png");
                }
            }
            // Logs the summary whether the probe passed or failed, so a failing run still reports
            // how far it got.
            Debug.Log($"[ManualSealRouteProbe] passed={passed} selected={!ChoosingHero} seals={completed}/3 "
                +$"enemies={Enemies.Count} wave={Wave} room={CurrentRoom.Type} runOver={IsRunOver} scriptedKills=False forcedSeals=False syntheticMove=True realMenuSelection=True");
            // Application.Quit is ignored inside the Unity editor, so the exit code only matters
            // in a built player.
            Application.Quit(passed?0:94);
        }

        /// <summary>
        /// Writes nothing when there is no graphics device or the capture returns null. The finally
        /// block destroys the texture even if creating the directory or writing the file throws.
        /// </summary>
        static void DevelopmentCaptureManualRouteFrame(string directory,string fileName)
        {
            if(SystemInfo.graphicsDeviceType==GraphicsDeviceType.Null)return;
            Texture2D capture=ScreenCapture.CaptureScreenshotAsTexture();
            if(capture==null)return;
            try{Directory.CreateDirectory(directory);File.WriteAllBytes(Path.Combine(directory,fileName),capture.EncodeToPNG());}
            finally{Destroy(capture);}
        }

        /// <summary>
        /// Fails with exit code 36. Waits 4.55 real seconds before clearing the scene and staging
        /// the shot.
        /// </summary>
        System.Collections.IEnumerator DevelopmentRunNoxRuneVisualCapture()
        {
            yield return new WaitForSecondsRealtime(4.55f);

            // Existing enemies are disabled and deactivated, not destroyed. Clearing the list
            // afterward leaves the spawned target as the only tracked enemy.
            foreach(var enemy in Enemies)
                if(enemy!=null)
                {
                    enemy.enabled=false;
                    enemy.gameObject.SetActive(false);
                }
            Enemies.Clear();
            objectiveController?.ResetObjective();
            // Resets the static rune counters so the exact-count checks (one spawn, one hit, no
            // expiry) see only this attack.
            RuneProjectile.DevelopmentResetMetrics();

            // Places the target 5.4 units ahead along +z, with the player at the origin facing +z.
            var target=SpawnEnemy(new Vector3(0f,0f,5.4f),
                EnemyArchetype.Chaser,false,0f,EliteModifier.None);
            target?.DevelopmentSetInvulnerable();
            target?.DevelopmentHoldKnockbackProbe();
            Player?.DevelopmentPrepareShowcaseAttack(HeroRoleId.Nox);
            if(Player!=null)
            {
                Player.transform.position=new Vector3(0f,Player.transform.position.y,0f);
                Player.transform.forward=Vector3.forward;
            }

            var captureCamera=Camera.main;
            // Disables the camera rig so it does not move the camera away from the fixed pose set
            // below.
            if(cameraRig!=null)cameraRig.enabled=false;
            if(captureCamera!=null)
            {
                captureCamera.transform.position=new Vector3(4.6f,3.2f,-4.5f);
                captureCamera.transform.LookAt(new Vector3(.45f,1.05f,2.75f));
                captureCamera.fieldOfView=43f;
            }

            yield return new WaitForSecondsRealtime(.72f);
            Player?.DevelopmentShowcaseSingleAttack(HeroRoleId.Nox);
            float spawnDeadline=Time.realtimeSinceStartup+1f;
            while(RuneProjectile.ActiveCount==0&&Time.realtimeSinceStartup<spawnDeadline)yield return null;
            // Requires exactly one live projectile, one spawn and one targeted spawn. A second or
            // untargeted rune fails the probe.
            bool projectileSpawned=RuneProjectile.ActiveCount==1&&
                RuneProjectile.Spawned==1&&RuneProjectile.TargetedSpawns==1;
            // Shifting the target 1.35 units sideways after launch forces the rune to turn. The
            // loop waits up to 0.45 s for at least 2 m of travel and 8 degrees of steering.
            if(target!=null)target.transform.position+=Vector3.right*1.35f;
            float steerDeadline=Time.realtimeSinceStartup+.45f;
            while(RuneProjectile.ActiveCount>0&&Time.realtimeSinceStartup<steerDeadline&&
                  (RuneProjectile.CurrentTravelDistance<2f||RuneProjectile.CurrentSteeringDegrees<8f))
                yield return null;
            bool steeringVisible=RuneProjectile.ActiveCount==1&&
                RuneProjectile.CurrentTravelDistance>=2f&&RuneProjectile.CurrentSteeringDegrees>=8f;
            // The screenshot is taken while the rune is still in flight and turning.
            yield return new WaitForEndOfFrame();

            bool nullGraphics=SystemInfo.graphicsDeviceType==UnityEngine.Rendering.GraphicsDeviceType.Null;
            string screenshotPath="not-captured-null-graphics";
            if(!nullGraphics)
            {
                string captureDirectory=Path.Combine(Application.persistentDataPath,"CombatCaptures");
                Directory.CreateDirectory(captureDirectory);
                screenshotPath=Path.Combine(captureDirectory,"NoxHomingRune.png");
                var screenshot=ScreenCapture.CaptureScreenshotAsTexture();
                if(screenshot!=null)
                {
                    File.WriteAllBytes(screenshotPath,screenshot.EncodeToPNG());
                    Destroy(screenshot);
                }
            }

            // Gives the rune up to one more second to hit or expire before the performance sample
            // starts.
            float hitDeadline=Time.realtimeSinceStartup+1f;
            while(RuneProjectile.ActiveCount>0&&Time.realtimeSinceStartup<hitDeadline)yield return null;
            bool performanceComplete=false;
            var performanceReport=default(FramePerformanceSampler.Report);
            // Measure runs as a nested coroutine, and the callback hands back its report. The
            // while loop keeps waiting until the callback has set the flag.
            yield return FramePerformanceSampler.Measure("nox-homing-rune",4f,
                report=>{performanceReport=report;performanceComplete=true;});
            while(!performanceComplete) yield return null;

            // Without graphics or in batch mode the screenshot is not required, so the file check
            // is skipped.
            bool screenshotSaved=nullGraphics||Application.isBatchMode||File.Exists(screenshotPath);
            // The rune must travel at least 4 m toward a target first placed 5.4 m away. It must
            // hit exactly once, steer at least 8 degrees and land within 0.051 m of its aim.
            bool passed=Player!=null&&target!=null&&Player.ProductionModelContractReady&&projectileSpawned
                &&steeringVisible&&
                RuneProjectile.ActiveCount==0&&RuneProjectile.Hits==1&&RuneProjectile.Expired==0&&
                RuneProjectile.LastTravelDistance>=4f&&RuneProjectile.LastSteeringDegrees>=8f&&
                RuneProjectile.LastImpactError<=.051f&&screenshotSaved&&performanceReport.Passed;
            Debug.Log($"[NoxRuneVisualCapture] spawned={RuneProjectile.Spawned} targeted={RuneProjectile.TargetedSpawns} "+
                $"steeringVisible={steeringVisible} hits={RuneProjectile.Hits} expired={RuneProjectile.Expired} active={RuneProjectile.ActiveCount} "+
                $"travel={RuneProjectile.LastTravelDistance:0.000}m steering={RuneProjectile.LastSteeringDegrees:0.00}deg impactError={RuneProjectile.LastImpactError:0.000}m "+
                $"model={Player?.ProductionModelContractReady ?? false} resolution={Screen.width}x{Screen.height} path={screenshotPath} "+
                $"averageFrame={performanceReport.AverageMs:0.00}ms p95={performanceReport.P95Ms:0.00}ms criticalRejected={performanceReport.CriticalVfxRejected} passed={passed}");
            yield return null;
            Application.Quit(passed?0:36);
        }

        /// <summary>
        /// Fails with exit code 35. Staging matches the Nox capture, but the target is 1.9 units
        /// ahead and rune counters are not reset.
        /// </summary>
        System.Collections.IEnumerator DevelopmentRunBramShieldVisualCapture()
        {
            yield return new WaitForSecondsRealtime(4.55f);

            foreach(var enemy in Enemies)
                if(enemy!=null)
                {
                    enemy.enabled=false;
                    enemy.gameObject.SetActive(false);
                }
            Enemies.Clear();
            objectiveController?.ResetObjective();

            var target=SpawnEnemy(new Vector3(0f,0f,1.9f),
                EnemyArchetype.Chaser,false,0f,EliteModifier.None);
            target?.DevelopmentSetInvulnerable();
            target?.DevelopmentHoldKnockbackProbe();

            Player?.DevelopmentPrepareShowcaseAttack(HeroRoleId.Bram);
            if(Player!=null)
            {
                Player.transform.position=new Vector3(0f,Player.transform.position.y,0f);
                Player.transform.forward=Vector3.forward;
            }

            var captureCamera=Camera.main;
            if(cameraRig!=null)cameraRig.enabled=false;
            if(captureCamera!=null)
            {
                captureCamera.transform.position=new Vector3(3.8f,3.3f,-3.8f);
                captureCamera.transform.LookAt(new Vector3(0f,.95f,1.05f));
                captureCamera.fieldOfView=42f;
            }

            yield return new WaitForSecondsRealtime(.72f);
            // Records both positions before the attack so the player's step and the target's push
            // can be measured afterward.
            var playerOrigin=Player!=null?Player.transform.position:Vector3.zero;
            var targetOrigin=target!=null?target.transform.position:Vector3.zero;
            Player?.DevelopmentShowcaseSingleAttack(HeroRoleId.Bram);
            float impactDeadline=Time.realtimeSinceStartup+2f;
            // Waits up to 2 s for at least one targeted shield contact, one plant completion and
            // one knockback on the target.
            while(Player!=null&&target!=null&&Time.realtimeSinceStartup<impactDeadline&&
                  (!(Player.BramTargetedShieldContacts>=1&&Player.BramAttackPlantCompletions>=1)||
                   target.KnockbackApplications<1))
                yield return null;
            // A further 0.055 s lets the knockback move the target before the distances are
            // measured.
            yield return new WaitForSecondsRealtime(.055f);
            float playerStep=Player!=null?Vector3.Distance(playerOrigin,Player.transform.position):0f;
            float targetDisplacement=target!=null?Vector3.Distance(targetOrigin,
                target.transform.position):0f;
            yield return new WaitForEndOfFrame();

            bool nullGraphics=SystemInfo.graphicsDeviceType==UnityEngine.Rendering.GraphicsDeviceType.Null;
            string screenshotPath="not-captured-null-graphics";
            if(!nullGraphics)
            {
                string captureDirectory=Path.Combine(Application.persistentDataPath,"CombatCaptures");
                Directory.CreateDirectory(captureDirectory);
                screenshotPath=Path.Combine(captureDirectory,"BramShieldImpact.png");
                var screenshot=ScreenCapture.CaptureScreenshotAsTexture();
                if(screenshot!=null)
                {
                    File.WriteAllBytes(screenshotPath,screenshot.EncodeToPNG());
                    Destroy(screenshot);
                }
            }

            bool performanceComplete=false;
            var performanceReport=default(FramePerformanceSampler.Report);
            yield return FramePerformanceSampler.Measure("bram-shield-impact",4f,
                report=>{performanceReport=report;performanceComplete=true;});
            while(!performanceComplete) yield return null;

            bool screenshotSaved=nullGraphics||Application.isBatchMode||File.Exists(screenshotPath);
            // Thresholds: exactly one plant and one knockback, force at least 2.19, player step at
            // least 0.22, target displacement at least 0.08, and max authored contact distance at
            // most 2.801.
            bool passed=Player!=null&&target!=null&&Player.ProductionModelContractReady&&
                Player.BramShieldContactEvents>=1&&Player.BramTargetedShieldContacts>=1&&
                Player.BramAttackPlantCompletions==1&&Player.MaximumAuthoredContactDistance<=2.801f&&
                playerStep>=.22f&&target.KnockbackApplications==1&&target.LastKnockbackForce>=2.19f&&
                targetDisplacement>=.08f&&screenshotSaved&&performanceReport.Passed;
            // The fallbacks ?? 0 and ?? -1f keep the log line printable when the player or target
            // is null.
            Debug.Log($"[BramShieldVisualCapture] contacts={Player?.BramShieldContactEvents??0} "+
                $"targeted={Player?.BramTargetedShieldContacts??0} plants={Player?.BramAttackPlantCompletions??0} "+
                $"maxContact={Player?.MaximumAuthoredContactDistance??-1f:0.000}m step={playerStep:0.000}m "+
                $"knockbacks={target?.KnockbackApplications??0} force={target?.LastKnockbackForce??-1f:0.00} "+
                $"displacement={targetDisplacement:0.000}m model={Player?.ProductionModelContractReady??false} "+
                $"resolution={Screen.width}x{Screen.height} path={screenshotPath} "+
                $"averageFrame={performanceReport.AverageMs:0.00}ms p95={performanceReport.P95Ms:0.00}ms "+
                $"criticalRejected={performanceReport.CriticalVfxRejected} passed={passed}");
            yield return null;
            Application.Quit(passed?0:35);
        }

        /// <summary>
        /// Fails with exit code 34. Tests a chain of locomotion, an attack, a dash that cancels the
        /// attack, and locomotion again.
        /// </summary>
        System.Collections.IEnumerator DevelopmentRunLumiTransitionVisualCapture()
        {
            yield return new WaitForSecondsRealtime(4.55f);

            foreach(var enemy in Enemies)
                if(enemy!=null)
                {
                    enemy.enabled=false;
                    enemy.gameObject.SetActive(false);
                }
            Enemies.Clear();
            objectiveController?.ResetObjective();

            Player?.DevelopmentPrepareShowcaseAttack(HeroRoleId.Lumi);
            if(Player!=null)
            {
                // Starts 0.8 units behind the origin, moving forward and slightly right. After
                // 0.42 s the movement blend must reach 0.7.
                Player.transform.position=new Vector3(0f,Player.transform.position.y,-.8f);
                Player.transform.forward=Vector3.forward;
                Player.SetVirtualMove(new Vector2(.28f,1f));
            }
            var captureCamera=Camera.main;
            if(cameraRig!=null)cameraRig.enabled=false;
            if(captureCamera!=null)
            {
                captureCamera.transform.position=new Vector3(2.45f,2.65f,-4.85f);
                captureCamera.transform.LookAt(new Vector3(0f,.9f,.25f));
                captureCamera.fieldOfView=39f;
            }

            yield return new WaitForSecondsRealtime(.42f);
            bool locomotionEntered=Player!=null&&Player.MovementPresentationBlend>=.7f;

            Player?.SetVirtualMove(Vector2.zero);
            // Stops move input, then queues an attack. The probe waits up to 0.25 s for attack
            // presentation and requires the attack plant to be active as well.
            Player?.QueueVirtualAttack();
            float attackDeadline=Time.realtimeSinceStartup+.25f;
            while(Player!=null&&!Player.AttackPresentationActive&&Time.realtimeSinceStartup<attackDeadline)
                yield return null;
            bool attackEntered=Player?.AttackPresentationActive==true&&Player.AttackPlantActive;

            // The dash is queued while the attack is active, so it should cancel it.
            // LumiDashCancelTransitions must read exactly 1.
            var dashOrigin=Player!=null?Player.transform.position:Vector3.zero;
            Player?.QueueVirtualDash();
            float dashDeadline=Time.realtimeSinceStartup+.25f;
            while(Player!=null&&!Player.IsDashing&&Time.realtimeSinceStartup<dashDeadline)
                yield return null;
            if(captureCamera!=null&&Player!=null)
            {
                // Re-aims the camera at a point 54% of the role's dash distance ahead of the dash
                // origin, 0.82 units up. Example: DashDistance 4 puts the focus 2.16 units ahead.
                var focus=dashOrigin+Player.transform.forward*(Player.Role.DashDistance*.54f)+
                    Vector3.up*.82f;
                captureCamera.transform.position=focus+new Vector3(2.55f,1.85f,-4.15f);
                captureCamera.transform.LookAt(focus);
            }
            // After 0.035 s the dash flags must be set and both attack flags cleared.
            yield return new WaitForSecondsRealtime(.035f);
            bool dashEntered=Player?.IsDashing==true&&Player.DashPresentationActive;
            bool dashAnimationState=Player?.DevelopmentDashAnimationActive==true;
            bool attackCleared=Player!=null&&!Player.AttackPresentationActive&&!Player.AttackPlantActive;
            int cancelCount=Player?.LumiDashCancelTransitions??0;

            yield return new WaitForEndOfFrame();
            bool nullGraphics=SystemInfo.graphicsDeviceType==UnityEngine.Rendering.GraphicsDeviceType.Null;
            string screenshotPath="not-captured-null-graphics";
            if(!nullGraphics)
            {
                string captureDirectory=Path.Combine(Application.persistentDataPath,"CombatCaptures");
                Directory.CreateDirectory(captureDirectory);
                screenshotPath=Path.Combine(captureDirectory,"LumiAttackDashCancel.png");
                var screenshot=ScreenCapture.CaptureScreenshotAsTexture();
                if(screenshot!=null)
                {
                    File.WriteAllBytes(screenshotPath,screenshot.EncodeToPNG());
                    Destroy(screenshot);
                }
            }

            // Waits up to 0.5 s for the dash to end. The distance covered must be at least
            // DashDistance minus 0.08.
            float travelDeadline=Time.realtimeSinceStartup+.5f;
            while(Player!=null&&Player.IsDashing&&Time.realtimeSinceStartup<travelDeadline)yield return null;
            float dashDistance=Player!=null?Vector3.Distance(dashOrigin,Player.transform.position):0f;
            // Moves the player again. After 0.34 s the movement blend must reach 0.55, a lower bar
            // than the 0.7 used on entry.
            Player?.SetVirtualMove(new Vector2(-.18f,1f));
            yield return new WaitForSecondsRealtime(.34f);
            bool locomotionRestored=Player!=null&&Player.MovementPresentationBlend>=.55f;
            Player?.SetVirtualMove(Vector2.zero);

            bool performanceComplete=false;
            var performanceReport=default(FramePerformanceSampler.Report);
            yield return FramePerformanceSampler.Measure("lumi-attack-dash-transition",4f,
                report=>{performanceReport=report;performanceComplete=true;});
            while(!performanceComplete) yield return null;
            bool screenshotSaved=nullGraphics||Application.isBatchMode||File.Exists(screenshotPath);
            bool passed=Player!=null&&Player.ProductionModelContractReady&&
                locomotionEntered&&attackEntered&&dashEntered&&dashAnimationState&&
                attackCleared&&cancelCount==1&&
                dashDistance>=Player.Role.DashDistance-.08f&&locomotionRestored&&
                screenshotSaved&&performanceReport.Passed;
            Debug.Log($"[LumiTransitionVisualCapture] locomotionIn={locomotionEntered} attack={attackEntered} dash={dashEntered} "+
                $"dashState={dashAnimationState} attackCleared={attackCleared} cancels={cancelCount} "+
                $"dashDistance={dashDistance:0.000}m locomotionOut={locomotionRestored} "+
                $"state={Player?.DevelopmentAnimationStateDiagnostic??"player:null"} resolution={Screen.width}x{Screen.height} path={screenshotPath} "+
                $"averageFrame={performanceReport.AverageMs:0.00}ms p95={performanceReport.P95Ms:0.00}ms criticalRejected={performanceReport.CriticalVfxRejected} passed={passed}");
            yield return null;
            Application.Quit(passed?0:34);
        }
    }
}
