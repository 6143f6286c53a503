/*
 * Runs a two-process network test over the local loopback address, where one instance acts as
 * server and the other as client. Each case checks how a rune projectile lands on a temporary
 * floor and how the result reaches the client. Run steps RunCore and turns any exception into a
 * logged failure and exit code 72. The server spawns one networked enemy, waits for the client's
 * readiness byte for each case, fires a projectile, checks the simulated flight and replicated
 * state, then sends the resolution again. The client counts deliveries through RecordReceive in
 * the shared receptions table, polls the visual, and sends back one pass byte. A finally block
 * restores time, camera, player and fixture state before the process quits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Unity.Collections;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Bririno.Ascent
{
    /// <summary>
    /// All members are static, so receive hooks called from networking code and the running
    /// coroutine share the same receptions table and counter; RunCore resets both at the start of
    /// each run.
    /// </summary>
    internal static class RuneGroundLoopbackProbe
    {
        private const int Count = 3;
        /// <summary>
        /// Increments once for each visual-clock log line and is written as its order field;
        /// RunCore sets it to 0 so the first line of a run logs order=1.
        /// </summary>
        private static int visualClockOrder;
        /// <summary>
        /// Client-side tally for one spawn sequence: how often each receive path delivered it,
        /// which agent first reported it, and the last state that carried a resolution.
        /// </summary>
        private sealed class Reception
        {
            /// <summary>
            /// Taken from the first agent that reports this sequence and never updated afterwards;
            /// RecordVisualStep uses it with the sequence key to match a visual.
            /// </summary>
            internal ulong Owner;
            internal NetworkEnemyAgent Agent;
            internal int RpcSpawn;
            internal int RpcResolution;
            internal int BatchSpawn;
            internal int BatchResolution;
            /// <summary>
            /// Stays default until a state with ResolutionSequence above zero arrives, then holds
            /// the latest such state.
            /// </summary>
            internal NetworkRuneProjectileState State;
        }

        /// <summary>
        /// Keyed by SpawnSequence; the client later reads entry `ordinal`, so each case expects the
        /// projectile's spawn sequence to equal its case number in a fresh run.
        /// </summary>
        private static readonly Dictionary<int, Reception> receptions = new Dictionary<int, Reception>();
        /// <summary>
        /// Reads the command line on every access and needs an exact match of the whole argument.
        /// When the flag is present, cases alternate hit and dodge and player health, damage and
        /// dodge counts are checked; when it is absent, only ground landing is checked.
        /// </summary>
        internal static bool OutcomesEnabled
        {
            get { return Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentRuneGroundLoopbackOutcomes") >= 0; }
        }
        /// <summary>
        /// Six outcome cases (three roles, each with one hit and one dodge) or three ground-only
        /// cases.
        /// </summary>
        private static int CaseCount { get { return OutcomesEnabled ? 6 : 3; } }
        /// <summary>
        /// Ordinals 1-2 map to Lumi, 3-4 to Bram and 5 onward to Nox. Together with
        /// odd ordinals being hits, this gives each role one hit and then one dodge.
        /// </summary>
        private static HeroRoleId CaseRole(int sequence) { return sequence <= 2 ? HeroRoleId.Lumi : sequence <= 4 ? HeroRoleId.Bram : HeroRoleId.Nox; }

        /// <summary>
        /// All three conditions must hold; the role value must be exactly "server" or "client", so
        /// for example "-ascentRuneGroundLoopback=host" leaves the probe disabled and every
        /// recorder returns immediately.
        /// </summary>
        internal static bool Enabled
        {
            get
            {
                // The `is var role` pattern always matches; it only binds the argument so it can
                // be compared twice in one expression.
                return DevelopmentStorageScope.ManualPlayReview && DevelopmentStorageScope.BossOcclusionValidation
                       && Argument("-ascentRuneGroundLoopback=") is var role && (role == "server" || role == "client");
            }
        }

        /// <summary>
        /// Returns the text after the first argument that starts with the prefix, using ordinal
        /// comparison, or an empty string if none does. As a result, a missing port or protocol
        /// fails TryParse in RunCore and a missing session fails its 32-character length check.
        /// </summary>
        private static string Argument(string prefix)
        {
            foreach (string argument in Environment.GetCommandLineArgs())
                if (argument.StartsWith(prefix, StringComparison.Ordinal)) return argument.Substring(prefix.Length);
            return "";
        }

        /// <summary>
        /// Client-only diagnostic logger. It logs nothing on the server, for an unspawned agent, or
        /// for a spawn sequence of zero or below. When no visual is passed in or found, the flight
        /// step is default and every visual-derived field logs as 0 or false.
        /// </summary>
        internal static void RecordVisualClock(
            NetworkEnemyAgent agent,
            NetworkRuneProjectileState state,
            string stage,
            EnemyProjectile visual = null,
            float releaseAt = -1f)
        {
            if (!Enabled || agent.IsServer || !agent.IsSpawned || state.SpawnSequence <= 0) return;
            // Only a C# null triggers the lookup; a destroyed Unity object passed in still counts
            // as present here but compares equal to null in the checks below.
            if (visual is null) visual = EnemyProjectile.DevelopmentFindVisual(agent.NetworkObjectId, state.SpawnSequence);
            var step = visual == null ? default(EnemyProjectile.DevelopmentFlightStep) : visual.DevelopmentLastStep;
            // The trailing flags such as readOnly=True and presentMatched=False are fixed text,
            // not measured. The effects field is the sum of the expiry, hit and dodge presentation
            // counters.
            Debug.Log(string.Format(
                "[RuneGroundVisualClock] session={0} pid={1} order={2} frame={3} stamp={4} frequency={5} realtime={6:R} originalRealtime={7:R} unityTime={8:R} delta={9:R} serverTime={10:R} stage={11} owner={12} spawn={13} resolution={14} resolutionSpawn={15} releaseAt={16:R} projectile={17} active={18} y={19:R} remaining={20:R} updates={21} ground={22} queries={23} damage={24:R} gameNull={25} authoritative={26} effects={27} releases={28} auto={29} readOnly=True sameProcessClock=True presentMatched=False floorRequirementUnchanged=True",
                Argument("-ascentRuneGroundSession="), Process.GetCurrentProcess().Id, ++visualClockOrder,
                Time.frameCount, Stopwatch.GetTimestamp(), Stopwatch.Frequency,
                Time.realtimeSinceStartupAsDouble, Time.realtimeSinceStartup,
                Time.timeAsDouble, Time.deltaTime, agent.NetworkManager.ServerTime.Time,
                stage, agent.NetworkObjectId, state.SpawnSequence, state.ResolutionSequence,
                state.ResolutionSpawnSequence, releaseAt, visual != null ? visual.GetInstanceID() : 0,
                visual != null && visual.gameObject.activeInHierarchy,
                visual != null ? visual.transform.position.y : 0f,
                visual != null ? visual.DevelopmentVisualLifetime : 0f,
                step.Updates, step.Ground, step.PartyQueries,
                visual != null ? visual.Damage : 0f,
                visual == null || visual.Game == null, visual != null && visual.DevelopmentAuthoritative,
                EnemyProjectile.ReplicatedExpiryResolutionPresentations
                    + EnemyProjectile.ReplicatedHitResolutionPresentations
                    + EnemyProjectile.ReplicatedDodgeResolutionPresentations,
                EnemyProjectile.ReplicatedVisualResolutionReleases,
                EnemyProjectile.ReplicatedVisualAutoExpirations));
        }

        /// <summary>
        /// Scans every reception to find the spawn sequence whose owner and key resolve to this
        /// visual. It logs at most one line because it breaks after the first match, and it logs
        /// nothing if no reception matches.
        /// </summary>
        internal static void RecordVisualStep(EnemyProjectile visual)
        {
            if (!Enabled) return;
            foreach (KeyValuePair<int, Reception> pair in receptions)
            {
                if (EnemyProjectile.DevelopmentFindVisual(pair.Value.Owner, pair.Key) != visual) continue;
                var state = pair.Value.State;
                // The key is copied in because State is default until a resolution arrives; a
                // SpawnSequence of 0 would make RecordVisualClock return without logging.
                state.SpawnSequence = pair.Key;
                RecordVisualClock(pair.Value.Agent, state, "visual-update", visual);
                break;
            }
        }

        /// <summary>
        /// Uses the same guards as RecordVisualClock. It creates the reception the first time a
        /// sequence is seen, then adds to exactly one counter for a known path string. An
        /// unrecognised path changes no counter but is still logged.
        /// </summary>
        internal static void RecordReceive(NetworkEnemyAgent agent, NetworkRuneProjectileState state, string path)
        {
            if (!Enabled || agent.IsServer || !agent.IsSpawned || state.SpawnSequence <= 0) return;
            Reception reception;
            if (!receptions.TryGetValue(state.SpawnSequence, out reception))
                receptions.Add(state.SpawnSequence, reception = new Reception { Owner = agent.NetworkObjectId, Agent = agent });
            if (path == "rpc-spawn") ++reception.RpcSpawn;
            if (path == "rpc-resolution") ++reception.RpcResolution;
            if (path == "batch-spawn") ++reception.BatchSpawn;
            if (path == "batch-resolution") ++reception.BatchResolution;
            // Keeping only resolved states means a later spawn-only delivery cannot overwrite
            // resolution data that the client checks compare against.
            if (state.ResolutionSequence > 0) reception.State = state;
            // The clock line is written before the wire-receive line, and its stage is prefixed
            // "wire-", for example "wire-batch-resolution".
            RecordVisualClock(agent, state, "wire-" + path);
            Debug.Log(string.Format(
                "[RuneGroundWireReceive] session={0} pid={1} frame={2} path={3} owner={4} spawn={5} resolution={6} resolutionSpawn={7} hit={8} dodged={9} resolutionRole={10} eventServerTime={11:R} actualReceiver=True directPresentation=False loopbackOnly=True",
                Argument("-ascentRuneGroundSession="), Process.GetCurrentProcess().Id, Time.frameCount, path,
                agent.NetworkObjectId, state.SpawnSequence, state.ResolutionSequence,
                state.ResolutionSpawnSequence, state.Hit, state.Dodged,
                state.ResolutionRole, state.ResolutionServerTime));
        }

        /// <summary>
        /// Sends one byte as a named message; the writer's capacity of 1 fits exactly that byte,
        /// and `using` disposes the Temp-allocated buffer after the send.
        /// </summary>
        private static void Send(NetworkManager manager, string name, ulong target, byte value)
        {
            using (var writer = new FastBufferWriter(1, Allocator.Temp))
            {
                writer.WriteValueSafe(value);
                manager.CustomMessagingManager.SendNamedMessage(name, target, writer, NetworkDelivery.ReliableFragmentedSequenced);
            }
        }
        /// <summary>
        /// Callers yield WaitForEndOfFrame first so the screenshot includes the finished frame. The
        /// PNG goes under the persistent path in a RuneGroundLoopback folder, which is created if
        /// it is missing.
        /// </summary>
        private static void Capture(string name)
        {
            string directory = Path.Combine(DevelopmentStorageScope.PersistentPath, "RuneGroundLoopback");
            Directory.CreateDirectory(directory);
            Texture2D texture = ScreenCapture.CaptureScreenshotAsTexture();
            // The finally destroys the captured texture even if encoding or writing throws, so a
            // failed write does not leave the texture alive.
            try { File.WriteAllBytes(Path.Combine(directory, name), texture.EncodeToPNG()); }
            finally { UnityEngine.Object.Destroy(texture); }
        }

        /// <summary>
        /// C# does not allow `yield return` inside a try block that has a catch. This wrapper
        /// therefore calls MoveNext by hand inside try/catch and yields the inner value outside it.
        /// Any exception is logged with a failure tag, quits with 72 and ends enumeration.
        /// </summary>
        internal static IEnumerator Run(AscentGame game)
        {
            IEnumerator run = RunCore(game);
            while (true)
            {
                object current = null;
                bool moved;
                try
                {
                    moved = run.MoveNext();
                    if (moved) current = run.Current;
                }
                catch (Exception error)
                {
                    Debug.LogError(string.Format("[RuneGroundLoopbackFailure] {0}", error));
                    Application.Quit(72);
                    moved = false;
                }
                if (!moved) yield break;
                yield return current;
            }
        }

        private static IEnumerator RunCore(AscentGame game)
        {
            var manager = NetworkManager.Singleton;
            bool server = Argument("-ascentRuneGroundLoopback=") == "server";
            string session = Argument("-ascentRuneGroundSession=");
            // Isolation checks: the manager is not yet listening, a player exists, no replica or
            // coop players are active, no replicated visuals are alive, the port parses and is at
            // least 1024, the protocol parses, and the session is exactly 32 characters. Failing
            // any of them quits with 72 before any state is changed.
            if (!Enabled || manager == null || manager.IsListening || game?.Player == null || game.NetworkReplicaActive
                || CoopNetworkPlayer.ActivePlayers.Count != 0 || EnemyProjectile.ActiveReplicatedVisualCount != 0
                || !ushort.TryParse(Argument("-ascentRuneGroundPort="), out ushort port) || port < 1024
                || !ushort.TryParse(Argument("-ascentRuneGroundProtocol="), out ushort protocol) || session.Length != 32)
            {
                Debug.LogError("[RuneGroundLoopbackProbe] isolation prerequisites absent");
                Application.Quit(72); yield break;
            }
            // The same prefab is registered as a network prefab below, so the client can create
            // its replica of the server's spawned enemy.
            var original = Resources.Load<GameObject>("Networking/NetworkEnemy");
            if (original == null || manager.GetComponent<UnityTransport>() == null)
            {
                Debug.LogError("[RuneGroundLoopbackProbe] original prefab or local transport absent");
                Application.Quit(72); yield break;
            }
            // Snapshot of every global, camera, player and encounter setting changed later, which
            // the finally block restores.
            float captureDelta = Time.captureDeltaTime, scale = Time.timeScale;
            bool fixtureOwned = EnemyProjectile.DevelopmentGroundFixtureActive;
            Action<EnemyProjectile> observer = EnemyProjectile.DevelopmentSpawnObserver;
            var camera = Camera.main;
            Vector3 cameraPosition = camera.transform.position;
            Quaternion cameraRotation = camera.transform.rotation;
            // These baselines are compared at the end only on runs that expect no player damage.
            float healthBefore = game.Player.Health, lossBefore = game.Player.DamageTaken;
            int perfectBefore = game.Player.PerfectDodges;
            PlayerHero player = game.Player;
            bool playerWasEnabled = player.enabled;
            Vector3 playerPosition = player.transform.position;
            Quaternion playerRotation = player.transform.rotation;
            var encounter = UnityEngine.Object.FindFirstObjectByType<EncounterObjectiveController>();
            bool encounterWasEnabled = encounter != null && encounter.enabled;
            GameObject borrowedFloor = null;
            NetworkEnemyAgent agent = null;
            EnemyProjectile captured = null;
            bool passed = true;
            // readyCase is the last case number the server accepted from the client, and result
            // stays -1 until the client's result byte arrives.
            int readyCase = 0;
            int result = -1;
            int cases = 0;
            int errors = 0;
            // Message names include the session, so both processes must be launched with the same
            // session argument for the handlers to receive anything.
            string readyMessage = "GroundReady-" + session;
            string resultMessage = "GroundResult-" + session;
            // Counts every error, exception or assert logged while subscribed. This includes the
            // probe's own LogError calls, such as a rejected readiness message, and any count
            // above zero fails the run.
            void Failure(string message, string trace, LogType type)
            {
                if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert) ++errors;
            }
            // Registered on the server for client messages. It accepts only the next case number
            // from a connected client and never more than CaseCount. For example, with readyCase 2
            // only the value 3 is accepted; a repeat or a skipped number is logged as an error and
            // also counted in errors.
            void ReadyFromServer(ulong sender, FastBufferReader reader)
            {
                reader.ReadValueSafe(out byte value);
                if (!manager.ConnectedClients.ContainsKey(sender) || value != readyCase + 1 || value > CaseCount)
                {
                    Debug.LogError("[RuneGroundLeaseReadyFailure] unexpected owned readiness sequence");
                    return;
                }
                readyCase = value;
                Debug.Log(string.Format("[RuneGroundLeaseReady] session={0} role=server case={1} frame={2} owner={3} previousCases={4} beforeOriginalSpawn=True loopbackOnly=True",
                    session, readyCase, Time.frameCount, agent.NetworkObjectId, cases));
            }
            void ResultFromServer(ulong sender, FastBufferReader reader)
            {
                reader.ReadValueSafe(out byte value);
                // A byte from an unknown sender is ignored, so result keeps its previous value.
                if (manager.ConnectedClients.ContainsKey(sender)) result = value;
            }
            // Subscribed before the try so the finally always has a matching unsubscribe.
            Application.logMessageReceived += Failure;
            // Installed as the spawn observer on the server; it keeps only authoritative
            // projectiles belonging to this game, and the last one spawned wins.
            void CaptureFromServer(EnemyProjectile projectile)
            {
                if (projectile.Game == game && projectile.DevelopmentAuthoritative) captured = projectile;
            }
            receptions.Clear();
            visualClockOrder = 0;
            try
            {
                // Unity defers Destroy to the end of the frame, so the one-frame yield lets the
                // launcher go away before the manager is reconfigured.
                if (NetworkSessionLauncher.Active != null) UnityEngine.Object.Destroy(NetworkSessionLauncher.Active);
                yield return null;
                manager.ConnectionApprovalCallback = null;
                // The new config has no player prefab, no scene management and no connection
                // approval. The protocol version comes from the arguments, so both processes must
                // pass the same value to connect.
                manager.NetworkConfig = new NetworkConfig
                {
                    NetworkTransport = manager.GetComponent<UnityTransport>(), PlayerPrefab = null,
                    EnableSceneManagement = false, ConnectionApproval = false,
                    ProtocolVersion = protocol, TickRate = 30
                };
                manager.AddNetworkPrefab(original);
                manager.GetComponent<UnityTransport>().SetConnectionData("127.0.0.1", port, "127.0.0.1");
                Time.timeScale = 1f;
                // With a fixed 1/60 s per frame, one simulated update advances flight time by
                // exactly 1/60. The outcome check relies on this: 2.5 minus 1/60 gives the
                // expected remaining time of 2.4833333.
                Time.captureDeltaTime = 1f / 60f;
                EnemyProjectile.DevelopmentGroundFixtureActive = true;
                Material material = null;
                // Borrows the shared material of the first scene surface that has a renderer with
                // a material, so the test floor looks like the real one; if none is found, the
                // cube keeps its default material.
                var surfaces = UnityEngine.Object.FindObjectsByType<RuneGroundSurface>(FindObjectsSortMode.None);
                for (int i = 0; i < surfaces.Length; ++i)
                {
                    Renderer renderer = surfaces[i].GetComponent<Renderer>();
                    if (!(renderer is null) && renderer.sharedMaterial != null) { material = renderer.sharedMaterial; break; }
                }
                // The cube is centred at y 9.9 and is 0.2 thick, so its top is at y 10.0. The
                // landing check compares against that height, and it covers an 8 by 8 area around
                // (0, -6).
                borrowedFloor = GameObject.CreatePrimitive(PrimitiveType.Cube);
                borrowedFloor.name = "Owned finite loopback rune floor";
                borrowedFloor.transform.position = new Vector3(0f, 9.9f, -6f);
                borrowedFloor.transform.localScale = new Vector3(8f, 0.2f, 8f);
                // The collider is switched off so physics collision plays no part; the server
                // check instead requires the flight step's surface to be the RuneGroundSurface
                // added below.
                borrowedFloor.GetComponent<Collider>().enabled = false;
                if (material != null) borrowedFloor.GetComponent<Renderer>().sharedMaterial = material;
                var borrowedSurface = borrowedFloor.AddComponent<RuneGroundSurface>();
                // Points the camera at the centre of the floor top so the screenshots show each
                // landing.
                camera.transform.position = new Vector3(0f, 14f, -12f);
                camera.transform.LookAt(new Vector3(0f, 10f, -6f));
                if (!(server ? manager.StartServer() : manager.StartClient())) throw new InvalidOperationException("Owned loopback start failed");
                Debug.Log(string.Format("[RuneGroundLoopbackStart] session={0} role={1} port={2} protocol={3} loopbackOnly=True playerPrefab=False sceneManagement=False",
                    session, server ? "server" : "client", port, protocol));
                if (server)
                {
                    manager.CustomMessagingManager.RegisterNamedMessageHandler(readyMessage, ReadyFromServer);
                    manager.CustomMessagingManager.RegisterNamedMessageHandler(resultMessage, ResultFromServer);
                    // One 25-second real-time window covers both waiting for the client to connect
                    // and waiting for its first readiness byte.
                    float promote = Time.realtimeSinceStartup + 25f;
                    while (manager.ConnectedClientsIds.Count != 1 && Time.realtimeSinceStartup < promote) yield return null;
                    if (manager.ConnectedClientsIds.Count != 1) throw new InvalidOperationException("Expected one owned client");
                    GameObject spawned = UnityEngine.Object.Instantiate(original);
                    // The enemy's AI component is turned off, and after spawning so is the network
                    // agent component; the probe fires projectiles itself instead.
                    spawned.GetComponent<EnemyAgent>().enabled = false;
                    agent = spawned.GetComponent<NetworkEnemyAgent>();
                    agent.ConfigureAndSpawn(game, new Vector3(6f, 1f, 6f), EnemyArchetype.RuneCaster, false, 0f, EliteModifier.None, 1f);
                    agent.enabled = false;
                    while (readyCase != 1 && Time.realtimeSinceStartup < promote) yield return null;
                    if (readyCase != 1) throw new InvalidOperationException("Owned client did not acknowledge original object");
                    // The observer is installed only now, so captured can only come from
                    // projectiles this loop spawns.
                    EnemyProjectile.DevelopmentSpawnObserver = CaptureFromServer;
                    // Reflection reads a private field and method by name. If either name is
                    // missing, GetField or GetMethod returns null and the following use throws,
                    // which ends the run through Run's catch with code 72.
                    NetworkVariable<NetworkRuneProjectileBatchState> runeState =
                        (NetworkVariable<NetworkRuneProjectileBatchState>)typeof(NetworkEnemyAgent)
                            .GetField("runeProjectiles", BindingFlags.Instance | BindingFlags.NonPublic)
                            .GetValue(agent);
                    MethodInfo presentation = typeof(NetworkEnemyAgent).GetMethod(
                        "PresentRuneProjectileResolutionRpc", BindingFlags.Instance | BindingFlags.NonPublic);
                    for (int ordinal = 1; ordinal <= CaseCount; ++ordinal)
                    {
                        // Each case gets a fresh 12-second window for the client to report ready
                        // for this case number.
                        promote = Time.realtimeSinceStartup + 12f;
                        while (readyCase != ordinal && Time.realtimeSinceStartup < promote) yield return null;
                        if (readyCase != ordinal) throw new InvalidOperationException("Owned client lease readiness absent");
                        // Odd cases are hits and even cases are dodges, and both are false without
                        // outcomes. For example, case 4 is a Bram dodge.
                        bool wantsHit = OutcomesEnabled && ordinal % 2 == 1;
                        bool wantsDodge = OutcomesEnabled && !wantsHit;
                        HeroRoleId role = CaseRole(ordinal);
                        if (OutcomesEnabled)
                        {
                            // The player is disabled before and after ResetRun and then placed
                            // near the floor centre at y 10, so the projectile's path is set by
                            // position alone. A dash starts only for dodge cases.
                            player.enabled = false;
                            if (encounter != null) encounter.enabled = false;
                            game.DevelopmentEndSpawnProtection();
                            player.ResetRun(HeroRoleCatalog.Get(role));
                            player.enabled = false;
                            player.transform.SetPositionAndRotation(new Vector3(0f, 10f, -5.95f), Quaternion.identity);
                            if (wantsDodge) player.DevelopmentBeginCombatDash();
                        }
                        float startHealth = player.Health;
                        float startLoss = player.DamageTaken;
                        int startPerfects = player.PerfectDodges;
                        int startSurvival = player.LastSurvivalSequence;
                        captured = null;
                        // Resolution sequence before this spawn; the case passes only if it
                        // advances by exactly one.
                        int pattern = agent.LastRuneProjectileResolutionSequence;
                        // In outcome mode the projectile starts 0.1 above the floor top and moves
                        // along (0,-1,1), down and toward the player. The 12 here matches the 12
                        // points of health and damage change expected on a hit below.
                        agent.SpawnRuneProjectile(game,
                            OutcomesEnabled ? new Vector3(0f, 10.1f, -5.6f) : new Vector3(0f, 10.5f, -6f),
                            new Vector3(0f, -1f, 1f), OutcomesEnabled ? 12 : 0, OutcomesEnabled ? 16 : 3, 2.5f,
                            ulong.MaxValue, null, 255, 0, true);
                        int spawn = agent.DevelopmentLastRuneProjectileSpawnSequence;
                        // The observer runs during SpawnRuneProjectile, so a null here means no
                        // authoritative projectile was created by that call.
                        if (captured == null) throw new InvalidOperationException("Original authoritative spawn absent");
                        captured.DevelopmentObserveNaturalRuneSource(agent.GetInstanceID(), spawn);
                        promote = Time.realtimeSinceStartup + 5f;
                        while (captured.gameObject.activeInHierarchy && Time.realtimeSinceStartup < promote) yield return null;
                        EnemyProjectile.DevelopmentFlightStep sim = captured.DevelopmentLastStep;
                        NetworkRuneProjectileState tuple =
                            default(NetworkRuneProjectileState);
                        // Looks through the four slots of the replicated batch for this spawn; if
                        // none matches, tuple stays default and the state checks fail.
                        for (int slot = 0; slot < 4; ++slot)
                            if (runeState.Value.Get(slot).SpawnSequence == spawn)
                                tuple = runeState.Value.Get(slot);
                        HostileProjectileResolution expected = wantsHit ? HostileProjectileResolution.Hit
                            : wantsDodge ? HostileProjectileResolution.Dodged : HostileProjectileResolution.None;
                        // Passing needs: a landing on the borrowed surface, exactly one party
                        // query, the expected resolution, an end point within 0.00002 of the floor
                        // top at y 10, a requested point at or below it, time left over, one lease
                        // release with clean state, and a resolution sequence one above its old
                        // value, recorded inactive with matching hit and dodge flags.
                        bool casePassed = sim.Ground && sim.Surface == borrowedSurface.GetInstanceID()
                            && sim.PartyQueries == 1 && sim.Resolution == expected
                            && Mathf.Abs(sim.To.y - 10f) < 0.00002f
                            && sim.Requested.y <= 10f
                            && sim.Remaining > 0f
                            && captured.DevelopmentLeaseReleases == 1 && captured.DevelopmentReturnedStateClean
                            && agent.LastRuneProjectileResolutionSequence == pattern + 1
                            && tuple.ResolutionSequence == pattern + 1 && tuple.ResolutionSpawnSequence == spawn
                            && !tuple.Active && tuple.Hit == wantsHit && tuple.Dodged == wantsDodge;
                        // Outcome cases also need exactly one update (2.5 - 1/60 = 2.4833333
                        // remaining), the role byte, a 12-point health loss and damage rise only
                        // on hits, one new perfect dodge only on dodges, and one new survival
                        // sequence either way.
                        if (OutcomesEnabled)
                            casePassed &= sim.Updates == 1 && Mathf.Abs(sim.Remaining - 2.4833333f) < 0.000001f
                                && tuple.ResolutionRole == (byte)role
                                && Mathf.Abs(startHealth - player.Health - (wantsHit ? 12 : 0)) < 0.00001f
                                && Mathf.Abs(player.DamageTaken - startLoss - (wantsHit ? 12 : 0)) < 0.00001f
                                && player.PerfectDodges - startPerfects == (wantsDodge ? 1 : 0)
                                && player.LastSurvivalSequence == startSurvival + 1;
                        passed &= casePassed;
                        ++cases;
                        if (OutcomesEnabled)
                            Debug.Log(string.Format(
                                "[RuneOutcomeServerCase] session={0} case={1} role={2} mode={3} frame={4} owner={5} spawn={6} resolution={7} projectile={8} surface={9} groundSegment={10} updates={11} remaining={12:R} queries={13} from={14} requested={15} point={16} actorCenter={17} healthLoss={18:R} damageDelta={19:R} rewards={20} releases={21} resolutionRole={22} passed={23} originalUpdate=True originalAuthorityCallback=True directResolution=False hit={24} dodged={25} duplicatesSent=2 heldPlayerUpdate=True fixedDeltaFixture=True",
                                session, ordinal, role, expected, sim.Frame, agent.NetworkObjectId, spawn,
                                tuple.ResolutionSequence, captured.GetInstanceID(), sim.Surface, sim.Ground,
                                sim.Updates, sim.Remaining, sim.PartyQueries,
                                sim.From.ToString("F6"), sim.Requested.ToString("F6"), sim.To.ToString("F6"),
                                (player.transform.position + Vector3.up * 0.45f).ToString("F6"),
                                startHealth - player.Health, player.DamageTaken - startLoss,
                                player.PerfectDodges - startPerfects, captured.DevelopmentLeaseReleases,
                                tuple.ResolutionRole, casePassed, tuple.Hit, tuple.Dodged));
                        else
                            Debug.Log(string.Format(
                                "[RuneGroundServerCase] session={0} case={1} frame={2} owner={3} spawn={4} resolution={5} projectile={6} surface={7} remaining={8:R} queries={9} point={10} passed={11} originalUpdate=True originalAuthorityCallback=True directResolution=False hit=False dodged=False duplicatesSent=2",
                                session, ordinal, sim.Frame, agent.NetworkObjectId, spawn, tuple.ResolutionSequence,
                                captured.GetInstanceID(), sim.Surface, sim.Remaining, sim.PartyQueries,
                                sim.To.ToString("F6"), casePassed));
                        // Sends the same resolution twice more. The client expects three
                        // resolution RPC receptions but only one counted resolution and one visual
                        // release, so repeated deliveries must not present twice.
                        presentation.Invoke(agent, new object[] { tuple });
                        presentation.Invoke(agent, new object[] { tuple });
                        if (OutcomesEnabled)
                        {
                            yield return new WaitForEndOfFrame();
                            Capture(string.Format("Server-{0}-{1}.png", role, expected));
                        }
                        // Pause before the next case so the client's checks and screenshot can
                        // finish before it reports ready again.
                        yield return new WaitForSecondsRealtime(1.3f);
                    }
                    // Waits up to 15 seconds for the client's result byte; if none arrives, result
                    // stays -1 and the run fails.
                    promote = Time.realtimeSinceStartup + 15f;
                    while (result < 0 && Time.realtimeSinceStartup < promote) yield return null;
                    passed &= result == 1;
                    yield return new WaitForSecondsRealtime(0.7f);
                }
                else
                {
                    float promote = Time.realtimeSinceStartup + 25f;
                    // Each frame, searches for a spawned agent that is not the server's own, and
                    // turns off its AI component once found.
                    while (agent == null && Time.realtimeSinceStartup < promote)
                    {
                        NetworkEnemyAgent[] agents = UnityEngine.Object.FindObjectsByType<NetworkEnemyAgent>(FindObjectsSortMode.None);
                        for (int index = 0; index < agents.Length; ++index)
                            if (agents[index].IsSpawned && !agents[index].IsServer)
                            {
                                agent = agents[index];
                                agent.GetComponent<EnemyAgent>().enabled = false;
                                break;
                            }
                        yield return null;
                    }
                    // Also fails if the client is no longer connected, even when an agent was
                    // found.
                    if (agent == null || !manager.IsConnectedClient) throw new InvalidOperationException("Original replicated object absent");
                    for (int ordinal = 1; ordinal <= CaseCount; ++ordinal)
                    {
                        bool wantsHit = OutcomesEnabled && ordinal % 2 == 1;
                        bool wantsDodge = OutcomesEnabled && !wantsHit;
                        // Counter baselines; every check below is a difference from these values,
                        // so earlier cases cannot affect later ones.
                        int spawnBefore = agent.RemoteRuneProjectilesSpawned;
                        int resolutionBefore = agent.RemoteRuneProjectileResolutions;
                        int hitEffectsBefore = EnemyProjectile.ReplicatedHitResolutionPresentations;
                        int dodgeEffectsBefore = EnemyProjectile.ReplicatedDodgeResolutionPresentations;
                        int expiryEffectsBefore = EnemyProjectile.ReplicatedExpiryResolutionPresentations;
                        int releasesBefore = EnemyProjectile.ReplicatedVisualResolutionReleases;
                        int autoBefore = EnemyProjectile.ReplicatedVisualAutoExpirations;
                        EnemyProjectile observed = null;
                        // activeMistake is set the first time the active visual is seen below the
                        // floor top at y 10, and the case requires it. cleanEveryFrame requires
                        // that on every active frame the visual has no game, zero damage, no
                        // authority, no ground contact and no party queries.
                        bool activeMistake = false;
                        bool cleanEveryFrame = true;
                        Debug.Log(string.Format("[RuneGroundLeaseReady] session={0} role=client case={1} frame={2} owner={3} previousCases={4} spawnBefore={5} resolutionBefore={6} beforeOriginalSpawn=True loopbackOnly=True",
                            session, ordinal, Time.frameCount, agent.NetworkObjectId, cases,
                            spawnBefore, resolutionBefore));
                        Send(manager, readyMessage, NetworkManager.ServerClientId, (byte)ordinal);
                        // Polls for up to 12 seconds, looking up the visual by using the case
                        // number as its spawn sequence.
                        float visible = Time.realtimeSinceStartup + 12f;
                        while (Time.realtimeSinceStartup < visible)
                        {
                            if (observed is null) observed = EnemyProjectile.DevelopmentFindVisual(agent.NetworkObjectId, ordinal);
                            // Logs the clock every polling frame with a state that carries only
                            // SpawnSequence, which is enough to pass RecordVisualClock's guards.
                            RecordVisualClock(agent, new NetworkRuneProjectileState { SpawnSequence = ordinal },
                                "case-poll", observed);
                            if (observed != null && observed.gameObject.activeInHierarchy)
                            {
                                var visualStep = observed.DevelopmentLastStep;
                                cleanEveryFrame &= observed.Game == null && observed.Damage == 0f
                                    && !observed.DevelopmentAuthoritative
                                    && !visualStep.Ground && visualStep.PartyQueries == 0;
                                if (observed.transform.position.y < 10f && !activeMistake)
                                {
                                    activeMistake = true;
                                    if (ordinal == 1)
                                    {
                                        yield return new WaitForEndOfFrame();
                                        Capture("Client-below-floor-before-notice.png");
                                    }
                                }
                            }
                            // Stops early once exactly one new resolution has been counted and the
                            // visual has deactivated.
                            if (agent.RemoteRuneProjectileResolutions == resolutionBefore + 1
                                && observed != null && !observed.gameObject.activeInHierarchy)
                                break;
                            yield return null;
                        }
                        // Extra real-time wait so deliveries that arrive after the visual is
                        // released are still added to the reception counters before they are
                        // checked.
                        yield return new WaitForSecondsRealtime(0.35f);
                        Reception reception;
                        receptions.TryGetValue(ordinal, out reception);
                        // TryGetValue leaves reception null when nothing arrived, and that fails
                        // the check. An expiry presentation is expected only in ground mode, and a
                        // hit or dodge presentation only in the matching outcome case. Each case
                        // needs exactly one visual release and no automatic expirations.
                        bool clientPassed = reception != null && reception.Owner == agent.NetworkObjectId
                            && reception.RpcSpawn >= 1
                            && reception.RpcResolution == 3
                            && reception.BatchResolution == 1
                            && reception.State.ResolutionSpawnSequence == ordinal
                            && reception.State.Hit == wantsHit && reception.State.Dodged == wantsDodge
                            && agent.RemoteRuneProjectilesSpawned == spawnBefore + 1
                            && agent.RemoteRuneProjectileResolutions == resolutionBefore + 1
                            && EnemyProjectile.ReplicatedExpiryResolutionPresentations
                            == expiryEffectsBefore + (OutcomesEnabled ? 0 : 1)
                            && EnemyProjectile.ReplicatedHitResolutionPresentations
                            == hitEffectsBefore + (wantsHit ? 1 : 0)
                            && EnemyProjectile.ReplicatedDodgeResolutionPresentations
                            == dodgeEffectsBefore + (wantsDodge ? 1 : 0)
                            && EnemyProjectile.ReplicatedVisualResolutionReleases == releasesBefore + 1
                            && EnemyProjectile.ReplicatedVisualAutoExpirations == autoBefore
                            && observed != null && observed.DevelopmentReturnedStateClean
                            && activeMistake && cleanEveryFrame;
                        // passed takes the result here and again below in outcome mode; the second
                        // fold adds only the role check.
                        passed &= clientPassed;
                        ++cases;
                        if (OutcomesEnabled)
                        {
                            clientPassed &= reception != null
                                && reception.State.ResolutionRole == (byte)CaseRole(ordinal);
                            passed &= clientPassed;
                            Debug.Log(string.Format(
                                "[RuneOutcomeClientCase] session={0} case={1} role={2} mode={3} frame={4} owner={5} spawn={6} resolution={7} projectile={8} rpcSpawn={9} rpcResolution={10} batchResolution={11} belowFloor={12} clean={13} passed={14} hitEffects={15} dodgeEffects={16} expiryEffects={17} releases={18} auto={19} resolutionRole={20} actualReceiver=True directPresentation=False",
                                session, ordinal, CaseRole(ordinal),
                                wantsHit ? "Hit" : "Dodged",
                                Time.frameCount, agent.NetworkObjectId,
                                ordinal,
                                reception != null ? reception.State.ResolutionSequence : 0,
                                observed != null ? observed.GetInstanceID() : 0,
                                reception != null ? reception.RpcSpawn : 0,
                                reception != null ? reception.RpcResolution : 0,
                                reception != null ? reception.BatchResolution : 0,
                                activeMistake, cleanEveryFrame, clientPassed,
                                EnemyProjectile.ReplicatedHitResolutionPresentations - hitEffectsBefore,
                                EnemyProjectile.ReplicatedDodgeResolutionPresentations - dodgeEffectsBefore,
                                EnemyProjectile.ReplicatedExpiryResolutionPresentations - expiryEffectsBefore,
                                EnemyProjectile.ReplicatedVisualResolutionReleases - releasesBefore,
                                EnemyProjectile.ReplicatedVisualAutoExpirations - autoBefore,
                                reception != null ? reception.State.ResolutionRole : (byte)255));
                            yield return new WaitForEndOfFrame();
                            Capture(string.Format("Client-{0}-{1}-after-notice.png", CaseRole(ordinal),
                                wantsHit ? "Hit" : "Dodged"));
                        }
                        else
                        {
                            Debug.Log(string.Format(
                                "[RuneGroundClientCase] session={0} case={1} frame={2} owner={3} spawn={4} resolution={5} projectile={6} rpcSpawn={7} rpcResolution={8} batchResolution={9} belowFloor={10} clean={11} passed={12} effects={13} releases={14} auto={15} actualReceiver=True directPresentation=False",
                                session, ordinal, Time.frameCount, agent.NetworkObjectId,
                                ordinal,
                                reception != null ? reception.State.ResolutionSequence : 0,
                                observed != null ? observed.GetInstanceID() : 0,
                                reception != null ? reception.RpcSpawn : 0,
                                reception != null ? reception.RpcResolution : 0,
                                reception != null ? reception.BatchResolution : 0,
                                activeMistake, cleanEveryFrame, clientPassed,
                                EnemyProjectile.ReplicatedExpiryResolutionPresentations - expiryEffectsBefore,
                                EnemyProjectile.ReplicatedVisualResolutionReleases - releasesBefore,
                                EnemyProjectile.ReplicatedVisualAutoExpirations - autoBefore));
                        }
                        // The first case also saves a generic after-notice screenshot, in both
                        // modes.
                        if (ordinal == 1)
                        {
                            yield return new WaitForEndOfFrame();
                            Capture("Client-after-notice.png");
                        }
                    }
                    // The client includes its own logged error count in the byte it sends; the
                    // server adds its own errors only in the final summary.
                    passed &= errors == 0;
                    Send(manager, resultMessage, NetworkManager.ServerClientId, passed ? (byte)1 : (byte)0);
                    yield return new WaitForSecondsRealtime(0.5f);
                }
                // Runs where no damage is expected must leave health, damage taken and perfect
                // dodges unchanged. The server in outcome mode is skipped because its hits and
                // ResetRun change them on purpose.
                if (!OutcomesEnabled || !server) passed &= game.Player.Health == healthBefore
                    && game.Player.DamageTaken == lossBefore && game.Player.PerfectDodges == perfectBefore;
            }
            finally
            {
                // Runs on normal completion and also when an exception unwinds through the try. It
                // undoes changes in this order: message handlers, the server's spawned agent, the
                // network session, the floor, then time, fixture flags, camera, player, encounter
                // and log hook.
                manager.CustomMessagingManager?.UnregisterNamedMessageHandler(readyMessage);
                manager.CustomMessagingManager?.UnregisterNamedMessageHandler(resultMessage);
                if (agent != null && agent.IsServer && agent.IsSpawned) agent.NetworkObject.Despawn();
                if (manager.IsListening) manager.Shutdown();
                // Hidden at once because Unity's Destroy only takes effect at the end of the
                // frame.
                if (borrowedFloor != null) { borrowedFloor.SetActive(false); UnityEngine.Object.Destroy(borrowedFloor); }
                Time.captureDeltaTime = captureDelta;
                Time.timeScale = scale;
                EnemyProjectile.DevelopmentGroundFixtureActive = fixtureOwned;
                EnemyProjectile.DevelopmentSpawnObserver = observer;
                camera.transform.SetPositionAndRotation(cameraPosition, cameraRotation);
                player.transform.SetPositionAndRotation(playerPosition, playerRotation);
                player.enabled = playerWasEnabled;
                if (encounter != null) encounter.enabled = encounterWasEnabled;
                Application.logMessageReceived -= Failure;
            }
            // The summary passes only if every case ran, no errors were logged, and each check
            // held.
            Debug.Log(string.Format(
                "[{0}] session={1} role={2} cases={3}/{4} errors={5} passed={6} fixedDelta=60 loopbackOnly=True networkDelivery=True internet=False naturalCombat=False physicsCollision=False physicalInput=False presentMatched=False leaseReadyHandshake=True",
                OutcomesEnabled ? "RuneOutcomeLoopbackProbe" : "RuneGroundLoopbackProbe",
                session, server ? "server" : "client", cases, CaseCount, errors,
                passed && cases == CaseCount && errors == 0));
            // Exits with 0 on pass and otherwise with 72, the same code used for prerequisite and
            // exception failures.
            Application.Quit(passed && cases == CaseCount && errors == 0 ? 0 : 72);
        }
    }
}
