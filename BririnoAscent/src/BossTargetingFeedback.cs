/*
 * Draws two kinds of boss feedback marker out of LineRenderer children that hang under a hidden
 * root, which is built lazily. The ring indicator lies on the floor, and its arc shrinks as a
 * real-time countdown runs out. The rune indicator floats above the agent and turns to face the
 * camera. It lights whichever of three role runes are required and draws a shape for the follow-up
 * action. Both follow one order: Configure builds the lines (Present calls it if needed), Present
 * shows and times the marker, LateUpdate redraws it each frame until it expires or the source is
 * dying, and Complete hides it. Each class keeps static counters and screen-size readings that all
 * its instances share.
 */
using UnityEngine;

namespace Bririno.Ascent
{
    /// <summary>
    /// Shows a floor circle around the agent, with an arc that shrinks from full to empty over a
    /// grace period measured in unscaled real time.
    /// </summary>
    public sealed class BossRecoveryResumeWorldIndicator : MonoBehaviour
    {
        /// <summary>
        /// Radius in world units, used by the ring, the arc, the ticks and the on-screen diameter
        /// measurement.
        /// </summary>
        private const float Radius = 3.15f;
        private Transform root;
        private LineRenderer outerRing;
        private LineRenderer countdownArc;
        private LineRenderer cardinalTicks;
        private NetworkEnemyAgent source;
        /// <summary>
        /// This is a Time.realtimeSinceStartup stamp, so the countdown ignores Time.timeScale.
        /// </summary>
        private float endsAt;
        private float duration;
        private Camera presentationCamera;
        public static int Presentations { get; private set; }
        public static int CompletedPresentations { get; private set; }
        public static int ActiveCount { get; private set; }
        /// <summary>
        /// The minimum readings use 0 to mean "nothing measured yet" and keep the smallest value
        /// seen across all instances.
        /// </summary>
        public static float MinimumScreenDiameter { get; private set; }
        public static float MinimumLineWidth { get; private set; }
        public static float MaximumPresentationAge { get; private set; }
        public bool Active => root != null && root.gameObject.activeSelf;
        /// <summary>
        /// For example, with endsAt at 10.5 and the clock at 9.0 this gives 1.5; after the deadline
        /// it clamps to 0.
        /// </summary>
        public float Remaining => Active ? Mathf.Max(0f, endsAt - Time.realtimeSinceStartup) : 0f;
        /// <summary>
        /// Each call retargets the source, but only the first call builds the hierarchy, so repeat
        /// calls never add duplicate lines. The root is left hidden.
        /// </summary>
        public void Configure(NetworkEnemyAgent target)
        {
            source = target;
            if (root != null) return;
            root = new GameObject("Warden Resume Floor Countdown").transform;
            root.SetParent(transform, false);
            outerRing = CreateLine("Outer Ring", true, 0.055f);
            countdownArc = CreateLine("Countdown Arc", false, 0.105f);
            cardinalTicks = CreateLine("Cardinal Ticks", false, 0.070f);
            DrawRing(outerRing, 1f); DrawTicks();
            root.gameObject.SetActive(false);
        }
        /// <summary>
        /// presentationAge starts the countdown partway through: with a grace of 3 and an age of 1,
        /// endsAt is now + 2 while duration stays 3, so the arc opens at 2/3. The grace floor of
        /// 0.1 keeps the fraction division away from zero.
        /// </summary>
        public bool Present(float graceDuration, float presentationAge = 0f)
        {
            if (root == null) Configure(source);
            graceDuration = Mathf.Max(0.1f, graceDuration);
            presentationAge = Mathf.Max(0f, presentationAge);
            if (presentationAge >= graceDuration) { Cancel(); return false; }
            duration = graceDuration;
            endsAt = Time.realtimeSinceStartup + (graceDuration - presentationAge);
            MaximumPresentationAge = Mathf.Max(MaximumPresentationAge, presentationAge);
            // Only the hidden-to-shown change raises ActiveCount, so presenting again while
            // visible restarts the timer without counting the marker twice.
            if (!root.gameObject.activeSelf) ActiveCount++;
            Presentations++;
            root.gameObject.SetActive(true);
            // Drawing at once means the first rendered frame already shows the new arc.
            UpdatePresentation();
            return true;
        }
        /// <summary>
        /// Hides the marker without adding to CompletedPresentations.
        /// </summary>
        public void Cancel() => Complete(false);
        private void LateUpdate()
        {
            if (!Active) return;
            // Both a dying source and a timeout count as a completed presentation.
            if ((source != null && source.ReplicatedDying) || Time.realtimeSinceStartup >= endsAt) Complete(true);
            else UpdatePresentation();
        }
        private void UpdatePresentation()
        {
            var center = transform.position + Vector3.up * 0.07f;
            root.position = center; root.rotation = Quaternion.identity;
            // This runs from 1 at the start to 0 at the deadline, and its value sets the arc
            // length.
            var remainingFraction = duration > 0f ? Mathf.Clamp01(Remaining / duration) : 0f;
            DrawRing(outerRing, 1f);
            DrawRing(countdownArc, remainingFraction);
            DrawTicks();
            // The accent moves from blue toward mint as time runs out; at 25% remaining the lerp
            // factor is 0.75.
            var accent = Color.Lerp(new Color(0.28f, 0.78f, 1f), new Color(0.58f, 1f, 0.82f), 1f - remainingFraction);
            // The pulse swings between 0.88 and 1.12 on unscaled time, and only the arc glow uses
            // it.
            var pulse = 1f + Mathf.Sin(Time.unscaledTime * 11f) * 0.12f;
            outerRing.startColor = outerRing.endColor = new Color(accent.r, accent.g, accent.b, 0.34f);
            countdownArc.startColor = Color.white; countdownArc.endColor = accent; cardinalTicks.startColor = cardinalTicks.endColor = accent;
            RuntimeMaterials.ApplyGlow(outerRing, accent, 0.8f); RuntimeMaterials.ApplyGlow(countdownArc, accent, 3.4f * pulse); RuntimeMaterials.ApplyGlow(cardinalTicks, accent, 2.1f);
            RecordReadability(center);
        }
        /// <summary>
        /// Projects the ring's left and right edges along the camera's right axis to get its pixel
        /// diameter. It gives up if either point is behind the camera (z &lt;= 0).
        /// </summary>
        private void RecordReadability(Vector3 center)
        {
            if (presentationCamera is null) presentationCamera = Camera.main != null ? Camera.main : FindFirstObjectByType<Camera>();
            if (presentationCamera == null) return;
            var left = presentationCamera.WorldToScreenPoint(center - presentationCamera.transform.right * Radius);
            var right = presentationCamera.WorldToScreenPoint(center + presentationCamera.transform.right * Radius);
            if (left.z <= 0f || right.z <= 0f) return;
            var screenDiameter = Vector2.Distance(left, right);
            var depth = Mathf.Max(0.5f, Vector3.Dot(center - presentationCamera.transform.position, presentationCamera.transform.forward));
            // Despite its name, this holds the world units that one pixel covers at the ring's
            // depth. For example, at depth 10 and 60° FOV on 1080 px it is about 0.0107, so the
            // 0.105 arc is about 9.8 px wide.
            var pixelsPerUnit = 2f * depth * Mathf.Tan(presentationCamera.fieldOfView * 0.5f * Mathf.Deg2Rad) / Mathf.Max(1, presentationCamera.pixelHeight);
            var lineWidth = countdownArc.widthMultiplier / Mathf.Max(0.0001f, pixelsPerUnit);
            MinimumScreenDiameter = MinimumScreenDiameter <= 0f ? screenDiameter : Mathf.Min(MinimumScreenDiameter, screenDiameter);
            MinimumLineWidth = MinimumLineWidth <= 0f ? lineWidth : Mathf.Min(MinimumLineWidth, lineWidth);
        }
        /// <summary>
        /// Lines use world-space points and face the view. Mobile drops cap and corner vertices to
        /// save geometry.
        /// </summary>
        private LineRenderer CreateLine(string label, bool loop, float width)
        {
            var child = new GameObject(label); child.transform.SetParent(root, false);
            var line = child.AddComponent<LineRenderer>(); line.useWorldSpace = true; line.loop = loop; line.widthMultiplier = width;
            line.alignment = LineAlignment.View; line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; line.receiveShadows = false;
            line.numCapVertices = Application.isMobilePlatform ? 0 : 2; line.numCornerVertices = Application.isMobilePlatform ? 0 : 2; line.sortingOrder = 7;
            return line;
        }
        /// <summary>
        /// Uses at least 2 points. With fraction 0.5 on desktop, ceil(56 × 0.5) = 28 points cover
        /// half a turn. The points start at +Z and step toward decreasing angle.
        /// </summary>
        private static void DrawRing(LineRenderer line, float fraction)
        {
            var segments = Application.isMobilePlatform ? 40 : 56;
            var count = Mathf.Max(2, Mathf.CeilToInt(segments * Mathf.Clamp01(fraction)));
            // Looping only when the arc is nearly full stops a partial arc from being closed by a
            // chord.
            line.loop = fraction >= 0.999f; line.positionCount = count;
            for (var index = 0; index < count; index++)
            {
                var angle = Mathf.PI / 2f - Mathf.PI * 2f * fraction * index / Mathf.Max(1, count - 1);
                // Positions are offset from the root's world position because the line uses world
                // space.
                line.SetPosition(index, line.transform.parent.position + new Vector3(Mathf.Cos(angle) * Radius, 0f, Mathf.Sin(angle) * Radius));
            }
        }
        /// <summary>
        /// Eight looped points at 45° steps alternate between 0.24 outside and 0.16 inside the
        /// radius, which gives a zigzag crown around the ring.
        /// </summary>
        private void DrawTicks()
        {
            cardinalTicks.loop = true; cardinalTicks.positionCount = 8;
            for (var index = 0; index < 8; index++)
            {
                var direction = Quaternion.Euler(0f, index * 45f, 0f) * Vector3.forward;
                cardinalTicks.SetPosition(index, root.position + direction * (Radius + (index % 2 == 0 ? 0.24f : -0.16f)));
            }
        }
        /// <summary>
        /// The Active guard stops a repeated Complete or Cancel from lowering ActiveCount twice.
        /// </summary>
        private void Complete(bool countCompletion)
        {
            if (!Active) return;
            root.gameObject.SetActive(false);
            ActiveCount = Mathf.Max(0, ActiveCount - 1);
            if (countCompletion) CompletedPresentations++;
        }
        private void OnDisable() => Complete(false);
    }

