/*
 * Reads smoke-test switches from the process command line and inspects live scene objects to
 * decide whether a host-migration or boss-rune scenario reached its expected state. Flag helpers
 * rescan Environment.GetCommandLineArgs on every call, so nothing is cached. Value options are
 * read as "-name=value" prefixes, with fallbacks when they are absent or unparseable. Check
 * helpers query Unity scene objects and compare restored or replicated values with the class's
 * MigrationBoss expected values within fixed tolerances. One coroutine moves the local player
 * into, out of and back into a boss sweep safe spot, waiting on static marker and HUD state
 * between moves.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Bririno.Ascent
{
    public partial class NetworkSessionLauncher : MonoBehaviour
    {
        private static string SmokeClientAddress()
        {
            foreach (string argument in Environment.GetCommandLineArgs())
                if (argument != null && argument.StartsWith("-ascentNetworkAddress=", StringComparison.Ordinal))
                    return argument.Substring("-ascentNetworkAddress=".Length);
            return "127.0.0.1:7777";
        }
        /// <summary>
        /// Each flag helper is true only when its token appears as a whole argument, because
        /// Array.IndexOf compares for equality; "-ascentMigrationLateResultSmoke=1" would not
        /// count.
        /// </summary>
        private static bool MigrationResultRematchSmoke() =>
            Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentMigrationResultRematchSmoke") >= 0;
        private static bool MigrationLateResultSmoke() =>
            Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentMigrationLateResultSmoke") >= 0;
        private static bool MigrationUnexpectedHostLossSmoke() =>
            Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentUnexpectedHostLossSmoke") >= 0;
        private static bool MigrationExternalHostKillSmoke() =>
            Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentExternalHostKillSmoke") >= 0;
        private static bool MigrationAckRetrySmoke() =>
            Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentMigrationDropAckOnce") >= 0;
        private static bool MigrationRosterDepartureSmoke() =>
            Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentMigrationRosterDepartureSmoke") >= 0;
        private static bool MigrationRosterReplacementSmoke() =>
            Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentMigrationRosterReplacementSmoke") >= 0;
        private static bool MigrationReplacementFollowerSmoke() =>
            Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentNetworkMigrationReplacementSmoke") >= 0;
        private static bool MigrationStaleRosterAckSmoke() =>
            Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentMigrationSendStaleRosterAckOnce") >= 0;
        private static bool MigrationBleedoutSmoke() =>
            Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentMigrationBleedoutSmoke") >= 0;
        private static bool MigrationPartyDefeatSmoke() =>
            Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentMigrationPartyDefeatSmoke") >= 0;
        private static bool MigrationPartyBoonSmoke() =>
            Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentMigrationPartyBoonSmoke") >= 0;
        private static bool MigrationBossRuneSmoke() =>
            Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentMigrationBossRuneSmoke") >= 0;
        private static bool MigrationRegularRestartSmoke() =>
            Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentMigrationRegularRestartSmoke") >= 0;
        /// <summary>
        /// Builds an order-independent fingerprint of regular enemies on one side. Tokens come from
        /// spawned agents whose IsServer equals server, skipping bosses and room specialists. They
        /// are sorted and joined with "|", so tokens "b" and "a" give "a|b" with count 2, however
        /// the scene search ordered them.
        /// </summary>
        private static string DevelopmentRegularEnemyConfigurationSignature(
            bool server,
            out int count)
        {
            var tokens = new List<string>();
            foreach (NetworkEnemyAgent candidate in UnityEngine.Object.FindObjectsByType<NetworkEnemyAgent>(
                FindObjectsSortMode.None))
            {
                // Unity's overloaded null check also skips objects that were destroyed during the
                // search. The side filter keeps server and client copies of the same enemy from
                // both landing in one signature.
                if (candidate == null || !candidate.IsSpawned || candidate.IsServer != server) continue;
                EnemyAgent agent = candidate.GetComponent<EnemyAgent>();
                // Candidates without an EnemyAgent component are skipped as well.
                if (agent == null || agent.IsBoss || agent.IsRoomSpecialist) continue;
                tokens.Add(candidate.DevelopmentInitialConfigurationToken);
            }
            // FindObjectsSortMode.None promises no order, so the ordinal sort is what makes equal
            // enemy sets produce equal strings.
            tokens.Sort(StringComparer.Ordinal);
            count = tokens.Count;
            return string.Join("|", tokens);
        }
        /// <summary>
        /// Counts EnemyAgent components whose GameObject is active in the hierarchy, so an agent
        /// under an inactive parent does not count.
        /// </summary>
        private static int DevelopmentActiveEnemyAgentCount()
        {
            int result = 0;
            foreach (EnemyAgent agent in UnityEngine.Object.FindObjectsByType<EnemyAgent>(FindObjectsSortMode.None))
                if (agent != null && agent.gameObject.activeInHierarchy) result += 1;
            return result;
        }
        /// <summary>
        /// Counts only parentless transforms whose name begins with the case-sensitive prefix, so
        /// each named seal root counts once even if it has matching children.
        /// </summary>
        private static int DevelopmentActiveSealRootCount()
        {
            int result = 0;
            foreach (UnityEngine.Transform obj in UnityEngine.Object.FindObjectsByType<UnityEngine.Transform>(
                FindObjectsSortMode.None))
                if (obj != null && obj.parent == null &&
                    obj.name.StartsWith("Rift Seal Node ", StringComparison.Ordinal))
                    result += 1;
            return result;
        }
        /// <summary>
        /// A candidate must be spawned, on the requested side and a boss, and must have a restore
        /// sequence above zero; a sequence of zero or less fails.
        /// </summary>
        private static bool MigrationBossRestoreCandidate(
            NetworkEnemyAgent candidate,
            bool server)
        {
            return candidate != null && candidate.IsSpawned && candidate.IsServer == server &&
                candidate.IsBossEnemy && candidate.RestoredBossMigrationSequence > 0;
        }
        /// <summary>
        /// Checks that the two restored boss timers agree with each other. Each must lie between 0
        /// and its full duration plus 0.05. The residual hazard must then equal its full duration
        /// minus the time the weak point has already run, within 0.08. With illustrative durations
        /// of 4 and 6, a weak point of 3 means 1 second elapsed and an expected residual of 5: 5.05
        /// passes, 5.1 fails.
        /// </summary>
        private static bool MigrationBossTimedStateMatches(NetworkEnemyAgent candidate)
        {
            if (candidate == null) return false;
            float weakPoint = candidate.RestoredBossMigrationWeakPoint;
            float residual = candidate.RestoredBossMigrationResidualHazard;
            if (weakPoint < 0f || weakPoint > MigrationBossWeakPointSeconds + 0.05f ||
                residual < 0f || residual > MigrationBossResidualHazardSeconds + 0.05f) return false;
            // The outer Max keeps elapsed from going negative when the weak point sits slightly
            // above its full duration, which the 0.05 slack allows. The inner Max keeps the
            // expected residual at zero or above.
            float elapsed = Mathf.Max(
                0f,
                MigrationBossWeakPointSeconds - weakPoint);
            return Mathf.Abs(
                residual -
                Mathf.Max(0f, MigrationBossResidualHazardSeconds - elapsed)) < 0.08f;
        }
        /// <summary>
        /// Requires the restored boss to reproduce one exact mid-combat snapshot: timers, queued
        /// BossPulse follow-up, volley sequence, pending retaliation, rune-adapt reason and
        /// recovery pacing. With the roster-replacement flag the expected current action is None;
        /// otherwise it is BossFissure. Active pacing is demanded only of the server copy.
        /// </summary>
        private static bool MigrationBossCombatStateMatches(
            NetworkEnemyAgent candidate,
            bool server)
        {
            bool lateJoin = MigrationRosterReplacementSmoke();
            if (!MigrationBossRestoreCandidate(candidate, server) ||
                candidate.RestoredBossMigrationAction !=
                    (lateJoin
                        ? NetworkEnemyAction.None
                        : NetworkEnemyAction.BossFissure) ||
                !MigrationBossTimedStateMatches(candidate) ||
                candidate.RestoredBossMigrationQueuedFollowUp !=
                    NetworkEnemyAction.BossPulse ||
                candidate.RestoredBossMigrationQueuedFollowUpVolleySequence !=
                    MigrationBossQueuedFollowUpVolleySequence ||
                !candidate.RestoredBossMigrationRetaliationPending ||
                candidate.LastBossRuneAdaptVolleySequence !=
                    MigrationBossQueuedFollowUpVolleySequence ||
                candidate.LastBossRuneAdaptReason !=
                    BossRuneAdaptReason.Hit ||
                candidate.LastBossRuneAdaptFollowUp !=
                    NetworkEnemyAction.BossPulse ||
                candidate.LastBossRecoveryPacingSequence <= 0 ||
                !candidate.LastBossRecoveryQueuedFollowUpPreserved ||
                (server && !candidate.LastBossRecoveryPacingActive))
                return false;
            BossRuneVolleyPlan storedPlan =
                candidate.RestoredBossMigrationFissurePlan;
            // With the roster-replacement flag the stored fissure plan must be empty. Otherwise it
            // needs at least one target and exactly four directions.
            if (lateJoin
                    ? storedPlan.TargetCount != 0 || storedPlan.DirectionCount != 0
                    : storedPlan.TargetCount <= 0 || storedPlan.DirectionCount != 4)
                return false;
            for (
                int targetIndex = 0;
                targetIndex < storedPlan.TargetCount;
                targetIndex++)
            {
                // Any blank target id, or the literal "migration-host", fails the whole check.
                if (string.IsNullOrWhiteSpace(
                        storedPlan.GetTargetUserId(targetIndex)) ||
                    storedPlan.GetTargetUserId(targetIndex) == "migration-host") return false;
            }
            // Restored health and poise must each be within 0.015 of the expected fractions, and
            // the restored phase must be exactly 3.
            bool matches =
                Mathf.Abs(
                    candidate.RestoredBossMigrationHealth -
                    MigrationBossHealthFraction) < 0.015f &&
                Mathf.Abs(
                    candidate.RestoredBossMigrationPoise -
                    MigrationBossPoiseFraction) < 0.015f &&
                candidate.RestoredBossMigrationPhase == 3;
            // Clients stop at the restored values. The server must also publish matching
            // replicated health, poise and phase, so a restore that never reached the replicated
            // fields still fails.
            if (!matches || !server) return matches;
            return Mathf.Abs(
                    candidate.ReplicatedHealthFraction - MigrationBossHealthFraction) <
                    0.015f &&
                Mathf.Abs(
                    candidate.ReplicatedPoiseFraction - MigrationBossPoiseFraction) <
                    0.015f &&
                candidate.ReplicatedBossPhase == 3;
        }
        private static bool HostTransferRetrySmoke() =>
            Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentHostTransferRetrySmoke") >= 0;
        /// <summary>
        /// Either of two flag spellings enables the host role.
        /// </summary>
        private static bool MigrationHostSmoke() =>
            Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentNetworkMigrationTrioHostSmoke") >= 0 ||
            Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentNetworkMigrationHostSmoke") >= 0;
        private static bool BossRuneAdaptSequenceOnlySmoke() =>
            Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentBossRuneAdaptSequenceOnly") >= 0;
        private static bool NoxAtomicRiftMarkOnlySmoke() =>
            Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentNoxAtomicRiftMarkOnly") >= 0;
        private static bool RuneLifecycleOnlySmoke() =>
            Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentRuneLifecycleOnly") >= 0;
        /// <summary>
        /// Takes the first argument with the role prefix whose value parses case-insensitively as a
        /// HeroRoleId, so "=nox" selects Nox. Unparseable values are passed over and later
        /// arguments are still tried; with none, the role is Bram.
        /// </summary>
        private static HeroRoleId MigrationPartyBoonCombatRole()
        {
            foreach (string argument in Environment.GetCommandLineArgs())
                if (argument != null &&
                    argument.StartsWith(
                        "-ascentMigrationBoonCombatRole=",
                        StringComparison.Ordinal) &&
                    Enum.TryParse(
                        argument.Substring("-ascentMigrationBoonCombatRole=".Length),
                        true,
                        out HeroRoleId role))
                    return role;
            return HeroRoleId.Bram;
        }
        /// <summary>
        /// Lumi maps to Basic and Nox to SkillProjectile; every other role, including the Bram
        /// default, maps to Secondary.
        /// </summary>
        private static NetworkDamageKind MigrationPartyBoonCombatDamageKind(
            HeroRoleId role) =>
            role == HeroRoleId.Lumi
                ? NetworkDamageKind.Basic
                : role == HeroRoleId.Nox
                    ? NetworkDamageKind.SkillProjectile
                    : NetworkDamageKind.Secondary;
        /// <summary>
        /// True only when the build encodes exactly three stacks of each of the three blessings;
        /// two or four stacks of any one fails.
        /// </summary>
        private static bool HasTripleSpecialistPartyBoons(uint build) =>
            NetworkHeroBuildCodec.GetStacks(build, BlessingId.VitalWeave) == 3 &&
            NetworkHeroBuildCodec.GetStacks(build, BlessingId.RiftEdge) == 3 &&
            NetworkHeroBuildCodec.GetStacks(build, BlessingId.Windstep) == 3;
        /// <summary>
        /// Recomputes the expected stats independently of NetworkCombatRules. Damage is base ×
        /// 1.20³ × 0.55, so a base of 10 gives 10 × 1.728 × 0.55 = 9.504. Dash cooldown is cooldown
        /// × 0.92³, so 2 s gives about 1.5574. Both must agree within 0.001, and damage is always
        /// checked as Secondary with a final argument of 0, whatever the role.
        /// </summary>
        private static bool SpecialistPartyBoonCombatValuesMatch(
            HeroRoleId roleId,
            uint build)
        {
            HeroRoleDefinition role = HeroRoleCatalog.Get(roleId);
            float expectedDamage =
                role.BaseDamage *
                Mathf.Pow(1.20f, 3f) *
                0.55f;
            float expectedDash =
                role.DashCooldown *
                Mathf.Pow(0.92f, 3f);
            return Mathf.Abs(
                NetworkCombatRules.Damage(
                    roleId,
                    build,
                    NetworkDamageKind.Secondary,
                    0) -
                expectedDamage) < 0.001f &&
                Mathf.Abs(
                    NetworkCombatRules.DashCooldown(roleId, build) -
                    expectedDash) < 0.001f;
        }
        /// <summary>
        /// Places each role 4 units from the center at its own yaw: Lumi −1°, Bram 89°, others
        /// 179°. Euler yaw rotates forward (+z) toward +x, so 89° gives an offset of about (3.9994,
        /// 0, 0.0698). The result's y is forced to 0.
        /// </summary>
        private static Vector3 PersonalSweepRouteSmokePosition(
            Vector3 center,
            HeroRoleId role)
        {
            float yaw = role == HeroRoleId.Lumi
                ? -1f
                : role == HeroRoleId.Bram
                    ? 89f
                    : 179f;
            Vector3 offset =
                Quaternion.Euler(0f, yaw, 0f) * Vector3.forward * 4f;
            return new Vector3(center.x + offset.x, 0f, center.z + offset.z);
        }
        /// <summary>
        /// Distance on the XZ plane only, so height differences are ignored.
        /// </summary>
        private static float PlanarDistance(Vector3 first, Vector3 second) =>
            Vector2.Distance(
                new Vector2(first.x, first.z),
                new Vector2(second.x, second.z));
        /// <summary>
        /// Runs a move-in, step-out, return sequence against the sweep safe marker. It waits up to
        /// 45 s for a fresh marker, teleports onto it and waits for arrival confirmation. It then
        /// steps 1.5 units sideways, expects confirmation to clear and the safety-lost HUD to
        /// appear, and finally steps back. Any stage whose condition is not met ends the coroutine
        /// silently, and the final wait is not checked.
        /// </summary>
        private System.Collections.IEnumerator
            DevelopmentMoveLocalPlayerIntoSweepSafety(AscentGame game)
        {
            // Snapshotting the presentation count means a marker shown before this coroutine
            // started does not satisfy the first wait.
            int presentationsBefore = BossPrismSweepSafeMarker.Presentations;
            // realtimeSinceStartup ignores Time.timeScale, so these deadlines still expire if game
            // time is slowed or paused.
            float deadline = UnityEngine.Time.realtimeSinceStartup + 45f;
            while (UnityEngine.Time.realtimeSinceStartup < deadline &&
                (BossPrismSweepSafeMarker.Presentations <= presentationsBefore ||
                    BossPrismSweepSafeMarker.ActiveCount == 0))
                yield return null;
            if (game?.Player == null || BossPrismSweepSafeMarker.ActiveCount == 0) yield break;
            Vector3 safePosition = BossPrismSweepSafeMarker.LastPresentedSafePosition;
            Vector3 radialDirection =
                safePosition - BossPrismSweepSafeMarker.LastPresentedPrismCenter;
            radialDirection.y = 0f;
            // Cross(up, radial) is horizontal and perpendicular to the line from the prism center.
            // The step therefore slides off the spot tangentially instead of toward or away from
            // the center. When the safe spot sits almost on the center, the vector is near zero
            // and Vector3.right is used instead.
            Vector3 departureDirection = Vector3.Cross(
                Vector3.up,
                radialDirection);
            if (departureDirection.sqrMagnitude < 0.01f)
                departureDirection = Vector3.right;
            float playerHeight = game.Player.transform.position.y;
            // Keeping the player's current height makes the teleport purely planar.
            safePosition.y = playerHeight;
            game.Player.transform.position = safePosition;
            float arrivalDeadline =
                UnityEngine.Time.realtimeSinceStartup + 0.75f;
            while (UnityEngine.Time.realtimeSinceStartup < arrivalDeadline &&
                !BossPrismSweepSafeMarker.LastArrivalConfirmed)
                yield return null;
            if (!BossPrismSweepSafeMarker.LastArrivalConfirmed ||
                BossPrismSweepSafeMarker.ActiveCount == 0)
                yield break;
            game.Player.transform.position =
                safePosition + departureDirection.normalized * 1.5f;
            float departureDeadline =
                UnityEngine.Time.realtimeSinceStartup + 0.75f;
            while (UnityEngine.Time.realtimeSinceStartup < departureDeadline &&
                BossPrismSweepSafeMarker.LastArrivalConfirmed)
                yield return null;
            // If no world UI exists, the HUD wait is skipped and the following check ends the
            // coroutine.
            AscentWorldUi worldUi = UnityEngine.Object.FindFirstObjectByType<AscentWorldUi>();
            float hudDeadline = UnityEngine.Time.realtimeSinceStartup + 0.4f;
            while (UnityEngine.Time.realtimeSinceStartup < hudDeadline &&
                worldUi != null && !worldUi.BossPrismSweepSafetyLostHudActive)
                yield return null;
            if (BossPrismSweepSafeMarker.LastArrivalConfirmed ||
                BossPrismSweepSafeMarker.ActiveCount == 0 ||
                worldUi == null || !worldUi.BossPrismSweepSafetyLostHudActive)
                yield break;
            // Returning to the same spot should restore arrival confirmation and clear the
            // safety-lost HUD; the loop waits up to 0.75 s for both.
            game.Player.transform.position = safePosition;
            float returnDeadline = UnityEngine.Time.realtimeSinceStartup + 0.75f;
            while (UnityEngine.Time.realtimeSinceStartup < returnDeadline &&
                (!BossPrismSweepSafeMarker.LastArrivalConfirmed ||
                    worldUi.BossPrismSweepSafetyLostHudActive))
                yield return null;
        }
        private static bool BossRuneHandoffReorderOnlySmoke() =>
            Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentBossRuneHandoffReorderOnly") >= 0;
        private static bool BramRuneInterceptOnlySmoke() =>
            Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentBramRuneInterceptOnly") >= 0;
        /// <summary>
        /// Reads the delay from the first argument with the prefix whose value parses as an int;
        /// negative values clamp to 0. So "=120" gives 120, "=-50" gives 0, and a missing or
        /// unparseable value leaves the default of 0.
        /// </summary>
        private static int SmokeActionDelayMilliseconds()
        {
            foreach (string argument in Environment.GetCommandLineArgs())
                if (argument != null && argument.StartsWith("-ascentNetworkActionDelayMs=", StringComparison.Ordinal) &&
                    int.TryParse(argument.Substring("-ascentNetworkActionDelayMs=".Length), out int value))
                    return Mathf.Max(0, value);
            return 0;
        }
        /// <summary>
        /// Finds the first client-side boss copy showing two target lanes and two pressure lanes.
        /// It then requires the scene-wide static telegraph, indicator and HUD guidance counts to
        /// match exactly: 2 for each kind and 4 for lane guidance. Any extra or missing indicator
        /// anywhere in the scene makes it false, as does a missing world UI.
        /// </summary>
        private bool ObserveRemoteBossRunePresentation()
        {
            NetworkEnemyAgent remoteBoss = null;
            foreach (NetworkEnemyAgent candidate in UnityEngine.Object.FindObjectsByType<
                NetworkEnemyAgent>(FindObjectsSortMode.None))
                if (candidate != null && !candidate.IsServer && candidate.IsBossEnemy &&
                    candidate.RemoteBossRuneTargetLaneCount == 2 &&
                    candidate.RemoteBossRunePressureLaneCount == 2)
                {
                    remoteBoss = candidate;
                    break;
                }
            AscentWorldUi worldUi = UnityEngine.Object.FindFirstObjectByType<AscentWorldUi>();
            return remoteBoss != null &&
                EnemyAttackTelegraph.ActiveBossRuneTargetLaneCount == 2 &&
                EnemyAttackTelegraph.ActiveBossRunePressureLaneCount == 2 &&
                BossSafeLaneIndicator.ActiveCount == 2 &&
                BossFissureTargetIndicator.ActiveCount == 2 &&
                worldUi != null && worldUi.BossRuneLaneGuidanceActiveCount == 4 &&
                worldUi.BossRuneTargetGuidanceActiveCount == 2 &&
                worldUi.BossRunePressureGuidanceActiveCount == 2;
        }
    }
}
