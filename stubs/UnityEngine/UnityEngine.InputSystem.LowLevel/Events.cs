// Stand-in for the Unity Input System package (UnityEngine.InputSystem.LowLevel): input events (InputEventPtr, StateEvent).
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem.LowLevel
{
    public interface IInputEventTypeInfo
    {
        FourCC typeStatic { get; }
    }

    public struct StateEvent : IInputEventTypeInfo
    {
        public const int Type = ('S' << 24) | ('T' << 16) | ('A' << 8) | 'T';

        public FourCC typeStatic => Type;
    }

    /// <summary>A queued event: a device, the state struct it reports and the time it was queued for.</summary>
    internal sealed class InputEventData
    {
        internal InputDevice device;
        internal object state;
        internal double time;
        internal bool handled;
        internal FourCC type = StateEvent.Type;
    }

    public struct InputEventPtr
    {
        private readonly InputEventData m_Event;

        internal InputEventPtr(InputEventData data)
        {
            m_Event = data;
        }

        public bool valid => m_Event != null;
        public FourCC type => m_Event?.type ?? default(FourCC);
        public int deviceId => m_Event?.device.deviceId ?? 0;
        public double time => m_Event?.time ?? 0.0;

        public bool handled
        {
            get => m_Event != null && m_Event.handled;
            set
            {
                if (m_Event != null)
                    m_Event.handled = value;
            }
        }

        public bool IsA<TOtherEvent>() where TOtherEvent : struct, IInputEventTypeInfo
            => m_Event != null && m_Event.type == default(TOtherEvent).typeStatic;

        /// <summary>The device's state as it is with this event's state written over it.</summary>
        internal float[] StateAfterEvent(InputDevice device)
        {
            var copy = (float[])device.m_State.Clone();
            if (m_Event != null && m_Event.device == device)
                device.WriteState(m_Event.state, copy);
            return copy;
        }
    }
}
