/*
 * Development self-checks for companion status placement: each builds a throwaway canvas holding a
 * disabled world UI, a frozen camera and a frozen actor, then calls the placement code directly
 * and inspects what it leaves behind. The fine and fresh checks subscribe to the Unity log and
 * count trace rows to see whether the guarded endpoint search ran. The merged-history check
 * instead reads the lane history, the placement decisions and the visibility of the status
 * visuals. Every check returns its assertion count after a summary log line and destroys its
 * fixture root in finally. Two leader-clearance tests close the file.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public sealed partial class AscentWorldUi : MonoBehaviour
    {
        /// <summary>
        /// Runs six cases (three canvas scales times two covering texts) for a status whose
        /// recorded history matches the current frame input. It throws on the first failed
        /// assertion and otherwise returns how many assertions ran.
        /// </summary>
        public static int DevelopmentCompanionFineTextEndpointChecks()
        {
            // Only trace lines that start with the exact fine-endpoint prefix and arrive as
            // LogType.Log are collected. The placement helpers clear rows before each placement,
            // so a count of one means that placement ran the guarded search once.
            var root=new GameObject("Fine text endpoint placement",typeof(RectTransform),typeof(Canvas));int checks=0,cases=0;var rows=new List<string>();
            Application.LogCallback log=(l,s,t)=>{if(t==LogType.Log&&l.StartsWith("[CompanionFineTextEndpointTrace]",StringComparison.Ordinal))rows.Add(l);};
            Application.logMessageReceived+=log;
            // Counts every assertion, passing ones included, so the returned total reflects how
            // much was actually checked.
            void Assert(bool valid,string reason){checks++;if(!valid)throw new InvalidOperationException("Companion text endpoint control: "+reason);}
            Text Label(string name)=>CreateFixtureText(name,root);
            try
            {
                // Both components are disabled so that Unity's update cycle never moves the
                // fixture; placement runs only when the check calls it.
                var ui=root.AddComponent<AscentWorldUi>();ui.enabled=false;ui.game=root.AddComponent<AscentGame>();ui.game.enabled=false;
                ui.safeRoot=ui.overlayRoot=root.GetComponent<RectTransform>();ui.safeRoot.sizeDelta=new Vector2(1920,1080);ui.developmentOriginPlacementFixture=true;
                var camera=new GameObject("Frozen camera",typeof(Camera)).GetComponent<Camera>();camera.transform.SetParent(root.transform,false);camera.enabled=false;
                var actor=new GameObject("Frozen actor");actor.transform.SetParent(root.transform,false);
                // The status is registered under the frozen actor, so placement treats it as that
                // actor's companion label.
                var label=Label("Status");label.text="Frozen status";label.rectTransform.sizeDelta=new Vector2(200,44);ui.bossTitle=label;ui.companionStatusLabels.Add(actor.transform,label);
                ui.announcement=Label("Announcement");ui.targetLabel=Label("Target");ui.audioSubtitle=Label("Subtitle");
                // An 800 by 240 fixed HUD panel above the origin keeps the baseline near a panel.
                // The checks after the loop rely on this to confirm that the endpoint bounds are
                // refused for the unmoved baseline.
                ui.bossPanel=Label("Fixed HUD").rectTransform;ui.bossPanel.gameObject.SetActive(true);ui.bossPanel.anchoredPosition=new Vector2(0,200);ui.bossPanel.sizeDelta=new Vector2(800,240);
                var origin=new Vector2(0,100);var size=label.rectTransform.sizeDelta;
                // Before each case only the chosen coverer is active, so any rejection can be
                // traced to that one text.
                foreach(float scale in new[]{.5f,2f/3f,4f/3f})foreach(var coverer in new[]{ui.targetLabel,ui.audioSubtitle}){
                    // ForceUpdateCanvases runs after the resize so that the rects read during
                    // placement already reflect the new scale and coverer.
                    root.GetComponent<Canvas>().scaleFactor=scale;ui.targetLabel.gameObject.SetActive(false);ui.audioSubtitle.gameObject.SetActive(false);coverer.gameObject.SetActive(true);
                    coverer.rectTransform.anchoredPosition=new Vector2(0,20);coverer.rectTransform.sizeDelta=new Vector2(344,46);Canvas.ForceUpdateCanvases();
                    // Every field is copied from the live fixture and the frame is set one behind,
                    // so the record differs from the current state only in what the case changes
                    // on purpose. Lane 0 is the starting lane the placement must move away from.
                    var history=new CompanionLaneHistory{Actor=actor.transform,Frame=Time.frameCount-1,Room=ui.game.Wave,Camera=camera.GetInstanceID(),Screen=new Vector2Int(Screen.width,Screen.height),Bounds=CompanionStatusSearchBounds(ui.overlayRoot.rect,true),Safe=ui.safeRoot.rect,PixelRect=camera.pixelRect,Scale=scale,Language=GameLocalization.Current,Copy=label.text,Size=size,FontSize=label.fontSize,Origin=origin,Lane=0};
                    // Exactly one trace row must report both a clear baseline and a clear
                    // selection. Zero rows would mean the guarded search never ran; two would mean
                    // it ran twice.
                    Place(history);cases++;Assert(rows.Count==1&&rows[0].Contains("baselineClear=True")&&rows[0].Contains("selectedClear=True"),"no positive guarded selection");
                    Assert(label.gameObject.activeSelf&&ui.companionLaneHistory.ContainsKey(label),"status suppressed");
                    var placed=label.rectTransform.anchoredPosition;var stored=ui.companionLaneHistory[label];
                    // The endpoint pair is rebuilt from the origin and the placed position at this
                    // case's scale, then compared against the coverer's current HUD rect.
                    Assert(TryCompanionTextEndpointBounds(origin,placed,size,scale,out var original,out var moved),"original endpoint missing");ui.TryHudRect(coverer.rectTransform,out var reserveUnderCurrentCopy);
                    // For the 200 by 44 status the reserved box is 216 by 60, an 8-unit margin on
                    // every side centred on the placed position. It must still miss the coverer.
                    Assert(!original.Overlaps(reserveUnderCurrentCopy)&&!moved.Overlaps(reserveUnderCurrentCopy),"current text endpoints covered");Assert(!new Rect(placed-size*.5f-Vector2.one*8,size+Vector2.one*16).Overlaps(reserveUnderCurrentCopy),"status reservation weakened");
                    // The stored record must move to lane -3 with no horizontal offset, and its
                    // vertical shift must stay within CompanionFineLimit for this size. It must
                    // also not count as reused or as an origin handoff.
                    Assert(stored.Lane==-3&&Mathf.Abs(stored.Vertical)<=CompanionFineLimit(size)&&stored.Horizontal==0,"new lane or budget");Assert(!ui.companionPlacementDecisions[label].OriginHandoff&&!stored.Reused,"wrong handoff classification");
                    // Replaying the stored record one frame later must skip the search (no rows),
                    // keep the exact position and mark the record as reused.
                    stored.Frame=Time.frameCount-1;Place(stored);Assert(rows.Count==0&&label.rectTransform.anchoredPosition.Equals(placed)&&ui.companionLaneHistory[label].Reused,"retention changed");
                    // Once the coverer is hidden, the same history must not trigger the
                    // text-guarded search.
                    coverer.gameObject.SetActive(false);Place(history);Assert(rows.Count==0,"hidden text constrained refinement");
                }
                // With placed equal to origin the bounds are refused, and a scale of 0 is refused
                // as well.
                Assert(!TryCompanionTextEndpointBounds(origin,origin,size,.5f,out _,out _),"near-panel baseline constrained");Assert(!TryCompanionTextEndpointBounds(origin,Vector2.zero,size,0,out _,out _),"invalid scale accepted");
                root.GetComponent<Canvas>().scaleFactor=.5f;ui.bossPanel.gameObject.SetActive(false);ui.targetLabel.gameObject.SetActive(false);ui.audioSubtitle.gameObject.SetActive(false);
                // A 200 by 2 label at the origin that the UI has not registered gives placement a
                // nearly empty neighbour, which must not cause the status to adopt it or be
                // suppressed.
                var other=Label("Thin other status");other.gameObject.SetActive(true);other.rectTransform.anchoredPosition=origin;other.rectTransform.sizeDelta=new Vector2(200,2);
                // With no history and no visible fixed HUD or coverer, placement must not log a
                // trace row and must leave the status visible.
                PlaceWithoutHistory();Assert(rows.Count==0&&label.gameObject.activeSelf,"no-text adoption or suppression");
                Assert(!TryCompanionTextEndpointBounds(origin,label.rectTransform.anchoredPosition,size,.5f,out _,out _),"near-panel refinement rejected");
                // The target text now covers the actor origin. Without history this must still
                // stay off the traced path and must not hide the status.
                ui.targetLabel.gameObject.SetActive(true);ui.targetLabel.rectTransform.anchoredPosition=origin;ui.targetLabel.rectTransform.sizeDelta=new Vector2(344,46);
                PlaceWithoutHistory();Assert(rows.Count==0&&label.gameObject.activeSelf,"covered original actor changed optional policy");
                // The summary line is written only after every assertion has passed, because any
                // failure throws before reaching it.
                Debug.Log($"[CompanionFineTextEndpointControls] cases={cases} checks={checks} passed=True originalPlacement=True matchedHistory=True retentionPreserved=True originalBudgets=True currentTargetAndSubtitle=True frozenUi=True automaticUpdate=False actualCombat=False");return checks;
                // Each placement clears the rows and the placed list, puts the status back on its
                // actor origin and runs the ordinary placement with or without the history.
                void Place(CompanionLaneHistory history){ui.companionLaneHistory[label]=history;PlaceAtOrigin();}
                void PlaceWithoutHistory(){ui.companionLaneHistory.Remove(label);PlaceAtOrigin();}
                // placedCompanionLabels is cleared as well, so the status never collides with its
                // own earlier placement.
                void PlaceAtOrigin(){rows.Clear();ui.placedCompanionLabels.Clear();label.gameObject.SetActive(true);label.rectTransform.anchoredPosition=origin;Canvas.ForceUpdateCanvases();ui.PlaceCompanionLabel(label,camera);}
            }finally{Application.logMessageReceived-=log;DestroyImmediate(root);}
        }

        /// <summary>
        /// Runs the merged-history scenario over three scales and two coverers. Each pass checks
        /// that a merge hides every duplicate visual and changes only the Merged flag, and that
        /// reuse on the next frame is limited by the copy, origin, frame-gap, coverage, actor and
        /// rescue guards.
        /// </summary>
        public static int DevelopmentCompanionMergedHistoryChecks()
        {
            // The summary reports caseCount; cases is incremented but never read.
            const int caseCount=3*2;var root=new GameObject("Merged placement history",typeof(RectTransform),typeof(Canvas));int cases=0;
            var parts=new MergedHistoryFixture{root=root};
            // Assertions are delegated to CheckMergedHistory with the fixture passed by ref, so
            // the count that is logged and returned is parts.checks.
            void Assert(bool valid,string reason)=>CheckMergedHistory(valid,reason,ref parts);
            Text Label(string name)=>CreateMergedHistoryText(name,ref parts);
            RectTransform Panel(string name)=>CreateMergedHistoryRect(name,ref parts);
            try
            {
                var ui=root.AddComponent<AscentWorldUi>();ui.enabled=false;ui.game=root.AddComponent<AscentGame>();ui.game.enabled=false;
                ui.safeRoot=ui.overlayRoot=root.GetComponent<RectTransform>();ui.safeRoot.sizeDelta=new Vector2(1920,1080);ui.developmentOriginPlacementFixture=true;
                var camera=new GameObject("Frozen camera",typeof(Camera)).GetComponent<Camera>();camera.transform.SetParent(root.transform,false);camera.enabled=false;
                var actor=new GameObject("Frozen actor");actor.transform.SetParent(root.transform,false);
                var wrongActor=new GameObject("Wrong actor");wrongActor.transform.SetParent(root.transform,false);
                // The status is registered as the actor's label and also as a companion label, so
                // the merge can find and hide it.
                var label=Label("Status");label.rectTransform.sizeDelta=new Vector2(200,44);ui.bossTitle=label;ui.companionStatusLabels.Add(actor.transform,label);ui.companionLabels.Add(label);
                var background=Panel("Background");ui.companionLabelBackgrounds.Add(background);
                // One straight leader plus three route segments, so the merge check below can
                // confirm that the root and every segment are hidden.
                var leader=new CompanionStatusLeader{Root=Panel("Straight"),RouteSegments=new[]{new CompanionStatusLeader
                {
                    Root=Panel("First")},new CompanionStatusLeader{Root=Panel("Middle")},new CompanionStatusLeader
                {
                    Root=Panel("Last")}}};ui.companionStatusLeaders.Add(leader);
                ui.announcement=Label("Announcement");ui.targetLabel=Label("Target");ui.audioSubtitle=Label("Subtitle");
                var origin=new Vector2(0,100);
                // The helpers below receive this fixture by ref, so every placement, merge and
                // frame step works on the same UI, label, camera and origin.
                var fixture=new MergedStatusFixture{ui=ui,label=label,camera=camera,origin=origin,background=background,leader=leader,actor=actor};
                void Place(Vector2 at)=>PlaceFixtureLabel(at,ref fixture);
                void PlaceOriginal()=>PlaceFrozenStatus(ref fixture);
                void MergeObserved()=>ShowMergedLeader(ref fixture);
                // In the cases below, a gap of 1 still allows reuse and a gap of 2 is expected to
                // break the history on Frame.
                void AdvanceFrame(int gap)=>AgeLaneHistory(gap,ref fixture);
                foreach(float scale in new[]{.5f,2f/3f,4f/3f})foreach(var coverer in new[]{ui.targetLabel,ui.audioSubtitle})
                {
                    root.GetComponent<Canvas>().scaleFactor=scale;cases++;
                    // Each guard case starts again from a fresh original placement, so an earlier
                    // case's history cannot leak into the next one.
                    PlaceOriginal();Assert(label.gameObject.activeSelf&&ui.companionLaneHistory.ContainsKey(label),"original placement absent");
                    // The Merged flag is cleared on both snapshots before Equals, so the
                    // comparison shows the merge altered nothing else, frame included.
                    var original=ui.companionLaneHistory[label];MergeObserved();var merged=ui.companionLaneHistory[label];merged.Merged=false;original.Merged=false;
                    Assert(merged.Equals(original),"merge altered validated placement or clock");
                    // After a merge the status, its background, the leader root and every route
                    // segment must be inactive, and each leader must have RouteVisibleFrame reset
                    // to -1.
                    Assert(!label.gameObject.activeSelf&&!background.gameObject.activeSelf&&!leader.Root.gameObject.activeSelf&&leader.RouteVisibleFrame==-1&&Array.TrueForAll(leader.RouteSegments,s=>!s.Root.gameObject.activeSelf&&s.RouteVisibleFrame==-1),"duplicate visuals remained");
                    AdvanceFrame(1);Place(origin);Assert(ui.companionLaneHistory[label].Reused&&label.rectTransform.anchoredPosition.Equals(origin),"eligible lane did not follow");
                    // The merge is observed on the placement frame and only then aged, matching
                    // the order that keeps history. The coverer is then placed over the origin.
                    MergeObserved();AdvanceFrame(1);coverer.gameObject.SetActive(true);coverer.rectTransform.anchoredPosition=origin;coverer.rectTransform.sizeDelta=new Vector2(344,46);Place(origin);
                    // Matched history must still re-run the preferred check and drop retention.
                    // The block flag checked is 16 for the target and 4 for the subtitle.
                    var decision=ui.companionPlacementDecisions[label];Assert(decision.HistoryBreak==CompanionHistoryBreak.Matched&&!decision.Retained&&decision.PreferredChecked&&((int)decision.PreferredBlocks&(coverer==ui.targetLabel?16:4))!=0,"current text not rechecked");
                    // The reserve margin is 4 for the target and 8 for the subtitle, so the status
                    // box grows to 208 by 52 or 216 by 60 respectively.
                    ui.TryHudRect(coverer.rectTransform,out var reserveUnderNewSelection);float reserveMargin=coverer==ui.targetLabel?4f:8f;
                    Assert(label.gameObject.activeSelf&&!new Rect(label.rectTransform.anchoredPosition-label.rectTransform.sizeDelta*.5f-Vector2.one*reserveMargin,label.rectTransform.sizeDelta+Vector2.one*reserveMargin*2).Overlaps(reserveUnderNewSelection),"new selection weakened reservation");
                    // The changed copy stays on the label for the rest of this pass; PlaceOriginal
                    // records it again as the new original.
                    PlaceOriginal();MergeObserved();AdvanceFrame(1);label.text="Changed copy";Place(origin);Assert(ui.companionPlacementDecisions[label].HistoryBreak==CompanionHistoryBreak.Copy&&!ui.companionLaneHistory[label].Reused,"copy guard bypassed");
                    // Shifting the origin by 32 must break on Origin and must not be treated as an
                    // origin handoff.
                    PlaceOriginal();MergeObserved();AdvanceFrame(1);Place(origin+Vector2.up*32);Assert(ui.companionPlacementDecisions[label].HistoryBreak==CompanionHistoryBreak.Origin&&!ui.companionLaneHistory[label].Reused&&!ui.companionPlacementDecisions[label].OriginHandoff,"origin guard bypassed");
                    PlaceOriginal();MergeObserved();AdvanceFrame(2);Place(origin);Assert(ui.companionPlacementDecisions[label].HistoryBreak==CompanionHistoryBreak.Frame&&!ui.companionLaneHistory[label].Reused,"frame gap bypassed");
                    // A 6000 by 6000 coverer blocks every candidate, so the status must hide and
                    // its history must be removed rather than kept stale.
                    PlaceOriginal();MergeObserved();AdvanceFrame(1);coverer.gameObject.SetActive(true);coverer.rectTransform.anchoredPosition=Vector2.zero;coverer.rectTransform.sizeDelta=new Vector2(6000,6000);Place(origin);Assert(!label.gameObject.activeSelf&&!ui.companionLaneHistory.ContainsKey(label),"fully blocked history survived");
                    // Aging before merging reverses the order used above; a merge must discard
                    // history from an earlier frame.
                    PlaceOriginal();AdvanceFrame(1);MergeObserved();Assert(!ui.companionLaneHistory.ContainsKey(label),"stale history kept at merge");
                    // The stored record is edited and written back so that its actor no longer
                    // matches the status owner before the merge.
                    PlaceOriginal();var wrongActorHistory=ui.companionLaneHistory[label];wrongActorHistory.Actor=wrongActor.transform;ui.companionLaneHistory[label]=wrongActorHistory;MergeObserved();
                    Assert(!ui.companionLaneHistory.ContainsKey(label),"wrong actor kept at merge");PlaceOriginal();ui.rescueLabels.Add(label);MergeObserved();ui.rescueLabels.Remove(label);Assert(!ui.companionLaneHistory.ContainsKey(label),"rescue history kept");
                    // With history cleared, the merge must hide the status without creating a
                    // record of its own.
                    PlaceOriginal();ui.companionLaneHistory.Clear();MergeObserved();Assert(!label.gameObject.activeSelf&&!ui.companionLaneHistory.ContainsKey(label),"missing history fabricated");
                }
                Debug.Log($"[CompanionMergedHistoryControls] cases={caseCount} checks={parts.checks} passed=True originalPlacement=True originalSuppression=True allVisualsHidden=True sameFrameOwnerOnly=True currentReservationsRechecked=True copyOriginFrameGuards=True blockedClearsHistory=True frozenFrameInput=True automaticUpdate=False actualCombat=False");return parts.checks;
            }finally{DestroyImmediate(root);}
        }
        /// <summary>
        /// Like the fine check, but the supplied history has its origin 32 units below the current
        /// one. Placement must therefore release it, report an Origin break and still choose the
        /// same position a missing-history placement would.
        /// </summary>
        public static int DevelopmentCompanionFreshTextEndpointChecks()
        {
            const int caseCount=3*2;var root=new GameObject("Fresh text endpoint placement",typeof(RectTransform),typeof(Canvas));int checks=0,cases=0;var rows=new List<string>();
            Application.LogCallback log=(l,s,t)=>{if(t==LogType.Log&&l.StartsWith("[CompanionFreshTextEndpointTrace]",StringComparison.Ordinal))rows.Add(l);};
            Application.logMessageReceived+=log;
            void Assert(bool valid,string reason){checks++;if(!valid)throw new InvalidOperationException("Companion text endpoint control: "+reason);}
            Text Label(string name)=>CreateFixtureText(name,root);
            try
            {
                var ui=root.AddComponent<AscentWorldUi>();ui.enabled=false;ui.game=root.AddComponent<AscentGame>();ui.game.enabled=false;
                ui.safeRoot=ui.overlayRoot=root.GetComponent<RectTransform>();ui.safeRoot.sizeDelta=new Vector2(1920,1080);ui.developmentOriginPlacementFixture=true;
                var camera=new GameObject("Frozen camera",typeof(Camera)).GetComponent<Camera>();camera.transform.SetParent(root.transform,false);camera.enabled=false;
                var actor=new GameObject("Frozen actor");actor.transform.SetParent(root.transform,false);
                var label=Label("Status");label.text="Frozen status";label.rectTransform.sizeDelta=new Vector2(200,44);ui.bossTitle=label;ui.companionStatusLabels.Add(actor.transform,label);
                ui.announcement=Label("Announcement");ui.targetLabel=Label("Target");ui.audioSubtitle=Label("Subtitle");
                ui.bossPanel=Label("Fixed HUD").rectTransform;ui.bossPanel.gameObject.SetActive(true);ui.bossPanel.anchoredPosition=new Vector2(0,200);ui.bossPanel.sizeDelta=new Vector2(800,240);
                var origin=new Vector2(0,100);var size=label.rectTransform.sizeDelta;
                foreach(float scale in new[]{.5f,2f/3f,4f/3f})foreach(var coverer in new[]{ui.targetLabel,ui.audioSubtitle}){
                    root.GetComponent<Canvas>().scaleFactor=scale;ui.targetLabel.gameObject.SetActive(false);ui.audioSubtitle.gameObject.SetActive(false);coverer.gameObject.SetActive(true);
                    coverer.rectTransform.anchoredPosition=new Vector2(0,20);coverer.rectTransform.sizeDelta=new Vector2(344,46);Canvas.ForceUpdateCanvases();
                    // Origin is offset by 32 downward, so this record is guaranteed to fail the
                    // origin guard.
                    var history=new CompanionLaneHistory{Actor=actor.transform,Frame=Time.frameCount-1,Room=ui.game.Wave,Camera=camera.GetInstanceID(),Screen=new Vector2Int(Screen.width,Screen.height),Bounds=CompanionStatusSearchBounds(ui.overlayRoot.rect,true),Safe=ui.safeRoot.rect,PixelRect=camera.pixelRect,Scale=scale,Language=GameLocalization.Current,Copy=label.text,Size=size,FontSize=label.fontSize,Origin=origin-Vector2.up*32,Lane=0};
                    Place(history,false);cases++;Assert(rows.Count==1&&rows[0].Contains("baselineClear=True")&&rows[0].Contains("selectedClear=True"),"no positive guarded selection");
                    Assert(label.gameObject.activeSelf&&ui.companionLaneHistory.ContainsKey(label),"status suppressed");
                    var placed=label.rectTransform.anchoredPosition;var stored=ui.companionLaneHistory[label];
                    Assert(TryCompanionTextEndpointBounds(origin,placed,size,scale,out var original,out var moved),"original endpoint missing");ui.TryHudRect(coverer.rectTransform,out var reserveUnderCurrentCopy);
                    Assert(!original.Overlaps(reserveUnderCurrentCopy)&&!moved.Overlaps(reserveUnderCurrentCopy),"current text endpoints covered");Assert(!new Rect(placed-size*.5f-Vector2.one*8,size+Vector2.one*16).Overlaps(reserveUnderCurrentCopy),"status reservation weakened");
                    Assert(stored.Lane==-3&&Mathf.Abs(stored.Vertical)<=CompanionFineLimit(size)&&stored.Horizontal==0,"first-clear priority or budget changed");
                    // The released record must be reported as an Origin break, and it must be
                    // neither reused nor handed off.
                    Assert(ui.companionPlacementDecisions[label].HistoryBreak==CompanionHistoryBreak.Origin&&!ui.companionPlacementDecisions[label].OriginHandoff&&!stored.Reused,"released origin history reused");
                    stored.Frame=Time.frameCount-1;Place(stored,false);Assert(rows.Count==0&&label.rectTransform.anchoredPosition.Equals(placed)&&ui.companionLaneHistory[label].Reused,"retention changed");
                    coverer.gameObject.SetActive(false);Place(history,false);Assert(rows.Count==0,"hidden text constrained refinement");
                    // With fresh set, the history is removed, so placement reports MissingHistory.
                    // It must log one search and land exactly where the released-history placement
                    // did.
                    coverer.gameObject.SetActive(true);Place(history,true);Assert(rows.Count==1&&label.rectTransform.anchoredPosition.Equals(placed)&&ui.companionPlacementDecisions[label].HistoryBreak==CompanionHistoryBreak.MissingHistory,"fresh selection depends on released history");
                }
                Assert(!TryCompanionTextEndpointBounds(origin,origin,size,.5f,out _,out _),"near-panel baseline constrained");
                Assert(!TryCompanionTextEndpointBounds(origin,Vector2.zero,size,0,out _,out _),"invalid scale accepted");
                // The fixed HUD panel stays active here while the target covers the origin, unlike
                // the fine check's tail, so the covered baseline is tested near the panel.
                ui.audioSubtitle.gameObject.SetActive(false);ui.targetLabel.gameObject.SetActive(true);ui.targetLabel.rectTransform.anchoredPosition=origin;ui.targetLabel.rectTransform.sizeDelta=new Vector2(344,46);
                rows.Clear();ui.placedCompanionLabels.Clear();ui.companionLaneHistory.Remove(label);label.gameObject.SetActive(true);label.rectTransform.anchoredPosition=origin;Canvas.ForceUpdateCanvases();
                ui.PlaceCompanionLabel(label,camera);
                Assert(rows.Count==0&&label.gameObject.activeSelf,"covered actor baseline changed optional policy");
                Debug.Log($"[CompanionFreshTextEndpointControls] cases={caseCount} checks={checks} passed=True originalPlacement=True originReleased=True missingHistory=True retentionPreserved=True firstClearPriority=True originalBudgets=True currentTargetAndSubtitle=True frozenUi=True automaticUpdate=False actualCombat=False");return checks;
                // The forced fresh path drops the history first, so the placement sees a missing
                // record instead of a released one.
                void Place(CompanionLaneHistory history,bool fresh){rows.Clear();ui.placedCompanionLabels.Clear();if(fresh)ui.companionLaneHistory.Remove(label);else ui.companionLaneHistory[label]=history;label.gameObject.SetActive(true);label.rectTransform.anchoredPosition=origin;Canvas.ForceUpdateCanvases();ui.PlaceCompanionLabel(label,camera);}
            }finally{Application.logMessageReceived-=log;DestroyImmediate(root);}
        }
        /// <summary>
        /// Returns true only when both corners of the bounds lie inside the overlay rect and
        /// nothing overlaps them: fixed HUD, rescue labels, target label, enemy health bars, and
        /// any active subtitle, guide or local hero panel.
        /// </summary>
        bool CompanionLeaderClear(Rect bounds)
        {
            var viewport=overlayRoot.rect;
            // Rect.Contains includes min but excludes max, so a bound whose right edge equals the
            // viewport's xMax is rejected.
            if(!viewport.Contains(bounds.min)||!viewport.Contains(bounds.max)||CompanionLabelOverlapsFixedHud(bounds)||OverlapsRescueLabel(bounds,safeRoot)||OverlapsTargetLabel(bounds)||OverlapsEnemyHealthBars(bounds))return false;
            // Each rect takes part only when TryHudRect returns true; a rect it cannot resolve
            // never blocks.
            return !(TryHudRect(audioSubtitle.rectTransform,out var subtitle)&&bounds.Overlaps(subtitle))&&
                !(TryHudRect(fullCombatGuideHud,out var guide)&&bounds.Overlaps(guide))&&
                !(TryHudRect(localHeroOcclusionPanel,out var heroPanel)&&bounds.Overlaps(heroPanel));
        }
        /// <summary>
        /// Applies the same ordered tests as CompanionLeaderClear, but through a caller-owned
        /// snapshot. The viewport and the target, subtitle, guide and local hero rects are read
        /// once, on first use, and reused by later calls sharing that snapshot. Query counters rise
        /// on every call, and the rejection is reset and then filled with the first failing test.
        /// </summary>
        bool CompanionLeaderClearWithTextSnapshot(Rect bounds,ref CompanionRouteTextSnapshot text)
        {
            // A snapshot reflects the overlay rect at its first query, so reuse it only while that
            // rect stays unchanged.
            text.Rejection=new CompanionRouteRejection();text.ViewportQueries++;if(!text.ViewportCaptured){text.Viewport=overlayRoot.rect;text.ViewportCaptured=true;}
            if(!text.Viewport.Contains(bounds.min)||!text.Viewport.Contains(bounds.max)){text.Rejection.Record("Viewport",text.Viewport,overlayRoot);return false;}
            if(CompanionLabelOverlapsFixedHud(bounds,ref text))return false;
            if(OverlapsRescueLabel(bounds,safeRoot)){text.Rejection.Kind="Rescue";return false;}
            // The target rect is resolved through TryHudRect with a null-conditional; when
            // targetLabel is null the target reads as inactive and never blocks.
            text.TargetQueries++;if(!text.TargetCaptured){text.TargetActive=TryHudRect(targetLabel?.rectTransform,out text.Target);text.TargetCaptured=true;}
            if(text.TargetActive&&bounds.Overlaps(text.Target)){text.Rejection.Record("Target",text.Target,targetLabel.rectTransform);return false;}
            if(OverlapsEnemyHealthBars(bounds)){text.Rejection.Kind="Health";return false;}
            // The subtitle is queried only after the rescue, target and health tests pass, keeping
            // the same order as the uncached method.
            text.SubtitleQueries++;if(!text.SubtitleCaptured){text.SubtitleActive=TryHudRect(audioSubtitle.rectTransform,out text.Subtitle);text.SubtitleCaptured=true;}
            if(text.SubtitleActive&&bounds.Overlaps(text.Subtitle)){text.Rejection.Record("Subtitle",text.Subtitle,audioSubtitle.rectTransform);return false;}
            // Guide and local hero panels go through the same capture-once pattern; a panel that
            // TryHudRect cannot resolve is remembered as inactive for this snapshot.
            text.GuideQueries++;if(!text.GuideCaptured){text.GuideActive=TryHudRect(fullCombatGuideHud,out text.Guide);text.GuideCaptured=true;}
            if(text.GuideActive&&bounds.Overlaps(text.Guide)){text.Rejection.Record("Guide",text.Guide,fullCombatGuideHud);return false;}
            text.LocalHeroQueries++;if(!text.LocalHeroCaptured){text.LocalHeroActive=TryHudRect(localHeroOcclusionPanel,out text.LocalHero);text.LocalHeroCaptured=true;}
            if(text.LocalHeroActive&&bounds.Overlaps(text.LocalHero)){text.Rejection.Record("LocalHero",text.LocalHero,localHeroOcclusionPanel);return false;}
            return true;
        }
    }
}
