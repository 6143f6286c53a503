/*
 * Runs a combat HUD check as a coroutine, reporting each assertion through the check callback as a
 * pass flag and a message. It first saves the runtime UI's label texts, every canvas's enabled
 * flag, the UI component's enabled flag and the player's health and cooldowns. It then compares
 * formatter and catalog outputs against fixed strings. For each role and nine synthetic states it
 * pushes texts into the HUD, waits for a rendered frame and queries glyph, fit and layout checks.
 * A finally block restores the saved state when the enumerator finishes, throws or is disposed.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections;
using UnityEngine;

namespace Bririno.Ascent
{
    internal static class CombatHudKoreanProbe
    {
        internal static IEnumerator Run(AscentGame game, Action<bool, string> check)
        {
            // Without this argument the enumerator ends on its first step, so nothing is captured
            // or changed.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentCombatKoreanReview") < 0) yield break;
            var ui = UnityEngine.Object.FindFirstObjectByType<AscentRuntimeUi>();
            var world = UnityEngine.Object.FindFirstObjectByType<AscentWorldUi>();
            // Passing true also collects inactive labels; savedText is indexed in parallel with
            // texts for the restore loop.
            var texts = ui.GetComponentsInChildren<UnityEngine.UI.Text>(true);
            string[] savedText = texts.Select(t => t.text).ToArray();
            var canvases = UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None);
            bool[] savedCanvas = canvases.Select(c => c.enabled).ToArray();
            bool wasEnabled = ui.enabled;
            // Captured before any preview so the final check can show that presentation calls left
            // player state untouched.
            float health = game.Player.Health, dash = game.Player.DashCooldownRemaining, skill = game.Player.SkillCooldownRemaining;
            try
            {
                ui.enabled = false;
                foreach (var canvas in canvases) canvas.enabled = true;
                // Zero and negative remaining time both count as ready, while 0.01 must still give
                // the cooldown form.
                check(CombatHudText.Cooldown(0f) == "준비 완료" && CombatHudText.Cooldown(-1f) == "준비 완료" && CombatHudText.Cooldown(0.01f).StartsWith("재사용"), "Cooldown boundary never marks a positive timer ready");
                // Korean names are presentation only; the catalog entry's DisplayName must stay
                // the English identifier.
                check(ExpeditionDifficultyCatalog.KoreanName(ExpeditionDifficultyId.Story) == "스토리" && ExpeditionDifficultyCatalog.KoreanName(ExpeditionDifficultyId.Standard) == "표준" && ExpeditionDifficultyCatalog.KoreanName(ExpeditionDifficultyId.Ascendant) == "승천자" && ExpeditionDifficultyCatalog.Get(ExpeditionDifficultyId.Ascendant).DisplayName == "Ascendant", "Difficulty UI copy is Korean without changing catalog identity");
                // The expected boss room name depends on game.PlannedBossArchetype, so it is
                // chosen by the same condition.
                check(ExpeditionRoomCatalog.KoreanName(ExpeditionRoomType.Combat) == "균열 격돌" && ExpeditionRoomCatalog.KoreanName(ExpeditionRoomType.Recovery) == "달샘" && ExpeditionRoomCatalog.KoreanName(ExpeditionRoomType.Elite) == "승천자의 시험" && ExpeditionRoomCatalog.KoreanName(ExpeditionRoomType.Treasure) == "파편 금고" && ExpeditionRoomCatalog.KoreanName(ExpeditionRoomType.Boss) == "군체 왕좌" && ExpeditionRoomCatalog.Get(ExpeditionRoomType.Combat).DisplayName == "Rift Clash" && ExpeditionRoomCatalog.Get(ExpeditionRoomType.Recovery).RouteLabel.Contains("적 감소 · 파편 +3") && game.RoomKoreanName(ExpeditionRoomCatalog.Get(ExpeditionRoomType.Boss)) == (game.PlannedBossArchetype == EnemyArchetype.RiftWarden ? "프리즘 성소" : "군체 왕좌"), "Route choice and room names use Korean presentation without changing catalog identity");
                // Shield fractions become percentages: 1 gives 100% and 0.5 gives 50%, while 0
                // drops the shield segment entirely, as in the Charger case.
                check(CombatHudText.SpawnProtection(2.5f) == "입장 보호 2.5초" && CombatHudText.TargetRiftMark(5f) == "균열 표식 5.0초 · 루미 폭발 가능" && CombatHudText.TargetElite(EliteModifier.Bulwark,1f)=="정예 · 방어형 · 보호막 100%" && CombatHudText.TargetElite(EliteModifier.Charger,0f)=="정예 · 돌격형" && CombatHudText.TargetElite(EliteModifier.Volatile,0.5f)=="정예 · 폭발형 · 보호막 50%" && CombatHudText.Purification(false,false,false,5)=="적 정화 · 파편 +5" && CombatHudText.Purification(true,false,false,40)=="보스 정화 · 파편 +40", "World target and purification labels use exact Korean combat terms");
                int targetCases;
                // Requiring at least three cases stops a run with no cases from passing.
                check(world.DevelopmentProbeTargetHudAvoidance(out targetCases) && targetCases >= 3, "Korean target labels avoid objective and combat warnings: cases=" + targetCases);
                check(HeroRoleCatalog.Get(HeroRoleId.Lumi).KoreanSkillName == "월광 난무" && HeroRoleCatalog.Get(HeroRoleId.Bram).KoreanSkillName == "수호 파동" && HeroRoleCatalog.Get(HeroRoleId.Nox).KoreanSkillName == "균열 룬" && HeroRoleCatalog.Get(HeroRoleId.Lumi).SkillName == "Moonfall" && HeroRoleCatalog.Get(HeroRoleId.Bram).SkillName == "Aegis Pulse" && HeroRoleCatalog.Get(HeroRoleId.Nox).SkillName == "Rift Rune", "Role skill HUD names are Korean without changing canonical skill identity");
                foreach (var role in HeroRoleCatalog.All)
                {
                    // Each state value is one scenario: 0 ready, 1 cooldowns running, 2 downed
                    // with timer, 3 downed without timer, 4 and 5 revive protection, 6 shield, 7
                    // perfect-dodge flag, 8 health of 1.
                    for (int state = 0; state < 9; state++)
                    {
                        bool downed = state == 2 || state == 3;
                        // Downed states pass 0 health and 0.37 progress, shown as 37%. The
                        // 24-second timer appears only where state != 3 also holds, which leaves
                        // state 2.
                        string h = CombatHudText.Health(downed ? 0f : state == 8 ? 1f : 999f, 999f, downed, 0.37f, state != 3, 24f);
                        string expectedHealth = downed ? "쓰러짐 · 소생 37%" + (state == 2 ? " · 남은 시간 24.0초" : "") : state == 8 ? "체력  1 / 999" : "체력  999 / 999";
                        string skillName = role.KoreanSkillName;
                        // States 4 and 5 both set revive protection; 5 passes 0.2 seconds and
                        // expects the near-expiry wording, while 4 passes 2.0.
                        string a = CombatHudText.Abilities(skillName, state == 1 ? 1.2f : 0f, state == 1 ? 12f : 0f, downed, state == 4 || state == 5, state == 5 ? 0.2f : 2f, state == 6, 3f, state == 7, role.Id, false, false);
                        string expectedAbility = downed ? "대시 · " + skillName + " 사용 불가 — 동료의 소생을 기다리세요" : state == 1 ? "대시 재사용 1.2초  ·  " + skillName + " 재사용 12.0초" : "대시 준비 완료  ·  " + skillName + " 준비 완료";
                        if (state == 4) expectedAbility += "\n소생 보호 2.0초";
                        if (state == 5) expectedAbility += "\n소생 보호 종료 임박 0.2초";
                        if (state == 6) expectedAbility += "\n방어막 3.0초";
                        // Lumi gets no suffix for state 7, and every other role gets its own
                        // suffix on the first line rather than a new one.
                        if (state == 7 && role.Id != HeroRoleId.Lumi) expectedAbility += role.Id == HeroRoleId.Bram ? " · 완벽 회피: 강철 방어 준비" : " · 완벽 회피: 룬 강화 준비";
                        string label = role.Id + "/" + state;
                        check(h == expectedHealth && a == expectedAbility, "Exact combat Korean readouts: " + label);
                        ui.DevelopmentPreviewCombatKorean(h, a);
                        // Waiting for the next frame and then its end lets layout and rendering
                        // run before glyphs, fit and screenshots are checked.
                        yield return null; yield return new WaitForEndOfFrame();
                        check(ui.DevelopmentCombatKoreanGlyphsReady(), "Combat Korean glyphs / emphasis: " + label);
                        int clipped;
                        check(ui.DevelopmentCombatStatusTextFits(out clipped), "Combat Korean fits / no internal overlap: " + label + " clipped=" + clipped);
                        string detail;bool separated=world.DevelopmentObjectiveKoreanLayoutReady(out detail);
                        check(separated,"Combat Korean / objective separation: " + label+" "+detail);
                        // Captures every Bram state and state 7 of each role; the texture is
                        // destroyed after encoding.
                        if (role.Id == HeroRoleId.Bram || state == 7) { var image = ScreenCapture.CaptureScreenshotAsTexture(); File.WriteAllBytes(Path.Combine(DevelopmentStorageScope.PersistentPath, $"Combat-ko-{role.Id}-{state}.png"), image.EncodeToPNG()); UnityEngine.Object.Destroy(image); }
                    }
                }
                check(game.Player.Health == health && game.Player.DashCooldownRemaining == dash && game.Player.SkillCooldownRemaining == skill, "Combat presentation does not modify health / cooldowns");
            }
            finally
            {
                // Null entries are skipped because a label may have been destroyed during the
                // frame waits.
                for (int i = 0; i < texts.Length; i++) if (texts[i] != null) texts[i].text = savedText[i];
                // Restored label text is fed back through the preview method; First throws if no
                // label matches.
                var h = texts.First(t => t.name == "Health Label" && t.transform.parent.name == "Combat Status");
                var a = texts.First(t => t.name == "Ability");
                ui.DevelopmentPreviewCombatKorean(h.text, a.text);
                ui.enabled = wasEnabled;for (int i=0;i<canvases.Length;i++) if (canvases[i] != null) canvases[i].enabled = savedCanvas[i];
            }
        }
    }
}
