/*
 * Spawns a temporary marker on the ground made of three outline rings, a spinning, pulsing beacon
 * and a direction arrow, then runs it down over its lifetime. Spawn builds the whole hierarchy and
 * grabs the running game once. Each frame, Update moves the ping onto its follow target and
 * rechecks whether the direction cue should hide near a sweep-safe marker. It then animates the
 * beacon and counts the lifetime down until the object destroys itself. A static counter shared by
 * all pings tallies spawns flagged as networked.
 */
using UnityEngine;

namespace Bririno.Ascent
{
    public sealed class TacticalWorldPing : MonoBehaviour
    {
        /// <summary>
        /// Counts down in Update. Spawn overwrites this default with its duration, clamped to at
        /// least 0.2 seconds.
        /// </summary>
        private float lifetime = 2.2f;
        private Transform beacon;

        private Transform directionCue;
        private Transform followTarget;
        private AscentGame game;
        private NetworkPartyCommandKind commandKind;

        /// <summary>
        /// Only Spawn changes this, and only when called with networked true.
        /// </summary>
        public static int NetworkVisualsSpawned { get; private set; }

        public float DevelopmentLifetime => lifetime;

        public NetworkPartyCommandKind DevelopmentCommandKind => commandKind;

        /// <summary>
        /// True only with exactly three LineRenderer children named with the ring prefix and no
        /// MeshRenderer carrying it, so a ring drawn as a mesh makes this false whatever the count.
        /// </summary>
        public bool GroundRingsAreOutlines
        {
            get
            {
                int outlines = 0;
                foreach (var line in GetComponentsInChildren<LineRenderer>())
                {
                    if (line.name.StartsWith("Ping Ring ")) outlines++;
                }
                foreach (var ring in GetComponentsInChildren<MeshRenderer>())
                {
                    if (ring.name.StartsWith("Ping Ring ")) return false;
                }
                return outlines == 3;
            }
        }

        /// <summary>Diagnostic: true when a retreat ping's direction cue is
        /// suppressed because an active sweep-safe marker exists near the player
        /// (so a stale aim cannot override the safety order).</summary>
        public bool DirectionSuppressedForSweepSafeMarker =>
            directionCue != null && !directionCue.gameObject.activeSelf;

        public static void Spawn(Vector3 position, Color color, string label,
            float duration = 2.2f, Vector3 direction = default,
            Transform target = null, bool networked = false,
            NetworkPartyCommandKind commandKind = NetworkPartyCommandKind.None)
        {
            var pingObj = new GameObject($"Tactical Ping // {label}");
            // The input height is discarded so the ping always sits just above ground level.
            pingObj.transform.position = new Vector3(position.x, 0.05f, position.z);
            var ping = pingObj.AddComponent<TacticalWorldPing>();
            ping.lifetime = Mathf.Max(0.2f, duration);
            ping.followTarget = target;
            // Looked up once. If no game exists, Update skips its run-end checks and only lifetime
            // ends the ping.
            ping.game = FindFirstObjectByType<AscentGame>();
            ping.commandKind = commandKind;
            if (networked) NetworkVisualsSpawned++;

            for (int i = 0; i < 3; i++)
            {
                var ringObj = new GameObject($"Ping Ring {i + 1}");
                ringObj.transform.SetParent(pingObj.transform, false);
                var line = ringObj.AddComponent<LineRenderer>();
                line.useWorldSpace = false;
                line.loop = true;
                line.positionCount = 48;
                line.widthMultiplier = i == 0 ? 0.055f : 0.04f;
                line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                line.receiveShadows = false;
                // Radii run 0.6, 0.875 and 1.15. Each ring also sits 0.012 higher than the last,
                // and the innermost is drawn wider.
                float radius = 0.6f + i * 0.275f;
                for (int point = 0; point < line.positionCount; point++)
                {
                    // 48 points spaced 7.5 degrees apart. With loop set, the last point joins back
                    // to the first.
                    float angle = point * Mathf.PI * 2f / line.positionCount;
                    line.SetPosition(point, new Vector3(Mathf.Cos(angle) * radius, 0.035f + i * 0.012f, Mathf.Sin(angle) * radius));
                }
                // A small color variation gives the ground ping depth.
                RuntimeMaterials.ApplyGlow(line, Color.Lerp(color, Color.white, i * 0.16f), 0.65f);
            }

            ping.directionCue = new GameObject("Command Direction Cue").transform;
            ping.directionCue.SetParent(pingObj.transform, false);
            var beaconObject = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            beaconObject.name = "Command Beacon";
            beaconObject.transform.SetParent(ping.directionCue, false);
            // Unity's cylinder primitive is 2 units tall, so a y scale of 1.4 makes it 2.8 tall,
            // and lifting it by 1.4 puts its base at the cue origin.
            beaconObject.transform.localPosition = Vector3.up * 1.4f;
            beaconObject.transform.localScale = new Vector3(0.08f, 1.4f, 0.08f);
            var beaconCollider = beaconObject.GetComponent<Collider>();
            // Colliders are stripped from every primitive so the marker adds no physics shapes.
            if (beaconCollider != null) Object.Destroy(beaconCollider);
            RuntimeMaterials.ApplyTint(beaconObject.GetComponent<Renderer>(), color);
            ping.beacon = beaconObject.transform;

            // Only the horizontal part counts. Default or near-vertical input such as (0, 5, 0)
            // falls back to forward.
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.01f) direction = Vector3.forward;
            else direction.Normalize();
            var arrowObject = GameObject.CreatePrimitive(PrimitiveType.Cube);
            arrowObject.name = "Command Direction";
            arrowObject.transform.SetParent(ping.directionCue, false);
            // With a unit cube stretched to 1.45, the shaft runs from about 0.33 to 1.78 along the
            // direction, ending where the heads sit at 1.72.
            arrowObject.transform.localPosition = direction * 1.05f + Vector3.up * 0.12f;
            arrowObject.transform.localRotation = Quaternion.LookRotation(direction);
            arrowObject.transform.localScale = new Vector3(0.12f, 0.045f, 1.45f);
            var arrowCollider = arrowObject.GetComponent<Collider>();
            if (arrowCollider != null) Object.Destroy(arrowCollider);
            RuntimeMaterials.ApplyGlow(arrowObject.GetComponent<Renderer>(), Color.Lerp(color, Color.white, 0.22f), 1.35f);

