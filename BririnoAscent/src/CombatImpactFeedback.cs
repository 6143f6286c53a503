/*
 * Turns combat events into camera impulses and haptic pulses, and draws a world-space guide from
 * the player to its current target. The static feedback methods pick constants by hero role,
 * damage or survival outcome and pass them to CombatCameraFeedback and CombatFeedback. Survival
 * results also bump per-outcome counters and record the last haptic and shake. The indicator
 * component needs Configure first: Configure builds three child LineRenderers, and LateUpdate then
 * redraws or hides them each frame, depending on game state and the player's target.
 */
using UnityEngine;

namespace Bririno.Ascent
{
    /// <summary>
    /// Typed adapters that map hero roles, damage and survival outcomes to camera and haptic feedback.
    /// </summary>
    public static class CombatImpactFeedback
    {
        /// <summary>
        /// These counters and the two Last values change only when PlayerSurvival receives Guarded,
        /// Shielded or Dodged.
        /// </summary>
        public static int GuardSurvivalFeedbacks { get; private set; }
        public static int AegisSurvivalFeedbacks { get; private set; }
        public static int DodgeSurvivalFeedbacks { get; private set; }
        public static CombatHaptic LastSurvivalHaptic { get; private set; }
        public static float LastSurvivalCameraShake { get; private set; }

        public static void HeroBasicAttack(HeroRoleId role, int comboStep = 1)
        {
            // Roles other than the three listed produce no basic-attack feedback at all.
            switch (role)
            {
                case HeroRoleId.Lumi:
                    // Out-of-range steps such as 0 or 5 become 1 or 3. At step 3 the first impulse
                    // argument is 0.065 + 3 × 0.018 = 0.119 and the third is 1.6, with the larger
                    // final value and a Heavy haptic.
                    comboStep = Mathf.Clamp(comboStep, 1, 3);
                    CombatCameraFeedback.Impulse(0.065f + comboStep * 0.018f, 0.1f, 1f + comboStep * 0.2f, comboStep == 3 ? 0.035f : 0.018f);
                    CombatFeedback.Pulse(comboStep == 3 ? CombatHaptic.Heavy : comboStep == 2 ? CombatHaptic.Medium : CombatHaptic.Light);
                    break;
                case HeroRoleId.Bram:
                    CombatCameraFeedback.Impulse(0.14f, 0.16f, 1.45f, 0.045f);
                    CombatFeedback.Pulse(CombatHaptic.Heavy);
                    break;
                case HeroRoleId.Nox:
                    CombatCameraFeedback.Impulse(0.035f, 0.08f, 0.45f, 0f);
                    CombatFeedback.Pulse(CombatHaptic.Light);
                    break;
            }
        }

        public static void HeroSkill(HeroRoleId role)
        {
            switch (role)
            {
                case HeroRoleId.Lumi: CombatCameraFeedback.Impulse(0.18f, 0.24f, 2.5f, 0.045f); break;
                case HeroRoleId.Bram: CombatCameraFeedback.Impulse(0.24f, 0.3f, 2f, 0.065f); break;
                case HeroRoleId.Nox: CombatCameraFeedback.Impulse(0.1f, 0.16f, 1.5f, 0.02f); break;
            }
            // This haptic fires for every role, including roles without a camera case above.
            CombatFeedback.Pulse(role == HeroRoleId.Bram ? CombatHaptic.Heavy : CombatHaptic.Medium);
        }

        public static void PlayerDamage(float damage, bool guarded = false)
        {
            // Damage maps to 0..1 against 20. For example, 14 damage gives 0.7, which reaches the
            // Heavy haptic and lerps the first impulse argument to 0.15. Guarded hits ignore
            // severity and use fixed softer values. Zero or negative damage clamps to 0.
            float severity = Mathf.Clamp01(damage / 20f);
            CombatCameraFeedback.Impulse(guarded ? 0.05f : Mathf.Lerp(0.08f, 0.18f, severity), 0.17f, guarded ? 0.38f : 0.95f, guarded ? 0f : 0.022f);
            CombatFeedback.Pulse(guarded ? CombatHaptic.Medium : severity >= 0.7f ? CombatHaptic.Heavy : CombatHaptic.Damage);
        }

