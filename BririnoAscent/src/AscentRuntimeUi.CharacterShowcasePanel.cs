/*
 * Builds and runs a full-screen character showcase. The panel holds a render frame bound to
 * heroPreviewStage, role and palette pickers, animation, rotate and zoom buttons, a lineup mode
 * with one clickable slot per role, and an overlay that plays a timed launch before an expedition
 * starts. BuildCharacterShowcasePanel creates every widget once and ends by selecting Lumi.
 * OpenShowcase reloads the equipped palette and prewarms launch resources. The start button calls
 * BeginShowcaseExpeditionConfirmation, which raises the overlay and starts a coroutine. The
 * coroutine animates progress for 1.15 seconds, or ends early on a skip, then hands the chosen
 * hero to the game and hides the panel, sampling frame times along the way.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.Events;

namespace Bririno.Ascent
{
    public sealed partial class AscentRuntimeUi : MonoBehaviour
    {
        /// <summary>
        /// Positions are fixed pixel offsets inside a 1120×700 panel. The loops write index i into
        /// showcaseLineupRoleButtons, showcaseLineupRoleTexts, showcaseRoleButtons,
        /// showcaseCosmeticButtons and showcaseCosmeticTexts. Those arrays must hold at least as
        /// many entries as the matching catalog, or construction throws partway through.
        /// </summary>
        private void BuildCharacterShowcasePanel()
        {
            showcasePanel = CreatePanel("Interactive Character Showcase", safeRoot, new Color(0.012f,0.02f,0.065f,0.992f));
            SetAnchored(showcasePanel, new Vector2(0.5f,.5f), Vector2.zero, new Vector2(1120f,700f), new Vector2(.5f,.5f));
            UpdateShowcaseCompactScale();
            Text title = CreateText("Title", showcasePanel, 30, TextAnchor.MiddleLeft, new Color(.84f,.92f,1f));
            title.text = "캐릭터 살펴보기"; SetAnchored(title.rectTransform, new Vector2(0,1), new Vector2(30,-20), new Vector2(720,44), new Vector2(0,1));
            showcaseCloseButton = CreateButton("Close Showcase", showcasePanel, new Color(.2f,.25f,.42f,.98f), out var closeText); closeText.text = "뒤로";
            SetAnchored(showcaseCloseButton.GetComponent<RectTransform>(), new Vector2(1,1), new Vector2(-28,-22), new Vector2(120,42), new Vector2(1,1));
            showcaseCloseButton.onClick.AddListener(CloseShowcase);
            showcaseFrame = CreatePanel("Showcase Frame", showcasePanel, new Color(.025f,.045f,.1f,1f));
            SetAnchored(showcaseFrame, new Vector2(0,1), new Vector2(30,-80), new Vector2(510,508), new Vector2(0,1));
            var renderSurface = CreateRect("Full Character Render", showcaseFrame);
            Stretch(renderSurface, 8f);
            // The raw image is left as a raycast target so pointer events on the render area reach
            // it instead of passing through to the frame behind it.
            var preview = renderSurface.gameObject.AddComponent<RawImage>(); preview.raycastTarget = true;
            heroPreviewStage.BindShowcase(preview);
            showcaseLineupButton = CreateButton("Party Lineup Toggle", showcaseFrame, new Color(.2f,.3f,.5f,.96f), out showcaseLineupText);
            showcaseLineupText.text = "함께 보기"; showcaseLineupText.fontSize = 18;
            SetAnchored(showcaseLineupButton.GetComponent<RectTransform>(), new Vector2(1,1), new Vector2(-12,-12), new Vector2(126,34), new Vector2(1,1));
            showcaseLineupButton.onClick.AddListener(ToggleShowcaseLineup);
            // Creates one lineup slot per role, spaced 100 px apart from x=109 (109, 209, 309 for
            // three roles). Each is 330 px tall, and offsetMax of −278 keeps the name text in a
            // strip near the bottom. The 0.025 alpha leaves the slot almost invisible over the
            // render. The slots are created inactive.
            for (int i = 0; i < HeroRoleCatalog.All.Count; i++)
            {
                var data = HeroRoleCatalog.All[i];
                var slot = CreateButton(data.DisplayName+" Lineup Select", showcaseFrame, new Color(data.AccentColor.r,data.AccentColor.g,data.AccentColor.b,0.025f), out var slotText);
                showcaseLineupRoleButtons[i] = slot;
                showcaseLineupRoleTexts[i] = slotText;
                slotText.fontSize = 16; slotText.alignment = TextAnchor.LowerCenter; slotText.rectTransform.offsetMin = new Vector2(3, 8); slotText.rectTransform.offsetMax = new Vector2(-3, -278);
                var disk = CreatePanel("Lineup Label Backdrop", slot.transform, new Color(.012f,.02f,.05f,.94f));
                // The backdrop is moved to the first sibling so it draws under the label text. Its
                // raycastTarget is switched off so clicks on it still reach the slot button.
                SetAnchored(disk, new Vector2(0.5f,0), new Vector2(0,4), new Vector2(86,48), new Vector2(.5f,0)); disk.SetAsFirstSibling();
                disk.GetComponent<Image>().raycastTarget = false;
                SetAnchored(slot.GetComponent<RectTransform>(), Vector2.zero, new Vector2(109 + i*100,92), new Vector2(92,330), Vector2.zero);
                slot.gameObject.AddComponent<HeroShowcaseDrag>().Initialize(heroPreviewStage);
                // Each listener captures its own copy of the role id, so every slot selects the
                // role it was built for.
                var selectedRole = data.Id; slot.onClick.AddListener(() => SelectLineupRole(selectedRole));
                slot.gameObject.SetActive(false);
            }
            showcaseControlHintText = CreateText("Rotation Hint", showcasePanel, 20, TextAnchor.MiddleLeft, new Color(.84f,.91f,1f));
            showcaseControlHintText.lineSpacing = 1.15f;
            SetAnchored(showcaseControlHintText.rectTransform, Vector2.zero, new Vector2(30,16), new Vector2(510,80), Vector2.zero);
            RefreshShowcaseControlHint();
            // Role buttons sit on a 166 px pitch from x=580, at 150 px wide, leaving 16 px gaps
            // (580, 746, 912). Their base colour is 38% of the way from dark navy to the role
            // accent.
            for (int i = 0; i < HeroRoleCatalog.All.Count; i++)
            {
                var data = HeroRoleCatalog.All[i]; Color roleColor = Color.Lerp(new Color(.08f,.1f,.2f), data.AccentColor, .38f);
                var b=CreateButton(data.DisplayName+" Showcase", showcasePanel, roleColor, out var t); showcaseRoleButtons[i]=b;
                SetAnchored(b.GetComponent<RectTransform>(), new Vector2(0,1), new Vector2(580+i*166,-90), new Vector2(150,48), new Vector2(0,1));
                t.text=data.DisplayName.ToUpper(); var selectedRole=data.Id; b.onClick.AddListener(()=>SelectShowcaseRole(selectedRole));
            }
            showcaseRoleText = CreateText("Role Detail", showcasePanel, 18, TextAnchor.UpperLeft, Color.white);
            showcaseRoleText.lineSpacing = 1.02f;
            SetAnchored(showcaseRoleText.rectTransform, new Vector2(0,1), new Vector2(580,-150), new Vector2(500,160), new Vector2(0,1));
            var cosmeticLabel = CreateText("Palette Preview", showcasePanel, 18, TextAnchor.MiddleLeft, new Color(.68f,.82f,1f));
            cosmeticLabel.text = "외형 미리보기 · 장착 상태는 바뀌지 않습니다";
            SetAnchored(cosmeticLabel.rectTransform, new Vector2(0,1), new Vector2(580,-318), new Vector2(498,24), new Vector2(0,1));
            // Palette buttons reuse the same 166 px pitch on a lower row. Clicking one routes to
            // SelectShowcaseCosmetic. The label above states that this only previews the palette
            // and does not change what is equipped.
            for (int i = 0; i < IxdetraCosmeticCatalog.All.Count; i++)
            {
                var cos = IxdetraCosmeticCatalog.All[i];
                var b = CreateButton(cos.DisplayName + " Showcase", showcasePanel, new Color(.16f,.2f,.34f,.98f), out var t);
                showcaseCosmeticButtons[i] = b; showcaseCosmeticTexts[i] = t; t.fontSize = 17;
                SetAnchored(b.GetComponent<RectTransform>(), new Vector2(0,1), new Vector2(580+i*166,-346), new Vector2(150,38), new Vector2(0,1));
                var id = cos.Id; b.onClick.AddListener(()=>SelectShowcaseCosmetic(id));
            }
            var animationLabel = CreateText("Animation Test", showcasePanel,19,TextAnchor.MiddleLeft,new Color(.68f,.82f,1f)); animationLabel.text="동작 미리보기";
            SetAnchored(animationLabel.rectTransform,new Vector2(0,1),new Vector2(580,-395),new Vector2(300,28),new Vector2(0,1));
            var idle=CreateButton("Showcase Idle",showcasePanel,new Color(.18f,.24f,.38f,.98f),out var idleText); idleText.text="대기";
            SetAnchored(idle.GetComponent<RectTransform>(),new Vector2(0,1),new Vector2(580,-430),new Vector2(112,42),new Vector2(0,1));
            // These listeners use a null-conditional call, so with no preview stage a click does
            // nothing.
            idle.onClick.AddListener(()=>heroPreviewStage?.PlayShowcaseIdle());
            var attack=CreateButton("Showcase Attack",showcasePanel,new Color(.42f,.2f,.3f,.98f),out var attackText); attackText.text="공격";
            SetAnchored(attack.GetComponent<RectTransform>(),new Vector2(0,1),new Vector2(704,-430),new Vector2(112,42),new Vector2(0,1));
            attack.onClick.AddListener(()=>heroPreviewStage?.PlayShowcaseAttack());
            var dash=CreateButton("Showcase Dash",showcasePanel,new Color(.14f,.4f,.62f,.98f),out var dashText); dashText.text="대시";
            SetAnchored(dash.GetComponent<RectTransform>(),new Vector2(0,1),new Vector2(828,-430),new Vector2(112,42),new Vector2(0,1));
            dash.onClick.AddListener(()=>heroPreviewStage?.PlayShowcaseDash());
            var skill=CreateButton("Showcase Skill",showcasePanel,new Color(.4f,.24f,.62f,.98f),out var skillText); skillText.text="고유 스킬";
            SetAnchored(skill.GetComponent<RectTransform>(),new Vector2(0,1),new Vector2(952,-430),new Vector2(126,42),new Vector2(0,1));
            skill.onClick.AddListener(()=>heroPreviewStage?.PlayShowcaseSkill());
            var rotateLeft=CreateButton("Rotate Left",showcasePanel,new Color(.14f,.19f,.34f,.98f),out var rotateLeftText); rotateLeftText.text="◀ 회전";
            SetAnchored(rotateLeft.GetComponent<RectTransform>(),new Vector2(0,1),new Vector2(580,-486),new Vector2(116,40),new Vector2(0,1));
            // Each rotate click turns the model 30 degrees, and each zoom click changes the zoom
            // by 0.18, in opposite directions for the paired buttons.
            rotateLeft.onClick.AddListener(()=>heroPreviewStage?.RotateShowcase(-30f));
            var zoomOut=CreateButton("Zoom Out",showcasePanel,new Color(.12f,.24f,.36f,.98f),out var zoomOutText); zoomOutText.text="축소 −";
            SetAnchored(zoomOut.GetComponent<RectTransform>(),new Vector2(0,1),new Vector2(708,-486),new Vector2(110,40),new Vector2(0,1));
            zoomOut.onClick.AddListener(()=>heroPreviewStage?.ZoomShowcase(-.18f));
            var zoomIn=CreateButton("Zoom In",showcasePanel,new Color(.12f,.3f,.42f,.98f),out var zoomInText); zoomInText.text="확대 +";
            SetAnchored(zoomIn.GetComponent<RectTransform>(),new Vector2(0,1),new Vector2(830,-486),new Vector2(110,40),new Vector2(0,1));
            zoomIn.onClick.AddListener(()=>heroPreviewStage?.ZoomShowcase(.18f));
            var rotateRight=CreateButton("Rotate Right",showcasePanel,new Color(.14f,.19f,.34f,.98f),out var rotateRightText); rotateRightText.text="회전 ▶";
            SetAnchored(rotateRight.GetComponent<RectTransform>(),new Vector2(0,1),new Vector2(952,-486),new Vector2(126,40),new Vector2(0,1));
            rotateRight.onClick.AddListener(()=>heroPreviewStage?.RotateShowcase(30f));
            showcaseStartButton = CreateButton("Start Selected Hero", showcasePanel, new Color(.12f,.55f,.44f,.99f), out var startText); startText.text="원정 시작"; startText.fontSize=19;
            SetAnchored(showcaseStartButton.GetComponent<RectTransform>(), new Vector2(0,0), new Vector2(580,36), new Vector2(498,62), Vector2.zero);
            // Passing true marks this confirmation as one that commits an expedition when it
            // finishes.
            showcaseStartButton.onClick.AddListener(() => BeginShowcaseExpeditionConfirmation(true));
            // The overlay is a button stretched over the whole panel with no inset. While it is
            // active it takes every click on the panel, and any click requests a skip. It starts
            // hidden.
            showcaseConfirmationButton = CreateButton("Expedition Confirmation Input Lock", showcasePanel,
                                                      new Color(.006f,.012f,.035f,.78f), out showcaseConfirmationText);
            Stretch(showcaseConfirmationButton.GetComponent<RectTransform>(), 0f);
            showcaseConfirmationText.fontSize = 30; showcaseConfirmationText.lineSpacing = 1.2f;
            showcaseConfirmationGlyphOuter = CreatePanel("Role Sigil Outer", showcaseConfirmationButton.transform,
                                                         new Color(.3f,.82f,1f,.78f));
            SetAnchored(showcaseConfirmationGlyphOuter, new Vector2(.5f,.5f), new Vector2(0,105),
                        new Vector2(104,104), new Vector2(.5f,.5f));
            showcaseConfirmationGlyphInner = CreatePanel("Role Sigil Inner", showcaseConfirmationGlyphOuter,
                                                         new Color(.008f,.018f,.05f,.96f));
            SetAnchored(showcaseConfirmationGlyphInner, new Vector2(.5f,.5f), Vector2.zero,
                        new Vector2(72,72), new Vector2(.5f,.5f));
            showcaseConfirmationGlyphText = CreateText("Role Sigil", showcaseConfirmationGlyphInner, 31,
                                                       TextAnchor.MiddleCenter, Color.white);
            Stretch(showcaseConfirmationGlyphText.rectTransform, 0f);
            var progressTrack = CreatePanel("Launch Progress Track", showcaseConfirmationButton.transform,
                                            new Color(.04f,.07f,.14f,.98f));
            SetAnchored(progressTrack, new Vector2(.5f,0), new Vector2(0,72), new Vector2(620,14), new Vector2(.5f,0));
            showcaseConfirmationProgressFill = CreatePanel("Launch Progress Fill", progressTrack,
                                                           Color.cyan).GetComponent<Image>();
            // A horizontal fill from the left, which UpdateShowcaseConfirmationPresentation drives
            // from 0 to 1 during the launch.
            showcaseConfirmationProgressFill.type = Image.Type.Filled;
            showcaseConfirmationProgressFill.fillMethod = Image.FillMethod.Horizontal;
            showcaseConfirmationProgressFill.fillOrigin = 0;
            showcaseConfirmationProgressFill.fillAmount = 0f;
            Stretch(showcaseConfirmationProgressFill.rectTransform, 2f);
            showcaseConfirmationButton.onClick.AddListener(RequestShowcaseConfirmationSkip);
            showcaseConfirmationButton.gameObject.SetActive(false);
            // This runs last because RefreshShowcaseRoleDetails recolours showcaseRoleButtons,
            // which all exist only at this point. It fills in the role text and button tints for
            // the starting role.
            SelectShowcaseRole(HeroRoleId.Lumi);
        }

        /// <summary>
        /// Leaves lineup mode and reloads the equipped palette for the current role before
        /// reselecting it, so a palette previewed on an earlier visit is dropped. The frame samples
        /// are cleared for the next launch. Because of &amp;&amp;, the lineup feedback prewarm is
        /// skipped when the launch feedback prewarm fails. A missing preview stage counts as not
        /// ready. The pass counter rises only when every prewarm succeeds.
        /// </summary>
        private void OpenShowcase()
        {
            hubVisible = false; showcaseVisible = true; SetShowcaseLineup(false);
            showcaseCosmetic = MetaProgression.GetEquippedCosmetic(showcaseRole);
            SelectShowcaseRole(showcaseRole);
            RefreshShowcaseControlHint();
            showcaseLaunchFrameSamples.Clear();
            bool heroAnimationReady = heroPreviewStage?.PrewarmShowcaseLaunch() == true;
            bool feedbackReady = CombatFeedback.PrewarmHeroLaunchFeedback()
                                 && CombatFeedback.PrewarmLineupSelectionFeedback();
            showcaseLaunchResourcesPrepared = heroAnimationReady && feedbackReady;
            if (showcaseLaunchResourcesPrepared) ShowcaseLaunchPrewarmPasses++;
        }
        private void CloseShowcase()
        { showcaseVisible = false; ResetShowcaseTriggerOwner(); }

        /// <summary>
        /// A device id of −1 means no device currently owns the held-trigger state.
        /// </summary>
        private void ResetShowcaseTriggerOwner()
        {
            showcaseLeftTriggerHeld = false; showcaseRightTriggerHeld = false;
            showcaseTriggerDeviceId = -1;
        }
        /// <summary>
        /// Picking a role from the main buttons always leaves lineup mode, and passes the current
        /// palette to the stage.
        /// </summary>
        private void SelectShowcaseRole(HeroRoleId role)
        {
            SetShowcaseLineup(false);
            showcaseRole=role; heroPreviewStage?.SetShowcaseRole(role,showcaseCosmetic); var d=HeroRoleCatalog.Get(role);
            RefreshShowcaseRoleDetails(d);
        }

        /// <summary>
        /// Picking from a lineup slot stays in lineup mode. Besides the role text, it recolours the
        /// lineup slots.
        /// </summary>
        private void SelectLineupRole(HeroRoleId role)
        {
            showcaseRole=role; heroPreviewStage?.SetLineupSelection(role);
            RefreshShowcaseRoleDetails(HeroRoleCatalog.Get(role)); RefreshLineupRoleButtons();
        }

        /// <summary>
        /// Returns early if a confirmation is already running, the showcase is hidden, or there is
        /// no preview stage. The role is frozen into showcaseConfirmationRole, so later selections
        /// do not change the launch. The palette is reset to the equipped one, so the launch never
        /// uses a preview-only palette.
        /// </summary>
        private void BeginShowcaseExpeditionConfirmation(bool commitExpedition)
        {
            if (showcaseExpeditionConfirming || !showcaseVisible || heroPreviewStage == null) return;
            showcaseConfirmationRole = showcaseRole;
            showcaseCosmetic = MetaProgression.GetEquippedCosmetic(showcaseConfirmationRole);
            showcaseExpeditionConfirming = true;
            showcaseConfirmationCommitsExpedition = commitExpedition;
            showcaseConfirmationSkipRequested = false;
            showcaseConfirmationStartedAt = Time.unscaledTime;
            ShowcaseTransitionBridgeReady = false;
            ShowcaseTransitionInputUnlockReady = false;
            heroPreviewStage.PrepareShowcaseLaunch(showcaseConfirmationRole, showcaseCosmetic);
            RefreshShowcaseRoleDetails(HeroRoleCatalog.Get(showcaseConfirmationRole));
            var data = HeroRoleCatalog.Get(showcaseConfirmationRole);
            showcaseConfirmationText.text = data.DisplayName.ToUpperInvariant()
                + " · 원정 준비 완료\n클릭 / 확인 버튼 / Enter: 연출 건너뛰기";
            showcaseConfirmationText.color = Color.Lerp(data.AccentColor, Color.white, 0.45f);
            // Lumi shows "//", Bram shows "[]", and every other role shows "<>".
            showcaseConfirmationGlyphText.text = showcaseConfirmationRole == HeroRoleId.Lumi ? "//"
                : showcaseConfirmationRole == HeroRoleId.Bram ? "[]" : "<>";
            showcaseConfirmationGlyphOuter.GetComponent<Image>().color =
                Color.Lerp(data.AccentColor, Color.white, 0.16f);
            showcaseConfirmationGlyphInner.GetComponent<Image>().color =
                Color.Lerp(new Color(.006f,.014f,.04f), data.AccentColor, 0.16f);
            showcaseConfirmationGlyphText.color = Color.Lerp(data.AccentColor, Color.white, .52f);
            showcaseConfirmationProgressFill.color = Color.Lerp(data.AccentColor, Color.white, .18f);
            showcaseConfirmationProgressFill.fillAmount = 0f;
            showcaseConfirmationButton.gameObject.SetActive(true);
            // Moving the overlay to the last sibling draws it above, and puts it in front of,
            // every other showcase control. Selecting it lets the event system's submit input go
            // to it.
            showcaseConfirmationButton.transform.SetAsLastSibling();
            EventSystem.current?.SetSelectedGameObject(showcaseConfirmationButton.gameObject);
            ShowcaseConfirmationPresentations++;
            // Records which roles have shown the glyph as a bitmask: a role whose enum value is 2
            // sets bit 2 (value 4).
            ShowcaseConfirmationGlyphRoleMask |= 1 << (int)showcaseConfirmationRole;
            CombatFeedback.PlayHeroLaunch(showcaseConfirmationRole);
            StartCoroutine(CompleteShowcaseExpeditionConfirmation());
        }

        /// <summary>
        /// Only the first skip in a confirmation counts. Repeated clicks or key presses neither set
        /// the flag again nor raise the counter.
        /// </summary>
        private void RequestShowcaseConfirmationSkip()
        {
            if (!showcaseExpeditionConfirming || showcaseConfirmationSkipRequested) return;
            showcaseConfirmationSkipRequested = true; ShowcaseConfirmationSkipRequests++;
        }

        /// <summary>
        /// The loop runs once per frame on unscaled time, so a paused timescale does not stall it.
        /// It ends at 1.15 s, or at 0.22 s or later once a skip was requested. For example, a skip
        /// at 0.1 s still waits until 0.22 s, about 19% progress. If showcaseExpeditionConfirming
        /// is cleared elsewhere, the coroutine exits without committing or tidying up.
        /// </summary>
        private IEnumerator CompleteShowcaseExpeditionConfirmation()
        {
            while (showcaseExpeditionConfirming)
            {
                float elapsed = Time.unscaledTime - showcaseConfirmationStartedAt;
                UpdateShowcaseConfirmationPresentation(elapsed / 1.15f);
                if (elapsed >= 1.15f
                    || (showcaseConfirmationSkipRequested && elapsed >= 0.22f))
                    break;
                yield return null;
            }
            if (!showcaseExpeditionConfirming) yield break;
            UpdateShowcaseConfirmationPresentation(1f);
            // A commit happens only when requested, a game exists and it is still choosing a hero.
            // The seed text is applied before SelectHero so the run uses it. The stage's launch
            // hero height and centre y are passed along.
            if (showcaseConfirmationCommitsExpedition && game != null && game.ChoosingHero)
            {
                if (runSeedInput != null) game.SetRunSeed(runSeedInput.text);
                game.SelectHero(showcaseConfirmationRole,
                                heroPreviewStage.ShowcaseLaunchHeroHeight,
                                heroPreviewStage.ShowcaseLaunchHeroCenter.y);
                UpdateHeroIntro(game.Player);
                ShowcaseTransitionBridgeReady = game.IsHeroIntroPlaying && heroIntroPanel != null
                                                && heroIntroPanel.gameObject.activeInHierarchy;
                showcaseVisible = false; showcasePanel.gameObject.SetActive(false);
            }
            else heroPreviewStage?.PlayShowcaseIdle();
            heroPreviewStage?.EndShowcaseLaunchEffect();
            showcaseExpeditionConfirming = false; ShowcaseConfirmationCompletions++;
            showcaseConfirmationButton.gameObject.SetActive(false);
            // After the flags are cleared, this is true for a non-committing confirmation. For a
            // committing one, it is true only once the game reports its hero intro playing.
            ShowcaseTransitionInputUnlockReady = !showcaseExpeditionConfirming
                && !showcaseConfirmationButton.gameObject.activeSelf
                && (!showcaseConfirmationCommitsExpedition
                    || (game != null && game.IsHeroIntroPlaying));
        }

        /// <summary>
        /// Progress is clamped to 0–1, and the highest value seen is kept. Frame durations strictly
        /// between 0 and 100 ms are stored, up to 512 samples. The outer glyph turns from 45° to
        /// −45° and its scale peaks at 1.1 at progress 0.5, where sin(π/2) = 1. The inner glyph
        /// turns from −45° to 135°.
        /// </summary>
        private void UpdateShowcaseConfirmationPresentation(float progress)
        {
            progress = Mathf.Clamp01(progress);
            ShowcaseConfirmationMaximumProgress =
                Mathf.Max(ShowcaseConfirmationMaximumProgress, progress);
            float frameMs = Time.unscaledDeltaTime * 1000f;
            if (frameMs > 0f && frameMs < 100f
                && showcaseLaunchFrameSamples.Count < 512)
                showcaseLaunchFrameSamples.Add(frameMs);
            if (showcaseConfirmationProgressFill != null)
                showcaseConfirmationProgressFill.fillAmount = progress;
            if (showcaseConfirmationGlyphOuter != null)
            {
                showcaseConfirmationGlyphOuter.localRotation =
                    Quaternion.Euler(0f, 0f, 45f - progress * 90f);
                showcaseConfirmationGlyphOuter.localScale =
                    Vector3.one * (1f + Mathf.Sin(progress * Mathf.PI) * 0.1f);
            }
            if (showcaseConfirmationGlyphInner != null)
                showcaseConfirmationGlyphInner.localRotation =
                    Quaternion.Euler(0f, 0f, -45f + progress * 180f);
        }

        /// <summary>
        /// Mean of the stored launch frame times in milliseconds, or 0 when there are no samples.
        /// </summary>
        private float AverageShowcaseLaunchFrameMs()
        {
            if (showcaseLaunchFrameSamples.Count == 0) return 0f;
            float sum = 0f;
            foreach (float sample in showcaseLaunchFrameSamples) sum += sample;
            return sum / showcaseLaunchFrameSamples.Count;
        }
        /// <summary>
        /// Nearest-rank percentile on a sorted copy, which leaves the sample list in insertion
        /// order. With 10 samples, 0.95 gives ceil(9.5) − 1 = 9, the largest value. 0.5 gives
        /// ceil(5) − 1 = 4, the fifth smallest. Out-of-range percentiles are clamped.
        /// </summary>
        private float PercentileShowcaseLaunchFrameMs(float percentile)
        {
            if (showcaseLaunchFrameSamples.Count == 0) return 0f;
            var ordered = new List<float>(showcaseLaunchFrameSamples);
            ordered.Sort();
            int index = Mathf.Clamp(Mathf.CeilToInt(ordered.Count * Mathf.Clamp01(percentile)) - 1,
                                    0, ordered.Count - 1);
            return ordered[index];
        }

        /// <summary>
        /// Gamepad south, Enter, numpad Enter or Space pressed this frame requests a skip. The
        /// combat suppression call runs on every invocation, whether or not anything was pressed.
        /// </summary>
        private void UpdateShowcaseConfirmationInput()
        {
            var keyboard = Keyboard.current; var gamepad = PcGamepadSupport.PollActiveGamepad();
            if (gamepad?.buttonSouth.wasPressedThisFrame == true
                || keyboard?.enterKey.wasPressedThisFrame == true
                || keyboard?.numpadEnterKey.wasPressedThisFrame == true
                || keyboard?.spaceKey.wasPressedThisFrame == true)
                RequestShowcaseConfirmationSkip();
            PcGamepadSupport.SuppressCombatForCurrentFrame();
        }
        /// <summary>
        /// roleCardTypes is indexed by the role's enum value. The button loop compares index i with
        /// that value, so catalog order must match the enum for the selected role's button to be
        /// the one highlighted. That button is lightened 20% toward white and the others are
        /// darkened 52% toward black. The palette buttons are then refreshed.
        /// </summary>
        private void RefreshShowcaseRoleDetails(HeroRoleDefinition d)
        {
            HeroRoleId r=d.Id;
            showcaseRoleText.text = d.DisplayName.ToUpper()+" · "+roleCardTypes[(int)r]+"\n"+d.CombatFantasy+"\n\n"+d.KoreanSkillName+"\n"+d.SkillDescription+"\n체력 "+d.MaxHealth.ToString("0")+"   공격력 "+d.BaseDamage.ToString("0")+"   이동 "+d.MoveSpeed.ToString("0.0");
            for (int i = 0; i < showcaseRoleButtons.Length; i++)
                SetButtonColor(showcaseRoleButtons[i],
                    i == (int)r ? Color.Lerp(d.AccentColor, Color.white, .2f)
                                : Color.Lerp(HeroRoleCatalog.All[i].AccentColor, Color.black, .52f));
            RefreshShowcaseCosmetics();
        }
        /// <summary>
        /// A missing preview stage reads as lineup hidden, so the toggle then asks to show the
        /// lineup.
        /// </summary>
        private void ToggleShowcaseLineup() => SetShowcaseLineup(!(heroPreviewStage?.ShowcaseLineupVisible ?? false));
    }
}
