/*
 * Resolves practice attack impacts against authored targets, then drives their hit feedback.
 * BramPracticeCombat handles each impact sequence from the movement component once: it picks the
 * nearest unoccluded target in front within reach, counts the hit or miss and raises HitConfirmed
 * with a contact point. BramPracticeImpactFeedback listens to that event and plays a sound and a
 * fading ring-and-spokes effect from a pooled set of line renderers. BramPracticeTarget refuses
 * repeat sequences from the same source and decays a recoil tilt and colour flash. Each frame, the
 * combat component also repeats the search along the facing direction to fill the on-screen
 * status.
 */
using System;
using UnityEngine;

namespace Bririno.Ascent
{
    /// <summary>Non-reward private target for validating authored Bram impact reviews.</summary>
    public sealed class BramPracticeCombat : MonoBehaviour
    {
        public BramReviewMovement Movement;
        public BramPracticeTarget[] Targets = Array.Empty<BramPracticeTarget>();
        public float ContactRadius = 0.18f;
        /// <summary>
        /// Given in the movement transform's local space; its y also sets the height of the origin
        /// used for occlusion rays and the contact raycast.
        /// </summary>
        public Vector3 LocalContact;
        public Collider[] Occluders = Array.Empty<Collider>();
        public BramShieldContactVolume ShieldVolume;
        /// <summary>
        /// Arguments are the impact sequence, the world contact point and the attack direction.
        /// </summary>
        public event Action<int, Vector3, Vector3> HitConfirmed;
        public int Impacts { get; private set; }
        public int Hits { get; private set; }
        public int Misses { get { return Impacts - Hits; } }
        public string LastResult { get; private set; } = "READY";
        public string RangeStatus { get; private set; } = "NO TARGET";
        public string ActionStatus { get; private set; } = "READY";
        public string ActionHint { get; private set; } = "";
        public Vector3 ContactPoint { get { return Movement.transform.TransformPoint(LocalContact); } }
        public bool InRange { get { return RangeStatus == "IN RANGE"; } }
        /// <summary>
        /// Highest sequence resolved so far; Resolve ignores any sequence at or below it.
        /// </summary>
        private int lastAttack;
        /// <summary>
        /// Set by FindContact as a side effect when it selects a candidate; Resolve reads it only
        /// after its own FindContact call has returned a target, so the value belongs to that
        /// target.
        /// </summary>
        private Vector3 selectedContact;

        /// <summary>
        /// Uses the current facing rather than the attack direction, matching what LateUpdate shows
        /// as range status.
        /// </summary>
        public BramPracticeTarget PreviewTarget(out string status) { return FindContact(Movement.transform.forward, out status); }

        private void OnEnable() { if (Movement != null) Movement.AttackImpact += Resolve; }
        private void OnDisable() { if (Movement != null) Movement.AttackImpact -= Resolve; }

        /// <summary>
        /// Handles only an impact that is newer than the last one and matches both AttackStarts and
        /// ImpactSequence, so it belongs to the attack now in progress. With lastAttack at 3, a
        /// repeated sequence 3 returns here and counts as neither hit nor miss.
        /// </summary>
        public void Resolve(int sequence)
        {
            if (!isActiveAndEnabled || Movement == null || !Movement.isActiveAndEnabled || !Movement.AttackReview || sequence <= lastAttack ||
                sequence != Movement.AttackStarts || sequence != Movement.ImpactSequence) return;
            lastAttack = sequence;
            // Counted before the target search, so a failed search still adds one to Misses.
            Impacts++;
            // Pushes moved transforms to the physics scene, so the ClosestPoint and Raycast
            // queries below see this frame's positions.
            Physics.SyncTransforms();
            string status;
            BramPracticeTarget target = FindContact(Movement.AttackDirection, out status);
            // Accept can still refuse, for example a target that already took this sequence from
            // this component; that is recorded as a miss.
            if (target != null && target.Accept(this, sequence))
            {
                Hits++;
                LastResult = "HIT";
                // Contact point defaults to the collider point nearest ContactPoint. If a ray from
                // the body at contact height toward ContactPoint strikes the collider within that
                // length plus ContactRadius, the hit point replaces it. The length check skips
                // normalizing a near-zero vector.
                Vector3 start = Movement.transform.position + Vector3.up * LocalContact.y;
                Vector3 request = ContactPoint - start;
                Vector3 contact = target.HitCollider.ClosestPoint(ContactPoint);
                if (request.sqrMagnitude > 0.000001f && target.HitCollider.Raycast(new Ray(start, request.normalized), out RaycastHit hit, request.magnitude + ContactRadius))
                    contact = hit.point;
                // With a shield volume, the layered point chosen during selection wins over both
                // geometric estimates.
                if (ShieldVolume != null) contact = selectedContact;
                if (HitConfirmed != null) HitConfirmed(sequence, contact, Movement.AttackDirection);
            }
            else LastResult = "MISS";
        }