        /// <summary>
        /// Any outcome besides Guarded and Shielded, Dodged included, gets 0.11. PlayerSurvival
        /// reads its duration from here.
        /// </summary>
        public static float SurvivalCameraDuration(NetworkSurvivalOutcome outcome) => outcome switch
        {
            NetworkSurvivalOutcome.Guarded => 0.18f,
            NetworkSurvivalOutcome.Shielded => 0.22f,
            _ => 0.11f
        };

        public static void PlayerSurvival(NetworkSurvivalOutcome outcome, float presentationAge = 0f)
        {
            float shake = outcome switch
            {
                NetworkSurvivalOutcome.Guarded => 0.045f,
                NetworkSurvivalOutcome.Shielded => 0.028f,
                _ => 0.06f
            };
            float duration = SurvivalCameraDuration(outcome);
            float intensity = outcome switch
            {
                NetworkSurvivalOutcome.Guarded => 0.32f,
                NetworkSurvivalOutcome.Shielded => 0.2f,
                _ => 0.65f
            };
            CombatHaptic haptic = outcome switch
            {
                NetworkSurvivalOutcome.Guarded => CombatHaptic.Heavy,
                NetworkSurvivalOutcome.Shielded => CombatHaptic.Light,
                _ => CombatHaptic.Medium
            };
            // This chain is the gate. An outcome other than Guarded, Shielded or Dodged returns
            // here, after the values above are computed but before any counter, stored value or
            // feedback changes. Because of that, the default switch arms matter only for Dodged.
            if (outcome == NetworkSurvivalOutcome.Guarded) GuardSurvivalFeedbacks++;
            else if (outcome == NetworkSurvivalOutcome.Shielded) AegisSurvivalFeedbacks++;
            else if (outcome == NetworkSurvivalOutcome.Dodged) DodgeSurvivalFeedbacks++;
            else return;
            LastSurvivalHaptic = haptic;
            LastSurvivalCameraShake = shake;
            // presentationAge is forwarded unchanged to both the camera call and the haptic call.
            CombatCameraFeedback.PlaySurvivalResult(shake, duration, intensity, presentationAge);
            CombatFeedback.PlaySurvivalResultHaptic(haptic, presentationAge);
        }
    }

    /// <summary>Procedurally drawn target ring, attack range guide and aim line.</summary>
    public sealed class CombatTargetIndicator : MonoBehaviour
    {
        private PlayerHero player;
        private LineRenderer targetRing, rangeRing, aimLine;
        private Color accent;
        private int segments;

        public void Configure(PlayerHero targetPlayer, Color color)
        {
            player = targetPlayer; accent = color;
            // Mobile draws circles with 28 points instead of 48. DrawCircle reads this value.
            segments = Application.isMobilePlatform ? 28 : 48;
            // The null checks let Configure run again to change the player or colour without
            // creating duplicate child lines.
            if (targetRing == null) targetRing = CreateLine("Target Lock Ring", 0.055f, true);
            if (rangeRing == null) rangeRing = CreateLine("Attack Range Guide", 0.022f, true);
            if (aimLine == null) aimLine = CreateLine("Aim Direction", 0.028f, false);
            RuntimeMaterials.ApplyGlow(targetRing, Color.Lerp(accent, Color.white, 0.32f), 1.8f);
            RuntimeMaterials.ApplyTint(rangeRing, Color.Lerp(accent, Color.black, 0.36f));
            RuntimeMaterials.ApplyGlow(aimLine, accent, 1.15f);
            // The lines stay hidden until LateUpdate finds a valid, unblocked target.
            Hide();
        }

