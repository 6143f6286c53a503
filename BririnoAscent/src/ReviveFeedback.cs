/*
 * Draws two kinds of revive feedback with LineRenderers whose points are rebuilt every LateUpdate.
 * ReviveProtectionAura counts down a timer fed by SetRemaining, drawing three crossed rings around
 * the character and a shrinking ground arc. In the last 0.24 s it fires one ending warning through
 * CombatFeedback and switches to a red, faster-pulsing palette. ReviveTargetIndicator polls its
 * hero's revive selection each frame, eases a displayed ground position toward it and draws two
 * counter-pulsing circles, plus a trail while the eased position lags. Neither draws anything
 * until Configure supplies an owner.
 */
using UnityEngine;

namespace Bririno.Ascent
{
    /// <summary>Short rescue shield: player-colored equator plus two meridian rings around the character, with a ground countdown ring.</summary>
    [DefaultExecutionOrder(300)]
    public sealed class ReviveProtectionAura : MonoBehaviour
    {
        /// <summary>
        /// Supplies the center and ground anchor points; while null, LateUpdate only hides the
        /// lines.
        /// </summary>
        CharacterVisual visual;
        LineRenderer equator;
        LineRenderer meridianA;
        LineRenderer meridianB;
        LineRenderer countdown;
        Color accent;
        /// <summary>
        /// Seconds of shield left; duration is the full length that Fraction divides by.
        /// </summary>
        float remaining;
        float duration = 0.7f;
        int segments;
        /// <summary>
        /// Latches so the ending warning fires once per presentation; SetRemaining clears it when a
        /// new presentation starts from zero.
        /// </summary>
        bool endingWarningTriggered;
        public bool Active => remaining > 0f && equator != null && equator.gameObject.activeSelf;
        public int Presentations { get; private set; }
        public bool EndingWarningActive => Active && remaining <= 0.24f;
        public int EndingWarnings { get; private set; }
        public int EndingWarningTimelineSeeks { get; private set; }
        /// <summary>
        /// How far past the 0.24 s threshold the frame landed, e.g. remaining dropping from 0.26 to
        /// 0.20 gives 0.04, which also counts as a timeline seek.
        /// </summary>
        public float LastEndingWarningPresentationAge { get; private set; }
        /// <summary>
        /// The 0.01 floor avoids dividing by zero; e.g. 0.35 s left of 0.7 gives 0.5.
        /// </summary>
        public float Fraction => Mathf.Clamp01(remaining / Mathf.Max(0.01f, duration));

        /// <summary>
        /// The ??= guards reuse existing child lines, so calling Configure again recolors them
        /// without duplicating them; it also zeroes remaining, cancelling any running shield.
        /// </summary>
        public void Configure(CharacterVisual owner, Color color)
        {
            visual = owner;
            accent = Color.Lerp(color, Color.white, 0.48f);
            segments = Application.isMobilePlatform ? 24 : 40;
            equator ??= CreateLine("Revive Guard Equator", 0.045f, true);
            meridianA ??= CreateLine("Revive Guard Meridian A", 0.035f, true);
            meridianB ??= CreateLine("Revive Guard Meridian B", 0.035f, true);
            countdown ??= CreateLine("Revive Guard Countdown", 0.085f, false);
            RuntimeMaterials.ApplyGlow(equator, accent, 2.6f);
            RuntimeMaterials.ApplyGlow(meridianA, accent, 2.1f);
            RuntimeMaterials.ApplyGlow(meridianB, accent, 2.1f);
            RuntimeMaterials.ApplyGlow(countdown, Color.Lerp(accent, Color.white, 0.35f), 3f);
            remaining = 0f;
            SetVisible(false);
        }

        /// <summary>
        /// Only extends: remaining becomes the larger of old and new. E.g. SetRemaining(1.0) from
        /// zero sets duration 1.0 and remaining 1.0; a later SetRemaining(0.3) resets duration to
        /// 0.7 but keeps remaining 1.0, so Fraction clamps at 1 until under 0.7 s remain.
        /// </summary>
        public void SetRemaining(float seconds, float fullDuration = 0.7f)
        {
            seconds = Mathf.Max(0f, seconds);
            duration = Mathf.Max(fullDuration, seconds);
            if (seconds > 0f && remaining <= 0f)
            {
                Presentations++;
                endingWarningTriggered = false;
            }
            remaining = Mathf.Max(remaining, seconds);
        }