        /// <summary>
        /// Returns the valid candidate with the smallest distance that is in front, unblocked and
        /// within contact. Status reports IN RANGE on success. Otherwise it gives the reason the
        /// rejected candidate with the smallest raw surface distance failed. Example: target A is
        /// behind at 0.01 and target B is in front but occluded at 0.02, with nothing selected; the
        /// status is TURN TOWARD TARGET.
        /// </summary>
        private BramPracticeTarget FindContact(Vector3 direction, out string status)
        {
            Vector3 contact = ContactPoint;
            BramPracticeTarget selected = null;
            float selectedFrontDistance = float.PositiveInfinity;
            float nearestBlockedDistance = float.PositiveInfinity;
            status = "NO TARGET";
            foreach (BramPracticeTarget candidate in Targets)
            {
                if (candidate == null || !candidate.isActiveAndEnabled) continue;
                Collider sensor = candidate.HitCollider;
                if (sensor == null || !sensor.enabled || !sensor.gameObject.activeInHierarchy) continue;
                Vector3 surfacePoint = sensor.ClosestPoint(contact);
                float distance = (surfacePoint - contact).sqrMagnitude;
                // Kept before any shield override, so the failure status is always ranked by plain
                // surface distance.
                float rawSurfaceDistance = distance;
                // Compared squared: with the default radius of 0.18, the limit is 0.0324.
                bool withinContact = distance <= ContactRadius * ContactRadius;
                if (ShieldVolume != null)
                {
                    Vector3 layeredPoint;
                    float layeredDistance;
                    withinContact = ShieldVolume.TryContact(sensor, out layeredPoint, out layeredDistance);
                    if (withinContact) { surfacePoint = layeredPoint; distance = layeredDistance; }
                }
                // Front is measured from the body position, not from the contact point, so a
                // target beside the reach sphere but behind the body is rejected.
                bool front = Vector3.Dot(surfacePoint - Movement.transform.position, direction) > 0;
                Vector3 origin = Movement.transform.position + Vector3.up * LocalContact.y;
                bool blocked = Blocked(origin, surfacePoint);
                if (front && !blocked && withinContact)
                {
                    // Without a shield, the first strictly nearer candidate wins. With one, a
                    // candidate must be nearer by more than 0.000001, and a near-tie goes to the
                    // lower instance ID, so the choice does not depend on array order.
                    if (distance < selectedFrontDistance - (ShieldVolume != null ? 0.000001f : 0f) ||
                        (ShieldVolume != null && Mathf.Abs(distance - selectedFrontDistance) < 0.000001f && selected != null &&
                         candidate.GetInstanceID() < selected.GetInstanceID()))
                    {
                        selected = candidate;
                        selectedFrontDistance = distance;
                        selectedContact = surfacePoint;
                    }
                }
                else if (rawSurfaceDistance < nearestBlockedDistance)
                { nearestBlockedDistance = rawSurfaceDistance; status = !front ? "TURN TOWARD TARGET" : blocked ? "BLOCKED" : "OUT OF RANGE"; }
            }
            if (selected != null) status = "IN RANGE";
            return selected;
        }

