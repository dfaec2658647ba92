// Stand-in for Unity's player loop, Time, Input and SystemInfo. Engine is this stand-in's own:
// the host steps it one frame at a time. A frame runs Update on each enabled behaviour of an
// active object, the coroutines, LateUpdate, the cameras' render (OnWillRenderObject on the
// behaviours of every visible renderer) and then the GPU readbacks requested in that frame.
// Time follows the real clock, at most 30 frames a second, so that the work handed to worker
// threads keeps pace with frames as in the game.
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum KeyCode { None = 0, F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt }

    public static class Engine
    {
        private const float MinFrameSeconds = 1f / 30f;
        private static readonly Stopwatch s_clock = Stopwatch.StartNew();
        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private static readonly Dictionary<(System.Type, string), MethodInfo> s_messages = new Dictionary<(System.Type, string), MethodInfo>();
        internal static readonly List<System.Action> s_readbacks = new List<System.Action>();
        internal static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        private static readonly List<KeyCode> s_pressed = new List<KeyCode>();

        internal static float Now => (float)s_clock.Elapsed.TotalSeconds;

        internal static void Register(MonoBehaviour mb) => s_behaviours.Add(mb);

        /// <summary>The keys go down in the next frame and up after it.</summary>
        public static void Press(params KeyCode[] keys) => s_pressed.AddRange(keys);

        public static void Frame()
        {
            float wait = Time.time + MinFrameSeconds - Now;
            if (Time.frameCount > 0 && wait > 0f)
            {
                System.Threading.Thread.Sleep((int)(wait * 1000f) + 1);
            }
            float now = Now;
            Time.deltaTime = Time.frameCount == 0 ? MinFrameSeconds : now - Time.time;
            Time.time = now;
            Time.frameCount++;
            s_held.Clear();
            s_down.Clear();
            s_held.UnionWith(s_pressed);
            s_down.UnionWith(s_pressed);
            s_pressed.Clear();

            s_behaviours.RemoveAll(b => b.m_destroyed);
            MonoBehaviour[] behaviours = s_behaviours.ToArray();
            Broadcast(behaviours, "Update");
            foreach (Coroutine c in s_coroutines.ToArray())
            {
                Resume(c);
            }
            Broadcast(behaviours, "LateUpdate");
            foreach (Camera cam in Object.LiveOfType<Camera>())
            {
                if (cam.enabled && cam.gameObject.activeInHierarchy && cam.targetTexture is null)
                {
                    Render(cam);
                }
            }
            System.Action[] readbacks = s_readbacks.ToArray();
            s_readbacks.Clear();
            foreach (System.Action a in readbacks)
            {
                a();
            }
        }

        /// <summary>Destroys every game object, as when the game quits.</summary>
        public static void Quit()
        {
            foreach (GameObject go in Object.LiveOfType<GameObject>())
            {
                Object.Destroy(go);
            }
            foreach (Coroutine c in s_coroutines.ToArray())
            {
                End(c);
            }
            s_readbacks.Clear();
        }

        private static void Broadcast(MonoBehaviour[] behaviours, string message)
        {
            foreach (MonoBehaviour b in behaviours)
            {
                if (!b.m_destroyed && b.Awoken && b.enabled && b.gameObject.activeInHierarchy)
                {
                    Send(b, message);
                }
            }
        }

        private static void Render(Camera cam)
        {
            Camera.current = cam;
            try
            {
                foreach (Renderer r in Object.LiveOfType<Renderer>())
                {
                    if (!r.m_destroyed && !r.forceRenderingOff && r.gameObject.activeInHierarchy)
                    {
                        foreach (Component c in r.gameObject.m_components.ToArray())
                        {
                            if (c is MonoBehaviour b && b.enabled)
                            {
                                Send(b, "OnWillRenderObject");
                            }
                        }
                    }
                }
            }
            finally
            {
                Camera.current = null;
            }
        }

        // A coroutine ends when it runs out or its owner is gone; its finally blocks run then.
        internal static void Resume(Coroutine c)
        {
            bool more = false;
            try
            {
                more = c.m_owner && c.m_routine.MoveNext();
            }
            catch (System.Exception e)
            {
                System.Console.Error.WriteLine($"Coroutine: {e}");
            }
            if (!more)
            {
                End(c);
            }
            else if (!s_coroutines.Contains(c))
            {
                s_coroutines.Add(c);
            }
        }

        private static void End(Coroutine c)
        {
            s_coroutines.Remove(c);
            (c.m_routine as System.IDisposable)?.Dispose();
        }

        internal static void Send(Component target, string message)
        {
            System.Type type = target.GetType();
            MethodInfo m;
            lock (s_messages)
            {
                if (!s_messages.TryGetValue((type, message), out m))
                {
                    for (System.Type t = type; m == null && t != null; t = t.BaseType)
                    {
                        m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                            null, System.Type.EmptyTypes, null);
                    }
                    s_messages[(type, message)] = m;
                }
            }
            try
            {
                m?.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                // Unity logs an exception from a message and goes on with the frame.
                System.Console.Error.WriteLine($"{type.Name}.{message}: {e.InnerException}");
            }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup => Engine.Now;
    }

    public static class Input
    {
        public static bool GetKey(KeyCode key) => Engine.s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Engine.s_down.Contains(key);
    }

    public static class SystemInfo
    {
        /// <summary>Set by the host: Null when it runs as a dedicated server.</summary>
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Direct3D11;
    }
}
