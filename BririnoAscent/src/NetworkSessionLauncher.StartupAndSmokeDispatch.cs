/*
 * Starts and configures the networked session and runs development checks chosen on the command
 * line. Awake finds or creates the NetworkManager, attaches the resolved transport and reads
 * migration test settings. Start then launches at most one smoke coroutine, picked by exact
 * command-line flags, plus one frame-capture coroutine for each capture-directory argument. The
 * smoke coroutines shown here start a host or client, poll against real-time deadlines, log one
 * tagged verdict line, shut the session down and quit with 0 or a fixed failure code.
 * UpdateNetworkDiagnostics keeps smoothed round-trip and jitter figures, and the recovery capture
 * helpers write PNG stills and fold per-stage checks into shared pass flags.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using Unity.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Bririno.Ascent;

public partial class NetworkSessionLauncher : MonoBehaviour
{
    /// <summary>
    /// Takes a round-trip sample at most every half second of unscaled time, so pausing or slowing
    /// game time does not stop the sampling. The round-trip figure is an exponential moving average
    /// with weight .25 toward each new sample. The jitter figure is a second average with weight
    /// .2, fed by the gap between the new sample and the previous average. Example: a previous
    /// average of 100 and a sample of 140 give a round trip of 110, and jitter moves from 0 toward
    /// 40, reaching 8.
    /// </summary>
    private void UpdateNetworkDiagnostics()
    {
        diagnosticsSampleRemaining -= Time.unscaledDeltaTime;
        if (diagnosticsSampleRemaining > 0f)
            return;
        // The countdown is reset to a flat .5 rather than having .5 added to it, so a long frame
        // does not cause catch-up samples.
        diagnosticsSampleRemaining = .5f;
        // With no running session or no transport, both averages drop to zero. That zero is what
        // the next live sample uses to reseed the average.
        if (!IsRunning || transport == null)
        {
            smoothedRoundTripTimeMs = 0f;
            smoothedJitterMs = 0f;
            return;
        }
        // A host keeps the worst round trip across its remote clients and skips its own id. A
        // client only measures its link to the server.
        ulong worstRoundTripTicks = 0;
        if (IsHost)
        {
            foreach (var clientId in manager.ConnectedClientsIds)
                if (clientId != manager.LocalClientId)
                    worstRoundTripTicks = Math.Max(
                        worstRoundTripTicks,
                        transport.GetCurrentRtt(clientId));
        }
        else
            worstRoundTripTicks = transport.GetCurrentRtt(NetworkManager.ServerClientId);
        // A zero reading means nothing was measured, for example on a host with no remote clients.
        // The averages keep their last values instead of being dragged toward zero.
        if (worstRoundTripTicks == 0)
            return;
        // The sample is capped at 5000 so a single extreme reading cannot push the average far
        // off. The cap also applies to the peak.
        float sample = Mathf.Min(worstRoundTripTicks, 5000f);
        // On the first sample after a reset, the previous value is the sample itself. The average
        // then starts exactly at that sample, and that step feeds zero into the jitter average.
        float previous = smoothedRoundTripTimeMs <= 0f ? sample : smoothedRoundTripTimeMs;
        smoothedRoundTripTimeMs = Mathf.Lerp(previous, sample, .25f);
        smoothedJitterMs = Mathf.Lerp(smoothedJitterMs,
            Mathf.Abs(sample - previous), .2f);
        // The peak only ever rises. Nothing in this method lowers it.
        peakRoundTripTimeMs = Mathf.Max(peakRoundTripTimeMs, sample);
    }

    /// <summary>
    /// Registers this instance as Active and makes sure a NetworkManager exists. A new manager is
    /// created on its own GameObject that survives scene loads.
    /// </summary>
    private void Awake()
    {
        Active = this;
        manager = FindFirstObjectByType<NetworkManager>();
        if (manager == null)
        {
            GameObject managerObject = new("ASCENT_NETWORK_SESSION");
            DontDestroyOnLoad(managerObject);
            manager = managerObject.AddComponent<NetworkManager>();
        }

        // Platform services are initialized before the transport provider is resolved, and the
        // transport is attached to the manager's GameObject. Both happen before ConfigureNetwork,
        // which runs last and can rely on manager and transport being set.
        PlatformServices.Initialize();
        transportProvider = NetworkTransportProviderRegistry.Resolve();
        transport = transportProvider.Attach(manager.gameObject);
        ascentGame ??= FindFirstObjectByType<AscentGame>();
        // The delay argument is read in milliseconds and turned into seconds, clamped to 0 to 4.
        // For example, 1500 gives 1.5 and 9000 gives 4.
        developmentMigrationAckDelay = Mathf.Clamp(
            SmokeArgumentInt("-ascentMigrationAckDelayMs=") / 1000f, 0f, 4f);
        // The flag must appear as an exact, whole argument. A value suffix such as "=1" would not
        // match.
        developmentDropMigrationAckOnce = Array.IndexOf(
            Environment.GetCommandLineArgs(), "-ascentMigrationDropAckOnce") >= 0;
        ConfigureNetwork();
    }

    /// <summary>
    /// Lets a validation run force a recovery transition stage directly. It only works in the
    /// run-loop or revive-approach validation scopes and while no session is running. Otherwise it
    /// returns false and changes nothing.
    /// </summary>
    public bool DevelopmentSetRecoveryInputStage(
        HostRecoveryTransitionStage stage)
    {
        if (!(DevelopmentStorageScope.RunLoopValidation ||
              DevelopmentStorageScope.ReviveApproachValidation) || IsRunning)
            return false;
        SetRecoveryTransitionStage(stage);
        return true;
    }

    /// <summary>
    /// Only takes effect on a pure client that is connected. A host, a server or a disconnected
    /// peer ignores the call.
    /// </summary>
    public void DevelopmentReceiveFocusedHostReady()
    {
        if (!BossRuneAdaptSequenceOnlySmoke() || manager == null ||
            !manager.IsConnectedClient || manager.IsServer)
            return;
        developmentFocusedHostReady = true;
        Debug.Log($"[FocusedHostReadyReceived] time={Time.realtimeSinceStartup:F3}");
    }

    /// <summary>
    /// Server side of the focused smoke result exchange. It only accepts results from a spawned
    /// player that belongs to a connected remote client, and the host's own player is refused.
    /// </summary>
    public void DevelopmentReceiveFocusedSmokeResult(CoopNetworkPlayer player,
        bool passed)
    {
        if (!BossRuneAdaptSequenceOnlySmoke() || manager == null ||
            !manager.IsServer || player == null || !player.IsSpawned ||
            player.OwnerClientId == manager.LocalClientId ||
            !manager.ConnectedClients.ContainsKey(player.OwnerClientId))
            return;
        // Only the first result from each client counts. Later or repeated reports are dropped, so
        // a pass cannot be overwritten by a fail, or the reverse.
        if (developmentFocusedResults.ContainsKey(player.OwnerClientId))
            return;
        developmentFocusedResults.Add(player.OwnerClientId, passed);
        Debug.Log(
            $"[FocusedClientResultReceived] client={player.OwnerClientId} " +
            $"role={player.RoleId} passed={passed} time={Time.realtimeSinceStartup:F3}");
    }

    /// <summary>
    /// This and the following flag helpers read the process arguments on every call and test for an
    /// exact whole-argument match.
    /// </summary>
    private static bool RecoveryVisualCaptureEnabled() =>
        Array.IndexOf(Environment.GetCommandLineArgs(),
            "-ascentRecoveryVisualCapture") >= 0;

    private static bool MigrationObjectiveVisualCaptureEnabled() =>
        Array.IndexOf(Environment.GetCommandLineArgs(),
            "-ascentMigrationObjectiveVisualCapture") >= 0;

    private static bool MigrationPartyPauseReview() =>
        Array.IndexOf(Environment.GetCommandLineArgs(),
            "-ascentMigrationPartyPauseReview") >= 0;

    private static bool MigrationPartyWorldOcclusionReview() =>
        Array.IndexOf(Environment.GetCommandLineArgs(),
            "-ascentMigrationPartyWorldOcclusionReview") >= 0;

    private static bool MigrationDoubleSealSmoke() =>
        Array.IndexOf(Environment.GetCommandLineArgs(),
            "-ascentMigrationDoubleSealSmoke") >= 0;

    /// <summary>
    /// Writes one PNG of the rendered screen and returns its path. The output folder defaults to
    /// MigrationObjective under the persistent data path. A prefixed argument can override it, and
    /// the last matching argument wins because the loop keeps overwriting.
    /// </summary>
    private static string CaptureMigrationObjectiveFrame(string filename)
    {
        string directory = System.IO.Path.Combine(Application.persistentDataPath,
            "CombatCaptures", "MigrationObjective");
        foreach (var argument in Environment.GetCommandLineArgs())
            if (argument.StartsWith("-ascentMigrationObjectiveCaptureDirectory=",
                StringComparison.Ordinal))
                directory = argument["-ascentMigrationObjectiveCaptureDirectory=".Length..];
        // Creating a folder that already exists is harmless, so the call runs on every capture.
        System.IO.Directory.CreateDirectory(directory);
        string path = System.IO.Path.Combine(directory, filename);
        // The next four frames are marked as excluded from performance sampling, so the capture's
        // own cost is kept out of the frame timings.
        FramePerformanceSampler.ExcludeNextCaptureFrames(4);
        var texture = ScreenCapture.CaptureScreenshotAsTexture();
        // A missing texture is treated as an error rather than writing an empty file.
        if (texture == null)
            throw new InvalidOperationException("Migration objective capture produced no rendered texture.");
        try
        {
            System.IO.File.WriteAllBytes(path, texture.EncodeToPNG());
        }
        finally
        {
            // The texture is destroyed in a finally block, so a failed write does not leave it
            // allocated.
            UnityEngine.Object.Destroy(texture);
        }
        return path;
    }

    /// <summary>
    /// Captures and checks one recovery transition stage. Each stage except Reconnecting waits .1 s
    /// first, then the coroutine waits for the end of the frame so the screenshot includes the
    /// rendered overlay.
    /// </summary>
    private IEnumerator CaptureRecoveryStage(HostRecoveryTransitionStage stage, int sequence)
    {
        if (stage != HostRecoveryTransitionStage.Reconnecting)
            yield return new WaitForSecondsRealtime(.1f);
        yield return new WaitForEndOfFrame();
        // If another stage or sequence has started during the waits, this capture is stale and is
        // abandoned without touching any flags.
        if (recoveryTransitionStage != stage || recoveryTransitionSequence != sequence)
            yield break;
        var ui = FindFirstObjectByType<AscentRuntimeUi>();
        if (ui == null || !ui.RecoveryTransitionVisible)
            yield break;
        // Each captured stage sets its own bit, keyed by the enum value. For example, a stage
        // whose value is 2 sets 0x4. The resumed-control log prints the final mask.
        recoveryVisualCaptureMask |= 1 << (byte)stage;
        if (stage == HostRecoveryTransitionStage.Complete)
            recoveryVisualCompleteMessagePassed = ui.RecoveryCompleteMessageConsistent;
        // The progress-mesh and presentation flags are combined with AND. Once any stage fails,
        // the run stays failed for every later stage.
        recoveryVisualProgressMeshPassed &=
            ui.DevelopmentRecoveryProgressMeshMatches(out float renderedProgress);
        bool presentationMatch = ui.DevelopmentRecoveryPresentationMatches(
            stage, sequence, out string presentation);
        // The overlay must match the current stage and sequence, and it must not also match the
        // previous sequence or the None stage. This shows that old or empty state is not being
        // shown instead.
        bool staleRejected =
            !ui.DevelopmentRecoveryPresentationMatches(
                stage, sequence - 1, out _) &&
            !ui.DevelopmentRecoveryPresentationMatches(
                HostRecoveryTransitionStage.None, sequence, out _);
        recoveryVisualPresentationPassed &= presentationMatch && staleRejected;
        // The file name puts a two-digit sequence first, so stills sort in order. For example,
        // sequence 3 at Complete gives "03-Complete.png".
        string path = RequestRecoveryVisualCapture($"{sequence:D2}-{stage}.png");
        Debug.Log(
            $"[RecoveryVisualCapture] stage={stage} locked={IsRecoveryInputLocked} " +
            $"fade={CombatCameraFeedback.RecoveryFadeAlpha:F3} " +
            $"completeMessage={recoveryVisualCompleteMessagePassed} " +
            $"renderedProgress={renderedProgress:F3} meshMatch={recoveryVisualProgressMeshPassed} " +
            $"presentationMatch={presentationMatch} staleRejected={staleRejected} " +
            $"{presentation} size={Screen.width}x{Screen.height} path={path}");
    }

    /// <summary>
    /// Same capture steps as the migration objective helper, but the default folder is Recovery and
    /// it has its own override prefix. Callers wait for the end of the frame before calling it.
    /// </summary>
    private static string RequestRecoveryVisualCapture(string filename)
    {
        string directory = System.IO.Path.Combine(Application.persistentDataPath,
            "CombatCaptures", "Recovery");
        foreach (var argument in Environment.GetCommandLineArgs())
            if (argument.StartsWith("-ascentRecoveryCaptureDirectory=",
                StringComparison.Ordinal))
                directory = argument["-ascentRecoveryCaptureDirectory=".Length..];
        System.IO.Directory.CreateDirectory(directory);
        string path = System.IO.Path.Combine(directory, filename);
        FramePerformanceSampler.ExcludeNextCaptureFrames(4);
        var texture = ScreenCapture.CaptureScreenshotAsTexture();
        if (texture == null)
            throw new InvalidOperationException("Recovery capture produced no rendered texture.");
        try
        {
            System.IO.File.WriteAllBytes(path, texture.EncodeToPNG());
        }
        finally
        {
            UnityEngine.Object.Destroy(texture);
        }
        return path;
    }

    /// <summary>
    /// Checks that control really returns after recovery. It waits up to 4 s for the transition to
    /// hide, then drives the hero, releases it and checks the camera and fade.
    /// </summary>
    private IEnumerator VerifyRecoveredVisualControl()
    {
        float deadline = Time.realtimeSinceStartup + 4f;
        while (IsRecoveryTransitionVisible && Time.realtimeSinceStartup < deadline)
            yield return null;
        var game = FindFirstObjectByType<AscentGame>();
        var hero = game?.Player;
        if (hero == null)
            yield break;
        Vector3 start = hero.transform.position;
        // The push heads toward the world origin on the ground plane. At or near the origin this
        // vector is too short to use, so the hero is pushed along +X instead.
        Vector2 inward = new Vector2(-start.x, -start.z).normalized;
        if (inward.sqrMagnitude < .1f)
            inward = Vector2.right;
        // Input is held for .45 s of real time and must move the hero more than .3 units.
        float until = Time.realtimeSinceStartup + .45f;
        while (Time.realtimeSinceStartup < until)
        {
            hero.SetVirtualMove(inward);
            yield return null;
        }
        hero.SetVirtualMove(Vector2.zero);
        float distance = Vector3.Distance(start, hero.transform.position);
        // After release, .25 s lets the hero settle. The following .2 s must then show less than
        // .03 units of drift, which shows that the virtual input was actually cleared.
        yield return new WaitForSecondsRealtime(.25f);
        Vector3 stoppedAt = hero.transform.position;
        yield return new WaitForSecondsRealtime(.2f);
        float releasedDrift = Vector3.Distance(stoppedAt, hero.transform.position);
        FollowCamera camera = FindFirstObjectByType<FollowCamera>();
        bool cameraBound = camera != null && camera.Target == hero.transform;
        // The pass also needs the overlay hidden, input unlocked, the hero alive, the camera
        // following this hero and the fade at effectively zero.
        recoveryVisualControlPassed = !IsRecoveryTransitionVisible &&
            !IsRecoveryInputLocked && !hero.IsDefeated &&
            distance > .3f && releasedDrift < .03f && cameraBound &&
            CombatCameraFeedback.RecoveryFadeAlpha < .001f;
        // The end-of-frame wait lets the resumed still show the rendered frame. The result is
        // stored before the capture, so a capture exception leaves the verdict already set.
        yield return new WaitForEndOfFrame();
        string path = RequestRecoveryVisualCapture("05-Resumed.png");
        yield return new WaitForSecondsRealtime(.5f);
        Debug.Log(
            $"[RecoveryVisualControlSmoke] distance={distance:F3} releasedDrift={releasedDrift:F3} " +
            $"cameraBound={cameraBound} fade={CombatCameraFeedback.RecoveryFadeAlpha:F3} " +
            $"mask=0x{recoveryVisualCaptureMask:X} completeMessage={recoveryVisualCompleteMessagePassed} " +
            $"passed={recoveryVisualControlPassed} path={path}");
    }

    /// <summary>
    /// Starts a focused-combat capture for every argument with the capture-directory prefix, so
    /// more than one can run at once.
    /// </summary>
    private void Start()
    {
        string[] commandLine = Environment.GetCommandLineArgs();
        foreach (var argument in commandLine)
            if (argument.StartsWith("-ascentCombatCaptureDirectory=", StringComparison.Ordinal))
                StartCoroutine(CaptureFocusedCombatFrames(
                    argument["-ascentCombatCaptureDirectory=".Length..]));
        // The chain starts at most one smoke coroutine: the first exact flag match wins. Order
        // only matters when several flags are given together. With no matching flag, nothing is
        // started. The replacement and follower flags start the same routine.
        if (Array.IndexOf(commandLine, "-ascentNetworkMigrationTrioHostSmoke") >= 0)
            StartCoroutine(HostMigrationRosterIdentitySmoke(3));
        else if (Array.IndexOf(commandLine, "-ascentNetworkMigrationHostSmoke") >= 0)
            StartCoroutine(HostMigrationRosterIdentitySmoke(2));
        else if (Array.IndexOf(commandLine, "-ascentNetworkMigrationClientSmoke") >= 0)
            StartCoroutine(RunMigrationPlanClientSmokeTest());
        else if (Array.IndexOf(commandLine, "-ascentNetworkMigrationReplacementSmoke") >= 0)
            StartCoroutine(MigrationFollowerSmokeRoutine());
        else if (Array.IndexOf(commandLine, "-ascentNetworkMigrationFollowerSmoke") >= 0)
            StartCoroutine(MigrationFollowerSmokeRoutine());
        else if (Array.IndexOf(commandLine, "-ascentNetworkModerationHostSmoke") >= 0)
            StartCoroutine(RunModerationHostSmokeTest());
        else if (Array.IndexOf(commandLine, "-ascentNetworkModerationClientSmoke") >= 0)
            StartCoroutine(RunModerationClientSmokeTest());
        else if (Array.IndexOf(commandLine, "-ascentNetworkKickHostSmoke") >= 0)
            StartCoroutine(RunKickHostSmokeTest());
        else if (Array.IndexOf(commandLine, "-ascentNetworkKickClientSmoke") >= 0)
            StartCoroutine(RunKickClientSmokeTest());
        else if (Array.IndexOf(commandLine, "-ascentNetworkBossHazardPatternHostSmoke") >= 0)
            StartCoroutine(NetworkBossHazardPatternHostSmoke());
        else if (Array.IndexOf(commandLine, "-ascentNetworkBossHazardPatternClientSmoke") >= 0)
            StartCoroutine(RunNetworkBossHazardClientSmoke());
        else if (Array.IndexOf(commandLine, "-ascentNetworkWardenShatterHostSmoke") >= 0)
            StartCoroutine(ExerciseWardenPrismShatterHost());
        else if (Array.IndexOf(commandLine, "-ascentNetworkWardenShatterClientSmoke") >= 0)
            StartCoroutine(ExerciseWardenPrismShatterClient());
        else if (Array.IndexOf(commandLine, "-ascentNetworkReviveHandoffHostSmoke") >= 0)
            StartCoroutine(RunNetworkReviveHandoffHostSmokeTest());
        else if (Array.IndexOf(commandLine, "-ascentNetworkReviveHandoffPrimarySmoke") >= 0)
            StartCoroutine(SmokeSequence(false));
        else if (Array.IndexOf(commandLine, "-ascentNetworkReviveHandoffSecondarySmoke") >= 0)
            StartCoroutine(SmokeSequence(true));
        else if (Array.IndexOf(commandLine, "-ascentNetworkIntentionalLeaveHostSmoke") >= 0)
            StartCoroutine(IntentionalLeaveHostSmoke());
        else if (Array.IndexOf(commandLine, "-ascentNetworkIntentionalLeaveObserverSmoke") >= 0)
            StartCoroutine(IntentionalLeaveObserverSmoke());
        else if (Array.IndexOf(commandLine, "-ascentNetworkIntentionalLeaveClientSmoke") >= 0)
            StartCoroutine(IntentionalLeaveGrantClientSmoke());
        else if (Array.IndexOf(commandLine, "-ascentNetworkLateResultHostSmoke") >= 0)
            StartCoroutine(RunNetworkLateResultHostSmokeTest());
        else if (Array.IndexOf(commandLine, "-ascentNetworkLateResultClientSmoke") >= 0)
            StartCoroutine(SmokeLateResultClientOrDisableMenu(true));
        else if (Array.IndexOf(commandLine, "-ascentNetworkLateResultObserverSmoke") >= 0)
            StartCoroutine(SmokeLateResultClientOrDisableMenu(false));
        else if (Array.IndexOf(commandLine, "-ascentNetworkPartyDefeatHostSmoke") >= 0)
            StartCoroutine(RunNetworkPartyDefeatHostSmokeTest());
        else if (Array.IndexOf(commandLine, "-ascentNetworkPartyDefeatReconnectSmoke") >= 0)
            StartCoroutine(SmokePartyDefeatClientOrDisableMenu(true));
        else if (Array.IndexOf(commandLine, "-ascentNetworkPartyDefeatObserverSmoke") >= 0)
            StartCoroutine(SmokePartyDefeatClientOrDisableMenu(false));
        else if (Array.IndexOf(commandLine, "-ascentNetworkBleedoutReconnectHostSmoke") >= 0)
            StartCoroutine(RunHostDuringBleedoutAbandonSmoke());
        else if (Array.IndexOf(commandLine, "-ascentNetworkBleedoutReconnectClientSmoke") >= 0)
            StartCoroutine(RunClientDuringBleedoutAbandonSmoke());
        else if (Array.IndexOf(commandLine, "-ascentNetworkBleedoutHostSmoke") >= 0)
            StartCoroutine(RunHostDuringBossBleedoutSmoke());
        else if (Array.IndexOf(commandLine, "-ascentNetworkBleedoutClientSmoke") >= 0)
            StartCoroutine(RunClientDuringBossBleedoutSmoke());
        else if (Array.IndexOf(commandLine, "-ascentNetworkReviveInterruptHostSmoke") >= 0)
            StartCoroutine(HostReviveStartupSmoke());
        else if (Array.IndexOf(commandLine, "-ascentNetworkReviveInterruptClientSmoke") >= 0)
            StartCoroutine(ClientReviveStartupSmoke());
        else if (Array.IndexOf(commandLine, "-ascentNetworkReviveApproachHostSmoke") >= 0)
            StartCoroutine(RunNetworkReviveApproachHostSmokeTest());
        else if (Array.IndexOf(commandLine, "-ascentNetworkReviveApproachClientSmoke") >= 0)
            StartCoroutine(ReviveApproachClientSmoke());
        else if (Array.IndexOf(commandLine, "-ascentNetworkDownedPresentationHostSmoke") >= 0)
            StartCoroutine(RunNetworkDownedPresentationHostSmokeTest());
        else if (Array.IndexOf(commandLine, "-ascentNetworkDownedPresentationClientSmoke") >= 0)
            StartCoroutine(SmokeRevivePresentationClientOrDisableMenu());
        else if (Array.IndexOf(commandLine, "-ascentSpecialistRelicVoteVisualCapture") >= 0)
            StartCoroutine(SmokeSpecialistRelicVoteCapture());
        else if (Array.IndexOf(commandLine, "-ascentNetworkSpecialistVoteLifecycleHostSmoke") >= 0)
            StartCoroutine(RunNetworkSpecialistVoteLifecycleHostSmoke());
        else if (Array.IndexOf(commandLine, "-ascentNetworkSpecialistVoteLifecycleClientSmoke") >= 0)
            StartCoroutine(RunNetworkSpecialistVoteLifecycleClientSmoke());
        else if (Array.IndexOf(commandLine, "-ascentNetworkSpecialistHostSmoke") >= 0)
            StartCoroutine(DevelopmentVerifySpecialistRelicHostOnHost());
        else if (Array.IndexOf(commandLine, "-ascentNetworkSpecialistClientSmoke") >= 0)
            StartCoroutine(DevelopmentVerifySpecialistRelicReconnectOnClient());
        else if (Array.IndexOf(commandLine, "-ascentNetworkVaultHostSmoke") >= 0)
            StartCoroutine(RunNetworkVaultHostSmokeTest());
        else if (Array.IndexOf(commandLine, "-ascentNetworkVaultClientSmoke") >= 0)
            StartCoroutine(RunNetworkVaultClientSmoke());
        else if (Array.IndexOf(commandLine, "-ascentNetworkWardHostSmoke") >= 0)
            StartCoroutine(SmokeHost());
        else if (Array.IndexOf(commandLine, "-ascentNetworkWardClientSmoke") >= 0)
            StartCoroutine(SmokeClient());
        else if (Array.IndexOf(commandLine, "-ascentNetworkMoonwellHostSmoke") >= 0)
            StartCoroutine(RunNetworkMoonwellHostSmokeTest());
        else if (Array.IndexOf(commandLine, "-ascentNetworkMoonwellClientSmoke") >= 0)
            StartCoroutine(SmokeMoonwellClientOrDisableMenu());
        else if (Array.IndexOf(commandLine, "-ascentNetworkEnemyInitialConfigHostSmoke") >= 0)
            StartCoroutine(RunNetworkEnemyInitialConfigHostSmokeTest());
        else if (Array.IndexOf(commandLine, "-ascentNetworkEnemyInitialConfigClientSmoke") >= 0)
            StartCoroutine(RunNetworkEnemyInitialConfigClientSmokeTest(false));
        else if (Array.IndexOf(commandLine, "-ascentNetworkEnemyLateJoinHostSmoke") >= 0)
            StartCoroutine(RunNetworkEnemyLateJoinHostSmokeTest());
        else if (Array.IndexOf(commandLine, "-ascentNetworkEnemyLateJoinClientSmoke") >= 0)
            StartCoroutine(RunNetworkEnemyInitialConfigClientSmokeTest(true));
        else if (Array.IndexOf(commandLine, "-ascentNetworkEnemyReconnectHostSmoke") >= 0)
            StartCoroutine(RunNetworkEnemyReconnectHostSmokeTest());
        else if (Array.IndexOf(commandLine, "-ascentNetworkEnemyReconnectClientSmoke") >= 0)
            StartCoroutine(RunNetworkEnemyReconnectClientSmokeTest());
        else if (Array.IndexOf(commandLine, "-ascentNetworkSpecialistLateJoinHostSmoke") >= 0)
            StartCoroutine(RunSpecialistLateJoinHost());
        else if (Array.IndexOf(commandLine, "-ascentNetworkSpecialistLateJoinClientSmoke") >= 0)
            StartCoroutine(RunLateSpecialistJoinClient());
        else if (Array.IndexOf(commandLine, "-ascentNetworkRuneLateJoinHostSmoke") >= 0)
            StartCoroutine(RunNetworkRuneLateJoinHostSmokeTest());
        else if (Array.IndexOf(commandLine, "-ascentNetworkRuneLateJoinClientSmoke") >= 0)
            StartCoroutine(RunNetworkRuneLateJoinClientSmokeTest());
        else if (Array.IndexOf(commandLine, "-ascentNetworkRuneReconnectHostSmoke") >= 0)
            StartCoroutine(RunNetworkRuneReconnectHostSmokeTest());
        else if (Array.IndexOf(commandLine, "-ascentNetworkRuneReconnectClientSmoke") >= 0)
            StartCoroutine(DevelopmentVerifyBossRuneReconnectOnClient());
        else if (Array.IndexOf(commandLine, "-ascentNetworkRuneMigrationStateHostSmoke") >= 0)
            StartCoroutine(RunNetworkRuneMigrationStateHostSmokeTest());
        else if (Array.IndexOf(commandLine, "-ascentNetworkSpecialistTrioHostSmoke") >= 0)
            StartCoroutine(RunNetworkSpecialistTrioHostSmoke());
        else if (Array.IndexOf(commandLine, "-ascentNetworkSpecialistTrioClientSmoke") >= 0)
            StartCoroutine(RunSpecialistTrioRelicClient());
        else if (Array.IndexOf(commandLine, "-ascentNetworkPairHostSmoke") >= 0)
            StartCoroutine(Run(this, 2));
        else if (Array.IndexOf(commandLine, "-ascentNetworkTrioHostSmoke") >= 0)
            StartCoroutine(Run(this, 3));
        else if (Array.IndexOf(commandLine, "-ascentNetworkClientSmoke") >= 0)
            StartCoroutine(RunClientSmoke());
        else if (Array.IndexOf(commandLine, "-ascentNetworkHostSmoke") >= 0)
            StartCoroutine(Run(this, 1));
    }

    /// <summary>
    /// Host side of the timed vault smoke. It needs three connected players, drives every player
    /// onto each of the three seals in turn and checks the seal mask, progress, shard bonus and
    /// replicated snapshot. It quits with 0 on pass or 82 on fail.
    /// </summary>
    private IEnumerator RunNetworkVaultHostSmokeTest()
    {
        var game = ascentGame ?? (ascentGame = FindFirstObjectByType<AscentGame>());
        // The vault room is staged before the host starts. A missing game counts as not staged.
        bool staged = game?.DevelopmentStageNetworkVaultRoom() ?? false;
        StartHost();
        float joinDeadline = Time.realtimeSinceStartup + 20f;
        // Waits up to 20 s of real time for exactly three connected players. If they never arrive,
        // the seal loop below is skipped and every mask stays 0.
        while (Time.realtimeSinceStartup < joinDeadline && ConnectedPlayers < 3)
            yield return null;
        bool joined = IsHost && ConnectedPlayers == 3;
        var objective = FindFirstObjectByType<EncounterObjectiveController>();
        int shardsBefore = game?.Shards ?? -1;
        var masks = new int[3];
        int serverPositions = 0;
        // Seals are completed in order. Each seal gets up to 6 s, re-asserted every .1 s. Enemies
        // are held every pass so they cannot interfere, and every spawned server-side player is
        // locked onto that seal's position.
        for (int node = 0; joined && node < 3; node++)
        {
            float deadline = Time.realtimeSinceStartup + 6f;
            while (Time.realtimeSinceStartup < deadline &&
                   (objective.CompletedSealMask & (1 << node)) == 0)
            {
                foreach (var enemy in game.Enemies)
                    if (enemy != null)
                        enemy.DevelopmentHoldTimingProbe();
                // The position count restarts on every pass, so the check below only sees how many
                // players were locked on the very last pass.
                serverPositions = 0;
                Vector3 position = objective.DevelopmentSealPosition(node);
                foreach (var player in CoopNetworkPlayer.ActivePlayers)
                {
                    if (player == null || !player.IsServer || !player.IsSpawned)
                        continue;
                    player.DevelopmentLockServerCombatPosition(position);
                    serverPositions++;
                }
                yield return new WaitForSecondsRealtime(.1f);
            }
            // The mask is recorded after each seal. With ordered completion, it reads 0b001, then
            // 0b011, then 0b111.
            masks[node] = objective?.CompletedSealMask ?? -1;
        }
        yield return new WaitForSecondsRealtime(.3f);
        // The short wait lets the expedition snapshot catch up. With no active expedition state,
        // the snapshot is the default value and its checks fail.
        ExpeditionNetworkSnapshot snapshot = NetworkExpeditionState.Active?.Snapshot ?? default;
        // The bonus is the change in shards across the run and must be exactly 20 both locally and
        // in the snapshot. An unset game gives -1 minus the start value.
        int bonus = (game?.Shards ?? -1) - shardsBefore;
        bool passed = staged && joined && serverPositions == 3 &&
            masks[0] == 0b001 && masks[1] == 0b011 && masks[2] == 0b111 &&
            objective?.Type == EncounterObjectiveType.TimedVault && objective.IsComplete &&
            game.ObjectiveProgress >= .999f && bonus == 20 &&
            objective.Status.Contains("BONUS EARNED", StringComparison.Ordinal) &&
            snapshot.ObjectiveType == (int)EncounterObjectiveType.TimedVault &&
            snapshot.ObjectiveSealMask == 0b111 &&
            snapshot.ObjectiveProgress >= .999f && snapshot.Shards - shardsBefore == 20;
        Debug.Log($"[NetworkVaultHostSmoke] staged={staged} joined={joined} positions={serverPositions} " +
                  $"masks={masks[0]}/{masks[1]}/{masks[2]} progress={(game?.ObjectiveProgress ?? -1f):0.000}/" +
                  $"{snapshot.ObjectiveProgress:0.000} bonus={bonus}/{snapshot.Shards - shardsBefore} " +
                  $"complete={objective?.IsComplete} passed={passed}");
        // A one-second pause before shutting down lets the log and clients settle. The
        // disconnect-recovery flag is raised before Shutdown, so the disconnect this causes
        // already sees it set.
        yield return new WaitForSecondsRealtime(1f);
        suppressDisconnectRecovery = true;
        if (IsRunning) manager.Shutdown(false);
        yield return null;
        // One frame passes after Shutdown before the process exits with the verdict code.
        Application.Quit(passed ? 0 : 82);
    }

    /// <summary>
    /// Keeps a still of the focused combat every quarter second of real time, from the moment the
    /// local network player is in play until the session ends, up to 240 numbered frames. The
    /// folder is created if it is missing.
    /// </summary>
    private IEnumerator CaptureFocusedCombatFrames(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory))
            yield break;
        // If the player never spawns within 30 s, the loop below ends at once and the log reports
        // zero frames.
        System.IO.Directory.CreateDirectory(directory);
        // Capturing starts once this peer has a spawned local player, so the stills show the
        // session rather than the lobby.
        float joinDeadline = Time.realtimeSinceStartup + 30f;
        while (Time.realtimeSinceStartup < joinDeadline && FindLocalNetworkPlayer() == null)
            yield return null;
        int saved = 0;
        // Capturing stops at 240 saved frames, when the session stops running or when the local
        // player is gone, whichever comes first.
        while (saved < 240 && IsRunning && FindLocalNetworkPlayer() != null)
        {
            // The end-of-frame wait makes the screenshot include the completed render.
            yield return new WaitForEndOfFrame();
            FramePerformanceSampler.ExcludeNextCaptureFrames(4);
            var texture = ScreenCapture.CaptureScreenshotAsTexture();
            if (texture != null)
            {
                try
                {
                    System.IO.File.WriteAllBytes(System.IO.Path.Combine(directory,
                        $"FocusedCombat-{saved:D3}.png"), texture.EncodeToPNG());
                    // The count only rises after a successful write. A missing texture uses up a
                    // pass without a frame number, so names stay gap-free from FocusedCombat-000.
                    saved++;
                }
                finally
                {
                    UnityEngine.Object.Destroy(texture);
                }
            }
            // Waiting a quarter second of real time spaces the frames the same way whatever the
            // game time scale is.
            yield return new WaitForSecondsRealtime(.25f);
        }
        Debug.Log($"[FocusedCombatCapture] directory={directory} frames={saved}");
    }

    /// <summary>
    /// Host half of the party moderation smoke: once the client has joined, the host locks the
    /// lobby. The client must see the lock, be refused party management, then leave and come back
    /// as a returning member while the lock holds. Quits with 0 on pass or 34 on fail.
    /// </summary>
    private IEnumerator RunModerationHostSmokeTest()
    {
        StartHost();
        CoopNetworkPlayer member = null;
        // The join wait reuses the rematch reconnect grace period as its timeout.
        float joinDeadline = Time.realtimeSinceStartup + RematchReconnectGraceSeconds;
        while (Time.realtimeSinceStartup < joinDeadline &&
               (member = FindPlayerByUserId("moderation-client")) == null)
            yield return null;
        // The host must still hold management rights for the lock to be applied.
        bool joined = member != null && CanManageParty;
        if (joined)
            ToggleLobbyLock();
        bool locked = joined && IsLobbyLocked;
        // The restore count is taken before the client leaves, so only a restore that happens
        // afterwards counts as the return.
        int restoresBefore = reconnectRestores;
        bool left = false;
        // Only a returning identity passes a locked lobby, so the rejoin also proves that the
        // departure kept the member's reconnect record.
        float returnDeadline = Time.realtimeSinceStartup + 20f;
        while (locked && Time.realtimeSinceStartup < returnDeadline)
        {
            member = FindPlayerByUserId("moderation-client");
            // The departure is latched: once the member has been missing for one poll, that stays
            // true after it reappears.
            left |= member == null;
            if (left && member != null && reconnectRestores > restoresBefore)
                break;
            yield return null;
        }
        bool returned = left && member != null && reconnectRestores > restoresBefore && IsLobbyLocked;
        // The lock is released before judging, and the pass requires it to be off, so the unlock
        // path is checked too.
        if (IsLobbyLocked)
            ToggleLobbyLock();
        bool passed = locked && returned && !IsLobbyLocked;
        Debug.Log($"[NetworkModerationHostSmoke] joined={joined} locked={locked} left={left} " +
                  $"returned={returned} restores={reconnectRestores - restoresBefore} " +
                  $"unlocked={!IsLobbyLocked} passed={passed}");
        // The client leaves on its own after its checks; the host waits for that before closing.
        float leaveDeadline = Time.realtimeSinceStartup + 5f;
        while (Time.realtimeSinceStartup < leaveDeadline && ConnectedPlayers > 1)
            yield return null;
        suppressDisconnectRecovery = true;
        if (IsRunning) manager.Shutdown(false);
        yield return null;
        Application.Quit(passed ? 0 : 34);
    }

    /// <summary>
    /// Client half of the party moderation smoke: waits for the host's lobby lock, checks that
    /// party management stays with the host, then leaves and rejoins as a returning member.
    /// Quits with 0 on pass or 35 on fail.
    /// </summary>
    private IEnumerator RunModerationClientSmokeTest()
    {
        SetClientAddress(SmokeClientAddress());
        StartClient();
        float lockDeadline = Time.realtimeSinceStartup + RematchReconnectGraceSeconds;
        // The client waits for both its own spawned player and the replicated lock, within the
        // same grace period as the host.
        while (Time.realtimeSinceStartup < lockDeadline && (FindLocalNetworkPlayer() == null || !IsLobbyLocked))
            yield return null;
        bool lockSeen = FindLocalNetworkPlayer() != null && IsLobbyLocked;
        // A client holds no moderation rights: it can neither manage the party nor remove the
        // host, and its own toggle leaves the lock in place.
        bool managementRefused = lockSeen && !CanManageParty &&
                                 !CanKickPartyMember(NetworkManager.ServerClientId);
        // The client also tries to toggle the lock. After .25 s the lock must still be set for the
        // refusal to stand.
        ToggleLobbyLock();
        yield return new WaitForSecondsRealtime(.25f);
        managementRefused &= IsLobbyLocked;
        // LeaveSession's own answer decides whether the leave started. If it refuses, the waits
        // below are skipped and the run fails.
        bool leaveAccepted = lockSeen && LeaveSession();
        float leaveDeadline = Time.realtimeSinceStartup + 5f;
        // Rejoining waits until the old session is fully down: not running, not pending, and no
        // leave still in progress. The wait is capped at 5 s.
        while (leaveAccepted && Time.realtimeSinceStartup < leaveDeadline &&
               (IsRunning || IsConnectionPending || userLeaving))
            yield return null;
        if (leaveAccepted)
            RejoinLastSession();
        CoopNetworkPlayer returned = null;
        float rejoinDeadline = Time.realtimeSinceStartup + 10f;
        // A returning member is recognised by a restore revision above zero on its new local
        // player. A fresh join without a restore would not pass.
        while (leaveAccepted && Time.realtimeSinceStartup < rejoinDeadline &&
               ((returned = FindLocalNetworkPlayer()) == null || returned.RestoreRevision <= 0))
            yield return null;
        bool rejoined = returned != null && returned.RestoreRevision > 0 && IsLobbyLocked;
        bool passed = lockSeen && managementRefused && leaveAccepted && rejoined;
        Debug.Log($"[NetworkModerationClientSmoke] lock={lockSeen} refused={managementRefused} " +
                  $"left={leaveAccepted} rejoined={rejoined} restore={returned?.RestoreRevision ?? 0} passed={passed}");
        yield return new WaitForSecondsRealtime(.5f);
        suppressDisconnectRecovery = true;
        if (IsRunning) manager.Shutdown(false);
        yield return null;
        Application.Quit(passed ? 0 : 35);
    }

    /// <summary>
    /// Host half of the kick smoke: removes the joined client and checks that it is gone, that
    /// no reconnect record was kept for it and that the host cannot remove itself. Quits with 0
    /// on pass or 36 on fail.
    /// </summary>
    private IEnumerator RunKickHostSmokeTest()
    {
        StartHost();
        CoopNetworkPlayer target = null;
        float joinDeadline = Time.realtimeSinceStartup + RematchReconnectGraceSeconds;
        while (Time.realtimeSinceStartup < joinDeadline && (target = FindPlayerByUserId("kick-client")) == null)
            yield return null;
        // A short settle lets the client finish its own join checks before it is removed.
        yield return new WaitForSecondsRealtime(.5f);
        // When no target was found, the id falls back to ulong.MaxValue, and allowed is false in
        // that case anyway.
        ulong targetId = target != null ? target.OwnerClientId : ulong.MaxValue;
        // The kick is only attempted when the host may remove the client and may not remove
        // itself. This checks the permission in both directions.
        bool allowed = target != null && CanKickPartyMember(targetId) && !CanKickPartyMember(manager.LocalClientId);
        if (allowed)
            KickPartyMember(targetId);
        float removeDeadline = Time.realtimeSinceStartup + 5f;
        // Removal must clear both the transport connection and the player lookup, within 5 s.
        while (allowed && Time.realtimeSinceStartup < removeDeadline &&
               (manager.ConnectedClients.ContainsKey(targetId) || FindPlayerByUserId("kick-client") != null))
            yield return null;
        bool removed = allowed && !manager.ConnectedClients.ContainsKey(targetId) &&
                       FindPlayerByUserId("kick-client") == null && ConnectedPlayers == 1;
        // A kicked member must leave no reconnect record under its user id, so it cannot return as
        // a restored member.
        bool noReconnectRecord = !reconnectStates.ContainsKey("kick-client");
        bool passed = allowed && removed && noReconnectRecord;
        Debug.Log($"[NetworkKickHostSmoke] allowed={allowed} removed={removed} reconnectRecord={!noReconnectRecord} " +
                  $"notice={sessionNotice} passed={passed}");
        suppressDisconnectRecovery = true;
        if (IsRunning) manager.Shutdown(false);
        yield return null;
        Application.Quit(passed ? 0 : 36);
    }

    /// <summary>
    /// Client half of the kick smoke: after joining it waits to be removed by the host and
    /// checks that it is told so and does not try to reconnect. Quits with 0 on pass or 37 on
    /// fail.
    /// </summary>
    private IEnumerator RunKickClientSmokeTest()
    {
        SetClientAddress(SmokeClientAddress());
        StartClient();
        float joinDeadline = Time.realtimeSinceStartup + RematchReconnectGraceSeconds;
        while (Time.realtimeSinceStartup < joinDeadline && FindLocalNetworkPlayer() == null)
            yield return null;
        bool joined = FindLocalNetworkPlayer() != null;
        float kickDeadline = Time.realtimeSinceStartup + 10f;
        // A client that never joined skips this wait. Otherwise it waits up to 10 s for the host
        // to end its connection.
        while (joined && Time.realtimeSinceStartup < kickDeadline && (IsRunning || IsConnectionPending))
            yield return null;
        // The return to the local lobby runs a frame after the disconnect.
        yield return null;
        yield return null;
        // The reason check treats a missing disconnect reason as empty, so it fails instead of
        // throwing. The notice must match exactly, and no reconnect attempt may be under way.
        bool removed = joined && !IsRunning &&
                       (manager.DisconnectReason ?? string.Empty).Contains("KICKED_BY_HOST");
        bool passed = removed && sessionNotice == "REMOVED BY HOST" && !IsReconnecting;
        Debug.Log($"[NetworkKickClientSmoke] joined={joined} removed={removed} notice={sessionNotice} " +
                  $"reconnecting={IsReconnecting} passed={passed}");
        suppressDisconnectRecovery = true;
        if (IsRunning) manager.Shutdown(false);
        yield return null;
        Application.Quit(passed ? 0 : 37);
    }

    /// <summary>
    /// Host half of the downed presentation smoke: downs the client's player, then the host's
    /// hero revives it, so the client sees the downed step, the revive channel and the revived
    /// step in order. Quits with 0 on pass or 39 on fail.
    /// </summary>
    private IEnumerator RunNetworkDownedPresentationHostSmokeTest()
    {
        var game = ascentGame ?? (ascentGame = FindFirstObjectByType<AscentGame>());
        // A hero is picked first if the selection screen is still up, so the host has a hero to
        // revive with.
        if (game?.ChoosingHero == true) game.SelectHero(HeroRoleId.Lumi, 0f, .5f);
        StartHost();
        CoopNetworkPlayer ownerPlayer = null;
        CoopNetworkPlayer remotePlayer = null;
        float joinDeadline = Time.realtimeSinceStartup + 12f;
        while (Time.realtimeSinceStartup < joinDeadline)
        {
            // On the host, the player it owns is its own; any other spawned player is taken as the
            // remote one. With more than two players, the last one seen wins.
            foreach (var player in CoopNetworkPlayer.ActivePlayers)
            {
                if (player == null || !player.IsSpawned) continue;
                if (player.IsOwner) ownerPlayer = player;
                else remotePlayer = player;
            }
            if (ConnectedPlayers >= 2 && ownerPlayer != null && remotePlayer != null) break;
            yield return null;
        }
        // Spawn protection keeps wave damage away from both heroes for the whole exchange.
        game?.DevelopmentSetSpawnProtection(999f);
        bool ready = ConnectedPlayers >= 2 && ownerPlayer != null && remotePlayer != null && game?.Player != null;
        // The remote player is downed on the server and given 20 s of bleedout, enough to cover
        // the revive wait below.
        remotePlayer?.DevelopmentForceServerDowned();
        remotePlayer?.DevelopmentSetServerBleedoutRemaining(20f);
        // The pause lets the downed step reach the client before the revive starts.
        yield return new WaitForSecondsRealtime(.5f);
        bool downed = remotePlayer != null && remotePlayer.IsDowned;
        PlayerHero hero = game?.Player;
        if (ready && downed)
        {
            // The hero is placed at revive range on the side it was already on, at height 1. If
            // both stand at the same spot, +X is used.
            Vector3 side = (hero.transform.position - remotePlayer.transform.position).normalized;
            if (side.sqrMagnitude < .01f) side = Vector3.right;
            hero.transform.position = remotePlayer.transform.position + side * hero.ReviveApproachDistance;
            hero.transform.position = new Vector3(hero.transform.position.x, 1f, hero.transform.position.z);
            hero.SetVirtualReviveHeld(true);
        }
        float reviveDeadline = Time.realtimeSinceStartup + 8f;
        // Revive is held for up to 8 s, until the remote player is no longer downed. The hold is
        // released in every case afterwards.
        while (ready && downed && Time.realtimeSinceStartup < reviveDeadline && remotePlayer.IsDowned)
            yield return null;
        hero?.SetVirtualReviveHeld(false);
        // One step for the downing and one for the revive.
        bool passed = ready && downed && !remotePlayer.IsDowned && remotePlayer.LastDownedPresentationSequence == 2;
        Debug.Log($"[NetworkDownedPresentationHostSmoke] ready={ready} downed={downed} " +
                  $"revived={remotePlayer != null && !remotePlayer.IsDowned} " +
                  $"sequence={remotePlayer?.LastDownedPresentationSequence ?? -1} passed={passed}");
        // The client leaves once it has checked the stale replays, then the host closes.
        float leaveDeadline = Time.realtimeSinceStartup + 8f;
        while (Time.realtimeSinceStartup < leaveDeadline && ConnectedPlayers > 1)
            yield return null;
        suppressDisconnectRecovery = true;
        if (IsRunning) manager.Shutdown(false);
        yield return null;
        Application.Quit(passed ? 0 : 39);
    }

    /// <summary>
    /// Host half of the revive approach smoke: once the client has placed its hero behind the
    /// host's player, that player is downed, and the run passes when the client's approach
    /// revives it. Quits with 0 on pass or 60 on fail.
    /// </summary>
    private IEnumerator RunNetworkReviveApproachHostSmokeTest()
    {
        var game = ascentGame ?? (ascentGame = FindFirstObjectByType<AscentGame>());
        if (game?.ChoosingHero == true) game.SelectHero(HeroRoleId.Lumi, 0f, .5f);
        StartHost();
        CoopNetworkPlayer ownerPlayer = null;
        CoopNetworkPlayer remotePlayer = null;
        // Here the wait also needs the remote player to report party readiness, not just to be
        // spawned.
        float readyDeadline = Time.realtimeSinceStartup + RematchReconnectGraceSeconds;
        while (Time.realtimeSinceStartup < readyDeadline)
        {
            foreach (var player in CoopNetworkPlayer.ActivePlayers)
            {
                if (player == null || !player.IsSpawned) continue;
                if (player.IsOwner) ownerPlayer = player;
                else remotePlayer = player;
            }
            if (ConnectedPlayers >= 2 && ownerPlayer != null && remotePlayer?.PartyReady == true) break;
            yield return null;
        }
        // Spawn protection keeps stray damage off both heroes while the host lies downed.
        game?.DevelopmentSetSpawnProtection(999f);
        // The client puts its hero 2.35 units behind this player; the downing waits until that
        // placement has replicated.
        float distance = -1f;
        float positionDeadline = Time.realtimeSinceStartup + 4f;
        while (ownerPlayer != null && remotePlayer != null && Time.realtimeSinceStartup < positionDeadline)
        {
            distance = Vector3.Distance(ownerPlayer.transform.position, remotePlayer.transform.position);
            // The window of 2.05 to 2.6 units brackets the client's 2.35-unit placement. If no
            // placement arrives, the loop gives up after 4 s and the downing goes ahead.
            if (distance > 2.05f && distance < 2.6f) break;
            yield return null;
        }
        bool ready = ConnectedPlayers >= 2 && ownerPlayer != null && remotePlayer != null && remotePlayer.PartyReady;
        // The host's own player is downed here, so it is the client's approach that must revive
        // it.
        ownerPlayer?.DevelopmentForceServerDowned();
        ownerPlayer?.DevelopmentSetServerBleedoutRemaining(20f);
        float peakProgress = 0f;
        float reviveDeadline = Time.realtimeSinceStartup + 15f;
        while (ownerPlayer != null && Time.realtimeSinceStartup < reviveDeadline && ownerPlayer.IsDowned)
        {
            // The peak revive progress is only logged, not judged, so it shows how far a failed
            // revive got.
            peakProgress = Mathf.Max(peakProgress, ownerPlayer.ReviveProgress);
            yield return null;
        }
        // One step for the downing and one for the revive.
        bool passed = ready && distance > 2f && ownerPlayer != null && !ownerPlayer.IsDowned &&
                      ownerPlayer.LastDownedPresentationSequence == 2;
        Debug.Log($"[NetworkReviveApproachHostSmoke] ready={ready} role={remotePlayer?.RoleId} distance={distance:F3} " +
                  $"peak={peakProgress:F3} revived={ownerPlayer != null && !ownerPlayer.IsDowned} " +
                  $"sequence={ownerPlayer?.LastDownedPresentationSequence ?? -1} passed={passed}");
        // The host waits up to 5 s for the client to leave before shutting down.
        float leaveDeadline = Time.realtimeSinceStartup + 5f;
        while (Time.realtimeSinceStartup < leaveDeadline && ConnectedPlayers > 1)
            yield return null;
        suppressDisconnectRecovery = true;
        if (IsRunning) manager.Shutdown(false);
        yield return null;
        Application.Quit(passed ? 0 : 60);
    }
}