    /// <summary>
    /// Floats a camera-facing marker above the boss. Three role runes light up according to a mask,
    /// and a central shape stands for the follow-up action.
    /// </summary>
    public sealed class BossRuneAdaptWorldIndicator : MonoBehaviour
    {
        private Transform root;
        private LineRenderer actionFrame;
        private readonly LineRenderer[] roleRunes = new LineRenderer[3];
        private NetworkEnemyAgent source;
        /// <summary>
        /// Only the low three bits are used; bit i lights roleRunes[i].
        /// </summary>
        private byte roleMask;
        private NetworkEnemyAction action;
        private float visibleUntil;
        private Camera presentationCamera;
        public static int Presentations { get; private set; }
        public static int CompletedPresentations { get; private set; }
        public static int ActiveCount { get; private set; }
        public static int PeakActiveCount { get; private set; }
        /// <summary>
        /// Accumulates one bit per follow-up action value ever presented.
        /// </summary>
        public static int ActionMask { get; private set; }
        /// <summary>
        /// Collects the role masks of every presentation that did not require all three roles.
        /// </summary>
        public static int ReducedRoleMask { get; private set; }
        public static float MinimumScreenDiameter { get; private set; }
        public static float MinimumLineWidth { get; private set; }
        public static float MaximumLodScale { get; private set; }

