// Stand-in for the Unity Input System package (UnityEngine.InputSystem.EnhancedTouch): the touch-tracking API, read from the added touchscreens.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem.EnhancedTouch
{
    public static class EnhancedTouchSupport
    {
        public static bool enabled { get; private set; }

        public static void Enable() => enabled = true;
        public static void Disable() => enabled = false;
    }

    /// <summary>A finger in progress on a touchscreen, taken from its touch slot.</summary>
    public struct Touch
    {
        private readonly TouchControl m_Control;

        private Touch(TouchControl control)
        {
            m_Control = control;
        }

        /// <summary>The touches in progress on the added touchscreens (empty unless EnhancedTouchSupport is enabled).</summary>
        public static ReadOnlyArray<Touch> activeTouches
        {
            get
            {
                var result = new List<Touch>();
                if (!EnhancedTouchSupport.enabled)
                    return result.ToArray();
                foreach (var device in InputSystem.devices)
                    if (device is Touchscreen screen)
                        foreach (var control in screen.touches)
                            if (control.ReadValue().isInProgress)
                                result.Add(new Touch(control));
                return result.ToArray();
            }
        }

        public int touchId => m_Control?.ReadValue().touchId ?? 0;
        public TouchPhase phase => m_Control?.ReadValue().phase ?? TouchPhase.None;
        public Vector2 screenPosition => m_Control?.position.ReadValue() ?? default(Vector2);
    }
}