        /// <summary>
        /// Refreshes the HUD from a facing-direction search every frame. Action status takes the
        /// first matching state in this order: attacking, rolling, cooldown, no body space, ready.
        /// </summary>
        private void LateUpdate()
        {
            if (Movement == null) return;
            Physics.SyncTransforms();
            string range;
            FindContact(Movement.transform.forward, out range);
            RangeStatus = range;
            ActionStatus = Movement.IsAttacking || Movement.UsesAttackEnvelope ? "ATTACKING" :
                Movement.IsDashing || Movement.UsesRollEnvelope ? "ROLLING" : Movement.AttackCooldownRemaining > 0 ? "COOLDOWN" :
                Movement.AttackSpaceBlocked ? "NO BODY SPACE" : "READY";
            // A hint appears only for NO BODY SPACE when a shield-walk clearance radius is set;
            // AttackWallSpaceBlocked selects between the wall message and the too-close-to-target
            // message.
            ActionHint = Movement.ShieldWalkClearanceRadius > 0 && ActionStatus == "NO BODY SPACE" ?
                (Movement.AttackWallSpaceBlocked ? "벽에서 더 떨어져 공격 공간을 확보하세요" : "표적과 너무 가깝습니다 · 조금 뒤로 이동하세요") : "";
        }

        /// <summary>
        /// True when an enabled, active, non-trigger occluder lies between origin and contact. The
        /// closest-point test catches an origin inside or within 1 mm of a collider, because
        /// Collider.Raycast does not report a ray that starts inside it.
        /// </summary>
        private bool Blocked(Vector3 origin, Vector3 contact)
        {
            Vector3 request = contact - origin;
            float distance = request.magnitude;
            if (distance < 0.0001f) return false;
            Ray ray = new Ray(origin, request / distance);
            foreach (Collider blocker in Occluders)
            {
                if (blocker == null || !blocker.enabled || blocker.isTrigger || !blocker.gameObject.activeInHierarchy) continue;
                if ((blocker.ClosestPoint(origin) - origin).sqrMagnitude < 0.000001f || blocker.Raycast(ray, out RaycastHit wall, distance)) return true;
            }
            return false;
        }

        private void OnGUI()
        {
            Color old = GUI.color;
            // Green only when a target is in range and no action is pending; amber otherwise.
            GUI.color = InRange && ActionStatus == "READY" ? new Color(0.55f, 1f, 0.65f) : new Color(1f, 0.85f, 0.55f);
            // The box grows from 85 to 108 pixels to fit the optional hint line.
            GUI.Box(new Rect(12, 145, 460, string.IsNullOrEmpty(ActionHint) ? 85 : 108),
                "PRACTICE TARGET · no damage / rewards\nJ / Left click / Pad A · " + LastResult + "\n" + RangeStatus + " · " + ActionStatus + "\nHits " + Hits + " / Misses " + Misses + " · impact " + (Movement != null ? Movement.CurrentImpactTime.ToString("F3") : "?") + "s" + (string.IsNullOrEmpty(ActionHint) ? "" : "\n" + ActionHint));
            GUI.color = old;
        }

        private void OnDrawGizmosSelected()
        {
            if (Movement == null) return;
            Gizmos.color = Color.yellow; Gizmos.DrawWireSphere(ContactPoint, ContactRadius);
        }
    }

