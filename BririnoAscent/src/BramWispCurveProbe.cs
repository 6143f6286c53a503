/*
 * Checks a reworked hairline-wisp mesh against a straight baseline mesh, then saves before and
 * after screenshots. The coroutine first reports geometry results through the check callback. It
 * then freezes animation and the CharacterVisual component and renders six camera views, each once
 * with the baseline mesh and once with the current mesh. A finally block restores the mesh,
 * animator speed, component state and camera, and two last checks confirm that restore.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Bririno.Ascent
{
    public static class BramWispCurveProbe
    {
        public static IEnumerator Run(SkinnedMeshRenderer[] skins, Animator animator, Camera camera, Vector3 forward,
            string directory, Action<bool, string> check)
        {
            var wisps = skins.Single(r => r.name == "Reviewed Hairline Wisps");
            var current = wisps.sharedMesh;
            var original = Resources.Load<Mesh>("Characters/BramReviewedFace/Hairline_Wisps_StraightBaseline");
            var baselineVerts = original.vertices;
            var curvedVerts = current.vertices;
            // Each strand takes 12 vertices, so 480 vertices give 40 strands; any remainder past a
            // multiple of 12 is ignored.
            var count = curvedVerts.Length / 12;
            check(wisps.enabled && count >= 40 && count <= 400 && baselineVerts.Length == curvedVerts.Length,
                "curved wisps visible with same bounded strand count");
            check(current.uv.SequenceEqual(original.uv) && current.boneWeights.SequenceEqual(original.boneWeights)
                && current.bindposes.SequenceEqual(original.bindposes) && current.triangles.Length == original.triangles.Length,
                "curved wisps retain atlas UV skinning and triangle budget");
            // Passes only if every strand is under 4 mm and the summed length is below the
            // baseline's summed length.
            check(Enumerable.Range(0, count).All(i => StrandLength(curvedVerts, i) < .004f)
                && Enumerable.Range(0, count).Sum(i => StrandLength(curvedVerts, i)) < Enumerable.Range(0, count).Sum(i => StrandLength(baselineVerts, i)),
                "curved wisps reduce aggregate length and remain below 4mm per strand");
            // Vertices come in pairs (2i, 2i+1) across the strand, so each pair's distance is the
            // local width.
            check(Enumerable.Range(0, curvedVerts.Length / 2).All(i => Vector3.Distance(curvedVerts[2 * i], curvedVerts[2 * i + 1]) < .00011f),
                "curved wisp widths remain below 0.11mm");

            // Snapshots every renderer's mesh and material for the comparison after capture.
            var originals = skins.Select(r => r.sharedMesh).ToArray();
            var mats = skins.Select(r => r.sharedMaterial).ToArray();
            var visual = wisps.GetComponentInParent<CharacterVisual>();
            bool enabled = visual.enabled; float speed = animator.speed;
            float fov = camera.fieldOfView; var pos = camera.transform.position; var rot = camera.transform.rotation;
            // A frozen pose keeps the before and after shots of one view aligned.
            animator.speed = 0f; visual.enabled = false;
            var eyes = skins.Single(r => r.name == "Reviewed Eyes");
            try
            {
                for (int distance = 0; distance < 2; distance++) for (int angle = 0; angle < 3; angle++)
                {
                    var target = eyes.bounds.center + Vector3.up * .045f;
                    camera.fieldOfView = 35f;
                    // Yaws of 0, -35 and 35 degrees combine with distances of 0.35 and 0.65 along
                    // forward, giving six views aimed 0.045 above the eye center.
                    camera.transform.position = target + Quaternion.Euler(0, new[] { 0f, -35f, 35f }[angle], 0) * forward * (distance == 0 ? .35f : .65f);
                    camera.transform.LookAt(target);
                    foreach (var after in new[] { false, true })
                    {
                        wisps.sharedMesh = after ? current : original;
                        // Eight frames pass after the mesh swap before the end-of-frame capture.
                        for (int f = 0; f < 8; f++) yield return null;
                        yield return new WaitForEndOfFrame();
                        var shot = ScreenCapture.CaptureScreenshotAsTexture();
                        // The texture is destroyed even if writing the file throws.
                        try
                        {
                            var path = Path.Combine(directory, $"wisp-curve-{distance}-{angle}-" + (after ? "after" : "before") + ".png");
                            File.WriteAllBytes(path, shot.EncodeToPNG());
                            Debug.Log("[WispCurveCapture] " + path);
                        }
                        finally { UnityEngine.Object.Destroy(shot); }
                    }
                }
            }
            finally
            {
                // Runs even if a capture throws, so the scene is not left frozen on the baseline
                // mesh.
                wisps.sharedMesh = current; animator.speed = speed; visual.enabled = enabled; camera.fieldOfView = fov;
                camera.transform.SetPositionAndRotation(pos, rot);
            }
            check(skins.Select((r, i) => r.sharedMesh == originals[i] && r.sharedMaterial == mats[i]).All(v => v),
                "wisp comparison restores all meshes and materials");
            // Rotation is compared by angle under 0.001 degrees, not by exact equality.
            check(animator.speed == speed && visual.enabled == enabled && camera.fieldOfView == fov
                && camera.transform.position == pos && Quaternion.Angle(camera.transform.rotation, rot) < .001f,
                "wisp comparison restores animation and camera");
        }

        /// <summary>
        /// Averages each of the six width pairs into a centerline point and sums the five gaps
        /// between them; points spaced 0.5 mm apart in a line give 2.5 mm.
        /// </summary>
        internal static float StrandLength(Vector3[] v, int strand)
        {
            float length = 0;
            for (int i = 1; i < 6; i++) length += Vector3.Distance((v[strand*12+i*2]+v[strand*12+i*2+1])*.5f,
                (v[strand*12+(i-1)*2]+v[strand*12+(i-1)*2+1])*.5f);
            return length;
        }
    }
}
