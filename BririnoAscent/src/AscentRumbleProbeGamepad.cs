using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Layouts;
using UnityEngine.InputSystem.LowLevel;

namespace Bririno.Ascent
{
    [InputControlLayout(stateType = typeof(GamepadState))]
    public sealed class AscentRumbleProbeGamepad : Gamepad
    {
        public int Commands { get; private set; }
        public bool IsStopped { get; private set; } = true;

        public override void SetMotorSpeeds(float lowFrequency, float highFrequency)
        {
            Commands++;
            // Stopped means both speeds are exactly zero; any nonzero value, however small, counts
            // as running.
            IsStopped = lowFrequency == 0f && highFrequency == 0f;
        }
    }
}
