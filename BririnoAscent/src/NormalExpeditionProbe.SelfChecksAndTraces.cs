/*
 * Supports a scripted expedition run in a MonoBehaviour: it restores random and frame-pacing
 * settings, runs synthetic self-checks of argument parsing, offer ranking, frame accumulation and
 * companion origin-pair rules, steers the player, and logs and screenshots the run. Combat tracing
 * builds per-wave FrameTrace accumulators in traceFrames and per-role downed flags in traceDowned,
 * and ReportTrace later summarises the accumulators. Capture and CaptureOriginPair share the
 * finished flag with Finish, so once a capture fails the run, later captures and their logs are
 * skipped. RestoreControls uses controlsApplied and the saved originals, so a repeated call does
 * nothing.
 */
using System;
using System.IO;
using UnityEngine;

namespace Bririno.Ascent
{
    public sealed partial class NormalExpeditionProbe : MonoBehaviour
    {
        /// <summary>
        /// The flag is cleared before anything is restored, so a second call returns true without
        /// touching Unity settings. Only the pieces whose option was set are put back, and the
        /// result is re-read from live Unity values, so true means Unity now reports the saved
        /// originals.
        /// </summary>
        private bool RestoreControls()
        {
            if (!controlsApplied) return true;
            controlsApplied = false;
            if (combatSeed.HasValue) UnityEngine.Random.state = originalRandomState;
            if (pacingFps.HasValue)
            {
                Application.targetFrameRate = originalTargetFps;
                QualitySettings.vSyncCount = originalVsync;
            }

            // Each half passes on its own when its option was never given, so a run with neither a
            // seed nor an fps reports true.
            var restored = (!combatSeed.HasValue ||
                UnityEngine.Random.state.Equals(originalRandomState)) &&
                (!pacingFps.HasValue ||
                (Application.targetFrameRate == originalTargetFps &&
                QualitySettings.vSyncCount == originalVsync));
            Debug.Log("[PacingReplayControl] restored=" + restored +
                " randomRestored=" +
                (!combatSeed.HasValue ||
                UnityEngine.Random.state.Equals(originalRandomState)) +
                " targetFps=" + Application.targetFrameRate +
                " vsync=" + QualitySettings.vSyncCount);
            return restored;
        }

        /// <summary>
        /// Feeds ReadControls synthetic argument arrays and returns false at the first surprise,
        /// logging only on full success. There are 9 round-trips, 3 accepted partial sets, 12
        /// rejected single arguments and 4 rejected sets, so a passing run logs count 28.
        /// </summary>
        private static bool ControlChecks()
        {
            var count = 0;
            // The seeds cover zero and int.MaxValue. Each seed is paired with every fps, and both
            // values must come back unchanged.
            foreach (var seed in new[] { 0, 740002, int.MaxValue })
            {
                foreach (var fps in new[] { 30, 60, 120 })
                {
                    if (!ReadControls(
                        new[]
                        {
                            "-ascentPacingReplay",
                            "-ascentCombatSeed=" + seed,
                            "-ascentPacingFps=" + fps
                        },
                        out var actualSeed, out var actualFps) ||
                        actualSeed != seed || actualFps != fps)
                        return false;
                    count++;
                }
            }

            // With either option missing, or no arguments at all, parsing must still succeed. The
            // out values are not checked here.
            foreach (var arguments in new[] {
                Array.Empty<string>(),
                new[] { "-ascentPacingReplay", "-ascentCombatSeed=0" },
                new[] { "-ascentPacingReplay", "-ascentPacingFps=60" }
            })
            {
                if (!ReadControls(arguments, out _, out _)) return false;
                count++;
            }

            // Each of these must fail even with the replay flag present: a missing "=", a negative
            // value, a value past int range, letters, a leading zero, a plus sign or a space. For
            // fps, 59 and 0 fail while 30, 60 and 120 pass above, so fps is not just any positive
            // number.
            foreach (var argument in new[] {
                "-ascentCombatSeed", "-ascentCombatSeed=-1", "-ascentCombatSeed=2147483648",
                "-ascentCombatSeed=abc", "-ascentCombatSeed=01", "-ascentCombatSeed=+1",
                "-ascentCombatSeed= 1", "-ascentPacingFps", "-ascentPacingFps=59",
                "-ascentPacingFps=0", "-ascentPacingFps=060", "-ascentPacingFps=60.0" })
            {
                if (ReadControls(new[] { "-ascentPacingReplay", argument },
                    out _, out _)) return false;
                count++;
            }
            // A seed or fps without -ascentPacingReplay is rejected. So is a repeated option, even
            // with the flag.
            foreach (var arguments in new[] {
                new[] { "-ascentCombatSeed=1" }, new[] { "-ascentPacingFps=60" },
                new[] { "-ascentPacingReplay", "-ascentCombatSeed=1", "-ascentCombatSeed=2" },
                new[] { "-ascentPacingReplay", "-ascentPacingFps=30", "-ascentPacingFps=60" }
            })
            {
                if (ReadControls(arguments, out _, out _)) return false;
                count++;
            }
            Debug.Log("[PacingReplayControl] configurationChecks=" + count +
                " passed=True syntheticChecks=True");
            return true;
        }

