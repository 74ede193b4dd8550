// Stand-in for Unity's legacy Input (not Unity): keys, mouse and axes fed by the host, read per frame.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public struct Touch
    {
        public int fingerId { get; set; }

        public Vector2 position { get; set; }
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        private static HashSet<KeyCode> frameHeld = new HashSet<KeyCode>();
        private static HashSet<KeyCode> previousHeld = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> taps = new HashSet<KeyCode>();
        private static Vector2 hostMouse;
        private static Vector2 frameMouse;
        private static Vector2 mouseDelta;
        private static float hostScroll;

        public static Vector3 mousePosition => frameMouse;

        public static Vector2 mouseScrollDelta { get; private set; }

        public static string inputString { get; private set; } = string.Empty;

        /// <summary>
        /// Always empty here, whereas Unity returns the text an input method editor is still
        /// composing.
        /// </summary>
        public static string compositionString => string.Empty;

        public static bool anyKey => frameHeld.Count > 0;

        public static bool anyKeyDown
        {
            get
            {
                foreach (KeyCode k in frameHeld)
                {
                    if (!previousHeld.Contains(k))
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        public static bool mousePresent => true;

        public static bool touchSupported => false;

        public static int touchCount => 0;

        public static Touch GetTouch(int index)
        {
            throw new ArgumentException("Index out of bounds.");
        }

        public static string[] GetJoystickNames()
        {
            return new string[0];
        }

        public static bool GetKey(KeyCode key) => frameHeld.Contains(key);

        public static bool GetKeyDown(KeyCode key) => frameHeld.Contains(key) && !previousHeld.Contains(key);

        public static bool GetKeyUp(KeyCode key) => !frameHeld.Contains(key) && previousHeld.Contains(key);

        public static bool GetKey(string name) => GetKey(KeyFromName(name));

        public static bool GetKeyDown(string name) => GetKeyDown(KeyFromName(name));

        public static bool GetKeyUp(string name) => GetKeyUp(KeyFromName(name));

        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);

        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);

        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);

        /// <summary>
        /// Only these five axes exist here. Names that Unity's default Input Manager defines, such
        /// as "Fire1", "Jump" or "Submit", throw here. Unity reads axes from the project's input
        /// settings instead.
        /// </summary>
        public static float GetAxisRaw(string axisName)
        {
            switch (axisName)
            {
                case "Horizontal":
                    return Pair(KeyCode.RightArrow, KeyCode.D) - Pair(KeyCode.LeftArrow, KeyCode.A);
                case "Vertical":
                    return Pair(KeyCode.UpArrow, KeyCode.W) - Pair(KeyCode.DownArrow, KeyCode.S);
                case "Mouse X":
                    return mouseDelta.x * 0.1f;
                case "Mouse Y":
                    return mouseDelta.y * 0.1f;
                case "Mouse ScrollWheel":
                    return mouseScrollDelta.y * 0.1f;
                default:
                    throw new ArgumentException("Input Axis " + axisName + " is not setup.");
            }
        }

        /// <summary>
        /// Returns the raw value with no smoothing. In Unity, keyboard axes ease toward their
        /// target through the axis's sensitivity and gravity.
        /// </summary>
        public static float GetAxis(string axisName) => GetAxisRaw(axisName);

        private static float Pair(KeyCode a, KeyCode b) => GetKey(a) || GetKey(b) ? 1f : 0f;

        private static KeyCode KeyFromName(string name)
        {
            string n = (name ?? string.Empty).Trim().ToLowerInvariant();
            if (n.Length == 1 && n[0] >= '0' && n[0] <= '9')
            {
                return KeyCode.Alpha0 + (n[0] - '0');
            }

            if (n.Length == 3 && n[0] == '[' && n[2] == ']' && char.IsDigit(n[1]))
            {
                return KeyCode.Keypad0 + (n[1] - '0');
            }

            switch (n)
            {
                case "up": return KeyCode.UpArrow;
                case "down": return KeyCode.DownArrow;
                case "left": return KeyCode.LeftArrow;
                case "right": return KeyCode.RightArrow;
                case "enter": return KeyCode.KeypadEnter;
                case "left ctrl": return KeyCode.LeftControl;
                case "right ctrl": return KeyCode.RightControl;
                case "left cmd": return KeyCode.LeftCommand;
                case "right cmd": return KeyCode.RightCommand;
            }

            if (n.StartsWith("mouse ", StringComparison.Ordinal) && int.TryParse(n.Substring(6), out int button))
            {
                return KeyCode.Mouse0 + button;
            }

            if (Enum.TryParse(n.Replace(" ", string.Empty), true, out KeyCode key))
            {
                return key;
            }

            throw new ArgumentException("Input Key named: " + name + " is unknown");
        }

        internal static void Press(KeyCode key) => held.Add(key);

        internal static void Release(KeyCode key) => held.Remove(key);

        internal static void Tap(KeyCode key)
        {
            held.Add(key);
            taps.Add(key);
        }

        internal static void SetMouse(Vector2 position) => hostMouse = position;

        internal static void SetScroll(float notches) => hostScroll = notches;

        internal static void BeginFrame()
        {
            previousHeld = frameHeld;
            frameHeld = new HashSet<KeyCode>(held);
            mouseDelta = hostMouse - frameMouse;
            frameMouse = hostMouse;
            mouseScrollDelta = new Vector2(0f, hostScroll);
            hostScroll = 0f;
            bool shift = frameHeld.Contains(KeyCode.LeftShift) || frameHeld.Contains(KeyCode.RightShift);
            StringBuilder typed = new StringBuilder();
            foreach (KeyCode k in frameHeld)
            {
                if (previousHeld.Contains(k))
                {
                    continue;
                }

                int v = (int)k;
                if (v >= 32 && v <= 126)
                {
                    char c = (char)v;
                    // Shift only upper-cases letters, so a shifted digit or symbol key keeps its
                    // plain character. In Unity, inputString holds the characters the keyboard
                    // layout actually typed. Characters also come in hash-set order, not in press
                    // order.
                    typed.Append(shift ? char.ToUpperInvariant(c) : c);
                }
                else if (k >= KeyCode.Keypad0 && k <= KeyCode.Keypad9)
                {
                    typed.Append((char)('0' + (k - KeyCode.Keypad0)));
                }
                else if (k == KeyCode.Backspace)
                {
                    typed.Append('\b');
                }
                else if (k == KeyCode.Return || k == KeyCode.KeypadEnter)
                {
                    typed.Append('\n');
                }
            }

            inputString = typed.ToString();
        }

        internal static void EndFrame()
        {
            foreach (KeyCode k in taps)
            {
                held.Remove(k);
            }

            taps.Clear();
        }

        internal static void Reset()
        {
            held.Clear();
            taps.Clear();
            frameHeld = new HashSet<KeyCode>();
            previousHeld = new HashSet<KeyCode>();
            hostMouse = frameMouse = mouseDelta = Vector2.zero;
            hostScroll = 0f;
            mouseScrollDelta = Vector2.zero;
            inputString = string.Empty;
        }
    }
}
