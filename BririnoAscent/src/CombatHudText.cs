/*
 * Builds the Korean text for the combat HUD from game state. Constants hold the fixed labels, and
 * small static functions turn enums, flags and numbers into formatted strings. English boss,
 * notice and reward names go through lookup switches that return unknown input unchanged, so
 * callers may pass either form. Many methods build on others: warnings join a name and a counter
 * hint, and the survival helpers read a PlayerHero's last survival outcome. Four private flags are
 * read once from the command line and swap a few lines of copy.
 */
using System;
using UnityEngine;

namespace Bririno.Ascent
{
    /// <summary>Korean-facing copy for combat HUD announcements.</summary>
    internal static class CombatHudText
    {
        internal const string BossTargetLabel = "보스 표적";
        internal const string TargetLocked = "표적";
        internal const string TargetAttackLocked = "공격 표적";
        internal const string TargetOutsideRange = "사거리 밖 · 빗나감";
        internal const string SpawnProtectionNoticePrefix = "입장 보호 ";
        internal const string RetaliationHealing = "체력 최대 3% 회복";
        internal const string BossRecoveryTitle = "보스 공격 완화";
        internal const string BossResumeTitle = "보스 공격 재개";
        internal const string BossAdaptTitle = "보스 후속 공격";
        internal const string FinisherTitle = "합동 마무리";
        internal const string PartyCommandNoticePrefix = "동료 명령 · ";
        internal const string TrinityClearTitle = "삼중 룬 성공";
        internal const string TrinityBreakTitle = "삼중 룬 실패";
        internal const string ExecutionTitle = "처형 기회";
        internal const string ExecutionTimeoutTitle = "처형 실패";
        internal const string SweepArrival = "회피 위치 도착 · 위치 유지";
        internal const string SweepHoldWarning = "프리즘 회전 · 안전 구역 유지";
        internal const string SweepFloorConflict = "바닥 위험 중첩 · 회전 공격도 회피";
        internal const string SweepInsideWarning = "프리즘 회전 · 공격 범위 안 · 즉시 회피";
        internal const string MobileGuide = "이동: 조이스틱  ·  전투: 오른쪽 버튼  ·  동료 명령: 집중 공격 / 집결 / 회피";

        /// <summary>
        /// Maps the known English boss names to Korean display names. Any other string, including
        /// one that is already Korean, is returned as is, so calling it twice is harmless.
        /// </summary>
        internal static string BossName(string name)
        {
            return name switch
            {
                "RIFT WARDEN" => "균열 수호자",
                "SWARM HEART" => "군체 심장",
                "RIFT BOSS" => "균열 보스",
                "MOONWELL CORRUPTOR" => "달샘 오염자",
                "VAULT CUSTODIAN" => "금고 수호자",
                "ASCENDANT CHAMPION" => "승천의 투사",
                _ => name
            };
        }

        /// <summary>
        /// The phase number is printed as given, with no range check, so phase 0 or a negative
        /// phase still formats.
        /// </summary>
        internal static string BossPhaseTitle(string name, int phase) => $"{BossName(name)}  //  {phase}단계";

        /// <summary>
        /// Translates a fixed set of English specialist announcements. An unmatched string is
        /// returned unchanged, which lets SpecialistNoticeKind accept both the English and the
        /// translated form.
        /// </summary>
        internal static string SpecialistNotice(string source)
        {
            return source switch
            {
                "MOONWELL CORRUPTOR // THE WELL TURNS" => "달샘 오염자 // 샘이 뒤틀립니다",
                "VAULT CUSTODIAN // TREASURE SEALED" => "금고 수호자 // 보물이 봉인됩니다",
                "ASCENDANT CHAMPION // TRIAL ACCEPTED" => "승천의 투사 // 시련이 시작됩니다",
                "MOONWELL OVERFLOW // CORRUPTION EXPANDS" => "달샘 범람 // 오염 지대가 확장됩니다",
                "FORTRESS RAGE // IMPACT WIDENS" => "요새의 분노 // 강타 범위가 넓어집니다",
                "ASCENDANT TEMPO // BLADES ACCELERATE" => "승천의 박자 // 칼날이 빨라집니다",
                "MOONWELL CLEANSED // VERDANT SIGIL" => "달샘 정화 // 신록의 인장",
                "VAULT UNSEALED // VAULTHEART PRISM" => "금고 개방 // 금고핵 프리즘",
                "CHAMPION DEFEATED // ASCENDANT CREST" => "승천자 격파 // 승천의 문장",
                _ => source
            };
        }