        public void Configure(NetworkEnemyAgent target)
        {
            source = target;
            if (root != null) return;
            root = new GameObject("Boss Rune Adapt World Signal").transform; root.SetParent(transform, false); root.localPosition = Vector3.up * 3.82f;
            actionFrame = CreateLine("Follow-up Shape", false);
            roleRunes[0] = CreateLine("Lumi Diamond", true);
            roleRunes[1] = CreateLine("Bram Ward", true);
            roleRunes[2] = CreateLine("Nox Hex", true);
            // Shapes are drawn in local space. The middle square gets a 45° roll so it differs
            // from the first four-sided rune.
            DrawPolygon(roleRunes[0], 4, 0.14f); DrawPolygon(roleRunes[1], 4, 0.16f); DrawPolygon(roleRunes[2], 6, 0.14f);
            roleRunes[0].transform.localPosition = new Vector3(-0.48f, -0.42f, 0f);
            roleRunes[1].transform.localPosition = new Vector3(0f, -0.42f, 0f);
            roleRunes[2].transform.localPosition = new Vector3(0.48f, -0.42f, 0f);
            roleRunes[1].transform.localRotation = Quaternion.Euler(0f, 0f, 45f);
            root.gameObject.SetActive(false);
        }

        /// <summary>
        /// Masks the roles to 3 bits and floors the duration at 0.3 s. For example, a mask of 0b101
        /// lights runes 0 and 2 and adds 5 to ReducedRoleMask. Presenting again while visible only
        /// extends visibleUntil.
        /// </summary>
        public void Present(byte requiredRoleMask, NetworkEnemyAction followUp, float duration = 2.4f)
        {
            if (root == null) Configure(source);
            var wasActive = root.gameObject.activeSelf;
            roleMask = (byte)(requiredRoleMask & 7);
            action = followUp;
            visibleUntil = Time.realtimeSinceStartup + Mathf.Max(0.3f, duration);
            Presentations++;
            if (!wasActive) { ActiveCount++; PeakActiveCount = Mathf.Max(PeakActiveCount, ActiveCount); }
            ActionMask |= 1 << (byte)followUp;
            if (roleMask != 7) ReducedRoleMask |= roleMask;
            ApplyRoleColors();
            DrawAction();
            root.gameObject.SetActive(true);
            UpdatePresentation();
        }

