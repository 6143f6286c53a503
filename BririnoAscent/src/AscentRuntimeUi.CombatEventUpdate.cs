/*
 * Drives the runtime HUD's combat event line, the survival and boss-rune banners, the settings
 * toggle, and safe-area and compact-desktop layout, plus the builders for UI objects.
 * UpdateCombatEvent compares sequence counters from the player and CombatFeedback against the last
 * ones it rendered. For each new event it writes text and a deadline in unscaled time, lets the
 * priority and refresh helpers adjust that text, then fades it by the time left.
 * RefreshLateCombatEvents runs it again when a sequence advanced after the first pass.
 * ApplySafeArea re-anchors safeRoot and then reruns the compact-scale and responsive layout
 * updates.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
namespace Bririno.Ascent {
public sealed partial class AscentRuntimeUi : MonoBehaviour {
 /// <summary>
 /// During an active network session, opening settings shows the network pause and does not pause
 /// the game. Otherwise opening pauses only a game that was not already paused, and
 /// settingsPausedGame records that. Closing then unpauses only a pause that settings itself
 /// caused.
 /// </summary>
 void ToggleSettings(){
  CloseFontNotices();
  settingsVisible=!settingsVisible;
  // Closing cancels any pending rebind and reverts an unconfirmed display change before the panels
  // are refreshed.
  if(!settingsVisible){
   AscentInputRouter.CancelRebind();
   DesktopGraphicsSettings.RevertDisplayChange();
   RefreshDisplayConfirmation();
  }
  else DesktopGraphicsSettings.RefreshDisplayAvailability(true);
  if(settingsVisible && HasActiveNetworkSession()){networkPauseVisible=true;networkLeaveConfirmUntil=0f;}
  else if(settingsVisible && !game.IsPaused){game.TogglePause();settingsPausedGame=game.IsPaused;}
  else if(!settingsVisible && settingsPausedGame && game.IsPaused){
   game.TogglePause();settingsPausedGame=false;
  }
  // Combat input stays blocked while either the network pause or settings is shown; combat is also
  // suppressed for this frame whatever the new state.
  PcGamepadSupport.SetUiCombatBlocked(networkPauseVisible || settingsVisible);
  PcGamepadSupport.SuppressCombatForCurrentFrame();
  settingsPanel.gameObject.SetActive(settingsVisible);
  UpdateSetupPanels();UpdateNetworkPanel();RefreshPausePresentation();
  if(!settingsVisible) UpdateSettingsFocusPresentation();
  else{
   UpdateSettingsResponsiveLayout();
   // The WithoutNotify setters move the controls to the stored values without firing their change
   // listeners, so opening the panel writes nothing back.
   masterVolumeSlider.SetValueWithoutNotify(CombatFeedback.MasterVolume);
   sfxVolumeSlider.SetValueWithoutNotify(CombatFeedback.SfxVolume);
   musicVolumeSlider.SetValueWithoutNotify(CombatFeedback.MusicVolume);
   gamepadDeadzoneSlider.SetValueWithoutNotify(PcGamepadSupport.StickDeadzone);
   hapticsToggle.SetIsOnWithoutNotify(CombatFeedback.HapticsEnabled);
   // The rebind profile shown defaults to gamepad whenever a gamepad is the active device.
   rebindProfileGamepad=PcGamepadSupport.IsGamepadActive;
   RefreshAccessibilityLabels();
   RefreshGraphicsLabels();RefreshRebindLabels();
   EventSystem.current?.SetSelectedGameObject(masterVolumeSlider.gameObject);
   UpdateSettingsFocusPresentation();
  }
 }
 /// <summary>
 /// Lays out one row at y -244 with a 4-unit gap between controls: haptics spans 22–108, motion
 /// 112–206, color 210–306, and the new frame-rate button starts at 310.
 /// </summary>
 void BuildFrameRateButton(RectTransform parent,Button motionButton,Button colorButton){
  SetAnchored(hapticsToggle.GetComponent<RectTransform>(),new Vector2(0,1),new Vector2(22,-244),new Vector2(86,38),new Vector2(0,1));
  var hapticsLabel=hapticsToggle.GetComponentInChildren<Text>();
  // The haptics label may shrink from its current font size down to 11 to fit, and its left edge
  // is moved 36 units in.
  if(hapticsLabel!=null){hapticsLabel.resizeTextForBestFit=true;hapticsLabel.resizeTextMinSize=11;hapticsLabel.resizeTextMaxSize=hapticsLabel.fontSize;hapticsLabel.rectTransform.offsetMin=new Vector2(36f,0f);}
  SetAnchored(motionButton.GetComponent<RectTransform>(),new Vector2(0,1),new Vector2(112,-244),new Vector2(94,38),new Vector2(0,1));
  SetAnchored(colorButton.GetComponent<RectTransform>(),new Vector2(0,1),new Vector2(210,-244),new Vector2(96,38),new Vector2(0,1));
  frameRateButton=CreateButton("Frame Rate",parent,new Color(.12f,.26f,.3f,.96f),out frameRateText);
  SetAnchored(frameRateButton.GetComponent<RectTransform>(),new Vector2(0,1),new Vector2(310,-244),new Vector2(88,38),new Vector2(0,1));
  frameRateText.fontSize=14;
  LocalizedUiText.ConfigureCompactButtonLabel(frameRateText,11,14,4f);
  // The labels are refreshed after the toggle so the button text shows the new target at once.
  frameRateButton.onClick.AddListener(()=>{MobileFrameRateSettings.Toggle();RefreshAccessibilityLabels();});
 }
 void RefreshAccessibilityLabels(){
  if(motionFeedbackText!=null) motionFeedbackText.text="움직임 · "+AccessibilitySettings.MotionKoreanLabel(AccessibilitySettings.MotionLevel);
  if(colorVisionText!=null) colorVisionText.text="색각 · "+AccessibilitySettings.ColorVisionKoreanLabel(AccessibilitySettings.ColorVision);
  if(frameRateText!=null) frameRateText.text="프레임 · "+MobileFrameRateSettings.Target;
  // Preview image i takes the colour for purposes[i], so colorVisionPreviewImages must hold at
  // most three entries or the lookup overruns.
  var purposes=new[]{SemanticColorPurpose.Safe,SemanticColorPurpose.Rescue,SemanticColorPurpose.Danger};
  for(var i=0;i<colorVisionPreviewImages.Length;i++) if(colorVisionPreviewImages[i]!=null) colorVisionPreviewImages[i].color=AccessibilitySettings.SemanticColor(purposes[i]);
 }
 /// <summary>
 /// Checks three sources in order: survival, boss rune result, then boss target handoff. Each later
 /// source overwrites the text and the deadline, so if several advance in one call the handoff copy
 /// wins.
 /// </summary>
 void UpdateCombatEvent(PlayerHero player){
  bool runeUiWindow=NetworkEnemyAgent.DevelopmentRuneDeliveryUiWindow(player,lastSurvivalSequence,lastBossRuneResultSequence);
  // Trace output is produced only inside the rune-delivery window, once before this update and
  // once after it.
  if(runeUiWindow) NetworkEnemyAgent.DevelopmentTraceRuneDelivery("ui-before",player,$"lateFrame={DevelopmentLateCombatEventFrame} renderedSurvival={lastSurvivalSequence} renderedRune={lastBossRuneResultSequence} deadline={combatEventVisibleUntil:R} copy=[{combatEventText.text.Replace('\n','|')}]");
  DevelopmentCombatEventUpdateFrame=Time.frameCount;
  if(player.LastSurvivalSequence>lastSurvivalSequence){
   lastSurvivalSequence=player.LastSurvivalSequence;
   // The age is how long ago the event happened, so the deadline counts from the event and not
   // from now. For example, age 0.5 leaves 2.3 s of display.
   float age=Mathf.Max(0f,player.LastSurvivalPresentationAge);
   LastSurvivalCombatEventPresentationAge=age;
   MaximumSurvivalCombatEventPresentationAge=Mathf.Max(MaximumSurvivalCombatEventPresentationAge,age);
   if(age>.001f) SurvivalCombatEventTimelineSeeks++;
   combatEventVisibleUntil=Time.unscaledTime+Mathf.Max(0f,2.8f-age);
   combatEventText.text=CombatHudText.SurvivalEvent(player);
   var actionLabel=SurvivalActionLabel(player.LastSurvivalAction);
   // The action label is appended only when both it and the event text are non-empty.
   if(!string.IsNullOrEmpty(actionLabel)&&!string.IsNullOrEmpty(combatEventText.text)) combatEventText.text+=" · "+actionLabel;
   lastRenderedSurvivalEvent=combatEventText.text;
   if(player.LastSurvivalAction!=NetworkEnemyAction.None&&!string.IsNullOrEmpty(combatEventText.text)){
    // An action event that is 2.8 s or older is already out of its window, so it is counted as
    // skipped and blanked. An event with no action has a deadline equal to now and is cleared
    // further down anyway.
    if(age>=2.8f){SurvivalCombatEventLateSkipped++;combatEventText.text=string.Empty;}
    else{SurvivalCombatEventPresentations++;SurvivalCombatEventActionMask|=1<<(byte)player.LastSurvivalAction;LastSurvivalCombatEventLabel=combatEventText.text;}
   }
   // The banner opens for a dodge or for any labelled attack, but only with some of its 2.4 s
   // window left. Otherwise a new survival event hides it. Its accent is red for a hit, amber for
   // guarded or shielded, and the role colour in every other case.
   if((player.LastSurvivalOutcome==NetworkSurvivalOutcome.Dodged||!string.IsNullOrEmpty(actionLabel))&&age<2.4f){
     dodgeRewardVisibleUntil=Time.unscaledTime+Mathf.Max(0f,2.4f-age);
     dodgeRewardRoot.gameObject.SetActive(true);
     dodgeRewardRoot.SetAsLastSibling();
     dodgeRewardCanvas.alpha=.8f;
     dodgeRewardAccent.color=player.LastSurvivalOutcome switch{
      NetworkSurvivalOutcome.Hit=>new Color(1,.24f,.18f),
      NetworkSurvivalOutcome.Guarded or NetworkSurvivalOutcome.Shielded=>new Color(1,.72f,.22f),
      _=>player.Role.AccentColor};
    }
   else dodgeRewardRoot.gameObject.SetActive(false);
  }
  // Records the frame and the deadline so RestoreSameFrameEventPriority can restore this copy if
  // later code in the same frame overwrites it. The event line gets 2.8 s and the banner gets 2.25
  // s, both minus the event's age.
  if(CombatFeedback.LocalBossRuneResultSequence>lastBossRuneResultSequence){
   DevelopmentBossRunePresentedFrame=Time.frameCount;
   lastBossRuneResultSequence=CombatFeedback.LocalBossRuneResultSequence;
   float age=CombatFeedback.LastLocalBossRuneResultPresentationAge;
   LastBossRuneResultBannerPresentationAge=age;
   combatEventVisibleUntil=Time.unscaledTime+Mathf.Max(0f,2.8f-age);
   combatEventText.text=CombatFeedback.LastLocalBossRuneResultLabel;
   bossRuneResultEventFrame=Time.frameCount;
   bossRuneResultEventDeadline=combatEventVisibleUntil;
   bossRuneResultVisibleUntil=Time.unscaledTime+Mathf.Max(0f,2.25f-age);
   BossRuneResultBannerPresentations++;
   bossRuneResultRoot.gameObject.SetActive(true);
   bossRuneResultRoot.SetAsLastSibling();
   bossRuneResultCanvas.alpha=.8f;
   MaximumBossRuneResultBannerAlpha=Mathf.Max(MaximumBossRuneResultBannerAlpha,bossRuneResultCanvas.alpha);
   bossRuneResultText.text=CombatFeedback.LastLocalBossRuneResultTitle+"\n"+CombatFeedback.LastLocalBossRuneResultLabel;
   // The accent blends the role colour 48% toward amber if the rune was intercepted, 58% toward
   // cyan for a Medium haptic, and 58% toward red-orange otherwise. The text is that accent 42%
   // toward white.
   var role=HeroRoleCatalog.Get(CombatFeedback.LastLocalBossRuneRole); bossRuneResultAccent.color=CombatFeedback.LastLocalBossRuneResultIntercepted?Color.Lerp(role.AccentColor,new Color(1,.78f,.18f),.48f):CombatFeedback.LastLocalBossRuneResultHaptic==CombatHaptic.Medium?Color.Lerp(role.AccentColor,new Color(.18f,.9f,1),.58f):Color.Lerp(role.AccentColor,new Color(1,.22f,.06f),.58f); bossRuneResultText.color=Color.Lerp(bossRuneResultAccent.color,Color.white,.42f);
  }
  if(CombatFeedback.LocalBossTargetHandoffSequence>lastBossTargetHandoffSequence){
   DevelopmentBossHandoffPresentedFrame=Time.frameCount;
   lastBossTargetHandoffSequence=CombatFeedback.LocalBossTargetHandoffSequence;
   BossTargetHandoffHudPresentations++;
   BossTargetHandoffHudLabel=CurrentBossTargetHandoffLabel(player);
   // A handoff always gets a fixed 2.1 s, with no age correction.
   combatEventText.text=BossTargetHandoffHudLabel;combatEventVisibleUntil=Time.unscaledTime+2.1f;
   bossTargetHandoffEventFrame=Time.frameCount;
   bossTargetHandoffEventDeadline=combatEventVisibleUntil;
  }
  RestoreSameFrameEventPriority();
  float remaining=combatEventVisibleUntil-Time.unscaledTime;
  RefreshExpiredSurvivalCopy(player);
  RefreshBossTargetHandoffCopy(player);
  // Which copy is showing is found by comparing the displayed text with the stored labels, not by
  // tracking a kind.
  bool bossVisible=lastBossRuneResultSequence>0&&CombatFeedback.LocalBossRuneResultSequence==lastBossRuneResultSequence&&combatEventText.text==CombatFeedback.LastLocalBossRuneResultLabel;
  bool handoffVisible=lastBossTargetHandoffSequence>0&&CombatFeedback.LocalBossTargetHandoffSequence==lastBossTargetHandoffSequence&&combatEventText.text==BossTargetHandoffHudLabel;
  // The alpha fades over the last 0.55 s, so 0.275 s left gives an alpha of 0.5.
  var color=bossVisible?Color.Lerp(HeroRoleCatalog.Get(CombatFeedback.LastLocalBossRuneRole).AccentColor,Color.white,.28f):handoffVisible?Color.Lerp(HeroRoleCatalog.Get(CombatFeedback.LastLocalBossTargetHandoffRole).AccentColor,Color.white,CombatFeedback.LastLocalBossTargetHandoffAcquired?.22f:.48f):
  (player.LastSurvivalOutcome==NetworkSurvivalOutcome.Dodged||player.LastSurvivalOutcome==NetworkSurvivalOutcome.ReviveProtected)?Color.Lerp(player.Role.AccentColor,Color.white,.28f):new Color(.92f,.94f,1);color.a=Mathf.Clamp01(remaining/.55f);combatEventText.color=color;
  if(remaining<=0)combatEventText.text=string.Empty;
  UpdateBossRuneResultPopup();UpdatePerfectDodgeRewardPopup(player);
  if(runeUiWindow) NetworkEnemyAgent.DevelopmentTraceRuneDelivery("ui-after",player,$"lateFrame={DevelopmentLateCombatEventFrame} renderedSurvival={lastSurvivalSequence} renderedRune={lastBossRuneResultSequence} deadline={combatEventVisibleUntil:R} copy=[{combatEventText.text.Replace('\n','|')}]");
 }
 /// <summary>
 /// Reruns the update when any sequence advanced since the last pass. A survival event whose
 /// outcome is Dodged does not trigger a rerun, and the development control turns the rerun off.
 /// </summary>
 void RefreshLateCombatEvents(PlayerHero player){
  bool bossUnseen = CombatFeedback.LocalBossRuneResultSequence > lastBossRuneResultSequence || CombatFeedback.LocalBossTargetHandoffSequence > lastBossTargetHandoffSequence;
  bool survivalUnseen = player.LastSurvivalOutcome != NetworkSurvivalOutcome.Dodged && player.LastSurvivalSequence > lastSurvivalSequence;
  if(DevelopmentCombatEventLateControl) return;
  if(bossUnseen||survivalUnseen){
   DevelopmentLateCombatEventRefreshes++;
   DevelopmentLateCombatEventFrame=Time.frameCount;
   UpdateCombatEvent(player);
  }
 }
 /// <summary>
 /// A downed local player whose role holds a handoff that was not acquired gets the downed copy. A
 /// null player or any other case gets the stored label.
 /// </summary>
 string CurrentBossTargetHandoffLabel(PlayerHero player) => player!=null&&player.IsDowned&&player.Role.Id==CombatFeedback.LastLocalBossTargetHandoffRole&&!CombatFeedback.LastLocalBossTargetHandoffAcquired ? CombatHudText.RuneTargetHandoffDowned(player.Role.Id) : CombatFeedback.LastLocalBossTargetHandoffLabel;
 /// <summary>
 /// While the handoff copy is still unexpired and unchanged, the label is recomputed so a change in
 /// downed state updates it mid-display.
 /// </summary>
 void RefreshBossTargetHandoffCopy(PlayerHero player){
  if(combatEventVisibleUntil>Time.unscaledTime&&lastBossTargetHandoffSequence>0&&CombatFeedback.LocalBossTargetHandoffSequence==lastBossTargetHandoffSequence&&combatEventText.text==BossTargetHandoffHudLabel) combatEventText.text=BossTargetHandoffHudLabel=CurrentBossTargetHandoffLabel(player);
 }
 /// <summary>
 /// If a handoff or rune result was shown this frame and nothing newer arrived, its text and
 /// deadline are put back, with the handoff checked first. For example, the first pass shows a rune
 /// result, then a late pass writes survival text, and this restores the rune copy and its
 /// deadline.
 /// </summary>
 void RestoreSameFrameEventPriority(){
  if(DevelopmentSameFramePriorityLegacyControl) return;
  if(bossTargetHandoffEventFrame==Time.frameCount&&CombatFeedback.LocalBossTargetHandoffSequence==lastBossTargetHandoffSequence){
   combatEventText.text=BossTargetHandoffHudLabel=CurrentBossTargetHandoffLabel(game?.Player);combatEventVisibleUntil=bossTargetHandoffEventDeadline;
  }else if(bossRuneResultEventFrame==Time.frameCount&&CombatFeedback.LocalBossRuneResultSequence==lastBossRuneResultSequence){combatEventText.text=CombatFeedback.LastLocalBossRuneResultLabel;combatEventVisibleUntil=bossRuneResultEventDeadline;}
 }
 /// <summary>
 /// While the survival copy is still shown unchanged, it is rebuilt once the state behind its
 /// outcome lapses: revive protection ends, or the perfect-dodge bonus stops being ready.
 /// </summary>
 void RefreshExpiredSurvivalCopy(PlayerHero player){
  float remaining=combatEventVisibleUntil-Time.unscaledTime;
  if(remaining>0&&player.LastSurvivalSequence==lastSurvivalSequence
   &&(player.LastSurvivalOutcome==NetworkSurvivalOutcome.ReviveProtected&&!player.IsReviveProtected
    || player.LastSurvivalOutcome==NetworkSurvivalOutcome.Dodged&&!player.IsPerfectDodgeBonusReady)
   &&!string.IsNullOrEmpty(lastRenderedSurvivalEvent)&&combatEventText.text==lastRenderedSurvivalEvent){
   var refreshed=CombatHudText.SurvivalEvent(player);
   var actionLabel=SurvivalActionLabel(player.LastSurvivalAction);
   if(!string.IsNullOrEmpty(actionLabel)) refreshed+=" · "+actionLabel;
   combatEventText.text=lastRenderedSurvivalEvent=refreshed;
  }
 }
 void UpdateBossRuneResultPopup(){
  if(bossRuneResultRoot==null||!bossRuneResultRoot.gameObject.activeSelf) return;
  bossRuneResultPopupFrame=Time.frameCount;
  float remaining=bossRuneResultVisibleUntil-Time.unscaledTime;
  if(remaining<=0) bossRuneResultRoot.gameObject.SetActive(false);
  else{
   // The age is measured from the start of the 2.25 s banner window.
   float age=2.25f-remaining;
   var canvasScale=Mathf.Max(.1f,bossRuneResultText.canvas.scaleFactor);
   // The font size is 16 divided by the canvas scale, rounded up and clamped to 19–36. A scale of
   // 0.5 gives 32, and a scale of 1 gives 16, which becomes 19. The 0.1 floor prevents division by
   // zero.
   int runeFontSize=Mathf.Clamp(Mathf.CeilToInt(16f/canvasScale),19,36);
   bossRuneResultText.fontSize=runeFontSize;
   // The height is at least 76 or three lines plus 20. The width is max(700, 26 × font size),
   // capped at the safe width minus 40. A font of 32 gives 116 by 832.
   float recommendedHeight=Mathf.Max(76f,runeFontSize*3f+20f);
   bossRuneResultRoot.sizeDelta=new Vector2(Mathf.Min(Mathf.Max(700f,runeFontSize*26f),safeRoot.rect.width-40f),recommendedHeight);
   // The height is measured again after the width is applied, so the preferred height of the
   // wrapped text can enlarge the banner.
   recommendedHeight=Mathf.Max(recommendedHeight,Mathf.Ceil(bossRuneResultText.preferredHeight)+24f);
   bossRuneResultRoot.sizeDelta=new Vector2(bossRuneResultRoot.sizeDelta.x,recommendedHeight);
   bossRuneResultAccent.rectTransform.sizeDelta=new Vector2(9f,recommendedHeight-18f);
   // The alpha rises from 0.8 to 1 in the first 0.1 s and fades over the last 0.28 s; the lower of
   // the two applies.
   bossRuneResultCanvas.alpha=Mathf.Min(Mathf.Lerp(.8f,1f,Mathf.Clamp01(age/.1f)),Mathf.Clamp01(remaining/.28f));
   MaximumBossRuneResultBannerAlpha=Mathf.Max(MaximumBossRuneResultBannerAlpha,bossRuneResultCanvas.alpha);
   // The scale eases from 0.88 toward 1 over 0.18 s, with a ±1.2% sine pulse.
   float elapsed=Mathf.Clamp01(age/.18f);float pulse=1f+Mathf.Sin(age*8f)*.012f;bossRuneResultRoot.localScale=Vector3.one*Mathf.Lerp(.88f,pulse,Mathf.SmoothStep(0,1,elapsed));
  }
 }
 void UpdatePerfectDodgeRewardPopup(PlayerHero player){
  // The dodge banner is reactivated only by a new survival event in UpdateCombatEvent. Once it is
  // hidden here, it stays off for the rest of its window.
  if(BossRuneResultBannerVisible){if(dodgeRewardRoot!=null)dodgeRewardRoot.gameObject.SetActive(false);return;}
  if(dodgeRewardRoot==null||!dodgeRewardRoot.gameObject.activeSelf)return;
  float remaining=dodgeRewardVisibleUntil-Time.unscaledTime;
  if(remaining<=0) dodgeRewardRoot.gameObject.SetActive(false);
  else{
   float age=2.4f-remaining;
  // Size fitting runs only on non-mobile platforms, using the same formula as the rune banner but
  // without the second height pass. Mobile keeps the built size.
  if(!UnityEngine.Application.isMobilePlatform){
   float popupCanvasScale=Mathf.Max(.1f,dodgeRewardText.canvas.scaleFactor);
   int rewardFontSize=Mathf.Clamp(Mathf.CeilToInt(16f/popupCanvasScale),19,36);
   dodgeRewardText.fontSize=rewardFontSize;
   float recommendedHeight=Mathf.Max(76f,rewardFontSize*3f+20f);
   dodgeRewardRoot.sizeDelta=new Vector2(Mathf.Min(Mathf.Max(700f,rewardFontSize*26f),safeRoot.rect.width-40f),recommendedHeight);
   dodgeRewardAccent.rectTransform.sizeDelta=new Vector2(9,recommendedHeight-18f);
  }
   // The alpha takes 0.12 s to rise and 0.35 s to fade. The scale eases from 0.82 over 0.22 s with
   // a ±1.8% pulse.
   dodgeRewardCanvas.alpha=Mathf.Min(Mathf.Lerp(.8f,1f,Mathf.Clamp01(age/.12f)),Mathf.Clamp01(remaining/.35f));
   float elapsed=Mathf.Clamp01(age/.22f);
   float pulse=1f+Mathf.Sin(age*9f)*.018f;
   dodgeRewardRoot.localScale=Vector3.one*Mathf.Lerp(.82f,pulse,Mathf.SmoothStep(0,1,elapsed));
   // The text is rebuilt every frame from the player's current state.
   dodgeRewardText.text=CombatHudText.SurvivalBanner(player,SurvivalActionLabel(player.LastSurvivalAction));
   dodgeRewardText.color=Color.Lerp(dodgeRewardAccent.color,Color.white,.38f);
  }
 }
 /// <summary>
 /// Only the listed attack actions get a name; the development control blanks melee. An empty label
 /// also means only a Dodged outcome opens the dodge banner.
 /// </summary>
 static string SurvivalActionLabel(NetworkEnemyAction action)=>
  DevelopmentMeleeSurvivalLabelControl&&action==NetworkEnemyAction.Melee?string.Empty:
  action switch{
  NetworkEnemyAction.Melee or NetworkEnemyAction.Rune or NetworkEnemyAction.BossPulse or NetworkEnemyAction.BossFissure or NetworkEnemyAction.BossSummon or NetworkEnemyAction.BossRetaliation or NetworkEnemyAction.BossPrismSweep or NetworkEnemyAction.BossPrismCage=>CombatHudText.AttackName(action,false),
  _=>string.Empty};
 /// <summary>
 /// Returns early when the panel is already in the requested state, so repeated calls do not reset
 /// selection. The default control is selected only when the panel is shown.
 /// </summary>
 static void SetPanel(RectTransform panel,bool visible,Selectable defaultSelection){if(panel.gameObject.activeSelf==visible)return;panel.gameObject.SetActive(visible);if(visible&&defaultSelection!=null)EventSystem.current?.SetSelectedGameObject(defaultSelection.gameObject);}
 void ApplySafeArea(){
  if(safeRoot==null) return;
  // Canvases are force-updated only when the screen size changed and the command-line opt-out is
  // absent.
  bool resized=lastScreenSize.x!=Screen.width||lastScreenSize.y!=Screen.height;
  resized&=Array.IndexOf(Environment.GetCommandLineArgs(),"-ascentResizeCanvasSyncOff")<0;
  if(resized){Canvas.ForceUpdateCanvases();DevelopmentResizeCanvasSyncs++;}
  var area=Screen.safeArea;
  // Anchors are fractions of the screen. A safe-area xMin of 40 on a 1920-wide screen gives
  // anchorMin.x ≈ 0.021.
  safeRoot.anchorMin=new Vector2(area.xMin/Screen.width,area.yMin/Screen.height);
  safeRoot.anchorMax=new Vector2(area.xMax/Screen.width,area.yMax/Screen.height);
  safeRoot.offsetMin=safeRoot.offsetMax=Vector2.zero;
  lastSafeArea=area;
  lastScreenSize=new Vector2Int(Screen.width,Screen.height);
  UpdateHeroPanelCompactScale();
  UpdatePausePanelCompactScale();
  UpdateQuitConfirmationCompactScale();
  UpdateShowcaseCompactScale();
  UpdateHeroIntroIdentityLayout();
  UpdateSettingsResponsiveLayout();
 }
 void UpdateHeroPanelCompactScale(){
  if(heroPanel==null)return;
  // A compact desktop is non-mobile, at most 1100×620, and has an aspect of at least 1.6. 1024×600
  // qualifies and 960×620 does not. The same test scales the pause and quit panels by 1.25 and the
  // showcase by 1.35.
  bool compactDesktop=!UnityEngine.Application.isMobilePlatform&&Screen.width<=1100&&Screen.height<=620&&Screen.width>=Screen.height*1.6f;
  heroPanel.localScale=Vector3.one*(compactDesktop?1.15f:1f);
  heroPanel.anchoredPosition=compactDesktop?new Vector2(0f,45f):Vector2.zero;
 }
 void ApplyUiScale(){
  if(hudScaler==null)return;
  hudScaler.referenceResolution=UiScaleSettings.ReferenceResolution;
  LayoutTouchControls();
  // Force responsive anchors to update even at the same safe-area size.
  lastScreenSize=new Vector2Int(-1,-1);
  ApplySafeArea();
  RefreshUiScaleLabel();
 }
 /// <summary>
 /// Font sizes are the base size times the touch scale, rounded. A base of 20 at 1.25 gives 25. Two
 /// of the layout vectors are multiplied by that scale too.
 /// </summary>
 void LayoutTouchControls(){
  float scale=UiScaleSettings.TouchControlScale;
  foreach(var item in touchLayout)SetAnchored(item.rect,item.position,item.size*scale,item.pivot*scale,item.corner);
  foreach(var item in touchFonts)item.text.fontSize=Mathf.RoundToInt(item.baseSize*scale);
 }
 void RefreshUiScaleLabel(){
  if(uiScaleText!=null)uiScaleText.text="UI 크기 · "+UiScaleSettings.KoreanLabel(UiScaleSettings.Level);
 }
 void UpdatePausePanelCompactScale(){
  if(pausePanel==null)return;
  bool compactDesktop=!UnityEngine.Application.isMobilePlatform&&Screen.width<=1100&&Screen.height<=620&&Screen.width>=Screen.height*1.6f;
  pausePanel.localScale=Vector3.one*(compactDesktop?1.25f:1f);
 }
 void UpdateQuitConfirmationCompactScale(){
  if(quitConfirmationPanel==null)return;
  bool compactDesktop=!UnityEngine.Application.isMobilePlatform&&Screen.width<=1100&&Screen.height<=620&&Screen.width>=Screen.height*1.6f;
  quitConfirmationPanel.localScale=Vector3.one*(compactDesktop?1.25f:1f);
 }
 void UpdateShowcaseCompactScale(){
  if(showcasePanel==null)return;
  bool compactDesktop=!UnityEngine.Application.isMobilePlatform&&Screen.width<=1100&&Screen.height<=620&&Screen.width>=Screen.height*1.6f;
  showcasePanel.localScale=Vector3.one*(compactDesktop?1.35f:1f);
  showcasePanel.anchoredPosition=compactDesktop?new Vector2(0f,30f):Vector2.zero;
 }
 /// <summary>
 /// Creates an EventSystem with the Input System UI module and its default actions, but only when
 /// none exists.
 /// </summary>
 static void EnsureEventSystem(){if(FindFirstObjectByType<EventSystem>()!=null) return; var go=new GameObject("ASCENT EVENT SYSTEM"); go.AddComponent<EventSystem>(); go.AddComponent<InputSystemUIInputModule>().AssignDefaultActions();}
 static RectTransform CreateRect(string name,Transform parent){var go=new GameObject(name,typeof(RectTransform));var r=go.GetComponent<RectTransform>();r.SetParent(parent,false);return r;}
 static RectTransform CreatePanel(string name,Transform parent,Color color){var r=CreateRect(name,parent);var img=r.gameObject.AddComponent<Image>();img.sprite=RuntimeUiSprites.Solid;img.color=color;return r;}
 /// <summary>
 /// Sizes of 20 and up use the emphasis font. Raycasts are off so labels never block clicks on the
 /// controls beneath them.
 /// </summary>
 static Text CreateText(string name,Transform parent,int size,TextAnchor alignment,Color color,bool localized=true){var r=CreateRect(name,parent);var t=localized?r.gameObject.AddComponent<LocalizedUiText>():r.gameObject.AddComponent<Text>();t.font=size>=20?AscentUiFonts.Emphasis:defaultFont;t.fontSize=size;t.alignment=alignment;t.color=color;t.raycastTarget=false;return t;}
}}