        void LateUpdate()
        {
            if (remaining <= 0f || visual == null)
            {
                SetVisible(false);
                return;
            }
            // Visibility is updated before the early return, so the frame that reaches zero hides
            // the lines instead of drawing a final frame.
            remaining = Mathf.Max(0f, remaining - Time.deltaTime);
            SetVisible(remaining > 0f);
            if (remaining <= 0f) return;
            if (remaining <= 0.24f && !endingWarningTriggered)
            {
                endingWarningTriggered = true;
                EndingWarnings++;
                LastEndingWarningPresentationAge = Mathf.Max(
                    0f,
                    0.24f - remaining);
                if (LastEndingWarningPresentationAge > 0.001f) EndingWarningTimelineSeeks++;
                // With a network player component the owner flag is passed through; without one,
                // the warning is presented as local only when no network players are active,
                // though the counters above still advance.
                var shieldOwner = GetComponent<CoopNetworkPlayer>();
                if (shieldOwner != null)
                    CombatFeedback.PresentReviveProtectionEnding(
                        visual.CenterVfxPosition,
                        shieldOwner.IsOwner,
                        LastEndingWarningPresentationAge);
                else if (CoopNetworkPlayer.ActivePlayers.Count == 0)
                    CombatFeedback.PresentReviveProtectionEnding(
                        visual.CenterVfxPosition,
                        true,
                        LastEndingWarningPresentationAge);
            }
            bool ending = EndingWarningActive;
            float motionScale = AccessibilitySettings.MotionScale;
            // With motionScale 1 this swings between 0.72 and 1.0; at motionScale 0 it holds at
            // 0.72, so the warning still dims without flicker.
            float warningPulse = ending
                ? 0.72f + Mathf.Abs(Mathf.Sin(Time.time * 24f)) * 0.28f * motionScale
                : 1f;
            float fraction = Fraction;
            // The shield radius breathes ±3.5% at 11 rad/s normally and ±7% at 20 rad/s during the
            // ending warning, scaled down by the motion setting.
            float pulse = 1f + Mathf.Sin(Time.time * (ending ? 20f : 11f)) * (ending ? 0.07f : 0.035f) * motionScale;
            Vector3 center = visual.CenterVfxPosition;
            Vector3 ground = visual.GroundVfxPosition + Vector3.up * 0.055f;
            float radius = 1.03f * pulse;
            DrawRing(equator, center, radius, Quaternion.identity, segments, 1f);
            // The two rotations tip the horizontal circle into the two vertical planes, giving
            // three mutually perpendicular rings.
            DrawRing(meridianA, center, radius, Quaternion.Euler(90f, 0f, 0f), segments, 1f);
            DrawRing(meridianB, center, radius, Quaternion.Euler(0f, 0f, 90f), segments, 1f);
            // Point count tracks the remaining fraction with a floor of 3; e.g. 40 segments at
            // fraction 0.5 gives 20 points spanning 180°.
            DrawRing(countdown, ground, 1.18f, Quaternion.identity, Mathf.Max(3, Mathf.CeilToInt(segments * fraction)), fraction);
            // Holds at 0.9 until the last 0.18 s, then eases toward 0.12 as remaining reaches
            // zero.
            float alpha = Mathf.SmoothStep(0.12f, 0.9f, Mathf.Clamp01(remaining / 0.18f));
            Color warning = ending
                ? Color.Lerp(new Color(1f, 0.32f, 0.2f), Color.white, warningPulse)
                : accent;
            SetColor(equator, new Color(warning.r, warning.g, warning.b, alpha * 0.72f * warningPulse));
            SetColor(meridianA, new Color(warning.r, warning.g, warning.b, alpha * 0.48f * warningPulse));
            SetColor(meridianB, new Color(warning.r, warning.g, warning.b, alpha * 0.48f * warningPulse));
            // Red stays at 1 while green and blue follow the pulse, so the ground ring tints
            // toward red during the ending warning.
            SetColor(countdown, new Color(1f, ending ? warningPulse : 1f, ending ? warningPulse : 1f, alpha));
        }