        private void LateUpdate()
        {
            // Unity runs LateUpdate after every Update, so the lines follow positions moved this
            // frame. An unconfigured component has a null player and just hides.
            if (player == null || player.Game == null || player.Role == null) { Hide(); return; }
            var game = player.Game; var target = player.PresentationTarget;
            bool blocker = game.ChoosingHero || game.IsHeroIntroPlaying || game.IsPaused || game.IsRunOver || game.IsRunComplete || player.ShowUpgradeChoices;
            if (target == null || target.IsDying || blocker) { Hide(); return; }
            targetRing.gameObject.SetActive(true); rangeRing.gameObject.SetActive(true); aimLine.gameObject.SetActive(true);
            bool locked = player.IsAttackTargetLocked; bool outside = player.IsLockedTargetOutsideRange;
            // The pulse oscillates around 1. When locked it moves ±5.5% at 11 rad/s, and when
            // unlocked ±9% at 6 rad/s. It uses unscaled time, so it still animates when the time
            // scale is 0.
            float pulse = 1f + Mathf.Sin(Time.unscaledTime * (locked ? 11f : 6f)) * (locked ? 0.055f : 0.09f);
            // Being out of range overrides the locked tint with orange-red.
            Color stateColor = outside ? new Color(1f, 0.34f, 0.2f) : locked ? Color.Lerp(accent, Color.white, 0.42f) : accent;
            targetRing.startColor = targetRing.endColor = stateColor;
            aimLine.startColor = aimLine.endColor = new Color(stateColor.r, stateColor.g, stateColor.b, outside ? 0.48f : 0.9f);
            targetRing.widthMultiplier = locked ? 0.085f : 0.055f;
            aimLine.widthMultiplier = locked ? 0.04f : 0.028f;
            // Only the target ring pulses. A boss gets radius 1.45 and others 0.82, both scaled by
            // the pulse. The range ring uses the exact attack range.
            DrawCircle(targetRing, target.transform.position + Vector3.up * 0.06f, (target.IsBoss ? 1.45f : 0.82f) * pulse);
            DrawCircle(rangeRing, player.transform.position + Vector3.up * 0.045f, player.EffectiveAttackRange);
            aimLine.positionCount = 2;
            aimLine.SetPosition(0, player.transform.position + Vector3.up * 0.09f);
            aimLine.SetPosition(1, target.transform.position + Vector3.up * 0.09f);
        }

        private LineRenderer CreateLine(string lineName, float width, bool loop)
        {
            var lineObject = new GameObject(lineName); lineObject.transform.SetParent(transform, false);
            // The lines are in world space, so transform positions are used directly even though
            // the objects are parented to this component.
            var line = lineObject.AddComponent<LineRenderer>(); line.useWorldSpace = true; line.loop = loop;
            // Mobile drops the cap and corner vertices to cut geometry.
            line.widthMultiplier = width; line.numCapVertices = Application.isMobilePlatform ? 0 : 3;
            line.numCornerVertices = Application.isMobilePlatform ? 0 : 2;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; line.receiveShadows = false;
            line.textureMode = LineTextureMode.Stretch;
            return line;
        }

        private void DrawCircle(LineRenderer line, Vector3 center, float radius)
        {
            // The angle step is 2π divided by segments, which is 7.5° at 48 points. The loop flag
            // set in CreateLine joins the last point back to the first.
            line.positionCount = segments;
            for (int index = 0; index < segments; ++index)
            {
                float angle = index * Mathf.PI * 2f / segments;
                line.SetPosition(index, center + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius));
            }
        }

        private void Hide()
        {
            // Each line is null-checked so Hide works even before Configure has created the lines.
            if (targetRing != null) targetRing.gameObject.SetActive(false);
            if (rangeRing != null) rangeRing.gameObject.SetActive(false);
            if (aimLine != null) aimLine.gameObject.SetActive(false);
        }
    }
}