        /// <summary>
        /// Runs synthetic checks over ReadConfiguration and SelectOffer and logs the total only
        /// when every one passes. The total is two per HeroRoleId value, plus 1 for the defaults, 6
        /// for rejected arguments and 2 for rejected build sets, then per policy one per catalog
        /// blessing plus one per adjacent priority pair.
        /// </summary>
        private static bool ConfigurationChecks()
        {
            var count = 0;
            foreach (HeroRoleId expectedRole in Enum.GetValues(typeof(HeroRoleId)))
            {
                foreach (var expectedPolicy in new[] { BuildPolicy.Offense, BuildPolicy.Survival })
                {
                    if (!ReadConfiguration(
                        new[]
                        {
                            "-ascentPacingReplay",
                            "-ascentPacingRole=" + expectedRole,
                            "-ascentPacingBuild=" + expectedPolicy
                        },
                        out var role, out var policy) ||
                        role != expectedRole || policy != expectedPolicy)
                        return false;
                    count++;
                }
            }
            // With no arguments the defaults must be Lumi and the legacy build.
            if (!ReadConfiguration(Array.Empty<string>(), out var defaultRole,
                out var defaultPolicy) || defaultRole != HeroRoleId.Lumi ||
                defaultPolicy != BuildPolicy.Legacy) return false;
            count++;
            // An explicit "-ascentPacingRole=Bram" without a build is rejected, since the legacy
            // build is tied to Lumi, as are numeric enum values and unknown names. Enum values are
            // accepted by name only.
            foreach (var argument in new[] {
                "-ascentPacingRole=Bram", "-ascentPacingRole=Unknown", "-ascentPacingRole=0",
                "-ascentPacingRole", "-ascentPacingBuild=Unknown", "-ascentPacingBuild=1" })
            {
                if (ReadConfiguration(new[] { "-ascentPacingReplay", argument },
                    out _, out _)) return false;
                count++;
            }
            // A build option without the replay flag fails, and so does a repeated build option.
            if (ReadConfiguration(new[] { "-ascentPacingBuild=Offense" },
                out _, out _) ||
                ReadConfiguration(new[] {
                    "-ascentPacingReplay", "-ascentPacingBuild=Offense",
                    "-ascentPacingBuild=Survival" }, out _, out _)) return false;
            count += 2;
            // Checking that the lengths match and that every catalog id appears exactly once
            // proves each priority array is a permutation of the catalog. SelectOffer must return
            // -1 for an empty offer and 0 for a single blessing.
            foreach (var policy in new[] { BuildPolicy.Offense,
                BuildPolicy.Survival })
            {
                var priority = policy == BuildPolicy.Survival
                    ? SurvivalPriority : OffensePriority;
                if (priority.Length != BlessingCatalog.All.Count ||
                    SelectOffer(Array.Empty<BlessingDefinition>(), policy) != -1)
                    return false;
                foreach (var blessing in BlessingCatalog.All)
                {
                    if (System.Array.FindAll(priority,
                        candidate => candidate == blessing.Id).Length != 1 ||
                        SelectOffer(new[] { blessing }, policy) != 0)
                        return false;
                    count++;
                }
                // Each adjacent priority pair is offered in reverse order, with the lower-ranked
                // one first. The expected index 1 means the blessing earlier in the priority array
                // wins: for priority [A, B, ...], the offer [B, A] yields 1.
                for (var index = 0; index < priority.Length - 1; index++)
                {
                    if (SelectOffer(new[] {
                        BlessingCatalog.Get(priority[index + 1]),
                        BlessingCatalog.Get(priority[index])
                    }, policy) != 1) return false;
                    count++;
                }
            }
            Debug.Log("[PacingReplay] configurationChecks=" + count +
                " passed=True syntheticChecks=True");
            return true;
        }
        /// <summary>
        /// Moves the player toward the play objective if the controller reports one, stopping
        /// within 0.7. Otherwise it moves toward the nearest living enemy, stopping within max(0.7,
        /// 0.65 × attack range): a range of 2 gives 1.3, and a range of 0.8 gives 0.52, which is
        /// raised to 0.7. With no living enemy the player is stopped.
        /// </summary>
        private void DriveCombat(EncounterObjectiveController objective)
        {
            var player = game.Player;
            float desiredRange;
            Vector3 target;
            if (!objective.DevelopmentTryGetPlayObjectivePosition(out target))
            {
                EnemyAgent nearest = null;
                var bestDistance = float.MaxValue;
                foreach (var enemy in game.Enemies)
                {
                    if (enemy == null || enemy.IsDying) continue;
                    // Squared distance keeps the same ordering as true distance without a square
                    // root.
                    var distance =
                        (enemy.transform.position - player.transform.position)
                        .sqrMagnitude;
                    // Because of ">=", an enemy at exactly the best distance so far does not
                    // replace it, so the first one found wins ties.
                    if (distance >= bestDistance) continue;
                    nearest = enemy;
                    bestDistance = distance;
                }
                if (nearest == null)
                {
                    player.SetVirtualMove(Vector2.zero);
                    return;
                }
                target = nearest.transform.position;
                desiredRange = Mathf.Max(0.7f, player.EffectiveAttackRange * 0.65f);
            }
            else desiredRange = 0.7f;
            var direction = target - player.transform.position;
            // Flattening y keeps height differences out of the range test and out of the
            // direction. The x and z parts then become the 2D move vector.
            direction.y = 0f;
            player.SetVirtualMove(direction.magnitude > desiredRange
                ? new Vector2(direction.x, direction.z).normalized
                : Vector2.zero);
        }

