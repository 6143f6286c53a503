/*
 * Drives the runtime HUD's co-op party panel, the hero intro banner, and the modal decision and
 * result panels from per-frame game and network session state. UpdateModalPanels is the per-frame
 * entry for the modal panels: it updates the blessing, route, room-transition and result panels,
 * then refreshes the pause and settings presentation. The party panel rebuilds its rows on a
 * 0.1-second timer, filling the local owner first, then remote members, then empty slots. The
 * host's kick buttons are mapped to rows through partyKickTargets and partyKickRowIndices. The
 * network session reference is looked up lazily and cached in networkSession, which the other
 * methods read.
 */
using System;
using SceneManager = UnityEngine.SceneManagement.SceneManager;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public sealed partial class AscentRuntimeUi : MonoBehaviour
    {
        /// <summary>
        /// Shows the party panel whenever a session is running or reconnecting. It is hidden during
        /// hero choice and boss presentation, and after the run ends unless the party-defeat signal
        /// is showing. The header and buttons update every call; member rows refresh only when the
        /// throttle timer expires.
        /// </summary>
        void UpdatePartyPanel()
        {
            // The session is resolved lazily and cached, so later calls skip the scene search
            // until the reference becomes null.
            if (networkSession == null) networkSession = FindFirstObjectByType<NetworkSessionLauncher>();
            bool active = networkSession != null && (networkSession.IsRunning || networkSession.IsReconnecting);
            NetworkExpeditionState expeditionState = NetworkExpeditionState.Active;
            bool defeatFeedback = expeditionState != null && expeditionState.PartyDefeatSignalVisible;
            // While the run is over or complete, the panel stays up only if the defeat feedback is
            // visible, so a party wipe can still show its rescue countdown.
            partyPanel.gameObject.SetActive(active && !game.ChoosingHero && (!game.IsRunOver && !game.IsRunComplete || defeatFeedback) && !game.IsBossPresentationPlaying);
            if (!active) return;
            // With no expedition state this falls back to the default defeat struct, and the
            // exposed grace flag below stays false because defeatFeedback is false.
            NetworkPartyDefeatState defeat = expeditionState == null ? default : expeditionState.PartyDefeatState;
            PartyHudDefeatGraceVisible = defeatFeedback && defeat.Phase == NetworkPartyDefeatPhase.Waiting;
            PartyHudDefeatFeedbackVisible = defeatFeedback;
            string rescuerDetail = defeat.RescuerName.ToString().ToUpperInvariant();
            // Three phases are handled: Waiting shows the rescuer and the remaining grace to one
            // decimal, Recovered shows the rescuer, and any other phase shows the closing label.
            // An empty or whitespace rescuer name drops the " · name" segment.
            string defeatDetail = defeat.Phase == NetworkPartyDefeatPhase.Waiting
                ? $"구조자 복귀 대기{(string.IsNullOrWhiteSpace(rescuerDetail) ? string.Empty : " · " + rescuerDetail)} · {expeditionState.PartyDefeatGraceRemaining:0.0}초"
                : defeat.Phase == NetworkPartyDefeatPhase.Recovered
                    ? "구조자 복귀" + (string.IsNullOrWhiteSpace(rescuerDetail) ? string.Empty : " · " + rescuerDetail)
                    : "구조 대기 종료";
            string diagnostics = $"협동 파티 {networkSession.ConnectedPlayers}/3  ·  {networkSession.NetworkDiagnosticsSummary}";
            partyTitleText.text = defeatFeedback ? defeatDetail + "  //  " + diagnostics : diagnostics;
            // Ready, lock and transfer controls only respond while the pause menu is open with
            // settings hidden. The transfer button is additionally limited to the host.
            bool pauseInteractive = PauseMenuOpen && !settingsVisible;
            partyReadyButton.gameObject.SetActive(pauseInteractive);
            partyLockButton.gameObject.SetActive(pauseInteractive);
            partyTransferButton.gameObject.SetActive(pauseInteractive && networkSession.IsHost);
            if (!pauseInteractive)
            {
                foreach (Button removeButton in partyKickButtons) removeButton.gameObject.SetActive(false);
            }
            partyReadyText.text = networkSession.IsLocalReady ? "준비 완료 ✓" : "준비하기";
            SetButtonColor(partyReadyButton, networkSession.IsLocalReady ? new Color(0.16f, 0.58f, 0.42f, 0.96f) : new Color(0.48f, 0.2f, 0.24f, 0.96f));
            // Locking is gated on CanManageParty rather than IsHost. The label and colour still
            // reflect the current lock state even when the button is disabled.
            partyLockButton.interactable = networkSession.CanManageParty;
            partyLockText.text = networkSession.IsLobbyLocked ? "방 잠김" : "방 잠그기";
            SetButtonColor(partyLockButton, networkSession.IsLobbyLocked ? new Color(0.58f, 0.22f, 0.25f, 0.96f) : new Color(0.24f, 0.34f, 0.5f, 0.96f));
            // The transfer button stays usable while a migration plan exists, so the same button
            // cancels a pending hand-off.
            partyTransferButton.interactable = networkSession.HasHostMigrationPlan || networkSession.CanTransferHost;
            partyTransferText.text = networkSession.HasHostMigrationPlan ? "위임 취소" : "방장 위임";
            SetButtonColor(partyTransferButton, networkSession.HasHostMigrationPlan ? new Color(0.58f, 0.22f, 0.32f, 0.96f) : new Color(0.38f, 0.27f, 0.56f, 0.96f));
            // Unscaled time drives the throttle, so rows keep refreshing at the same rate whatever
            // the game's time scale. Rows rebuild at most once per 0.1 seconds.
            partyRefreshRemaining -= Time.unscaledDeltaTime;
            if (partyRefreshRemaining > 0f) return;
            partyRefreshRemaining = 0.1f;
            // The exposed counters and flags are reset before the member passes, so each refresh
            // reports only the members counted in this pass.
            PartyHudVisibleMembers = 0;
            PartyHudSkillCooldownMembers = 0;
            PartyHudRoleMask = 0;
            PartyHudReviveInterruptionVisible = false;
            PartyHudReviveProtectionVisible = false;
            PartyHudReviveProtectionEndingVisible = false;
            int rowIndex = 0;
            int remoteIndex = 0;
            // All kick buttons are hidden first; UpdatePartyHudMember re-enables one per remote
            // member when the local player is host. Stale targets from the previous refresh
            // therefore never stay visible.
            for (int buttonIndex = 0; buttonIndex < partyKickButtons.Length; buttonIndex++) partyKickButtons[buttonIndex].gameObject.SetActive(false);
            // This first pass places only the locally owned player, so the local player takes row
            // 0 ahead of every remote member.
            foreach (CoopNetworkPlayer member in CoopNetworkPlayer.ActivePlayers)
            {
                if (member != null && member.IsSpawned && member.IsOwner) UpdatePartyHudMember(member, ref rowIndex, ref remoteIndex);
            }
            foreach (CoopNetworkPlayer member in CoopNetworkPlayer.ActivePlayers)
            {
                if (member == null || !member.IsSpawned || member.IsOwner) continue;
                UpdatePartyHudMember(member, ref rowIndex, ref remoteIndex);
            }
            // In the pause view every row is shown, including empty slots. Otherwise only filled
            // rows are shown, with at least one so that a reconnecting party still displays its
            // status row.
            int visibleRows = pauseInteractive ? partyHudRows.Length : Mathf.Max(1, rowIndex);
            while (rowIndex < partyHudRows.Length) UpdateEmptyPartyHudRow(rowIndex++);
            for (int index = 0; index < partyHudRows.Length; index++)
                partyHudRows[index].Root.gameObject.SetActive(index < visibleRows);
            if (!pauseInteractive)
            {
                foreach (Button removeButton in partyKickButtons) removeButton.gameObject.SetActive(false);
            }
            // Layout runs before the kick buttons are positioned, so each button reads the final
            // anchored position of its row.
            LayoutPartyHud(pauseInteractive);
            for (int kickIndex = 0; kickIndex < partyKickButtons.Length; kickIndex++)
            {
                if (!partyKickButtons[kickIndex].gameObject.activeSelf) continue;
                // partyKickRowIndices maps the kick slot back to the row its member was drawn in.
                // Each button is set 12 units in from the edge and 5 units below the row's top.
                RectTransform row = partyHudRows[partyKickRowIndices[kickIndex]].Root;
                partyKickButtons[kickIndex].GetComponent<RectTransform>().anchoredPosition = new Vector2(-12f, row.anchoredPosition.y - 5f);
            }
        }

        /// <summary>
        /// Renders one member into the next free row and advances rowIndex. Members beyond the row
        /// count are silently skipped, and the aggregate counters skip them too.
        /// </summary>
        void UpdatePartyHudMember(CoopNetworkPlayer member, ref int rowIndex, ref int remoteIndex)
        {
            if (rowIndex >= partyHudRows.Length) return;
            PartyHudRow row = partyHudRows[rowIndex];
            HeroRoleDefinition role = HeroRoleCatalog.Get(member.RoleId);
            float cooldown = member.SkillCooldownRemaining;
            // A blank display name falls back to a numbered label based on OwnerClientId plus one,
            // so client 0 reads as 1.
            string name = string.IsNullOrWhiteSpace(member.DisplayName) ? $"IXDETRA {member.OwnerClientId + 1}" : member.DisplayName.ToUpper();
            string reviveOwnerName = member.ReviveOwnerDisplayName;
            // Revive interruption is shown only for the locally owned member, since the check
            // requires IsOwner.
            bool interrupted = member.IsOwner && member.ReviveInterruptionVisible;
            // Protection counts as ending once 0.24 seconds or less remain; for example, 0.2
            // seconds left sets PartyHudReviveProtectionEndingVisible.
            bool protectionEnding = member.IsReviveProtected && member.ReviveProtectionRemaining <= 0.24f;
            // The status label takes the first matching case in this order: downed, interrupted,
            // protected, guarding, shielded. Otherwise it shows the owner or connected label.
            string state = member.IsDowned ? PartyHudText.Downed(member.ReviveProgress, member.DownedTimeRemaining, reviveOwnerName)
                : interrupted ? PartyHudText.Interrupted(member.ReviveInterruptionLabel)
                : member.IsReviveProtected ? CombatHudText.Protection(member.ReviveProtectionRemaining)
                : member.IsGuarding ? "방어 중"
                : member.IsPartyShielded ? "방어막"
                : member.IsOwner ? "나" : "연결됨";
            PresentPartyHudMember(row, role, name, state, member.PartyReady, member.IsOwner, member.IsDowned,
                member.Health, member.MaxHealth, member.IsSkillReady, cooldown, member.SkillCooldownDuration);
            PartyHudVisibleMembers++;
            // Each member sets the bit for its RoleId; RoleId 2 sets bit value 4. The byte mask
            // therefore holds role ids 0 through 7.
            PartyHudRoleMask |= (byte)(1 << (int)member.RoleId);
            if (!member.IsSkillReady) PartyHudSkillCooldownMembers++;
            // PartyHudObservedDowned is never reset in UpdatePartyPanel, so once set it stays true
            // across refreshes.
            if (member.IsDowned) PartyHudObservedDowned = true;
            if (interrupted) PartyHudReviveInterruptionVisible = true;
            if (member.IsReviveProtected) PartyHudReviveProtectionVisible = true;
            if (protectionEnding) PartyHudReviveProtectionEndingVisible = true;
            // Only the host gets kick controls, one per remote member, up to the number of kick
            // buttons. Each slot records the target client id and the row used for positioning.
            if (networkSession.IsHost && !member.IsOwner && remoteIndex < partyKickButtons.Length)
            {
                partyKickTargets[remoteIndex] = member.OwnerClientId;
                partyKickRowIndices[remoteIndex] = rowIndex;
                partyKickButtons[remoteIndex].gameObject.SetActive(true);
                // The button is shown for every remote member, but it is only clickable when the
                // session reports that member as kickable.
                partyKickButtons[remoteIndex].interactable = networkSession.CanKickPartyMember(member.OwnerClientId);
                remoteIndex++;
            }
            rowIndex++;
        }

        /// <summary>
        /// Pure presentation of one row from the values passed in; it reads no member or session
        /// state.
        /// </summary>
        static void PresentPartyHudMember(PartyHudRow row, HeroRoleDefinition role, string name, string state,
            bool ready, bool owner, bool downed, float health, float maximum, bool skillReady, float cooldown, float duration)
        {
            // A non-positive maximum yields an empty bar instead of dividing by zero. Otherwise
            // the ratio is clamped to 0 to 1.
            float ratio = maximum <= 0f ? 0f : Mathf.Clamp01(health / maximum);
            // The local owner's row background is tinted 16% toward the role accent, which sets it
            // apart from the flat remote rows.
            row.Root.GetComponent<Image>().color = owner
                ? Color.Lerp(new Color(0.045f, 0.06f, 0.13f, 0.96f), role.AccentColor, 0.16f) : new Color(0.045f, 0.06f, 0.13f, 0.94f);
            row.Accent.color = downed ? new Color(1f, 0.24f, 0.34f) : role.AccentColor;
            row.Identity.color = downed ? new Color(1f, 0.48f, 0.55f)
                : Color.Lerp(role.AccentColor, Color.white, 0.44f);
            row.Identity.text = (owner ? "▶ " : string.Empty) + name + "\n" + role.DisplayName.ToUpper() + " · " + state + (ready ? " · 준비 완료" : string.Empty);
            row.Health.text = $"체력 {health:0}/{maximum:0}";
            row.HealthFill.fillAmount = ratio;
            // At 35 of 100 health the ratio is 0.35, which is not above 0.35, so the bar turns
            // orange. Downed members always show the red fill.
            row.HealthFill.color = downed ? new Color(1f, 0.18f, 0.28f)
                : ratio > 0.35f ? role.AccentColor : new Color(1f, 0.38f, 0.18f);
            row.Skill.text = PartyHudText.Skill(role.KoreanSkillName, downed, skillReady, cooldown);
            // The skill bar fills as cooldown elapses. With 3 seconds left of a 10-second cooldown
            // it shows 1 - 0.3 = 0.7. The 0.01 floor on duration avoids dividing by zero, and
            // downed members show an empty bar.
            row.SkillFill.fillAmount = downed ? 0f : skillReady ? 1f
                : 1f - Mathf.Clamp01(cooldown / Mathf.Max(.01f, duration));
            row.SkillFill.color = skillReady && !downed ? Color.Lerp(role.AccentColor, Color.white, 0.22f)
                : Color.Lerp(role.AccentColor, Color.black, 0.3f);
        }

        /// <summary>
        /// Draws an unoccupied slot with dimmed colours and empty bars. Row 0 shows the
        /// reconnecting message while the session is reconnecting; any other slot shows its
        /// one-based seat number.
        /// </summary>
        void UpdateEmptyPartyHudRow(int rowIndex)
        {
            PartyHudRow row = partyHudRows[rowIndex];
            bool reconnecting = networkSession.IsReconnecting;
            row.Root.GetComponent<Image>().color = new Color(0.025f, 0.032f, 0.07f, 0.75f);
            row.Accent.color = new Color(0.2f, 0.25f, 0.38f, 0.5f);
            row.Identity.color = new Color(0.45f, 0.5f, 0.62f);
            row.Identity.text = reconnecting && rowIndex == 0 ? "재연결 중\n파티 복구 중" : $"자리 {rowIndex + 1}\n참가 대기";
            row.Health.text = "체력 --";
            row.HealthFill.fillAmount = 0f;
            row.HealthFill.color = new Color(0.2f, 0.25f, 0.38f);
            row.Skill.text = "스킬 --";
            row.SkillFill.fillAmount = 0f;
            row.SkillFill.color = new Color(0.2f, 0.25f, 0.38f);
        }

        /// <summary>
        /// Shows the intro banner only while the game reports the intro playing, and fades it by
        /// the remaining time.
        /// </summary>
        void UpdateHeroIntro(PlayerHero player)
        {
            bool visible = game.IsHeroIntroPlaying;
            heroIntroPanel.gameObject.SetActive(visible);
            if (!visible) return;
            UpdateHeroIntroIdentityLayout();
            // Elapsed time is measured against a fixed 2.2-second intro length.
            float elapsed = 2.2f - game.HeroIntroRemaining;
            // Alpha is the lesser of a fast 0.08-second fade-in and a 0.35-second fade-out. With
            // 2.16 seconds remaining, elapsed is 0.04 and alpha 0.5; with 0.175 seconds remaining,
            // alpha is also 0.5.
            heroIntroCanvas.alpha = Mathf.Clamp01(Mathf.Min(elapsed / 0.08f, game.HeroIntroRemaining / 0.35f));
            heroIntroTitleText.text = player.Role.DisplayName.ToUpper() + "  //  IXDETRA AWAKENED";
            heroIntroTitleText.color = Color.Lerp(Color.white, player.Role.AccentColor, 0.62f);
            heroIntroSkillText.text = player.Role.KoreanSkillName + "  ·  " + player.Role.CombatFantasy;
            heroIntroIdentityPlate.color = Color.Lerp(new Color(0.004f, 0.008f, 0.024f, 0.985f),
                new Color(player.Role.AccentColor.r, player.Role.AccentColor.g, player.Role.AccentColor.b, 0.985f), 0.07f);
            heroIntroIdentityAccent.color = Color.Lerp(player.Role.AccentColor, Color.white, 0.18f);
        }

        /// <summary>
        /// Anchors the identity plate bottom-centre of the safe area using
        /// EvaluateHeroIntroIdentityLayout. It then measures the placed plate in safe-area space
        /// and publishes a readiness flag and a diagnostic string.
        /// </summary>
        void UpdateHeroIntroIdentityLayout()
        {
            if (safeRoot == null || heroIntroIdentityRoot == null) return;
            EvaluateHeroIntroIdentityLayout(
                safeRoot.rect.width,
                safeRoot.rect.height,
                out float width,
                out float height,
                out float bottom);
            // Min, max and pivot all sit at bottom-centre, so anchoredPosition.y is the plate's
            // distance from the safe area's bottom edge.
            heroIntroIdentityRoot.anchorMin = new Vector2(0.5f, 0f);
            heroIntroIdentityRoot.anchorMax = new Vector2(0.5f, 0f);
            heroIntroIdentityRoot.pivot = new Vector2(0.5f, 0f);
            heroIntroIdentityRoot.anchoredPosition = new Vector2(0f, bottom);
            heroIntroIdentityRoot.sizeDelta = new Vector2(width, height);
            Rect safe = safeRoot.rect;
            // Bounds are measured after the size and position are written, so they reflect this
            // frame's layout.
            Bounds bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(
                safeRoot,
                heroIntroIdentityRoot);
            // The layout is ready only if the plate is at least 760 wide, keeps 24 units of side
            // margin, sits at least 94 above the safe bottom, and tops out within the lower 36% of
            // the safe height.
            HeroIntroIdentityLayoutReady = width >= 760f
                && bounds.min.x >= safe.xMin + 24f
                && bounds.max.x <= safe.xMax - 24f
                && bounds.min.y >= safe.yMin + 94f
                && bounds.max.y <= safe.yMin + safe.height * 0.36f;
            HeroIntroIdentityLayoutDiagnostic =
                $"plate:{width:0}/{height:0} bottom:{bottom:0} " +
                $"bounds:{bounds.min.x:0}/{bounds.min.y:0}-{bounds.max.x:0}/{bounds.max.y:0} " +
                $"safe:{safe.width:0}x{safe.height:0}";
        }

        /// <summary>
        /// Clears the aspect mask and calls MarkHeroIntroAspect for a 16:9 and a wider 2400x1080
        /// size with bits 1 and 2. It returns true only if the mask ends up exactly 3.
        /// </summary>
        public bool ProbeHeroIntroIdentityAspects()
        {
            HeroIntroIdentityAspectMask = 0;
            MarkHeroIntroAspect(1920f, 1080f, 1);
            MarkHeroIntroAspect(2400f, 1080f, 2);
            return HeroIntroIdentityAspectMask == 3;
        }

        /// <summary>
        /// For a 1920x1080 safe area: width is 1760 clamped to 1180, height is 134 because 1080 is
        /// not below 760, and bottom is 113.4, which stays inside 94 to 126. At 2400x1080 the width
        /// also clamps to 1180.
        /// </summary>
        static void EvaluateHeroIntroIdentityLayout(float safeWidth, float safeHeight,
            out float width, out float height, out float bottom)
        {
            width = Mathf.Clamp(safeWidth - 160f, 760f, 1180f);
            height = safeHeight < 760f ? 112f : 134f;
            bottom = Mathf.Clamp(safeHeight * 0.105f, 94f, 126f);
        }

        void StartNetworkHost()
        {
            // The null-conditional call makes this a no-op when no launcher exists in the scene.
            if (networkSession == null) networkSession = FindFirstObjectByType<NetworkSessionLauncher>();
            networkSession?.StartHost();
        }

        void StartNetworkClient()
        {
            if (networkSession == null) networkSession = FindFirstObjectByType<NetworkSessionLauncher>();
            if (networkSession == null) return;
            // The address is taken from the input field as typed and passed to the session before
            // the client starts.
            networkSession.SetClientAddress(networkAddressInput.text);
            networkSession.StartClient();
        }

        /// <summary>
        /// Scales a decision panel up so its offer text reaches a minimum rendered size, without
        /// letting the panel outgrow the safe area.
        /// </summary>
        void LayoutDecisionPanelReadability(RectTransform panel, Text offerLabel)
        {
            if (panel == null || offerLabel == null || safeRoot == null) return;
            float readabilityScale = 1f;
            // The scaling applies on non-mobile platforms. In manual play-review storage scope, a
            // command-line switch can turn it off.
            bool mobileReadability = !Application.isMobilePlatform;
            if (DevelopmentStorageScope.ManualPlayReview
                && Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentDisableDecisionMenuScale") >= 0)
                mobileReadability = false;
            if (mobileReadability)
            {
                float renderedScale = offerLabel.canvas != null ? offerLabel.canvas.scaleFactor : 1f;
                // Targets about 12 rendered pixels for the offer font, capped at 1.5x. A 10-point
                // font at canvas scale 1 gives 1.2.
                float physicalReadabilityScale = Mathf.Clamp(
                    12f / Mathf.Max(1f, offerLabel.fontSize * renderedScale), 1f, 1.5f);
                // Fit ratios leave 44 units of width and 120 of height for margins. The clamp
                // keeps the result at least 1, so the panel is never shrunk, and it never exceeds
                // the readability target.
                float safeWidth = (safeRoot.rect.width - 44f) / Mathf.Max(1f, panel.rect.width);
                float safeHeight = (safeRoot.rect.height - 120f) / Mathf.Max(1f, panel.rect.height);
                readabilityScale = Mathf.Min(physicalReadabilityScale,
                    Mathf.Max(1f, Mathf.Min(safeWidth, safeHeight)));
            }
            panel.localScale = new Vector3(readabilityScale, readabilityScale, 1f);
        }

        /// <summary>
        /// Per-frame update for every modal panel. Each panel's visibility depends on hero choice
        /// and run-over or run-complete state. The order matters for the result panel, which reads
        /// resultWasVisible before this method updates it.
        /// </summary>
        void UpdateModalPanels(PlayerHero player)
        {
            heroPreviewStage?.SetVisible(game.ChoosingHero);
            UpdateSetupPanels();
            if (game.ChoosingHero && hubVisible) UpdateHub();

            if (networkSession == null) networkSession = FindFirstObjectByType<NetworkSessionLauncher>();
            // In a network run the host follows its own pending upgrade choice, while clients
            // follow the game's flag that the host is choosing a blessing.
            bool networkBoonDecision = networkSession != null && networkSession.IsRunning
                && (networkSession.IsHost ? player.ShowUpgradeChoices : game.HostChoosingBlessing);
            // Once the local player has picked in a network decision, the panel hides for that
            // player while others are still choosing.
            bool localBoonSelected = networkBoonDecision && networkSession.IsLocalBlessingSelected();
            bool showUpgrade = !game.ChoosingHero && (player.ShowUpgradeChoices || networkBoonDecision) && !localBoonSelected
                && !game.IsRunOver && !game.IsRunComplete;
            SetPanel(upgradePanel, showUpgrade, firstUpgradeButton);
            if (showUpgrade)
            {
                LayoutDecisionPanelReadability(upgradePanel, upgradeTexts[0]);
                // Network decisions read offers from the session; local play reads them from the
                // game. Buttons beyond the offer count are hidden.
                BlessingDefinition[] offers = networkBoonDecision
                    ? networkSession.GetLocalBlessingOffers() : game.BlessingOffers;
                for (int index = 0; index < upgradeTexts.Length; index++)
                {
                    bool useful = index < offers.Length;
                    blessingButtons[index].gameObject.SetActive(useful);
                    if (!useful) continue;
                    BlessingDefinition definition = offers[index];
                    upgradeTexts[index].text = definition.Label(player.GetBlessingStacks(definition.Id));
                    SetButtonColor(blessingButtons[index], definition.RarityColor);
                }
                // Boons form the first row; the role switch buttons sit
                // directly below as a second row.
                ConfigureChoiceRow(blessingButtons, roleSwitchButtons);
                ConfigureChoiceRow(roleSwitchButtons, null);
                // Up-navigation from each role button targets the blessing directly above it, or
                // the first upgrade button if that one is inactive. Role buttons index into
                // blessingButtons, so that array needs at least as many entries.
                for (int roleIndex = 0; roleIndex < roleSwitchButtons.Length; roleIndex++)
                {
                    Navigation roleNavigation = roleSwitchButtons[roleIndex].navigation;
                    roleNavigation.selectOnUp = blessingButtons[roleIndex].gameObject.activeInHierarchy
                        ? blessingButtons[roleIndex] : firstUpgradeButton;
                    roleSwitchButtons[roleIndex].navigation = roleNavigation;
                }
            }
            bool showRoute = !game.ChoosingHero && game.ChoosingRoute && !game.IsRunOver && !game.IsRunComplete;
            // Network replicas get no default selection and their route buttons are
            // non-interactable, since the host makes the choice.
            SetPanel(routePanel, showRoute, game.NetworkReplicaActive ? null : firstRouteButton);
            if (showRoute)
            {
                LayoutDecisionPanelReadability(routePanel, routeTexts[0]);
                routeHistoryText.text = "완료  ·  " + game.RouteHistorySummary + "\n" + game.LastRoomEffect;
                for (int index = 0; index < routeButtons.Length; index++)
                {
                    bool useful = index < game.RouteOptions.Length;
                    routeButtons[index].gameObject.SetActive(useful);
                    if (!useful) continue;
                    routeButtons[index].interactable = !game.NetworkReplicaActive;
                    routeButtons[index].GetComponent<RectTransform>().anchoredPosition =
                        new Vector2(game.RouteOptions.Length == 1 ? 0f : index == 0 ? -195f : 195f, -140f);
                    ExpeditionRoomDefinition room = game.RouteOptions[index];
                    routeTexts[index].text = (game.NetworkReplicaActive ? "호스트 선택 대기\n" : string.Empty) + game.RoomRouteLabel(room);
                    // A boss room with the RiftWarden planned overrides the room colour with a
                    // fixed blue.
                    SetButtonColor(routeButtons[index], room.Type == ExpeditionRoomType.Boss
                        && game.PlannedBossArchetype == EnemyArchetype.RiftWarden ? new Color(0.18f, 0.72f, 1f) : room.Color);
                }
            }
            // Navigation is configured after the loop, once each route button's active state has
            // been set.
            if (showRoute) ConfigureChoiceRow(routeButtons, null);

            bool showRoomTransition = game.IsRoomTransitioning && !game.IsRunOver && !game.IsRunComplete;
            SetPanel(roomTransitionPanel, showRoomTransition, null);
            if (showRoomTransition)
            {
                ExpeditionRoomDefinition room = game.CurrentRoom;
                roomTransitionTitleText.text = $"구역 {game.Wave}  ·  {game.CurrentRoomKoreanName}";
                roomTransitionTitleText.color = Color.Lerp(Color.white, game.CurrentRoomColor, 0.62f);
                // The countdown shows the remaining transition time to one decimal place.
                roomTransitionBodyText.text = $"{game.CurrentRoomDescription}\n{room.Risk}  ·  {game.RoomTransitionRemaining:0.0}초 뒤 진입";
            }

            bool showResult = game.IsRunOver || game.IsRunComplete;
            // Party snapshots are refreshed before the default button is chosen, so the selected
            // member's button state is current.
            if (showResult)
            {
                RefreshResultPartyState();
            }
            // The selected result member's button becomes the default only when its index is in
            // range and the button is active; otherwise restart is the default.
            Button resultDefault = selectedResultMember >= 0 && selectedResultMember < resultMemberButtons.Length
                && resultMemberButtons[selectedResultMember].gameObject.activeSelf ? resultMemberButtons[selectedResultMember] : restartButton;
            SetPanel(resultPanel, showResult, resultDefault);
            resultVictoryStage?.SetOutcome(game.IsRunComplete);
            resultVictoryStage?.SetVisible(showResult);
            if (showResult)
            {
                // The podium represents this run's strongest contributor,
                // not the current selection, which is left unchanged.
                ContributionMvpResult mvp = game.ContributionMvp;
                if (game.IsRunComplete) resultVictoryStage?.SetMvpParticipant(mvp.ParticipantId, mvp.Role);
                resultTitleText.text = CombatHudText.ResultTitle(game.IsRunComplete);
                resultTitleText.color = game.IsRunComplete ? new Color(0.38f, 0.95f, 0.72f) : new Color(1f, 0.42f, 0.5f);
                // Lumi players see their best combo out of 3; every other role sees total damage
                // taken.
                string druidSummary = player.Role.Id == HeroRoleId.Lumi ? $"최대 콤보: {player.MaxLumiCombo}/3" : $"받은 피해: {player.DamageTaken:0}";
                string outcome = game.IsRunComplete
                    ? "모든 구역 완료"
                    : EncounterObjectiveText.FailureReason(game.RunEndReason);
                // The seed is zero-padded to six digits, and the fixed build summary for no
                // blessings is swapped for the localized empty label.
                resultBodyText.text = $"{outcome}  ·  {ExpeditionDifficultyCatalog.KoreanName(game.DifficultyId)}  ·  시드 {game.RunSeed:D6}\n" +
                    $"처치 {game.DefeatedEnemies}  ·  시간 {game.RunSeconds:0.0}초  ·  공격 {player.AttacksUsed}  ·  대시 {player.DashesUsed}  ·  스킬 {player.SkillsUsed}\n" +
                    $"정확한 회피 {player.PerfectDodges}  ·  {druidSummary}\n경로  {game.RouteHistorySummary}\n축복  {(player.BuildSummary == "NO BLESSINGS" ? "획득 없음" : player.BuildSummary)}";
                string mvpRole = HeroRoleCatalog.Get(mvp.Role).DisplayName.ToUpper();
                // A blank MVP display name falls back to the role-based identity label.
                string mvpName = string.IsNullOrWhiteSpace(mvp.DisplayName) ? ResultRoleIdentity(mvp.Role)
                    : mvp.DisplayName.ToUpperInvariant();
                string mvpRecord = game.ContributionMvpIsNewPersonalBest ? " · 개인 최고 기록" : string.Empty;
                UpdateResultMemberDetail(mvp, mvpRole, mvpName, mvpRecord);
                UpdateResultPartyStatuses(mvp);
                UpdateResultRematchButton();
                ConfigureResultNavigation();
                UpdateResultRewardPresentation(player);
            }
            // Stored after the result work so that next frame RefreshResultPartyState can tell a
            // first reveal from a continuing one.
            resultWasVisible = showResult;
            RefreshPausePresentation();
            settingsPanel.gameObject.SetActive(settingsVisible);
        }

        /// <summary>
        /// Keeps the result podium's party in sync. On the first visible frame it stamps the reveal
        /// start and applies the snapshots. Later frames reapply them only when a new member
        /// appears, then refresh statuses against the MVP.
        /// </summary>
        void RefreshResultPartyState()
        {
            if (game == null || !(game.IsRunOver || game.IsRunComplete) || resultVictoryStage == null) return;
            // A running session is preferred over a cached stopped one, so post-run rematch state
            // comes from the live launcher.
            networkSession = ResolveNetworkSession();
            ResultPartyMemberSnapshot[] snapshots = game.GetResultPartyMembers();
            if (!resultWasVisible)
            {
                resultRevealStartTime = Time.unscaledTime;
                ApplyResultPartyMembers(snapshots);
            }
            else if (HasNewResultPartyMember(snapshots)) ApplyResultPartyMembers(snapshots);
            UpdateResultPartyStatuses(game.ContributionMvp);
        }

        /// <summary>
        /// Returns the cached session if it is running, otherwise the first running launcher in the
        /// scene. If none is running, it keeps any cached one or falls back to the first launcher
        /// found, which may also be null.
        /// </summary>
        NetworkSessionLauncher ResolveNetworkSession()
        {
            if (networkSession != null && networkSession.IsRunning) return networkSession;
            foreach (NetworkSessionLauncher candidate in FindObjectsByType<NetworkSessionLauncher>(FindObjectsSortMode.None))
            {
                if (candidate == null || !candidate.IsRunning) continue;
                networkSession = candidate;
                return networkSession;
            }
            if (networkSession == null) networkSession = FindFirstObjectByType<NetworkSessionLauncher>();
            return networkSession;
        }

        /// <summary>
        /// Online, continue toggles the local rematch-ready flag, so pressing twice cancels.
        /// Offline, it restarts the run directly.
        /// </summary>
        void HandleResultContinue()
        {
            if (networkSession == null) networkSession = FindFirstObjectByType<NetworkSessionLauncher>();
            if (networkSession != null && networkSession.IsRunning)
            {
                networkSession.SetLocalRematchReady(!networkSession.IsLocalRematchReady);
            }
            else game?.RestartRun();
        }

        /// <summary>
        /// Configures the rematch controls for one of three modes: development status review,
        /// offline, or online. The rematch config panel is only visible online, except in review
        /// mode.
        /// </summary>
        void UpdateResultRematchButton()
        {
            if (networkSession == null) networkSession = FindFirstObjectByType<NetworkSessionLauncher>();
            bool online = networkSession != null && networkSession.IsRunning;
            bool networkPanelVisible = online;
            resultRematchConfigText.transform.parent.gameObject.SetActive(networkPanelVisible);
            if (developmentResultStatusReview)
            {
                resultRematchConfigText.transform.parent.gameObject.SetActive(true);
                // Review mode fills the labels with fixed values: one missing participant with no
                // grace, so the seed label asks to exclude a selected peer. The third party
                // member's name is used when available.
                SetResultRematchLabels(
                    HeroRoleId.Bram,
                    ExpeditionDifficultyId.Ascendant,
                    999999,
                    1,
                    0f,
                    resultPartyMembers.Length > 2 ? resultPartyMembers[2].DisplayName : string.Empty,
                    false,
                    1,
                    3);
                resultRematchRoleButton.interactable = resultRematchDifficultyButton.interactable = false;
                resultRematchSeedButton.interactable = developmentResultControlReview;
            }
            else if (!online)
            {
                resultRestartSelectionLabel = "새 탐험 시작";
                resultRestartText.text = "새 탐험 시작";
                SetButtonColor(restartButton, new Color(0.28f, 0.2f, 0.48f, 0.96f));
            }
            else
            {
                // Only the host may change difficulty. Every player can change their own rematch
                // role.
                bool canConfigure = networkSession.IsHost;
                int missing = networkSession.RematchMissingParticipants;
                float grace = networkSession.RematchReconnectGraceRemaining;
                string missingName = string.Empty;
                // A missing-name is set only when the selected result member is reported Missing
                // by the session. That name enables the exclude-peer seed action.
                if (resultPartyMembers != null && selectedResultMember >= 0
                    && selectedResultMember < resultPartyMembers.Length
                    && networkSession.GetRematchParticipantState(
                        resultPartyMembers[selectedResultMember].ParticipantId) == RematchParticipantState.Missing)
                {
                    missingName = resultPartyMembers[selectedResultMember].DisplayName.ToUpperInvariant();
                }
                bool ready = networkSession.IsLocalRematchReady;
                SetResultRematchLabels(networkSession.LocalRematchRole, networkSession.RematchDifficulty,
                    networkSession.RematchSeed, missing, grace, missingName, ready,
                    networkSession.RematchReadyCount, networkSession.ConnectedPlayers);
                resultRematchRoleButton.interactable = true;
                resultRematchDifficultyButton.interactable = canConfigure;
                // The seed button's role depends on state: changing the seed, or excluding a
                // missing peer when the host can do so and one is selected.
                resultRematchSeedButton.interactable = CanUseResultSeedControl(canConfigure, missing,
                    networkSession.CanExcludeMissingRematchParticipants, !string.IsNullOrWhiteSpace(missingName));
                SetButtonColor(restartButton, ready
                    ? new Color(0.14f, 0.58f, 0.4f, 0.98f)
                    : new Color(0.34f, 0.23f, 0.58f, 0.98f));
            }
        }

        /// <summary>
        /// Builds the rematch labels. The seed control text takes the first matching state: no
        /// missing players, reconnect grace running, no missing peer selected, or a peer selected
        /// for exclusion.
        /// </summary>
        void SetResultRematchLabels(HeroRoleId role, ExpeditionDifficultyId difficulty, int seed,
            int missing, float grace, string selectedMissingName, bool ready, int readyCount, int connected)
        {
            resultSeedSelectionLabel = missing <= 0 ? "다음 탐험 시드 변경"
                : grace > 0f ? "동료 재접속 대기"
                : string.IsNullOrWhiteSpace(selectedMissingName) ? "제외할 동료 선택" : "선택한 동료 제외";
            resultRestartSelectionLabel = ready ? "다시 탐험 준비 취소" : "다시 탐험 준비";
            string difficultyName = ExpeditionDifficultyCatalog.KoreanName(difficulty);
            resultRematchConfigText.text = $"다음 탐험 · {difficultyName} · 시드 {seed:D6}" + (missing > 0 ? $" · 대기 {missing}명" : string.Empty);
            resultRematchRoleText.text = "내 역할\n" + HeroRoleCatalog.Get(role).DisplayName.ToUpper();
            resultRematchDifficultyText.text = "난이도\n" + difficultyName;
            // With 1 missing and 4.2 seconds of grace, the text shows 1 reconnecting and 5 seconds
            // left, because the remaining time is rounded up.
            resultRematchSeedText.text = missing <= 0 ? $"시드\n{seed:D6}"
                : grace > 0f ? $"재접속 {missing}명\n{Mathf.CeilToInt(grace)}초 남음"
                : string.IsNullOrWhiteSpace(selectedMissingName) ? $"연결 끊김 {missing}명\n동료 선택"
                : "제외 대상\n" + CompactResultName(selectedMissingName, 8);
            // The ready count is shown against connected players, for example 2/3, and the ready
            // label notes that pressing again cancels.
            resultRestartText.text = ready ? $"준비 완료 ✓ · {readyCount}/{connected}\n다시 누르면 취소" : $"다시 탐험 준비 · {readyCount}/{connected}";
        }
    }
}
