// Stands in for the Unity engine's frame clock, keyboard/mouse input, screen, application info, debug log,
// cursor and PlayerPrefs (kept in memory).
// Host hooks (the host program drives these each frame):
//   Time.Advance(dt)              start a frame: frameCount += 1, unscaled time and the clock += dt.
//   Input.PressKey(key)           key down for one frame (GetKey true until Input.EndFrame()).
//   Input.SetKey(key, down)       hold or release a key.
//   Input.SetMouse(x, y)          pointer position in screen pixels (origin bottom left).
//   Input.SetMouseButton(i, down) hold or release mouse button i (GetMouseButtonDown true in that frame).
//   Input.EndFrame()              after the frame: clears the one-frame states and releases PressKey keys.
//   Screen.width/height are settable (default 1920 x 1080).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        public static int frameCount { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static double realtimeSinceStartupAsDouble { get; private set; }

        public static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            realtimeSinceStartupAsDouble += dt;
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2,
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> s_Held = new(), s_Pressed = new();
        private static readonly bool[] s_Mouse = new bool[3], s_MouseDown = new bool[3];

        public static Vector3 mousePosition { get; private set; }

        public static bool GetKey(KeyCode key) => s_Held.Contains(key);
        public static bool GetMouseButton(int button) => s_Mouse[button];
        public static bool GetMouseButtonDown(int button) => s_MouseDown[button];

        public static void SetKey(KeyCode key, bool down)
        {
            if (down) s_Held.Add(key); else s_Held.Remove(key);
        }

        public static void PressKey(KeyCode key)
        {
            SetKey(key, true);
            s_Pressed.Add(key);
        }

        public static void SetMouse(float x, float y) => mousePosition = new Vector3(x, y, 0);

        public static void SetMouseButton(int button, bool down)
        {
            if (down && !s_Mouse[button]) s_MouseDown[button] = true;
            s_Mouse[button] = down;
        }

        public static void EndFrame()
        {
            Array.Clear(s_MouseDown);
            foreach (KeyCode key in s_Pressed) s_Held.Remove(key);
            s_Pressed.Clear();
        }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Application
    {
        public static string productName => "VRising";
        public static string version => "1.1.11.0";
    }

    public static class Debug
    {
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class PlayerPrefs
    {
        private static readonly Dictionary<string, object> s_Values = new();

        public static int GetInt(string key, int defaultValue) => s_Values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;
        public static void SetInt(string key, int value) => s_Values[key] = value;
    }
}