        private void LateUpdate()
        {
            if (root == null || !root.gameObject.activeSelf) return;
            // Unlike the ring, this one also closes when the source reference is null.
            if ((source == null || source.ReplicatedDying) || Time.realtimeSinceStartup >= visibleUntil) Complete();
            else UpdatePresentation();
        }

        private void UpdatePresentation()
        {
            // Without any camera the code falls back to 0.01 world units per pixel and skips
            // facing the camera.
            if (presentationCamera is null) presentationCamera = Camera.main != null ? Camera.main : FindFirstObjectByType<Camera>();
            var worldUnitsPerPixel = 0.01f;
            if (presentationCamera != null)
            {
                root.rotation = presentationCamera.transform.rotation;
                var depth = Mathf.Max(0.5f, Vector3.Dot(root.position - presentationCamera.transform.position, presentationCamera.transform.forward));
                worldUnitsPerPixel = 2f * depth * Mathf.Tan(presentationCamera.fieldOfView * 0.5f * Mathf.Deg2Rad) / Mathf.Max(1, presentationCamera.pixelHeight);
            }
            var targetScreenHeight = Application.isMobilePlatform ? 132f : 116f;
            // Scales the 1.5-unit-wide shape toward 116 px (132 on mobile). At 0.0107 units per
            // pixel the raw scale is 0.83, which clamps up to 0.9.
            var signalScale = Mathf.Clamp(worldUnitsPerPixel * targetScreenHeight / 1.5f, 0.9f, 3.2f);
            // A ±3.5% breathing motion is applied on top of the LOD scale.
            root.localScale = Vector3.one * signalScale * (1f + Mathf.Sin(Time.unscaledTime * 7f) * 0.035f);
            var minimumLineGap = Application.isMobilePlatform ? 3.4f : 2.8f;
            // Dividing by signalScale cancels the root scale, so projectedLineWidth below works
            // out to exactly minimumLineGap pixels.
            var lineWidth = worldUnitsPerPixel * minimumLineGap / Mathf.Max(0.01f, signalScale);
            actionFrame.widthMultiplier = lineWidth;
            foreach (var rune in roleRunes) rune.widthMultiplier = lineWidth * 0.9f;
            // The pixel size of the 1.5-unit span after scaling; it falls below the target
            // whenever the clamp limits the scale.
            var screenDiameter = 1.5f * signalScale / Mathf.Max(0.0001f, worldUnitsPerPixel);
            var projectedLineWidth = lineWidth * signalScale / Mathf.Max(0.0001f, worldUnitsPerPixel);
            MinimumScreenDiameter = MinimumScreenDiameter <= 0f ? screenDiameter : Mathf.Min(MinimumScreenDiameter, screenDiameter);
            MinimumLineWidth = MinimumLineWidth <= 0f ? projectedLineWidth : Mathf.Min(MinimumLineWidth, projectedLineWidth);
            MaximumLodScale = Mathf.Max(MaximumLodScale, signalScale);
        }

