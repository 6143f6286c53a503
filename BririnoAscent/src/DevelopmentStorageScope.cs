/*
 * Decides from the process command line which development or validation mode is running, and where
 * that launch's local profile lives. Every flag property reads `Environment.GetCommandLineArgs()`
 * again on each access, so nothing is cached and the order of calls does not matter.
 * `InMemoryValidation` groups most of the flags, and it alone lets `-ascentValidationOutput=` move
 * the storage root. `PersistentPath` then checks the modes in a fixed priority order and returns a
 * folder under `DevelopmentProfiles` for the first that applies. If no mode applies, it returns
 * Unity's normal persistent data path.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Bririno.Ascent
{
    public static class DevelopmentStorageScope
    {
        public const string StoreCaptureIsolationKey = "ASCENT.StoreCapture.Isolated";

        /// <summary>
        /// Always false, so no store-capture flag on the command line can turn this mode on.
        /// </summary>
        public static bool StoreCaptureValidation => false;

        /// <summary>
        /// Flags are matched as whole, case-sensitive arguments, so `-ascentManualPlayReview=1` or
        /// a different case does not count.
        /// </summary>
        public static bool ManualPlayReview =>
            Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentManualPlayReview") >= 0;

        public static bool PauseQuitValidation =>
            Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentPauseQuitSmoke") >= 0;

        /// <summary>
        /// Both flags must be present; `-ascentTesterDiagnosticsSmoke` alone does not enable
        /// diagnostics validation.
        /// </summary>
        public static bool DiagnosticSmokeValidation
        {
            get
            {
                string[] raw = Environment.GetCommandLineArgs();
                return Array.IndexOf(raw, "-ascentTesterDiagnosticsSmoke") >= 0 &&
                    Array.IndexOf(raw, "-ascentLocalDiagnostics") >= 0;
            }
        }

        public static bool MainVisualValidation =>
            Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentMainVisualSmoke") >= 0;

        /// <summary>
        /// Any one of these thirteen combat, rescue, room and role flags selects the single shared
        /// combat profile.
        /// </summary>
        public static bool MainCombatValidation
        {
            get
            {
                string[] raw = Environment.GetCommandLineArgs();
                return Array.IndexOf(raw, "-ascentMainCombatSmoke") >= 0 ||
                    Array.IndexOf(raw, "-ascentMainDamageSmoke") >= 0 ||
                    Array.IndexOf(raw, "-ascentMainAreaSmoke") >= 0 ||
                    Array.IndexOf(raw, "-ascentMainLiveCombatSmoke") >= 0 ||
                    Array.IndexOf(raw, "-ascentMainSurvivalSmoke") >= 0 ||
                    Array.IndexOf(raw, "-ascentMainRescueSmoke") >= 0 ||
                    Array.IndexOf(raw, "-ascentMainRescueHandoffSmoke") >= 0 ||
                    Array.IndexOf(raw, "-ascentMainRescueTerminalSmoke") >= 0 ||
                    Array.IndexOf(raw, "-ascentMainRestartCombatSmoke") >= 0 ||
                    Array.IndexOf(raw, "-ascentMainRoomInputSmoke") >= 0 ||
                    Array.IndexOf(raw, "-ascentMainBlessingUiSmoke") >= 0 ||
                    Array.IndexOf(raw, "-ascentMainRoleSwitchSmoke") >= 0 ||
                    Array.IndexOf(raw, "-ascentMainRoleResumeSmoke") >= 0;
            }
        }

        /// <summary>
        /// Unlike the exact-match flags, this matches by prefix, so any
        /// `-ascentInternetSmoke=&lt;value&gt;` enables it whatever the value is.
        /// </summary>
        public static bool PrivateCoopValidation =>
            Array.Exists(Environment.GetCommandLineArgs(), static arg => arg.StartsWith(
                "-ascentInternetSmoke=", StringComparison.Ordinal));

        public static bool BossOcclusionValidation =>
            Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentBossOcclusionCapture") >= 0;

        /// <summary>
        /// The mobile rescue-percent flag counts only together with manual play review, while the
        /// other four flags count on their own.
        /// </summary>
        public static bool ReviveApproachValidation
        {
            get
            {
                string[] raw = Environment.GetCommandLineArgs();
                return Array.IndexOf(raw, "-ascentReviveApproachSmoke") >= 0 ||
                    Array.IndexOf(raw, "-ascentMobileCombatTextSmoke") >= 0 ||
                    (ManualPlayReview && Array.IndexOf(raw, "-ascentRescuePercentMobile") >= 0) ||
                    Array.IndexOf(raw, "-ascentRescueLocalizationSmoke") >= 0 ||
                    Array.IndexOf(raw, "-ascentRecoveryLocalizationSmoke") >= 0;
            }
        }

        public static bool HeroAnimationValidation
        {
            get
            {
                string[] raw = Environment.GetCommandLineArgs();
                return Array.IndexOf(raw, "-ascentHeroAnimationSmoke") >= 0 ||
                    Array.IndexOf(raw, "-ascentLocomotionTransitionSmoke") >= 0;
            }
        }

        public static bool NetworkRescueValidation =>
            Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentNetworkRescueGuidanceSmoke") >= 0;

        public static bool NetworkObjectiveTrioValidation
        {
            get
            {
                string[] raw = Environment.GetCommandLineArgs();
                return Array.IndexOf(raw, "-ascentNetworkMoonwellHostSmoke") >= 0 ||
                    Array.IndexOf(raw, "-ascentNetworkMoonwellClientSmoke") >= 0 ||
                    Array.IndexOf(raw, "-ascentNetworkWardHostSmoke") >= 0 ||
                    Array.IndexOf(raw, "-ascentNetworkWardClientSmoke") >= 0 ||
                    Array.IndexOf(raw, "-ascentNetworkVaultHostSmoke") >= 0 ||
                    Array.IndexOf(raw, "-ascentNetworkVaultClientSmoke") >= 0;
            }
        }

        public static bool SpecialistVoteVisualValidation =>
            Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentSpecialistRelicVoteVisualCapture") >= 0;

        public static bool HubKoreanVisualValidation =>
            Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentHubKoreanVisualCapture") >= 0;

        public static bool CharacterShowcaseSmokeValidation =>
            Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentCharacterShowcaseSmoke") >= 0;

        public static bool ResultPresentationValidation =>
            Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentRunResultSmoke") >= 0;

        /// <summary>
        /// Decides whether `-ascentValidationOutput=` is honoured. Checkpoint disk validation is
        /// not part of this group, so a launch with only a checkpoint disk flag keeps the normal
        /// root.
        /// </summary>
        public static bool InMemoryValidation =>
            ManualPlayReview || StoreCaptureValidation || RunLoopValidation ||
            DiagnosticSmokeValidation || MainVisualValidation || MainCombatValidation ||
            PauseQuitValidation || PrivateCoopValidation || BossOcclusionValidation ||
            ReviveApproachValidation ||
            HeroAnimationValidation || NetworkRescueValidation || NetworkObjectiveTrioValidation ||
            SpecialistVoteVisualValidation ||
            HubKoreanVisualValidation || CharacterShowcaseSmokeValidation ||
            ResultPresentationValidation;

        /// <summary>
        /// Returns the text after `=` for the five accepted values, so
        /// `-ascentCheckpointDisk=vault-resume` gives `vault-resume`. The first accepted argument
        /// wins. Any other value, such as `-ascentCheckpointDisk=read`, is ignored, and with no
        /// accepted value the result is empty.
        /// </summary>
        public static string CheckpointDiskMode
        {
            get
            {
                foreach (string argument in Environment.GetCommandLineArgs())
                {
                    if (argument == "-ascentCheckpointDisk=write" ||
                        argument == "-ascentCheckpointDisk=resume" ||
                        argument == "-ascentCheckpointDisk=verify" ||
                        argument == "-ascentCheckpointDisk=vault-write" ||
                        argument == "-ascentCheckpointDisk=vault-resume")
                    {
                        return argument.Substring("-ascentCheckpointDisk=".Length);
                    }
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// The empty string returned for no or unrecognised checkpoint modes is what turns this
        /// off.
        /// </summary>
        public static bool CheckpointDiskValidation => CheckpointDiskMode.Length > 0;

        /// <summary>
        /// Declared after `InMemoryValidation` but read by it; properties are evaluated on access,
        /// so declaration order does not matter.
        /// </summary>
        public static bool RunLoopValidation =>
            Array.IndexOf(Environment.GetCommandLineArgs(), "-ascentRunLoopSmoke") >= 0;

        /// <summary>
        /// Builds the profile folder for this launch. The first mode that matches in the order
        /// below wins: with both `-ascentManualPlayReview` and `-ascentMainCombatSmoke`, the result
        /// is `&lt;root&gt;/DevelopmentProfiles/manual-play-review`. An in-memory mode given a
        /// relative output path throws `ArgumentException`.
        /// </summary>
        public static string PersistentPath
        {
            get
            {
                string root = Application.persistentDataPath;
                if (InMemoryValidation)
                {
                    // Editor, screenshot, and diagnostics probes must never use or
                    // overwrite the installed application's real local profile.
                    // An explicit validation output directory must be absolute.
                    foreach (string argument in Environment.GetCommandLineArgs())
                    {
                        const string prefix = "-ascentValidationOutput=";
                        // Only the first output argument is used; later ones are ignored because
                        // of the `break`.
                        if (argument.StartsWith(prefix, StringComparison.Ordinal))
                        {
                            string requested = argument.Substring(prefix.Length);
                            if (!System.IO.Path.IsPathRooted(requested))
                            {
                                throw new System.ArgumentException(
                                    "Validation output must be an absolute path.");
                            }
                            // The path is normalised, so `/tmp/a/../b` becomes `/tmp/b` before the
                            // profile folder is added.
                            root = System.IO.Path.GetFullPath(requested);
                            break;
                        }
                    }
                }

                if (ManualPlayReview)
                {
                    return System.IO.Path.Combine(
                        root, "DevelopmentProfiles", "manual-play-review");
                }
                if (StoreCaptureValidation)
                {
                    return System.IO.Path.Combine(
                        root, "DevelopmentProfiles", "store-capture");
                }
                if (PauseQuitValidation)
                {
                    // A repeatable local profile for pause probes that never
                    // enters product storage.
                    return System.IO.Path.Combine(
                        root, "DevelopmentProfiles", "pause-quit-smoke");
                }
                if (NetworkRescueValidation)
                {
                    // Both network rescue perspectives share one isolated profile.
                    return System.IO.Path.Combine(
                        root, "DevelopmentProfiles", "network-rescue-guidance");
                }
                if (NetworkObjectiveTrioValidation)
                {
                    // Cooperative Moonwell, Ward, and Vault proofs share one
                    // profile across their host and client sessions without
                    // entering product storage.
                    return System.IO.Path.Combine(
                        root, "DevelopmentProfiles", "network-objective-trio");
                }
                if (BossOcclusionValidation)
                {
                    // Capture-only runs must not reuse or overwrite the player's
                    // real local profile.
                    return System.IO.Path.Combine(
                        root, "DevelopmentProfiles", "boss-occlusion-review");
                }
                if (ReviveApproachValidation)
                {
                    // A dedicated profile keeps this rescue probe out of the
                    // installed player's records.
                    return System.IO.Path.Combine(
                        root, "DevelopmentProfiles", "revive-approach-smoke");
                }
                if (MainCombatValidation)
                {
                    // A combat probe writes an in-progress run checkpoint.  Isolate
                    // it from validation that expects a fresh no-active-run profile.
                    return System.IO.Path.Combine(
                        root, "DevelopmentProfiles", "main-combat-smoke");
                }
                if (MainVisualValidation)
                {
                    return System.IO.Path.Combine(
                        root, "DevelopmentProfiles", "main-visual-smoke");
                }
                if (HeroAnimationValidation)
                {
                    return System.IO.Path.Combine(
                        root, "DevelopmentProfiles", "hero-animation-smoke");
                }
                if (SpecialistVoteVisualValidation)
                {
                    // A fresh profile must remain distinct from release and
                    // from every combat/visual smoke checkpoint.
                    return System.IO.Path.Combine(
                        root, "DevelopmentProfiles", "specialist-vote-visual");
                }
                if (HubKoreanVisualValidation)
                {
                    // Keep the Korean hub capture away from product storage
                    // and every other smoke profile.
                    return System.IO.Path.Combine(
                        root, "DevelopmentProfiles", "hub-korean-visual");
                }
                if (CharacterShowcaseSmokeValidation)
                {
                    // The showcase capture must never reuse an unrelated
                    // hub checkpoint.
                    return System.IO.Path.Combine(
                        root, "DevelopmentProfiles", "character-showcase-smoke");
                }
                if (ResultPresentationValidation)
                {
                    // A dedicated profile keeps completion proofs away from
                    // the player's real victory and lifetime records.
                    return System.IO.Path.Combine(
                        root, "DevelopmentProfiles", "run-result-smoke");
                }
                if (DiagnosticSmokeValidation)
                {
                    // Diagnostics validation must never inherit the player's
                    // real local profile.
                    return System.IO.Path.Combine(
                        root, "DevelopmentProfiles", "diagnostics-smoke");
                }
                // This branch uses `Application.persistentDataPath` directly, so any validation
                // output root is not applied here.
                if (CheckpointDiskValidation)
                {
                    // One unique scope is supplied by each launch.  Keeping this
                    // outside the installed profile prevents stale smoke
                    // checkpoints from reaching the player's data.
                    foreach (string argument in Environment.GetCommandLineArgs())
                    {
                        const string prefix = "-ascentCheckpointProfile=";
                        // The `N` format needs exactly 32 hex digits with no hyphens. An argument
                        // in another format is skipped, and the loop goes on to look for a later
                        // valid one.
                        if (argument.StartsWith(prefix, StringComparison.Ordinal) &&
                            Guid.TryParseExact(argument.Substring(prefix.Length), "N", out Guid scope))
                        {
                            // The GUID is written back in `N` form, so hex letters given in upper
                            // case name a lower-case folder.
                            return System.IO.Path.Combine(
                                Application.persistentDataPath,
                                "DevelopmentProfiles",
                                "checkpoint-disk-" + scope.ToString("N"));
                        }
                    }
                    // A checkpoint disk launch never falls through to the shared profile; it fails
                    // at this point instead.
                    throw new System.InvalidOperationException(
                        "Checkpoint disk validation requires a unique GUID profile.");
                }
                if (RunLoopValidation)
                {
                    return System.IO.Path.Combine(
                        root, "DevelopmentProfiles", "run-loop-regression");
                }

                // A fixed network client identity becomes one explicit
                // local profile for repeatable co-op validation.
                string clientIdentity = string.Empty;
                // An explicit client id, matched without regard to case, wins and ends the loop. A
                // host-smoke network flag only sets `network-host` as a default, which a later
                // client id argument can still replace.
                foreach (string argument in Environment.GetCommandLineArgs())
                {
                    if (argument != null &&
                        argument.StartsWith("-ascentNetworkClientId=",
                            StringComparison.OrdinalIgnoreCase))
                    {
                        clientIdentity = argument.Substring(
                            "-ascentNetworkClientId=".Length);
                        break;
                    }
                    // A host-smoke flag that an earlier branch already handled has returned by
                    // now, so only other `-ascentNetwork...HostSmoke` arguments reach this point.
                    if (string.IsNullOrEmpty(clientIdentity) && argument != null &&
                        argument.StartsWith("-ascentNetwork",
                            StringComparison.OrdinalIgnoreCase) &&
                        argument.IndexOf("HostSmoke",
                            StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        clientIdentity = "network-host";
                    }
                }
                // An id that is empty or only whitespace, such as `-ascentNetworkClientId=`, gets
                // no client profile and falls through to the later checks.
                if (!string.IsNullOrWhiteSpace(clientIdentity))
                {
                    char[] safeCharacters = clientIdentity.ToCharArray();
                    for (int index = 0; index < safeCharacters.Length; index++)
                    {
                        // Any character other than a letter, a digit, `-` or `_` becomes `_`, so
                        // `host:2/a` becomes the folder name `host_2_a`. Separators therefore
                        // cannot leave `DevelopmentProfiles`.
                        if (!char.IsLetterOrDigit(safeCharacters[index]) &&
                            safeCharacters[index] != '-' &&
                            safeCharacters[index] != '_') safeCharacters[index] = '_';
                    }
                    return System.IO.Path.Combine(
                        Application.persistentDataPath, "DevelopmentProfiles",
                        new string(safeCharacters));
                }
                // Checked after the client id, so a private co-op launch that also carries a
                // client id uses the client id profile instead.
                if (PrivateCoopValidation)
                {
                    // Private co-op probes keep their own profile away from
                    // the installed player's records.
                    return System.IO.Path.Combine(
                        root, "DevelopmentProfiles", "private-coop-smoke");
                }
                // No development mode matched, so the player's real profile at the platform's
                // default location is used.
                return Application.persistentDataPath;
            }
        }
    }
}
