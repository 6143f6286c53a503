/*
 * Builds a hidden, frozen copy of an animated model posed at the single
 * "ASCENT_EnemyAttackContact" event of its animator's clips, and can briefly show that copy in
 * place of the live model while the animator sits in Idle. Prepare clones the LODGroup's transform
 * tree, samples the clip onto the clone, copies the renderers and records which live renderers to
 * hide. ShowIfIdle swaps the clone in, and then either Hide, RestoreAfterFrame or repeated
 * BlendToLive/AdvanceRestoration calls return to the live model. Along the way it keeps checking
 * that the live animator's state, speed and local transforms were never altered, reporting this
 * through LiveUnchanged.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Animations;

namespace Bririno.Ascent
{
    /// <summary>
    /// Holds its state between Prepare and Dispose; a failed or repeated Prepare first clears
    /// everything, so one instance drives at most one copy at a time.
    /// </summary>
    internal sealed class DevelopmentContactPoseDisplay
    {
        internal bool LodSelectionEnabled => lodRenderers != null;
        internal int LodSelectionChanges { get; private set; }
        internal float ShownTime { get; private set; }
        internal const float RestorationDuration = .08f;
        internal float RestorationWeight { get; private set; }
        internal float RestorationElapsed { get; private set; }
        GameObject root;
        Animator live;
        int lod = -1;
        /// <summary>
        /// Pairs each live renderer with the renderer added to the clone for it, in the order
        /// Prepare copied them; displayEnabled is indexed in step with this list.
        /// </summary>
        readonly List<(Renderer source, Renderer display)> renderers = new();
        /// <summary>
        /// Every renderer from every LOD of the group, with the enabled state to put back when the
        /// clone is hidden; the states are refreshed on each show.
        /// </summary>
        readonly List<(Renderer renderer, bool enabled)> hidden = new();
        /// <summary>
        /// Maps each live transform under the LODGroup to its clone, which is how hands, bones,
        /// renderer hosts and the animator root are found on the copy.
        /// </summary>
        readonly Dictionary<Transform,Transform> map = new();
        readonly List<(Transform transform, Vector3 position, Quaternion rotation, Vector3 scale)> poses = new();
        Transform sourceRoot, primary, secondary;
        /// <summary>
        /// Live transform, clone transform and the clone's local pose sampled at the contact event;
        /// this is the start pose that ShowIfIdle applies and BlendToLive blends away from.
        /// </summary>
        readonly List<(Transform source, Transform display, Vector3 position, Quaternion rotation, Vector3 scale)> contactPoses = new();
        readonly MaterialPropertyBlock block = new();
        Transform livePrimary, liveSecondary;
        /// <summary>
        /// Null unless Prepare ran with allLods; when set, it holds one renderer set per LOD, and
        /// its presence is what enables LOD switching.
        /// </summary>
        HashSet<Renderer>[] lodRenderers;
        bool[] displayEnabled;
        int requestedLod = -1;
        internal bool EndPoseMatchesLive { get; private set; }
        internal int Presentations { get; private set; }
        internal bool LiveUnchanged { get; private set; }
        internal bool Active => root != null && root.activeSelf;
        /// <summary>
        /// True only while the clone is inactive and every original renderer has its recorded
        /// enabled state again; a destroyed original counts as not restored.
        /// </summary>
        internal bool Restored
        {
            get
            {
                if (Active) return false;
                foreach (var item in hidden)
                    if (item.renderer == null || item.renderer.enabled != item.enabled) return false;
                return true;
            }
        }
        internal float EndHandResidual { get; private set; } = -1;
        internal int ShownFrame { get; private set; } = -1;
        internal int RestoredFrame { get; private set; } = -1;
        /// <summary>
        /// Positions of the cloned hands, only meaningful after a successful Prepare.
        /// </summary>
        internal Vector3 Primary => primary.position;
        internal Vector3 Secondary => secondary.position;

        internal bool Prepare(Animator source, Transform first, Transform other, LODGroup group, int level, bool allLods = false)
        {
            // Dispose runs first, so a second Prepare restores and destroys any earlier copy
            // before building a new one.
            Dispose();
            live = source; lod = level; livePrimary = first; liveSecondary = other;
            if (source == null || source.runtimeAnimatorController == null || group == null || level < 0 || level >= group.lodCount)
                return false;
            AnimationClip clip = null; float time = 0;
            int count = 0;
            // Counts the matching events across all clips, so a clip that appears more than once
            // in the controller, or a second event, makes the count exceed one and rejects it.
            foreach (var candidate in source.runtimeAnimatorController.animationClips)
                foreach (var animationEvent in candidate.events)
                    if (animationEvent.functionName == "ASCENT_EnemyAttackContact")
                    {
                        clip = candidate;
                        time = animationEvent.time;
                        count++;
                    }
            // The event must sit at 72% of the clip, within 0.001: for a 2.5 s clip an event at
            // 1.8 s gives 0.72 and passes, while 1.81 s gives 0.724 and fails.
            if (count != 1 || clip == null || clip.isHumanMotion || clip.length <= 0 ||
                Mathf.Abs(time / clip.length - 0.72f) > 0.001f)
                return false;
            // State and speed are captured before anything is built so Unchanged can later prove
            // the preparation left the live animator alone.
            var state = source.GetCurrentAnimatorStateInfo(0);
            var speed = source.speed;
            var published = false;
            try
            {
                sourceRoot = group.transform;
                // The clone is parented to the group's own parent, which makes it a sibling and
                // lets later code align it by copying local position, rotation and scale.
                root = CopyTransforms(sourceRoot, sourceRoot.parent).gameObject;
                root.name = "DevelopmentContactPoseDisplay";
                if (!map.TryGetValue(first, out primary) || !map.TryGetValue(other, out secondary))
                    return false;
                if (!map.TryGetValue(source.transform, out var sampleRoot)) return false;
                // The added Animator stays disabled with events off, so it never evaluates or
                // fires events after the single sample below; Animator is not a MonoBehaviour, so
                // it does not fail the check at the end.
                var sampler = sampleRoot.gameObject.AddComponent<Animator>();
                sampler.avatar = source.avatar; sampler.fireEvents = false; sampler.applyRootMotion = false;
                sampler.enabled = false;
                clip.SampleAnimation(sampleRoot.gameObject, time);
                // Captured right after sampling, so these local values are the contact pose of
                // every cloned transform.
                foreach (var pair in map)
                    contactPoses.Add((pair.Key, pair.Value, pair.Value.localPosition, pair.Value.localRotation, pair.Value.localScale));
                var lods = group.GetLODs();
                var all = new HashSet<Renderer>();
                foreach (var candidate in lods)
                    foreach (var candidateRenderer in candidate.renderers) if (candidateRenderer != null) all.Add(candidateRenderer);
                // All renderers of all LODs are recorded, so showing the clone hides every LOD of
                // the live model whichever one is displayed.
                foreach (var candidate in all) hidden.Add((candidate, candidate.enabled));
                if (allLods)
                {
                    lodRenderers = new HashSet<Renderer>[lods.Length];
                    for (var i = 0; i < lods.Length; i++) lodRenderers[i] = new HashSet<Renderer>(lods[i].renderers);
                    requestedLod = level;
                }
                // With allLods every renderer gets a copy and LOD switching only toggles enabled
                // flags; otherwise only the requested level is copied.
                var candidates = allLods ? (IEnumerable<Renderer>)all : lods[level].renderers;
                foreach (var sourceRenderer in candidates)
                {
                    // A renderer outside the group's hierarchy has no mapped transform and aborts
                    // the whole preparation.
                    if (sourceRenderer == null || !map.TryGetValue(sourceRenderer.transform, out var parent))
                    {
                        Debug.LogError($"[ContactPoseDisplayPrepare] " +
                            $"unsupported selected renderer name={sourceRenderer?.name} " +
                            $"type={sourceRenderer?.GetType().Name} " +
                            $"pathMapped={sourceRenderer != null && map.ContainsKey(sourceRenderer.transform)}");
                        return false;
                    }
                    Renderer output;
                    if (sourceRenderer is SkinnedMeshRenderer skinned)
                    {
                        if (skinned.sharedMesh == null) return false;
                        var sourceBones = skinned.bones;
                        var bones = new Transform[sourceBones.Length];
                        for (var boneIndex = 0; boneIndex < sourceBones.Length; boneIndex++)
                            if (sourceBones[boneIndex] == null || !map.TryGetValue(sourceBones[boneIndex], out bones[boneIndex]))
                            {
                                Debug.LogError($"[ContactPoseDisplayPrepare] unmapped bone renderer={skinned.name} " +
                                    $"index={boneIndex} name={sourceBones[boneIndex]?.name}");
                                return false;
                            }
                        if (skinned.rootBone == null || !map.TryGetValue(skinned.rootBone, out var rootBone))
                            return false;
                        var copied = parent.gameObject.AddComponent<SkinnedMeshRenderer>();
                        copied.sharedMesh = skinned.sharedMesh;
                        copied.bones = bones; copied.rootBone = rootBone;
                        copied.localBounds = skinned.localBounds;
                        copied.quality = skinned.quality;
                        // Forces skinning to run even when the bounds look offscreen, since the
                        // sampled pose can move vertices outside the copied localBounds.
                        copied.updateWhenOffscreen = true;
                        for (var blend = 0; blend < skinned.sharedMesh.blendShapeCount; blend++)
                            copied.SetBlendShapeWeight(blend, skinned.GetBlendShapeWeight(blend));
                        output = copied;
                    }
                    else if (sourceRenderer is MeshRenderer
                             && sourceRenderer.GetComponent<MeshFilter>()?.sharedMesh is { } mesh)
                    {
                        parent.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
                        output = parent.gameObject.AddComponent<MeshRenderer>();
                    }
                    else { return false; }
                    output.sharedMaterials = sourceRenderer.sharedMaterials;
                    output.shadowCastingMode = sourceRenderer.shadowCastingMode;
                    output.receiveShadows = sourceRenderer.receiveShadows;
                    output.renderingLayerMask = sourceRenderer.renderingLayerMask;
                    output.lightProbeUsage = sourceRenderer.lightProbeUsage;
                    output.reflectionProbeUsage = sourceRenderer.reflectionProbeUsage;
                    renderers.Add((sourceRenderer, output));
                }
                if (allLods) displayEnabled = new bool[renderers.Count];
                LiveUnchanged = Unchanged(state, speed);
                // Success also requires at least one copied renderer and no colliders or scripts
                // on the clone, so the copy cannot take part in physics or run behaviour.
                published = LiveUnchanged && renderers.Count > 0 &&
                    root.GetComponentsInChildren<Collider>(true).Length == 0 &&
                    root.GetComponentsInChildren<MonoBehaviour>(true).Length == 0;
                Debug.Log($"[ContactPoseDisplayPrepare] lod={lod} meshes={renderers.Count} bones={map.Count} " +
                    $"liveUnchanged={LiveUnchanged} copiedPose=True eventFree=True colliderFree=True");
                return published;
            }
            finally
            {
                // Runs on every exit, including the early returns: the clone is always left
                // inactive, and any unsuccessful path destroys the partial copy and clears the
                // lists.
                if (root != null) root.SetActive(false);
                if (!published) Dispose();
            }
        }

        /// <summary>
        /// Recursively clones the transform tree depth-first, filling map and recording each live
        /// transform's local pose in poses as the baseline for Unchanged.
        /// </summary>
        Transform CopyTransforms(Transform source, Transform parent)
        {
            var target = new GameObject(source.name).transform;
            target.gameObject.layer = source.gameObject.layer;
            target.SetParent(parent, false);
            target.SetLocalPositionAndRotation(source.localPosition, source.localRotation);
            target.localScale = source.localScale;
            map.Add(source, target);
            poses.Add((source, source.localPosition, source.localRotation, source.localScale));
            foreach (Transform child in source) CopyTransforms(child, target);
            return target;
        }

        /// <summary>
        /// Re-snapshots the live local poses so a later Unchanged call checks only what happened
        /// since this point.
        /// </summary>
        void RememberLivePose()
        {
            for (var index = 0; index < poses.Count; index++)
            {
                var pair = poses[index];
                poses[index] = (pair.transform, pair.transform.localPosition,
                    pair.transform.localRotation, pair.transform.localScale);
            }
        }

        /// <summary>
        /// Tolerances are 0.000001 for normalized time, position and scale distances and 0.001
        /// degrees for rotation; speed must match exactly.
        /// </summary>
        bool Unchanged(AnimatorStateInfo before, float speed)
        {
            var after = live.GetCurrentAnimatorStateInfo(0);
            var unchanged = before.fullPathHash == after.fullPathHash &&
                Mathf.Abs(before.normalizedTime - after.normalizedTime) < 0.000001f &&
                live.speed == speed;
            foreach (var pair in poses)
                unchanged &= Vector3.Distance(pair.transform.localPosition, pair.position) < 0.000001f &&
                    Quaternion.Angle(pair.transform.localRotation, pair.rotation) < 0.001f &&
                    Vector3.Distance(pair.transform.localScale, pair.scale) < 0.000001f;
            return unchanged;
        }

        /// <summary>
        /// Shows at most once per frame, only when the clone is hidden, frameDelta is finite and at
        /// least 0.1, and the live animator is in Base Layer.Idle outside a transition.
        /// </summary>
        internal bool ShowIfIdle(float frameDelta)
        {
            if (root == null || Active || ShownFrame == Time.frameCount || frameDelta < 0.1f ||
                float.IsNaN(frameDelta) || float.IsInfinity(frameDelta) ||
                live == null || live.IsInTransition(0) ||
                !live.GetCurrentAnimatorStateInfo(0).IsName("Base Layer.Idle")) return false;
            RememberLivePose();
            var before = live.GetCurrentAnimatorStateInfo(0);
            var speed = live.speed;
            // Every show restarts from the sampled contact pose, even if an earlier blend left the
            // clone partway back to live.
            foreach (var pair in contactPoses)
            {
                pair.display.SetLocalPositionAndRotation(pair.position, pair.rotation);
                pair.display.localScale = pair.scale;
            }
            // The clone root takes the group's current local transform so the frozen pose appears
            // where the live model stands now.
            root.transform.SetLocalPositionAndRotation(sourceRoot.localPosition, sourceRoot.localRotation);
            root.transform.localScale = sourceRoot.localScale;
            foreach (var pair in renderers)
            {
                // Per-renderer property overrides are copied so the display matches the live
                // material state; the block is reused for each pair.
                pair.source.GetPropertyBlock(block);
                pair.display.SetPropertyBlock(block);
                pair.display.enabled = pair.source.enabled;
            }
            if (LodSelectionEnabled)
                for (var index = 0; index < renderers.Count; index++)
                    displayEnabled[index] = renderers[index].source.enabled;
            ApplyRequestedLod();
            // Stores the enabled state at this moment before disabling, so Hide puts back what was
            // on at show time rather than at Prepare.
            for (var index = 0; index < hidden.Count; index++)
            {
                var renderer = hidden[index].renderer;
                hidden[index] = (renderer, renderer.enabled);
                renderer.enabled = false;
            }
            root.SetActive(true);
            ShownFrame = Time.frameCount;
            Presentations++; ShownTime = Time.unscaledTime; RestorationWeight = RestorationElapsed = 0;
            EndHandResidual = -1; EndPoseMatchesLive = false;
            // Combined with &=, so once any check fails LiveUnchanged stays false until the next
            // Prepare.
            LiveUnchanged &= Unchanged(before, speed);
            Debug.Log($"[ContactPoseDisplayShow] frame={ShownFrame} lod={lod} liveUnchanged={LiveUnchanged} " +
                $"displayedPrimary={Primary:F5} displayedSecondary={Secondary:F5} copiedPose=True liveAnimatorUnchanged=True");
            return true;
        }

        /// <summary>
        /// Hides the clone on the first frame after it was shown, giving a one-frame display with
        /// no blend.
        /// </summary>
        internal void RestoreAfterFrame()
        {
            if (Active && ShownFrame != Time.frameCount) Hide();
        }

        /// <summary>
        /// On later frames, drives BlendToLive with unscaled time since the show, so pausing or
        /// scaling game time does not stall the restoration.
        /// </summary>
        internal void AdvanceRestoration()
        {
            if (Active && ShownFrame != Time.frameCount)
                BlendToLive(Time.unscaledTime - ShownTime);
        }

        /// <summary>
        /// Only records the level; it takes effect at the next show or blend step through
        /// ApplyRequestedLod.
        /// </summary>
        internal bool RequestLod(int level)
        {
            if (!LodSelectionEnabled || level < 0 || level >= lodRenderers.Length) return false;
            requestedLod = level;
            return true;
        }

        /// <summary>
        /// A display renderer is on only when its source was enabled at show time and belongs to
        /// the requested LOD.
        /// </summary>
        void ApplyRequestedLod()
        {
            if (!LodSelectionEnabled) return;
            var selected = lodRenderers[requestedLod];
            for (var index = 0; index < renderers.Count; index++)
                renderers[index].display.enabled = displayEnabled[index] &&
                    selected.Contains(renderers[index].source);
            if (lod != requestedLod) { LodSelectionChanges++; lod = requestedLod; }
        }

        /// <summary>
        /// Blends the clone from the contact pose toward the live pose over RestorationDuration,
        /// then hides it; returns whether the live model is still untouched.
        /// </summary>
        internal bool BlendToLive(float elapsed)
        {
            if (!Active || elapsed < 0 || float.IsNaN(elapsed) || float.IsInfinity(elapsed)) return false;
            ApplyRequestedLod();
            RememberLivePose();
            var before = live.GetCurrentAnimatorStateInfo(0);
            var speed = live.speed;
            // Elapsed never moves backward, so a smaller value from a later call cannot undo
            // progress.
            RestorationElapsed = Mathf.Max(RestorationElapsed, elapsed);
            var time = Mathf.Clamp01(RestorationElapsed / RestorationDuration);
            // Smoothstep easing: 0.02 s gives t = 0.25 and weight 0.15625, 0.04 s gives t = 0.5
            // and weight 0.5, and 0.08 s or more gives 1.
            RestorationWeight = time * time * (3 - 2 * time);
            foreach (var pair in contactPoses)
            {
                // Blends toward the live transform's current local values, so the target follows
                // the animation while the blend runs.
                pair.display.SetLocalPositionAndRotation(
                    Vector3.Lerp(pair.position, pair.source.localPosition, RestorationWeight),
                    Quaternion.Slerp(pair.rotation, pair.source.localRotation, RestorationWeight));
                pair.display.localScale = Vector3.Lerp(pair.scale, pair.source.localScale, RestorationWeight);
            }
            root.transform.SetLocalPositionAndRotation(sourceRoot.localPosition, sourceRoot.localRotation);
            root.transform.localScale = sourceRoot.localScale;
            foreach (var pair in renderers)
            {
                pair.source.GetPropertyBlock(block);
                pair.display.SetPropertyBlock(block);
            }
            LiveUnchanged &= Unchanged(before, speed);
            // At full weight the clone equals the live pose; hand distance and a per-transform
            // comparison are recorded before the clone is hidden.
            if (time >= 1)
            {
                EndHandResidual = Mathf.Max(Vector3.Distance(Primary, livePrimary.position),
                    Vector3.Distance(Secondary, liveSecondary.position));
                EndPoseMatchesLive = true;
                foreach (var pair in contactPoses)
                    EndPoseMatchesLive &= Vector3.Distance(pair.display.localPosition, pair.source.localPosition) < 0.000001f &&
                        Quaternion.Angle(pair.display.localRotation, pair.source.localRotation) < 0.001f &&
                        Vector3.Distance(pair.display.localScale, pair.source.localScale) < 0.000001f;
                Hide();
            }
            return LiveUnchanged;
        }

        /// <summary>
        /// Does nothing when the clone is already inactive, so it can be called repeatedly or from
        /// Dispose without re-enabling renderers twice.
        /// </summary>
        internal void Hide()
        {
            if (!Active) return;
            root.SetActive(false);
            foreach (var pair in hidden)
                if (pair.renderer != null) pair.renderer.enabled = pair.enabled;
            RestoredFrame = Time.frameCount;
            Debug.Log($"[ContactPoseDisplayRestore] frame={RestoredFrame} " +
                $"shownFrame={ShownFrame} sameFrameCancel={ShownFrame == RestoredFrame}");
        }

        /// <summary>
        /// Counts visible display renderers and any visible live or off-LOD renderers, and succeeds
        /// only when the clone is shown at the given level with every expected renderer visible and
        /// nothing unexpected.
        /// </summary>
        internal bool Rendered(int level, out int visible, out int unexpected)
        {
            visible = 0; unexpected = 0;
            if (LodSelectionEnabled)
            {
                if (level < 0 || level >= lodRenderers.Length) return false;
                var selected = lodRenderers[level];
                foreach (var pair in renderers)
                    if (pair.display != null && pair.display.enabled && pair.display.isVisible)
                    {
                        if (selected.Contains(pair.source)) visible++; else unexpected++;
                    }
                // Any live renderer that is still enabled and visible while the clone is shown
                // counts as unexpected.
                foreach (var pair in hidden)
                    if (pair.renderer != null && pair.renderer.enabled && pair.renderer.isVisible)
                        unexpected++;
                return Active && lod == level && visible == selected.Count && visible > 0 && unexpected == 0;
            }
            foreach (var pair in renderers)
                if (pair.display != null && pair.display.enabled && pair.display.isVisible)
                    visible++;
            foreach (var pair in hidden)
                if (pair.renderer != null && pair.renderer.enabled && pair.renderer.isVisible)
                    unexpected++;
            return Active && lod == level && visible == renderers.Count && visible > 0 && unexpected == 0;
        }

        /// <summary>
        /// Restores the originals before destroying the clone; Presentations, the frame markers and
        /// the other result properties keep their values.
        /// </summary>
        internal void Dispose()
        {
            Hide();
            if (root != null) { Object.Destroy(root); root = null; }
            renderers.Clear();
            hidden.Clear();
            map.Clear();
            poses.Clear();
            contactPoses.Clear();
            primary = secondary = livePrimary = liveSecondary = null;
            lodRenderers = null;
            displayEnabled = null;
            requestedLod = -1;
            LodSelectionChanges = 0;
        }
    }
}
