/*
 * Stages the party around a defeated boss and plays a short timed finisher before handing off to
 * the victory presentation. Play snapshots one active visual per hero role, recording its start
 * pose, a fixed target spot near the boss, and whether it may be moved. Update runs on unscaled
 * time: over the first 0.18 seconds it blends fighters toward their spots while turning them to
 * face the centre. It then fires Bram, Nox and Lumi effects in that order, triggers the impact and
 * victory hand-off at 0.56 seconds, and ends at 2.1 seconds. CancelForNewRun resets all state so a
 * later Play can start.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Bririno.Ascent
{
    public sealed class BossFinisherPresentation : MonoBehaviour
    {
        /// <summary>
        /// Per-fighter snapshot taken once in Play. StartPosition and StartRotation are the fixed
        /// origins of every later blend, so interpolation never compounds frame to frame.
        /// </summary>
        private readonly struct FighterState
        {
            public readonly CharacterVisual Visual;
            public readonly Transform Transform;
            public readonly Vector3 StartPosition;
            public readonly Quaternion StartRotation;
            public readonly Vector3 TargetPosition;
            /// <summary>
            /// False for network replicas and for visuals without PlayerHero or CoopCompanion. Such
            /// fighters are only turned to face the centre, never moved.
            /// </summary>
            public readonly bool MayStage;

            public FighterState(CharacterVisual visual, Transform transform, Vector3 startPosition,
                Quaternion startRotation, Vector3 targetPosition, bool mayStage)
            {
                Visual = visual;
                Transform = transform;
                StartPosition = startPosition;
                StartRotation = startRotation;
                TargetPosition = targetPosition;
                MayStage = mayStage;
            }
        }

        private readonly List<FighterState> fighters = new();
        private BossVictoryPresentation victory;
        private RiftTempleStateController temple;
        private Vector3 center;
        private float elapsed;
        private bool bramTriggered;
        private bool noxTriggered;
        private bool lumiTriggered;
        private EnemyArchetype bossArchetype;

        public bool Active { get; private set; }
        public bool ImpactTriggered { get; private set; }
        public bool VictoryBridged { get; private set; }
        /// <summary>
        /// Runs from 0 to 1 over the 2.1 second timeline. Once finished, it reads 1 only if the
        /// victory presentation was started, and 0 otherwise.
        /// </summary>
        public float Progress => Active ? Mathf.Clamp01(elapsed / 2.1f) : VictoryBridged ? 1f : 0f;
        public int UniqueRoles => fighters.Count;
        public int StagedRoles { get; private set; }
        /// <summary>
        /// Ready only while active and only when a distinct visual was staged for every role in
        /// HeroRoleCatalog. StagedRoles rises together with each added fighter, so both counts
        /// match after Play.
        /// </summary>
        public bool PresentationReady => Active && UniqueRoles == HeroRoleCatalog.All.Count
                                         && StagedRoles == HeroRoleCatalog.All.Count;

        public void Play(Vector3 targetCenter, BossVictoryPresentation targetVictory,
            RiftTempleStateController targetTemple, EnemyArchetype archetype = EnemyArchetype.SwarmHeart)
        {
            // A second Play while one is running is ignored rather than restarting the timeline.
            if (Active) return;
            center = targetCenter;
            victory = targetVictory;
            temple = targetTemple;
            bossArchetype = archetype;
            elapsed = 0f;
            Active = true;
            ImpactTriggered = false;
            VictoryBridged = false;
            bramTriggered = noxTriggered = lumiTriggered = false;
            fighters.Clear();
            StagedRoles = 0;
            // A missing AscentGame yields null, which does not equal true, so the scene is treated
            // as locally controlled.
            var isReplica = FindFirstObjectByType<AscentGame>()?.NetworkReplicaActive == true;
            var seenRoles = 0;
            foreach (var visual in CharacterVisual.ActiveVisuals)
            {
                if (visual == null || !visual.isActiveAndEnabled) continue;
                // Bit mask of roles already taken. For two visuals with RoleId Nox, the first sets
                // the bit and the second is skipped.
                var roleBit = 1 << (int)visual.RoleId;
                if ((seenRoles & roleBit) != 0) continue; // one hero per role, not per duplicate anchor
                seenRoles |= roleBit;
                var source = visual.transform;
                var playerControlled = !isReplica &&
                    (source.GetComponent<PlayerHero>() != null || source.GetComponent<CoopCompanion>() != null);
                var target = FinisherPosition(visual.RoleId, center);
                // Keeps the fighter at its own height so staging moves it only across the ground
                // plane.
                target.y = source.position.y;
                fighters.Add(new FighterState(visual, source, source.position, source.rotation, target, playerControlled));
                StagedRoles++;
            }

            CombatCameraFeedback.PlayBossDefeatFocus(center + Vector3.up * 0.65f);
        }

        /// <summary>
        /// Clears the timeline and references without touching transforms. Fighters stay wherever
        /// staging last placed them.
        /// </summary>
        public void CancelForNewRun()
        {
            Active = false;
            ImpactTriggered = false;
            VictoryBridged = false;
            elapsed = 0f;
            bramTriggered = noxTriggered = lumiTriggered = false;
            fighters.Clear();
            StagedRoles = 0;
            victory = null;
            temple = null;
        }

        private void Update()
        {
            if (!Active) return;
            elapsed += Time.unscaledDeltaTime;
            // Smoothstep over 0.18 seconds. At elapsed 0.09 the input is 0.5 and the weight is
            // 0.5; from 0.18 onward the weight stays at 1.
            var presentationWeight = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / 0.18f));
            foreach (var state in fighters)
            {
                if (state.Transform == null) continue;
                if (state.MayStage)
                    state.Transform.position = Vector3.Lerp(state.StartPosition, state.TargetPosition, presentationWeight);
                var aim = center - state.Transform.position;
                aim.y = 0f;
                // Fighters within about 0.1 units of the centre on the ground plane keep their
                // current rotation, avoiding LookRotation on a near-zero vector.
                if (aim.sqrMagnitude > .01f)
                    state.Transform.rotation = Quaternion.Slerp(state.StartRotation,
                        Quaternion.LookRotation(aim.normalized), presentationWeight);
                state.Visual.SetMovement(0f);
            }

            // Each flag lets its step fire once. A long frame that crosses several thresholds
            // fires them all in the same frame, still in the order Bram, Nox, Lumi, then impact.
            if (!bramTriggered && elapsed >= 0.08f)
            {
                bramTriggered = true;
                TriggerRole(HeroRoleId.Bram);
            }
            if (!noxTriggered && elapsed >= 0.22f)
            {
                noxTriggered = true;
                TriggerRole(HeroRoleId.Nox);
            }
            if (!lumiTriggered && elapsed >= 0.36f)
            {
                lumiTriggered = true;
                TriggerRole(HeroRoleId.Lumi);
            }

            if (!ImpactTriggered && elapsed >= 0.56f)
            {
                ImpactTriggered = true;
                CombatVfx.Ring(center, Color.white, 4.8f, .36f);
                CombatVfx.Burst(center + Vector3.up, new Color(1f, .72f, .20f),
                    Application.isMobilePlatform ? 10 : 16, 3.8f, .22f);
                CombatCameraFeedback.Impulse(.28f, .32f, 2.8f, .06f);
                victory?.Play(center + Vector3.up * 1.2f, temple, bossArchetype);
                // Stays false when no victory presentation was supplied, which also keeps Progress
                // at 0 after the timeline ends.
                VictoryBridged = victory != null;
            }
            if (elapsed >= 2.1f) Active = false;
        }

        private void TriggerRole(HeroRoleId role)
        {
            foreach (var state in fighters)
            {
                // Only the first fighter with the role gets the effect; the break below stops the
                // search. Play already keeps one fighter per role.
                if (state.Visual == null || state.Visual.RoleId != role) continue;
                var accent = HeroRoleCatalog.Get(role).AccentColor;
                var direction = center - state.Transform.position;
                direction.y = 0f;
                // Falls back to the fighter's facing when it stands almost on the centre.
                direction = direction.sqrMagnitude > .01f ? direction.normalized : state.Transform.forward;
                if (role == HeroRoleId.Lumi)
                {
                    state.Visual.PlayAttack(3, 0f);
                    RoleSkillVfx.PlayLumi(state.Visual, state.Transform, accent, 2.8f);
                }
                else if (role == HeroRoleId.Bram)
                {
                    state.Visual.PlaySkill();
                    RoleSkillVfx.PlayBram(state.Visual, state.Transform, accent, 3.2f);
                }
                else
                {
                    state.Visual.PlaySkill();
                    RoleSkillVfx.PlayNoxCast(state.Visual, state.Transform, direction, accent, 1.3f);
                }
                CombatVfx.WeaponTrail(state.Visual.GetWeaponVfxPosition(true), center + Vector3.up, accent,
                    role == HeroRoleId.Bram ? .22f : .12f);
                break;
            }
        }

        /// <summary>
        /// Offsets are in world axes, not relative to the boss's facing. For example, a centre at
        /// the origin puts Bram at (2.15, y, -0.95). Any role other than Lumi or Bram shares the
        /// far position 4.1 units back.
        /// </summary>
        private static Vector3 FinisherPosition(HeroRoleId role, Vector3 targetCenter)
        {
            return role switch
            {
                HeroRoleId.Lumi => targetCenter + new Vector3(-1.85f, 0f, -1.65f),
                HeroRoleId.Bram => targetCenter + new Vector3(2.15f, 0f, -0.95f),
                _ => targetCenter + new Vector3(0.35f, 0f, -4.10f)
            };
        }
    }
}
