/*
 * Measures how many pixels the shared hair cap covers, so that coverage jumps during motion,
 * animation and LOD switching can be reported and checked. The cap is moved onto a free layer and
 * drawn with a copy of its material that has `_CoverageDiagnostic` set to 1. A camera that sees
 * only that layer renders it into an MSAA texture. `Area` sums the red channel of the resolved
 * pixels. Each phase stores its samples in a `Result`. `Finalize` then puts the captured renderer,
 * camera and animator state back and writes the JSON report. The caller's `check` callback
 * receives each pass/fail condition with a message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Bririno.Ascent
{
    // Production hair-cap coverage, not every rendered hair strand. It renders only
    // that shared cap, through a diagnostic copy of its material on an unused layer,
    // and verifies that a missing cap is detected.
    public static class BramHairTemporalProbe
    {
        /// <summary>
        /// One measured frame in the report. `distance`, `reference` and `ratio` are set only by
        /// the LOD phase; other phases leave them at zero.
        /// </summary>
        [Serializable]
        private sealed class Sample
        {
            public string phase;
            public int index;
            public float distance;
            public float area;
            public float reference;
            public float ratio;
        }

        /// <summary>
        /// Report body serialized by `JsonUtility`. `result` stays RUNNING until every phase
        /// finishes, and `Finalize` rewrites any non-PASS value as FAIL.
        /// </summary>
        [Serializable]
        private sealed class Result
        {
            public string result = "RUNNING";
            public string scope = "Actual cap coverage; rigid motion, sampled production Move blend tree at two speeds, automatic LOD versus forced LOD0. Not all-strand shimmer or gameplay certification.";
            /// <summary>
            /// `width` and `height` match the 1024 by 1024 render targets. `msaa` is filled from
            /// the sample count the texture actually received.
            /// </summary>
            public int width = 1024, height = 1024, msaa;
            public float lodBias, staticVariation, maximumMotionStep, maximumAnimatedStep, headExcursion;
            public List<Sample> samples = new List<Sample>();
        }

        public static IEnumerator Run(SkinnedMeshRenderer[] skins, Animator animator,
                                      Camera camera, Vector3 forward, string directory,
                                      Action<bool, string> check)
        {
            // `Single` throws unless exactly one renderer has each name, so a renamed or
            // duplicated cap or eyes mesh stops the probe before any state is changed.
            var cap = skins.Single(r => r.name == "Reviewed HairCap");
            var eyes = skins.Single(r => r.name == "Reviewed Eyes");
            var lod = cap.GetComponentInParent<CharacterVisual>().GetComponentInChildren<LODGroup>();
            var visual = cap.GetComponentInParent<CharacterVisual>();
            // The cap must appear in every LOD level; otherwise automatic LOD selection could
            // legitimately drop coverage and the ratio checks below would be meaningless.
            check(lod.GetLODs().All(l => l.renderers.Contains(cap)),
                  "temporal cap is shared by every authored LOD");

            var original = cap.sharedMaterial;
            var mesh = cap.sharedMesh;
            // The production material must ship with the diagnostic off. Only the copy made on the
            // next line turns it on.
            check(original.HasProperty("_CoverageDiagnostic")
                  && original.GetFloat("_CoverageDiagnostic") == 0,
                  "production hair coverage diagnostic is disabled");
            // Working on a copy leaves the shared production material untouched. The copy is
            // destroyed in `Finalize`.
            var whiteSource = new Material(original); whiteSource.SetFloat("_CoverageDiagnostic", 1);
            var originalBlock = new MaterialPropertyBlock();
            cap.GetPropertyBlock(originalBlock, 0);
            // Collects every layer used by any renderer in the scene. This lets the cap be
            // isolated on a layer that nothing else draws to.
            var occupied = UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None).Select(r => r.gameObject.layer).ToHashSet();
            // Candidates are layers 20 through 31, and the highest free one is taken. If all are
            // occupied, `LastOrDefault` yields 0, which fails the following check.
            int layer = Enumerable.Range(20, 12).LastOrDefault(i => !occupied.Contains(i));
            check(layer >= 20, "temporal coverage uses an otherwise unused render layer");
            int originalLayer = cap.gameObject.layer;
            bool originalCapEnabled = cap.enabled;
            bool originalVisualEnabled = visual.enabled;
            var root = animator.transform;
            var rootPosition = root.position;
            var rootRotation = root.rotation;
            // The pose snapshot covers every transform under the animator root, in the order the
            // order-dependent restore loops rely on.
            var pose = root.GetComponentsInChildren<Transform>();
            var posePositions = pose.Select(t => t.localPosition).ToArray();
            var poseRotations = pose.Select(t => t.localRotation).ToArray();
            var originalState = animator.GetCurrentAnimatorStateInfo(0);
            var floatNames = new[] { "Speed", "MoveDirectionX", "MoveDirectionZ", "LocomotionPhase", "LocomotionRate" };
            var floatValues = floatNames.Select(n => animator.GetFloat(n)).ToArray();
            bool moving = animator.GetBool("IsMoving"), acting = animator.GetBool("IsActing");
            var originalCulling = animator.cullingMode;
            float originalSpeed = animator.speed;
            float originalFov = camera.fieldOfView, originalAspect = camera.aspect;
            Vector3 originalCameraPosition = camera.transform.position;
            Quaternion originalCameraRotation = camera.transform.rotation;
            var originalTarget = camera.targetTexture;
            int originalMask = camera.cullingMask;
            var originalClear = camera.clearFlags;
            var originalBackground = camera.backgroundColor;
            bool originalMsaa = camera.allowMSAA, originalHdr = camera.allowHDR;
            var cameraData = camera.GetComponent<UniversalAdditionalCameraData>();
            // A camera without URP additional data counts as having post-processing off. It is
            // left untouched on restore.
            bool originalPostprocess = cameraData != null && cameraData.renderPostProcessing;
            var previousActive = RenderTexture.active;
            var render = new RenderTexture(1024, 1024, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
            var desc = render.descriptor; desc.msaaSamples = 4;
            render.antiAliasing = Mathf.Max(1, SystemInfo.GetRenderTextureSupportedMSAASampleCount(desc));
            render.Create();
            var resolved = new RenderTexture(1024, 1024, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
            resolved.Create();
            var pixels = new Texture2D(1024, 1024, TextureFormat.RGBA32, false, true);
            var result = new Result { msaa = render.antiAliasing, lodBias = QualitySettings.lodBias };

            // Resolves the MSAA target into `resolved`, because `ReadPixels` reads from the active
            // non-multisampled texture. It then sums red as a fraction of 255. A fully red pixel
            // adds 1, so the maximum is 1,048,576, and 40,000 means roughly 40,000 covered pixels.
            // `RenderTexture.active` is put back before returning.
            float Area()
            {
                Graphics.Blit(render, resolved);
                RenderTexture.active = resolved;
                pixels.ReadPixels(new Rect(0, 0, 1024, 1024), 0, 0, false);
                RenderTexture.active = previousActive;
                NativeArray<Color32> colors = pixels.GetRawTextureData<Color32>();
                double sum = 0;
                for (int i = 0; i < colors.Length; i++) sum += colors[i].r / 255.0;
                return (float)sum;
            }
            // Restores the animator parameters and state first. `Update(0)` applies that state,
            // and then the exact local transforms are written over it. This makes the pose match
            // the snapshot even if evaluation differs slightly.
            void Restore()
            {
                for (int i = 0; i < floatNames.Length; i++) animator.SetFloat(floatNames[i], floatValues[i]);
                animator.SetBool("IsMoving", moving); animator.SetBool("IsActing", acting);
                animator.Play(originalState.fullPathHash, 0, originalState.normalizedTime); animator.Update(0);
                for (int i = 0; i < pose.Length; i++) { pose[i].localPosition = posePositions[i]; pose[i].localRotation = poseRotations[i]; }
            }
            // Places the camera along `forward` from `center` at the given distance, then aims it
            // back at `center`.
            void Framing(Vector3 center, float distance)
            {
                camera.transform.position = center + forward * distance;
                camera.transform.LookAt(center);
            }
            // Undoes every change made in the `try` block, releases and destroys the temporary
            // textures, and always writes the report. A run that ends early still leaves RUNNING
            // in `result`, so it is written as FAIL.
            void Finalize()
            {
                Restore();
                root.SetPositionAndRotation(rootPosition, rootRotation);
                animator.speed = originalSpeed; animator.cullingMode = originalCulling;
                visual.enabled = originalVisualEnabled;
                cap.gameObject.layer = originalLayer; cap.sharedMaterial = original;
                cap.SetPropertyBlock(originalBlock, 0); cap.enabled = originalCapEnabled;
                lod.ForceLOD(-1);
                camera.targetTexture = originalTarget; camera.aspect = originalAspect;
                camera.fieldOfView = originalFov;
                camera.transform.SetPositionAndRotation(originalCameraPosition, originalCameraRotation);
                camera.cullingMask = originalMask; camera.clearFlags = originalClear;
                camera.backgroundColor = originalBackground; camera.allowMSAA = originalMsaa;
                camera.allowHDR = originalHdr;
                if (cameraData != null) cameraData.renderPostProcessing = originalPostprocess;
                RenderTexture.active = previousActive;
                UnityEngine.Object.Destroy(whiteSource);
                render.Release(); resolved.Release();
                UnityEngine.Object.Destroy(render); UnityEngine.Object.Destroy(resolved); UnityEngine.Object.Destroy(pixels);
                if (result.result != "PASS") result.result = "FAIL";
                var reportPath = Path.Combine(directory, "hair-temporal-coverage.json");
                File.WriteAllText(reportPath, JsonUtility.ToJson(result, true));
                Debug.Log($"[HairTemporal] {result.result} samples={result.samples.Count} staticVariation={result.staticVariation:F6} maxMotionStep={result.maximumMotionStep:F6} maxAnimatedStep={result.maximumAnimatedStep:F6} headExcursion={result.headExcursion:F6} report={reportPath}");
            }

            // The `finally` runs when the iterator finishes or throws, or when its enumerator is
            // disposed. That means restoration does not depend on every phase completing.
            try
            {
                check(render.IsCreated() && resolved.IsCreated() && render.antiAliasing >= 2,
                      "temporal coverage render targets have supported MSAA");
                // `AlwaysAnimate` keeps the animator evaluating even when its renderers are culled
                // or invisible. A speed of 0 freezes the pose between the manual `Update` calls,
                // so frame timing cannot move the hair.
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate; animator.speed = 0;
                visual.enabled = false;
                // Clearing the property block removes per-renderer overrides that would otherwise
                // replace values from the diagnostic material.
                cap.gameObject.layer = layer; cap.sharedMaterial = whiteSource; cap.SetPropertyBlock(null, 0);
                camera.targetTexture = render; camera.aspect = 1; camera.fieldOfView = 35;
                // The mask leaves only the cap's layer. The solid black clear keeps the background
                // at zero red. HDR and post-processing are disabled so the output is not
                // tone-mapped or otherwise altered.
                camera.allowMSAA = true; camera.allowHDR = false; camera.cullingMask = 1 << layer;
                camera.clearFlags = CameraClearFlags.SolidColor; camera.backgroundColor = Color.black;
                if (cameraData != null) cameraData.renderPostProcessing = false;
                lod.ForceLOD(0);
                // Frames a point 2 cm above the centre of the eye bounds, 0.75 m away.
                var center = eyes.bounds.center + Vector3.up * 0.02f;
                Framing(center, 0.75f);
                // Several frames pass before the first read. Each read then waits for end of
                // frame, so the camera has rendered into `render` before `Area` samples it.
                for (int i = 0; i < 4; i++) yield return null;
                yield return new WaitForEndOfFrame();
                float positive = Area();
                check(positive > 1000f, "temporal positive control renders substantial hair coverage");

                // Negative control: with the cap disabled, nothing on the isolated layer draws, so
                // the area should be essentially zero.
                cap.enabled = false;
                yield return null;
                yield return new WaitForEndOfFrame();
                float negative = Area();
                cap.enabled = originalCapEnabled;
                check(negative < 0.1f, "temporal negative control detects a completely missing hair cap");

                // Sixteen readings of an unchanged scene. Any spread between them comes from
                // rendering alone.
                float low = float.PositiveInfinity, high = 0;
                for (int i = 0; i < 16; i++)
                {
                    yield return null;
                    yield return new WaitForEndOfFrame();
                    var v = Area(); low = Mathf.Min(low, v); high = Mathf.Max(high, v);
                    result.samples.Add(new Sample { phase = "static", index = i, area = v });
                }
                // Relative spread, with the denominator kept at 1 or more. For example, high
                // 40,000 and low 39,900 give 0.0025, which passes the 0.005 limit.
                result.staticVariation = (high - low) / Mathf.Max(1, high);
                check(result.staticVariation < 0.005f, "static rendered cap coverage varies by less than 0.5 percent");

                // The focus point is stored in root-local space, so the camera keeps tracking the
                // same spot on the head as the root moves.
                var focus = root.InverseTransformPoint(center);
                float previous = 0;
                for (int i = 0; i < 72; i++)
                {
                    // `i / 71` spans 0 to 1 inclusive, so the 72 samples cover one closed cycle.
                    // The root sways up to 8 cm sideways and 55 degrees of yaw. The camera dollies
                    // from 0.75 m out to 1.05 m at phase π and back.
                    float phase = i / 71f * Mathf.PI * 2;
                    root.SetPositionAndRotation(rootPosition + Vector3.right * (Mathf.Sin(phase) * 0.08f),
                                                Quaternion.AngleAxis(Mathf.Sin(phase) * 55f, Vector3.up) * rootRotation);
                    Framing(root.TransformPoint(focus), 0.75f + 0.15f * (1 - Mathf.Cos(phase)));
                    yield return null;
                    yield return new WaitForEndOfFrame();
                    float v = Area();
                    check(v > 500, $"moving cap remains rendered at sample {i}");
                    // The first sample has no predecessor and is skipped. The step is relative to
                    // the previous frame: 30,000 to 34,000 gives 0.133.
                    if (previous > 0) result.maximumMotionStep = Mathf.Max(result.maximumMotionStep, Mathf.Abs(v - previous) / previous);
                    result.samples.Add(new Sample { phase = "rigid-motion", index = i, area = v }); previous = v;
                }
                check(result.maximumMotionStep < 0.18f, "slow rigid rotation translation and dolly have no greater than 18 percent coverage jump");
                root.SetPositionAndRotation(rootPosition, rootRotation);

                int moveHash = Animator.StringToHash("Move");
                check(animator.HasState(0, moveHash), "production Move blend tree exists for animated hair coverage");
                var head = animator.GetBoneTransform(HumanBodyBones.Head);
                var headStart = head.position;
                Framing(center, 0.85f);
                // Two passes through the Move state at speeds 0.45 and 1. `previous` is reset for
                // each pass, so no step is measured across the change of speed.
                foreach (float speed in new[] { 0.45f, 1f })
                {
                    previous = 0;
                    animator.SetBool("IsMoving", true); animator.SetBool("IsActing", false);
                    animator.SetFloat("Speed", speed); animator.SetFloat("MoveDirectionX", 0); animator.SetFloat("MoveDirectionZ", speed);
                    animator.SetFloat("LocomotionRate", 1);
                    for (int i = 0; i < 48; i++)
                    {
                        // The normalized time advances 1/24 per sample. Sample 24 therefore
                        // reaches 1.0, and 48 samples span about two cycles.
                        float phase = i / 24f;
                        animator.SetFloat("LocomotionPhase", phase); animator.Play(moveHash, 0, phase); animator.speed = 1;
                        // Speed is raised to 1 only for this call, so `Update` advances exactly
                        // 1/60 s. It then drops back to 0 so the rendered frames see this pose.
                        animator.Update(1f / 60f); animator.speed = 0;
                        result.headExcursion = Mathf.Max(result.headExcursion, Vector3.Distance(headStart, head.position));
                        yield return null;
                        yield return new WaitForEndOfFrame();
                        float v = Area();
                        check(v > 500 && animator.GetCurrentAnimatorStateInfo(0).shortNameHash == moveHash,
                              $"animated Move speed {speed:F2} cap remains rendered sample {i}");
                        if (previous > 0) result.maximumAnimatedStep = Mathf.Max(result.maximumAnimatedStep, Mathf.Abs(v - previous) / previous);
                        result.samples.Add(new Sample { phase = "animated-" + speed.ToString("F2", CultureInfo.InvariantCulture), index = i, area = v }); previous = v;
                    }
                }
                check(result.headExcursion > 0.0005f, "production Move sampling actually moves the head bone");
                check(result.maximumAnimatedStep < 0.18f, "sampled locomotion has no greater than 18 percent hair coverage jump");
                Restore();
                root.SetPositionAndRotation(rootPosition, rootRotation);

                // The distance calculation uses the LOD group's world reference point and its
                // world size, which is `size` times the largest absolute scale axis.
                var gapFocus = lod.transform.TransformPoint(lod.localReferencePoint);
                float scale = lod.size * Mathf.Max(new[] { Mathf.Abs(lod.transform.lossyScale.x), Mathf.Abs(lod.transform.lossyScale.y), Mathf.Abs(lod.transform.lossyScale.z) });
                var lods = lod.GetLODs();
                int gapIndex = 0;
                for (int boundary = 0; boundary < lods.Length - 1; boundary++)
                {
                    foreach (float factor in new[] { 0.84f, 0.96f, 1.02f, 1.10f })
                    {
                        // Inverts the screen-height rule to find the camera distance where LOD
                        // `boundary` switches to the next level. With scale 1, bias 1, FOV 35 and
                        // a transition height of 0.5, the base is 1 / (2 × 0.3153 × 0.5) ≈ 3.17 m.
                        // The factors then place the camera on either side of the switch, for
                        // example 0.84 gives 2.66 m.
                        float distance = scale * QualitySettings.lodBias / (2 * Mathf.Tan(camera.fieldOfView * Mathf.Deg2Rad * 0.5f) * lods[boundary].screenRelativeTransitionHeight) * factor;
                        Framing(gapFocus, distance);
                        lod.ForceLOD(0); for (int i = 0; i < 3; i++) yield return null; yield return new WaitForEndOfFrame(); float forcedLod0 = Area();
                        lod.ForceLOD(-1); for (int i = 0; i < 3; i++) yield return null; yield return new WaitForEndOfFrame(); float automatic = Area();
                        float ratio = automatic / Mathf.Max(0.0001f, forcedLod0);
                        result.samples.Add(new Sample { phase = $"auto-lod-{boundary}", index = gapIndex++, distance = distance, area = automatic, reference = forcedLod0, ratio = ratio });
                        check(forcedLod0 > 1 && ratio > 0.8f && ratio < 1.2f,
                              $"automatic LOD boundary {boundary} factor {factor:F2} retains shared cap coverage ratio {ratio:F3}");
                    }
                }
                // From here the cap returns to its production material and layer and the camera
                // returns to its normal target. The captures below therefore show the real
                // on-screen render instead of the diagnostic one.
                lod.ForceLOD(-1); cap.gameObject.layer = originalLayer; cap.sharedMaterial = original;
                cap.SetPropertyBlock(originalBlock, 0); camera.targetTexture = originalTarget;
                camera.aspect = originalAspect;
                camera.cullingMask = originalMask; camera.clearFlags = originalClear;
                camera.backgroundColor = originalBackground; camera.allowHDR = originalHdr;
                if (cameraData != null) cameraData.renderPostProcessing = originalPostprocess;
                for (int pitch = 0; pitch < 3; pitch++)
                {
                    // Three poses: offsets of -6, 0 and +6 cm with yaw of -35, 0 and +35 degrees.
                    root.SetPositionAndRotation(rootPosition + Vector3.right * (pitch - 1) * 0.06f,
                                                Quaternion.AngleAxis((pitch - 1) * 35, Vector3.up) * rootRotation);
                    Framing(root.TransformPoint(focus), 0.75f);
                    for (int i = 0; i < 4; i++) yield return null;
                    yield return new WaitForEndOfFrame();
                    // Captures the screen rather than `render`, which is why `targetTexture` was
                    // restored first. Each texture is destroyed after encoding.
                    var shot = ScreenCapture.CaptureScreenshotAsTexture();
                    var path = Path.Combine(directory, "hair-temporal-real-" + pitch + ".png");
                    File.WriteAllBytes(path, shot.EncodeToPNG()); UnityEngine.Object.Destroy(shot);
                    Debug.Log("[HairTemporalCapture] " + path);
                }

                result.result = "PASS";
            }
            finally
            {
                Finalize();
            }
            // Runs only if the iterator reaches this point. It compares the restored state against
            // the snapshots with exact equality, including every bone's local transform.
            check(cap.sharedMesh == mesh && cap.sharedMaterial == original
                  && cap.gameObject.layer == originalLayer && camera.targetTexture == originalTarget
                  && animator.speed == originalSpeed && animator.cullingMode == originalCulling
                  && visual.enabled == originalVisualEnabled
                  && root.position == rootPosition && root.rotation == rootRotation
                  && pose.Select((t, i) => t.localPosition == posePositions[i] && t.localRotation == poseRotations[i]).All(v => v),
                  "temporal probe restores production material layer camera model and animation");
        }
    }
}
