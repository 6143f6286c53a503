/*
 * Checks, offline, how a network enemy agent presents replicated rune projectiles by calling its
 * non-public spawn, resolution and batch presentation methods directly through reflection, with no
 * network delivery. Run is a coroutine. It confirms the scene is isolated, builds a throwaway
 * agent, a floor and a camera view, then plays seven cases at each of three fixed frame rates.
 * Each case snapshots counters, sends notices in order, out of order and repeated, and compares
 * the counter changes with what that case should produce. Saved time, camera and fixture settings
 * are put back in a finally block, and the app quits with 0 only if everything passes, otherwise
 * with 71.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using Unity.Netcode;
using UnityEngine;

namespace Bririno.Ascent
{
    // Opt-in, isolated-manager presentation-stage probe. Spawn, resolution and
    // batch calls invoke the original presentation methods at three frame-rate
    // fixtures to check restore-before-classification, ground entry and finite
    // floor physics. A stale resolution exercises the original visual's expiry fallback.
    internal static class RuneReplicaTerminationProbe
    {
        internal static System.Collections.IEnumerator Run(AscentGame game)
        {
            var manager = NetworkManager.Singleton;
            // Every condition must hold: both development scope flags, the smoke command-line
            // switch, a player, no replica mode, a manager that exists but is not listening, no
            // coop players and no replicated visuals. This keeps the counters free of live
            // traffic.
            bool eligible = DevelopmentStorageScope.ManualPlayReview &&
                DevelopmentStorageScope.BossOcclusionValidation &&
                Array.IndexOf(Environment.GetCommandLineArgs(),
                    "-ascentRuneReplicaTerminationSmoke") >= 0 && game?.Player != null &&
                !game.NetworkReplicaActive && manager != null && !manager.IsListening &&
                CoopNetworkPlayer.ActivePlayers.Count == 0 && EnemyProjectile.ActiveReplicatedVisualCount == 0;
            if (!eligible)
            {
                Debug.LogError("[RuneReplicaTerminationProbe] requires isolated offline manager and no existing visuals");
                Application.Quit(71);
                yield break;
            }

            const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
            // The three methods are found by name as non-public instance members; a missing or
            // renamed method makes GetMethod return null, and the run quits here instead of
            // failing later at Invoke.
            var spawnMethod = typeof(NetworkEnemyAgent).GetMethod("PresentRuneProjectileSpawn", flags);
            var resolveMethod = typeof(NetworkEnemyAgent).GetMethod("PresentRuneProjectileResolution", flags);
            var batchMethod = typeof(NetworkEnemyAgent).GetMethod("PresentRuneProjectile", flags);
            if (spawnMethod == null || resolveMethod == null || batchMethod == null)
            {
                Debug.LogError("[RuneReplicaTerminationProbe] original methods absent");
                Application.Quit(71);
                yield break;
            }

            // These global settings are changed by the cases and restored in the finally block,
            // even when a case throws.
            float originalCaptureDelta = Time.captureDeltaTime;
            float originalTimeScale = Time.timeScale;
            bool originalGroundFixture = EnemyProjectile.DevelopmentGroundFixtureActive;
            var camera = Camera.main;
            var cameraPosition = camera.transform.position;
            var cameraRotation = camera.transform.rotation;
            GameObject host = null;
            GameObject fixtureFloor = null;
            NetworkEnemyAgent agent = null;
            // passedCases counts cases run, not cases passed; results accumulate in
            // groundContract, and the verdict needs both 21 runs and groundContract true.
            int passedCases = 0;
            int errors = 0;
            bool groundContract = true;
            bool completed = false;
            // Every error, exception or assert logged while this hook is attached counts, and a
            // nonzero total fails the whole run even if every case passes.
            void CaptureError(string message, string trace, LogType type)
            {
                if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert) errors++;
            }
            void PresentSpawn(NetworkRuneProjectileState state) => spawnMethod.Invoke(agent, new object[] { state });
            void PresentResolution(NetworkRuneProjectileState state) => resolveMethod.Invoke(agent, new object[] { state });
            // The batch method takes two states; the first is an empty default and the second
            // carries the notice under test.
            void PresentBatch(NetworkRuneProjectileState state) => batchMethod.Invoke(agent, new object[] { default(NetworkRuneProjectileState), state });
            Application.logMessageReceived += CaptureError;
            try
            {
                host = new GameObject("Offline original rune presentation fixture");
                host.AddComponent<NetworkObject>();
                // The agent is disabled so its own Update does not run and only the direct calls
                // below drive it; its NetworkObjectId keys the visual lookups and the final
                // release.
                agent = host.AddComponent<NetworkEnemyAgent>();
                agent.enabled = false;
                fixtureFloor = GameObject.CreatePrimitive(PrimitiveType.Cube);
                fixtureFloor.name = "Replica finite floor fixture";
                // A cube 0.2 high centred at y 9.9 has its top face at y 10, the height the
                // FloorWait clip check expects; it spans x −4 to 4 and z −10 to −2.
                fixtureFloor.transform.position = new Vector3(0f, 9.9f, -6f);
                fixtureFloor.transform.localScale = new Vector3(8f, .2f, 8f);
                // With the physics collider off, the floor test goes through the RuneGroundSurface
                // component rather than physics contact.
                fixtureFloor.GetComponent<Collider>().enabled = false;
                var fixtureSurface = fixtureFloor.AddComponent<RuneGroundSurface>();
                var visibleGround = game.GetComponentInChildren<Renderer>();
                if (visibleGround != null) fixtureFloor.GetComponent<Renderer>().sharedMaterial = visibleGround.sharedMaterial;
                camera.transform.position = new Vector3(0f, 14f, -12f);
                camera.transform.LookAt(new Vector3(0f, 10f, -6f));
                // With time scale 1 and captureDeltaTime set per case, each frame advances game
                // time by exactly 1/rate seconds, so frame counts map to known durations.
                Time.timeScale = 1f;
                EnemyProjectile.DevelopmentGroundFixtureActive = true;
                // Each case pre-increments this, so the first spawn sequence is 200001 and no two
                // cases share one.
                int sequence = 200000;
                int[] fixtureRates = { 30, 60, 120 };
                for (int rate = 0; rate < fixtureRates.Length; rate++)
                {
                    int fixtureFrameRate = fixtureRates[rate];
                    // None expires normally, Hit and Dodged resolve with that outcome,
                    // ResolutionBeforeSpawn sends the notice ahead of the spawn, AutoExpired lets
                    // a 0.1 s lifetime run out, StaleResolution backdates the notice 0.6 s, and
                    // FloorWait flies down through the floor.
                    string[] names = { "None", "Hit", "Dodged", "ResolutionBeforeSpawn", "AutoExpired", "StaleResolution", "FloorWait" };
                    for (int caseIndex = 0; caseIndex < names.Length; caseIndex++)
                    {
                        string name = names[caseIndex];
                        Time.captureDeltaTime = 1f / fixtureFrameRate;
                        var origin = new Vector3(0f, 10.5f, -6f);
                        // For FloorWait, direction (0, −0.707, 0.707) times speed √2·rate for
                        // 1/rate seconds gives a step of exactly (0, −1, 1): from y 10.5 to 9.5,
                        // crossing the floor top at (0, 10, −5.5) at every rate.
                        var direction = name == "FloorWait" ? new Vector3(0f, -1f, 1f).normalized : Vector3.forward;
                        var state = new NetworkRuneProjectileState
                        {
                            SpawnSequence = ++sequence, Origin = origin,
                            Direction = direction, Speed = name == "FloorWait" ? Mathf.Sqrt(2f) * fixtureFrameRate : 3f,
                            Lifetime = name == "AutoExpired" ? .1f : 2.5f,
                            ServerStartTime = manager.ServerTime.Time, Active = true,
                            VolleySlot = byte.MaxValue, TargetClientId = ulong.MaxValue,
                            ResolutionClientId = ulong.MaxValue, TargetRole = byte.MaxValue,
                            ResolutionRole = byte.MaxValue
                        };
                        // The resolution is an inactive copy of the spawn state pointing at the
                        // same sequence, so it targets the visual this case spawns.
                        var resolution = state;
                        resolution.Active = false;
                        resolution.ResolutionSequence = sequence;
                        resolution.ResolutionSpawnSequence = sequence;
                        resolution.ResolutionPoint = origin;
                        resolution.Hit = name == "Hit";
                        resolution.Dodged = name == "Dodged";
                        resolution.ResolutionServerTime = manager.ServerTime.Time -
                            (name == "StaleResolution" ? .6d : 0d);
                        // Counters are snapshotted per case so checks compare deltas and earlier
                        // cases cannot skew later ones.
                        int spawns = agent.RemoteRuneProjectilesSpawned;
                        int resolutions = agent.RemoteRuneProjectileResolutions;
                        int resolvedHits = agent.RemoteRuneProjectileHits;
                        int resolvedDodges = agent.RemoteRuneProjectileDodges;
                        int expired = agent.RemoteRuneProjectileExpirations;
                        int hitPresentations = EnemyProjectile.ReplicatedHitResolutionPresentations;
                        int dodgePresentations = EnemyProjectile.ReplicatedDodgeResolutionPresentations;
                        int expiryPresentations = EnemyProjectile.ReplicatedExpiryResolutionPresentations;
                        int releases = EnemyProjectile.ReplicatedVisualResolutionReleases;
                        int autoExpirations = EnemyProjectile.ReplicatedVisualAutoExpirations;
                        int duplicateExpiries = EnemyProjectile.ReplicatedDuplicateExpiryPresentationsSuppressed;
                        float health = game.Player.Health;
                        float damage = game.Player.DamageTaken;
                        int dodges = game.Player.PerfectDodges;
                        EnemyProjectile visual = null;
                        bool validFloorClassifications = true;
                        bool awaitingPassed = true;
                        bool cleanRestoreBeforeClassification = true;
                        // The notice arrives first, so the spawn after it must be ignored; visual
                        // stays null in this case.
                        if (name == "ResolutionBeforeSpawn")
                        {
                            PresentResolution(resolution);
                            PresentSpawn(state);
                        }
                        else
                        {
                            // The spawn is sent twice; the lifecycle check allows the spawn
                            // counter to rise by only one.
                            PresentSpawn(state);
                            PresentSpawn(state);
                            visual = EnemyProjectile.DevelopmentFindVisual(agent.NetworkObjectId, sequence);
                            // The new replica must have no game reference, zero damage and no
                            // authoritative flag before any resolution reaches it.
                            cleanRestoreBeforeClassification = visual != null && visual.Game == null &&
                                visual.Damage == 0f && !visual.DevelopmentAuthoritative;
                            if (name == "FloorWait")
                            {
                                var floorPrevious = origin;
                                var floorExpectedNext = floorPrevious + direction * state.Speed / fixtureFrameRate;
                                validFloorClassifications = RuneGroundSurface.TryClip(
                                    floorPrevious,
                                    floorExpectedNext,
                                    out var floorHit,
                                    out var firstSurface) && firstSurface == fixtureSurface && Mathf.Abs(floorHit.y - 10f) < .00002f;
                                // Original visual remains below the authored support for the
                                // complete overshot step before resolution notice.
                                yield return null;
                                // One frame plus end of frame lets the visual run exactly one
                                // update, which is then read back in that same frame.
                                yield return new WaitForEndOfFrame();
                                var step = visual.DevelopmentLastStep;
                                // The visual must have stepped once this frame to the expected
                                // point below y 10, with no ground stop, party query or surface
                                // hit, so it keeps flying past the floor until a resolution
                                // arrives.
                                awaitingPassed = visual.gameObject.activeInHierarchy &&
                                    step.Updates == 1 && step.Frame == Time.frameCount && !step.Ground &&
                                    step.PartyQueries == 0 && step.Surface == 0 &&
                                    Vector3.Distance(step.To, floorExpectedNext) < .00002f && step.To.y < 10f;
                                if (fixtureFrameRate == 60) Capture("Replica-below-floor-before-notice.png");
                            }
                            if (name == "AutoExpired")
                            {
                                // Waits at most one second of fixed time, e.g. 30 frames at 30
                                // fps, for the 0.1 s lifetime to end the visual.
                                for (int frame = 0; frame < fixtureFrameRate && visual.gameObject.activeInHierarchy; frame++) yield return null;
                                awaitingPassed = !visual.gameObject.activeInHierarchy &&
                                    EnemyProjectile.ReplicatedVisualAutoExpirations == autoExpirations + 1;
                            }
                            // The batch path delivers the resolution first here; the explicit
                            // resolution, batch and spawn below are repeats that must not count
                            // again.
                            PresentBatch(resolution);
                        }
                        PresentResolution(resolution);
                        PresentBatch(resolution);
                        PresentSpawn(state);
                        // Whatever the order or repeats, exactly one resolution is counted; Hit
                        // and Dodged add to their own counters and every other case counts one
                        // expiry.
                        bool passed = agent.RemoteRuneProjectileResolutions == resolutions + 1 &&
                            agent.RemoteRuneProjectileHits == resolvedHits + (name == "Hit" ? 1 : 0) &&
                            agent.RemoteRuneProjectileDodges == resolvedDodges + (name == "Dodged" ? 1 : 0) &&
                            agent.RemoteRuneProjectileExpirations == expired +
                                (name == "Hit" || name == "Dodged" ? 0 : 1);
                        // The hit or dodge effect plays once for those cases; the expiry effect
                        // plays for None, ResolutionBeforeSpawn, AutoExpired and FloorWait;
                        // AutoExpired must record one suppressed duplicate expiry.
                        bool visualPassed = EnemyProjectile.ReplicatedHitResolutionPresentations == hitPresentations +
                                (name == "Hit" ? 1 : 0) &&
                            EnemyProjectile.ReplicatedDodgeResolutionPresentations == dodgePresentations +
                                (name == "Dodged" ? 1 : 0) &&
                            EnemyProjectile.ReplicatedExpiryResolutionPresentations == expiryPresentations +
                                (name == "Hit" || name == "Dodged" || name == "StaleResolution" ? 0 : 1) &&
                            EnemyProjectile.ReplicatedDuplicateExpiryPresentationsSuppressed == duplicateExpiries +
                                (name == "AutoExpired" ? 1 : 0);
                        // One spawn unless the notice came first; one release unless there was no
                        // visual, it had expired or the notice was stale; a stale visual stays
                        // active, every other one must be gone, and a released one must report a
                        // clean state.
                        bool lifecyclePassed = agent.RemoteRuneProjectilesSpawned == spawns +
                                (name == "ResolutionBeforeSpawn" ? 0 : 1) &&
                            EnemyProjectile.ReplicatedVisualResolutionReleases == releases +
                                (name == "ResolutionBeforeSpawn" || name == "AutoExpired" || name == "StaleResolution" ? 0 : 1) &&
                            (name == "StaleResolution" ? visual.gameObject.activeInHierarchy :
                                EnemyProjectile.DevelopmentFindVisual(agent.NetworkObjectId, sequence) == null) &&
                            (visual == null || name == "StaleResolution" || visual.DevelopmentReturnedStateClean);
                        bool noDamage = game.Player.Health == health && game.Player.DamageTaken == damage &&
                            game.Player.PerfectDodges == dodges;
                        bool caseCriteria = cleanRestoreBeforeClassification && validFloorClassifications &&
                            awaitingPassed && passed && visualPassed && lifecyclePassed && noDamage && !manager.IsListening;
                        // Results combine with &=, so one failure sticks while later cases still
                        // run and log.
                        groundContract &= caseCriteria; passedCases++;
                        Debug.Log($"[RuneReplicaTerminationCase] frame={Time.frameCount} fpsFixture={fixtureFrameRate} mode={name} owner={agent.NetworkObjectId} spawn={sequence} resolution={resolution.ResolutionSequence} projectile={(visual != null ? visual.GetInstanceID() : 0)} clean={cleanRestoreBeforeClassification} geometry={validFloorClassifications} awaiting={awaitingPassed} classification={passed} effects={visualPassed} lifecycle={lifecyclePassed} noDamage={noDamage} passed={caseCriteria} originalPresentation=True originalVisualUpdate={name == "FloorWait" || name == "AutoExpired"} directCalls=True offlineManagerClock=True fixedDeltaFixture=True rpcTransport=False serverGroundCallback=False networkDelivery=False naturalCombat=False");
                        if (name == "FloorWait" && fixtureFrameRate == 60) Capture("Replica-after-notice.png");
                        if (name == "StaleResolution")
                        {
                            // The stale notice leaves the visual alive, so this waits up to three
                            // seconds for its 2.5 s lifetime to end it, then expects one
                            // auto-expiry and one expiry effect since the case began.
                            for (int frame = 0; frame < fixtureFrameRate * 3 && visual.gameObject.activeInHierarchy; frame++) yield return null;
                            bool stalePassed = !visual.gameObject.activeInHierarchy &&
                                EnemyProjectile.ReplicatedVisualAutoExpirations == autoExpirations + 1 &&
                                EnemyProjectile.ReplicatedExpiryResolutionPresentations == expiryPresentations + 1;
                            groundContract &= stalePassed;
                            Debug.Log($"[RuneReplicaStaleExpiry] fpsFixture={fixtureFrameRate} spawn={sequence} passed={stalePassed} originalVisualUpdate=True staleNoticeNoEarlyRelease=True networkDelivery=False");
                        }
                    }
                }
                completed = true;
            }
            finally
            {
                if (agent != null) EnemyProjectile.ReleaseReplicatedVisuals(agent.NetworkObjectId);
                if (host != null) UnityEngine.Object.Destroy(host);
                if (fixtureFloor != null)
                {
                    // Deactivating first hides the floor at once, since Destroy takes effect later
                    // in the frame.
                    fixtureFloor.SetActive(false);
                    UnityEngine.Object.Destroy(fixtureFloor);
                }
                camera.transform.SetPositionAndRotation(cameraPosition, cameraRotation);
                Time.captureDeltaTime = originalCaptureDelta;
                Time.timeScale = originalTimeScale;
                EnemyProjectile.DevelopmentGroundFixtureActive = originalGroundFixture;
                Application.logMessageReceived -= CaptureError;
                // An early exit quits with the failure code; any exception still propagates after
                // this block.
                if (!completed) Application.Quit(71);
            }
            // After cleanup no replicated visuals may remain and the manager must still be
            // offline.
            groundContract &= EnemyProjectile.ActiveReplicatedVisualCount == 0 && !manager.IsListening;
            Debug.Log($"[RuneReplicaTerminationProbe] cases={passedCases}/21 errors={errors} passed={groundContract && passedCases == 21 && errors == 0} originalPresentation=True offlineManagerClock=True directCalls=True rpcTransport=False serverGroundCallback=False networkDelivery=False naturalCombat=False");
            Application.Quit(groundContract && passedCases == 21 && errors == 0 ? 0 : 71);
        }

        /// <summary>
        /// Saves the current screen as a PNG under the development storage path, creating the
        /// folder if needed; the temporary texture is destroyed even when encoding or writing
        /// throws.
        /// </summary>
        internal static void Capture(string name)
        {
            string folder = Path.Combine(DevelopmentStorageScope.PersistentPath, "RuneReplicaTermination");
            Directory.CreateDirectory(folder);
            var shot = ScreenCapture.CaptureScreenshotAsTexture();
            try { File.WriteAllBytes(Path.Combine(folder, name), shot.EncodeToPNG()); }
            finally { UnityEngine.Object.Destroy(shot); }
        }
    }
}
