/*
 * Checks that raw English objective statuses appear on the HUD as the expected Korean text, and
 * that known boss names and failure reasons translate while unknown ones pass through unchanged.
 * Samples pairs each raw status with its objective type, progress, expected Korean and a capture
 * name. Run is gated on either of two command-line flags; for each language and panel width it
 * feeds every sample through the HUD preview, waits a frame, checks text and layout readiness, and
 * saves a screenshot. Language, UI and canvas state are saved first and restored in a finally
 * block, and the game's own objective values must come through unchanged.
 */
using System.Collections;
using System;
using System.Linq;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public static class ObjectiveKoreanProbe
    {
        /// <summary>
        /// Status strings are compared verbatim, separators and spacing included. For the four
        /// reinforcement entries, Status already equals Korean, so translation must leave such text
        /// as it is. Progress, from 0 to 1 here, is only passed on to the HUD preview.
        /// </summary>
        public static readonly (EncounterObjectiveType Type,string Status,float Progress,string Korean,string Name)[]
            Samples =
        {
            (EncounterObjectiveType.SealRifts,"ENTER AN UNSEALED RING // 0/3 SEALED",0,
                "봉인할 고리 안으로 이동하세요 · 0/3 봉인","seal-idle"),
            (EncounterObjectiveType.SealRifts,
                "SEALING // TOTAL 33% // KEEP A HERO INSIDE // 1/3 SEALED",.33f,
                "봉인 중 · 전체 33% · 고리 안에 머무르세요 · 1/3 봉인","seal-active"),
            (EncounterObjectiveType.SealRifts,
                "SEALING // TOTAL 14% // KEEP A HERO INSIDE // 0/3 SEALED",.14f,
                "봉인 중 · 전체 14% · 고리 안에 머무르세요 · 0/3 봉인","seal-android-regression"),
            (EncounterObjectiveType.SealRifts,
                "SEALING // TOTAL 100% // KEEP A HERO INSIDE // 3/3 SEALED",1,
                "봉인 중 · 전체 100% · 고리 안에 머무르세요 · 3/3 봉인","seal-boundary"),
            (EncounterObjectiveType.SealRifts,
                "SEAL FADING // TOTAL 29% // RETURN TO THE RING // 1/3 SEALED",.29f,
                "봉인 약화 중 · 전체 29% · 고리 안으로 돌아오세요 · 1/3 봉인","seal-fading"),
            (EncounterObjectiveType.SealRifts,
                "RIFT SEALED // 1/3 SEALED // FIND THE NEXT RING",.33f,
                "균열 봉인 완료 · 1/3 봉인 · 다음 고리로 이동하세요","seal-one"),
            (EncounterObjectiveType.SealRifts,
                "ALL RIFTS SEALED // CLEAR REMAINING HOSTILES",1,
                "모든 균열 봉인 완료 · 남은 적을 처치하세요","seal-complete"),
            (EncounterObjectiveType.AttuneMoonwell,"STAND IN THE MOONWELL  //  CHARGE 0%",0,
                "달샘 안에 머무르세요 · 충전 0%","moonwell-idle"),
            (EncounterObjectiveType.AttuneMoonwell,
                "STAND IN THE MOONWELL  //  CHARGE 87%  //  RESTORING",.87f,
                "달샘 안에 머무르세요 · 충전 87% · 체력 회복 중","moonwell-active"),
            (EncounterObjectiveType.DefendCore,"WARD 100%  //  HOLD 16.0s",0,
                "코어 내구도 100% · 남은 시간 16.0초","defense-idle"),
            (EncounterObjectiveType.DefendCore,
                "WARD 12%  //  HOLD 2.3s  //  BREACH ×12",.86f,
                "코어 내구도 12% · 남은 시간 2.3초 · 침입한 적 ×12","defense-breach"),
            (EncounterObjectiveType.DefendCore,
                "OBJECTIVE COMPLETE // CLEAR REMAINING HOSTILES",1,
                "목표 달성 · 남은 적을 처치하세요","defense-complete"),
            (EncounterObjectiveType.TimedVault,"SEAL 3 LOCKS  //  BONUS 22.0s",0,
                "봉인 3곳을 해제하세요 · 추가 보상 제한 22.0초","vault-active"),
            (EncounterObjectiveType.TimedVault,"SEAL 3 LOCKS  //  TIME BONUS LOST",.8f,
                "봉인 3곳을 해제하세요 · 추가 보상 시간 종료","vault-expired"),
            (EncounterObjectiveType.TimedVault,
                "VAULT UNLOCKED // BONUS EARNED // CLEAR HOSTILES",1,
                "보물고 개방 · 추가 보상 획득 · 남은 적을 처치하세요","vault-complete"),
            (EncounterObjectiveType.TimedVault,
                "ROOM CLEAR // NO TIME BONUS // CHOOSE NEXT ROUTE",1,
                "구역 완료 · 시간 보상 없음 · 다음 경로를 선택하세요","route"),
            (EncounterObjectiveType.HuntBoss,
                "FLOOR RUPTURE  //  EVADE 0.9s",.5f,
                "바닥 붕괴 · 회피 0.9초","hazard"),
            (EncounterObjectiveType.HuntBoss,"TRACK AND DEFEAT THE RIFT WARDEN",
                0,"균열 수호자 처치","boss-hunt"),
            (EncounterObjectiveType.None,
                "EXPEDITION CLEAR // PREPARING RESULTS",1,"원정 완료 · 결과 정리 중","result"),
            (EncounterObjectiveType.None,"적 무리 1/2 · 모든 적 처치",0,
                "적 무리 1/2 · 모든 적 처치","reinforcement-first"),
            (EncounterObjectiveType.None,
                "증원 접근 · 1.1초 · 적 무리 2/2",.5f,
                "증원 접근 · 1.1초 · 적 무리 2/2","reinforcement-warning"),
            (EncounterObjectiveType.None,
                "증원 접근 · 0.0초 · 적 무리 2/2",.5f,
                "증원 접근 · 0.0초 · 적 무리 2/2","reinforcement-boundary"),
            (EncounterObjectiveType.None,
                "적 무리 2/2 · 남은 적 처치",1,
                "적 무리 2/2 · 남은 적 처치","reinforcement-second")
        };
        /// <summary>
        /// Passes straight through to EncounterObjectiveText.Status, giving other callers the same
        /// conversion the checks below compare against.
        /// </summary>
        public static string CanonicalStatus(string raw)
        { return EncounterObjectiveText.Status(raw); }

        public static IEnumerator Run(AscentGame game, Action<bool,string> check)
        {
            // The localization flag widens the run to every language; either flag enables the
            // probe, and with neither it ends without reporting any check.
            bool multilingual = Array.IndexOf(
                Environment.GetCommandLineArgs(),
                "-ascentObjectiveLocalizationSmoke") >= 0;
            if (!multilingual && Array.IndexOf(Environment.GetCommandLineArgs(),"-ascentObjectiveKoreanReview") < 0) yield break;
            // Unknown text must come back unchanged and null must become an empty string, so
            // unexpected server text is still shown.
            check(EncounterObjectiveText.Status("NEW SERVER NOTICE")=="NEW SERVER NOTICE",
                "Unknown server notice remains visible");
            check(EncounterObjectiveText.Status(null)==string.Empty,
                "Empty objective status is safe");
            check(EncounterObjectiveText.Title(EncounterObjectiveType.HuntBoss,"RIFT WARDEN")=="보스 처치 · 균열 수호자"
                && EncounterObjectiveText.Status("TRACK AND DEFEAT THE RIFT WARDEN")=="균열 수호자 처치"
                && CombatHudText.BossName("SWARM HEART")=="군체 심장"
                && CombatHudText.BossName("UNKNOWN BOSS")=="UNKNOWN BOSS",
                "Known boss names translate only for presentation");
            check(EncounterObjectiveText.FailureReason("AEGIS WARD DESTROYED")=="수호 코어가 파괴되었습니다."
                && EncounterObjectiveText.FailureReason("OTHER")=="OTHER",
                "Only known defense failure reason translated");
            var ui=UnityEngine.Object.FindFirstObjectByType<AscentWorldUi>();
            // Each canvas's enabled flag is saved by index, so each one can be switched back after
            // all are forced on for the captures.
            var canvases=UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None);
            var canvasStates=canvases.Select(c=>c.enabled).ToArray();
            // The live panel width is kept so the finally block can re-render the real objective
            // at its original size.
            bool wasEnabled=ui.enabled;float width=ui.DevelopmentObjectiveWidth;
            var oldLanguage=GameLocalization.Current;
            // Raw objective values are read before any preview, so the final check can show that
            // previews never write back to the game.
            string rawStatus=game.ObjectiveStatus;EncounterObjectiveType type=game.ObjectiveType;
            float progress=game.ObjectiveProgress;
            try
            {
                ui.enabled=false;
                foreach(var canvas in canvases) canvas.enabled=true;
                // With the localization flag, every GameLanguage value is visited; otherwise new
                // GameLanguage[1] yields one element holding the enum's default value. Each
                // language costs 2 widths × 23 samples = 46 frames and screenshots.
                foreach(GameLanguage language in multilingual
                    ? (GameLanguage[])Enum.GetValues(typeof(GameLanguage))
                    : new GameLanguage[1])
                {
                    GameLocalization.Select(language,false);
                    foreach(float panelWidth in new[]{540f,340f})
                        foreach(var sample in Samples)
                        {
                            check(EncounterObjectiveText.Status(sample.Status)==sample.Korean,
                                "Exact Korean status / numbers: "+sample.Name);
                            string displayed=ui.DevelopmentPreviewKoreanObjective(sample.Type,sample.Status,
                                sample.Progress,panelWidth);
                            // seal-idle is the only sample whose panel text differs from its
                            // status translation: the HUD shows a longer instruction, and the next
                            // check forbids the plain translation from also appearing.
                            string expectedPresentation = sample.Name == "seal-idle"
                                ? "파란 고리 안에 머무르면 자동 봉인 · 0/3 봉인" : sample.Korean;
                            check(displayed.Contains(expectedPresentation),
                                "Production HUD receives canonical status: "+sample.Name);
                            if(sample.Name=="seal-idle")
                                check(!displayed.Contains(sample.Korean),
                                    "First-room idle instruction is not repeated");
                            // Waiting until end of frame lets the preview render before glyph
                            // readiness, layout and the screenshot are examined.
                            yield return new WaitForEndOfFrame();
                            string textDetail;
                            check(ui.DevelopmentObjectiveLocalizedTextReady(out textDetail),
                                "Localized objective glyphs / full text: "+language+"/"+sample.Name+" "+textDetail);
                            string layoutDetail;
                            // Layout readiness is read before the capture but checked after it, so
                            // the screenshot is saved even when wrapping fails.
                            bool layoutReady=ui.DevelopmentObjectiveKoreanLayoutReady(out layoutDetail);
                            var image=ScreenCapture.CaptureScreenshotAsTexture();
                            // The name joins language code, width and sample name; for example,
                            // width 340 with sample route ends in -340-route.png.
                            File.WriteAllBytes(Path.Combine(DevelopmentStorageScope.PersistentPath,
                                "Objective-"+GameLocalization.Code(language)+"-"+panelWidth+"-"+sample.Name+".png"),
                                image.EncodeToPNG());
                            UnityEngine.Object.Destroy(image);
                            check(layoutReady,
                                "Objective wraps without clipping / HUD overlap: "+language+"/"+panelWidth+"/"
                                +sample.Name+" "+layoutDetail);
                            textDetail=null;layoutDetail=null;
                        }
                }
                // This runs once, after every language, width and sample has been previewed.
                check(game.ObjectiveStatus==rawStatus && game.ObjectiveType==type
                    && game.ObjectiveProgress==progress,
                    "UI translation leaves raw / replicated objective contract unchanged");
            }
            finally
            {
                // Restores the previous language, then re-renders the panel with the game's
                // current objective at the saved width, so no sample text stays on screen.
                GameLocalization.Select(oldLanguage,false);
                ui.DevelopmentPreviewKoreanObjective(game.ObjectiveType,game.ObjectiveStatus,
                    game.ObjectiveProgress,width);
                ui.enabled=wasEnabled;
                // Canvases destroyed during the run are skipped.
                for(int i=0;i<canvases.Length;i++) if(canvases[i]!=null) canvases[i].enabled=canvasStates[i];
            }
        }
    }
}
