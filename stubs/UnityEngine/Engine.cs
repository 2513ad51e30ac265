// Stand-in for part of UnityEngine (the player loop, Time, Screen, Cursor, Input), written for this project.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    // The host's side of the player loop: no Unity type, the host calls it to run frames.
    public static class Engine
    {
        public static void Frame(float dt = 0.02f)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Time.frameCount++;
            Input.BeginFrame();
            // Objects created during this frame wait for the next one.
            var live = Object.s_live.Values.OfType<MonoBehaviour>().ToList();
            foreach (var b in live)
                if (Running(b) && !b.m_started) { b.m_started = true; Lifecycle.Call(b, "Start"); }
            foreach (var b in live) if (Running(b) && b.m_started) Lifecycle.Call(b, "Update");
            foreach (var b in live) if (Running(b) && b.m_started) Lifecycle.Call(b, "LateUpdate");
            GUI.BeginPass();
            foreach (var b in live)
                if (Running(b) && Lifecycle.Has(b, "OnGUI")) { GUI.ResetState(); Lifecycle.Call(b, "OnGUI"); }
            GUI.EndPass();
            Input.EndFrame();
            Object.RunPendingDestroys(Time.time);
        }

        static bool Running(MonoBehaviour b) => b && b.m_awoken && b.enabled && b.gameObject.activeInHierarchy;

        public static void Run(float seconds, float dt = 0.02f)
        {
            int frames = (int)System.Math.Ceiling(seconds / dt - 1e-4);
            for (int i = 0; i < frames; i++) Frame(dt);
        }

        public static void Reset()
        {
            Object.ResetAll();
            Time.time = Time.deltaTime = 0f;
            Time.frameCount = 0;
            Screen.width = 1920;
            Screen.height = 1080;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            Input.Clear();
            GUI.Clear();
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    // Settable so a host can try other screen sizes.
    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Input
    {
        static HashSet<KeyCode> s_pressed = new HashSet<KeyCode>(), s_down = new HashSet<KeyCode>(), s_up = new HashSet<KeyCode>();

        // Host side: these keys go down for the next frame only (and come up the frame after).
        public static void Press(params KeyCode[] keys) => s_pressed.UnionWith(keys);

        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        public static bool GetKey(KeyCode key) => s_down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => s_up.Contains(key);

        internal static void BeginFrame()
        {
            s_down = s_pressed;
            s_pressed = new HashSet<KeyCode>();
        }
        internal static void EndFrame()
        {
            s_up = s_down;
            s_down = new HashSet<KeyCode>();
        }
        internal static void Clear() { s_pressed.Clear(); s_down.Clear(); s_up.Clear(); }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2,
    }
}
