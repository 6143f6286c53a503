/*
 * Builds part of the runtime UI in code: a platform session bar for hosting, joining, leaving,
 * copying codes, inviting and opening a lobby browser; the lobby browser and an incoming-invite
 * prompt; the combat input guide and its layout; the touch controls; and a revive direction
 * indicator. Network buttons resolve the NetworkSessionLauncher lazily on their first click, store
 * it in the shared networkSession field, and forward to it. The browser buttons only flip
 * lobbyBrowserVisible and do not activate lobbyBrowserPanel themselves. The build methods need
 * safeRoot, mobileInput and the lobby and relic-vote arrays to exist before they run.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public sealed partial class AscentRuntimeUi : MonoBehaviour
    {
        /// <summary>
        /// Creates the session bar along the top of the safe area and wires each of its buttons to
        /// the session launcher; the status and lobby preview texts are only given starting values
        /// here.
        /// </summary>
        private void BuildNetworkPanel()
        {
            networkPanel = CreatePanel("Platform Session", safeRoot, new Color(0.025f, 0.035f, 0.1f, 0.82f));
            SetAnchored(networkPanel, new Vector2(0f, 1f), new Vector2(22f, -18f), new Vector2(936f, 82f), new Vector2(0f, 1f));
            networkStatusText = CreateText("Status", networkPanel, 16, TextAnchor.MiddleLeft, new Color(0.62f, 0.72f, 0.9f), true);
            networkStatusText.text = "로컬 연결 준비";
            SetAnchored(networkStatusText.rectTransform, new Vector2(0f, 0.5f), new Vector2(14f, 13f), new Vector2(246f, 34f), new Vector2(0f, 0.5f));

            // The field is prefilled with the loopback address, so Join works against a local host
            // without anything typed.
            networkAddressInput = CreateInputField("Address", networkPanel, "127.0.0.1", "호스트 주소 입력");
            SetAnchored(networkAddressInput.GetComponent<RectTransform>(), new Vector2(0f, 0.5f), new Vector2(270f, 13f), new Vector2(180f, 34f), new Vector2(0f, 0.5f));

            Text hostLabel;
            networkHostButton = CreateButton("Host", networkPanel, new Color(0.14f, 0.38f, 0.62f, 0.96f), out hostLabel);
            // Horizontal offsets advance by the previous control's width plus a 10-unit gap. For
            // example, 14 + 246 + 10 = 270 and 270 + 180 + 10 = 460, continuing to 840 + 82 = 922.
            // That leaves 14 units inside the 936-wide panel, matching the left inset.
            SetAnchored(networkHostButton.GetComponent<RectTransform>(), new Vector2(0f, 0.5f), new Vector2(460f, 13f), new Vector2(82f, 34f), new Vector2(0f, 0.5f));
            hostLabel.text = "방 만들기";
            networkHostButton.onClick.AddListener(StartNetworkHost);

            Text joinLabel;
            networkJoinButton = CreateButton("Join", networkPanel, new Color(0.28f, 0.25f, 0.52f, 0.96f), out joinLabel);
            SetAnchored(networkJoinButton.GetComponent<RectTransform>(), new Vector2(0f, 0.5f), new Vector2(552f, 13f), new Vector2(82f, 34f), new Vector2(0f, 0.5f));
            joinLabel.text = "참가";
            networkJoinButton.onClick.AddListener(StartNetworkClient);

            networkLeaveButton = CreateButton("Leave or Rejoin", networkPanel, new Color(0.52f, 0.22f, 0.28f, 0.96f), out networkLeaveText);
            SetAnchored(networkLeaveButton.GetComponent<RectTransform>(), new Vector2(0f, 0.5f), new Vector2(644f, 13f), new Vector2(94f, 34f), new Vector2(0f, 0.5f));
            networkLeaveButton.onClick.AddListener(() =>
            {
                // `is null` tests only the C# reference, so a cached launcher is kept even if
                // Unity has destroyed it. The `== null` on the next line uses Unity's overloaded
                // equality and so treats a destroyed or absent launcher as missing.
                if (networkSession is null) networkSession = FindFirstObjectByType<NetworkSessionLauncher>();
                if (networkSession == null) return;
                // One button serves both roles. While a session is running, reconnecting or still
                // connecting, it leaves; otherwise it rejoins the last session.
                if (networkSession.IsRunning || networkSession.IsReconnecting || networkSession.IsConnectionPending) networkSession.LeaveSession();
                else networkSession.RejoinLastSession();
            });

            Text copyLabel;
            networkCopyButton = CreateButton("Copy Lobby Code", networkPanel, new Color(0.18f, 0.34f, 0.45f, 0.96f), out copyLabel);
            SetAnchored(networkCopyButton.GetComponent<RectTransform>(), new Vector2(0f, 0.5f), new Vector2(748f, 13f), new Vector2(82f, 34f), new Vector2(0f, 0.5f));
            copyLabel.text = "복사";
            networkCopyButton.onClick.AddListener(() =>
            {
                if (networkSession is null) networkSession = FindFirstObjectByType<NetworkSessionLauncher>();
                // With a private relay, the relay's room code goes straight to the system
                // clipboard. Otherwise the launcher copies its own lobby code, and with no
                // launcher the `?.` calls make the click do nothing.
                if (networkSession?.UsesPrivateRelay ?? false) GUIUtility.systemCopyBuffer = networkSession.PrivateRelay.RoomCode;
                else networkSession?.CopyLobbyCode();
            });

            Text inviteLabel;
            networkInviteButton = CreateButton("Invite Friends", networkPanel, new Color(0.18f, 0.44f, 0.34f, 0.96f), out inviteLabel);
            SetAnchored(networkInviteButton.GetComponent<RectTransform>(), new Vector2(0f, 0.5f), new Vector2(840f, 13f), new Vector2(82f, 34f), new Vector2(0f, 0.5f));
            inviteLabel.text = "초대";
            networkInviteButton.onClick.AddListener(() =>
            {
                if (networkSession is null) networkSession = FindFirstObjectByType<NetworkSessionLauncher>();
                // The invite overlay is opened by the launcher; without one, the click does
                // nothing.
                networkSession?.OpenInviteOverlay();
            });

            networkLobbyPreviewText = CreateText("Lobby Preview", networkPanel, 13, TextAnchor.MiddleLeft, new Color(0.4f, 0.85f, 0.78f), true);
            networkLobbyPreviewText.text = string.Empty;
            // The preview line sits below the button row; the Browse button shares its row at
            // offset 798, which is 14 + 774 + 10.
            SetAnchored(networkLobbyPreviewText.rectTransform, new Vector2(0f, 0.5f), new Vector2(14f, -25f), new Vector2(774f, 18f), new Vector2(0f, 0.5f));
            Text browseLabel;
            networkBrowseButton = CreateButton("Browse Steam Lobbies", networkPanel, new Color(0.22f, 0.3f, 0.55f, 0.96f), out browseLabel);
            SetAnchored(networkBrowseButton.GetComponent<RectTransform>(), new Vector2(0f, 0.5f), new Vector2(798f, -25f), new Vector2(124f, 22f), new Vector2(0f, 0.5f));
            browseLabel.text = "방 찾기";
            networkBrowseButton.onClick.AddListener(() =>
            {
                if (networkSession is null) networkSession = FindFirstObjectByType<NetworkSessionLauncher>();
                if (networkSession == null) return;
                // The toggle is skipped entirely when there is no launcher. A search is started
                // only when the browser is being opened, so closing it issues no request.
                lobbyBrowserVisible = !lobbyBrowserVisible;
                if (lobbyBrowserVisible) networkSession.SearchSteamLobbies();
            });

            // The bar is shown on desktop and in the editor, and is hidden on mobile players.
            networkPanel.gameObject.SetActive(!Application.isMobilePlatform || Application.isEditor);
        }

        /// <summary>
        /// Builds the lobby browser below the session bar. It has a filter button, whose label is
        /// set elsewhere, plus refresh, close and one row per slot in lobbyResultButtons; it starts
        /// hidden.
        /// </summary>
        private void BuildLobbyBrowserPanel()
        {
            lobbyBrowserPanel = CreatePanel("Steam Lobby Browser", safeRoot, new Color(0.025f, 0.04f, 0.105f, 0.97f));
            SetAnchored(lobbyBrowserPanel, new Vector2(0f, 1f), new Vector2(22f, -342f), new Vector2(936f, 170f), new Vector2(0f, 1f));
            Text title = CreateText("Lobby Browser Title", lobbyBrowserPanel, 17, TextAnchor.MiddleLeft, new Color(0.72f, 0.84f, 1f), true);
            title.text = "Steam 균열 방 · 호환되는 버전만 표시";
            SetAnchored(title.rectTransform, new Vector2(0f, 1f), new Vector2(14f, -9f), new Vector2(640f, 28f), new Vector2(0f, 1f));

            lobbyFilterButton = CreateButton("Lobby Search Filter", lobbyBrowserPanel, new Color(0.25f, 0.28f, 0.5f, 0.96f), out lobbyFilterText);
            SetAnchored(lobbyFilterButton.GetComponent<RectTransform>(), new Vector2(0f, 1f), new Vector2(650f, -8f), new Vector2(100f, 28f), new Vector2(0f, 1f));
            lobbyFilterText.fontSize = 15;
            lobbyFilterButton.onClick.AddListener(() =>
            {
                if (networkSession is null) networkSession = FindFirstObjectByType<NetworkSessionLauncher>();
                // Filter cycling is left to the launcher, which also owns the lobbyFilterText
                // label's content.
                networkSession?.CycleLobbySearchFilter();
            });

            Text refreshLabel;
            Button refreshButton = CreateButton("Refresh Lobby Search", lobbyBrowserPanel, new Color(0.15f, 0.42f, 0.55f, 0.96f), out refreshLabel);
            SetAnchored(refreshButton.GetComponent<RectTransform>(), new Vector2(0f, 1f), new Vector2(760f, -8f), new Vector2(76f, 28f), new Vector2(0f, 1f));
            refreshLabel.text = "새로고침";
            refreshLabel.fontSize = 15;
            refreshButton.onClick.AddListener(() =>
            {
                if (networkSession is null) networkSession = FindFirstObjectByType<NetworkSessionLauncher>();
                networkSession?.SearchSteamLobbies();
            });

            Text closeLabel;
            Button closeButton = CreateButton("Close Lobby Browser", lobbyBrowserPanel, new Color(0.45f, 0.2f, 0.26f, 0.96f), out closeLabel);
            SetAnchored(closeButton.GetComponent<RectTransform>(), new Vector2(0f, 1f), new Vector2(846f, -8f), new Vector2(76f, 28f), new Vector2(0f, 1f));
            closeLabel.text = "닫기";
            closeLabel.fontSize = 15;
            // Close only clears the flag; it calls nothing on the launcher.
            closeButton.onClick.AddListener(() => lobbyBrowserVisible = false);

            // Each result row pairs a button with its text, stored at the same index of
            // lobbyResultButtons and lobbyResultTexts, so both arrays must be at least as long as
            // the button array.
            for (int index = 0; index < lobbyResultButtons.Length; index++)
            {
                // The lambda must capture a per-iteration copy. Capturing `index` itself would
                // make every row report the loop's final value, lobbyResultButtons.Length.
                int resultIndex = index;
                lobbyResultButtons[index] = CreateButton($"Lobby Result {index + 1}", lobbyBrowserPanel,
                    new Color(0.08f, 0.13f, 0.24f, 0.98f), out lobbyResultTexts[index]);
                SetAnchored(lobbyResultButtons[index].GetComponent<RectTransform>(), new Vector2(0f, 1f),
                    new Vector2(14f, -45f - index * 39f), new Vector2(908f, 33f), new Vector2(0f, 1f));
                lobbyResultTexts[index].alignment = TextAnchor.MiddleLeft;
                lobbyResultButtons[index].onClick.AddListener(() =>
                {
                    if (networkSession is null) networkSession = FindFirstObjectByType<NetworkSessionLauncher>();
                    networkSession?.JoinLobbySearchResult(resultIndex);
                    // The browser is flagged closed after every row click, even when no launcher
                    // was found to join through.
                    lobbyBrowserVisible = false;
                });
            }

            // The filter, refresh and close buttons form a row that wraps at both ends, and each
            // leads down to the first result. This indexes lobbyResultButtons[0], so the array
            // must not be empty.
            SetExplicitNavigation(lobbyFilterButton, closeButton, lobbyResultButtons[0], closeButton, refreshButton);
            SetExplicitNavigation(refreshButton, lobbyFilterButton, lobbyResultButtons[0], lobbyFilterButton, closeButton);
            SetExplicitNavigation(closeButton, refreshButton, lobbyResultButtons[0], refreshButton, lobbyFilterButton);
            // Result rows chain to each other, with no sideways links. The first row leads back up
            // to the filter button and the last leads on to the close button, so moving through
            // the list loops back to the header.
            for (int index = 0; index < lobbyResultButtons.Length; index++)
                SetExplicitNavigation(lobbyResultButtons[index],
                    index == 0 ? lobbyFilterButton : lobbyResultButtons[index - 1],
                    index + 1 < lobbyResultButtons.Length ? lobbyResultButtons[index + 1] : closeButton, null, null);
            lobbyBrowserPanel.gameObject.SetActive(false);
        }

        /// <summary>
        /// Builds a top-centred prompt with the invite message and accept/decline buttons that
        /// forward to the launcher; it starts hidden.
        /// </summary>
        private void BuildInvitePanel()
        {
            invitePanel = CreatePanel("Incoming Platform Invite", safeRoot, new Color(0.035f, 0.07f, 0.13f, 0.97f));
            SetAnchored(invitePanel, new Vector2(0.5f, 1f), new Vector2(0f, -20f), new Vector2(620f, 66f), new Vector2(0.5f, 1f));
            inviteText = CreateText("Invite Message", invitePanel, 17, TextAnchor.MiddleLeft, new Color(0.78f, 0.9f, 1f), true);
            SetAnchored(inviteText.rectTransform, new Vector2(0f, 0.5f), new Vector2(16f, 0f), new Vector2(394f, 42f), new Vector2(0f, 0.5f));

            Text acceptLabel;
            inviteAcceptButton = CreateButton("Accept Invite", invitePanel, new Color(0.14f, 0.52f, 0.38f, 0.98f), out acceptLabel);
            SetAnchored(inviteAcceptButton.GetComponent<RectTransform>(), new Vector2(0f, 0.5f), new Vector2(420f, 0f), new Vector2(88f, 38f), new Vector2(0f, 0.5f));
            acceptLabel.text = "수락";
            inviteAcceptButton.onClick.AddListener(() =>
            {
                if (networkSession is null) networkSession = FindFirstObjectByType<NetworkSessionLauncher>();
                networkSession?.AcceptPendingInvite();
            });

            Text declineLabel;
            inviteDeclineButton = CreateButton("Decline Invite", invitePanel, new Color(0.48f, 0.2f, 0.26f, 0.98f), out declineLabel);
            SetAnchored(inviteDeclineButton.GetComponent<RectTransform>(), new Vector2(0f, 0.5f), new Vector2(518f, 0f), new Vector2(88f, 38f), new Vector2(0f, 0.5f));
            declineLabel.text = "거절";
            inviteDeclineButton.onClick.AddListener(() =>
            {
                if (networkSession is null) networkSession = FindFirstObjectByType<NetworkSessionLauncher>();
                networkSession?.DeclinePendingInvite();
            });
            invitePanel.gameObject.SetActive(false);
        }

        private void BuildGuide()
        {
            // The backdrop ignores raycasts so it never swallows taps or clicks meant for controls
            // underneath it.
            compactGuideBackdrop = CreatePanel("Compact Input Guide Backdrop", safeRoot, new Color(0.02f, 0.03f, 0.075f, 0.86f)).GetComponent<Image>();
            compactGuideBackdrop.raycastTarget = false;
            SetAnchored(compactGuideBackdrop.rectTransform, Vector2.zero, new Vector2(12f, 8f), new Vector2(1000f, 80f), Vector2.zero);
            compactGuideBackdrop.gameObject.SetActive(false);
            // By default the guide is a single 18-point line that may run past its 1000-unit box;
            // ApplyCombatGuideLayout switches it between this form and a wrapped compact form.
            guideText = CreateText("Input Guide", safeRoot, 18, TextAnchor.MiddleLeft, new Color(0.72f, 0.76f, 0.9f), true);
            guideText.horizontalOverflow = HorizontalWrapMode.Overflow;
            SetAnchored(guideText.rectTransform, Vector2.zero, new Vector2(20f, 12f), new Vector2(1000f, 28f), Vector2.zero);
            // This is a bare rect with no graphic, placed exactly over the single-line guide;
            // ApplyCombatGuideLayout sizes it and decides when it is active.
            fullGuideReservation = CreateRect("Full Input Guide Reservation", safeRoot);
            SetAnchored(fullGuideReservation, Vector2.zero, new Vector2(20f, 12f), new Vector2(1000f, 28f), Vector2.zero);
            fullGuideReservation.gameObject.SetActive(false);
        }

        /// <summary>
        /// Lays out the guide for the given text. In compact mode it wraps at 1000 units with a
        /// scaled font and an auto-sized backdrop; otherwise it is one 18-point line whose width is
        /// mirrored by the reservation rect. The frame number is recorded on each call.
        /// </summary>
        private void ApplyCombatGuideLayout(string guide, bool compactGuide, float guideScale)
        {
            DevelopmentCombatGuideAppliedFrame = Time.frameCount;
            guideText.text = guide;
            // The compact size shrinks as guideScale grows, so guideScale must be positive. For
            // example, 0.8 gives CeilToInt(17.5) = 18 and 1.25 gives CeilToInt(11.2) = 12.
            guideText.fontSize = compactGuide ? Mathf.CeilToInt(14f / guideScale) : 18;
            guideText.horizontalOverflow = compactGuide ? HorizontalWrapMode.Wrap : HorizontalWrapMode.Overflow;
            // Font size and wrap mode are set first so that preferredHeight measures the new
            // layout. A measured height of 95.3 gives 98; anything under 70 is held at the 72
            // minimum.
            guideText.rectTransform.sizeDelta = new Vector2(1000f, compactGuide
                ? Mathf.Max(72f, Mathf.Ceil(guideText.preferredHeight + 2f)) : 28f);
            // The backdrop follows the guide's own active flag, so a hidden guide never leaves an
            // empty backdrop on screen.
            bool showBackdrop = compactGuide && guideText.gameObject.activeSelf;
            compactGuideBackdrop.gameObject.SetActive(showBackdrop);
            fullGuideReservation.sizeDelta = new Vector2(Mathf.Max(1000f, Mathf.Ceil(guideText.preferredWidth)), 28f);
            // The reservation is active only in non-compact mode, off mobile, and while the guide
            // itself is active.
            fullGuideReservation.gameObject.SetActive(!Application.isMobilePlatform && !compactGuide && guideText.gameObject.activeSelf);
            // The backdrop width is the text width plus 28, clamped between 300 and 1000: 500
            // gives 528, 1200 gives 1000 and 200 gives 300. Its height is the guide rect's height
            // plus 14, at least 80, so a 72-high guide gets an 86-high backdrop.
            if (showBackdrop)
                compactGuideBackdrop.rectTransform.sizeDelta = new Vector2(
                    Mathf.Min(1000f, Mathf.Max(300f, guideText.preferredWidth + 28f)),
                    Mathf.Max(80f, guideText.rectTransform.rect.height + 14f));
        }

        /// <summary>
        /// A tap on a touch action button shows the combat guide again for the same 6 seconds of
        /// unscaled time that entering combat gives it.
        /// </summary>
        private void ShowCameraGuide() => combatGuideVisibleUntil = Time.unscaledTime + 6f;

        private void BuildMobileControls()
        {
            // Review layout applies only when ManualPlayReview is on and an exact
            // `-ascentLegacyMobileCombatLayout` argument is on the command line. It narrows the
            // action buttons from 190 to 150 and the focus button from 206 to 124. Because the
            // focus button loses 82 units, rally and danger shift left by the same 82: 441 to 359
            // and 575 to 493.
            bool primaryPlayReview = DevelopmentStorageScope.ManualPlayReview &&
                                     Array.IndexOf(Environment.GetCommandLineArgs(),
                                         "-ascentLegacyMobileCombatLayout") >= 0;
            float actionWidth = primaryPlayReview ? 150f : 190f;
            float touchScale = UiScaleSettings.TouchControlScale;
            // Touch label sizes scale from an 18-point base. A TouchControlScale of 1.5, for
            // example, gives 27.
            int actionFontSize = Mathf.RoundToInt(18f * touchScale);

            mobileRoot = CreateRect("Mobile Controls", safeRoot); Stretch(mobileRoot, 0f);

            RectTransform joystick = CreatePanel("Move Joystick", mobileRoot, new Color(0.06f, 0.08f, 0.16f, 0.78f));
            SetAnchored(joystick, Vector2.zero, new Vector2(32f, 50f), new Vector2(170f, 170f), Vector2.zero);

            Text moveText = CreateText("Move Label", joystick, actionFontSize, TextAnchor.UpperCenter, new Color(0.75f, 0.82f, 0.96f), true);
            moveText.text = "이동";
            moveText.font = AscentUiFonts.Emphasis;
            // Each touch label is recorded with its unscaled base size, 18 here and 14 for revive,
            // next to the scaled size applied now.
            touchFonts.Add((moveText, 18));
            Stretch(moveText.rectTransform, 12f);

            RectTransform knob = CreatePanel("Knob", joystick, new Color(0.22f, 0.58f, 0.9f, 0.9f));
            SetAnchored(knob, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(54f, 54f), new Vector2(0.5f, 0.5f));
            VirtualJoystick stick = joystick.gameObject.AddComponent<VirtualJoystick>();
            // The joystick drives mobileInput and moves the knob created just above as its handle.
            stick.Initialize(mobileInput, knob);

            attackButton = CreateButton("Attack", mobileRoot, new Color(0.42f, 0.5f, 0.68f, 0.94f), out attackText);
            // The action buttons stack up the right edge at 48, 120, 192 and 264, a 72-unit step
            // made of a 62-unit height plus a 10-unit gap.
            SetAnchored(attackButton.GetComponent<RectTransform>(), new Vector2(1f, 0f), new Vector2(-30f, 48f), new Vector2(actionWidth, 62f), new Vector2(1f, 0f));
            attackText.text = "공격";
            // Attack, dash and skill taps all re-show the combat guide. No other click handler is
            // attached to them here, and only the attack label gets text in this method.
            attackButton.onClick.AddListener(ShowCameraGuide);
            dashButton = CreateButton("Dash", mobileRoot, new Color(0.15f, 0.55f, 0.82f, 0.94f), out dashText);
            SetAnchored(dashButton.GetComponent<RectTransform>(), new Vector2(1f, 0f), new Vector2(-30f, 120f), new Vector2(actionWidth, 62f), new Vector2(1f, 0f));
            dashButton.onClick.AddListener(ShowCameraGuide);
            skillButton = CreateButton("Skill", mobileRoot, new Color(0.5f, 0.25f, 0.72f, 0.94f), out skillText);
            SetAnchored(skillButton.GetComponent<RectTransform>(), new Vector2(1f, 0f), new Vector2(-30f, 192f), new Vector2(actionWidth, 62f), new Vector2(1f, 0f));
            skillButton.onClick.AddListener(ShowCameraGuide);

            Text[] actionTexts = { attackText, dashText, skillText };
            foreach (Text text in actionTexts)
            {
                // Rich text is turned off for the action labels, and the font size set by
                // CreateButton is replaced with the scaled size.
                text.supportRichText = false; text.lineSpacing = 1.05f;
                text.fontSize = actionFontSize;
                touchFonts.Add((text, 18));
                // The 6-unit inset is applied only outside review layout, and only to labels that
                // are LocalizedUiText.
                if (!primaryPlayReview && text is LocalizedUiText touchLabel) touchLabel.HorizontalGeometryInset = 6f;
            }

            reviveButton = CreateButton("Revive", mobileRoot, new Color(0.18f, 0.65f, 0.56f, 0.96f), out reviveText);
            // Revive sits above skill on the same 72-unit step, but its width is a fixed 176
            // rather than actionWidth.
            SetAnchored(reviveButton.GetComponent<RectTransform>(), new Vector2(1f, 0f), new Vector2(-30f, 264f), new Vector2(176f, 62f), new Vector2(1f, 0f));
            reviveText.text = "길게 눌러 소생";
            reviveText.fontSize = Mathf.RoundToInt(14f * touchScale);
            touchFonts.Add((reviveText, 14));
            reviveText.lineSpacing = 1.05f; reviveText.supportRichText = false;
            HoldReviveButton hold = reviveButton.gameObject.AddComponent<HoldReviveButton>();
            // Reviving is a hold action handled by HoldReviveButton against mobileInput; the
            // button has no onClick listener.
            hold.Initialize(mobileInput);

            Button focusButton = CreateButton("Focus Command", mobileRoot, new Color(0.72f, 0.18f, 0.3f, 0.94f), out Text focusText);
            // In the normal layout, focus spans 225 to 431, rally starts 10 later at 441 and ends
            // at 565, and danger starts at 575. Review layout keeps the same 10-unit gaps: 225 +
            // 124 + 10 = 359 and 359 + 124 + 10 = 493.
            SetAnchored(focusButton.GetComponent<RectTransform>(), Vector2.zero, new Vector2(225f, 52f), new Vector2(primaryPlayReview ? 124f : 206f, 48f), Vector2.zero);
            focusText.fontSize = actionFontSize;
            touchFonts.Add((focusText, 18));
            // The lambdas read mobileInput when clicked, so the command goes to whatever the field
            // holds at that moment.
            focusText.text = "집중 공격"; focusButton.onClick.AddListener(() => mobileInput.FocusCommand());
            if (!primaryPlayReview && focusText is LocalizedUiText focusLabel) focusLabel.HorizontalGeometryInset = 6f;

            Button rallyButton = CreateButton("Rally Command", mobileRoot, new Color(0.12f, 0.48f, 0.7f, 0.94f), out Text rallyText);
            SetAnchored(rallyButton.GetComponent<RectTransform>(), Vector2.zero, new Vector2(primaryPlayReview ? 359f : 441f, 52f), new Vector2(124f, 48f), Vector2.zero);
            rallyText.fontSize = actionFontSize;
            touchFonts.Add((rallyText, 18));
            rallyText.text = "집결"; rallyButton.onClick.AddListener(() => mobileInput.RallyCommand());
            Button dangerButton = CreateButton("Danger Command", mobileRoot, new Color(0.78f, 0.38f, 0.12f, 0.94f), out Text dangerText);
            SetAnchored(dangerButton.GetComponent<RectTransform>(), Vector2.zero, new Vector2(primaryPlayReview ? 493f : 575f, 52f), new Vector2(124f, 48f), Vector2.zero);
            dangerText.fontSize = actionFontSize;
            touchFonts.Add((dangerText, 18));
            dangerText.text = "회피"; dangerButton.onClick.AddListener(() => mobileInput.DangerCommand());

            // The relic vote panel is bottom-centred on safeRoot rather than mobileRoot, so it
            // does not follow mobileRoot's active state. It starts hidden.
            specialistRelicVoteRoot = CreatePanel("Specialist Relic Vote", safeRoot, new Color(0.025f, 0.035f, 0.09f, 0.97f));
            SetAnchored(specialistRelicVoteRoot, new Vector2(0.5f, 0f), new Vector2(0f, 32f), new Vector2(680f, 126f), new Vector2(0.5f, 0f));
            specialistRelicVoteTitle = CreateText("Relic Vote Title", specialistRelicVoteRoot, 18, TextAnchor.MiddleCenter, new Color(0.78f, 0.65f, 1f), true);
            SetAnchored(specialistRelicVoteTitle.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, -8f), new Vector2(650f, 28f), new Vector2(0.5f, 1f));
            for (int index = 0; index < specialistRelicVoteButtons.Length; index++)
            {
                // A per-iteration copy is captured so each button submits its own index, not the
                // loop's final value.
                int captured = index;
                specialistRelicVoteButtons[index] = CreateButton($"Relic Vote {index + 1}", specialistRelicVoteRoot,
                    new Color(0.28f, 0.2f, 0.52f, 0.98f), out specialistRelicVoteTexts[index]);
                specialistRelicVoteTexts[index].fontSize = 15;
                SetAnchored(specialistRelicVoteButtons[index].GetComponent<RectTransform>(), new Vector2(0.5f, 0f),
                    new Vector2((index - 1f) * 215f, 10f), new Vector2(200f, 72f), new Vector2(0.5f, 0f));
                specialistRelicVoteButtons[index].onClick.AddListener(() =>
                {
                    // The vote goes to the active expedition state at click time; when none is
                    // active, the click does nothing.
                    NetworkExpeditionState.Active?.SubmitSpecialistRelicVote(captured);
                });
            }
            specialistRelicVoteRoot.gameObject.SetActive(false);
        }

        /// <summary>
        /// Builds a centred 290 × 64 badge with an arrow glyph and a target label; it starts
        /// hidden.
        /// </summary>
        private void BuildReviveDirectionIndicator()
        {
            reviveDirectionRoot = CreatePanel("Revive Direction", safeRoot, new Color(0.035f, 0.11f, 0.12f, 0.94f));
            reviveDirectionRoot.sizeDelta = new Vector2(290f, 64f);
            // Anchors and pivot are all set to the centre, so the badge's anchored position is
            // measured from the middle of the safe area.
            reviveDirectionRoot.anchorMin = reviveDirectionRoot.anchorMax = reviveDirectionRoot.pivot = new Vector2(0.5f, 0.5f);
            reviveDirectionArrow = CreateText("Direction", reviveDirectionRoot, 24, TextAnchor.MiddleCenter,
                new Color(0.42f, 1f, 0.82f), true);
            // The 38-wide arrow is centred 23 units in, spanning 4 to 42, and the label starts at
            // 49, leaving a 7-unit gap.
            SetAnchored(
                reviveDirectionArrow.rectTransform,
                new Vector2(0f, 0.5f),
                new Vector2(23f, 0f),
                new Vector2(38f, 38f),
                new Vector2(0.5f, 0.5f)
            );
            reviveDirectionArrow.text = "▲";
            reviveDirectionText = CreateText("Target", reviveDirectionRoot, 16, TextAnchor.MiddleLeft,
                new Color(0.88f, 1f, 0.97f), true);
            // Here the 6-unit inset is applied everywhere except on mobile platforms, independent
            // of the review flag used for the touch labels.
            if (!Application.isMobilePlatform && reviveDirectionText is LocalizedUiText directionLabel)
                directionLabel.HorizontalGeometryInset = 6f;
            SetAnchored(reviveDirectionText.rectTransform, new Vector2(0f, 0.5f), new Vector2(49f, 0f),
                new Vector2(232f, 52f), new Vector2(0f, 0.5f));
            reviveDirectionText.font = AscentUiFonts.Emphasis; reviveDirectionText.supportRichText = false;
            reviveDirectionText.lineSpacing = 1.05f;
            reviveDirectionRoot.gameObject.SetActive(false);
        }
    }
}