    /// <summary>
    /// Turns each confirmed hit into a short audio cue and a ring effect, reusing one pooled object
    /// created on first enable.
    /// </summary>
    public sealed class BramPracticeImpactFeedback : MonoBehaviour
    {
        public BramPracticeCombat Combat;
        public AudioClip ImpactClip;
        [Range(0f, 0.5f)] public float Volume = 0.35f;
        public bool AudioEnabled = true;
        public bool VisualEnabled = true;
        public int AcceptedHits { get; private set; }
        public int AudioRequests { get; private set; }
        public int VisualRequests { get; private set; }
        public Vector3 LastPoint { get; private set; }
        /// <summary>
        /// True only while the effect is counting down, visuals are on and the pool object is
        /// shown.
        /// </summary>
        public bool Visible { get { return remaining > 0 && VisualEnabled && root != null && root.activeSelf; } }
        public AudioSource Source { get { return source; } }
        /// <summary>
        /// Falls back to the synthesized clip when no clip is assigned.
        /// </summary>
        public AudioClip ActiveClip { get { return ImpactClip != null ? ImpactClip : generated; } }
        public int PooledLineCount { get { return lines == null ? 0 : lines.Length; } }
        public const float Lifetime = 0.18f;
        private GameObject root;
        private AudioSource source;
        private LineRenderer[] lines;
        private Material material;
        private AudioClip generated;
        private float remaining;
        private int lastSequence;
        /// <summary>
        /// Frame on which Play last ran; Update skips decay on that frame, so the effect starts at
        /// full strength.
        /// </summary>
        private int creationFrame = -1;

        /// <summary>
        /// Does nothing outside play mode, so no pool objects are created in the editor; the pool
        /// is built only once.
        /// </summary>
        private void OnEnable()
        {
            if (!Application.isPlaying) return;
            if (root == null) Initialize();
            if (Combat != null) Combat.HitConfirmed += Play;
        }

        /// <summary>
        /// Builds a 3D audio source with linear rolloff between 2 and 12 metres, and a transparent
        /// unlit material without depth writes. It then creates seven local-space lines: index 0 is
        /// a 25-point ring and the other six are two-point spokes. Moving the root moves the whole
        /// effect. The pool starts hidden.
        /// </summary>
        private void Initialize()
        {
            root = new GameObject("Bram practice impact pool");
            source = root.AddComponent<AudioSource>();
            source.playOnAwake = false; source.loop = false; source.spatialBlend = 1; source.dopplerLevel = 0;
            source.minDistance = 2f; source.maxDistance = 12f; source.rolloffMode = AudioRolloffMode.Linear; source.priority = 100;
            if (ImpactClip == null) generated = CreateThud();
            material = new Material(Shader.Find("Universal Render Pipeline/Unlit"));
            material.SetFloat("_Surface", 1); material.SetFloat("_SrcBlend", 5); material.SetFloat("_DstBlend", 10); material.SetFloat("_ZWrite", 0);
            material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT"); material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            lines = new LineRenderer[7];
            for (int i = 0; i < lines.Length; i++)
            {
                GameObject stroke = new GameObject("Contact stroke " + i);
                stroke.transform.SetParent(root.transform, false);
                LineRenderer line = stroke.AddComponent<LineRenderer>();
                line.sharedMaterial = material; line.useWorldSpace = false;
                line.positionCount = i == 0 ? 25 : 2; line.loop = false; line.widthMultiplier = 0.007f;
                line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; line.receiveShadows = false;
                lines[i] = line;
            }
            root.SetActive(false);
        }

        /// <summary>
        /// Drops stale or repeated sequences. It places the root 1.2 cm back toward the attacker
        /// and turns it to face against the attack direction, so the ring's local XY plane lies
        /// across the attack. Stopping the source first lets a quick second hit restart the sound.
        /// </summary>
        private void Play(int sequence, Vector3 point, Vector3 direction)
        {
            if (!isActiveAndEnabled || Combat == null || sequence <= lastSequence) return;
            lastSequence = sequence; AcceptedHits++; LastPoint = point;
            root.transform.SetPositionAndRotation(point - direction.normalized * 0.012f, Quaternion.LookRotation(-direction));
            remaining = Lifetime; creationFrame = Time.frameCount; root.SetActive(true);
            source.Stop();
            if (AudioEnabled && Volume > 0 && ActiveClip != null) { source.volume = Mathf.Clamp(Volume, 0f, 0.5f); source.clip = ActiveClip; source.Play(); AudioRequests++; }
            if (VisualEnabled) VisualRequests++;
            Draw(0);
        }

