/*
 * Drives the result screen's party roster and the pause menu. ApplyResultPartyMembers stores the
 * roster snapshots, derives the expected role mask, count and cosmetic signature, then
 * ConfigureResultMemberButtons shows only participant seats and selects the MVP's seat. Per-frame
 * passes colour each seat's rematch status, build the detail text and medals by comparing members
 * with the party's best stats, and animate the reward cards in unscaled time. TogglePauseMenu
 * chooses between a network overlay and a real local pause, remembers the selection it replaced
 * and restores it on close. Leaving a session takes two presses within three seconds, and
 * MaintainGamepadFocus picks a default control for each game state.
 */
using System;
using System.Globalization;
using System.Text;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
namespace Bririno.Ascent
{
    public sealed partial class AscentRuntimeUi : MonoBehaviour
    {
        /// <summary>
        /// Only the host can use this control. With nobody missing it is always usable; with
        /// missing participants it also needs exclusion to be allowed and the selected seat to be
        /// one of the missing. Example: host, missing=2, canExclude=true, selectedMissing=false
        /// gives false.
        /// </summary>
        private static bool CanUseResultSeedControl(bool host, int missing, bool canExclude, bool selectedMissing)
            => host && (missing <= 0 || (canExclude && selectedMissing));

        /// <summary>
        /// One button, two actions: while any rematch participant is missing it excludes the
        /// selected seat's participant, otherwise it rerolls the host's rematch seed. The
        /// development review mode makes the button do nothing.
        /// </summary>
        private void HandleRematchSeedOrMissing()
        {
            if (developmentResultStatusReview) return;
            // The launcher is looked up only while the cached field is null, so the scene search
            // does not repeat once it is found.
            if (networkSession == null) networkSession = FindFirstObjectByType<NetworkSessionLauncher>();
            if (networkSession == null) return;
            if (networkSession.RematchMissingParticipants > 0)
            {
                // The bounds check guards against a selection index left over from a different or
                // shorter roster.
                if (resultPartyMembers != null
                    && selectedResultMember >= 0
                    && selectedResultMember < resultPartyMembers.Length)
                    networkSession.ExcludeMissingRematchParticipant(resultPartyMembers[selectedResultMember].ParticipantId);
            }
            else networkSession.RerollHostRematchSeed();
        }

        /// <summary>
        /// Refreshes every participant seat's status line. The count is the smaller of the snapshot
        /// and label arrays, so neither array is indexed past its end.
        /// </summary>
        private void UpdateResultPartyStatuses(ContributionMvpResult mvp)
        {
            if (networkSession == null) networkSession = FindFirstObjectByType<NetworkSessionLauncher>();
            if (resultPartyMembers == null) return;
            int count = Mathf.Min(resultPartyMembers.Length, resultMemberButtonTexts.Length);
            for (int i = 0; i < count; i++)
            {
                ResultPartyMemberSnapshot member = resultPartyMembers[i];
                if (!member.IsParticipant) continue;
                bool lateReturn = false;
                // A spawned active player whose UserId matches the participant and who is flagged
                // as a late result return overrides whatever state the session reports.
                foreach (CoopNetworkPlayer player in CoopNetworkPlayer.ActivePlayers)
                    if (player != null
                        && player.IsSpawned
                        && player.UserId == member.ParticipantId
                        && player.IsLateResultReturn)
                    {
                        lateReturn = true;
                        break;
                    }
                // Priority order: late return first, then the session's per-participant state
                // while it runs, and Ready when there is no running session, so offline results
                // show everyone as ready.
                RematchParticipantState state = lateReturn
                    ? RematchParticipantState.LateReturn
                    : networkSession != null && networkSession.IsRunning
                        ? networkSession.GetRematchParticipantState(member.ParticipantId)
                        : RematchParticipantState.Ready;
                // The same reconnect grace time is passed to every seat, because the session
                // exposes one shared countdown.
                float remaining = networkSession != null ? networkSession.RematchReconnectGraceRemaining : 0f;
                // Review mode discards the real values and shows a fixed sample: seat 0 Ready,
                // seat 1 Reconnect, every later seat Missing, each with 9 seconds remaining.
                if (developmentResultStatusReview)
                {
                    state = i == 0 ? RematchParticipantState.Ready
                        : i == 1 ? RematchParticipantState.Reconnect
                        : RematchParticipantState.Missing;
                    remaining = 9f;
                }
                ApplyResultMemberStatus(i, member, mvp, state, remaining);
            }
        }

