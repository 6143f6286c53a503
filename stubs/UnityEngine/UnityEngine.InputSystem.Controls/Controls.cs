// Stand-in for the Unity Input System package (UnityEngine.InputSystem.Controls): axis, button, key, stick, d-pad and touch controls.
using System;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem.Controls
{
    /// <summary>A float control: either a leaf with its own state slot or computed from other controls.</summary>
    public class AxisControl : InputControl<float>
    {
        internal int m_Slot = -1;
        internal Func<float[], float> m_Source;

        internal override void Setup()
        {
            if (m_Source == null)
                m_Slot = m_Device.AllocateSlot();
            else
                m_Synthetic = true;
        }

        /// <summary>
        /// Returns the raw slot value with no clamp, invert, normalize or scale step, which Unity's
        /// AxisControl applies from its parameters.
        /// </summary>
        internal override float ReadFrom(float[] state) => m_Source != null ? m_Source(state) : state[m_Slot];
        internal override float MagnitudeIn(float[] state) => Math.Abs(ReadFrom(state));
    }

    /// <summary>
    /// A button is pressed at or above its press point. Press and release are stamped with the
    /// input update in which they happened, which is what wasPressedThisFrame compares.
    /// </summary>
    public class ButtonControl : AxisControl
    {
        public float pressPoint = -1f;
        internal int m_PressedStep = -1;
        internal int m_ReleasedStep = -1;

        public float pressPointOrDefault => pressPoint > 0f ? pressPoint : InputSystem.settings.defaultButtonPressPoint;
        public bool IsValueConsideredPressed(float value) => value >= pressPointOrDefault;
        public bool isPressed => IsValueConsideredPressed(ReadValue());
        public bool wasPressedThisFrame => m_PressedStep == InputSystem.s_UpdateStep;
        public bool wasReleasedThisFrame => m_ReleasedStep == InputSystem.s_UpdateStep;
    }

    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }
    }

    /// <summary>Pressed while any key of its keyboard is pressed.</summary>
    public class AnyKeyControl : ButtonControl
    {
    }

    public class Vector2Control : InputControl<Vector2>
    {
        public AxisControl x { get; private set; }
        public AxisControl y { get; private set; }

        internal override void Setup()
        {
            x = Add(new AxisControl { m_Source = XSource() }, "x", "X");
            y = Add(new AxisControl { m_Source = YSource() }, "y", "Y");
        }

        internal virtual Func<float[], float> XSource() => null;
        internal virtual Func<float[], float> YSource() => null;
        internal override Vector2 ReadFrom(float[] state) => new Vector2(x.ReadFrom(state), y.ReadFrom(state));
        internal override float MagnitudeIn(float[] state) => ReadFrom(state).magnitude;
    }

    /// <summary>A thumbstick: x and y hold the state, up/down/left/right are read from them.</summary>
    public class StickControl : Vector2Control
    {
        public ButtonControl up { get; private set; }
        public ButtonControl down { get; private set; }
        public ButtonControl left { get; private set; }
        public ButtonControl right { get; private set; }

        internal override void Setup()
        {
            base.Setup();
            // No dead zone is applied here, so y = 0.05 already gives up a value of 0.05; Unity's
            // gamepad sticks pass their value through a stick dead zone processor.
            up = Add(new ButtonControl { m_Source = s => Math.Max(0f, y.ReadFrom(s)) }, "up", "Up");
            down = Add(new ButtonControl { m_Source = s => Math.Max(0f, -y.ReadFrom(s)) }, "down", "Down");
            left = Add(new ButtonControl { m_Source = s => Math.Max(0f, -x.ReadFrom(s)) }, "left", "Left");
            right = Add(new ButtonControl { m_Source = s => Math.Max(0f, x.ReadFrom(s)) }, "right", "Right");
        }
    }

    /// <summary>A d-pad: the four buttons hold the state, x and y are read from them.</summary>
    public class DpadControl : Vector2Control
    {
        public ButtonControl up { get; private set; }
        public ButtonControl down { get; private set; }
        public ButtonControl left { get; private set; }
        public ButtonControl right { get; private set; }

        internal override void Setup()
        {
            up = Add(new ButtonControl(), "up", "Up");
            down = Add(new ButtonControl(), "down", "Down");
            left = Add(new ButtonControl(), "left", "Left");
            right = Add(new ButtonControl(), "right", "Right");
            base.Setup();
        }

        /// <summary>
        /// Holding up and right gives (1, 1), a length of about 1.41, in this stub; Unity's
        /// DpadControl normalizes a diagonal to length 1.
        /// </summary>
        internal override Func<float[], float> XSource() => s => right.ReadFrom(s) - left.ReadFrom(s);
        internal override Func<float[], float> YSource() => s => up.ReadFrom(s) - down.ReadFrom(s);
    }

    /// <summary>One finger slot of a touchscreen.</summary>
    public class TouchControl : InputControl<TouchState>
    {
        /// <summary>
        /// Touch id and phase sit in bare slots, not child controls; Unity's TouchControl exposes
        /// them as touchId and phase controls.
        /// </summary>
        internal int m_TouchIdSlot;
        internal int m_PhaseSlot;

        public ButtonControl press { get; private set; }
        public Vector2Control position { get; private set; }
        public Vector2Control delta { get; private set; }

        internal override void Setup()
        {
            press = Add(new ButtonControl(), "press", "Press");
            position = Add(new Vector2Control(), "position", "Position");
            delta = Add(new Vector2Control(), "delta", "Delta");
            m_TouchIdSlot = m_Device.AllocateSlot();
            m_PhaseSlot = m_Device.AllocateSlot();
        }

        internal int TouchIdIn(float[] state) => (int)state[m_TouchIdSlot];
        internal TouchPhase PhaseIn(float[] state) => (TouchPhase)(int)state[m_PhaseSlot];

        internal override TouchState ReadFrom(float[] state) => new TouchState
        {
            touchId = TouchIdIn(state),
            position = position.ReadFrom(state),
            delta = delta.ReadFrom(state),
            phase = PhaseIn(state)
        };

        internal override float MagnitudeIn(float[] state) => press.ReadFrom(state);

        internal void Write(float[] target, TouchState state)
        {
            target[m_TouchIdSlot] = state.touchId;
            target[m_PhaseSlot] = (int)state.phase;
            target[press.m_Slot] = state.isInProgress ? 1f : 0f;
            target[position.x.m_Slot] = state.position.x;
            target[position.y.m_Slot] = state.position.y;
            target[delta.x.m_Slot] = state.delta.x;
            target[delta.y.m_Slot] = state.delta.y;
        }
    }
}