        /// <summary>
        /// Sorts a notice into a category by its prefix, checking the Korean and English forms of
        /// each: 0 for the boss intro lines, 1 for the escalation lines, 2 for the defeat or reward
        /// lines, and -1 for anything else. For example, "달샘 범람 // ..." fails the first group and
        /// matches the second, so it returns 1.
        /// </summary>
        internal static int SpecialistNoticeKind(string source)
        {
            if (source.StartsWith("달샘 오염자") || source.StartsWith("금고 수호자") || source.StartsWith("승천의 투사") ||
                source.StartsWith("MOONWELL CORRUPTOR") || source.StartsWith("VAULT CUSTODIAN") ||
                source.StartsWith("ASCENDANT CHAMPION"))
                return 0;
            if (source.StartsWith("달샘 범람") || source.StartsWith("요새의 분노") || source.StartsWith("승천의 박자") ||
                source.StartsWith("MOONWELL OVERFLOW") || source.StartsWith("FORTRESS RAGE") ||
                source.StartsWith("ASCENDANT TEMPO"))
                return 1;
            if (source.StartsWith("달샘 정화") || source.StartsWith("금고 개방") || source.StartsWith("승천자 격파") ||
                source.StartsWith("MOONWELL CLEANSED") || source.StartsWith("VAULT UNSEALED") ||
                source.StartsWith("CHAMPION DEFEATED"))
                return 2;
            return -1;
        }

        /// <summary>
        /// Any phase of 3 or above gets the spreading-rift subtitle. Phases 1, 2 and anything lower
        /// share the core-awakening line.
        /// </summary>
        internal static string BossPhaseSubtitle(int phase) => phase >= 3 ? "균열이 전장을 잠식합니다" : "보스의 핵이 깨어납니다";
        internal static string BossArrival(string name) => "⚠ " + BossName(name) + " · 균열 보스 접근";
        internal static string SpawnProtection(float remaining) => SpawnProtectionNoticePrefix + $"{remaining:0.0}초";
        internal static string TargetRiftMark(float remaining) => $"균열 표식 {remaining:0.0}초 · 루미 폭발 가능";

        /// <summary>
        /// Unlisted modifiers fall back to the generic elite label.
        /// </summary>
        internal static string TargetElite(EliteModifier modifier, float shieldFraction)
        {
            string name = modifier switch
            {
                EliteModifier.Charger => "돌격형",
                EliteModifier.Bulwark => "방어형",
                EliteModifier.Volatile => "폭발형",
                _ => "정예"
            };
            // The shield part is added only for a positive fraction and is rounded to a whole
            // percent: 0.456 shows as "보호막 46%", and 0 or a negative value adds nothing.
            return "정예 · " + name + (shieldFraction > 0f ? $" · 보호막 {shieldFraction * 100f:0}%" : string.Empty);
        }

        /// <summary>
        /// Precedence is boss, then specialist, then elite, then a plain enemy, so a boss that is
        /// also flagged elite still reads as a boss purification.
        /// </summary>
        internal static string Purification(bool boss, bool specialist, bool elite, int reward) =>
            (boss ? "보스 정화" : specialist ? "중간 보스 정화" : elite ? "정예 정화" : "적 정화") + $" · 파편 +{reward}";

        /// <summary>
        /// Only the Target lane kind names a role and tells the player to leave the line. Every
        /// other kind gets the no-entry pressure-path text.
        /// </summary>
        internal static string RuneLane(BossRuneLaneKind kind, HeroRoleId role, string direction) => kind == BossRuneLaneKind.Target
            ? "◇ [" + direction + "] " + RoleName(role) + " 표적\n선 밖으로 회피"
            : "━━ [" + direction + "] 압박 경로\n진입 금지";