        /// <summary>
        /// Writes a two-line seat label: the identity line, then the status wrapped in a rich-text
        /// colour tag. ColorUtility's RGB hex drops alpha. The same colour goes to the 3D victory
        /// stage so both views match.
        /// </summary>
        private void ApplyResultMemberStatus(int index, ResultPartyMemberSnapshot member,
            ContributionMvpResult mvp, RematchParticipantState state, float remaining)
        {
            string status = CombatHudText.ResultParticipantStatus(state, remaining);
            // Any state without its own arm falls to the pale blue default.
            Color color = state switch
            {
                RematchParticipantState.Ready => new Color(0.30f, 1.00f, 0.65f),
                RematchParticipantState.Reconnect => new Color(1.00f, 0.72f, 0.20f),
                RematchParticipantState.Missing => new Color(1.00f, 0.28f, 0.32f),
                RematchParticipantState.LateReturn => new Color(0.72f, 0.48f, 1.00f),
                RematchParticipantState.Left => new Color(0.55f, 0.58f, 0.65f),
                _ => new Color(0.55f, 0.78f, 1.00f)
            };
            resultMemberButtonTexts[index].text = ResultMemberIdentityLabel(member, mvp)
                + "\n<color=#" + ColorUtility.ToHtmlStringRGB(color) + ">" + status + "</color>";
            resultVictoryStage?.SetParticipantStatus(member.ParticipantId, state, color);
        }

        /// <summary>
        /// Hides seats with no snapshot or a non-participant snapshot, then selects the seat whose
        /// participant is the MVP. When no visible seat matches, index 0 is passed.
        /// SelectResultMember ignores it if seat 0 is not a participant, and selectedResultMember
        /// stays at the 0 set here. With duplicate MVP ids the last match wins.
        /// </summary>
        private void ConfigureResultMemberButtons(ContributionMvpResult mvp)
        {
            selectedResultMember = 0;
            int firstParticipant = 0;
            // The label array is indexed with the same i as the button array, so it must be at
            // least as long as resultMemberButtons.
            for (int i = 0; i < resultMemberButtons.Length; i++)
            {
                bool visible = resultPartyMembers != null && i < resultPartyMembers.Length
                    && resultPartyMembers[i].IsParticipant;
                resultMemberButtons[i].gameObject.SetActive(visible);
                if (!visible) continue;
                ResultPartyMemberSnapshot member = resultPartyMembers[i];
                if (member.ParticipantId == mvp.ParticipantId) firstParticipant = i;
                resultMemberButtonTexts[i].text = ResultMemberIdentityLabel(member, mvp);
            }
            SelectResultMember(firstParticipant);
            ConfigureResultNavigation();
        }

        /// <summary>
        /// Reports whether the live roster brings someone the stored one lacks. A null live roster
        /// counts as a change only when members were stored. More live entries always count as new,
        /// and fewer never do, since departures are not arrivals. For equal lengths, each live
        /// entry must match a stored entry on id, role and cosmetic. Example: stored A as Lumi,
        /// live A as Bram gives true.
        /// </summary>
        private bool HasNewResultPartyMember(ResultPartyMemberSnapshot[] liveMembers)
        {
            if (liveMembers == null) return resultPartyMembers != null && resultPartyMembers.Length > 0;
            if (resultPartyMembers == null || liveMembers.Length > resultPartyMembers.Length) return true;
            if (liveMembers.Length < resultPartyMembers.Length) return false;
            foreach (ResultPartyMemberSnapshot member in liveMembers)
            {
                bool found = false;
                foreach (ResultPartyMemberSnapshot previous in resultPartyMembers)
                    if (previous.ParticipantId == member.ParticipantId && previous.Role == member.Role
                        && previous.Cosmetic == member.Cosmetic)
                    {
                        found = true;
                        break;
                    }
                if (!found) return true;
            }
            return false;
        }

        /// <summary>
        /// A null roster becomes an empty array so later loops need no null checks. Only
        /// participants feed the expected count, role bitmask and cosmetic signature. The buttons
        /// are rebuilt with the game's current MVP.
        /// </summary>
        private void ApplyResultPartyMembers(ResultPartyMemberSnapshot[] members)
        {
            resultPartyMembers = members ?? Array.Empty<ResultPartyMemberSnapshot>();
            expectedResultCosmeticSignature = 0;
            expectedResultParticipantMask = 0;
            expectedResultParticipantCount = 0;
            int seat = 0;
            foreach (ResultPartyMemberSnapshot member in resultPartyMembers)
                if (member.IsParticipant)
                {
                    expectedResultParticipantCount++;
                    // One bit per role id. Two participants with the same role set the same bit
                    // once, so the count and the mask can disagree.
                    expectedResultParticipantMask |= 1 << (int)member.Role;
                    // Two bits per participant seat, counted over participants only and not array
                    // positions. Example: a second participant with cosmetic value 2 adds 2 << 2 =
                    // 8.
                    expectedResultCosmeticSignature |= (int)member.Cosmetic << (seat++ * 2);
                }
            resultVictoryStage?.SetPartyMembers(resultPartyMembers);
            ConfigureResultMemberButtons(game.ContributionMvp);
        }

