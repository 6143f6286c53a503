// Stand-in for the Unity Input System package (UnityEngine.InputSystem): Gamepad and Joystick.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// A standard gamepad whose state format is GamepadState. Gamepad.current is the one added or
    /// used last; Gamepad.all lists the added ones in the order they were added.
    /// </summary>
    public class Gamepad : InputDevice
    {
        private static readonly List<Gamepad> s_All = new List<Gamepad>();

        public static Gamepad current { get; private set; }
        public static ReadOnlyArray<Gamepad> all => s_All.ToArray();

        public Gamepad()
        {
            dpad = Add(new DpadControl(), "dpad", "D-Pad");
            buttonSouth = Add(new ButtonControl(), "buttonSouth", "Button South", "A", "a", "cross");
            buttonWest = Add(new ButtonControl(), "buttonWest", "Button West", "X", "x", "square");
            buttonNorth = Add(new ButtonControl(), "buttonNorth", "Button North", "Y", "y", "triangle");
            buttonEast = Add(new ButtonControl(), "buttonEast", "Button East", "B", "b", "circle");
            leftStickButton = Add(new ButtonControl(), "leftStickPress", "Left Stick Press", "LS");
            rightStickButton = Add(new ButtonControl(), "rightStickPress", "Right Stick Press", "RS");
            leftShoulder = Add(new ButtonControl(), "leftShoulder", "Left Shoulder", "LB");
            rightShoulder = Add(new ButtonControl(), "rightShoulder", "Right Shoulder", "RB");
            startButton = Add(new ButtonControl(), "start", "Start");
            selectButton = Add(new ButtonControl(), "select", "Select");
            leftStick = Add(new StickControl(), "leftStick", "Left Stick", "LS");
            rightStick = Add(new StickControl(), "rightStick", "Right Stick", "RS");
            leftTrigger = Add(new ButtonControl(), "leftTrigger", "Left Trigger", "LT");
            rightTrigger = Add(new ButtonControl(), "rightTrigger", "Right Trigger", "RT");
        }

        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl buttonWest { get; }
        public ButtonControl buttonNorth { get; }
        public ButtonControl leftStickButton { get; }
        public ButtonControl rightStickButton { get; }
        public ButtonControl leftShoulder { get; }
        public ButtonControl rightShoulder { get; }
        public ButtonControl startButton { get; }
        public ButtonControl selectButton { get; }
        public ButtonControl leftTrigger { get; }
        public ButtonControl rightTrigger { get; }
        public DpadControl dpad { get; }
        public StickControl leftStick { get; }
        public StickControl rightStick { get; }

        public ButtonControl this[GamepadButton button]
        {
            get
            {
                switch (button)
                {
                    case GamepadButton.DpadUp: return dpad.up;
                    case GamepadButton.DpadDown: return dpad.down;
                    case GamepadButton.DpadLeft: return dpad.left;
                    case GamepadButton.DpadRight: return dpad.right;
                    case GamepadButton.North: return buttonNorth;
                    case GamepadButton.East: return buttonEast;
                    case GamepadButton.South: return buttonSouth;
                    case GamepadButton.West: return buttonWest;
                    case GamepadButton.LeftStick: return leftStickButton;
                    case GamepadButton.RightStick: return rightStickButton;
                    case GamepadButton.LeftShoulder: return leftShoulder;
                    case GamepadButton.RightShoulder: return rightShoulder;
                    case GamepadButton.Start: return startButton;
                    case GamepadButton.Select: return selectButton;
                    case GamepadButton.LeftTrigger: return leftTrigger;
                    case GamepadButton.RightTrigger: return rightTrigger;
                    default: throw new ArgumentOutOfRangeException(nameof(button));
                }
            }
        }

        /// <summary>No motors here: the speeds are only kept. Test devices override this to count commands.</summary>
        public virtual void SetMotorSpeeds(float lowFrequency, float highFrequency)
        {
            // The Input System's SetMotorSpeeds sends a rumble command to the device, whereas this
            // stub never reaches any hardware.
            m_LowFrequencyMotorSpeed = lowFrequency;
            m_HighFrequencyMotorSpeed = highFrequency;
        }

        internal float m_LowFrequencyMotorSpeed;
        internal float m_HighFrequencyMotorSpeed;

        public override void MakeCurrent() => current = this;

        internal override void OnAdded()
        {
            if (!s_All.Contains(this))
                s_All.Add(this);
        }

        internal override void OnRemoved()
        {
            s_All.Remove(this);
            if (current == this)
                current = null;
        }

        internal override bool WriteState(object state, float[] target)
        {
            if (!(state is GamepadState pad))
                return false;
            for (var bit = GamepadButton.DpadUp; bit <= GamepadButton.Select; bit++)
                target[this[bit].m_Slot] = (pad.buttons & (1u << (int)bit)) != 0 ? 1f : 0f;
            target[leftStick.x.m_Slot] = pad.leftStick.x;
            target[leftStick.y.m_Slot] = pad.leftStick.y;
            target[rightStick.x.m_Slot] = pad.rightStick.x;
            target[rightStick.y.m_Slot] = pad.rightStick.y;
            target[leftTrigger.m_Slot] = pad.leftTrigger;
            target[rightTrigger.m_Slot] = pad.rightTrigger;
            return true;
        }
    }

    /// <summary>A generic joystick. None is ever added here, but the list is kept like the others.</summary>
    public class Joystick : InputDevice
    {
        private static readonly List<Joystick> s_All = new List<Joystick>();

        public static ReadOnlyArray<Joystick> all => s_All.ToArray();

        internal override void OnAdded()
        {
            if (!s_All.Contains(this))
                s_All.Add(this);
        }

        internal override void OnRemoved()
        {
            s_All.Remove(this);
        }
    }
}
