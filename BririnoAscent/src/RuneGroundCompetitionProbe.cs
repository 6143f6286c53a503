/*
 * Development coroutine that builds a temporary rune-ground fixture of nine relay conduits around
 * one RuneGroundSurface. It steps the fixture through activation, pressure, conversion and
 * production checks, then waits for the music director to return to calm. A local check lambda
 * counts checks and logs a warning for each failure, and a log hook counts Unity errors,
 * exceptions and asserts during the run. Any counted error makes the coroutine throw after
 * cleanup; otherwise it logs the pass flag and the check count. Player, camera, time, encounter
 * controller and projectile development hooks are saved before the try and restored in finally.
 * CaptureFixtureScreenshot writes a PNG of the screen into a RuneGroundCompetition folder under
 * the development storage path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Bririno.Ascent
{
    internal static class RuneGroundCompetitionProbe
    {
        internal static IEnumerator Run(AscentGame game)
        {
            int checks = 0; bool passed = true; int errors = 0; List<EnemyProjectile> owned = new List<EnemyProjectile>();
            var previousObserver = EnemyProjectile.DevelopmentSpawnObserver;
            // passed is ANDed with each result, so a single failed check leaves it false for the
            // final log line.
            Action<bool, string> check = (condition, label) => { checks++; passed &= condition; if (!condition) Debug.LogWarning($"[RuneGroundFixtureFailure] {label}"); };
            // Warnings are not counted; only errors, exceptions and asserts fail the run.
            Application.LogCallback fail = (message, trace, type) => { if (type == LogType.Exception || type == LogType.Error || type == LogType.Assert) errors++; };
            // Swaps in a spawn observer for one SpawnTuned call so the new projectile can be
            // captured, passes each spawn on to any earlier observer, and restores that observer
            // in finally even if spawning throws. If nothing is captured it throws; otherwise the
            // projectile is added to owned so cleanup can release it.
            Func<Vector3, Vector3, float, float, float, EnemyProjectile> spawn = (origin, direction, damage, speed, lifetime) =>
            {
                EnemyProjectile captured = null; int spawns = 0;
                try
                {
                    EnemyProjectile.DevelopmentSpawnObserver = projectile => { captured = projectile; spawns++; previousObserver?.Invoke(projectile); };
                    EnemyProjectile.SpawnTuned(game, origin, direction, damage, speed, lifetime);
                }
                finally { EnemyProjectile.DevelopmentSpawnObserver = previousObserver; }
                check(spawns == 1 && captured != null, "one original spawn");
                if (captured == null) throw new InvalidOperationException("No original fixture projectile");
                owned.Add(captured);
                check(captured.DevelopmentFreshLease(game, origin, direction, damage, speed, lifetime), "fresh lifetime direction trail and owner state");
                return captured;
            };
            var player = game.Player; var playerTransform = player.transform;
            var playerTransformPosition = playerTransform.position; var playerTransformRotation = playerTransform.rotation;
            bool playerWasEnabled = player.enabled; float priorCaptureDelta = Time.captureDeltaTime; float priorTimeScale = Time.timeScale;
            bool groundFixtureWasActive = EnemyProjectile.DevelopmentGroundFixtureActive;
            var camera = game.Camera; var cameraTransform = camera.transform; var cameraPosition = cameraTransform.position; var cameraRotation = cameraTransform.rotation;
            // controllerWasEnabled defaults to true when no controller exists, and it is used only
            // when a controller was found.
            EncounterObjectiveController controller = UnityEngine.Object.FindAnyObjectByType<EncounterObjectiveController>(); bool controllerWasEnabled = controller == null || controller.enabled;
            game.DevelopmentResetPlayerHealth(1000f); if (controller != null) controller.enabled = false;
            // This hook is removed in finally, so error counting covers only the fixture's own
            // run.
            Application.logMessageReceived += fail;
            GameObject fixture = null;
            try
            {
                EnemyProjectile.DevelopmentGroundFixtureActive = true;
                // Music is put into a combat situation here so the last check can see it return to
                // calm.
                MusicDirector.SetDevelopmentCombatSituation(true, 360f, 1f);
                game.RunGameplayDirectorFrame();
                yield return null;

                const int railCount = 9;
                RuneRelayConduit[] relays = new RuneRelayConduit[railCount];
                // The sentinel is configured like rail 1 but never reset, activated or attached to
                // the surface, so it must stay disarmed.
                RuneRelayConduit sentinel = new GameObject("Runtime.RuneGroundCompetition.SentinelConduit").AddComponent<RuneRelayConduit>();
                sentinel.Configure(1, 2f, 5f, 100f, 100f, 1f, Color.clear);
                check(!sentinel.IsArmed, "unused sentinel stays disarmed");
                for (int i = 0; i < railCount; i++)
                {
                    relays[i] = new GameObject("Runtime.RuneGroundCompetition.Conduit." + i.ToString()).AddComponent<RuneRelayConduit>();
                    // Each relay gets its index plus one as the first Configure argument and
                    // otherwise the same settings.
                    relays[i].Configure(i + 1, 2f, 5f, 100f, 100f, 1f, Color.clear);
                    relays[i].Reset();
                }
                fixture = new GameObject("Runtime.RuneGroundCompetition.PressureComparison");
                RuneGroundSurface focus = fixture.AddComponent<RuneGroundSurface>();
                focus.Configure(game, Vector3.zero, Vector3.right, Vector3.forward, Vector3.up, 18f, relays, 30f);
                check(!focus.IsProducing, "dormant before outer arrival");
                // Each stage adds one step of setup. The surface must stay dormant after Configure
                // and after ConfigureMechanism, and start producing only once every relay is
                // activated.
                for (int i = 0; i < railCount; i++) relays[i].ConfigureMechanism(focus, 30f);
                check(!focus.IsProducing, "dormant before inner arrival");
                for (int i = 0; i < railCount; i++) relays[i].Activated = true;
                check(focus.IsProducing, "bounded by the two nearest contributors");
                var pressure = focus.DevelopmentPressureSnapshot;
                // With all relays active, the snapshot must count exactly
                // DevelopmentActiveContributorLimit contributors, two gates and a gate separation
                // of 5.
                check(pressure.Contributors == RuneGroundSurface.DevelopmentActiveContributorLimit && pressure.Gates == 2 && Mathf.Approximately(pressure.EffectiveGateSeparation, 5f), "nearest contributing pair");
                yield return null;

                // Setting every relay to simulation frame 5 changes the picture: the feasibility
                // projection must now keep a middle gate, giving three contributors, three gates
                // and a separation of 3.
                for (int i = 0; i < railCount; i++) relays[i].SetSimulationFrame(5);
                var withMiddle = focus.DevelopmentLifetimeBoundedEnvelope(false);
                var feasibility = focus.DevelopmentFeasibilityProjection;
                check(feasibility.Contributors == 3 && feasibility.Gates == 3 && Mathf.Approximately(feasibility.EffectiveGateSeparation, 3f), "middle gate retained");
                check(withMiddle.HandlingInterval.Minimum >= feasibility.HandlingLowerBound, "feasibility handling floor");
                check(feasibility.Lower.Output == EnemyArchetype.RuneCaster && feasibility.Upper.Output == EnemyArchetype.RuneCaster, "true feasibility endpoints");
                yield return null;

                // relays[1] acts as the middle rail. Deactivating it must widen the output bracket
                // both ways and lower the handling floor compared with withMiddle.
                RuneRelayConduit middle = relays[1]; middle.Deactivate();
                var withoutMiddle = focus.DevelopmentLifetimeBoundedEnvelope(false);
                check(withoutMiddle.OutputMinimum.RuneCasterEnemies < withMiddle.OutputMinimum.RuneCasterEnemies, "outer bracket lower");
                check(withoutMiddle.OutputMaximum.RuneCasterEnemies > withMiddle.OutputMaximum.RuneCasterEnemies, "outer bracket upper");
                check(withoutMiddle.HandlingInterval.Minimum < withMiddle.HandlingInterval.Minimum, "farther pair-start handling floor");
                yield return null;

                // A reset, active relay that is asked for Restored must end up Converted, and the
                // surface must drop one gate, leaving eight.
                middle.Reset(); middle.Activated = true; middle.SetState(RuneRelayState.Restored);
                check(EnemyProjectile.DevelopmentGroundFixtureActive, "opaque race fixture enabled");
                check(middle.State == RuneRelayState.Converted && focus.GateCount == railCount - 1, "identical ready conversion");
                yield return null;

                // A second Restored request must leave the relay Converted, with no restore effect
                // running and an envelope equal to the earlier withMiddle.
                middle.SetState(RuneRelayState.Restored);
                var restored = focus.DevelopmentLifetimeBoundedEnvelope(false);
                check(middle.State == RuneRelayState.Converted && middle.RestoreEffectRemaining <= 0f && restored.Equals(withMiddle), "duplicate cannot refresh restored rail");
                yield return null;
                yield return null;

                // With all relays deactivated, the converted bank must count as neither dormant
                // nor awake, and three timing samples with a frame between each must produce no
                // output.
                for (int i = 0; i < railCount; i++) relays[i].Deactivate();
                var idleAfterConversion = focus.DevelopmentLifetimeBoundedEnvelope(false);
                check(!focus.DevelopmentRequiredDischargeAvailable(), "converted bank is not counted dormant");
                check(!focus.DevelopmentIsAwakeFor(game.Player), "converted bank remains unavailable");
                for (int i = 0; i < 3; i++) { focus.DevelopmentProductionTimingSample(); yield return null; }
                check(focus.DevelopmentIterativeOutputCount == 0, "no idle release during production shutdown");
                check(middle.State == RuneRelayState.Converted, "converted banked energy is not consumed");
                // Reactivating every relay must reproduce the idle envelope exactly, and one
                // timing sample must then produce exactly one output.
                for (int i = 0; i < railCount; i++) relays[i].Activated = true;
                var activeAfterConversion = focus.DevelopmentLifetimeBoundedEnvelope(false);
                check(activeAfterConversion.Equals(idleAfterConversion), "production resume envelope reproducible");
                check(focus.IsProducing, "production resumes only after deactivation");
                focus.DevelopmentProductionTimingSample();
                check(focus.DevelopmentIterativeOutputCount == 1, "one original production update");

                // Builds a holder object with a sphere model scaled to 0.34 under it; the source
                // sphere is deactivated and its collider destroyed.
                GameObject productionProjectile = new GameObject("Runtime.RuneGroundCompetition.OriginalProjectile");
                GameObject.Destroy(productionProjectile.GetComponent<Rigidbody>());
                GameObject modelPrefab = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                GameObject model = UnityEngine.Object.Instantiate(modelPrefab);
                modelPrefab.SetActive(false);
                UnityEngine.Object.Destroy(modelPrefab.GetComponent<Collider>());
                model.transform.SetParent(productionProjectile.transform, false);
                model.transform.localScale = Vector3.one * 0.34f;
                EnemyProjectile original = EnemyProjectile.DevelopmentPrepopulatedProduction(game, Vector3.one, model);
                check(original.DevelopmentProductionReady() && original.DevelopmentCaptureProbeCandidate() == EnemyProjectile.Kind.RuneBolt, "prepopulated original guard");
                // Destroying the holder also destroys the model parented under it.
                UnityEngine.Object.Destroy(productionProjectile);
                // The wait is in scaled time: the calm delay plus the return duration, plus a 0.75
                // s margin.
                yield return new WaitForSeconds(MusicDirector.CalmDelay + MusicDirector.ReturnDuration + 0.75f);
                check(MusicDirector.DevelopmentState == MusicState.Calm, "music returns calm");
            }
            finally
            {
                // Null entries are skipped; each owned projectile gets its timing probe released.
                foreach (var projectile in owned) projectile?.DevelopmentReleaseTimingProbe();
                if (fixture != null)
                {
                    // The fixture is deactivated before Destroy because Destroy takes effect only
                    // at the end of the frame.
                    fixture.SetActive(false);
                    UnityEngine.Object.Destroy(fixture);
                }
                EnemyProjectile.DevelopmentSpawnObserver = previousObserver;
                EnemyProjectile.DevelopmentGroundFixtureActive = groundFixtureWasActive;
                Time.captureDeltaTime = priorCaptureDelta; Time.timeScale = priorTimeScale;
                playerTransform.SetPositionAndRotation(playerTransformPosition, playerTransformRotation); player.enabled = playerWasEnabled;
                cameraTransform.SetPositionAndRotation(cameraPosition, cameraRotation);
                if (controller != null) controller.enabled = controllerWasEnabled;
                UnityEngine.Application.logMessageReceived -= fail;
            }
            // The error count is checked after finally, so cleanup has already run when this
            // throws.
            if (errors != 0) throw new InvalidOperationException("Rune ground competition raised Unity errors");
            Debug.Log($"[RuneGroundCompetitionFixture] Passed={passed} Checks={checks}");
        }

        /// <summary>
        /// CreateDirectory does nothing if the folder already exists, and the texture is destroyed
        /// even if encoding or writing throws.
        /// </summary>
        internal static void CaptureFixtureScreenshot(string name)
        {
            Texture2D screenshot = ScreenCapture.CaptureScreenshotAsTexture();
            string directory = Path.Combine(DevelopmentStorageScope.PersistentPath, "RuneGroundCompetition");
            Directory.CreateDirectory(directory);
            try
            {
                File.WriteAllBytes(Path.Combine(directory, name), screenshot.EncodeToPNG());
            }
            finally
            {
                UnityEngine.Object.Destroy(screenshot);
            }
        }
    }
}
