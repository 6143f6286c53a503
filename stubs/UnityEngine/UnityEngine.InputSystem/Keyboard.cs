// Stand-in for the Unity Input System package (UnityEngine.InputSystem): Keyboard and the Key enum.
using System;
using System.Text;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None,
        Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash,
        LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta,
        ContextMenu, Escape, LeftArrow, RightArrow, UpArrow, DownArrow,
        Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        /// <summary>
        /// Unity's Key enum goes on past F12 with OEM1 to OEM5 and has aliases such as LeftWindows
        /// and LeftCommand; this one ends at F12, so KeyCount and every loop over Space..F12 stop
        /// there.
        /// </summary>
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    /// <summary>
    /// One KeyControl per Key, named as in binding paths ("space", "leftShift", "a", "1"), plus
    /// anyKey. Its state format is KeyboardState.
    /// </summary>
    public class Keyboard : InputDevice
    {
        internal const int KeyCount = (int)Key.F12 + 1;
        private readonly KeyControl[] m_Keys = new KeyControl[KeyCount];

        public static Keyboard current { get; private set; }

        public Keyboard()
        {
            anyKey = Add(new AnyKeyControl { m_Source = AnyKeyValue }, "anyKey", "Any Key");
            for (var key = Key.Space; key <= Key.F12; key++)
                m_Keys[(int)key] = Add(new KeyControl { keyCode = key }, ControlName(key), DisplayName(key));
        }

        public AnyKeyControl anyKey { get; }
        public ReadOnlyArray<KeyControl> allKeys => new ReadOnlyArray<KeyControl>(m_Keys, 1, KeyCount - 1);

        public KeyControl this[Key key]
        {
            get
            {
                if (key <= Key.None || (int)key >= KeyCount)
                    throw new ArgumentOutOfRangeException(nameof(key));
                return m_Keys[(int)key];
            }
        }

        /// <summary>
        /// Unity's Keyboard has a named property for every key, such as aKey or tabKey, but only
        /// the keys below have one here; reach any other key through the indexer, for example
        /// keyboard[Key.Tab].
        /// </summary>
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl cKey => this[Key.C];
        public KeyControl fKey => this[Key.F];
        public KeyControl hKey => this[Key.H];
        public KeyControl pKey => this[Key.P];
        public KeyControl vKey => this[Key.V];
        public KeyControl digit1Key => this[Key.Digit1];
        public KeyControl digit2Key => this[Key.Digit2];
        public KeyControl digit3Key => this[Key.Digit3];
        public KeyControl f8Key => this[Key.F8];

        public override void MakeCurrent() => current = this;

        internal override void OnRemoved()
        {
            if (current == this)
                current = null;
        }

        internal override bool WriteState(object state, float[] target)
        {
            if (!(state is KeyboardState keys))
                return false;
            for (var key = Key.Space; key <= Key.F12; key++)
                target[m_Keys[(int)key].m_Slot] = keys.Get(key) ? 1f : 0f;
            return true;
        }

        private float AnyKeyValue(float[] state)
        {
            var value = 0f;
            for (var i = 1; i < KeyCount; i++)
                value = Math.Max(value, state[m_Keys[i].m_Slot]);
            return value;
        }

        /// <summary>"a" for A, "1" for Digit1, "leftShift" for LeftShift.</summary>
        internal static string ControlName(Key key)
        {
            var text = key.ToString();
            if (key >= Key.A && key <= Key.Z)
                return text.ToLowerInvariant();
            if (key >= Key.Digit1 && key <= Key.Digit0)
                return text.Substring("Digit".Length);
            return char.ToLowerInvariant(text[0]) + text.Substring(1);
        }

        /// <summary>"A", "1", "Left Shift", "Up Arrow", "F8".</summary>
        internal static string DisplayName(Key key)
        {
            var text = key.ToString();
            if (key >= Key.Digit1 && key <= Key.Digit0)
                return text.Substring("Digit".Length);
            var result = new StringBuilder();
            for (var i = 0; i < text.Length; i++)
            {
                if (i > 0 && char.IsUpper(text[i]))
                    result.Append(' ');
                result.Append(text[i]);
            }
            return result.ToString();
        }
    }
}