        internal static string RoleName(HeroRoleId role) => role switch
        {
            HeroRoleId.Lumi => "루미",
            HeroRoleId.Bram => "브람",
            HeroRoleId.Nox => "녹스",
            _ => "동료"
        };

        /// <summary>
        /// Dodged is checked before hit, so a result flagged as both reads as a dodge. Intercepted
        /// picks the ally-block variant of either. If neither is set, the rune is shown as expired.
        /// </summary>
        internal static string RuneResultTitle(bool hit, bool dodged, bool intercepted) => dodged ? intercepted ? "동료 차단 회피" : "룬 회피" :
            hit ? intercepted ? "동료 차단" : "룬 피격" : "룬 소멸";

        internal static string RuneTargetHandoff(HeroRoleId role, bool acquired) => "[" + RoleName(role) + " 대상 룬] " +
            (acquired ? "표적 획득 · 안전 경로로 이동" : "표적 해제 · 동료 지원");

        /// <summary>
        /// When the handoff copy flag is set, this reuses the plain release text from
        /// RuneTargetHandoff instead of the wait-for-revive ending.
        /// </summary>
        internal static string RuneTargetHandoffDowned(HeroRoleId role) => DevelopmentDownedHandoffLegacyCopyControl
            ? RuneTargetHandoff(role, false)
            : "[" + RoleName(role) + " 대상 룬] 표적 해제 · 소생 대기";

        /// <summary>
        /// A null resolved role falls back to the generic ally word as the blocker's name. The
        /// outcome follows the same dodge-before-hit order as RuneResultTitle.
        /// </summary>
        internal static string RuneResult(HeroRoleId target, HeroRoleId? resolved, bool hit, bool dodged, bool intercepted)
        {
            string owner = resolved.HasValue ? RoleName(resolved.Value) : "동료";
            string outcome = dodged ? intercepted ? owner + " 차단 · 피해 없음" : "회피 · 피해 없음" :
                hit ? intercepted ? owner + " 차단 · 피격" : "피격 · 위치 이동" : "소멸 · 해당 룬 종료";
            return "[" + RoleName(target) + " 대상 룬] " + outcome;
        }

        /// <summary>
        /// When the real health loss is known it is shown as a negative change; otherwise the
        /// judged damage value is shown. The "0.#" format drops a zero fraction, so 12.0 prints as
        /// "12" and 12.34 as "12.3".
        /// </summary>
        internal static string SurvivalDamage(PlayerHero player) => player.LastSurvivalHealthLossKnown
            ? $"체력 -{player.LastSurvivalHealthLoss:0.#}"
            : $"판정 피해 {player.LastSurvivalDamage:0.#}";

        internal static string DodgeBonus(HeroRoleId role) => role switch
        {
            HeroRoleId.Lumi => "연속 공격 유지",
            HeroRoleId.Bram => "강철 방어",
            _ => "다음 룬 강화"
        };

