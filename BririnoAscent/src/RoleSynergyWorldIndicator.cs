/*
 * Draws a camera-facing cluster of three role runes and a shrinking countdown arc above an enemy,
 * lighting each rune by one bit of a role mask. Configure builds the line-renderer hierarchy once
 * under a child root. Present stores the mask and an expiry time on the real-time clock, then
 * recolors the runes. Each LateUpdate then either hides the root, or repositions, billboards,
 * pulses and redraws the arc. It hides the root once that time passes, the mask is zero, or the
 * source is missing or dying.
 */
using System.Text;
using Unity.Netcode;
using UnityEngine;

namespace Bririno.Ascent
{
    public sealed class RoleSynergyWorldIndicator : MonoBehaviour
    {
        /// <summary>
        /// Seconds of remaining time that fill the whole arc; larger remaining values are clamped
        /// to a full circle by DrawCountdown's fraction.
        /// </summary>
        private const float ChargeWindow = 4f;
        private Transform presentationRoot;
        private readonly LineRenderer[] roleRunes = new LineRenderer[3];
        private LineRenderer countdownArc;
        private NetworkEnemyAgent source;
        /// <summary>
        /// Bits 0 to 2 map to roleRunes indices and HeroRoleCatalog.All entries; higher bits are
        /// ignored by ApplyRoleColors and CountBits.
        /// </summary>
        private byte presentedMask;
        /// <summary>
        /// Uses realtimeSinceStartup, so the countdown keeps running regardless of time scale.
        /// </summary>
        private float visibleUntil;

        public int StateUpdateCount { get; private set; }
        /// <summary>
        /// Replaced only when a new mask has strictly more set bits, so ties keep the earlier mask:
        /// 0b011 followed by 0b110 leaves 0b011.
        /// </summary>
        public byte PeakPresentedMask { get; private set; }
        public int PeakPresentedRoleCount => CountBits(PeakPresentedMask);
        public bool IsReady => presentationRoot != null && countdownArc != null;

        public void Configure(NetworkEnemyAgent target)
        {
            source = target;
            // The target is updated on every call, but the hierarchy is built only once; the
            // height chosen below is refreshed each LateUpdate anyway.
            if (presentationRoot != null) return;

            presentationRoot = new GameObject("Triad Charge Runes").transform;
            presentationRoot.SetParent(transform, false);
            presentationRoot.localPosition = Vector3.up * (source != null && source.IsBossEnemy ? 3.45f : 2.08f);

            roleRunes[0] = CreateRune("Lumi Diamond Rune", 4, 0.16f);
            roleRunes[1] = CreateRune("Bram Ward Rune", 4, 0.19f);
            roleRunes[2] = CreateRune("Nox Hex Rune", 6, 0.17f);
            roleRunes[0].transform.localPosition = new Vector3(-0.42f, 0f, 0f);
            roleRunes[1].transform.localPosition = new Vector3(0f, 0.16f, 0f);
            roleRunes[1].transform.localRotation = Quaternion.Euler(0f, 0f, 45f);
            roleRunes[2].transform.localPosition = new Vector3(0.42f, 0f, 0f);

            countdownArc = CreateLine("Triad Expiry Arc", 0.035f, false);
            // Starts hidden until a Present call gives LateUpdate a non-zero mask and time left.
            SetVisible(false);
        }

        public void Present(byte roleMask, float remaining)
        {
            // Lets Present work before Configure was called, building runes for whatever source is
            // stored, which may be null.
            if (!IsReady) Configure(source);
            presentedMask = roleMask;
            // A negative remaining is clamped to zero, so the next LateUpdate hides the indicator.
            visibleUntil = Time.realtimeSinceStartup + Mathf.Max(0f, remaining);
            StateUpdateCount++;
            if (CountBits(roleMask) > CountBits(PeakPresentedMask)) PeakPresentedMask = roleMask;
            ApplyRoleColors();
        }

