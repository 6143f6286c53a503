// Stand-in for the Unity Input System package (UnityEngine.InputSystem): Pointer, Mouse, Touchscreen and TouchPhase.
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public enum TouchPhase
    {
        None,
        Began,
        Moved,
        Ended,
        Canceled,
        Stationary
    }

    public class Pointer : InputDevice
    {
        public Pointer()
        {
            position = Add(new Vector2Control(), "position", "Position");
            delta = Add(new Vector2Control(), "delta", "Delta");
            press = Add(new ButtonControl(), "press", "Press");
        }

        public Vector2Control position { get; }
        public Vector2Control delta { get; }
        public ButtonControl press { get; }
    }

    /// <summary>A mouse: leftButton shares the pointer's press state. No state format is queued for it here, so it stays at rest.</summary>
    public class Mouse : Pointer
    {
        public static Mouse current { get; private set; }

        public Mouse()
        {
            // Unity's Mouse also has backButton, forwardButton and clickCount; this one has only
            // scroll and the three main buttons.
            scroll = Add(new Vector2Control(), "scroll", "Scroll");
            leftButton = Add(new ButtonControl { m_Source = s => press.ReadFrom(s) }, "leftButton", "Left Button", "LMB");
            rightButton = Add(new ButtonControl(), "rightButton", "Right Button", "RMB");
            middleButton = Add(new ButtonControl(), "middleButton", "Middle Button", "MMB");
        }

        public Vector2Control scroll { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }

        public override void MakeCurrent() => current = this;

        internal override void OnRemoved()
        {
            if (current == this)
                current = null;
        }
    }

    /// <summary>
    /// Ten touch slots. A queued TouchState goes to the slot already holding its touchId, or else
    /// to the first free slot; Ended and Canceled free the slot again. The pointer controls follow
    /// the first slot.
    /// </summary>
    public class Touchscreen : Pointer
    {
        private const int TouchCount = 10;
        private readonly TouchControl[] m_Touches = new TouchControl[TouchCount];

        public static Touchscreen current { get; private set; }

        public Touchscreen()
        {
            for (var i = 0; i < TouchCount; i++)
                m_Touches[i] = Add(new TouchControl(), "touch" + i, "Touch #" + i);
        }

        public ReadOnlyArray<TouchControl> touches => m_Touches;

        public override void MakeCurrent() => current = this;

        internal override void OnRemoved()
        {
            if (current == this)
                current = null;
        }

        internal override bool WriteState(object state, float[] target)
        {
            if (!(state is TouchState touch))
                return false;
            TouchControl slot = null;
            foreach (var candidate in m_Touches)
                if (candidate.TouchIdIn(target) == touch.touchId && IsActive(candidate.PhaseIn(target)))
                {
                    slot = candidate;
                    break;
                }
            if (slot == null)
                foreach (var candidate in m_Touches)
                    if (!IsActive(candidate.PhaseIn(target)))
                    {
                        slot = candidate;
                        break;
                    }
            if (slot == null)
                return true;
            slot.Write(target, touch);
            // The pointer controls copy touch slot 0 here, whatever its state. Unity's Touchscreen
            // has a primaryTouch control, and its position, delta and press follow that touch,
            // which can sit in any slot.
            var first = m_Touches[0];
            target[position.x.m_Slot] = first.position.x.ReadFrom(target);
            target[position.y.m_Slot] = first.position.y.ReadFrom(target);
            target[delta.x.m_Slot] = first.delta.x.ReadFrom(target);
            target[delta.y.m_Slot] = first.delta.y.ReadFrom(target);
            target[press.m_Slot] = first.press.ReadFrom(target);
            return true;
        }

        private static bool IsActive(TouchPhase phase) => phase == TouchPhase.Began || phase == TouchPhase.Moved || phase == TouchPhase.Stationary;
    }
}
