/*
 * Spawns, animates and recycles floating damage labels and dash afterimage models through static
 * pools. DamageNumber.Spawn merges a hit into the label already showing for the same recipient,
 * color, emphasis and callout within GroupWindowSeconds; otherwise it reuses or creates a label,
 * configures it and, for recipient hits, picks a lane clear of that recipient's other labels.
 * Update moves, scales and fades each label. LateUpdate moves recipient labels onto their lane's
 * screen row and shrinks any label past a screen-size cap. Expired labels deactivate and return to
 * the pool, and DashAfterimage shows role-specific primitive parts and shrinks away.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Bririno.Ascent
{
    /// <summary>
    /// Short-lived combat number. An application-wide pool avoids repeated allocations.
    /// </summary>
    public class DamageNumber : MonoBehaviour
    {
        /// <summary>
        /// Expired labels are pushed here; Spawn pops until it finds one that Unity does not report
        /// as destroyed.
        /// </summary>
        private static readonly Stack<DamageNumber> Pool = new Stack<DamageNumber>();
        /// <summary>
        /// Maps a grouping key to the label currently collecting hits for it. Only labels spawned
        /// with a recipient are entered, and RemoveGroup drops an entry only while it still points
        /// at that label.
        /// </summary>
        private static readonly Dictionary<(int recipient, Color color, bool emphasized, string callout), DamageNumber> Groups = new Dictionary<(int, Color, bool, string), DamageNumber>();
        /// <summary>
        /// Every enabled label, kept current by OnEnable, OnDisable and OnDestroy; lane assignment
        /// and the envelope and diagnostic queries scan it.
        /// </summary>
        private static readonly HashSet<DamageNumber> ActiveNumbers = new HashSet<DamageNumber>();
        /// <summary>
        /// True only under ManualPlayReview with all three command-line flags present;
        /// AssignPresentationLane then returns at once, leaving each label on the lane 0 set by
        /// Configure.
        /// </summary>
        private static readonly bool DevelopmentLaneAvoidanceOff = DevelopmentStorageScope.ManualPlayReview
            && Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentNormalExpeditionProbe") >= 0
            && Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentDamageLaneTrace") >= 0
            && Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentDamageLaneAvoidanceOff") >= 0;
        /// <summary>
        /// Behind the same gate, PresentationScale drops its 0.625 floor and follows screen height
        /// alone.
        /// </summary>
        private static readonly bool DevelopmentCompactLegacyScale = DevelopmentStorageScope.ManualPlayReview
            && Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentNormalExpeditionProbe") >= 0
            && Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentDamageLaneTrace") >= 0
            && Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentCompactDamageLegacyScale") >= 0;
        /// <summary>
        /// Behind the same gate, lanes conflict only when equal, ignoring projected hit-origin
        /// spacing.
        /// </summary>
        private static readonly bool DevelopmentLegacyHitOriginSpacing = DevelopmentStorageScope.ManualPlayReview
            && Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentNormalExpeditionProbe") >= 0
            && Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentDamageLaneTrace") >= 0
            && Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentDamageLegacyHitOriginSpacing") >= 0;
        /// <summary>
        /// Used as the merge window for hits. In Update it is also the normalized age where the
        /// pop-in peaks and the per-second velocity damping factor.
        /// </summary>
        public const float GroupWindowSeconds = 0.18f;
        /// <summary>
        /// Shared by all labels; FaceCamera reassigns it on each call, preferring Camera.main.
        /// </summary>
        private static Camera cachedCamera;

        private TextMesh label;
        private Renderer textRenderer;
        private float lifetime;
        private float totalLifetime;
        private Vector3 velocity;
        private float baseScale;
        private bool emphasizedNumber;
        /// <summary>
        /// Key this label was registered under; recipient is an instance ID and callout is never
        /// null.
        /// </summary>
        private (int recipient, Color color, bool emphasized, string callout) groupKey;
        private bool grouped;
        /// <summary>
        /// Time.time of the first hit. Later merges don't move it, so a group accepts hits for 0.18
        /// s from its start, not from its latest hit.
        /// </summary>
        private float groupStartedAt;
        private float displayedDamage;
        private int hitCount;
        private string displayCallout;
        /// <summary>
        /// Advanced by velocity in Update. LateUpdate may override the rendered position, so motion
        /// is integrated here rather than read back from transform.position.
        /// </summary>
        private Vector3 simulatedPosition;
        /// <summary>
        /// World point of the first hit; lane rows are measured from its screen projection.
        /// </summary>
        private Vector3 spawnPosition;
        private bool hasRecipient;
        /// <summary>
        /// Row index above the hit origin for emphasized labels and below it for normal ones; 0 for
        /// labels without a recipient.
        /// </summary>
        private int presentationLane;

        /// <summary>
        /// Dot of the label's back direction with the direction to the camera after the last
        /// FaceCamera call. It is -1 with no camera and 1 when the camera is too close to measure.
        /// </summary>
        public static float LastCameraFacingDot { get; private set; }

        public static DamageNumber Spawn(
            Vector3 position,
            float damage,
            Color color,
            bool emphasized = false,
            string callout = null,
            Transform recipient = null)
        {
            // NaN, infinite and negative damage yield null, so callers must tolerate a null
            // result.
            if (float.IsNaN(damage) || float.IsInfinity(damage) || damage < 0f) return null;
            // A null callout becomes empty, so null and "" share a group.
            var key = (recipient != null ? recipient.GetInstanceID() : 0, color, emphasized, callout ?? string.Empty);
            // Merging needs a recipient, a live and active entry, an unexpired window and a finite
            // sum. For example, hits of 12 and 8 on one target within 0.18 s show "20 x2" on the
            // first label.
            if (recipient != null
                && Groups.TryGetValue(key, out DamageNumber existing)
                && existing != null
                && existing.gameObject.activeInHierarchy
                && Time.time - existing.groupStartedAt < GroupWindowSeconds
                && !float.IsInfinity(existing.displayedDamage + damage))
            {
                existing.displayedDamage += damage;
                existing.hitCount++;
                existing.RefreshText();
                return existing;
            }
            // Pops until a live instance appears, since a pooled label may have been destroyed
            // with its scene; an empty pool creates a new GameObject.
            DamageNumber result = null;
            while (Pool.Count > 0 && result == null) result = Pool.Pop();
            if (result == null) result = new GameObject("Damage Number").AddComponent<DamageNumber>();
            // Set before Configure, because Configure reads transform.position for the spawn
            // origin and the drift direction.
            result.transform.position = position;
            // Activation fires OnEnable, which adds the label to ActiveNumbers before lane
            // assignment scans that set.
            result.gameObject.SetActive(true);
            result.Configure(damage, color, emphasized, callout);
            // Hits without a recipient never group or take lanes, and keep the world-space drift
            // from Update.
            if (recipient != null)
            {
                result.hasRecipient = true;
                result.grouped = true;
                result.groupKey = key;
                result.groupStartedAt = Time.time;
                // Overwrites any older entry for the key, such as one whose window expired, so the
                // next hits merge into this label.
                Groups[key] = result;
                result.AssignPresentationLane();
            }
            return result;
        }

        /// <summary>
        /// Resets every per-use field, because pooled labels keep values from their last life. Any
        /// group registration is dropped first.
        /// </summary>
        public void Configure(float damage, Color color, bool emphasized, string callout)
        {
            RemoveGroup();
            hasRecipient = false;
            presentationLane = 0;
            simulatedPosition = spawnPosition = transform.position;
            displayedDamage = damage;
            hitCount = 1;
            displayCallout = callout;
            emphasizedNumber = emphasized;
            // Emphasized labels live 0.92 s and normal ones 0.72 s; Update's scale curve is
            // normalized to this.
            totalLifetime = emphasized ? 0.92f : 0.72f;
            lifetime = totalLifetime;
            baseScale = emphasized ? 1.2f : 1f;
            // The sign of the sine of a mix of x and z picks left or right drift, so the same
            // spawn point always drifts the same way.
            float sign = Mathf.Sin(PositionHash(transform.position)) >= 0f ? 1f : -1f;
            velocity = new Vector3(sign * (emphasized ? 0.42f : 0.24f), emphasized ? 1.7f : 1.35f, 0f);
            // The TextMesh and its Renderer are added or fetched once, then reused across pool
            // cycles.
            if (label == null) label = gameObject.AddComponent<TextMesh>();
            if (textRenderer == null) textRenderer = GetComponent<Renderer>();
            // RefreshText writes to label, so it runs after the component is ensured.
            RefreshText();
            label.characterSize = emphasized ? 0.084f : 0.072f;
            label.fontSize = emphasized ? 52 : 46;
            label.fontStyle = emphasized ? FontStyle.Bold : FontStyle.Normal;
            label.anchor = TextAnchor.MiddleCenter;
            label.color = color;
            if (cachedCamera == null) cachedCamera = FindFirstObjectByType<Camera>();
            FaceCamera();
            // Starts at 0.35, the first value of Update's pop-in curve.
            transform.localScale = Vector3.one * 0.35f;
        }

        private void RefreshText()
        {
            // No decimals are shown: 19.6 damage over three hits reads "20 x3". A callout, when
            // present, goes in front, separated by two spaces.
            string value = hitCount > 1
                ? $"{displayedDamage:0} x{hitCount}"
                : $"{displayedDamage:0}";
            label.text = string.IsNullOrEmpty(displayCallout) ? value : $"{displayCallout}  {value}";
        }

        private void RemoveGroup()
        {
            // Removes the entry only if it still belongs to this label, so recycling an old label
            // can't evict a newer group with the same key.
            if (grouped && Groups.TryGetValue(groupKey, out DamageNumber current) && ReferenceEquals(current, this))
                Groups.Remove(groupKey);
            grouped = false;
        }

        private void OnEnable() => ActiveNumbers.Add(this);

        /// <summary>
        /// Also runs when Update expires the label, so a pooled label has left both the group map
        /// and the active set before Pool.Push.
        /// </summary>
        private void OnDisable()
        {
            RemoveGroup();
            ActiveNumbers.Remove(this);
        }

        private void OnDestroy()
        {
            RemoveGroup();
            ActiveNumbers.Remove(this);
        }

        /// <summary>
        /// Starts at lane 0 and rescans after every bump. It stops once no label with the same
        /// recipient and emphasis shares the lane or, per HitOriginLaneConflicts, sits too close on
        /// screen.
        /// </summary>
        private void AssignPresentationLane()
        {
            if (DevelopmentLaneAvoidanceOff) return;
            presentationLane = 0;
            while (true)
            {
                bool conflicts = false;
                foreach (DamageNumber other in ActiveNumbers)
                {
                    // This label is already in ActiveNumbers, hence the self check; labels on
                    // other recipients or of the other emphasis never block.
                    if (other == this
                        || !other.hasRecipient
                        || other.groupKey.recipient != groupKey.recipient
                        || other.emphasizedNumber != emphasizedNumber
                        || (other.presentationLane != presentationLane && !HitOriginLaneConflicts(other)))
                    {
                        continue;
                    }
                    conflicts = true;
                    break;
                }
                if (!conflicts) return;
                presentationLane++;
            }
        }

        /// <summary>
        /// Returns false on mobile, without a camera, under the legacy-spacing flag, or when either
        /// origin is behind the near plane; only equal-lane conflicts then count.
        /// </summary>
        private bool HitOriginLaneConflicts(DamageNumber other)
        {
            if (Application.isMobilePlatform || cachedCamera == null) return false;
            if (DevelopmentLegacyHitOriginSpacing) return false;
            var mine = cachedCamera.WorldToScreenPoint(spawnPosition);
            var theirs = cachedCamera.WorldToScreenPoint(other.spawnPosition);
            if (mine.z <= cachedCamera.nearClipPlane || theirs.z <= cachedCamera.nearClipPlane) return false;
            // Pitch is 46 px upward for emphasized labels and 38 px downward for normal ones,
            // matching PresentationY.
            return ProjectedLaneConflict(mine.y, presentationLane, theirs.y, other.presentationLane,
                emphasizedNumber ? 46f : -38f, PresentationScale);
        }

        /// <summary>
        /// Origin gap plus lane gap times scaled pitch must reach one scaled pitch. With pitch -38,
        /// scale 1, origins 500 and 480, and lanes 1 and 0, the gap is 20 - 38 = -18, under 38, so
        /// they conflict; lane 2 gives -56, which is clear.
        /// </summary>
        private static bool ProjectedLaneConflict(float originY, int lane, float otherOriginY, int otherLane,
            float pitch, float scale)
        {
            float displacement = originY - otherOriginY + (lane - otherLane) * pitch * scale;
            return Mathf.Abs(displacement) < Mathf.Abs(pitch) * scale;
        }

        /// <summary>
        /// Runs after Update has placed the label at its simulated position.
        /// </summary>
        private void LateUpdate()
        {
            // Recipient labels keep the simulated screen x and depth, but screen y is replaced by
            // the lane row and the result is converted back to world space.
            if (hasRecipient && cachedCamera != null)
            {
                var spawnScreen = cachedCamera.WorldToScreenPoint(spawnPosition);
                var simulatedScreen = cachedCamera.WorldToScreenPoint(simulatedPosition);
                if (spawnScreen.z > cachedCamera.nearClipPlane && simulatedScreen.z > cachedCamera.nearClipPlane)
                {
                    simulatedScreen.y = PresentationY(spawnScreen.y);
                    transform.position = cachedCamera.ScreenToWorldPoint(simulatedScreen);
                    FaceCamera();
                }
            }
            // Update resets localScale every frame, so this factor never compounds. It stays 1
            // unless bounds exceed the cap: 120x20 bounds against a 96x24 cap gives 0.8.
            if (!TryScreenBounds(out Rect bounds)) return;
            Vector2 size = ScreenSizeLimit;
            // Max(1, ...) avoids dividing by a zero-size rect.
            float fit = Mathf.Min(1f, size.x / Mathf.Max(1f, bounds.width), size.y / Mathf.Max(1f, bounds.height));
            transform.localScale *= fit;
        }

        /// <summary>
        /// The row is a base offset of ±28 px, plus lane times pitch, plus up to 10 px of drift
        /// with age, all scaled. A normal label on lane 2 at half life with scale 1 sits at origin
        /// - 99.
        /// </summary>
        private float PresentationY(float originY)
        {
            // 'entered' rises from 0 to 1 as lifetime runs down; Max guards a zero total lifetime.
            float entered = 1f - Mathf.Clamp01(lifetime / Mathf.Max(0.01f, totalLifetime));
            float lane = presentationLane * (emphasizedNumber ? 46f : -38f);
            return originY
                + ((emphasizedNumber ? 28f : -28f) + lane + entered * 10f) * PresentationScale;
        }

        /// <summary>
        /// Unites, in screen pixels, the rectangles this recipient's labels are placed to occupy,
        /// sized by each label's cap rather than its rendered bounds. Returns false on mobile, for
        /// null inputs, or when no label projects in front of the camera.
        /// </summary>
        public static bool TryRecipientPresentationEnvelope(Transform recipient, Camera camera, out Rect envelope)
        {
            envelope = default;
            if (recipient == null || camera == null || Application.isMobilePlatform) return false;
            int recipientId = recipient.GetInstanceID();
            bool found = false;
            foreach (DamageNumber number in ActiveNumbers)
            {
                if (number == null || !number.hasRecipient || number.groupKey.recipient != recipientId) continue;
                var origin = camera.WorldToScreenPoint(number.spawnPosition);
                var motion = camera.WorldToScreenPoint(number.simulatedPosition);
                if (origin.z <= camera.nearClipPlane || motion.z <= camera.nearClipPlane) continue;
                var center = new Vector2(motion.x, number.PresentationY(origin.y));
                var size = number.ScreenSizeLimit;
                var rect = new Rect(center - size * 0.5f, size);
                envelope = found
                    ? Rect.MinMaxRect(
                        Mathf.Min(envelope.xMin, rect.xMin), Mathf.Min(envelope.yMin, rect.yMin),
                        Mathf.Max(envelope.xMax, rect.xMax), Mathf.Max(envelope.yMax, rect.yMax))
                    : rect;
                found = true;
            }
            return found;
        }

        /// <summary>
        /// Screen height over 1080, floored at 0.625 off mobile: 720 px gives 0.667 and 600 px
        /// gives 0.625.
        /// </summary>
        private float PresentationScale
        {
            get
            {
                float height = Screen.height / 1080f;
                if (DevelopmentCompactLegacyScale) return height;
                return Application.isMobilePlatform ? height : Mathf.Max(0.625f, height);
            }
        }

        /// <summary>
        /// Size cap in pixels at 1080 px height, scaled like the lane pitch.
        /// </summary>
        private Vector2 ScreenSizeLimit => (emphasizedNumber ? new Vector2(160f, 32f) : new Vector2(96f, 24f))
            * PresentationScale;

        /// <summary>
        /// Projects all eight corners of the renderer's world-axis box and fails if any lies on or
        /// behind the near plane.
        /// </summary>
        private bool TryScreenBounds(out Rect bounds)
        {
            bounds = default;
            if (cachedCamera == null || textRenderer == null) return false;
            Bounds world = textRenderer.bounds;
            Vector2 min = new Vector2(float.MaxValue, float.MaxValue);
            Vector2 max = new Vector2(float.MinValue, float.MinValue);
            // Bits 0, 1 and 2 of i pick the sign on x, y and z, so each corner is visited once.
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = world.center + Vector3.Scale(world.extents,
                    new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                var screen = cachedCamera.WorldToScreenPoint(corner);
                if (screen.z <= cachedCamera.nearClipPlane) return false;
                min = Vector2.Min(min, screen);
                max = Vector2.Max(max, screen);
            }
            bounds = Rect.MinMaxRect(min.x, min.y, max.x, max.y);
            return true;
        }

        public int DevelopmentRecipientId => hasRecipient ? groupKey.recipient : 0;
        public int DevelopmentPresentationLane => presentationLane;

        /// <summary>
        /// Counts this recipient's labels whose face rect lies on screen, and how many of those
        /// overlap the title rect within the screen.
        /// </summary>
        public static int DevelopmentRecipientFaceIntersections(Transform recipient, Rect title, out int visibleNumbers)
        {
            visibleNumbers = 0;
            int intersections = 0;
            if (recipient == null) return intersections;
            int recipientId = recipient.GetInstanceID();
            var viewport = new Rect(0f, 0f, Screen.width, Screen.height);
            foreach (DamageNumber number in ActiveNumbers)
            {
                if (number == null || !number.hasRecipient || number.groupKey.recipient != recipientId
                    || !number.DevelopmentTryFaceBounds(out Rect bounds)
                    || !DevelopmentOverlapWithinViewport(bounds, viewport, viewport))
                    continue;
                visibleNumbers++;
                if (DevelopmentOverlapWithinViewport(title, bounds, viewport)) intersections++;
            }
            return intersections;
        }

        public static bool DevelopmentProjectedLaneConflict(float originY, int lane, float otherOriginY, int otherLane,
            float pitch, float scale) => ProjectedLaneConflict(originY, lane, otherOriginY, otherLane, pitch, scale);

        public float DevelopmentPresentationScale => PresentationScale;
        public Vector2 DevelopmentScreenSizeLimit => ScreenSizeLimit;

        /// <summary>
        /// Same recipient and emphasis: the grouping lane assignment tests.
        /// </summary>
        public bool DevelopmentSameRecipientBand(DamageNumber other) => other != null && hasRecipient
            && other.hasRecipient && groupKey.recipient == other.groupKey.recipient
            && emphasizedNumber == other.emphasizedNumber;

        public bool DevelopmentOverlaps(DamageNumber other)
        {
            return other != null && TryScreenBounds(out Rect a) && other.TryScreenBounds(out Rect b)
                && a.Overlaps(b);
        }

        /// <summary>
        /// Like TryScreenBounds, but passes local bounds through the transform, so the rect follows
        /// the rotated text rather than its world-axis box.
        /// </summary>
        private bool DevelopmentTryFaceBounds(out Rect bounds)
        {
            bounds = default;
            if (cachedCamera == null || textRenderer == null) return false;
            Bounds world = textRenderer.localBounds;
            Vector2 min = new Vector2(float.MaxValue, float.MaxValue);
            Vector2 max = new Vector2(float.MinValue, float.MinValue);
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = world.center + Vector3.Scale(world.extents,
                    new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                var screen = cachedCamera.WorldToScreenPoint(textRenderer.transform.TransformPoint(corner));
                if (screen.z <= cachedCamera.nearClipPlane) return false;
                min = Vector2.Min(min, screen);
                max = Vector2.Max(max, screen);
            }
            bounds = Rect.MinMaxRect(min.x, min.y, max.x, max.y);
            return true;
        }

        /// <summary>
        /// Needs a positive-area region common to all three rects; touching edges don't count.
        /// </summary>
        public static bool DevelopmentOverlapWithinViewport(Rect mine, Rect theirs, Rect viewport)
            => Mathf.Max(mine.xMin, theirs.xMin, viewport.xMin) < Mathf.Min(mine.xMax, theirs.xMax, viewport.xMax)
                && Mathf.Max(mine.yMin, theirs.yMin, viewport.yMin) < Mathf.Min(mine.yMax, theirs.yMax, viewport.yMax);

        public bool DevelopmentFaceOverlaps(DamageNumber other, bool viewportOnly = false)
        {
            return other != null && DevelopmentTryFaceBounds(out Rect a) && other.DevelopmentTryFaceBounds(out Rect b)
                && (viewportOnly
                    ? DevelopmentOverlapWithinViewport(a, b, new Rect(0f, 0f, Screen.width, Screen.height))
                    : a.Overlaps(b));
        }

        public string DevelopmentGeometry()
        {
            Vector3 origin = cachedCamera != null ? cachedCamera.WorldToScreenPoint(spawnPosition) : Vector3.zero;
            // If projection fails, face stays default and prints as zeros.
            DevelopmentTryFaceBounds(out Rect face);
            return $"id={GetInstanceID()} recipient={DevelopmentRecipientId} lane={presentationLane} emphasized={emphasizedNumber} origin=({origin.x:F2},{origin.y:F2},{origin.z:F2}) face=({face.x:F2},{face.y:F2},{face.width:F2},{face.height:F2}) lifetime={lifetime:F3}";
        }

        public int DevelopmentHitCount => hitCount;
        public float DevelopmentDisplayedDamage => displayedDamage;
        public string DevelopmentText => label.text;

        /// <summary>
        /// Allows 2 px slack over ScreenSizeLimit; a label that can't be projected passes.
        /// </summary>
        public bool DevelopmentScreenSizeFits()
        {
            if (!TryScreenBounds(out Rect bounds)) return true;
            var limit = ScreenSizeLimit;
            return bounds.width <= limit.x + 2f && bounds.height <= limit.y + 2f;
        }

        private void Update()
        {
            // Lifetime can go negative on the expiring frame; the clamps and the final check treat
            // that as done.
            lifetime -= Time.deltaTime;
            simulatedPosition += velocity * Time.deltaTime;
            transform.position = simulatedPosition;
            // Multiplying by 0.18^dt scales velocity by 0.18 per second, independent of frame
            // rate; after 0.5 s about 42% remains.
            velocity *= Mathf.Pow(GroupWindowSeconds, Time.deltaTime);
            FaceCamera();
            // Over the first 18% of normalized age, scale grows from 0.35 to 1.18, then settles to
            // 1. A normal label 0.065 s in (age 0.09) is at about 0.77.
            float age = 1f - Mathf.Clamp01(lifetime / Mathf.Max(0.01f, totalLifetime));
            float scale = age < GroupWindowSeconds
                ? Mathf.Lerp(0.35f, 1.18f, age / GroupWindowSeconds)
                : Mathf.Lerp(1.18f, 1f, (age - GroupWindowSeconds) / 0.82f);
            transform.localScale = Vector3.one * baseScale * scale;
            if (label != null)
            {
                Color color = label.color;
                // Alpha stays 1 until 0.625 s remain, then falls linearly to 0, so a normal label
                // starts fading after about 0.1 s.
                color.a = Mathf.Clamp01(lifetime * 1.6f);
                label.color = color;
            }
            if (lifetime <= 0f)
            {
                // Deactivation runs the OnDisable cleanup before the label becomes available to
                // Spawn.
                gameObject.SetActive(false);
                Pool.Push(this);
            }
        }

        /// <summary>
        /// Keeps the cached camera while it is active and enabled when Camera.main is absent;
        /// otherwise it searches for any camera.
        /// </summary>
        private void FaceCamera()
        {
            Camera mainCamera = Camera.main;
            if (mainCamera != null) cachedCamera = mainCamera;
            else if (cachedCamera == null || !cachedCamera.isActiveAndEnabled)
                cachedCamera = FindFirstObjectByType<Camera>();

            if (cachedCamera == null)
            {
                LastCameraFacingDot = -1f;
                return;
            }

            Vector3 towardCamera = cachedCamera.transform.position - transform.position;
            // Forward is aimed away from the camera so the TextMesh reads correctly from it. The
            // step is skipped within about 0.03 units, to avoid normalizing a near-zero vector.
            if (towardCamera.sqrMagnitude > 0.001f)
                transform.rotation = Quaternion.LookRotation(-towardCamera.normalized, cachedCamera.transform.up);
            LastCameraFacingDot = towardCamera.sqrMagnitude > 0.001f
                ? Vector3.Dot(-transform.forward, towardCamera.normalized)
                : 1f;
        }

        private static float PositionHash(Vector3 position) => position.x * 12.9898f + position.z * 78.233f;
    }

    /// <summary>Short-lived dash echo tinted with the dashing role's colors.</summary>
    public sealed class DashAfterimage : MonoBehaviour
    {
        /// <summary>
        /// Released afterimages; Spawn pops past destroyed entries.
        /// </summary>
        private static readonly Stack<DashAfterimage> Pool = new Stack<DashAfterimage>();
        /// <summary>
        /// Part renderers in creation order; ConfigureRole toggles them by name prefix.
        /// </summary>
        private readonly List<Renderer> renderers = new List<Renderer>();
        private float lifetime;
        private float totalLifetime;
        private Vector3 baseScale;

        /// <summary>
        /// Counters and the last requested age, exposed for inspection; nothing here reads them
        /// back.
        /// </summary>
        public static int PresentationSeekApplications { get; private set; }
        public static int LateSpawnsSkipped { get; private set; }
        public static float LastPresentationAge { get; private set; }

        /// <summary>
        /// presentationAge is how far into the effect to start, with negatives treated as 0. An age
        /// at or past the duration skips the spawn, counts it and returns false.
        /// </summary>
        public static bool Spawn(Vector3 position, Quaternion rotation, HeroRoleDefinition role,
            float presentationAge = 0f)
        {
            float duration = Application.isMobilePlatform ? 0.13f : 0.20f;
            presentationAge = Mathf.Max(0f, presentationAge);
            LastPresentationAge = presentationAge;
            if (presentationAge >= duration)
            {
                LateSpawnsSkipped++;
                return false;
            }

            DashAfterimage result = null;
            while (Pool.Count > 0 && result == null) result = Pool.Pop();
            if (result == null) result = Create();
            result.gameObject.SetActive(true);
            result.transform.SetPositionAndRotation(position, rotation);
            result.transform.localScale = Vector3.one;
            result.ConfigureRole(role);
            result.totalLifetime = duration;
            // A 0.05 s age on desktop leaves 0.15 s and starts the scale at Lerp(0.35, 1, 0.75),
            // about 0.84.
            result.lifetime = duration - presentationAge;
            // localScale was just set to one, so baseScale is one here.
            result.baseScale = result.transform.localScale;
            result.transform.localScale = result.baseScale
                * Mathf.Lerp(0.35f, 1f, Mathf.Clamp01(result.lifetime / duration));
            if (presentationAge > 0.001f) PresentationSeekApplications++;
            return true;
        }

        /// <summary>
        /// Built once per pooled instance; the root stays inactive until Spawn activates it.
        /// </summary>
        private static DashAfterimage Create()
        {
            var root = new GameObject("Dash Afterimage");
            var result = root.AddComponent<DashAfterimage>();
            result.AddPart(PrimitiveType.Capsule, "Echo Body", new Vector3(0f, 0f, 0f), new Vector3(0.62f, 0.9f, 0.62f));
            result.AddPart(PrimitiveType.Sphere, "Echo Mask", new Vector3(0f, 0.9f, 0.05f), Vector3.one * 0.5f);
            result.AddPart(PrimitiveType.Cube, "Lumi Echo Blades", new Vector3(0f, 0.35f, 0.12f), new Vector3(1.15f, 0.08f, 0.12f));
            result.AddPart(PrimitiveType.Cylinder, "Bram Echo Shield", new Vector3(0f, 0.42f, 0.42f),
                new Vector3(0.58f, 0.1f, 0.58f), new Vector3(90f, 0f, 0f));
            result.AddPart(PrimitiveType.Sphere, "Nox Echo Rune", new Vector3(0.48f, 0.82f, 0.08f), Vector3.one * 0.28f);
            root.SetActive(false);
            return result;
        }

        private void AddPart(PrimitiveType type, string partName, Vector3 localPosition, Vector3 localScale,
            Vector3 localEuler = default)
        {
            var part = GameObject.CreatePrimitive(type);
            part.name = partName;
            part.transform.SetParent(transform, false);
            part.transform.localPosition = localPosition;
            part.transform.localScale = localScale;
            part.transform.localEulerAngles = localEuler;
            var collider = part.GetComponent<Collider>();
            // Colliders are removed so the echo takes no part in physics; Destroy takes effect at
            // the end of the frame.
            if (collider != null) Destroy(collider);
            renderers.Add(part.GetComponent<Renderer>());
        }

        /// <summary>
        /// "Echo" parts show for every role, and the Lumi, Bram and Nox parts only for that role.
        /// Shown parts take the accent color lightened toward white, 55% for the mask and 10%
        /// otherwise.
        /// </summary>
        private void ConfigureRole(HeroRoleDefinition role)
        {
            foreach (Renderer item in renderers)
            {
                bool selected = (role.Id == HeroRoleId.Lumi && item.name.StartsWith("Lumi"))
                    || (role.Id == HeroRoleId.Bram && item.name.StartsWith("Bram"))
                    || (role.Id == HeroRoleId.Nox && item.name.StartsWith("Nox"))
                    || item.name.StartsWith("Echo");
                item.gameObject.SetActive(selected);
                if (selected) RuntimeMaterials.ApplyGlow(item, Color.Lerp(role.AccentColor, Color.white,
                    item.name.Contains("Mask") ? 0.55f : 0.1f), 0.9f);
            }
        }

        private void Update()
        {
            lifetime -= Time.deltaTime;
            // Shrinks from full size toward 0.35 as lifetime runs out, then releases itself to the
            // pool.
            transform.localScale = baseScale
                * Mathf.Lerp(0.35f, 1f, Mathf.Clamp01(lifetime / Mathf.Max(0.01f, totalLifetime)));
            if (lifetime <= 0f) Release();
        }

        private void Release()
        {
            gameObject.SetActive(false);
            Pool.Push(this);
        }
    }
}