        /// <summary>
        /// Records per-frame unscaled delta time only during unpaused combat, into a lazily created
        /// accumulator for the current wave. Wave 0 and waves at or past the array length are
        /// ignored.
        /// </summary>
        private void TraceCombat(string phase)
        {
            if (phase != "combat" || game.IsPaused) return;
            var wave = game.Wave;
            if (wave <= 0 || wave >= traceFrames.Length) return;
            var frame = traceFrames[wave] ?? (traceFrames[wave] = new FrameTrace());
            frame.Add(Time.unscaledDeltaTime);
            var player = game.Player;
            // A changed LastSurvivalSequence is logged only once traceSurvivalSequence is
            // non-negative. Before that the new value is just stored. The skipped field counts the
            // sequence numbers jumped: going from 4 to 7 logs skipped=2.
            if (player != null && player.LastSurvivalSequence != traceSurvivalSequence)
            {
                if (traceSurvivalSequence >= 0)
                    Debug.Log("[ExpeditionTrace] survival wave=" + wave +
                        " runSeconds=" + game.RunSeconds.ToString("F2") +
                        " outcome=" + player.LastSurvivalOutcome +
                        " action=" + player.LastSurvivalAction +
                        " damage=" + player.LastSurvivalDamage.ToString("F2") +
                        " hp=" + player.Health.ToString("F2") +
                        " skipped=" + (player.LastSurvivalSequence -
                            traceSurvivalSequence - 1));
                traceSurvivalSequence = player.LastSurvivalSequence;
            }
            // Downed flags are kept per role id, and role ids outside traceDowned are ignored. Any
            // flip forces an immediate party trace.
            var changed = false;
            foreach (var companion in game.Companions)
            {
                if (companion == null || companion.Role == null) continue;
                var role = (int)companion.Role.Id;
                var downed = companion.IsDowned ? 1 : 0;
                if (role < 0 || role >= traceDowned.Length ||
                    traceDowned[role] == downed) continue;
                traceDowned[role] = downed;
                changed = true;
            }
            // Without a downed change, party samples come at most once per 5 seconds of real time
            // since startup, which is independent of game time scale.
            if (!changed && Time.realtimeSinceStartup < nextTraceSample) return;
            nextTraceSample = Time.realtimeSinceStartup + 5f;
            TraceParty(changed ? "downed-state-change" : "combat-sample");
        }