        private void ApplyRoleColors()
        {
            for (var index = 0; index < roleRunes.Length; index++)
            {
                // Rune index i takes its colour from entry i of HeroRoleCatalog.All.
                var color = HeroRoleCatalog.All[index].AccentColor;
                var active = (roleMask & (1 << index)) != 0;
                // Inactive runes drop to 16% brightness and 16% alpha, so they stay faintly
                // visible.
                var displayed = active ? Color.Lerp(color, Color.white, 0.22f) : new Color(color.r * 0.16f, color.g * 0.16f, color.b * 0.16f, 0.16f);
                roleRunes[index].startColor = roleRunes[index].endColor = displayed;
                RuntimeMaterials.ApplyGlow(roleRunes[index], displayed, active ? 2.8f : 0.12f);
            }
        }

        private void DrawAction()
        {
            // The rotation is reset first so that the 45° turn for a prism cage does not carry
            // over to the next action.
            actionFrame.transform.localRotation = Quaternion.identity;
            var color = NetworkEnemyAgent.BossRuneAdaptColor(action);
            actionFrame.startColor = Color.Lerp(color, Color.white, 0.32f); actionFrame.endColor = color;
            RuntimeMaterials.ApplyGlow(actionFrame, color, 3.4f);
            if (action == NetworkEnemyAction.BossPulse)
            {
                actionFrame.loop = true; DrawPolygon(actionFrame, Application.isMobilePlatform ? 18 : 26, 0.75f);
            }
            else if (action == NetworkEnemyAction.BossPrismCage)
            {
                actionFrame.loop = true; DrawPolygon(actionFrame, 4, 0.73f); actionFrame.transform.localRotation = Quaternion.Euler(0f, 0f, 45f);
            }
            else
            {
                // Draws horizontal and vertical strokes through the centre, then a diagonal spoke
                // to the upper right. Returning to the centre between strokes avoids a connecting
                // segment.
                actionFrame.loop = false; actionFrame.positionCount = 7;
                actionFrame.SetPositions(new[] { new Vector3(-0.75f, 0f, 0f), new Vector3(0.75f, 0f, 0f), Vector3.zero, new Vector3(0f, -0.75f, 0f), new Vector3(0f, 0.75f, 0f), Vector3.zero, new Vector3(0.53f, 0.53f, 0f) });
            }
        }

        /// <summary>
        /// Local-space points make each shape follow the root's position, billboard rotation and
        /// scale.
        /// </summary>
        private LineRenderer CreateLine(string label, bool loop) { var child = new GameObject(label); child.transform.SetParent(root, false); var line = child.AddComponent<LineRenderer>(); line.useWorldSpace = false; line.loop = loop; line.numCapVertices = Application.isMobilePlatform ? 0 : 2; line.numCornerVertices = Application.isMobilePlatform ? 0 : 2; line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; line.receiveShadows = false; return line; }
        /// <summary>
        /// Vertices start at the top and step counter-clockwise by equal angles.
        /// </summary>
        private static void DrawPolygon(LineRenderer line, int sides, float radius) { line.positionCount = sides; for (var index = 0; index < sides; index++) { var angle = Mathf.PI * 0.5f + index * Mathf.PI * 2f / sides; line.SetPosition(index, new Vector3(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius, 0f)); } }
        /// <summary>
        /// Every close, whether from timeout, death, null source or disable, counts as a
        /// completion.
        /// </summary>
        private void Complete() { if (root == null || !root.gameObject.activeSelf) return; root.gameObject.SetActive(false); ActiveCount = Mathf.Max(0, ActiveCount - 1); CompletedPresentations++; }
        private void OnDisable() { if (root != null && root.gameObject.activeSelf) Complete(); }
    }
}
