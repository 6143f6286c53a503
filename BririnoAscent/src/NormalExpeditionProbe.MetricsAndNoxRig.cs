/*
 * Gathers the runtime checks behind normal expedition probing: private helper types for the probe
 * partial class, per-wave combat metrics, a Nox arm-pose overlay and a Nox collar coverage probe.
 * NormalExpeditionMetrics keeps static per-wave tallies between Start and Stop: damage sorted by
 * the Source value that Scope sets, boss action counts and pacing times. Report logs these tallies
 * and audits them. NoxCastingArm restores bone rotations in Update and reapplies a blended casting
 * pose in LateUpdate, after animation has run. NoxCollarProbe poses the animator through several
 * states, bakes the neck, shirt and liner meshes and ray-samples them in head space to check that
 * the liner covers the neck-to-collar opening.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Bririno.Ascent
{
    public sealed partial class NormalExpeditionProbe : MonoBehaviour
    {
        private enum BuildPolicy
        {
            Legacy,
            Offense,
            Survival
        }

        /// <summary>
        /// Records one companion placement sample together with the frame, room and screen position
        /// it was taken at.
        /// </summary>
        private struct CompanionPlacementFrame
        {
            public int Frame;
            public int Room;
            public Vector2Int Screen;
            public AscentWorldUi.DevelopmentCompanionPlacement Sample;
        }

        private enum CompanionHiddenKind { Visible, Merged, Overflow, MergedOverflow, Unexplained, Stale }

        /// <summary>
        /// A null value encodes as an empty string. Otherwise the UTF-8 bytes are Base64 encoded,
        /// so "ab" (bytes 0x61 0x62) becomes "YWI=".
        /// </summary>
        internal static string EncodeFingerprint(string value)
        {
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(value ?? string.Empty));
        }

        private static void CheckPairContext(
            AscentWorldUi.DevelopmentCompanionOriginPairContext value,
            bool available,
            bool expected,
            ref AscentWorldUi.DevelopmentCompanionPlacement lastPairSample,
            ref int contextChecks)
        {
            // The counter goes up before the comparison, so a check that throws is still counted.
            // The check throws whenever validity differs from the expected value, so it covers
            // both expected-valid and expected-invalid contexts.
            contextChecks++;
            if (CompanionOriginPairContextValid(lastPairSample, value, available) != expected)
                throw new InvalidOperationException("Origin pair current context mismatch");
        }

        private sealed class ArrivalCohort
        {
            public EnemyAgent[] Enemies;
            public float Started;
            public bool Completed;
        }

        /// <summary>
        /// Accumulates unscaled frame deltas to count frames and report the slowest frame.
        /// </summary>
        private sealed class FrameTrace
        {
            public int Frames;
            public int Over33ms;
            public int Over100ms;
            public float UnscaledSeconds;
            public float MaxUnscaledDelta;

            public void Add(float delta)
            {
                Frames++;
                UnscaledSeconds += delta;
                MaxUnscaledDelta = Mathf.Max(MaxUnscaledDelta, delta);
                // Both comparisons are strict: a delta of exactly 1/30 s is not counted, and a
                // 0.12 s delta increments both counters.
                if (delta > 1f / 30f) Over33ms++;
                if (delta > 0.1f) Over100ms++;
            }
        }
    }

    /// <summary>
    /// Static state shared by every caller. Start must run before any recording, and every call is
    /// ignored while game is null or for a different game instance.
    /// </summary>
    internal static class NormalExpeditionMetrics
    {
        /// <summary>
        /// Source indices 0 through 4. Damage recorded outside any Scope falls into index 0.
        /// </summary>
        private const int Sources = 5; // 0 unknown/environment, players, Lumi, Bram, Nox
        private static AscentGame game;
        private static Room[] rooms;

        private sealed class Room
        {
            /// <summary>
            /// One bit per boss phase that took damage in this wave.
            /// </summary>
            public int BossPhaseMask;
            public readonly float[] Damage = new float[Sources];
            public readonly float[] BossDamage = new float[Sources];
            /// <summary>
            /// Sized to the number of NetworkEnemyAction values and indexed by the action's byte
            /// value. Index 0 is never counted.
            /// </summary>
            public readonly int[] Begun = new int[System.Enum.GetValues(typeof(NetworkEnemyAction)).Length];
            public readonly int[] Resolved = new int[System.Enum.GetValues(typeof(NetworkEnemyAction)).Length];
            public readonly int[] Cancelled = new int[System.Enum.GetValues(typeof(NetworkEnemyAction)).Length];
            /// <summary>
            /// -1 marks a time not yet recorded. Report skips waves whose Start is still negative.
            /// </summary>
            public float Start = -1f;
            public float End = -1f;
            public float FirstBossHit = -1f;
            public float LastBossHit = -1f;
        }

        /// <summary>
        /// Changed only by Scope, Start and Stop. Report requires it to be back at 0.
        /// </summary>
        internal static int Source { get; private set; }

        internal static void Start(AscentGame target)
        {
            game = target;
            Source = 0;
            // Six slots, with index 0 left null, so only waves 1 to 5 are tracked. Report also
            // starts at 1.
            rooms = new Room[6];
            for (int wave = 1; wave < rooms.Length; wave++) rooms[wave] = new Room();
        }

        internal static void Stop()
        {
            game = null;
            rooms = null;
            Source = 0;
        }

        private static Room Current(AscentGame target)
        {
            // Returns null if tracking is stopped, the target is another game, or the wave is
            // outside 1..5. For example, wave 6 events are dropped. The game check short-circuits
            // before rooms is read.
            return game != null && target == game && target.Wave > 0 && target.Wave < rooms.Length ? rooms[target.Wave] : null;
        }

        internal static void Damage(EnemyAgent enemy, float applied)
        {
            Room wave = Current(enemy.Game);
            if (wave == null || applied <= 0f) return;
            // Clamping keeps a bad scope value in range: 7 is recorded as source 4 and -1 as
            // source 0.
            int source = Mathf.Clamp(Source, 0, Sources - 1);
            wave.Damage[source] += applied;
            if (!enemy.IsBoss) return;
            wave.BossDamage[source] += applied;
            // Boss phase 2 sets bit 1 << 2 = 4, so a mask of 5 means phases 0 and 2 were hit.
            wave.BossPhaseMask |= 1 << enemy.BossPhase;
            // Only the first boss hit sets FirstBossHit. LastBossHit moves with every hit, so
            // their difference is the hit span.
            if (wave.FirstBossHit < 0f) wave.FirstBossHit = game.RunSeconds;
            wave.LastBossHit = game.RunSeconds;
        }

        internal static void BossAction(EnemyAgent enemy, NetworkEnemyAction action, bool resolved)
        {
            Room wave = Current(enemy.Game);
            // The action is cast to its byte value. Index 0 and values beyond the arrays are
            // ignored.
            int index = (byte)action;
            // A single call bumps either the begun count or the resolved count, never both.
            if (wave == null || index <= 0 || index >= wave.Begun.Length) return;
            (resolved ? wave.Resolved : wave.Begun)[index]++;
        }

        internal static void Phase(string phase)
        {
            Room wave = Current(game);
            if (wave == null) return;
            // Start is set only by the first combat phase of a wave. End is overwritten by each
            // route phase, so the last one wins.
            if (phase == "combat" && wave.Start < 0f) wave.Start = game.RunSeconds;
            if (phase == "route") wave.End = game.RunSeconds;
        }

        /// <summary>
        /// Cancellations are tallied apart from resolutions so that Report can balance each action.
        /// Every accepted cancellation is also logged.
        /// </summary>
        internal static void BossCancellation(EnemyAgent enemy, NetworkEnemyAction action, string reason)
        {
            Room wave = Current(enemy.Game);
            int index = (byte)action;
            if (wave == null || index <= 0 || index >= wave.Cancelled.Length) return;
            wave.Cancelled[index]++;
            UnityEngine.Debug.Log($"[ExpeditionBossCancellation] wave={game.Wave} action={action} reason={reason} phase={enemy.BossPhase} health={enemy.HealthFraction:F3} runSeconds={game.RunSeconds:F3}");
        }

        /// <summary>
        /// Returns false without logging when tracking was never started or was already stopped.
        /// </summary>
        internal static bool Report()
        {
            if (game == null) return false;
            float sum = 0f;
            float unknown = 0f;
            bool bossBalanced = true;
            for (int wave = 1; wave < rooms.Length; wave++)
            {
                Room room = rooms[wave];
                if (room.Start < 0f) continue;
                // A wave still in progress is measured up to the current run time.
                float end = room.End >= 0f ? room.End : game.RunSeconds;
                UnityEngine.Debug.Log($"[ExpeditionPacing] wave={wave} seconds={end - room.Start:F2} bossHitSpan={(room.FirstBossHit >= 0f ? room.LastBossHit - room.FirstBossHit : -1f):F2} bossPhaseMask={room.BossPhaseMask}");
                for (int source = 0; source < Sources; source++)
                {
                    sum += room.Damage[source];
                    if (source == 0) unknown += room.Damage[source];
                    UnityEngine.Debug.Log($"[ExpeditionDamage] wave={wave} source={source} applied={room.Damage[source]:F2} bossApplied={room.BossDamage[source]:F2} includesEliteShield=True");
                }
                for (int action = 1; action < room.Begun.Length; action++)
                {
                    // outstanding = begun - resolved - cancelled. For example, 3 - 2 - 0 = 1
                    // passes while the run continues but fails once it is complete. A negative
                    // value always fails.
                    int outstanding = room.Begun[action] - room.Resolved[action] - room.Cancelled[action];
                    bossBalanced &= outstanding >= 0 && (!game.IsRunComplete || outstanding == 0);
                    if (room.Begun[action] > 0 || room.Resolved[action] > 0) UnityEngine.Debug.Log($"[ExpeditionBossAction] wave={wave} action={(NetworkEnemyAction)action} begun={room.Begun[action]} resolved={room.Resolved[action]} cancelled={room.Cancelled[action]} outstanding={outstanding} resolvedDoesNotMeanHit=True");
                }
            }
            // Passes only when per-source damage sums to within 0.1 of the game's total, unknown
            // damage stays under 0.01, and every Scope has been disposed.
            bool damagePassed = Mathf.Abs(sum - game.DamageDealt) < 0.1f && unknown < 0.01f && Source == 0;
            UnityEngine.Debug.Log($"[ExpeditionDamageAudit] passed={damagePassed} sum={sum:F2} gameTotal={game.DamageDealt:F2} unknown={unknown:F2} scopeRestored={Source == 0} sources=unknown/player/aiLumi/aiBram/aiNox");
            UnityEngine.Debug.Log($"[ExpeditionBossActionAudit] passed={bossBalanced} complete={game.IsRunComplete} contract=begun-resolved-cancelled");
            return damagePassed && bossBalanced;
        }

        /// <summary>
        /// Use with using: the constructor saves the current Source and switches it while tracking
        /// is active. Dispose restores the saved value, so nested scopes unwind in order.
        /// </summary>
        internal readonly struct Scope : IDisposable
        {
            private readonly int previous;

            public Scope(int source)
            {
                previous = NormalExpeditionMetrics.Source;
                // While tracking is stopped Source is left unchanged, but Dispose still writes
                // back the saved value.
                if (game != null) NormalExpeditionMetrics.Source = source;
            }

            public void Dispose()
            {
                NormalExpeditionMetrics.Source = previous;
            }
        }
    }

    // Two neighboring shared bones carry the concentration without adding new actions.
    [DefaultExecutionOrder(-200)]
    public sealed class NoxCastingArm : MonoBehaviour
    {
        private CharacterVisual owner;
        private Animator animator;
        private Transform upper;
        private Transform elbow;
        private Transform hand;
        private Transform otherShoulder;
        /// <summary>
        /// Bone rotations captured just before the overlay was applied. RestorePose writes them
        /// back only while applied is set.
        /// </summary>
        private Quaternion originalUpper;
        private Quaternion originalElbow;
        private bool applied;
        /// <summary>
        /// Blend from 0 to 1 that eases toward the stance target so the pose fades in and out.
        /// </summary>
        private float weight;

        public bool Ready =>
            owner != null && animator != null && upper != null && elbow != null && hand != null
            && otherShoulder != null;

        /// <summary>
        /// Any overlay on the old bones is removed before the references change. Bones are looked
        /// up only for humanoid rigs.
        /// </summary>
        public void Initialize(CharacterVisual visual, Animator source)
        {
            RestorePose();
            owner = visual;
            animator = source;
            weight = 0f;
            if (source == null || !source.isHuman) return;
            upper = source.GetBoneTransform(HumanBodyBones.LeftUpperArm);
            elbow = source.GetBoneTransform(HumanBodyBones.LeftLowerArm);
            hand = source.GetBoneTransform(HumanBodyBones.LeftHand);
            otherShoulder = source.GetBoneTransform(HumanBodyBones.RightUpperArm);
        }

        // One smooth shared cue: gathered before Void Script, falling through release.
        public static float Reach(float age)
        {
            // Rises from 0 to 1 across the windup and falls back across the recovery, using
            // smoothstep both ways. With an assumed windup of 0.4 and recovery of 0.6: age 0.2
            // gives SmoothStep(0.5) = 0.5, and age 0.7 gives 1 - SmoothStep(0.5) = 0.5. Ages
            // outside the window, and non-finite ages, give 0.
            float windup = RoleSkillTiming.Windup(HeroRoleId.Nox);
            float recovery = RoleSkillTiming.Recovery(HeroRoleId.Nox);
            if (!float.IsFinite(age) || age <= 0f || age >= windup + recovery) return 0f;
            return age <= windup
                ? Mathf.SmoothStep(0f, 1f, age / windup)
                : 1f - Mathf.SmoothStep(0f, 1f, (age - windup) / recovery);
        }

        /// <summary>
        /// Puts back the rotations saved last LateUpdate, so the animator's evaluation this frame
        /// starts from unmodified bones.
        /// </summary>
        private void Update()
        {
            // Must precede Animator evaluation and every renderer within this body.
            RestorePose();
        }

        private void OnDisable()
        {
            RestorePose();
            weight = 0f;
        }

        /// <summary>
        /// Runs after the Animator has written this frame's pose, so the overlay layers on top of
        /// the animation. Every rejected case clears both the overlay and the blend.
        /// </summary>
        private void LateUpdate()
        {
            if (!Ready || !owner.isActiveAndEnabled || !animator.enabled)
            {
                RestorePose();
                weight = 0f;
                return;
            }
            // Outside a casting age, only the Idle and Nox skill states accept the overlay.
            AnimatorStateInfo state = animator.GetCurrentAnimatorStateInfo(0);
            // A paused Attack frame holds its own recoil; only deliberate casting occupies Idle.
            if (owner.NoxCastingArmAge < 0f && !state.IsName("Idle") &&
                !state.IsName(CharacterAnimationContract.SkillState(HeroRoleId.Nox)))
            {
                RestorePose();
                weight = 0f;
                return;
            }
            if (!owner.NoxCastingArmAllowed)
            {
                RestorePose();
                weight = 0f;
                return;
            }
            // Moves 10 units per second, so a full fade takes 0.1 s, about six frames at 60 fps.
            weight = Mathf.MoveTowards(weight, owner.NoxCastingArmStance ? 1f : 0f, Time.deltaTime * 10f);
            ApplyPose(Reach(owner.NoxCastingArmAge), weight);
        }

        /// <summary>
        /// Guarded by applied, so repeated calls are harmless and never overwrite animation with
        /// stale values.
        /// </summary>
        public void RestorePose()
        {
            if (!applied) return;
            if (upper != null) upper.localRotation = originalUpper;
            if (elbow != null) elbow.localRotation = originalElbow;
            applied = false;
        }

        private void ApplyPose(float reach, float blend)
        {
            // Restoring first means the captured originals are this frame's animated rotations,
            // not the previous overlay.
            RestorePose();
            if (!Ready || !isActiveAndEnabled || blend <= 0f) return;
            originalUpper = upper.localRotation;
            originalElbow = elbow.localRotation;
            Vector3 up = owner.transform.up;
            Vector3 forward = owner.transform.forward;
            // Horizontal direction from the right shoulder to the left, so the arm is pushed
            // outward from the body.
            Vector3 lateral = Vector3.ProjectOnPlane(upper.position - otherShoulder.position, up).normalized;
            // At reach 0 the arm hangs down and a little outward. At reach 1 it points forward,
            // slightly outward and slightly down.
            Vector3 arm = Vector3.Slerp(-up + lateral * 0.28f, forward + lateral * 0.15f - up * 0.18f, reach).normalized;
            Vector3 forearm = Vector3.Slerp(
                (-up + lateral * 0.12f + forward * 0.38f).normalized,
                (forward + up * 0.2f + lateral * 0.08f).normalized,
                reach).normalized;
            // FromToRotation turns the bone's current direction onto the target, and blend slerps
            // toward that. The upper arm goes first because it moves the elbow and hand positions
            // used for the forearm.
            upper.rotation = Quaternion.Slerp(
                upper.rotation,
                Quaternion.FromToRotation(elbow.position - upper.position, arm) * upper.rotation,
                blend);
            elbow.rotation = Quaternion.Slerp(
                elbow.rotation,
                Quaternion.FromToRotation(hand.position - elbow.position, forearm) * elbow.rotation,
                blend);
            applied = true;
        }

        /// <summary>
        /// Applies the full-weight pose for a given age directly, bypassing LateUpdate's animator
        /// and owner checks.
        /// </summary>
        internal void DevelopmentSample(float age) => ApplyPose(Reach(age), 1f);
    }

    // Visual geometry only: the connector adds no collider or authoritative state.
    public sealed class NoxCollarConnection : MonoBehaviour
    {
        /// <summary>
        /// The probe takes Neck and Outfit as the skin and shirt meshes, and the two vertex indices
        /// mark the neck edge and the collar edge of the opening.
        /// </summary>
        public SkinnedMeshRenderer Neck;
        public SkinnedMeshRenderer Outfit;
        public int NeckVertex;
        public int CollarVertex;
    }

    internal static class NoxCollarProbe
    {
        // Exercises the idle, movement, attack, skill, and revive poses.
        public static void Run(Animator animator, Action<bool, string> check)
        {
            NoxCollarConnection connector = animator.GetComponentInChildren<NoxCollarConnection>();
            check(connector != null, "Nox inner collar connection exists");
            SkinnedMeshRenderer lining = connector.GetComponent<SkinnedMeshRenderer>();
            Transform head = animator.GetBoneTransform(HumanBodyBones.Head);
            LODGroup lods = animator.GetComponentInParent<LODGroup>();
            // The connector's own mesh must have exactly 15 vertices, carry no collider, and be
            // skinned only to bones under this animator.
            check(
                lining.sharedMesh.vertexCount == 15
                && connector.GetComponent<Collider>() == null
                && lining.bones.All(
                    bone => bone != null && bone.IsChildOf(animator.transform)),
                "Nox bounded visual-only collar uses existing rig");
            check(
                lods.GetLODs().All(l => l.renderers.Contains(lining)),
                "Nox inner collar present in every LOD");
            // Temporary bake targets, destroyed in finally even when a check throws.
            UnityEngine.Mesh neckMesh = new UnityEngine.Mesh();
            UnityEngine.Mesh outfitMesh = new UnityEngine.Mesh();
            UnityEngine.Mesh liningMesh = new UnityEngine.Mesh();
            int missingCount = 0;
            try
            {
                // 5 states at 3 progress points each give 15 sampled poses.
                foreach (string state in new[]
                    { "Idle", "Move", "Attack", "Void Script", "Revive Channel" }
                )
                {
                    foreach (float progress in new[] { 0.1f, 0.4f, 0.75f })
                    {
                        // Update(0) evaluates the requested frame without advancing time, so the
                        // baked meshes match that exact pose.
                        animator.Play(Animator.StringToHash(state), 0, progress);
                        animator.Update(0f);
                        connector.Neck.BakeMesh(neckMesh);
                        connector.Outfit.BakeMesh(outfitMesh);
                        lining.BakeMesh(liningMesh);
                        // Converts baked vertices into head-bone space, so depth comparisons do
                        // not depend on where the body stands.
                        Vector3[] Head(SkinnedMeshRenderer skin, UnityEngine.Mesh mesh) =>
                            mesh.vertices.Select(
                                    v => head.InverseTransformPoint(skin.transform.TransformPoint(v)))
                                .ToArray();
                        Vector3[] neck = Head(connector.Neck, neckMesh);
                        Vector3[] outfit = Head(connector.Outfit, outfitMesh);
                        Vector3[] linerV = Head(lining, liningMesh);
                        // Seen from behind, the neck surface must lie behind the outer shirt
                        // over the sampled grid.
                        int visible = 0;
                        float worst = float.NegativeInfinity;
                        // Yaws around 180 degrees view the neck from behind and slightly to either
                        // side.
                        foreach (float yaw in new[] { 150f, 180f, 210f })
                        {
                            Quaternion rotation = Quaternion.Euler(0f, yaw, 0f);
                            Vector3[] cpuBoundary = neck.Select(v => rotation * v).ToArray();
                            Vector3[] shirtBoundary =
                                outfit.Select(v => rotation * v).ToArray();
                            // 3 rows by 7 columns per yaw: x spans -0.06 to 0.06 and y spans
                            // -0.125 to -0.075.
                            for (int row = 0; row < 3; row++)
                            for (int column = -3; column <= 3; column++)
                            {
                                float x = column * 0.02f;
                                float y = -0.125f + row * 0.025f;
                                // Grid points where either the shirt or the neck surface has no
                                // hit are skipped and not counted.
                                if (!NoxHeadSurface.TryFront(
                                        shirtBoundary,
                                        outfitMesh.triangles,
                                        x,
                                        y,
                                        out float shirt)
                                    || !NoxHeadSurface.TryFront(
                                        cpuBoundary, neckMesh.triangles, x, y, out float skin))
                                {
                                    continue;
                                }
                                // A positive difference means skin lies in front of the shirt in
                                // rotated z. The tolerance is 0.001, reported as 1 mm.
                                worst = Mathf.Max(worst, skin - shirt);
                                visible++;
                            }
                        }
                        check(
                            visible > 0 && worst <= 0.001f,
                            $"Nox rear neck stays behind shirt: {state}/{progress} "
                            + $"samples={visible} protrusionMm={worst * 1000f:F2}");
                        // The visible shirt may reveal the liner; the liner alone may not
                        // reveal the shirt or sampled skin. A 4x3 grid between the neck and
                        // collar edges is cast from directly in front through thirty degrees oblique.
                        Vector3 shirtEdge = outfit[connector.CollarVertex];
                        Vector3 skinEdge = neck[connector.NeckVertex];
                        bool complete = true;
                        int rays = 0;
                        string firstGap = "";
                        int[] linerTriangles = liningMesh.triangles;
                        int[] headTriangles = neckMesh.triangles;
                        int[] outerTriangles = outfitMesh.triangles;
                        // 3 yaws × 4 rows × 3 side offsets gives the 36 rays that the check below
                        // requires.
                        foreach (float yaw in new[] { -30f, 0f, 30f })
                        {
                            Quaternion rotation = Quaternion.Euler(0f, yaw, 0f);
                            Vector3[] rayLiner =
                                linerV.Select(v => rotation * v).ToArray();
                            Vector3[] cpuBoundary = neck.Select(v => rotation * v).ToArray();
                            Vector3[] shirtBoundary =
                                outfit.Select(v => rotation * v).ToArray();
                            for (int row = 1; row < 5; row++)
                            foreach (float side in new[] { -0.004f, 0f, 0.004f })
                            {
                                // Rows 1 to 4 place the point at 1/5 to 4/5 of the way from the
                                // neck edge to the collar edge, shifted 4 mm sideways, then
                                // rotated by the view yaw.
                                Vector3 point = rotation * (Vector3.Lerp(skinEdge, shirtEdge, row / 5f) + Vector3.right * side);
                                // Counts as covered when the neck or shirt surface under the point
                                // lies no more than 0.05 behind it in z.
                                bool skinVisible =
                                    Occluded(cpuBoundary, headTriangles, false)
                                    || Occluded(shirtBoundary, outerTriangles, false);
                                // Rays that neither neck nor shirt covers show the opening the
                                // liner must fill. The final check needs at least one such ray.
                                if (!skinVisible) missingCount++;
                                // The liner counts as covering on any hit, regardless of depth.
                                bool gap = skinVisible || Occluded(rayLiner, linerTriangles, true);
                                // Only the first uncovered ray is described, and that description
                                // is appended to the failure message.
                                if (!gap && firstGap.Length == 0)
                                {
                                    NoxHeadSurface.TryFront(
                                        rayLiner, linerTriangles, point.x, point.y,
                                        out float pointLiner);
                                    firstGap = $" angle={yaw} row={row} offset={side} "
                                        + $"point={point:F4} linerZ={pointLiner:F4} "
                                        + $"neck={skinEdge:F4} collar={shirtEdge:F4} "
                                        + $"linerFirst={linerV[0]:F4} "
                                        + $"linerMiddle={linerV[linerV.Length / 2]:F4} "
                                        + $"linerLast={linerV[linerV.Length - 1]:F4}";
                                }
                                complete &= gap;
                                rays++;
                                // Captures point from the enclosing loop. Returns false when the
                                // cast surface has no hit at the point's x and y.
                                bool Occluded(Vector3[] cast, int[] boundary, bool isolatedLiner = false)
                                {
                                    if (!NoxHeadSurface.TryFront(
                                            cast, boundary, point.x, point.y, out float surface))
                                    {
                                        return false;
                                    }
                                    return isolatedLiner || surface > point.z - 0.05f;
                                }
                            }
                        }
                        // The liner vertices must also be finite and lie within 0.4 of the head
                        // bone.
                        check(
                            complete && rays == 36
                            && linerV.All(v => float.IsFinite(v.sqrMagnitude)
                                && v.magnitude < 0.4f),
                            "Nox neck-to-collar opening covered, 36 front/oblique rays: "
                            + state + "/" + progress + firstGap);
                    }
                }
                check(
                    missingCount > 0,
                    $"Nox collar coverage probe detects original missing surface without liner: {missingCount}");
            }
            finally
            {
                // Runs on success or on an exception, freeing the meshes and returning the
                // animator to the start of Idle.
                UnityEngine.Object.Destroy(neckMesh);
                UnityEngine.Object.Destroy(outfitMesh);
                UnityEngine.Object.Destroy(liningMesh);
                animator.Play(Animator.StringToHash("Idle"), 0, 0f);
                animator.Update(0f);
            }
        }
    }
}