        /// <summary>
        /// Each of these flags is computed once, when the type is initialized. It is true only if
        /// DevelopmentStorageScope.ManualPlayReview is set and the process was started with both
        /// named switches, or, for the downed-defense flag, with either of the two smoke switches
        /// plus its own control switch.
        /// </summary>
        private static readonly bool DevelopmentDodgeBonusActiveCopyControl =
            DevelopmentStorageScope.ManualPlayReview &&
            Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentDodgeBonusExpirySmoke") >= 0 &&
            Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentDodgeBonusActiveCopyControl") >= 0;
        private static readonly bool DevelopmentRetaliationHealingLegacyCopyControl =
            DevelopmentStorageScope.ManualPlayReview &&
            Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentRetaliationHealingSmoke") >= 0 &&
            Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentRetaliationHealingLegacyCopyControl") >= 0;
        private static readonly bool DevelopmentDownedDefenseLegacyCopyControl =
            DevelopmentStorageScope.ManualPlayReview &&
            (Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentMeleeDownedSurvivalSmoke") >= 0 ||
             Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentRuneDownedSurvivalSmoke") >= 0) &&
            Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentDownedDefenseLegacyCopyControl") >= 0;
        private static readonly bool DevelopmentDownedHandoffLegacyCopyControl =
            DevelopmentStorageScope.ManualPlayReview &&
            Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentBossHandoffEventSmoke") >= 0 &&
            Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentDownedHandoffLegacyCopyControl") >= 0;
        /// <summary>
        /// The active-copy flag forces the bonus to count as active even when the player's
        /// perfect-dodge bonus is not ready.
        /// </summary>
        private static bool DodgeBonusActive(PlayerHero player)
        {
            return DevelopmentDodgeBonusActiveCopyControl || player.IsPerfectDodgeBonusReady;
        }

        private static string DodgeBonusStatus(PlayerHero player)
        {
            return DodgeBonusActive(player) ? DodgeBonus(player.Role.Id) : "회피 보너스 종료";
        }

        private static string RetaliationHealingCopy()
        {
            return DevelopmentRetaliationHealingLegacyCopyControl ? "체력 3% 회복" : RetaliationHealing;
        }

        /// <summary>
        /// Only a dodge depends on the retaliation flag. Unlisted outcomes give an empty title, and
        /// callers take that as a sign to show nothing.
        /// </summary>
        internal static string SurvivalTitle(NetworkSurvivalOutcome outcome, bool retaliation = false) => outcome switch
        {
            NetworkSurvivalOutcome.Hit => "피격",
            NetworkSurvivalOutcome.Guarded => "방어",
            NetworkSurvivalOutcome.Shielded => "방어막",
            NetworkSurvivalOutcome.ReviveProtected => "소생 보호",
            NetworkSurvivalOutcome.Dodged => retaliation ? "반격 회피" : "완벽 회피",
            _ => string.Empty
        };

        /// <summary>
        /// Builds the one-line "[title] detail" log form. A revive-protected result whose
        /// protection has already lapsed is retitled as ended, and its detail switches to the
        /// warning text. A dodge of a boss retaliation leads with the healing line in place of the
        /// no-damage line.
        /// </summary>
        internal static string SurvivalEvent(PlayerHero player)
        {
            string title = SurvivalTitle(player.LastSurvivalOutcome, player.LastSurvivalAction == NetworkEnemyAction.BossRetaliation);
            if (player.LastSurvivalOutcome == NetworkSurvivalOutcome.ReviveProtected && !player.IsReviveProtected) title = "소생 보호 종료";
            string detail = player.LastSurvivalOutcome switch
            {
                NetworkSurvivalOutcome.Hit or NetworkSurvivalOutcome.Guarded or NetworkSurvivalOutcome.Shielded => SurvivalDamage(player),
                NetworkSurvivalOutcome.ReviveProtected => player.IsReviveProtected ? "피해 없음 · 위치 이동" : "직전 피해 없음 · 다음 공격 주의",
                NetworkSurvivalOutcome.Dodged => (player.LastSurvivalAction == NetworkEnemyAction.BossRetaliation ? RetaliationHealingCopy() + " · " : "피해 없음 · ") + DodgeBonusStatus(player),
                _ => string.Empty
            };
            return title.Length == 0 ? string.Empty : "[" + title + "] " + detail;
        }

        /// <summary>
        /// Builds the two-line banner form: the title, with the caller's action appended when it is
        /// non-empty, then a detail line. Unlike SurvivalEvent, it splits detail per defensive
        /// outcome and adds the bonus timer to an ordinary dodge.
        /// </summary>
        internal static string SurvivalBanner(PlayerHero player, string action)
        {
            string title = SurvivalTitle(player.LastSurvivalOutcome, player.LastSurvivalAction == NetworkEnemyAction.BossRetaliation);
            if (player.LastSurvivalOutcome == NetworkSurvivalOutcome.ReviveProtected && !player.IsReviveProtected) title = "소생 보호 종료";
            if (!string.IsNullOrEmpty(action)) title += " · " + action;
            // A negative remaining time means the bonus has no timer, and it is labeled as lasting
            // until the next rune. For example, 1.26 shows as "1.3초".
            string bonusTime = player.PerfectDodgeBonusRemaining < 0f ? "다음 룬" : $"{player.PerfectDodgeBonusRemaining:0.0}초";
            string detail = player.LastSurvivalOutcome switch
            {
                NetworkSurvivalOutcome.Hit => SurvivalDamage(player) + (player.IsDowned ? " · 소생 대기" : " · 위치 이동"),
                NetworkSurvivalOutcome.Guarded => SurvivalDamage(player) + " · 대열 유지",
                NetworkSurvivalOutcome.Shielded => SurvivalDamage(player) + (player.IsPartyShielded ? " · 방어막 유지" : " · 방어막 종료"),
                NetworkSurvivalOutcome.ReviveProtected => player.IsReviveProtected ? "피해 없음 · 위치 이동" : "직전 피해 없음 · 다음 공격 주의",
                NetworkSurvivalOutcome.Dodged => player.LastSurvivalAction == NetworkEnemyAction.BossRetaliation
                    ? RetaliationHealingCopy() + " · " + DodgeBonusStatus(player)
                    : DodgeBonusActive(player) ? DodgeBonusStatus(player) + " · " + bonusTime : "회피 보너스 종료",
                _ => string.Empty
            };
            // A guard or shield that still ends with the player downed has its detail replaced by
            // damage plus wait-for-revive, unless the downed-defense copy flag turns this override
            // off.
            bool downedLastDefense = player.IsDowned && (player.LastSurvivalOutcome == NetworkSurvivalOutcome.Guarded ||
                                                         player.LastSurvivalOutcome == NetworkSurvivalOutcome.Shielded);
            if (DevelopmentDownedDefenseLegacyCopyControl) downedLastDefense = false;
            if (downedLastDefense) detail = SurvivalDamage(player) + " · 소생 대기";
            return title.Length == 0 ? string.Empty : title + "\n" + detail;
        }

        /// <summary>
        /// The reconnect countdown is clamped at zero and rounded up to whole seconds: 2.1 shows 3,
        /// and -1 shows 0. Any state not listed reads as having left the room.
        /// </summary>
        internal static string ResultParticipantStatus(RematchParticipantState state, float remaining) => state switch
        {
            RematchParticipantState.Ready => "준비 완료",
            RematchParticipantState.NotReady => "준비 대기",
            RematchParticipantState.Reconnect => $"재접속 {Mathf.CeilToInt(Mathf.Max(0f, remaining))}초",
            RematchParticipantState.Missing => "연결 끊김",
            RematchParticipantState.LateReturn => "늦은 복귀",
            _ => "방 나감"
        };
        /// <summary>
        /// A fraction of zero or below shows the poise-broken text; otherwise it is a whole
        /// percent, so 0.374 shows as "37%".
        /// </summary>
        internal static string BossPoise(float fraction) => fraction <= 0f ? "균형 붕괴" : $"균형 {fraction * 100f:0}%";
        internal static string BossExposure(float remaining) => $"약점 노출 {remaining:0.0}초";

        internal static string RewardName(string name) => name switch
        {
            "WARDEN PRISM" => "수호자 프리즘",
            "ASCENDANT RELIC" => "승천 유물",
            _ => name
        };

        /// <summary>
        /// The first true flag wins: finisher, then collected reward, then reward being pulled in,
        /// and otherwise the boss-purified line with the shard count.
        /// </summary>
        internal static string VictoryAnnouncement(bool finishing, bool collected, bool attracting, string boss, string reward, int shards) =>
            finishing ? FinisherTitle + " · LUMI · BRAM · NOX" : collected ? $"보상 획득 · {RewardName(reward)} · 파편 +{shards}" :
            attracting ? "보상 회수 중 · " + RewardName(reward) : $"보스 정화 · {BossName(boss)} · 파편 +{shards}";

        /// <summary>
        /// The revive flag overrides the command kind.
        /// </summary>
        internal static string PartyCommand(NetworkPartyCommandKind kind, bool revive = false)
        {
            if (revive) return "소생 지원";
            return kind switch
            {
                NetworkPartyCommandKind.Focus => "집중 공격",
                NetworkPartyCommandKind.Rally => "집결",
                NetworkPartyCommandKind.Evade => "위험 회피",
                _ => "동료 명령"
            };
        }

        internal static string PartyCommandNotice(NetworkPartyCommandKind kind, bool revive, float remaining) =>
            PartyCommandNoticePrefix + $"{PartyCommand(kind, revive)} · {remaining:0.0}초";

        /// <summary>
        /// Bit 1 stands for Lumi, bit 2 for Bram and bit 4 for Nox, as the missing-name table
        /// shows. For example, mask 5 counts 2 of 3 and lists Bram as needed, and mask 7 lists
        /// nothing. A mask using only higher bits, such as 8, counts 0 and lists all three. Zero
        /// gives an empty string.
        /// </summary>
        internal static string RoleSynergyCharge(byte mask, float remaining)
        {
            if (mask == 0) return string.Empty;
            int already = ((mask & 1) == 0 ? 0 : 1) + ((mask & 2) == 0 ? 0 : 1) + ((mask & 4) == 0 ? 0 : 1);
            string missing = (mask & 7) switch
            {
                1 => "브람 + 녹스",
                2 => "루미 + 녹스",
                3 => RoleName(HeroRoleId.Nox),
                4 => "루미 + 브람",
                5 => RoleName(HeroRoleId.Bram),
                6 => RoleName(HeroRoleId.Lumi),
                7 => string.Empty,
                _ => "루미 + 브람 + 녹스"
            };
            return $"삼중 연계 {already}/3 · {remaining:0.0}초" + (missing.Length > 0 ? " · 필요 " + missing : string.Empty);
        }

        internal static string ResultTitle(bool complete) => complete ? "균열 정화 완료" : "원정 실패";
        internal static string ResultReward(bool complete, int run, int relic, int vault) => complete
            ? $"원정 보상 획득\n원정 파편 +{run} · 유물 파편 +{relic}\n보유 파편 {vault}"
            : $"원정 보상 회수\n회수 파편 +{run}\n보유 파편 {vault}";

        /// <summary>
        /// A non-empty followUp replaces the default detail. The defaults are built from constant
        /// expressions: 6×0.4 prints "2.4", and the percentages print as "5" and "3".
        /// </summary>
        internal static string TrinityResult(bool cleared, string followUp)
        {
            string outcome = cleared ? TrinityClearTitle : TrinityBreakTitle;
            if (!string.IsNullOrEmpty(followUp)) return outcome + " · " + followUp;
            return outcome + " · " + (cleared
                ? $"약점 노출 +{6f * 0.4f:0.0}초 · 파티 체력 {5f:0}% 회복"
                : $"약점 봉쇄 · 보스 체력 {3f:0}% 회복");
        }

        /// <summary>
        /// Rounds up to the next tenth of a second after clamping at zero: 1.23 becomes
        /// ceil(12.3)=13, times 0.1, which prints "1.3". A negative time prints "0.0".
        /// </summary>
        internal static string ExecutionRemaining(float remaining) => $"남은 {Mathf.Ceil(Mathf.Max(0f, remaining) * 10f) * 0.1f:0.0}초";
        internal static string ExecutionOpportunity(float remaining) => ExecutionTitle + " · 보스 집중 공격 · " + ExecutionRemaining(remaining);
        internal static string ExecutionState(float remaining) => ExecutionTitle + " · " + ExecutionRemaining(remaining) + "\n약점 노출 · 보스 집중 공격";
        /// <summary>
        /// The percentage is the constant 20×0.2, which prints as "4".
        /// </summary>
        internal static string ExecutionTimeout => $"{ExecutionTimeoutTitle} · 보스 체력 {20f * 0.2f:0}% 회복 · 반격 주의";

        internal static string RuneOutcome(BossRuneAdaptReason reason) => reason switch
        {
            BossRuneAdaptReason.Hit => "룬 피격",
            BossRuneAdaptReason.DirectDodge => "룬 회피",
            BossRuneAdaptReason.AllyIntercept => "동료가 룬 차단",
            _ => "룬 결과"
        };

        internal static string BossRecovery(bool held) => BossRecoveryTitle + " · 동료 소생 · " + (held ? "후속 공격 보류" : "공격 압박 감소");

        /// <summary>
        /// A positive delay shows the countdown; zero or less switches to the attack-is-imminent
        /// wording.
        /// </summary>
        internal static string BossResume(float remaining) =>
            BossResumeTitle + (remaining > 0f ? $" · 대열 정비 · 공격까지 {remaining:0.0}초" : " · 공격 임박 · 대열 정비");

        internal static string SweepMove(string quadrant) => quadrant + " 구역으로 이동";
        /// <summary>
        /// Times under 0.1 get a fixed below-0.1 text so that they never round down to "0.0". Other
        /// times round up to a tenth, so 0.25 shows "0.3".
        /// </summary>
        internal static string SweepWarningRemaining(float remaining) =>
            remaining < 0.1f ? "예고 0.1초 미만" : $"예고 {Mathf.Ceil(remaining * 10f) * 0.1f:0.0}초";
        /// <summary>
        /// Compact mode drops only the distance label; the distance value itself is always printed.
        /// </summary>
        internal static string SweepReturn(string quadrant, float distance, float remaining, bool compact) =>
            "안전 구역 이탈 · " + quadrant + " 복귀\n" + (compact ? string.Empty : "거리 ") + $"{distance:0.0}m · " +
            SweepWarningRemaining(remaining);

        /// <summary>
        /// During an exposure window, the exposure timer is placed before the poise text. A warning
        /// puts the action line above the poise line and leaves out the frontal-attack hint that an
        /// exposure alone would add.
        /// </summary>
        internal static string BossState(bool exposed, float remaining, float poise, bool warning, string action)
        {
            string poiseText = BossPoise(poise);
            if (exposed) poiseText = BossExposure(remaining) + " · " + poiseText;
            return warning ? action + "\n" + poiseText : exposed ? poiseText + " · 정면 공격 기회" : poiseText;
        }

        /// <summary>
        /// While downed, this shows the revive progress from RescueHudText.ProgressPercent, plus
        /// the remaining time when the downed state is timed. Otherwise it shows whole-number
        /// current and maximum health.
        /// </summary>
        internal static string Health(float health, float maximum, bool downed, float revive, bool timed, float remaining) => downed
            ? "쓰러짐 · 소생 " + RescueHudText.ProgressPercent(revive) + "%" + (timed ? $" · 남은 시간 {remaining:0.0}초" : string.Empty)
            : $"체력  {health:0} / {maximum:0}";

        internal static string Cooldown(float remaining) => remaining <= 0f ? "준비 완료" : $"재사용 {remaining:0.0}초";
        /// <summary>
        /// Priority is blocked, then queued, then Lumi's combo step. A positive combo cycles
        /// through steps 1 to 3 via combo % 3 + 1, so combo 4 shows step 2.
        /// </summary>
        internal static string MobileAttack(bool blocked, bool queued, HeroRoleId role, int combo) => blocked
            ? "공격\n사용 불가" : queued ? "공격\n입력 예약" : role == HeroRoleId.Lumi && combo > 0
                ? $"공격\n연속 공격 {(combo % 3) + 1}" : "공격";
        internal static string MobileDash(bool blocked, bool queued, bool canCancel, float cooldown) =>
            "대시\n" + (blocked ? "사용 불가" : queued ? "입력 예약" : Cooldown(cooldown));
        internal static string MobileSkill(string skill, bool blocked, float cooldown) => skill.ToUpperInvariant() + "\n" +
            (blocked ? "사용 불가" : Cooldown(cooldown));

        internal static string CommonAttackName(NetworkEnemyAction action) => action switch
        {
            NetworkEnemyAction.Melee => "근접 공격",
            NetworkEnemyAction.Rune => "룬 투사체",
            NetworkEnemyAction.Charge => "돌진",
            _ => string.Empty
        };

        /// <summary>
        /// Every action other than Melee, including ones with no common name, gets the sidestep
        /// hint.
        /// </summary>
        internal static string CommonAttackCounter(NetworkEnemyAction action) => action == NetworkEnemyAction.Melee ? "범위 밖으로 이동" : "옆으로 피하기";

        internal static string CommonAttackWarning(NetworkEnemyAction action) =>
            CommonAttackName(action) + " · " + CommonAttackCounter(action);

        /// <summary>
        /// Boss and specialist actions are named here, and phaseTwo changes the wording only for
        /// the three specialist attacks. Everything else falls through to CommonAttackName, which
        /// is empty for unknown actions.
        /// </summary>
        internal static string AttackName(NetworkEnemyAction action, bool phaseTwo = false) => action switch
        {
            NetworkEnemyAction.BossPulse => "균열 파동",
            NetworkEnemyAction.BossFissure => "룬 연사",
            NetworkEnemyAction.BossSummon => "지원군 소환",
            NetworkEnemyAction.BossRetaliation => "붕괴 반격",
            NetworkEnemyAction.BossPrismSweep => "프리즘 회전",
            NetworkEnemyAction.BossPrismCage => "프리즘 감옥",
            NetworkEnemyAction.CorruptPool => phaseTwo ? "오염 지대 확장" : "오염 지대",
            NetworkEnemyAction.VaultSlam => phaseTwo ? "광폭 강타" : "강타",
            NetworkEnemyAction.ChampionCross => phaseTwo ? "강화 십자 공격" : "십자 공격",
            _ => CommonAttackName(action)
        };

        internal static string AttackCounter(NetworkEnemyAction action, bool phaseTwo = false) => action switch
        {
            NetworkEnemyAction.BossPulse => "원 밖으로 대시",
            NetworkEnemyAction.BossFissure => "옆으로 피하기",
            NetworkEnemyAction.BossSummon => "소환된 적 주의",
            NetworkEnemyAction.BossRetaliation => "원 밖으로 대시",
            NetworkEnemyAction.BossPrismSweep => "안전한 구역으로 이동",
            NetworkEnemyAction.BossPrismCage => "중앙 유지",
            NetworkEnemyAction.CorruptPool or NetworkEnemyAction.VaultSlam => phaseTwo ? "넓어진 원 밖으로 이동" : "원 밖으로 이동",
            NetworkEnemyAction.ChampionCross => phaseTwo ? "넓어진 십자 범위 이탈" : "십자 범위에서 벗어나기",
            _ => CommonAttackCounter(action)
        };

        internal static string AttackWarning(NetworkEnemyAction action, bool phaseTwo = false) =>
            AttackName(action, phaseTwo) + " · " + AttackCounter(action, phaseTwo);

        /// <summary>
        /// At 0.24 seconds or less, the ending-soon wording is used.
        /// </summary>
        internal static string Protection(float remaining) => remaining <= 0.24f
            ? $"소생 보호 종료 임박 {remaining:0.0}초" : $"소생 보호 {remaining:0.0}초";

        /// <summary>
        /// Being downed replaces the whole line with the unavailable message. Otherwise the dash
        /// status comes first, with an active dash taking priority over a buffered one, then the
        /// skill cooldown. A second line shows revive protection or, failing that, the shield
        /// timer.
        /// </summary>
        internal static string Abilities(string skill, float dash, float cooldown, bool downed, bool protectedRevive,
                                         float guard, bool shielded, float shield, bool bonus, HeroRoleId role, bool dashing = false,
                                         bool dashBuffered = false)
        {
            if (downed) return "대시 · " + skill + " 사용 불가 — 동료의 소생을 기다리세요";
            string dashStatus = dashing ? "대시 이동 중 · 방향 고정" : "대시 " + Cooldown(dash);
            if (!dashing && dashBuffered) dashStatus = "대시 입력 예약";
            string text = dashStatus + "  ·  " + skill + " " + Cooldown(cooldown);
            if (protectedRevive) text += "\n" + Protection(guard);
            else if (shielded) text += $"\n방어막 {shield:0.0}초";
            // Lumi never gets a perfect-dodge readiness suffix here. Bram gets the steel-guard
            // text, and any other role gets the rune-empower text.
            if (bonus && role != HeroRoleId.Lumi) text += role == HeroRoleId.Bram ? " · 완벽 회피: 강철 방어 준비" : " · 완벽 회피: 룬 강화 준비";
            return text;
        }
    }
}
