// Plain stand-in for Unity's player loop, Time, Input, Screen, Cursor and SystemInfo: not Unity's
// code. UnityEngine.StandIn is not a Unity type: it is the handle the host (the example, the tests)
// drives frames, keys, clicks and sliders with, and reads the drawn menu text back from.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class StandIn
    {
        public const float FixedStep = 0.02f;

        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly List<KeyValuePair<Object, double>> s_destroys = new List<KeyValuePair<Object, double>>();
        private static readonly Dictionary<string, MethodInfo> s_methods = new Dictionary<string, MethodInfo>();
        internal static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        internal static HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        private static HashSet<KeyCode> s_pendingDown = new HashSet<KeyCode>();
        internal static double s_time;
        private static double s_accumulator;

        /// The number of exceptions thrown out of message methods (each is printed).
        public static int Exceptions { get; private set; }

        /// The text the last OnGUI pass drew, rich-text tags stripped, buttons in [brackets].
        public static string ScreenText { get; internal set; } = "";

        public static void Press(KeyCode key)
        {
            if (s_held.Add(key)) s_pendingDown.Add(key);
        }

        public static void Release(KeyCode key) { s_held.Remove(key); }

        /// Clicks the button with this text (or this first line) in the next OnGUI pass.
        public static void Click(string text) { GUI.s_click = text; }

        /// The next slider drawn after a label with this text answers this value.
        public static void Slide(string label, float value) { GUI.s_slideLabel = label; GUI.s_slideValue = value; }

        /// Whether the last OnGUI pass used the pending click or slide (they are dropped after it).
        public static bool LastInputUsed { get; internal set; }

        public static void SetGraphicsDevice(GraphicsDeviceType type) { SystemInfo.graphicsDeviceType = type; }

        public static void SetScreen(int width, int height) { Screen.width = width; Screen.height = height; }

        /// Runs one frame: Start, FixedUpdate and physics in fixed steps, Update, coroutines,
        /// LateUpdate, OnGUI, then delayed destroys.
        public static void Step(float dt)
        {
            s_time += dt;
            s_down = s_pendingDown;
            s_pendingDown = new HashSet<KeyCode>();
            foreach (MonoBehaviour b in Live())
            {
                if (!b.m_started) { b.m_started = true; Send(b, "Start"); }
            }
            s_accumulator += dt;
            Time.deltaTime = Time.fixedDeltaTime;
            while (s_accumulator >= FixedStep - 1e-6)
            {
                s_accumulator -= FixedStep;
                foreach (MonoBehaviour b in Live()) Send(b, "FixedUpdate");
                Physics.Simulate(FixedStep);
            }
            Time.deltaTime = dt;
            foreach (MonoBehaviour b in Live()) Send(b, "Update");
            foreach (MonoBehaviour b in Live())
            {
                foreach (Coroutine co in b.m_coroutines.ToArray())
                {
                    if (s_time >= co.m_resumeAt && b.m_coroutines.Contains(co)) Advance(co, b);
                }
            }
            foreach (MonoBehaviour b in Live()) Send(b, "LateUpdate");
            GUI.BeginPass();
            foreach (MonoBehaviour b in Live()) Send(b, "OnGUI");
            GUI.EndPass();
            for (int i = 0; i < s_destroys.Count; i++)
            {
                if (s_destroys[i].Value > s_time + 1e-6) continue;
                Object o = s_destroys[i].Key;
                s_destroys.RemoveAt(i--);
                o.DestroyNow();
            }
        }

        /// Loads a new, empty scene: destroys every object but those kept with DontDestroyOnLoad
        /// (and assets), and forgets the frames, keys and menu input.
        public static void Reset()
        {
            foreach (Object o in Object.s_all.ToArray())
            {
                if (o is GameObject g && !g.m_destroyed && !g.m_keep && g.transform.m_parent == null) g.DestroyNow();
            }
            s_destroys.Clear();
            s_held.Clear();
            s_down.Clear();
            s_pendingDown.Clear();
            s_time = 0;
            s_accumulator = 0;
            Time.deltaTime = 0f;
            GUI.s_click = GUI.s_slideLabel = null;
            ScreenText = "";
            Exceptions = 0;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        private static List<MonoBehaviour> Live()
        {
            var list = new List<MonoBehaviour>(s_behaviours.Count);
            foreach (MonoBehaviour b in s_behaviours)
            {
                if (b.m_awoken && b.isActiveAndEnabled) list.Add(b);
            }
            return list;
        }

        internal static void Register(Component c)
        {
            if (c is MonoBehaviour b) s_behaviours.Add(b);
            if (c is Collider col) Physics.s_colliders.Add(col);
            if (c is Rigidbody r) Physics.s_bodies.Add(r);
        }

        internal static void Unregister(Component c)
        {
            if (c is MonoBehaviour b) s_behaviours.Remove(b);
            if (c is Collider col) Physics.s_colliders.Remove(col);
            if (c is Rigidbody r) Physics.s_bodies.Remove(r);
        }

        internal static void ScheduleDestroy(Object o, float delay)
        {
            s_destroys.Add(new KeyValuePair<Object, double>(o, s_time + Math.Max(0f, delay)));
        }

        // A message method of this name, found on the type or its bases, private ones too.
        internal static void Send(Component c, string message)
        {
            if (!(c is MonoBehaviour) || c.m_destroyed) return;
            Type type = c.GetType();
            string key = type.FullName + ":" + message;
            if (!s_methods.TryGetValue(key, out MethodInfo m))
            {
                for (Type t = type; m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                s_methods[key] = m;
            }
            if (m == null) return;
            try
            {
                m.Invoke(c, null);
            }
            catch (TargetInvocationException e)
            {
                Exceptions++;
                System.Console.WriteLine("[Exception] " + type.Name + "." + message + ": " + e.InnerException);
            }
        }

        internal static void Advance(Coroutine co, MonoBehaviour owner = null)
        {
            try
            {
                if (!co.m_routine.MoveNext())
                {
                    owner?.m_coroutines.Remove(co);
                    return;
                }
            }
            catch (Exception e)
            {
                Exceptions++;
                owner?.m_coroutines.Remove(co);
                System.Console.WriteLine("[Exception] coroutine: " + e);
                return;
            }
            co.m_resumeAt = s_time + (co.m_routine.Current is WaitForSeconds w ? w.m_seconds : 1e-6);
        }
    }

    public static class Time
    {
        public static float time { get { return (float)StandIn.s_time; } }
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get { return StandIn.FixedStep; } }
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Delete, Insert, Home, End, PageUp, PageDown,
        UpArrow, DownArrow, RightArrow, LeftArrow,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt, BackQuote,
        Mouse0, Mouse1, Mouse2, Mouse3, Mouse4,
    }

    public static class Input
    {
        public static bool GetKey(KeyCode key) { return StandIn.s_held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return StandIn.s_down.Contains(key); }
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Screen
    {
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
    }

    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType { get; internal set; } = GraphicsDeviceType.Vulkan;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null, OpenGLCore, Direct3D11, Vulkan }

    public enum ShadowCastingMode { Off, On }
}