        LineRenderer CreateLine(string lineName, float width, bool loop)
        {
            var go = new GameObject(lineName);
            go.transform.SetParent(transform, false);
            var line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.loop = loop;
            line.widthMultiplier = width;
            line.numCapVertices = Application.isMobilePlatform ? 0 : 3;
            line.numCornerVertices = Application.isMobilePlatform ? 0 : 2;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            return line;
        }

        static void DrawRing(LineRenderer line, Vector3 center, float radius, Quaternion rotation, int count, float arcFraction)
        {
            line.positionCount = count;
            for (int i = 0; i < count; i++)
            {
                // Closed loops divide by count because the closing segment is implicit; open arcs
                // divide by count - 1 so the last point lands exactly at arcFraction of a turn.
                // Every ring starts at -90°.
                float t = line.loop ? i / (float)count : (count <= 1 ? 0f : i / (float)(count - 1));
                float angle = (-90f + t * 360f * arcFraction) * Mathf.Deg2Rad;
                line.SetPosition(i, center + rotation * new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius));
            }
        }

        static void SetColor(LineRenderer line, Color color)
        {
            line.startColor = color;
            line.endColor = color;
        }

        /// <summary>
        /// Null checks let LateUpdate call this before Configure has created the lines.
        /// </summary>
        void SetVisible(bool value)
        {
            if (equator != null) equator.gameObject.SetActive(value);
            if (meridianA != null) meridianA.gameObject.SetActive(value);
            if (meridianB != null) meridianB.gameObject.SetActive(value);
            if (countdown != null) countdown.gameObject.SetActive(value);
        }
    }

    /// <summary>Rescue-colored ground ring that shows a downed hero's selected revive companion.</summary>
    public sealed class ReviveTargetIndicator : MonoBehaviour
    {
        PlayerHero player;
        LineRenderer outerRing;
        LineRenderer innerRing;
        LineRenderer transitionLine;
        Color accent;
        /// <summary>
        /// Eased ground position of the ring; positionVelocity carries SmoothDamp's state between
        /// frames.
        /// </summary>
        Vector3 displayedPosition;
        Vector3 positionVelocity;
        int companionId;
        ulong networkId = ulong.MaxValue;
        bool hasSelection;
        int segments;

        public bool Visible => outerRing != null && outerRing.gameObject.activeSelf;
        public int Transitions { get; private set; }
        public float PositionError { get; private set; }

        /// <summary>
        /// The accent comes from the accessibility rescue color. Clearing the selection makes the
        /// next selected target snap in rather than glide.
        /// </summary>
        public void Configure(PlayerHero owner, Color color)
        {
            player = owner;
            accent = AccessibilitySettings.SemanticColor(SemanticColorPurpose.Rescue);
            segments = Application.isMobilePlatform ? 28 : 44;
            if (outerRing == null) outerRing = CreateLine("Selected Revive Outer Ring", 0.07f, true);
            if (innerRing == null) innerRing = CreateLine("Selected Revive Inner Ring", 0.035f, true);
            if (transitionLine == null) transitionLine = CreateLine("Revive Target Transition Trail", 0.035f, false);
            Color start = Color.Lerp(accent, Color.white, 0.48f);
            RuntimeMaterials.ApplyGlow(outerRing, start, 2.8f);
            RuntimeMaterials.ApplyGlow(innerRing, accent, 1.8f);
            RuntimeMaterials.ApplyGlow(transitionLine, start, 2.2f);
            Hide();
            hasSelection = false;
            companionId = 0;
            networkId = ulong.MaxValue;
        }

        void LateUpdate()
        {
            // Losing the selection clears hasSelection, so the next one snaps instead of sliding
            // from a stale spot.
            if (player == null || player.Game == null || !player.TryGetReviveSelection(out var selection))
            {
                Hide();
                hasSelection = false;
                return;
            }
            var game = player.Game;
            bool blocked = game.ChoosingHero
                || game.IsHeroIntroPlaying
                || game.IsRoomTransitioning
                || game.IsPaused
                || game.IsRunOver
                || game.IsRunComplete
                || player.IsDowned
                || PcGamepadSupport.IsUiCombatBlocked
                || (NetworkSessionLauncher.Active?.IsRecoveryInputLocked ?? false);
            // Being blocked hides the lines but keeps the stored ids and displayed position, so
            // easing resumes from there once unblocked.
            if (blocked)
            {
                Hide();
                return;
            }
            // Either id differing counts as a switch; the first acquisition after no selection
            // snaps and is not counted.
            bool changedTarget = hasSelection
                && (companionId != selection.CompanionId || networkId != selection.NetworkId);
            if (!hasSelection)
            {
                displayedPosition = selection.Position;
                positionVelocity = Vector3.zero;
            }
            else if (changedTarget) Transitions++;
            hasSelection = true;
            companionId = selection.CompanionId;
            networkId = selection.NetworkId;
            // 0.12 s smoothing capped at 18 units/s, on unscaled time so the ring still moves
            // while the game's time scale is zero.
            displayedPosition = Vector3.SmoothDamp(
                displayedPosition,
                selection.Position,
                ref positionVelocity,
                0.12f,
                18f,
                Time.unscaledDeltaTime);
            PositionError = Vector3.Distance(displayedPosition, selection.Position);
            outerRing.gameObject.SetActive(true);
            innerRing.gameObject.SetActive(true);
            // The outer ring grows as the inner shrinks: pulse 1.07 gives radii 1.198 and 0.7068.
            float pulse = 1f + Mathf.Sin(Time.unscaledTime * (player.IsReviving ? 10f : 6.5f)) * 0.07f;
            // Re-read each frame so accessibility color changes apply immediately.
            accent = AccessibilitySettings.SemanticColor(SemanticColorPurpose.Rescue);
            Color start = player.IsReviving ? Color.Lerp(accent, Color.white, 0.7f) : Color.Lerp(accent, Color.white, 0.38f);
            outerRing.startColor = outerRing.endColor = start;
            innerRing.startColor = innerRing.endColor = new Color(accent.r, accent.g, accent.b, 0.82f);
            outerRing.widthMultiplier = player.IsReviving ? 0.095f : 0.07f;
            DrawCircle(outerRing, displayedPosition + Vector3.up * 0.065f, 1.12f * pulse);
            DrawCircle(innerRing, displayedPosition + Vector3.up * 0.07f, 0.76f * (2f - pulse));
            // The trail appears while the eased ring lags its target by more than 0.06, fading
            // from alpha 0.25 at the ring to full at the target.
            bool showTrail = PositionError > 0.06f;
            transitionLine.gameObject.SetActive(showTrail);
            if (showTrail)
            {
                transitionLine.positionCount = 2;
                transitionLine.SetPosition(0, displayedPosition + Vector3.up * 0.09f);
                transitionLine.SetPosition(1, selection.Position + Vector3.up * 0.09f);
                transitionLine.startColor = new Color(start.r, start.g, start.b, 0.25f);
                transitionLine.endColor = start;
            }
        }

        LineRenderer CreateLine(string lineName, float width, bool loop)
        {
            var go = new GameObject(lineName);
            go.transform.SetParent(transform, false);
            var line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.loop = loop;
            line.widthMultiplier = width;
            line.numCapVertices = Application.isMobilePlatform ? 0 : 3;
            line.numCornerVertices = Application.isMobilePlatform ? 0 : 2;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.textureMode = LineTextureMode.Stretch;
            return line;
        }

        /// <summary>
        /// Evenly spaced points; the line's loop flag closes the circle.
        /// </summary>
        void DrawCircle(LineRenderer line, Vector3 center, float radius)
        {
            line.positionCount = segments;
            for (int i = 0; i < segments; i++)
            {
                float angle = i * Mathf.PI * 2f / segments;
                line.SetPosition(i, center + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius));
            }
        }

        void Hide()
        {
            if (outerRing != null) outerRing.gameObject.SetActive(false);
            if (innerRing != null) innerRing.gameObject.SetActive(false);
            if (transitionLine != null) transitionLine.gameObject.SetActive(false);
            PositionError = 0f;
        }
    }
}
