/*
 * Holds the world HUD's state for enemy bars, boss rune lanes, companion labels, target captions
 * and audio subtitles, and runs the reward notice shown when an enemy is defeated. OnEnemyDefeated
 * sets the notice's text, colour and expiry time. UpdateKillConfirmation then sizes the notice and
 * walks it down the left side until it finds a slot that RewardNoticeBlocked accepts, hiding it if
 * none fits and fading it out at the end. Many static flags are read once from the command-line
 * arguments to turn off placement steps or turn on tracing. OnDestroy disposes the caption
 * measurer and unsubscribes both event handlers.
 */
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace Bririno.Ascent {
public sealed partial class AscentWorldUi : MonoBehaviour {
    /// <summary>
    /// These collections are readonly, so each list instance lasts as long as the component; only
    /// their contents change.
    /// </summary>
    readonly List<WorldBar> enemyBars = new();
readonly List<EnemyAgent> enemyBarCandidates=new();
readonly List<Vector2> enemyBarPositions=new();
readonly List<Rect> enemyHealthBarBounds=new(14);
static readonly Color TargetCaptionBackdropColor=new(0.012f,0.018f,0.045f,0.9f);
/// <summary>
/// Uses the same dark blue as the caption backdrop, but with alpha 0.72 instead of 0.9.
/// </summary>
static readonly Color AudioSubtitleContrastColor=new(0.012f,0.018f,0.045f,0.72f);
/// <summary>
/// Eight offsets: up and down by 56, left and right by 88, and four diagonals at ±76 horizontally
/// and ±72 vertically.
/// </summary>
static readonly Vector2[] LocalHeroOcclusionOffsets={new(0,56),new(0,-56),new(-88,0),new(88,0),new(-76,-72),new(76,-72),new(-76,72),new(76,72)};
readonly List<BossRuneLaneSnapshot> bossRuneLanes=new();
readonly List<DangerIndicator> bossRuneLaneIndicators=new();
readonly List<Rect> edgeGuidanceOccupied=new();
readonly List<RectTransform> edgeGuidanceHud=new();
readonly List<Rect> companionFixedHudSnapshot=new(16);
readonly Vector3[] hudCorners=new Vector3[4];
string localizedObjectiveStatus=string.Empty;
/// <summary>
/// Starts as the cast of -1 rather than the enum default, so it never equals the zero member before
/// the first assignment.
/// </summary>
GameLanguage audioSubtitleWidthLanguage=(GameLanguage)(-1);
/// <summary>
/// These capture frames stay at -1 until their private setters record a frame.
/// </summary>
public int DevelopmentAudioSubtitleFitCaptureFrame { get; private set; }=-1;
public int DevelopmentAudioSubtitleContrastCaptureFrame { get; private set; }=-1;
public int DevelopmentAudioSubtitleContrastFadeCaptureFrame { get; private set; }=-1;
public bool EnemyHealthBarAvoidanceEnabled { get; private set; } = true;
public bool DetailedTargetAvoidanceEnabled { get; private set; } = true;
public bool TargetDamageAvoidanceEnabled { get; private set; } = true;
bool companionSubtitleAvoidanceAllowed = true;
/// <summary>
/// Read once when the type is initialised: Array.IndexOf returns -1 when the exact argument is
/// absent, so each flag is true only if its argument string appears verbatim.
/// </summary>
static readonly bool warningPlacementTrace=Array.IndexOf(Environment.GetCommandLineArgs(),"-ascentWarningPlacementTrace")>=0;
static readonly bool warningStablePlacementOff=Array.IndexOf(Environment.GetCommandLineArgs(),"-ascentWarningStablePlacementOff")>=0;
/// <summary>
/// This field is driven by the "-ascentWarningResizeSmoke" argument, whatever its name says.
/// </summary>
static readonly bool warningResizeTrace=Array.IndexOf(Environment.GetCommandLineArgs(),"-ascentWarningResizeSmoke")>=0;
readonly Dictionary<Text,CompanionLaneHistory> companionLaneHistory=new();
static readonly bool companionStablePlacementOff=Array.IndexOf(Environment.GetCommandLineArgs(),"-ascentCompanionStablePlacementOff")>=0;
static readonly bool companionMergedHistoryOff=Array.IndexOf(Environment.GetCommandLineArgs(),"-ascentCompanionMergedHistoryOff")>=0;
static readonly bool companionNearestLaneOff=Array.IndexOf(Environment.GetCommandLineArgs(),"-ascentCompanionNearestLaneOff")>=0;
static readonly bool companionOriginHandoffOff=Array.IndexOf(Environment.GetCommandLineArgs(),"-ascentCompanionOriginHandoffOff")>=0;
static readonly bool companionSideEscapeOff=Array.IndexOf(Environment.GetCommandLineArgs(),"-ascentCompanionSideEscapeOff")>=0;
static readonly bool companionSideHandoffOff=Array.IndexOf(Environment.GetCommandLineArgs(),"-ascentCompanionSideHandoffOff")>=0;
static readonly bool companionFinePlacementOff=Array.IndexOf(Environment.GetCommandLineArgs(),"-ascentCompanionFinePlacementOff")>=0;
static readonly bool companionFreshFineOff=Array.IndexOf(Environment.GetCommandLineArgs(),"-ascentCompanionFreshFineOff")>=0;
static readonly bool companionFineHandoffOff=Array.IndexOf(Environment.GetCommandLineArgs(),"-ascentCompanionFineHandoffOff")>=0;
static readonly bool companionOriginFineReselectionOff=Array.IndexOf(Environment.GetCommandLineArgs(),"-ascentCompanionOriginFineReselectionOff")>=0;
/// <summary>
/// The &amp;&amp; short-circuits, so the arguments are only scanned when
/// DevelopmentStorageScope.ManualPlayReview is true.
/// </summary>
static readonly bool companionOriginSaturatedRefinementOff=DevelopmentStorageScope.ManualPlayReview&&Array.IndexOf(Environment.GetCommandLineArgs(),
    "-ascentCompanionOriginSaturatedRefinementOff")>=0;
static readonly bool companionOriginFirstSafeEndpointsOff=DevelopmentStorageScope.ManualPlayReview&&
    Array.IndexOf(Environment.GetCommandLineArgs(),"-ascentCompanionOriginFirstSafeEndpointsOff")>=0;
static readonly bool companionFineRefinementOff=Array.IndexOf(Environment.GetCommandLineArgs(),"-ascentCompanionFineRefinementOff")>=0;
static readonly bool companionLeaderOff=Array.IndexOf(Environment.GetCommandLineArgs(),"-ascentCompanionLeaderOff")>=0;
static readonly bool companionLateLocatorGuardOff=Array.IndexOf(Environment.GetCommandLineArgs(),"-ascentCompanionLateLocatorGuardOff")>=0;
static readonly bool companionLateLineGuardOff=Array.IndexOf(Environment.GetCommandLineArgs(),"-ascentCompanionLateLineGuardOff")>=0;
static readonly bool companionLeaderResetEveryFrame=Array.IndexOf(Environment.GetCommandLineArgs(),"-ascentCompanionLeaderResetEveryFrame")>=0;
static readonly bool companionDecisionTrace=Array.IndexOf(Environment.GetCommandLineArgs(),"-ascentCompanionPlacementDecisionTrace")>=0;
/// <summary>
/// These traces are chained: the leader trace needs the decision trace, and the route trace needs
/// the leader trace as well as its own argument.
/// </summary>
static readonly bool companionLeaderTrace=companionDecisionTrace&&Array.IndexOf(Environment.GetCommandLineArgs(),"-ascentCompanionLeaderTrace")>=0;
static readonly bool companionRouteTrace=companionLeaderTrace&&Array.IndexOf(Environment.GetCommandLineArgs(),"-ascentCompanionRouteCandidateTrace")>=0;
static readonly bool companionMainRouteOff=Array.IndexOf(Environment.GetCommandLineArgs(),"-ascentCompanionMainRouteOff")>=0;
static readonly bool companionFixedHudSnapshotTrace=Array.IndexOf(Environment.GetCommandLineArgs(),"-ascentCompanionFixedHudSnapshotTrace")>=0;
static readonly bool companionTargetSnapshotTrace=Array.IndexOf(Environment.GetCommandLineArgs(),"-ascentCompanionTargetSnapshotTrace")>=0;
static readonly bool audioSubtitleFitTrace=DevelopmentStorageScope.ManualPlayReview&&Array.IndexOf(Environment.GetCommandLineArgs(),
    "-ascentAudioSubtitleFitTrace")>=0;
/// <summary>
/// The fit-off switch only takes effect when fit tracing is on, so it also needs ManualPlayReview.
/// </summary>
static readonly bool audioSubtitleFitOff=audioSubtitleFitTrace&&Array.IndexOf(Environment.GetCommandLineArgs(),
    "-ascentAudioSubtitleFitOff")>=0;
/// <summary>
/// Needs ManualPlayReview and both arguments; either argument on its own leaves this false.
/// </summary>
static readonly bool DevelopmentSweepAudioUnboundControl=DevelopmentStorageScope.ManualPlayReview&&
    Array.IndexOf(Environment.GetCommandLineArgs(),"-ascentSweepAudioSourceSmoke")>=0&&
    Array.IndexOf(Environment.GetCommandLineArgs(),"-ascentSweepAudioUnboundControl")>=0;
static readonly bool DevelopmentSweepAudioActorOnlyControl=DevelopmentStorageScope.ManualPlayReview&&
    Array.IndexOf(Environment.GetCommandLineArgs(),"-ascentSweepAudioRevisionSmoke")>=0&&
    Array.IndexOf(Environment.GetCommandLineArgs(),"-ascentSweepAudioActorOnlyControl")>=0;
public bool TargetTextAnchoredReadableEnabled { get; private set; } = true;
/// <summary>
/// This TextGenerator is disposed in OnDestroy.
/// </summary>
readonly TextGenerator targetCaptionMeasure=new();
public bool TargetLabelFitWidthEnabled { get; private set; } = true;
readonly List<Rect> targetLabelObstacles=new(24);
readonly List<float> targetLabelXs=new(52);
readonly List<float> targetLabelYs=new(52);
readonly List<Text> companionLabels=new();
readonly HashSet<string> companionRoutedCaptured=new();
public int DevelopmentCompanionRoutedCaptureFrame { get; private set; }=-1;
readonly Dictionary<CompanionRouteResult,int> companionRouteCounts=new();
readonly HashSet<string> companionRouteCaptured=new();
public int DevelopmentCompanionRouteCaptureFrame { get; private set; }=-1;
readonly List<CompanionRouteSnapshot> companionRouteSnapshots=new();
readonly List<ProtectedCharacterLocatorHud.DevelopmentCueReservation> companionLocatorReservations=new();
readonly HashSet<string> companionRouteFinalCaptured=new();
int companionRouteSnapshotFrame=-1;
readonly Vector3[] companionLineGeometryCorners=new Vector3[4];
public int DevelopmentCompanionRouteFinalCaptureFrame { get; private set; }=-1;
readonly List<Text> rescueLabels=new();
readonly Dictionary<Text,CoopCompanion> developmentRescueActors=new();
readonly List<Text> placedCompanionLabels=new();
readonly List<Rect> placedCompanionBoundsSnapshot=new(3);
readonly Dictionary<Text,Rect> companionRouteStatusBoundsSnapshot=new(3);
readonly List<RectTransform> companionLabelBackgrounds=new();
readonly List<Image> companionLabelAccents=new();
readonly List<Vector2> companionLabelOrigins=new();
readonly List<CompanionStatusLeader> companionStatusLeaders=new();
/// <summary>
/// Both boss health fractions start at 1, which is a full bar.
/// </summary>
float bossDelayedFraction=1f;
float bossCurrentFraction=1f;
int lastBossPhase=1;
readonly List<BossFissureTargetIndicator.ActiveTarget> bossTargetScratch=new();
public string LastBossPrismSweepSafetyLostHudText { get; private set; }=string.Empty;
readonly Vector3[] rescueCorners=new Vector3[4];
readonly Dictionary<Transform,Text> companionStatusLabels=new();
readonly List<DangerIndicator> dangerIndicators=new();
readonly List<EnemyAgent> offscreenThreats=new();
/// <summary>
/// Uses activeInHierarchy, so this is also false when any parent is inactive.
/// </summary>
public bool DevelopmentRewardNoticeVisible => killConfirmation.gameObject.activeInHierarchy;
/// <summary>
/// Returns true when the notice is hidden, since there is nothing to read. Otherwise every check
/// must pass: the padded rect resolves, no HUD blocks it, the text fits its height within 1 unit,
/// it lies inside safeRoot horizontally, its bottom is at least 120 above the safe bottom, its
/// centre x is below zero, and its scale is exactly one.
/// </summary>
public bool DevelopmentRewardNoticeReadable(){
    if(!DevelopmentRewardNoticeVisible)return true;
    RectTransform rect=killConfirmation.rectTransform;
    return TryHudRect(rect,out Rect candidate,8)&&
        !RewardNoticeBlocked(candidate)&&
        killConfirmation.preferredHeight<=rect.rect.height+1&&
        candidate.xMin>=safeRoot.rect.xMin&&candidate.xMax<=safeRoot.rect.xMax&&
        candidate.yMin>=safeRoot.rect.yMin+120&&candidate.center.x<0&&
        rect.localScale==Vector3.one;
}
/// <summary>
/// Goes through the same path as the defeat event, so it is subject to the same boss-finisher rule.
/// </summary>
public void DevelopmentShowRewardNotice(EnemyAgent enemy,int reward)=>OnEnemyDefeated(enemy,reward);
Text CreateText(string name,Transform parent,int size,TextAnchor alignment,Color color){
    RectTransform r=CreateRect(name,parent);
    // The component is assigned to a Text variable, so LocalizedUiText must derive from Text.
    // Turning off raycastTarget keeps the label from catching pointer input.
    Text t=r.gameObject.AddComponent<LocalizedUiText>();
    t.font=font;t.fontSize=size;t.alignment=alignment;t.color=color;t.raycastTarget=false;
    return t;
}
/// <summary>
/// Both anchors are set to one point, so sizeDelta is the rect's actual size.
/// </summary>
static void SetAnchored(RectTransform rect,Vector2 anchor,Vector2 position,Vector2 size,Vector2 pivot){
    rect.anchorMin=anchor;rect.anchorMax=anchor;rect.pivot=pivot;rect.anchoredPosition=position;rect.sizeDelta=size;
}
/// <summary>
/// Anchors fill the parent and the offsets pull each edge in by the inset; for example, an inset of
/// 4 leaves a 4-unit margin on every side.
/// </summary>
static void Stretch(RectTransform rect,float inset=0){rect.anchorMin=Vector2.zero;rect.anchorMax=Vector2.one;rect.offsetMin=Vector2.one*inset;rect.offsetMax=Vector2.one*-inset;}
void OnEnemyDefeated(EnemyAgent enemy,int reward){
    if(killConfirmation==null||enemy==null)return;
    // The connected finisher owns its applied-reward notice.
    if(enemy.IsBoss&&enemy.AuthoritativeFinalExecutionActive){
        finisherBossReward=reward;
        killConfirmation.gameObject.SetActive(false);
        return;
    }
    killConfirmation.text=CombatHudText.Purification(enemy.IsBoss,enemy.IsRoomSpecialist,enemy.IsElite,reward);
    // Bosses are pink, room specialists and elites are amber, and any other enemy uses the local
    // player's role accent.
    killConfirmation.color=enemy.IsBoss?new Color(1f,.55f,.78f):enemy.IsRoomSpecialist||enemy.IsElite?new Color(1,.72f,.28f):game.Player.Role.AccentColor;
    // Uses unscaled time, so a paused or slowed timescale does not stretch the 1.8 s boss or 1.05
    // s regular display.
    killConfirmationVisibleUntil=Time.unscaledTime+(enemy.IsBoss?1.8f:1.05f);
    killConfirmation.gameObject.SetActive(true);
}
void UpdateKillConfirmation(){
    if(killConfirmation==null)return;
    float remaining=killConfirmationVisibleUntil-Time.unscaledTime;
    if(remaining<=0){killConfirmation.gameObject.SetActive(false);return;}
    RectTransform hud=killConfirmation.rectTransform;hud.localScale=Vector3.one;
    killConfirmation.fontSize=18;killConfirmation.alignment=TextAnchor.MiddleLeft;
    killConfirmation.horizontalOverflow=HorizontalWrapMode.Wrap;
    // The width is capped at 400 and kept 16 units inside each side; for example, a 360-wide safe
    // area gives 328.
    float width=Mathf.Min(400f,safeRoot.rect.width-32);
    hud.sizeDelta=new Vector2(width,30);
    // The width has to be set before preferredHeight is read, because wrapped text needs it to
    // work out the line count. The height never drops below 30.
    float height=Mathf.Max(30,Mathf.Ceil(killConfirmation.preferredHeight));
    hud.sizeDelta=new Vector2(width,height);
    // The search starts 16 below the combat status HUD, or 250 below the safe top if that HUD has
    // no rect.
    float topY=TryHudRect(combatStatusHud,out Rect statusRect,8)?statusRect.yMin-16:safeRoot.rect.yMax-250;
    float leftX=safeRoot.rect.xMin+24;
    bool visible=false;
    // Each blocked slot moves the notice down by its height plus 16, and the loop stops once the
    // bottom would pass 140 above the safe bottom. Example: height 30 and topY 200 try tops at
    // 200, then 154, then 108.
    while(topY-height>=safeRoot.rect.yMin+140){
        // The candidate is padded by 8 on every side, so the notice keeps a gap from any obstacle.
        Rect candidate=new Rect(leftX-8,topY-height-8,width+16,height+16);
        if(RewardNoticeBlocked(candidate)){topY-=height+16;continue;}
        hud.anchoredPosition=new Vector2(leftX+width*0.5f,topY-height*0.5f);visible=true;break;
    }
    // If no slot is free, the notice stays hidden for this call even while time remains.
    killConfirmation.gameObject.SetActive(visible);
    // Only alpha changes, so the colour from OnEnemyDefeated is kept. The fade covers the last
    // 0.28 s; for example, 0.14 s left gives alpha 0.5.
    Color color=killConfirmation.color;color.a=Mathf.Clamp01(remaining/0.28f);killConfirmation.color=color;
}
/// <summary>
/// Returns true on the first overlap found. A HUD element only counts when TryHudRect can resolve
/// its padded rect, and the encounter panel is checked through OverlapsEncounterPanel.
/// </summary>
bool RewardNoticeBlocked(Rect candidate){
    if(OverlapsEncounterPanel(candidate))return true;
    if(TryHudRect(combatStatusHud,out Rect statusRect,8)&&candidate.Overlaps(statusRect))return true;
    if(TryHudRect(announcement.rectTransform,out Rect announceRect,8)&&candidate.Overlaps(announceRect))return true;
    if(TryHudRect(bossPhaseBanner,out Rect bannerRect,8)&&candidate.Overlaps(bannerRect))return true;
    if(TryHudRect(bossPrismSweepSafetyLostPanel,out Rect warningRect,8)&&candidate.Overlaps(warningRect))return true;
    foreach(RectTransform rect in edgeGuidanceHud)
        if(TryHudRect(rect,out Rect guidanceRect,8)&&candidate.Overlaps(guidanceRect))return true;
    return false;
}
void OnDestroy(){
    // Releases the caption measurer and unsubscribes both handlers. The game event is only removed
    // when game is set.
    targetCaptionMeasure.Dispose();CombatFeedback.EnemyWarningRaised-=OnEnemyWarningAudio;
    if(game!=null)game.EnemyDefeated-=OnEnemyDefeated;
}
readonly Vector3[] companionLateLineCorners=new Vector3[4];
readonly Dictionary<Text,CompanionPlacementDecision> companionPlacementDecisions=new();
readonly Dictionary<RectTransform,Vector2> warningPlacementTraceDesired=new();
}
}
