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
            Input.BeginFrame();
            // Objects created during this frame wait for the next one.
            var live = Object.s_live.Values.OfType<MonoBehaviour>().ToList();
            foreach (var b in live)
                if (Running(b) && !b.m_started) { b.m_started = true; Lifecycle.Call(b, "Start"); }
            foreach (var b in live) if (Running(b) && b.m_started) Lifecycle.Call(b, "Update");
            GUI.BeginPass();
            foreach (var b in live)
                if (Running(b) && Lifecycle.Has(b, "OnGUI")) { GUI.ResetState(); Lifecycle.Call(b, "OnGUI"); }
            GUI.EndPass();
            Input.EndFrame();
            Object.RunPendingDestroys(Time.time);
        }

        static bool Running(MonoBehaviour b) => b && b.m_awoken && b.gameObject.activeInHierarchy;

        public static void Run(float seconds, float dt = 0.02f)
        {
            int frames = (int)System.Math.Ceiling(seconds / dt - 1e-4);
            for (int i = 0; i < frames; i++) Frame(dt);
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class Screen
    {
        public static int width { get; } = 1920;
        public static int height { get; } = 1080;
    }

    public enum CursorLockMode { None, Locked }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Input
    {
        static HashSet<KeyCode> s_pressed = new HashSet<KeyCode>(), s_down = new HashSet<KeyCode>();

        // Host side: these keys are down during the next frame only.
        public static void Press(params KeyCode[] keys) => s_pressed.UnionWith(keys);

        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        public static bool GetKey(KeyCode key) => s_down.Contains(key);

        internal static void BeginFrame()
        {
            s_down = s_pressed;
            s_pressed = new HashSet<KeyCode>();
        }
        internal static void EndFrame()
        {
            s_down = new HashSet<KeyCode>();
        }
    }

    public enum KeyCode
    {
        None = 0,
        E = 101, G = 103,
        F9 = 290,
        RightShift = 303, LeftShift,
    }
}
