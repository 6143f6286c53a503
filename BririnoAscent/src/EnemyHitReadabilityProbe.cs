/*
 * Replays hit reactions on living Chaser and RuneCaster enemies already in the game, but only when
 * launched with the hit review switch. Each enemy is disabled, moved in front of the player and
 * hit at 30, 60 and 120 fps, with and without stagger. The checks require the recoil to start
 * within the same call and to leave root position and health unchanged. Action timers and outgoing
 * events may be cancelled only by a stagger, and the recoil must decay without a second peak. A
 * second switch also runs CheckPriority on the same enemy. Nested finally blocks restore each
 * enemy's pose and enabled state and the global clock.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Bririno.Ascent
{
    /// <summary>Opt-in interactive replay of real authoritative hit presentation for every ordinary enemy archetype.</summary>
    internal static class EnemyHitReadabilityProbe
    {
        public static IEnumerator Run(AscentGame game, Action<bool,string> check)
        {
            // Returns before any time state is saved or changed.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentEnemyHitReview") < 0) yield break;
            // Restored in the outer finally after all archetypes, including the priority replay,
            // have finished.
            float delta = Time.captureDeltaTime, timeScale = Time.timeScale;
            try
            {
                Time.timeScale = 1f;
                // Exercise the same clock used by authoritative and replayed hits.
                check(EnemyVisual.HitRecoilEnvelope(.2f,.2f) == 1f && EnemyVisual.HitRecoilEnvelope(0f,.2f) == 0f,"Hit recoil peaks at contact and ends at rest");
                foreach (EnemyArchetype type in new[] { EnemyArchetype.Chaser, EnemyArchetype.RuneCaster })
                {
                    // Picks the first non-null, non-dying enemy of the archetype from the live
                    // game list rather than spawning one.
                    EnemyAgent enemy = game.Enemies.FirstOrDefault(candidate => candidate != null && !candidate.IsDying && candidate.Archetype == type);
                    check(enemy != null, "Hit replay has living enemy: " + type);
                    EnemyVisual visual = enemy.GetComponent<EnemyVisual>();
                    check(visual.ProductionModelContractReady, "Hit replay uses imported animated model: " + type);
                    // Position, rotation and enabled state are saved here and put back in the
                    // inner finally for this enemy.
                    Vector3 position = enemy.transform.position; Quaternion rotation = enemy.transform.rotation;
                    // Health is read once and later compared by exact equality, so any change from
                    // a presentation call fails.
                    bool enabled = enemy.enabled; float health = enemy.DevelopmentDamageHealth;
                    try
                    {
                        // A disabled MonoBehaviour receives no Update calls, so only the probe
                        // moves the enemy during the replay.
                        enemy.enabled = false;
                        enemy.transform.position = game.Player.transform.position + game.Player.transform.forward * 3f;
                        enemy.transform.rotation = Quaternion.LookRotation(-game.Player.transform.forward);
                        foreach (int fps in new[] { 30, 60, 120 })
                            foreach (bool staggered in new[] { false, true })
                            {
                                Time.captureDeltaTime = 1f / fps;
                                // Each pass starts from combat idle with movement on and then
                                // waits fps / 2 frames, which is 0.5 s at every rate.
                                visual.DevelopmentEnterCombatIdle(); visual.SetMoving(true);
                                for (int i = 0; i < fps / 2; i++) yield return null;
                                // Real start and retained animator state identify equal phase independently of recoil completion.
                                visual.PlaySkill(.8f,.2f,0f); visual.PlayAttack(.8f,.2f,0f);
                                // The hit lands 0.2 s after the actions start; the non-stagger
                                // branch of the check below expects both action timers still above
                                // zero at this point.
                                for (int i = 0; i < fps / 5; i++) yield return null;
                                // Both are taken just before the hit: the model position must move
                                // by more than 0.01 and the root must not move at all.
                                Vector3 before = visual.DevelopmentModelPosition, root = enemy.transform.position;
                                enemy.PlayNetworkHit(enemy.transform.right, .8f, staggered, visual.CenterVfxPosition, visual.SurfaceType);
                                // Presentation also advances in the same network update, independent of the next Update frame.
                                check(visual.DevelopmentHitEnvelope == 1f && Vector3.Distance(before,visual.DevelopmentModelPosition)>.01f, $"Same-call model recoil accompanies impact: {type}/{fps}/{staggered}");
                                check(enemy.transform.position == root && enemy.DevelopmentDamageHealth == health, $"Presentation does not move collider or change health: {type}/{fps}/{staggered}");
                                // A staggered hit must zero both the attack and skill timers,
                                // while an ordinary hit must leave both positive.
                                check(staggered ? visual.DevelopmentAttackRemaining == 0f && visual.DevelopmentSkillRemaining == 0f : visual.DevelopmentAttackRemaining > 0f && visual.DevelopmentSkillRemaining > 0f, $"Only stagger cancels visual action timers: {type}/{fps}/{staggered}");
                                if (staggered)
                                {
                                    // Calling the animation event handlers directly must leave
                                    // both counters unchanged once a stagger has cancelled the
                                    // actions.
                                    int attacks = visual.AuthoredAttackContactEvents, skills = visual.AuthoredSkillReleaseEvents;
                                    visual.OnAuthoredAttackContact();
                                    visual.OnAuthoredSkillRelease();
                                    check(visual.AuthoredAttackContactEvents == attacks && visual.AuthoredSkillReleaseEvents == skills, $"Outgoing animation events suppressed after stagger: {type}/{fps}");
                                }
                                // Both operands are plain bools, so this runs once per archetype,
                                // on the 60 fps staggered pass.
                                if (fps == 60 & staggered)
                                {
                                    Time.timeScale = 0f;
                                    // The capture waits for end of frame so the screenshot
                                    // contains the fully rendered paused frame.
                                    yield return new WaitForEndOfFrame();
                                    Texture2D texture = ScreenCapture.CaptureScreenshotAsTexture();
                                    File.WriteAllBytes(Path.Combine(DevelopmentStorageScope.PersistentPath,"Enemy-hit-" + type + ".png"),texture.EncodeToPNG()); UnityEngine.Object.Destroy(texture);
                                    Vector3 frozen = visual.DevelopmentModelPosition;
                                    // Five frames at zero time scale; the model must not move and
                                    // the envelope must still be at its peak of 1.
                                    for (int i = 0; i < 5; i++) yield return null;
                                    check(visual.DevelopmentModelPosition == frozen && visual.DevelopmentHitEnvelope == 1f, "Paused recoil remains at contact: " + type);
                                    Time.timeScale = 1f;
                                }
                                float previous = 1f;
                                // Samples fps / 2 + 2 frames, for example 32 at 60 fps; the
                                // envelope may not rise by more than 0.0001 between samples.
                                for (int i = 0; i < fps / 2 + 2; i++)
                                {
                                    yield return null;
                                    check(visual.DevelopmentHitEnvelope <= previous + .0001f, $"Recoil settles without a late second peak: {type}/{fps}/{staggered}/{i}");
                                    previous = visual.DevelopmentHitEnvelope;
                                }
                                // previous is the last sample, and it must be exactly 0 by the end
                                // of the window.
                                check(previous == 0f, $"Recoil finishes: {type}/{fps}/{staggered}");
                                if (staggered)
                                {
                                    // Stale event calls are still ignored after the recoil ends,
                                    // while a freshly started attack or skill must let each
                                    // counter rise by exactly one.
                                    int attacks = visual.AuthoredAttackContactEvents, skills = visual.AuthoredSkillReleaseEvents;
                                    visual.OnAuthoredAttackContact(); visual.OnAuthoredSkillRelease();
                                    check(visual.AuthoredAttackContactEvents == attacks && visual.AuthoredSkillReleaseEvents == skills, "Cancelled effects stay cancelled after hit ends: " + type + "/" + fps);
                                    visual.PlayAttack(.8f,.2f,0f); visual.OnAuthoredAttackContact();
                                    visual.PlaySkill(.8f,.2f,0f); visual.OnAuthoredSkillRelease();
                                    check(visual.AuthoredAttackContactEvents == attacks + 1 && visual.AuthoredSkillReleaseEvents == skills + 1, "Fresh action restores contact presentation: " + type + "/" + fps);
                                }
                            }
                        // A separate switch, so the longer priority replay runs only when
                        // requested in addition to the hit review.
                        if (Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentEnemyHitPriorityReview") >= 0)
                        {
                            // Stepping the nested iterator by hand and yielding each value runs
                            // CheckPriority inside this coroutine, so the enclosing finally blocks
                            // still restore the enemy and the clock.
                            IEnumerator priorityChecks = CheckPriority(enemy, visual, check);
                            while (priorityChecks.MoveNext()) yield return priorityChecks.Current;
                        }
                    }
                    finally
                    {
                        // The visual is reset to idle and stopped, then the root transform and
                        // enabled flag go back to the saved values.
                        visual.DevelopmentEnterCombatIdle();
                        visual.SetMoving(false);
                        enemy.transform.SetPositionAndRotation(position,rotation); enemy.enabled = enabled;
                    }
                }
            }
            finally { Time.captureDeltaTime = delta; Time.timeScale = timeScale; }
        }

        /// <summary>
        /// At each frame rate, starts a 0.9 strength stagger from the enemy's right, then lands a
        /// 0.05 hit from the opposite side on every frame while it lasts. None of those light hits
        /// may change the stagger clock, envelope, model position or animator state, but each must
        /// reset the flash to 1. Afterwards it checks that the stagger ended about 0.42 s after it
        /// began and that a later ordinary hit and later staggers take effect.
        /// </summary>
        private static IEnumerator CheckPriority(EnemyAgent enemy, EnemyVisual visual, Action<bool, string> check)
        {
            Animator animator = enemy.GetComponentInChildren<Animator>();
            // Health and root are compared by exact equality at the end of every frame-rate pass.
            float health = enemy.DevelopmentDamageHealth; Vector3 root = enemy.transform.position;
            foreach (int fps in new[] { 30, 60, 120 })
            {
                Time.captureDeltaTime = 1f / fps;
                visual.DevelopmentEnterCombatIdle();
                // One simulated second of idle lets any earlier reaction finish before the stagger
                // starts.
                for (int i = 0; i < fps; i++) yield return new WaitForEndOfFrame();
                Vector3 direction = enemy.transform.right;
                enemy.PlayNetworkHit(direction, .9f, true, visual.CenterVfxPosition, visual.SurfaceType);
                float elapsed = 0f; int lightHits = 0;
                // The 0.6 s cap ends the loop even if the stagger never clears, and the elapsed
                // check after the loop then fails.
                while (visual.DevelopmentStaggerActive && elapsed < .6f)
                {
                    // elapsed grows by exactly the capture delta each frame, so it tracks the
                    // simulated time since the stagger hit.
                    yield return new WaitForEndOfFrame(); elapsed += 1f / fps;
                    // Stops before landing a light hit once the stagger has ended, so every
                    // counted hit landed during an active stagger.
                    if (!visual.DevelopmentStaggerActive) break;
                    // Snapshots are taken before the light hit so the checks compare the state
                    // just before and just after it.
                    float remaining = visual.DevelopmentHitRemaining, envelope = visual.DevelopmentHitEnvelope;
                    Vector3 modelPosition = visual.DevelopmentModelPosition; AnimatorStateInfo state = animator.GetCurrentAnimatorStateInfo(0);
                    enemy.PlayNetworkHit(-direction, .05f, false, visual.CenterVfxPosition, visual.SurfaceType);
                    check(visual.DevelopmentStaggerActive && visual.DevelopmentHitRemaining == remaining && visual.DevelopmentHitEnvelope == envelope && visual.DevelopmentModelPosition == modelPosition, $"Light hit preserves stagger clock/direction/recoil: {enemy.Archetype}/{fps}/{++lightHits}");
                    // HitDirectionX must stay above 0.99, the value left by the stagger, even
                    // though each light hit comes from the opposite side; the state hash must also
                    // be unchanged.
                    check(animator.GetBool("IsStaggered") && Mathf.Abs(animator.GetFloat("HitStrength")-.9f)<.001f && animator.GetFloat("HitDirectionX")>.99f && animator.GetCurrentAnimatorStateInfo(0).fullPathHash == state.fullPathHash, $"Light hit preserves stagger animator parameters/state: {enemy.Archetype}/{fps}/{lightHits}");
                    check(visual.DevelopmentHitFlash==1f,$"Each light hit refreshes independent contact flash: {enemy.Archetype}/{fps}/{lightHits}");
                    if (lightHits == 3) // Pause while stagger is still active and prove the independent flash rests with the hit clock.
                    {
                        // Four frames at zero time scale; the stagger's remaining time must not
                        // change and the flash must stay at 1.
                        Time.timeScale=0f; for(int i=0;i<4;i++) yield return new WaitForEndOfFrame();
                        check(visual.DevelopmentHitRemaining==remaining && visual.DevelopmentHitFlash==1f,$"Pause freezes stagger and independent flash: {enemy.Archetype}/{fps}");
                        Time.timeScale=1f;
                    }
                }
                // The stagger must end within two frames of 0.42 s: ±0.067 s at 30 fps and ±0.017
                // s at 120 fps. It must also have taken more than five light hits.
                check(lightHits > 5 && !visual.DevelopmentStaggerActive && Mathf.Abs(elapsed-.42f) <= 2f/fps, $"Repeated light hits neither shorten nor extend stagger: {enemy.Archetype}/{fps}");
                check(!animator.GetBool("IsStaggered"), "Animator stagger flag clears on original deadline");
                // Requires the flash from the last light hit to still be above zero after the
                // stagger itself has ended.
                check(visual.DevelopmentHitFlash > 0f, "Last contact flash can outlive the completed stagger");
                enemy.PlayNetworkHit(-direction, .15f, false, visual.CenterVfxPosition, visual.SurfaceType);
                // A 0.15 hit from the opposite side must not start a stagger, must restart the
                // recoil at 1 and must flip HitDirectionX below -0.99.
                check(!visual.DevelopmentStaggerActive && visual.DevelopmentHitEnvelope == 1f && animator.GetFloat("HitDirectionX") < -.99f, "Ordinary hits resume normally after stagger");
                enemy.PlayNetworkHit(direction, .8f, true, visual.CenterVfxPosition, visual.SurfaceType);
                // Right after the new stagger, the remaining time must be within 0.001 of 0.42 s.
                check(visual.DevelopmentStaggerActive && Mathf.Abs(visual.DevelopmentHitRemaining-.42f)<.001f, "New authoritative stagger upgrades an ordinary hit");
                // fps / 10 frames is 0.1 s, so the next stagger lands while this one is still
                // active.
                for (int i = 0; i < fps / 10; i++) yield return new WaitForEndOfFrame();
                enemy.PlayNetworkHit(-direction, 1f, true, visual.CenterVfxPosition, visual.SurfaceType);
                check(visual.DevelopmentStaggerActive && visual.DevelopmentHitEnvelope==1f && animator.GetFloat("HitDirectionX") < -.99f, "Another confirmed stagger may refresh and redirect the reaction");
                // One simulated second is well past a 0.42 s stagger, so both the reaction and the
                // flash must have reached zero by then.
                for (int i = 0; i < fps; i++) yield return new WaitForEndOfFrame();
                check(!visual.DevelopmentStaggerActive && visual.DevelopmentHitFlash == 0f, "Reaction and flash both finish without further hits");
                check(enemy.DevelopmentDamageHealth==health && enemy.transform.position==root,"Priority replay leaves authoritative health and collider position unchanged");
            }
        }
    }
}
