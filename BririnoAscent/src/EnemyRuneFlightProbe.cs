/*
 * Checks one replicated enemy rune across its whole life, but only when the process was started
 * with a specific command-line flag. It first checks the shared hollow halo mesh, then repeats a
 * spawn, flight, expiry, late-resolve, pooled-reuse and hit-resolve cycle at 30, 60 and 120 fps
 * capture rates, and saves one close-up screenshot during the 60 fps pass. A finally block
 * releases this owner's visuals and restores the recorded time and camera state, and a last check
 * compares the active visual count with the starting count. EnemyRunePresentation lazily builds
 * and caches the 24-sided halo mesh and holds two shared colours.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace Bririno.Ascent
{
    internal static class EnemyRuneFlightProbe
    {
        public static IEnumerator Run(AscentGame game, Action<bool, string> check)
        {
            // Without the flag the coroutine ends before it records or changes anything.
            if (Array.IndexOf(Environment.GetCommandLineArgs(),
                    "-ascentEnemyRuneFlightReview") < 0) yield break;
            Vector3 origin = game.Player.transform.position +
                Vector3.up + game.Player.transform.forward * 2f;
            Vector3 direction = game.Player.transform.right;
            // Baseline for the closing check; that check runs only if the try block finished
            // without throwing.
            int active = EnemyProjectile.ActiveReplicatedVisualCount;
            float timeScale = Time.timeScale;
            float delta = Time.captureDeltaTime;
            Camera camera = Camera.main;
            FollowCamera follow = camera.GetComponent<FollowCamera>();
            CombatCameraFeedback feedback = camera
                .GetComponent<CombatCameraFeedback>();
            Vector3 cameraPosition = camera.transform.position;
            Quaternion cameraRotation = camera.transform.rotation;
            float fov = camera.fieldOfView;
            float near = camera.nearClipPlane;
            bool followed = follow.enabled;
            bool shaken = feedback != null && feedback.enabled;
            try
            {
                Mesh mesh = EnemyRunePresentation.HollowHalo;
                // 96 vertices, every one at least 0.429 from the Y axis. BuildHalo puts the inner
                // wall at 0.43, so this tolerance proves the centre is empty.
                check.Invoke(mesh.vertexCount == 96 && System.Linq.Enumerable.All(mesh.vertices,
                    v => new Vector2(v.x, v.z).magnitude >= 0.429f),
                    "Enemy halo has hollow center, not solid disc");
                // The indexed Where keeps the normals of vertices with positive y, and every one
                // of those must point upward.
                check.Invoke(System.Linq.Enumerable.All(System.Linq.Enumerable.Where(
                    mesh.normals, (n, i) => mesh.vertices[i].y > 0f), n => n.y > 0f),
                    "Halo upper normals face outward");
                foreach (int fps in new int[] { 30, 60, 120 })
                {
                    Time.captureDeltaTime = 1f / fps;
                    Time.timeScale = 1f;
                    int expiry = EnemyProjectile.ReplicatedExpiryResolutionPresentations;
                    // The id equals fps, and the reuse pass uses fps + 1 (31, 61, 121), so ids
                    // never collide across passes.
                    EnemyProjectile.SpawnReplicatedVisual(origin, direction, 8f, 0.2f,
                        0.65f, 998472311UL, fps);
                    EnemyProjectile projectile = EnemyProjectile.DevelopmentFindVisual(998472311UL, fps);
                    // 1.6 equals 8 × 0.2, the product of the third and fourth spawn arguments,
                    // along the spawn direction.
                    check.Invoke(projectile != null && projectile.Damage == 0 &&
                        Vector3.Distance(projectile.transform.position, origin + direction * 1.6f) < 0.001f,
                        "Delayed damage-free visual position preserved: " + fps);
                    TrailRenderer tail = projectile.GetComponentInChildren<TrailRenderer>();
                    check.Invoke(!projectile.GetComponent<Renderer>().enabled,
                        "Legacy opaque sphere cannot conceal faceted core: " + fps);
                    check.Invoke(tail.positionCount == 0 && tail.endWidth == 0f && tail.time <= 0.101f,
                        "Clean bounded enemy flight tail: " + fps);
                    MeshFilter[] halos = projectile.GetComponentsInChildren<MeshFilter>(true).Where(m => m.sharedMesh == mesh).ToArray();
                    check.Invoke(halos.Length == 2, "Both projectile halos reuse hollow mesh: " + fps);
                    // max(3, fps / 10) end-of-frame waits give 3, 6 or 12 frames, which is 0.1 s
                    // of capture time at each rate.
                    for (int i = 0; i < Mathf.Max(3, fps / 10); i++) yield return new WaitForEndOfFrame();
                    Vector3[] points = new Vector3[tail.positionCount];
                    tail.GetPositions(points);
                    // The trail needs at least two points, all within 1.2 units of the rune.
                    check.Invoke(points.Length > 1 && System.Linq.Enumerable.All(
                        points, p => Vector3.Distance(p, projectile.transform.position) < 1.2f),
                        "Continuous short tail follows actual motion: " + fps);
                    check.Invoke(Vector3.Dot(projectile.transform.forward, direction) > 0.999f &&
                        projectile.GetComponentsInChildren<Collider>().Length == 0,
                        "Direction glyph orientation and collider-free visuals preserved: " + fps);
                    // Each wing's local +Z end must lie further forward in projectile space and
                    // closer to the axis than its back end, so the two wings form an arrowhead
                    // pointing along travel.
                    foreach (string wingName in new string[]
                    { "Enemy Rune Direction Wing L", "Enemy Rune Direction Wing R" })
                    {
                        Transform wing = projectile.transform.Find(wingName);
                        Vector3 front = projectile.transform.InverseTransformPoint(
                            wing.TransformPoint(Vector3.forward * 0.5f));
                        Vector3 back = projectile.transform.InverseTransformPoint(
                            wing.TransformPoint(Vector3.back * 0.5f));
                        check.Invoke(front.z > back.z && Mathf.Abs(front.x) <
                            Mathf.Abs(back.x), "Arrow wings converge toward actual travel, not backward: " +
                            wingName + "/" + fps);
                    }
                    check.Invoke(projectile.DevelopmentDirectionContrastReady,
                        "Dark direction border follows live projectile: " + fps);
                    // Only the 60 fps pass freezes time and moves the camera for a close-up.
                    // Afterwards it puts the camera back and sets time scale to 1, not to the
                    // saved value; finally restores the saved value.
                    if (fps == 60)
                    {
                        Time.timeScale = 0f;
                        follow.enabled = false;
                        if (feedback != null) feedback.enabled = false;
                        camera.transform.position = projectile.transform.position +
                            Vector3.up * 1.25f - direction * 0.2f +
                            Vector3.forward * 2.1f;
                        camera.transform.LookAt(projectile.transform.position);
                        camera.fieldOfView = 38f;
                        camera.nearClipPlane = 0.03f;
                        yield return new WaitForEndOfFrame();
                        Texture2D texture = ScreenCapture.CaptureScreenshotAsTexture();
                        File.WriteAllBytes(System.IO.Path.Combine(DevelopmentStorageScope.PersistentPath, "Enemy-rune-flight.png"),
                            texture.EncodeToPNG());
                        UnityEngine.Object.Destroy(texture);
                        camera.transform.SetPositionAndRotation(cameraPosition, cameraRotation);
                        camera.fieldOfView = fov;
                        camera.nearClipPlane = near;
                        follow.enabled = followed;
                        if (feedback != null) feedback.enabled = shaken;
                        Time.timeScale = 1f;
                    }
                    // Waits at most fps frames, one capture second, and stops early once the rune
                    // deactivates.
                    for (int i = 0; i < fps && projectile.gameObject.activeSelf; i++) yield return null;
                    check.Invoke(!projectile.gameObject.activeSelf && !tail.enabled &&
                        !tail.emitting && tail.positionCount == 0,
                        "Natural expiry clears pooled tail: " + fps);
                    check.Invoke(EnemyProjectile.ReplicatedExpiryResolutionPresentations == expiry + 1,
                        "Natural expiry presentation occurs once: " + fps);
                    // Resolving an id that has already expired must leave the expiry counter
                    // unchanged.
                    EnemyProjectile.ResolveReplicatedVisual(998472311UL, fps, origin, false, false);
                    check.Invoke(EnemyProjectile.ReplicatedExpiryResolutionPresentations == expiry + 1,
                        "Late expiry resolution does not duplicate effect: " + fps);
                    // A spawn 15 units away, heading the opposite way with id fps + 1, must return
                    // the same pooled object with its trail emptied.
                    EnemyProjectile.SpawnReplicatedVisual(origin + Vector3.right * 15f, -direction,
                        16f, 0f, 1f, 998472311UL, fps + 1);
                    EnemyProjectile reused = EnemyProjectile.DevelopmentFindVisual(998472311UL, fps + 1);
                    check.Invoke(reused == projectile && tail.positionCount == 0 &&
                        tail.time <= 0.054f, "Distant pooled spawn clears trail and bounds fast flight: " + fps);
                    // Casting the transform to Transform enumerates only its direct children, and
                    // exactly three must carry the border prefix.
                    check.Invoke(reused.DevelopmentDirectionContrastReady && System.Linq.Enumerable.Count(
                        System.Linq.Enumerable.Cast<Transform>(reused.transform),
                        t => t.name.StartsWith("Enemy Rune Direction Border ")) == 3,
                        "Pooled reuse retains exactly three contrast pieces: " + fps);
                    int hits = EnemyProjectile.ReplicatedHitResolutionPresentations;
                    EnemyProjectile.ResolveReplicatedVisual(998472311UL, fps + 1,
                        reused.transform.position, true, false);
                    check.Invoke(!reused.gameObject.activeSelf && tail.positionCount == 0 &&
                        EnemyProjectile.ReplicatedHitResolutionPresentations == hits + 1,
                        "Hit resolution retains classification and clears tail: " + fps);
                }
                // Id 999 flies for 8 frames, and a single release call must report exactly one
                // visual and leave its trail disabled and empty.
                EnemyProjectile.SpawnReplicatedVisual(origin, direction, 8f, 0f, 1f,
                    998472311UL, 999);
                EnemyProjectile final = EnemyProjectile.DevelopmentFindVisual(998472311UL, 999);
                TrailRenderer finalTail = final.GetComponentInChildren<TrailRenderer>();
                for (int i = 0; i < 8; i++) yield return null;
                check.Invoke(EnemyProjectile.ReleaseReplicatedVisuals(998472311UL) == 1 &&
                    !finalTail.enabled && finalTail.positionCount == 0,
                    "Disconnect clears flying tail");
            }
            finally
            {
                EnemyProjectile.ReleaseReplicatedVisuals(998472311UL);
                Time.timeScale = timeScale;
                Time.captureDeltaTime = delta;
                camera.transform.SetPositionAndRotation(cameraPosition, cameraRotation);
                camera.fieldOfView = fov;
                camera.nearClipPlane = near;
                follow.enabled = followed;
                if (feedback != null) feedback.enabled = shaken;
            }
            check.Invoke(EnemyProjectile.ActiveReplicatedVisualCount == active,
                "Enemy flight review restores active projectile count");
        }
    }

    // Hostile rune presentation: a hollow halo ring leaves the faceted core
    // visible, with shared ember and direction colours.
    internal static class EnemyRunePresentation
    {
        /// <summary>
        /// Shared ember and direction colours for hostile rune visuals.
        /// </summary>
        internal static readonly Color Ember = new Color(1f,0.24f,0.045f);
        internal static readonly Color Direction = new Color(1f,0.78f,0.16f);
        /// <summary>
        /// Built on first access. Unity's null test is also true for a destroyed mesh, so a
        /// destroyed halo is rebuilt.
        /// </summary>
        private static Mesh halo;
        internal static Mesh HollowHalo
        {
            get
            {
                if (halo == null) halo = BuildHalo();
                return halo;
            }
        }

        // A thin 24-sided ring keeps the glyph centre clear in every
        // orientation.
        private static Mesh BuildHalo()
        {
            // 24 sides × 4 vertices gives 96 vertices, and 24 sides × 24 indices gives 576
            // indices, that is four two-triangle faces per side.
            Vector3[] vertices = new Vector3[96];
            int[] triangles = new int[576];
            for (int side = 0; side < 24; side++)
            {
                // The angle steps by 15° per side.
                float angle = side * Mathf.PI * 2f / 24f;
                Vector3 radial = new Vector3(Mathf.Cos(angle), 0f,
                    Mathf.Sin(angle));
                int outer = side * 4;
                // For side 23, next wraps to 0, which closes the ring.
                int next = (side + 1) % 24 * 4;
                int t = side * 24;
                // Outer radius 0.5 and inner radius 0.43, each at heights +0.5 and −0.5; the
                // offsets 0 to 3 are outer-top, inner-top, outer-bottom and inner-bottom.
                vertices[outer] = radial * 0.5f + Vector3.up * 0.5f;
                vertices[outer + 1] = radial * 0.43f + Vector3.up * 0.5f;
                vertices[outer + 2] = radial * 0.5f - Vector3.up * 0.5f;
                vertices[outer + 3] = radial * 0.43f - Vector3.up * 0.5f;
                // In order the faces are the top annulus, bottom annulus, outer wall and inner
                // wall, each as two triangles.
                int[] quad = { outer, next, outer+1, outer+1, next, next+1,
                    outer+2, outer+3, next+2, outer+3, next+3, next+2,
                    outer, outer+2, next, next, outer+2, next+2,
                    outer+1, next+1, outer+3, outer+3, next+1, next+3 };
                Array.Copy(quad, 0, triangles, t, quad.Length);
            }
            // Swapping the second and third index of every triangle reverses the winding of the
            // whole mesh, which flips which side each face shows and the direction of the normals
            // RecalculateNormals produces.
            for (int i = 0; i < triangles.Length; i += 3)
            {
                int swap = triangles[i+1]; triangles[i+1] = triangles[i+2];
                triangles[i+2] = swap;
            }
            Mesh mesh = new Mesh { name = "Hostile Rune Hollow Halo",
                vertices = vertices, triangles = triangles };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