        /// <summary>
        /// Logs one line for the player and one line per companion with a role, all tagged with the
        /// given stage. The rescue fields are shown as completed/started pairs.
        /// </summary>
        private void TraceParty(string stage)
        {
            Debug.Log("[ExpeditionTrace] party stage=" + stage +
                " wave=" + game.Wave + " frame=" + Time.frameCount +
                " runSeconds=" + game.RunSeconds.ToString("F3") +
                " playerHp=" + game.Player.Health.ToString("F2") +
                " playerDowned=" + game.Player.IsDowned +
                " position=" + game.Player.transform.position.ToString("F3") +
                " enemies=" + game.Enemies.Count);
            foreach (var companion in game.Companions)
            {
                if (companion == null || companion.Role == null) continue;
                Debug.Log("[ExpeditionTrace] companion stage=" + stage +
                    " wave=" + game.Wave +
                    " runSeconds=" + game.RunSeconds.ToString("F3") +
                    " role=" + companion.Role.Id +
                    " hp=" + companion.Health.ToString("F2") +
                    " downed=" + companion.IsDowned +
                    " position=" + companion.transform.position.ToString("F3") +
                    " revive=" + companion.ReviveProgress.ToString("F3") +
                    " rescuing=" + companion.IsRescuingCompanion +
                    " companionRescues=" + companion.CompanionRescuesCompleted +
                    "/" + companion.CompanionRescuesStarted +
                    " interruptions=" + companion.CompanionRescueInterruptions +
                    " playerRescues=" + companion.PlayerRescuesCompleted +
                    "/" + companion.PlayerRescuesStarted);
            }
        }

        /// <summary>
        /// Logs a final party snapshot, then frame statistics for each wave from 1 upward that has
        /// frames. Skipping empty accumulators avoids dividing by zero. For example, 3 frames
        /// totalling 0.2433 s log meanMs=81.100.
        /// </summary>
        private void ReportTrace()
        {
            TraceParty("terminal");
            for (var wave = 1; wave < traceFrames.Length; wave++)
            {
                var accumulator = traceFrames[wave];
                if (accumulator == null || accumulator.Frames == 0) continue;
                Debug.Log("[ExpeditionTrace] frames wave=" + wave +
                    " count=" + accumulator.Frames +
                    " meanMs=" + (accumulator.UnscaledSeconds * 1000f /
                        accumulator.Frames).ToString("F3") +
                    " maxMs=" + (accumulator.MaxUnscaledDelta * 1000f)
                        .ToString("F3") + " over33ms=" +
                    accumulator.Over33ms + " over100ms=" +
                    accumulator.Over100ms +
                    " includesCaptureAndLogOverhead=True" +
                    " cpuGpuAttribution=False");
            }
        }

        /// <summary>
        /// A new FrameTrace must start at zero. After deltas of 1/30 s, 0.1 s and 0.11 s it must
        /// hold 3 frames, their sum and a maximum of 0.11. The expected counts of 2 and 1 require
        /// that a delta of exactly 1/30 s is not counted as over 33 ms, and that one of exactly 0.1
        /// s is not counted as over 100 ms.
        /// </summary>
        private static bool TraceChecks()
        {
            var empty = new FrameTrace();
            if (empty.Frames != 0 || empty.UnscaledSeconds != 0f) return false;
            empty.Add(1f / 30f);
            empty.Add(0.1f);
            empty.Add(0.11f);
            var total = 1f / 30f + 0.1f + 0.11f;
            if (empty.Frames != 3 ||
                Mathf.Abs(empty.UnscaledSeconds - total) > 0.00001f ||
                Mathf.Abs(empty.MaxUnscaledDelta - 0.11f) > 0.00001f ||
                empty.Over33ms != 2 || empty.Over100ms != 1) return false;
            Debug.Log("[ExpeditionTrace] accumulatorChecks=4 passed=True " +
                "syntheticChecks=True");
            return true;
        }

        /// <summary>
        /// Valid only when the context read succeeded and the leader context passes. The status and
        /// straight visibility must also match the sample. Routed segments must be either 0 or
        /// exactly 3, and 3 also requires fresh, owner-matched, eligible routing with status
        /// visible and the straight leader hidden.
        /// </summary>
        private static bool CompanionOriginPairContextValid(
            AscentWorldUi.DevelopmentCompanionPlacement sample,
            AscentWorldUi.DevelopmentCompanionOriginPairContext context, bool available)
        {
            return available && CompanionLeaderContextValid(sample) &&
                context.StatusVisible == sample.Visible &&
                context.StraightVisible == sample.LeaderVisible &&
                (context.RoutedVisibleSegments == 0 ||
                (context.RoutedVisibleSegments == 3 && context.RoutedFresh &&
                context.RoutedOwnerMatched && context.RoutedEligible &&
                context.StatusVisible && !context.StraightVisible));
        }

