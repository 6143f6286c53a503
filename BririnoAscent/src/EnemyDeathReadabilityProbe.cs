/*
 * Replays an enemy defeat for the Chaser and RuneCaster archetypes at 30, 60 and 120 simulated
 * frames per second, but only when the process was launched with the death review switch. For each
 * pair it spawns a fresh enemy facing the player, starts attack, skill, movement and a hit, then
 * triggers a network defeat and samples the fade every frame. Each expectation goes to the check
 * callback. At 60 fps it pauses once mid-fade and saves a screenshot. The finally block restores
 * capture delta and time scale and destroys a subject left behind by an early exit.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Bririno.Ascent
{
    /// <summary>Opt-in interactive-only replay of real enemy defeat choreography at several supported frame rates.</summary>
    internal static class EnemyDeathReadabilityProbe
    {
        public static IEnumerator Run(AscentGame game, Action<bool,string> check)
        {
            // Returns before touching any global time state, so a run without the switch changes
            // nothing.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentEnemyDeathReview") < 0) yield break;
            float delta = Time.captureDeltaTime; float scale = Time.timeScale;
            // Declared outside the try so the finally can destroy a subject still alive when an
            // exception escapes; it is set to null after each normal teardown so it is not
            // destroyed twice.
            GameObject subject = null;
            try
            {
                // A known scale of 1 is what the 60 fps pause step later returns to.
                Time.timeScale = 1f;
                foreach (EnemyArchetype type in new[] { EnemyArchetype.Chaser, EnemyArchetype.RuneCaster })
                foreach (int fps in new[] { 30, 60, 120 })
                {
                    // A fixed capture delta makes every frame advance game time by exactly 1/fps,
                    // for example 0.0333 s at 30 fps, whatever the real render speed.
                    Time.captureDeltaTime = 1f / fps;
                    subject = new GameObject("Death review " + type);
                    // The subject sits 3 units ahead of the player and is turned toward it, so the
                    // saved screenshot shows the enemy front-on.
                    subject.transform.position = game.Player.transform.position + game.Player.transform.forward * 3f;
                    subject.transform.rotation = Quaternion.LookRotation(-game.Player.transform.forward);
                    var collider = subject.AddComponent<CapsuleCollider>();
                    var enemy = subject.AddComponent<EnemyAgent>(); enemy.Archetype = type;
                    var visual = subject.AddComponent<EnemyVisual>();
                    // Waiting fps frames is one simulated second at every rate, which gives the
                    // visual time to build its model before the contract check.
                    for (int i = 0; i < fps; i++) yield return new WaitForEndOfFrame();
                    check(visual.ProductionModelContractReady, "Death replay uses production model: " + type + "/" + fps);
                    Transform model = subject.GetComponentInChildren<EnemyModelProfile>().transform;
                    Animator animator = subject.GetComponentInChildren<Animator>();
                    // Only renderers whose shared material has the _OcclusionFade property can
                    // fade through a property block; when none do, the opaque branch below checks
                    // scale contraction instead.
                    Renderer[] fades = model.GetComponentsInChildren<Renderer>(true).Where(r => r.sharedMaterial != null && r.sharedMaterial.HasProperty("_OcclusionFade")).ToArray();
                    // Captured before any death motion, because the opaque branch expects the
                    // scale to equal this value times the current visibility.
                    Vector3 originalModelScale = model.localScale;
                    // Combat presentation is started first so the later check can prove that
                    // defeat clears it.
                    visual.PlayAttack(2f,.3f,0f); visual.PlaySkill(2f,.3f,0f); visual.SetMoving(true);
                    // fps / 5 frames is 0.2 s at each rate: 6 frames at 30, 12 at 60, 24 at 120.
                    for (int i = 0; i < fps / 5; i++) yield return new WaitForEndOfFrame();
                    visual.PlayDirectionalHit(Vector3.right,.8f,false);
                    // The last argument is 0 on the 60 fps pass and 0.8 on the other two, so both
                    // values are exercised for each archetype.
                    enemy.BeginNetworkDefeat(Vector3.back,visual.CenterVfxPosition,visual.SurfaceType,fps==60?0f:.8f);
                    // Read right after the defeat begins; the closing check compares against it to
                    // show the duplicate PlayDeath left the timeline unchanged.
                    float duration = visual.DevelopmentDeathDuration;
                    check(enemy.IsDying && !collider.enabled && visual.DevelopmentAttackRemaining==0f && visual.DevelopmentSkillRemaining==0f && visual.DevelopmentHitFlash==0f && !visual.DevelopmentStaggerActive,"Death clears combat presentation and disables collider: "+type+"/"+fps);
                    // These counters are snapshotted here so the late-action check at the end can
                    // require them to be unchanged.
                    int contacts = visual.AuthoredAttackContactEvents, releases = visual.AuthoredSkillReleaseEvents;
                    // Starts at 1, fully visible, so the first sample passes at any value up to 1.
                    float previous = 1f;
                    bool captured = false;
                    bool deathPoseSeen = false;
                    // Samples the whole death plus a 0.25 s margin; a 1 s duration at 60 fps gives
                    // ceil(1.25 × 60) = 75 frames.
                    for (int i = 0; i < Mathf.CeilToInt((duration+.25f)*fps); i++)
                    {
                        yield return new WaitForEndOfFrame(); float visibility = visual.DevelopmentDeathVisibility;
                        deathPoseSeen |= animator.GetCurrentAnimatorStateInfo(0).IsName("Death");
                        // The 0.0001 tolerance absorbs float noise; any larger rise between frames
                        // fails.
                        check(visibility <= previous + .0001f, $"Death fade never reverses: {type}/{fps}/{i}"); previous = visibility;
                        // Only partly faded frames are checked, where a wrong fade value would be
                        // visible.
                        if (visibility>0f && visibility<.7f)
                        {
                            // Only the first fading renderer is sampled, and its block value must
                            // match visibility within 0.001.
                            if (fades.Length>0) { var block=new MaterialPropertyBlock(); fades[0].GetPropertyBlock(block); check(Mathf.Abs(block.GetFloat("_OcclusionFade")-visibility)<.001f,"Fade reaches production renderer property block"); }
                            else check(Vector3.Distance(model.localScale,originalModelScale*visibility)<.001f && model.GetComponentsInChildren<Renderer>().Any(r=>r.enabled),"Opaque production model contracts smoothly without mid-death hide");
                            // The captured flag limits the pause and screenshot to the first
                            // mid-fade frame of the 60 fps pass, once per archetype.
                            if (fps==60 && !captured)
                            {
                                captured=true; Time.timeScale=0f; Vector3 frozen=model.localPosition;
                                // Four frames pass at zero time scale; visibility and model
                                // position must be exactly as they were before the pause.
                                for(int pause=0;pause<4;pause++) yield return new WaitForEndOfFrame();
                                check(visual.DevelopmentDeathVisibility==visibility && model.localPosition==frozen,"Pause freezes death handoff and fade");
                                Texture2D texture = ScreenCapture.CaptureScreenshotAsTexture();
                                // The file name depends only on the archetype, so each run writes
                                // one image per archetype; the texture is destroyed after
                                // encoding.
                                File.WriteAllBytes(Path.Combine(DevelopmentStorageScope.PersistentPath,"Enemy-death-"+type+".png"),texture.EncodeToPNG()); UnityEngine.Object.Destroy(texture);
                                Time.timeScale=1f;
                            }
                        }
                        // Fires 0.25 s into the death, for example at frame 15 at 60 fps, while
                        // the fade is still running.
                        if (i==fps/4) visual.PlayDeath(Vector3.forward,visual.SurfaceType,5f); // Duplicate defeat must not restart presentation.
                    }
                    // deathPoseSeen accumulates across every sampled frame, so the Death state
                    // only has to appear once.
                    check(deathPoseSeen && visual.DevelopmentDeathDuration==duration,"Death clip plays and duplicate death cannot restart timeline");
                    // previous holds the last sampled visibility, which must be exactly 0 once the
                    // margin has passed.
                    check(!visual.DevelopmentDeathModelActive && !visual.DevelopmentDeathShadowActive && previous==0f,"Model and contact shadow finish before delayed despawn: "+type+"/"+fps);
                    // Late cancelled actions and duplicate directional hits cannot resurrect presentation or move the frozen model.
                    Vector3 finalPosition = model.localPosition;
                    visual.PlayAttack(0f, 0f, 0f);
                    visual.PlaySkill(0f, 0f, 0f);
                    visual.PlayDirectionalHit(Vector3.forward, 1f, true);
                    visual.SetMoving(true);
                    visual.OnAuthoredAttackContact();
                    visual.OnAuthoredSkillRelease();
                    // fps / 4 frames gives the late calls 0.25 s to take effect before the check.
                    for (int i = 0; i < fps / 4; i++) yield return new WaitForEndOfFrame();
                    check(!visual.DevelopmentDeathModelActive && visual.DevelopmentHitFlash == 0f && model.localPosition == finalPosition && visual.AuthoredAttackContactEvents == contacts && visual.AuthoredSkillReleaseEvents == releases, "Late actions cannot revive model, hit flash or release effects: " + type + "/" + fps);
                    // Destroy takes effect at the end of the frame, so one frame is yielded before
                    // the next pass spawns another subject.
                    UnityEngine.Object.Destroy(subject); subject = null; yield return null;
                }
            }
            finally { if(subject!=null) UnityEngine.Object.Destroy(subject); Time.captureDeltaTime=delta; Time.timeScale=scale; }
        }

    }
}
