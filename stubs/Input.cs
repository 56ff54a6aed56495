// Stand-in for the Unity engine: keyboard, pad and mouse input, set by the host (typed commands or tests).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        Mouse0 = 323, Mouse1 = 324,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4,
        JoystickButton5, JoystickButton6, JoystickButton7, JoystickButton8, JoystickButton9,
        JoystickButton10, JoystickButton11, JoystickButton12, JoystickButton13, JoystickButton14,
        JoystickButton15, JoystickButton16, JoystickButton17, JoystickButton18, JoystickButton19,
        Joystick1Button0 = 350, Joystick1Button1, Joystick1Button2, Joystick1Button3, Joystick1Button4,
        Joystick1Button5, Joystick1Button6, Joystick1Button7, Joystick1Button8, Joystick1Button9,
        Joystick1Button10, Joystick1Button11, Joystick1Button12, Joystick1Button13, Joystick1Button14,
        Joystick1Button15, Joystick1Button16, Joystick1Button17, Joystick1Button18, Joystick1Button19,
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        private static HashSet<KeyCode> down = new HashSet<KeyCode>();
        private static readonly Dictionary<string, float> axes = new Dictionary<string, float>();
        private static int mouseClicked = -1, mouseDown = -1;

        // --- Host side ---
        /// <summary>Holds the key from the next frame on; GetKeyDown is true on that frame only.</summary>
        public static void Press(KeyCode key) { foreach (KeyCode k in Aliases(key)) { held.Add(k); pressed.Add(k); } }
        public static void Release(KeyCode key) { foreach (KeyCode k in Aliases(key)) held.Remove(k); }
        /// <summary>A stick or mouse axis value, kept until set again.</summary>
        public static void SetAxis(string axis, float value) => axes[axis] = value;
        public static void ClickMouse(int button) => mouseClicked = button;

        internal static void Clear() { held.Clear(); pressed.Clear(); down.Clear(); axes.Clear(); mouseClicked = mouseDown = -1; }

        internal static void BeginFrame()
        {
            down = new HashSet<KeyCode>(pressed);
            pressed.Clear();
            mouseDown = mouseClicked;
            mouseClicked = -1;
        }

        internal static void EndFrame() { down.Clear(); mouseDown = -1; }

        /// <summary>A pad button counts for both JoystickButtonN and Joystick1ButtonN.</summary>
        private static IEnumerable<KeyCode> Aliases(KeyCode key)
        {
            yield return key;
            if (key >= KeyCode.JoystickButton0 && key <= KeyCode.JoystickButton19) yield return key + 20;
            if (key >= KeyCode.Joystick1Button0 && key <= KeyCode.Joystick1Button19) yield return key - 20;
        }

        // --- Game side ---
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool anyKeyDown => down.Count > 0 || mouseDown >= 0;
        public static bool GetMouseButtonDown(int button) => mouseDown == button;
        public static string[] GetJoystickNames() => new string[0];

        public static bool GetButtonDown(string buttonName)
            => buttonName == "Submit" && (GetKeyDown(KeyCode.Return) || GetKeyDown(KeyCode.JoystickButton0));

        public static float GetAxisRaw(string axisName)
        {
            axes.TryGetValue(axisName, out float value);
            if (axisName == "Horizontal") value += Keys(KeyCode.D, KeyCode.RightArrow) - Keys(KeyCode.A, KeyCode.LeftArrow);
            else if (axisName == "Vertical") value += Keys(KeyCode.W, KeyCode.UpArrow) - Keys(KeyCode.S, KeyCode.DownArrow);
            else return value;
            return Mathf.Clamp(value, -1f, 1f);
        }

        private static int Keys(KeyCode a, KeyCode b) => GetKey(a) || GetKey(b) ? 1 : 0;
    }
}
