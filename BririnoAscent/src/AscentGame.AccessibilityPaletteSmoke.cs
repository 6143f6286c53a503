/*
 * Runs in-game development checks and writes tagged results to the log. Two helper classes record
 * contact effects and enemy shots so they can be compared frame by frame. ContactTrailFollowReview
 * collects the impact and weapon-trail effects played on a contact frame through
 * RecordContactEffect. CheckTrailFollowFrame then compares their positions, and the enemy visual's
 * follow and culling state, against the expected targets. The accessibility smoke iterator runs a
 * fixed sequence of real-time and end-of-frame waits: it checks palette contrast in three
 * color-vision modes, spawns labeled pings, captures two screenshots, runs the settings and input
 * probes, waits up to a second for a rebind timeout, logs a summary and quits with a pass or fail
 * exit code. The boss capture iterator only forwards the steps of a routine on the game.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Rendering;
using Unity.Netcode;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Bririno.Ascent
{
    public partial class AscentGame : MonoBehaviour
    {
        private sealed partial class ContactTrailFollowReview
        {
            /// <summary>
            /// When false, CheckTrailFollowFrame passes every frame at once without reading the
            /// actor or the recorded effects.
            /// </summary>
            public bool trailFollowReview;
            /// <summary>
            /// The enemy whose EnemyVisual supplies the contact position, trail targets and follow
            /// state. RecordContactEffect ignores effects while it is null, but
            /// CheckTrailFollowFrame reads it without a check.
            /// </summary>
            public EnemyAgent actor;
            /// <summary>
            /// Either this flag or a frame's candidate argument marks the result as claimed. A
            /// claimed result changes the expected arm count and requires trail follow activity to
            /// mirror the pose display.
            /// </summary>
            public bool cullingReview;
            /// <summary>
            /// Filled in play order by RecordContactEffect and must be non-null before either
            /// method runs. The generation is the effect's play generation at record time, and it
            /// is handed back to DevelopmentReadParticleState on later frames.
            /// </summary>
            public List<(AuthoredCombatVfx Effect, int Generation, CombatVfxSlot Slot)> contactEffects;
            /// <summary>
            /// Turns on the culling override check, which runs on candidate frames only, unless
            /// lodReview is also set.
            /// </summary>
            public bool windowReview;
            public bool lodReview;
            /// <summary>
            /// Incremented by CountRuntimeError for each error, exception or assert it receives.
            /// </summary>
            public int runtimeErrors;

            internal bool RelocationSixPackValid(string stage)
            {
                // The six values are the live state and the emitted particle count of each of the
                // three contact effects RecordContactEffect recorded on the event frame: the impact
                // and the two weapon trails. Any other count fails the stage.
                var passed = contactEffects.Count == 3;
                // An entry stays zero for any effect that is missing, so the log prints 0 in that
                // position.
                var particles = new int[3];
                // The i < 3 bound keeps indexing inside particles when more than three effects
                // were recorded; passed is already false in that case.
                for (var i = 0; i < contactEffects.Count && i < 3; i++)
                {
                    // A null effect fails the effect. So does a read that reports the recorded
                    // generation as no longer live, and so does a live effect that has emitted no
                    // particles.
                    var live = contactEffects[i].Effect != null &&
                        contactEffects[i].Effect.DevelopmentReadParticleState(contactEffects[i].Generation, out particles[i], out _);
                    passed &= live && particles[i] > 0;
                }
                Debug.Log($"[ContactRelocationSixPack] stage={stage} frame={Time.frameCount} effects={contactEffects.Count} particles={particles[0]}/{particles[1]}/{particles[2]} passed={passed}");
                return passed;
            }

            internal bool CheckTrailFollowFrame(string stage, bool candidate, bool expectedDisplay)
            {
                // With the review off, the frame counts as passed and nothing is traced or logged.
                if (!trailFollowReview)
                {
                    return true;
                }

                // The actor must be non-null here; there is no guard, unlike RecordContactEffect.
                var visual = actor.GetComponent<EnemyVisual>();
                var resultClaimed = cullingReview || candidate;
                // The render-order trace is emitted, tagged with the stage, before any state is
                // read for the checks.
                visual.DevelopmentTraceContactRenderOrder("end-of-frame-" + stage, false);
                // These targets are computed by the visual for the current frame. They are
                // compared with the trail positions only when follow is expected.
                visual.DevelopmentContactTrailTargets(out var expectedMain, out var expectedOther);
                // Exactly three effects are required: index 0 must be the Impact effect and
                // indices 1 and 2 weapon trails, in the order RecordContactEffect appended them.
                // Any other count or order makes every distance infinite and fails the frame.
                var semanticComplete = contactEffects.Count == 3;
                for (var i = 0; i < contactEffects.Count; i++)
                {
                    // Index 0 must hold the Impact slot and every later index the WeaponTrail
                    // slot.
                    var expectedSlot = i == 0 ? CombatVfxSlot.Impact : CombatVfxSlot.WeaponTrail;
                    semanticComplete &= contactEffects[i].Effect != null && contactEffects[i].Slot == expectedSlot &&
                        contactEffects[i].Effect.DevelopmentReadParticleState(contactEffects[i].Generation, out _, out _);
                }
                // Infinity makes the 0.001 impact check fail and shows up as infinity in the log
                // line.
                var impactDistance = semanticComplete
                    ? Vector3.Distance(contactEffects[0].Effect.transform.position, visual.DevelopmentLastAuthoredContactPosition)
                    : float.PositiveInfinity;
                var mainDistance = semanticComplete
                    ? Vector3.Distance(contactEffects[1].Effect.transform.position, expectedMain)
                    : float.PositiveInfinity;
                var otherDistance = semanticComplete
                    ? Vector3.Distance(contactEffects[2].Effect.transform.position, expectedOther)
                    : float.PositiveInfinity;
                // Follow is expected only for a claimed and displayed result, while the contact
                // pose display is active or on the exact frame it was restored. For example, with
                // the restore recorded at frame 120, frame 120 expects follow and frame 121 does
                // not.
                var expectedFollow = resultClaimed && expectedDisplay &&
                    (visual.DevelopmentContactPoseDisplayActive ||
                        Time.frameCount == visual.DevelopmentContactPoseDisplayRestoredFrame);
                // Example: if resultClaimed is true and expectedDisplay is false, the arm count
                // must be 0 and trail distances are skipped. Follow active must still equal pose
                // display active. If resultClaimed is false, only the impact distance, the
                // particle clock flag and an arm count of 0 matter.
                var passed = semanticComplete && impactDistance <= 0.001f && visual.DevelopmentTrailFollowPassed &&
                    visual.DevelopmentTrailFollowArms == (resultClaimed && expectedDisplay ? 1 : 0) &&
                    (!expectedFollow || (mainDistance <= 0.001f && otherDistance <= 0.001f)) &&
                    (!resultClaimed || visual.DevelopmentTrailFollowActive ==
                        visual.DevelopmentContactPoseDisplayActive);
                // Unlike expectedFollow, the override expectation below ignores resultClaimed and
                // depends only on display and pose state.
                if (windowReview && (candidate || lodReview))
                {
                    // The culling override must be on exactly when following would be expected for
                    // a shown result, including the restore frame. The mode must then be
                    // AlwaysAnimate for the broadcast window, and CullUpdateTransforms otherwise.
                    var expectedOverride = expectedDisplay &&
                        (visual.DevelopmentContactPoseDisplayActive ||
                            Time.frameCount == visual.DevelopmentContactPoseDisplayRestoredFrame);
                    // Both the override flag and the animator culling mode must match the
                    // expectation; one without the other fails the frame.
                    var overridePassed = visual.DevelopmentContactCullingOverrideActive == expectedOverride &&
                        visual.DevelopmentContactCullingMode ==
                            (expectedOverride ? AnimatorCullingMode.AlwaysAnimate : AnimatorCullingMode.CullUpdateTransforms);
                    // A failed override check fails the whole frame, but it is also logged
                    // separately with its own result.
                    passed &= overridePassed;
                    Debug.Log($"[ContactCullingWindowFrame] stage={stage} frame={Time.frameCount} expectedOverride={expectedOverride} overrideActive={visual.DevelopmentContactCullingOverrideActive} mode={visual.DevelopmentContactCullingMode} passed={overridePassed}");
                }
                // The observed positions print as Vector3.zero when the effect set is incomplete,
                // since the indices cannot be read then.
                Debug.Log($"[ContactTrailFollowFrame] stage={stage} frame={Time.frameCount} candidate={candidate} followEnabled={resultClaimed} expectedFollow={expectedFollow} active={visual.DevelopmentTrailFollowActive} arms={visual.DevelopmentTrailFollowArms} ticks={visual.DevelopmentTrailFollowTicks} impactDistance={impactDistance:F6} mainTrailDistance={mainDistance:F6} otherTrailDistance={otherDistance:F6} targetMain={expectedMain:F6} targetOther={expectedOther:F6} observedMain={(semanticComplete ? contactEffects[1].Effect.transform.position : Vector3.zero):F6} observedOther={(semanticComplete ? contactEffects[2].Effect.transform.position : Vector3.zero):F6} passed={passed} particleClockPassed={visual.DevelopmentTrailFollowPassed} firstPixelNotProven=True");
                return passed;
            }

            /// <summary>
            /// The parameters fit Unity's log callback shape. Only the log type decides whether the
            /// count rises; warnings and plain logs are ignored.
            /// </summary>
            internal void CountRuntimeError(string message, string stack, LogType type)
            {
                if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert)
                {
                    runtimeErrors++;
                }
            }

            /// <summary>
            /// The effect's current position is compared with targets that are derived from the
            /// enemy visual's state on this same frame.
            /// </summary>
            internal void RecordContactEffect(CombatVfxSlot slot, AuthoredCombatVfx effect)
            {
                // Only Impact and WeaponTrail slots are recorded, matching the two slots
                // CheckTrailFollowFrame expects.
                if (actor == null || (slot != CombatVfxSlot.Impact && slot != CombatVfxSlot.WeaponTrail))
                {
                    return;
                }

                var presenter = actor.GetComponent<EnemyVisual>();
                // Effects played on any frame other than the visual's contact event frame are
                // dropped, so the list describes a single contact.
                if (presenter == null || presenter.DevelopmentContactEventFrame != Time.frameCount)
                {
                    return;
                }

                var contact = presenter.DevelopmentLastAuthoredContactPosition;
                var release = presenter.LastAttackReleaseDirection;
                // The Impact effect must sit on the contact point, and a trail must sit 0.07
                // behind it along the release direction. For example, contact (2, 1, 5) with
                // release (0, 0, 1) gives an expected trail at (2, 1, 4.93).
                var expectedMain = slot == CombatVfxSlot.Impact ? contact : contact - release * 0.07f;
                // The secondary target applies only to weapon trails; the slot test in the
                // condition below keeps an Impact effect from matching it.
                var expectedOther = presenter.DevelopmentPresentedSecondaryContact - release * 0.07f;
                // A weapon trail matching either the main or the secondary target is kept.
                // Anything further than 0.001 from both is dropped, so contactEffects then never
                // reaches the count CheckTrailFollowFrame requires.
                if (Vector3.Distance(effect.transform.position, expectedMain) <= 0.001f ||
                    (slot == CombatVfxSlot.WeaponTrail && Vector3.Distance(effect.transform.position, expectedOther) <= 0.001f))
                {
                    // The play generation is captured now, so later particle reads check the same
                    // playback and not a later replay of the effect.
                    contactEffects.Add((effect, effect.DevelopmentPlayGeneration, slot));
                }
            }
        }

        /// <summary>
        /// Records projectiles fired for one game instance. The list keeps every shot, while the
        /// scalar fields describe only the most recent one.
        /// </summary>
        private sealed class EnemyShotObserver
        {
            /// <summary>
            /// Counted by CountRuntimeError.
            /// </summary>
            public int runtimeErrors;
            public EnemyAgent actor;
            public AscentGame game;
            public List<EnemyProjectile> shots;
            public int shotCount;
            public Vector3 shotPosition;
            public Vector3 shotDirection;
            public float shotLocalHeight;
            public float shotOriginDelta;
            public bool shotAuthoritative;
            internal void CountRuntimeError(string message, string stack, LogType type)
            {
                // Same counting rule as ContactTrailFollowReview.CountRuntimeError: errors,
                // exceptions and asserts only.
                if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert)
                {
                    runtimeErrors++;
                }
            }

            internal void RecordShot(EnemyProjectile projectile)
            {
                // Ignores shots while no actor is set and shots that belong to a different game
                // instance.
                if (actor == null || projectile.Game != game)
                {
                    return;
                }

                shots.Add(projectile);
                // shotCount rises together with shots.Count, since both change only here.
                shotCount++;
                shotPosition = projectile.transform.position;
                shotDirection = projectile.Direction;
                // The height is taken in the actor's local space. For example, an unrotated,
                // unscaled actor at (0, 0, 0) and a shot at (1, 1.4, 2) give 1.4.
                shotLocalHeight = actor.transform.InverseTransformPoint(shotPosition).y;
                // The distance from the actor's last recorded attack origin to where the
                // projectile stands when recorded.
                shotOriginDelta = Vector3.Distance(shotPosition, actor.DevelopmentLastAttackOrigin);
                shotAuthoritative = projectile.DevelopmentAuthoritative;
            }
        }

        private sealed partial class BossRunePartyReactionCaptureIterator : IEnumerator<object>, IEnumerator, IDisposable
        {
            /// <summary>
            /// 0 before the first MoveNext, 1 while forwarding, -1 once finished.
            /// </summary>
            private int state;
            /// <summary>
            /// The value most recently yielded by the forwarded routine.
            /// </summary>
            private object current;
            public AscentGame game;
            private RunePartyReactionPerformance bai;
            private int baj;
            private int bak;
            private EnemyAgent bal;
            private CoopCompanion bam;
            private CoopCompanion ban;
            private CharacterVisual bao;
            private CharacterVisual bap;
            private CharacterVisual baq;
            private float bar;
            private int bas;
            private Camera bat;
            private List<TextMesh> bau;
            private int bav;
            private int baw;
            private int bax;
            private int bay;
            private int baz;
            private int bba;
            private int bbb;
            private int bbc;
            private int bbd;
            private int bbe;
            private int bbf;
            private int bbg;
            private int bbh;
            private int bbi;
            private int bbj;
            private Vector3 bbk;
            private bool bbl;
            private bool bbm;
            private Vector3 bbn;
            private bool bbo;
            private bool bbp;
            private bool bbq;
            private bool bbr;
            private bool bbs;
            private bool bbt;
            private bool bbu;
            private int bbv;
            private int bbw;
            private int bbx;
            private float bby;
            private List<Vector2> bbz;
            private int bca;
            private bool bcb;
            private bool bcc;
            private bool bcd;
            private bool bce;
            private bool bcf;
            private bool bcg;
            private bool bch;
            private bool bci;
            private string bcj;
            private string bck;
            private float bcl;
            private bool bcm;
            private bool bcn;

            /// <summary>
            /// The constructor stores the starting state in state.
            /// </summary>
            [System.Diagnostics.DebuggerHidden]
            public BossRunePartyReactionCaptureIterator(int state)
            {
                this.state = state;
            }

            /// <summary>
            /// The body is empty, so disposing this iterator does no cleanup of its own.
            /// </summary>
            [System.Diagnostics.DebuggerHidden]
            void IDisposable.Dispose()
            {
            }

            private List<EnemyAgent>.Enumerator bco;
            private EnemyAgent bcp;
            private List<CoopCompanion>.Enumerator bcq;
            private CoopCompanion bcr;
            private DamageNumber[] bcs;
            private int bct;
            private DamageNumber bcu;
            private List<CharacterVisual>.Enumerator bcv;
            private CharacterVisual bcw;
            private CharacterVisual[] bcx;
            private int bcy;
            private CharacterVisual bcz;
            private CharacterVisual[] bda;
            private string[] bdb;
            private int bdc;
            private CharacterVisual bdd;
            private GameObject bde;
            private TextMesh bdf;
            private CharacterVisual[] bdg;
            private int bdh;
            private CharacterVisual bdi;
            private Vector3 bdj;
            private int bdk;
            private int bdl;
            private List<TextMesh>.Enumerator bdm;
            private TextMesh bdn;
            private Renderer bdo;
            private Vector3 bdp;
            private Texture2D bdq;
            private Color32[] bdr;
            private byte bds;
            private byte bdt;
            private int bdu;
            private int bdv;
            private Color32 bdw;
            private byte bdx;
            /// <summary>
            /// The routine obtained from the game on the first MoveNext; it is cleared when it runs
            /// out.
            /// </summary>
            private IEnumerator steps;

            bool IEnumerator.MoveNext()
            {
                // State 0 starts the capture routine on the first MoveNext and state 1 forwards
                // it. Once it is exhausted the iterator settles at -1 and never restarts.
                if (state == 0)
                {
                    state = 1;
                    // The game field must be assigned before the first MoveNext, or this call
                    // cannot be made.
                    steps = game.BossRunePartyReactionVisualCaptureRoutine();
                }
                if (state != 1 || steps == null || !steps.MoveNext())
                {
                    state = -1;
                    steps = null;
                    return false;
                }
                // The inner routine's yield values, such as wait instructions, are passed straight
                // through to whoever drives this iterator.
                current = steps.Current;
                return true;
            }

            /// <summary>
            /// Returns null before the first MoveNext and the last forwarded value after it.
            /// </summary>
            object IEnumerator<object>.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get { return current; }
            }

            [System.Diagnostics.DebuggerHidden]
            void IEnumerator.Reset()
            {
                // Reset is unsupported, so running the capture again needs a fresh iterator from
                // DevelopmentRunBossRunePartyReactionVisualCapture.
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get { return current; }
            }
        }

        /// <summary>
        /// Holds a frame sampler report together with a flag telling whether it has been completed.
        /// </summary>
        private sealed class RunePartyReactionPerformance
        {
            public FramePerformanceSampler.Report runePartyReactionPerformance;
            public bool runePartyReactionPerformanceComplete;
        }

        private IEnumerator DevelopmentRunBossRunePartyReactionVisualCapture()
        {
            // The object initializer sets game before any MoveNext can run, which the state 0 step
            // needs.
            return new BossRunePartyReactionCaptureIterator(0) { game = this };
        }

        private IEnumerator DevelopmentRunAccessibilityPaletteSmoke()
        {
            // Same pattern as the boss capture: a fresh iterator starting at state 0, bound to
            // this game.
            return new AccessibilityPaletteSmokeIterator(0) { game = this };
        }

        /// <summary>
        /// The accessibility smoke clears both flags before it starts the timeout probe, then polls
        /// rebindTimeoutCompleted once per frame.
        /// </summary>
        private sealed class RebindTimeoutProbe
        {
            public bool rebindTimeoutReady;
            public bool rebindTimeoutCompleted;

            internal void OnRebindTimeout(bool ready)
            {
                // The router reports once, when the rebind times out; ready tells whether the
                // timeout left the bindings unchanged.
                rebindTimeoutReady = ready;
                rebindTimeoutCompleted = true;
            }
        }

        /// <summary>
        /// Each case of MoveNext performs one step, sets current to the next wait and stores the
        /// following state. Steps run in order 0 to 5, then state 6 repeats until the rebind
        /// timeout is settled, and state 7 quits the application.
        /// </summary>
        private sealed class AccessibilityPaletteSmokeIterator : IEnumerator<object>, IEnumerator, IDisposable
        {
            /// <summary>
            /// Set to -1 at the start of each step, so a step that throws leaves the iterator
            /// finished, and later calls fall to the default case.
            /// </summary>
            private int state;
            private object current;
            public AscentGame game;
            private RebindTimeoutProbe rebindProbe;
            /// <summary>
            /// Saved before the palette checks change the mode, and restored just before the final
            /// quit step.
            /// </summary>
            private ColorVisionMode originalColorVision;
            private int passingModes;
            /// <summary>
            /// The smallest color distance over every mode and pair; the smoke requires it to be at
            /// least 0.12.
            /// </summary>
            private float minimumDistance;
            private ColorVisionMode[] modes;
            private SemanticColorPurpose[] purposes;
            private Vector3 pingOrigin;
            private Vector3[] pingOffsets;
            private int pingCount;
            /// <summary>
            /// True when no graphics device renders. Both screenshots are then skipped and counted
            /// as captured.
            /// </summary>
            private bool nullGraphics;
            private string palettePath;
            private bool paletteCaptured;
            /// <summary>
            /// May be null. Every use goes through the null-conditional operator, so a missing UI
            /// fails the checks instead of throwing.
            /// </summary>
            private AscentRuntimeUi ui;
            private string settingsPath;
            private bool settingsCaptured;
            private int previewCount;
            private bool layoutReady;
            private bool navigationProfiles;
            private int reachableCount;
            private bool navigationPassed;
            private bool focusPassed;
            private bool livePreviewPassed;
            private bool rebindProfilesPassed;
            private bool resetSafetyPassed;
            private bool hotplugPassed;
            private bool rebindSafety;
            private bool timeoutProbeStarted;
            /// <summary>
            /// A deadline in real-time seconds, one second after the timeout probe starts.
            /// </summary>
            private float timeoutDeadline;
            private bool rebindPassed;
            private bool koreanLabelsPassed;
            /// <summary>
            /// The overall result, which decides the exit code in state 7.
            /// </summary>
            private bool passed;

            [System.Diagnostics.DebuggerHidden]
            public AccessibilityPaletteSmokeIterator(int state)
            {
                this.state = state;
            }

            [System.Diagnostics.DebuggerHidden]
            void IDisposable.Dispose()
            {
            }

            private List<EnemyAgent>.Enumerator enemyEnumerator;
            private EnemyAgent enemy;
            private ColorVisionMode[] modeArray;
            private int modeIndex;
            private ColorVisionMode mode;
            private bool modeDistinct;
            private int first;
            private int second;
            private Color firstColor;
            private Color secondColor;
            private float distance;
            private int pingIndex;
            private string captureDirectory;
            private Texture2D paletteTexture;
            private string settingsDirectory;
            private Texture2D settingsTexture;

            bool IEnumerator.MoveNext()
            {
                switch (state)
                {
                    case 0:
                        state = -1;
                        rebindProbe = new RebindTimeoutProbe();
                        // A real-time wait, so it lasts three seconds whatever Time.timeScale is.
                        current = new WaitForSecondsRealtime(3f);
                        state = 1;
                        return true;
                    case 1:
                        state = -1;
                        // Disables every non-null enemy for the rest of the run; nothing in this
                        // iterator enables them again.
                        enemyEnumerator = game.Enemies.GetEnumerator();
                        try
                        {
                            while (enemyEnumerator.MoveNext())
                            {
                                enemy = enemyEnumerator.Current;
                                if (enemy != null)
                                {
                                    enemy.enabled = false;
                                }
                                enemy = null;
                            }
                        }
                        finally
                        {
                            // The finally block disposes the list enumerator even if a step inside
                            // the loop throws.
                            enemyEnumerator.Dispose();
                        }
                        enemyEnumerator = default;
                        originalColorVision = AccessibilitySettings.ColorVision;
                        passingModes = 0;
                        // Starting at float.MaxValue lets the first measured pair set the minimum.
                        minimumDistance = float.MaxValue;
                        modes = new[] { ColorVisionMode.Standard, ColorVisionMode.RedGreenAssist, ColorVisionMode.BlueYellowAssist };
                        purposes = new[]
                        {
                            SemanticColorPurpose.Safe, SemanticColorPurpose.Rescue, SemanticColorPurpose.Focus,
                            SemanticColorPurpose.Rally, SemanticColorPurpose.Danger
                        };
                        modeArray = modes;
                        // Three modes with five purposes give ten pairs per mode, thirty
                        // comparisons in all. A mode passes only if all ten of its pairs are at
                        // least 0.12 apart.
                        for (modeIndex = 0; modeIndex < modeArray.Length; modeIndex++)
                        {
                            mode = modeArray[modeIndex];
                            AccessibilitySettings.SetColorVision(mode);
                            modeDistinct = true;
                            for (first = 0; first < purposes.Length; first++)
                            {
                                for (second = first + 1; second < purposes.Length; second++)
                                {
                                    firstColor = AccessibilitySettings.SemanticColor(purposes[first]);
                                    secondColor = AccessibilitySettings.SemanticColor(purposes[second]);
                                    // The distance is Euclidean in RGB, and alpha is ignored. For
                                    // example, (1, 0, 0) against (0.9, 0.05, 0) gives about 0.112,
                                    // so that mode would fail.
                                    distance = Vector3.Distance(new Vector3(firstColor.r, firstColor.g, firstColor.b),
                                        new Vector3(secondColor.r, secondColor.g, secondColor.b));
                                    minimumDistance = Mathf.Min(minimumDistance, distance);
                                    modeDistinct &= distance >= 0.12f;
                                }
                            }
                            if (modeDistinct)
                            {
                                passingModes++;
                            }
                        }
                        modeArray = null;
                        // The pings and the screenshots that follow use the BlueYellowAssist
                        // palette, whichever mode was active before.
                        AccessibilitySettings.SetColorVision(ColorVisionMode.BlueYellowAssist);
                        // Without a player the pings are placed around the world origin.
                        pingOrigin = game.Player != null ? game.Player.transform.position : Vector3.zero;
                        // The five offsets form an arc in front of the origin, running from x -3.2
                        // to 3.2 and peaking at z 3.6 in the middle. There is one offset per
                        // purpose, in the same order.
                        pingOffsets = new[]
                        {
                            new Vector3(-3.2f, 0f, 2.4f), new Vector3(-1.6f, 0f, 3.2f), new Vector3(0f, 0f, 3.6f),
                            new Vector3(1.6f, 0f, 3.2f), new Vector3(3.2f, 0f, 2.4f)
                        };
                        for (pingIndex = 0; pingIndex < purposes.Length; pingIndex++)
                        {
                            // Each ping is labeled with its purpose name in upper case and colored
                            // with that purpose's current semantic color.
                            TacticalWorldPing.Spawn(pingOrigin + pingOffsets[pingIndex],
                                AccessibilitySettings.SemanticColor(purposes[pingIndex]),
                                purposes[pingIndex].ToString().ToUpperInvariant(), 8f, Vector3.forward, null, false,
                                NetworkPartyCommandKind.None);
                        }
                        // A short real-time wait so the pings exist and are drawn before they are
                        // counted and captured.
                        current = new WaitForSecondsRealtime(0.65f);
                        state = 2;
                        return true;
                    case 2:
                        state = -1;
                        // The screenshot in the next step is taken after this end-of-frame yield,
                        // so it reads a finished frame, as
                        // ScreenCapture.CaptureScreenshotAsTexture needs.
                        current = new WaitForEndOfFrame();
                        state = 3;
                        return true;
                    case 3:
                        state = -1;
                        // This counts every TacticalWorldPing in the scene, not only the five
                        // spawned above; at least five are required.
                        pingCount = FindObjectsByType<TacticalWorldPing>(FindObjectsSortMode.None).Length;
                        nullGraphics = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
                        palettePath = "not-captured-null-graphics";
                        if (!nullGraphics)
                        {
                            captureDirectory = Path.Combine(Application.persistentDataPath, "CombatCaptures", "Accessibility");
                            Directory.CreateDirectory(captureDirectory);
                            // The file name carries the screen resolution, so each resolution
                            // keeps its own capture.
                            palettePath = Path.Combine(captureDirectory, $"SemanticPalette_{Screen.width}x{Screen.height}.png");
                            paletteTexture = ScreenCapture.CaptureScreenshotAsTexture();
                            if (paletteTexture != null)
                            {
                                File.WriteAllBytes(palettePath, paletteTexture.EncodeToPNG());
                                // The texture is destroyed after encoding, so the capture leaves
                                // no texture object behind.
                                Destroy(paletteTexture);
                            }
                            captureDirectory = null;
                            paletteTexture = null;
                        }
                        paletteCaptured = nullGraphics || File.Exists(palettePath);
                        ui = FindFirstObjectByType<AscentRuntimeUi>();
                        // The settings panel is opened, and then one frame passes so it is drawn
                        // before the next step.
                        ui?.DevelopmentOpenAccessibilitySettings();
                        current = new WaitForEndOfFrame();
                        state = 4;
                        return true;
                    case 4:
                        state = -1;
                        // A 0.8 deadzone preview input is fed in, and another frame passes so the
                        // preview is visible in the settings screenshot.
                        ui?.DevelopmentSetDeadzonePreviewInput(0.8f);
                        current = new WaitForEndOfFrame();
                        state = 5;
                        return true;
                    case 5:
                        state = -1;
                        settingsPath = "not-captured-null-graphics";
                        if (!nullGraphics)
                        {
                            // The same folder as the palette capture; it was created in step 3
                            // under the same null-graphics condition.
                            settingsDirectory = Path.Combine(Application.persistentDataPath, "CombatCaptures", "Accessibility");
                            settingsPath = Path.Combine(settingsDirectory, $"SettingsPalette_{Screen.width}x{Screen.height}.png");
                            settingsTexture = ScreenCapture.CaptureScreenshotAsTexture();
                            if (settingsTexture != null)
                            {
                                File.WriteAllBytes(settingsPath, settingsTexture.EncodeToPNG());
                                Destroy(settingsTexture);
                            }
                            settingsDirectory = null;
                            settingsTexture = null;
                        }
                        settingsCaptured = nullGraphics || File.Exists(settingsPath);
                        // The final check requires exactly three previews; a missing UI yields 0.
                        previewCount = ui?.ColorVisionPreviewCount ?? 0;
                        layoutReady = ui?.SettingsResponsiveLayoutReady ?? false;
                        navigationProfiles = ui?.DevelopmentProbeSettingsNavigationProfiles() ?? false;
                        reachableCount = ui?.DevelopmentReachableSettingsNavigationCount() ?? 0;
                        // When ui is null the first operand is false, so the plain ui access at
                        // the end is never reached.
                        navigationPassed = (ui?.SettingsNavigationReady ?? false) && navigationProfiles &&
                            reachableCount == ui.SettingsNavigationSelectableCount;
                        focusPassed = ui?.DevelopmentProbeSettingsFocusPresentation() ?? false;
                        livePreviewPassed = ui?.DevelopmentProbeSettingsLivePreview() ?? false;
                        rebindProfilesPassed = ui?.DevelopmentProbeSettingsRebindProfiles() ?? false;
                        resetSafetyPassed = ui?.DevelopmentProbeSettingsBindingResetSafety() ?? false;
                        hotplugPassed = ui?.DevelopmentProbeControllerHotplugPresentation() ?? false;
                        rebindSafety = AscentInputRouter.DevelopmentProbeRebindSafety();
                        // Clearing the flags right before starting means only a callback from this
                        // probe can set them.
                        rebindProbe.rebindTimeoutReady = false;
                        rebindProbe.rebindTimeoutCompleted = false;
                        timeoutProbeStarted = AscentInputRouter.DevelopmentBeginRebindTimeoutProbe(rebindProbe.OnRebindTimeout);
                        timeoutDeadline = Time.realtimeSinceStartup + 1f;
                        // The step may finish at once if the callback already fired or the probe
                        // did not start; otherwise state 6 keeps polling.
                        return ContinueAfterRebindTimeout();
                    case 6:
                        state = -1;
                        return ContinueAfterRebindTimeout();
                    case 7:
                        state = -1;
                        // The exit code is 0 when every check passed and 69 otherwise.
                        Application.Quit(passed ? 0 : 69);
                        return false;
                    default:
                        return false;
                }
            }

            /// <summary>
            /// Polls once per frame through state 6, then finishes the smoke: it computes the
            /// Korean label and overall results, logs them, restores color vision and schedules the
            /// quit.
            /// </summary>
            private bool ContinueAfterRebindTimeout()
            {
                // Keeps waiting only while a started probe has not reported and the one-second
                // real-time deadline has not passed.
                if (timeoutProbeStarted && !rebindProbe.rebindTimeoutCompleted && Time.realtimeSinceStartup < timeoutDeadline)
                {
                    current = null;
                    state = 6;
                    return true;
                }

                // Reaching the deadline without a callback, or a callback that reports false,
                // fails the rebind check.
                rebindPassed = rebindSafety && timeoutProbeStarted && rebindProbe.rebindTimeoutCompleted &&
                    rebindProbe.rebindTimeoutReady;
                // The motion and color-vision labels must equal fixed Korean strings for all three
                // levels and all three modes, and the UI must report the settings labels as
                // readable.
                koreanLabelsPassed = AccessibilitySettings.MotionKoreanLabel(MotionFeedbackLevel.Off) == "끔" &&
                    AccessibilitySettings.MotionKoreanLabel(MotionFeedbackLevel.Reduced) == "감소" &&
                    AccessibilitySettings.MotionKoreanLabel(MotionFeedbackLevel.Full) == "전체" &&
                    AccessibilitySettings.ColorVisionKoreanLabel(ColorVisionMode.Standard) == "기본" &&
                    AccessibilitySettings.ColorVisionKoreanLabel(ColorVisionMode.RedGreenAssist) == "적록" &&
                    AccessibilitySettings.ColorVisionKoreanLabel(ColorVisionMode.BlueYellowAssist) == "청황" &&
                    (ui?.SettingsAccessibilityLabelsReadable ?? false);
                // Logged before color vision is restored, so the color label shown is still
                // BlueYellowAssist's.
                Debug.Log(string.Format("[AccessibilitySettingsKorean] labels={0} motion={1} color={2} fits={3}",
                    koreanLabelsPassed,
                    AccessibilitySettings.MotionKoreanLabel(AccessibilitySettings.MotionLevel),
                    AccessibilitySettings.ColorVisionKoreanLabel(AccessibilitySettings.ColorVision),
                    ui?.SettingsAccessibilityLabelsReadable));
                // Every listed check must hold. For example, two passing modes out of three, four
                // pings, or a previewCount of 2 each fail the whole smoke.
                passed = game.Player != null && game.Player.ProductionModelContractReady &&
                    passingModes == modes.Length && minimumDistance >= 0.12f && pingCount >= purposes.Length &&
                    paletteCaptured && settingsCaptured && previewCount == 3 && layoutReady && koreanLabelsPassed &&
                    navigationPassed && focusPassed && livePreviewPassed && rebindProfilesPassed &&
                    resetSafetyPassed && hotplugPassed && rebindPassed;
                Debug.Log(string.Format(
                    "[AccessibilityPaletteSmoke] modes={0}/{1} purposes={2} minDistance={3:0.000} pings={4} previews={5}/3 layout={6}/framed:{7}/footer:{8}/{9}/columns:{10}/scale:{11:0.00} profiles={12} navigation={13}/profiles:{14}/reachable:{15}/{16} focus={17}/visible:{18}/control:{19}/transitions:{20}/schemes:{21}/prompt:{22} livePreview={23}/audio:{24}-{25}/haptic:{26}/deadzone:{27}@{28:0.00} editableProfiles={29}/active:{30}/switches:{31} resetSafety={32}/profile:{33}/all:{34}/canceled:{35}/progress:{36:0.00} hotplug={37}/disconnect:{38}/reconnect:{39}/notice:{40} rebindSafety={41}/contract:{42}/timeout:{43}-{44}-{45}/count:{46}/reserved:2/duplicates:1 color={47} model={48} resolution={49}x{50} world={51} settings={52} passed={53}",
                    new object[]
                    {
                        passingModes, modes.Length, purposes.Length, minimumDistance, pingCount, previewCount,
                        layoutReady, ui?.SettingsPanelFramed, ui?.SettingsFooterOverlapFree,
                        ui?.SettingsFooterDiagnostic, ui?.SettingsTwoColumnLayout, ui?.SettingsResponsiveScale,
                        AscentRuntimeUi.DevelopmentProbeSettingsLayoutProfiles(), navigationPassed,
                        navigationProfiles, reachableCount, ui?.SettingsNavigationSelectableCount, focusPassed,
                        ui?.SettingsFocusVisible, ui?.SettingsFocusedControlName, ui?.SettingsFocusTransitions,
                        ui?.SettingsInputSchemeTransitions, ui?.SettingsInputPrompt, livePreviewPassed,
                        ui?.SettingsAudioPreviewRequests, ui?.SettingsAudioPreviewSignals,
                        ui?.SettingsHapticPreviewRequests, ui?.SettingsDeadzonePreviewSamples,
                        ui?.SettingsDeadzoneMarkerFraction, rebindProfilesPassed, ui?.SettingsRebindProfile,
                        ui?.SettingsRebindProfileSwitches, resetSafetyPassed, AscentInputRouter.ProfileBindingResets,
                        AscentInputRouter.AllBindingResets, ui?.SettingsResetAllHoldCancellations,
                        ui?.SettingsResetAllHoldProgress, hotplugPassed, ui?.ControllerDisconnectPresentations,
                        ui?.ControllerReconnectPresentations, ui?.ControllerConnectionNoticeTitle, rebindPassed,
                        rebindSafety, timeoutProbeStarted, rebindProbe.rebindTimeoutCompleted,
                        rebindProbe.rebindTimeoutReady, AscentInputRouter.RebindTimeouts,
                        AccessibilitySettings.ColorVisionLabel, game.Player?.ProductionModelContractReady ?? false,
                        Screen.width, Screen.height, palettePath, settingsPath, passed
                    }));
                // Restores the player's color vision setting before the application quits.
                AccessibilitySettings.SetColorVision(originalColorVision);
                // A null yield lets one more frame pass, after the summary logs, before state 7
                // calls Application.Quit.
                current = null;
                state = 7;
                return true;
            }

            object IEnumerator<object>.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get { return current; }
            }

            [System.Diagnostics.DebuggerHidden]
            void IEnumerator.Reset()
            {
                // Reset is unsupported; a new run needs a new iterator from
                // DevelopmentRunAccessibilityPaletteSmoke.
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get { return current; }
            }
        }
    }
}
