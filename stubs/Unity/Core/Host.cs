// The stand-in's own host API (not Unity's): reset the world, run frames, feed keys and the mouse.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.StandIn
{
    public static class Host
    {
        public const float FrameSeconds = 1f / 60f;
        private static readonly List<Action> resetActions = new List<Action>();

        public static bool IsQuitRequested => Application.quitRequested;

        public static IReadOnlyList<string> OpenedUrls => Application.openedUrls;

        public static void Reset()
        {
            Engine.Reset();
            PlayerPrefs.Reload();
            Application.Reset();
            Time.Reset();
            Input.Reset();
            Screen.width = 1920;
            Screen.height = 1080;
            GUIUtility.systemCopyBuffer = string.Empty;
            Bootstrap.Clear();
            foreach (Action action in resetActions.ToArray())
            {
                action();
            }
        }

        public static void RunInitializeOnLoadMethods()
        {
            Bootstrap.RunBeforeSceneLoad();
        }

        public static void Step()
        {
            Engine.Step(FrameSeconds);
        }

        public static void Frames(int count)
        {
            for (int i = 0; i < count && !IsQuitRequested; i++)
            {
                Step();
            }
        }

        public static void PressKey(KeyCode key) => Input.Press(key);

        public static void ReleaseKey(KeyCode key) => Input.Release(key);

        public static void TapKey(KeyCode key) => Input.Tap(key);

        public static void SetMousePosition(Vector2 position) => Input.SetMouse(position);

        public static void SetMouseButton(int button, bool down)
        {
            if (down)
            {
                Input.Press(KeyCode.Mouse0 + button);
            }
            else
            {
                Input.Release(KeyCode.Mouse0 + button);
            }
        }

        public static void SetScroll(float notches) => Input.SetScroll(notches);

        public static void ScreenSize(int width, int height)
        {
            Screen.width = width;
            Screen.height = height;
        }

        internal static void OnReset(Action action)
        {
            resetActions.Add(action);
        }
    }

    internal static class Bootstrap
    {
        private static List<MethodInfo> methods;
        private static bool afterSceneLoadPending;

        internal static void Clear()
        {
            afterSceneLoadPending = false;
        }

        internal static void RunBeforeSceneLoad()
        {
            Run(RuntimeInitializeLoadType.BeforeSceneLoad);
            afterSceneLoadPending = true;
        }

        internal static void RunAfterSceneLoad()
        {
            if (afterSceneLoadPending)
            {
                afterSceneLoadPending = false;
                Run(RuntimeInitializeLoadType.AfterSceneLoad);
            }
        }

        private static void Run(RuntimeInitializeLoadType phase)
        {
            foreach (MethodInfo method in Methods())
            {
                // Only the BeforeSceneLoad and AfterSceneLoad phases are ever run here. A method
                // marked with any other load type never runs, whereas Unity runs each load type at
                // its own point of startup.
                if (method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>().loadType == phase)
                {
                    Engine.Send(null, method);
                }
            }
        }

        private static List<MethodInfo> Methods()
        {
            if (methods != null)
            {
                return methods;
            }

            string unity = typeof(Object).Assembly.GetName().Name;
            Dictionary<string, Assembly> seen = new Dictionary<string, Assembly>();
            Queue<Assembly> queue = new Queue<Assembly>(AppDomain.CurrentDomain.GetAssemblies());
            if (Assembly.GetEntryAssembly() != null)
            {
                queue.Enqueue(Assembly.GetEntryAssembly());
            }

            while (queue.Count > 0)
            {
                Assembly a = queue.Dequeue();
                string name = a.GetName().Name;
                if (seen.ContainsKey(name) || a.IsDynamic || name.StartsWith("System", StringComparison.Ordinal) || name.StartsWith("Microsoft", StringComparison.Ordinal))
                {
                    continue;
                }

                seen[name] = a;
                foreach (AssemblyName reference in a.GetReferencedAssemblies())
                {
                    if (!seen.ContainsKey(reference.Name) && !reference.Name.StartsWith("System", StringComparison.Ordinal))
                    {
                        try
                        {
                            queue.Enqueue(Assembly.Load(reference));
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }

            methods = new List<MethodInfo>();
            foreach (Assembly a in seen.Values.Where(a => a.GetReferencedAssemblies().Any(r => r.Name == unity)))
            {
                Type[] types;
                try
                {
                    types = a.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types.Where(t => t != null).ToArray();
                }

                foreach (Type type in types)
                {
                    foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (method.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute), false) && method.GetParameters().Length == 0)
                        {
                            methods.Add(method);
                        }
                    }
                }
            }

            return methods;
        }
    }
}
