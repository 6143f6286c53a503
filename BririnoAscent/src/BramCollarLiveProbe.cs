/*
 * Plays a character through a scripted animation sequence and photographs and measures how the
 * collar piping mesh follows the animated body edge. Run reads command-line switches and turns
 * optional candidate garments on. It then advances one rendered frame per loop step, recording the
 * animator state each time. On capture frames it freezes the pose, bakes the skinned meshes, sends
 * distance checks to the check callback, and hands off to helper coroutines for extra camera
 * views. MeasureNeckGap, TraceBodyCollarVertices, TraceBodyCollarPixels and MarkCollarEdges read
 * baked meshes, and some also use SkinVertexWorld's manual skinning. The capture coroutines
 * restore camera and renderer state in finally blocks, and Run always writes report.json at the
 * end.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Bririno.Ascent
{
    /// <summary>
    /// Static entry point with no fields of its own beyond one constant index table. State lives in
    /// the locals of Run and is passed explicitly to each helper.
    /// </summary>
    public static class BramCollarLiveProbe
    {
        /// <summary>
        /// One row per simulated frame in Report.samples. state holds the short name for Move,
        /// Dash, Attack2 or Idle, and otherwise the animator state's shortNameHash as text.
        /// </summary>
        [Serializable]
        private class Sample
        {
            public int frame;
            public string state;
            public float time;
            public float moveDirectionX;
        }

        /// <summary>
        /// Filled by MeasureNeckGap once per neck-gap frame. Ring fields range over 0 to 34, and
        /// neck index fields are vertex indices into the neck skin's shared mesh.
        /// </summary>
        [Serializable]
        private class NeckGapSample
        {
            public int frame;
            public int neckVertexCount;
            /// <summary>
            /// Ring number of the largest outer gap. The matching piping vertex is this value times
            /// two.
            /// </summary>
            public int worstOuterIndex;
            /// <summary>
            /// Index into the whole neck mesh, converted from the filtered selection inside
            /// MeasureNeckGap.
            /// </summary>
            public int nearestNeckIndex;
            public int worstPairedRing;
            public int pairedNeckIndex;
            public int candidateCpuBakeWorstRing;
            public int neckCpuBakeWorstRing;
            public string state;
            public string collarBone;
            public string neckBone;
            public float meanOuterGapMeters;
            public float maximumOuterGapMeters;
            /// <summary>
            /// Stays -1 when no inner candidate was baked, so JSON readers can tell "not measured"
            /// apart from a real zero.
            /// </summary>
            public float maximumInnerGapMeters;
            public float maximumPairedInnerGapMeters;
            public float maximumRestPairMeters;
            /// <summary>
            /// Largest distance between a candidate lining vertex and its linked neck vertex, with
            /// both positioned by SkinVertexWorld instead of BakeMesh.
            /// </summary>
            public float maximumCpuPairMeters;
            /// <summary>
            /// Largest disagreement between the manually skinned and the baked position of the same
            /// lining vertex.
            /// </summary>
            public float maximumCandidateCpuBakeMeters;
            public float maximumNeckCpuBakeMeters;
            public Vector3 worstOuterWorld;
            public Vector3 nearestNeckWorld;
            public Vector3 pairedCandidateBakeWorld;
            public Vector3 pairedNeckBakeWorld;
            public Vector3 pairedCandidateCpuWorld;
            public Vector3 pairedNeckCpuWorld;
        }

        /// <summary>
        /// Root object serialized to report.json by JsonUtility.
        /// </summary>
        [Serializable]
        private class Report
        {
            public float maximumPipingOffsetMeters;
            /// <summary>
            /// Stays FAIL unless Run reaches the end of its try block. The report is still written
            /// from finally, so a thrown error leaves FAIL on disk.
            /// </summary>
            public string result = "FAIL";
            public string scope = "Live CharacterVisual movement/attack/idle, fixed 60 Hz; not player input or clothing collision certification.";
            /// <summary>
            /// Starts at float.MaxValue so the first Mathf.Min takes a real distance. The maximum
            /// starts at 0 for the same reason.
            /// </summary>
            public float minimumPipingOffsetMeters = float.MaxValue;
            public System.Collections.Generic.List<Sample> samples = new System.Collections.Generic.List<Sample>();
            public System.Collections.Generic.List<NeckGapSample> neckGaps = new System.Collections.Generic.List<NeckGapSample>();
        }

        /// <summary>
        /// Triangle and vertex fields stay -1 when the ray misses the baked collider or the hit
        /// triangle lies outside the index buffer.
        /// </summary>
        [Serializable]
        private class BodyRaySample
        {
            public int x;
            public int y;
            public Color color;
            public int bakedTriangle = -1;
            public int vertex0 = -1;
            public int vertex1 = -1;
            public int vertex2 = -1;
        }

        /// <summary>
        /// Written as a body-rays JSON file next to the annotated screenshot, one sample per screen
        /// column that found a red pixel.
        /// </summary>
        [Serializable]
        private class BodyRayReport
        {
            public int frame;
            public float yaw;
            public string scope = "First red pixel from top at fixed screen columns; BakeMesh ray hits are diagnostic, not a certified material or edge classification.";
            public System.Collections.Generic.List<BodyRaySample> samples = new System.Collections.Generic.List<BodyRaySample>();
        }

        /// <summary>
        /// screen comes from Camera.WorldToScreenPoint, so x and y are in screen pixels and z is
        /// distance in front of the camera.
        /// </summary>
        [Serializable]
        private class BodyVertexTrace
        {
            public int index;
            public Vector3 world;
            public Vector3 screen;
            public int nearestNeckIndex;
            public Vector3 nearestNeckWorld;
            public float nearestNeckDistanceMeters;
            public float nearestNeckScreenDistancePixels;
        }

        [Serializable]
        private class NeckVertexTrace
        {
            public int index;
            public Vector3 world;
        }

        /// <summary>
        /// Bone names are "missing" and angles stay 0 when the animator has no such humanoid bone.
        /// </summary>
        [Serializable]
        private class BodyVertexReport
        {
            public int frame;
            public string state;
            public float yaw;
            public string upperTorsoBone;
            public string neckBone;
            public string headBone;
            public float neckToUpperTorsoDegrees;
            public float headToUpperTorsoDegrees;
            public string scope = "Baked body and neck vertices in the same frozen pose. Nearest neck vertex may change per frame; distances do not prove a topological seam or visible gap.";
            public System.Collections.Generic.List<BodyVertexTrace> vertices = new System.Collections.Generic.List<BodyVertexTrace>();
            public System.Collections.Generic.List<NeckVertexTrace> neckVertices = new System.Collections.Generic.List<NeckVertexTrace>();
        }

        /// <summary>
        /// Fixed body vertex indices traced by TraceBodyCollarVertices. They are only valid while
        /// the baked body has exactly 2827 vertices, which that method enforces. Indices 1282, 1296
        /// and 1322 also get a line drawn to their nearest neck vertex.
        /// </summary>
        private static readonly int[] OuterCollarTraceVertices = { 1260, 1282, 1296, 1305, 1311, 1322, 1328, 1349 };

        /// <summary>
        /// skins must contain exactly one renderer with each name looked up below, or Single throws
        /// before any state is changed. check receives each condition with a message. The caller
        /// must run this as a coroutine, because it yields frames and ends of frames.
        /// </summary>
        public static IEnumerator Run(SkinnedMeshRenderer[] skins, Animator animator, Camera camera,
            Vector3 forward, Renderer[] backgroundCharacters, string directory, Action<bool, string> check)
        {
            var visual = animator.GetComponentInParent<CharacterVisual>();
            // Single throws when there are zero matches or more than one.
            var eyes = skins.Single(r => r.name == "Reviewed Eyes");
            // Snapshot indexed in step with backgroundCharacters, so the finally block can restore
            // each renderer's own enabled flag.
            var backgroundEnabled = backgroundCharacters.Select(renderer => renderer.enabled).ToArray();
            // Each switch is an exact match anywhere in the process arguments. lateral selects the
            // 330-frame left/right/dash script and the collar-lateral output folder.
            var lateral = Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentCollarLateral") >= 0;
            var shoulderReview = Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentShoulderReview") >= 0;
            var neckBackReview = Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentNeckBackReview") >= 0;
            var collarEdgeOverlay = Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentCollarEdgeOverlay") >= 0;
            var collarRendererIsolation = Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentCollarRendererIsolation") >= 0;
            // Only takes effect together with lateral.
            var gameplayCameraReview = Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentCollarGameplayCamera") >= 0;
            var neckGapReview = Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentNeckGapMetrics") >= 0;
            var innerCollarReview = Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentInnerCollarCandidate") >= 0;
            var sleeveCandidate = Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentSleeveCandidate") >= 0;
            var connectedGarmentReview = Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentConnectedGarmentReview") >= 0;
            // Passing true makes GetComponentsInChildren include inactive objects. Without it the
            // inactive candidate would never be found.
            var sleeve = animator.GetComponentsInChildren<Transform>(true)
                .FirstOrDefault(item => item.name == "Bram Sleeve Shell Candidate");
            // Only asserted when the comparison is requested. The production check below runs in
            // every mode.
            if (sleeveCandidate) check(sleeve != null, "optional sleeve comparison has its skinned candidate");
            // Read before any activation, so it reflects the prefab as shipped and is what finally
            // restores.
            var sleeveWasActive = sleeve != null && sleeve.gameObject.activeSelf;
            check(sleeve != null && !sleeveWasActive,
                "experimental sleeve stays inactive in the production Bram prefab");
            // Turned on only for the comparison run and put back to sleeveWasActive in the finally
            // block.
            if (sleeveCandidate && sleeve != null) sleeve.gameObject.SetActive(true);
            var folder = Path.Combine(directory, lateral ? "collar-lateral" : "collar-live");
            Directory.CreateDirectory(folder);
            var body = skins.Single(r => r.name == "Male_Ranger_Body");
            // Kept so the before/after swaps to the baseline mesh can always be undone.
            var currentBody = body.sharedMesh;
            var arms = skins.Single(r => r.name == "Male_Ranger_Arms");
            var connected = animator.GetComponentsInChildren<Transform>(true)
                .FirstOrDefault(item => item.name == "Bram Connected Garment Candidate");
            var forearms = animator.GetComponentsInChildren<Transform>(true)
                .FirstOrDefault(item => item.name == "Bram Exposed Forearms Candidate");
            // Searched from the CharacterVisual rather than from the animator, and must match
            // exactly one transform.
            var innerCollars = visual.GetComponentsInChildren<Transform>(true)
                .Where(item => item.name == "Bram Inner Collar Candidate").ToArray();
            check(innerCollars.Length == 1, "Bram prefab contains exactly one inactive inner collar draft");
            var innerCollar = innerCollars.FirstOrDefault();
            if (innerCollarReview) check(innerCollar != null, "optional inner collar candidate is available");
            var innerCollarWasActive = innerCollar != null && innerCollar.gameObject.activeSelf;
            check(innerCollar != null && !innerCollarWasActive,
                "experimental inner collar stays inactive in production Bram");
            if (innerCollarReview && innerCollar != null) innerCollar.gameObject.SetActive(true);
            var innerRenderer = innerCollar != null ? innerCollar.GetComponent<SkinnedMeshRenderer>() : null;
            LODGroup innerLodGroup = null;
            var innerLinks = new System.Collections.Generic.List<Vector2>();
            // UV channel 2 is read as link data rather than texture coordinates. The check expects
            // 70 entries, matching the 70 vertices.
            if (innerCollarReview && innerRenderer != null)
            {
                innerRenderer.sharedMesh.GetUVs(2, innerLinks);
                check(innerLinks.Count == 70 && innerRenderer.sharedMesh.vertexCount == 70,
                    "inner collar candidate keeps 35 paired piping source links");
                // The first LODGroup under the visual, inactive ones included. The check requires
                // every LOD level that has renderers to also list the inner renderer, and levels
                // with no renderers are skipped.
                innerLodGroup = visual.GetComponentInChildren<LODGroup>(true);
                check(innerLodGroup != null && innerLodGroup.GetLODs()
                    .Where(lod => lod.renderers.Length > 0)
                    .All(lod => lod.renderers.Contains(innerRenderer)),
                    "inner collar candidate follows the existing collar through every visible LOD");
            }
            var upperCovers = animator.GetComponentsInChildren<Transform>(true)
                .Where(item => item.name == "Aegis Upper Arm Cover L" || item.name == "Aegis Upper Arm Cover R")
                .ToArray();
            if (connectedGarmentReview) check(connected != null, "optional connected garment candidate is available");
            if (connectedGarmentReview) check(forearms != null && upperCovers.Length == 2,
                "connected garment comparison has cropped forearms and both original upper-arm covers");
            // All of these are snapshots taken before the connected-garment swap, restored one by
            // one in finally.
            var connectedWasActive = connected != null && connected.gameObject.activeSelf;
            var forearmsWereActive = forearms != null && forearms.gameObject.activeSelf;
            var armsWereEnabled = arms.enabled;
            var coverWasActive = upperCovers.Select(item => item.gameObject.activeSelf).ToArray();
            var bodyWasEnabled = body.enabled;
            check(connected != null && !connectedWasActive,
                "experimental connected garment stays inactive in production Bram");
            // The connected garment replaces the body and arm renderers and both upper-arm covers.
            // All of these are undone in the finally block.
            if (connectedGarmentReview && connected != null && forearms != null)
            {
                connected.gameObject.SetActive(true);
                forearms.gameObject.SetActive(true);
                body.enabled = false;
                arms.enabled = false;
                foreach (var cover in upperCovers) cover.gameObject.SetActive(false);
            }
            var piping = skins.Single(r => r.name == "Bram Collar Piping");
            var neckSkin = skins.Single(r => r.name == "Reviewed Head Neck Fit");
            // Channel 2 of the piping mesh stores, in each entry's x, the body vertex index that
            // piping vertex is linked to. 70 entries form 35 rings, and only even entries are
            // compared below.
            var sourceLinks = new System.Collections.Generic.List<Vector2>();
            piping.sharedMesh.GetUVs(2, sourceLinks);
            check(sourceLinks.Count == piping.sharedMesh.vertexCount && sourceLinks.Count == 70,
                "collar piping records its source boundary vertex for live deformation checks");
            // Resources.Load returns null when the asset is absent. A null baseline skips the
            // before screenshots later.
            var baseline = Resources.Load<Mesh>("Characters/BramReviewedFace/Body_Collar_Baseline");
            // Also verifies that the body is currently wearing the mesh named for the production
            // clearance.
            check(baseline != null && currentBody.name == "Bram collar clearance",
                "collar comparison has its baseline and production clearance mesh");
            // Camera pose and field of view are restored in the outer finally.
            var pos = camera.transform.position;
            var rot = camera.transform.rotation;
            var fov = camera.fieldOfView;
            var report = new Report();
            var sawMove = false;
            var sawAttack = false;
            var sawIdle = false;
            var gameplayShots = 0;
            var sawLeft = false;
            var sawRight = false;
            var sawDashLeft = false;
            var sawDashRight = false;
            // Frame counts for the two scripts. Each loop step waits for one Update and the end of
            // that frame, and capture frames add extra rendered frames while the pose is frozen.
            var frameCount = lateral ? 330 : 240;
            if (lateral) report.scope = "Live CharacterVisual left/right movement and two dash recoveries, fixed 60 Hz; no player displacement or exhaustive garment collision certification. Before is the original uncorrected collar.";
            try
            {
                // Hides other characters so screenshots only show this one.
                for (var index = 0; index < backgroundCharacters.Length; index++) backgroundCharacters[index].enabled = false;
                visual.PlayIdle();
                // Speed 0.45 toward the left (negative right) in lateral mode, and forward
                // otherwise.
                visual.SetMovement(0.45f, lateral ? -visual.transform.right : visual.transform.forward);
                for (var frame = 0; frame < frameCount; frame++)
                {
                    // Lateral timeline: frames 0 to 74 move left, 75 to 149 move right, 150 dashes
                    // while moving left, 190 turns right, 235 dashes again, and 275 stops into
                    // Idle. The saw flags below test these same windows.
                    if (lateral)
                    {
                        if (frame == 75) visual.SetMovement(0.45f, visual.transform.right);
                        if (frame == 150) { visual.SetMovement(0.45f, -visual.transform.right); visual.PlayDash(false, 0f); }
                        if (frame == 190) visual.SetMovement(0.45f, visual.transform.right);
                        if (frame == 235) visual.PlayDash(false, 0f);
                        if (frame == 275) { visual.SetMovement(0f); visual.PlayIdle(); }
                    }
                    else
                    {
                        // Forward timeline: frames 0 to 89 move, 90 stops and starts Attack2, and
                        // 180 returns to Idle.
                        if (frame == 90) { visual.SetMovement(0f); visual.PlayAttack(2, 0f); }
                        if (frame == 180) visual.PlayIdle();
                    }
                    // Waiting for the next Update and then the end of that frame lets the animator
                    // advance and the frame render before the state is read.
                    yield return null;
                    yield return new WaitForEndOfFrame();
                    var state = animator.GetCurrentAnimatorStateInfo(0);
                    // sawMove and sawIdle use the forward-script windows in both modes. In lateral
                    // mode, frames below 90 are still moving and Idle begins at 275, inside the
                    // frame 180 onward window.
                    sawMove |= frame < 90 && state.IsName("Move");
                    sawAttack |= frame >= 90 && frame < 180 && state.IsName("Attack2");
                    sawIdle |= frame >= 180 && state.IsName("Idle");
                    var moveX = animator.GetFloat("MoveDirectionX");
                    sawLeft |= frame < 75 && state.IsName("Move") && moveX < -0.2f;
                    sawRight |= frame >= 75 && frame < 150 && state.IsName("Move") && moveX > 0.2f;
                    sawDashLeft |= frame >= 150 && frame < 190 && state.IsName("Dash");
                    sawDashRight |= frame >= 235 && frame < 275 && state.IsName("Dash");
                    // One sample is added on every loop step, which the count check after the loop
                    // relies on.
                    report.samples.Add(new Sample
                    {
                        frame = frame, state = state.IsName("Move") ? "Move" : state.IsName("Dash") ? "Dash" :
                            state.IsName("Attack2") ? "Attack2" : state.IsName("Idle") ? "Idle" : state.shortNameHash.ToString(),
                        time = state.normalizedTime, moveDirectionX = moveX
                    });

                    // Lateral captures multiples of 30 from 0 to 300 (11 frames) plus 7 listed
                    // frames, 18 in total. Forward captures 0 to 210 in steps of 30 plus frame 64,
                    // 9 in total.
                    var capture = lateral
                        ? frame % 30 == 0 || new[] { 156, 162, 174, 241, 247, 259, 275 }.Contains(frame)
                        : frame % 30 == 0 || frame == 64;
                    if (!capture) continue;
                    // Optional component. When absent, the freeze and restore steps skip it.
                    var feet = animator.GetComponent<CharacterFootPlacement>();
                    var active = visual.enabled;
                    var animatorActive = animator.enabled;
                    var feetActive = feet != null && feet.enabled;
                    var speed = animator.speed;
                    var pipingEnabled = piping.enabled;
                    // Freezing the CharacterVisual, animator and foot placement keeps one pose
                    // across the bakes and the several rendered frames of screenshots. The finally
                    // block below undoes every change.
                    visual.enabled = false;
                    animator.speed = 0f;
                    animator.enabled = false;
                    if (feet != null) feet.enabled = false;
                    try
                    {
                        // Temporary meshes created for each capture and destroyed in the inner
                        // finally, so they do not accumulate over many frames.
                        var bodyBake = new Mesh();
                        var pipingBake = new Mesh();
                        try
                        {
                            // BakeMesh writes vertices in the renderer's local space, which is why
                            // both sides are transformed to world space before measuring.
                            body.BakeMesh(bodyBake);
                            piping.BakeMesh(pipingBake);
                            var bodyPoints = bodyBake.vertices;
                            var pipingPoints = pipingBake.vertices;
                            // Steps by two, so only the 35 even piping vertices are compared
                            // against the body vertex each one links to.
                            for (var vertex = 0; vertex < sourceLinks.Count; vertex += 2)
                            {
                                var sourceIndex = Mathf.RoundToInt(sourceLinks[vertex].x);
                                var distance = Vector3.Distance(body.transform.TransformPoint(bodyPoints[sourceIndex]),
                                    piping.transform.TransformPoint(pipingPoints[vertex]));
                                // The minimum and maximum accumulate over every capture frame. The
                                // check below therefore tests the extremes of all samples so far,
                                // not just this frame.
                                report.minimumPipingOffsetMeters = Mathf.Min(report.minimumPipingOffsetMeters, distance);
                                report.maximumPipingOffsetMeters = Mathf.Max(report.maximumPipingOffsetMeters, distance);
                            }
                            // Allowed band is more than 0.2 mm and less than 7 mm.
                            check(report.minimumPipingOffsetMeters > 0.0002f && report.maximumPipingOffsetMeters < 0.007f,
                                "collar piping stays within seven millimeters of its animated body edge at sample " + frame);
                            if (innerCollarReview && innerRenderer != null && innerLinks.Count == 70)
                            {
                                var garmentBake = new Mesh();
                                try
                                {
                                    innerRenderer.BakeMesh(garmentBake);
                                    var candidatePoints = garmentBake.vertices;
                                    var largestSeparation = 0f;
                                    // For ring r, channel 2 entry r*2 of the candidate names a
                                    // piping ring. For example, if innerLinks[4].x is 3.0,
                                    // candidate vertex 4 is compared with piping vertex 6.
                                    for (var vertex = 0; vertex < 35; vertex++)
                                    {
                                        var source = Mathf.RoundToInt(innerLinks[vertex * 2].x);
                                        var a = piping.transform.TransformPoint(pipingPoints[source * 2]);
                                        var b = innerRenderer.transform.TransformPoint(candidatePoints[vertex * 2]);
                                        largestSeparation = Mathf.Max(largestSeparation, Vector3.Distance(a, b));
                                    }
                                    // The candidate must stay within 2 mm of the piping at every
                                    // ring.
                                    check(largestSeparation < 0.002f,
                                        "inner collar candidate follows animated piping edge at sample " + frame
                                        + " maxSeparation=" + largestSeparation.ToString("F5"));
                                }
                                finally
                                {
                                    UnityEngine.Object.Destroy(garmentBake);
                                }
                            }
                            // Neck-gap frames. In forward mode only 0, 120 and 150 are also
                            // capture frames, so only those produce entries.
                            if (neckGapReview && (frame == 0 || frame == 120 || frame == 150
                                || frame == 156 || frame == 162 || frame == 174 || frame == 247 || frame == 259))
                            {
                                var neckBake = new Mesh();
                                // Null when there is no inner candidate. MeasureNeckGap then skips
                                // all lining metrics and reports them as -1.
                                var innerBake = innerCollarReview && innerRenderer != null ? new Mesh() : null;
                                try
                                {
                                    neckSkin.BakeMesh(neckBake);
                                    if (innerBake != null) innerRenderer.BakeMesh(innerBake);
                                    // The last sample added is this frame's, so its state label
                                    // matches the bake.
                                    var gap = MeasureNeckGap(frame, report.samples[report.samples.Count - 1].state,
                                        neckSkin, neckBake, piping, pipingBake, innerRenderer, innerBake);
                                    report.neckGaps.Add(gap);
                                    // Only a sanity bound: at least one neck vertex, and a finite
                                    // outer gap under one metre.
                                    check(gap.neckVertexCount > 0 && float.IsFinite(gap.maximumOuterGapMeters)
                                        && gap.maximumOuterGapMeters < 1f,
                                        "neck gap diagnostic samples the animated skin at frame " + frame);
                                    Debug.Log("[BramNeckGap] frame=" + frame + " state=" + gap.state
                                        + " neckVertices=" + gap.neckVertexCount + " "
                                        + string.Format("outerMean={0:F4}m outerMax={1:F4}m ", gap.meanOuterGapMeters, gap.maximumOuterGapMeters)
                                        + string.Format("innerMax={0:F4}m pairedInnerMax={1:F4}m ", gap.maximumInnerGapMeters, gap.maximumPairedInnerGapMeters)
                                        + "collarBone=" + gap.collarBone + " neckBone=" + gap.neckBone);
                                    if (innerBake != null) Debug.Log("[BramNeckPair] frame=" + frame
                                        + " ring=" + gap.worstPairedRing + " "
                                        + string.Format("neckIndex={0} restMax={1:F4}m ", gap.pairedNeckIndex, gap.maximumRestPairMeters)
                                        + string.Format("cpuPairMax={0:F4}m ", gap.maximumCpuPairMeters)
                                        + string.Format("candidateCpuBakeMax={0:F4}m ", gap.maximumCandidateCpuBakeMeters)
                                        + string.Format("neckCpuBakeMax={0:F4}m", gap.maximumNeckCpuBakeMeters));
                                    // The rig details are logged once, at frame 0, for the worst
                                    // pairs found there.
                                    if (innerBake != null && frame == 0)
                                    {
                                        // GetBonesPerVertex returns native arrays, which must be
                                        // disposed. The finally block below does so even if
                                        // formatting throws.
                                        var skinInfluences = neckSkin.sharedMesh.GetBonesPerVertex();
                                        var liningInfluences = innerRenderer.sharedMesh.GetBonesPerVertex();
                                        var traceLinks = new System.Collections.Generic.List<Vector2>();
                                        // Channel 3 of the lining stores, at odd entry r*2+1, the
                                        // neck vertex index linked to ring r.
                                        innerRenderer.sharedMesh.GetUVs(3, traceLinks);
                                        var neckWorstIndex = Mathf.RoundToInt(traceLinks[gap.neckCpuBakeWorstRing * 2 + 1].x);
                                        try
                                        {
                                            Debug.Log("[BramNeckRig] skinMesh=" + neckSkin.sharedMesh.name + " "
                                                + string.Format("blendShapes={0} ", neckSkin.sharedMesh.blendShapeCount)
                                                + string.Format("skinInfluences={0} ", skinInfluences[gap.pairedNeckIndex])
                                                + string.Format("liningInfluences={0} ", liningInfluences[gap.worstPairedRing * 2 + 1])
                                                + string.Format("candidateCpuBakeWorstRing={0} ", gap.candidateCpuBakeWorstRing)
                                                + string.Format("candidateWorstInfluences={0} ", liningInfluences[gap.candidateCpuBakeWorstRing * 2 + 1])
                                                + string.Format("neckCpuBakeWorstRing={0} ", gap.neckCpuBakeWorstRing)
                                                + string.Format("neckWorstInfluences={0} ", skinInfluences[neckWorstIndex])
                                                + string.Format("skinQuality={0} liningQuality={1} ", neckSkin.quality, innerRenderer.quality)
                                                + string.Format("skinBones={0} liningBones={1} ", neckSkin.bones.Length, innerRenderer.bones.Length)
                                                + "skinRoot=" + neckSkin.rootBone?.name + " liningRoot=" + innerRenderer.rootBone?.name);
                                        }
                                        finally
                                        {
                                            skinInfluences.Dispose();
                                            liningInfluences.Dispose();
                                        }
                                    }
                                }
                                finally
                                {
                                    UnityEngine.Object.Destroy(neckBake);
                                    if (innerBake != null) UnityEngine.Object.Destroy(innerBake);
                                }
                            }
                        }
                        finally
                        {
                            UnityEngine.Object.Destroy(bodyBake);
                            UnityEngine.Object.Destroy(pipingBake);
                        }
                        // Close-up target 7.5 cm below the eye bounds centre, viewed from 0.62 m
                        // along forward rotated 30 degrees about the vertical axis.
                        var target = eyes.bounds.center - Vector3.up * 0.075f;
                        camera.fieldOfView = 35f;
                        camera.transform.position = target + Quaternion.Euler(0f, 30f, 0f) * forward * 0.62f;
                        camera.transform.LookAt(target);
                        // One more rendered frame is needed so the screenshot shows the moved
                        // camera.
                        yield return null;
                        yield return new WaitForEndOfFrame();
                        // The texture is created on each call, and each one is destroyed after
                        // encoding.
                        var shot = ScreenCapture.CaptureScreenshotAsTexture();
                        try { File.WriteAllBytes(Path.Combine(folder, $"live-{frame:D3}.png"), shot.EncodeToPNG()); }
                        finally { UnityEngine.Object.Destroy(shot); }
                        // In lateral mode these four frames are all capture frames, which is why
                        // the count is checked to equal 4 after the loop.
                        if (gameplayCameraReview && lateral && (frame == 150 || frame == 156 || frame == 162 || frame == 247))
                        {
                            // Stepping the nested coroutine by hand forwards each of its yields
                            // through this one, so its frame waits happen inside the frozen pose.
                            var gameplay = CaptureGameplayCamera(camera, body, piping, baseline, folder, frame, check);
                            while (gameplay.MoveNext()) yield return gameplay.Current;
                            gameplayShots++;
                        }
                        if (shoulderReview && (frame == 0 || frame == 60 || frame == 120 || frame == 150 || frame == 247))
                        {
                            var review = CaptureShoulderViews(animator, camera, eyes, forward, folder, frame, check);
                            while (review.MoveNext()) yield return review.Current;
                        }
                        if (neckBackReview && (frame == 0 || frame == 120 || frame == 150 || frame == 156 || frame == 162
                            || frame == 247 || frame == 259))
                        {
                            // The edge overlay needs the inner candidate, so it is only requested
                            // when both switches are set.
                            var review = CaptureNeckBack(animator, camera, body, piping, innerRenderer, neckSkin,
                                collarEdgeOverlay && innerCollarReview, collarRendererIsolation, forward, folder, frame, check);
                            while (review.MoveNext()) yield return review.Current;
                        }
                        // The head pose is recorded before the mesh swap. The check after the
                        // before-shot proves that swapping the mesh did not move the frozen
                        // skeleton.
                        var head = animator.GetBoneTransform(HumanBodyBones.Head);
                        var headPosition = head.position;
                        var headRotation = head.rotation;
                        // Before-shot: the baseline body mesh with the piping hidden, from the
                        // same camera as the shot above.
                        if (baseline != null)
                        {
                            body.sharedMesh = baseline;
                            piping.enabled = false;
                            yield return null;
                            yield return new WaitForEndOfFrame();
                            shot = ScreenCapture.CaptureScreenshotAsTexture();
                            try { File.WriteAllBytes(Path.Combine(folder, $"live-{frame:D3}-before.png"), shot.EncodeToPNG()); }
                            finally { UnityEngine.Object.Destroy(shot); }
                            // Tolerance is 0.01 mm in position and 0.1 degree in rotation.
                            check(Vector3.Distance(head.position, headPosition) < 0.00001f
                                && Quaternion.Angle(head.rotation, headRotation) < 0.1f,
                                "collar A/B retains head pose at sample " + frame);
                        }
                    }
                    finally
                    {
                        // Restores the production mesh and unfreezes the character, even when a
                        // nested coroutine throws.
                        body.sharedMesh = currentBody;
                        piping.enabled = pipingEnabled;
                        animator.speed = speed;
                        animator.enabled = animatorActive;
                        visual.enabled = active;
                        if (feet != null) feet.enabled = feetActive;
                    }
                }
                // The expected states depend on mode: Move, Idle, and Attack2 forward, or both
                // move directions and both dashes lateral. The components must also be enabled
                // again.
                check(visual.enabled && animator.enabled && sawMove && sawIdle &&
                    (lateral ? sawLeft && sawRight && sawDashLeft && sawDashRight : sawAttack),
                    lateral ? "collar lateral probe runs left/right Move and both Dash recoveries to Idle"
                    : "collar live probe runs actual visual Move Attack2 and Idle states");
                check(report.samples.Count == frameCount,
                    "collar live probe captures expected production-update sample count");
                if (gameplayCameraReview && lateral)
                    check(gameplayShots == 4, "production follow camera captures four fixed dash comparison samples");
                // LOD pass after the main loop. Each level is forced in turn and photographed from
                // behind, with frame label 400 plus the level. CaptureNeckBack skips overlays for
                // labels of 400 and above.
                if (innerCollarReview && innerLodGroup != null)
                {
                    visual.SetMovement(0f);
                    visual.PlayIdle();
                    for (var level = 0; level < innerLodGroup.lodCount; level++)
                    {
                        innerLodGroup.ForceLOD(level);
                        yield return null;
                        yield return new WaitForEndOfFrame();
                        var review = CaptureNeckBack(animator, camera, body, piping, innerRenderer, neckSkin,
                            collarEdgeOverlay, false, forward, folder, 400 + level, check);
                        while (review.MoveNext()) yield return review.Current;
                    }
                }
                // Only reached when nothing above threw.
                report.result = "PASS";
            }
            finally
            {
                // The null test covers renderers destroyed while the probe ran.
                for (var index = 0; index < backgroundCharacters.Length; index++)
                    if (backgroundCharacters[index] != null) backgroundCharacters[index].enabled = backgroundEnabled[index];
                // ForceLOD(-1) hands LOD selection back to automatic mode.
                if (innerLodGroup != null) innerLodGroup.ForceLOD(-1);
                if (sleeve != null) sleeve.gameObject.SetActive(sleeveWasActive);
                if (connected != null) connected.gameObject.SetActive(connectedWasActive);
                if (forearms != null) forearms.gameObject.SetActive(forearmsWereActive);
                if (innerCollar != null) innerCollar.gameObject.SetActive(innerCollarWasActive);
                arms.enabled = armsWereEnabled;
                for (var index = 0; index < upperCovers.Length; index++)
                    upperCovers[index].gameObject.SetActive(coverWasActive[index]);
                body.enabled = bodyWasEnabled;
                visual.SetMovement(0f);
                visual.PlayIdle();
                camera.fieldOfView = fov;
                camera.transform.SetPositionAndRotation(pos, rot);
                body.sharedMesh = currentBody;
                // Written in finally, so a failed run still leaves a report, with result FAIL.
                File.WriteAllText(Path.Combine(folder, "report.json"), JsonUtility.ToJson(report, true));
            }
            // Outside the finally block, so this log only appears on normal completion.
            Debug.Log("[CollarLive] " + report.result + " report=" + Path.Combine(folder, "report.json"));
        }

        /// <summary>
        /// Measures gaps between the collar and the neck skin at one frozen frame. Neck vertices
        /// are chosen by rest height and a UV window. For each of 35 piping rings, the even vertex
        /// is matched with its nearest chosen neck vertex in baked world space. With an inner bake,
        /// the odd lining vertices get nearest-neck and linked-pair distances. It also compares
        /// BakeMesh with SkinVertexWorld. The first bone influence of the worst vertices is
        /// reported last.
        /// </summary>
        private static NeckGapSample MeasureNeckGap(int frame, string state, SkinnedMeshRenderer neckSkin,
            Mesh neckBake, SkinnedMeshRenderer piping, Mesh pipingBake, SkinnedMeshRenderer innerRenderer, Mesh innerBake)
        {
            var rest = neckSkin.sharedMesh.vertices;
            var uv = neckSkin.sharedMesh.uv;
            var skinWeights = neckSkin.sharedMesh.boneWeights;
            var skinBindposes = neckSkin.sharedMesh.bindposes;
            var skinBones = neckSkin.bones;
            var bakedNeck = neckBake.vertices;
            var innerLinks = new System.Collections.Generic.List<Vector2>();
            if (innerBake != null) innerRenderer.sharedMesh.GetUVs(3, innerLinks);
            var innerRest = innerBake != null ? innerRenderer.sharedMesh.vertices : null;
            var innerWeights = innerBake != null ? innerRenderer.sharedMesh.boneWeights : null;
            var innerBindposes = innerBake != null ? innerRenderer.sharedMesh.bindposes : null;
            var innerBones = innerBake != null ? innerRenderer.bones : null;
            // The selection uses rest-pose positions and UVs, so the same vertices are chosen on
            // every frame regardless of pose. The rule is rest y at most 1.64, UV x between 0.22
            // and 0.55, and UV y above 0.84.
            var neekIndices = System.Linq.Enumerable.Range(0, rest.Length)
                .Where(index => rest[index].y <= 1.64f && uv[index].x > 0.22f && uv[index].x < 0.55f && uv[index].y > 0.84f)
                .ToArray();
            if (neekIndices.Length == 0) throw new InvalidOperationException("Bram neck UV/height diagnostic selection is empty");
            // Parallel to neekIndices: entry i is the baked world position of mesh vertex
            // neekIndices[i].
            var neck = neekIndices.Select(index => neckSkin.transform.TransformPoint(bakedNeck[index])).ToArray();
            var piped = pipingBake.vertices;
            var innerBaked = innerBake != null ? innerBake.vertices : null;
            // The lining maxima start at -1 when there is no inner bake and at 0 otherwise. The
            // outer maximum starts at 0.
            var result = new NeckGapSample { frame = frame, state = state, neckVertexCount = neekIndices.Length,
                maximumInnerGapMeters = innerBaked == null ? -1f : 0f,
                maximumPairedInnerGapMeters = innerBaked == null ? -1f : 0f };
            var sum = 0f;
            for (var ring = 0; ring < 35; ring++)
            {
                var outer = piping.transform.TransformPoint(piped[ring * 2]);
                var nearestDistance = float.MaxValue;
                var nearestNeck = -1;
                // Brute-force search, costing 35 times the selection size per call.
                for (var neckIndex = 0; neckIndex < neck.Length; neckIndex++)
                {
                    var distance = Vector3.Distance(outer, neck[neckIndex]);
                    if (distance < nearestDistance) { nearestDistance = distance; nearestNeck = neckIndex; }
                }
                sum += nearestDistance;
                // Strict comparison, so ties keep the earlier ring. If every distance were 0, the
                // worst indices would stay at 0.
                if (nearestDistance > result.maximumOuterGapMeters)
                {
                    result.maximumOuterGapMeters = nearestDistance;
                    result.worstOuterIndex = ring;
                    // Converts the filtered position back to a whole-mesh vertex index for the
                    // report and the bone lookup.
                    result.nearestNeckIndex = neekIndices[nearestNeck];
                    result.worstOuterWorld = outer;
                    result.nearestNeckWorld = neck[nearestNeck];
                }
                if (innerBaked != null)
                {
                    // Odd vertices form the lining's inner edge, while even ones face the piping.
                    var inner = innerRenderer.transform.TransformPoint(innerBaked[ring * 2 + 1]);
                    var innerNearest = float.MaxValue;
                    // Nearest over the chosen neck vertices only, independent of the stored links.
                    foreach (var point in neck) innerNearest = Mathf.Min(innerNearest, Vector3.Distance(inner, point));
                    result.maximumInnerGapMeters = Mathf.Max(result.maximumInnerGapMeters, innerNearest);
                    // Linked-pair metrics run only when channel 3 has one entry per baked lining
                    // vertex.
                    if (innerLinks.Count == innerBaked.Length)
                    {
                        // The linked neck vertex need not be in the UV/height selection. It is
                        // only bounds-checked against the whole baked neck.
                        var neckIndex = Mathf.RoundToInt(innerLinks[ring * 2 + 1].x);
                        if (neckIndex < 0 || neckIndex >= bakedNeck.Length)
                            throw new InvalidOperationException("Bram inner neck source link is invalid");
                        var pairedNeck = neckSkin.transform.TransformPoint(bakedNeck[neckIndex]);
                        var liningIndex = ring * 2 + 1;
                        var pairedDistance = Vector3.Distance(inner, pairedNeck);
                        if (pairedDistance > result.maximumPairedInnerGapMeters)
                        {
                            result.maximumPairedInnerGapMeters = pairedDistance;
                            result.worstPairedRing = ring;
                            result.pairedNeckIndex = neckIndex;
                            result.pairedCandidateBakeWorld = inner;
                            result.pairedNeckBakeWorld = pairedNeck;
                            // Manual skinning of the worst pair is stored only when this ring sets
                            // a new maximum.
                            result.pairedCandidateCpuWorld = SkinVertexWorld(innerRest, innerWeights, innerBindposes,
                                innerBones, liningIndex);
                            result.pairedNeckCpuWorld = SkinVertexWorld(rest, skinWeights, skinBindposes, skinBones, neckIndex);
                        }
                        // Both rest positions go through the current renderer transforms, so this
                        // measures how far apart the pair starts before any bone deformation.
                        var aim = neckSkin.transform.TransformPoint(rest[neckIndex]);
                        var candidate = innerRenderer.transform.TransformPoint(innerRest[liningIndex]);
                        result.maximumRestPairMeters = Mathf.Max(result.maximumRestPairMeters, Vector3.Distance(candidate, aim));
                        var candidateCpu = SkinVertexWorld(innerRest, innerWeights, innerBindposes, innerBones, liningIndex);
                        var neckCpu = SkinVertexWorld(rest, skinWeights, skinBindposes, skinBones, neckIndex);
                        result.maximumCpuPairMeters = Mathf.Max(result.maximumCpuPairMeters, Vector3.Distance(candidateCpu, neckCpu));
                        // Both points are in world space, so the distance shows how far
                        // SkinVertexWorld's result lies from BakeMesh for the same lining vertex.
                        var candidateCpuBakeDistance = Vector3.Distance(candidateCpu, inner);
                        if (candidateCpuBakeDistance > result.maximumCandidateCpuBakeMeters)
                        {
                            result.maximumCandidateCpuBakeMeters = candidateCpuBakeDistance;
                            result.candidateCpuBakeWorstRing = ring;
                        }
                        var neckCpuBakeDistance = Vector3.Distance(neckCpu, pairedNeck);
                        if (neckCpuBakeDistance > result.maximumNeckCpuBakeMeters)
                        {
                            result.maximumNeckCpuBakeMeters = neckCpuBakeDistance;
                            result.neckCpuBakeWorstRing = ring;
                        }
                    }
                }
            }
            // Divides by the fixed ring count of 35, since every ring adds exactly one nearest
            // distance.
            result.meanOuterGapMeters = sum / 35f;
            // Only the first bone slot of each worst vertex is read, formatted as bone name,
            // colon, weight to two places.
            var collar = piping.sharedMesh.boneWeights[result.worstOuterIndex * 2];
            var neckInfluence = neckSkin.sharedMesh.boneWeights[result.nearestNeckIndex];
            result.collarBone = piping.bones[collar.boneIndex0].name + ":" + collar.weight0.ToString("F2");
            result.neckBone = neckSkin.bones[neckInfluence.boneIndex0].name + ":" + neckInfluence.weight0.ToString("F2");
            return result;
        }

        /// <summary>
        /// Linear blend skinning done on the CPU. Each of the four influences adds weight times the
        /// rest position mapped by bone localToWorld times its bindpose. For example, weights 0.75
        /// and 0.25 give three quarters of one bone's point plus a quarter of the other's. The
        /// result is already in world space, blend shapes are not applied, and weights are used as
        /// stored without renormalising.
        /// </summary>
        private static Vector3 SkinVertexWorld(Vector3[] positions, BoneWeight[] weights,
            Matrix4x4[] bindposes, Transform[] bones, int vertexIndex)
        {
            var vertex = positions[vertexIndex];
            var weight = weights[vertexIndex];
            var result = Vector3.zero;
            Apply(weight.boneIndex0, weight.weight0);
            Apply(weight.boneIndex1, weight.weight1);
            Apply(weight.boneIndex2, weight.weight2);
            Apply(weight.boneIndex3, weight.weight3);
            return result;

            // Skips zero weights before validating the index, so unused slots are never checked
            // against the bone arrays.
            void Apply(int boneIndex, float influence)
            {
                if (influence <= 0f) return;
                if (boneIndex < 0 || boneIndex >= bones.Length || boneIndex >= bindposes.Length)
                    throw new InvalidOperationException("Bram neck pair bone index is invalid");
                result += (bones[boneIndex].localToWorldMatrix * bindposes[boneIndex]).MultiplyPoint3x4(vertex) * influence;
            }
        }

        /// <summary>
        /// Shoulder views from the left, right and rear (yaw -35, 35 and 165 degrees around
        /// forward). Each angle is shot twice: once with the shield renderers as they were, once
        /// with all of them off, giving six images. When the animator is in Dash at entry, the
        /// camera moves 2.4 m away with a 24 degree field of view, instead of 1.25 m with 36
        /// degrees. It always sits 16 cm above the target.
        /// </summary>
        private static System.Collections.IEnumerator CaptureShoulderViews(Animator animator, Camera camera,
            SkinnedMeshRenderer eyes, Vector3 forward, string folder, int frame, Action<bool, string> check)
        {
            // Found by name, inactive objects included. Single throws when the shield is absent or
            // duplicated.
            var shield = animator.GetComponentsInChildren<Transform>(true).Single(t => t.name == "Aegis Tower Shield");
            var shieldRenderers = shield.GetComponentsInChildren<Renderer>(true);
            var enabled = shieldRenderers.Select(item => item.enabled).ToArray();
            var position = camera.transform.position;
            var rotation = camera.transform.rotation;
            var fov = camera.fieldOfView;
            // Aim point 29 cm below the eye bounds centre.
            var target = eyes.bounds.center - Vector3.up * 0.29f;
            // Read once at entry, so all six shots use the same framing.
            var dash = animator.GetCurrentAnimatorStateInfo(0).IsName("Dash");
            try
            {
                foreach (var yaw in new[] { -35f, 35f, 165f })
                {
                    var label = yaw < 0f ? "left" : yaw < 100f ? "right" : "rear";
                    camera.fieldOfView = dash ? 24f : 36f;
                    camera.transform.position = target + Quaternion.Euler(0f, yaw, 0f) * forward * (dash ? 2.4f : 1.25f) + Vector3.up * 0.16f;
                    camera.transform.LookAt(target);
                    for (var isolate = 0; isolate < 2; isolate++)
                    {
                        // Pass 0 leaves each renderer as originally found, and pass 1 hides all of
                        // them.
                        for (var i = 0; i < shieldRenderers.Length; i++) shieldRenderers[i].enabled = enabled[i] && isolate == 0;
                        yield return null;
                        yield return new WaitForEndOfFrame();
                        var shot = ScreenCapture.CaptureScreenshotAsTexture();
                        var path = Path.Combine(folder, $"shoulder-{frame:D3}-{label}-{(isolate == 0 ? "equipped" : "unobstructed")}.png");
                        try { File.WriteAllBytes(path, shot.EncodeToPNG()); }
                        finally { UnityEngine.Object.Destroy(shot); }
                        Debug.Log("[BramShoulderView] " + path);
                    }
                }
                // A shield-free comparison only means something if the shield had a renderer that
                // was on to begin with.
                check(shieldRenderers.Length > 0 && enabled.Any(value => value), "shoulder review captures an equipped and shield-free pose at sample " + frame);
            }
            finally
            {
                for (var i = 0; i < shieldRenderers.Length; i++) shieldRenderers[i].enabled = enabled[i];
                camera.fieldOfView = fov;
                camera.transform.SetPositionAndRotation(position, rotation);
            }
        }

        /// <summary>
        /// Rear views at yaw 150, 180 and 210 degrees around the piping bounds centre, with every
        /// shield renderer hidden. Each view checks that the collar projects into the middle half
        /// of the viewport before saving. Extra diagnostics are tied to yaw 180 and particular
        /// frames: vertex tracing, a pixel-ray trace at 156, and shots without piping, body or
        /// neck. When overlay is set and the frame label is below 400, baked and CPU edge overlays
        /// are added.
        /// </summary>
        private static System.Collections.IEnumerator CaptureNeckBack(Animator animator, Camera camera,
            SkinnedMeshRenderer body, SkinnedMeshRenderer piping, SkinnedMeshRenderer inner, SkinnedMeshRenderer neck,
            bool overlay, bool isolate, Vector3 forward, string folder,
            int frame, Action<bool, string> check)
        {
            var shield = animator.GetComponentsInChildren<Transform>(true).Single(t => t.name == "Aegis Tower Shield");
            var shieldRenderers = shield.GetComponentsInChildren<Renderer>(true);
            var enabled = shieldRenderers.Select(item => item.enabled).ToArray();
            var position = camera.transform.position;
            var rotation = camera.transform.rotation;
            var fov = camera.fieldOfView;
            // Computed once at entry, so all three angles orbit the same point.
            var target = piping.bounds.center;
            var dash = animator.GetCurrentAnimatorStateInfo(0).IsName("Dash");
            try
            {
                foreach (var renderer in shieldRenderers) renderer.enabled = false;
                foreach (var yaw in new[] { 150f, 180f, 210f })
                {
                    camera.fieldOfView = 34f;
                    // Dash views sit 1.15 m away at target height. Other states sit 0.9 m away and
                    // 9 cm higher.
                    camera.transform.position = target + Quaternion.Euler(0f, yaw, 0f) * forward * (dash ? 1.15f : 0.9f)
                        + (dash ? Vector3.zero : Vector3.up * 0.09f);
                    camera.transform.LookAt(target);
                    // Viewport x and y run from 0 to 1 across the image, so 0.25 to 0.75 keeps the
                    // collar in the centre half. z is depth in front of the camera.
                    var projected = camera.WorldToViewportPoint(target);
                    check(projected.z > camera.nearClipPlane && projected.x > 0.25f && projected.x < 0.75f
                        && projected.y > 0.25f && projected.y < 0.75f,
                        "neck-back review keeps animated collar centered at sample " + frame + " yaw " + yaw);
                    yield return null;
                    yield return new WaitForEndOfFrame();
                    if (isolate && yaw == 180f && (frame == 150 || frame == 156 || frame == 162 || frame == 247))
                        Debug.Log("[BramNeckRendererState] frame=" + frame + " enabled=" + neck.enabled
                            + " active=" + neck.gameObject.activeInHierarchy + " bones=" + neck.bones.Length
                            + " bounds=" + neck.bounds);
                    var shot = ScreenCapture.CaptureScreenshotAsTexture();
                    var path = Path.Combine(folder, $"neck-back-{frame:D3}-{yaw:F0}.png");
                    try
                    {
                        // The clean bytes are kept because each diagnostic draws into the texture.
                        // Reloading them gives every overlay a fresh copy of the screenshot.
                        var originalBytes = shot.EncodeToPNG();
                        File.WriteAllBytes(path, originalBytes);
                        if (isolate && yaw == 180f && (frame == 150 || frame == 156 || frame == 162 || frame == 247))
                        {
                            shot.LoadImage(originalBytes);
                            // Any state other than Dash is labelled Move in the vertex report.
                            var bodyTriangle = animator.GetCurrentAnimatorStateInfo(0).IsName("Dash") ? "Dash" : "Move";
                            var tracked = TraceBodyCollarVertices(shot, camera, body, neck, animator, folder, frame, yaw, bodyTriangle);
                            // Compares the number of traced vertices with the size of the fixed
                            // index table.
                            check(tracked == OuterCollarTraceVertices.Length,
                                "body collar source vertices project during animated sample " + frame);
                            if (frame == 156)
                            {
                                shot.LoadImage(originalBytes);
                                var hits = TraceBodyCollarPixels(shot, camera, body, folder, frame, yaw);
                                // At least 3 of the 9 scanned columns must hit a baked body
                                // triangle.
                                check(hits >= 3, "body ray diagnostic matches visible red collar triangles");
                            }
                        }
                        // Frame labels of 400 and above come from the LOD pass and get no overlay.
                        if (overlay && inner != null && frame < 400)
                        {
                            foreach (var cpuSkin in new[] { false, true })
                            {
                                shot.LoadImage(originalBytes);
                                var marked = MarkCollarEdges(shot, camera, piping, inner, neck, cpuSkin);
                                // Up to 140 points can be visible (4 lines of 35), and at least 20
                                // must land on screen.
                                check(marked >= 20, "neck-back " + (cpuSkin ? "CPU" : "baked") + " overlay projects collar and neck links at sample " + frame + " yaw " + yaw);
                                var markedPath = Path.Combine(folder, $"neck-back-{frame:D3}-{yaw:F0}-edges-" + (cpuSkin ? "cpu" : "bake") + ".png");
                                File.WriteAllBytes(markedPath, shot.EncodeToPNG());
                                Debug.Log("[BramCollarEdges] frame=" + frame + " yaw=" + yaw.ToString("F0")
                                    + " method=" + (cpuSkin ? "cpu" : "bake") + " markers=" + marked
                                    + " screen=" + Screen.width + "x" + Screen.height
                                    + " texture=" + shot.width + "x" + shot.height + " path=" + markedPath);
                            }
                        }
                    }
                    finally { UnityEngine.Object.Destroy(shot); }
                    Debug.Log("[BramNeckBackView] " + path);
                    // Each renderer is re-enabled in its own finally, so a failed capture cannot
                    // leave the body or piping hidden.
                    if (isolate && frame == 156 && yaw == 180f)
                    {
                        foreach (var renderer in new[] { piping, body })
                        {
                            var wasEnabled = renderer.enabled;
                            try
                            {
                                renderer.enabled = false;
                                yield return null;
                                yield return new WaitForEndOfFrame();
                                var isolated = ScreenCapture.CaptureScreenshotAsTexture();
                                var isolatedPath = Path.Combine(folder, $"neck-back-{frame:D3}-{yaw:F0}-without-" + (renderer == body ? "body" : "piping") + ".png");
                                try { File.WriteAllBytes(isolatedPath, isolated.EncodeToPNG()); }
                                finally { UnityEngine.Object.Destroy(isolated); }
                                Debug.Log("[BramCollarIsolation] " + isolatedPath);
                            }
                            finally { renderer.enabled = wasEnabled; }
                        }
                    }
                    // Neck-free shots at 180 degrees for three of the dash-related frames.
                    if (isolate && yaw == 180f && (frame == 156 || frame == 162 || frame == 247))
                    {
                        var wasEnabled = neck.enabled;
                        try
                        {
                            neck.enabled = false;
                            yield return null;
                            yield return new WaitForEndOfFrame();
                            var without = ScreenCapture.CaptureScreenshotAsTexture();
                            try { File.WriteAllBytes(Path.Combine(folder, $"neck-back-{frame:D3}-{yaw:F0}-without-neck.png"), without.EncodeToPNG()); }
                            finally { UnityEngine.Object.Destroy(without); }
                        }
                        finally { neck.enabled = wasEnabled; }
                    }
                }
                // Confirms there was a shield to remove, which is what makes these rear angles
                // unobstructed.
                check(shieldRenderers.Length > 0 && enabled.Any(value => value), "neck-back review captures three unobstructed rear angles at sample " + frame);
            }
            finally
            {
                for (var i = 0; i < shieldRenderers.Length; i++) shieldRenderers[i].enabled = enabled[i];
                camera.fieldOfView = fov;
                camera.transform.SetPositionAndRotation(position, rotation);
            }
        }

        /// <summary>
        /// Lets the game's FollowCamera position itself for 45 frames, then stops it so the
        /// corrected and baseline shots share one camera pose. It checks that the body centre lands
        /// in the middle of the view. Camera, follow state, body mesh and piping visibility are
        /// restored in finally.
        /// </summary>
        private static System.Collections.IEnumerator CaptureGameplayCamera(Camera camera, SkinnedMeshRenderer body,
            SkinnedMeshRenderer piping, Mesh baseline, string folder, int frame, Action<bool, string> check)
        {
            var follow = camera.GetComponent<FollowCamera>();
            check(follow != null && follow.Target != null, "collar gameplay review has the production follow target");
            // Gives up without shots when there is no follow camera or target, after recording the
            // failed check.
            if (follow == null || follow.Target == null) yield break;
            var position = camera.transform.position;
            var rotation = camera.transform.rotation;
            var fov = camera.fieldOfView;
            var followWasEnabled = follow.enabled;
            var current = body.sharedMesh;
            var pipingWasEnabled = piping.enabled;
            try
            {
                follow.enabled = true;
                // Runs while Run still has the animator frozen, so the camera settles on a still
                // pose.
                for (var settle = 0; settle < 45; settle++) yield return null;
                // Disabling before the end-of-frame wait keeps the camera fixed for both captures.
                follow.enabled = false;
                yield return new WaitForEndOfFrame();
                var center = camera.WorldToViewportPoint(body.bounds.center);
                // Accepts a body centre between 0.25 and 0.75 across and 0.2 and 0.8 up the
                // viewport.
                check(center.z > camera.nearClipPlane && center.x > 0.25f && center.x < 0.75f
                    && center.y > 0.2f && center.y < 0.8f,
                    "production follow camera frames Bram during dash sample " + frame);
                var capture = ScreenCapture.CaptureScreenshotAsTexture();
                try { File.WriteAllBytes(Path.Combine(folder, $"gameplay-camera-{frame:D3}-corrected.png"), capture.EncodeToPNG()); }
                finally { UnityEngine.Object.Destroy(capture); }
                // The baseline shot hides the piping and swaps in the uncorrected body mesh, from
                // the same frozen camera.
                if (baseline != null)
                {
                    body.sharedMesh = baseline;
                    piping.enabled = false;
                    yield return null;
                    yield return new WaitForEndOfFrame();
                    capture = ScreenCapture.CaptureScreenshotAsTexture();
                    try { File.WriteAllBytes(Path.Combine(folder, $"gameplay-camera-{frame:D3}-baseline.png"), capture.EncodeToPNG()); }
                    finally { UnityEngine.Object.Destroy(capture); }
                }
                Debug.Log("[BramGameplayCamera] frame=" + frame + " " + string.Format("fov={0:F1} ", camera.fieldOfView)
                    + string.Format("position={0:F2} target={1:F2}", camera.transform.position, follow.Target.position));
            }
            finally
            {
                body.sharedMesh = current;
                piping.enabled = pipingWasEnabled;
                follow.enabled = followWasEnabled;
                camera.fieldOfView = fov;
                camera.transform.SetPositionAndRotation(position, rotation);
            }
        }

        /// <summary>
        /// Scans nine fixed screen columns downward for the first reddish pixel. Each hit is cast
        /// as a ray against a temporary MeshCollider built from the body bake, and the triangle and
        /// its vertex indices are recorded. It marks hits green and misses red, writes a PNG and
        /// JSON, and returns the number of hits. The global backface query flag is raised for the
        /// duration and restored in finally.
        /// </summary>
        private static int TraceBodyCollarPixels(Texture2D shot, Camera camera, SkinnedMeshRenderer body,
            string folder, int frame, float yaw)
        {
            var baked = new Mesh();
            body.BakeMesh(baked);
            var marker = new GameObject("Bram baked body ray diagnostic");
            var backfaces = Physics.queriesHitBackfaces;
            try
            {
                Physics.queriesHitBackfaces = true;
                // Parenting with identity local pose puts the collider in the renderer's space,
                // matching BakeMesh's local-space vertices.
                marker.transform.SetParent(body.transform, false);
                var collider = marker.AddComponent<MeshCollider>();
                collider.sharedMesh = baked;
                var report = new BodyRayReport { frame = frame, yaw = yaw };
                var triangles = baked.triangles;
                foreach (var fraction in new[] { 0.36f, 0.42f, 0.48f, 0.54f, 0.6f, 0.66f, 0.72f, 0.78f, 0.84f })
                {
                    var x = Mathf.RoundToInt(shot.width * fraction);
                    // Texture rows count up from the bottom, so starting at 78% of the height and
                    // moving down scans from the top toward 28%.
                    var top = Mathf.RoundToInt(shot.height * 0.78f);
                    for (var y = top; y >= shot.height * 0.28f; y--)
                    {
                        var color = shot.GetPixel(x, y);
                        // A pixel counts as red when r is at least 0.15, at least 1.65 times g,
                        // and at least 1.4 times b. For example, (0.6, 0.3, 0.3) passes, while
                        // (0.4, 0.3, 0.2) fails because 0.4 is below 0.495.
                        if (color.r < 0.15f || color.r < color.g * 1.65f || color.r < color.b * 1.4f) continue;
                        // Scales the texture pixel to screen pixels, in case the screenshot size
                        // differs from the screen.
                        var screen = new Vector3((float)x * Screen.width / shot.width,
                            (float)y * Screen.height / shot.height, 0f);
                        var ray = camera.ScreenPointToRay(screen);
                        var sample = new BodyRaySample { x = x, y = y, color = color };
                        // Collider.Raycast only tests this collider, up to 20 m.
                        if (collider.Raycast(ray, out var hit, 20f)) sample.bakedTriangle = hit.triangleIndex;
                        var triangle = sample.bakedTriangle;
                        // Guards the index lookup so an out-of-range triangle leaves the vertex
                        // fields at -1.
                        if (triangle >= 0 && triangle * 3 + 2 < triangles.Length)
                        {
                            sample.vertex0 = triangles[triangle * 3];
                            sample.vertex1 = triangles[triangle * 3 + 1];
                            sample.vertex2 = triangles[triangle * 3 + 2];
                        }
                        report.samples.Add(sample);
                        DrawDisc(shot, new Vector2Int(x, y), 7, sample.bakedTriangle >= 0 ? Color.green : Color.red);
                        Debug.Log("[BramBodyRay] x=" + x + " y=" + y + string.Format(" rgb={0:F3}/{1:F3}/{2:F3} ", color.r, color.g, color.b)
                            + "bakedTriangle=" + sample.bakedTriangle + " vertices="
                            + sample.vertex0 + "/" + sample.vertex1 + "/" + sample.vertex2);
                        // Only the first red pixel in each column is sampled.
                        break;
                    }
                }
                shot.Apply(false, false);
                File.WriteAllBytes(Path.Combine(folder, $"neck-back-{frame:D3}-{yaw:F0}-body-rays.png"), shot.EncodeToPNG());
                File.WriteAllText(Path.Combine(folder, $"neck-back-{frame:D3}-{yaw:F0}-body-rays.json"), JsonUtility.ToJson(report, true));
                Debug.Log("[BramBodyRay] samples=" + report.samples.Count + " bakedHits="
                    + report.samples.Count(item => item.bakedTriangle >= 0) + " bakedVertices="
                    + baked.vertexCount + " bakedTriangles=" + triangles.Length / 3);
                return report.samples.Count(item => item.bakedTriangle >= 0);
            }
            finally
            {
                Physics.queriesHitBackfaces = backfaces;
                UnityEngine.Object.Destroy(marker);
                UnityEngine.Object.Destroy(baked);
            }
        }

        /// <summary>
        /// Traces the fixed body vertices on a frozen pose. Each one's world position and screen
        /// projection are recorded, along with its nearest neck vertex in world space, using the
        /// same neck selection as MeasureNeckGap. It also records angles between the upper torso
        /// and the neck and head bones. Markers are drawn into the screenshot, and a PNG and JSON
        /// are written. It returns the number of traced vertices and throws if either mesh's vertex
        /// count differs from what is expected.
        /// </summary>
        private static int TraceBodyCollarVertices(Texture2D shot, Camera camera, SkinnedMeshRenderer body,
            SkinnedMeshRenderer neck, Animator animator, string folder, int frame, float yaw, string state)
        {
            var bodyBake = new Mesh();
            var neckBake = new Mesh();
            try
            {
                body.BakeMesh(bodyBake);
                neck.BakeMesh(neckBake);
                // The fixed indices in OuterCollarTraceVertices are only meaningful for a body
                // bake of this size.
                if (bodyBake.vertexCount != 2827) throw new InvalidOperationException("Bram body collar trace source changed");
                var bodyPoints = bodyBake.vertices;
                var report = new BodyVertexReport { frame = frame, yaw = yaw, state = state };
                var neckRest = neck.sharedMesh.vertices;
                var neckUv = neck.sharedMesh.uv;
                var neckPoints = neckBake.vertices;
                if (neckRest.Length != neckPoints.Length || neckUv.Length != neckPoints.Length)
                    throw new InvalidOperationException("Bram neck trace source changed");
                for (var index = 0; index < neckPoints.Length; index++)
                {
                    // The negated form of MeasureNeckGap's filter, so both methods keep the same
                    // vertices.
                    if (neckRest[index].y > 1.64f || neckUv[index].x <= 0.22f || neckUv[index].x >= 0.55f || neckUv[index].y <= 0.84f) continue;
                    report.neckVertices.Add(new NeckVertexTrace { index = index, world = neck.transform.TransformPoint(neckPoints[index]) });
                }
                if (report.neckVertices.Count == 0) throw new InvalidOperationException("Bram neck trace selection is empty");
                var torso = animator.GetBoneTransform(HumanBodyBones.UpperChest);
                // Falls back to Chest when the rig maps no UpperChest bone.
                if (torso == null) torso = animator.GetBoneTransform(HumanBodyBones.Chest);
                var neckBone = animator.GetBoneTransform(HumanBodyBones.Neck);
                var headBone = animator.GetBoneTransform(HumanBodyBones.Head);
                report.upperTorsoBone = torso != null ? torso.name : "missing";
                report.neckBone = neckBone != null ? neckBone.name : "missing";
                report.headBone = headBone != null ? headBone.name : "missing";
                // Quaternion.Angle gives the smallest rotation in degrees between the two world
                // orientations.
                if (torso != null && neckBone != null) report.neckToUpperTorsoDegrees = Quaternion.Angle(torso.rotation, neckBone.rotation);
                if (torso != null && headBone != null) report.headToUpperTorsoDegrees = Quaternion.Angle(torso.rotation, headBone.rotation);
                Debug.Log("[BramBodyNeckPose] frame=" + frame + " state=" + state
                    + " neckToTorso=" + report.neckToUpperTorsoDegrees.ToString("F2") + "deg "
                    + "headToTorso=" + report.headToUpperTorsoDegrees.ToString("F2") + "deg neckVertices=" + report.neckVertices.Count);
                foreach (var sourceIndex in OuterCollarTraceVertices)
                {
                    var world = body.transform.TransformPoint(bodyPoints[sourceIndex]);
                    var screen = camera.WorldToScreenPoint(world);
                    NeckVertexTrace nearest = null;
                    var distance = float.MaxValue;
                    foreach (var candidate in report.neckVertices)
                    {
                        var value = Vector3.Distance(world, candidate.world);
                        if (value < distance) { distance = value; nearest = candidate; }
                    }
                    // nearest cannot be null here, because an empty selection already threw above.
                    var neckScreen = camera.WorldToScreenPoint(nearest.world);
                    report.vertices.Add(new BodyVertexTrace
                    {
                        index = sourceIndex, world = world, screen = screen,
                        nearestNeckIndex = nearest.index, nearestNeckWorld = nearest.world,
                        nearestNeckDistanceMeters = distance,
                        nearestNeckScreenDistancePixels = Vector2.Distance(screen, neckScreen)
                    });
                    // Screen pixels scaled to screenshot pixels.
                    var pixel = new Vector2Int(Mathf.RoundToInt(screen.x * shot.width / Screen.width),
                        Mathf.RoundToInt(screen.y * shot.height / Screen.height));
                    // Only points in front of the near plane are drawn, and DrawDisc clips
                    // anything off the texture.
                    if (screen.z > camera.nearClipPlane) DrawDisc(shot, pixel, 5, Color.cyan);
                    if (sourceIndex == 1282 || sourceIndex == 1296 || sourceIndex == 1322)
                    {
                        var neckPixel = new Vector2Int(Mathf.RoundToInt(neckScreen.x * shot.width / Screen.width),
                            Mathf.RoundToInt(neckScreen.y * shot.height / Screen.height));
                        if (screen.z > camera.nearClipPlane && neckScreen.z > camera.nearClipPlane)
                        {
                            DrawSegment(shot, pixel, neckPixel, Color.yellow, 1);
                            DrawDisc(shot, neckPixel, 4, Color.magenta);
                        }
                    }
                    Debug.Log("[BramBodyVertex] frame=" + frame + " state=" + state
                        + " index=" + sourceIndex + " " + string.Format("world={0:F4} screen={1:F1} ", world, screen)
                        + "nearestNeck=" + nearest.index + " " + string.Format("neckWorld={0:F4} distance={1:F4}m ", nearest.world, distance)
                        + string.Format("screenDistance={0:F1}px", Vector2.Distance(screen, neckScreen)));
                }
                shot.Apply(false, false);
                var path = Path.Combine(folder, $"neck-back-{frame:D3}-{yaw:F0}-body-vertices");
                File.WriteAllBytes(path + ".png", shot.EncodeToPNG());
                File.WriteAllText(path + ".json", JsonUtility.ToJson(report, true));
                return report.vertices.Count;
            }
            finally
            {
                UnityEngine.Object.Destroy(bodyBake);
                UnityEngine.Object.Destroy(neckBake);
            }
        }

        /// <summary>
        /// Draws four 35-point lines into the screenshot: candidate even vertices in green, piping
        /// even vertices in cyan, candidate odd vertices in yellow, and linked neck vertices in
        /// magenta. Points come from BakeMesh, or from SkinVertexWorld when cpuSkin is set. It
        /// returns how many points landed inside the texture, at most 140.
        /// </summary>
        private static int MarkCollarEdges(Texture2D shot, Camera camera, SkinnedMeshRenderer piping,
            SkinnedMeshRenderer inner, SkinnedMeshRenderer neck, bool cpuSkin)
        {
            var pipingBake = new Mesh();
            var innerBake = new Mesh();
            var neckBake = new Mesh();
            try
            {
                piping.BakeMesh(pipingBake);
                inner.BakeMesh(innerBake);
                neck.BakeMesh(neckBake);
                var links = new System.Collections.Generic.List<Vector2>();
                inner.sharedMesh.GetUVs(3, links);
                // The 35-ring layout requires exactly 70 vertices in both bakes and 70 link
                // entries.
                if (pipingBake.vertexCount != 70 || innerBake.vertexCount != 70 || links.Count != 70)
                    throw new InvalidOperationException("Bram collar overlay source links changed");
                var groups = new Vector3[4][] { new Vector3[35], new Vector3[35], new Vector3[35], new Vector3[35] };
                var piped = pipingBake.vertices;
                var lining = innerBake.vertices;
                var neckPoints = neckBake.vertices;
                // Parallel arrays indexed by group, which is why the inner renderer appears twice.
                var renderers = new[] { inner, piping, inner, neck };
                var bakedRows = new[] { lining, piped, lining, neckPoints };
                // Rest data is only gathered for the CPU path. It stays null otherwise, and World
                // never reads it then.
                var restRows = cpuSkin ? renderers.Select(renderer => renderer.sharedMesh.vertices).ToArray() : null;
                var weightRows = cpuSkin ? renderers.Select(renderer => renderer.sharedMesh.boneWeights).ToArray() : null;
                var bindRows = cpuSkin ? renderers.Select(renderer => renderer.sharedMesh.bindposes).ToArray() : null;
                var boneRows = cpuSkin ? renderers.Select(renderer => renderer.bones).ToArray() : null;
                for (var ring = 0; ring < 35; ring++)
                {
                    // Link entries at odd positions hold the neck vertex index for each ring.
                    var neckIndex = Mathf.RoundToInt(links[ring * 2 + 1].x);
                    if (neckIndex < 0 || neckIndex >= neckPoints.Length)
                        throw new InvalidOperationException("Bram collar overlay neck index changed");
                    groups[0][ring] = World(0, ring * 2);
                    groups[1][ring] = World(1, ring * 2);
                    groups[2][ring] = World(2, ring * 2 + 1);
                    groups[3][ring] = World(3, neckIndex);
                    // Baked points go through the renderer transform, while CPU-skinned points are
                    // already in world space.
                    Vector3 World(int row, int index)
                    {
                        return cpuSkin
                            ? SkinVertexWorld(restRows[row], weightRows[row], bindRows[row], boneRows[row], index)
                            : renderers[row].transform.TransformPoint(bakedRows[row][index]);
                    }
                }
                var colors = new[] { Color.green, Color.cyan, Color.yellow, Color.magenta };
                var scaleX = (float)shot.width / Screen.width;
                var scaleY = (float)shot.height / Screen.height;
                var markers = 0;
                for (var group = 0; group < groups.Length; group++)
                {
                    var previousPoint = Vector2Int.zero;
                    var previousVisible = false;
                    for (var ring = 0; ring < 35; ring++)
                    {
                        var screen = camera.WorldToScreenPoint(groups[group][ring]);
                        var point = new Vector2Int(Mathf.RoundToInt(screen.x * scaleX), Mathf.RoundToInt(screen.y * scaleY));
                        var visible = screen.z > camera.nearClipPlane && point.x >= 0 && point.x < shot.width
                            && point.y >= 0 && point.y < shot.height;
                        if (visible)
                        {
                            // Lines are two pixels in radius for the garment groups and one for
                            // the neck.
                            if (previousVisible) DrawSegment(shot, previousPoint, point, colors[group], group == 3 ? 1 : 2);
                            // Discs mark rings 0, 4, 8 up to 32, plus the last ring 34, giving ten
                            // per group.
                            if (ring % 4 == 0 || ring == 34) DrawDisc(shot, point, 4, colors[group]);
                            markers++;
                        }
                        // The previous point is updated even when hidden, so a line never bridges
                        // across an off-screen or behind-camera ring.
                        previousPoint = point;
                        previousVisible = visible;
                    }
                }
                shot.Apply(false, false);
                return markers;
            }
            finally
            {
                UnityEngine.Object.Destroy(pipingBake);
                UnityEngine.Object.Destroy(innerBake);
                UnityEngine.Object.Destroy(neckBake);
            }
        }

        /// <summary>
        /// Draws a thick line as discs at each step of the longer axis span, so steps plus one
        /// discs are drawn. Equal endpoints draw one disc. Segments longer than a third of the
        /// texture width are skipped, for example anything over 640 pixels on a 1920-wide shot.
        /// </summary>
        private static void DrawSegment(Texture2D shot, Vector2Int start, Vector2Int end, Color color, int radius)
        {
            var steps = Mathf.Max(Mathf.Abs(end.x - start.x), Mathf.Abs(end.y - start.y));
            if (steps > shot.width / 3) return;
            for (var step = 0; step <= steps; step++)
            {
                var t = steps == 0 ? 0f : (float)step / steps;
                DrawDisc(shot, new Vector2Int(Mathf.RoundToInt(Mathf.Lerp(start.x, end.x, t)),
                    Mathf.RoundToInt(Mathf.Lerp(start.y, end.y, t))), radius, color);
            }
        }

        /// <summary>
        /// Fills every pixel whose offset satisfies x squared plus y squared at most radius
        /// squared, clipped to the texture. A radius of 4 covers 49 pixels. The edits only become
        /// part of the texture after the caller applies them.
        /// </summary>
        private static void DrawDisc(Texture2D shot, Vector2Int center, int radius, Color color)
        {
            for (var y = -radius; y <= radius; y++)
            for (var x = -radius; x <= radius; x++)
            {
                if (x * x + y * y > radius * radius) continue;
                var px = center.x + x;
                var py = center.y + y;
                if (px >= 0 && px < shot.width && py >= 0 && py < shot.height) shot.SetPixel(px, py, color);
            }
        }
    }
}
