/*
 * Draws a pulsing star-shaped floor marker, a movement arrow and a row of chevrons that guide the
 * player to a safe spot while a boss's Prism Sweep attack is being warned. ResolveSafePosition
 * picks one of four diagonal spots around the sweep center and keeps that choice unless another
 * becomes clearly nearer. Present or Refresh then places the marker there, checks floor-hazard,
 * arena and sweep conflicts, and tracks whether the player has arrived using separate enter and
 * exit radii. LateUpdate keeps animating while refreshes keep coming and hides the marker once
 * they stop or the boss's warning changes. Static properties accumulate shared telemetry that the
 * development probes and readability checks read back.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace Bririno.Ascent
{
    /// <summary>
    /// Presentation-only safe floor marker shown during the Prism Sweep.
    /// </summary>
    public sealed class BossPrismSweepSafeMarker : MonoBehaviour
    {
        /// <summary>
        /// Outer radius of the star's long points. It is also half the width measured on screen in
        /// RecordReadability and the source of MinimumWorldDiameter (2 × 0.92 = 1.84).
        /// </summary>
        private const float PrismRadius = 0.92f;
        /// <summary>
        /// A committed route is dropped only when its candidate is at least this much farther from
        /// the player than the nearest candidate.
        /// </summary>
        private const float RouteSwitchAdvantage = 0.45f;
        /// <summary>
        /// Arrival hysteresis: the player counts as arrived at 1.05 units or closer and stays
        /// arrived until the distance reaches 1.35, so standing near one edge does not toggle the
        /// feedback every frame. The exit radius also sets how far from the center each sweep beam
        /// starts, both in IsInsideSweep and in the candidate checks.
        /// </summary>
        private const float ArrivalEnterRadius = 1.05f;
        private const float ArrivalExitRadius = 1.35f;
        /// <summary>
        /// Extra margin added to the floor hazard's radius before any overlap test; a hazard of
        /// radius 2 is treated as 2.9.
        /// </summary>
        private const float FloorSafetyReserve = 0.9f;
        private Transform root;
        private LineRenderer prism;
        private LineRenderer shaft;
        private LineRenderer arrowHead;
        /// <summary>
        /// Chevrons are world-space lines, unlike the prism, shaft and arrow head, which live in
        /// root's local space.
        /// </summary>
        private LineRenderer[] routeChevrons;
        /// <summary>
        /// Parallel arrays: contrastSources lists the prism, shaft, arrow head and then every
        /// chevron, and contrastBorders[i] is the dark outline drawn for contrastSources[i]. Border
        /// entries stay null when the tint material could not be loaded, so every border access
        /// checks contrastMaterial first.
        /// </summary>
        private LineRenderer[] contrastSources;
        private LineRenderer[] contrastBorders;
        private Material contrastMaterial;
        private EnemyAgent source;
        private float visibleUntil;
        private Camera presentationCamera;
        /// <summary>
        /// Scratch buffer for copying a line's points; eight fits the largest source, the prism
        /// outline.
        /// </summary>
        private readonly Vector3[] contrastPoints = new Vector3[8];
        private Vector3 lastResolvedSafePosition;
        /// <summary>
        /// Cleared whenever a presentation ends, so the next ResolveSafePosition starts fresh and
        /// reports no delta from an old target.
        /// </summary>
        private bool hasResolvedSafePosition;
        /// <summary>
        /// Index 0–3 of the committed diagonal candidate, or -1 when none is committed yet;
        /// ResolveStableSafePosition applies route hysteresis only when it is non-negative.
        /// </summary>
        private int stableRouteIndex = -1;
        private bool arrivalConfirmed;
        /// <summary>
        /// Set the first time the player arrives during a presentation and kept until Complete, so
        /// SafetyLost can tell "left after arriving" apart from "never arrived".
        /// </summary>
        private bool hasConfirmedArrival;
        /// <summary>
        /// Deadline on the realtimeSinceStartup clock during which UpdatePresentation shows the
        /// danger colour and faster pulse after the player steps out of the safe spot.
        /// </summary>
        private float departureWarningUntil;

        /// <summary>
        /// These counters and snapshots are static, so every marker instance adds to and overwrites
        /// the same values; this class never resets them.
        /// </summary>
        public static int Presentations { get; private set; }
        public static int CompletedPresentations { get; private set; }
        /// <summary>
        /// Present increments this when a hidden marker becomes visible, and Complete decrements it
        /// when a visible one hides, floored at zero; PeakActiveCount keeps the highest value
        /// reached.
        /// </summary>
        public static int ActiveCount { get; private set; }
        public static int PeakActiveCount { get; private set; }
        public bool Active => root != null && root.gameObject.activeSelf;
        public static int TargetUpdates { get; private set; }
        /// <summary>Minimum projected screen diameter in pixels.</summary>
        public static float MinimumScreenDiameter { get; private set; }
        /// <summary>Minimum required physical line width in device pixels.</summary>
        public static float MinimumLineWidth { get; private set; }
        /// <summary>
        /// Running minima where zero means no sample yet. Refresh fills them with 2 × PrismRadius
        /// and the arrow head's width, so they settle at 1.84 and 0.105.
        /// </summary>
        public static float MinimumWorldDiameter { get; private set; }
        public static float MinimumWorldLineWidth { get; private set; }
        public static int LastPrismPointCount { get; private set; }
        public static int LastShaftPointCount { get; private set; }
        public static int LastArrowPointCount { get; private set; }
        public static int LastRouteChevronCount { get; private set; }
        public static int LastRoutePointCount { get; private set; }
        public static int MaximumRouteChevronCount { get; private set; }
        public static float LastRouteDistance { get; private set; }
        public static float LastRouteSpan { get; private set; }
        public static float LastRouteMinimumScreenLineWidth { get; private set; }
        public static float MinimumRouteScreenLineWidth { get; private set; }
        public static float MaximumRouteWorldLineWidth { get; private set; }
        /// <summary>Retained name for UI development probes; the value is the first route chevron.</summary>
        public static bool LastFirstRouteChevronInsideViewport { get; private set; }
        /// <summary>Retained name for UI development probes; the value is the first route chevron.</summary>
        public static Vector2 LastFirstRouteChevronViewport { get; private set; }
        public static int RouteReadabilityUpdates { get; private set; }
        /// <summary>
        /// Quadrant labels are world-axis compass names ("NE", "SE", "NW", "SW") taken from the
        /// safe spot's offset from the sweep center.
        /// </summary>
        public static string LastQuadrant { get; private set; } = string.Empty;
        public static string LastPresentedQuadrant { get; private set; } = string.Empty;
        public static Vector3 LastPresentedPlayerPosition { get; private set; }
        public static Vector3 LastPresentedSafePosition { get; private set; }
        public static Vector3 LastPresentedPrismCenter { get; private set; }
        public static Vector3 LastPresentedPrismDirection { get; private set; }
        public static int LastPresentedRouteChevronCount { get; private set; }
        /// <summary>
        /// True only when the boss has a NetworkEnemyAgent that is spawned and is not the server,
        /// so the presentation was driven by a network copy on a non-server peer.
        /// </summary>
        public static bool LastPresentationUsedReplicatedSource { get; private set; }
        public static int StableRouteSwitches { get; private set; }
        public static int BoundaryJitterSuppressions { get; private set; }
        public static int RouteTrackingUpdates { get; private set; }
        public static float LastRouteTargetDelta { get; private set; }
        public static int ArrivalConfirmations { get; private set; }
        public static int ArrivalReleases { get; private set; }
        public static int ArrivalBoundaryHolds { get; private set; }
        public static float LastArrivalDistance { get; private set; }
        public static bool LastArrivalConfirmed { get; private set; }
        public bool ArrivalConfirmed => arrivalConfirmed;
        public bool FloorConflict { get; private set; }
        public bool ArenaConflict { get; private set; }
        public bool PlayerInsideSweep { get; private set; }
        /// <summary>
        /// Either conflict suppresses all guidance geometry and any arrival confirmation.
        /// </summary>
        public bool GuidanceBlocked => FloorConflict || ArenaConflict;
        public static Vector3 LastArrivalFeedbackSafePosition { get; private set; }
        public static string LastArrivalFeedbackQuadrant { get; private set; } = string.Empty;
        public static Vector3 LastArrivalFeedbackPlayerPosition { get; private set; }
        public static Vector3 LastDepartureFeedbackSafePosition { get; private set; }
        public static Vector3 LastDepartureFeedbackPlayerPosition { get; private set; }
        public static string LastDepartureFeedbackQuadrant { get; private set; } = string.Empty;
        /// <summary>
        /// True while the marker is visible and the player has arrived at least once this
        /// presentation but is no longer inside the exit radius, unless guidance is blocked.
        /// </summary>
        public bool SafetyLost => Active && hasConfirmedArrival && !arrivalConfirmed && !GuidanceBlocked;
        public static Vector3 LastSafePosition { get; private set; }

        public int DevelopmentFloorSampleFrame { get; private set; }
        public int DevelopmentFloorSequence { get; private set; }

        /// <summary>
        /// True only while the prism, a two-point shaft and a three-point arrow head are all drawn
        /// toward a resolved target that the player has not yet reached.
        /// </summary>
        public bool DevelopmentMovementArrowVisible =>
            Active && !GuidanceBlocked && !arrivalConfirmed && hasResolvedSafePosition &&
            prism.enabled && shaft.enabled && arrowHead.enabled &&
            shaft.positionCount == 2 && arrowHead.positionCount == 3;
        public Vector3 DevelopmentResolvedSafePosition => lastResolvedSafePosition;

        /// <summary>
        /// Every conflicting guidance rendering must be absent.
        /// </summary>
        public bool DevelopmentGuidanceGeometrySuppressed =>
            !prism.enabled && (contrastMaterial == null || !contrastBorders[0].enabled) &&
            shaft.positionCount == 0 && arrowHead.positionCount == 0 && LastRouteChevronCount == 0;

        /// <summary>Floor-conflict alias for test names; equivalent to complete safe-guidance suppression.</summary>
        public bool DevelopmentFloorConflictMarkerSuppressed =>
            FloorConflict && DevelopmentGuidanceGeometrySuppressed;

        /// <summary>
        /// Stores the enemy on every call but builds the renderer hierarchy only once; later calls
        /// just retarget the source. The root starts hidden, and only Present shows it.
        /// </summary>
        public void Configure(EnemyAgent target)
        {
            source = target;
            if (root != null) return;
            root = new GameObject("Prism Sweep Safe Floor Marker").transform;
            root.SetParent(transform, false);
            prism = CreateLine("Safe Prism", true, 0.075f);
            shaft = CreateLine("Movement Shaft", false, 0.105f);
            arrowHead = CreateLine("Movement Arrow", false, 0.105f);
            // Mobile gets fewer, slightly wider chevrons: 4 at width 0.095, against 6 at 0.085.
            int chevronCount = Application.isMobilePlatform ? 4 : 6;
            routeChevrons = new LineRenderer[chevronCount];
            for (int index = 0; index < chevronCount; index++)
                routeChevrons[index] = CreateLine($"Route Chevron {index + 1}", false, Application.isMobilePlatform ? 0.095f : 0.085f, true);
            // Sources are gathered in a fixed order so that UpdateContrastBorders can pair each
            // one with its border by index.
            contrastSources = new LineRenderer[3 + routeChevrons.Length];
            contrastSources[0] = prism;
            contrastSources[1] = shaft;
            contrastSources[2] = arrowHead;
            routeChevrons.CopyTo(contrastSources, 3);
            contrastBorders = new LineRenderer[contrastSources.Length];
            // The border material is a copy of this tint with colour, emission and surface terms
            // flattened to near-black; if the resource is missing, no borders are created at all.
            Material heroTint = Resources.Load<Material>("Materials/AscentMobileTint");
            if (heroTint != null)
            {
                // Render queue 1999 draws the border before the default geometry queue of 2000.
                contrastMaterial = new Material(heroTint)
                {
                    name = "Sweep Route Dark Border",
                    color = new Color(0.008f, 0.012f, 0.018f),
                    renderQueue = 1999
                };
                contrastMaterial.SetColor("_EmissionColor", Color.black);
                contrastMaterial.SetFloat("_Metallic", 0f);
                contrastMaterial.SetFloat("_Smoothness", 0f);
                contrastMaterial.SetFloat("_RimStrength", 0f);
                contrastMaterial.SetFloat("_SurfaceVariation", 0f);
                for (int index = 0; index < contrastSources.Length; index++)
                {
                    // This local shadows the enemy field and refers to the line being outlined.
                    LineRenderer source = contrastSources[index];
                    // Borders copy the loop and space settings and start at twice the source
                    // width, so a dark margin shows on both sides of the bright line.
                    contrastBorders[index] = CreateLine($"{source.name} Contrast", source.loop, source.widthMultiplier * 2f, source.useWorldSpace);
                    contrastBorders[index].sharedMaterial = contrastMaterial;
                    contrastBorders[index].sortingOrder = 7; // Behind the existing route and text.
                }
            }

            // Eight-point star in root's local XZ plane, starting at +Z and stepping 45 degrees;
            // even points reach PrismRadius and odd points 0.5796. For example, i = 0 gives (0, 0,
            // 0.92), and i = 1, at 135 degrees, gives about (-0.41, 0, 0.41). The loop flag set in
            // Configure closes the outline.
            prism.positionCount = 8;
            for (int i = 0; i < 8; i++)
            {
                float angle = Mathf.PI * 0.5f + i * Mathf.PI * 0.25f;
                float radius = i % 2 == 0 ? PrismRadius : 0.5796f;
                prism.SetPosition(i, new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius));
            }
            root.gameObject.SetActive(false);
        }

        /// <summary>
        /// Shows the marker for a frame: configures it if needed, counts the hidden-to-visible
        /// transition and redraws through Refresh. It then snapshots the inputs and the boss's live
        /// prism pose into the static Last... properties.
        /// </summary>
        public void Present(Vector3 safePosition, Vector3 playerPosition, string quadrant)
        {
            if (root == null) Configure(source);
            // Counted before SetActive, because Active reads root's own active flag and would
            // already be true afterwards.
            if (!Active)
            {
                ActiveCount++;
                PeakActiveCount = Mathf.Max(PeakActiveCount, ActiveCount);
            }
            Presentations++;
            root.gameObject.SetActive(true);
            Refresh(safePosition, playerPosition, quadrant);
            LastPresentedPlayerPosition = playerPosition;
            LastPresentedSafePosition = safePosition;
            LastPresentedQuadrant = quadrant;
            LastPresentedRouteChevronCount = LastRouteChevronCount;
            LastPresentedPrismCenter = source != null ? source.CurrentPrismCenter : Vector3.zero;
            LastPresentedPrismDirection = source != null ? source.CurrentPrismDirection : Vector3.forward;
            NetworkEnemyAgent replicated = source != null ? source.GetComponent<NetworkEnemyAgent>() : null;
            LastPresentationUsedReplicatedSource = replicated != null && replicated.IsSpawned && !replicated.IsServer;
        }

        /// <summary>Resolve and cache the committed route before sending the state a client can render.</summary>
        public Vector3 ResolveSafePosition(
            Vector3 center,
            Vector3 direction,
            Vector3 playerPosition,
            out string quadrant)
        {
            // A hidden marker drops its committed route, so the first resolution after it is shown
            // picks the nearest candidate outright, with no hysteresis against a stale route.
            if (!Active)
            {
                stableRouteIndex = -1;
                hasResolvedSafePosition = false;
            }
            int previousRouteIndex = stableRouteIndex;
            Vector3 resolved = ResolveStableSafePosition(center, direction, playerPosition, ref stableRouteIndex,
                out quadrant, out bool heldBoundary, out bool switched);
            if (heldBoundary) BoundaryJitterSuppressions++;
            if (switched) StableRouteSwitches++;
            // Distance the target moved since the last call; zero on the first call of a
            // presentation.
            LastRouteTargetDelta = hasResolvedSafePosition ? Vector3.Distance(lastResolvedSafePosition, resolved) : 0f;
            // Counts calls where the route stayed the same but the target still moved more than
            // 0.01. This happens when the player's distance changes the candidate radius, or when
            // the boss's center or direction moves.
            if (hasResolvedSafePosition && previousRouteIndex == stableRouteIndex && LastRouteTargetDelta > 0.01f)
                RouteTrackingUpdates++;
            lastResolvedSafePosition = resolved;
            hasResolvedSafePosition = true;
            return resolved;
        }

        /// <summary>
        /// Per-frame update: places the marker, re-evaluates conflicts and arrival, fires arrival
        /// or departure feedback on transitions, and rebuilds or clears the arrow and chevrons. It
        /// must be called again within 0.2 s, or LateUpdate completes the presentation.
        /// </summary>
        public void Refresh(Vector3 safePosition, Vector3 playerPosition, string quadrant)
        {
            if (root == null) Configure(source);
            // Short grace period; the marker hides unless it keeps being refreshed.
            visibleUntil = Time.unscaledTime + 0.20f;
            root.position = safePosition + Vector3.up * 0.09f;
            // Rotation stays identity, so the local shaft and arrow offsets below line up with
            // world axes.
            root.rotation = Quaternion.identity;
            // Flattened, so height differences between player and marker count toward neither
            // arrival nor arrow direction.
            Vector3 toSafe = safePosition - playerPosition;
            toSafe.y = 0f;
            LastArrivalDistance = toSafe.magnitude;
            Vector3 floorCenter = default;
            float floorRadius = 0f;
            int floorSequence = 0;
            // The out values keep their defaults when there is no boss, no game or no active floor
            // hazard, and HasFloorConflict then returns false.
            bool hasFloorHazard = source != null && source.Game != null &&
                source.Game.TryGetBossFloorHazard(out floorCenter, out floorRadius, out floorSequence);
            FloorConflict = HasFloorConflict(
                hasFloorHazard,
                floorCenter,
                floorRadius,
                safePosition, playerPosition);
            ArenaConflict = !IsInsidePlayableArena(safePosition);
            // Uses the boss's live prism pose rather than the values given to ResolveSafePosition;
            // a defeated or missing player is never inside.
            PlayerInsideSweep = source != null && source.Game?.Player != null &&
                !source.Game.Player.IsDefeated && IsInsideSweep(source.CurrentPrismCenter,
                source.CurrentPrismDirection, playerPosition);
            DevelopmentFloorSampleFrame = Time.frameCount;
            DevelopmentFloorSequence = floorSequence;
            // Index 0 of contrastBorders is the prism's outline, so the outline is hidden together
            // with the prism.
            prism.enabled = !GuidanceBlocked;
            if (contrastMaterial != null) contrastBorders[0].enabled = !GuidanceBlocked;

            // Arrival is computed with hysteresis from the previous state, then forced off while
            // guidance is blocked. A blocked frame therefore drops arrival without release
            // feedback, and hasConfirmedArrival stays set.
            bool wasArrived = arrivalConfirmed;
            bool arrived = ResolveArrivalState(LastArrivalDistance, arrivalConfirmed, out bool heldBoundary);
            arrivalConfirmed = !GuidanceBlocked && arrived;
            // Only the false-to-true edge plays the arrival effects, so standing still on the spot
            // does not retrigger them.
            if (!wasArrived && arrivalConfirmed)
            {
                hasConfirmedArrival = true;
                ArrivalConfirmations++;
                LastArrivalFeedbackSafePosition = safePosition;
                LastArrivalFeedbackPlayerPosition = playerPosition;
                LastArrivalFeedbackQuadrant = quadrant;
                CombatVfx.PrismSweepSafeArrival(safePosition);
                CombatFeedback.PlayPrismSweepSafeArrival(safePosition);
            }
            else if (wasArrived && !arrivalConfirmed && !GuidanceBlocked)
            {
                // Release feedback fires only when the player walks out while guidance is still
                // valid. The 0.38 s warning window is measured on realtimeSinceStartup, the same
                // clock UpdatePresentation reads.
                ArrivalReleases++;
                departureWarningUntil = Time.realtimeSinceStartup + 0.38f;
                LastDepartureFeedbackSafePosition = safePosition;
                LastDepartureFeedbackPlayerPosition = playerPosition;
                LastDepartureFeedbackQuadrant = quadrant;
                CombatVfx.PrismSweepSafetyLost(safePosition);
                CombatFeedback.PlayPrismSweepSafetyLost(safePosition);
            }
            // Counts frames where the distance sits inside the 1.05–1.35 band, whichever side of
            // the hysteresis the player is on.
            if (heldBoundary && !GuidanceBlocked) ArrivalBoundaryHolds++;
            LastArrivalConfirmed = arrivalConfirmed;

            // Within 0.1 units of the spot, the direction falls back to +Z, so the arrow math
            // never normalises a near-zero vector.
            Vector3 direction = toSafe.sqrMagnitude > 0.01f
                ? toSafe.normalized
                : Vector3.forward;
            // No guidance arrow is drawn once the player has arrived or when the spot is unusable.
            if (arrivalConfirmed || GuidanceBlocked)
            {
                shaft.positionCount = 0;
                arrowHead.positionCount = 0;
                ClearRouteChevrons();
            }
            else
            {
                shaft.positionCount = 2;
                // The shaft runs from 1.7 units on the player's side of the marker to 0.2 past it,
                // in root's local space, so it passes through the marker's center.
                shaft.SetPosition(0, -direction * 1.7f);
                shaft.SetPosition(1, direction * 0.2f);
                // The direction turned 90 degrees about Y; it spreads the wings of the arrow head
                // and of the chevrons.
                Vector3 side = Quaternion.Euler(0f, 90f, 0f) * direction;
                Vector3 tip = direction * 0.62f;
                arrowHead.positionCount = 3;
                // The arrow head's base sits on the marker's center, 0.42 to each side, with its
                // tip 0.62 further along the direction.
                arrowHead.SetPosition(0, tip - direction * 0.62f + side * 0.42f);
                arrowHead.SetPosition(1, tip);
                arrowHead.SetPosition(2, tip - direction * 0.62f - side * 0.42f);
                UpdateRouteChevrons(safePosition, playerPosition, direction, side);
            }
            LastQuadrant = quadrant;
            LastSafePosition = safePosition;
            TargetUpdates++;
            // Applies colours, pulse, chevron widths and borders right away, rather than only in
            // LateUpdate.
            UpdatePresentation();
            LastPrismPointCount = prism.positionCount;
            LastShaftPointCount = shaft.positionCount;
            LastArrowPointCount = arrowHead.positionCount;
            // PrismRadius and the arrow width never change, so these minima only ever take their
            // first value.
            MinimumWorldDiameter = MinimumWorldDiameter <= 0f
                ? 2f * PrismRadius : Mathf.Min(MinimumWorldDiameter, 2f * PrismRadius);
            MinimumWorldLineWidth = MinimumWorldLineWidth <= 0f ? arrowHead.widthMultiplier
                : Mathf.Min(MinimumWorldLineWidth, arrowHead.widthMultiplier);
        }

        /// <summary>
        /// Both hide the marker and reset its state; only CompletePresentation counts toward
        /// CompletedPresentations.
        /// </summary>
        public void Cancel() => Complete(countCompletion: false);
        public void CompletePresentation() => Complete(countCompletion: true);

        /// <summary>
        /// Compares the squared horizontal distance from the world origin; for example, (6, y, 7)
        /// gives 85, within 9.5² = 90.25.
        /// </summary>
        public static bool IsInsidePlayableArena(Vector3 position)
        {
            return new Vector2(position.x, position.z).sqrMagnitude <= 9.5f * 9.5f;
        }

        /// <summary>
        /// Tests the point against four beams at 0, 90, 180 and 270 degrees from the flattened
        /// sweep direction. Each beam starts 1.35 units from the center and is given the length
        /// 7.45 and width value 0.58. A direction with no horizontal part yields false. The
        /// diagonal safe candidates lie between these beams.
        /// </summary>
        public static bool IsInsideSweep(Vector3 center, Vector3 direction, Vector3 position)
        {
            direction.y = 0f;
            if (direction.sqrMagnitude <= 0.0001f) return false;
            direction.Normalize();
            for (int edge = 0; edge < 4; edge++)
            {
                Vector3 edgeDirection = Quaternion.Euler(0f, edge * 90f, 0f) * direction;
                if (HostileAttackGeometry.InsideLine(
                    position, center + edgeDirection * ArrivalExitRadius, edgeDirection,
                    7.45f, 0.58f))
                    return true;
            }
            return false;
        }

        public static bool HasFloorConflict(bool hasFloor, Vector3 center, float radius,
            Vector3 safePosition, Vector3 playerPosition)
        {
            // With no active hazard there is never a conflict.
            if (!hasFloor) return false;
            // A conflict exists if either end of the walk lies within the padded circle; for a
            // hazard of radius 2, that means within 2.9 units.
            if (HostileAttackGeometry.InsideCircle(safePosition, center, radius + FloorSafetyReserve) ||
                HostileAttackGeometry.InsideCircle(playerPosition, center, radius + FloorSafetyReserve))
                return true;
            // Only the segment test is flattened; these are copies of struct arguments, so the
            // caller's vectors are untouched.
            center.y = playerPosition.y = safePosition.y = 0f;
            return HostileAttackGeometry.SegmentHitProgress(
                playerPosition, safePosition, center, radius + FloorSafetyReserve, out _);
        }

        /// <summary>
        /// Development probe: places three hypothetical players 4 units from the center, at -1, 89
        /// and 179 degrees from the sweep direction, and asks
        /// EnemyAgent.NearestPrismSweepSafePosition for each. It passes only when all three
        /// quadrant labels differ and both the first-to-second and second-to-third spots are more
        /// than 2 units apart.
        /// </summary>
        public static bool DevelopmentProbeIndependentPersonalRoutes(
            Vector3 center, Vector3 direction, out int distinctQuadrants)
        {
            direction.y = 0f;
            direction = direction.sqrMagnitude > 0.01f ? direction.normalized : Vector3.forward;
            Vector3 first = EnemyAgent.NearestPrismSweepSafePosition(
                center, direction, center + Quaternion.Euler(0f, -1f, 0f) * direction * 4f, out string firstQuadrant);
            Vector3 second = EnemyAgent.NearestPrismSweepSafePosition(
                center, direction, center + Quaternion.Euler(0f, 89f, 0f) * direction * 4f, out string secondQuadrant);
            Vector3 third = EnemyAgent.NearestPrismSweepSafePosition(
                center, direction, center + Quaternion.Euler(0f, 179f, 0f) * direction * 4f, out string thirdQuadrant);
            // Counts labels: 1 or 2 from the first pair, plus one if the third is new. A shared
            // first and second label with a different third gives 2.
            distinctQuadrants = firstQuadrant == secondQuadrant ? 1 : 2;
            if (thirdQuadrant != firstQuadrant && thirdQuadrant != secondQuadrant) distinctQuadrants++;
            // Personal candidates must remain non-degenerate, visibly different route
            // choices. Do not synthesize an arena-wide remote player to obtain more labels.
            return distinctQuadrants == 3 &&
                Vector3.Distance(first, second) > 2f && Vector3.Distance(second, third) > 2f;
        }

        /// <summary>
        /// Alternate the player across a route seam, then commit a deep crossing and track it.
        /// </summary>
        public static bool DevelopmentProbeMovingRouteStability(
            out int stableSamples, out int suppressedSwitches, out int committedSwitches,
            out float trackedDistance)
        {
            // Trace with the center at the origin and radius 4. At 89 degrees, candidate 0 (45
            // degrees) is about 3.00 away and candidate 1 (135 degrees) about 3.13, so route 0 is
            // committed. At 91 degrees those distances swap, but the 0.13 advantage is below 0.45,
            // so each of the six 91-degree samples is held and all twelve stay on route 0. At 110
            // degrees, candidate 1 is about 1.73 away against 4.30, so the route switches. Moving
            // to 4.8 units on that route shifts the spot by 0.8.
            Vector3 center = Vector3.zero;
            Vector3 rotatingDirection = Vector3.forward;
            int routeIndex = -1;
            stableSamples = suppressedSwitches = committedSwitches = 0;
            Vector3 boundary = ResolveStableSafePosition(
                center, rotatingDirection, Quaternion.Euler(0f, 89f, 0f) * rotatingDirection * 4f,
                ref routeIndex, out _, out _, out _);
            int boundaryRoute = routeIndex;
            for (int sample = 0; sample < 12; sample++)
            {
                float eventYaw = sample % 2 == 0 ? 89f : 91f;
                Vector3 player = Quaternion.Euler(0f, eventYaw, 0f) * rotatingDirection * 4f;
                ResolveStableSafePosition(center, rotatingDirection, player, ref routeIndex, out _,
                    out bool held, out bool switchedNow);
                if (routeIndex == boundaryRoute && !switchedNow) stableSamples++;
                if (held) suppressedSwitches++;
            }
            Vector3 committed = ResolveStableSafePosition(
                center, rotatingDirection, Quaternion.Euler(0f, 110f, 0f) * rotatingDirection * 4f,
                ref routeIndex, out _, out _, out bool deepSwitch);
            if (deepSwitch) committedSwitches++;
            Vector3 tracking = ResolveStableSafePosition(
                center, rotatingDirection, Quaternion.Euler(0f, 110f, 0f) * rotatingDirection * 4.8f,
                ref routeIndex, out _, out _, out bool trackSwitch);
            if (trackSwitch) committedSwitches++;
            trackedDistance = Vector3.Distance(committed, tracking);
            return boundary != Vector3.zero && stableSamples == 12 && suppressedSwitches == 6 &&
                   committedSwitches == 1 && trackedDistance >= 0.79f;
        }

        /// <summary>Evaluate the four straight candidates.</summary>
        public static void DevelopmentEvaluateStraightCandidates(
            Vector3 center, Vector3 direction, Vector3 player, bool hasFloor,
            Vector3 floorCenter, float floorRadius, out int floorMask, out int sweepMask,
            out int arenaMask, out int clearMask)
        {
            // Uses the same candidate layout as ResolveStableSafePosition, but tests all four
            // straight walks instead of choosing one. Bit n of each mask stands for candidate n,
            // so candidate 2 sets bit 4.
            direction.y = 0f;
            direction = direction.sqrMagnitude > 0.01f ? direction.normalized : Vector3.forward;
            Vector3 toPlayer = player - center;
            toPlayer.y = 0f;
            float radius = Mathf.Clamp(toPlayer.magnitude, 3.6f, 4.8f);
            floorMask = sweepMask = arenaMask = clearMask = 0;
            for (int candidate = 0; candidate < 4; candidate++)
            {
                int bit = 1 << candidate;
                Vector3 safe = SafeCandidate(center, direction, radius, candidate);
                if (HasFloorConflict(hasFloor, floorCenter, floorRadius, safe, player))
                    floorMask |= bit;
                // Out-of-arena here uses the candidate's full distance from the origin against
                // 9.5.
                if (safe.magnitude > 9.5f) arenaMask |= bit;
                // A walk is blocked if the segment from the player to the candidate crosses any of
                // the four sweep beams. The beams are placed as in IsInsideSweep, with an extra
                // 0.35 value passed to SegmentIntersectsLine.
                for (int edge = 0; edge < 4; edge++)
                {
                    Vector3 edgeDirection = Quaternion.Euler(0f, edge * 90f, 0f) * direction;
                    if (HostileAttackGeometry.SegmentIntersectsLine(
                        player, safe, center + edgeDirection * ArrivalExitRadius,
                        edgeDirection, 7.45f,
                        0.58f,
                        0.35f))
                    {
                        sweepMask |= bit;
                        break;
                    }
                }
                // A candidate is clear only when no mask flagged it, so clearMask never overlaps
                // the others.
                if (((floorMask | sweepMask | arenaMask) & bit) == 0) clearMask |= bit;
            }
        }

        /// <summary>
        /// Development check of the live state: needs a source and a committed route, re-evaluates
        /// the four candidates from the boss's current pose, and reports through selectedBlocked
        /// whether the committed one is clear.
        /// </summary>
        public bool DevelopmentObserveStraightCandidates(
            bool hasFloor, Vector3 floorCenter, float floorRadius, int floorSequence,
            Vector3 player, Vector3 selected, out int clearMask, out bool selectedBlocked)
        {
            clearMask = 0;
            selectedBlocked = true;
            if (source == null || stableRouteIndex < 0 || stableRouteIndex > 3) return false;
            Vector3 center = source.CurrentPrismCenter;
            Vector3 direction = source.CurrentPrismDirection;
            DevelopmentEvaluateStraightCandidates(center, direction, player, hasFloor,
                floorCenter, floorRadius, out int floorMask, out int sweepMask, out int arenaMask,
                out clearMask);
            direction.y = 0f;
            direction = direction.sqrMagnitude > 0.01f ? direction.normalized : Vector3.forward;
            Vector3 toPlayer = player - center;
            toPlayer.y = 0f;
            Vector3 candidate = SafeCandidate(center, direction, Mathf.Clamp(toPlayer.magnitude, 3.6f, 4.8f), stableRouteIndex);
            int bit = 1 << stableRouteIndex;
            selectedBlocked = (clearMask & bit) == 0;
            // Passes when the committed candidate matches the given position within 0.001, Refresh
            // sampled the floor this frame, and the hazard sequence matches when a hazard exists.
            // Every candidate bit must also be accounted for exactly once by the masks (0x0F
            // covers bits 0–3). Passing does not require the committed route to be clear.
            bool passed = Vector3.Distance(candidate, selected) <= 0.001f &&
                DevelopmentFloorSampleFrame == Time.frameCount &&
                (!hasFloor || DevelopmentFloorSequence == floorSequence) &&
                (clearMask | floorMask | sweepMask | arenaMask) == 0x0F &&
                (clearMask & (floorMask | sweepMask | arenaMask)) == 0;
            Debug.Log($"[SweepStraightCandidates] frame={Time.frameCount} boss={source.GetInstanceID()} marker={GetInstanceID()} " +
                $"attackRevision={source.CurrentBossNavigationActionRevision} center={center:R} direction={direction:R} player={player:R} " +
                $"selected={selected:R} index={stableRouteIndex} floorSequence={floorSequence} floorMask={floorMask} " +
                $"sweepMask={sweepMask} arenaMask={arenaMask} clearMask={clearMask} selectedBlocked={selectedBlocked} " +
                $"passed={passed} readOnly=True endOfFrame=True fourStraightCandidatesOnly=True obstaclesChecked=False movementCertified=False");
            return passed;
        }

        /// <summary>Exhaustively compare live ownership with the pure tie-breaking candidate rule.</summary>
        public static bool DevelopmentProbeInitialRouteAgreement()
        {
            // Exhaustive agreement test: 2 centers × 72 yaws × 4 axis steps × 3 nudges × 2 heights
            // gives 3456 samples. Each player sits 3.6 units out, on a sweep axis or within
            // 0.00001 degree of it, exactly between two diagonal candidates, so both routines'
            // tie-breaking is compared. Height changes only the vertical term, which is equal for
            // all candidates.
            int checks = 0, mismatches = 0;
            Vector3[] centers = { Vector3.zero, new Vector3(2.34f, 0f, -0.66f) };
            foreach (Vector3 center in centers)
            {
                for (int yaw = 0; yaw < 360; yaw += 5)
                {
                    for (int step = 0; step < 4; step++)
                    {
                        foreach (float nudge in new[] { -0.00001f, 0f, 0.00001f })
                        {
                            foreach (float height in new[] { 1f, 3f })
                            {
                                Vector3 direction = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
                                Vector3 player = center + Quaternion.Euler(0f, step * 90f + nudge, 0f) *
                                    direction * 3.6f + Vector3.up * height;
                                Vector3 expected = EnemyAgent.NearestPrismSweepSafePosition(
                                    center, direction, player, out string expectedQuadrant);
                                // A fresh -1 route for each sample means no hysteresis, so a held
                                // or switched result counts as a mismatch.
                                int committed = -1;
                                Vector3 actual = ResolveStableSafePosition(center, direction, player,
                                    ref committed, out string actualQuadrant,
                                    out bool heldBoundary, out bool switched);
                                checks++;
                                if (Vector3.Distance(actual, expected) <= 0.001f &&
                                    actualQuadrant == expectedQuadrant && !heldBoundary && !switched) continue;
                                mismatches++;
                                // Only the first mismatch is logged, which keeps the output short.
                                if (mismatches == 1) Debug.Log(
                                    $"[SweepInitialRouteMismatch] center={center:F6} direction={direction:F6} " +
                                    $"player={player:F6} quadrant={actualQuadrant}/{expectedQuadrant} " +
                                    $"safeError={Vector3.Distance(actual, expected):F6}");
                            }
                        }
                    }
                }
            }
            Debug.Log($"[SweepInitialRouteAgreement] samples={checks} mismatches={mismatches} passed={mismatches == 0}");
            return mismatches == 0;
        }

        /// <summary>
        /// Trace: 1.04 enters (≤ 1.05) for the single confirmation. Then 1.18, 1.34 and 1.20 fall
        /// in the band and stay arrived, giving three holds. Finally 1.36 is past 1.35 and
        /// releases. Any release before the last sample fails the probe early.
        /// </summary>
        public static bool DevelopmentProbeArrivalHysteresis(out int confirmations, out int heldSamples, out int releases)
        {
            bool arrived = false;
            confirmations = heldSamples = releases = 0;
            float[] distances = { 1.04f, 1.18f, 1.34f, 1.20f, 1.36f };
            for (int i = 0; i < distances.Length; i++)
            {
                bool previous = arrived;
                arrived = ResolveArrivalState(distances[i], arrived, out bool held);
                if (!previous && arrived) confirmations++;
                else if (previous && !arrived) releases++;
                if (held) heldSamples++;
                if (i < distances.Length - 1 && !arrived) return false;
            }
            return !arrived && confirmations == 1 && heldSamples == 3 && releases == 1;
        }

        private static bool ResolveArrivalState(float distance, bool arrived, out bool heldBoundary)
        {
            // heldBoundary reports only that the distance is strictly inside the band, whatever
            // the previous state.
            heldBoundary = distance > ArrivalEnterRadius && distance < ArrivalExitRadius;
            // Example: at 1.2, a player who has already arrived stays arrived, while one who has
            // not must still reach 1.05.
            return arrived ? distance < ArrivalExitRadius : distance <= ArrivalEnterRadius;
        }

        public static bool DevelopmentProbeArrivalProfile(
            float distance, bool expectedArrived, bool expectedBoundaryHold,
            out bool arrived, out bool heldBoundary)
        {
            // Always starts from "not arrived", so distances in the band report false with a
            // boundary hold.
            arrived = ResolveArrivalState(distance, false, out heldBoundary);
            return arrived == expectedArrived && heldBoundary == expectedBoundaryHold;
        }

        /// <summary>
        /// Picks one of the four diagonal candidates at a radius that follows the player's
        /// horizontal distance from the center, and commits to it in routeIndex, which the caller
        /// keeps between frames.
        /// </summary>
        private static Vector3 ResolveStableSafePosition(
            Vector3 center,
            Vector3 direction,
            Vector3 playerPosition,
            ref int routeIndex,
            out string quadrant,
            out bool heldBoundary,
            out bool switched)
        {
            direction.y = 0f;
            // A direction with little horizontal component falls back to +Z, so the candidates
            // stay defined.
            direction = direction.sqrMagnitude > 0.01f ? direction.normalized : Vector3.forward;
            Vector3 toPlayer = playerPosition - center;
            toPlayer.y = 0f;
            // Players nearer than 3.6 or farther than 4.8 get the clamped radius; for example, a
            // player 2 units out gets spots 3.6 from the center.
            float radius = Mathf.Clamp(toPlayer.magnitude, 3.6f, 4.8f);
            int bestIndex = 0;
            // Finds the nearest candidate by squared 3D distance. The strict comparison keeps the
            // lowest index when two candidates are equally near, which is the tie rule
            // DevelopmentProbeInitialRouteAgreement checks.
            float bestSqr = (SafeCandidate(center, direction, radius, 0) - playerPosition).sqrMagnitude;
            for (int i = 1; i < 4; i++)
            {
                Vector3 candidate = SafeCandidate(center, direction, radius, i);
                float sqr = (candidate - playerPosition).sqrMagnitude;
                if (sqr < bestSqr)
                {
                    bestIndex = i;
                    bestSqr = sqr;
                }
            }

            heldBoundary = false;
            switched = false;
            // With no committed route, the nearest candidate is taken without reporting a hold or
            // a switch.
            if (routeIndex < 0) routeIndex = bestIndex;
            else if (bestIndex != routeIndex)
            {
                Vector3 currentRoute = SafeCandidate(center, direction, radius, routeIndex);
                float currentDistance = Vector3.Distance(currentRoute, playerPosition);
                // Example: a current route 3.13 away and a best route 3.00 away differ by 0.13, so
                // the route is held; 4.30 against 1.73 differs by 2.57, so it switches.
                if (currentDistance - Mathf.Sqrt(bestSqr) >= RouteSwitchAdvantage)
                {
                    routeIndex = bestIndex; // Deep crossing only: suppress jitter at the 45-degree seam.
                    switched = true;
                }
                else
                {
                    heldBoundary = true;
                }
            }
            Vector3 result = SafeCandidate(center, direction, radius, routeIndex);
            Vector3 offset = result - center;
            // Labels use the world X and Z signs of the offset, so they do not rotate with the
            // sweep; a zero component counts as east or north.
            quadrant = offset.x >= 0f ? offset.z >= 0f ? "NE" : "SE" : offset.z >= 0f ? "NW" : "SW";
            return result;
        }

        /// <summary>
        /// Candidate n is the sweep direction turned 45 + 90n degrees about Y and scaled by radius.
        /// With direction +Z and radius 4, candidate 0 lies about (2.83, 0, 2.83) from the center.
        /// </summary>
        private static Vector3 SafeCandidate(
            Vector3 center,
            Vector3 direction,
            float radius,
            int index) =>
            center + Quaternion.Euler(0f, 45f + index * 90f, 0f) * direction * radius;

        /// <summary>
        /// Ends the presentation, counted as completed, when the boss is gone, its warning is no
        /// longer the Prism Sweep, or no Refresh arrived within the 0.2 s grace period; otherwise
        /// it only animates.
        /// </summary>
        private void LateUpdate()
        {
            if (!Active) return;
            if (source == null || source.CurrentWarningAction != NetworkEnemyAction.BossPrismSweep ||
                Time.unscaledTime > visibleUntil)
            {
                Complete(countCompletion: true);
                return;
            }
            UpdatePresentation();
        }

        /// <summary>
        /// Recolours and pulses all lines each frame, then updates readability statistics and
        /// chevron widths, and finally the borders. The borders copy those widths, so this order
        /// matters.
        /// </summary>
        private void UpdatePresentation()
        {
            bool awaitingSafety = !arrivalConfirmed && Time.realtimeSinceStartup < departureWarningUntil;
            Color warning = awaitingSafety
                ? AccessibilitySettings.SemanticColor(SemanticColorPurpose.Danger)
                : AccessibilitySettings.SemanticColor(SemanticColorPurpose.Safe);
            // Pulse profiles: the departure warning runs at 12 rad/s and ±11%, arrival at 5 rad/s
            // and ±4.5%, guidance at 10 rad/s and ±9%. For example, guidance scales the root
            // between 0.91 and 1.09.
            float speed = awaitingSafety ? 12f : arrivalConfirmed ? 5f : 10f;
            float amplitude = awaitingSafety ? 0.11f : arrivalConfirmed ? 0.045f : 0.09f;
            float pulse = 1f + Mathf.Sin(Time.unscaledTime * speed) * amplitude;
            root.localScale = Vector3.one * pulse;

            prism.startColor = new Color(warning.r, warning.g, warning.b, 0.56f);
            prism.endColor = Color.Lerp(warning, Color.white, 0.34f);
            shaft.startColor = new Color(warning.r, warning.g, warning.b, 0.18f);
            shaft.endColor = warning;
            arrowHead.endColor = arrowHead.startColor = Color.Lerp(warning, Color.white, 0.25f);
            RuntimeMaterials.ApplyGlow(prism, warning, 1.2f);
            RuntimeMaterials.ApplyGlow(shaft, warning, 0.8f);
            RuntimeMaterials.ApplyGlow(arrowHead, warning, 1.4f);
            for (int i = 0; i < routeChevrons.Length; i++)
            {
                // Chevrons brighten toward the target; with three visible, their alphas are 0.50,
                // 0.66 and 0.82. Hidden chevrons are fully transparent.
                float alpha = routeChevrons[i].positionCount > 0
                    ? Mathf.Lerp(0.34f, 0.82f, (i + 1f) / Mathf.Max(1f, LastRouteChevronCount))
                    : 0f;
                routeChevrons[i].startColor = routeChevrons[i].endColor = new Color(warning.r, warning.g, warning.b, alpha);
                RuntimeMaterials.ApplyGlow(routeChevrons[i], warning, 1.1f);
            }
            RecordReadability();
            UpdateContrastBorders();
        }

        /// <summary>
        /// Copies each source line's points and width into its dark border, shifted 0.025 units
        /// along the camera's forward axis, so the border sits behind the bright line as the camera
        /// sees it. Does nothing until RecordReadability has found a camera.
        /// </summary>
        private void UpdateContrastBorders()
        {
            if (contrastMaterial == null || presentationCamera == null) return;
            Vector3 toCamera = presentationCamera.transform.forward * 0.025f;
            for (int index = 0; index < contrastSources.Length; index++)
            {
                LineRenderer source = contrastSources[index];
                LineRenderer border = contrastBorders[index];
                border.positionCount = source.positionCount;
                border.widthMultiplier = source.widthMultiplier * 2f;
                // Local-space lines need the offset in root's space, which also undoes the root's
                // pulse scale; world-space chevrons take the offset directly.
                Vector3 localCameraOffset = source.useWorldSpace
                    ? toCamera : root.InverseTransformVector(toCamera);
                source.GetPositions(contrastPoints);
                for (int point = 0; point < source.positionCount; point++)
                    border.SetPosition(point, contrastPoints[point] + localCameraOffset);
            }
        }

        public void DevelopmentTickPresentation() => LateUpdate();

        /// <summary>
        /// Development check that every border exists, has as many points as its source, and is at
        /// least 1.9 times its width (slack below the exact 2× copy); logs the first index that
        /// fails.
        /// </summary>
        public bool DevelopmentContrastReady
        {
            get
            {
                if (!Active || contrastMaterial == null) return false;
                for (int index = 0; index < contrastSources.Length; index++)
                    if (contrastBorders[index] == null ||
                        contrastBorders[index].positionCount != contrastSources[index].positionCount ||
                        contrastBorders[index].widthMultiplier < contrastSources[index].widthMultiplier * 1.9f)
                    {
                        Debug.Log($"[SweepContrastMismatch] index={index} sourcePoints={contrastSources[index].positionCount} " +
                            $"borderPoints={contrastBorders[index]?.positionCount} sourceWidth={contrastSources[index].widthMultiplier} " +
                            $"borderWidth={contrastBorders[index]?.widthMultiplier}");
                        return false;
                    }
                return true;
            }
        }

        private void OnDestroy()
        {
            // Only the copied border material is owned here; the loaded tint it was made from is
            // left alone.
            if (contrastMaterial != null) Destroy(contrastMaterial);
        }

        /// <summary>
        /// Spaces up to routeChevrons.Length chevrons along the flattened walk from the player to
        /// the safe spot, leaving 0.7 units clear in front of the player and 1.15 before the
        /// marker.
        /// </summary>
        private void UpdateRouteChevrons(Vector3 safePosition, Vector3 playerPosition,
            Vector3 direction, Vector3 side)
        {
            float routeDistance = Vector3.Distance(
        new Vector3(safePosition.x, 0f, safePosition.z),
        new Vector3(playerPosition.x, 0f, playerPosition.z)
    );

            Vector3 routeStart = playerPosition + direction * 0.7f;
            // Both ends share one height, 0.13 above the safe spot, so the chevrons lie flat
            // whatever the player's height.
            routeStart.y = safePosition.y + 0.13f;
            Vector3 routeEnd = safePosition - direction * 1.15f;
            routeEnd.y = routeStart.y;

            // Example: 7 units apart leaves 5.15 visible, so ceil(5.15 / 2.4) = 3 chevrons, at
            // 1/4, 1/2 and 3/4 of the route. At 2.4 apart, only 0.55 is visible, under the 0.7
            // minimum, so none are drawn. The cap of 4 or 6 is reached beyond 7.2 or 12 visible
            // units.
            float visibleDistance = Mathf.Max(0f, routeDistance - 1.85f);
            int visibleCount = visibleDistance >= 0.7f
                ? Mathf.Clamp(Mathf.CeilToInt(visibleDistance / 2.4f), 1, routeChevrons.Length)
                : 0;
            Vector3 firstChevron = Vector3.zero;
            Vector3 lastChevron = Vector3.zero;
            for (int index = 0; index < routeChevrons.Length; index++)
            {
                LineRenderer chevron = routeChevrons[index];
                if (index >= visibleCount)
                {
                    chevron.positionCount = 0;
                    continue;
                }

                Vector3 center = Vector3.Lerp(routeStart, routeEnd, (index + 1f) / (visibleCount + 1f));
                // Each chevron points along the route: its tip is 0.24 ahead of its center, and
                // its wings are 0.3 behind and 0.28 to each side.
                Vector3 back = center - direction * 0.3f;
                Vector3 tip = center + direction * 0.24f;
                chevron.positionCount = 3;
                chevron.SetPosition(0, back + side * 0.28f);
                chevron.SetPosition(1, tip);
                chevron.SetPosition(2, back - side * 0.28f);

                if (index == 0) firstChevron = center;
                lastChevron = center;
            }

            LastRouteChevronCount = visibleCount;
            LastRoutePointCount = visibleCount * 3;
            MaximumRouteChevronCount = Mathf.Max(MaximumRouteChevronCount, visibleCount);
            LastRouteDistance = routeDistance;
            // Span between the first and last chevron centers; zero when fewer than two are shown.
            LastRouteSpan = visibleCount > 1 ? Vector3.Distance(firstChevron, lastChevron) : 0f;
        }

        private void ClearRouteChevrons()
        {
            for (int i = 0; i < routeChevrons.Length; i++) routeChevrons[i].positionCount = 0;
            LastRouteChevronCount = 0;
            LastRoutePointCount = 0;
            // With no chevrons, the reported route distance is the arrival distance from Refresh.
            LastRouteDistance = LastArrivalDistance;
            LastRouteSpan = 0f;
        }

        /// <summary>
        /// Finds a camera on first use and records how large the prism and arrow appear on screen.
        /// It also widens each visible chevron so it stays at least a minimum number of pixels
        /// thick, within world-space limits.
        /// </summary>
        private void RecordReadability()
        {
            if (presentationCamera is null)
                presentationCamera = Camera.main != null ? Camera.main : FindFirstObjectByType<Camera>();
            if (presentationCamera == null) return;

            Vector3 center = root.position;
            Vector3 leftScreen = presentationCamera.WorldToScreenPoint(center - presentationCamera.transform.right * PrismRadius);
            Vector3 rightScreen = presentationCamera.WorldToScreenPoint(center + presentationCamera.transform.right * PrismRadius);
            // Sampled only when both edge points are in front of the camera; the diameter in
            // pixels is the distance between their projections.
            if (leftScreen.z > 0f && rightScreen.z > 0f)
            {
                float diameter = Vector2.Distance(leftScreen, rightScreen);
                float depth = Mathf.Max(0.5f, Vector3.Dot(center - presentationCamera.transform.position,
                    presentationCamera.transform.forward));
                float worldPerPixel = WorldPerPixel(depth);
                // Converts the arrow head's world width, scaled by the pulse, into pixels.
                // Example: a 60-degree field of view, depth 10 and 1080 pixels give about 0.0107
                // world units per pixel, so a 0.105 line at scale 1 is about 9.8 pixels wide.
                float deviceScale = arrowHead.widthMultiplier * root.lossyScale.x / Mathf.Max(0.0001f, worldPerPixel);
                if (MinimumScreenDiameter <= 0f) MinimumScreenDiameter = diameter;
                else MinimumScreenDiameter = Mathf.Min(MinimumScreenDiameter, diameter);
                if (MinimumLineWidth <= 0f) MinimumLineWidth = deviceScale;
                else MinimumLineWidth = Mathf.Min(MinimumLineWidth, deviceScale);
            }

            // With no chevrons, the first-chevron check counts as inside the viewport.
            LastFirstRouteChevronInsideViewport = LastRouteChevronCount == 0;
            LastFirstRouteChevronViewport = Vector2.zero;
            LastRouteMinimumScreenLineWidth = 0f;
            float worldScale = Mathf.Max(0.01f, root.lossyScale.x);
            float minimumRouteScreenPixels = Application.isMobilePlatform ? 3.2f : 2.6f;
            float minimumRouteWorld = Application.isMobilePlatform ? 0.095f : 0.085f;
            float maximumRouteWorld = Application.isMobilePlatform ? 0.28f : 0.24f;
            float minimumVisibleScreenWidth = float.MaxValue;
            for (int index = 0; index < LastRouteChevronCount; index++)
            {
                LineRenderer chevron = routeChevrons[index];
                // Samples the tip point; chevrons are world-space, so it needs no transform.
                Vector3 sampleWorld = chevron.GetPosition(1);
                float chevronDepth = Vector3.Dot(sampleWorld - presentationCamera.transform.position, presentationCamera.transform.forward);
                if (chevronDepth <= 0.01f) continue;
                float worldPerPixel = WorldPerPixel(chevronDepth);
                // Desktop example: at depth 10, the 2.6-pixel target is about 0.028 units and is
                // raised to the 0.085 floor; at depth 40, it is about 0.11 and is used as is.
                float targetWorldWidth = Mathf.Clamp(worldPerPixel * minimumRouteScreenPixels,
                    minimumRouteWorld, maximumRouteWorld);
                chevron.widthMultiplier = targetWorldWidth / worldScale;
                MaximumRouteWorldLineWidth = Mathf.Max(MaximumRouteWorldLineWidth, targetWorldWidth);

                Vector3 viewport = presentationCamera.WorldToViewportPoint(sampleWorld);
                // "Inside" means in front of the camera and away from the viewport edges: 5%
                // margin at each side, 10% at the bottom and 7% at the top.
                bool inside = viewport.z > 0f && viewport.x >= 0.05f && viewport.x <= 0.95f &&
                              viewport.y >= 0.10f && viewport.y <= 0.93f;
                if (inside)
                    minimumVisibleScreenWidth = Mathf.Min(minimumVisibleScreenWidth,
                        targetWorldWidth / Mathf.Max(0.0001f, worldPerPixel));
                if (index == 0)
                {
                    LastFirstRouteChevronViewport = viewport;
                    LastFirstRouteChevronInsideViewport = inside;
                }
            }
            if (minimumVisibleScreenWidth < float.MaxValue)
            {
                LastRouteMinimumScreenLineWidth = minimumVisibleScreenWidth;
                MinimumRouteScreenLineWidth = MinimumRouteScreenLineWidth <= 0f
                    ? minimumVisibleScreenWidth
                    : Mathf.Min(MinimumRouteScreenLineWidth, minimumVisibleScreenWidth);
            }
            RouteReadabilityUpdates++;
        }

        /// <summary>
        /// Height of one pixel in world units at the given depth for a perspective camera, from the
        /// vertical field of view; depths below 0.5 and a zero pixel height are clamped.
        /// </summary>
        private float WorldPerPixel(float depth) =>
            2f * Mathf.Max(0.5f, depth) * Mathf.Tan(presentationCamera.fieldOfView * 0.5f * Mathf.Deg2Rad) /
            Mathf.Max(1, presentationCamera.pixelHeight);

        /// <summary>
        /// Every line hangs under root, faces the camera, neither casts nor receives shadows, and
        /// draws at sorting order 8, above the borders at 7; mobile drops the cap and corner
        /// vertices.
        /// </summary>
        private LineRenderer CreateLine(string label, bool loop, float width,
            bool useWorldSpace = false)
        {
            GameObject go = new GameObject(label);
            go.transform.SetParent(root, false);
            LineRenderer line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = useWorldSpace;
            line.loop = loop;
            line.widthMultiplier = width;
            line.alignment = LineAlignment.View;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.numCapVertices = Application.isMobilePlatform ? 0 : 2;
            line.numCornerVertices = Application.isMobilePlatform ? 0 : 2;
            line.sortingOrder = 8;
            return line;
        }

        /// <summary>
        /// Resets the per-presentation state every time, even when already hidden. Only a visible
        /// marker is hidden, removed from ActiveCount and optionally counted as completed.
        /// </summary>
        private void Complete(bool countCompletion)
        {
            stableRouteIndex = -1;
            hasResolvedSafePosition = false;
            arrivalConfirmed = false;
            hasConfirmedArrival = false;
            departureWarningUntil = 0f;
            FloorConflict = false;
            ArenaConflict = false;
            PlayerInsideSweep = false;
            if (!Active) return;
            root.gameObject.SetActive(false);
            ActiveCount = Mathf.Max(0, ActiveCount - 1);
            if (countCompletion) CompletedPresentations++;
        }

        /// <summary>
        /// Disabling the component also ends any presentation without counting it as completed.
        /// Root's own active flag does not follow its parent's, so Complete still sees the marker
        /// as active and hides it.
        /// </summary>
        private void OnDisable() => Complete(countCompletion: false);
    }
}
