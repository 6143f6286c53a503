/*
 * Shows a pooled ground marker with an overhead role badge for whichever hero a boss fissure
 * attack is locking onto, and holds the enemy attack timing tables that pace those patterns. Show
 * takes an indicator from the static pool or builds one, then Configure lays out four glowing
 * brackets and the badge. Per-frame work is split three ways: SetProgress pulses the scale while
 * active, Update advances the entry or retirement timers, and LateUpdate refits the badge backdrop
 * to the localized text. Release or ReleaseForHandoff hands the instance back to the pool. Static
 * counters and the ActiveTargets set are shared by all instances and must stay in step with each
 * instance's active and retiring flags.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Bririno.Ascent
{
    public sealed class BossFissureTargetIndicator : MonoBehaviour
    {
        /// <summary>
        /// Snapshot of one live marker, taken by CopyActiveTargets so callers never hold a
        /// reference to a pooled indicator.
        /// </summary>
        public readonly struct ActiveTarget
        {
            /// <summary>
            /// World point 2.35 units above the followed actor, or above the marker itself when
            /// nothing is followed.
            /// </summary>
            public readonly Vector3 Position;
            public readonly HeroRoleId Role;
            public readonly bool Local;
            /// <summary>
            /// The value of Presentations when the marker was shown, so a higher Order means a more
            /// recent lock.
            /// </summary>
            public readonly int Order;
            public ActiveTarget(Vector3 position, HeroRoleId role, bool local, int order)
            { Position = position; Role = role; Local = local; Order = order; }
        }
        /// <summary>
        /// Released instances wait here for reuse. A destroyed instance can stay in the stack, and
        /// Show skips it because Unity's null check treats it as null.
        /// </summary>
        private static readonly Stack<BossFissureTargetIndicator> Pool = new Stack<BossFissureTargetIndicator>();
        /// <summary>
        /// Holds only markers that are active and not retiring. Both release paths remove them, so
        /// every query helper sees live locks only.
        /// </summary>
        private static readonly HashSet<BossFissureTargetIndicator> ActiveTargets = new HashSet<BossFissureTargetIndicator>();
        private static readonly System.Comparison<ActiveTarget> ByPresentationOrder = (a, b) => a.Order.CompareTo(b.Order);
        /// <summary>
        /// Most recently shown marker, the one reported by TryGetActiveTarget; it is cleared
        /// whenever that marker leaves the active state.
        /// </summary>
        private static BossFissureTargetIndicator current;
        private readonly List<Transform> corners = new List<Transform>();
        private Transform overhead, overheadBackground, overheadAccentLeft, overheadAccentRight;
        private TextMesh overheadLabel;
        private Renderer overheadRenderer;
        private HeroRoleId overheadRole;
        /// <summary>
        /// An out-of-range language value, so the first RefreshOverheadCopy call never matches the
        /// cache and always builds the label.
        /// </summary>
        private GameLanguage overheadLanguage = (GameLanguage)(-1);
        private Transform followTarget;
        private HeroRoleId presentedRole;
        private int presentationOrder;
        private bool localTarget;
        private bool active;
        private bool retiring;
        /// <summary>
        /// Entry and retirement timers run on unscaled time, so pausing or slowing the game does
        /// not stall the handoff animation.
        /// </summary>
        private float entryElapsed;
        private float entryDuration;
        private float retirementElapsed;
        private Vector3 retirementScale;
        private Vector3 baseScale;
        private const float HandoffEntryDuration = 0.22f;
        private const float HandoffRetirementDuration = 0.18f;
        /// <summary>
        /// Counts GameObjects built by Show and Prewarm together, so it stays flat while the pool
        /// supplies every request.
        /// </summary>
        internal static int DevelopmentCreatedCount { get; private set; }
        public int DevelopmentOverheadCopyFrame { get; private set; }
        public static int Presentations { get; private set; }
        public static int OverheadPresentations { get; private set; }
        /// <summary>
        /// ActiveCount and RetiringCount are kept separately from ActiveTargets.
        /// DevelopmentLogOverheadHistory checks them against the instances it actually finds in the
        /// scene.
        /// </summary>
        public static int ActiveCount { get; private set; }
        public static int RetiringCount { get; private set; }
        public static int HandoffEntryPresentations { get; private set; }
        public static int HandoffRetirementPresentations { get; private set; }
        public static int HandoffTransitionOverlaps { get; private set; }
        public static HeroRoleId LastPresentedRole { get; private set; }
        public static bool LastPresentationFollowedTarget { get; private set; }

        public bool DevelopmentActive => active;
        public bool DevelopmentRetiring => retiring;
        public HeroRoleId DevelopmentRole => presentedRole;
        public Transform DevelopmentFollowTarget => followTarget;
        public float DevelopmentEntryElapsed => entryElapsed;
        public float DevelopmentEntryDuration => entryDuration;
        public float DevelopmentRetirementElapsed => retirementElapsed;
        public bool DevelopmentOverheadVisible =>
            overhead != null && overhead.gameObject.activeInHierarchy;
        public bool DevelopmentOverheadKoreanReady(HeroRoleId role) =>
            DevelopmentOverheadLocaleReady(role, "legacy-world");
        /// <summary>
        /// Logs every active or retiring marker it finds in the scene. It returns true only when
        /// the counts it observes equal the static counters and every visible badge passes the
        /// locale check. FindObjectsInactive.Exclude leaves out pooled instances, because those are
        /// deactivated.
        /// </summary>
        public static bool DevelopmentLogOverheadHistory(string stage)
        {
            var observedActive = 0;
            var observedRetiring = 0;
            var visibleCopyReady = true;
            foreach (var target in FindObjectsByType<BossFissureTargetIndicator>(
                         FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                // Idle instances are skipped, so they add nothing to the tallies and print no
                // history line.
                if (!target.active && !target.retiring) continue;
                if (target.active) observedActive++;
                if (target.retiring) observedRetiring++;
                var visible = target.DevelopmentOverheadVisible;
                // Hidden badges, such as ones merged into a locator, are logged but do not affect
                // the locale result.
                if (visible)
                    visibleCopyReady &= target.DevelopmentOverheadLocaleReady(
                        target.presentedRole, stage);
                Debug.Log(
                    "[TargetBadgeHandoffHistory] stage=" + stage +
                    " frame=" + Time.frameCount +
                    " marker=" + target.GetInstanceID() +
                    " actor=" + target.followTarget?.GetInstanceID() +
                    " role=" + target.presentedRole +
                    " active=" + target.active +
                    " retiring=" + target.retiring +
                    " actorTargeted=" + IsTargeting(target.followTarget) +
                    " visible=" + visible +
                    " copyFrame=" + target.DevelopmentOverheadCopyFrame +
                    " entryElapsed=" + target.entryElapsed.ToString("R") +
                    " entryDuration=" + target.entryDuration.ToString("R") +
                    " retirementElapsed=" + target.retirementElapsed.ToString("R") +
                    " language=" + GameLocalization.Code(GameLocalization.Current) +
                    " rendered=[" + target.overheadLabel.text.Replace("\n", " / ") + "]" +
                    " readOnly=True");
            }
            var observedMatchesState = observedActive == ActiveCount &&
                observedRetiring == RetiringCount;
            Debug.Log(
                "[TargetBadgeHandoffHistorySummary] stage=" + stage +
                " frame=" + Time.frameCount +
                " activeObserved=" + observedActive +
                " activeCount=" + ActiveCount +
                " retiringObserved=" + observedRetiring +
                " retiringCount=" + RetiringCount +
                " counts=" + observedMatchesState +
                " visibleLocaleReady=" + visibleCopyReady +
                " readOnly=True");
            return observedMatchesState && visibleCopyReady;
        }
        /// <summary>
        /// Checks the rendered badge against the current language and logs the result. The expected
        /// copy is rebuilt independently of RefreshOverheadCopy: the role name plus a fixed
        /// per-language label, with the Korean label as the default arm. It returns false before
        /// logging if the badge has never been built.
        /// </summary>
        public bool DevelopmentOverheadLocaleReady(HeroRoleId role, string stage)
        {
            if (overheadLabel == null || overheadRenderer == null) return false;
            var uiFont = GameLocalization.Current == GameLanguage.Japanese ?
                AscentUiFonts.Japanese : AscentUiFonts.Emphasis;
            var targetLabel = GameLocalization.Current switch
            {
                GameLanguage.English => "Boss target",
                GameLanguage.Japanese => "ボスの標的",
                GameLanguage.Spanish => "Objetivo del jefe",
                _ => "보스 표적"
            };
            var expected = GameLocalization.TranslateUi(CombatHudText.RoleName(role)) +
                "\n" + targetLabel;
            var roleReady = presentedRole == role && overheadLabel.text == expected;
            // Any Hangul left in the label under a non-Korean language means the copy was not
            // translated.
            var untranslated = GameLocalization.Current != GameLanguage.Korean &&
                GameLocalization.HasHangul(overheadLabel.text);
            var correctFont = overheadLabel.font == uiFont;
            var missingGlyphs = 0;
            // Whitespace is excluded because the line break in the label has no glyph.
            foreach (var character in overheadLabel.text)
                if (!char.IsWhiteSpace(character) &&
                    !overheadLabel.font.HasCharacter(character)) missingGlyphs++;
            var bounds = overheadRenderer.localBounds;
            // LateUpdate moves the backdrop to the text bounds centre, so this test only holds
            // once a LateUpdate has run since the text last changed.
            var centered =
                Vector2.Distance((Vector2)bounds.center,
                    (Vector2)overheadBackground.localPosition) < 0.001f;
            // The text must have a real size and fit inside the backdrop's scale. LateUpdate pads
            // the backdrop by .18 by .1 to make this true.
            var fitted = centered && bounds.size.x > 0.01f &&
                         bounds.size.y > 0.01f &&
                         bounds.size.x <= overheadBackground.localScale.x &&
                         bounds.size.y <= overheadBackground.localScale.y;
            var materialMatchesFont =
                overheadRenderer.sharedMaterial == overheadLabel.font.material;
            Debug.Log("[TargetBadgeGlyphBounds] stage=" + stage +
                " frame=" + Time.frameCount +
                " copyFrame=" + DevelopmentOverheadCopyFrame +
                " language=" + GameLocalization.Code(GameLocalization.Current) +
                " actor=" + followTarget?.GetInstanceID() +
                " role=" + role +
                " active=" + active +
                " retiring=" + retiring +
                " visible=" + DevelopmentOverheadVisible +
                " entryElapsed=" + entryElapsed.ToString("R") +
                " entryDuration=" + entryDuration.ToString("R") +
                " retirementElapsed=" + retirementElapsed.ToString("R") +
                " size=" + bounds.size +
                " centered=" + centered + " fitted=" + fitted +
                " material=" + materialMatchesFont +
                " copy=" + roleReady +
                " untranslated=" + untranslated +
                " correctFont=" + correctFont +
                " missingGlyphs=" + missingGlyphs +
                " rendered=[" + overheadLabel.text.Replace("\n", " / ") + "]" +
                " readOnly=True");
            return materialMatchesFont && fitted && roleReady &&
                   !untranslated && correctFont && missingGlyphs == 0;
        }

        /// <summary>
        /// Evaluated once when the class loads. It is only true during manual play review with both
        /// command-line switches present; in that case RefreshOverheadCopy keeps the untranslated
        /// copy and the default font.
        /// </summary>
        private static readonly bool DevelopmentTargetBadgeLegacyCopyControl =
            DevelopmentStorageScope.ManualPlayReview &&
            System.Array.IndexOf(System.Environment.GetCommandLineArgs(),
                "-ascentTargetBadgeLocaleSmoke") >= 0 &&
            System.Array.IndexOf(System.Environment.GetCommandLineArgs(),
                "-ascentTargetBadgeLegacyCopyControl") >= 0;
        /// <summary>
        /// Returns a configured, active marker and records it as current. Callers must later call
        /// Release or ReleaseForHandoff on it, or it never returns to the pool and stays counted in
        /// ActiveCount.
        /// </summary>
        public static BossFissureTargetIndicator Show(Vector3 point, int phase,
            Transform target = null, HeroRoleId targetRole = HeroRoleId.Lumi,
            bool localTarget = false, bool handoff = false)
        {
            BossFissureTargetIndicator indicator = null;
            while (Pool.Count > 0 && indicator == null) indicator = Pool.Pop();
            if (indicator == null)
            {
                DevelopmentCreatedCount++;
                indicator = new GameObject("Boss Fissure Target Lock")
                    .AddComponent<BossFissureTargetIndicator>();
            }
            // Configure sets entryDuration, so the handoff counters checked below see this
            // presentation's real entry length.
            indicator.Configure(point, phase, target, targetRole, handoff);
            indicator.localTarget = localTarget;
            current = indicator;
            Presentations++;
            OverheadPresentations++;
            ActiveCount++;
            LastPresentedRole = targetRole;
            LastPresentationFollowedTarget = target != null;
            // Uses the counter after it has been incremented, so the first marker ever shown gets
            // order 1.
            indicator.presentationOrder = Presentations;
            ActiveTargets.Add(indicator);
            // When motion feedback is off, Configure sets a zero entry duration, and the handoff
            // is then not counted as an animated entry.
            if (handoff && indicator.entryDuration > 0f)
            {
                HandoffEntryPresentations++;
                // A retirement still shrinking while a new lock grows in is counted as an overlap.
                if (RetiringCount > 0) HandoffTransitionOverlaps++;
            }
            // The lock sound plays only for a fresh lock on the local player, not when the target
            // is handed between heroes.
            if (localTarget && !handoff) CombatFeedback.PlayLocalBossTargetLock();
            return indicator;
        }
        /// <summary>
        /// Builds at most one instance per call, so a caller needing several spares must keep
        /// calling until it returns true.
        /// </summary>
        public static bool Prewarm(int requiredAvailable)
        {
            if (Pool.Count >= requiredAvailable) return true;
            DevelopmentCreatedCount++;
            var indicator = new GameObject("Boss Fissure Target Lock")
                .AddComponent<BossFissureTargetIndicator>();
            // Configure is run once so that all visuals exist ahead of time. The flag and the
            // object are then switched off again, and no static counter was changed.
            indicator.Configure(Vector3.zero, 3, null, HeroRoleId.Lumi, false);
            indicator.active = false;
            indicator.gameObject.SetActive(false);
            Pool.Push(indicator);
            return Pool.Count >= requiredAvailable;
        }
        /// <summary>
        /// Resets the per-presentation state and restyles the brackets and badge in role colours.
        /// It does not touch the static counters; Show handles those.
        /// </summary>
        private void Configure(Vector3 point, int phase, Transform target,
            HeroRoleId targetRole, bool handoff)
        {
            // Keeps the marker just above the ground at the given X/Z and turns it 45° about the
            // vertical axis.
            transform.SetPositionAndRotation(
                new Vector3(point.x, 0.09f, point.z),
                Quaternion.Euler(0f, 45f, 0f));
            EnsureVisuals();
            followTarget = target;
            presentedRole = targetRole;
            retiring = false;
            retirementElapsed = 0f;
            overhead.gameObject.SetActive(true);
            var roleColor = HeroRoleCatalog.Get(targetRole).AccentColor;
            // The role accent is blended 30% toward pink in phase 3 and later, or toward amber
            // before that.
            var cornerColor = Color.Lerp(roleColor,
                phase >= 3 ? new Color(1f, .32f, .82f) : new Color(1f, .72f, .18f), .30f);
            for (var i = 0; i < corners.Count; i++)
            {
                // Places the four brackets at 0°, 90°, 180° and 270°, each .78 units from the
                // centre.
                var angle = i * 90f;
                corners[i].localPosition = Quaternion.Euler(0f, angle, 0f) *
                    new Vector3(0f, 0f, .78f);
                corners[i].localRotation = Quaternion.Euler(0f, angle, 0f);
                corners[i].localScale = new Vector3(.16f, .022f, .58f);
                RuntimeMaterials.ApplyGlow(corners[i].GetComponent<Renderer>(),
                    cornerColor, phase >= 3 ? 1.9f : 1.55f);
            }
            RefreshOverheadCopy();
            overheadLabel.color = Color.white;
            RuntimeMaterials.ApplyTint(
                overheadBackground.GetComponent<Renderer>(),
                Color.Lerp(Color.black, roleColor, 0.16f));
            RuntimeMaterials.ApplyGlow(overheadAccentLeft.GetComponent<Renderer>(),
                roleColor, 1.55f);
            RuntimeMaterials.ApplyGlow(overheadAccentRight.GetComponent<Renderer>(),
                roleColor, 1.55f);
            baseScale = Vector3.one;
            entryElapsed = 0f;
            // The grow-in animation only runs for handoffs while motion feedback is enabled.
            // Otherwise the marker appears at full scale at once.
            entryDuration = handoff &&
                AccessibilitySettings.MotionLevel != MotionFeedbackLevel.Off ?
                HandoffEntryDuration : 0f;
            transform.localScale = baseScale * (entryDuration > 0f ? .55f : 1f);
            active = true;
            gameObject.SetActive(true);
            UpdateOverhead();
        }
        /// <summary>
        /// Builds the visuals lazily and only once. Brackets are topped up to four, and the badge
        /// is created only if it does not exist yet.
        /// </summary>
        private void EnsureVisuals()
        {
            while (corners.Count < 4)
            {
                var bracket = GameObject.CreatePrimitive(PrimitiveType.Cube);
                bracket.name = "TARGET LOCK Bracket";
                bracket.transform.SetParent(transform, false);
                var bracketCollider = bracket.GetComponent<Collider>();
                // Colliders are removed so the marker primitives cannot block or trigger gameplay
                // physics.
                if (bracketCollider != null) Destroy(bracketCollider);
                var bracketRenderer = bracket.GetComponent<Renderer>();
                bracketRenderer.shadowCastingMode =
                    UnityEngine.Rendering.ShadowCastingMode.Off;
                bracketRenderer.receiveShadows = false;
                corners.Add(bracket.transform);
            }
            if (overhead != null) return;
            overhead = new GameObject("TARGET Role Badge").transform;
            overhead.SetParent(transform, false);
            overheadLabel = overhead.gameObject.AddComponent<TextMesh>();
            overheadLabel.anchor = TextAnchor.MiddleCenter;
            overheadLabel.alignment = TextAlignment.Center;
            overheadLabel.fontSize = 42;
            overheadLabel.characterSize = .07f;
            overheadLabel.font = AscentUiFonts.Emphasis;
            overheadRenderer = overhead.GetComponent<Renderer>();
            // Material and font are matched from the start; RefreshOverheadCopy keeps them matched
            // when the font changes.
            overheadRenderer.sharedMaterial = overheadLabel.font.material;
            overheadBackground = CreateBadgePart("TARGET Badge Backdrop",
                new Vector3(1.42f, .58f, .025f), new Vector3(0f, 0f, .045f));
            overheadAccentLeft = CreateBadgePart("TARGET Badge Role Left",
                new Vector3(.07f, .58f, .035f), new Vector3(-.76f, 0f, .035f));
            overheadAccentRight = CreateBadgePart("TARGET Badge Role Right",
                new Vector3(.07f, .58f, .035f), new Vector3(.76f, 0f, .035f));
        }
        /// <summary>
        /// Builds one unlit-shadow cube under the badge with the given local scale and position,
        /// without a collider.
        /// </summary>
        private Transform CreateBadgePart(string objectName, Vector3 scale,
            Vector3 position)
        {
            var part = GameObject.CreatePrimitive(PrimitiveType.Cube);
            part.name = objectName;
            part.transform.SetParent(overhead, false);
            part.transform.localPosition = position;
            part.transform.localScale = scale;
            var collider = part.GetComponent<Collider>();
            if (collider != null) Destroy(collider);
            var renderer = part.GetComponent<Renderer>();
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return part.transform;
        }

        /// <summary>
        /// Refits the backdrop and accent bars to the current text bounds after the text may have
        /// changed this frame. Example: text 1.5 wide gives a width of max(1.42, 1.68) = 1.68, so
        /// the left bar sits at centre.x - .84 - .05.
        /// </summary>
        private void LateUpdate()
        {
            if ((!active && !retiring) || overheadRenderer == null) return;
            RefreshOverheadCopy();
            var bounds = overheadRenderer.localBounds;
            // Empty bounds, for example before the text mesh is generated, would collapse the
            // backdrop, so the previous layout is kept.
            if (bounds.size.x <= 0f || bounds.size.y <= 0f) return;
            var width = Mathf.Max(1.42f, bounds.size.x + .18f);
            var height = Mathf.Max(.58f, bounds.size.y + .1f);
            overheadBackground.localScale = new Vector3(width, height, .025f);
            overheadBackground.localPosition = new Vector3(
                bounds.center.x, bounds.center.y, .045f);
            overheadAccentLeft.localScale =
                overheadAccentRight.localScale = new Vector3(.07f, height, .035f);
            overheadAccentLeft.localPosition = new Vector3(
                bounds.center.x - width * .5f - .05f, bounds.center.y, .035f);
            overheadAccentRight.localPosition = new Vector3(
                bounds.center.x + width * .5f + .05f, bounds.center.y, .035f);
        }
        /// <summary>
        /// Rebuilds the label only when the language or presented role has changed since the last
        /// build. The Korean source copy goes through TranslateUi, and Japanese gets its own font.
        /// </summary>
        private void RefreshOverheadCopy()
        {
            if (overheadLabel == null || overheadRenderer == null ||
                (overheadLanguage == GameLocalization.Current &&
                 overheadRole == presentedRole)) return;
            var rawCopy = CombatHudText.RoleName(presentedRole) + "\n보스 표적";
            var translated = GameLocalization.TranslateUi(rawCopy);
            var uiFont = GameLocalization.Current == GameLanguage.Japanese ?
                AscentUiFonts.Japanese : AscentUiFonts.Emphasis;
            if (DevelopmentTargetBadgeLegacyCopyControl)
            {
                translated = rawCopy;
                uiFont = AscentUiFonts.Emphasis;
            }
            overheadLabel.font = uiFont;
            // Glyphs are requested into the dynamic font atlas before the text is assigned, so
            // every character has atlas space when the mesh is built.
            uiFont.RequestCharactersInTexture(translated,
                overheadLabel.fontSize, overheadLabel.fontStyle);
            overheadLabel.text = translated;
            // The renderer must use the new font's material, or the text samples the previous
            // font's atlas.
            overheadRenderer.sharedMaterial = uiFont.material;
            overheadLanguage = GameLocalization.Current;
            overheadRole = presentedRole;
            DevelopmentOverheadCopyFrame = Time.frameCount;
        }
        /// <summary>
        /// Places the badge 2.35 units above its anchor and turns it toward the main camera. It
        /// runs once during Configure and again from SetProgress and the retirement animation.
        /// </summary>
        private void UpdateOverhead()
        {
            if (overhead == null) return;
            var followingPosition = followTarget != null ?
                followTarget.position : transform.position;
            var position = followingPosition + Vector3.up * 2.35f;
            overhead.position = position;
            overhead.localScale = Vector3.one;
            var camera = Camera.main;
            if (camera != null)
            {
                var toCamera = overhead.position - camera.transform.position;
                // Skipped within 0.1 units of the camera, where the direction is too short to give
                // a stable rotation.
                if (toCamera.sqrMagnitude > .01f)
                    overhead.rotation = Quaternion.LookRotation(toCamera.normalized, Vector3.up);
            }
        }
        /// <summary>
        /// Clears the list, then fills it with every live marker ordered oldest first by
        /// presentation order. Retiring markers are left out because they are no longer in
        /// ActiveTargets.
        /// </summary>
        public static void CopyActiveTargets(List<ActiveTarget> into)
        {
            into.Clear();
            foreach (var target in ActiveTargets)
                if (target != null && target.active)
                    into.Add(new ActiveTarget(
                        (target.followTarget != null ?
                            target.followTarget.position : target.transform.position) +
                        Vector3.up * 2.35f, target.presentedRole,
                        target.localTarget, target.presentationOrder));
            into.Sort(ByPresentationOrder);
        }
        /// <summary>
        /// Only reports the most recently shown marker. Earlier locks that are still active need
        /// CopyActiveTargets.
        /// </summary>
        public static bool TryGetActiveTarget(out Vector3 worldPosition,
            out HeroRoleId role, out bool isLocal)
        {
            if (current == null || !current.active)
            {
                worldPosition = default; role = HeroRoleId.Lumi; isLocal = false;
                return false;
            }
            worldPosition = (current.followTarget != null ?
                    current.followTarget.position : current.transform.position) +
                Vector3.up * 2.35f;
            role = current.presentedRole;
            isLocal = current.localTarget;
            return true;
        }
        /// <summary>
        /// True when any live marker follows the given actor; a null actor is never targeted.
        /// </summary>
        public static bool IsTargeting(Transform actor)
        {
            if (actor == null) return false;
            foreach (var target in ActiveTargets)
                if (target != null && target.active && target.followTarget == actor)
                    return true;
            return false;
        }
        /// <summary>
        /// Turns back on every badge that MergeOverheadIntoLocator hid. Active markers are the only
        /// ones affected, since retiring ones have already left the set.
        /// </summary>
        public static void RestoreOverheadBadges()
        {
            foreach (var target in ActiveTargets)
                if (target != null && target.overhead != null)
                    target.overhead.gameObject.SetActive(true);
        }
        /// <summary>
        /// Hides the floating badge of markers following this actor, while the ground brackets stay
        /// visible.
        /// </summary>
        public static void MergeOverheadIntoLocator(Transform actor)
        {
            foreach (var target in ActiveTargets)
                if (target != null && target.active && target.followTarget == actor &&
                    target.overhead != null)
                    target.overhead.gameObject.SetActive(false);
        }

        /// <summary>
        /// Drives the scale pulse while active; callers pass how far the attack has progressed.
        /// With Full motion the scale swings between .88 and 1.12. With Reduced it grows from .96
        /// at 0 to 1.08 at 1. Both are multiplied by the entry scale while entry is running.
        /// </summary>
        public void SetProgress(float normalizedProgress)
        {
            if (!active) return;
            var strength = AccessibilitySettings.MotionLevel switch
            {
                MotionFeedbackLevel.Full => 1f + Mathf.Sin((Time.unscaledTime * 7f + normalizedProgress * 4f) * Mathf.PI) * .12f,
                MotionFeedbackLevel.Reduced => Mathf.Lerp(.96f, 1.08f, Mathf.Clamp01(normalizedProgress)),
                _ => 1f
            };
            // Example: 0.11 s into a 0.22 s entry gives progress .5. That is .694 of the rise
            // phase, which gives a scale of about .946.
            var entry = entryDuration > 0f ? HandoffEntryScale(
                Mathf.Clamp01(entryElapsed / entryDuration)) : 1f;
            transform.localScale = baseScale * (strength * entry);
            UpdateOverhead();
        }
        /// <summary>
        /// While active, this only advances the entry timer; SetProgress applies the scale. While
        /// retiring, it owns the scale and finishes the release.
        /// </summary>
        private void Update()
        {
            if (active)
            {
                if (entryDuration <= 0f) return;
                entryElapsed = Mathf.Min(entryDuration,
                    entryElapsed + Time.unscaledDeltaTime);
                // Setting entryDuration to zero after the entry ends makes SetProgress stop
                // applying the entry scale.
                if (entryElapsed >= entryDuration) entryDuration = 0f;
                return;
            }
            if (!retiring) return;
            retirementElapsed += Time.unscaledDeltaTime;
            var progress = Mathf.Clamp01(retirementElapsed / HandoffRetirementDuration);
            // Smoothstep easing. Example: halfway through, eased is .5 and the scale is 54% of
            // where retirement began.
            var eased = progress * progress * (3f - 2f * progress);
            transform.localScale = retirementScale * Mathf.Lerp(1f, .08f, eased);
            UpdateOverhead();
            if (progress >= 1f) CompleteRelease();
        }

        /// <summary>
        /// Rises from .55 to an overshoot of 1.12 over the first 72% of the entry, then settles
        /// back to 1 over the remaining 28%.
        /// </summary>
        private static float HandoffEntryScale(float progress)
        {
            if (progress < .72f)
                return Mathf.Lerp(.55f, 1.12f, progress / .72f);
            return Mathf.Lerp(1.12f, 1f, (progress - .72f) / .28f);
        }
        /// <summary>
        /// Starts a .18 s shrink instead of vanishing, so a new lock can grow in at the same time.
        /// With motion off it releases at once. Inactive markers are ignored.
        /// </summary>
        public void ReleaseForHandoff()
        {
            if (!active) return;
            if (AccessibilitySettings.MotionLevel == MotionFeedbackLevel.Off)
            {
                Release(); return;
            }
            active = false;
            retiring = true;
            retirementElapsed = 0f;
            retirementScale = transform.localScale;
            // Removed from the live set right away, so queries stop reporting this lock while the
            // shrink is still playing.
            ActiveTargets.Remove(this);
            overhead.gameObject.SetActive(true);
            localTarget = false;
            if (current == this) current = null;
            ActiveCount = Mathf.Max(0, ActiveCount - 1);
            RetiringCount++;
            HandoffRetirementPresentations++;
        }
        /// <summary>
        /// Does nothing on an instance that is neither active nor retiring, so calling it twice
        /// cannot push the same instance into the pool twice. A retiring marker is finished
        /// immediately.
        /// </summary>
        public void Release()
        {
            if (!active)
            {
                if (retiring) CompleteRelease();
                return;
            }
            active = false;
            ActiveCount = Mathf.Max(0, ActiveCount - 1);
            CompleteRelease();
        }
        /// <summary>
        /// Shared end of both release paths. It clears the follow target so a pooled marker does
        /// not keep a reference to the actor, then deactivates the object and pushes it for reuse.
        /// </summary>
        private void CompleteRelease()
        {
            ActiveTargets.Remove(this);
            if (retiring) RetiringCount = Mathf.Max(0, RetiringCount - 1);
            retiring = false;
            followTarget = null;
            localTarget = false;
            entryDuration = 0f;
            if (current == this) current = null;
            gameObject.SetActive(false);
            Pool.Push(this);
        }
        /// <summary>
        /// Keeps the static counters and current consistent when an instance is destroyed instead
        /// of released.
        /// </summary>
        private void OnDestroy()
        {
            ActiveTargets.Remove(this);
            if (active) ActiveCount = Mathf.Max(0, ActiveCount - 1);
            if (retiring) RetiringCount = Mathf.Max(0, RetiringCount - 1);
            if (current == this) current = null;
            active = false;
            retiring = false;
        }
    }
    /// <summary>
    /// Per-phase tuning for the boss fissure attack: spread in degrees, windup, projectile speed
    /// and lifetime, and base damage.
    /// </summary>
    public readonly struct BossFissureProfile
    {
        public readonly float SpreadDegrees, Windup, ProjectileSpeed, ProjectileLifetime, BaseDamage;
        public BossFissureProfile(float spreadDegrees,float windup,float projectileSpeed,float projectileLifetime,float baseDamage)
        { SpreadDegrees=spreadDegrees; Windup=windup; ProjectileSpeed=projectileSpeed; ProjectileLifetime=projectileLifetime; BaseDamage=baseDamage; }
    }

    /// <summary>
    /// Central timing tables for enemy and boss actions, in seconds.
    /// </summary>
    public static class EnemyAttackTiming
    {
        /// <summary>
        /// Used by RiftWardenRequiredDeferral as the minimum time between two back-to-back major
        /// patterns.
        /// </summary>
        public const float RiftWardenMinimumMajorReactionWindow = 2.8f;
        public const float RiftWardenPhaseTransitionRecovery = 2.1f;
        public const float RiftWardenPartyRecoveryRecheckInterval = .75f;
        public const float RiftWardenRecoveryResumeGrace = 1.10f;
        public const float RiftWardenMigrationRecoveryReconnectHold = 3.5f;
        public const int PhaseThreeThreshold = 3;

        /// <summary>
        /// Bosses get a slower melee windup than regular enemies, .46 against .30; actions not
        /// listed fall back to .30.
        /// </summary>
        public static float Windup(NetworkEnemyAction action, bool boss = false)
        {
            return action switch
            {
                NetworkEnemyAction.Melee => boss ? .46f : .30f,
                NetworkEnemyAction.Rune => .42f,
                NetworkEnemyAction.Charge => .72f,
                NetworkEnemyAction.CorruptPool => .82f,
                NetworkEnemyAction.VaultSlam => .76f,
                NetworkEnemyAction.ChampionCross => .72f,
                NetworkEnemyAction.BossPulse or NetworkEnemyAction.BossFissure => .82f,
                NetworkEnemyAction.BossPrismSweep => 1.05f,
                NetworkEnemyAction.BossPrismCage => 1.35f,
                NetworkEnemyAction.BossRetaliation => .95f,
                NetworkEnemyAction.BossSummon => 1.05f,
                _ => .30f
            };
        }
        public static float Recovery(NetworkEnemyAction action) =>
            action is NetworkEnemyAction.Melee or NetworkEnemyAction.Rune ? .16f :
            action is NetworkEnemyAction.Charge or NetworkEnemyAction.ChampionCross ? .20f : .24f;
        /// <summary>
        /// From phase 3 on, the fissure has a tighter spread, shorter windup and faster,
        /// shorter-lived, harder-hitting projectiles.
        /// </summary>
        public static BossFissureProfile BossFissure(int phase) =>
            phase >= 3 ? new BossFissureProfile(24f, .72f, 9.4f, 1.2f, 18f) :
                         new BossFissureProfile(36f, .9f, 7.8f, 1.45f, 14f);

        /// <summary>
        /// Phase 1 and below use one flat cooldown. Phase 2 only shortens it for fissure. Phase 3
        /// and later choose a cooldown per resolved action.
        /// </summary>
        public static float BossPatternCooldown(int phase, NetworkEnemyAction resolvedAction)
        {
            if (phase <= 1) return 3.70f;
            if (phase == 2) return resolvedAction == NetworkEnemyAction.BossFissure ? 2.65f : 2.8f;
            return resolvedAction switch
            {
                NetworkEnemyAction.BossSummon => 2.55f,
                NetworkEnemyAction.BossRetaliation => 2.55f,
                NetworkEnemyAction.BossFissure => 2.35f,
                NetworkEnemyAction.BossPrismSweep => 2.30f,
                NetworkEnemyAction.BossPrismCage => 2.80f,
                _ => 2.15f
            };
        }
        public static float BossResidualHazardGap(int phase) => phase >= 3 ? .55f : .65f;
        public static bool IsRiftWardenMajorPattern(NetworkEnemyAction action) =>
            action is NetworkEnemyAction.BossFissure or NetworkEnemyAction.BossPrismSweep or
                NetworkEnemyAction.BossPrismCage;
        /// <summary>
        /// Always uses phase-3 cooldowns plus boss windups. Example: a fissure followed by a prism
        /// cage gives 2.35 + 1.35 = 3.70.
        /// </summary>
        public static float RiftWardenReactionWindow(NetworkEnemyAction previous,
            NetworkEnemyAction next) =>
            BossPatternCooldown(3, previous) + Windup(next, true);
        /// <summary>
        /// Extra delay needed so that two major patterns in a row leave at least the minimum
        /// reaction window. Example: fissure then prism sweep with 1.0 s elapsed gives 2.8 - 1.0 -
        /// 1.05 = .75. The result never goes below zero.
        /// </summary>
        public static float RiftWardenRequiredDeferral(NetworkEnemyAction previous,
            NetworkEnemyAction next, float elapsedSincePreviousResolution)
        {
            if (!IsRiftWardenMajorPattern(previous) || !IsRiftWardenMajorPattern(next)) return 0f;
            return Mathf.Max(0f, RiftWardenMinimumMajorReactionWindow -
                Mathf.Max(0f, elapsedSincePreviousResolution) - Windup(next, true));
        }
    }
}
