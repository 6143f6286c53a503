// Stand-in for the Unity Input System package (UnityEngine.InputSystem.LowLevel): the state structs queued with InputSystem.QueueStateEvent.
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem.LowLevel
{
    public interface IInputStateTypeInfo
    {
        FourCC format { get; }
    }

    /// <summary>Bit numbers in GamepadState.buttons; the triggers are analog and set their own fields.</summary>
    public enum GamepadButton
    {
        DpadUp = 0,
        DpadDown = 1,
        DpadLeft = 2,
        DpadRight = 3,
        North = 4,
        East = 5,
        South = 6,
        West = 7,
        LeftStick = 8,
        RightStick = 9,
        LeftShoulder = 10,
        RightShoulder = 11,
        Start = 12,
        Select = 13,
        LeftTrigger = 32,
        RightTrigger = 33,
        X = West,
        Y = North,
        A = South,
        B = East,
        Cross = South,
        Square = West,
        Triangle = North,
        Circle = East
    }

    public struct GamepadState : IInputStateTypeInfo
    {
        public uint buttons;
        public Vector2 leftStick;
        public Vector2 rightStick;
        public float leftTrigger;
        public float rightTrigger;

        public FourCC format => new FourCC('G', 'P', 'A', 'D');

        public GamepadState WithButton(GamepadButton button, bool value = true)
        {
            // For LeftTrigger and RightTrigger this stub sets the analog trigger field to 1 or 0,
            // whereas the Input System's WithButton only sets a bit in buttons, which these two
            // values do not fit.
            if (button == GamepadButton.LeftTrigger)
                leftTrigger = value ? 1f : 0f;
            else if (button == GamepadButton.RightTrigger)
                rightTrigger = value ? 1f : 0f;
            else if (value)
                buttons |= 1u << (int)button;
            else
                buttons &= ~(1u << (int)button);
            return this;
        }
    }

    /// <summary>One bit per Key: a key is down while its bit is set.</summary>
    public struct KeyboardState : IInputStateTypeInfo
    {
        private ulong m_Keys0;
        private ulong m_Keys1;

        public KeyboardState(params Key[] pressedKeys)
        {
            m_Keys0 = 0;
            m_Keys1 = 0;
            if (pressedKeys != null)
                foreach (var key in pressedKeys)
                    Set(key, true);
        }

        public FourCC format => new FourCC('K', 'E', 'Y', 'S');

        public bool Get(Key key)
        {
            var bit = (int)key;
            return bit < 64 ? (m_Keys0 & (1ul << bit)) != 0 : (m_Keys1 & (1ul << (bit - 64))) != 0;
        }

        private void Set(Key key, bool state)
        {
            var bit = (int)key;
            if (key == Key.None)
                return;
            if (bit < 64)
                m_Keys0 = state ? m_Keys0 | (1ul << bit) : m_Keys0 & ~(1ul << bit);
            else
                m_Keys1 = state ? m_Keys1 | (1ul << (bit - 64)) : m_Keys1 & ~(1ul << (bit - 64));
        }
    }

    /// <summary>One finger's report; it goes to the touchscreen slot holding the same touchId.</summary>
    public struct TouchState : IInputStateTypeInfo
    {
        public int touchId;
        public Vector2 position;
        public Vector2 delta;
        public TouchPhase phase;

        public FourCC format => new FourCC('T', 'O', 'U', 'C');

        internal bool isInProgress => phase == TouchPhase.Began || phase == TouchPhase.Moved || phase == TouchPhase.Stationary;
    }
}