        /// <summary>
        /// Runs 14 synthetic cases through CompanionOriginPairContextValid and returns that count.
        /// Unlike the other checks, a mismatch throws with the failing case index instead of
        /// returning false.
        /// </summary>
        public static int DevelopmentCompanionOriginPairContextChecks()
        {
            // Each call compares one case with its expected verdict and increments checks only on
            // a match, so the index in the exception is the failing case.
            void Assert(AscentWorldUi.DevelopmentCompanionPlacement sample,
                AscentWorldUi.DevelopmentCompanionOriginPairContext context, bool available,
                bool expected, ref int checks)
            {
                if (CompanionOriginPairContextValid(sample, context, available) != expected)
                    throw new System.InvalidOperationException("Origin-pair context control failed " + checks + " (" + expected + ")");
                checks++;
            }
            var sample = new AscentWorldUi.DevelopmentCompanionPlacement
            {
                Visible = true,
                LeaderFresh = true,
                LeaderClassifierMatched = true,
                LeaderState = AscentWorldUi.CompanionLeaderState.Reserved,
                LeaderClearanceChecked = true,
                LeaderBlocks = AscentWorldUi.CompanionLeaderBlocks.Target
            };
            var context = new AscentWorldUi.DevelopmentCompanionOriginPairContext
            {
                StatusVisible = true,
                RoutedVisibleSegments = 3,
                RoutedFresh = true,
                RoutedOwnerMatched = true,
                RoutedEligible = true
            };
            var checks = 0;
            Assert(sample, context, true, true, ref checks);
            Assert(sample, context, false, false, ref checks);
            var invalid = context;
            // Segment counts of 1, 2 and 4 all fail, because only 0 or 3 are accepted.
            invalid.RoutedVisibleSegments = 1;
            Assert(sample, invalid, true, false, ref checks);
            invalid.RoutedVisibleSegments = 2;
            Assert(sample, invalid, true, false, ref checks);
            invalid.RoutedVisibleSegments = 4;
            Assert(sample, invalid, true, false, ref checks);
            invalid = context;
            invalid.RoutedFresh = false;
            Assert(sample, invalid, true, false, ref checks);
            invalid = context;
            invalid.RoutedOwnerMatched = false;
            Assert(sample, invalid, true, false, ref checks);
            invalid = context;
            invalid.RoutedEligible = false;
            Assert(sample, invalid, true, false, ref checks);
            invalid = context;
            invalid.StatusVisible = false;
            Assert(sample, invalid, true, false, ref checks);
            invalid = context;
            invalid.StraightVisible = true;
            Assert(sample, invalid, true, false, ref checks);
            invalid = context;
            // With no routed segments the routed flags no longer matter, so this case passes.
            invalid.RoutedVisibleSegments = 0;
            Assert(sample, invalid, true, true, ref checks);
            // Once the sample's leader is visible, a visible straight leader with 0 segments
            // passes. With 3 segments it fails, because routing requires the straight leader to be
            // hidden.
            sample.LeaderVisible = true;
            sample.LeaderState = AscentWorldUi.CompanionLeaderState.Visible;
            sample.LeaderBlocks = AscentWorldUi.CompanionLeaderBlocks.None;
            invalid.StraightVisible = true;
            Assert(sample, invalid, true, true, ref checks);
            invalid.RoutedVisibleSegments = 3;
            Assert(sample, invalid, true, false, ref checks);
            // Only LeaderFresh changes from the last passing case, so the expected failure must
            // come from CompanionLeaderContextValid.
            sample.LeaderFresh = false;
            invalid.RoutedVisibleSegments = 0;
            Assert(sample, invalid, true, false, ref checks);
            Debug.Log("[CompanionOriginPairContextControls] checks=" + checks +
                " passed=True syntheticMetadata=True actualCombat=False originalReservationsUnchanged=True");
            return checks;
        }