            // Direction is a unit horizontal vector here, so this perpendicular is never zero.
            var right = Vector3.Cross(Vector3.up, direction).normalized;
            for (int side = -1; side <= 1; side += 2)
            {
                // Each head points back and out to one side. For direction (0,0,1) and side -1
                // this is (-1,0,-1) normalized, and the pair forms a chevron at the tip.
                var headLook = (-direction + right * side).normalized;
                var head = GameObject.CreatePrimitive(PrimitiveType.Cube);
                head.name = side < 0 ? "Direction Head Left" : "Direction Head Right";
                head.transform.SetParent(ping.directionCue, false);
                head.transform.localPosition = direction * 1.72f + right * side * 0.2f + Vector3.up * 0.12f;
                head.transform.localRotation = Quaternion.LookRotation(headLook);
                head.transform.localScale = new Vector3(0.11f, 0.05f, 0.58f);
                var collider = head.GetComponent<Collider>();
                if (collider != null) Object.Destroy(collider);
                RuntimeMaterials.ApplyGlow(head.GetComponent<Renderer>(), Color.Lerp(color, Color.white, 0.35f), 1.55f);
            }

            // Run once at spawn so a ping created near an active marker starts with its cue
            // already hidden.
            ping.RefreshDirectionPriority();
        }

        /// <summary>A retreat ping near an active sweep-safe marker hides its
        /// direction cue. While hidden, a wider radius applies before the cue
        /// is shown again.</summary>
        private void RefreshDirectionPriority()
        {
            if (directionCue == null) return;
            // Distance is measured in the horizontal plane only.
            Vector3 fromMarker = transform.position - BossPrismSweepSafeMarker.LastSafePosition;
            fromMarker.y = 0f;
            // Hysteresis: the cue hides inside 1.35 but shows again only beyond 1.65. At a
            // distance of 1.5 it keeps whichever state it has.
            float radius = directionCue.gameObject.activeSelf
                ? 1.35f
                : 1.65f;
            bool suppress = commandKind == NetworkPartyCommandKind.Evade &&
                BossPrismSweepSafeMarker.ActiveCount > 0 &&
                fromMarker.sqrMagnitude < radius * radius;
            // The cue is toggled only when its state has to change.
            if (directionCue.gameObject.activeSelf == suppress) directionCue.gameObject.SetActive(!suppress);
        }

        private void Update()
        {
            // Leaving the field is terminal for the ping.
            if (game != null && (!(!game.IsRunOver && !game.IsRunComplete) ||
                game.ChoosingHero && commandKind != NetworkPartyCommandKind.None))
            {
                // Deactivated first because Destroy takes effect only at the end of the frame.
                gameObject.SetActive(false);
                Destroy(gameObject);
                return;
            }
            // Tracks the target horizontally while keeping the fixed ground height.
            if (followTarget != null)
                transform.position = new Vector3(followTarget.position.x, 0.05f, followTarget.position.z);
            RefreshDirectionPriority();
            lifetime -= Time.deltaTime;
            if (beacon != null) beacon.Rotate(0f, 90f * Time.deltaTime, 0f);
            // The pulse swings between 0.92 and 1.08, scaling only the beacon's width.
            float pulse = 1f + Mathf.Sin(Time.time * 8f) * 0.08f;
            if (beacon != null) beacon.localScale = new Vector3(0.08f * pulse, 1.4f, 0.08f * pulse);
            // Destruction happens after this frame's movement and animation have already been
            // applied.
            if (lifetime <= 0f) Destroy(gameObject);
        }
    }
}