        private void LateUpdate()
        {
            if (!IsReady) return;
            float remaining = Mathf.Max(0f, visibleUntil - Time.realtimeSinceStartup);
            bool visible = source != null && !source.ReplicatedDying && presentedMask != 0 && remaining > 0f;
            SetVisible(visible);
            if (!visible) return;

            presentationRoot.localPosition = Vector3.up * (source.IsBossEnemy ? 3.45f : 2.08f);
            // Falls back to any camera when none is tagged main; with no camera at all the root
            // keeps its last rotation.
            Camera camera = Camera.main != null ? Camera.main : FindFirstObjectByType<Camera>();
            if (camera != null) presentationRoot.rotation = camera.transform.rotation;
            // Scale oscillates between 0.945 and 1.055 at 7.5 radians per second, about 1.2 pulses
            // per second.
            float pulse = 1f + Mathf.Sin(Time.unscaledTime * 7.5f) * 0.055f;
            presentationRoot.localScale = Vector3.one * pulse * (source != null && source.IsBossEnemy ? 1.3f : 1f);
            DrawCountdown(Mathf.Clamp01(remaining / ChargeWindow));
        }

        private void ApplyRoleColors()
        {
            for (int roleIndex = 0; roleIndex < roleRunes.Length; roleIndex++)
            {
                // Selected runes are brightened 18% toward white, thicker and strongly glowing;
                // unselected ones are dimmed to 18% of the accent with alpha 0.18.
                bool selected = (presentedMask & (1 << roleIndex)) != 0;
                Color accent = HeroRoleCatalog.All[roleIndex].AccentColor;
                Color color = selected
                    ? Color.Lerp(accent, Color.white, 0.18f)
                    : new Color(accent.r * 0.18f, accent.g * 0.18f, accent.b * 0.18f, 0.18f);
                roleRunes[roleIndex].startColor = roleRunes[roleIndex].endColor = color;
                roleRunes[roleIndex].widthMultiplier = selected ? 0.06f : 0.025f;
                RuntimeMaterials.ApplyGlow(roleRunes[roleIndex], color, selected ? 2.3f : 0.18f);
            }
        }

        private LineRenderer CreateRune(string runeName, int sides, float radius)
        {
            LineRenderer rune = CreateLine(runeName, 0.05f, true);
            rune.positionCount = sides;
            for (int index = 0; index < sides; index++)
            {
                // Starting at a quarter turn puts the first vertex straight up, so four sides make
                // a diamond; rune 1's 45-degree rotation turns it into a square.
                float angle = Mathf.PI * 0.5f + index * Mathf.PI * 2f / sides;
                rune.SetPosition(index, new Vector3(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius, 0f));
            }
            return rune;
        }

        private LineRenderer CreateLine(string lineName, float width, bool loop)
        {
            GameObject object3D = new GameObject(lineName);
            object3D.transform.SetParent(presentationRoot, false);
            LineRenderer line = object3D.AddComponent<LineRenderer>();
            line.useWorldSpace = false;
            line.loop = loop;
            line.widthMultiplier = width;
            line.numCapVertices = Application.isMobilePlatform ? 0 : 2;
            line.numCornerVertices = Application.isMobilePlatform ? 0 : 2;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.textureMode = LineTextureMode.Stretch;
            return line;
        }

        private void DrawCountdown(float fraction)
        {
            int steps = Application.isMobilePlatform ? 14 : 22;
            // Example: 22 steps at fraction 0.5 gives 11 vertices covering angles 0 to 10/22 of a
            // turn; the minimum of 2 keeps a visible segment near expiry.
            int vertices = Mathf.Max(2, Mathf.CeilToInt(steps * fraction));
            countdownArc.positionCount = vertices;
            for (int index = 0; index < vertices; index++)
            {
                float angle = Mathf.PI * 2f * index / steps;
                countdownArc.SetPosition(index, new Vector3(Mathf.Cos(angle) * 0.72f, Mathf.Sin(angle) * 0.72f + 0.04f, 0f));
            }

            Color hot = new Color(1f, 0.30f, 0.20f);
            Color cool = new Color(0.65f, 0.92f, 1.0f);
            // Shifts from pale blue at full time toward red-orange as the time runs out.
            Color color = Color.Lerp(hot, cool, fraction);
            countdownArc.startColor = countdownArc.endColor = color;
            RuntimeMaterials.ApplyGlow(countdownArc, color, 1.35f);
        }

        private void SetVisible(bool visible)
        {
            // Comparing activeSelf first avoids calling SetActive every frame when nothing
            // changes.
            if (presentationRoot != null && presentationRoot.gameObject.activeSelf != visible)
                presentationRoot.gameObject.SetActive(visible);
        }

        /// <summary>
        /// Counts only the low three bits, matching the three runes.
        /// </summary>
        private static int CountBits(byte mask) =>
            ((mask & 1) != 0 ? 1 : 0)
            + ((mask & 2) != 0 ? 1 : 0)
            + ((mask & 4) != 0 ? 1 : 0);
    }
}
