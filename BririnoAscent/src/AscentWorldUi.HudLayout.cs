/*
 * Runs the per-frame HUD pass after every Update has run. It first decides whether the overlay may
 * show at all. When a menu, transition, intro, upgrade choice, run end, pause or locked recovery
 * input blocks it, the pass hides the standalone indicators and cancels the prism-sweep marker.
 * Development preview flags then take over the frame with a single presenter. Otherwise it records
 * camera and canvas diagnostics and updates boss guidance and announcements; during a boss
 * cinematic or warden arrival it calls SuppressCombatHudForFinisher instead of the combat layout.
 * The normal path lays out panel text, then world-anchored labels and subtitles, then edge
 * guidance, which starts with BeginEdgeGuidanceLayout before any indicator is placed.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Bririno.Ascent
{
public sealed partial class AscentWorldUi : MonoBehaviour
{
    /// <summary>
    /// LateUpdate runs after every Update in the frame, so the game state read here already
    /// includes that frame's changes.
    /// </summary>
    private void LateUpdate()
    {
        // Without a game or a player there is nothing to present, and the overlay's active state
        // is left as it was.
        if (game == null || game.Player == null)
            return;
        // Relic vote input is read before the visibility test, so it is processed even while the
        // overlay is hidden.
        HandleSpecialistRelicVoteInput();

        // Every listed state must be false. The `!= true` comparison treats a missing launcher
        // (Active null) the same as unlocked input.
        bool overlayVisible = !game.ChoosingHero && !game.ChoosingRoute && !game.IsRoomTransitioning &&
            !game.IsHeroIntroPlaying && !game.Player.ShowUpgradeChoices && !game.IsRunOver && !game.IsRunComplete && !game.IsPaused &&
            NetworkSessionLauncher.Active?.IsRecoveryInputLocked != true;
        // Party command observation also runs regardless of overlay visibility.
        ObservePartyCommand();
        overlayRoot.gameObject.SetActive(overlayVisible);

        if (!overlayVisible)
        {
            // Clearing the deadline to zero ends any timed safe-route hint while the overlay is
            // hidden.
            sweepSafeRouteHintVisibleUntil = 0f;
            // These indicators may not exist, so each is null-checked before it is hidden.
            if (partyCommandIndicator != null)
                partyCommandIndicator.Root.gameObject.SetActive(false);
            if (bossTargetIndicator != null)
                bossTargetIndicator.Root.gameObject.SetActive(false);
            if (bossRuneAdaptIndicator != null)
                bossRuneAdaptIndicator.Root.gameObject.SetActive(false);
            if (bossRecoveryResumeIndicator != null)
                bossRecoveryResumeIndicator.Root.gameObject.SetActive(false);
            DismissBossPrismSweepSafetyLostHud();
            bossPrismSweepWorldMarker?.Cancel();
            return;
        }
        // The preview flags are checked in this order, and the first one set takes the whole
        // frame; nothing below runs.
        if (developmentBossHeadingPreview)
        {
            PresentDevelopmentBossHeadings();
            return;
        }
        if (developmentBossOutcomePreview)
        {
            PresentDevelopmentBossOutcome();
            return;
        }
        if (developmentSpecialistPreview)
        {
            PresentDevelopmentSpecialistNotice();
            return;
        }
        if (developmentPartyCommandNoticePreview)
        {
            PresentDevelopmentPartyCommandNotice();
            return;
        }

        // Camera.main can be null. The development projection snapshot then keeps its previous
        // values.
        Camera activeCamera = Camera.main;
        if (activeCamera != null)
        {
            DevelopmentProjectionCameraPosition = activeCamera.transform.position;
            DevelopmentProjectionCameraFrame = Time.frameCount;
            DevelopmentProjectionCameraRotation = activeCamera.transform.rotation;
            DevelopmentProjectionCameraFov = activeCamera.fieldOfView;
        }

        // With the trace on, this captures the screen size, the safe-area rect and the owning
        // canvas metrics for this frame.
        if (warningResizeTrace)
        {
            Canvas canvas = safeRoot.GetComponentInParent<Canvas>();
            warningLayoutFrame = Time.frameCount;
            warningLayoutScreen = new Vector2Int(Screen.width, Screen.height);
            warningLayoutSafe = safeRoot.rect;
            warningLayoutScale = canvas.scaleFactor;
            warningLayoutPixelRect = canvas.pixelRect;
            warningLayoutDisplay = canvas.renderingDisplaySize;
        }

        // Prism-sweep world guidance updates only outside cinematics and warden arrival.
        // Announcements keep updating during both unless a clean capture is requested.
        if (!game.IsBossCinematicPlaying && !game.IsRiftWardenArrivalActive)
            UpdateBossPrismSweepWorldGuidance();
        if (!developmentCleanCapture)
            UpdateAnnouncement();
        // Both cinematic states hide the combat HUD and skip all remaining layout for the frame.
        if (game.IsBossCinematicPlaying)
        {
            SuppressCombatHudForFinisher();
            return;
        }
        if (game.IsRiftWardenArrivalActive)
        {
            SuppressCombatHudForFinisher();
            return;
        }
        // UpdateBossHud runs before the objective panel decision, which also reads
        // BossCombatHudActive.
        UpdateBossHud();
        objectivePanel.gameObject.SetActive(!developmentCleanCapture && ShouldPresentObjective(
            game.ObjectiveType, game.ObjectiveStatus, BossCombatHudActive));
        UpdateBossPhaseBanner();
        UpdateObjectiveHud();
        // Panel font sizes and heights are set before LayoutEncounterHud and the connection notice
        // refresh run.
        LayoutEncounterText();
        LayoutEncounterHud();
        refreshConnectionNoticeLayout?.Invoke();
        if (!developmentCleanCapture)
            UpdateKillConfirmation();
        UpdateEnemyBars();
        // Depending on CompanionSubtitleAvoidanceEnabled, the subtitle is updated either before or
        // after the target and companion labels. Exactly one of the two blocks runs each frame.
        if (CompanionSubtitleAvoidanceEnabled)
        {
            UpdateAudioSubtitle();
            SeparateAudioSubtitleFromParty();
        }
        UpdateTargetLabel();
        UpdateCompanionLabels();
        if (!CompanionSubtitleAvoidanceEnabled)
        {
            UpdateAudioSubtitle();
            SeparateAudioSubtitleFromParty();
        }
        // BeginEdgeGuidanceLayout precedes every edge indicator placement. The revive arrow is
        // placed first with a final argument of 0 on mobile and 28 divided by canvas scale
        // elsewhere, e.g. 56 at scale 0.5.
        BeginEdgeGuidanceLayout();
        if (reviveDirectionHud != null && reviveDirectionHud.gameObject.activeInHierarchy)
        {
            reviveDirectionHud.anchoredPosition = PlaceEdgeGuidance(reviveDirectionHud, reviveDirectionHud.anchoredPosition,
                reviveDirection(), out _, Application.isMobilePlatform ? 0f : 28f / EncounterCanvasScale);
        }
        UpdateBossTargetIndicator();
        UpdateBossRuneAdaptOffscreen();
        UpdateBossRecoveryResumeOffscreen();
        UpdateBossRuneLaneGuidance();
        UpdatePartyCommandIndicator();
        UpdateOffscreenThreats();
        UpdateLocalHeroOcclusionLocator();
        UpdateCompanionStatusLeaders();
    }


    /// <summary>
    /// Hides every combat panel, label, bar, route and edge indicator while a boss cinematic or
    /// warden arrival plays. overlayRoot itself stays active.
    /// </summary>
    private void SuppressCombatHudForFinisher()
    {
        bossPanel.gameObject.SetActive(false);
        objectivePanel.gameObject.SetActive(false);
        bossPhaseBanner.gameObject.SetActive(false);
        targetLabel.gameObject.SetActive(false);
        targetLabelBackdrop.gameObject.SetActive(false);
        killConfirmation.gameObject.SetActive(false);
        audioSubtitle.gameObject.SetActive(false);
        // With the subtitle now inactive, syncing also deactivates its contrast backdrop.
        SyncAudioSubtitleContrast();
        if (bossRuneAdaptIndicator != null)
            bossRuneAdaptIndicator.Root.gameObject.SetActive(false);
        if (bossRecoveryResumeIndicator != null)
            bossRecoveryResumeIndicator.Root.gameObject.SetActive(false);
        DismissBossPrismSweepSafetyLostHud();
        bossPrismSweepWorldMarker?.Cancel();

        foreach (var bar in enemyBars)
            bar.Root.gameObject.SetActive(false);
        foreach (var label in companionLabels)
            label.gameObject.SetActive(false);
        foreach (var background in companionLabelBackgrounds)
            background.gameObject.SetActive(false);
        foreach (var leader in companionStatusLeaders)
            leader.Root.gameObject.SetActive(false);
        HideCompanionRoutes();
        if (localHeroOcclusionPanel != null)
            localHeroOcclusionPanel.gameObject.SetActive(false);
        // Danger indicators also drop their stored placement. The lane indicators below are only
        // hidden.
        foreach (var indicator in dangerIndicators)
        {
            indicator.Root.gameObject.SetActive(false);
            indicator.ForgetPlacement();
        }
        foreach (var lane in bossRuneLaneIndicators)
            lane.Root.gameObject.SetActive(false);
        if (partyCommandIndicator != null)
            partyCommandIndicator.Root.gameObject.SetActive(false);
        if (bossTargetIndicator != null)
            bossTargetIndicator.Root.gameObject.SetActive(false);
    }
}
}
