/*
 * Lazily produces every boss-warning and sweep HUD string the development sweep checks, once per
 * selectable language. The locale choice is switched before each pass, and the same fixed list of
 * formatter calls and literals is then yielded. The stored automatic-choice setting is written
 * back in a finally, which runs when enumeration ends, throws or is disposed early by the
 * consumer.
 */
using System.Collections.Generic;
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public sealed partial class AscentWorldUi : MonoBehaviour
    {
        /// <summary>
        /// Nothing runs until the first MoveNext, so the saved setting is read then and not when
        /// the method is called.
        /// </summary>
        public static IEnumerable<string> DevelopmentSweepLocaleCopy()
        {
            // previousChoice may be null or empty; the finally then writes
            // GameLocalization.AutomaticChoice instead.
            string previousChoice = SettingsStorage.ReadValue(
                GameLocalization.AutomaticChoiceKey);
            try
            {
                // Each pass yields 36 strings in the same order, so three selectable languages
                // give 108, and index i of one pass lines up with index i of another.
                foreach (GameLanguage language in GameLocalization.SelectableLanguages)
                {
                    // Every formatter below is evaluated after this switch, so its text comes out
                    // in the pass's language.
                    GameLocalization.SetChoice(GameLocalization.Code(language));
                    yield return DevelopmentSweepWarningRemaining(3.5f);
                    yield return NetworkEnemyActionPresentation.Label(
                        NetworkEnemyAction.BossPrismSweep);
                    yield return MechanicCue(new Vector2(0.5f, 0.5f),
                        New(205, 52, 15), New(255, 53, 28), "!", false);
                    // The Korean literals here and below are yielded unchanged in every pass.
                    yield return "중앙 방향: 서쪽";
                    yield return "중앙 방향: 먼 방향";
                    yield return CombatHudText.EnemyAscentPhase("회전 검 흡수 발판");
                    yield return NetworkEnemyActionPresentation.Label(
                        NetworkEnemyAction.BossSentinelSaw);
                    // The warning text is taken once per pass and reused by every header below.
                    string warning = EnemyAgent.WarningText(
                        NetworkEnemyAction.BossPrismSweep);
                    NetworkEnemyAction[] floorActions = new[] {
                        NetworkEnemyAction.BossGravityCollapse,
                        NetworkEnemyAction.BossRuptureSweep,
                        NetworkEnemyAction.BossSentinelSaw};
                    // The three floor actions yield headers that differ only in the action; the
                    // prism sweep header after them changes the last argument to true.
                    foreach (NetworkEnemyAction floorAction in floorActions)
                        yield return PolishedAttackWarningHeader(
                            floorAction, warning, 2f / 3f, 2, false);
                    yield return "바닥 위험 · 현재 구역 즉시 이탈 + 회전 공격 회피";
                    yield return PolishedAttackWarningHeader(
                        NetworkEnemyAction.BossPrismSweep, warning, 2f / 3f, 2, true);
                    yield return CombatHudText.TelegraphWarningBody(
                        PolishedWarningLabel(NetworkEnemyAction.BossPrismSweep, warning), 3.5f);
                    yield return MechanicCue(new Vector2(0.52f, 0.39f),
                        New(20, 232, 190), New(116, 255, 224));
                    yield return MechanicCue(new Vector2(0.5f, 0.61f),
                        New(255, 167, 46), New(255, 217, 88));
                    yield return MechanicCue(new Vector2(0, 0),
                        New(255, 130, 34, 126), New(255, 246, 168, 236), "!", false);
                    yield return MechanicCue(new Vector2(20f / 1234, 141f / 481),
                        New(255, 131, 33), New(255, 222, 82), "!", false);
                    yield return MechanicCue(new Vector2(67f / 1234, 173f / 481),
                        New(255, 247, 217, 232), New(255, 140, 34, 218), "▲", false);
                    yield return MechanicCue(new Vector2(0, 0),
                        New(255, 131, 33), New(255, 222, 82), "!");
                    // Each safety and sweep formatter is called with both a Korean and an English
                    // direction, and the boolean flags alternate so both values appear.
                    yield return FormatSafetyLostHud("북동", 13.8f, 3.5f, true);
                    yield return FormatSafetyLostHud("south-west", 13.8f, 3.5f, false);
                    yield return FormatSafetyArrivedHud("북서");
                    yield return FormatSafetyArrivedHud("south-east");
                    yield return FormatSafetyConflictHud(true);
                    yield return FormatSafetyConflictHud(false);
                    yield return CombatHudText.SweepArrived("북서", true);
                    yield return CombatHudText.SweepArrived("south-east", false);
                    yield return CombatHudText.SweepEntry("북동", 13.8f, 3.5f);
                    yield return CombatHudText.SweepEntry("south-west", 13.8f, 3.5f);
                    yield return CombatHudText.BossAction("가운데 있는 검이 바깥으로 밀어내요");
                    // The next-warning line wraps the boss-action text built from the prism
                    // sweep's name.
                    yield return CombatHudText.BossWarningNext(CombatHudText.BossAction(
                        NetworkEnemyActionPresentation.Name(NetworkEnemyAction.BossPrismSweep)));
                    yield return CombatHudText.BossAction("검이 빨갛게 차오르면, 다시 밀어내요");
                    yield return CombatHudText.BossWarningCompact(
                        "회전 검 흡수 발판", NetworkEnemyActionPresentation.Label(
                        NetworkEnemyAction.BossPrismSweep));
                    yield return CombatHudText.BossWarningNext(
                        "검이 빨갛게 차오르면, 다시 밀어내요");
                    yield return CombatHudText.BossBodyStrikePrompt();
                    yield return CombatHudText.BossBodyStrikeBridgePrompt();
                }
            }
            finally
            {
                // This write happens whether the sweep finished, was cut short or threw.
                SettingsStorage.WriteValue(GameLocalization.AutomaticChoiceKey,
                    string.IsNullOrEmpty(previousChoice)
                        ? GameLocalization.AutomaticChoice : previousChoice);
            }
        }
    }
}
