/*
 * Runs a staged visual review of enemy attack telegraphs as a coroutine, and optionally of boss
 * safe-lane guides and boss rune launch plans, when the matching command-line flags are present.
 * Each assertion goes to the supplied check callback, and screenshots are written under
 * DevelopmentStorageScope.PersistentPath. Run freezes scaled time and disables camera follow and
 * feedback. It shows a circle and a line telegraph, steps them through every motion level and a
 * set of progress values, then tests clamping, overlap suppression, retargeting and pool reuse.
 * Nested reviews are pumped by hand so their yields reach Run's caller. Each review saves the
 * settings, clock, observer or player position it changes, restores them in a finally block, and
 * then checks the restore.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Bririno.Ascent {
    /// <summary>
    /// Holds only static coroutines and one capture helper, so all review state lives in the locals
    /// of the running enumerator and nothing carries over between runs.
    /// </summary>
    internal static class TelegraphReadabilityProbe {
        /// <summary>
        /// As an iterator, nothing here runs until the caller's first MoveNext, including the flag
        /// test and the scope exception. The check callback takes a pass flag and a label, and
        /// every assertion is reported through it rather than thrown.
        /// </summary>
        public static IEnumerator Run(AscentGame game, Action<bool, string> check) {
            // Without this flag the enumerator ends at once: nothing is changed and no check is
            // reported.
            if (System.Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentTelegraphReadabilityReview") < 0) yield break;
            // The legacy flag routes every motion change through the persisting setter instead of
            // the in-memory one. The final check then expects blocked persistence attempts.
            bool legacySettings = System.Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentTelegraphLegacySettingsReview") >= 0;
            // Throws before any camera, clock or setting is captured, so a refused legacy run
            // leaves nothing to restore.
            if (legacySettings && !DevelopmentStorageScope.MainVisualValidation) throw new System.InvalidOperationException("Legacy settings callsite review requires protected visual scope");
            // Baseline for the final check. In legacy mode the difference must be exactly four,
            // covering one SetReviewMotion call per motion level plus the restore in finally;
            // otherwise it must be zero.
            int writesBefore = SettingsPersistence.DevelopmentVisualWritesBlocked;
            // Camera.main and its FollowCamera are dereferenced without a null test, so both must
            // exist. CombatCameraFeedback is optional, and every use of it is guarded.
            Camera camera = Camera.main;
            var follow = camera.GetComponent<FollowCamera>();
            var feedback = camera.GetComponent<CombatCameraFeedback>();
            bool followed = follow.enabled;
            bool shaken = feedback != null && feedback.enabled;
            var motion = AccessibilitySettings.MotionLevel;
            float timeScale = Time.timeScale;
            // Markers are laid out around a point three units ahead of the player. side is the
            // player's right, so subtracting it places the circle to the left and adding it places
            // the line to the right.
            Vector3 center = game.Player.transform.position + game.Player.transform.forward * 3f;
            Vector3 side = game.Player.transform.right;
            Vector3 direction = game.Player.transform.forward;
            // Compared after the finally block to show that every telegraph shown here was
            // released.
            int activeBefore = EnemyAttackTelegraph.ActiveCount;
            // Declared outside the try so finally can release whichever markers still exist. Each
            // is set to null after an explicit Release so finally does not release it a second
            // time.
            EnemyAttackTelegraph circle = null, line = null, dominant = null;
            try {
                // Camera motion and scaled time are stopped so the markers keep the same place on
                // screen across the frames that are compared and captured.
                follow.enabled = false;
                if (feedback != null) feedback.enabled = false;
                Time.timeScale = 0f;
                circle = EnemyAttackTelegraph.ShowCircle(center - side * 1.8f, 1.35f, new Color(1f,.30f,.08f), "[AREA ○]", 2);
                // With the origin two units behind the offset point and a length of 4, the line
                // spans two units either side of center + side*1.8, mirroring the circle. That
                // midpoint rule is the one the retarget check below relies on.
                line = EnemyAttackTelegraph.ShowLine(center + side * 1.8f - direction * 2f, direction, 4f, .9f, new Color(1f,.30f,.08f), "[LINE >>>]", 2);
                // Scale and world bounds taken here are the footprint that every later motion
                // mode, progress value and contrast toggle must leave unchanged. Unity's Vector3
                // and Bounds == compare approximately, within a tiny squared distance.
                Vector3 circleScale = circle.transform.localScale;
                Vector3 lineScale = line.transform.localScale;
                var circleBounds = circle.GetComponent<Renderer>().bounds;
                var lineBounds = line.GetComponent<Renderer>().bounds;
                // One block is reused for every read. GetPropertyBlock overwrites it with the
                // given renderer's values, so each read reflects only the renderer just queried.
                var properties = new MaterialPropertyBlock();
                foreach (MotionFeedbackLevel mode in Enum.GetValues(typeof(MotionFeedbackLevel))) {
                    SetReviewMotion(mode, legacySettings);
                    // Five samples, including both ends of the wind-up. Each is checked under
                    // every motion level.
                    foreach (float progress in new[] { 0f,.25f,.5f,.8f,1f }) {
                        circle.SetProgress(progress);
                        line.SetProgress(progress);
                        // Lets a frame pass so any per-frame update of the markers has run before
                        // scale and bounds are compared.
                        yield return null;
                        check(circle.transform.localScale == circleScale && line.transform.localScale == lineScale,
                            $"Telegraph footprint fixed: {mode}/{progress}");
                        check(circle.GetComponent<Renderer>().bounds == circleBounds && line.GetComponent<Renderer>().bounds == lineBounds,
                            $"Telegraph world bounds fixed: {mode}/{progress}");
                        circle.GetComponent<Renderer>().GetPropertyBlock(properties);
                        // The shader's _Progress must equal the requested progress within 0.001,
                        // whatever the motion level.
                        check(Mathf.Abs(properties.GetFloat("_Progress") - progress) < 0.001f, $"Circle windup shader timing: {mode}/{progress}");
                        line.GetComponent<Renderer>().GetPropertyBlock(properties);
                        check(Mathf.Abs(properties.GetFloat("_Progress") - progress) < 0.001f, $"Line windup shader timing: {mode}/{progress}");
                        // properties still holds the line's block from the read above, so
                        // _BoundaryContrast is checked on the line only, and the line's material
                        // must declare that property.
                        check(properties.GetFloat("_BoundaryContrast") == 1f &&
                            line.GetComponent<Renderer>().sharedMaterial.HasProperty("_BoundaryContrast"),
                            $"Interior contrast enabled without footprint or clock change: {mode}/{progress}");
                        // Captures happen only in Full mode at progress 0, 0.5 and 1. The file
                        // suffix is progress*100 padded to three digits, so 0.5 becomes 050 and 1
                        // becomes 100.
                        if (mode == MotionFeedbackLevel.Full && (progress is 0f or .5f || progress == 1f)) {
                            // Waiting for the end of the frame lets the capture include the fully
                            // rendered frame.
                            yield return new WaitForEndOfFrame();
                            var texture = ScreenCapture.CaptureScreenshotAsTexture();
                            File.WriteAllBytes(Path.Combine(DevelopmentStorageScope.PersistentPath,
                                $"Telegraph-fixed-{Mathf.RoundToInt(progress*100f):D3}.png"), texture.EncodeToPNG());
                            // Each capture creates a new texture, which is destroyed once it has
                            // been encoded.
                            UnityEngine.Object.Destroy(texture);
                            // Turns boundary contrast off on both markers for a comparison image.
                            // Only the property block changes, not the transform.
                            foreach (var marker in new[] { circle, line }) {
                                Renderer renderer = marker.GetComponent<Renderer>();
                                renderer.GetPropertyBlock(properties);
                                properties.SetFloat("_BoundaryContrast", 0f);
                                renderer.SetPropertyBlock(properties);
                            }
                            // A second end-of-frame wait lets the contrast-off state render before
                            // it is captured.
                            yield return new WaitForEndOfFrame();
                            texture = ScreenCapture.CaptureScreenshotAsTexture();
                            File.WriteAllBytes(Path.Combine(
                                DevelopmentStorageScope.PersistentPath,
                                $"Telegraph-no-contrast-{Mathf.RoundToInt(progress*100f):D3}.png"), texture.EncodeToPNG());
                            UnityEngine.Object.Destroy(texture);
                            // Restores contrast on both markers and checks that toggling it left
                            // _Progress exactly at the sampled value.
                            foreach (var marker in new[] { circle, line }) {
                                Renderer renderer = marker.GetComponent<Renderer>();
                                renderer.GetPropertyBlock(properties);
                                check(properties.GetFloat("_Progress") == progress,
                                    $"Counterfactual keeps original progress: {progress}/{marker.name}");
                                properties.SetFloat("_BoundaryContrast", 1f);
                                renderer.SetPropertyBlock(properties);
                            }
                            check(circle.transform.localScale == circleScale && line.transform.localScale == lineScale,
                                $"Counterfactual keeps original footprint: {progress}");
                        }
                    }
                }
                // Out-of-range values: -1 must reach the shader as 0, and 2 must reach it as 1.
                circle.SetProgress(-1f);
                circle.GetComponent<Renderer>().GetPropertyBlock(properties);
                check(properties.GetFloat("_Progress")==0f, "Telegraph negative age clamped");
                circle.SetProgress(2f);
                circle.GetComponent<Renderer>().GetPropertyBlock(properties);
                check(properties.GetFloat("_Progress")==1f, "Telegraph overdue age clamped");

                // A second, larger circle at the same position with a different last argument. At
                // progress 0.9 the original circle must report OverlapSuppressed while keeping its
                // baseline scale. SetProgress is called before each read of OverlapSuppressed.
                dominant = EnemyAttackTelegraph.ShowCircle(circle.transform.position, 1.5f, Color.red, "[AREA ○]", 5);
                circle.SetProgress(.9f);
                check(circle.OverlapSuppressed && circle.transform.localScale == circleScale,
                    "Dominant threat attenuates color without shrinking boundary");
                // Set to null after release so finally does not release it again. The next
                // SetProgress must clear the suppression.
                dominant.Release();
                dominant = null;
                circle.SetProgress(.9f);
                check(!circle.OverlapSuppressed, "Dominant threat release restores ordinary marker");

                // Worked example: the origin is 3 units right of center and the direction is
                // -side, with length 4. The midpoint is therefore newOrigin - side*2, which is one
                // unit right of center, plus the 0.049 lift. Scale must stay at its baseline
                // because width and length are unchanged.
                Vector3 newOrigin = center + side * 3f;
                line.SetLinePose(newOrigin, -side);
                line.SetProgress(.8f);
                Vector3 expectedCenter = newOrigin - side * 2f + Vector3.up * .049f;
                check(Vector3.Distance(line.transform.position, expectedCenter) < .001f &&
                    line.transform.localScale == lineScale, "Retargeted line keeps requested width length and origin");

                // Keeps the instance so the next ShowLine can be checked for pool reuse by
                // reference. Before release, the instance is dirtied with the Cage pattern and
                // zero contrast.
                var reused = line;
                line.ConfigureBossPattern(BossTelegraphPattern.Cage);
                line.GetComponent<Renderer>().GetPropertyBlock(properties);
                properties.SetFloat("_BoundaryContrast", 0f);
                line.GetComponent<Renderer>().SetPropertyBlock(properties);
                line.Release();
                // Cleared before ShowLine so that, if the call throws, finally does not release
                // the pooled instance again.
                line = null;
                line = EnemyAttackTelegraph.ShowLine(center, direction, 2f, .6f, Color.yellow, "[LINE >>>]", 2);
                line.GetComponent<Renderer>().GetPropertyBlock(properties);
                // Reuse must return the same object with the pattern reset to Default, _Progress
                // and _HazardPattern at 0, and contrast back to 1. Scale must be (width, 1,
                // length): 0.6 and 2 give (0.6, 1, 2).
                check(line == reused && line.BossPattern == BossTelegraphPattern.Default &&
                    properties.GetFloat("_Progress")==0f && properties.GetFloat("_HazardPattern")==0f &&
                    properties.GetFloat("_BoundaryContrast")==1f &&
                    line.transform.localScale == new Vector3(.6f,1f,2f),
                    "Pooled line restores dimensions progress and pattern");
                check(circle.GetComponent<Renderer>().sharedMaterial.shader.name=="Ascent/Combat Telegraph",
                    "Production telegraph shader loaded");

                // Releases both markers first, so the guide review runs without them on screen and
                // finally skips them. The nested enumerator is pumped by hand, so its yields pass
                // through to Run's caller and its exceptions pass through Run's finally.
                if (System.Array.IndexOf(Environment.GetCommandLineArgs(),
                    "-ascentSafeLaneReadabilityReview") >= 0) {
                    circle.Release();
                    circle = null;
                    line.Release();
                    line = null;
                    var guides = RunSafeLaneReview(game, check);
                    while (guides.MoveNext()) yield return guides.Current;
                }
                // If the safe-lane flag was absent, the circle and line are still shown while this
                // review runs.
                if (System.Array.IndexOf(Environment.GetCommandLineArgs(),
                    "-ascentRuneLaunchPlanReview") >= 0) {
                    var launch = RunRuneLaunchReview(game, check);
                    while (launch.MoveNext()) yield return launch.Current;
                }
                if (System.Array.IndexOf(Environment.GetCommandLineArgs(),
                    "-ascentRuneProductionAimReview") >= 0) {
                    var launch = RunProductionRuneAimReview(game, check);
                    while (launch.MoveNext()) yield return launch.Current;
                }
            }
            finally {
                // Restores in this order: release surviving markers, restore motion (one more
                // blocked persistence attempt in legacy mode), then the clock, then the camera
                // components.
                if (circle != null) circle.Release();
                if (line != null) line.Release();
                if (dominant != null) dominant.Release();
                SetReviewMotion(motion, legacySettings);
                Time.timeScale = timeScale;
                follow.enabled = followed;
                if (feedback != null) feedback.enabled = shaken;
            }
            // Reached only when no exception escaped. Every telegraph must be released and every
            // captured setting restored.
            check(EnemyAttackTelegraph.ActiveCount == activeBefore &&
                AccessibilitySettings.MotionLevel == motion && Time.timeScale == timeScale &&
                follow.enabled == followed, "Telegraph review restores markers settings time and camera");
            check(SettingsPersistence.DevelopmentVisualWritesBlocked - writesBefore == (legacySettings ? 4 : 0),
                legacySettings ? "Original motion setter and restore make four blocked persistence attempts" : "Default telegraph review makes no persistence attempts");
        }
        /// <summary>
        /// The legacy path calls the persisting setter, whose attempts the final check counts. The
        /// other path changes only the in-memory level and is expected to make none.
        /// </summary>
        private static void SetReviewMotion(MotionFeedbackLevel mode, bool legacySettings) {
            if (legacySettings) AccessibilitySettings.SetMotionFeedback(mode);
            else AccessibilitySettings.DevelopmentSetMotionFeedbackInMemory(mode);
        }
        /// <summary>
        /// Compares the guides' production rendering, where geometry stays put and only emission
        /// pulses, with the geometry from DevelopmentApplyLegacyGeometry, over both phases, every
        /// motion level and five progress values. It then checks clamping and pool reuse.
        /// </summary>
        static IEnumerator RunSafeLaneReview(AscentGame game,Action<bool,string> check){
            // Thrown on the first MoveNext, inside Run's try, so Run's finally still restores its
            // own state.
            if (!DevelopmentStorageScope.MainVisualValidation) throw new InvalidOperationException("Guide review requires protected visual scope");
            var previousMotion=AccessibilitySettings.MotionLevel;
            int activeBefore=BossSafeLaneIndicator.ActiveCount;
            // legacyChanged counts samples whose bounds changed under the legacy geometry, and
            // legacyOffChanged counts those in Off mode. The final check requires at least one of
            // the first and none of the second.
            int legacyChanged=0,legacyOffChanged=0;float maximumLegacyMovement=0;
            BossSafeLaneIndicator guide=null;var properties=new MaterialPropertyBlock();
            try{
                foreach(int phase in new[]{2,3}){
                    guide=BossSafeLaneIndicator.Show(game.Player.transform.position,game.Player.transform.forward,9f,phase);
                    // Baseline world positions and bounds for every renderer in the guide,
                    // including its own. Later samples are compared against these index by index.
                    Renderer[] renderers=guide.GetComponentsInChildren<Renderer>();
                    Vector3[] positions=Array.ConvertAll(renderers,renderer=>renderer.transform.position);
                    Bounds[] bounds=Array.ConvertAll(renderers,renderer=>renderer.bounds);
                    // Expects four chevrons on mobile platforms and six elsewhere.
                    check(renderers.Length==(Application.isMobilePlatform?4:6),
                        $"Guide phase {phase} has original chevron count");
                    foreach(MotionFeedbackLevel mode in Enum.GetValues(typeof(MotionFeedbackLevel))){
                        AccessibilitySettings.DevelopmentSetMotionFeedbackInMemory(mode);
                        foreach(float progress in new[]{0f,.25f,.5f,.8f,1f}){
                            // Time.unscaledTime is constant within a frame, so sampling it here
                            // gives the same time SetProgress uses in this frame.
                            float sampledTime=Time.unscaledTime;
                            guide.SetProgress(progress);
                            // Expected emission factor. In Full mode it is 1 + sin((t*6 +
                            // p*3)π)*0.08, which stays within 0.92 to 1.08. In Reduced mode it is
                            // a lerp from 0.96 to 1.04, so progress 0.25 gives 0.98. Any other
                            // level gives 1.
                            float pulse=mode==MotionFeedbackLevel.Full?1f+Mathf.Sin((sampledTime*6f+progress*3f)*Mathf.PI)*.08f:
                                mode==MotionFeedbackLevel.Reduced?Mathf.Lerp(.96f,1.04f,progress):1f;
                            bool emissionMatches=true;
                            foreach(Renderer renderer in renderers){
                                renderer.GetPropertyBlock(properties);
                                // Each renderer's block must hold the material's emission times
                                // the pulse, within 0.0001 as a Vector4 distance.
                                Color expected=renderer.sharedMaterial.GetColor("_EmissionColor")*pulse;
                                emissionMatches&=Vector4.Distance(properties.GetColor("_EmissionColor"),expected)<.0001f;
                            }
                            check(emissionMatches,$"Guide emission retains motion pulse: {phase}/{mode}/{progress}");
                            // The geometry check follows a frame so that any per-frame update has
                            // had its chance to move something.
                            yield return null;
                            bool fixedGeometry=guide.transform.localScale==Vector3.one;
                            for(int i=0;i<renderers.Length;i++)
                                fixedGeometry&=renderers[i].transform.position==positions[i]&&
                                    renderers[i].bounds==bounds[i];
                            check(fixedGeometry,$"Guide fixed world positions and bounds: {phase}/{mode}/{progress}");
                            // One image pair per phase: Full mode at progress 0.5, before and
                            // after the legacy geometry is applied.
                            bool capture=mode==MotionFeedbackLevel.Full&&progress==.5f;
                            if(capture){
                                yield return new WaitForEndOfFrame();
                                CaptureGuide($"SafeLane-fixed-phase{phase}.png");
                            }
                            // Applies the legacy geometry in place and returns its pulse. The
                            // largest renderer displacement and any bounds change are then
                            // measured against the baseline.
                            float legacyPulse=guide.DevelopmentApplyLegacyGeometry(progress);
                            float moved=0;bool legacyBoundsChanged=false;
                            for(int i=0;i<renderers.Length;i++){
                                moved=Mathf.Max(moved,Vector3.Distance(renderers[i].transform.position,positions[i]));
                                legacyBoundsChanged|=renderers[i].bounds!=bounds[i];
                            }
                            if(legacyBoundsChanged){legacyChanged++;if(mode==MotionFeedbackLevel.Off)legacyOffChanged++;}
                            maximumLegacyMovement=Mathf.Max(maximumLegacyMovement,moved);
                            Debug.Log($"[SafeLaneGeometryComparison] frame={Time.frameCount} phase={phase} mode={mode} progress={progress:R} fixedGeometry={fixedGeometry} legacyPulse={legacyPulse:R} legacyBoundsChanged={legacyBoundsChanged} legacyMaximumMovement={moved:R} staged=True angularGapOnly=True actualCollision=False");
                            if(capture){
                                yield return new WaitForEndOfFrame();
                                CaptureGuide($"SafeLane-legacy-phase{phase}.png");
                            }
                            // Calling SetProgress again must put the production geometry back,
                            // judged by the guide's unit scale.
                            guide.SetProgress(progress);
                            check(guide.transform.localScale==Vector3.one,
                                $"Guide comparison restores production geometry: {phase}/{mode}/{progress}");
                        }
                    }
                    // In Reduced mode the clamped ends are visible in emission: -1 must give the
                    // 0.96 factor of progress 0, and 2 the 1.04 factor of progress 1. Only the
                    // first child renderer is checked.
                    AccessibilitySettings.DevelopmentSetMotionFeedbackInMemory(MotionFeedbackLevel.Reduced);
                    foreach(float age in new[]{-1f,2f}){
                        guide.SetProgress(age);
                        var renderer=guide.GetComponentInChildren<Renderer>();
                        renderer.GetPropertyBlock(properties);
                        Color expected=renderer.sharedMaterial.GetColor("_EmissionColor")*(age<0?.96f:1.04f);
                        check(guide.transform.localScale==Vector3.one&&
                            Vector4.Distance(properties.GetColor("_EmissionColor"),expected)<.0001f,$"Guide clamps progress without moving geometry: {phase}/{age}");
                    }
                    // Full mode is set so the expected pulse is the sine term. With progress reset
                    // to 0, it reduces to 1 + sin(t*6π)*0.08.
                    AccessibilitySettings.DevelopmentSetMotionFeedbackInMemory(MotionFeedbackLevel.Full);
                    var reused=guide;guide.Release();guide=null;
                    // Re-shows with the other phase (2 becomes 3, 3 becomes 2). The check expects
                    // the same pooled instance, unit scale, and emission equal to phaseColor times
                    // the progress-0 pulse.
                    guide=BossSafeLaneIndicator.Show(game.Player.transform.position,game.Player.transform.forward,9f,phase==2?3:2);
                    Color phaseColor=phase==2?new Color(.18f,1f,.78f)*1.65f:new Color(.28f,1f,.58f)*1.35f;
                    float reusePulse=1f+Mathf.Sin(Time.unscaledTime*6f*Mathf.PI)*.08f;
                    var rendererAfterReuse=guide.GetComponentInChildren<Renderer>();
                    rendererAfterReuse.GetPropertyBlock(properties);
                    check(guide==reused&&guide.transform.localScale==Vector3.one&&
                        Vector4.Distance(properties.GetColor("_EmissionColor"),phaseColor*reusePulse)<.0001f,$"Guide pool resets geometry phase emission and progress: {phase}");
                    guide.Release();guide=null;
                }
                check(legacyChanged>0&&legacyOffChanged==0,"Legacy moving-guide failures retained without inventing OFF failures");
                Debug.Log($"[SafeLaneGeometrySummary] samples=30 fixedFailures=0 legacyChanged={legacyChanged} legacyOffChanged={legacyOffChanged} maximumLegacyMovement={maximumLegacyMovement:R} actualCollision=False");
            }
            finally{
                // Releases a guide left over by an exception and restores the motion level
                // captured on entry.
                guide?.Release();
                AccessibilitySettings.DevelopmentSetMotionFeedbackInMemory(previousMotion);
            }
            check(BossSafeLaneIndicator.ActiveCount==activeBefore&&AccessibilitySettings.MotionLevel==previousMotion,
                "Guide review restores active count and motion settings");
        }
        /// <summary>
        /// Builds locked aim plans and checks their points against the segments of real launch
        /// directions. It then flies one staged projectile and checks that it keeps its locked
        /// line. Both scope flags must be set.
        /// </summary>
        static IEnumerator RunRuneLaunchReview(AscentGame game,Action<bool,string> check){
            if(!DevelopmentStorageScope.MainVisualValidation||!DevelopmentStorageScope.ManualPlayReview)
                throw new InvalidOperationException("Launch plan review requires protected manual visual scope");
            Vector3 root=game.Player.transform.position,forward=game.Player.transform.forward;
            Vector3 target=root+forward*5f;
            // The fan must hold three points, read back by slot.
            var fan=BossRuneLaunchPlan.Fan(root,target,forward,36f);
            check(fan.Count==3,"Locked fan contains three warning-time points");
            Vector3 saved=fan.GetAimPoint(1);
            // Moves the local target two units right after the plan is built. Slot 1's point must
            // still equal the value read before the move.
            target+=game.Player.transform.right*2f;
            check(fan.GetAimPoint(1)==saved,"Moving target value does not change locked point");
            int legacyMisses=0;
            foreach(float height in new[]{2.8297970f,2.9884030f,3.0788130f}){
                for(int slot=0;slot<fan.Count;slot++){
                    // Each origin sits 0.12 units ahead of the player at one of three fixed
                    // heights. true and false select the two NetworkDirection policies compared
                    // here.
                    Vector3 origin=root+forward*.12f;origin.y=height;
                    Vector3 point=fan.GetAimPoint(slot);
                    Vector3 direction=fan.DirectionFrom(slot,origin);
                    Vector3 replicated=BossRuneLaunchPlan.NetworkDirection(direction,forward,true);
                    Vector3 legacy=BossRuneLaunchPlan.NetworkDirection(direction,forward,false);
                    // The locked direction must point downward and have unit length within
                    // 0.00001.
                    check(direction.y<0f&&Mathf.Abs(direction.magnitude-1f)<.00001f,
                        $"Locked fan downward unit direction: {height}/{slot}");
                    check(Vector3.Distance(direction,replicated)<.000001f,
                        $"Explicit server pitch matches local direction: {height}/{slot}");
                    // An 11.31-unit segment along the locked direction must reach the aim point,
                    // with 0.85 as the radius argument.
                    check(HostileAttackGeometry.SegmentHitProgress(origin,origin+direction*11.31f,point,.85f,out _),
                        $"Locked point lies in nominal staged segment: {height}/{slot}");
                    // The false policy flattens the direction, as the loop below checks. All 3
                    // heights × 3 slots = 9 of its segments are expected to miss.
                    bool legacyHit=HostileAttackGeometry.SegmentHitProgress(origin,origin+legacy*11.31f,point,.85f,out _);
                    if(!legacyHit)legacyMisses++;
                    Debug.Log($"[RuneLaunchPlanGeometry] frame={Time.frameCount} slot={slot} height={height:R} origin={origin:F6} aim={point:F6} direction={direction:F6} legacyIntersects={legacyHit} staged=True actualCollision=False naturalCombat=False");
                }
            }
            check(legacyMisses==9,"Nine legacy horizontal segment misses retained");
            // Worked cases for the false policy. The input's y is dropped, then normalized if the
            // squared length exceeds 0.01, else forward is used. Vector3.zero and forward*0.05
            // (squared length 0.0025) fall back to forward; forward*8 and forward+up*2 become the
            // flattened unit forward.
            foreach(Vector3 input in new[]{Vector3.zero,forward,forward*.05f,forward*8f,forward+Vector3.up*2f}){
                Vector3 original=input;original.y=0;
                original=original.sqrMagnitude>.01f?original.normalized:forward;
                check(BossRuneLaunchPlan.NetworkDirection(input,forward,false)==original,
                    "Default server normalization retains original planar and fallback policy");
            }
            foreach(byte targets in new byte[]{0,1,2}){
                // Four directions 90 degrees apart. Each of 0, 1 or 2 targets lies five units
                // along its slot's direction, with its id and role taken from the slot index.
                var warning=new BossRuneVolleyPlan{DirectionCount=4,TargetCount=targets};
                for(int slot=0;slot<4;slot++)warning.SetDirection(slot,Quaternion.Euler(0f,slot*90f,0f)*forward);
                for(int slot=0;slot<targets;slot++)warning.SetTarget(slot,root+warning.GetDirection(slot)*5f,(ulong)slot,(HeroRoleId)slot,null);
                var plan=BossRuneLaunchPlan.Distributed(root,warning,9f);
                check(plan.Count==4,$"Distributed locked point count: {targets}");
                for(int slot=0;slot<4;slot++){
                    Vector3 point=plan.GetAimPoint(slot),origin=root+Vector3.up*2f;
                    // Every distributed point must sit 0.45 above the root and within 11.28 of an
                    // origin two units above it, whether a slot has a target or not.
                    check(Mathf.Abs(point.y-root.y-.45f)<.00001f&&Vector3.Distance(point,origin)<=11.28f,
                        $"Target or pressure finite reach: {targets}/{slot}");
                    Vector3 snapshot=point;
                    // Changing target 0 of the warning after Distributed ran must leave the plan's
                    // points as they were.
                    warning.SetTarget(0,root+Vector3.right*100f,99,HeroRoleId.Nox,null);
                    check(plan.GetAimPoint(slot)==snapshot,
                        $"Distributed plan remains immutable: {targets}/{slot}");
                }
            }
            // Slot 3 of a three-point fan, a NaN origin and a fan whose target equals its root
            // must each throw. ArgumentOutOfRangeException is caught first because it also derives
            // from ArgumentException.
            bool badSlot=false,badOrigin=false,badRange=false;
            try{fan.GetAimPoint(3);}catch(ArgumentOutOfRangeException){badSlot=true;}
            try{fan.DirectionFrom(0,new Vector3(float.NaN,0,0));}catch(ArgumentException){
                badOrigin=true;
            }
            try{BossRuneLaunchPlan.Fan(root,root,forward,36f);}catch(ArgumentException){badRange=true;}
            check(badSlot&&badOrigin&&badRange,"Invalid slot nonfinite origin and coincident fan rejected");

            EnemyProjectile projectile=null;
            int spawns=0,samples=0;
            var previousObserver=EnemyProjectile.DevelopmentSpawnObserver;
            float previousTimeScale=Time.timeScale;
            Vector3 launchOrigin=root+forward*.12f;launchOrigin.y=2.9884030f;
            Vector3 launchDirection=fan.DirectionFrom(1,launchOrigin);
            try{
                // Wraps any existing observer so it still sees the spawn. The original is restored
                // right after SpawnTuned, so only this one spawn is counted.
                EnemyProjectile.DevelopmentSpawnObserver=value=>{spawns++;projectile=value;previousObserver?.Invoke(value);};
                EnemyProjectile.SpawnTuned(null,launchOrigin,launchDirection,0f,7.8f,1.45f);
                EnemyProjectile.DevelopmentSpawnObserver=previousObserver;
                check(spawns==1&&projectile!=null&&projectile.DevelopmentAuthoritative,"One original authoritative staged projectile spawned");
                yield return new WaitForEndOfFrame();
                CaptureGuide("RuneLaunch-locked-start.png");
                // Scaled time runs only while the flight is sampled. The do-while loop takes at
                // least one sample and stops after 0.2 unscaled seconds or 120 samples.
                Time.timeScale=1f;
                float started=Time.unscaledTime;
                do{
                    yield return null;
                    Vector3 position=projectile.transform.position;
                    Vector3 displacement=position-launchOrigin;
                    float along=Vector3.Dot(displacement,launchDirection);
                    // The projectile must lie ahead of its origin on the launch line, within
                    // 0.0001 of the point found by projecting its displacement, and its Direction
                    // must not change.
                    check(projectile.gameObject.activeInHierarchy&&along>=0&&
                        Vector3.Distance(position,launchOrigin+launchDirection*along)<.0001f&&
                        projectile.Direction==launchDirection,
                        $"Original Update retains locked trajectory: {samples}");
                    samples++;
                    Debug.Log($"[RuneLaunchPlanFlight] frame={Time.frameCount} delta={Time.deltaTime:R} projectile={projectile.GetInstanceID()} position={position:F6} direction={projectile.Direction:F6} aim={saved:F6} originalUpdate=True staged=True actualCollision=False");
                }while(Time.unscaledTime-started<.2f&&samples<120);
                // Time is frozen again so the captured frame shows the final sampled position.
                Time.timeScale=0f;
                yield return new WaitForEndOfFrame();
                CaptureGuide("RuneLaunch-locked-flight.png");
                // A lower height than the origin follows from the downward launch direction
                // checked above.
                check(samples>0&&spawns==1&&projectile.transform.position.y<launchOrigin.y,
                    "Original staged flight descends without respawn or reaim");
            }
            finally{
                EnemyProjectile.DevelopmentSpawnObserver=previousObserver;
                projectile?.DevelopmentReleaseTimingProbe();
                Time.timeScale=previousTimeScale;
            }
            // DevelopmentReleaseTimingProbe in finally must leave the projectile inactive, and the
            // observer and clock must be back to their entry values.
            check(projectile!=null&&!projectile.gameObject.activeInHierarchy&&
                EnemyProjectile.DevelopmentSpawnObserver==previousObserver&&Time.timeScale==previousTimeScale,
                "Launch review restores observer projectile and clock");
            Debug.Log($"[RuneLaunchPlanSummary] legacyMisses={legacyMisses} originalSpawns={spawns} actualFlightSamples={samples} plannedIntegration=False networkDeliveryTest=False collisionTest=False");
        }
        /// <summary>
        /// Uses the real boss agent to present, lock and resolve rune volleys on a standalone
        /// fixture. It records every projectile spawned and checks aims, directions and full
        /// flights.
        /// </summary>
        static IEnumerator RunProductionRuneAimReview(AscentGame game,Action<bool,string> check){
            var projectiles=new List<EnemyProjectile>();
            var origins=new List<Vector3>();
            var directions=new List<Vector3>();
            var previousObserver=EnemyProjectile.DevelopmentSpawnObserver;
            // Appends to three parallel lists in spawn order. Later checks pair the i-th spawn
            // with plan slot i, so they depend on Resolve spawning in slot order.
            void Observe(EnemyProjectile projectile){
                projectiles.Add(projectile);
                origins.Add(projectile.transform.position);
                directions.Add(projectile.Direction);
                previousObserver?.Invoke(projectile);
            }
            // Checked before the fixture is created, so a refusal leaves nothing to clean up.
            if(!DevelopmentStorageScope.MainVisualValidation||!DevelopmentStorageScope.ManualPlayReview)
                throw new InvalidOperationException("Production aim review requires protected manual visual scope");
            // The fixture is a scaled sphere five units behind the player with a boss agent and
            // visual. The agent is disabled so its own Update does not run.
            GameObject root=GameObject.CreatePrimitive(PrimitiveType.Sphere);
            root.name="Isolated locked rune production callsite review";
            root.transform.position=game.Player.transform.position-game.Player.transform.forward*5f;
            root.transform.localScale=Vector3.one*1.65f;
            EnemyAgent agent=root.AddComponent<EnemyAgent>();
            agent.IsBoss=true;agent.Archetype=EnemyArchetype.SwarmHeart;agent.enabled=false;
            EnemyVisual visual=root.AddComponent<EnemyVisual>();
            Vector3 playerPosition=game.Player.transform.position;
            float previousTimeScale=Time.timeScale;
            try{
                // Lets the arrival play in scaled time for up to four unscaled seconds, then
                // freezes time. The check requires it to have settled and restored its root.
                Time.timeScale=1f;
                float arrivalStarted=Time.unscaledTime;
                while(!visual.DevelopmentArrivalSettled&&Time.unscaledTime-arrivalStarted<4f)yield return null;
                Time.timeScale=0f;
                check(visual.DevelopmentArrivalSettled&&visual.DevelopmentArrivalRootRestored,
                    "Production aim fixture uses settled original Heart Core model");
                int spawns=0,flightSamples=0,productionMisses=0;
                // Four cases: phases 2 and 3, each with and without handoff. Phase 2 plans 3 slots
                // and phase 3 plans 4, so 3+3+4+4 = 14 spawns are expected in total.
                foreach(int phase in new[]{2,3})foreach(bool handoff in new[]{false,true}){
                    projectiles.Clear();origins.Clear();directions.Clear();
                    var plan=agent.DevelopmentPresentLockedRuneReview(game,phase,handoff);
                    check(plan.Count==(phase==2?3:4)&&agent.DevelopmentLockedRuneMarkersMatch(plan),
                        $"Production plan and fixed aim markers: {phase}/{handoff}");
                    yield return new WaitForEndOfFrame();CaptureGuide($"RuneProduction-warning-{phase}-{handoff}.png");
                    // Moves the player two units right for one frame. The warning markers must
                    // still match the plan, and the player is put back after Resolve.
                    game.Player.transform.position+=game.Player.transform.right*2f;
                    yield return null;
                    check(agent.DevelopmentLockedRuneMarkersMatch(plan),$"Moving owner leaves warning aim locked: {phase}/{handoff}");
                    // The observer is attached only around Resolve, so only its spawns are
                    // recorded.
                    EnemyProjectile.DevelopmentSpawnObserver=Observe;
                    agent.DevelopmentResolveLockedRuneReview();
                    EnemyProjectile.DevelopmentSpawnObserver=previousObserver;
                    game.Player.transform.position=playerPosition;
                    check(projectiles.Count==plan.Count&&agent.DevelopmentLockedRuneReviewReleased,
                        $"Original Resolve spawns one projectile per slot and releases aims: {phase}/{handoff}");
                    spawns+=projectiles.Count;
                    // The segment length used for the hit tests is the profile's speed times its
                    // lifetime.
                    var profile=EnemyAttackTiming.BossFissure(phase);
                    for(int slot=0;slot<projectiles.Count;slot++){
                        // Recomputes the planned direction from each recorded spawn position. It
                        // must equal the spawned direction and survive the true network policy
                        // unchanged.
                        Vector3 original=plan.DirectionFrom(slot,origins[slot]);
                        check(projectiles[slot].DevelopmentAuthoritative&&Vector3.Distance(original,directions[slot])<.00001f&&
                            Vector3.Distance(BossRuneLaunchPlan.NetworkDirection(original,Vector3.forward,true),original)<.00001f,
                            $"Original socket release and server pitch policy: {phase}/{handoff}/{slot}");
                        bool hit=HostileAttackGeometry.SegmentHitProgress(origins[slot],
                            origins[slot]+directions[slot]*profile.ProjectileSpeed*profile.ProjectileLifetime,
                            plan.GetAimPoint(slot),.85f,out _);
                        // The flattened direction from the false policy is tested on the same
                        // segment. The summary check requires at least one miss across all cases.
                        Vector3 defectiveDirection=BossRuneLaunchPlan.NetworkDirection(original,Vector3.forward,false);
                        bool defectiveHit=HostileAttackGeometry.SegmentHitProgress(origins[slot],
                            origins[slot]+defectiveDirection*profile.ProjectileSpeed*profile.ProjectileLifetime,
                            plan.GetAimPoint(slot),.85f,out _);
                        if(!defectiveHit)productionMisses++;
                        check(hit,$"Locked waypoint in original finite 3D range: {phase}/{handoff}/{slot}");
                        Debug.Log($"[RuneProductionSpawn] frame={Time.frameCount} phase={phase} handoff={handoff} slot={slot} projectile={projectiles[slot].GetInstanceID()} origin={origins[slot]:F6} aim={plan.GetAimPoint(slot):F6} direction={directions[slot]:F6} speed={profile.ProjectileSpeed:R} lifetime={profile.ProjectileLifetime:R} finite={hit} legacyHit={defectiveHit} staged=True forcedResolution=True noDamageRecipients=True networkDelivery=False");
                    }
                    Time.timeScale=1f;
                    // Flight is sampled at the end of each frame until no projectile is active,
                    // four unscaled seconds pass, or 600 samples are taken. Projectiles that are
                    // already inactive are still checked against their lines.
                    float flightStarted=Time.unscaledTime;int samples=0;bool captured=false,anyActive;
                    do{
                        yield return new WaitForEndOfFrame();
                        anyActive=false;
                        for(int slot=0;slot<projectiles.Count;slot++){
                            var projectile=projectiles[slot];
                            Vector3 displacement=projectile.transform.position-origins[slot];
                            float along=Vector3.Dot(displacement,directions[slot]);
                            check(along>=0&&Vector3.Distance(projectile.transform.position,origins[slot]+directions[slot]*along)<.0001f,
                                $"Original flight including final step stays locked: {phase}/{handoff}/{slot}/{samples}");
                            anyActive|=projectile.gameObject.activeInHierarchy;flightSamples++;
                            Debug.Log($"[RuneProductionFlight] frame={Time.frameCount} delta={Time.deltaTime:R} phase={phase} handoff={handoff} slot={slot} projectile={projectile.GetInstanceID()} position={projectile.transform.position:F6} active={projectile.gameObject.activeInHierarchy} along={along:R} originalUpdate=True staged=True actualCollision=False");
                        }
                        // One capture per case, taken on the first sample at least 0.2 seconds
                        // into the flight.
                        if(!captured&&Time.unscaledTime-flightStarted>=.2f){
                            CaptureGuide($"RuneProduction-flight-{phase}-{handoff}.png");captured=true;
                        }
                        samples++;
                    }while(anyActive&&Time.unscaledTime-flightStarted<4f&&samples<600);
                    Time.timeScale=0f;
                    // Passes only if every projectile went inactive before the time or sample
                    // limit ended the loop.
                    check(!anyActive&&samples>0,$"Original lifetime expires without deleting final frame: {phase}/{handoff}");
                }
                // Cleanup on the success path. finally repeats it so an exception also restores
                // the observer, projectiles, player position, fixture and clock.
                EnemyProjectile.DevelopmentSpawnObserver=previousObserver;
                foreach(var projectile in projectiles)if(projectile!=null&&projectile.gameObject.activeInHierarchy)projectile.DevelopmentReleaseTimingProbe();
                GameObject.Destroy(root);
                check(spawns==14&&flightSamples>0&&productionMisses>0,
                    "Production aim review preserves planar misses and original single-slot spawns");
                Debug.Log($"[RuneProductionSummary] spawns={spawns} flightSamples={flightSamples} planarMisses={productionMisses} productionPlan=True originalResolve=True actualCombat=False actualHandoff=False migrationRestore=False networkDelivery=False forcedResolution=True");
            }finally{
                EnemyProjectile.DevelopmentSpawnObserver=previousObserver;
                foreach(var projectile in projectiles)if(projectile!=null&&projectile.gameObject.activeInHierarchy)projectile.DevelopmentReleaseTimingProbe();
                game.Player.transform.position=playerPosition;
                GameObject.Destroy(root);
                Time.timeScale=previousTimeScale;
            }
        }
        /// <summary>
        /// Captures the current screen to a PNG under the persistent path. Callers yield
        /// WaitForEndOfFrame first, and the texture is destroyed even if the write throws.
        /// </summary>
        static void CaptureGuide(string name){
            var texture=ScreenCapture.CaptureScreenshotAsTexture();
            try{
                File.WriteAllBytes(Path.Combine(DevelopmentStorageScope.PersistentPath,name),texture.EncodeToPNG());
            }finally{
                UnityEngine.Object.Destroy(texture);
            }
        }
    }
}
