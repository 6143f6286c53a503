/*
 * Moves pooled rune projectiles each frame in a straight or homing line, tests the swept segment
 * against the game's enemies, applies damage on the first hit and pushes the object back onto a
 * shared stack on a hit or a timeout. Local shots come from Spawn. Replicated shots from other
 * clients arrive as damage-free presentation copies moved forward by their network age. Basic ones
 * are registered under a client-and-sequence key, so a later hit message can end them at the
 * reported point, or is parked briefly if it arrives before the visual. Static counters and
 * last-value fields record spawns, hits, expiries, travel and steering for development inspection,
 * and RuneProjectileVisual builds shared procedural meshes plus a per-projectile trail that are
 * re-tinted and re-aligned on each reuse.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Bririno.Ascent
{
    public class RuneProjectile : MonoBehaviour
    {
        /// <summary>
        /// Inactive projectiles waiting for reuse. Release pushes onto it and Spawn pops from it,
        /// so a GameObject is created only when the stack holds no live entry.
        /// </summary>
        private static readonly Stack<RuneProjectile> Pool = new Stack<RuneProjectile>();
        /// <summary>
        /// Live replicated basic visuals by source client and action sequence. An entry is added in
        /// SpawnReplicatedBasicVisual and removed in Release or OnDestroy, so at most one visual
        /// exists per key.
        /// </summary>
        private static readonly Dictionary<RemoteBasicKey, RuneProjectile> RemoteBasicVisuals = new Dictionary<RemoteBasicKey, RuneProjectile>();
        /// <summary>
        /// Hit points that arrived before their visual. Each is kept for 0.75 s of real time and
        /// consumed when the matching visual spawns.
        /// </summary>
        private static readonly Dictionary<RemoteBasicKey, PendingRemoteBasicResolution> PendingRemoteBasicResolutions = new Dictionary<RemoteBasicKey, PendingRemoteBasicResolution>();
        public AscentGame Game;
        public float Damage;
        public float Speed = 13f;
        public Vector3 Direction;
        /// <summary>
        /// Metrics source captured at spawn and re-entered as a scope in every Update, so damage
        /// dealt later is attributed to the context that fired the shot.
        /// </summary>
        private int developmentDamageSource;
        private float lifetime;
        private float collisionRadius;
        private float traveledDistance;
        private float steeringDegrees;
        private bool empowered;
        private bool presentationOnly;
        private bool presentationBasic;
        /// <summary>
        /// Meaningful only while presentationBasic is true. Release uses it to drop the dictionary
        /// entry.
        /// </summary>
        private RemoteBasicKey remoteBasicKey;
        private NetworkDamageKind damageKind;
        private int hitIndex;
        private Color runeColor;
        /// <summary>
        /// Created once per GameObject in Spawn and kept across pool reuse.
        /// </summary>
        private RuneProjectileVisual visual;
        /// <summary>
        /// Optional homing target. It is cleared on release so a pooled object holds no enemy
        /// reference.
        /// </summary>
        private EnemyAgent target;
        /// <summary>
        /// Development counters. Spawned and the Last/Current values describe gameplay shots, while
        /// the Remote counters track replicated copies separately.
        /// </summary>
        public static int ActiveCount { get; private set; }
        public static int Spawned { get; private set; }
        public static int TargetedSpawns { get; private set; }
        public static int Hits { get; private set; }
        public static int Expired { get; private set; }
        public static float LastTravelDistance { get; private set; }
        public static float LastSteeringDegrees { get; private set; }
        public static float LastImpactError { get; private set; }
        public static Vector3 LastActivePosition { get; private set; }
        public static float CurrentTravelDistance { get; private set; }
        public static float CurrentSteeringDegrees { get; private set; }
        public static int RemoteVisualsSpawned { get; private set; }
        public static int RemoteVisualsLateSkipped { get; private set; }
        public static int RemoteVisualsExpired { get; private set; }
        public static float MaximumRemoteVisualSeekAge { get; private set; }
        public static int RemoteBasicVisualsSpawned { get; private set; }
        public static int RemoteBasicVisualsResolved { get; private set; }
        public static int RemoteBasicVisualsExpired { get; private set; }
        public static int RemoteBasicVisualsLateSkipped { get; private set; }
        public static int RemoteBasicVisualDuplicatesRejected { get; private set; }
        public static int RemoteBasicVisualStaleResolutionsRejected { get; private set; }
        public static int RemoteBasicVisualDeferredResolutions { get; private set; }
        public static float MaximumRemoteBasicVisualSeekAge { get; private set; }
        public static Vector3 LastRemoteBasicResolutionPoint { get; private set; }
        public static RuneProjectile Spawn(
            AscentGame game,
            Vector3 position,
            Vector3 direction,
            float damage,
            float speed,
            Color color,
            bool empowered = true,
            NetworkDamageKind damageKind = NetworkDamageKind.BasicProjectile,
            int hitIndex = 0,
            EnemyAgent target = null
        )
        {
            // Destroyed Unity objects compare equal to null, so the loop discards any pooled
            // entries destroyed while inactive and keeps popping until it finds a live one or the
            // stack is empty.
            RuneProjectile item = null;
            while (Pool.Count > 0 && item == null) item = Pool.Pop();
            if (item == null)
            {
                var shell = new GameObject("Nox Rune Projectile");
                item = shell.AddComponent<RuneProjectile>();
                item.visual = shell.AddComponent<RuneProjectileVisual>();
                item.visual.Initialize();
            }
            item.transform.position = position;
            // Scale, collision radius and lifetime all branch on empowered: 0.42 / 1.0 / 2 s for
            // empowered, 0.26 / 0.7 / 1.45 s otherwise.
            item.transform.localScale = Vector3.one * (empowered ? 0.42f : 0.26f);
            item.transform.forward = direction;
            item.gameObject.SetActive(true);
            // The visual is restarted after the object is activated, so its trail is cleared and
            // begins at the new position rather than streaking from the previous use.
            item.visual.Begin(color, empowered, speed, direction);
            item.Game = game;
            item.Direction = direction.normalized;
            item.Damage = damage;
            item.Speed = speed;
            item.empowered = empowered;
            item.presentationOnly = false;
            item.presentationBasic = false;
            item.damageKind = damageKind;
            item.hitIndex = hitIndex;
            item.runeColor = color;
            item.target = target;
            item.traveledDistance = 0f;
            item.steeringDegrees = 0f;
            item.collisionRadius = empowered ? 1.0f : 0.7f;
            item.lifetime = empowered ? 2f : 1.45f;
            item.developmentDamageSource = NormalExpeditionMetrics.Source;
            // Every spawn, including presentation copies, is counted here. The replicated paths
            // then subtract their own Spawned increment.
            ActiveCount++; Spawned++; if (target != null) TargetedSpawns++;
            LastActivePosition = position;
            CurrentTravelDistance = 0f;
            CurrentSteeringDegrees = 0f;
            return item;
        }
        public static bool SpawnReplicatedVisual(Vector3 origin, Vector3 direction, float speed, Color color, float presentationAge, int hitIndex = 0)
        {
            // Negative ages are clamped to zero. An age of 2 s or more would leave no lifetime,
            // since 2 s is the empowered lifetime, so those shots are skipped.
            presentationAge = Mathf.Max(0f, presentationAge);
            if (presentationAge >= 2f)
            {
                RemoteVisualsLateSkipped++;
                return false;
            }
            // A near-zero direction (squared length 0.01 or less) falls back to world forward,
            // which keeps normalized from producing a zero vector.
            direction = direction.sqrMagnitude > 0.01f ? direction.normalized : Vector3.forward;
            // Fast-forwards the copy by its age. With speed 13 and age 0.5 it starts 6.5 units
            // along the direction, with 1.5 s of lifetime left and 6.5 already traveled. A null
            // game and zero damage make it purely visual, because Update only checks enemies when
            // Game is set.
            var item = Spawn(null, origin + direction * speed * presentationAge, direction, 0f, speed, color, true, NetworkDamageKind.SkillProjectile, hitIndex);
            item.presentationOnly = true;
            item.lifetime = 2f - presentationAge;
            item.traveledDistance = speed * presentationAge;
            // Undoes the increment from Spawn so Spawned keeps counting only gameplay shots.
            Spawned = Mathf.Max(0, Spawned - 1);
            RemoteVisualsSpawned++;
            MaximumRemoteVisualSeekAge = Mathf.Max(MaximumRemoteVisualSeekAge, presentationAge);
            return true;
        }
        public static bool SpawnReplicatedBasicVisual(ulong sourceClientId, int actionSequence, Vector3 origin,
            Vector3 direction, float speed, Color color, float presentationAge)
        {
            presentationAge = Mathf.Max(0f, presentationAge);
            // Same fast-forward as the skill visual, but measured against the 1.45 s basic
            // lifetime. For example, an age of 0.3 leaves 1.15 s.
            if (presentationAge >= 1.45f)
            {
                RemoteBasicVisualsLateSkipped++;
                return false;
            }
            var key = new RemoteBasicKey(sourceClientId, actionSequence);
            // A repeated action sequence from the same client is rejected, so a resent message
            // cannot create a second visual for one shot.
            if (RemoteBasicVisuals.ContainsKey(key))
            {
                RemoteBasicVisualDuplicatesRejected++;
                return false;
            }
            direction = direction.sqrMagnitude > 0.01f ? direction.normalized : Vector3.forward;
            var item = Spawn(null, origin + direction * speed * presentationAge, direction, 0f, speed,
                color, false);
            item.presentationOnly = true;
            item.presentationBasic = true;
            item.remoteBasicKey = key;
            item.lifetime = 1.45f - presentationAge;
            item.traveledDistance = speed * presentationAge;
            RemoteBasicVisuals[key] = item;
            Spawned = Mathf.Max(0, Spawned - 1);
            RemoteBasicVisualsSpawned++;
            MaximumRemoteBasicVisualSeekAge = Mathf.Max(MaximumRemoteBasicVisualSeekAge, presentationAge);
            // If the hit message already arrived and is still within its 0.75 s window, the new
            // visual ends at once at the hit point. An expired pending entry is still removed but
            // ignored.
            if (PendingRemoteBasicResolutions.Remove(key, out var pending) &&
                pending.ExpiresAt >= Time.realtimeSinceStartup)
            {
                item.transform.position = pending.Point;
                LastActivePosition = pending.Point;
                LastRemoteBasicResolutionPoint = pending.Point;
                item.Release(true);
            }
            return true;
        }
        /// <summary>
        /// Ends the keyed visual at the authoritative hit point and counts it as resolved. If no
        /// live visual exists yet, the point is stored as pending and false is returned.
        /// </summary>
        public static bool ResolveReplicatedBasicVisual(ulong sourceClientId, int actionSequence, Vector3 point)
        {
            var key = new RemoteBasicKey(sourceClientId, actionSequence);
            if (!RemoteBasicVisuals.TryGetValue(key, out var item) || item == null)
            {
                RemoteBasicVisualStaleResolutionsRejected++;
                // The pending table is capped by clearing it wholesale once it reaches 64 entries,
                // not by evicting the oldest.
                if (PendingRemoteBasicResolutions.Count >= 64) PendingRemoteBasicResolutions.Clear();
                PendingRemoteBasicResolutions[key] = new PendingRemoteBasicResolution(point, Time.realtimeSinceStartup + 0.75f);
                RemoteBasicVisualDeferredResolutions++;
                return false;
            }
            item.transform.position = point;
            LastActivePosition = point;
            LastRemoteBasicResolutionPoint = point;
            item.Release(true);
            return true;
        }
        /// <summary>
        /// Each frame runs in this order: optionally steer toward the target, move, update metrics
        /// and visual alignment, test every living enemy against the swept segment, and finally
        /// expire on timeout. A hit returns before the timeout check.
        /// </summary>
        void Update()
        {
            // Homing turns at most 420 deg/s when empowered and 620 deg/s otherwise; at a 0.016 s
            // frame that is about 6.7 or 9.9 degrees. The enemy list is copied with ToArray
            // because TakeDamage may change it mid-loop. Collision uses the closest point on the
            // from-to segment rather than the end position, so a fast shot cannot pass through an
            // enemy between frames. The first enemy within collisionRadius takes the damage, and
            // the projectile snaps to its hit position before release.
            using(var development=new NormalExpeditionMetrics.Scope(developmentDamageSource)){var from=transform.position;if(target!=null&&!target.IsDying){var toTarget=target.GetHitVfxPosition(from)-from;if(toTarget.sqrMagnitude>.01f){var previous=Direction;Direction=Vector3.RotateTowards(Direction,toTarget.normalized,(empowered?420f:620f)*Mathf.Deg2Rad*Time.deltaTime,0f).normalized;steeringDegrees+=Vector3.Angle(previous,Direction);}}var to=from+Direction*Speed*Time.deltaTime;transform.position=to;traveledDistance+=Vector3.Distance(from,to);LastActivePosition=to;CurrentTravelDistance=traveledDistance;CurrentSteeringDegrees=steeringDegrees;visual.Align(Direction,Time.deltaTime);lifetime-=Time.deltaTime;if(Game!=null)foreach(var enemy in Game.Enemies.ToArray())if(enemy!=null&&!enemy.IsDying){var hitPoint=enemy.GetHitVfxPosition(from);var closest=ClosestPointOnSegment(from,to,hitPoint);if(Vector3.Distance(closest,hitPoint)<collisionRadius){transform.position=hitPoint;LastActivePosition=hitPoint;LastImpactError=Vector3.Distance(hitPoint,enemy.GetHitVfxPosition(from));enemy.TakeDamage(Damage,damageKind,hitIndex,from);CombatFeedback.PlayRoleAttackLayer(HeroRoleId.Nox,hitPoint);CombatVfx.NoxImpact(hitPoint,Direction,runeColor,empowered);CombatCameraFeedback.Impulse(empowered?.14f:.065f,.16f,empowered?1.8f:.8f,empowered?.035f:.015f);Release(true);return;}}
            // Runs only when no hit occurred this frame. A timed-out projectile counts as expired
            // rather than as a hit.
            if(lifetime<=0f)Release(false);}
        }
        /// <summary>
        /// Projects the point onto the segment and clamps the parameter to 0–1. For a segment from
        /// (0,0,0) to (10,0,0) and a point at (4,3,0), the result is (4,0,0). A segment whose
        /// squared length is 1e-6 or less is treated as its start point.
        /// </summary>
        private static Vector3 ClosestPointOnSegment(Vector3 start,Vector3 end,Vector3 point){var segment=end-start;var lengthSquared=segment.sqrMagnitude;if(lengthSquared<=1e-6f)return start;return start+segment*Mathf.Clamp01(Vector3.Dot(point-start,segment)/lengthSquared);}
        /// <summary>
        /// The single exit for all kinds of projectile. The hit flag only decides which counter
        /// advances: resolved or expired for keyed basic visuals, RemoteVisualsExpired for any
        /// other presentation copy, and Hits or Expired for gameplay shots. The flags are then
        /// reset and the object is deactivated and pooled.
        /// </summary>
        private void Release(bool hit)
        {
            LastTravelDistance = traveledDistance;
            LastSteeringDegrees = steeringDegrees;
            if (presentationBasic)
            {
                RemoteBasicVisuals.Remove(remoteBasicKey);
                if (hit) RemoteBasicVisualsResolved++;
                else RemoteBasicVisualsExpired++;
            }
            else if (presentationOnly) RemoteVisualsExpired++;
            else if (hit) Hits++;
            else Expired++;
            // Clamped at zero because DevelopmentResetMetrics can zero ActiveCount while
            // projectiles are still live.
            ActiveCount = Mathf.Max(0, ActiveCount - 1);
            target = null;
            presentationOnly = false;
            presentationBasic = false;
            gameObject.SetActive(false);
            Pool.Push(this);
        }
        /// <summary>
        /// Handles destruction outside the pool, such as scene unload. ActiveCount is only reduced
        /// for an object that is still active, because a released one was already subtracted in
        /// Release.
        /// </summary>
        void OnDestroy()
        {
            if (presentationBasic) RemoteBasicVisuals.Remove(remoteBasicKey);
            if (gameObject.activeSelf) ActiveCount = Mathf.Max(0, ActiveCount - 1);
            target = null;
        }
        /// <summary>
        /// Forces a keyed basic visual to time out immediately, counting it as expired. It returns
        /// false when no live visual has that key.
        /// </summary>
        public static bool DevelopmentExpireReplicatedBasicVisual(ulong sourceClientId, int actionSequence)
        {
            var key = new RemoteBasicKey(sourceClientId, actionSequence);
            if (!RemoteBasicVisuals.TryGetValue(key, out var item) || item == null) return false;
            item.Release(false);
            return true;
        }
        /// <summary>
        /// Clears both keyed tables and every counter. Any basic visuals still in flight stay in
        /// the scene but can no longer be found by key.
        /// </summary>
        public static void DevelopmentResetMetrics()
        {
            RemoteBasicVisuals.Clear();
            PendingRemoteBasicResolutions.Clear();
            ActiveCount=0; Spawned=0; TargetedSpawns=0; Hits=0; Expired=0;
            RemoteVisualsSpawned = 0; RemoteVisualsLateSkipped = 0; RemoteVisualsExpired = 0;
            MaximumRemoteVisualSeekAge = 0f;
            RemoteBasicVisualsSpawned = 0; RemoteBasicVisualsResolved = 0; RemoteBasicVisualsExpired = 0;
            RemoteBasicVisualsLateSkipped = 0; RemoteBasicVisualDuplicatesRejected = 0;
            RemoteBasicVisualStaleResolutionsRejected = 0; RemoteBasicVisualDeferredResolutions = 0;
            MaximumRemoteBasicVisualSeekAge = 0f; LastRemoteBasicResolutionPoint = Vector3.zero;
            LastTravelDistance=0f; LastSteeringDegrees=0f; LastImpactError=0f; LastActivePosition=Vector3.zero;
            CurrentTravelDistance = 0f; CurrentSteeringDegrees = 0f;
        }
        private readonly struct RemoteBasicKey : System.IEquatable<RemoteBasicKey>
        {
            public readonly ulong ClientId;
            public readonly int Sequence;
            public RemoteBasicKey(ulong clientId, int sequence)
            {
                ClientId = clientId;
                Sequence = sequence;
            }

            public bool Equals(RemoteBasicKey other)
            {
                return ClientId == other.ClientId && Sequence == other.Sequence;
            }

            public override bool Equals(object obj)
            {
                return obj is RemoteBasicKey other && Equals(other);
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    // Mixes the low and high 32 bits of the client id with the sequence. Overflow
                    // from the multiply is allowed by unchecked.
                    return (int)ClientId * 397 ^ (int)(ClientId >> 32) ^ Sequence;
                }
            }
        }
        private readonly struct PendingRemoteBasicResolution
        {
            public readonly Vector3 Point;
            public readonly float ExpiresAt;
            public PendingRemoteBasicResolution(Vector3 point, float expiresAt)
            {
                Point = point;
                ExpiresAt = expiresAt;
            }
        }
    }

    /// <summary>
    /// Owns the look of one projectile: a rolling crystal body, an engraved overlay and a short
    /// view-aligned trail. The meshes are shared by all instances through a user count.
    /// </summary>
    public sealed class RuneProjectileVisual : MonoBehaviour
    {
        private static Mesh crystalMesh;
        private static Mesh inscriptionMesh;
        /// <summary>
        /// Counts visuals that have called Initialize. The last one destroyed frees the shared
        /// meshes, and they are rebuilt the next time Initialize finds them null.
        /// </summary>
        private static int meshUsers;
        private Transform crystal;
        private Renderer body;
        private Renderer inscription;
        private TrailRenderer tail;
        private Material bodyMaterial;
        private Material inscriptionMaterial;
        private Material tailMaterial;
        private float roll;
        private bool ownsMeshes;

        public void Initialize()
        {
            // Repeat calls are ignored once the child objects exist, so Begin can call this every
            // time without adding more children or users.
            if (crystal != null) return;
            if (crystalMesh == null) BuildSharedMeshes();
            meshUsers++; ownsMeshes = true;
            body = CreateMesh("Nox Rune Crystal", crystalMesh, transform);
            crystal = body.transform;
            inscription = CreateMesh("Nox Crystal Inscription", inscriptionMesh, crystal);
            var tailShell = new GameObject("Nox Short Rune Tail");
            tailShell.transform.SetParent(transform, false);
            tail = tailShell.AddComponent<TrailRenderer>();
            tail.emitting = false;
            tail.autodestruct = false;
            tail.minVertexDistance = .035f;
            tail.alignment = LineAlignment.View;
            tail.numCapVertices = 2;
            tail.numCornerVertices = 2;
            // Width tapers from full at the head to half at 40% of the trail and to nothing at the
            // tail.
            tail.widthCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(.4f, .5f), new Keyframe(1f, 0f));
            tail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            tail.receiveShadows = false;
        }
        public void Begin(Color color, bool empowered, float speed, Vector3 direction)
        {
            // Roll restarts at zero on each reuse so the crystal's spin does not carry over from a
            // previous shot.
            Initialize(); roll = 0f;
            RuntimeMaterials.ApplyTint(body, Color.Lerp(color, new Color(.12f, .08f, .22f), .4f));
            RuntimeMaterials.ApplyGlow(inscription, Color.Lerp(color, Color.white, .55f), 1.25f);
            RuntimeMaterials.ApplyGlow(tail, Color.Lerp(color, Color.white, .2f), .8f);
            // Records the materials after tinting so OnDestroy can destroy them with the visual.
            bodyMaterial = body.sharedMaterial; inscriptionMaterial = inscription.sharedMaterial; tailMaterial = tail.sharedMaterial;
            tail.widthMultiplier = empowered ? .065f : .04f;
            // Trail duration is a length budget divided by speed, capped at 0.1 s. At speed 13,
            // empowered gives 1.05/13 ≈ 0.081 s, while at speed 5 the cap of 0.1 s applies. Speeds
            // below 1 are treated as 1.
            tail.time = Mathf.Min(.1f, (empowered ? 1.05f : .75f) / Mathf.Max(1f, Mathf.Abs(speed)));
            // The trail is cleared and aligned while emission is off, and only then turned on, so
            // its first point is at the new position and heading.
            tail.emitting = false; tail.Clear(); Align(direction, 0f); tail.enabled = true; tail.emitting = true;
        }
        public void Align(Vector3 direction, float deltaTime)
        {
            // Very short directions keep the previous facing instead of calling LookRotation with
            // a near-zero vector.
            if (direction.sqrMagnitude > .0001f) transform.rotation = Quaternion.LookRotation(direction);
            // The crystal spins 180 degrees per second around its forward axis. A deltaTime of 0,
            // as passed from Begin, leaves the roll unchanged.
            roll = (roll + 180f * deltaTime) % 360f;
            crystal.localRotation = Quaternion.AngleAxis(roll, Vector3.forward);
        }
        void OnDisable()
        {
            // OnDisable can run before Initialize has created the trail, so a missing trail means
            // there is nothing to clear.
            if (tail == null) return;
            tail.emitting = false; tail.Clear(); tail.enabled = false;
        }
        void OnDestroy()
        {
            if (bodyMaterial != null) Destroy(bodyMaterial);
            if (inscriptionMaterial != null) Destroy(inscriptionMaterial);
            if (tailMaterial != null) Destroy(tailMaterial);
            if (!ownsMeshes) return;
            // Only the last owning visual destroys the shared meshes and resets the statics, so
            // the next Initialize rebuilds them.
            if (--meshUsers > 0) return;
            if (crystalMesh != null) Destroy(crystalMesh); if (inscriptionMesh != null) Destroy(inscriptionMesh);
            crystalMesh = null; inscriptionMesh = null; meshUsers = 0;
        }
        private static Renderer CreateMesh(string name, Mesh mesh, Transform parent)
        {
            var shell = new GameObject(name); shell.transform.SetParent(parent, false);
            shell.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = shell.AddComponent<MeshRenderer>();
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
            return renderer;
        }
        /// <summary>
        /// Builds a tapered hexagonal crystal: a front ring of radius 0.32 at z 0.3, a back ring of
        /// radius 0.26 at z −0.35, a front tip at z 1 and a back tip at z −0.85. Engravings go on
        /// the side faces with even index (0, 2 and 4), giving three.
        /// </summary>
        private static void BuildSharedMeshes()
        {
            var solid = new List<Vector3>(); var engravings = new List<Vector3>();
            for (int i = 0; i < 6; i++)
            {
                float a = i * Mathf.PI / 3f, b = (i + 1) * Mathf.PI / 3f;
                var frontA = new Vector3(Mathf.Cos(a) * .32f, Mathf.Sin(a) * .32f, .3f);
                var frontB = new Vector3(Mathf.Cos(b) * .32f, Mathf.Sin(b) * .32f, .3f);
                var backA = new Vector3(Mathf.Cos(a) * .26f, Mathf.Sin(a) * .26f, -.35f);
                var backB = new Vector3(Mathf.Cos(b) * .26f, Mathf.Sin(b) * .26f, -.35f);
                Triangle(solid, frontA, frontB, Vector3.forward); Triangle(solid, backA, frontB, frontA);
                Triangle(solid, backA, backB, frontB); Triangle(solid, backB, backA, Vector3.back * .85f);
                if (i % 2 != 0) continue;
                Vector3 normal = Vector3.Cross(backB - backA, frontA - backA).normalized;
                // Maps (u, v) across the side quad from the back edge to the front edge, then
                // lifts the point 0.008 along the face normal so the engraving sits just above the
                // surface.
                Vector3 Point(float u, float v) => Vector3.Lerp(Vector3.Lerp(backA, backB, u), Vector3.Lerp(frontA, frontB, u), v) + normal * .008f;
                var curve = new[] { Point(.6f, .12f), Point(.35f, .43f), Point(.65f, .55f), Point(.4f, .88f) };
                for (int k = 1; k < curve.Length; k++)
                {
                    // Each curve segment becomes a quad 0.036 wide (±0.018), perpendicular to the
                    // segment within the face plane, made of two triangles.
                    Vector3 ribbon = Vector3.Cross(normal, curve[k] - curve[k - 1]).normalized * .018f;
                    Triangle(engravings, curve[k - 1] - ribbon, curve[k] - ribbon, curve[k] + ribbon);
                    Triangle(engravings, curve[k - 1] - ribbon, curve[k] + ribbon, curve[k - 1] + ribbon);
                }
            }
            crystalMesh = MakeMesh("Nox Faceted Rune Crystal", solid);
            inscriptionMesh = MakeMesh("Nox Three Engraved Runes", engravings);
        }
        private static void Triangle(List<Vector3> vertices, Vector3 a, Vector3 b, Vector3 c) { vertices.Add(a); vertices.Add(b); vertices.Add(c); }
        private static Mesh MakeMesh(string name, List<Vector3> vertices)
        {
            var mesh = new Mesh { name = name }; mesh.SetVertices(vertices);
            // Every triangle has its own three vertices and the indices are sequential, so
            // RecalculateNormals produces flat per-face normals and a faceted look.
            var indices = new int[vertices.Count]; for (int i = 0; i < indices.Length; i++) indices[i] = i;
            mesh.SetTriangles(indices, 0); mesh.RecalculateNormals(); mesh.RecalculateBounds(); return mesh;
        }
    }
}