        /// <summary>
        /// Makes a 6174-sample mono clip at 44100 Hz, about 0.14 s long. The sine phase 2π(150t −
        /// 260t²) gives a frequency falling from 150 Hz to about 77 Hz. Noise comes from a
        /// fixed-seed linear congruential step, so every call yields the same samples. Its top 23
        /// bits map to −1..1 and it fades as exp(−45t). The envelope rises linearly over 3 ms, then
        /// falls as (1−u)³ to zero at the last sample.
        /// </summary>
        public static AudioClip CreateThud()
        {
            const int rate = 44100; const int count = 6174; float[] data = new float[count];
            uint state = 4381u; for (int i = 0; i < count; i++)
            {
                float t = i / (float)rate; float u = i / (count - 1f);
                state = unchecked(state * 1664525u + 1013904223u); float noise = (state >> 9) / 8388607f * 2 - 1;
                float envelope = Mathf.Min(1, t / 0.003f) * Mathf.Pow(1 - u, 3);
                data[i] = (Mathf.Sin(Mathf.PI*2*(150*t-260*t*t))*0.5f + noise*0.12f*Mathf.Exp(-t*45))*envelope;
            }
            AudioClip clip = AudioClip.Create("Bram practice synthesized pad thud", count, 1, rate, false); clip.SetData(data, 0); return clip;
        }

        /// <summary>
        /// Runs only while the pool is shown and silences audio switched off mid-play. Example:
        /// 0.09 s after a hit, remaining is 0.09 of 0.18, so progress is 0.5; once remaining
        /// reaches 0 the pool hides.
        /// </summary>
        private void Update()
        {
            if (root == null || !root.activeSelf) return;
            if (!AudioEnabled || Volume <= 0) source.Stop();
            if (creationFrame != Time.frameCount) remaining = Mathf.Max(0, remaining - Time.deltaTime);
            Draw(1f - remaining / Lifetime);
            if (remaining <= 0) { source.Stop(); root.SetActive(false); }
        }

        /// <summary>
        /// Colour goes on the shared material, so one call sets all seven lines. Alpha is
        /// (1−progress)·0.85 and the radius grows from 0.035 to 0.13; at progress 0.5 that gives
        /// alpha 0.425 and radius 0.0825. Ring points sit 15° apart, and the 25th repeats the first
        /// to close it. Spokes sit 60° apart and run from 0.8r to r plus a shrinking 0.025.
        /// </summary>
        private void Draw(float progress)
        {
            material.SetColor("_BaseColor", new Color(1f, 0.7f, 0.24f, (1f - progress) * 0.85f));
            float radius = Mathf.Lerp(0.035f, 0.13f, progress);
            for (int i = 0; i < 25; i++) { float theta = i * Mathf.PI * 2 / 24; lines[0].SetPosition(i, new Vector3(Mathf.Cos(theta), Mathf.Sin(theta), 0) * radius); }
            for (int i = 1; i < lines.Length; i++)
            {
                float theta = (i - 1) * Mathf.PI / 3; Vector3 axis = new Vector3(Mathf.Cos(theta), Mathf.Sin(theta), 0);
                lines[i].SetPosition(0, axis * radius*0.8f); lines[i].SetPosition(1, axis * (radius + 0.025f * (1-progress)));
            }
            foreach (LineRenderer line in lines) line.enabled = VisualEnabled && remaining > 0;
        }

        private void OnGUI()
        {
            // Placed just below the combat status box, which starts at y 145 with a height of 85.
            AudioEnabled = GUI.Toggle(new Rect(12, 236, 150, 24), AudioEnabled, "Practice sound");
            VisualEnabled = GUI.Toggle(new Rect(180, 236, 190, 24), VisualEnabled, "Contact effect");
        }

