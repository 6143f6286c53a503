/*
 * Places off-screen guidance labels on the edge of the safe area, such as the boss-target warning
 * and the party-command pointer, aiming each at a world position outside the central combat
 * viewport, and keeps them clear of fixed HUD panels. A layout pass opens with
 * BeginEdgeGuidanceLayout, which clears the shared edgeGuidanceOccupied list and reserves padded
 * rectangles for the known HUD. Each later PlaceEdgeGuidance call tests candidate positions
 * against that list and then adds its own chosen rectangle, so indicators placed earlier in a pass
 * block those placed later. Counters record how often placement had to move away from the desired
 * spot or still overlapped. The Development members read back the live layout, fonts, colors and
 * rune-lane state and report whether they match what is expected, logging details along the way.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Bririno.Ascent;

public sealed partial class AscentWorldUi : MonoBehaviour
{
    /// <summary>
    /// Lazily creates the indicator, then shows at most one boss target that lies outside the
    /// combat viewport, as a pulsing label on the screen edge. Each call recomputes everything from
    /// the current active targets and camera.
    /// </summary>
    private void UpdateBossTargetIndicator()
    {
        bossTargetIndicator ??= CreateBossTargetIndicator();
        BossFissureTargetIndicator.CopyActiveTargets(bossTargetScratch);
        // With no active targets the indicator hides and the off-screen flag resets, so the next
        // appearance counts as a new presentation.
        if (bossTargetScratch.Count == 0)
        {
            bossTargetIndicator.Root.gameObject.SetActive(false);
            bossTargetWasOffscreen = false;
            return;
        }
        Camera cameraForBossTarget = Camera.main != null ? Camera.main : FindFirstObjectByType<Camera>();
        // Without any camera nothing can be projected, so the indicator hides. The off-screen flag
        // is left as it was in this case.
        if (cameraForBossTarget == null)
        {
            bossTargetIndicator.Root.gameObject.SetActive(false);
            return;
        }
        bool acquired = false;
        Vector3 bossViewport = Vector3.zero;
        HeroRoleId targetRole = HeroRoleId.Lumi;
        bool targetLocal = false;
        // Pass 0 considers only targets marked Local and pass 1 considers every target, so a local
        // target off-screen wins over a teammate's. Within a pass the first target outside the
        // combat viewport is taken. If all targets are inside the viewport, nothing is acquired
        // and the indicator hides.
        for (int pass = 0; pass < 2 && !acquired; pass++)
        {
            foreach (BossFissureTargetIndicator.ActiveTarget target in bossTargetScratch)
            {
                if (pass == 0 && !target.Local) continue;
                Vector3 viewport = cameraForBossTarget.WorldToViewportPoint(target.Position);
                if (IsInsideCombatViewport(viewport)) continue;
                acquired = true;
                bossViewport = viewport;
                targetRole = target.Role;
                targetLocal = target.Local;
                break;
            }
        }
        if (!acquired)
        {
            bossTargetIndicator.Root.gameObject.SetActive(false);
            bossTargetWasOffscreen = false;
            return;
        }
        BossTargetIndicatorRole = targetRole;
        // Direction from the viewport centre. A negative z means the point is behind the camera,
        // where the projected x and y come out mirrored, so the vector is negated. For example,
        // viewport (1.3, 0.5, -2) gives (0.8, 0), negated to (-0.8, 0), which points left. A
        // near-zero vector falls back to down so Normalize never sees zero.
        Vector2 screen = new Vector2(bossViewport.x - 0.5f, bossViewport.y - 0.5f);
        if (bossViewport.z < 0f) screen = -screen;
        if (screen.sqrMagnitude < 0.001f) screen = Vector2.down;
        screen.Normalize();
        Vector2 edge = ProjectToSafeEdge(screen);
        // The label is shifted 68 units along the perpendicular in the negative sense. The
        // party-command indicator shifts by +68, so two labels pointing the same way start on
        // opposite sides. The clamp then keeps the anchor 142 units from the left and right sides,
        // 82 from the bottom and 122 from the top.
        Vector2 lateral = new Vector2(-screen.y, screen.x);
        edge -= lateral * 68f;
        Vector2 half = safeRoot.rect.size * 0.5f;
        edge.x = Mathf.Clamp(edge.x, -half.x + 142f, half.x - 142f);
        edge.y = Mathf.Clamp(edge.y, -half.y + 82f, half.y - 122f);
        HeroRoleDefinition role = HeroRoleCatalog.Get(targetRole);
        bossTargetIndicator.Root.gameObject.SetActive(true);
        bossTargetIndicator.Accent.color = role.AccentColor;
        Text text = bossTargetIndicator.Label;
        // Two wordings, one for when the local player is the target and one for when a teammate
        // is. Both carry a direction tag, the role name and an instruction to dodge out of range.
        text.text = targetLocal
            ? $"[{ScreenDirectionKorean(screen)}] 나를 노림\n{CombatHudText.RoleName(targetRole)} · 보스 표적\n범위 밖으로 회피"
            : $"[{ScreenDirectionKorean(screen)}] 보스 표적\n{CombatHudText.RoleName(targetRole)} · 동료 위치 확인\n범위 밖으로 회피";
        text.font = AscentUiFonts.Emphasis;
        text.lineSpacing = 1.05f;
        // Mobile uses a fixed size of 20. Elsewhere the size is 14 divided by the canvas scale,
        // rounded up and clamped to 18..28. For example, scale 0.5 gives 28 and scale 1.0 gives
        // 14, which is raised to 18.
        text.fontSize = Application.isMobilePlatform
            ? 20 : Mathf.Clamp(Mathf.CeilToInt(14f / EncounterCanvasScale), 18, 28);
        // Width is the preferred text width plus 24 of padding, at least 292 and at most the
        // smaller of 500 and the safe width minus 32. Height is at least 64. The size must be set
        // before PlaceEdgeGuidance, which reads sizeDelta.
        float width = Mathf.Clamp(
            Mathf.Ceil(text.preferredWidth) + 24f,
            292f,
            Mathf.Min(500f, safeRoot.rect.width - 32f));
        bossTargetIndicator.Root.SetSizeWithCurrentAnchors(
            RectTransform.Axis.Horizontal,
            width);
        bossTargetIndicator.Root.SetSizeWithCurrentAnchors(
            RectTransform.Axis.Vertical,
            Mathf.Max(64f, Mathf.Ceil(text.preferredHeight) + 24f));
        // Pulse amplitude follows the motion setting: 5.5% for Full, 1.6% for Reduced, and no
        // pulse otherwise. Unscaled time keeps the pulse running while the time scale is zero.
        float pulse = AccessibilitySettings.MotionLevel switch
        {
            MotionFeedbackLevel.Full => 0.055f,
            MotionFeedbackLevel.Reduced => 0.016f,
            _ => 0f
        };
        bossTargetIndicator.Root.localScale = Vector3.one *
            (1f + Mathf.Sin(Time.unscaledTime * 8.5f) * pulse);
        // Placement reserves the indicator's rectangle in edgeGuidanceOccupied, so guidance placed
        // later in the same pass avoids it. The collision result is discarded here.
        bossTargetIndicator.Root.anchoredPosition = PlaceEdgeGuidance(
            bossTargetIndicator.Root,
            edge,
            screen,
            out _);
        // Counts each transition into the shown off-screen state once, not once per frame.
        if (!bossTargetWasOffscreen)
        {
            bossTargetWasOffscreen = true;
            BossTargetOffscreenPresentations++;
        }
    }
    /// <summary>
    /// Shows the party-command pointer on the screen edge when the command position is outside the
    /// combat viewport, using the same direction math as the boss indicator but shifted +68 along
    /// the perpendicular.
    /// </summary>
    private void PresentPartyCommandIndicator(Vector3 viewport, Vector3 position)
    {
        if (IsInsideCombatViewport(viewport))
        {
            partyCommandIndicator.Root.gameObject.SetActive(false);
            return;
        }
        Vector2 dir = new(viewport.x - 0.5f, viewport.y - 0.5f);
        if (viewport.z < 0f) dir = -dir;
        if (dir.sqrMagnitude < .001f)
            dir = Vector2.down;
        dir.Normalize();
        Vector2 edge = ProjectToSafeEdge(dir);
        Vector2 lateral = new(-dir.y, dir.x);
        edge += lateral * 68f;
        Vector2 half = safeRoot.rect.size * .5f;
        edge.x = Mathf.Clamp(edge.x, -half.x + 142f, half.x - 142f);
        edge.y = Mathf.Clamp(edge.y, -half.y + 82f, half.y - 122f);
        partyCommandIndicator.Root.gameObject.SetActive(true);
        // Distance is in world units from the player to the command position. The label rounds it
        // to whole metres and shows the remaining time to one decimal.
        float distance = Vector3.Distance(
            game.Player.transform.position, position);
        string label = CombatHudText.PartyCommand(
            game.PartyCommandKind,
            game.PartyCommandLabel.StartsWith("REVIVE"));
        Text text = partyCommandIndicator.Label;
        text.text = $"[{ScreenDirectionKorean(dir)}] {label} · " +
            $"{CombatHudText.RoleName(game.PartyCommandIssuerRole)}\n" +
            $"거리 {distance:0}m · 남은 {game.PartyCommandRemaining:0.0}초";
        text.font = AscentUiFonts.Emphasis;
        text.lineSpacing = 1.05f;
        // Mobile uses a fixed size of 18. Elsewhere the same 14-over-scale rule clamped to 18..28
        // applies. The minimum width is 268 and the minimum height is 60.
        text.fontSize = Application.isMobilePlatform
            ? 18
            : Mathf.Clamp(Mathf.CeilToInt(14f / EncounterCanvasScale), 18, 28);
        partyCommandIndicator.Root.SetSizeWithCurrentAnchors(
            RectTransform.Axis.Horizontal,
            Mathf.Clamp(Mathf.Ceil(text.preferredWidth) + 24f,
                268f,
                Mathf.Min(500f, safeRoot.rect.width - 32f)));
        partyCommandIndicator.Root.SetSizeWithCurrentAnchors(
            RectTransform.Axis.Vertical,
            Mathf.Max(60f, Mathf.Ceil(text.preferredHeight) + 24f));
        partyCommandIndicator.Accent.color =
            AccessibilitySettings.SemanticColor(
                game.PartyCommandLabel.StartsWith("REVIVE")
                    ? SemanticColorPurpose.Rescue
                    : AccessibilitySettings.PurposeForPartyCommand(
                        game.PartyCommandKind));
        // Smaller pulse than the boss indicator: 4% for Full and 1.2% for Reduced, at a slower
        // rate of 7.
        float pulse = AccessibilitySettings.MotionLevel switch
        {
            MotionFeedbackLevel.Full => .04f,
            MotionFeedbackLevel.Reduced => .012f,
            _ => 0f
        };
        partyCommandIndicator.Root.localScale = Vector3.one *
            (1f + Mathf.Sin(Time.unscaledTime * 7f) * pulse);
        // On desktop a bottom clearance of 28 divided by the canvas scale is requested. On mobile
        // 0 is passed, but PlaceEdgeGuidance still applies its own 28-unit mobile floor.
        partyCommandIndicator.Root.anchoredPosition =
            PlaceEdgeGuidance(
                partyCommandIndicator.Root,
                edge,
                dir,
                out _,
                Application.isMobilePlatform ? 0f : 28f / EncounterCanvasScale);
        // Counts each distinct presentation sequence once, however many frames it stays
        // off-screen.
        if (lastOffscreenPartyCommandSequence !=
            game.PartyCommandPresentationSequence)
        {
            lastOffscreenPartyCommandSequence =
                game.PartyCommandPresentationSequence;
            PartyCommandOffscreenPresentations++;
        }
    }
    /// <summary>
    /// Returns false unless there is a game, a player, a safe root and a live, non-None command. It
    /// then forces the viewport point (-0.2, 0.5, 1), which is left of the screen and in front of
    /// the camera, so the off-screen path must run, and reports whether the indicator ended up
    /// active.
    /// </summary>
    public bool DevelopmentProjectPartyCommandOffscreen()
    {
        if (game == null || game.Player == null || safeRoot == null ||
            game.PartyCommandRemaining <= 0f ||
            game.PartyCommandKind == NetworkPartyCommandKind.None) return false;
        partyCommandIndicator ??= CreatePartyCommandIndicator();
        PresentPartyCommandIndicator(
            new Vector3(-0.2f, 0.5f, 1f), game.PartyCommandPosition);
        return partyCommandIndicator.Root.gameObject.activeSelf;
    }
    /// <summary>
    /// Counts changes of the presentation sequence, not calls.
    /// </summary>
    private void ObservePartyCommand()
    {
        if (game.PartyCommandPresentationSequence ==
            lastPartyCommandPresentationSequence) return;
        lastPartyCommandPresentationSequence =
            game.PartyCommandPresentationSequence;
        PartyCommandIndicatorUpdates++;
    }
    /// <summary>
    /// Inside means in front of the camera (z &gt; 0) and within 5%..95% horizontally and 8%..92%
    /// vertically. Anything else gets edge guidance.
    /// </summary>
    private static bool IsInsideCombatViewport(Vector3 viewport) =>
        viewport.z > 0f &&
        viewport.x >= .05f && viewport.x <= .95f &&
        viewport.y >= .08f && viewport.y <= .92f;
    /// <summary>
    /// Casts a ray from the centre along the direction and returns where it first meets an inner
    /// rectangle: x within half.x - 132 on each side, y from -half.y + 76 up to half.y - 112. For
    /// each axis the bound divided by the component gives the ray length, and the smaller length
    /// wins. For example, a half size of (960, 540) with direction (0.6, 0.8) gives tx = 828 / 0.6
    /// = 1380 and ty = 428 / 0.8 = 535, so the result is (321, 428). A near-zero component uses
    /// MaxValue so that axis never wins.
    /// </summary>
    private Vector2 ProjectToSafeEdge(Vector2 direction)
    {
        Vector2 half = safeRoot.rect.size * 0.5f;
        const float inset = 36f;
        float left = -half.x + 96f + inset;
        float right = half.x - 96f - inset;
        float bottom = -half.y + 76f;
        float top = half.y - 112f;
        float tx = Mathf.Abs(direction.x) < .001f ? float.MaxValue :
            (direction.x > 0f ? right : left) / direction.x;
        float ty = Mathf.Abs(direction.y) < .001f ? float.MaxValue :
            (direction.y > 0f ? top : bottom) / direction.y;
        return direction * Mathf.Min(tx, ty);
    }
    /// <summary>
    /// Must run before the PlaceEdgeGuidance calls of a pass, because those only append to
    /// edgeGuidanceOccupied. The refresh callbacks run first so the notices have their current
    /// rectangles when they are reserved. Counters and the collision-free flags reset here.
    /// </summary>
    private void BeginEdgeGuidanceLayout()
    {
        refreshConnectionNoticeLayout?.Invoke();
        refreshRecoveryNoticeLayout?.Invoke();
        edgeGuidanceOccupied.Clear();
        EdgeGuidanceLayoutActiveCount = 0;
        EdgeGuidanceOverlapResolutions = 0;
        EdgeGuidanceResidualOverlaps = 0;
        BossRuneAdaptLayoutCollisionFree = false;
        BossRecoveryResumeLayoutCollisionFree = false;
        // Each fixed panel is reserved with the default 8-unit padding. Inactive or null panels
        // are skipped by TryHudRect.
        ReserveHud(bossPanel);
        ReserveHud(objectivePanel);
        ReserveHud(announcement.rectTransform);
        ReserveHud(audioSubtitle?.rectTransform);
        ReserveHud(killConfirmation.rectTransform);
        ReserveHud(bossPhaseBanner);
        ReserveHud(bossPrismSweepSafetyLostPanel);
        foreach (RectTransform background in companionLabelBackgrounds)
            ReserveHud(background);
        foreach (RectTransform hud in edgeGuidanceHud)
            ReserveHud(hud);
    }
    /// <summary>
    /// Null and duplicate registrations are ignored. A registered HUD is reserved in every layout
    /// pass and counted by the overlap diagnostics.
    /// </summary>
    public void RegisterEdgeGuidanceHud(RectTransform hud)
    {
        if (hud != null && !edgeGuidanceHud.Contains(hud))
            edgeGuidanceHud.Add(hud);
    }
    public void RegisterPartyHud(RectTransform hud)
    {
        partyHud = hud;
        RegisterEdgeGuidanceHud(hud);
    }
    /// <summary>
    /// Stores the revive-direction HUD and its direction callback without adding the HUD to
    /// edgeGuidanceHud, so layout passes do not reserve it. DevelopmentCountEdgeHudOverlaps still
    /// checks it.
    /// </summary>
    public void RegisterReviveDirectionHud(
        RectTransform hud,
        Func<Vector2> direction)
    {
        reviveDirectionHud = hud;
        reviveDirection = direction;
    }
    /// <summary>
    /// The notice is reserved like other registered HUD, and its layout callback runs at the start
    /// of each layout pass.
    /// </summary>
    public void RegisterConnectionNoticeHud(
        RectTransform hud,
        Action refreshLayout)
    {
        RegisterEdgeGuidanceHud(hud);
        refreshConnectionNoticeLayout = refreshLayout;
    }
    public void RegisterRecoveryNoticeHud(
        RectTransform hud,
        Action refreshLayout)
    {
        RegisterEdgeGuidanceHud(hud);
        refreshRecoveryNoticeLayout = refreshLayout;
    }
    /// <summary>
    /// Starts the notice at (-28, -190) and then, for up to 4 passes, pushes it below any active
    /// panel it overlaps. A pass that moves nothing ends the loop early. The announcement is only
    /// avoided while a boss attack warning is active.
    /// </summary>
    public void PlaceRecoveryNoticeBelowEncounter(RectTransform notice)
    {
        if (notice == null || !notice.gameObject.activeInHierarchy) return;
        notice.anchoredPosition = new Vector2(-28f, -190f);
        for (int pass = 0; pass < 4; pass++)
        {
            bool moved = false;
            PushBelow(combatStatusHud);
            PushBelow(bossPanel);
            PushBelow(objectivePanel);
            if (BossAttackWarningActive) PushBelow(announcement.rectTransform);
            if (!moved) break;
            // Moves the notice down so that its top sits 16 units under the panel's bottom. For
            // example, with a panel yMin of 100 and a notice yMax of 120, it moves down 36,
            // leaving the notice top at 84. If that pushes the notice past the bottom of the safe
            // area, it is lifted back so its bottom sits 16 above that edge. Because that can
            // overlap again, the passes are capped.
            void PushBelow(RectTransform hud)
            {
                if (hud == null || ReferenceEquals(hud, notice) ||
                    !hud.gameObject.activeInHierarchy ||
                    !TryHudRect(hud, out Rect source, 0f) ||
                    !TryHudRect(notice, out Rect recovery, 0f) ||
                    !source.Overlaps(recovery,
                        allowInverse: false)) return;
                notice.anchoredPosition -= new Vector2(
                    0f,
                    recovery.yMax + 16f - source.yMin);
                moved = true;
                if (!TryHudRect(notice, out Rect shifted, 0f) ||
                    shifted.yMin >= safeRoot.rect.yMin) return;
                notice.anchoredPosition += new Vector2(
                    0f,
                    safeRoot.rect.yMin + 16f - shifted.yMin);
            }
        }
    }
    /// <summary>
    /// Builds the axis-aligned bounds of the HUD's four world corners in safeRoot local space,
    /// which also covers rotated or scaled HUD, and grows them by the padding on every side.
    /// Returns false for null or inactive HUD, leaving rect at its default.
    /// </summary>
    private bool TryHudRect(
        RectTransform hud,
        out Rect rect,
        float padding = 8f)
    {
        rect = default;
        if (hud == null || !hud.gameObject.activeInHierarchy) return false;
        // Counts corner reads only while one of the snapshot traces or the development origin
        // fixture is on.
        if (companionFixedHudSnapshotTrace || companionTargetSnapshotTrace ||
            developmentOriginSnapshotFixture) companionFixedHudCornerReads++;
        hud.GetWorldCorners(hudCorners);
        Vector2 min = new Vector2(float.MaxValue, float.MaxValue);
        Vector2 max = new Vector2(float.MinValue, float.MinValue);
        foreach (Vector3 world in hudCorners)
        {
            Vector2 local = safeRoot.InverseTransformPoint(world);
            min = Vector2.Min(min, local);
            max = Vector2.Max(max, local);
        }
        rect = Rect.MinMaxRect(min.x - padding, min.y - padding,
            max.x + padding, max.y + padding);
        return true;
    }
    /// <summary>
    /// Reserved rectangles carry the default 8-unit padding, so guidance keeps at least that gap
    /// from the panels.
    /// </summary>
    private void ReserveHud(RectTransform hud)
    {
        if (TryHudRect(hud, out Rect rect)) edgeGuidanceOccupied.Add(rect);
    }
    /// <summary>
    /// Sums, over every guidance root that exists and is active, how many reserved-type panels it
    /// overlaps. Guidance indicators are not compared with one another.
    /// </summary>
    public int DevelopmentCountEdgeHudOverlaps()
    {
        int count = 0;
        foreach (DangerIndicator lane in bossRuneLaneIndicators)
            count += CountHudOverlaps(lane.Root);
        count += CountHudOverlaps(reviveDirectionHud);
        foreach (DangerIndicator indicator in dangerIndicators)
            count += CountHudOverlaps(indicator.Root);
        if (bossTargetIndicator != null)
            count += CountHudOverlaps(bossTargetIndicator.Root);
        if (bossRuneAdaptIndicator != null)
            count += CountHudOverlaps(bossRuneAdaptIndicator.Root);
        if (bossRecoveryResumeIndicator != null)
            count += CountHudOverlaps(bossRecoveryResumeIndicator.Root);
        if (partyCommandIndicator != null)
            count += CountHudOverlaps(partyCommandIndicator.Root);
        return count;
    }
    /// <summary>
    /// Uses unpadded bounds relative to safeRoot from CalculateRelativeRectTransformBounds, which
    /// include child rectangles. Each overlapping panel adds one. The root itself is skipped in
    /// case it is also registered HUD.
    /// </summary>
    private int CountHudOverlaps(RectTransform root)
    {
        if (root == null || !root.gameObject.activeInHierarchy) return 0;
        Bounds bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(safeRoot, root);
        Rect rect = Rect.MinMaxRect(bounds.min.x, bounds.min.y, bounds.max.x, bounds.max.y);
        int count = 0;
        void CountRect(RectTransform area)
        {
            if (area == null || ReferenceEquals(area, root) || !area.gameObject.activeInHierarchy) return;
            Bounds areaBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(safeRoot, area);
            if (rect.Overlaps(Rect.MinMaxRect(areaBounds.min.x, areaBounds.min.y, areaBounds.max.x, areaBounds.max.y), allowInverse: false)) count++;
        }
        CountRect(bossPanel);
        CountRect(objectivePanel);
        CountRect(announcement.rectTransform);
        CountRect(audioSubtitle?.rectTransform);
        CountRect(bossPhaseBanner);
        CountRect(bossPrismSweepSafetyLostPanel);
        CountRect(killConfirmation.rectTransform);
        foreach (RectTransform background in companionLabelBackgrounds) CountRect(background);
        foreach (RectTransform hud in edgeGuidanceHud) CountRect(hud);
        return count;
    }
    /// <summary>
    /// Chooses an anchored position near the desired point that avoids the rectangles in
    /// edgeGuidanceOccupied. A clear, still-valid preferred position wins first. Otherwise up to 21
    /// candidates spread along the edge and stepped inward are tried, stopping at the first clear
    /// one. Failing that, the nearest clear slot on the perimeter of the allowed area is used. The
    /// chosen rectangle is always reserved, even if it overlaps.
    /// </summary>
    private Vector2 PlaceEdgeGuidance(
        RectTransform root,
        Vector2 desired,
        Vector2 direction,
        out bool collisionFree,
        float bottomClearance = 0f,
        Vector2? preferred = null)
    {
        float leaderScale = 1.06f;
        // The footprint is the size scaled by 1.06 plus 16 on each axis. For example, 300x64
        // becomes 334x83.84. Min and max bound the centre so the footprint stays 8 units inside
        // the safe area, with larger mobile margins of 28 at the bottom and 26 at the top, and a
        // bottom clearance if the caller asks for more.
        Vector2 size = root.sizeDelta * leaderScale + new Vector2(16f, 16f);
        Vector2 halfSize = size * 0.5f;
        Vector2 half = safeRoot.rect.size * 0.5f;
        Vector2 min = new Vector2(-half.x + halfSize.x + 8f, -half.y + halfSize.y +
            Mathf.Max(bottomClearance,
                Application.isMobilePlatform ? 28f : 8f));
        Vector2 max = new Vector2(half.x - halfSize.x - 8f, half.y - halfSize.y -
            (Application.isMobilePlatform ? 26f : 8f));
        // Tracing only applies to roots named "Offscreen Danger" while warningPlacementTrace is
        // on. The overlap count of the current position is computed only for the log.
        bool trace = warningPlacementTrace && root.name == "Offscreen Danger";
        Vector2 current = root.anchoredPosition;
        int currentOverlaps = 0;
        Rect currentRect = new(current - halfSize, size);
        if (trace)
            foreach (Rect occupied in edgeGuidanceOccupied)
                if (currentRect.Overlaps(occupied, allowInverse: false))
                    currentOverlaps++;
        string traceLane = "local";
        int traceLayer = -1;
        int traceOffset = 0;
        Vector2 tangent = new Vector2(-direction.y, direction.x);
        if (tangent.sqrMagnitude < .001f) tangent = Vector2.up;
        tangent.Normalize();
        // Spacing is the footprint's extent along the tangent plus 12, at least 68. For a
        // rightward direction the tangent is (0, 1), so a 334x83.84 footprint gives 95.84.
        float spacing = Mathf.Max(68f,
            Vector2.Dot(new Vector2(Mathf.Abs(tangent.x), Mathf.Abs(tangent.y)), size) + 12f);
        Vector2 best = Clamp(desired, min, max);
        int bestOverlaps = int.MaxValue;
        Vector2 retained = preferred.HasValue
            ? Clamp(preferred.Value, min, max)
            : Vector2.zero;
        if (preferred.HasValue &&
            WarningPlacementClear(retained, min, max, size, edgeGuidanceOccupied))
        {
            best = retained;
            bestOverlaps = 0;
            traceLane = "retained";
        }
        // Layers step toward the centre by half the height plus 18 each time. Offsets produce
        // lateral steps of 0, 1, -1, 2, -2, 3 and -3 spacings. A strict less-than keeps the
        // earliest candidate among ties. Setting layer to 3 exits both loops once a clear spot is
        // found.
        for (int layer = 0; bestOverlaps > 0 && layer < 3; layer++)
        {
            for (int offset = 0; offset < 7; offset++)
            {
                int lateral = offset == 0
                    ? 0
                    : (offset + 1) / 2 * (offset % 2 == 1 ? 1 : -1);
                Vector2 candidate = desired + tangent * (spacing * lateral) -
                    direction * (layer * (halfSize.y + 18f));
                candidate = Clamp(candidate, min, max);
                Rect rect = new(candidate - halfSize, size);
                int overlaps = 0;
                foreach (Rect occupied in edgeGuidanceOccupied)
                    if (rect.Overlaps(occupied, allowInverse: false)) overlaps++;
                if (overlaps < bestOverlaps)
                {
                    bestOverlaps = overlaps;
                    best = candidate;
                    traceLayer = layer;
                    traceOffset = lateral;
                }
                if (overlaps == 0)
                {
                    layer = 3;
                    break;
                }
            }
        }
        // Fallback that walks slots every 64 units along all four sides of the min/max box. The
        // Min with max keeps the far corner in the walk. It takes the clear slot closest to the
        // desired point. If none is clear, the fewest-overlap candidate from the search stands.
        if (bestOverlaps > 0)
        {
            float nearest = float.MaxValue;
            for (float y = min.y; y <= max.y + 64f; y += 64f)
            {
                ConsiderSafeSlot(new Vector2(min.x, Mathf.Min(y, max.y)));
                ConsiderSafeSlot(new Vector2(max.x, Mathf.Min(y, max.y)));
            }
            for (float x = min.x; x <= max.x + 64f; x += 64f)
            {
                ConsiderSafeSlot(new Vector2(Mathf.Min(x, max.x), min.y));
                ConsiderSafeSlot(new Vector2(Mathf.Min(x, max.x), max.y));
            }
            void ConsiderSafeSlot(Vector2 slot)
            {
                Rect slotRect = new(slot - halfSize, size);
                foreach (Rect occupied in edgeGuidanceOccupied)
                    if (slotRect.Overlaps(occupied, allowInverse: false)) return;
                float distance = (slot - desired).sqrMagnitude;
                if (distance >= nearest) return;
                nearest = distance;
                best = slot;
                bestOverlaps = 0;
                traceLane = "edge";
            }
        }
        // Logs how far the desired point moved since the last trace of this root and how far the
        // chosen point is from the current position, then stores the desired point for next time.
        if (trace)
        {
            float desiredDelta = warningPlacementTraceDesired.TryGetValue(
                root,
                out Vector2 previousDesired)
                ? Vector2.Distance(desired, previousDesired)
                : 0f;
            warningPlacementTraceDesired[root] = desired;
            Debug.Log($"[WarningPlacementTrace] frame={Time.frameCount} source={root.GetInstanceID()} " +
                $"lane={traceLane} layer={traceLayer} offset={traceOffset} desired={desired:F3} " +
                $"desiredDelta={desiredDelta:F3} previous={current:F3} previousFramed={Clamp(current, min, max) == current} " +
                $"previousOverlaps={currentOverlaps} preferredRequested={preferred.HasValue} " +
                $"preferred={retained:F3} chosen={best:F3} " +
                $"delta={Vector2.Distance(current, best):F3} occupied={edgeGuidanceOccupied.Count} " +
                $"chosenOverlaps={bestOverlaps} diagnosticsOnly=True performanceBenchmark=False");
        }
        Rect chosenRect = new Rect(best - halfSize, size);
        // Any overlap left over adds to the residual counter. A move of more than 1 unit away from
        // the clamped desired point counts as one resolution.
        collisionFree = bestOverlaps == 0;
        if (!collisionFree) EdgeGuidanceResidualOverlaps += bestOverlaps;
        if ((best - Clamp(desired, min, max)).sqrMagnitude > 1f)
            EdgeGuidanceOverlapResolutions++;
        edgeGuidanceOccupied.Add(chosenRect);
        EdgeGuidanceLayoutActiveCount++;
        EdgeGuidancePeakVisible = Mathf.Max(
            EdgeGuidancePeakVisible,
            EdgeGuidanceLayoutActiveCount);
        return best;
    }
    private static Vector2 Clamp(Vector2 value, Vector2 min, Vector2 max) =>
        new(Mathf.Clamp(value.x, min.x, max.x), Mathf.Clamp(value.y, min.y, max.y));
    /// <summary>
    /// Rejects points outside the min/max box, then any footprint overlapping an occupied
    /// rectangle. Overlaps treats touching edges as not overlapping.
    /// </summary>
    private static bool WarningPlacementClear(
        Vector2 candidate,
        Vector2 min,
        Vector2 max,
        Vector2 size,
        List<Rect> occupied)
    {
        if (candidate.x < min.x || candidate.x > max.x ||
            candidate.y < min.y || candidate.y > max.y) return false;
        Rect rect = new(candidate - size * 0.5f, size);
        foreach (Rect area in occupied)
            if (rect.Overlaps(area, allowInverse: false)) return false;
        return true;
    }
    /// <summary>
    /// Hidden when the indicator was never created or is inactive in the hierarchy.
    /// </summary>
    public bool DevelopmentPartyCommandHidden =>
        partyCommandIndicator == null ||
        !partyCommandIndicator.Root.gameObject.activeInHierarchy;
    /// <summary>
    /// The check passes only if the label has the expected command and role pair plus the distance
    /// and remaining-time parts, uses the emphasis font, and has an effective size of at least 13.9
    /// (for example, 18 at scale 0.8 gives 14.4). The text must also fit its rectangle within 1
    /// unit and every character must be available in the font. The padded rectangle must lie inside
    /// the safe area, overlap no HUD and no rune lane, and on desktop clear the bottom by 24 over
    /// the scale. The accent must match the semantic color.
    /// </summary>
    public bool DevelopmentPartyCommandKoreanReady(
        HeroRoleId role,
        NetworkPartyCommandKind kind,
        bool revive)
    {
        if (DevelopmentPartyCommandHidden) return false;
        Text text = partyCommandIndicator.Label;
        bool filled = text.text.Contains(
            CombatHudText.PartyCommand(kind, revive) + " · " +
            CombatHudText.RoleName(role)) &&
            text.text.Contains("거리 ") &&
            text.text.Contains("남은 ") &&
            text.font == AscentUiFonts.Emphasis &&
            text.fontSize * EncounterCanvasScale >= 13.9f &&
            text.preferredWidth <= text.rectTransform.rect.width + 1f &&
            text.preferredHeight <= text.rectTransform.rect.height + 1f;
        // Glyphs are requested at the label's size and style before each character except newline
        // is checked with HasCharacter.
        text.font.RequestCharactersInTexture(
            text.text,
            text.fontSize,
            text.fontStyle);
        foreach (char character in text.text)
            if (character != '\n' && !text.font.HasCharacter(character))
                filled = false;
        if (!TryHudRect(partyCommandIndicator.Root, out Rect rect)) return false;
        filled &= safeRoot.rect.Contains(rect.min) &&
            safeRoot.rect.Contains(rect.max) &&
            CountHudOverlaps(partyCommandIndicator.Root) == 0;
        if (!Application.isMobilePlatform)
            filled &= rect.yMin >= safeRoot.rect.yMin + 24f / EncounterCanvasScale;
        foreach (DangerIndicator lane in bossRuneLaneIndicators)
        {
            if (TryHudRect(lane.Root, out Rect other) && rect.Overlaps(other))
                filled = false;
        }
        SemanticColorPurpose purpose = revive
            ? SemanticColorPurpose.Rescue
            : AccessibilitySettings.PurposeForPartyCommand(kind);
        return filled &&
            partyCommandIndicator.Accent.color ==
            AccessibilitySettings.SemanticColor(purpose);
    }
    /// <summary>
    /// Forwards with false and an empty stage. The locale variant below forwards true and its
    /// stage.
    /// </summary>
    public bool DevelopmentRuneLaneKoreanReady(
        int expectedTargets,
        int expectedPressure) =>
        DevelopmentRuneLaneReadoutReady(
            expectedTargets,
            expectedPressure,
            false,
            string.Empty);
    public bool DevelopmentRuneLaneLocaleReady(
        int expectedTargets,
        int expectedPressure,
        string stage) =>
        DevelopmentRuneLaneReadoutReady(
            expectedTargets,
            expectedPressure,
            true,
            stage);
    /// <summary>
    /// Expects 4 rune lanes from boss phase 3 onward and none before, and requires both the cached
    /// lane count and the active guidance count to match. Each lane must also be linked to its boss
    /// action, have a visible indicator, and show localized text whose mesh matches both the
    /// canonical and the rendered text, with every rendered character visible. All lanes are
    /// checked and logged even after one fails.
    /// </summary>
    public bool DevelopmentRuneLaneActorReadoutReady(
        EnemyAgent boss,
        string stage)
    {
        int expected = boss.BossPhase >= 3 ? 4 : 0;
        bool ready = BossRuneLaneGuidanceActiveCount == expected &&
            bossRuneLanes.Count == expected;
        for (int i = 0; i < bossRuneLanes.Count; i++)
        {
            BossRuneLaneSnapshot lane = bossRuneLanes[i];
            bool owner = boss.DevelopmentBossRuneLaneOwnerReady(
                lane,
                out int actorId,
                out int planIndex);
            Text text = bossRuneLaneIndicators[i].Label;
            // A label that is not LocalizedUiText makes the canonical check fail. The log then
            // prints empty mesh and rendered fields.
            LocalizedUiText localized = text as LocalizedUiText;
            bool visible = bossRuneLaneIndicators[i].Root
                .gameObject.activeInHierarchy;
            bool canonical = localized != null &&
                localized.DevelopmentMeshCanonical == text.text &&
                localized.DevelopmentMeshRendered == localized.RenderedText &&
                text.cachedTextGenerator.characterCountVisible ==
                    localized.RenderedText.Length;
            ready &= owner && visible && canonical;
            Debug.Log(
                $"[RuneLaneActorReadout] stage={stage} frame={Time.frameCount} " +
                $"meshFrame={localized?.DevelopmentMeshFrame} " +
                $"slot={i} marker={lane.DevelopmentMarkerId} " +
                $"boss={boss.GetInstanceID()} planIndex={planIndex} " +
                $"actor={actorId} localActor={game.Player.transform.GetInstanceID()} " +
                $"kind={lane.Kind} role={lane.Role} origin={lane.Origin:F6} " +
                $"direction={lane.Direction:F6} " +
                $"actionSequence={boss.DevelopmentBossActionSequence} " +
                $"windup={boss.DevelopmentBossActionWindup:R} " +
                $"linked={owner} visible={visible} " +
                $"mesh={canonical} " +
                $"rendered=[{localized?.RenderedText.Replace("\n", " / ")}] " +
                "readOnly=True");
        }
        Debug.Log(
            $"[RuneLaneActorSummary] stage={stage} frame={Time.frameCount} " +
            $"phase={boss.BossPhase} expected={expected} " +
            $"cached={bossRuneLanes.Count} visible={BossRuneLaneGuidanceActiveCount} " +
            $"ready={ready} readOnly=True");
        return ready;
    }
}
