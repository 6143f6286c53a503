/*
 * Plays a pooled crystal-fracture hit effect. Play validates the impact, claims a slot under this
 * class's cap and a shared VFX budget lease, then reuses or builds an object; Update advances the
 * age and Draw rebuilds a combined shard mesh and one or two hexagonal line waves from that age
 * alone. Stop, OnDisable and OnDestroy all pass through ReturnLease, and the leased flag makes the
 * count and budget release happen once per Play. Stopped objects are deactivated and pushed onto a
 * static stack of up to MaxEffects. A probe coroutine drives Play through rejection, pooling,
 * expiry, budget, cap, crowding and recovery cases and reports each result to a check callback.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Bririno.Ascent
{
    public sealed class NoxCrystalImpact : MonoBehaviour
    {
        /// <summary>
        /// Caps effects playing at once and also caps how many stopped instances the pool keeps.
        /// </summary>
        internal const int MaxEffects = 12;
        private const int MaxShards = 8;
        /// <summary>
        /// Each shard is a hexagonal double pyramid: 6 sides times 2 triangles times 3 vertices, so
        /// 36.
        /// </summary>
        private const int VerticesPerShard = 36;
        public const float BasicLifetime = 0.36f;
        public const float SkillLifetime = 0.54f;
        /// <summary>
        /// Counts instances currently leased; Play refuses new effects once this reaches
        /// MaxEffects.
        /// </summary>
        public static int ActiveCount { get; private set; }
        /// <summary>
        /// Counts instances ever built, so callers can tell whether a Play reused the pool or
        /// allocated.
        /// </summary>
        public static int CreatedCount { get; private set; }
        /// <summary>
        /// Crowding factor from 0 to 1 set at Play. Below .85 the effect drops shards and the echo
        /// wave; it also scales brightness, shard size and wave width.
        /// </summary>
        public float Exposure { get; private set; } = 1f;
        public float Age => age;
        public int ShardCount => count;
        public bool Empowered => empowered;
        internal static bool DevelopmentFullDensity;
        private static readonly Stack<NoxCrystalImpact> Pool = new();
        private static readonly Vector3[] Shape = BuildShape();
        /// <summary>
        /// Working buffer for all 8 shard slots (288 vertices), rewritten by every Draw and copied
        /// into the mesh.
        /// </summary>
        private readonly Vector3[] vertices = new Vector3[MaxShards * VerticesPerShard];
        private Mesh mesh;
        private MeshRenderer shards;
        private LineRenderer wave;
        private LineRenderer echo;
        private Material shardMaterial;
        private Material waveMaterial;
        private Material echoMaterial;
        /// <summary>
        /// True between a successful Play and the first Stop, disable or destroy; it guards every
        /// lease release.
        /// </summary>
        private bool leased;
        private bool empowered;
        private float age;
        private float duration;
        private int count;

        public static NoxCrystalImpact Play(
            Vector3 position, Vector3 incoming, Color color, bool skill, float presentationAge = 0f
        )
        {
            // The lifetime is fixed by the kind of hit: .54 s for a skill, .36 s for a basic hit.
            var maximum = skill ? SkillLifetime : BasicLifetime;
            // Rejects NaN or infinite input before any budget or allocation is spent; the squared
            // magnitudes also catch components whose squares overflow to infinity.
            if (!float.IsFinite(presentationAge) || !float.IsFinite(position.sqrMagnitude)
                || !float.IsFinite(incoming.sqrMagnitude))
                return null;
            // A negative presentation age becomes 0. An age at or past the lifetime means the
            // effect would already be over, so nothing is played.
            presentationAge = Mathf.Max(0f, presentationAge);
            if (presentationAge >= maximum || ActiveCount >= MaxEffects
                || !CombatVfxBudget.TryAcquire(CombatVfxPriority.Standard))
                return null;
            NoxCrystalImpact effect = null;
            while (Pool.Count > 0 && effect == null) effect = Pool.Pop();
            if (effect == null)
            {
                effect = new GameObject("Nox Crystal Fracture").AddComponent<NoxCrystalImpact>();
                effect.Build();
                CreatedCount++;
            }
            effect.leased = true;
            ActiveCount++;
            effect.empowered = skill;
            effect.age = presentationAge;
            effect.duration = maximum;
            // The exposure must be known before the shard count and colors are chosen below. The
            // development flag forces full density regardless of crowding.
            effect.Exposure = CombatVfx.RegisterRoleEffectExposure(position);
            if (DevelopmentFullDensity) effect.Exposure = 1f;
            // Shard count is 8 for a skill with secondary rings, 6 for a skill without them, and 4
            // for a basic hit; crowding then cuts it to 4 or 3.
            effect.count = skill ? (CombatVfxQuality.Active.SecondaryRings ? 8 : 6) : 4;
            if (effect.Exposure < .85f) effect.count = skill ? 4 : 3;
            // The local forward axis follows the incoming direction. A near-zero direction falls
            // back to world forward, so LookRotation never gets a zero vector.
            effect.transform.SetPositionAndRotation(position, Quaternion.LookRotation(
                incoming.sqrMagnitude > .0001f ? incoming.normalized : Vector3.forward));
            effect.transform.localScale = Vector3.one;
            RuntimeMaterials.ApplyTint(effect.shards, Color.Lerp(color, Color.white, .24f * effect.Exposure));
            RuntimeMaterials.ApplyGlow(effect.wave,
                Color.Lerp(color, Color.white, .48f * effect.Exposure), 1.1f * effect.Exposure);
            RuntimeMaterials.ApplyGlow(effect.echo, color, .65f * effect.Exposure);
            // Caches whatever materials the renderers hold after tinting, so OnDestroy can destroy
            // them.
            effect.shardMaterial = effect.shards.sharedMaterial;
            effect.waveMaterial = effect.wave.sharedMaterial;
            effect.echoMaterial = effect.echo.sharedMaterial;
            effect.shards.enabled = true;
            effect.wave.enabled = true;
            // The echo wave needs a skill hit, the secondary-rings quality setting and uncrowded
            // exposure. Draw only animates it while enabled.
            effect.echo.enabled = skill
                && CombatVfxQuality.Active.SecondaryRings && effect.Exposure >= .85f;
            effect.gameObject.SetActive(true);
            // Draws immediately, so a late-started effect already shows the shards for its
            // presentation age on the first frame.
            effect.Draw();
            return effect;
        }

        private void Build()
        {
            mesh = new Mesh { name = "Nox Combined Crystal Fragments" };
            mesh.MarkDynamic();
            // Draw rewrites the vertex buffer every frame. The identity index list turns each run
            // of three vertices into one triangle, so shards need no shared indices.
            mesh.vertices = vertices;
            var triangles = new int[vertices.Length];
            for (var i = 0; i < triangles.Length; i++) triangles[i] = i;
            mesh.triangles = triangles;
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            shards = gameObject.AddComponent<MeshRenderer>();
            shards.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            shards.receiveShadows = false;
            // The two waves are child objects. Their points are local, so they follow the effect's
            // position and facing.
            wave = CreateWave("Nox Hexagonal Impact Wave");
            echo = CreateWave("Nox Skill Echo Wave");
        }

        private LineRenderer CreateWave(string name)
        {
            var child = new GameObject(name);
            child.transform.SetParent(transform, false);
            var line = child.AddComponent<LineRenderer>();
            line.useWorldSpace = false;
            line.loop = true;
            // Six looped points form the hexagon outline. The width curve is a constant 1, so
            // widthMultiplier alone sets the width.
            line.positionCount = 6;
            line.widthCurve = AnimationCurve.Constant(0f, 1f, 1f);
            line.numCornerVertices = 1;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            return line;
        }

        private void Update()
        {
            // Pooled and stopped instances skip all work here. An effect ends on the first frame
            // its age reaches the fixed duration.
            if (!leased) return;
            age += Time.deltaTime;
            if (age >= duration) Stop();
            else Draw();
        }

        private void Draw()
        {
            // Shards keep full size for the first quarter of the lifetime, then shrink smoothly to
            // zero. Example: age .18 of a .36 basic gives progress .5, InverseLerp gives 1/3,
            // SmoothStep gives about .259, so surviving is about .741.
            var progress = Mathf.Clamp01(age / duration);
            var surviving = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.25f, 1f, progress));
            // Every slot is written each frame. Slots at or past count get scale 0, so they
            // collapse to a point and draw nothing while the mesh size stays fixed.
            for (var shard = 0; shard < MaxShards; shard++)
            {
                // Active shards are spread evenly around the local XY plane, offset by .27 rad;
                // with 4 shards they sit 90 degrees apart.
                var angle = shard * Mathf.PI * 2f / count + .27f;
                var forward = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
                // Each shard flies outward at 2.35 (skill) or 1.5 (basic). It also moves back
                // along the impact axis at .40, .52 or .64 depending on shard index mod 3.
                var velocity = forward * (empowered ? 2.35f : 1.5f)
                    + Vector3.back * (.40f + (shard % 3) * .12f);
                // Position is linear flight plus a fall under gravity. World down is converted
                // into local space and scaled by .9 times age squared, so the fall is an
                // acceleration of 1.8 in world space.
                var origin = velocity * age
                    + transform.InverseTransformVector(Vector3.down) * (age * age * .9f);
                // Each shard faces its flight direction and tumbles about its own X axis at 160
                // degrees per second plus 23 per shard index.
                var rotation = Quaternion.LookRotation(velocity)
                    * Quaternion.Euler(age * (160 + shard * 23), 0f, 0f);
                // Size combines the kind of hit, the shrink factor, a +18% boost on odd shards,
                // and 65% to 100% depending on exposure.
                var scale = shard < count ? (empowered ? .16f : .12f) * surviving
                    * (1f + (shard % 2) * .18f) * Mathf.Lerp(.65f, 1f, Exposure) : 0f;
                // Position, spin and size depend only on age, so an effect started late with a
                // presentation age matches one that has already run that long.
                for (var v = 0; v < VerticesPerShard; v++)
                    vertices[shard * VerticesPerShard + v] = origin + rotation * Shape[v] * scale;
            }
            mesh.vertices = vertices;
            // Normals and bounds must be recomputed after moving the vertices, or lighting and
            // culling would use the old shape.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            // The main wave starts at once and reaches .90 (skill) or .55 (basic). The echo starts
            // later at 16% progress with a smaller radius and width.
            DrawWave(wave, progress, 0f, empowered ? .90f : .55f, (empowered ? .032f : .022f) * Exposure);
            if (echo.enabled) DrawWave(echo, progress, .16f, .68f, .018f * Exposure);
        }

        private static void DrawWave(LineRenderer line, float progress, float delay, float radius, float width)
        {
            // Progress is remapped to the wave's own span after its delay. Before the delay the
            // width is 0, which hides the line.
            var localProgress = Mathf.Clamp01((progress - delay) / (1f - delay));
            // Width fades with the square of the remaining progress. Example: local progress .5
            // gives a quarter width, so .0055 for a basic wave at full exposure.
            line.widthMultiplier = progress < delay ? 0f
                : width * (1f - localProgress) * (1f - localProgress);
            // The radius eases out from 18% of its full size. Example: local progress .5 gives
            // 1-(.5*.5)=.75, and lerp gives .795, so a basic wave is about .437 wide.
            var current = radius * Mathf.Lerp(.18f, 1f, 1f - (1f - localProgress)
                * (1f - localProgress));
            for (var v = 0; v < 6; v++)
            {
                // Delayed waves are turned by delay*2 rad and pushed slightly further back on z,
                // so the echo hexagon does not overlap the main one.
                var angle = v * Mathf.PI / 3f + delay * 2f;
                line.SetPosition(v, new Vector3(Mathf.Cos(angle) * current,
                    Mathf.Sin(angle) * current, -.025f - delay * .2f));
            }
        }

        public void Stop()
        {
            // Repeated Stop calls are ignored, so one Play releases one lease. Deactivating also
            // runs OnDisable, which hides the renderers.
            if (!leased) return;
            ReturnLease();
            gameObject.SetActive(false);
            // At most MaxEffects stopped instances are kept; extra ones are destroyed along with
            // their mesh and materials.
            if (Pool.Count < MaxEffects) Pool.Push(this);
            else Object.Destroy(gameObject);
        }

        private void ReturnLease()
        {
            if (!leased) return;
            leased = false;
            // The count is clamped so it never goes below zero.
            ActiveCount = Mathf.Max(0, ActiveCount - 1);
            CombatVfxBudget.Release();
        }

        /// <summary>
        /// Also covers outside disabling of the component or its object while it plays. The lease
        /// is released and the renderers hidden; Play turns them back on.
        /// </summary>
        private void OnDisable()
        {
            ReturnLease();
            if (shards != null) shards.enabled = false;
            if (wave != null) wave.enabled = false;
            if (echo != null) echo.enabled = false;
        }

        private void OnDestroy()
        {
            ReturnLease();
            // Owned resources are destroyed here: the mesh built in Build and the materials cached
            // at the last Play.
            if (mesh != null) Destroy(mesh);
            if (shardMaterial != null) Destroy(shardMaterial);
            if (waveMaterial != null) Destroy(waveMaterial);
            if (echoMaterial != null) Destroy(echoMaterial);
        }

        /// <summary>
        /// Builds one shard around its origin. A hexagon of radius .36 in the XY plane links to a
        /// tip at z=1 and a shorter tip at z=-.7.
        /// </summary>
        private static Vector3[] BuildShape()
        {
            var result = new Vector3[VerticesPerShard];
            var index = 0;
            for (var i = 0; i < 6; i++)
            {
                var a = i * Mathf.PI / 3f;
                var b = (i + 1) * Mathf.PI / 3f;
                var from = new Vector3(Mathf.Cos(a) * .36f, Mathf.Sin(a) * .36f, 0f);
                var to = new Vector3(Mathf.Cos(b) * .36f, Mathf.Sin(b) * .36f, 0f);
                result[index++] = from;
                result[index++] = to;
                result[index++] = Vector3.forward;
                // The second triangle of each sector lists the edge in reverse order, so it faces
                // the opposite way from the first.
                result[index++] = to;
                result[index++] = from;
                result[index++] = Vector3.back * .70f;
            }
            return result;
        }
    }

    internal static class NoxCrystalImpactProbe
    {
        /// <summary>
        /// Runs only for the Nox role. Each result goes to check with a pass flag and a message,
        /// and the coroutine yields frames when it needs time to pass.
        /// </summary>
        public static IEnumerator Run(CharacterVisual character, System.Action<bool, string> check)
        {
            if (character.RoleId != HeroRoleId.Nox) { yield break; }
            var origin = character.GetHandVfxPosition(true) + character.transform.forward * 1.5f;
            var direction = character.transform.forward;
            var color = HeroRoleCatalog.Get(HeroRoleId.Nox).AccentColor;
            var created = NoxCrystalImpact.CreatedCount;
            var projectiles = RuneProjectile.Spawned;
            var hits = RuneProjectile.Hits;
            // An age of .36 equals the basic lifetime, so it counts as expired. NaN fails the
            // finite check. Neither may change CreatedCount.
            check(NoxCrystalImpact.Play(origin, direction, color, false, .36f) == null
                && NoxCrystalImpact.Play(origin, direction, color, true, float.NaN) == null
                && NoxCrystalImpact.CreatedCount == created,
                "Nox fracture rejects expired/nonfinite events before allocation");
            var budget = CombatVfxBudget.ActiveCount;
            var basic = NoxCrystalImpact.Play(origin, direction, color, false, 0f);
            check(basic != null && basic.ShardCount == 4 && !basic.Empowered
                && CombatVfxBudget.ActiveCount == budget + 1,
                "Nox basic fracture uses 4 shards and one VFX budget lease");
            // Three renderers means the shard mesh plus both wave lines; the echo line is counted
            // even when disabled because its object stays active. 288 vertices is 8 slots times
            // 36.
            check(basic.GetComponentsInChildren<Renderer>().Length == 3
                && basic.GetComponentsInChildren<Collider>().Length == 0
                && basic.GetComponent<MeshFilter>().sharedMesh.vertexCount == 288,
                "Nox fracture bounded mesh/renderers, no colliders");
            for (var frame = 0; frame < 6; frame++) yield return new WaitForEndOfFrame();
            // Started late at the first effect's current age, a second effect must produce
            // matching local vertices.
            var comparison = NoxCrystalImpact.Play(origin, direction, color, false, basic.Age);
            var a = basic.GetComponent<MeshFilter>().sharedMesh.vertices;
            var b = comparison.GetComponent<MeshFilter>().sharedMesh.vertices;
            check(System.Linq.Enumerable.All(System.Linq.Enumerable.Zip(a, b, Vector3.Distance),
                d => d < .00001f), "Nox delayed fracture exactly matches already advanced shard positions");
            comparison.Stop();
            var capture = Capture(basic, "basic");
            while (capture.MoveNext()) yield return capture.Current;
            // The wait is in real time with a 3 s limit, so a failed expiry cannot hang the
            // coroutine.
            var deadline = Time.realtimeSinceStartup + 3f;
            while (basic.gameObject.activeSelf && Time.realtimeSinceStartup < deadline)
                yield return null;
            check(!basic.gameObject.activeSelf && NoxCrystalImpact.ActiveCount == 0
                && System.Linq.Enumerable.All(basic.GetComponentsInChildren<Renderer>(true),
                    r => !r.enabled), "Nox natural fracture expiry hides all renderers and returns leases");
            created = NoxCrystalImpact.CreatedCount;
            // The basic effect was returned to the pool, so this skill play is expected to reuse
            // it instead of building a new one.
            var skill = NoxCrystalImpact.Play(origin, direction, color, true, .12f);
            check(NoxCrystalImpact.CreatedCount == created && skill.ShardCount > 4 && skill.Empowered,
                "Nox skill reuses pooled geometry with more crystal shards");
            var lines = skill.GetComponentsInChildren<LineRenderer>();
            // .0321 is the skill wave width of .032 at full exposure plus a small tolerance.
            check(System.Linq.Enumerable.All(lines, l => l.startWidth <= .0321f)
                && System.Linq.Enumerable.Count(lines, l => l.enabled)
                    == (CombatVfxQuality.Active.SecondaryRings ? 2 : 1),
                "Nox skill waves respect profile and world-space width limits");
            capture = Capture(skill, "skill");
            while (capture.MoveNext()) yield return capture.Current;
            budget = CombatVfxBudget.ActiveCount;
            skill.Stop();
            skill.Stop();
            check(CombatVfxBudget.ActiveCount == budget - 1 && NoxCrystalImpact.ActiveCount == 0,
                "Nox repeated stop returns exactly one lease");

            var leases = 0;
            // Uses up the shared budget, capped at 2048 acquisitions. The finally block releases
            // exactly the leases taken, even if check throws.
            try
            {
                while (leases < 2048 && CombatVfxBudget.TryAcquire(CombatVfxPriority.Standard)) leases++;
                check(NoxCrystalImpact.Play(origin, direction, color, true, 0f) == null
                    && NoxCrystalImpact.ActiveCount == 0,
                    "Nox exhausted VFX budget skips presentation only");
            }
            finally
            {
                for (var i = 0; i < leases; i++) CombatVfxBudget.Release();
            }
            var effects = new System.Collections.Generic.List<NoxCrystalImpact>();
            try
            {
                // Fills every slot, then expects the next Play to fail on the cap. All of them are
                // stopped in finally.
                for (var i = 0; i < NoxCrystalImpact.MaxEffects; i++)
                {
                    var effect = NoxCrystalImpact.Play(origin, direction, color, true, 0f);
                    check(effect != null, "Nox bounded simultaneous fracture: " + i);
                    effects.Add(effect);
                }
                check(NoxCrystalImpact.Play(origin, direction, color, true, 0f) == null
                    && NoxCrystalImpact.ActiveCount == NoxCrystalImpact.MaxEffects,
                    "Nox thirteenth simultaneous impact rejected without new geometry");
            }
            finally { foreach (var effect in effects) if (effect != null) effect.Stop(); }
            var events = CombatVfx.RoleImpactEvents;
            CombatVfx.NoxImpact(origin, direction, color, false, .08f);
            check(CombatVfx.RoleImpactEvents == events + 1 && NoxCrystalImpact.ActiveCount == 1,
                "Nox hit callsite records one event and presents one fracture");
            // The default search skips inactive objects, so pooled instances are not found and
            // only the playing one should be.
            var playing = System.Linq.Enumerable.Single(
                Object.FindObjectsByType<NoxCrystalImpact>(FindObjectsSortMode.None));
            budget = CombatVfxBudget.ActiveCount;
            // Disabling only the component must still release the lease through OnDisable.
            playing.enabled = false;
            check(NoxCrystalImpact.ActiveCount == 0 && CombatVfxBudget.ActiveCount == budget - 1
                && System.Linq.Enumerable.All(playing.GetComponentsInChildren<Renderer>(),
                    r => !r.enabled), "Nox disabled component hides geometry and releases budget");
            Object.Destroy(playing.gameObject);
            check(RuneProjectile.Spawned == projectiles && RuneProjectile.Hits == hits,
                "Nox fracture cannot create projectile or damage events");
            // Waits 24 frames, and again after the crowded group, so earlier impacts have left the
            // exposure window before the next exposure checks.
            for (var i = 0; i < 24; i++) yield return null;
            var group = new System.Collections.Generic.List<NoxCrystalImpact>();
            try
            {
                group.Add(NoxCrystalImpact.Play(origin, direction, color, true, .12f));
                group.Add(NoxCrystalImpact.Play(origin + Vector3.right * .2f, direction, color, true, .12f));
                group.Add(NoxCrystalImpact.Play(origin - Vector3.right * .2f, direction, color, true, .12f));
                group.Add(NoxCrystalImpact.Play(origin + Vector3.right * 20f, direction, color, true, .12f));
                check(group[0].Exposure == 1f && group[1].Exposure == 1f,
                    "Nox isolated and first overlapping hits retain full feedback");
                check(group[2].Exposure < .85f && group[2].ShardCount == 4
                    && System.Linq.Enumerable.Count(group[2].GetComponentsInChildren<LineRenderer>(),
                        l => l.enabled) == 1,
                    "Nox crowded third hit reduces shards and omits secondary wave");
                check(group[3].Exposure == 1f && group[3].ShardCount > 4,
                    "Nox remote-space impact unaffected by local crowding");
                check(System.Linq.Enumerable.First(group[2].GetComponentsInChildren<LineRenderer>(),
                        l => l.enabled).startWidth < System.Linq.Enumerable.First(
                        group[0].GetComponentsInChildren<LineRenderer>(),
                        l => l.enabled).startWidth,
                    "Nox crowded wave uses narrower line at identical age");
            }
            finally { foreach (var effect in group) if (effect != null) effect.Stop(); }
            for (var i = 0; i < 24; i++) yield return null;
            var recovered = NoxCrystalImpact.Play(origin, direction, color, true, 0f);
            check(recovered.Exposure == 1f && recovered.ShardCount > 4,
                "Nox full feedback recovers after overlap window expires");
            recovered.Stop();
        }

        private static IEnumerator Capture(NoxCrystalImpact effect, string label)
        {
            // Only captures when a specific command-line argument is present; otherwise it ends at
            // once.
            if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(),
                    "-ascentNoxImpactReview") < 0) yield break;
            var camera = Camera.main;
            var follow = camera.GetComponent<FollowCamera>();
            var feedback = camera.GetComponent<CombatCameraFeedback>();
            var position = camera.transform.position;
            var rotation = camera.transform.rotation;
            var fov = camera.fieldOfView;
            var near = camera.nearClipPlane;
            var timeScale = Time.timeScale;
            var following = follow != null && follow.enabled;
            var feeling = feedback != null && feedback.enabled;
            try
            {
                if (follow != null) follow.enabled = false;
                if (feedback != null) feedback.enabled = false;
                // A time scale of 0 makes Update add zero age, so the effect holds still while the
                // camera moves and the frame is captured.
                Time.timeScale = 0f;
                var center = effect.transform.position;
                camera.transform.position = center - effect.transform.forward * 2.5f
                    + effect.transform.right * 1.1f + Vector3.up * .5f;
                camera.transform.LookAt(center);
                camera.fieldOfView = 38f;
                camera.nearClipPlane = .03f;
                for (var i = 0; i < 3; i++) yield return null;
                // The screenshot is taken after the end of the frame, once rendering is finished.
                // The texture is destroyed after its PNG is written.
                yield return new WaitForEndOfFrame();
                var texture = ScreenCapture.CaptureScreenshotAsTexture();
                System.IO.File.WriteAllBytes(System.IO.Path.Combine(DevelopmentStorageScope.PersistentPath,
                    "Nox-impact-" + label + ".png"), texture.EncodeToPNG());
                Object.Destroy(texture);
            }
            finally
            {
                // Camera, time scale and the two camera components are restored even if capture or
                // file writing throws.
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
