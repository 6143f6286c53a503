/*
 * Turns objective and failure text, written as English source strings, into Korean HUD text for
 * encounters. Status splits a source on "//" into clauses, trims each one, runs it through Clause
 * and joins the results with " · ". Clause first looks for an exact phrase in its table, then
 * tries prefix and suffix patterns that keep the numeric tail, and otherwise returns the text
 * unchanged. FailureReason and Title map whole values. Title formats boss names through
 * CombatHudText.BossName.
 */
using UnityEngine;

namespace Bririno.Ascent
{
    internal static class EncounterObjectiveText
    {
        internal const string FirstRoomGoal = "균열 3곳 봉인 · 모든 적 처치";
        internal const string FirstSealIdleSource =
            "ENTER AN UNSEALED RING // 0/3 SEALED";
        internal const string FirstSealIdleStatus =
            "파란 고리 안에 머무르면 자동 봉인 · 0/3 봉인";

        /// <summary>
        /// Any objective type not listed here, including future ones, gets the generic "defeat all
        /// enemies" title.
        /// </summary>
        internal static string Title(EncounterObjectiveType type, string bossName)
        {
            return type switch
            {
                EncounterObjectiveType.SealRifts => "균열 봉인",
                EncounterObjectiveType.AttuneMoonwell => "달샘 회복",
                EncounterObjectiveType.DefendCore => "수호 코어 방어",
                EncounterObjectiveType.TimedVault => "보물고 봉인 해제",
                EncounterObjectiveType.HuntBoss => "보스 처치 · "
                    + CombatHudText.BossName(bossName),
                _ => "모든 적 처치"
            };
        }

        internal static string Status(string source)
        {
            // Null and empty sources both give an empty string, so callers never see null.
            if (string.IsNullOrEmpty(source)) return string.Empty;
            // StringSplitOptions.None keeps empty pieces, so a trailing "//" yields an empty
            // clause that passes through Clause unchanged.
            string[] clauses = source.Split(new[] { "//" },
                System.StringSplitOptions.None);
            for (int i = 0; i < clauses.Length; i++)
                clauses[i] = Clause(clauses[i].Trim());
            // For example, FirstSealIdleSource becomes the Korean "enter a ring" phrase, then " ·
            // ", then "0/3 봉인".
            return string.Join(" · ", clauses);
        }

        internal static string FailureReason(string source)
        {
            // Only these two exact failure strings are translated, and any other reason is shown
            // as given.
            return source switch
            {
                "AEGIS WARD DESTROYED" => "수호 코어가 파괴되었습니다.",
                "IXDETRA PARTY DEFEATED" => "파티가 전멸했습니다.",
                _ => source
            };
        }

        private static string Clause(string text)
        {
            string known = text switch
            {
                "ENTER AN UNSEALED RING" => "봉인할 고리 안으로 이동하세요",
                "SEALING" => "봉인 중",
                "KEEP A HERO INSIDE" => "고리 안에 머무르세요",
                "SEAL FADING" => "봉인 약화 중",
                "RETURN TO THE RING" => "고리 안으로 돌아오세요",
                "RIFT SEALED" => "균열 봉인 완료",
                "FIND THE NEXT RING" => "다음 고리로 이동하세요",
                "ALL RIFTS SEALED" => "모든 균열 봉인 완료",
                "CLEAR REMAINING HOSTILES" => "남은 적을 처치하세요",
                "CLEAR HOSTILES" => "남은 적을 처치하세요",
                "ELIMINATE ALL HOSTILES" => "모든 적을 처치하세요",
                "STAND IN THE MOONWELL" => "달샘 안에 머무르세요",
                "RESTORING" => "체력 회복 중",
                "SEAL 3 LOCKS" => "봉인 3곳을 해제하세요",
                "TIME BONUS LOST" => "추가 보상 시간 종료",
                "VAULT UNLOCKED" => "보물고 개방",
                "BONUS EARNED" => "추가 보상 획득",
                "NO TIME BONUS" => "시간 보상 없음",
                "OBJECTIVE COMPLETE" => "목표 달성",
                "ROOM CLEAR" => "구역 완료",
                "EXPEDITION CLEAR" => "원정 완료",
                "PREPARING NEXT ROUTE" => "다음 경로 준비 중",
                "CHOOSE NEXT ROUTE" => "다음 경로를 선택하세요",
                "PREPARING RESULTS" => "결과 정리 중",
                "TRACK AND DEFEAT THE RIFT BOSS" => "균열 보스를 찾아 처치하세요",
                "FLOOR RUPTURE" => "바닥 붕괴",
                _ => null
            };
            // Exact matches win before the patterns below. That is how "RIFT SEALED" and "TRACK
            // AND DEFEAT THE RIFT BOSS" get their own wording instead of the generic " SEALED" or
            // boss-name rule.
            if (known != null) return known;

            if (text.StartsWith("TOTAL ", System.StringComparison.Ordinal))
                return "전체 " + text.Substring(6);
            // "1/3 SEALED" loses its 7-character suffix and becomes "1/3 봉인".
            if (text.EndsWith(" SEALED", System.StringComparison.Ordinal))
                return text.Substring(0, text.Length - 7) + " 봉인";
            if (text.StartsWith("CHARGE ", System.StringComparison.Ordinal))
                return "충전 " + text.Substring(7);
            if (text.StartsWith("WARD ", System.StringComparison.Ordinal))
                return "코어 내구도 " + text.Substring(5);
            if (text.StartsWith("BREACH ×", System.StringComparison.Ordinal))
                return "침입한 적 ×" + text.Substring(8);
            // "HOLD 12s" becomes "남은 시간 12초" through Seconds.
            if (text.StartsWith("HOLD ", System.StringComparison.Ordinal))
                return "남은 시간 " + Seconds(text.Substring(5));
            if (text.StartsWith("BONUS ", System.StringComparison.Ordinal))
                return "추가 보상 제한 " + Seconds(text.Substring(6));
            if (text.StartsWith("EVADE ", System.StringComparison.Ordinal))
                return "회피 " + Seconds(text.Substring(6));
            // The boss name after the fixed prefix goes through the same formatter that Title
            // uses.
            if (text.StartsWith("TRACK AND DEFEAT THE ",
                System.StringComparison.Ordinal))
                return CombatHudText.BossName(
                    text.Substring("TRACK AND DEFEAT THE ".Length)) + " 처치";
            return text;
        }

        /// <summary>
        /// A value without a trailing "s", such as "12", is returned as is with no unit added.
        /// </summary>
        private static string Seconds(string value)
        {
            return value.EndsWith("s", System.StringComparison.Ordinal)
                ? value.Substring(0, value.Length - 1) + "초"
                : value;
        }
    }
}
