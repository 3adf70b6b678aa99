// Stand-in for Unity's player loop (host-side Engine: Step/Run/Reset), UnityEngine.Time, the key state
// (host-side Keys) and UnityEngine.KeyCode. Engine messages are called by name through reflection.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        private static readonly string[] s_messages = { "Awake", "Start", "FixedUpdate", "Update", "LateUpdate", "OnDestroy" };
        private static readonly Dictionary<Type, MethodInfo[]> s_cache = new Dictionary<Type, MethodInfo[]>();
        internal static readonly List<GameObject> s_objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        internal static readonly List<Collider> s_colliders = new List<Collider>();
        internal static readonly List<Rigidbody> s_bodies = new List<Rigidbody>();
        // Roots marked DontDestroyOnLoad: Reset (a new scene) spares them.
        internal static readonly List<GameObject> s_kept = new List<GameObject>();

        public static float FrameTime = 0.02f;

        // Exceptions thrown by engine messages: Unity logs them and goes on; so does this loop.
        public static readonly List<Exception> Errors = new List<Exception>();

        internal static void Register(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                s_behaviours.Add(mb);
            }
            else if (c is Collider col)
            {
                s_colliders.Add(col);
            }
            else if (c is Rigidbody body)
            {
                s_bodies.Add(body);
            }
        }

        internal static void Unregister(Component c)
        {
            s_behaviours.Remove(c as MonoBehaviour);
            s_colliders.Remove(c as Collider);
            s_bodies.Remove(c as Rigidbody);
        }

        /// <summary>
        /// A message method that returns IEnumerator is invoked but the returned iterator is
        /// dropped, so its body never runs; Unity would run such a Start as a coroutine.
        /// </summary>
        internal static void Send(MonoBehaviour mb, int message)
        {
            MethodInfo[] methods;
            Type type = mb.GetType();
            if (!s_cache.TryGetValue(type, out methods))
            {
                methods = new MethodInfo[s_messages.Length];
                for (int i = 0; i < methods.Length; i++)
                {
                    for (Type t = type; t != null && methods[i] == null; t = t.BaseType)
                    {
                        methods[i] = t.GetMethod(s_messages[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                            | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    }
                }
                s_cache[type] = methods;
            }
            if (methods[message] == null)
            {
                return;
            }
            try
            {
                methods[message].Invoke(mb, null);
            }
            catch (TargetInvocationException e)
            {
                Errors.Add(e.InnerException);
                Console.WriteLine("[Error  :   Unity] " + s_messages[message] + " of " + type.Name + ": " + e.InnerException);
            }
        }

        private static void SendAll(int message)
        {
            foreach (MonoBehaviour mb in s_behaviours.ToArray())
            {
                if (mb.m_started && mb.isActiveAndEnabled)
                {
                    Send(mb, message);
                }
            }
        }

        // One frame: Start, the fixed steps due (scripts, then physics), Update, LateUpdate, deferred Destroys.
        public static void Step()
        {
            Time.s_deltaTime = FrameTime;
            Time.s_time += FrameTime;
            foreach (MonoBehaviour mb in s_behaviours.ToArray())
            {
                if (mb.m_awoken && !mb.m_started && mb.isActiveAndEnabled)
                {
                    mb.m_started = true;
                    Send(mb, 1);
                }
            }
            // There is no cap on fixed steps per frame; Unity limits the catch-up by
            // Time.maximumDeltaTime, while here a large FrameTime runs every due step.
            while (Time.s_fixedTime + Time.fixedDeltaTime <= Time.s_time + 1e-6)
            {
                Time.s_fixedTime += Time.fixedDeltaTime;
                Time.s_inFixed = true;
                SendAll(2);
                foreach (Rigidbody body in s_bodies.ToArray())
                {
                    if (body.gameObject.activeInHierarchy && !body.m_dead)
                    {
                        body.Step(Time.fixedDeltaTime);
                    }
                }
                Time.s_inFixed = false;
            }
            SendAll(3);
            SendAll(4);
            Object.FlushDestroys();
            Time.s_frameCount++;
            Keys.Snapshot();
        }

        public static void Run(float seconds)
        {
            double end = Time.s_time + seconds - 1e-6;
            while (Time.s_time < end)
            {
                Step();
            }
        }

        public static void Reset()
        {
            foreach (GameObject go in s_objects.ToArray())
            {
                if (go != null && go.transform.parent == null && !s_kept.Contains(go))
                {
                    Object.DestroyImmediate(go);
                }
            }
            Object.FlushDestroys();
            s_objects.Clear();
            s_behaviours.Clear();
            s_colliders.Clear();
            s_bodies.Clear();
            Errors.Clear();
            Physics.ResetLayers();
            Time.s_time = Time.s_fixedTime = 0;
            Time.s_deltaTime = 0f;
            Time.s_frameCount = 0;
            Keys.ReleaseAll();
            Keys.Snapshot();
        }
    }

    public static class Time
    {
        internal static double s_time;
        internal static double s_fixedTime;
        internal static float s_deltaTime;
        internal static int s_frameCount;
        internal static bool s_inFixed;

        // Inside FixedUpdate, time and deltaTime are the fixed step's, as in Unity.
        public static float time { get { return (float)timeAsDouble; } }
        public static double timeAsDouble { get { return s_inFixed ? s_fixedTime : s_time; } }
        public static float deltaTime { get { return s_inFixed ? fixedDeltaTime : s_deltaTime; } }
        /// <summary>
        /// Fixed at 0.02 and read-only here; in Unity fixedDeltaTime can be set.
        /// </summary>
        public static float fixedDeltaTime { get { return 0.02f; } }
        public static double fixedTimeAsDouble { get { return s_fixedTime; } }
        public static int frameCount { get { return s_frameCount; } }
        public static bool inFixedTimeStep { get { return s_inFixed; } }
    }

    public static class Keys
    {
        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_last = new HashSet<KeyCode>();

        public static void Hold(KeyCode k) { s_held.Add(k); }
        public static void Release(KeyCode k) { s_held.Remove(k); }
        public static void ReleaseAll() { s_held.Clear(); }
        public static bool IsHeld(KeyCode k) { return s_held.Contains(k); }
        public static bool WentDown(KeyCode k) { return s_held.Contains(k) && !s_last.Contains(k); }

        internal static void Snapshot()
        {
            s_last.Clear();
            s_last.UnionWith(s_held);
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote, Hash, Dollar, Percent, Ampersand, Quote, LeftParen, RightParen, Asterisk, Plus, Comma, Minus,
        Period, Slash, Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9, Colon, Semicolon, Less,
        Equals, Greater, Question, At,
        LeftBracket = 91, Backslash, RightBracket, Caret, Underscore, BackQuote,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftCurlyBracket, Pipe, RightCurlyBracket, Tilde, Delete,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9, KeypadPeriod,
        KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        RightMeta, LeftMeta, LeftWindows, RightWindows, AltGr,
        RightCommand = 309, RightApple = 309, LeftCommand = 310, LeftApple = 310,
        Help = 315, Print, SysReq, Break, Menu,
        /// <summary>
        /// Ends at the mouse buttons; Unity's KeyCode also has joystick button values, which are
        /// missing here.
        /// </summary>
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }
}
