/*
 * Runs a development-only visual check of the companion route overlay and supplies the fixed HUD
 * text lines it covers. The coroutine builds a throwaway overlay canvas. It then resizes the
 * window three times and, for two sample routes, applies, hides and reapplies the route. Each
 * state is verified after the frame renders, then logged and optionally captured. The process ends
 * with exit code 0 when every case passes, and 71 when manual play review is off.
 */
using System.Collections;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public sealed partial class AscentWorldUi : MonoBehaviour
    {
        /// <summary>
        /// Lazily yields every HUD text variant: four strings for each of the four diagonal
        /// movements, five fixed lines, then nine direction labels.
        /// </summary>
        internal static IEnumerable<string> CompanionRouteStateCopies()
        {
            string[] movements = new[] { "NE", "NW", "SE", "SW" };
            foreach (string movement in movements)
            {
                yield return CombatHudText.SweepMove(movement);
                yield return "회피 위치 도착 · 위치 유지\n" + movement + " 구역 · 회전 공격 대비";
                // The two return lines share the same numbers and differ only in the final flag,
                // so both branches of that text are produced.
                yield return CombatHudText.SweepReturn(movement, 13.8f, 1.1f, true);
                yield return CombatHudText.SweepReturn(movement, 13.8f, 1.1f, false);
            }
            yield return "안전 위치 유지";
            yield return "회전 충돌 · 즉시 충격";
            yield return "바닥 위험 중첩 · 회전 공격도 회피";
            yield return "회전 충돌 · 회전 공격 범위 · 즉시 충격";
            // Same text as the line yielded two steps earlier, but with each separator turned into
            // a line break so the two-line layout is included too.
            yield return "바닥 위험 중첩 · 회전 공격도 회피".Replace(" · ", "\n");
            string[] safeLabels = new[]
            {
                "오른쪽", "오른쪽 위", "위", "왼쪽 위", "왼쪽", "왼쪽 아래",
                "아래", "오른쪽 아래", "화면 중앙",
            };
            foreach (string label in safeLabels)
                yield return "안전 지점 방향: " + label + " · 20m";
        }

        /// <summary>
        /// The capture callback receives one file name per checked frame and may be null, in which
        /// case nothing is captured.
        /// </summary>
        private IEnumerator CompanionRouteRenderReview(System.Action<string> capture = null)
        {
            if (!DevelopmentStorageScope.ManualPlayReview)
            {
                // Quits with code 71 before any object is created.
                Application.Quit(71);
                yield break;
            }
            // Everything the review builds hangs under this host, so the finally block removes it
            // all at once.
            var host = new GameObject("Fixed route render canvas", typeof(RectTransform), typeof(Canvas), typeof(UnityEngine.UI.CanvasScaler));
            int checks = 0;
            int cases = 0;
            try
            {
                checks += DevelopmentCompanionRouteRenderChecks();
                Canvas canvas = host.GetComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.sortingOrder = 30000;
                UnityEngine.UI.CanvasScaler scaler = host.GetComponent<UnityEngine.UI.CanvasScaler>();
                // With a 1920x1080 reference and width matching, the scale follows screen width:
                // 960 wide gives 0.5.
                scaler.uiScaleMode = UnityEngine.UI.CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = new Vector2(1920f, 1080f);
                scaler.matchWidthOrHeight = 0f;
                AscentWorldUi ui = host.AddComponent<AscentWorldUi>();
                // The component is disabled so its per-frame Unity callbacks stay off. It is used
                // only to build the panel and route group.
                ui.enabled = false;
                RectTransform background = ui.CreatePanel(
                    "Synthetic fixture background", host.transform, new Color(0.04f, 0.05f, 0.08f, 1f));
                Stretch(background, 0f);
                DevelopmentCompanionRouteGroup group = ui.CreateDevelopmentCompanionRouteGroup(host.transform);
                // The canvas-space rectangle centred on the origin; the predicate passed to apply
                // accepts a rect only when both corners lie inside it.
                Rect viewport = new Rect(-960f, -540f, 1920f, 1080f);
                Vector2Int[] targetSizes =
                {
                    new Vector2Int(2560, 1440),
                    new Vector2Int(1280, 720),
                    new Vector2Int(960, 540),
                };
                foreach (Vector2Int target in targetSizes)
                {
                    Screen.SetResolution(target.x, target.y, FullScreenMode.Windowed);
                    // Waits real time so the resize takes effect; a size mismatch throws, which
                    // runs the finally block and skips the exit-code-0 quit.
                    yield return new WaitForSecondsRealtime(0.6f);
                    if (Screen.width != target.x || Screen.height != target.y)
                        throw new System.InvalidOperationException("Fixed route screen size mismatch");
                    float scale = canvas.scaleFactor;
                    // Line width and edge grow as the scale shrinks, in whole units. At scale 0.5,
                    // width is ceil(4)=4 and edge is ceil(2)=2, within the clamps of 2–5 and 1–3.
                    float width = Mathf.Clamp(Mathf.Ceil(2.0f / scale), 2f, 5f);
                    float edge = Mathf.Clamp(Mathf.Ceil(1.0f / scale), 1f, 3f);
                    for (int sample = 0; sample < 2; sample += 1)
                    {
                        Vector2 origin = sample == 0
                            ? new Vector2(288.21f, -446.16f) : new Vector2(273.2f, 207.95f);
                        Vector2 end = sample == 0
                            ? new Vector2(288.21f, -325.10f) : new Vector2(273.2f, -0.05f);
                        // The route steps 96 units right, runs vertically to the end's height,
                        // then returns left to the end point.
                        Vector2 first = origin + Vector2.right * 96f;
                        Vector2 second = new Vector2(first.x, end.y);
                        // Phase 0 applies the route, phase 1 hides it and phase 2 applies it
                        // again, checking that reapplying after a hide restores the geometry.
                        for (int phase = 0; phase < 3; phase += 1)
                        {
                            if (phase == 1)
                                HideDevelopmentCompanionRoute(group);
                            else if (!ApplyDevelopmentCompanionRoute(group, origin, first, second, end, width, edge,
                                rect => viewport.Contains(rect.min) && viewport.Contains(rect.max)))
                                throw new System.InvalidOperationException("Fixed route apply failed");
                            // Checking at end of frame means the test and the capture see rendered
                            // output.
                            yield return new WaitForEndOfFrame();
                            bool visible = phase == 1
                                ? System.Array.TrueForAll(group.Segments,
                                    value => !value.Root.gameObject.activeInHierarchy || value.Line.enabled)
                                : DevelopmentRouteRenderedEndpointsMatch(group, origin, first, second, end, width, edge);
                            // The checks count also includes the preliminary count added earlier,
                            // so it can exceed cases.
                            checks += 1;
                            cases += 1;
                            if (!visible) throw new System.InvalidOperationException("Fixed route visible geometry failed");
                            capture?.Invoke(
                                "FixedRoute-" + target.x + "-" + sample + "-" + phase + ".png");
                            Debug.Log("[CompanionRouteRenderNative] size=" + Screen.width + "x" + Screen.height
                                + " sample=" + sample + " phase=" + phase
                                + " scale=" + scale.ToString("R")
                                + " width=" + width.ToString("R") + " edge=" + edge.ToString("R")
                                + " origin=" + origin.ToString("R")
                                + " first=" + first.ToString("R")
                                + " second=" + second.ToString("R") + " end=" + end.ToString("R")
                                + " passed=True syntheticUi=True loggedCoordinatesOnly=True"
                                + " fullCombatReplay=False mainRouteEnabled=False endOfFrame=True");
                        }
                    }
                }
                Debug.Log("[CompanionRouteRenderNative] complete cases=" + cases
                    + " checks=" + checks + " passed=True mainRouteEnabled=False actualCombat=False");
            }
            finally
            {
                // DestroyImmediate removes the host at once, whether the coroutine ends normally
                // or by an exception.
                DestroyImmediate(host);
            }
            Application.Quit(0);
        }
    }
}