        /// <summary>
        /// Rejects an out-of-range or non-participant index silently, keeping the previous
        /// selection. The selection counter rises on every accepted call, including a reselection
        /// of the same seat.
        /// </summary>
        private void SelectResultMember(int index)
        {
            if (resultPartyMembers == null || index < 0 || index >= resultPartyMembers.Length
                || index >= resultMemberButtons.Length || !resultPartyMembers[index].IsParticipant) return;
            selectedResultMember = index;
            resultDetailSelections++;
            ResultPartyMemberSnapshot focused = resultPartyMembers[index];
            resultVictoryStage?.FocusParticipant(focused.ParticipantId);
            for (int i = 0; i < resultMemberButtons.Length; i++)
            {
                // Hidden seats are not restyled, so their stale style is irrelevant until
                // ConfigureResultMemberButtons shows them again.
                if (!resultMemberButtons[i].gameObject.activeSelf) continue;
                HeroRoleDefinition role = HeroRoleCatalog.Get(resultPartyMembers[i].Role);
                Button button = resultMemberButtons[i];
                // The selected seat's background moves 12% toward its role accent and the others
                // only 3.5%, so the difference in tint marks the selection.
                button.GetComponent<Image>().color = ResultMemberBackground(role.AccentColor, i == index);
                var colors = button.colors;
                // Unity's colour-tint transition multiplies the Image colour, so white tints keep
                // the role background visible; only a press darkens it to 80%.
                colors.highlightedColor = colors.selectedColor = colors.normalColor = Color.white;
                colors.pressedColor = new Color(0.8f, 0.8f, 0.8f, 1f);
                button.colors = colors;
                var outline = button.GetComponent<Outline>();
                // The Outline is added the first time a seat is styled and reused afterwards. Only
                // the selected seat's outline is enabled.
                if (outline == null) outline = button.gameObject.AddComponent<Outline>();
                outline.effectColor = role.AccentColor;
                outline.effectDistance = new Vector2(2f, -2f);
                outline.enabled = i == index;
            }
        }

        /// <summary>
        /// Example: a pure red accent on a selected seat gives red 0.025 + 0.975 × 0.12 ≈ 0.142
        /// over a near-black base.
        /// </summary>
        private static Color ResultMemberBackground(Color accent, bool selected)
            => Color.Lerp(new Color(0.025f, 0.035f, 0.055f, 1f), accent, selected ? 0.12f : 0.035f);

        /// <summary>
        /// Removes angle brackets so a player name cannot open rich-text tags, turns line breaks
        /// into spaces, trims, and upper-cases invariantly. Length is counted in text elements, so
        /// surrogate pairs and combining marks are never split. An over-long name keeps maximum−1
        /// elements plus an ellipsis, giving exactly maximum elements. Example: "ABCDEFGHIJ" with
        /// maximum 9 becomes "ABCDEFGH…". Null yields an empty string.
        /// </summary>
        private static string CompactResultName(string name, int maximum)
        {
            string clean = (name ?? string.Empty)
                .Replace("<", string.Empty).Replace(">", string.Empty)
                .Replace("\n", " ").Replace("\r", " ")
                .Trim().ToUpperInvariant();
            var elements = new StringInfo(clean);
            return elements.LengthInTextElements <= maximum
                ? clean
                : elements.SubstringByTextElements(0, maximum - 1) + "…";
        }

        /// <summary>
        /// Clamps the selection into the current roster before indexing, since the roster may have
        /// shrunk after the seat was picked. The text has five lines: the MVP line with its name
        /// capped at 12, the selected name capped at 18 in its role accent, role and cosmetic, the
        /// full medal list, then stats and downed state.
        /// </summary>
        private void UpdateResultMemberDetail(ContributionMvpResult mvp, string mvpRole,
            string mvpPlayer, string recordLabel)
        {
            if (resultPartyMembers == null || resultPartyMembers.Length == 0) return;
            selectedResultMember = Mathf.Clamp(selectedResultMember, 0, resultPartyMembers.Length - 1);
            ResultPartyMemberSnapshot member = resultPartyMembers[selectedResultMember];
            HeroRoleDefinition role = HeroRoleCatalog.Get(member.Role);
            string cosmetic = IxdetraCosmeticCatalog.KoreanName(member.Cosmetic);
            string state = member.IsDowned ? "쓰러짐" : "생존";
            // The focused card has a richer, lossless medal explanation than its compact stage plaque.
            string medals = ResultMedals(member, mvp);
            resultContributionText.text =
                $"<color=#FFD45C>★ MVP  ·  {mvpRole} · {CompactResultName(mvpPlayer, 12)}{recordLabel}</color>\n<color=#{ColorUtility.ToHtmlStringRGB(role.AccentColor)}>{CompactResultName(member.DisplayName, 18)}</color>\n{role.DisplayName.ToUpper()}  ·  {cosmetic}\n메달  ·  {medals}\n피해 {member.Damage:0}  ·  방어 {member.Defense:0}  ·  제어 {member.Control}  ·  {state}";
        }

        /// <summary>
        /// Three lines per seat button: role name, a name capped at 9 text elements, and a single
        /// headline medal.
        /// </summary>
        private string ResultMemberIdentityLabel(ResultPartyMemberSnapshot member, ContributionMvpResult mvp)
            => HeroRoleCatalog.Get(member.Role).DisplayName.ToUpper() + "\n"
               + CompactResultName(member.DisplayName, 9) + "\n"
               + PrimaryResultMedal(member, mvp);

