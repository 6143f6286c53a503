/*
 * Builds two screens of the runtime interface as uGUI hierarchies in code: the end-of-run result
 * screen and the sound, controller and accessibility settings screen. Both builders only create,
 * size and place panels, texts, buttons and sliders through the shared CreatePanel, CreateText,
 * CreateButton and SetAnchored helpers. They store the resulting references in fields, start each
 * widget from the current stored settings and attach click or change callbacks. Later refresh and
 * handler methods read those fields, so each builder must run once before anything that updates
 * these widgets. BuildSettingsPanel ends by calling BuildSettingsFocusIndicator, which adds a
 * hidden four-sided outline on top of the settings controls.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace Bririno.Ascent
{
    public sealed partial class AscentRuntimeUi : MonoBehaviour
    {
        /// <summary>
        /// Lays the result screen out in two 480-wide columns centred at x -270 and x +270 inside a
        /// 1060x690 centred panel. The left column stacks the title, the 3D victory frame (top -76,
        /// height 324), the contribution box (top -415) and the next-run configuration strip at the
        /// bottom. The right column stacks the reward card (-91 to -235), the mastery card (-255 to
        /// -399), the expedition record (-410 to -584) and the restart button at the bottom.
        /// </summary>
        void BuildResultPanel()
        {
            // The backdrop is parented to this object rather than to safeRoot so it can cover the
            // full screen.
            resultBackdrop = CreatePanel("Result World Backdrop", transform, new Color(0.012f, 0.018f, 0.035f, 1f));
            // Moving it to the first sibling draws it behind every other child. Turning off
            // raycasts keeps it from swallowing clicks, and it starts hidden.
            Stretch(resultBackdrop, 0); resultBackdrop.SetAsFirstSibling(); resultBackdrop.GetComponent<Image>().raycastTarget = false; resultBackdrop.gameObject.SetActive(false);
            resultPanel = CreatePanel("Run Result", safeRoot, new Color(0.035f, 0.045f, 0.11f, 0.98f));
            SetAnchored(resultPanel, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1060f, 690f), new Vector2(0.5f, 0.5f));
            resultPanelCanvas = resultPanel.gameObject.AddComponent<CanvasGroup>();
            resultTitleText = CreateText("Title", resultPanel, 30, TextAnchor.MiddleCenter, Color.white);
            SetAnchored(resultTitleText.rectTransform, new Vector2(.5f,1), new Vector2(0,-18), new Vector2(940,46), new Vector2(.5f,1));
            RectTransform view = CreatePanel("3D Party Victory Frame", resultPanel, new Color(.012f,.022f,.06f,1f));
            SetAnchored(view,new Vector2(.5f,1),new Vector2(-270,-76),new Vector2(480,324),new Vector2(.5f,1));
            resultVictoryViewport = CreateRect("3D Party Victory Render", view);
            // Raising the bottom inset to 95 leaves a strip under the render for the member
            // buttons, which sit at y 10 with height 80 and so reach y 90.
            Stretch(resultVictoryViewport,5); resultVictoryViewport.offsetMin=new Vector2(5,95);
            var victoryImage=resultVictoryViewport.gameObject.AddComponent<RawImage>(); victoryImage.color=Color.white; victoryImage.raycastTarget=false;
            // The stage component receives the RawImage it will draw the party victory view into.
            resultVictoryStage=gameObject.AddComponent<ResultVictoryStage>(); resultVictoryStage.Initialize(victoryImage);
            // Buttons are spaced at (i-1)*151, so three buttons land at -151, 0 and 151 around the
            // frame centre. Their width of 146 leaves a 5-unit gap between neighbours.
            for(int i=0;i<resultMemberButtons.Length;i++)
            {
                var button = CreateButton($"Result Member {i+1}",view,new Color(.08f,.13f,.24f,.96f),out Text label); resultMemberButtons[i]=button; resultMemberButtonTexts[i]=label;
                SetAnchored(button.GetComponent<RectTransform>(),new Vector2(.5f,0),new Vector2((i-1)*151,10),new Vector2(146,80),new Vector2(.5f,0)); label.fontSize=14; label.lineSpacing=1f;
                // The index is copied into `selected` because a lambda capturing the for-loop
                // variable `i` would see its final value, Length, on every click.
                Stretch(label.rectTransform,3); int selected=i; button.onClick.AddListener(()=>SelectResultMember(selected));
            }
            RectTransform contribution = CreatePanel("Party Contribution", resultPanel, new Color(.045f,.07f,.13f,.98f)); SetAnchored(contribution,new Vector2(.5f,1),new Vector2(-270,-415),new Vector2(480,140),new Vector2(.5f,1));
            resultContributionText=CreateText("Role Contribution",contribution,17,TextAnchor.MiddleLeft,new Color(.82f,.9f,1));resultContributionText.font=AscentUiFonts.Emphasis;resultContributionText.fontStyle=FontStyle.Normal;resultContributionText.lineSpacing=1f;Stretch(resultContributionText.rectTransform,12);
            resultRewardCard = CreatePanel("Ascendant Relic Reward", resultPanel, new Color(0.055f,0.18f,0.16f,0.96f));
            SetAnchored(resultRewardCard,new Vector2(0.5f,1),new Vector2(270,-91),new Vector2(480,144),new Vector2(0.5f,1)); resultRewardCanvas=resultRewardCard.gameObject.AddComponent<CanvasGroup>();
            resultRewardText=CreateText("Reward Breakdown",resultRewardCard,18,TextAnchor.MiddleCenter,new Color(.64f,1,.82f));resultRewardText.font=AscentUiFonts.Emphasis;resultRewardText.fontStyle=FontStyle.Normal;Stretch(resultRewardText.rectTransform,12);
            resultMasteryCard=CreatePanel("Role Mastery Reward",resultPanel,new Color(.09f,.085f,.2f,.96f)); SetAnchored(resultMasteryCard,new Vector2(.5f,1),new Vector2(270,-255),new Vector2(480,144),new Vector2(.5f,1)); resultMasteryCanvas=resultMasteryCard.gameObject.AddComponent<CanvasGroup>();
            resultMasteryText=CreateText("Mastery Breakdown",resultMasteryCard,17,TextAnchor.UpperCenter,new Color(.86f,.8f,1)); SetAnchored(resultMasteryText.rectTransform,new Vector2(.5f,1),new Vector2(0,-12),new Vector2(324,82),new Vector2(.5f,1));
            // The fill image starts at fillAmount 0, so the bar shows as empty until a value is
            // assigned. The 2-unit stretch inset keeps the track visible as a border around it.
            RectTransform track=CreatePanel("Mastery Progress Track",resultMasteryCard,new Color(.025f,.03f,.07f,1)); SetAnchored(track,new Vector2(.5f,0),new Vector2(0,20),new Vector2(310,18),new Vector2(.5f,0)); resultMasteryFill=CreatePanel("Mastery Progress Fill",track,new Color(.68f,.38f,1,1)).GetComponent<Image>(); resultMasteryFill.type=Image.Type.Filled; resultMasteryFill.fillMethod=Image.FillMethod.Horizontal; resultMasteryFill.fillAmount=0; Stretch(resultMasteryFill.rectTransform,2);
            RectTransform record=CreatePanel("Expedition Record",resultPanel,new Color(.055f,.07f,.14f,.96f));
            SetAnchored(record,new Vector2(0.5f,1),new Vector2(270,-410),new Vector2(480,174),new Vector2(0.5f,1));
            resultRecordText=CreateText("Record Summary",record,16,TextAnchor.MiddleCenter,new Color(.68f,.76f,.94f));SetAnchored(resultRecordText.rectTransform,new Vector2(.5f,1),new Vector2(0,-8),new Vector2(456,42),new Vector2(.5f,1));
            resultBodyText=CreateText("Run Statistics",record,15,TextAnchor.UpperLeft,new Color(.84f,.87f,.96f));
            // Best fit lets the statistics text shrink from 15 down to 11 points to stay inside
            // the 456x108 box.
            resultBodyText.lineSpacing=1.03f;resultBodyText.resizeTextForBestFit=true;resultBodyText.resizeTextMinSize=11;resultBodyText.resizeTextMaxSize=15;
            SetAnchored(resultBodyText.rectTransform,new Vector2(0.5f,1),new Vector2(0,-58),new Vector2(456,108),new Vector2(0.5f,1));

            RectTransform nextConfig=CreatePanel("Next Expedition Configuration",resultPanel,new Color(.05f,.075f,.14f,.98f));
            // The strip is anchored to the bottom edge, spanning y 24 to 110 above the panel's
            // lower border.
            SetAnchored(nextConfig,new Vector2(.5f,0),new Vector2(-270,24),new Vector2(480,86),new Vector2(.5f,0));
            resultRematchConfigText=CreateText("Configuration",nextConfig,12,TextAnchor.UpperCenter,new Color(.7f,.82f,1));SetAnchored(resultRematchConfigText.rectTransform,new Vector2(.5f,1),new Vector2(0,-5),new Vector2(450,22),new Vector2(.5f,1));
            resultRematchRoleButton=CreateButton("Next Role",nextConfig,new Color(.16f,.3f,.42f,.98f),out resultRematchRoleText);
            SetAnchored(resultRematchRoleButton.GetComponent<RectTransform>(),new Vector2(.5f,0),new Vector2(-152,8),new Vector2(142,50),new Vector2(.5f,0));resultRematchRoleText.fontSize=14;
            // The session launcher is looked up lazily on click and cached in networkSession. If
            // none exists, the null-conditional call makes the click do nothing, and the next
            // click searches again.
            resultRematchRoleButton.onClick.AddListener(()=>{if(networkSession is null)networkSession=FindFirstObjectByType<NetworkSessionLauncher>();networkSession?.CycleLocalRematchRole();});
            resultRematchDifficultyButton=CreateButton("Next Difficulty",nextConfig,new Color(.3f,.2f,.48f,.98f),out resultRematchDifficultyText);
            SetAnchored(resultRematchDifficultyButton.GetComponent<RectTransform>(),new Vector2(.5f,0),new Vector2(0,8),new Vector2(142,50),new Vector2(.5f,0));resultRematchDifficultyText.fontSize=14;
            // Follows the same lazy lookup as the role button but calls the host-side difficulty
            // cycle instead of the local role cycle.
            resultRematchDifficultyButton.onClick.AddListener(()=>{if(networkSession is null)networkSession=FindFirstObjectByType<NetworkSessionLauncher>();networkSession?.CycleHostRematchDifficulty();});
            resultRematchSeedButton=CreateButton("Next Seed",nextConfig,new Color(.25f,.28f,.38f,.98f),out resultRematchSeedText);
            SetAnchored(resultRematchSeedButton.GetComponent<RectTransform>(),new Vector2(.5f,0),new Vector2(152,8),new Vector2(142,50),new Vector2(.5f,0));resultRematchSeedText.fontSize=14;
            // The three configuration buttons sit at x -152, 0 and 152 with width 142 each.
            resultRematchSeedButton.onClick.AddListener(HandleRematchSeedOrMissing);
            restartButton=CreateButton("Restart",resultPanel,new Color(.28f,.2f,.48f,.96f),out resultRestartText);
            SetAnchored(restartButton.GetComponent<RectTransform>(),new Vector2(.5f,0),new Vector2(270,30),new Vector2(480,62),new Vector2(.5f,0)); resultRestartText.text="새 탐험 시작";
            restartButton.onClick.AddListener(HandleResultContinue);
        }
        /// <summary>
        /// Builds one 420-wide control column. On non-mobile platforms the panel widens to 860 and
        /// the column shifts right by 220, filling the right half so the graphics settings panel
        /// can use the left half. The panel is anchored to the safe area's top-right corner at an
        /// offset of (-22, -132).
        /// </summary>
        void BuildSettingsPanel()
        {
            bool expanded = !Application.isMobilePlatform;
            settingsPanel=CreatePanel("Settings Panel",safeRoot,new Color(.035f,.045f,.11f,.98f)); SetAnchored(settingsPanel,Vector2.one,new Vector2(-22,-132),new Vector2(expanded?860:420,642),Vector2.one);
            RectTransform column=settingsControllerRoot=CreateRect("Audio Controller Settings",settingsPanel); SetAnchored(column,new Vector2(.5f,.5f),new Vector2(expanded?220:0,0),new Vector2(420,642),new Vector2(.5f,.5f));
            Text title=CreateText("Title",column,22,TextAnchor.MiddleCenter,new Color(.82f,.88f,1)); title.text="소리 · 컨트롤러"; SetAnchored(title.rectTransform,new Vector2(.5f,1),new Vector2(0,-15),new Vector2(300,34),new Vector2(.5f,1));
            // When tester diagnostics can be offered, the title shrinks, wraps onto two lines and
            // moves left by 108. This frees room for the local report button at x 74.
            if(TesterDiagnostics.IsAvailable||TesterDiagnostics.CanOfferInGameConsent)
            {
                title.fontSize=14; title.text="소리 ·\n컨트롤러"; SetAnchored(title.rectTransform,new Vector2(.5f,1),new Vector2(-108,-9),new Vector2(130,40),new Vector2(.5f,1));
                localReportButton=CreateButton("Save Local Report",column,new Color(.12f,.28f,.32f,.96f),out localReportLabel); localReportLabel.fontSize=14;
                SetAnchored(localReportButton.GetComponent<RectTransform>(),new Vector2(.5f,1),new Vector2(74,-6),new Vector2(192,42),new Vector2(.5f,1));
                // If in-game consent can still be requested, the click opens the consent flow
                // instead of saving. Either way the button label is refreshed afterwards.
                localReportButton.onClick.AddListener(()=>{ if(TesterDiagnostics.CanOfferInGameConsent) OpenTesterConsent(); else TesterDiagnostics.SaveLocalReport(); RefreshLocalReportMenu(); });
                RefreshLocalReportMenu();
            }
            BuildFontNoticesButton(column,title);
            // The four sliders are spaced 44 units apart (-62, -106, -150, -194), and each starts
            // from the currently stored value.
            masterVolumeSlider=CreateAudioSlider(column,"전체 음량",-62,CombatFeedback.MasterVolume,HandleMasterVolumeChanged);
            sfxVolumeSlider=CreateAudioSlider(column,"효과음",-106,CombatFeedback.SfxVolume,HandleSfxVolumeChanged);
            musicVolumeSlider=CreateAudioSlider(column,"배경음",-150,CombatFeedback.MusicVolume,HandleMusicVolumeChanged);
            gamepadDeadzoneSlider=CreateAudioSlider(column,"스틱 데드존",-194,PcGamepadSupport.StickDeadzone,HandleDeadzoneChanged);
            // The deadzone slider is narrowed to 0.05–0.4 after creation. The stored deadzone is
            // then set again without notification, so the new range cannot leave a clamped value
            // showing and HandleDeadzoneChanged is not invoked during setup.
            gamepadDeadzoneSlider.minValue=0.05f;gamepadDeadzoneSlider.maxValue=0.4f;gamepadDeadzoneSlider.SetValueWithoutNotify(PcGamepadSupport.StickDeadzone);
            BuildDeadzonePreview(column);
            hapticsToggle=CreateToggle("Haptics",column,"진동");
            // The haptics toggle, motion button and colour-vision button share one row at y -244,
            // starting at x 22, 166 and 280.
            SetAnchored(hapticsToggle.GetComponent<RectTransform>(),new Vector2(0,1),new Vector2(22,-244),new Vector2(130,38),new Vector2(0,1));
            hapticsToggle.isOn=CombatFeedback.HapticsEnabled;hapticsToggle.onValueChanged.AddListener(HandleHapticsChanged);
            motionFeedbackButton=CreateButton("Motion Feedback",column,new Color(.12f,.2f,.36f,.96f),out motionFeedbackText);SetAnchored(motionFeedbackButton.GetComponent<RectTransform>(),new Vector2(0,1),new Vector2(166,-244),new Vector2(106,38),new Vector2(0,1));motionFeedbackText.fontSize=14;LocalizedUiText.ConfigureCompactButtonLabel(motionFeedbackText,11,14,4);
            motionFeedbackButton.onClick.AddListener(()=>{AccessibilitySettings.CycleMotionFeedback();RefreshAccessibilityLabels();});
            colorVisionButton=CreateButton("Color Vision",column,new Color(.22f,.16f,.36f,.96f),out colorVisionText);SetAnchored(colorVisionButton.GetComponent<RectTransform>(),new Vector2(0,1),new Vector2(280,-244),new Vector2(110,38),new Vector2(0,1));colorVisionText.fontSize=14;LocalizedUiText.ConfigureCompactButtonLabel(colorVisionText,11,14,9);
            // Each preview is a 22x4 strip along the bottom edge of the colour-vision button,
            // spaced 26 units apart around its centre. With raycasts off, clicks still reach the
            // button.
            for(int i=0;i<colorVisionPreviewImages.Length;i++)
            {
                RectTransform preview=CreatePanel("Meaning Preview "+i,colorVisionButton.transform,Color.white);SetAnchored(preview,new Vector2(.5f,0),new Vector2((i-1)*26,3),new Vector2(22,4),new Vector2(.5f,0));
                colorVisionPreviewImages[i]=preview.GetComponent<Image>();colorVisionPreviewImages[i].raycastTarget=false;
            }
            colorVisionButton.onClick.AddListener(()=>{AccessibilitySettings.CycleColorVision();RefreshAccessibilityLabels();});
            // The frame-rate button is only built where the mobile frame-rate setting is
            // supported. It receives the two row buttons, presumably so it can be placed relative
            // to them.
            if(MobileFrameRateSettings.Supported)BuildFrameRateButton(column,motionFeedbackButton,colorVisionButton);
            // Labels are refreshed once here so the motion, colour and preview widgets show the
            // current settings before the first click.
            RefreshAccessibilityLabels();
            // The rebind profile starts on gamepad when a gamepad is active at build time, and on
            // keyboard otherwise.
            rebindProfileGamepad=PcGamepadSupport.IsGamepadActive;
            keyboardBindingProfileButton=CreateButton("Keyboard Binding Profile",column,new Color(.14f,.25f,.43f,.96f),out keyboardBindingProfileText);
            SetAnchored(keyboardBindingProfileButton.GetComponent<RectTransform>(),new Vector2(.5f,1),new Vector2(-87,-301),new Vector2(166,32),new Vector2(.5f,1));keyboardBindingProfileText.font=AscentUiFonts.Body;keyboardBindingProfileText.fontSize=14;
            keyboardBindingProfileButton.onClick.AddListener(()=>SelectRebindProfile(false));
            gamepadBindingProfileButton=CreateButton("Gamepad Binding Profile",column,new Color(.14f,.25f,.43f,.96f),out gamepadBindingProfileText);
            SetAnchored(gamepadBindingProfileButton.GetComponent<RectTransform>(),new Vector2(.5f,1),new Vector2(87,-301),new Vector2(166,32),new Vector2(.5f,1));gamepadBindingProfileText.font=AscentUiFonts.Body;gamepadBindingProfileText.fontSize=14;
            gamepadBindingProfileButton.onClick.AddListener(()=>SelectRebindProfile(true));
            // Rebind rows are placed 50 units apart starting at -342. The index is cast to
            // RebindableAction, so array position i must match the enum value i.
            for(int i=0;i<rebindButtons.Length;i++)
            {
                // `captured` is a per-iteration copy for the same reason as in the result member
                // buttons.
                int captured=i; var b=CreateButton("Rebind "+((RebindableAction)i),column,new Color(.14f,.25f,.43f,.96f),out Text t); rebindButtons[i]=b;rebindTexts[i]=t; SetAnchored(b.GetComponent<RectTransform>(),new Vector2(.5f,1),new Vector2(0,-342-i*50),new Vector2(340,42),new Vector2(.5f,1));t.font=AscentUiFonts.Body; b.onClick.AddListener(()=>BeginRebind((RebindableAction)captured));
            }
            resetProfileBindingsButton=CreateButton("Reset Selected Profile",column,new Color(.18f,.25f,.38f,.96f),out Text resetProfileText);resetProfileText.text="선택 조작 초기화";resetProfileText.font=AscentUiFonts.Body;resetProfileText.fontSize=14;LocalizedUiText.ConfigureCompactButtonLabel(resetProfileText,11,14,4);SetAnchored(resetProfileBindingsButton.GetComponent<RectTransform>(),new Vector2(.5f,1),new Vector2(-87,-532),new Vector2(166,40),new Vector2(.5f,1));
            resetProfileBindingsButton.onClick.AddListener(ResetSelectedProfileBindings);
            resetBindingsButton=CreateButton("Reset All Bindings",column,new Color(.3f,.2f,.36f,.96f),out Text resetText); resetText.text="전체 초기화 · 길게"; resetText.font=AscentUiFonts.Body;resetText.fontSize=14;LocalizedUiText.ConfigureCompactButtonLabel(resetText,11,14,4);SetAnchored(resetBindingsButton.GetComponent<RectTransform>(),new Vector2(.5f,1),new Vector2(87,-532),new Vector2(166,40),new Vector2(.5f,1));
            // The hold-progress fill fills from the left and starts at 0. As the first sibling it
            // draws behind the label, and it ignores raycasts so presses reach the button.
            RectTransform resetProgressRect=CreatePanel("Reset Hold Progress",resetBindingsButton.transform,new Color(.72f,.32f,.78f,.55f));Image resetProgressImage=resetProgressRect.GetComponent<Image>();resetProgressImage.type=Image.Type.Filled;resetProgressImage.fillMethod=Image.FillMethod.Horizontal;resetProgressImage.fillOrigin=(int)Image.OriginHorizontal.Left;resetProgressImage.fillAmount=0;Stretch(resetProgressImage.rectTransform,2);resetProgressRect.SetAsFirstSibling();resetProgressImage.raycastTarget=false;
            // Resetting every binding requires holding the button for 1.2. Releasing early runs
            // the cancel callback, which shows a hint message for 1.35.
            resetAllBindingsHold=resetBindingsButton.gameObject.AddComponent<HoldConfirmButton>();resetAllBindingsHold.Initialize(resetBindingsButton,resetProgressImage,resetText,1.2f,ResetAllBindings,()=>SetSettingsPreviewMessage("전체 초기화 취소 · 길게 눌러 확정",1.35f));
            rebindHintText=CreateText("Rebind Hint",column,15,TextAnchor.MiddleCenter,new Color(.68f,.76f,.92f));rebindHintText.resizeTextForBestFit=true;rebindHintText.resizeTextMinSize=11;rebindHintText.resizeTextMaxSize=15;SetAnchored(rebindHintText.rectTransform,new Vector2(.5f,1),new Vector2(0,-579),new Vector2(370,26),new Vector2(.5f,1));
            Text note=settingsNoteText=CreateText("Note",column,13,TextAnchor.MiddleCenter,new Color(.65f,.7f,.84f));note.resizeTextForBestFit=true;note.resizeTextMinSize=11;note.resizeTextMaxSize=13;note.text="B/○: 닫기  ·  ESC: 재설정 취소";settingsNoteRoot = note.rectTransform;SetAnchored(note.rectTransform,new Vector2(.5f,0),new Vector2(0,3),new Vector2(390,24),new Vector2(.5f,0));
            // Rebind labels can only be filled once all rebind buttons and the profile buttons
            // exist.
            RefreshRebindLabels();
            // The graphics panel is only built in the widened layout, which has room for it.
            if(expanded)BuildGraphicsSettingsPanel();
            // The focus indicator is built after all controls, so as a later sibling of the panel
            // it draws above them.
            BuildSettingsFocusIndicator();
            UpdateSettingsResponsiveLayout();
        }
        /// <summary>
        /// Builds a hidden outline made of four 3-unit bars, stored in settingsFocusBorders as top,
        /// bottom, left, right (indices 0–3). Its CanvasGroup starts fully transparent,
        /// non-interactive and non-blocking, so it has no effect until its alpha and root rect are
        /// changed elsewhere.
        /// </summary>
        void BuildSettingsFocusIndicator()
        {
            settingsFocusRoot=CreateRect("Settings Focus Indicator",settingsPanel); settingsFocusCanvas=settingsFocusRoot.gameObject.AddComponent<CanvasGroup>();
            settingsFocusCanvas.alpha=0; settingsFocusCanvas.interactable=false; settingsFocusCanvas.blocksRaycasts=false;
            // The border colour is read once, at build time, from the current accessibility colour
            // for the Safe purpose.
            var color=AccessibilitySettings.SemanticColor(SemanticColorPurpose.Safe);
            RectTransform top=CreatePanel("Focus Top",settingsFocusRoot,color); top.anchorMin=new Vector2(0,1); top.anchorMax=Vector2.one; top.offsetMin=new Vector2(0,-3); top.offsetMax=Vector2.zero; settingsFocusBorders[0]=top.GetComponent<Image>();
            RectTransform bottom=CreatePanel("Focus Bottom",settingsFocusRoot,color); bottom.anchorMin=Vector2.zero; bottom.anchorMax=new Vector2(1,0); bottom.offsetMin=Vector2.zero; bottom.offsetMax=new Vector2(0,3); settingsFocusBorders[1]=bottom.GetComponent<Image>();
            RectTransform left=CreatePanel("Focus Left",settingsFocusRoot,color); left.anchorMin=Vector2.zero; left.anchorMax=new Vector2(0,1); left.offsetMin=Vector2.zero; left.offsetMax=new Vector2(3,0); settingsFocusBorders[2]=left.GetComponent<Image>();
            RectTransform right=CreatePanel("Focus Right",settingsFocusRoot,color); right.anchorMin=new Vector2(1,0); right.anchorMax=Vector2.one; right.offsetMin=new Vector2(-3,0); right.offsetMax=Vector2.zero; settingsFocusBorders[3]=right.GetComponent<Image>();
            // Raycasts are disabled on every border so the outline never intercepts clicks meant
            // for the control it surrounds.
            foreach(var border in settingsFocusBorders)border.raycastTarget=false;
        }
    }
}