        /// <summary>
        /// Names the image after stage, frame, actor and slot, reads and validates the HUD context,
        /// and captures the combat text mesh when an AscentRuntimeUi exists. It then takes the
        /// screenshot and logs both the placement and the context.
        /// </summary>
        private void CaptureOriginPair(AscentWorldUi ui,
            AscentWorldUi.DevelopmentCompanionPlacement sample, string stage)
        {
            var name = "companion-origin-pair-" + stage + "-frame" +
                Time.frameCount + "-actor" + sample.Actor + "-slot" + sample.Slot;
            var available = ui.DevelopmentReadCompanionOriginPairContext(
                sample.Actor, sample.Slot,
                out var context);
            var valid = CompanionOriginPairContextValid(sample, context,
                available);
            var runtime = UnityEngine.Object.FindFirstObjectByType<
                AscentRuntimeUi>();
            runtime?.DevelopmentCaptureCombatTextMesh(directory, name, true);
            Capture(name);
            // Capture can end the run on a display mismatch. In that case, or if the run had
            // already finished, neither log line is written.
            if (finished) return;
            Debug.Log("[CompanionOriginPairCapture] stage=" + stage +
                " frame=" + Time.frameCount + " actor=" + sample.Actor +
                " slot=" + sample.Slot +
                " previousFrame=" + sample.PreviousFrame + " image=" + name +
                ".png width=" + Screen.width + " height=" + Screen.height +
                " visible=" + sample.Visible +
                " merged=" + sample.DecisionMerged +
                " overflow=" + sample.DecisionOverflow +
                " retained=" + sample.DecisionRetained +
                " historyBreak=" + sample.HistoryBreak +
                " leaderVisible=" + sample.LeaderVisible +
                " leaderState=" + sample.LeaderState +
                " decisionFresh=" + sample.DecisionFresh +
                " originalPlacement=True endOfFrame=True" +
                " historyClockAdvanced=False additionalPredicateReads=False" +
                " capturesAffectTiming=True" +
                " independentPixelReplay=False presentMatched=False" +
                " naturalCombatCertified=False performanceBenchmark=False" +
                " wholeStabilityCertified=False");
            Debug.Log("[CompanionOriginPairContextTrace] stage=" + stage +
                " frame=" + Time.frameCount + " actor=" + sample.Actor +
                " slot=" + sample.Slot + " image=" + name + ".png" +
                " available=" + available + " valid=" + valid +
                " statusVisible=" + context.StatusVisible +
                " straightLeaderVisible=" + context.StraightVisible +
                " routedVisibleSegments=" + context.RoutedVisibleSegments +
                " routedFresh=" + context.RoutedFresh +
                " routedOwnerMatched=" + context.RoutedOwnerMatched +
                " routedEligible=" + context.RoutedEligible +
                " targetActive=" + context.TargetActive +
                " subtitleActive=" + context.SubtitleActive +
                " afterMerge=True endOfFrame=True additionalHudReads=2" +
                " additionalPlacementReads=False" +
                " originalRouteValidationSeparate=True capturesAffectTiming=True" +
                " historyClockAdvanced=False reservationsChanged=False" +
                " pixelsCertified=False presentMatched=False" +
                " performanceBenchmark=False wholeSafetyCertified=False");
        }

        /// <summary>
        /// Does nothing after the run has finished. The display is checked before capturing, and
        /// only when displayWidth is positive. A missing screenshot throws.
        /// </summary>
        private void Capture(string name)
        {
            if (finished) return;
            if (displayWidth > 0 && !DisplayMatches())
            {
                Finish(false, "normal-display-changed-before-capture");
                return;
            }
            // Creating the directory succeeds when it already exists, so this is repeated on every
            // capture.
            Directory.CreateDirectory(directory);
            var capture = ScreenCapture.CaptureScreenshotAsTexture();
            if (capture == null)
                throw new InvalidOperationException(
                    "Normal expedition screenshot unavailable.");
            try
            {
                File.WriteAllBytes(
                    Path.Combine(directory, name + ".png"),
                    capture.EncodeToPNG());
                // The PNG is written before the size is compared, so a mismatched image stays on
                // disk while the run is finished as failed.
                if (displayWidth > 0 && (capture.width != displayWidth ||
                    capture.height != displayHeight))
                {
                    // Preserve raw PNGs; certify only an exact display match.
                    Debug.Log("[NormalExpeditionDisplay] captureMismatch name=" +
                        name + " expected=" + displayWidth + "x" +
                        displayHeight + " texture=" + capture.width + "x" +
                        capture.height + " frame=" + Time.frameCount +
                        " rawPngPreserved=True");
                    Finish(false, "normal-display-capture-size-mismatch");
                }
            }
            finally
            {
                // The texture is destroyed even if encoding or writing throws.
                UnityEngine.Object.Destroy(capture);
            }
        }
    }
}