        /// <summary>
        /// The MVP always gets the MVP headline. Anyone else gets the first entry of the full medal
        /// list, the text before the first " · ". ResultMedals always returns at least one medal,
        /// so the result is never empty.
        /// </summary>
        private string PrimaryResultMedal(ResultPartyMemberSnapshot member, ContributionMvpResult mvp)
        {
            if (member.ParticipantId == mvp.ParticipantId) return "★ 원정 MVP";
            string full = ResultMedals(member, mvp);
            int separator = full.IndexOf(" · ", StringComparison.Ordinal);
            return separator > 0 ? full[..separator] : full;
        }

        /// <summary>
        /// The party bests are taken over every snapshot, non-participants included. A stat earns
        /// its medal when it equals the best and is above zero. Ties give several members the same
        /// medal, and a zero stat never earns one. Float stats are compared with Approximately.
        /// Medals are listed in the order MVP, damage, defense, control.
        /// </summary>
        private string ResultMedals(ResultPartyMemberSnapshot member, ContributionMvpResult mvp)
        {
            float bestDamage = 0f;
            float bestDefense = 0f;
            int bestControl = 0;
            if (resultPartyMembers != null)
                foreach (ResultPartyMemberSnapshot candidate in resultPartyMembers)
                {
                    bestDamage = Mathf.Max(bestDamage, candidate.Damage);
                    bestDefense = Mathf.Max(bestDefense, candidate.Defense);
                    bestControl = Mathf.Max(bestControl, candidate.Control);
                }
            StringBuilder medals = new StringBuilder();
            // Puts the separator only between medals, so PrimaryResultMedal can split the list on
            // its first " · ".
            void Add(string medal)
            {
                if (medals.Length > 0) medals.Append(" · ");
                medals.Append(medal);
            }
            if (member.ParticipantId == mvp.ParticipantId) Add("원정 MVP");
            if (member.Damage > 0f && Mathf.Approximately(member.Damage, bestDamage)) Add("최다 피해");
            if (member.Defense > 0f && Mathf.Approximately(member.Defense, bestDefense)) Add("최다 방어");
            if (member.Control > 0 && member.Control == bestControl) Add("최다 제어");
            // A member with no earned medal still gets one of two fallback labels, chosen by
            // whether they were downed.
            if (medals.Length == 0) Add(member.IsDowned ? "끝까지 항전" : "원정 동료");
            return medals.ToString();
        }

        /// <summary>
        /// Joins every participant holding this role with " + ". When several share the role, each
        /// name is cut to 8 UTF-16 characters and the cosmetic name to its first character; a lone
        /// holder keeps 12 characters and the full cosmetic name. Example: two holders named
        /// ALEXANDRIA show "ALEXANDR". A downed member gets an arrow. With no holder, the
        /// placeholder is returned.
        /// </summary>
        private string ResultRoleIdentity(HeroRoleId role)
        {
            StringBuilder identity = new StringBuilder();
            int count = 0;
            if (resultPartyMembers != null)
                foreach (ResultPartyMemberSnapshot candidate in resultPartyMembers)
                    if (candidate.IsParticipant && candidate.Role == role) count++;
            if (resultPartyMembers != null)
                foreach (ResultPartyMemberSnapshot member in resultPartyMembers)
                {
                    if (!member.IsParticipant || member.Role != role) continue;
                    if (identity.Length > 0) identity.Append(" + ");
                    string name = member.DisplayName.ToUpperInvariant();
                    int nameLimit = count > 1 ? 8 : 12;
                    if (name.Length > nameLimit) name = name.Substring(0, nameLimit);
                    string mask = IxdetraCosmeticCatalog.KoreanName(member.Cosmetic);
                    if (count > 1) mask = mask.Substring(0, 1);
                    identity.Append(name).Append('/').Append(mask);
                    if (member.IsDowned) identity.Append("↓");
                }
            return identity.Length == 0 ? "빈 자리" : identity.ToString();
        }

        /// <summary>
        /// Builds one line per role. Lumi reports damage, Bram reports guard, and any other role
        /// reports control. Names are cut to 10 UTF-16 characters, downed members get an arrow, and
        /// a role with no holder shows OPEN SLOT.
        /// </summary>
        private string ResultMemberLine(HeroRoleId role)
        {
            string roleName = HeroRoleCatalog.Get(role).DisplayName.ToUpper();
            StringBuilder entries = new StringBuilder();
            if (resultPartyMembers != null)
                foreach (ResultPartyMemberSnapshot member in resultPartyMembers)
                {
                    if (!member.IsParticipant || member.Role != role) continue;
                    if (entries.Length > 0) entries.Append("  +  ");
                    string name = member.DisplayName.ToUpperInvariant();
                    if (name.Length > 10) name = name.Substring(0, 10);
                    string contribution = role == HeroRoleId.Lumi
                        ? $"{member.Damage:0} DMG"
                        : role == HeroRoleId.Bram
                            ? $"{member.Defense:0} GUARD"
                            : $"{member.Control} CONTROL";
                    entries.Append(name).Append(' ').Append(contribution);
                    if (member.IsDowned) entries.Append(" ↓");
                }
            return roleName + "  ·  " + (entries.Length == 0 ? "OPEN SLOT" : entries.ToString());
        }

