// Stands in for the Unity engine's frame clock, keyboard/mouse input, screen, application info, debug log,
// cursor and PlayerPrefs (kept in memory).
// Host hooks (the host program drives these each frame):
//   Time.Advance(dt)              start a frame: frameCount += 1, unscaled time and the clock += dt.
//   Input.PressKey(key)           key down for one frame (GetKey true until Input.EndFrame()).
//   Input.SetMouse(x, y)          pointer position in screen pixels (origin bottom left).
//   Input.SetMouseButton(i, down) hold or release mouse button i (GetMouseButtonDown true in that frame).
//   Input.EndFrame()              after the frame: clears the one-frame states and releases PressKey keys.
// The screen is 1920 x 1080.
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

    public enum KeyCode { Escape = 27, F5 = 286, F6, F7, F8, F9 }

    public static class Input
    {
        private static readonly HashSet<KeyCode> s_Pressed = new();
        private static readonly bool[] s_Mouse = new bool[3], s_MouseDown = new bool[3];

        public static Vector3 mousePosition { get; private set; }

        public static bool GetKey(KeyCode key) => s_Pressed.Contains(key);
        public static bool GetMouseButton(int button) => s_Mouse[button];
        public static bool GetMouseButtonDown(int button) => s_MouseDown[button];

        public static void PressKey(KeyCode key) => s_Pressed.Add(key);

        public static void SetMouse(float x, float y) => mousePosition = new Vector3(x, y, 0);

        public static void SetMouseButton(int button, bool down)
        {
            if (down && !s_Mouse[button]) s_MouseDown[button] = true;
            s_Mouse[button] = down;
        }

        public static void EndFrame()
        {
            Array.Clear(s_MouseDown);
            s_Pressed.Clear();
        }
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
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

    public enum CursorLockMode { None }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class PlayerPrefs
    {
        private static readonly Dictionary<string, int> s_Values = new();

        public static int GetInt(string key, int defaultValue) => s_Values.TryGetValue(key, out int v) ? v : defaultValue;
        public static void SetInt(string key, int value) => s_Values[key] = value;
    }
}