        /// <summary>
        /// Unsubscribes and cancels any running effect, so re-enabling starts clean without a
        /// double subscription.
        /// </summary>
        private void OnDisable()
        {
            if (Combat != null) Combat.HitConfirmed -= Play;
            remaining = 0; if (source != null) source.Stop();
            if (root != null) root.SetActive(false);
        }

        /// <summary>
        /// Destroys only the objects this component created; an assigned ImpactClip is left alone.
        /// </summary>
        private void OnDestroy()
        {
            if (root != null) UnityEngine.Object.Destroy(root);
            if (material != null) UnityEngine.Object.Destroy(material);
            if (generated != null) UnityEngine.Object.Destroy(generated);
        }
    }

    /// <summary>
    /// Practice target that takes each attack sequence once per source and shows a decaying tilt
    /// and colour flash.
    /// </summary>
    public sealed class BramPracticeTarget : MonoBehaviour
    {
        public Collider HitCollider;
        public Transform Visual;
        public Renderer Surface;
        public int HitCount { get; private set; }
        public float Reaction { get; private set; }
        /// <summary>
        /// Duplicate tracking covers only the latest source; a hit from a different component
        /// resets it.
        /// </summary>
        private BramPracticeCombat lastSource;
        private int lastAttack;
        private Quaternion rest;
        private MaterialPropertyBlock block;
        private int reactionFrame = -1;
        private Vector3 recoilAxis = Vector3.right;
        private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");

        /// <summary>
        /// Rest rotation is captured once, so the recoil always composes onto the authored pose.
        /// </summary>
        private void Awake() { rest = Visual != null ? Visual.localRotation : Quaternion.identity; block = new MaterialPropertyBlock(); }

        /// <summary>
        /// Refuses invalid input, an inactive target or collider, and repeats from the same source
        /// with a sequence at or below the last. The recoil axis is up crossed with the attack
        /// direction in the target's local space: a horizontal axis across the attack, so the
        /// visual leans along the blow.
        /// </summary>
        public bool Accept(BramPracticeCombat source, int attack)
        {
            if (source == null || attack <= 0 || !isActiveAndEnabled || HitCollider == null || !HitCollider.enabled || !HitCollider.gameObject.activeInHierarchy) return false;
            if (source == lastSource && attack <= lastAttack) return false;
            lastSource = source; lastAttack = attack; HitCount++; Reaction = 1; reactionFrame = Time.frameCount;
            recoilAxis = Vector3.Cross(Vector3.up, transform.InverseTransformDirection(source.Movement.AttackDirection)).normalized;
            return true;
        }

        /// <summary>
        /// Reaction falls 2.5 per second after the hit frame, from 1 to 0 in 0.4 s. Example: 0.2 s
        /// after a hit it is 0.5, giving a 6° tilt and a colour halfway between the teal rest
        /// colour and orange.
        /// </summary>
        private void LateUpdate()
        {
            if (reactionFrame != Time.frameCount) Reaction = Mathf.Max(0, Reaction - Time.deltaTime * 2.5f);
            if (Visual != null) Visual.localRotation = rest * Quaternion.AngleAxis(12 * Reaction, recoilAxis);
            if (Surface != null) { Surface.GetPropertyBlock(block); block.SetColor(BaseColor, Color.Lerp(new Color(0.22f, 0.38f, 0.42f), new Color(1, 0.65f, 0.12f), Reaction)); Surface.SetPropertyBlock(block); }
        }

        /// <summary>
        /// Clearing the property block removes the colour override, and the visual returns to its
        /// rest pose.
        /// </summary>
        private void OnDisable() { Reaction = 0; if (Visual != null) Visual.localRotation = rest; if (Surface != null) Surface.SetPropertyBlock(null); }
    }
}
