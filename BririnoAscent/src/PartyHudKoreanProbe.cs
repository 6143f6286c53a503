/*
 * Builds the party HUD's Korean status strings and checks them against the live party panel.
 * PartyHudText is a set of pure formatters; the probe first compares their output with exact
 * expected strings. It then drives the real runtime UI through four window sizes, five preview
 * scenarios and a pause view, saving a PNG of each state and checking fit, pixel size and overlap.
 * Every RectTransform, Text, Image, panel, canvas and screen setting the probe touches is recorded
 * before the try block and written back by index in the finally block.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Bririno.Ascent {
/// <summary>
/// Separates deterministic companion-state wording from the read-only HUD
/// presentation. Gameplay keeps deciding states; this still maps those states
/// to the requested Korean over their full timer ranges.
/// </summary>
internal static class PartyHudText {
    /// <summary>
    /// The checks run in priority order: downed gives an empty string even when guarding or
    /// shielded, then guarding, then shield time, then health. Health shows only below 0.985, so
    /// 0.5 reads 50% and 0.99 gives an empty string. A shield of 2.34 is written with one decimal
    /// as 2.3.
    /// </summary>
    internal static string CompanionStatus(bool downed,bool guarding,bool shielded,
        float shield,float healthFraction) =>
        downed ? string.Empty : guarding ? "방어 중" :
        shielded ? $"방어막 {shield:0.0}초" :
        healthFraction<.985f ? $"체력 {healthFraction*100f:0}%" : string.Empty;
    /// <summary>
    /// Remaining time always carries one decimal, so 24 becomes 24.0. A null, empty or whitespace
    /// rescuer drops the whole second line, so the text then ends with the time.
    /// </summary>
    internal static string Downed(float progress,float remaining,string rescuer) =>
        $"쓰러짐 · 소생 {RescueHudText.ProgressPercent(progress)}% · " +
        $"남은 시간 {remaining:0.0}초" +
        (string.IsNullOrWhiteSpace(rescuer)?string.Empty:"\n" + rescuer + " · 소생 중");
    /// <summary>
    /// Only the codes MOVED, ACTION and HIT are translated. Any other code, such as NEW, is
    /// appended exactly as given, so reasons the formatter does not know still reach the player.
    /// </summary>
    internal static string Interrupted(string reason) =>
        "소생 중단 · " + reason switch {
            "MOVED"=>"이동", "ACTION"=>"다른 행동", "HIT"=>"피격", _=>reason };
    /// <summary>
    /// Downed is checked first, so a downed hero shows the unavailable text even when the skill is
    /// ready. Cooldown is written with one decimal, so 1.2 gives 1.2.
    /// </summary>
    internal static string Skill(string name,bool downed,bool ready,float cooldown) =>
        downed ? name + " · 사용 불가" : name + " · " +
        (ready?"준비 완료":$"재사용 {cooldown:0.0}초");
}

/// <summary>
/// Development-only probe for the party HUD. Exact downed, rescuer, and skill
/// strings are checked before end-of-frame PNGs are retained for each viewport
/// and scenario.
/// </summary>
internal static class PartyHudKoreanProbe {
    internal static IEnumerator Run(AscentGame game,Action<bool,string> check) {
    if (Array.IndexOf(Environment.GetCommandLineArgs(),"-ascentPartyKoreanReview")<0) yield break;
    var ui=UnityEngine.Object.FindFirstObjectByType<AscentRuntimeUi>();
    var world=UnityEngine.Object.FindFirstObjectByType<AscentWorldUi>();
    // First throws if no child has this name, so a renamed panel stops the probe before anything
    // is changed.
    var panel=ui.GetComponentsInChildren<RectTransform>(true).First(r=>r.name=="Network Party");
    var combatPanel=ui.GetComponentsInChildren<RectTransform>(true)
        .First(r=>r.name=="Combat Status");
    bool combatWasActive=combatPanel.gameObject.activeSelf;
    // These menu panels are hidden during measurement. Their activeSelf values, saved on the next
    // line in the same order, are restored index for index in the finally block.
    var unrelatedPanels=ui.GetComponentsInChildren<RectTransform>(true)
        .Where(r=>r.name=="Hero Selection" || r.name=="Ixdetra Hub" ||
        r.name=="Platform Session" || r.name=="Internet Mode" ||
        r.name=="Menu Selection Frame" || r.name=="Menu Selection Prompt")
        .Select(r=>r.gameObject).ToArray();
    var unrelatedStates=unrelatedPanels.Select(p=>p.activeSelf).ToArray();
    var rects=panel.GetComponentsInChildren<RectTransform>(true);
    // One tuple is stored per rect, in GetComponentsInChildren order. The finally block depends on
    // the rects array still listing the same objects in that order.
    var rectState=rects.Select(r=>(r.anchoredPosition,r.sizeDelta,r.anchorMin,r.anchorMax,
        r.pivot,r.localScale,r.gameObject.activeSelf)).ToArray();
    var texts=panel.GetComponentsInChildren<Text>(true);
    var strings=texts.Select(t=>t.text).ToArray();
    var fontSizes=texts.Select(t=>t.fontSize).ToArray();
    var images=panel.GetComponentsInChildren<Image>(true);
    var fills=images.Select(i=>(i.fillAmount,i.color)).ToArray();
    // The canvas array is captured once. The finally block skips any entry that compares null,
    // because Unity reports destroyed objects as null.
    var canvases=UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None);
    var canvasStates=canvases.Select(c=>c.enabled).ToArray();
    bool wasEnabled=ui.enabled;
    var originalResolution=new Vector2Int(Screen.width,Screen.height);
    var originalScreenMode=Screen.fullScreenMode;
    // Player health and downed state are captured so the check after the size loop can prove the
    // HUD previews left gameplay untouched.
    float health=game.Player.Health; bool downed=game.Player.IsDowned;
    // Because this try has a finally and no catch, yield return is allowed inside it. The finally
    // runs when the iterator ends or is disposed, so an interrupted run still restores the UI.
    try {
        // All game-owned Korean strings use exact, numeric wording.
        check(PartyHudText.Downed(.37f,24f,"동료")==
            "쓰러짐 · 소생 37% · 남은 시간 24.0초\n동료 · 소생 중",
            "Party exact downed / rescuer / numeric readout");
        // An empty rescuer adds no second line, so the string must end with the formatted time.
        check(PartyHudText.Downed(0f,12f,"").EndsWith("12.0초"),
            "Party no rescuer remains neutral");
        check(PartyHudText.Interrupted("MOVED")=="소생 중단 · 이동" &&
            PartyHudText.Interrupted("ACTION")=="소생 중단 · 다른 행동" &&
            PartyHudText.Interrupted("HIT")=="소생 중단 · 피격" &&
            PartyHudText.Interrupted("NEW")=="소생 중단 · NEW",
            "Party interruption reasons preserve unknown data");
        check(PartyHudText.Skill("AEGIS PULSE",true,true,0f)=="AEGIS PULSE · 사용 불가",
            "Party downed overrides skill ready");
        check(PartyHudText.Skill("RIFT RUNE",false,false,1.2f)=="RIFT RUNE · 재사용 1.2초" &&
            PartyHudText.Skill("MOONFALL",false,true,0f)=="MOONFALL · 준비 완료",
            "Party skill cooldown / ready Korean");
        // Exercise the live panel, not duplicate layout code. Main-menu
        // panels are hidden while the party HUD is measured.
        ui.enabled=false; foreach (var canvas in canvases) canvas.enabled=true;
        // The combat panel is forced on so the party panel is measured next to it, even if it was
        // hidden when the probe began.
        combatPanel.gameObject.SetActive(true);
        foreach (var unrelatedPanel in unrelatedPanels) unrelatedPanel.SetActive(false);
        var sizes=new[]{new Vector2Int(1920,1080),new Vector2Int(2560,1440),
            new Vector2Int(1280,960),new Vector2Int(960,540)};
        foreach (var size in sizes) {
            // Each size is applied as a window. The 0.3 second wait uses real time, so a paused or
            // scaled clock cannot shorten it, and the next check confirms the resize actually
            // happened.
            Screen.SetResolution(size.x,size.y,FullScreenMode.Windowed);
            yield return new WaitForSecondsRealtime(.3f);
            check(Screen.width==size.x && Screen.height==size.y,
                "Party actual viewport: "+size);
            ui.DevelopmentApplyStatusTextFixture(1);
            // Scenarios 0 to 4 are checked in turn. The downed-skill count check below expects
            // three unavailable skill labels in scenario 2, two in scenario 1 and none in the
            // others.
            for (int scenario=0; scenario<5; scenario++) {
                // Capture a settled screen frame, refresh from that exact state,
                // then settle in a second frame.
                ui.DevelopmentPreviewPartyKorean(scenario); yield return null;
                yield return new WaitForEndOfFrame();
                ui.DevelopmentRefreshPartyEncounterLayout(); yield return new WaitForEndOfFrame();
                bool fits=ui.DevelopmentPartyKoreanFits(out int errors);
                var capture=ScreenCapture.CaptureScreenshotAsTexture();
                // Files are named by width and scenario, for example Party-ko-1920-3.png. The
                // texture is destroyed right away so repeated captures do not pile up in memory.
                File.WriteAllBytes(Path.Combine(DevelopmentStorageScope.PersistentPath,
                    $"Party-ko-{size.x}-{scenario}.png"),capture.EncodeToPNG()); UnityEngine.Object.Destroy(capture);
                check(fits,"Party Korean text / bars / buttons / rows fit: "
                    +size+"/"+scenario+" errors="+errors+" "+
                    ui.DevelopmentPartyKoreanFitDetail());
                // On-screen text height is the font size times the canvas scale factor times the
                // panel's x scale. For example, 14 × 0.85 × 1.0 gives 11.9, the smallest value the
                // 960-wide check accepts.
                float rowPixels=texts.First(t=>t.name=="Health Label").fontSize *
                    panel.GetComponentInParent<Canvas>().scaleFactor * panel.localScale.x;
                check(size.x!=960 || rowPixels>=11.9f,
                    "Party compact viewport enlarges roster text: "+size+"/"+scenario+
                    " pixels="+rowPixels.ToString("0.0"));
                // Panel width in screen pixels uses the same product as the row height. It is
                // limited to 380 only at width 960, while the next check requires a scale of
                // exactly 1 at widths of 1920 and above.
                float panelPixels=panel.rect.width * panel.GetComponentInParent<Canvas>().scaleFactor *
                    panel.localScale.x;
                check(size.x!=960 || panelPixels<=380f,
                    "Party compact viewport limits roster width: "+size+"/"+scenario+
                    " pixels="+panelPixels.ToString("0.0"));
                check(size.x<1920 || Mathf.Abs(panel.localScale.x-1f)<.001f,
                    "Party full-size viewport keeps roster scale: "+size+"/"+scenario+
                    " scale="+panel.localScale.x.ToString("0.00"));
                check(ui.DevelopmentCombatStatusTextFits(out int clipped,out string detail),
                    "Combat HUD remains legible with party: "+size+"/"+scenario+
                    " clipped="+clipped+" detail="+detail);
                check(world.DevelopmentPartyAvoidsEncounter(panel),
                    "Party avoids combat and objective panels: "+size+"/"+scenario+
                    " "+ui.DevelopmentPartyEncounterAvoidanceDetail());
                // Counts skill labels that show the downed-unavailable text. The count depends on
                // the skill formatter putting that suffix on every downed hero.
                int disabledCount=texts.Count(t=>t.name=="Skill Label" && t.text.Contains("사용 불가"));
                check(disabledCount==(scenario==2?3:scenario==1?2:0),
                    "Party simultaneous downed skill state: "+size+"/"+scenario);

                // The combat-only layout is checked in the same scenario state. Its compact limit
                // of 325 pixels is tighter than the 380 allowed for the full layout.
                ui.DevelopmentPreviewPartyCombatLayout(); yield return null;
                yield return new WaitForEndOfFrame();
                check(ui.DevelopmentPartyKoreanFits(out int combatErrors),
                    "Party combat-only roster fits: "+size+"/"+scenario+
                    " errors="+combatErrors);
                float combatPanelPixels=panel.rect.width * panel.GetComponentInParent<Canvas>().scaleFactor *
                    panel.localScale.x;
                check(size.x!=960 || combatPanelPixels<=325f,
                    "Party compact combat roster avoids unused right margin: "+size+"/"+scenario+
                    " pixels="+combatPanelPixels.ToString("0.0"));
                check(world.DevelopmentPartyAvoidsEncounter(panel),
                    "Party combat-only roster avoids encounter: "+size+"/"+scenario);
                // Extra combat screenshots are kept only at width 960, and only for scenarios 0, 1
                // and 4.
                if (size.x==960 && (scenario==0 || scenario==1 || scenario==4)) {
                    var combatCapture=ScreenCapture.CaptureScreenshotAsTexture();
                    File.WriteAllBytes(Path.Combine(DevelopmentStorageScope.PersistentPath,
                        $"Party-combat-960-{scenario}.png"),combatCapture.EncodeToPNG());
                    UnityEngine.Object.Destroy(combatCapture);
                }
            }
            // The pause view is shown on top of scenario 4 and switched off again before the next
            // size, so the next loop starts without it.
            ui.DevelopmentPreviewPartyKorean(4); ui.DevelopmentPreviewPartyPause(true);
            yield return null; yield return new WaitForEndOfFrame();
            check(ui.DevelopmentPartyPauseNavigationFits(out string pauseDetail),
                "Party management above pause dimmer with controller return: "+size+
                " "+pauseDetail);
            var pauseCapture=ScreenCapture.CaptureScreenshotAsTexture();
            File.WriteAllBytes(Path.Combine(DevelopmentStorageScope.PersistentPath,
                $"Party-pause-{size.x}.png"),pauseCapture.EncodeToPNG()); UnityEngine.Object.Destroy(pauseCapture);
            ui.DevelopmentPreviewPartyPause(false);
        }
        // Runs once, after all four sizes.
        check(game.Player.Health==health && game.Player.IsDowned==downed,
            "Party display fixture leaves gameplay state unchanged");
    } finally {
        // Anchors, pivot, size, position, scale and active state are written back by index from
        // the tuples saved at the start.
        for (int i=0; i<rects.Length; i++) {
            var s=rectState[i]; rects[i].anchorMin=s.anchorMin; rects[i].anchorMax=s.anchorMax;
            rects[i].pivot=s.pivot; rects[i].sizeDelta=s.sizeDelta; rects[i].anchoredPosition=s.anchoredPosition;
            rects[i].localScale=s.localScale; rects[i].gameObject.SetActive(s.activeSelf); }
        for (int i=0; i<texts.Length; i++) { texts[i].text=strings[i]; texts[i].fontSize=fontSizes[i]; }
        for (int i=0; i<images.Length; i++) { images[i].fillAmount=fills[i].fillAmount;
            images[i].color=fills[i].color; }
        for (int i=0; i<unrelatedPanels.Length; i++)
            unrelatedPanels[i].SetActive(unrelatedStates[i]);
        combatPanel.gameObject.SetActive(combatWasActive);
        ui.enabled=wasEnabled; for (int i=0; i<canvases.Length; i++)
            if (canvases[i]!=null) canvases[i].enabled=canvasStates[i];
        // Puts back both the original size and the original screen mode, because every test size
        // was applied as a window.
        Screen.SetResolution(originalResolution.x,originalResolution.y,originalScreenMode);
    }
    }
}
}
