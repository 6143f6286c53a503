/*
 * Runs an in-game self-test of Nox's rune projectile and reports each assertion through the check
 * callback as a pass flag plus message. A basic crystal is spawned and its geometry, shaders,
 * trail and flight alignment are checked over several frames. The test then waits for natural
 * expiry and respawns the crystal as a skill to confirm that the pool returns the same object with
 * a clean trail. It ends with replicated remote visuals: a delayed spawn, a rejected duplicate,
 * impact resolution and an already expired skill. Capture can freeze time and photograph the
 * projectile between phases.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Bririno.Ascent
{
    internal static class NoxRuneProjectileProbe
    {
        public static IEnumerator Run(CharacterVisual character, Action<bool, string> check)
        {
            if (character.RoleId != HeroRoleId.Nox) yield break;
            // Global counters are snapshotted so later checks compare against these values rather
            // than zero, which still works when other projectiles are already counted.
            int active = RuneProjectile.ActiveCount, hits = RuneProjectile.Hits, expired = RuneProjectile.Expired;
            Color color = HeroRoleCatalog.Get(HeroRoleId.Nox).AccentColor;
            Vector3 origin = character.GetHandVfxPosition(true) + character.transform.forward * 0.55f,
                direction = character.transform.forward;
            RuneProjectile basic = RuneProjectile.Spawn(null, origin, direction, 25f, 13f, color, false, NetworkDamageKind.BasicProjectile, 0, null);
            Renderer[] renderers = basic.GetComponentsInChildren<Renderer>();
            TrailRenderer tail = basic.GetComponentInChildren<TrailRenderer>();
            Mesh mesh = basic.GetComponentInChildren<MeshFilter>().sharedMesh;
            check(renderers.Length == 3 && basic.GetComponentsInChildren<Collider>().Length == 0,
                  "Nox crystal: exactly 3 renderers, no physics colliders");
            // 72 vertices for 72 triangle indices means 24 triangles that share no vertices, so
            // each facet has its own flat normals; the z extent must also exceed twice the x
            // extent.
            check(mesh.vertexCount == 72 && mesh.triangles.Length == 72 && mesh.bounds.size.z > mesh.bounds.size.x * 2f,
                  "Nox crystal: 24 flat facets, elongated forward silhouette");
            check(renderers.All(r => r.sharedMaterial != null && r.sharedMaterial.shader.isSupported),
                  "Nox crystal: included runtime shaders supported");
            check(basic.Damage == 25f && basic.Speed == 13f
                  && basic.transform.localScale == Vector3.one * 0.26f,
                  "Nox crystal: basic gameplay parameters and root scale unchanged");
            check(tail.positionCount == 0 && tail.time <= 0.1f && tail.startWidth <= 0.04f && tail.endWidth == 0f,
                  "Nox basic tail: empty at spawn, bounded time/width, tapered end");
            // Each check runs after end of frame, once the projectile's own update has turned it;
            // a dot above 0.9999 allows less than one degree between its facing and its flight
            // direction.
            for (int frame = 0; frame < 8; frame++)
            {
                yield return new WaitForEndOfFrame();
                check(Vector3.Dot(basic.transform.forward, basic.Direction) > 0.9999f, "Nox crystal follows flight direction: " + frame);
            }
            check(tail.positionCount >= 2, "Nox flight creates an actual motion trail");
            Vector3[] points = new Vector3[tail.positionCount];
            tail.GetPositions(points);
            // Every trail point must lie within 1.3 units of the crystal, so a segment stretching
            // back toward the spawn point fails.
            check(points.All(p => Vector3.Distance(p, basic.transform.position) < 1.3f),
                  "Nox basic trail stays close to current flight, no origin streak");
            IEnumerator capture = Capture(basic, "basic");
            while (capture.MoveNext()) yield return capture.Current;
            // The deadline uses real time, so the 4-second cap holds whatever Time.timeScale is;
            // if the crystal is still active when it passes, the next check fails instead of the
            // coroutine waiting forever.
            float deadline = Time.realtimeSinceStartup + 4f;
            while (basic.gameObject.activeSelf && Time.realtimeSinceStartup < deadline) yield return null;
            check(!basic.gameObject.activeSelf && !tail.emitting && !tail.enabled && tail.positionCount == 0,
                  "Nox natural expiry clears the pooled tail");
            // Expiry without a target must raise Expired by exactly one, leave Hits unchanged and
            // bring ActiveCount back to its starting value.
            check(RuneProjectile.Expired == expired + 1 && RuneProjectile.Hits == hits && RuneProjectile.ActiveCount == active,
                  "Nox no-target expiry preserves gameplay counters");
            check(Mathf.Abs(RuneProjectile.LastTravelDistance - 18.85f) < 0.25f,
                  "Nox basic lifetime/travel unchanged at fixed 60Hz");
            Vector3 secondOrigin = origin + Vector3.right * 20f;
            RuneProjectile skill = RuneProjectile.Spawn(null, secondOrigin, direction, 55f, 16f, color, true, NetworkDamageKind.SkillProjectile, 0, null);
            // The skill spawn must hand back the very instance that expired, so the tail and mesh
            // references taken earlier still point at the live projectile.
            check(skill == basic && skill.GetComponentInChildren<MeshFilter>().sharedMesh == mesh
                  && skill.GetComponentsInChildren<Renderer>().Length == 3, "Nox skill reuses pooled geometry, no new renderers");
            check(tail.positionCount == 0 && skill.Damage == 55f && skill.Speed == 16f
                  && skill.transform.localScale == Vector3.one * 0.42f,
                  "Nox pooled skill starts clean with unchanged damage/speed/scale");
            for (int i = 0; i < 8; i++) yield return new WaitForEndOfFrame();
            points = new Vector3[tail.positionCount];
            tail.GetPositions(points);
            // The skill spawns 20 units to the right of the first origin, so any trail point left
            // from the earlier flight would fall outside the 1.6-unit radius.
            check(points.Length >= 2 && points.All(p => Vector3.Distance(p, skill.transform.position) < 1.6f),
                  "Nox pooled skill trail does not connect back to previous spawn");
            capture = Capture(skill, "skill");
            while (capture.MoveNext()) yield return capture.Current;
            deadline = Time.realtimeSinceStartup + 4f;
            while (skill.gameObject.activeSelf && Time.realtimeSinceStartup < deadline) yield return null;
            // 32 units at speed 16 is the two seconds of travel that the message refers to.
            check(!skill.gameObject.activeSelf && tail.positionCount == 0
                  && Mathf.Abs(RuneProjectile.LastTravelDistance - 32f) < 0.3f,
                  "Nox skill expiry clears tail and preserves two-second range");
            // The remote spawn reuses the pooled crystal, which is why the next checks read basic
            // and tail. At an age of 0.6 s and speed 13, the crystal must start 7.8 units along
            // direction instead of at origin.
            check(RuneProjectile.SpawnReplicatedBasicVisual(98476231ul, 9182, origin, direction, 13f, color, 0.6f),
                  "Nox remote visual accepts delayed basic");
            check(Vector3.Distance(basic.transform.position, origin + direction * 7.8f) < 0.001f && tail.positionCount == 0,
                  "Nox delayed remote starts at sought position with no invented old trail");
            int remoteCount = RuneProjectile.ActiveCount;
            // A second spawn with the same two identifiers must be refused and must leave
            // ActiveCount unchanged.
            check(!RuneProjectile.SpawnReplicatedBasicVisual(98476231ul, 9182, origin, direction, 13f, color, 0.6f)
                  && RuneProjectile.ActiveCount == remoteCount, "Nox duplicate remote does not create crystal or tail");
            for (int i = 0; i < 4; i++) yield return new WaitForEndOfFrame();
            // After four frames, resolving the impact 10 units ahead must find the remote crystal
            // and deactivate it.
            check(RuneProjectile.ResolveReplicatedBasicVisual(98476231ul, 9182, origin + direction * 10f),
                  "Nox remote impact resolves existing crystal");
            check(!basic.gameObject.activeSelf && tail.positionCount == 0 && !tail.enabled,
                  "Nox impact resolution clears tail before pooling");
            // An age of 2 s at speed 16 already covers the 32-unit range measured above, so no
            // visual may be created and ActiveCount must match the first snapshot.
            check(!RuneProjectile.SpawnReplicatedVisual(origin, direction, 16f, color, 2f, 0)
                  && RuneProjectile.ActiveCount == active, "Nox expired remote skill allocates no visual");
        }

        /// <summary>
        /// Takes a screenshot of the projectile from a fixed side view and writes it to a PNG, then
        /// puts the camera and time scale back as they were.
        /// </summary>
        private static IEnumerator Capture(RuneProjectile projectile, string label)
        {
            // Returns at once unless the process was launched with -ascentNoxProjectileReview, so
            // normal runs take no screenshot.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentNoxProjectileReview") < 0) yield break;
            Camera camera = Camera.main;
            FollowCamera follow = camera.GetComponent<FollowCamera>();
            CombatCameraFeedback feedback = camera.GetComponent<CombatCameraFeedback>();
            Vector3 position = camera.transform.position;
            Quaternion rotation = camera.transform.rotation;
            // Every camera setting and component state changed below is saved first, so the
            // finally block can restore it.
            float fov = camera.fieldOfView, near = camera.nearClipPlane, timeScale = Time.timeScale;
            bool following = follow != null && follow.enabled, feeling = feedback != null && feedback.enabled;
            try
            {
                if (follow != null) follow.enabled = false;
                if (feedback != null) feedback.enabled = false;
                // A zero time scale freezes the projectile in place while the camera settles; the
                // waits in Run use real time, so they still advance.
                Time.timeScale = 0f;
                Vector3 center = projectile.transform.position - projectile.Direction * 0.25f;
                // The camera is placed 1.9 units to the projectile's right, 0.6 up and 0.45 ahead,
                // and looks back at a point 0.25 behind the crystal so the trail stays in frame.
                camera.transform.position = center + projectile.transform.right * 1.9f + Vector3.up * 0.6f + projectile.Direction * 0.45f;
                camera.transform.LookAt(center);
                camera.fieldOfView = 38f;
                camera.nearClipPlane = 0.03f;
                for (int i = 0; i < 3; i++) yield return null;
                // CaptureScreenshotAsTexture is called after end of frame, so the rendered frame
                // is complete when the pixels are read.
                yield return new WaitForEndOfFrame();
                Texture2D image = ScreenCapture.CaptureScreenshotAsTexture();
                File.WriteAllBytes(Path.Combine(DevelopmentStorageScope.PersistentPath, "Nox-projectile-" + label + ".png"), image.EncodeToPNG());
                // The texture is destroyed once it has been encoded, so repeated captures do not
                // leave textures in memory.
                UnityEngine.Object.Destroy(image);
            }
            finally
            {
                // Restoring here runs even when capture or file writing throws, so the following
                // probe steps see normal time and camera control.
                Time.timeScale = timeScale;
                camera.transform.SetPositionAndRotation(position, rotation);
                camera.fieldOfView = fov;
                camera.nearClipPlane = near;
                if (follow != null) follow.enabled = following;
                if (feedback != null) feedback.enabled = feeling;
            }
        }
    }
}
