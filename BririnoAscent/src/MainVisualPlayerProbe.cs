/*
 * Runs a development-only visual smoke test of the main arena inside a player build, writes a JSON
 * verdict and then quits with an exit code. Begin checks the isolation flags, reads the launch and
 * build identity, arms a 90-second real-time deadline, starts counting error logs and starts Run.
 * Run steps the Steps coroutine one MoveNext at a time, so any exception, including a failed
 * Check, becomes the failure text passed to Finish. The complete flag makes Finish run only once,
 * whether it is reached by timeout in Update, by an exception or by the normal end, so one report
 * is written and Quit is called once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Bririno.Ascent
{
    public sealed partial class MainVisualPlayerProbe : MonoBehaviour
    {
        /// <summary>
        /// Collects identity, passed check labels and the error count; Finish serializes it with
        /// JsonUtility.
        /// </summary>
        private readonly Report report = new Report();
        /// <summary>
        /// Real-time seconds since startup. It is only meaningful after Begin arms it, and Update
        /// also requires output to be set first.
        /// </summary>
        private float deadline;
        /// <summary>
        /// Path of the JSON report. It stays null until Begin passes the flag check, and Update
        /// uses that to skip the timeout.
        /// </summary>
        private string output;
        /// <summary>
        /// Once true, Finish returns early and the Run loop stops stepping on its next resume.
        /// </summary>
        private bool complete;

        /// <summary>
        /// Must be called once with the live game. It throws before touching any state if the
        /// isolation flags are off, so no report is written in that case.
        /// </summary>
        public void Begin(AscentGame game)
        {
            if (!DevelopmentStorageScope.MainVisualValidation ||
                !DevelopmentStorageScope.InMemoryValidation)
                throw new InvalidOperationException("Explicit isolated visual smoke flag required");
            // The "N" GUID format gives 32 hex digits without hyphens, so each run writes a
            // distinct report file under the persistent path.
            output = Path.Combine(DevelopmentStorageScope.PersistentPath,
                $"main-visual-{Guid.NewGuid():N}.json");
            Directory.CreateDirectory(Path.GetDirectoryName(output));
            report.platform = Application.platform.ToString();
            report.inMemory = true;
            report.startedUtc = DateTime.UtcNow.ToString("O");
            // A random ID stays in place unless a valid -ascentVisualLaunchId argument replaces it
            // below.
            report.launchId = Guid.NewGuid().ToString("N");
            try
            {
                bool launchSeen = false;
                foreach (string raw in Environment.GetCommandLineArgs())
                {
                    // Any argument carrying this prefix is validated. A second occurrence is
                    // rejected even if it is well formed.
                    const string prefix = "-ascentVisualLaunchId=";
                    if (!raw.StartsWith(prefix, StringComparison.Ordinal)) continue;
                    string candidate = raw.Substring(prefix.Length);
                    // \A and \z anchor the whole value, so a trailing newline also fails. Accepted
                    // forms are 32 lowercase hex digits or three dash-separated groups of 1 to 5
                    // digits, for example "12-345-6".
                    if (launchSeen || !Regex.IsMatch(candidate,
                        @"\A(?:[0-9a-f]{32}|[0-9]{1,5}-[0-9]{1,5}-[0-9]{1,5})\z"))
                        throw new InvalidOperationException("Invalid or duplicate visual launch ID");
                    launchSeen = true;
                    report.launchId = candidate;
                }
                // The file is looked for in the parent directory of Application.dataPath.
                string buildFile = Path.Combine(Path.GetDirectoryName(Application.dataPath),
                    "tester-build-id.txt");
                // This is the fallback when no build file exists. It still has to pass the same
                // pattern check below.
                report.buildId = "unity-" + Application.buildGUID;
                if (File.Exists(buildFile))
                {
                    // The size is checked in bytes before reading, so an oversized file is never
                    // loaded into memory.
                    if (new FileInfo(buildFile).Length > 128) throw new InvalidOperationException("Invalid visual build ID length");
                    report.buildId = File.ReadAllText(buildFile).Trim();
                }
                // Applies to both sources: 1 to 100 characters from letters, digits, underscore
                // and dash. A file that trims to nothing fails here.
                if (!Regex.IsMatch(report.buildId, @"\A[A-Za-z0-9_-]{1,100}\z"))
                    throw new InvalidOperationException("Invalid visual build ID");
            }
            catch (Exception)
            {
                // Any failure from argument parsing, file IO or validation collapses into this one
                // message. Finish then writes a FAIL report and quits with code 1.
                Finish("Visual launch/build identity invalid or unreadable");
                return;
            }
            // Measured in real time, so the fixed captureDeltaTime set later in Steps does not
            // stretch or shrink the 90-second limit.
            deadline = Time.realtimeSinceStartup + 90f;
            // Removed in Finish and again in OnDestroy. Removing a handler that is not attached
            // has no effect.
            Application.logMessageReceived += OnLog;
            StartCoroutine(Run(game));
        }

        /// <summary>
        /// Only counts errors and never stops the run. Finish turns a nonzero count into a failure
        /// only when no other failure text exists.
        /// </summary>
        private void OnLog(string message, string stack, LogType type)
        {
            if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert)
                report.errors++;
        }

        private void Update()
        {
            // When the deadline passes, Finish sets complete, and the Run loop exits the next time
            // it resumes.
            if (!complete && output != null && Time.realtimeSinceStartup > deadline)
                Finish("Player probe timeout");
        }

        /// <summary>
        /// The driver exists because C# cannot yield inside a try that has a catch. Each MoveNext
        /// is isolated instead, and its exception message, which is a Check label for failed
        /// checks, becomes the report failure.
        /// </summary>
        private IEnumerator Run(AscentGame game)
        {
            IEnumerator steps = Steps(game);
            while (!complete)
            {
                bool more;
                try { more = steps.MoveNext(); }
                catch (Exception exception)
                {
                    Finish(exception.Message);
                    yield break;
                }
                if (!more)
                {
                    // Normal exhaustion passes no failure. Finish may still fail the run from the
                    // isolation audit or from logged errors.
                    Finish(null);
                    yield break;
                }
                // Forwards whatever the step yielded (null, WaitForEndOfFrame, or yields from
                // nested probes) to Unity's scheduler.
                yield return steps.Current;
            }
        }

        private IEnumerator Steps(AscentGame game)
        {
            // Lets one frame pass before the first check reads the player and Camera.main.
            yield return null;
            Check(game.Player != null && Camera.main != null,
                "main arena player and camera initialized");
            IPlatformService platformBoundary = PlatformServices.Current;
            LocalPlatformService localPlatform =
                platformBoundary as LocalPlatformService;
            // Requires the platform boundary to be the local service, with isolated preferences
            // and zero backing calls made so far.
            Check(localPlatform != null && localPlatform.DevelopmentPreferencesIsolated &&
                  localPlatform.DevelopmentPreferenceBackingCalls == 0,
                "Visual scope uses offline isolated platform preferences without manual flag dependency");
            // Check is handed over as a callback, so a failure inside throws out through this
            // enumerator into Run.
            SettingsPersistence.DevelopmentValidateVisualWriteIsolation(Check);
            // Telegraph-only mode runs a single probe and then ends Steps, skipping everything
            // below.
            if (Array.IndexOf(Environment.GetCommandLineArgs(),
                    "-ascentTelegraphReadabilityOnly") >= 0)
            {
                Check(DevelopmentStorageScope.ManualPlayReview,
                    "Telegraph-only review requires isolated offline platform preferences");
                Check(Array.IndexOf(Environment.GetCommandLineArgs(),
                    "-ascentTelegraphReadabilityReview") >= 0,
                    "Telegraph-only review requires nonempty marker checks");
                report.scope =
                    "Staged production telegraph shader and fixed marker bounds; no gameplay collision or performance certification";
                game.SelectHero(HeroRoleId.Bram, 0f, 0.5f);
                // Waits up to 8 real seconds for the hero intro. The Check that follows fails if
                // it is still playing.
                float introDeadline = Time.realtimeSinceStartup + 8f;
                while (game.IsHeroIntroPlaying && Time.realtimeSinceStartup < introDeadline)
                    yield return null;
                Check(!game.IsHeroIntroPlaying,
                    "telegraph-only review uses gameplay camera after introduction");
                // Stops the game, the player, every enemy and companion, and hides all canvases
                // before the telegraph probe runs.
                game.enabled = false;
                game.Player.enabled = false;
                foreach (var enemy in game.Enemies) enemy.enabled = false;
                foreach (var ally in game.Companions) ally.enabled = false;
                foreach (var canvas in FindObjectsByType<Canvas>(FindObjectsSortMode.None))
                    canvas.enabled = false;
                IEnumerator onlyTelegraph = TelegraphReadabilityProbe.Run(game, Check);
                while (onlyTelegraph.MoveNext())
                    yield return onlyTelegraph.Current;
                // Ending here makes Run call Finish(null) with only the telegraph checks recorded.
                yield break;
            }
            CharacterFootPlacement transitionFeet =
                game.Player.GetComponentInChildren<CharacterFootPlacement>();
            Check(transitionFeet != null,
                "main player foot transition release probe is available");
            transitionFeet.DevelopmentCheckTransitionRelease(Check);
            // Simulates one second of turning a full 180° from identity to face Vector3.back at
            // each frame rate. Each step must stay within 1080°/s plus 0.03° (36.03° per frame at
            // 30 fps, 4.53° at 240 fps). The up axis must stay within about 0.81° of vertical (dot
            // above 0.9999). After the second, less than 0.1° may remain.
            int[] rendererRates = { 30, 60, 120, 240 };
            foreach (int fps in rendererRates)
            {
                Quaternion facing = Quaternion.identity;
                bool bounded = true;
                float maximumStep = 0f;
                float minimumUp = 1f;
                for (int frame = 0; frame < fps; frame++)
                {
                    Quaternion next = PlayerHero.StepMovementFacing(
                        facing, Vector3.back, 1f / fps);
                    maximumStep = Mathf.Max(maximumStep,
                        Quaternion.Angle(facing, next));
                    minimumUp = Mathf.Min(minimumUp,
                        Vector3.Dot(next * Vector3.up, Vector3.up));
                    bounded &= Quaternion.Angle(facing, next) <=
                        1080f / fps + .03f;
                    bounded &= Vector3.Dot(next * Vector3.up, Vector3.up) > .9999f;
                    facing = next;
                }
                // At the 1080°/s cap a 180° turn needs about 1/6 s, so the remaining angle is
                // checked after the full one-second loop.
                float remainingAngle = Quaternion.Angle(facing,
                    Quaternion.LookRotation(Vector3.back));
                Debug.Log(string.Format(
                    "[MovementFacingMath] fps={0} maxStep={1:F5} minUp={2:F5} remaining={3:F5}",
                    fps, maximumStep, minimumUp, remainingAngle));
                Check(bounded && remainingAngle < .1f,
                    $"movement facing caps reversal steps and settles at {fps} fps (math probe)");
            }
            // A zero time step must return the input rotation unchanged.
            Check(PlayerHero.StepMovementFacing(Quaternion.identity,
                    Vector3.back, 0f) == Quaternion.identity,
                "paused movement facing does not rotate (math probe)");
            game.enabled = false;
            game.Player.enabled = false;
            // A fixed capture delta makes every frame advance game time by exactly 1/60 s. Frame
            // counts below therefore map to time: 60 frames is 1 s, 24 frames is 0.4 s. Finish
            // resets it to 0.
            Time.timeScale = 1f;
            Time.captureDeltaTime = 1f / 60f;
            if (Array.IndexOf(Environment.GetCommandLineArgs(),
                    "-ascentTempleReview") >= 0)
            {
                // The game is re-enabled only so hero selection and the intro can play. It is
                // disabled again after the intro.
                game.enabled = true;
                game.SelectHero(HeroRoleId.Bram, 0f, 0.5f);
                foreach (var review in game.Enemies) review.enabled = false;
                foreach (var review in game.Companions) review.enabled = false;
                game.Player.enabled = false;
                float introDeadline = Time.realtimeSinceStartup + 8f;
                while (game.IsHeroIntroPlaying && Time.realtimeSinceStartup < introDeadline)
                {
                    // Player, enemies and companions are switched off again on every intro frame,
                    // not just once before the wait.
                    game.Player.enabled = false;
                    foreach (var review in game.Enemies) review.enabled = false;
                    foreach (var review in game.Companions) review.enabled = false;
                    yield return null;
                }
                Check(!game.IsHeroIntroPlaying,
                    "review uses gameplay camera after introduction");
                game.enabled = false;
                game.Player.enabled = false;
                // Waits 60 frames, one second of captured time, before hiding canvases for the
                // screenshots.
                for (int frame = 0; frame < 60; frame++) yield return null;
                foreach (var review in FindObjectsByType<Canvas>(FindObjectsSortMode.None))
                    review.enabled = false;
                if (Array.IndexOf(Environment.GetCommandLineArgs(),
                        "-ascentEnemySurfaceComparison") >= 0)
                {
                    // Each renderer's original array is kept for restoration, and every copied
                    // material is tracked so it can be destroyed afterwards.
                    var replacements = new List<(Renderer renderer, Material[] original)>();
                    var copies = new List<Material>();
                    foreach (var renderer in FindObjectsByType<SkinnedMeshRenderer>(
                                 FindObjectsSortMode.None))
                    {
                        Material[] original = renderer.sharedMaterials;
                        // The clone is edited and assigned, leaving the original array intact for
                        // the restore loop.
                        Material[] temporary = (Material[])original.Clone();
                        bool changed = false;
                        for (int slot = 0; slot < original.Length; slot++)
                        {
                            if (original[slot] == null ||
                                original[slot].shader.name !=
                                "Ascent/Enemy Palette Surface") continue;
                            // Copies the palette material and swaps only the shader to URP Lit for
                            // the comparison capture. Slots with other shaders keep their original
                            // material.
                            Material copy = new Material(original[slot]);
                            copy.shader = Shader.Find("Universal Render Pipeline/Lit");
                            copies.Add(copy);
                            temporary[slot] = copy;
                            changed = true;
                        }
                        if (!changed) continue;
                        replacements.Add((renderer, original));
                        renderer.sharedMaterials = temporary;
                    }
                    // At least two skinned renderers must have carried the palette shader.
                    Check(replacements.Count >= 2,
                        "new enemy surface is used by actual skinned renderers");
                    // The capture is taken at the end of a rendered frame.
                    yield return new WaitForEndOfFrame();
                    ScreenCapture.CaptureScreenshot(Path.Combine(
                        DevelopmentStorageScope.PersistentPath,
                        "enemy-original-palette.png"));
                    // A frame is yielded before restoring, keeping the swapped materials in place
                    // across the capture.
                    yield return null;
                    foreach (var replacement in replacements)
                        replacement.renderer.sharedMaterials = replacement.original;
                    // Copies are destroyed only after every renderer points back at its original
                    // materials.
                    foreach (var material in copies) Destroy(material);
                    yield return null;
                }
                foreach (string bodyName in new[] {
                    "RiftlingChaser_Body",
                    "RiftlingRuneCaster_Body"
                })
                {
                    Material body = Resources.Load<Material>(
                        "Enemies/ProductionMaterials/" + bodyName);
                    Check(body != null && body.shader.name ==
                          "Ascent/Enemy Palette Surface" && body.shader.isSupported,
                        "enemy palette PBR shader supported: " + bodyName);
                    // The idle body must have its atlas and a zero emission colour, while the
                    // _EMISSION keyword stays on.
                    Check(body != null && body.GetTexture("_BaseMap") != null &&
                          body.GetColor("_EmissionColor").maxColorComponent == 0f &&
                          body.IsKeywordEnabled("_EMISSION"),
                        "original atlas / idle emission off / combat feedback enabled: " +
                        bodyName);
                }
                EnemyPaletteRenderProbe.Validate(Check);
                var objective = FindFirstObjectByType<EncounterObjectiveController>();
                // Expects exactly three objective seals, and that their presentation check passes.
                Check(objective != null && objective.DevelopmentSealCount == 3 &&
                      objective.DevelopmentSealPresentationMatches(),
                    "three semantic objective rings retain colours and use matte non-shadow-casting presentation");
                Material sky = RenderSettings.skybox;
                Check(Camera.main.clearFlags == CameraClearFlags.Skybox &&
                      sky != null, "desktop gameplay camera renders atmosphere sky");
                Check(sky != null && sky.shader.name == "Ascent/Temple Atmosphere" &&
                      sky.shader.isSupported,
                    "bundled atmosphere shader is supported by player graphics API");
                // Compares perceived brightness, so the horizon colour must be lighter than the
                // nadir colour.
                Check(sky != null && sky.GetColor("_Horizon").grayscale >
                      sky.GetColor("_Nadir").grayscale,
                    "horizon mist remains brighter than lower sky");
                // Uses exact float equality with 15 and 38.
                Check(RenderSettings.fog &&
                      RenderSettings.fogStartDistance == 15f &&
                      RenderSettings.fogEndDistance == 38f,
                    "atmosphere retains established gameplay fog distances");
                // The source colour has HSV saturation (1 − 0.25) / 1 = 0.75, so the tinted result
                // must fall below 0.525.
                var saturated = new Color(.68f, .25f, 1f);
                Color.RGBToHSV(saturated, out _, out float sourceSaturation, out _);
                Color.RGBToHSV(RiftTempleEnvironment.DecorativeTint(saturated),
                    out _, out float decorationSaturation, out _);
                Check(decorationSaturation < sourceSaturation * .7f,
                    "environment palette reduces saturation without modifying source colour");
                Material shard = GameObject.Find("Floating Rift Shard")
                    .GetComponent<Renderer>().sharedMaterial;
                // The shard's emission colour must keep every channel below 0.3.
                Check(shard.GetColor("_EmissionColor").maxColorComponent < .3f,
                    "non-reactive floating ornaments also have bounded emission");
                GameObject paving = GameObject.Find("Temple Stone Paving");
                Check(paving != null && paving.GetComponent<Collider>() == null,
                    "desktop paving is visual only");
                // Check throws on failure, so reaching this line means paving was found and has no
                // collider.
                Mesh mesh = paving.GetComponent<MeshFilter>().sharedMesh;
                // Requires exactly 2560 vertices, with the first normal pointing almost straight
                // up.
                Check(mesh.vertexCount == 2560 && mesh.normals[0].y > .99f,
                    "bounded paving geometry faces upward");
                Mesh[] architecture =
                {
                    EnvironmentGeometryMeshes.MasonryArch,
                    EnvironmentGeometryMeshes.TempleColumn,
                    EnvironmentGeometryMeshes.FloatingCrag
                };
                // Counts are indexed to match the array above: 0 arches, 1 columns, 2 crags.
                int[] architectureInstances = new int[3];
                foreach (MeshFilter filter in FindObjectsByType<MeshFilter>(
                             FindObjectsSortMode.None))
                {
                    // Meshes that are none of the three shared ones give −1 and are skipped. Every
                    // match must also lack a collider.
                    int kind = Array.IndexOf(architecture, filter.sharedMesh);
                    if (kind < 0) continue;
                    architectureInstances[kind]++;
                    Check(filter.GetComponent<Collider>() == null,
                        "architecture remains visual only: " + filter.name);
                }
                // Expects exactly 6 arches, 14 columns and 7 crags in the scene.
                Check(architectureInstances[0] == 6 &&
                      architectureInstances[1] == 14 &&
                      architectureInstances[2] == 7,
                    "shared architecture counts: six arches fourteen columns seven crags");
                Check(FindFirstObjectByType<RiftTempleStateController>()
                      .EnvironmentGeometryDetailReady,
                    "architecture retains existing bevel and contact shadow readiness");
                foreach (Mesh geometry in architecture)
                {
                    Check(geometry.vertexCount < 512 && geometry.triangles.Length < 1024,
                        "bounded shared mesh: " + geometry.name);
                    Vector3[] positions = geometry.vertices;
                    int[] indices = geometry.triangles;
                    bool valid = true;
                    // Walks indices three at a time and takes the cross product of two edges. Its
                    // squared length must be finite and above 1e-12, which means a triangle area
                    // above 5e-7. One Check per mesh covers all its triangles.
                    for (int triangle = 0; triangle < indices.Length; triangle += 3)
                    {
                        Vector3 normal = Vector3.Cross(
                            positions[indices[triangle + 1]] -
                            positions[indices[triangle]],
                            positions[indices[triangle + 2]] -
                            positions[indices[triangle]]);
                        valid &= float.IsFinite(normal.sqrMagnitude) &&
                                 normal.sqrMagnitude > 1e-12f;
                    }
                    Check(valid, "finite non-degenerate architecture triangles: " +
                          geometry.name);
                }
                // Declared outside the preview branch so the restore loops after the main capture
                // also run when the branch is skipped, with nothing to do.
                var previewRestores = new List<(Renderer renderer, Material[] original)>();
                var previewCopies = new List<Material>();
                if (Array.IndexOf(Environment.GetCommandLineArgs(),
                        "-ascentPreviewLitEnemyAssets") >= 0)
                {
                    Light fill = GameObject.Find("Actor Camera Fill")
                        ?.GetComponent<Light>();
                    // The fill light may only affect layers 29 and 30 and must cast no shadows.
                    Check(fill != null && fill.cullingMask ==
                          ((1 << 29) | (1 << 30)) && fill.shadows == LightShadows.None,
                        "PC actor fill excludes environment and has no shadow map");
                    // Turned off for the "before" capture and turned back on once the lit preview
                    // materials are applied.
                    fill.enabled = false;
                    yield return new WaitForEndOfFrame();
                    ScreenCapture.CaptureScreenshot(Path.Combine(
                        DevelopmentStorageScope.PersistentPath,
                        "actor-lighting-before.png"));
                    yield return null;
                    Shader lit = Shader.Find("Universal Render Pipeline/Lit");
                    Check(lit != null && lit.isSupported,
                        "lit enemy preview shader supported");
                    // Maps each source material to a single lit copy, so renderers that share a
                    // material also share its replacement.
                    var replacements = new Dictionary<Material, Material>();
                    foreach (var renderer in FindObjectsByType<Renderer>(
                                 FindObjectsSortMode.None))
                    {
                        Material[] slots = renderer.sharedMaterials;
                        bool changed = false;
                        for (int slot = 0; slot < slots.Length; slot++)
                        {
                            Material source = slots[slot];
                            // Matches the three body materials by name, with or without the "
                            // (Instance)" suffix Unity gives instantiated materials.
                            if (source == null ||
                                !new[] { "RiftlingChaser_Body",
                                         "RiftlingRuneCaster_Body",
                                         "SwarmHeart_Body" }.Any(name =>
                                    source.name == name ||
                                    source.name == name + " (Instance)")) continue;
                            if (!replacements.TryGetValue(source, out Material replacement))
                            {
                                replacement = new Material(source) { shader = lit };
                                Check(replacement.GetTexture("_BaseMap") ==
                                      source.GetTexture("_BaseMap"),
                                    "enemy albedo preserved in preview");
                                replacements.Add(source, replacement);
                                previewCopies.Add(replacement);
                            }
                            slots[slot] = replacement;
                            changed = true;
                        }
                        if (changed)
                        {
                            // Read again before assigning, so the saved array holds the materials
                            // still bound to the renderer.
                            previewRestores.Add((renderer, renderer.sharedMaterials));
                            renderer.sharedMaterials = slots;
                        }
                    }
                    Check(replacements.Count > 0,
                        "explicit enemy asset preview applied");
                    fill.enabled = true;
                }
                yield return new WaitForEndOfFrame();
                // Taken with the fill light on and, in preview mode, the lit enemy materials
                // applied. Those are restored and destroyed right after.
                ScreenCapture.CaptureScreenshot(Path.Combine(
                    DevelopmentStorageScope.PersistentPath, "temple-art-pass.png"));
                yield return null;
                foreach (var restore in previewRestores)
                    restore.renderer.sharedMaterials = restore.original;
                foreach (var previewCopy in previewCopies) Destroy(previewCopy);
                IEnumerator signatureChecks =
                    EnemySignatureGeometryProbe.Run(game, Check);
                while (signatureChecks.MoveNext()) yield return signatureChecks.Current;
                // Only chasers and rune casters that have both an EnemyVisual and a skinned body
                // are checked.
                foreach (var review in game.Enemies)
                {
                    if (review.Archetype != EnemyArchetype.Chaser &&
                        review.Archetype != EnemyArchetype.RuneCaster)
                        continue;
                    var reviewVisual = review.GetComponent<EnemyVisual>();
                    var body = review.GetComponentInChildren<SkinnedMeshRenderer>();
                    if (reviewVisual == null || body == null) continue;
                    Material originalMaterial = body.sharedMaterial;
                    Check(originalMaterial.shader.name == "Ascent/Enemy Palette Surface",
                        "live body uses palette surface: " + review.Archetype);
                    var block = new MaterialPropertyBlock();
                    body.GetPropertyBlock(block);
                    // Reads the per-renderer property block, which is where the hit tint is
                    // expected to change _BaseColor.
                    Color before = block.GetColor("_BaseColor");
                    Check(before.grayscale > .82f,
                        "palette body avoids legacy double darkening: " +
                        review.Archetype);
                    // Two frames after the hit, brightness must rise by more than 0.02. After 24
                    // more frames, 0.4 s, it must be back within 0.01 of its starting value, with
                    // the shared material unchanged.
                    reviewVisual.PlayHit();
                    yield return null;
                    yield return null;
                    body.GetPropertyBlock(block);
                    Check(block.GetColor("_BaseColor").grayscale >
                          before.grayscale + .02f,
                        "new enemy surface preserves hit tint: " + review.Archetype);
                    for (int frame = 0; frame < 24; frame++) yield return null;
                    body.GetPropertyBlock(block);
                    Check(Mathf.Abs(block.GetColor("_BaseColor").grayscale -
                                    before.grayscale) < .01f &&
                          body.sharedMaterial == originalMaterial,
                        "enemy hit tint recovers without replacing material: " +
                        review.Archetype);
                }
            }
            if (Array.IndexOf(Environment.GetCommandLineArgs(),
                    "-ascentCaptureReviewedFace") >= 0)
                BramReviewedFaceRetirement.Report("-ascentCaptureReviewedFace");
            // Each hero in turn is configured on the same player object, and the full animation
            // and sub-probe sequence runs for each one.
            foreach (HeroRoleId role in new[]{HeroRoleId.Bram,HeroRoleId.Lumi,HeroRoleId.Nox})
            {
                game.Player.Configure(HeroRoleCatalog.Get(role));
                CharacterVisual visual = game.Player.GetComponentInChildren<CharacterVisual>();
                Check(visual != null && visual.UsesImportedSkinnedModel && visual.AnimationContractReady,
                    role + ": production visual connected");
                Animator animator = visual.GetComponentInChildren<Animator>();
                // AlwaysAnimate keeps the animator updating even off-screen. Rebind plus Update(0)
                // resets it to its initial state before the attack test.
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                animator.Rebind(); animator.Update(0);
                // The check that follows expects Attack2 to begin at normalized time 0.25, within
                // 0.01.
                visual.PlayAttack(2, (RoleAttackTiming.Windup(role)+RoleAttackTiming.Recovery(role))*.25f);
                Check(State(animator,"Attack2") && Mathf.Abs(animator.GetCurrentAnimatorStateInfo(0).normalizedTime-.25f)<.01f,
                    role + ": delayed attack starts at quarter");
                float previous=.25f;
                // Over three frames Attack2 must stay active, and its normalized time must never
                // go back by more than 0.001.
                for(int i=0;i<3;i++){yield return null; float time=animator.GetCurrentAnimatorStateInfo(0).normalizedTime; Check(State(animator,"Attack2")&&time+.001f>=previous,role+": attack continuous frame "+i);previous=time;}
                Check(previous>.251f,role+": attack advances");
                visual.PlayIdle();
                // Idle must be the current state on the same frame, with IsActing cleared.
                Check(State(animator,"Idle") && !animator.GetBool("IsActing"),role+": idle entered immediately");
                for(int i=0;i<3;i++)yield return null;
                Check(State(animator,"Idle"),role+": idle persists");
                // These sub-probes run for every role and share the same Check. Each is stepped to
                // completion before the next starts.
                IEnumerator outfitChecks=CompanionOutfitSurfaceProbe.Run(visual,role,Check);
                while(outfitChecks.MoveNext())yield return outfitChecks.Current;
                IEnumerator headChecks=NoxHeadConnectionProbe.Run(visual,Check);
                while(headChecks.MoveNext())yield return headChecks.Current;
                IEnumerator staffChecks=NoxStaffGeometryProbe.Run(visual,Check);
                while(staffChecks.MoveNext())yield return staffChecks.Current;
                IEnumerator conduitChecks=NoxStaffConduitProbe.Run(visual,Check);
                while(conduitChecks.MoveNext())yield return conduitChecks.Current;
                IEnumerator projectileChecks=NoxRuneProjectileProbe.Run(visual,Check);
                while(projectileChecks.MoveNext())yield return projectileChecks.Current;
                IEnumerator impactChecks=NoxCrystalImpactProbe.Run(visual,Check);
                while(impactChecks.MoveNext())yield return impactChecks.Current;
                visual.SetReviveApproach(true,.4f);
                // 12 frames is 0.2 s of captured time for the transition to settle.
                for(int i=0;i<12;i++)yield return null;
                Check(State(animator,"Revive Approach"),role+": revive approach reached");
                visual.SetReviveChannel(true,game.Player.transform.position+Vector3.forward*2f);
                for(int i=0;i<12;i++)yield return null;
                Check(State(animator,"Revive Channel"),role+": revive channel reached");
                // Every one of the 75 frames must be in Revive Channel and not transitioning.
                for(int i=0;i<75;i++){yield return null;Check(State(animator,"Revive Channel") && !animator.IsInTransition(0),role+": channel held frame "+i);} // 1.25 seconds
                visual.SetReviveChannel(false,game.Player.transform.position);
                for(int i=0;i<12;i++)yield return null;
                Check(State(animator,"Idle") && !visual.ReviveApproachActive,role+": cancellation returns to idle");
            }
            // The remaining readability and localization probes run in this fixed order. The first
            // failed Check ends the whole run.
            IEnumerator telegraphChecks=TelegraphReadabilityProbe.Run(game,Check);
            while(telegraphChecks.MoveNext())yield return telegraphChecks.Current;
            IEnumerator clawChecks=ClawSwingReadabilityProbe.Run(game,Check);
            while(clawChecks.MoveNext())yield return clawChecks.Current;
            IEnumerator runeChargeChecks=RuneChargeReadabilityProbe.Run(game,Check);
            while(runeChargeChecks.MoveNext())yield return runeChargeChecks.Current;
            IEnumerator enemyFlightChecks=EnemyRuneFlightProbe.Run(game,Check);
            while(enemyFlightChecks.MoveNext())yield return enemyFlightChecks.Current;
            IEnumerator enemyHitChecks=EnemyHitReadabilityProbe.Run(game,Check);
            while(enemyHitChecks.MoveNext())yield return enemyHitChecks.Current;
            IEnumerator deathChecks=EnemyDeathReadabilityProbe.Run(game,Check);
            while(deathChecks.MoveNext())yield return deathChecks.Current;
            IEnumerator deathCrowdChecks=DeathCrowdReadabilityProbe.Run(game,Check);
            while(deathCrowdChecks.MoveNext())yield return deathCrowdChecks.Current;
            IEnumerator rewardChecks=RewardShardReadabilityProbe.Run(game,Check);
            while(rewardChecks.MoveNext())yield return rewardChecks.Current;
            IEnumerator crystalChecks=RewardCrystalProbe.Run(game,Check);
            while(crystalChecks.MoveNext())yield return crystalChecks.Current;
            IEnumerator sealChecks=SealRangeReadabilityProbe.Run(game,Check);
            while(sealChecks.MoveNext())yield return sealChecks.Current;
            IEnumerator replicaObjectiveChecks=
                ObjectiveReplicaPresentationProbe.Run(game,Check);
            while(replicaObjectiveChecks.MoveNext())yield return replicaObjectiveChecks.Current;
            IEnumerator objectiveKoreanChecks=ObjectiveKoreanProbe.Run(game,Check);
            while(objectiveKoreanChecks.MoveNext())yield return objectiveKoreanChecks.Current;
            IEnumerator combatKoreanChecks=CombatHudKoreanProbe.Run(game,Check);
            while(combatKoreanChecks.MoveNext())yield return combatKoreanChecks.Current;
            IEnumerator partyKoreanChecks=PartyHudKoreanProbe.Run(game,Check);
            while(partyKoreanChecks.MoveNext())yield return partyKoreanChecks.Current;
        }

        /// <summary>
        /// Compares the short-name hash of the current state on layer 0, so this ignores layer
        /// paths.
        /// </summary>
        private static bool State(Animator animator,string name) =>
            animator.GetCurrentAnimatorStateInfo(0).shortNameHash==Animator.StringToHash(name);

        /// <summary>
        /// A failing label becomes the exception message and so the report failure. Passing labels
        /// are appended in the order they run.
        /// </summary>
        private void Check(bool valid, string label)
        {
            if (!valid) throw new InvalidOperationException(label);
            report.checks.Add(label);
        }

        private void Finish(string failure)
        {
            // Guards against a second call, for example a timeout arriving after a step failure.
            if (complete) return;
            complete = true;
            report.visualSettingsWritesBlocked =
                SettingsPersistence.DevelopmentVisualWritesBlocked;
            if (PlatformServices.Current is LocalPlatformService localPlatform)
            {
                report.platformPreferencesIsolated =
                    localPlatform.DevelopmentPreferencesIsolated;
                report.platformPreferenceBackingCalls =
                    localPlatform.DevelopmentPreferenceBackingCalls;
            }
            // Isolation counts as met only for a local platform service. Any other service leaves
            // the isolation flag false, which fails the run.
            bool isolationExpected =
                report.platformPreferencesIsolated &&
                report.platformPreferenceBackingCalls == 0;
            // An earlier failure message is kept. The audit message is used only when no failure
            // was given.
            if (!isolationExpected || SettingsPersistence.HasPending)
                failure = failure ??
                    "Visual preference isolation or pending-write audit failed";
            Time.captureDeltaTime = 0f;
            Application.logMessageReceived -= OnLog;
            // Precedence: explicit failure first, then a nonzero logged-error count, otherwise
            // empty, meaning PASS.
            report.failure = failure ?? (report.errors > 0 ? "Runtime errors observed" : "");
            report.result = string.IsNullOrEmpty(report.failure) ? "PASS" : "FAIL";
            report.finishedUtc = DateTime.UtcNow.ToString("O");
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(output));
                // FileMode.Create overwrites any file already at this path.
                using (var stream = new FileStream(output, FileMode.Create, FileAccess.Write))
                using (var writer = new StreamWriter(stream))
                    writer.Write(JsonUtility.ToJson(report, true));
            }
            catch (Exception exception)
            {
                Debug.LogError("Main visual report write failed: " + exception.Message);
                // A report that could not be written exits with code 2, kept apart from pass (0)
                // and fail (1).
                Application.Quit(2);
                return;
            }
            Debug.Log("[MainVisualPlayerProbe] " + report.result + " checks=" + report.checks.Count +
                      " errors=" + report.errors + " report=" + output + " " + report.failure);
            Application.Quit(report.result == "PASS" ? 0 : 1);
        }

        private void OnDestroy()
        {
            // Covers the component being destroyed before Finish runs.
            Application.logMessageReceived -= OnLog;
        }

        [Serializable]
        private sealed class Report
        {
            public int schemaVersion = 3;
            public string launchId;
            public string buildId;
            public string startedUtc, finishedUtc, result, platform;
            public bool inMemory;
            public string scope = "Main arena development player, visual transitions only; fixed 1/60 simulation";
            public int errors;
            public int visualSettingsWritesBlocked;
            public int platformPreferenceBackingCalls;
            public bool platformPreferencesIsolated;
            public string failure;
            public List<string> checks = new List<string>();
        }

        [Serializable]
        public class HandSkinReference
        {
            public string rendererName;
            public string meshName;
            public int vertexCount;
            public int[] indices;
            public Vector3[] positions;
        }

        [Serializable]
        public class HandSkinReferences
        {
            public HandSkinReference[] skins;
        }
    }
}