        // Keep the 1280x720 composition, but ease its vertical rhythm on the
        // short windows users commonly choose above the 1280x720 minimum.
        private float ResultReadabilityScale()
        {
            // Mobile and windows at least 900 pixels tall keep scale 1. Otherwise the top reserve
            // is the diagnostics or normal inset plus 46, times the canvas scale, and the bottom
            // reserve is twice that plus 12. Example: scale 1, diagnostics hidden, safe area
            // 1536×864 gives top 64 and bottom 152; the height fit is (864−152)/690 ≈ 1.03 and the
            // width fit (1536−48)/1060 ≈ 1.40, so the scale is 1.03.
            if (Application.isMobilePlatform || Screen.height >= 900) return 1f;
            Canvas canvas = GetComponent<Canvas>();
            float scale = canvas != null ? canvas.scaleFactor : 1f;
            Rect safe = Screen.safeArea;
            float topUnsafe = ((diagnosticsVisible ? 116f : 18f) + 46f) * scale;
            float bottomUnsafe = 2f * (topUnsafe + 12f);
            float fittedByHeight = (safe.height - bottomUnsafe) / (690f * scale);
            // Preserve the real safe width too, so a compact text scale cannot reintroduce
            // horizontal overflow on pillar-boxed or notched devices.
            float fittedByWidth = (safe.width - 48f) / (1060f * scale);
            // The tighter of the two fits wins, and the clamp never shrinks below the design size
            // or grows beyond 130%.
            return Mathf.Clamp(Mathf.Min(fittedByHeight, fittedByWidth), 1f, 1.30f);
        }

