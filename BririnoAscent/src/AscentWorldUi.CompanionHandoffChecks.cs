/*
 * Development self-checks for companion label placement in the rest of this partial class. Each
 * public static method builds synthetic CompanionLaneHistory records or plain geometry, sets
 * fields to values just inside and just outside the accepted ranges, and checks the result of the
 * class's follow, handoff, lane-point, fine-point and fine-refinement helpers. Every assertion
 * goes through Require, which counts it and throws on the first wrong result. Methods that create
 * GameObjects destroy them in finally. Each method returns its check count and logs a summary
 * whose flags are fixed text, not measured values. The methods share no state, so they can run in
 * any order.
 */
using System;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace Bririno.Ascent
{
public sealed partial class AscentWorldUi : MonoBehaviour
{
/// <summary>
/// Checks the vertical handoff window, CompanionLaneCanHandoff. The first half probes each guard of
/// the window. The second half replays a three-frame subtitle scene to compare two behaviours:
/// re-running the legacy lane search every frame, and keeping the recorded lane through a handoff.
/// </summary>
public static int DevelopmentCompanionOriginHandoffChecks()
{
// The second GameObject exists only so the candidate can point at a different Transform, which
// must break the handoff.
int checks = 0; GameObject actor = new GameObject("Origin handoff actor"); GameObject other = new GameObject("Origin handoff other");
try{
// The baseline record that every candidate is compared with. Lane 2 and a label 52 high fix the
// window widths probed below.
CompanionLaneHistory valid = new CompanionLaneHistory{Actor=actor.transform,Frame=4259,Room=4,Camera=7,Screen=new Vector2Int(960,540),Bounds=new Rect(-960f,-540f,1920f,1080f),Safe=new Rect(-960f,-540f,1920f,1080f),PixelRect=new Rect(0,0,960,540),Scale=.5f,Language=GameLanguage.Japanese,Copy="Lumi54",Size=new Vector2(232,52),FontSize=28,Lane=2};
// A one-frame step with Origin.x at 17.509 is too far for CompanionLaneCanFollow, yet it lies
// inside the handoff window, so it must be accepted.
CompanionLaneHistory current=valid; current.Frame++; current.Origin.x=17.509f; Candidate(current,true);
Require(!CompanionLaneCanFollow(valid,current),"original movement guard remains rejected",ref checks);
// The window on Origin.x is open at 16 and closed at 24. NaN and infinity must fail the range test
// as well.
CompanionLaneHistory low=current; low.Origin.x=16.0f; Candidate(low,false); low.Origin.x=16.001f; Candidate(low,true); low.Origin.x=24.0f; Candidate(low,true); low.Origin.x=24.001f; Candidate(low,false); low.Origin.x=float.NaN; Candidate(low,false); low.Origin.x=float.PositiveInfinity; Candidate(low,false);
// Each following line changes exactly one field of the accepted candidate, and each change must
// cancel the handoff. Only an exact one-frame advance qualifies: a frame two ahead or the same
// frame fails.
low=current; low.Actor=other.transform; Candidate(low,false);
low=current; low.Frame++; Candidate(low,false);
low=current; low.Frame--; Candidate(low,false);
low=current; low.Room++; Candidate(low,false);
low=current; low.Camera++; Candidate(low,false);
low=current; low.Screen.x++; Candidate(low,false);
low=current; low.Bounds.width++; Candidate(low,false);
low=current; low.Safe.height++; Candidate(low,false);
low=current; low.PixelRect.width++; Candidate(low,false);
low=current; low.Scale+=.1f; Candidate(low,false);
low=current; low.Language=GameLanguage.English; Candidate(low,false);
low=current; low.Copy="Lumi53"; Candidate(low,false);
low=current; low.Size.x++; Candidate(low,false);
low=current; low.FontSize++; Candidate(low,false);
// The recorded lane may be ±2 or ±3. Lane ±4, lane 0 and int.MinValue are rejected, so the
// magnitude test cannot be bypassed by overflow.
valid.Lane=3; Candidate(current,true); valid.Lane=-3; Candidate(current,true); valid.Lane=4; Candidate(current,false); valid.Lane=-4; Candidate(current,false); valid.Lane=0; Candidate(current,false); valid.Lane=int.MinValue; Candidate(current,false); valid.Lane=2;
// With a label 40 high, the upper edge of the window drops from 24 to 20. This shows that the
// limit depends on the label height.
valid.Size.y=current.Size.y=40; current.Origin.x=20; Candidate(current,true); current.Origin.x=20.001f; Candidate(current,false);
// A zero scale or an infinite height must reject even a move that is inside the window.
valid.Scale=current.Scale=0; current.Origin.x=17.509f; Candidate(current,false); valid.Scale=current.Scale=.5f; valid.Size.y=current.Size.y=float.PositiveInfinity; Candidate(current,false);
// Restores height 52 and gives the record the origin of the replayed scene. The lane stays 2.
valid.Size.y=current.Size.y=52; valid.Origin=new Vector2(-174.22f,-397.02f); valid.Lane=2;
// Three consecutive frames: valid, then serialized one frame later, then next0 two frames later.
// Subtitle is the fixed obstacle that every lane point is tested against.
CompanionLaneHistory serialized=valid; serialized.Frame++; serialized.Origin=new Vector2(-172.48f,-414.44f);
CompanionLaneHistory next0=serialized; next0.Frame++; next0.Origin=new Vector2(-155.52f,-408.18f);
Rect subtitle=new Rect(-500f,-438f,1000f,58f);
int before=LegacyLane(serialized),beforeNext=LegacyLane(next0);
// Re-searching every frame picks lane -1 for serialized and lane 2 for next0. The label flips
// between the two sides of the subtitle.
Require(before==-1&&beforeNext==2,"legacy subtitle lane reversal", ref checks);
CompanionLaneHistory blockedPrevious=valid; blockedPrevious.Lane=1;
// Lane 1 is eligible for handoff, but its point overlaps the subtitle. The fallback must then
// return exactly the legacy result, -1.
Require(CompanionLaneCanHandoff(blockedPrevious,serialized)&&OriginalFallback(blockedPrevious,serialized)==before,"eligible but blocked lane uses unchanged legacy search",ref checks);
// The lane the legacy search chose in frame one is already blocked in frame two. That block is
// what forces the flip.
Require(!Clear(CompanionLanePoint(next0.Origin,next0.Size,next0.Bounds,before,0,0)),"newly chosen lower lane blocked next frame",ref checks);
// With the recorded lane 2 still clear, the handoff keeps lane 2 in both frames. The frameA result
// is fed back as the previous lane for frame two.
int frameA=OriginalFallback(valid,serialized); CompanionLaneHistory selected=serialized; selected.Lane=frameA; int frameB=OriginalFallback(selected,next0);
Require(frameA==2&&frameB==2,"clear upper lane freshly reselected twice",ref checks);
Require(!CompanionLaneCanFollow(valid,serialized)&&!CompanionLaneCanFollow(selected,next0),"both original history breaks preserved",ref checks);
// The test measures each legacy flip as |Δlane|·(52+8)·0.5. Here that is 3·60·0.5 = 90 pixels per
// frame.
Require(Mathf.Abs(before-valid.Lane)*(serialized.Size.y+8)*.5f==90&&Mathf.Abs(beforeNext-before)*(serialized.Size.y+8)*.5f==90,"legacy ninety pixel steps",ref checks);
Require(Mathf.Abs(frameA-valid.Lane)+Mathf.Abs(frameB-frameA)==0,"handoff offset steps zero",ref checks);
// A projected move to y -480 (about 83 pixels down) is outside the window, even though all other
// fields match.
CompanionLaneHistory cap=serialized; cap.Origin=new Vector2(-172.48f,-480f); Require(!CompanionLaneCanHandoff(valid,cap),"large projected move remains rejected",ref checks);
// Destroying the actor makes Unity's overloaded null comparison report the Transform as gone. The
// handoff must then fail. For the same reason, the finally block tests actor against null before
// destroying it again.
current=valid; current.Frame++; current.Origin.x+=17.509f; UnityEngine.Object.DestroyImmediate(actor); Candidate(current,false);
Debug.Log("[CompanionOriginHandoffControls] checks="+checks+" passed=True originalGuardPreserved=True roundedProjectionFixture=True illustrativeSubtitleReservation=True syntheticGeometry=True actualCombat=False");
// A handoff candidate is judged against the current valid record. The legacy search takes the first
// lane in the order 0, 1, -1, 2, -2 ... whose 8-padded label clears the illustrative subtitle.
void Candidate(CompanionLaneHistory candidate,bool expected){Require(CompanionLaneCanHandoff(valid,candidate)==expected,"handoff window or guard changed",ref checks);}
// The padded label rectangle is the label size plus 8 on every side, centred on the point. A lane
// is clear only if that rectangle does not overlap the subtitle.
bool Clear(Vector2 point)=>!new Rect(point-serialized.Size*.5f-Vector2.one*8,serialized.Size+Vector2.one*16).Overlaps(subtitle);
// The 17 attempts cover lanes -8 to 8. If none of them is clear, the search returns lane 0.
int LegacyLane(CompanionLaneHistory history){for(int attempt=0;attempt<17;attempt++){int lane=attempt==0?0:((attempt+1)/2)*(attempt%2==1?1:-1);if(Clear(CompanionLanePoint(history.Origin,history.Size,history.Bounds,lane,0,0)))return lane;}return 0;}
// Keeps the previous lane only when the handoff is allowed and the point of that lane is clear for
// the new origin. Otherwise it falls back to the full legacy search.
int OriginalFallback(CompanionLaneHistory previous,CompanionLaneHistory history)=>CompanionLaneCanHandoff(previous,history)&&Clear(CompanionLanePoint(history.Origin,history.Size,history.Bounds,previous.Lane,0,0))?previous.Lane:LegacyLane(history);
}finally{if(actor!=null)UnityEngine.Object.DestroyImmediate(actor);UnityEngine.Object.DestroyImmediate(other);}return checks;
}

/// <summary>
/// Checks CompanionLaneCanSideHandoff. This is the handoff for records that carry a Horizontal
/// offset, which the vertical helper refuses.
/// </summary>
public static int DevelopmentCompanionSideHandoffChecks()
{
int checks=0; GameObject actor=new GameObject("Side handoff actor");
try{
// Lane 3 with Horizontal 32 and a label 80 high is the side record. The next frame moves the
// origin by about (16.66, -4.32).
CompanionLaneHistory valid=new CompanionLaneHistory{Actor=actor.transform,Frame=20,Room=4,Camera=7,Screen=new Vector2Int(960,540),Bounds=new Rect(-960,-540,1920,1080),Safe=new Rect(-960,-540,1920,1080),PixelRect=new Rect(0,0,960,540),Scale=.5f,Language=GameLanguage.Spanish,Copy="same status",Size=new Vector2(276,80),FontSize=28,Lane=3,Horizontal=32,Origin=new Vector2(158.08f,42.78f)};
CompanionLaneHistory current=valid; current.Frame++; current.Origin=new Vector2(174.74f,38.46f);
Require(!CompanionLaneCanFollow(valid,current), "recorded short origin still releases history",ref checks);
Require(!CompanionLaneCanHandoff(valid,current), "original vertical helper excludes side history",ref checks);
Side(current,true);
// For lane 3 and a label 80 high, the projected point sits 264 above the current origin and 32 to
// the right. That is the recorded offset applied unchanged, not blended toward the new origin.
Vector2 projected=CompanionLanePoint(current.Origin,current.Size,current.Bounds,valid.Lane,valid.Horizontal,0); Require(projected-current.Origin==new Vector2(32,264), "recorded side offset preserved without interpolation",ref checks);
// The existing rectangle is an illustrative reservation. The candidate uses the same 8-pixel
// padding as the obstacle tests above.
Rect existing=new Rect(-500,32,410,48), candidate=new Rect(projected-current.Size*.5f-Vector2.one*8,current.Size+Vector2.one*16);
Require(!candidate.Overlaps(existing), "illustrative clear current candidate",ref checks);
// A 2×2 obstacle centred on the projected point must overlap it, so any reservation at the
// endpoint would block the candidate.
Require(candidate.Overlaps(new Rect(projected-Vector2.one,Vector2.one*2)), "new obstacle must block selection",ref checks);
// The side window, measured as an x-distance from the recorded origin, is open at 16 and closed at
// 24.
CompanionLaneHistory c=current; c.Origin=valid.Origin+Vector2.right*16; Side(c,false); c.Origin=valid.Origin+Vector2.right*24; Side(c,true); c.Origin=valid.Origin+Vector2.right*24.01f; Side(c,false);
c=current; c.Copy="different"; Side(c,false); c=current; c.Language=GameLanguage.English; Side(c,false); c=current; c.Frame++; Side(c,false); c=current; c.Room++; Side(c,false); c=current; c.Camera++; Side(c,false);
c=current; c.Screen.x++; Side(c,false); c=current; c.Bounds.x++; Side(c,false); c=current; c.Safe.x++; Side(c,false); c=current; c.PixelRect.x++; Side(c,false); c=current; c.Scale=.6f; Side(c,false); c=current; c.FontSize++; Side(c,false); c=current; c.Size.x++; Side(c,false);
// Recorded lanes ±3 qualify; lane 4 and lane 0 do not.
valid.Lane=-3; Side(current,true); valid.Lane=4; Side(current,false); valid.Lane=0; Side(current,false);
// Horizontal must be finite, nonzero and at most 64 in magnitude. Both -64 and 64.01 are probed.
valid.Lane=3; valid.Horizontal=-64; Side(current,true); valid.Horizontal=64.01f; Side(current,false); valid.Horizontal=float.NaN; Side(current,false); valid.Horizontal=float.PositiveInfinity; Side(current,false); valid.Horizontal=0; Side(current,false); valid.Horizontal=32;
// A label 32 high rejects the same move that passed at height 80.
valid.Size.y=current.Size.y=32; Side(current,false);
Debug.Log("[CompanionSideHandoffControls] checks="+checks+" passed=True originalHistoryGuardPreserved=True originalHandoffBoundsPreserved=True roundedProjectionFixture=True illustrativeReservation=True actualCombat=False");
void Side(CompanionLaneHistory candidate,bool expected){Require(CompanionLaneCanSideHandoff(valid,candidate)==expected,"side handoff window or guard changed",ref checks);}
}finally{UnityEngine.Object.DestroyImmediate(actor);}return checks;
}

/// <summary>
/// Checks CompanionLaneCanFineHandoff. This is the handoff for records that carry both a Horizontal
/// and a Vertical offset. Both of the other handoff helpers must refuse such records.
/// </summary>
public static int DevelopmentCompanionFineHandoffChecks()
{
int checks=0; GameObject actor=new GameObject("Fine handoff actor"); GameObject other=new GameObject("Other fine handoff actor");
try{
// A full-resolution record at scale 1: lane 1, Horizontal -45 and Vertical -24. The next frame
// moves the origin by (15.12, -6.02).
CompanionLaneHistory previous=new CompanionLaneHistory{Actor=actor.transform,Frame=20,Room=4,Camera=7,Screen=new Vector2Int(1920,1080),Bounds=new Rect(-960,-540,1920,1080),Safe=new Rect(-960,-540,1920,1080),PixelRect=new Rect(0,0,1920,1080),Scale=1,Language=GameLanguage.Korean,Copy="same status",Size=new Vector2(180,40),FontSize=20,Lane=1,Horizontal=-45,Vertical=-24,Origin=new Vector2(150.24f,132.74f)};
CompanionLaneHistory current=previous; current.Frame++; current.Origin=new Vector2(165.36f,126.72f);
Require(!CompanionLaneCanFollow(previous,current),"recorded short origin releases history",ref checks);
Require(!CompanionLaneCanHandoff(previous,current) && !CompanionLaneCanSideHandoff(previous,current),"existing helpers exclude fine history",ref checks);
Fine(current,true);
Vector2 projected=CompanionLanePoint(current.Origin,current.Size,current.Bounds,previous.Lane,previous.Horizontal,previous.Vertical);
// Lane 1 and Vertical -24 together put the endpoint 24 above the current origin and 45 to the
// left, which gives (120.36, 150.72).
Require(Vector2.Distance(projected,new Vector2(120.36f,150.72f))<.001f,"rounded recorded endpoint without interpolation",ref checks);
Rect candidate=new Rect(projected-current.Size*.5f-Vector2.one*8,current.Size+Vector2.one*16);
Require(!candidate.Overlaps(new Rect(-500,-400,30,30)),"illustrative current clearance",ref checks);
Require(candidate.Overlaps(new Rect(projected-Vector2.one,Vector2.one*2)),"new obstacle blocks endpoint",ref checks);
// The fine window on the x-distance is open at 16 and closed at 20. It is narrower than the side
// window.
CompanionLaneHistory c=current;
c.Origin=previous.Origin+Vector2.right*16;
Fine(c,false);
c.Origin=previous.Origin+Vector2.right*20;
Fine(c,true);
c.Origin=previous.Origin+Vector2.right*20.001f;
Fine(c,false);
c=current;
c.Actor=other.transform; Fine(c,false);
c=current; c.Copy="different"; Fine(c,false);
c=current; c.Language=GameLanguage.English; Fine(c,false);
c=current; c.Frame++; Fine(c,false);
c=current; c.Room++; Fine(c,false);
c=current; c.Camera++; Fine(c,false);
c=current; c.Screen.x++; Fine(c,false);
c=current; c.Bounds.x++; Fine(c,false);
c=current; c.Safe.x++; Fine(c,false);
c=current; c.PixelRect.x++; Fine(c,false);
c=current; c.Scale=.6f; Fine(c,false);
c=current; c.FontSize++; Fine(c,false);
c=current; c.Size.x++; Fine(c,false);
// Recorded lane -3 qualifies; lanes 4 and 0 are rejected, as in the other handoffs.
previous.Lane=-3; Fine(current,true); previous.Lane=4; Fine(current,false); previous.Lane=0; Fine(current,false);
// Vertical must be finite, nonzero and at most 24 in magnitude.
previous.Lane=1; previous.Vertical=24; Fine(current,true); previous.Vertical=24.001f; Fine(current,false); previous.Vertical=float.NaN; Fine(current,false); previous.Vertical=float.PositiveInfinity; Fine(current,false);
previous.Vertical=0; Fine(current,false);
// Horizontal may be zero here, unlike the side handoff, up to a magnitude of 45.
previous.Vertical=-24; previous.Horizontal=0; Fine(current,true); previous.Horizontal=45; Fine(current,true); previous.Horizontal=45.001f; Fine(current,false); previous.Horizontal=float.NaN; Fine(current,false);
// A label 32 high with Vertical -20 rejects the move that passed at height 40.
previous.Horizontal=-45; previous.Vertical=-20; previous.Size.y=current.Size.y=32; Fine(current,false);
Debug.Log("[CompanionFineHandoffControls] checks="+checks+" passed=True originalHistoryGuardPreserved=True originalHandoffBoundsPreserved=True roundedProjectionFixture=True illustrativeReservation=True actualCombat=False");
void Fine(CompanionLaneHistory candidate,bool expected){Require(CompanionLaneCanFineHandoff(previous,candidate)==expected,"fine handoff window or guard changed",ref checks);}
}finally{UnityEngine.Object.DestroyImmediate(actor);UnityEngine.Object.DestroyImmediate(other);}return checks;
}

/// <summary>
/// Checks CompanionFinePoint on synthetic geometry. The point should step from the baseline toward
/// the desired point along y only, be clamped to the bounds, and keep the baseline argument
/// unchanged.
/// </summary>
public static int DevelopmentCompanionFineCandidateChecks()
{
int checks=0; Vector2 size=new Vector2(180,52); Rect bounds=new Rect(-960,-540,1920,1080);
Vector2 baseline=new Vector2(0,-180), desired=new Vector2(0,180);
// Each search step adds 7.5 on y, which is one eighth of the 52-pixel height plus 8. Search 0 to 3
// thus gives y of -172.5, -165, -157.5 and -150, each nearer to the desired point.
for(int search=0;search<4;search++){Vector2 p=CompanionFinePoint(baseline,desired,size,bounds,search); Require(p.x==baseline.x,"no horizontal mutation",ref checks); Require(p.y==baseline.y+(search+1)*7.5f,"bounded eighth-stride point",ref checks); Require(Vector2.Distance(p,desired)<Vector2.Distance(baseline,desired),"closer candidate",ref checks);}
Rect illustrative=new Rect(-500,-120,1000,80); int clear=0;
for(int search=0;search<4;search++){Vector2 p=CompanionFinePoint(baseline,desired,size,bounds,search);Rect r=new Rect(p-size*.5f-Vector2.one*8,size+Vector2.one*16);if(!r.Overlaps(illustrative))clear++;}
// The padded half-height is 26 + 8 = 34. The fourth point, at -150, reaches up to -116, which is
// inside the obstacle starting at -120. The third point, at -157.5, stops at -123.5.
Require(clear==3,"unchanged illustrative margin rejects fourth point",ref checks);
// The mirrored case steps downward: 180 − 4·7.5 = 150.
Require(CompanionFinePoint(-baseline,-desired,size,bounds,3).y==150,"reverse direction",ref checks);
// Stepping from 510 would reach 540, but the result is clamped to 540 − 26 − 8 = 506.
Require(CompanionFinePoint(new Vector2(0,510),new Vector2(0,600),size,bounds,3).y==506,"existing edge margin",ref checks);
Require(baseline==new Vector2(0,-180),"baseline value unchanged",ref checks);
Debug.Log("[CompanionFineCandidateControls] checks="+checks+" passed=True syntheticGeometry=True illustrativeObstacle=True productionPlacementChanged=False actualCombat=False");
return checks;
}

/// <summary>
/// Checks the fine history itself. It covers when CompanionFineHistoryValid accepts a Vertical
/// offset and when follow breaks. It also checks that fine steps near the bounds stay within
/// CompanionFineLimit, and that a copied CompanionNearestLaneSearch keeps separate results.
/// </summary>
public static int DevelopmentCompanionFineHistoryChecks()
{
int checks=0; Vector2 size=new Vector2(180,40); Rect bounds=new Rect(-960,-540,1920,1080); GameObject actor=new GameObject("Fine history actor");
try{
CompanionLaneHistory valid=new CompanionLaneHistory{Actor=actor.transform,Frame=20,Room=2,Camera=7,Screen=new Vector2Int(960,540),Bounds=bounds,Safe=bounds,PixelRect=new Rect(0,0,960,540),Scale=.5f,Language=GameLanguage.English,Copy="same",Size=size,FontSize=28,Lane=2,Vertical=-24};
CompanionLaneHistory current=valid; current.Frame++; current.Origin=Vector2.one;
// A one-frame move of (1, 1) keeps the history valid and followable with Vertical -24.
Require(CompanionFineHistoryValid(valid)&&CompanionLaneCanFollow(valid,current),"bounded follow",ref checks);
// Lane points are computed with the same lane and offset. Their difference must equal the origin
// move exactly, so the label travels with the actor.
Require(CompanionLanePoint(current.Origin,size,bounds,valid.Lane,0,valid.Vertical)-CompanionLanePoint(valid.Origin,size,bounds,valid.Lane,0,valid.Vertical)==Vector2.one,"offset follows actor",ref checks);
CompanionLaneHistory c=current; c.Copy="changed"; Require(!CompanionLaneCanFollow(valid,c),"copy reset",ref checks);
c=current; c.Language=GameLanguage.Japanese; Require(!CompanionLaneCanFollow(valid,c),"language reset",ref checks);
c=current; c.Screen.x++; Require(!CompanionLaneCanFollow(valid,c),"window reset",ref checks);
// A 17-unit move breaks follow, and the vertical handoff refuses the record because of its
// Vertical offset.
c=current; c.Origin=new Vector2(17,0); Require(!CompanionLaneCanFollow(valid,c)&&!CompanionLaneCanHandoff(valid,c),"original origin guard and no fine handoff",ref checks);
// Setting a Horizontal offset as well does not enable a side handoff while Vertical is nonzero.
valid.Horizontal=22.5f; Require(!CompanionLaneCanSideHandoff(valid,c),"no side handoff with vertical offset",ref checks);
valid.Vertical=24; Require(CompanionFineHistoryValid(valid),"positive limit",ref checks);
valid.Vertical=24.001f; Require(!CompanionFineHistoryValid(valid),"above limit",ref checks);
// With Vertical at 24.001, the break between the records is classified as
// CompanionHistoryBreak.Vertical.
Require(DescribeCompanionHistoryBreak(valid,current)==CompanionHistoryBreak.Vertical,"vertical classifier",ref checks);
valid.Vertical=float.NaN; Require(!CompanionFineHistoryValid(valid),"nan",ref checks);
valid.Vertical=float.PositiveInfinity; Require(!CompanionFineHistoryValid(valid),"infinite",ref checks);
// A zero height is rejected, as is an infinite height on the next line.
valid.Vertical=0; valid.Size.y=0; Require(!CompanionFineHistoryValid(valid),"empty height",ref checks);
valid.Size.y=float.PositiveInfinity; Require(!CompanionFineHistoryValid(valid),"infinite height",ref checks);
// Baselines at y ±600 lie outside the bounds. Lane ±3 points are therefore clamped before fine
// steps toward zero are taken. The offset of each step must stay within CompanionFineLimit.
// Passing that offset back as Vertical must reproduce the same point.
foreach(float band in new[]{-1f,1f})for(int search=0;search<4;search++){Vector2 baseline=new Vector2(0,band*600), desired=baseline+Vector2.up*180; Vector2 maximum=CompanionLanePoint(baseline,size,bounds,(int)band*3,0,0); Vector2 projected=CompanionFinePoint(maximum,Vector2.zero,size,bounds,search); float offset=projected.y-maximum.y; Require(Mathf.Abs(offset)<=CompanionFineLimit(size),"edge offset bound",ref checks); Require(CompanionLanePoint(baseline,size,bounds,(int)band*3,0,offset)==projected,"clamped base round-trip",ref checks);}
// After the copy, Consider runs only on metadataSearch. The original must keep its selection at
// zero. The copy records Vertical 24 but still reports the first clear point, zero.
CompanionNearestLaneSearch baselineSearch=new CompanionNearestLaneSearch(Vector2.up*100);baselineSearch.Consider(Vector2.zero,0,0,0);CompanionNearestLaneSearch metadataSearch=baselineSearch;metadataSearch.Consider(Vector2.up*24,0,0,24);Require(baselineSearch.Selected==Vector2.zero&&metadataSearch.Vertical==24&&metadataSearch.FirstClear==Vector2.zero,"independent baseline and metadata",ref checks);
}finally{UnityEngine.Object.DestroyImmediate(actor);}
Debug.Log("[CompanionFineHistoryControls] checks="+checks+" passed=True syntheticGeometry=True actualCombat=False");
return checks;
}
/// <summary>
/// Counts the check before testing it, so the returned total includes the check that threw.
/// </summary>
static void Require(bool valid,string detail,ref int checks){checks++;if(!valid)throw new InvalidOperationException("Companion placement control: "+detail);}
/// <summary>
/// Logs the counters of one refinement along with instance IDs. An actor that is missing or
/// destroyed is logged as 0. The flags after mismatches are fixed text.
/// </summary>
void TraceCompanionRefinementClamp(CompanionFineRefinement refinement,Transform actor,Text label,string phase,int queries)
{
Debug.Log("[CompanionRefinementClampTrace] frame="+Time.frameCount+" actor="+(actor!=null?actor.GetInstanceID():0)+" slot="+label.GetInstanceID()+" phase="+phase+" queries="+queries+" geometryQueries="+refinement.GeometryQueries+" captures="+refinement.GeometryCaptures+" mismatches="+refinement.GeometryMismatches+" originalPointsCompared=True lazy=True perSearch=True midpointOrderUnchanged=True originalAvailabilityAndRecord=True originalMaxQueries=4 windowPadding=8 reservationResultsCached=False geometryAcrossFrames=False historyGuardChanged=False reservationsChanged=False smoothing=False observationAffectsTiming=True performanceBenchmark=False");
}

/// <summary>
/// Compares CompanionFineRefinement, bit for bit, with a reference model written inline. The model
/// is an interval search on the offset from the baseline, proposing the midpoint at most four times
/// and clamped to the bounds. Every clear/blocked pattern is tried over a grid of scales, bounds,
/// sizes, baselines and offsets.
/// </summary>
public static int DevelopmentCompanionRefinementClampChecks()
{
int checks=0,cases=0,points=0,captures=0,unused=0;
float[] scales={.5f,2f/3f,4f/3f};
// The second bounds rectangle is only 16 across, smaller than every label. The expected point uses
// the same Mathf.Clamp, so any clamped result must still match exactly.
Rect[] bounds={new Rect(-960,-540,1920,1080),new Rect(-8,-8,16,16)};
Vector2[] sizes={new Vector2(200,44),new Vector2(180,40),new Vector2(360,52)};
// Negative zero and a tiny negative baseline make the bitwise comparison sensitive to the sign and
// rounding of y.
Vector2[] baselines={Vector2.zero,new Vector2(17.5f,506),new Vector2(-0f,-.000001f)};
// An offset of 0 gives Mathf.Sign a value of 1 and an upper limit of 0. The search is then
// unavailable before the first query, which supplies the unused cases.
float[] offsets={-180,0,180};
float[] desiredFactors={0,.25f,.5f};
for(int scaleIndex=0;scaleIndex<scales.Length;scaleIndex++)
for(int boundsIndex=0;boundsIndex<bounds.Length;boundsIndex++)
for(int sizeIndex=0;sizeIndex<sizes.Length;sizeIndex++)
for(int baseIndex=0;baseIndex<baselines.Length;baseIndex++)
for(int offsetIndex=0;offsetIndex<offsets.Length;offsetIndex++)
for(int factorIndex=0;factorIndex<desiredFactors.Length;factorIndex++)
for(int masks=0;masks<16;masks++){
cases++;
// Sizes are divided by the scale. SerializedDesired lies a fraction of the way to the desired
// point and becomes the lower end of the interval.
float localScale=scales[scaleIndex];Vector2 scaledSize=sizes[sizeIndex]/localScale;Vector2 baseline=baselines[baseIndex];Vector2 desired=baseline+Vector2.up*offsets[offsetIndex];Vector2 serializedDesired=baseline+Vector2.up*(offsets[offsetIndex]*desiredFactors[factorIndex]);
CompanionFineRefinement one=new CompanionFineRefinement(baseline,desired,serializedDesired,scaledSize,bounds[boundsIndex]);
// The interval runs from the serialized offset up to one eighth of (height + 8) more. It is capped
// by CompanionFineLimit and by the full distance. With a scaled height of 88 and a lower end of
// 45, the upper end is at most 57, so the first midpoint is at most 51.
float sign=Mathf.Sign(desired.y-baseline.y);float fixedLower=sign*(serializedDesired.y-baseline.y);float fixedUpper=Mathf.Min(Mathf.Min(fixedLower+(scaledSize.y+8)/8,CompanionFineLimit(scaledSize)),Mathf.Abs(desired.y-baseline.y));
// Construction alone must not capture geometry or count a query. The capture happens when the
// first proposal is requested.
Require(one.GeometryCaptures==0&&one.GeometryQueries==0,"eager clamp capture",ref checks);
for(int index=0;index<4;index++){
bool available=float.IsFinite(fixedLower)&&float.IsFinite(fixedUpper)&&fixedUpper>fixedLower;Require(one.Available==available,"availability changed",ref checks);if(!available)break;
// The expected proposal is the midpoint of the interval, applied along the sign. It is clamped to
// the bounds inset by half the height plus 8, and x is kept from the baseline.
float fixedOffset=(fixedLower+fixedUpper)*.5f;Vector2 expected=new Vector2(baseline.x,Mathf.Clamp(baseline.y+sign*fixedOffset,bounds[boundsIndex].yMin+scaledSize.y*.5f+8,bounds[boundsIndex].yMax-scaledSize.y*.5f-8));
Vector2 actual=one.Next;points++;Require(BitConverter.SingleToInt32Bits(actual.x)==BitConverter.SingleToInt32Bits(expected.x)&&BitConverter.SingleToInt32Bits(actual.y)==BitConverter.SingleToInt32Bits(expected.y),"original proposal bits differ",ref checks);
// Bit index of masks says whether proposal index was clear. A clear proposal raises the lower end;
// a blocked one lowers the upper end, both to the clamped offset actually proposed.
bool clear=(masks&(1<<index))!=0;one.Record(actual,clear);float actualOffset=sign*(expected.y-baseline.y);if(clear)fixedLower=actualOffset;else fixedUpper=actualOffset;
Require(one.Available==(float.IsFinite(fixedLower)&&float.IsFinite(fixedUpper)&&fixedUpper>fixedLower),"record changed search interval",ref checks);
}
// At most four queries are allowed. One capture must serve every query, and there is none when the
// search never queried.
Require(one.GeometryQueries<=4&&one.GeometryCaptures==(one.GeometryQueries>0?1:0),"original budget or lazy lifetime changed",ref checks);
if(one.GeometryQueries==0)unused++;captures+=one.GeometryCaptures;}
// 3·2·3·3·3·3·16 = 7776 cases. Some cases must go unqueried, and more points must be produced than
// captures are made.
Require(cases==7776&&unused>0&&points>captures,"fixed coverage missing",ref checks);
Debug.Log("[CompanionRefinementClampControls] cases="+cases+" points="+points+" captures="+captures+" unused="+unused+" checks="+checks+" passed=True originalPointsBitsCompared=True originalAvailabilityAndRecord=True allFourClearMasks=True lazyUnavailable=True changedSizeBoundsScaleAndSearch=True midpointOrderUnchanged=True originalMaxQueries=4 windowPadding=8 syntheticGeometry=True automaticUpdate=False actualCombat=False historyGuardChanged=False reservationsChanged=False performanceBenchmark=False");
return checks;
}
}
}
