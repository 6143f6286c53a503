/*
 * Updates the in-game HUD for co-op play: a development fixture that fills the combat HUD with
 * long text, party-boon HUD observation, the specialist relic vote panel, the host-recovery
 * overlay, and the network, lobby browser and invite panels. The Update methods read live state
 * from a cached NetworkSessionLauncher and from NetworkExpeditionState.Active on every call, then
 * set visibility, text, colours and button interactability. The recovery overlay also resizes its
 * card and labels so that text is rasterized at a readable pixel size. Several observed flags and
 * counters only accumulate (bits are ORed in, counts incremented), so they record whether
 * something happened at any earlier call.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
namespace Bririno.Ascent
{
    public sealed partial class AscentRuntimeUi : MonoBehaviour
    {
        /// <summary>
        /// Fills the combat HUD with long worst-case strings for layout checks. State 1 shows the
        /// combo row and passes 0.2 instead of 2 to Abilities, and state 2 passes true as the third
        /// argument of both Abilities and Health.
        /// </summary>
        public void DevelopmentApplyStatusTextFixture(int state)
        {
            statusText.text = "BRAM | NIGHTMARE · 시드 999999 · 구역 9/9 · 파편 999999"; abilityText.text = CombatHudText.Abilities("AEGIS BULWARK", 2f, 12f, state == 2, true, state == 1 ? 0.2f : 2f, false, 0f, true, HeroRoleId.Bram, false, false);
            healthText.text = CombatHudText.Health(999f, 999f, state == 2, 1f, true, 24f);
            // Lists every blessing compatible with Bram with its max stacks, and each entry is
            // followed by " · ", so the string ends with a trailing separator.
            waveText.text = "SHATTERED RIFT SANCTUM  ·  남은 적 12 정예 3 연계 99\n삼중 연계 발동 · LUMI + BRAM + NOX"; buildText.gameObject.SetActive(true); buildText.text = "축복 · "; foreach (BlessingDefinition b in BlessingCatalog.All) if (b.IsCompatible(HeroRoleId.Bram)) buildText.text += $"{BlessingCatalog.KoreanName(b.Id)} ×{b.MaxStacks} · ";
            combatEventText.text = "[COUNTERSTEP] RETALIATION EVADED // +3% VITAL // PERFECT DODGE BONUS // PRISM RETALIATION";
            combatEventText.color = new Color(.92f,.94f,1f,1);
            comboText.text = "연속 공격 3/3 · 1.2초"; comboText.gameObject.SetActive(state == 1); comboRoot.gameObject.SetActive(state == 1);
            // All party boon chips are forced on at ×3, and partyBoonDisplayedStacks is set to 3
            // as well so it agrees with the text.
            partyBoonStrip.gameObject.SetActive(true); for (int i = 0; i < partyBoonChips.Length; i++) { partyBoonChips[i].gameObject.SetActive(true); partyBoonDisplayedStacks[i] = 3; partyBoonTexts[i].text = PartyBoonLabels[i] + " ×3"; }
            // The second layout pass runs after Canvas.ForceUpdateCanvases has rebuilt the
            // canvases with the new strings.
            LayoutCombatStatus(true); Canvas.ForceUpdateCanvases(); LayoutCombatStatus(true);
        }

        /// <summary>
        /// Shows the status panel for a moment, refreshes the boon HUD, ORs its current mask and
        /// check results into sticky fields, then restores both previous active states. It returns
        /// true once every bit of expectedMask has been seen over all calls and each of the three
        /// checks has held at least once. For example, calls seeing 0b011 and then 0b100 add up to
        /// 0b111. It returns false if either panel is null.
        /// </summary>
        public bool DevelopmentObservePartyBoonHud(int expectedMask = 0b111) { if (statusPanel == null || partyBoonStrip == null) return false; bool status = statusPanel.gameObject.activeSelf, strip = partyBoonStrip.gameObject.activeSelf; statusPanel.gameObject.SetActive(true); UpdatePartyBoonHud(true); Canvas.ForceUpdateCanvases(); PartyBoonHudObservedMask |= PartyBoonHudMask; PartyBoonHudFramingObserved |= PartyBoonHudFramed; PartyBoonHudOverlapFreeObserved |= PartyBoonHudChipsOverlapFree; PartyBoonHudLocalBuildMatchObserved |= PartyBoonHudMatchesLocalBuild; partyBoonStrip.gameObject.SetActive(strip); statusPanel.gameObject.SetActive(status); return (PartyBoonHudObservedMask & expectedMask) == expectedMask && PartyBoonHudFramingObserved && PartyBoonHudOverlapFreeObserved && PartyBoonHudLocalBuildMatchObserved; }

        /// <summary>
        /// True when buildCode carries at least as many stacks as partyBoonCode for every id in
        /// PartyBoonIds. For example, 2 build stacks against 3 boon stacks returns false. An empty
        /// PartyBoonIds returns true.
        /// </summary>
        private static bool PartyBoonStacksMatch(uint buildCode, uint partyBoonCode)
        {
            foreach (BlessingId id in PartyBoonIds)
                if (NetworkHeroBuildCodec.GetStacks(buildCode, id)
                    < NetworkHeroBuildCodec.GetStacks(partyBoonCode, id)) return false;
            return true;

        }
        private void UpdateSpecialistRelicVote(NetworkSpecialistRelicVoteState vote, bool visible)
        {
            // When visible is false the root is hidden and nothing else is updated.
            if (specialistRelicVoteRoot == null) return; specialistRelicVoteRoot.gameObject.SetActive(visible); if (!visible) return;
            // With no active expedition the timer reads 0.0 and the response count reads 0/0.
            float remaining = NetworkExpeditionState.Active?.SpecialistRelicVoteRemaining ?? 0f;
            NetworkExpeditionState expedition = NetworkExpeditionState.Active;
            // -1 stands for no local choice, and it matches no button index.
            int choice = expedition?.LocalSpecialistRelicVoteChoice ?? -1;
            specialistRelicVoteTitle.text =
                $"파티 강화 선택 · {expedition?.SpecialistRelicResponseCount ?? 0}/{expedition?.SpecialistRelicVoterCount ?? 0}명 응답 · {remaining:0.0}초";
            // Each button shows vote.Offer(i). The chosen one gets a check mark and a brighter
            // purple, the others show their 1-based number, and every button stays interactable
            // after a choice.
            for (int i = 0; i < specialistRelicVoteButtons.Length; i++)
            {
                BlessingDefinition d = BlessingCatalog.Get(vote.Offer(i));
                specialistRelicVoteTexts[i].text =
                    (choice == i ? "✓" : (i + 1).ToString()) + "  " + BlessingCatalog.KoreanVoteName(d.Id) + "\n" + d.Description;
                SetButtonColor(specialistRelicVoteButtons[i],
                    choice == i ? new Color(.42f, .30f, .78f) : new Color(.20f, .16f, .38f));
                specialistRelicVoteButtons[i].interactable = true;
            }
        }

        /// <summary>
        /// WaitingForHost and BecomingHost both count as step 2/4. Any stage not listed gives an
        /// empty caption.
        /// </summary>
        private static string RecoveryStageCaption(HostRecoveryTransitionStage stage) => stage switch
        {
            HostRecoveryTransitionStage.Synchronizing => "복구 1/4 · 저장 지점 확인",
            HostRecoveryTransitionStage.WaitingForHost => "복구 2/4 · 새 방장 연결 대기",
            HostRecoveryTransitionStage.BecomingHost => "복구 2/4 · 새 방장 준비",
            HostRecoveryTransitionStage.Reconnecting => "복구 3/4 · 파티 다시 참가",
            HostRecoveryTransitionStage.Restoring => "복구 4/4 · 저장 지점 복원",
            HostRecoveryTransitionStage.Complete => "원정 진행 복원 완료",
            HostRecoveryTransitionStage.Failed => "안전한 대기실로 돌아갑니다",
            _ => string.Empty
        };

        /// <summary>
        /// Shows the completion notice only when the launcher in NetworkSessionLauncher.Active
        /// reports Complete. If there is no launcher, the lifted comparison is false and the notice
        /// is hidden.
        /// </summary>
        private void LayoutRecoveryCompleteNotice()
        {
            if (recoveryCompletePanel == null) return;
            bool active = NetworkSessionLauncher.Active?.RecoveryTransitionStage
                == HostRecoveryTransitionStage.Complete;
            recoveryCompletePanel.gameObject.SetActive(active);
            if (!active) return;
            recoveryTransitionPanel.gameObject.SetActive(true);
            // Placement is skipped when recoveryWorldUi is null, and the panel keeps its current
            // position.
            recoveryWorldUi?.PlaceRecoveryNoticeBelowEncounter(recoveryCompletePanel);
        }

        /// <summary>
        /// Raises the font size by cardScale, shrinks the label by the same factor and widens its
        /// rect to match. In card space the label still fills slot at logicalFontSize, but the
        /// glyphs are rasterized larger instead of being magnified. For example, cardScale 2 with
        /// size 14 gives fontSize 28, localScale 0.5 and sizeDelta slot×2. The 0.1 floor keeps the
        /// division from reaching zero.
        /// </summary>
        private static void ScaleRecoveryTextForRaster(
            Text label, Vector2 slot, float cardScale, int logicalFontSize)
        {
            float scale = Mathf.Max(.1f, cardScale);
            label.fontSize = Mathf.CeilToInt(logicalFontSize * scale);
            label.rectTransform.localScale = Vector3.one / scale;
            label.rectTransform.sizeDelta = slot * scale;
        }

        private void UpdateRecoveryTransitionOverlay()
        {
            // The launcher is found once and cached in networkSession for later calls.
            if (networkSession is null) networkSession = FindFirstObjectByType<NetworkSessionLauncher>();
            bool visible = networkSession != null && networkSession.IsRecoveryTransitionVisible;
            if (recoveryTransitionPanel == null) return;
            recoveryTransitionPanel.gameObject.SetActive(visible);
            // Resetting alpha to 0 when hidden makes the next appearance fade in from transparent
            // through the MoveTowards below.
            if (!visible)
            {
                if (recoveryTransitionCanvas != null) recoveryTransitionCanvas.alpha = 0f;
                return;
            }

            bool locked = networkSession.IsRecoveryInputLocked;
            bool complete = networkSession.RecoveryTransitionStage
                == HostRecoveryTransitionStage.Complete;
            // Moving the panel to the last sibling draws it above the rest of its parent's
            // children.
            recoveryTransitionPanel.SetAsLastSibling();
            // The card is the outer glyph's parent. At Complete the card is hidden and the
            // completion panel takes its place.
            RectTransform recoveryCard = (RectTransform)recoveryGlyphOuter.parent;
            recoveryCard.gameObject.SetActive(!complete);
            recoveryCompletePanel.gameObject.SetActive(complete);
            float screenScale = recoveryTransitionPanel.GetComponentInParent<Canvas>().scaleFactor;
            // The card scale is the smaller of an upscale (at least 1, or 1/scaleFactor on small
            // canvases) and a fit of the 790×310 card inside safeRoot less 40 units. For example,
            // scaleFactor 0.5 with a 1000×600 root gives min(2, min(960/790, 560/310)) = 1.215.
            recoveryCard.localScale = Vector3.one * Mathf.Max(.1f, Mathf.Min(
                Mathf.Max(1f, 1f / Mathf.Max(.1f, screenScale)),
                Mathf.Min((safeRoot.rect.width - 40f) / 790f,
                          (safeRoot.rect.height - 40f) / 310f)));
            // Screen pixels per card unit. The font minimums below divide by this value.
            float cardScalePixels = Mathf.Max(0.1f, screenScale * recoveryCard.localScale.x);
            // The completion panel fits its 450-unit width inside safeRoot less 56 units, capped
            // at max(1, .88/scaleFactor).
            recoveryCompletePanel.localScale = Vector3.one * Mathf.Max(.1f, Mathf.Min(
                (safeRoot.rect.width - 56f) / 450f,
                Mathf.Max(1f, .88f / Mathf.Max(.1f, screenScale))));
            float noticeScalePixels = Mathf.Max(0.1f, screenScale * recoveryCompletePanel.localScale.x);
            LayoutRecoveryCompleteNotice();
            // Logical font sizes grow as pixel density falls, with a floor. For example, the title
            // at 0.5 pixels per unit asks for 22/0.5 = 44, while at 1.0 it asks for 22 and is
            // raised to 27.
            ScaleRecoveryTextForRaster(recoveryTransitionTitleText,
                new Vector2(510f, 48f), recoveryCard.localScale.x,
                Mathf.Max(27, Mathf.CeilToInt(22f / cardScalePixels)));
            ScaleRecoveryTextForRaster(recoveryTransitionStageText,
                new Vector2(510f, 36f), recoveryCard.localScale.x,
                Mathf.Max(18, Mathf.CeilToInt(16f / cardScalePixels)));
            ScaleRecoveryTextForRaster(recoveryTransitionDetailText,
                new Vector2(510f, 32f), recoveryCard.localScale.x,
                Mathf.Max(16, Mathf.CeilToInt(14f / cardScalePixels)));
            ScaleRecoveryTextForRaster(recoveryTransitionInputText,
                new Vector2(510f, 32f), recoveryCard.localScale.x,
                Mathf.Max(14, Mathf.CeilToInt(14f / cardScalePixels)));
            foreach (Text stepText in recoveryTransitionStepTexts)
                ScaleRecoveryTextForRaster(stepText,
                    new Vector2(118f, 26f), recoveryCard.localScale.x,
                    Mathf.Max(14, Mathf.CeilToInt(14f / cardScalePixels)));
            ScaleRecoveryTextForRaster(recoveryCompleteTitle,
                new Vector2(414f, 36f), recoveryCompletePanel.localScale.x,
                Mathf.Max(24, Mathf.CeilToInt(20f / noticeScalePixels)));
            ScaleRecoveryTextForRaster(recoveryCompleteBody,
                new Vector2(414f, 30f), recoveryCompletePanel.localScale.x,
                Mathf.Max(16, Mathf.CeilToInt(14f / noticeScalePixels)));
            // Fades in at 5 alpha per second of unscaled time, about 0.2 s to full, so the fade
            // still runs when timeScale is 0.
            recoveryTransitionCanvas.alpha = Mathf.MoveTowards(
                recoveryTransitionCanvas.alpha, 1f, Time.unscaledDeltaTime * 5f);
            // Raycasts and interaction are blocked only while input is locked. Once unlocked,
            // clicks reach the UI underneath.
            recoveryTransitionCanvas.blocksRaycasts = locked;
            recoveryTransitionCanvas.interactable = locked;
            recoveryTransitionBackdrop.enabled = !complete;
            // The backdrop darkens from .72 to .97 alpha as the camera recovery fade rises.
            float cameraFade = CombatCameraFeedback.RecoveryFadeAlpha;
            if (recoveryTransitionBackdrop != null)
                recoveryTransitionBackdrop.color =
                    new Color(.006f, .010f, .035f, Mathf.Lerp(.72f, .97f, cameraFade));
            // Sticky flag: it stays true once the camera fade has passed .02 at any call.
            RecoveryCameraFadeObserved |= cameraFade > .02f;
            // The two glyph rings turn in opposite directions at 34 and 51 degrees per unscaled
            // second, both starting from 45 degrees.
            recoveryGlyphOuter.localRotation =
                Quaternion.Euler(0f, 0f, 45f - Time.unscaledTime * 34f);
            recoveryGlyphInner.localRotation =
                Quaternion.Euler(0f, 0f, 45f + Time.unscaledTime * 51f);
            // The inner glyph pulses between .82 and 1.0. PingPong goes up .18 and back at .32 per
            // second, a cycle of about 1.125 s.
            float pulse = .82f + Mathf.PingPong(Time.unscaledTime * .32f, .18f);
            recoveryGlyphInner.localScale = Vector3.one * pulse;
            recoveryTransitionTitleText.text = networkSession.RecoveryTransitionTitle;
            var stage = networkSession.RecoveryTransitionStage;
            // A new sequence that starts at Synchronizing empties the bar so it does not continue
            // from the previous attempt. This must run before lastRecoveryTransitionSequence is
            // updated further down.
            if (networkSession.RecoveryTransitionSequence != lastRecoveryTransitionSequence
                && stage == HostRecoveryTransitionStage.Synchronizing)
                recoveryTransitionProgressFill.fillAmount = 0f;
            // Number of step labels to light. Complete and Failed light all four, and an unknown
            // stage lights none.
            int step = stage switch
            {
                HostRecoveryTransitionStage.Synchronizing => 1,
                HostRecoveryTransitionStage.WaitingForHost
                    or HostRecoveryTransitionStage.BecomingHost => 2,
                HostRecoveryTransitionStage.Reconnecting => 3,
                HostRecoveryTransitionStage.Restoring => 4,
                HostRecoveryTransitionStage.Complete
                    or HostRecoveryTransitionStage.Failed => 4,
                _ => 0
            };
            recoveryTransitionStageText.text = RecoveryStageCaption(stage);
            recoveryTransitionDetailText.text = networkSession.RecoveryTransitionDetail;
            // Complete snaps the bar to full. Otherwise it eases toward the launcher's progress at
            // .8 per unscaled second.
            recoveryTransitionProgressFill.fillAmount =
                stage == HostRecoveryTransitionStage.Complete ? 1f
                : Mathf.MoveTowards(
                    recoveryTransitionProgressFill.fillAmount,
                    networkSession.RecoveryTransitionProgress,
                    Time.unscaledDeltaTime * .8f);
            // When input is unlocked and the stage is not Complete, the message says recovery has
            // ended and play returns to the lobby.
            recoveryTransitionInputText.text = locked
                ? "조작 잠김 · 연결 복구를 기다려 주세요" : stage == HostRecoveryTransitionStage.Complete
                    ? "복구 완료 · 조작을 다시 사용할 수 있습니다" : "복구 종료 · 대기실로 돌아갑니다";

            // Green for Complete, red for Failed, cyan for every in-progress stage.
            Color aim = stage == HostRecoveryTransitionStage.Complete
                ? new Color(.30f,1f,.66f)
                : stage == HostRecoveryTransitionStage.Failed
                    ? new Color(1f,.30f,.42f) : new Color(.25f,.86f,1f);
            recoveryTransitionTitleText.color = Color.Lerp(Color.white, aim, .42f);
            recoveryTransitionProgressFill.color = aim;
            // Labels below step use the stage colour. For example, step 2 lights indices 0 and 1
            // and leaves the rest grey-blue.
            for (int i = 0; i < recoveryTransitionStepTexts.Length; i++)
                recoveryTransitionStepTexts[i].color = i < step
                    ? Color.Lerp(aim, Color.white, .25f)
                    : new Color(.35f, .42f, .58f);
            // Each new sequence is counted once. The stage bit recorded is the stage shown on the
            // first call that sees that sequence.
            if (networkSession.RecoveryTransitionSequence != lastRecoveryTransitionSequence)
            {
                lastRecoveryTransitionSequence = networkSession.RecoveryTransitionSequence; RecoveryTransitionPresentations++; RecoveryTransitionObservedStageMask |= 1 << (byte)stage;
            }

            // While locked, movement and revive hold are cleared. The combat buttons are disabled
            // only when a player exists, and the sticky flag records whether all three ended up
            // disabled.
            if (locked)
            {
                mobileInput?.SetMove(Vector2.zero);
                mobileInput?.SetReviveHeld(false);
                if (game?.Player != null)
                {
                    attackButton.interactable = false;
                    dashButton.interactable = false;
                    skillButton.interactable = false;
                    reviveButton.gameObject.SetActive(false);
                }
                RecoveryCombatInputLockObserved |= attackButton != null
                    && !attackButton.interactable
                    && dashButton != null && !dashButton.interactable
                    && skillButton != null && !skillButton.interactable;
            }
            // Records which stage, sequence and frame the overlay last displayed.
            recoveryDisplayedStage = stage; recoveryDisplayedSequence = networkSession.RecoveryTransitionSequence; recoveryDisplayedFrame = Time.frameCount;
        }
        /// <summary>
        /// Known English session notices are shown in Korean. Any other notice passes through
        /// unchanged.
        /// </summary>
        private static string NetworkNoticeForDisplay(string notice) => notice switch
        {
            "LOCAL / STEAM MODE" => "로컬 / Steam 협동",
            "INVITE DECLINED" => "초대를 거절했습니다",
            "CREATING STEAM LOBBY" => "Steam 방 만드는 중",
            "CHECKING STEAM LOBBY" => "Steam 방 확인 중",
            "LOBBY COMPATIBLE" => "참가할 수 있는 방",
            "JOINING STEAM LOBBY" => "Steam 방 참가 중",
            "CLIENT START FAILED" => "방 참가 시작 실패",
            "HOST SESSION CLOSED" => "방장 종료 · 방 닫힘",
            "LEFT NETWORK SESSION" => "방에서 나옴",
            "REJOINING LAST SESSION" => "이전 방 재참가 중",
            "LOBBY LOCKED" => "방 참가 닫힘",
            "LOBBY OPEN" => "방 참가 가능",
            "INTERNET CONNECTION FAILED · CREATE OR JOIN A NEW ROOM" => "인터넷 연결 실패",
            "INTERNET ROOM CLOSED / CONNECTION LOST" => "인터넷 방 연결 끊김",
            _ => notice
        };

        /// <summary>
        /// The two internet failure notices replace the relay status. Any other notice is ignored,
        /// and the relay status is shown with a prefix.
        /// </summary>
        private static string PrivateRelayStatusForDisplay(string notice, string relayStatus)
            => notice is "INTERNET CONNECTION FAILED · CREATE OR JOIN A NEW ROOM"
                or "INTERNET ROOM CLOSED / CONNECTION LOST"
                    ? NetworkNoticeForDisplay(notice)
                    : "인터넷 협동 · " + relayStatus;

        private void UpdateNetworkPanel()
        {
            // The settings screen hides both network panels.
            if (settingsVisible) { networkPanel.gameObject.SetActive(false); lobbyBrowserPanel.gameObject.SetActive(false); return; }
            // Mobile builds outside the editor, and runs launched with the visual-capture
            // argument, never show these panels.
            if ((Application.isMobilePlatform && !Application.isEditor)
                || Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentSpecialistRelicVoteVisualCapture") >= 0)
            {
                networkPanel.gameObject.SetActive(false);
                lobbyBrowserPanel.gameObject.SetActive(false);
                return;
            }
            if (networkSession is null)
                networkSession = FindFirstObjectByType<NetworkSessionLauncher>();
            bool connecting = networkSession != null && (networkSession.IsRunning || networkSession.IsReconnecting || networkSession.IsConnectionPending);
            var picker = game.ChoosingHero && !hubVisible && !showcaseVisible;
            bool runOwnsPanel = !game.ChoosingHero && !game.IsRunOver && !game.IsRunComplete;
            // Because && binds tighter than ||, the panel shows during hero picking outside hub
            // and showcase, or while connecting with no active run. It is hidden during route
            // choice, room transitions, boss presentations and upgrade choices.
            networkPanel.gameObject.SetActive(
                (picker || connecting && !runOwnsPanel)
                && !game.ChoosingRoute && !game.IsRoomTransitioning
                && !game.IsBossPresentationPlaying && !game.Player.ShowUpgradeChoices);
            // With no launcher, every network control is disabled and the status explains why.
            if (networkSession == null) {
                networkStatusText.text = "연결 기능 없음"; networkAddressInput.interactable = false;
                networkHostButton.interactable = networkJoinButton.interactable = networkLeaveButton.interactable = false;
                networkCopyButton.interactable = networkInviteButton.interactable = networkBrowseButton.interactable = false;
                networkLobbyPreviewText.text = string.Empty;
                lobbyBrowserPanel.gameObject.SetActive(false);
                return;
            }
            bool running = networkSession.IsRunning;
            // Status priority: pending-connection notice, then reconnect countdown (attempt of 3),
            // then host or participant summary, then a stored notice, then platform and transport,
            // and finally a failure message.
            networkStatusText.text = networkSession.IsConnectionPending
                ? NetworkNoticeForDisplay(networkSession.SessionNotice)
                : networkSession.IsReconnecting
                ? $"재연결 {networkSession.ReconnectAttempt}/3 · {networkSession.ReconnectRemaining:0.0}초"
                : running
                ? networkSession.IsHost ? $"방장 {networkSession.ConnectedPlayers}/3 · {networkSession.NetworkDiagnosticsSummary}" : "참가자 · " + networkSession.NetworkDiagnosticsSummary
                : !string.IsNullOrWhiteSpace(networkSession.SessionNotice)
                    ? NetworkNoticeForDisplay(networkSession.SessionNotice)
                    : networkSession.PlayerPrefabReady
                    ? networkSession.PlatformName + " / " + networkSession.TransportName
                    : "연결 준비 실패";
            networkLobbyPreviewText.text = networkSession.HasLobbyPreview
                ? "방 미리보기 · " + networkSession.LobbyPreviewSummary
                : string.Empty;
            networkLobbyPreviewText.color = networkSession.LobbyPreviewCompatible
                ? new Color(.40f,.90f,.72f) : new Color(1f,.48f,.42f);
            // The address field, host button and join button work only while fully idle.
            networkAddressInput.interactable = !running && !networkSession.IsReconnecting && !networkSession.IsConnectionPending;
            networkHostButton.interactable = !running && !networkSession.IsReconnecting && !networkSession.IsConnectionPending;
            networkJoinButton.interactable = !running && !networkSession.IsReconnecting && !networkSession.IsConnectionPending;
            // The leave button also serves as cancel while connecting and as rejoin when CanRejoin
            // is true. Its label is set a few lines below.
            networkLeaveButton.interactable = running || networkSession.IsReconnecting || networkSession.IsConnectionPending || networkSession.CanRejoin;
            networkCopyButton.interactable = running && !string.IsNullOrWhiteSpace(networkSession.LobbyCode);
            networkInviteButton.interactable = networkSession.CanInviteFriends;
            networkBrowseButton.interactable = networkSession.CanSearchLobbies;
            networkLeaveText.text = running ? $"나가기" : networkSession.IsReconnecting || networkSession.IsConnectionPending ? "취소" : "재참가";
            // Runs after networkPanel visibility is set, because the browser is shown only when
            // that panel is active.
            UpdateLobbyBrowser(running);
            // A private relay overrides the generic status, preview, copy, invite and browse
            // settings made above, and it always hides the lobby browser.
            if (networkSession.UsesPrivateRelay)
            {
                networkStatusText.text = PrivateRelayStatusForDisplay(
                    networkSession.SessionNotice,
                    networkSession.PrivateRelay.DisplayStatus);
                networkLobbyPreviewText.text = "방 코드로 참가 · 최대 3명 · 방장 종료 시 방 닫힘";
                networkCopyButton.interactable = networkSession.PrivateRelay.Ready;
                networkInviteButton.interactable = networkBrowseButton.interactable = false;
                lobbyBrowserPanel.gameObject.SetActive(false);
            }
        }

        private void UpdateLobbyBrowser(bool running)
        {
            // The browser shows only when requested, with the network panel active, outside a
            // running or reconnecting session, and outside settings.
            bool visible = lobbyBrowserVisible && networkPanel.gameObject.activeSelf
                && !running && !networkSession.IsReconnecting && !settingsVisible;
            lobbyBrowserPanel.gameObject.SetActive(visible);
            if (!visible) return;
            lobbyBrowserPanel.SetAsLastSibling();
            lobbyFilterText.text = networkSession.LobbySearchFilterLabel;
            lobbyFilterButton.interactable = !networkSession.IsLobbySearchPending;
            // Buttons beyond the result count are hidden. Results cannot be clicked while a
            // connection is pending.
            for (int i = 0; i < lobbyResultButtons.Length; i++)
            {
                bool hasResult = i < networkSession.LobbySearchResultCount;
                lobbyResultButtons[i].gameObject.SetActive(hasResult);
                if (!hasResult) continue;
                lobbyResultTexts[i].text = networkSession.LobbySearchResultSummary(i);
                lobbyResultButtons[i].interactable = !networkSession.IsConnectionPending;
            }
        }
        private void UpdateInvitePanel()
        {
            if (networkSession is null) networkSession = FindFirstObjectByType<NetworkSessionLauncher>();
            // A pending invite is held back while a boss presentation plays.
            bool visible = networkSession != null && networkSession.HasPendingInvite
                && !game.IsBossPresentationPlaying;
            invitePanel.gameObject.SetActive(visible);
            if (!visible) return;
            PlatformInvite invite = networkSession.PendingInvite;
            // A blank sender name falls back to a generic Steam friend label.
            string sender = string.IsNullOrWhiteSpace(invite.SenderName)
                ? "Steam 친구" : invite.SenderName;
            inviteText.text = "Steam 초대 · " + sender + "\n방 " + invite.LobbyId;
            // Accepting is allowed only when no session is running, reconnecting or pending.
            inviteAcceptButton.interactable = !networkSession.IsRunning
                && !networkSession.IsReconnecting && !networkSession.IsConnectionPending;
        }
    }
}