        /// <summary>
        /// Animates the reward reveal from resultRevealStartTime in unscaled time, so it still
        /// plays when gameplay time is stopped. The panel fades in over 0–0.28 s, the reward card
        /// over 0.24–0.96 s and the mastery card over 0.62–1.40 s, each eased with SmoothStep.
        /// Example: at 0.6 s, rewardT = SmoothStep(0.5) = 0.5 and masteryT = 0.
        /// </summary>
        private void UpdateResultRewardPresentation(PlayerHero player)
        {
            float elapsed = Mathf.Max(0f, Time.unscaledTime - resultRevealStartTime);
            MetaProgressionReward reward = game.MetaReward;
            float panelT = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / .28f));
            float rewardT = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((elapsed - .24f) / .72f));
            float masteryT = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((elapsed - .62f) / .78f));
            resultPanelCanvas.alpha = panelT;
            // The pop-in scale is multiplied by the readability scale on every frame, so the panel
            // keeps its final readable size once the animation settles.
            resultPanel.localScale = Vector3.one * (Mathf.Lerp(.94f, 1f, panelT) * ResultReadabilityScale());
            resultRewardCanvas.alpha = rewardT;
            resultRewardCard.localScale = Vector3.one * Mathf.Lerp(.86f, 1f, rewardT);
            resultMasteryCanvas.alpha = masteryT;
            resultMasteryCard.localScale = Vector3.one * Mathf.Lerp(.90f, 1f, masteryT);
            // The counters tick up with the reward progress; the vault counts from its previous
            // total to the new one rather than from zero.
            int shards = Mathf.RoundToInt(Mathf.Lerp(0f, reward.RunShards, rewardT));
            int relics = Mathf.RoundToInt(Mathf.Lerp(0f, reward.RelicShards, rewardT));
            int vault = Mathf.RoundToInt(Mathf.Lerp(reward.PreviousVault, reward.NewVault, rewardT));
            resultRewardText.text = CombatHudText.ResultReward(game.IsRunComplete, shards, relics, vault);
            int experience = Mathf.RoundToInt(Mathf.Lerp(reward.PreviousExperience, reward.NewExperience, masteryT));
            // The level switches only when the mastery animation completes. The level-up line
            // appears from 90% progress.
            int level = masteryT >= 1f ? reward.NewLevel : reward.PreviousLevel;
            resultMasteryText.text =
                $"{player.Role.DisplayName.ToUpper()} 숙련도 {level}\n경험치 +{Mathf.RoundToInt(reward.Experience * masteryT)} · 누적 {experience}" +
                (reward.LeveledUp && masteryT >= .9f ? $"\n숙련도 {reward.NewLevel} 달성" : string.Empty);
            // The fill shows the mastery progress of the experience value shown this frame, scaled
            // up from empty by the same progress.
            resultMasteryFill.fillAmount = Mathf.Lerp(0f, MetaProgression.GetMasteryProgress(experience), masteryT);
            // A dash stands in for the fastest clear when none is recorded, and for the highest
            // difficulty when there are no clears.
            resultRecordText.text =
                $"최고 기록 · 파편 {RunRecordBook.BestShards} · 처치 {RunRecordBook.BestKills} · 완료 {RunRecordBook.Clears}회\n" +
                $"최단 {(RunRecordBook.BestClearSeconds > 0f ? $"{RunRecordBook.BestClearSeconds:0.0}초" : "—")} · 최고 난이도 {(RunRecordBook.Clears > 0 ? ExpeditionDifficultyCatalog.KoreanName(RunRecordBook.HighestClearDifficulty) : "—")}";
        }

        /// <summary>
        /// Returns true when it used a gamepad press to leave a focused InputField, and false
        /// otherwise so normal input handling continues. Only Start or the east button count.
        /// Leaving focus restores the first hero button during hero choice, or the default gamepad
        /// focus during play. Combat is suppressed this frame so the same press does not also act
        /// in the game. Start additionally closes settings if they are open, otherwise it toggles
        /// the pause menu.
        /// </summary>
        private bool HandleTextEntryGamepad()
        {
            var eventSystem = EventSystem.current;
            InputField input = eventSystem?.currentSelectedGameObject?.GetComponent<InputField>();
            if (input == null || !input.isFocused || game == null) return false;

            Gamepad gamepad = PcGamepadSupport.ActiveGamepad;
            bool resume = gamepad?.startButton.wasPressedThisFrame ?? false;
            // Equivalent to continuing only when Start or the east button was pressed; a missing
            // gamepad counts as neither.
            if (!resume && (gamepad?.buttonEast.wasPressedThisFrame == true) == false) return false;

            input.DeactivateInputField();
            eventSystem.SetSelectedGameObject(null);

            if (game.ChoosingHero && firstHeroButton != null && firstHeroButton.gameObject.activeInHierarchy)
                eventSystem.SetSelectedGameObject(firstHeroButton.gameObject);
            else if (game.Player != null) MaintainGamepadFocus();

            PcGamepadSupport.SuppressCombatForCurrentFrame();
            if (resume)
            {
                if (settingsVisible) ToggleSettings();
                else TogglePauseMenu();
            }
            return true;
        }

        /// <summary>
        /// Restores a sensible controller selection when focus is lost. The language options manage
        /// their own focus. A decision panel is only considered while settings and pause are
        /// closed. Without an active gamepad or a decision panel, the selection is left alone. A
        /// live, interactable selection is kept, as long as it sits inside the decision panel when
        /// there is one.
        /// </summary>
        private void MaintainGamepadFocus()
        {
            if (EventSystem.current == null) return;
            if (languageOptionsVisible) return;
            RectTransform decisionPanel = settingsVisible || PauseMenuOpen
                ? null
                : ActiveDecisionPanel();
            if (!PcGamepadSupport.IsGamepadActive && decisionPanel == null) return;
            Selectable focused = EventSystem.current.currentSelectedGameObject?
                .GetComponent<Selectable>();
            if (focused != null && focused.IsActive() && focused.IsInteractable()
                && (decisionPanel == null || focused.transform.IsChildOf(decisionPanel))) return;

            // The host waits on its own upgrade choice and a client waits while the host chooses.
            // In either case the blessing stays pending only until the local choice is submitted.
            bool networkBlessingPending = networkSession != null && networkSession.IsRunning && (networkSession.IsHost
                ? game.Player.ShowUpgradeChoices
                : game.HostChoosingBlessing) && !networkSession.IsLocalBlessingSelected();
            // The state-based default, in priority order: settings, pause, hero choice (showcase,
            // hub, new run or continue), upgrade or blessing, route (none on a network replica),
            // then run end.
            Selectable selection = settingsVisible ? (Selectable)masterVolumeSlider
                : game.IsPaused ? resumeButton
                : game.ChoosingHero ? (showcaseVisible ? showcaseCloseButton
                    : hubVisible ? hubCloseButton
                    : !game.HasCheckpoint ? firstHeroButton : continueButton)
                : game.Player.ShowUpgradeChoices || networkBlessingPending ? firstUpgradeButton
                : game.ChoosingRoute ? (!game.NetworkReplicaActive ? firstRouteButton : null)
                : game.IsRunOver || game.IsRunComplete ? restartButton
                : null;
            // An open decision panel overrides the state-based pick. The lobby browser prefers its
            // filter button, or falls back to a child button found by name.
            if (decisionPanel == resultPanel) selection = ResultFocusFallback();
            else if (decisionPanel == lobbyBrowserPanel)
                selection = lobbyFilterButton.IsInteractable()
                    ? lobbyFilterButton
                    : lobbyBrowserPanel.Find("Refresh Lobby Search")?.GetComponent<Button>();
            else if (decisionPanel == routePanel)
                selection = game.NetworkReplicaActive ? (Selectable)null : firstRouteButton;
            else if (decisionPanel == upgradePanel)
                selection = firstUpgradeButton;
            // A control is selected only when it is active and interactable. On the result panel,
            // focus is cleared instead of being left on a stale object.
            if (selection != null && selection.IsActive() && selection.IsInteractable())
                EventSystem.current.SetSelectedGameObject(selection.gameObject);
            else if (decisionPanel == resultPanel)
                EventSystem.current.SetSelectedGameObject(null);
        }

        /// <summary>
        /// Tries, in order, the currently selected seat, the first focusable seat, the rematch role
        /// button, then restart. It returns null when none of them can take focus.
        /// </summary>
        private Selectable ResultFocusFallback()
        {
            if (selectedResultMember >= 0 && selectedResultMember < resultMemberButtons.Length
                && CanFocusResultControl(resultMemberButtons[selectedResultMember])) return resultMemberButtons[selectedResultMember];
            foreach (Button seat in resultMemberButtons)
                if (CanFocusResultControl(seat)) return seat;
            if (CanFocusResultControl(resultRematchRoleButton)) return resultRematchRoleButton;
            return CanFocusResultControl(restartButton) ? restartButton : null;
        }

        private static bool CanFocusResultControl(Selectable control)
            => control != null && control.IsActive() && control.IsInteractable();

        /// <summary>
        /// The router's pause action or the active gamepad's Start this frame both count as a menu
        /// press.
        /// </summary>
        private static bool MenuPressed()
            => AscentInputRouter.PausePressed() || PcGamepadSupport.ActiveGamepad?.startButton.wasPressedThisFrame == true;

        /// <summary>
        /// A pending connection or a reconnect counts as a session, so the network overlay is used
        /// instead of pausing the local game.
        /// </summary>
        private bool HasActiveNetworkSession()
        {
            networkSession ??= FindFirstObjectByType<NetworkSessionLauncher>();
            return networkSession != null
                && (networkSession.IsRunning || networkSession.IsReconnecting
                    || networkSession.IsConnectionPending);
        }

        /// <summary>
        /// An open quit confirmation takes the press and is cancelled. The prior selection is saved
        /// only when the menu is opening, so a close cannot overwrite it. While the game is paused
        /// and the reconnect gate wants neutral input, the press is swallowed. In a session the
        /// game is not paused: the overlay toggles, any armed leave is disarmed, and combat input
        /// is blocked while the overlay or settings are open.
        /// </summary>
        private void TogglePauseMenu()
        {
            if (game == null) return;
            if (quitConfirmationVisible) { CancelQuitGame(); return; }

            // Preserve keyboard, InputField, and gamepad navigation at highest priority.
            if (!PauseMenuOpen)
                pauseReturnSelection = EventSystem.current?.currentSelectedGameObject;
            UpdateReconnectResumeGate();
            if (game.IsPaused && reconnectResumeNeedsNeutral)
            {
                PcGamepadSupport.SuppressCombatForCurrentFrame();
                return;
            }

            if (HasActiveNetworkSession())
            {
                networkPauseVisible = !networkPauseVisible;
                networkLeaveConfirmUntil = 0f;
                PcGamepadSupport.SetUiCombatBlocked(networkPauseVisible || settingsVisible);
                PcGamepadSupport.SuppressCombatForCurrentFrame();
                RefreshPausePresentation();
                RestorePauseReturnFocus();
                return;
            }

            networkPauseVisible = false;
            // Offline, a visible fallback overlay is closed first. Otherwise the game's own pause
            // is toggled.
            if (fallbackPauseVisible) fallbackPauseVisible = false;
            else
            {
                bool wasPaused = game.IsPaused;
                game.TogglePause();
                // If toggling did not leave the game paused when it started unpaused, the fallback
                // overlay opens so the menu still appears.
                if (!wasPaused && !game.IsPaused) fallbackPauseVisible = true;
            }
            PcGamepadSupport.SuppressCombatForCurrentFrame();
            RefreshPausePresentation();
            RestorePauseReturnFocus();
        }

        /// <summary>
        /// Only acts once the menu is closed. The saved selection is restored if it is still active
        /// in the hierarchy, otherwise selection is cleared, and the saved reference is always
        /// dropped.
        /// </summary>
        private void RestorePauseReturnFocus()
        {
            if (PauseMenuOpen) return;
            EventSystem.current?.SetSelectedGameObject(
                pauseReturnSelection != null && pauseReturnSelection.activeInHierarchy
                    ? pauseReturnSelection : null);
            pauseReturnSelection = null;
        }

        /// <summary>
        /// Runs each frame to keep the pause menu in step with the session. When the session ends,
        /// the overlay and any armed leave are reset. The leave button appears only in a session
        /// and is disabled while recovery locks input or a host transfer is being prepared.
        /// </summary>
        private void UpdateNetworkPauseMenu()
        {
            bool sessionActive = HasActiveNetworkSession();
            if (!sessionActive) { networkPauseVisible = false; networkLeaveConfirmUntil = 0f; }
            if (pauseTitleText != null)
                pauseTitleText.text = sessionActive && (networkSession?.HostTransferRetryAvailable ?? false)
                    ? "원정 메뉴 · 방장 이양 재시도"
                    : sessionActive ? "원정 메뉴"
                    : game.IsPaused ? "일시 정지" : "게임 메뉴";
            if (pauseControlsHintText != null)
                pauseControlsHintText.text = PauseNavigationPrompt(sessionActive, Application.isMobilePlatform);
            if (pauseLeaveButton == null) return;
            pauseLeaveButton.gameObject.SetActive(sessionActive);
            pauseLeaveButton.interactable = sessionActive && networkSession != null
                && !networkSession.IsRecoveryInputLocked && !networkSession.IsHostTransferPreparing;
            // The label checks host-transfer preparation first, then whether the three-second
            // confirmation window is still open.
            pauseLeaveText.text = networkSession?.IsHostTransferPreparing == true
                ? "방장 이양 준비 중…"
                : Time.unscaledTime < networkLeaveConfirmUntil
                ? NetworkLeaveConfirmLabel
                : NetworkLeaveIdleLabel;
        }

        /// <summary>
        /// A pending host-transfer retry takes priority, then a leave that would hand over host,
        /// then a plain leave; the confirm label mirrors the same order.
        /// </summary>
        private string NetworkLeaveIdleLabel
            => networkSession?.HostTransferRetryAvailable == true ? "방장 이양 재시도"
                : networkSession != null && networkSession.WillTransferHostOnLeave ? "방장 이양 후 나가기"
                : "원정 나가기";
        private string NetworkLeaveConfirmLabel
            => networkSession?.HostTransferRetryAvailable == true ? "재시도 확인"
                : networkSession != null && networkSession.WillTransferHostOnLeave ? "방장 이양 확인"
                : "나가기 확인";

        /// <summary>
        /// Two-step leave. The first press arms a three-second window and swaps the label; a second
        /// press inside the window leaves. Example: a press at t=10 arms until 13, a press at 12
        /// leaves, and a press at 14 only re-arms.
        /// </summary>
        private void RequestNetworkLeaveFromPause()
        {
            if (!HasActiveNetworkSession() || networkSession.IsRecoveryInputLocked
                || networkSession.IsHostTransferPreparing) return;
            if (Time.unscaledTime >= networkLeaveConfirmUntil)
            {
                networkLeaveConfirmUntil = Time.unscaledTime + 3f;
                pauseLeaveText.text = NetworkLeaveConfirmLabel;
                return;
            }
            // A modal leave confirmation wins over an armed one-action rebind;
            // otherwise that unrelated armed capture could consume the leave click.
            AscentInputRouter.CancelRebind();
            networkLeaveConfirmUntil = 0f;
            networkPauseVisible = false;
            // Closing the overlay and settings before LeaveSession leaves no menu state behind
            // after the session ends.
            settingsVisible = false;
            networkSession.LeaveSession();
        }

        /// <summary>
        /// Gives development tooling the same toggle path that player input uses.
        /// </summary>
        public void DevelopmentTogglePauseMenu()
            => TogglePauseMenu();
        /// <summary>
        /// Checks whether a first leave press arms the confirmation, then disarms it and restores
        /// the idle label. It goes through the normal request path, so it only arms when no
        /// confirmation is already pending. It returns false when NetworkPauseLeaveReady is not
        /// set.
        /// </summary>
        public bool DevelopmentProbeNetworkLeaveConfirmation()
        {
            if (!NetworkPauseLeaveReady) return false;
            RequestNetworkLeaveFromPause();
            bool armed = HasActiveNetworkSession() && networkPauseVisible
                && pauseLeaveText.text == NetworkLeaveConfirmLabel;
            networkLeaveConfirmUntil = 0f;
            pauseLeaveText.text = NetworkLeaveIdleLabel;
            return armed;
        }

        /// <summary>
        /// Setup panels show only during hero choice with settings closed. The hero panel gives way
        /// to the hub, the showcase and the lobby browser. The browser counts as open only when the
        /// network panel is shown and the session is idle, not reconnecting and not using a private
        /// relay. The hero panel's default focus is Continue when a checkpoint exists.
        /// </summary>
        private void UpdateSetupPanels()
        {
            bool setup = game.ChoosingHero && !settingsVisible;
            bool lobbyBrowserOpen = lobbyBrowserVisible
                && networkPanel != null && networkPanel.gameObject.activeSelf
                && networkSession != null && !networkSession.IsRunning
                && !networkSession.IsReconnecting && !networkSession.UsesPrivateRelay;
            SetPanel(heroPanel, setup && !hubVisible && !showcaseVisible && !lobbyBrowserOpen,
                game.HasCheckpoint ? continueButton : firstHeroButton);
            SetPanel(hubPanel, setup && hubVisible, hubCloseButton);
            SetPanel(showcasePanel, setup && showcaseVisible, showcaseCloseButton);
        }
    }
}
